namespace Rennedex.PowerTools.Ai.Abstractions;

/// <summary>Generates text from a prompt.</summary>
public interface ITextAiClient
{
    Task<AiResult<string>> GenerateAsync(string prompt, AiCallOptions options);
}

/// <summary>Describes one or more images.</summary>
public interface IVisionAiClient
{
    Task<AiResult<string>> DescribeAsync(byte[] image, string mimeType, string prompt, AiCallOptions options);

    Task<AiResult<string>> DescribeManyAsync(List<(ReadOnlyMemory<byte> Bytes, string MimeType)> images, string prompt, AiCallOptions options);
}

/// <summary>Generates an image from a prompt.</summary>
public interface IImageGenAiClient
{
    Task<AiResult<AiImage>> GenerateAsync(string prompt, AiCallOptions options);
}

/// <summary>
/// Says which provider serves each capability. The library registers a default that
/// reports nothing available; <c>AddRennedexAi</c> replaces it.
/// </summary>
public interface IAiAvailability
{
    string? GetProviderFor(AiCapability capability);
}

/// <summary>
/// Creates clients for one vendor from a user-supplied key. Vendors register one each;
/// a Create method returns null when the vendor lacks that capability.
/// </summary>
public interface IAiClientFactory
{
    /// <summary>"Claude", "OpenAI" or "Gemini".</summary>
    string ProviderName { get; }
    string DisplayName { get; }
    bool SupportsText { get; }
    bool SupportsVision { get; }
    bool SupportsImageGen { get; }

    ITextAiClient? CreateTextClient(string apiKey);
    IVisionAiClient? CreateVisionClient(string apiKey);
    IImageGenAiClient? CreateImageGenClient(string apiKey);
}

/// <summary>
/// Registered by a host that routes AI calls through its own server proxy; only its presence is read.
/// </summary>
public interface IRennedexAiProxyMarker
{
}
