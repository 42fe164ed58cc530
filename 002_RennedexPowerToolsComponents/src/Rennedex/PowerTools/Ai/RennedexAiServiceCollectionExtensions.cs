using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Rennedex.PowerTools.Ai.Abstractions;

namespace Rennedex.PowerTools.Ai;

public static class RennedexAiServiceCollectionExtensions
{
    public static IServiceCollection AddRennedexAi(
        this IServiceCollection services,
        Action<RennedexAiOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        var options = new RennedexAiOptions(services);
        // configure runs once, here, before the singleton captures the options.
        configure(options);

        // This keeps exactly one IAiAvailability. A second AddRennedexAi call replaces the first,
        // and any earlier custom registration is dropped.
        services.RemoveAll<IAiAvailability>();
        services.AddSingleton<IAiAvailability>(_ => new DefaultAiAvailability(options));
        return services;
    }
}
