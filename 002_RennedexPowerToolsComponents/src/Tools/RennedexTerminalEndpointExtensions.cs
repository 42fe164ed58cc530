/*
 * Registers the terminal SignalR hub on an app's endpoint routes, at "/rennedex-terminalhub"
 * unless the caller passes another path.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace Rennedex.PowerTools.Components.Tools;

public static class RennedexTerminalEndpointExtensions
{
    public static IEndpointConventionBuilder MapRennedexTerminalHub(
        this IEndpointRouteBuilder endpoints,
        string pattern = "/rennedex-terminalhub")
    {
        // The returned builder lets callers chain endpoint conventions onto the hub route.
        return endpoints.MapHub<RennedexTerminalHub>(pattern);
    }
}
