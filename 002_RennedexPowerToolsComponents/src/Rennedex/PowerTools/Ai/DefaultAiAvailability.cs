using Rennedex.PowerTools.Ai.Abstractions;

namespace Rennedex.PowerTools.Ai;

/// <summary>
/// Default <see cref="IAiAvailability"/> implementation derived from the
/// registered <see cref="RennedexAiOptions"/>. Registered automatically by
/// <see cref="RennedexAiServiceCollectionExtensions.AddRennedexAi"/>, which
/// removes any implementation registered before it runs.
/// </summary>
internal sealed class DefaultAiAvailability : IAiAvailability
{
    private readonly RennedexAiOptions? _options;

    /// <summary>
    /// Without options, nothing is available: Supports is false and GetProviderFor is null for
    /// every capability.
    /// </summary>
    public DefaultAiAvailability()
    {
        _options = null;
    }

    /// <summary>
    /// The options instance is kept, not copied, so mappings are read on each call.
    /// </summary>
    public DefaultAiAvailability(RennedexAiOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// An empty mapping counts as unavailable.
    /// </summary>
    public bool IsAvailable => _options is not null && _options.CapabilityProviders.Count > 0;

    public bool Supports(AiCapability capability) =>
        _options is not null && _options.CapabilityProviders.ContainsKey(capability);

    public string? GetProviderFor(AiCapability capability) =>
        _options is not null && _options.CapabilityProviders.TryGetValue(capability, out var p) ? p : null;
}
