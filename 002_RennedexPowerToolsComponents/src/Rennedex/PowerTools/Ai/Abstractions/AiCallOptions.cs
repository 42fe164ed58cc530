namespace Rennedex.PowerTools.Ai.Abstractions;

/// <param name="ApiKeyOverride">When non-null, used as the API key for this call instead of the configured provider's default.</param>
/// <param name="ModelOverride">When non-null, overrides the provider's default model for this call only.</param>
/// <param name="MaxTokens">When non-null, overrides the provider's default output token cap for this call.</param>
/// <param name="Temperature">When non-null, overrides the provider's default sampling temperature for this call.</param>
public sealed record AiCallOptions(
    string? ApiKeyOverride = null,
    string? ModelOverride = null,
    int? MaxTokens = null,
    double? Temperature = null);
