/*
 * Records the selection polygon before and after a change, copying each point so later edits to
 * the caller's lists can't reach it; a null polygon stays null. Execute and Undo leave the
 * document untouched.
 */
using System.Collections.Generic;
using System.Linq;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Undoable command for changing the marching-ants selection polygon.
/// </summary>
public class SelectionChangeCommand : IEditorCommand
{
    public string Description { get; }

    public List<PathPoint>? OldPolygon { get; }
    public List<PathPoint>? NewPolygon { get; }

    public SelectionChangeCommand(string description, List<PathPoint>? oldPolygon, List<PathPoint>? newPolygon)
    {
        Description = description;
        OldPolygon = oldPolygon?.Select(p => new PathPoint(p.X, p.Y)).ToList();
        NewPolygon = newPolygon?.Select(p => new PathPoint(p.X, p.Y)).ToList();
    }

    public void Execute(EditorDocument doc) { }

    public void Undo(EditorDocument doc) { }
}
