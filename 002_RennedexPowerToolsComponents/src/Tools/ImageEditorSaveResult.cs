using System;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Result returned by the full-screen image editor when the user saves.
/// </summary>
public class ImageEditorSaveResult
{
    /// <summary>
    /// Saved file data.
    /// </summary>
    public byte[] Data { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Editor file name, for example marketing-banner.isai or Poster.jpg.
    /// </summary>
    public string FileName { get; set; } = "";

    /// <summary>
    /// Logical editor file id.
    /// </summary>
    public string FileId { get; set; } = "";

    /// <summary>
    /// Editor extension, for example isai or jpg.
    /// </summary>
    public string FileExtension { get; set; } = "";

    /// <summary>
    /// True when this save represents a brand-new editor session with no existing asset.
    /// </summary>
    public bool IsNew { get; set; } = false;
}
