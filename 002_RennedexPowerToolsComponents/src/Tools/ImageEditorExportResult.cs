namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Represents the export payload and metadata produced by the editor component.
/// </summary>
public record ImageEditorExportResult(
    byte[] Data,
    string MimeType,
    ExportFormat Format,
    int Width,
    int Height,
    string FileName);
