using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Serializes and deserializes landing page projects to and from .ISAL format (JSON).
/// </summary>
public static class IsalSerializer
{
    private const string CurrentVersion = "2.0";

    /// <summary>
    /// Nulls are omitted, so createdWithVersion is absent when appVersion is null.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Property matching stays case-sensitive, so keys must be camelCase as written.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Serializes the specified landing page project to an .ISAL file (UTF-8 JSON bytes).
    /// </summary>
    public static byte[] Serialize(LandingPageProject project, string? appVersion = null)
    {
        var envelope = new IsalProjectEnvelope
        {
            Version = CurrentVersion,
            CreatedWithVersion = appVersion,
            Project = project,
        };
        var json = JsonSerializer.Serialize(envelope, WriteOptions);
        return System.Text.Encoding.UTF8.GetBytes(json);
    }

    /// <summary>
    /// Serializes the specified document to an .ISAL file by wrapping it in a project envelope.
    /// </summary>
    public static byte[] Serialize(LandingPageDocument doc, string? appVersion = null)
    {
        return Serialize(LandingPageProject.FromDocument(doc), appVersion);
    }

    /// <summary>
    /// Deserializes an .ISAL file (UTF-8 JSON bytes) to a landing page project.
    /// Automatically detects and converts old .ISAL v1.0 format files.
    /// </summary>
    public static LandingPageProject? DeserializeProject(byte[] data)
    {
        var json = System.Text.Encoding.UTF8.GetString(data);

        // Probe the top-level JSON to detect which envelope format was used.
        using var probe = JsonDocument.Parse(json);
        var root = probe.RootElement;

        // The format is told apart only by a top-level "project" key, matched case-sensitively,
        // and the version string is never read. JsonDocument.Parse throws on invalid or empty
        // input, and TryGetProperty throws when the root is not an object.
        if (root.TryGetProperty("project", out _))
        {
            // v2.0 envelope – has a "project" key
            var envelope = JsonSerializer.Deserialize<IsalProjectEnvelope>(json, ReadOptions);
            return envelope?.Project;
        }

        // v1.0 envelope – has a "document" key
        var v1 = JsonSerializer.Deserialize<IsalDocument>(json, ReadOptions);
        // Any object without "project" lands here. A missing "document" keeps the default empty
        // document, so {} yields a project built from an empty document; only "document": null
        // returns null.
        if (v1?.Document == null)
            return null;
        return LandingPageProject.FromDocument(v1.Document);
    }

    /// <summary>
    /// Deserializes an .ISAL file (UTF-8 JSON bytes) to the first page of a landing page project.
    /// Automatically detects and converts old .ISAL v1.0 format files.
    /// </summary>
    public static LandingPageDocument? Deserialize(byte[] data)
    {
        var project = DeserializeProject(data);
        // Returns null when the project is null or has no pages; later pages are dropped.
        return project?.Pages.FirstOrDefault();
    }

    /// <summary>
    /// The JSON envelope wrapping a <see cref="LandingPageDocument"/> in the .ISAL file format (v1.0).
    /// </summary>
    public class IsalDocument
    {
        public string Version { get; set; } = "1.0";
        public string? CreatedWithVersion { get; set; }
        public LandingPageDocument Document { get; set; } = new();
    }

    /// <summary>
    /// The JSON envelope wrapping a <see cref="LandingPageProject"/> in the .ISAL v2.0 file format.
    /// </summary>
    public class IsalProjectEnvelope
    {
        public string Version { get; set; } = "2.0";
        public string? CreatedWithVersion { get; set; }
        public LandingPageProject Project { get; set; } = new();
    }
}
