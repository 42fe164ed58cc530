using System.Linq;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Represents an in-memory document containing multiple layers and color backgrounds.
/// </summary>
public class EditorDocument
{
    /// <summary>
    /// Width of the document canvas in pixels.
    /// </summary>
    public double CanvasWidth { get; set; } = 800;

    /// <summary>
    /// Height of the document canvas in pixels.
    /// </summary>
    public double CanvasHeight { get; set; } = 600;

    /// <summary>
    /// Background fill behind the layers in hex format.
    /// </summary>
    public string BackgroundColor { get; set; } = "#ffffff";

    /// <summary>
    /// Collection of layers making up the document stack.
    /// </summary>
    public List<EditorLayer> Layers { get; set; } = new List<EditorLayer>();

    /// <summary>
    /// Groups of layers.
    /// </summary>
    public List<EditorLayerGroup> Groups { get; set; } = new List<EditorLayerGroup>();

    /// <summary>
    /// Currently active or selected layer index.
    /// </summary>
    public int ActiveLayerIndex { get; set; } = 0;

    /// <summary>
    /// Gets the currently selected layer, or the first layer if the index is out of range.
    /// </summary>
    public EditorLayer ActiveLayer =>
        ActiveLayerIndex >= 0 && ActiveLayerIndex < Layers.Count
        ? Layers[ActiveLayerIndex]
        : Layers[0];

    /// <summary>
    /// Adds a new blank layer at the top of the stack and selects it.
    /// </summary>
    public void AddLayer(string name)
    {
        // Appending puts the layer on top, because the end of the list is the top of the stack
        // that HitTest walks down from.
        Layers.Add(new EditorLayer { Name = name });
        ActiveLayerIndex = Layers.Count - 1;
    }

    /// <summary>
    /// Removes a layer at a specified index.
    /// </summary>
    public void RemoveLayer(int index)
    {
        // At least one layer always remains, since ActiveLayer falls back to Layers[0] and would
        // throw on an empty list.
        if (Layers.Count <= 1) return;
        Layers.RemoveAt(index);
        if (index < ActiveLayerIndex)
            ActiveLayerIndex--;
        // Removing the last layer leaves the active index one past the end, so it is pulled back
        // to the new last layer.
        if (ActiveLayerIndex >= Layers.Count)
            ActiveLayerIndex = Layers.Count - 1;
    }

    /// <summary>
    /// Moves a layer to a new position in the stack.
    /// </summary>
    public void MoveLayer(int fromIndex, int toIndex)
    {
        if (fromIndex < 0 || fromIndex >= Layers.Count) return;
        // This clamps against the count before removal, which equals the new count after RemoveAt,
        // so Insert can still append. With 4 layers, moving 0 to 10 clamps to 3 and lands at the
        // end.
        toIndex = Math.Clamp(toIndex, 0, Layers.Count - 1);
        var layer = Layers[fromIndex];
        Layers.RemoveAt(fromIndex);
        Layers.Insert(toIndex, layer);
        if (ActiveLayerIndex == fromIndex)
            ActiveLayerIndex = toIndex;
        else if (fromIndex < ActiveLayerIndex && toIndex >= ActiveLayerIndex)
            ActiveLayerIndex--;
        else if (fromIndex > ActiveLayerIndex && toIndex <= ActiveLayerIndex)
            ActiveLayerIndex++;
    }

    /// <summary>
    /// Gets all selected objects across all layers.
    /// </summary>
    public List<EditorObject> AllSelectedObjects()
    {
        var result = new List<EditorObject>();
        foreach (var layer in Layers)
            result.AddRange(layer.Objects.Where(o => o.IsSelected));
        return result;
    }

    /// <summary>
    /// Clears selection across all layers.
    /// </summary>
    public void ClearSelection()
    {
        foreach (var layer in Layers)
            foreach (var obj in layer.Objects)
                obj.IsSelected = false;
    }

    /// <summary>
    /// Performs a hit test to select the top-most object at a location.
    /// </summary>
    public EditorObject? HitTest(double x, double y)
    {
        // Checks the top layer first, and the highest ZOrder first within it, so the first hit is
        // the top-most object. Hidden and locked layers are never hit.
        for (int i = Layers.Count - 1; i >= 0; i--)
        {
            var layer = Layers[i];
            if (!layer.IsVisible || layer.IsLocked) continue;
            foreach (var obj in layer.Objects.OrderByDescending(o => o.ZOrder))
            {
                if (obj.ContainsPoint(x, y))
                    return obj;
            }
        }
        return null;
    }
}
