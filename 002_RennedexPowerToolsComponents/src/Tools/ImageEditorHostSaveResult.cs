using System.Linq;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Host-neutral save result from the advanced ImageEditor.
/// </summary>
public record ImageEditorHostSaveResult(
    byte[] IsaiData,
    byte[] RasterData,
    string RasterMimeType,
    int Width,
    int Height,
    string FileName,
    string FileId
);
