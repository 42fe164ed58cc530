using System.Text.Json.Serialization;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Represents a single open editor tab/workspace with its document state.
/// </summary>
public class EditorTab
{
    /// <summary>
    /// Unique identifier for the tab.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Display name of the tab/file.
    /// </summary>
    public string Name { get; set; } = "Untitled";

    /// <summary>
    /// Document state with all layers and objects.
    /// </summary>
    public EditorDocument Document { get; set; } = new EditorDocument();

    /// <summary>
    /// Undo/Redo stack for this tab.
    /// </summary>
    public UndoRedoStack UndoRedo { get; set; } = new UndoRedoStack();

    /// <summary>
    /// Currently active editor tool (move, node, rect, ellipse, line, bezier, text, ellipse-select, lasso-select, precision-select).
    /// </summary>
    public string SelectionMode { get; set; } = "move";

    /// <summary>
    /// Currently selected object for properties panel.
    /// </summary>
    public EditorObject? SelectedObject { get; set; }

    /// <summary>
    /// Active selection polygon coordinates of an active lasso or precision selection.
    /// </summary>
    public List<PathPoint>? ActiveSelectionPolygon { get; set; }

    /// <summary>
    /// Grid size for snapping in pixels.
    /// </summary>
    public int GridSize { get; set; } = 20;

    /// <summary>
    /// Whether grid lines are visible.
    /// </summary>
    public bool ShowGrid { get; set; } = false;

    /// <summary>
    /// Whether snapping to grid is enabled.
    /// </summary>
    public bool SnapToGrid { get; set; } = false;

    /// <summary>
    /// Current zoom level as a fraction.
    /// </summary>
    public double Zoom { get; set; } = 1.0;

    /// <summary>
    /// Horizontal pan offset in pixels relative to the canvas center.
    /// </summary>
    public double PanX { get; set; } = 0;

    /// <summary>
    /// Vertical pan offset in pixels relative to the canvas center.
    /// </summary>
    public double PanY { get; set; } = 0;

    /// <summary>
    /// Whether the history log overlay panel is currently visible.
    /// </summary>
    public bool ShowHistory { get; set; } = false;
}
