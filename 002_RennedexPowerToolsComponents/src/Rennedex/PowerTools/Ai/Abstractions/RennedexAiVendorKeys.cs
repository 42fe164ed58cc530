namespace Rennedex.PowerTools.Ai.Abstractions;

/// <summary>
/// API keys per AI vendor, supplied by the host at run time.
/// </summary>
public class RennedexAiVendorKeys
{
    public string? Claude { get; set; }
    public string? OpenAI { get; set; }
    public string? Gemini { get; set; }

    /// <summary>The key for a vendor name (case-insensitive), or null when none is set.</summary>
    public string? GetKey(string vendor) => vendor.ToLowerInvariant() switch
    {
        "claude" => Claude,
        "openai" => OpenAI,
        "gemini" => Gemini,
        _ => null,
    };
}
