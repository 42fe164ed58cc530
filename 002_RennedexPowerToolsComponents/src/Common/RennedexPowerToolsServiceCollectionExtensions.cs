using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Rennedex.Licensing;
using Rennedex.PowerTools.Ai;
using Rennedex.PowerTools.Ai.Abstractions;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Tools.Abstractions;
using Rennedex.PowerTools.Services.Interfaces;

namespace Microsoft.Extensions.DependencyInjection;

public static class RennedexPowerToolsServiceCollectionExtensions
{
    /// <summary>
    /// Registers the services the PowerTools components inject. AI clients, client factories and the
    /// AI proxy marker stay unregistered: components look them up and treat their absence as
    /// "not configured".
    /// </summary>
    public static IServiceCollection AddBlazorPowerTools(this IServiceCollection services)
    {
        services.TryAddScoped<RennedexCultureState>();
        services.TryAddSingleton<LicenseState>();
        services.TryAddSingleton<IAiAvailability>(new DefaultAiAvailability());
        services.TryAddScoped<IJavascriptService, RennedexJavascriptService>();
        // Blazor Server registers no HttpClient; relative URLs resolve against the app's base address.
        services.TryAddScoped(sp => new HttpClient
        {
            BaseAddress = new Uri(sp.GetRequiredService<NavigationManager>().BaseUri)
        });
        // The landing page's Clone with AI reads the page to copy through it.
        services.TryAddScoped<ILandingPageCloneFetcher, LandingPageCloneFetcher>();
        return services;
    }
}
