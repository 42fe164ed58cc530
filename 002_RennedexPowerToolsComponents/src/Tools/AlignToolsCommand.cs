/*
 * Aligns or evenly spaces a chosen set of editor objects, each as one undoable step. Each command
 * records the objects' ids and X/Y positions when it is built. Execute looks those ids up again
 * across every layer of the document and moves whichever objects still exist. Undo writes the
 * recorded positions back, and since only X and Y change, never size, those positions are enough
 * to reverse either command.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Undoable command that aligns a set of objects along a given edge/center.
/// </summary>
public class AlignObjectsCommand : IEditorCommand
{
    /// <summary>
    /// Each entry holds the id and the position captured at construction; Undo restores these, not
    /// the positions seen by the latest Execute.
    /// </summary>
    private readonly List<(Guid id, double oldX, double oldY)> _positions;
    private readonly AlignmentType _alignType;

    public string Description => $"Align {_alignType}";

    public AlignObjectsCommand(AlignmentType alignType, List<EditorObject> objects)
    {
        _alignType = alignType;
        // The snapshot is taken here, so the command must be built before any object is moved.
        _positions = objects.Select(o => (o.Id, o.X, o.Y)).ToList();
    }

    public void Execute(EditorDocument doc)
    {
        // Resolve live objects
        var objects = _positions
            .Select(p => doc.Layers.SelectMany(l => l.Objects).FirstOrDefault(o => o.Id == p.id))
            .Where(o => o != null)
            .ToList();

        // With fewer than two objects still in the document there is nothing to align against, so
        // nothing moves.
        if (objects.Count < 2) return;

        switch (_alignType)
        {
            case AlignmentType.Left:
            {
                double minX = objects.Min(o => o!.X);
                foreach (var o in objects) o!.X = minX;
                break;
            }
            case AlignmentType.CenterH:
            {
                // Centres are averaged rather than taken from the outer bounds: widths 10 at X=0
                // and 30 at X=20 have centres 5 and 35, mean 20, so their X becomes 15 and 5.
                double avgCX = objects.Average(o => o!.X + o!.Width / 2.0);
                foreach (var o in objects) o!.X = avgCX - o!.Width / 2.0;
                break;
            }
            case AlignmentType.Right:
            {
                // Right edges line up on the rightmost edge, so each X becomes that edge minus the
                // object's own width.
                double maxR = objects.Max(o => o!.X + o!.Width);
                foreach (var o in objects) o!.X = maxR - o!.Width;
                break;
            }
            case AlignmentType.Top:
            {
                double minY = objects.Min(o => o!.Y);
                foreach (var o in objects) o!.Y = minY;
                break;
            }
            case AlignmentType.CenterV:
            {
                double avgCY = objects.Average(o => o!.Y + o!.Height / 2.0);
                foreach (var o in objects) o!.Y = avgCY - o!.Height / 2.0;
                break;
            }
            case AlignmentType.Bottom:
            {
                double maxB = objects.Max(o => o!.Y + o!.Height);
                foreach (var o in objects) o!.Y = maxB - o!.Height;
                break;
            }
        }
    }

    public void Undo(EditorDocument doc)
    {
        // Objects no longer in the document are skipped; the rest go back to where they were when
        // the command was built.
        foreach (var (id, oldX, oldY) in _positions)
        {
            var obj = doc.Layers.SelectMany(l => l.Objects).FirstOrDefault(o => o.Id == id);
            if (obj != null) { obj.X = oldX; obj.Y = oldY; }
        }
    }
}

/// <summary>
/// Undoable command that distributes objects evenly (equal spacing) within the set.
/// </summary>
public class DistributeObjectsCommand : IEditorCommand
{
    private readonly List<(Guid id, double oldX, double oldY)> _positions;
    private readonly DistributionType _distType;

    public string Description => $"Distribute {_distType}";

    public DistributeObjectsCommand(DistributionType distType, List<EditorObject> objects)
    {
        _distType = distType;
        _positions = objects.Select(o => (o.Id, o.X, o.Y)).ToList();
    }

    public void Execute(EditorDocument doc)
    {
        var objects = _positions
            .Select(p => doc.Layers.SelectMany(l => l.Objects).FirstOrDefault(o => o.Id == p.id))
            .Where(o => o != null)
            .Cast<EditorObject>()
            .ToList();

        // The first and last objects stay fixed as anchors, so at least three are needed for any
        // object to move.
        if (objects.Count < 3) return;

        if (_distType == DistributionType.Horizontal)
        {
            var sorted = objects.OrderBy(o => o.X).ToList();
            var first = sorted[0];
            var last = sorted[sorted.Count - 1];
            double totalSpan = (last.X + last.Width) - first.X;
            double totalWidth = sorted.Sum(o => o.Width);
            // Free space is split into count-1 equal gaps: X 0 w10, X 15 w10 and X 50 w20 give
            // span 70 and widths 40, so the gap is 15 and the middle object moves to X 25.
            // Overlapping objects give a negative gap.
            double gap = (totalSpan - totalWidth) / (sorted.Count - 1);
            double cx = first.X + first.Width + gap;
            // Only the interior objects move, placed one after another in the order of their
            // original X.
            for (int i = 1; i < sorted.Count - 1; i++)
            {
                sorted[i].X = cx;
                cx += sorted[i].Width + gap;
            }
        }
        else
        {
            var sorted = objects.OrderBy(o => o.Y).ToList();
            var first = sorted[0];
            var last = sorted[sorted.Count - 1];
            double totalSpan = (last.Y + last.Height) - first.Y;
            double totalHeight = sorted.Sum(o => o.Height);
            double gap = (totalSpan - totalHeight) / (sorted.Count - 1);
            double cy = first.Y + first.Height + gap;
            for (int i = 1; i < sorted.Count - 1; i++)
            {
                sorted[i].Y = cy;
                cy += sorted[i].Height + gap;
            }
        }
    }

    public void Undo(EditorDocument doc)
    {
        foreach (var (id, oldX, oldY) in _positions)
        {
            var obj = doc.Layers.SelectMany(l => l.Objects).FirstOrDefault(o => o.Id == id);
            if (obj != null) { obj.X = oldX; obj.Y = oldY; }
        }
    }
}
