using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Undoable command for *all* mask-editing operations on a layer's mask.
/// Holds the before-snapshot and the after-snapshot of the mask.
/// </summary>
public class MaskPaintCommand : IEditorCommand
{
    public string Description { get; }
    public string MaskId { get; }
    public string BeforeBase64 { get; }
    /// <summary>
    /// Unlike the before-snapshot, this one starts empty and can be set after the command is
    /// constructed.
    /// </summary>
    public string AfterBase64 { get; set; } = string.Empty;

    public MaskPaintCommand(string description, string maskId, string beforeBase64)
    {
        Description = description;
        MaskId = maskId;
        BeforeBase64 = beforeBase64;
    }

    public void Execute(EditorDocument doc)
    {
    }

    public void Undo(EditorDocument doc)
    {
    }
}

/// <summary>
/// A light-weight command that groups multiple commands into one single undo step.
/// </summary>
public class CompositeCommand : IEditorCommand
{
    private readonly List<IEditorCommand> _commands;
    public string Description { get; }
    /// <summary>The grouped commands in the order Execute runs them.</summary>
    public IReadOnlyList<IEditorCommand> Commands => _commands;

    public CompositeCommand(string description, List<IEditorCommand> commands)
    {
        Description = description;
        // The list is kept as passed, not copied, so later changes to it change what this step
        // runs.
        _commands = commands;
    }

    public void Execute(EditorDocument doc)
    {
        foreach (var c in _commands) c.Execute(doc);
    }

    public void Undo(EditorDocument doc)
    {
        // Undo runs in reverse order, so each child is undone against the state it produced.
        for (int i = _commands.Count - 1; i >= 0; i--)
            _commands[i].Undo(doc);
    }
}

/// <summary>
/// Undoable command for moving a single anchor node of a PathObject.
/// Stores full snapshot of node lists and object position/size before and after.
/// </summary>
public class MoveBezierNodeCommand : IEditorCommand
{
    private readonly Guid _objectId;
    private readonly List<BezierNode> _oldNodes;
    private readonly List<BezierNode> _newNodes;
    private readonly double _oldX, _oldY, _oldW, _oldH;
    private readonly double _newX, _newY, _newW, _newH;

    public string Description => "Move path node";

    public MoveBezierNodeCommand(
        Guid objectId,
        List<BezierNode> oldNodes,
        double oldX, double oldY, double oldW, double oldH,
        List<BezierNode> newNodes,
        double newX, double newY, double newW, double newH)
    {
        _objectId = objectId;
        // The node lists are stored as passed. Execute and Undo give the path fresh copies, so the
        // path never shares these lists, and later node edits cannot alter either snapshot.
        _oldNodes = oldNodes;
        _newNodes = newNodes;
        _oldX = oldX; _oldY = oldY; _oldW = oldW; _oldH = oldH;
        _newX = newX; _newY = newY; _newW = newW; _newH = newH;
    }

    public void Execute(EditorDocument doc)
    {
        var po = doc.Layers.SelectMany(l => l.Objects).OfType<PathObject>().FirstOrDefault(o => o.Id == _objectId);
        // If no PathObject with this id exists in any layer, nothing changes.
        if (po == null) return;
        po.BezierNodes = _newNodes.Select(CloneNode).ToList();
        po.X = _newX; po.Y = _newY; po.Width = _newW; po.Height = _newH;
    }

    public void Undo(EditorDocument doc)
    {
        var po = doc.Layers.SelectMany(l => l.Objects).OfType<PathObject>().FirstOrDefault(o => o.Id == _objectId);
        if (po == null) return;
        po.BezierNodes = _oldNodes.Select(CloneNode).ToList();
        po.X = _oldX; po.Y = _oldY; po.Width = _oldW; po.Height = _oldH;
    }

    private static BezierNode CloneNode(BezierNode n) => new BezierNode {
        X = n.X, Y = n.Y,
        Cp1X = n.Cp1X, Cp1Y = n.Cp1Y,
        Cp2X = n.Cp2X, Cp2Y = n.Cp2Y,
        IsSmooth = n.IsSmooth
    };
}
