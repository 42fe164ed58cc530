/*
 * Adds an extension that registers RennedexServerMonitorHub as a SignalR hub at
 * "/rennedex-servermonitorhub", unless the caller passes another pattern.
 */
using Rennedex.PowerTools.Blazor.ServerMonitor;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace Rennedex.PowerTools.Components.Tools;

public static class RennedexServerMonitorEndpointExtensions
{
    public static IEndpointConventionBuilder MapRennedexServerMonitorHub(this IEndpointRouteBuilder endpoints, string pattern = "/rennedex-servermonitorhub")
    {
        return endpoints.MapHub<RennedexServerMonitorHub>(pattern);
    }
}
