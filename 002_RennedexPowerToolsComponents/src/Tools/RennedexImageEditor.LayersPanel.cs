/*
 * Implements the layers panel of the image editor: duplicating, deleting and merging layers,
 * visibility and channel toggles, masks, groups, context menus, drag reordering, renaming,
 * Ctrl-click selection of a layer's objects, and the property-panel setters for the selected
 * object. The handlers share the component's `_doc`, `_selectedLayerIndices`, `_selectedObject`
 * and the menu and drag fields. Adding, removing, merging and reordering layers run as commands
 * through `_undoRedo`, while visibility, masks, groups, renames and property edits change layer or
 * object fields directly. Pixel work such as masks, thumbnails and marching ants is done by calls
 * into the JS module, and most handlers finish with `RenderCanvas`.
 */
using System.Text.Json;
using Rennedex.Licensing;
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
{
    // ── Duplicate layer ───────────────────────────────────────────────────
    private async Task DuplicateActiveLayer()
    {
        // Copies the active layer's display settings, mask offsets and adjustment values into a
        // new layer whose name is the source name with " copy" appended.
        var src = _doc.ActiveLayer;
        if (src.IsPreset) return; // clone preset not allowed

        var clone = new EditorLayer
        {
            Name              = src.Name + " copy",
            Opacity           = src.Opacity,
            IsVisible         = src.IsVisible,
            IsLocked          = src.IsLocked,
            BlendMode         = src.BlendMode,
            IsMaskLinked      = src.IsMaskLinked,
            MaskOffsetX       = src.MaskOffsetX,
            MaskOffsetY       = src.MaskOffsetY,
            AdjBrightness     = src.AdjBrightness,
            AdjContrast       = src.AdjContrast,
            AdjCyanRed        = src.AdjCyanRed,
            AdjMagentaGreen   = src.AdjMagentaGreen,
            AdjYellowBlue     = src.AdjYellowBlue,
            AdjHue            = src.AdjHue,
            AdjSaturation     = src.AdjSaturation,
            AdjLightness      = src.AdjLightness,
            AdjInvert         = src.AdjInvert,
            AdjGrayscale      = src.AdjGrayscale,
            AdjGrayscaleMethod= src.AdjGrayscaleMethod,
        };

        // Each object is rebuilt by its concrete type. An object of any other type maps to null
        // and is left out of the copy. Bezier nodes are rebuilt one by one, and a null node list
        // stays null through `?.`. The point list is copied into a new list. An `ImageObject` copy
        // keeps the same `ImageId`, so both layers refer to the same image resource.
        foreach (var obj in src.Objects)
        {
            EditorObject? cloned = obj switch
            {
                ShapeObject s => new ShapeObject
                {
                    ShapeType   = s.ShapeType,
                    FillColor   = s.FillColor,
                    StrokeColor = s.StrokeColor,
                    StrokeWidth = s.StrokeWidth,
                    StrokeAlignment = s.StrokeAlignment,
                    CornerRadius= s.CornerRadius,
                    LineDash    = s.LineDash,
                    ArrowStart  = s.ArrowStart,
                    ArrowEnd    = s.ArrowEnd,
                },
                TextObject t => new TextObject
                {
                    Text       = t.Text,
                    FontFamily = t.FontFamily,
                    FontSize   = t.FontSize,
                    FontWeight = t.FontWeight,
                    FontStyle  = t.FontStyle,
                    Color      = t.Color,
                    TextAlign  = t.TextAlign,
                    FontUrl    = t.FontUrl,
                },
                PathObject p => new PathObject
                {
                    Points     = new List<PathPoint>(p.Points),
                    BezierNodes= p.BezierNodes?.Select(n => new BezierNode
                        { X = n.X, Y = n.Y, Cp1X = n.Cp1X, Cp1Y = n.Cp1Y,
                          Cp2X = n.Cp2X, Cp2Y = n.Cp2Y, IsSmooth = n.IsSmooth }).ToList(),
                    StrokeColor= p.StrokeColor,
                    StrokeWidth= p.StrokeWidth,
                    IsClosed   = p.IsClosed,
                    LineCap    = p.LineCap,
                    LineJoin   = p.LineJoin,
                    Hardness   = p.Hardness,
                    FalloffCurve = p.FalloffCurve,
                },
                ImageObject img => new ImageObject
                {
                    ImageId     = img.ImageId,
                    SourceWidth = img.SourceWidth,
                    SourceHeight= img.SourceHeight,
                    Crop        = img.Crop,
                    Brightness  = img.Brightness,
                    Contrast    = img.Contrast,
                    Saturation  = img.Saturation,
                    FlipH       = img.FlipH,
                    FlipV       = img.FlipV,
                },
                _ => null
            };

            // The base-class placement, opacity, lock and `ZOrder` are copied after the
            // type-specific fields, so objects in the copy keep the same stacking order as in the
            // source.
            if (cloned is not null)
            {
                cloned.X      = obj.X;
                cloned.Y      = obj.Y;
                cloned.Width  = obj.Width;
                cloned.Height = obj.Height;
                cloned.Rotation=obj.Rotation;
                cloned.Opacity=obj.Opacity;
                cloned.IsLocked=obj.IsLocked;
                cloned.ZOrder  =obj.ZOrder;
                clone.Objects.Add(cloned);
            }
        }

        // The duplicate is added through the command history rather than by inserting it into
        // `_doc.Layers` directly.
        var cmd = new AddLayerCommand(clone);
        _undoRedo.Execute(cmd, _doc);
        await RenderCanvas();
    }

    /// <summary>
    /// Preset layers are handed to `TogglePresetLayerVisibility`. Other layers flip `IsVisible` in
    /// place, outside the command history.
    /// </summary>
    private async Task ToggleLayerVisibility(EditorLayer layer)
    {
        if (layer.IsPreset)
        {
            await TogglePresetLayerVisibility(layer);
            return;
        }
        layer.IsVisible = !layer.IsVisible;
        await RenderCanvas();
        StateHasChanged();
    }

    /// <summary>
    /// Sets the tab first and then asks JS for fresh channel thumbnails of the current canvas.
    /// </summary>
    private async Task SwitchToChannelsTab()
    {
        _layersPanelTab = "channels";
        await GenerateChannelThumbnails();
    }

    /// <summary>
    /// A channel name other than R, G, B or A changes no flag, but the canvas is still re-rendered.
    /// </summary>
    private async Task ToggleChannel(string channel)
    {
        switch (channel)
        {
            case "R": _channelR = !_channelR; break;
            case "G": _channelG = !_channelG; break;
            case "B": _channelB = !_channelB; break;
            case "A": _channelA = !_channelA; break;
        }
        // Re-render with channel mask applied
        await RenderCanvas();
    }

    /// <summary>
    /// Does nothing until JS is initialised. The 28-pixel thumbnails are applied only when exactly
    /// four strings come back, taken in R, G, B, A order. A null result or any other length keeps
    /// the previous thumbnails.
    /// </summary>
    private async Task GenerateChannelThumbnails()
    {
        if (!_jsInitialized) return;
        var thumbs = await (await GetJsModule()).InvokeAsync<string[]?>(
            "generateChannelThumbnails", _canvasRef, 28);
        if (thumbs is { Length: 4 })
        {
            _channelThumbR = thumbs[0];
            _channelThumbG = thumbs[1];
            _channelThumbB = thumbs[2];
            _channelThumbA = thumbs[3];
            StateHasChanged();
        }
    }

    // ── Layer context menu ────────────────────────────────────────────────
    private void OnLayerContextMenu(int index, MouseEventArgs e)
    {
        // Right-clicking a layer outside the current multi-selection replaces the selection with
        // that layer and activates it. Right-clicking inside the selection keeps it, so Delete and
        // Merge in the menu act on every selected layer.
        if (!_selectedLayerIndices.Contains(index))
        {
            _selectedLayerIndices.Clear();
            _selectedLayerIndices.Add(index);
            _doc.ActiveLayerIndex = index;
        }
        // The clicked index is kept separately from the selection, because the shared-asset
        // release acts on this one layer. The client coordinates position the menu.
        _layerContextMenuIndex = index;
        _layerContextMenuX = e.ClientX;
        _layerContextMenuY = e.ClientY;
        _showLayerContextMenu = true;
    }

    private async Task ContextMenuNewLayer()
    {
        _showLayerContextMenu = false;
        // The name counts all layers, presets included. For example, with three layers present the
        // new one is "Layer 4", so names can repeat after deletions.
        var layer  = new EditorLayer { Name = $"Layer {_doc.Layers.Count + 1}" };
        var cmd    = new AddLayerCommand(layer);
        _undoRedo.Execute(cmd, _doc);
        // The selection is reset to whatever `ActiveLayerIndex` is once the command has run.
        _selectedLayerIndices.Clear(); _selectedLayerIndices.Add(_doc.ActiveLayerIndex);
        await RenderCanvas();
    }

    private async Task ContextMenuDuplicate()
    {
        _showLayerContextMenu = false;
        await DuplicateActiveLayer();
        // After duplicating, the selection is narrowed to the active layer, as in the other menu
        // actions.
        _selectedLayerIndices.Clear(); _selectedLayerIndices.Add(_doc.ActiveLayerIndex);
        StateHasChanged();
    }

    private async Task ContextMenuDelete()
    {
        _showLayerContextMenu = false;
        // Collect valid selected indices (sorted descending) that are not presets
        var toDelete = _selectedLayerIndices
            .OrderByDescending(i => i)
            .Where(i => i >= 0 && i < _doc.Layers.Count && !_doc.Layers[i].IsPreset)
            .ToList();

        // Enforce ≥ 1 non-preset layer rule
        int nonPresetCount = _doc.Layers.Count(l => !l.IsPreset);
        // At least one non-preset layer must survive. Because the list is in descending order,
        // `Take` keeps the highest indices for deletion. For example, if layers 0, 1 and 2 are the
        // only non-presets and all are selected, the list is 2, 1, 0, becomes 2, 1, and layer 0
        // survives.
        if (toDelete.Count >= nonPresetCount)
            toDelete = toDelete.Take(nonPresetCount - 1).ToList();

        // Nothing is executed when only presets or out-of-range indices were selected, or when the
        // cap leaves no layers to delete.
        if (toDelete.Count == 0) return;

        // Layer Ids are read before anything is removed. All removals run as one
        // `CompositeCommand`, which forms a single history entry.
        var cmds = new List<IEditorCommand>();
        foreach (int idx in toDelete)
            cmds.Add(new RemoveLayerCommand(_doc.Layers[idx].Id));

        var composite = new CompositeCommand("Delete layers", cmds);
        _undoRedo.Execute(composite, _doc);
        // The selected object is dropped because it may have belonged to a removed layer.
        _selectedObject = null;
        _selectedLayerIndices.Clear(); _selectedLayerIndices.Add(_doc.ActiveLayerIndex);
        await RenderCanvas();
    }

    private async Task ContextMenuAddMask()
    {
        _showLayerContextMenu = false;
        await AddLayerMask();
    }

    /// <summary>
    /// Acts only in banner mode, with an active banner and a valid right-clicked index. Each failed
    /// check returns quietly after the menu has closed.
    /// </summary>
    private async Task ContextMenuReleaseSharedAsset()
    {
        _showLayerContextMenu = false;
        if (_bannerTemplate is null) return;
        var style = _bannerTemplate.ActiveBanner;
        if (style is null) return;
        if (_layerContextMenuIndex < 0 || _layerContextMenuIndex >= _doc.Layers.Count) return;
        var layer = _doc.Layers[_layerContextMenuIndex];

        // Finds the active banner's attached layer reference whose shared asset holds a layer with
        // the same Id as the clicked layer. References already detached are skipped.
        var layerRef = style.LayerRefs.FirstOrDefault(r =>
            !r.IsDetached &&
            _bannerTemplate.SharedAssets.FirstOrDefault(sa => sa.Id == r.SharedAssetId)?.Layer.Id == layer.Id);
        if (layerRef is null) return;

        var shared = _bannerTemplate.SharedAssets.FirstOrDefault(a => a.Id == layerRef.SharedAssetId);
        if (shared is null) return;

        // Marking the reference detached and storing a `CloneLayer` copy of the shared layer gives
        // this banner its own layer. `RebuildBannerDocument` then regenerates `_doc` from the
        // style.
        layerRef.IsDetached    = true;
        layerRef.DetachedLayer = CloneLayer(shared.Layer);
        RebuildBannerDocument(style);
        await RenderCanvas();
    }

    /// <summary>
    /// Stores only the layer index and menu position. The mask actions receive the layer itself.
    /// </summary>
    private void OnMaskContextMenu(int layerIndex, MouseEventArgs e)
    {
        _maskContextMenuLayerIndex = layerIndex;
        _maskContextMenuX = e.ClientX;
        _maskContextMenuY = e.ClientY;
        _showMaskContextMenu = true;
    }

    /// <summary>
    /// Flips `IsMaskVisible` in place, outside the command history, and re-renders.
    /// </summary>
    private async Task ToggleMaskEnabled(EditorLayer layer)
    {
        _showMaskContextMenu = false;
        layer.IsMaskVisible = !layer.IsMaskVisible;
        await RenderCanvas();
        StateHasChanged();
    }

    /// <summary>
    /// Resets every mask field on the given layer, including the offsets, and sets `IsMaskVisible`
    /// back to true. Unlike `DeleteLayerMask`, it makes no JS call to remove the mask image.
    /// </summary>
    private async Task DeleteMask(EditorLayer layer)
    {
        _showMaskContextMenu = false;
        layer.HasMask          = false;
        layer.IsMaskActive     = false;
        layer.IsMaskVisible    = true;
        layer.MaskImageId      = null;
        layer.MaskThumbnailDataUrl = null;
        layer.MaskOffsetX      = 0;
        layer.MaskOffsetY      = 0;
        await RenderCanvas();
        StateHasChanged();
    }

    // ── Merge layers ──────────────────────────────────────────────────────
    private async Task MergeSelectedLayers()
    {
        _showLayerContextMenu = false;

        // Only valid, non-preset selected indices take part, sorted ascending. Fewer than two
        // leaves nothing to merge.
        var indices = _selectedLayerIndices
            .Where(i => i >= 0 && i < _doc.Layers.Count && !_doc.Layers[i].IsPreset)
            .OrderBy(i => i).ToList();
        if (indices.Count < 2) return;

        int targetIdx = indices[0];
        var target = _doc.Layers[targetIdx];
        var mergedName = "Merged";

        // Collect all objects from all selected layers into the target
        var allObjects = new List<EditorObject>();
        // Objects are gathered layer by layer in index order, each layer's objects sorted by
        // `ZOrder`, and then renumbered 0..n-1. For example, objects with `ZOrder` 0 and 1 on
        // layer 1 and `ZOrder` 0 on layer 3 become 0, 1 and 2, with layer 3's object last. These
        // are the same object instances, renumbered before any command runs.
        foreach (int idx in indices)
        {
            var layer = _doc.Layers[idx];
            foreach (var obj in layer.Objects.OrderBy(o => o.ZOrder))
                allObjects.Add(obj);
        }

        // Reindex ZOrder
        for (int i = 0; i < allObjects.Count; i++)
            allObjects[i].ZOrder = i;

        // Build merged layer
        var merged = new EditorLayer
        {
            Name = mergedName,
            Opacity = target.Opacity,
            IsVisible = true,
            BlendMode = target.BlendMode,
            GroupId = target.GroupId
        };
        // The merged layer takes opacity, blend mode and group from the lowest-index selected
        // layer and is always visible. No mask or adjustment values are set on it.
        merged.Objects.AddRange(allObjects);

        // Add the merged layer, then remove the old layers in reverse order (adding first, so no
        // removal meets the last layer, which RemoveLayerCommand refuses)
        var cmds = new List<IEditorCommand> { new AddLayerCommand(merged) };
        // Ids are captured now, before the composite runs, so index shifts caused by earlier
        // removals cannot point a command at the wrong layer.
        foreach (int idx in indices.OrderByDescending(i => i))
            cmds.Add(new RemoveLayerCommand(_doc.Layers[idx].Id));

        var composite = new CompositeCommand("Merge layers", cmds);
        _undoRedo.Execute(composite, _doc);

        // The merged layer is located by reference after the removals have shifted indices. If it
        // is not found, `ActiveLayerIndex` is left as the commands set it.
        int newIdx = _doc.Layers.IndexOf(merged);
        if (newIdx >= 0) _doc.ActiveLayerIndex = newIdx;
        _selectedLayerIndices.Clear();
        _selectedLayerIndices.Add(_doc.ActiveLayerIndex);
        _selectedObject = null;
        await RenderCanvas();
    }

    // ── Group operations ───────────────────────────────────────────────────
    private void AddLayerGroup()
    {
        // The group is added straight to `_doc.Groups`, outside the command history, and is named
        // from the current group count plus one.
        var grp = new EditorLayerGroup { Name = $"Group {_doc.Groups.Count + 1}" };
        _doc.Groups.Add(grp);
    }

    /// <summary>
    /// Every member layer's `IsVisible` is overwritten with the group's new state. Showing a group
    /// therefore makes all its layers visible, including any that were hidden on their own. The
    /// render is started and not awaited.
    /// </summary>
    private void ToggleGroupVisibility(EditorLayerGroup group)
    {
        group.IsVisible = !group.IsVisible;
        foreach (var layer in _doc.Layers.Where(l => l.GroupId == group.Id))
            layer.IsVisible = group.IsVisible;
        _ = RenderCanvas();
    }

    /// <summary>
    /// Member layers are detached first, so no layer keeps a `GroupId` that names a group no longer
    /// in `_doc.Groups`. No re-render follows.
    /// </summary>
    private void DeleteGroup(EditorLayerGroup group)
    {
        // Ungroup all layers first
        foreach (var layer in _doc.Layers.Where(l => l.GroupId == group.Id))
            layer.GroupId = null;
        _doc.Groups.Remove(group);
    }

    private async Task StartGroupRename(EditorLayerGroup group)
    {
        // `StateHasChanged` followed by `Task.Yield` lets the rename input render before JS tries
        // to focus it. Any JS error is swallowed.
        _editingGroupId = group.Id;
        StateHasChanged();
        await Task.Yield();
        try { await (await GetJsModule()).InvokeVoidAsync("focusElement", _groupRenameInput); }
        catch { }
    }

    private void OnGroupDragStart(Guid groupId)
    {
        // Only recorded here. `OnGroupDrop` clears it and acts on the dragged layer instead.
        _dragGroupId = groupId;
    }

    private async Task OnGroupDrop(Guid targetGroupId)
    {
        // Dropping on a group moves the layer being dragged, if any, into that group. The layer
        // drag index is cleared only in that case.
        if (_dragLayerIndex >= 0 && _dragLayerIndex < _doc.Layers.Count)
        {
            _doc.Layers[_dragLayerIndex].GroupId = targetGroupId;
            _dragLayerIndex = -1;
            await RenderCanvas();
        }
        _dragGroupId = null;
    }

    private async Task AddLayerMask()
    {
        var layer = _doc.ActiveLayer;
        // A layer that already has a mask, or a preset layer, is left unchanged.
        if (layer.HasMask || layer.IsPreset) return;

        layer.HasMask      = true;
        layer.IsMaskActive = false;
        layer.IsMaskVisible = true;

        // Create a white mask image
        var maskId = $"mask_{layer.Id:N}";
        layer.MaskImageId = maskId;

        await (await GetJsModule()).InvokeVoidAsync("createMask",
            _canvasRef, maskId,
            (int)_doc.CanvasWidth, (int)_doc.CanvasHeight,
            "white");

        // Thumbnails are refreshed so the new mask thumbnail appears in the panel.
        await UpdateLayerThumbnails();
        StateHasChanged();
    }

    private async Task DeleteLayerMask()
    {
        var layer = _doc.ActiveLayer;
        // Works on the active layer. It removes the JS mask image when an id is set, then clears
        // the mask fields. `IsMaskVisible` and the offsets are left as they are.
        if (!layer.HasMask) return;

        if (!string.IsNullOrEmpty(layer.MaskImageId))
            await (await GetJsModule()).InvokeVoidAsync("removeImage", layer.MaskImageId);

        layer.HasMask          = false;
        layer.IsMaskActive     = false;
        layer.MaskImageId      = null;
        layer.MaskThumbnailDataUrl = null;

        await RenderCanvas();
        StateHasChanged();
    }

    private async Task UpdateLayerThumbnails()
    {
        // Does nothing until JS is initialised. Preset layers get no thumbnail from this method.
        if (!_jsInitialized) return;

        var js = await GetJsModule();

        foreach (var layer in _doc.Layers.Where(l => !l.IsPreset))
        {
            // Objects are serialised in `ZOrder` order. The adjustment payload is sent only when
            // the layer has adjustments, otherwise null.
            var serialized = layer.Objects.OrderBy(o => o.ZOrder)
                .Select(o => SerializeObject(o)).ToArray();

            var tintPayload = layer.HasAdjustments
                ? new { brightness=layer.AdjBrightness, contrast=layer.AdjContrast,
                        cyanRed=layer.AdjCyanRed, magentaGreen=layer.AdjMagentaGreen,
                        yellowBlue=layer.AdjYellowBlue, hue=layer.AdjHue,
                        saturation=layer.AdjSaturation, lightness=layer.AdjLightness,
                        invert=layer.AdjInvert, grayscale=layer.AdjGrayscale,
                        grayscaleMethod=layer.AdjGrayscaleMethod }
                : null;

            // Each 28×28 thumbnail is rendered from the full canvas size, and layers are processed
            // one at a time, each JS call awaited in turn.
            layer.ThumbnailDataUrl = await js.InvokeAsync<string?>("renderLayerThumbnail",
                new object?[] { _canvasRef, serialized,
                    (int)_doc.CanvasWidth, (int)_doc.CanvasHeight,
                    28, 28, tintPayload });

            // The mask thumbnail is refreshed only for a layer with a mask id. Otherwise any
            // earlier `MaskThumbnailDataUrl` stays as it is.
            if (layer.HasMask && !string.IsNullOrEmpty(layer.MaskImageId))
            {
                layer.MaskThumbnailDataUrl = await js.InvokeAsync<string?>("renderMaskThumbnail",
                    layer.MaskImageId, 28, 28);
            }
        }
    }

    private void ConfirmDeleteLayer(EditorLayer layer)
    {
        // Only records the layer and opens the confirmation dialog. `ExecuteDeleteLayer` does the
        // removal.
        _layerToDelete = layer;
        _showDeleteLayerConfirm = true;
    }

    private async Task ExecuteDeleteLayer()
    {
        // The dialog closes even when no layer is pending. Unlike `ContextMenuDelete`, this path
        // accepts preset layers.
        _showDeleteLayerConfirm = false;
        if (_layerToDelete is null) return;

        // Clean up preset animation before removing the layer
        if (_layerToDelete.IsPreset)
        {
            // For a preset, JS is told to destroy the layer by its "N"-format Id and its saved
            // speed entry is dropped before the removal command runs.
            await (await GetJsModule()).InvokeVoidAsync("destroyPresetLayer",
                _layerToDelete.Id.ToString("N"));
            _presetSavedSpeeds.Remove(_layerToDelete.Id);
        }

        var cmd = new RemoveLayerCommand(_layerToDelete.Id);
        _undoRedo.Execute(cmd, _doc);
        _selectedObject = null;
        _layerToDelete = null;
        await RenderCanvas();
    }

    // ── Drag-and-drop layer reorder ───────────────────────────────────────
    private void OnLayerDragStart(int index) => _dragLayerIndex = index;

    private async Task OnLayerDrop(int targetIndex)
    {
        _dropTargetIndex = -1;
        // The drop highlight is always cleared. Dropping with no drag in progress, or onto the
        // start position, does nothing.
        if (_dragLayerIndex < 0 || _dragLayerIndex == targetIndex) return;

        // The reorder runs through the history. After rendering, all preset layers are re-synced.
        var cmd = new ReorderLayerCommand(_dragLayerIndex, targetIndex);
        _undoRedo.Execute(cmd, _doc);
        _dragLayerIndex = -1;
        await RenderCanvas();
        await ReSyncAllPresetLayers();
    }

    private async Task ToggleTransformMode()
    {
        // Pressing the same mode again returns to move mode. Pressing transform while in rotate
        // mode switches straight to transform.
        _selectionMode = _selectionMode == _smTransform ? _smMove : _smTransform;
        await RenderCanvas();
    }

    private async Task ToggleRotateMode()
    {
        _selectionMode = _selectionMode == _smRotate ? _smMove : _smRotate;
        await RenderCanvas();
    }

    private async Task OnLayerThumbClick(EditorLayer layer, MouseEventArgs e)
    {
        // Every thumbnail click clears `IsMaskActive`. Only Ctrl or Cmd clicks on a layer that has
        // objects go on to select.
        layer.IsMaskActive = false;

        if ((e.CtrlKey || e.MetaKey) && layer.Objects.Count > 0)
        {
            // Activate this layer so marching ants render on its canvas
            int idx = _doc.Layers.IndexOf(layer);
            if (idx >= 0)
            {
                _doc.ActiveLayerIndex = idx;
                _selectedLayerIndices.Clear();
                _selectedLayerIndices.Add(idx);
            }
            // Replace canvas selection with union of all objects in this layer
            _doc.ClearSelection();
            // Every object on the layer is marked selected after the document selection is
            // cleared. `_selectedObject` becomes the last object in list order, not the one with
            // the highest `ZOrder`.
            foreach (var obj in layer.Objects)
                obj.IsSelected = true;
            _selectedObject = layer.Objects.LastOrDefault();

            // Switch to Select tool so marching ants and selection handles are active
            if (_activeTool != EditorTool.Select)
            {
                _activeTool = EditorTool.Select;
                await SyncToolAndCursorToJs();
            }

            // Build polygons for marching ants event
            var polygons = new List<object>();
            foreach (var obj in layer.Objects)
            {
                var pts = GetObjectShapePolygon(obj);
                if (pts is not null) polygons.Add(pts);
            }

            // If no object yields an outline, the method returns before marching ants and
            // rendering, but the objects stay selected.
            if (polygons.Count == 0) return;

            await (await GetJsModule()).InvokeVoidAsync("startMarchingAnts", _canvasRef, polygons);
            await RenderCanvas();
        }
    }

    /// <summary>
    /// Returns outline points rotated by `Rotation` degrees about the object's box centre. For
    /// example, for a box at 0,0 of size 10×4 rotated 90°, the centre is (5,2), and the top-left
    /// corner (dx −5, dy −2) maps to (5+2, 2−5) = (7, −3).
    /// </summary>
    private object[]? GetObjectShapePolygon(EditorObject obj)
    {
        double cx = obj.X + obj.Width / 2;
        double cy = obj.Y + obj.Height / 2;
        double rad = obj.Rotation * Math.PI / 180;
        (double X, double Y) RotatePoint(double px, double py)
        {
            double dx = px - cx, dy = py - cy;
            double cos = Math.Cos(rad), sin = Math.Sin(rad);
            return (cx + dx * cos - dy * sin, cy + dx * sin + dy * cos);
        }
        object RotateBezierNode(BezierNode n)
        {
            var (nx, ny) = RotatePoint(n.X, n.Y);
            return new { X = nx, Y = ny };
        }
        object RotatePathPoint(PathPoint p)
        {
            var (qx, qy) = RotatePoint(p.X, p.Y);
            return new { X = qx, Y = qy };
        }

        if (obj is ShapeObject so)
        {
            switch (so.ShapeType)
            {
                case ShapeType.Ellipse:
                    // An ellipse is approximated by 32 points, 11.25° apart, on the axes of half
                    // the width and half the height.
                    const int steps = 32;
                    var pts = new object[steps];
                    for (int i = 0; i < steps; i++)
                    {
                        double angle = i * 2 * Math.PI / steps;
                        double px = cx + obj.Width / 2 * Math.Cos(angle);
                        double py = cy + obj.Height / 2 * Math.Sin(angle);
                        var (rx, ry) = RotatePoint(px, py);
                        pts[i] = new { X = rx, Y = ry };
                    }
                    return pts;
                case ShapeType.Triangle:
                    // A triangle's apex is the top-centre of the box and its base spans the bottom
                    // corners.
                    var (ax, ay) = RotatePoint(obj.X + obj.Width / 2, obj.Y);
                    var (bx, by) = RotatePoint(obj.X + obj.Width, obj.Y + obj.Height);
                    var (cx2, cy2) = RotatePoint(obj.X, obj.Y + obj.Height);
                    return new object[] {
                        new { X = ax, Y = ay }, new { X = bx, Y = by }, new { X = cx2, Y = cy2 }
                    };
                default:
                    // Every other shape type uses the four box corners, clockwise from top-left.
                    var tl = RotatePoint(obj.X, obj.Y);
                    var tr = RotatePoint(obj.X + obj.Width, obj.Y);
                    var br = RotatePoint(obj.X + obj.Width, obj.Y + obj.Height);
                    var bl = RotatePoint(obj.X, obj.Y + obj.Height);
                    return new object[] {
                        new { X = tl.X, Y = tl.Y }, new { X = tr.X, Y = tr.Y },
                        new { X = br.X, Y = br.Y }, new { X = bl.X, Y = bl.Y }
                    };
            }
        }
        if (obj is PathObject path)
        {
            // Paths with more than one Bezier node use only the node anchors, ignoring control
            // points. Otherwise a path falls back to its plain points when there are more than
            // one.
            if (path.BezierNodes is { Count: > 1 })
                return path.BezierNodes.Select(RotateBezierNode).ToArray();
            if (path.Points.Count > 1)
                return path.Points.Select(RotatePathPoint).ToArray();
        }
        // Other objects, and paths with too few points, use the box if it has positive size.
        // Otherwise null is returned and the caller skips the object.
        if (obj.Width > 0 && obj.Height > 0)
        {
            var tl = RotatePoint(obj.X, obj.Y);
            var tr = RotatePoint(obj.X + obj.Width, obj.Y);
            var br = RotatePoint(obj.X + obj.Width, obj.Y + obj.Height);
            var bl = RotatePoint(obj.X, obj.Y + obj.Height);
            return new object[] { new { X = tl.X, Y = tl.Y }, new { X = tr.X, Y = tr.Y }, new { X = br.X, Y = br.Y }, new { X = bl.X, Y = bl.Y } };
        }
        return null;
    }

    private async Task StartLayerRename(EditorLayer layer)
    {
        // Same focus sequence as group renaming: render the input, yield, then focus through JS.
        _editingLayerId = layer.Id;
        StateHasChanged();
        await Task.Yield();
        try
        {
            await (await GetJsModule()).InvokeVoidAsync("focusElement", _layerRenameInput);
        }
        catch { /* ignore DOM timing errors */ }
    }

    private void CommitLayerRename(EditorLayer layer, ChangeEventArgs e)
    {
        // Input that is empty or only whitespace after trimming keeps the old name, but editing
        // still ends.
        var newName = e.Value?.ToString()?.Trim();
        if (!string.IsNullOrEmpty(newName))
        {
            layer.Name = newName;

            // In banner mode, also update the corresponding SharedAsset name so it is
            // persisted and visible consistently even after the layer is detached.
            if (IsBannerMode && _bannerTemplate is not null)
            {
                // The shared asset is matched by reference to this layer object, whereas the
                // release action matches by layer Id.
                var sharedAsset = _bannerTemplate.SharedAssets
                    .FirstOrDefault(a => a.Layer == layer);
                if (sharedAsset is not null)
                    sharedAsset.Name = newName;
            }
        }
        _editingLayerId = null;
    }

    private void OnLayerRenameKey(EditorLayer layer, KeyboardEventArgs e)
    {
        // Escape leaves editing without committing. All other keys are ignored here.
        if (e.Key == "Escape") _editingLayerId = null;
    }

    // ── Property panel updates ────────────────────────────────────────────
    private async Task SetObjectX(ChangeEventArgs e)
    {
        // Unparseable input leaves the object unchanged and skips rendering.
        if (_selectedObject is null) return;
        if (double.TryParse(e.Value?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var v))
        {
            // The change is passed as a delta so a linked mask moves with the object. Values are
            // parsed with the invariant culture, like opacity.
            var delta = v - _selectedObject.X;
            // For example, moving X from 100 to 130 passes a delta of 30 for X and 0 for Y to
            // `UpdateLinkedMaskOffset`.
            _selectedObject.X = v;
            UpdateLinkedMaskOffset(_selectedObject, delta, 0);
            await RenderCanvas();
        }
    }

    private async Task SetObjectY(ChangeEventArgs e)
    {
        if (_selectedObject is null) return;
        if (double.TryParse(e.Value?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var v))
        {
            var delta = v - _selectedObject.Y;
            _selectedObject.Y = v;
            UpdateLinkedMaskOffset(_selectedObject, 0, delta);
            await RenderCanvas();
        }
    }

    private async Task SetObjectWidth(ChangeEventArgs e)
    {
        if (_selectedObject is not null &&
            double.TryParse(e.Value?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var v))
        {
            // Width has a floor of 1, so 0 or −5 becomes 1. No mask offset is updated for size
            // changes.
            _selectedObject.Width = Math.Max(1, v);
            await RenderCanvas();
        }
    }

    private async Task SetObjectHeight(ChangeEventArgs e)
    {
        if (_selectedObject is not null &&
            double.TryParse(e.Value?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var v))
        {
            // Height has the same floor of 1 as width.
            _selectedObject.Height = Math.Max(1, v);
            await RenderCanvas();
        }
    }

    private async Task SetObjectRotation(ChangeEventArgs e)
    {
        if (_selectedObject is not null &&
            double.TryParse(e.Value?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var v))
        {
            // Rotation is stored in degrees as entered, with no wrapping. `GetObjectShapePolygon`
            // converts it to radians.
            _selectedObject.Rotation = v;
            await RenderCanvas();
        }
    }

    private async Task SetObjectOpacity(ChangeEventArgs e)
    {
        if (_selectedObject is not null &&
            double.TryParse(e.Value?.ToString(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v))
        {
            // `NumberStyles.Float` accepts exponent forms, so "5e-1" gives 0.5. The value is then
            // clamped, so 1.5 becomes 1.0 and −0.2 becomes 0.
            _selectedObject.Opacity = Math.Clamp(v, 0.0, 1.0);
            await RenderCanvas();
        }
    }
}
