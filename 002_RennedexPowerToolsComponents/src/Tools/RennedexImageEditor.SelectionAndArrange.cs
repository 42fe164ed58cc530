/*
 * Selection, history-jump and arrangement actions for the image editor component, each working on
 * the shared document `_doc`, the undo/redo stack `_undoRedo`, the current `_selectedObject` and
 * the active selection polygon. Pixel work such as flattening, filling, clipping, boolean shape
 * operations and mask uploads goes to the JavaScript module from `GetJsModule()`, which returns
 * base64 images or `ClipResult` data. Model edits are mostly wrapped in commands passed to
 * `_undoRedo.Execute`, with several steps grouped in a `CompositeCommand` so that one undo reverts
 * them together. Most actions then call `RenderCanvas(false)`, and many also call
 * `StateHasChanged()` to refresh the UI.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rennedex.PowerTools.Components.Common;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Null or empty data is skipped, so the mask keeps whatever bitmap the JS side already holds
    /// for that id.
    /// </summary>
    private async Task RestoreMaskBitmap(string maskId, string? base64)
    {
        if (string.IsNullOrEmpty(base64)) return;
        await (await GetJsModule()).InvokeAsync<int[]>("uploadImageFromBase64", maskId, base64);
    }

    private async Task GoToHistoryState(int index)
    {
        // The model jumps first, so the selection clear, the canvas resize and the mask restore
        // below all read the target state.
        _undoRedo.GoToState(index, _doc);
        _selectedObject = null;
        _doc.ClearSelection();
        // A crop in the jumped-over steps changes the canvas size.
        await ResizeJsCanvas();

        // Find which mask commands changed and restore their bitmap state
        var processedMasks = new Dictionary<string, string?>();
        // Loops by ascending index, so when several undo entries touch one mask, the entry with
        // the highest index sets its after-image.
        for (int i = 0; i < _undoRedo.UndoCount; i++)
        {
            if (_undoRedo.UndoHistory[i] is MaskPaintCommand mc)
                processedMasks[mc.MaskId] = mc.AfterBase64;
        }
        // Also handle redo items: mask may have changed
        foreach (var cmd in _undoRedo.RedoHistory)
        {
            if (cmd is MaskPaintCommand mc)
            {
                // Only masks with no undo entry are handled here, and the first redo entry met for
                // a mask sets the value. Later redo entries for that mask are skipped because the
                // key already exists.
                if (!processedMasks.ContainsKey(mc.MaskId))
                {
                    // Check if any undo command also targets this mask
                    var sameUndo = _undoRedo.UndoHistory
                        .OfType<MaskPaintCommand>()
                        .FirstOrDefault(c => c.MaskId == mc.MaskId);
                    // A match here supplies that undo entry's after-image. Otherwise the mask
                    // takes the before-image of its first redo entry, since none of its redo steps
                    // is applied.
                    if (sameUndo != null)
                        processedMasks[mc.MaskId] = sameUndo.AfterBase64;
                    else
                        processedMasks[mc.MaskId] = mc.BeforeBase64; // not applied yet: restore the state before it
                }
            }
        }

        // Each mask id is uploaded once, even if many commands touched it.
        foreach (var (maskId, base64) in processedMasks)
            await RestoreMaskBitmap(maskId, base64);

        // Preset layers are re-synced to JS after the jump, before the redraw.
        await SyncAllPresetLayersToJs();
        // A full redraw (not fast mode), so thumbnails and selection follow the restored state.
        await RenderCanvas(false);
    }

    private async Task RestoreSelectionPolygon(List<PathPoint>? polygon)
    {
        // The polygon is stored even when no ants are drawn, so later actions such as
        // `DeleteSelected` and `FillSelectionWithColor` still use it.
        _activeSelectionPolygon = polygon;
        var js = await GetJsModule();
        // Fewer than three points cannot enclose an area. `_hideExtras` also suppresses the
        // outline, so both cases stop the animation instead.
        if (polygon != null && polygon.Count >= 3 && !_hideExtras)
        {
            var pts = polygon.Select(p => new { x = p.X, y = p.Y }).ToArray();
            await js.InvokeVoidAsync("startMarchingAnts", _canvasRef, pts);
        }
        else
        {
            await js.InvokeVoidAsync("stopMarchingAnts");
        }
    }

    private async Task SelectAll()
    {
        // Four corners in canvas units, clockwise from the top-left. For an 800×600 canvas this
        // gives (0,0), (800,0), (800,600), (0,600).
        _activeSelectionPolygon = new List<PathPoint>
        {
            new(0, 0),
            new(_doc.CanvasWidth, 0),
            new(_doc.CanvasWidth, _doc.CanvasHeight),
            new(0, _doc.CanvasHeight)
        };
        // Select-all always starts non-inverted, whatever the previous invert state was.
        _isSelectionInverted = false;
        var js = await GetJsModule();
        await js.InvokeVoidAsync("startMarchingAnts", _canvasRef,
            _activeSelectionPolygon.Select(p => new { x = p.X, y = p.Y }).ToArray());
        StateHasChanged();
    }

    private async Task FillSelectionWithColor(string color)
    {
        var layer = _doc.ActiveLayer;

        // Phase 1: Find or create a flattened image object on the active layer
        var imgObj = layer.Objects.OfType<ImageObject>().FirstOrDefault();
        if (imgObj == null)
        {
            // No image on this layer — flatten all objects and create one
            var js = await GetJsModule();
            // Objects are sent sorted by `ZOrder`, so the flattened image keeps their stacking.
            var allObjsJson = layer.Objects.OrderBy(o => o.ZOrder).Select(SerializeObject).ToArray();
            var flattenedBase64 = await js.InvokeAsync<string?>("flattenLayerToImage",
                _canvasRef, allObjsJson, (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);
            // If flattening yields no image, the method returns before any object is removed, so
            // the layer stays as it was.
            if (string.IsNullOrEmpty(flattenedBase64)) return;

            // A fresh GUID names the new bitmap, so it cannot reuse an existing image id.
            var imageId = Guid.NewGuid().ToString();
            await js.InvokeVoidAsync("uploadImageFromBase64", imageId, flattenedBase64);

            imgObj = new ImageObject
            {
                X = 0, Y = 0,
                Width = _doc.CanvasWidth, Height = _doc.CanvasHeight,
                ImageId = imageId,
                SourceWidth = (int)_doc.CanvasWidth, SourceHeight = (int)_doc.CanvasHeight
            };

            // `ToList` takes a snapshot, because each remove command changes `layer.Objects`
            // during the loop. Each removal and the final add are separate history entries.
            foreach (var obj in layer.Objects.ToList())
            {
                var removeCmd = new RemoveObjectCommand(obj, layer.Id);
                _undoRedo.Execute(removeCmd, _doc);
            }
            var addCmd = new AddObjectCommand(imgObj, layer.Id);
            _undoRedo.Execute(addCmd, _doc);
        }

        // Phase 2: Convert selection polygon to image's local coordinates
        var scaleX = imgObj.Width > 0 ? imgObj.SourceWidth / imgObj.Width : 1;
        var scaleY = imgObj.Height > 0 ? imgObj.SourceHeight / imgObj.Height : 1;

        // With no active polygon, `selPoly` is null and is passed to JS as null.
        var selPoly = _activeSelectionPolygon?.Select(p =>
            new { x = (p.X - imgObj.X) * scaleX, y = (p.Y - imgObj.Y) * scaleY }).ToArray();

        var jsFill = await GetJsModule();
        // The fill runs in JS and returns the image as it was before the fill. A null result means
        // no history entry is recorded.
        var beforeB64 = await jsFill.InvokeAsync<string?>("fillSelectionWithColor",
            _canvasRef, imgObj.ImageId, color, selPoly);

        if (beforeB64 != null)
        {
            var afterB64 = await jsFill.InvokeAsync<string?>("getImageAsBase64", imgObj.ImageId) ?? "";
            // The fill has already changed the pixels, so the command only carries the before and
            // after images for undo and redo.
            _undoRedo.Push(new CloneStampCommand(_doc.ActiveLayer.Id, imgObj.ImageId, beforeB64, afterB64));
        }

        await RenderCanvas(false);
        StateHasChanged();
    }

    private async Task InvertSelection()
    {
        // The flag toggles on every call, even when the layer turns out to be empty below.
        _isSelectionInverted = !_isSelectionInverted;

        // Flip IsSelected on all objects on the active layer
        foreach (var obj in _doc.ActiveLayer.Objects)
            obj.IsSelected = !obj.IsSelected;

        // The last selected object in layer order becomes `_selectedObject`, or null when the flip
        // left nothing selected.
        _selectedObject = _doc.ActiveLayer.Objects.Where(o => o.IsSelected).ToList().Count > 0
            ? _doc.ActiveLayer.Objects.Where(o => o.IsSelected).ToList().Last()
            : null;

        // Check if there are any remaining selected objects
        var remainingSelected = _doc.ActiveLayer.Objects.Where(o => o.IsSelected).ToList();
        var allObjs = _doc.ActiveLayer.Objects;

        // With no objects there is nothing to outline, so the ants stop and no polygons are built.
        if (allObjs.Count == 0)
        {
            var js2 = await GetJsModule();
            await js2.InvokeVoidAsync("stopMarchingAnts");
            return;
        }

        // Build polygons: inverted mode outlines the canvas and all objects,
        // normal mode outlines the selected objects
        var polygons = new List<object[]>();

        // The canvas rectangle is inset by one unit on each side, unlike the full-canvas rectangle
        // in `SelectAll`.
        if (_isSelectionInverted)
        {
            // Complementary polygon: canvas rect
            polygons.Add(new[] {
                new { x = 1.0, y = 1.0 },
                new { x = _doc.CanvasWidth - 1.0, y = 1.0 },
                new { x = _doc.CanvasWidth - 1.0, y = _doc.CanvasHeight - 1.0 },
                new { x = 1.0, y = _doc.CanvasHeight - 1.0 }
            });
            // Every object's outline is added, whatever its selected state, together with the
            // canvas rectangle.
            foreach (var obj in allObjs)
            {
                var uniquePts = GetObjectShapePolygon(obj);
                // Objects for which `GetObjectShapePolygon` returns null add no outline.
                if (uniquePts != null)
                    polygons.Add(uniquePts);
            }
        }
        else
        {
            foreach (var obj in remainingSelected)
            {
                var uniquePts = GetObjectShapePolygon(obj);
                if (uniquePts != null)
                    polygons.Add(uniquePts);
            }
        }

        var js = await GetJsModule();
        if (polygons.Count > 0)
            await js.InvokeVoidAsync("startMarchingAnts", _canvasRef, polygons);
        else
            await js.InvokeVoidAsync("stopMarchingAnts");
    }



    /// <summary>
    /// `col` and `row` each pick 0 for the start edge, 1 for the centre or 2 for the end edge. Any
    /// other value keeps that axis where it is.
    /// </summary>
    private async Task SnapObjectTo(int col, int row)
    {
        if (_selectedObject == null) return;
        _showSnapToPopup = false;
        var oldX = _selectedObject.X;
        var oldY = _selectedObject.Y;
        // Centre example: on an 800-wide canvas, an object 200 wide gets X = (800 − 200) / 2 =
        // 300.
        var newX = col switch { 0 => 0.0, 1 => (_doc.CanvasWidth - _selectedObject.Width) / 2, 2 => _doc.CanvasWidth - _selectedObject.Width, _ => oldX };
        var newY = row switch { 0 => 0.0, 1 => (_doc.CanvasHeight - _selectedObject.Height) / 2, 2 => _doc.CanvasHeight - _selectedObject.Height, _ => oldY };
        // Moves of 0.1 units or less add no command, so snapping an object that is already in
        // place leaves the history unchanged.
        if (Math.Abs(newX - oldX) > 0.1 || Math.Abs(newY - oldY) > 0.1)
        {
            MoveObjectCommand moveCmd = new(_selectedObject.Id, oldX, oldY, newX, newY);
            var snapLayer = _doc.Layers.FirstOrDefault(l => l.Objects.Contains(_selectedObject));
            // A linked mask shifts by the same delta as the object, so a move of (+300, 0) adds
            // 300 to MaskOffsetX. Both commands form one composite, so a single undo reverts both.
            if (snapLayer != null && snapLayer.HasMask && snapLayer.IsMaskLinked)
            {
                var cmd = new MaskOffsetCommand(snapLayer.Id,
                    snapLayer.MaskOffsetX, snapLayer.MaskOffsetY,
                    snapLayer.MaskOffsetX + (newX - oldX), snapLayer.MaskOffsetY + (newY - oldY));
                _undoRedo.Execute(new CompositeCommand("Snap", new List<IEditorCommand> { moveCmd, cmd }), _doc);
            }
            else
            {
                _undoRedo.Execute(moveCmd, _doc);
            }
        }
        await RenderCanvas(false);
        StateHasChanged();
    }



    /// <summary>
    /// The copy is placed 10 units right and down, gets `ZOrder` equal to the current object count,
    /// and becomes the only selected object in move mode.
    /// </summary>
    private async Task DuplicateSelectedObject()
    {
        if (_selectedObject == null) return;
        var layer = _doc.Layers.FirstOrDefault(l => l.Objects.Contains(_selectedObject));
        if (layer == null) return;

        // Only the four known object types are copied. Any other type yields null, and the method
        // returns without changes.
        EditorObject? dup = _selectedObject switch
        {
            ImageObject img => new ImageObject
            {
                X = img.X + 10, Y = img.Y + 10, Width = img.Width, Height = img.Height,
                Rotation = img.Rotation, Opacity = img.Opacity, ZOrder = layer.Objects.Count,
                ImageId = img.ImageId, SourceWidth = img.SourceWidth, SourceHeight = img.SourceHeight,
                Crop = img.Crop, Brightness = img.Brightness, Contrast = img.Contrast,
                Saturation = img.Saturation, FlipH = img.FlipH, FlipV = img.FlipV
            },
            ShapeObject s => new ShapeObject
            {
                X = s.X + 10, Y = s.Y + 10, Width = s.Width, Height = s.Height,
                Rotation = s.Rotation, Opacity = s.Opacity, ZOrder = layer.Objects.Count,
                ShapeType = s.ShapeType, FillColor = s.FillColor, StrokeColor = s.StrokeColor,
                StrokeWidth = s.StrokeWidth, StrokeAlignment = s.StrokeAlignment, CornerRadius = s.CornerRadius,
                LineDash = s.LineDash, ArrowStart = s.ArrowStart, ArrowEnd = s.ArrowEnd
            },
            TextObject t => new TextObject
            {
                X = t.X + 10, Y = t.Y + 10, Width = t.Width, Height = t.Height,
                Rotation = t.Rotation, Opacity = t.Opacity, ZOrder = layer.Objects.Count,
                Text = t.Text, FontFamily = t.FontFamily, FontSize = t.FontSize,
                FontWeight = t.FontWeight, FontStyle = t.FontStyle, Color = t.Color,
                TextAlign = t.TextAlign, FontUrl = t.FontUrl
            },
            PathObject p => new PathObject
            {
                X = p.X + 10, Y = p.Y + 10, Width = p.Width, Height = p.Height,
                Rotation = p.Rotation, Opacity = p.Opacity, ZOrder = layer.Objects.Count,
                Points = p.Points.Select(pt => new PathPoint(pt.X, pt.Y)).ToList(),
                BezierNodes = p.BezierNodes?.Select(n => new BezierNode { X = n.X, Y = n.Y, Cp1X = n.Cp1X, Cp1Y = n.Cp1Y, Cp2X = n.Cp2X, Cp2Y = n.Cp2Y, IsSmooth = n.IsSmooth }).ToList(),
                StrokeColor = p.StrokeColor, StrokeWidth = p.StrokeWidth, IsClosed = p.IsClosed,
                LineCap = p.LineCap, LineJoin = p.LineJoin, Hardness = p.Hardness, FalloffCurve = p.FalloffCurve
            },
            _ => null
        };
        if (dup == null) return;

        var addCmd = new AddObjectCommand(dup, layer.Id);
        _undoRedo.Execute(addCmd, _doc);
        _doc.ClearSelection();
        dup.IsSelected = true;
        _selectedObject = dup;
        _selectionMode = _smMove;
        await RenderCanvas(false);
        StateHasChanged();
    }



    /// <summary>
    /// Moves the selected object onto a new layer named after its kind plus the layer count, such
    /// as "Text 3" when three layers exist.
    /// </summary>
    private async Task ExtractToSeparateLayer()
    {
        if (_selectedObject == null) return;
        var sourceLayer = _doc.Layers.FirstOrDefault(l => l.Objects.Contains(_selectedObject));
        // A layer holding only this object is left as it is, because extracting it would leave an
        // empty layer behind.
        if (sourceLayer == null || sourceLayer.Objects.Count <= 1) return; // need at least 2 objects

        var obj = _selectedObject;
        var typeName = obj switch
        {
            ImageObject => "Image", ShapeObject s => s.ShapeType.ToString(), TextObject => "Text", PathObject => "Path", _ => "Object"
        };
        var newLayer = new EditorLayer { Name = $"{typeName} {_doc.Layers.Count}" };

        var removeCmd = new RemoveObjectCommand(obj, sourceLayer.Id);
        var addLayerCmd = new AddLayerCommand(newLayer);
        var addObjCmd = new AddObjectCommand(obj, newLayer.Id);
        // The order matters: the new layer must exist before the object can be added to it.
        // Grouping the steps lets one undo restore the original layer.
        var composite = new CompositeCommand("Extract to layer", new List<IEditorCommand> { removeCmd, addLayerCmd, addObjCmd });
        _undoRedo.Execute(composite, _doc);
        _doc.ClearSelection();
        obj.IsSelected = true;
        _selectedObject = obj;
        await RenderCanvas(false);
        StateHasChanged();
    }



    private async Task DeleteSelected()
    {
        // Masked selection → partial clip: clear marching ants and trim within polygon
        if (_activeSelectionPolygon != null && _activeSelectionPolygon.Count >= 3)
        {
            await PartialDeleteWithPolygon(_activeSelectionPolygon);
            // The polygon is cleared and the ants stopped after the clip, so a second delete falls
            // through to object deletion.
            _activeSelectionPolygon = null;
            var jsClear = await GetJsModule();
            await jsClear.InvokeVoidAsync("stopMarchingAnts");
            return;
        }

        // Normal object deletion
        var selected = _doc.AllSelectedObjects();
        if (selected.Count == 0) return;

        var commands = new List<IEditorCommand>();
        foreach (var obj in selected)
        {
            // `First` requires every selected object to belong to a layer, or it throws.
            var layer = _doc.Layers.First(l => l.Objects.Contains(obj));
            commands.Add(new RemoveObjectCommand(obj, layer.Id));
        }

        // All removals across layers form one composite, so a single undo restores every deleted
        // object.
        var composite = new CompositeCommand("Delete selected", commands);
        _undoRedo.Execute(composite, _doc);
        _selectedObject = null;
        await RenderCanvas(false);
    }

    private async Task AlignObjects(AlignmentType alignType)
    {
        var selected = _doc.AllSelectedObjects();
        // Alignment needs at least two objects and distribution at least three. Smaller selections
        // return without adding a command.
        if (selected.Count < 2) return;

        var cmd = new AlignObjectsCommand(alignType, selected);
        _undoRedo.Execute(cmd, _doc);
        await RenderCanvas(false);
    }

    private async Task DistributeObjects(DistributionType distType)
    {
        var selected = _doc.AllSelectedObjects();
        if (selected.Count < 3) return;

        var cmd = new DistributeObjectsCommand(distType, selected);
        _undoRedo.Execute(cmd, _doc);
        await RenderCanvas(false);
    }

    private async Task AddSmartFilter(string type)
    {
        var layer = _doc.ActiveLayer;
        // Creates the filter list on first use. The new filter is added straight to the layer, not
        // through `_undoRedo`.
        layer.SmartFilters ??= new List<SmartFilter>();

        // Unknown type names get an empty parameter set, and `GetSmartFilterParam` then returns
        // its caller's default.
        var defaultParams = type switch
        {
            "GaussianBlur" => new Dictionary<string, object> { ["radius"] = 5.0 },
            "Sharpen" => new Dictionary<string, object> { ["amount"] = 50.0 },
            "Noise" => new Dictionary<string, object> { ["amount"] = 20.0 },
            "Sepia" => new Dictionary<string, object> { ["intensity"] = 100.0 },
            "Vignette" => new Dictionary<string, object> { ["strength"] = 50.0 },
            _ => new Dictionary<string, object>()
        };

        layer.SmartFilters.Add(new SmartFilter { Type = type, Parameters = defaultParams });
        await RenderCanvas(false);
        StateHasChanged();
    }

    private static double GetSmartFilterParam(SmartFilter filter, string key, double defaultValue)
    {
        // A value may be a double, a `JsonElement` (as after JSON deserialization), or anything
        // whose text parses as a number in invariant culture. A missing key or an unparsable value
        // gives `defaultValue`.
        if (filter.Parameters.TryGetValue(key, out var val))
        {
            if (val is double d) return d;
            if (val is System.Text.Json.JsonElement je) return je.GetDouble();
            if (double.TryParse(val?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var parsed)) return parsed;
        }
        return defaultValue;
    }

    private async Task ApplyBooleanOperation(BooleanOperation op)
    {
        var selected = _doc.AllSelectedObjects();
        // Only the first two selected shapes take part. Other selected shapes and non-shape
        // objects stay as they are.
        var shapes = selected.Where(o => o is ShapeObject).Cast<ShapeObject>().ToList();
        if (shapes.Count < 2) return;

        var layer = _doc.Layers.FirstOrDefault(l => l.Objects.Contains(shapes[0]));
        if (layer == null) return;

        var js = await GetJsModule();
        var json1 = SerializeObject(shapes[0]);
        var json2 = SerializeObject(shapes[1]);

        // The operation name is passed lowercased, so `Union` is sent as "union".
        var result = await js.InvokeAsync<ClipResult?>("booleanShapeOperation",
            json1, json2, op.ToString().ToLowerInvariant(),
            (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);

        if (result == null) return;

        var removeCmd1 = new RemoveObjectCommand(shapes[0], layer.Id);
        // The second shape is removed from its own layer, with a fallback to the first shape's
        // layer if it has none.
        var removeCmd2 = new RemoveObjectCommand(shapes[1], (_doc.Layers.FirstOrDefault(l => l.Objects.Contains(shapes[1])) ?? layer).Id);

        // The result is an image that takes the first shape's `ZOrder`, placed on the first
        // shape's layer.
        var resultImg = new ImageObject
        {
            X = result.X, Y = result.Y,
            Width = result.Width, Height = result.Height,
            ImageId = result.ImageId,
            SourceWidth = result.SourceWidth, SourceHeight = result.SourceHeight,
            ZOrder = shapes[0].ZOrder, Opacity = 1.0
        };
        var addCmd = new AddObjectCommand(resultImg, layer.Id);

        // Both removals and the add form one composite, so a single undo brings back both source
        // shapes.
        var composite = new CompositeCommand("Boolean " + op, new List<IEditorCommand> { removeCmd1, removeCmd2, addCmd });
        _undoRedo.Execute(composite, _doc);
        _doc.ClearSelection();
        resultImg.IsSelected = true;
        _selectedObject = resultImg;
        _selectionMode = _smMove;
        await RenderCanvas(false);
        StateHasChanged();
    }

    private async Task PartialDeleteWithPolygon(List<PathPoint> polygon)
    {
        var js = await GetJsModule();
        var polyPts = polygon.Select(p => new { x = p.X, y = p.Y }).ToArray();
        var commands = new List<IEditorCommand>();

        // Hidden, locked and preset layers are skipped, so their objects survive the cut.
        foreach (var layer in _doc.Layers.Where(l => l.IsVisible && !l.IsLocked && !l.IsPreset))
        {
            foreach (var obj in layer.Objects.ToList())
            {
                // A cheap bounding-box test runs first, so the JS clip is only called for objects
                // that may overlap.
                if (!ObjectIntersectsPolygon(obj, polygon)) continue;

                var objJson = SerializeObject(obj);
                var result = await js.InvokeAsync<ClipResult?>("clipObjectWithPolygon",
                    objJson, polyPts, (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);

                // Every overlapping object is removed. When JS returns a clip result, a raster
                // replacement is added in its place, so a null result means the object is removed
                // outright.
                commands.Add(new RemoveObjectCommand(obj, layer.Id));

                if (result != null)
                {
                    // The replacement keeps the original's `ZOrder` and opacity. Rotation is reset
                    // to 0 for the clipped image.
                    var newImg = new ImageObject
                    {
                        X = result.X, Y = result.Y,
                        Width = result.Width, Height = result.Height,
                        ImageId = result.ImageId,
                        SourceWidth = result.SourceWidth, SourceHeight = result.SourceHeight,
                        ZOrder = obj.ZOrder, Opacity = obj.Opacity,
                        Rotation = 0
                    };
                    commands.Add(new AddObjectCommand(newImg, layer.Id));
                }
            }
        }

        // All layers' changes are executed as one composite, and only if at least one object was
        // affected.
        if (commands.Count > 0)
        {
            var composite = new CompositeCommand("Partial delete", commands);
            _undoRedo.Execute(composite, _doc);
        }

        _selectedObject = null;
        _doc.ClearSelection();
        await RenderCanvas(false);
    }

    /// <summary>
    /// Tests the object's axis-aligned box (rotation ignored) against the polygon in three stages,
    /// returning true at the first hit.
    /// </summary>
    private bool ObjectIntersectsPolygon(EditorObject obj, List<PathPoint> polygon)
    {
        // The box's four corners plus its centre are tested for lying inside the polygon.
        var corners = new[]
        {
            new PathPoint(obj.X, obj.Y),
            new PathPoint(obj.X + obj.Width, obj.Y),
            new PathPoint(obj.X, obj.Y + obj.Height),
            new PathPoint(obj.X + obj.Width, obj.Y + obj.Height),
            new PathPoint(obj.X + obj.Width / 2, obj.Y + obj.Height / 2)
        };
        foreach (var c in corners)
            if (PointInPolygon(c.X, c.Y, polygon)) return true;

        // Catches a polygon lying wholly inside the box, where no corner of the box is inside the
        // polygon.
        foreach (var p in polygon)
            if (p.X >= obj.X && p.X <= obj.X + obj.Width && p.Y >= obj.Y && p.Y <= obj.Y + obj.Height) return true;

        // Catches crossings with no contained points, such as a thin sliver that cuts across the
        // box. The modulo closes the polygon by joining the last vertex to the first.
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            if (SegmentsIntersect(a.X, a.Y, b.X, b.Y, obj.X, obj.Y, obj.X + obj.Width, obj.Y) ||
                SegmentsIntersect(a.X, a.Y, b.X, b.Y, obj.X + obj.Width, obj.Y, obj.X + obj.Width, obj.Y + obj.Height) ||
                SegmentsIntersect(a.X, a.Y, b.X, b.Y, obj.X, obj.Y + obj.Height, obj.X + obj.Width, obj.Y + obj.Height) ||
                SegmentsIntersect(a.X, a.Y, b.X, b.Y, obj.X, obj.Y, obj.X, obj.Y + obj.Height))
                return true;
        }
        return false;
    }
}
