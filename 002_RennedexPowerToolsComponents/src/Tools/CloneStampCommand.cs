using System;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Undoable command for clone stamp pixel operations (also used by fill selection).
/// Holds the before-snapshot and the after-snapshot of the image it painted. The pixels live in the
/// browser, so Execute and Undo leave the document alone; the editor's Undo and Redo upload
/// BeforeBase64 or AfterBase64 to ImageId.
/// </summary>
public class CloneStampCommand : IEditorCommand
{
    private readonly Guid _layerId;
    private readonly string _imageId;
    private readonly string _beforeBase64;
    private string _afterBase64;

    public string Description => "Clone Stamp";

    /// <summary>
    /// The layer is held by id rather than by reference. Both pixel snapshots are exposed
    /// read-only.
    /// </summary>
    public Guid LayerId => _layerId;
    public string ImageId => _imageId;
    public string BeforeBase64 => _beforeBase64;
    public string AfterBase64 => _afterBase64;

    public CloneStampCommand(Guid layerId, string imageId, string beforeBase64, string afterBase64)
    {
        _layerId = layerId;
        _imageId = imageId;
        _beforeBase64 = beforeBase64;
        _afterBase64 = afterBase64;
    }

    public void Execute(EditorDocument doc) { }

    public void Undo(EditorDocument doc) { }
}
