using Microsoft.Extensions.DependencyInjection;
using Rennedex.PowerTools.Ai.Abstractions;

namespace Rennedex.PowerTools.Ai;

/// <summary>
/// Options used inside <see cref="RennedexAiServiceCollectionExtensions.AddRennedexAi"/>'s
/// configure delegate. Lets the consumer map capabilities to provider names.
/// </summary>
public sealed class RennedexAiOptions
{
    /// <summary>
    /// Per-capability provider name lookup (capability → provider name).
    /// Read by the default <see cref="Abstractions.IAiAvailability"/> impl to
    /// answer <c>Supports(capability)</c> and <c>GetProviderFor(capability)</c>.
    /// </summary>
    public IDictionary<AiCapability, string> CapabilityProviders { get; } =
        new Dictionary<AiCapability, string>();

    /// <summary>
    /// Services lets the configure delegate add its own registrations to the same collection.
    /// </summary>
    public RennedexAiOptions(IServiceCollection services)
    {
        Services = services;
    }

    /// <summary>The underlying service collection.</summary>
    public IServiceCollection Services { get; }

    /// <summary>
    /// Explicitly bind a capability to a provider name.
    /// </summary>
    public RennedexAiOptions UseProviderFor(string providerName, AiCapability capability)
    {
        // Binding a capability again replaces the earlier provider, so the last call wins. For
        // example, UseProviderFor("a", Text).UseProviderFor("b", Text) leaves Text mapped to "b".
        // Returns this so calls chain.
        CapabilityProviders[capability] = providerName;
        return this;
    }
}
