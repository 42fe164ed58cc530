using System;
using System.Collections.Generic;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>Widget: a toolbar above the editor (Quill's snow theme). InPlace: no toolbar, a floating bubble.</summary>
public enum RteMode { Widget, InPlace }

public enum RteExportFormat { HtmlBlob, HtmlPage, Pdf, Docx }

/// <summary>
/// Off: one text. OneShot: a translation replaces what the editor shows. Multilingual: one text per language, each
/// reached through the language switch.
/// </summary>
public enum RteLanguageMode { Off, OneShot, Multilingual }

/// <summary>The toolbar's groups; Default is all of them.</summary>
[Flags]
public enum RteToolbarGroup
{
    /// <summary>
    /// None has no bits set, and HasFlag(None) is true for any value. To test a group, use &amp;
    /// against that group.
    /// </summary>
    None = 0,
    UndoRedo = 1 << 0,
    TextFormat = 1 << 1,
    BlockFormat = 1 << 2,
    Lists = 1 << 3,
    Indentation = 1 << 4,
    FontFamily = 1 << 5,
    FontSize = 1 << 6,
    TextColor = 1 << 7,
    Alignment = 1 << 8,
    Media = 1 << 9,
    CleanFormat = 1 << 10,
    Export = 1 << 11,
    Import = 1 << 12,
    Fullscreen = 1 << 13,
    /// <summary>
    /// Bits 0 to 13 all set: (1 &lt;&lt; 14) - 1 = 16383, UndoRedo through Fullscreen. A new group
    /// at 1 &lt;&lt; 14 would be left out of Default unless this is widened.
    /// </summary>
    Default = (1 << 14) - 1
}

/// <summary>
/// Result of a document export (PDF or DOCX).
/// </summary>
public class RteExportResult
{
    /// <summary>The export format that was used.</summary>
    public RteExportFormat Format { get; set; }

    /// <summary>Raw bytes of the generated document.</summary>
    public byte[] Data { get; set; } = Array.Empty<byte>();

    /// <summary>Suggested file name including the correct extension.</summary>
    public string FileName { get; set; } = "";

    /// <summary>MIME type matching the export format.</summary>
    public string MimeType { get; set; } = "";
}

/// <summary>
/// Result returned when the editor completes a save / publish action.
/// </summary>
public class RteSaveResult
{
    /// <summary>The HTML body content.</summary>
    public string HtmlContent { get; set; } = "";

    /// <summary>Editing language of this content.</summary>
    public string? ActiveLanguage { get; set; }

    /// <summary>All languages present (if multilingual mode was enabled).</summary>
    public Dictionary<string, string>? AllLanguageContent { get; set; }

    /// <summary>Front-matter metadata.</summary>
    public RteContentMetadata Metadata { get; set; }
}

/// <summary>
/// Front-matter metadata for a content item.
/// </summary>
public class RteContentMetadata
{
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Author { get; set; }
    public DateTime? Date { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so callers can add tags straight away.
    /// </summary>
    public List<string> Tags { get; set; } = new();
    public string? Template { get; set; }
    public string? Slug { get; set; }
}

/// <summary>
/// Configurable LLM inference settings supplied by the caller.
/// </summary>
public class RteLlmConfig
{
    /// <summary>API key for the LLM provider.</summary>
    public string? ApiKey { get; set; }

    /// <summary>REST endpoint URL for the LLM.</summary>
    public string? EndpointUrl { get; set; }

    /// <summary>Model name to supply in the request body.</summary>
    public string? ModelName { get; set; }

    /// <summary>
    /// Absolute path to a local model file (e.g. .onnx or .gguf).
    /// </summary>
    public string? LocalModelFilePath { get; set; }

    /// <summary>Custom system prompt.</summary>
    public string? SystemPrompt { get; set; }

    /// <summary>Maximum tokens per translation chunk (default: 2000).</summary>
    public int MaxTokensPerChunk { get; set; } = 2000;
}

/// <summary>
/// Progress information for a translation job.
/// </summary>
public class RteTranslationProgress
{
    public int TotalChunks { get; set; }
    public int CompletedChunks { get; set; }
    public string TargetLanguage { get; set; } = "";
    /// <summary>
    /// Returns 0 when TotalChunks is 0, avoiding a division by zero. Example: 3 of 4 chunks gives
    /// 75. The result is not clamped, so CompletedChunks above TotalChunks goes past 100.
    /// </summary>
    public double PercentComplete => TotalChunks > 0 ? (double)CompletedChunks / TotalChunks * 100.0 : 0;
}
