/*
 * Handles pointer-driven editing for part of the image editor: resizing the selected object by its
 * eight handles, freehand brush and eraser strokes, clone stamping, spray strokes, the pen tool
 * for Bezier paths, and the start of calligraphy strokes. Most tools follow a start, continue, end
 * sequence that shares _currentDrawPoints and _isDragging. Continue steps only redraw a preview on
 * the overlay through the JavaScript module. End steps commit the result to _undoRedo. Object
 * additions go through Execute, which applies them. Pixel edits already made in JavaScript go
 * through Push with before and after images.
 */
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexImageEditor
{
    // --- Resize handle helpers ---

    private void ApplyResizeHandles(double dx, double dy, bool constrainAspect = false)
    {
        // Every value below is measured from the _dragObj* snapshot taken when the drag began, so
        // repeated calls during one drag recompute from the same origin and never compound.
        if (_selectedObject == null) return;

        double right = _dragObjStartX + _dragObjStartW;
        double bottom = _dragObjStartY + _dragObjStartH;
        // Width over height of the starting box; a zero height falls back to 1 so the division
        // cannot fail.
        double origAspect = _dragObjStartH != 0 ? _dragObjStartW / _dragObjStartH : 1;

        // Track new edges independently
        double newX = _dragObjStartX;
        double newY = _dragObjStartY;
        double newW = _dragObjStartW;
        double newH = _dragObjStartH;

        // Handle indices run 0 to 7: the top-left corner, top edge, top-right corner, left edge,
        // right edge, bottom-left corner, bottom edge and bottom-right corner. A moved left or top
        // edge takes its size from the fixed opposite edge. For example, with X=10, W=100,
        // top-left dx=20 and no snap change, newX=30 and newW=110-30=80.
        switch (_dragHandle)
        {
            case 0: // TL
                newX = Snap(_dragObjStartX + dx);
                newY = Snap(_dragObjStartY + dy);
                newW = right - newX;
                newH = bottom - newY;
                break;
            case 1: // Top
                newY = Snap(_dragObjStartY + dy);
                newH = bottom - newY;
                break;
            case 2: // TR
                newY = Snap(_dragObjStartY + dy);
                newW = Snap(right + dx) - newX;
                newH = bottom - newY;
                break;
            case 3: // Left
                newX = Snap(_dragObjStartX + dx);
                newW = right - newX;
                break;
            case 4: // Right
                newW = Snap(right + dx) - newX;
                break;
            case 5: // BL
                newX = Snap(_dragObjStartX + dx);
                newW = right - newX;
                newH = Snap(bottom + dy) - newY;
                break;
            case 6: // Bottom
                newH = Snap(bottom + dy) - newY;
                break;
            case 7: // BR
                newW = Snap(right + dx) - newX;
                newH = Snap(bottom + dy) - newY;
                break;
        }

        // Apply aspect constraint
        if (constrainAspect && origAspect > 0)
        {
            // For an edge handle, the other dimension follows the aspect ratio and the box stays
            // centred on its starting middle. For a corner, the larger of |dx| and |dy| decides
            // which dimension drives. For example, a 200×100 box dragged bottom-right by dx=40,
            // dy=10 gets W=240, so H becomes 120.
            switch (_dragHandle)
            {
                case 1: case 6:
                    newW = newH * origAspect;
                    newX = _dragObjStartX + (_dragObjStartW - newW) / 2;
                    break;
                case 3: case 4:
                    newH = newW / origAspect;
                    newY = _dragObjStartY + (_dragObjStartH - newH) / 2;
                    break;
                default:
                    double fitH = newW / origAspect;
                    double fitW = newH * origAspect;
                    if (Math.Abs(dx) >= Math.Abs(dy))
                    {
                        newH = fitH;
                        // For top corners the bottom edge is the anchor, so Y is recomputed from
                        // it after the height changes.
                        if (_dragHandle is 0 or 2) newY = bottom - newH;
                    }
                    else
                    {
                        newW = fitW;
                        // For left corners the right edge is the anchor, so X moves to keep it in
                        // place.
                        if (_dragHandle is 0 or 5) newX = right - newW;
                    }
                    break;
            }
        }

        // Recompute edges after constraint
        bool hasLeft = _dragHandle is 0 or 3 or 5;
        bool hasTop = _dragHandle is 0 or 1 or 2;
        bool hasRight = _dragHandle is 2 or 4 or 7;
        bool hasBottom = _dragHandle is 5 or 6 or 7;

        var (snappedX, snappedY, snappedW, snappedH) = SnapResizeEdges(
            newX, newY, newW, newH, hasLeft, hasTop, hasRight, hasBottom, _selectedObject.Id);

        newX = snappedX;
        newY = snappedY;
        newW = snappedW;
        newH = snappedH;

        // Enforce minimum 5px
        if (newW < 5) { newW = 5; if (hasLeft) newX = right - 5; }
        if (newH < 5) { newH = 5; if (hasTop) newY = bottom - 5; }

        _selectedObject.X = newX;
        _selectedObject.Y = newY;
        _selectedObject.Width = newW;
        _selectedObject.Height = newH;

        // Scale Bezier nodes to track the resize
        if (_selectedObject is PathObject resizedPath
            && resizedPath.BezierNodes != null
            && _pathResizeSnapshotNodes != null
            && _dragObjStartW > 0 && _dragObjStartH > 0)
        {
            // Nodes are scaled from the snapshot, not from their current positions, about the
            // starting top-left corner. For example, start X=0, W=100, a node at 50, and a new
            // X=10, W=200 give 10+50*2=110. The loop stops at the shorter of the two lists.
            double scaleW = newW / _dragObjStartW;
            double scaleH = newH / _dragObjStartH;
            for (int i = 0; i < resizedPath.BezierNodes.Count && i < _pathResizeSnapshotNodes.Count; i++)
            {
                var snap = _pathResizeSnapshotNodes[i];
                var node = resizedPath.BezierNodes[i];
                node.X = newX + (snap.X - _dragObjStartX) * scaleW;
                node.Y = newY + (snap.Y - _dragObjStartY) * scaleH;
                // Control points are optional per node; absent ones stay absent.
                if (snap.Cp1X.HasValue)
                {
                    node.Cp1X = newX + (snap.Cp1X!.Value - _dragObjStartX) * scaleW;
                    node.Cp1Y = newY + (snap.Cp1Y!.Value - _dragObjStartY) * scaleH;
                }
                if (snap.Cp2X.HasValue)
                {
                    node.Cp2X = newX + (snap.Cp2X!.Value - _dragObjStartX) * scaleW;
                    node.Cp2Y = newY + (snap.Cp2Y!.Value - _dragObjStartY) * scaleH;
                }
            }
        }
    }

    private CompositeCommand CreateObjectOnNewLayer(EditorObject obj, string typeName)
    {
        // The name uses the layer count before the new layer is added; with three layers it
        // becomes "<type> 3".
        var newLayer = new EditorLayer { Name = $"{typeName} {_doc.Layers.Count}" };
        var addLayer = new AddLayerCommand(newLayer);
        var addObj = new AddObjectCommand(obj, newLayer.Id);
        // Adding the layer comes first so that the object's target layer exists when the second
        // step runs. This method only builds the command; nothing happens until it is executed.
        return new CompositeCommand($"Add {typeName}", [addLayer, addObj]);
    }

    // --- Freehand drawing ---

    private void StartFreehandDraw(double x, double y)
    {
        _isDragging = true;
        _currentDrawPoints.Clear();
        _currentDrawPoints.Add(new PathPoint(x, y));
    }

    private async Task ContinueFreehandDraw(double x, double y)
    {
        // The point is recorded even when the layer is obscured, so the committed stroke still
        // contains it; only the preview is skipped.
        _currentDrawPoints.Add(new PathPoint(x, y));
        if (IsActiveLayerObscured()) return;

        var layer = _doc.ActiveLayer;
        // With an active mask, the preview is a fixed translucent red at full hardness, whatever
        // the brush colour.
        if (layer.HasMask && layer.IsMaskActive && !string.IsNullOrEmpty(layer.MaskImageId))
        {
            var js = await GetJsModule();
            var pts = _currentDrawPoints.Select(p => new { p.X, p.Y }).ToArray();
            // The eraser's footprint is three times the brush width. The same factor is used here,
            // below, and when the stroke is committed to the mask.
            double overlayWidth = _activeTool == EditorTool.Eraser ? _drawWidth * 3 : _drawWidth;
            await js.InvokeVoidAsync("drawOverlayPath", _canvasRef, pts,
                "rgba(255,0,0,0.4)", overlayWidth, 100);
            return;
        }

        var jsOverlay = await GetJsModule();
        // Outside a mask, the eraser preview paints in the document background colour. Its
        // hardness is the inverse of the feather, so feather 30 gives hardness 70.
        string strokeColor = _activeTool == EditorTool.Eraser ? _doc.BackgroundColor : _drawColor;
        var overlayPts = _currentDrawPoints.Select(p => new { p.X, p.Y }).ToArray();
        int overlayHardness = _activeTool == EditorTool.Eraser ? 100 - _eraserFeather : _brushHardness;
        double overlayWidth2 = _activeTool == EditorTool.Eraser ? _drawWidth * 3 : _drawWidth;
        // The whole point list is resent on every move, so the overlay redraws the full stroke
        // each time.
        await jsOverlay.InvokeVoidAsync("drawOverlayPath", _canvasRef, overlayPts,
            strokeColor, overlayWidth2, overlayHardness, _brushFalloffCurve);
    }

    private async Task EndFreehandDraw()
    {
        // A click without movement leaves one point, which is too few for a stroke, so nothing is
        // committed.
        if (_currentDrawPoints.Count < 2)
        {
            _isDragging = false;
            return;
        }

        var activeLayer = _doc.ActiveLayer;
        if (activeLayer.HasMask && activeLayer.IsMaskActive && !string.IsNullOrEmpty(activeLayer.MaskImageId))
        {
            var js = await GetJsModule();

            // The mask image is captured before and after painting, so the history entry can
            // restore either state.
            string beforeB64 = await js.InvokeAsync<string>("getImageAsBase64", activeLayer.MaskImageId) ?? "";

            // In the mask, the eraser paints white and the brush paints black.
            string maskColor = _activeTool == EditorTool.Eraser ? "#ffffff" : "#000000";
            double maskWidth = _activeTool == EditorTool.Eraser ? _drawWidth * 3 : _drawWidth;

            double mox = activeLayer.MaskOffsetX;
            double moy = activeLayer.MaskOffsetY;
            // Points are shifted by the mask offset because the mask image has its own origin.
            var pts = _currentDrawPoints.Select(p => new { X = p.X - mox, Y = p.Y - moy }).ToArray();
            // Mask erasing ignores the brush settings and uses full hardness with a linear curve.
            int maskStampHardness = _activeTool == EditorTool.Eraser ? 100 : _brushHardness;
            string maskStampCurve = _activeTool == EditorTool.Eraser ? "linear" : _brushFalloffCurve;
            await js.InvokeVoidAsync("paintToMask", activeLayer.MaskImageId, pts, maskColor, maskWidth,
                (int)_doc.CanvasWidth, (int)_doc.CanvasHeight, maskStampHardness, maskStampCurve);

            string afterB64 = await js.InvokeAsync<string>("getImageAsBase64", activeLayer.MaskImageId) ?? "";

            var maskCmd = new MaskPaintCommand(
                _activeTool == EditorTool.Eraser ? "Erase mask" : "Paint mask",
                activeLayer.MaskImageId,
                beforeB64) { AfterBase64 = afterB64 };
            // Push records the entry without running it, because the painting has already been
            // done in JavaScript.
            _undoRedo.Push(maskCmd);

            await js.InvokeVoidAsync("clearOverlay", _canvasRef);
            await RenderCanvas(false);
            _isDragging = false;
            return;
        }

        if (_activeTool == EditorTool.Eraser)
        {
            // Erasing an unmasked layer is handed off entirely, and this method returns without
            // the cleanup below.
            await ApplyEraserToLayer(activeLayer);
            return;
        }

        // Create vector PathObject from freehand points with Bezier smoothing
        var simplified = SimplifyPath(_currentDrawPoints, epsilon: 1.5);
        // The bounding box is computed from the simplified points. Its minimum size is 1, so a
        // perfectly horizontal or vertical stroke still gets a non-zero box.
        double minX = simplified.Min(p => p.X);
        double minY = simplified.Min(p => p.Y);
        double maxX = simplified.Max(p => p.X);
        double maxY = simplified.Max(p => p.Y);

        var path = new PathObject
        {
            X = minX,
            Y = minY,
            Width = Math.Max(maxX - minX, 1),
            Height = Math.Max(maxY - minY, 1),
            Points = simplified,
            StrokeColor = _drawColor,
            StrokeWidth = _drawWidth,
            Hardness = _brushHardness,
            FalloffCurve = _brushFalloffCurve
        };
        // A ZOrder equal to the current object count puts the new path above everything on the
        // layer.
        path.ZOrder = _doc.ActiveLayer.Objects.Count;
        var cmd = new AddObjectCommand(path, _doc.ActiveLayer.Id);
        _undoRedo.Execute(cmd, _doc);

        // The new path becomes the sole selection, ready to be moved straight away.
        _doc.ClearSelection();
        path.IsSelected = true;
        _selectedObject = path;
        _selectionMode = _smMove;

        var js2 = await GetJsModule();
        await js2.InvokeVoidAsync("clearOverlay", _canvasRef);
        await RenderCanvas(false);
        _isDragging = false;
        StateHasChanged();
    }

    // --- Clone Stamp ---

    private async Task HandleCloneStampDown(double x, double y, bool ctrl)
    {
        // Ctrl+click only records the source point and starts no stroke.
        if (ctrl)
        {
            // Ctrl+click: set source point
            _cloneHasSource = true;
            _cloneSourceX = x;
            _cloneSourceY = y;

            // Show source indicator on overlay
            var js = await GetJsModule();
            await js.InvokeVoidAsync("drawCloneSourceIndicator", _canvasRef, x, y, _drawWidth);
            return;
        }

        // A plain click before any source has been set does nothing.
        if (!_cloneHasSource)
            return;

        // The offset is fixed when the stroke starts, so the sample point follows the brush at a
        // constant displacement. For example, source (100,50) and click (300,80) give an offset of
        // (-200,-30). The brush at (310,90) then samples (110,60).
        _cloneOffsetX = _cloneSourceX - x;
        _cloneOffsetY = _cloneSourceY - y;
        _isDragging = true;
        _currentDrawPoints.Clear();
        _currentDrawPoints.Add(new PathPoint(x, y));
    }

    private async Task ContinueCloneStamp(double x, double y)
    {
        _currentDrawPoints.Add(new PathPoint(x, y));

        // Draw preview on overlay
        var js = await GetJsModule();
        // The preview shows the brush position together with the current sample position.
        double sourceX = x + _cloneOffsetX;
        double sourceY = y + _cloneOffsetY;
        await js.InvokeVoidAsync("drawCloneStampPreview", _canvasRef, x, y, sourceX, sourceY, _drawWidth);
    }

    private async Task EndCloneStamp()
    {
        // The stroke is dropped if no source exists or no points were gathered.
        if (_currentDrawPoints.Count < 1 || !_cloneHasSource)
        {
            _isDragging = false;
            return;
        }

        var activeLayer = _doc.ActiveLayer;
        // An empty layer has nothing to sample, so only the preview is cleared.
        if (activeLayer.Objects.Count == 0)
        {
            _isDragging = false;
            var js = await GetJsModule();
            await js.InvokeVoidAsync("clearOverlay", _canvasRef);
            return;
        }

        var jsModule = await GetJsModule();

        // Find the first image object on the layer for clone stamping
        var imgObj = activeLayer.Objects.OfType<ImageObject>().FirstOrDefault();

        // If no image object, flatten the layer into one first
        if (imgObj == null)
        {
            // All objects are rendered in Z order into one canvas-sized image that replaces the
            // layer's contents. The replacement is its own history entry, so undo puts the objects
            // back; the command below holds only the stamp's before and after images.
            var allObjs = activeLayer.Objects.OrderBy(o => o.ZOrder).Select(SerializeObject).ToArray();
            var flatDataUrl = await jsModule.InvokeAsync<string>("flattenLayerToImage",
                _canvasRef, allObjs, (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);
            // If flattening produced nothing, the stroke ends without any change to the document.
            if (flatDataUrl == null)
            {
                _isDragging = false;
                return;
            }
            // A new unique id keeps the flattened image from clashing with existing image ids.
            string clonedImageId = $"clone-layer-{Guid.NewGuid():N}";
            await jsModule.InvokeVoidAsync("uploadImageFromBase64", clonedImageId, flatDataUrl);
            imgObj = new ImageObject
            {
                ImageId = clonedImageId,
                Width = _doc.CanvasWidth,
                Height = _doc.CanvasHeight,
                SourceWidth = (int)_doc.CanvasWidth,
                SourceHeight = (int)_doc.CanvasHeight
            };
            _undoRedo.Execute(new ReplaceLayerObjectsCommand(_doc.Layers.IndexOf(activeLayer), new List<EditorObject> { imgObj }, "Flatten layer"), _doc);
        }

        // The stamp paints in the image's own pixels, so canvas points and offsets are converted.
        var scaleX = imgObj.Width > 0 ? imgObj.SourceWidth / imgObj.Width : 1;
        // For example, an image drawn 200 wide at X=50 with SourceWidth 400 gives scaleX 2. A
        // canvas point at X=150 then maps to (150-50)*2=200. The offsets are scaled by the same
        // factors.
        var scaleY = imgObj.Height > 0 ? imgObj.SourceHeight / imgObj.Height : 1;
        var jsPts = _currentDrawPoints.Select(p => new { X = (p.X - imgObj.X) * scaleX, Y = (p.Y - imgObj.Y) * scaleY }).ToArray();

        // Perform the clone stamp on the offscreen image
        string? beforeB64 = await jsModule.InvokeAsync<string>("cloneStampPaint",
            _canvasRef, imgObj.ImageId, imgObj.ImageId,
            jsPts, _cloneOffsetX * scaleX, _cloneOffsetY * scaleY,
            _drawWidth, _brushHardness, _cloneOpacity, _brushFalloffCurve);

        // The stamp returns the image as it was before painting; when that is null, no history
        // entry is recorded.
        if (beforeB64 != null)
        {
            // Get after-state
            string afterB64 = await jsModule.InvokeAsync<string>("getImageAsBase64", imgObj.ImageId) ?? "";

            var cmd = new CloneStampCommand(activeLayer.Id, imgObj.ImageId, beforeB64, afterB64);
            // Push is used because the pixels are already changed; the command keeps the before
            // and after images for undo and redo.
            _undoRedo.Push(cmd);
        }

        // Clear overlay and re-render
        await jsModule.InvokeVoidAsync("clearOverlay", _canvasRef);
        await RenderCanvas(false);
        _isDragging = false;
        StateHasChanged();
    }

    private void StartSpray(double x, double y)
    {
        // Starting a spray drops any selection, so the new stroke does not interact with a
        // selected object.
        if (_selectedObject != null)
        {
            _doc.ClearSelection();
            _selectedObject = null;
        }
        _isDragging = true;
        _currentDrawPoints.Clear();
        _currentDrawPoints.Add(new PathPoint(x, y));
    }

    private async Task ContinueSpray(double x, double y)
    {
        _currentDrawPoints.Add(new PathPoint(x, y));
        var jsModule = await GetJsModule();
        var jsPts = _currentDrawPoints.Select(p => new { p.X, p.Y }).ToArray();
        // The full point list is sent on every move, with the colour, radius, density, grain and
        // feather used for the overlay.
        await jsModule.InvokeVoidAsync("drawSprayOverlay", _canvasRef,
            jsPts, _drawColor, _sprayRadius, _sprayDensity, _sprayGrainSize, _sprayFeather);
    }

    private async Task EndSpray()
    {
        if (!_isDragging || _currentDrawPoints.Count < 1) { _isDragging = false; return; }
        _isDragging = false;

        // Create vector PathObject from spray points
        var simplified = _currentDrawPoints.ToList();
        _currentDrawPoints.Clear();
        // The box is padded by the spray radius on every side. For example, x from 100 to 200 with
        // radius 20 gives X=80 and Width=140.
        double minX = simplified.Min(p => p.X) - _sprayRadius;
        double minY = simplified.Min(p => p.Y) - _sprayRadius;
        double maxX = simplified.Max(p => p.X) + _sprayRadius;
        double maxY = simplified.Max(p => p.Y) + _sprayRadius;

        // Spray settings are stored in the general path fields: radius as StrokeWidth, density as
        // Hardness, and grain and feather encoded in FalloffCurve after the "spray" prefix.
        var path = new PathObject
        {
            X = minX,
            Y = minY,
            Width = Math.Max(maxX - minX, 1),
            Height = Math.Max(maxY - minY, 1),
            Points = simplified,
            StrokeColor = _drawColor,
            StrokeWidth = _sprayRadius,
            Hardness = _sprayDensity,
            FalloffCurve = $"spray:{_sprayGrainSize}:{_sprayFeather}"
        };

        var layer = _doc.ActiveLayer;
        // The counts before and after identify spray paths by that FalloffCurve prefix, and they
        // are written to the console.
        int prevSprayCount = layer.Objects.Count(o => o is PathObject pp && pp.FalloffCurve != null && pp.FalloffCurve.StartsWith("spray"));
        path.ZOrder = layer.Objects.Count;
        var cmd = new AddObjectCommand(path, layer.Id);
        _undoRedo.Execute(cmd, _doc);
        int newSprayCount = layer.Objects.Count(o => o is PathObject pp && pp.FalloffCurve != null && pp.FalloffCurve.StartsWith("spray"));
        int totalObjsOnLayer = layer.Objects.Count;
        Console.WriteLine($"[RennedexImageEditor] EndSpray: layer '{layer.Name}' spray objects {prevSprayCount} → {newSprayCount}, total objects: {totalObjsOnLayer}, new spray ID: {path.Id:N}");
        _doc.ClearSelection();
        path.IsSelected = true;
        _selectedObject = path;
        _selectionMode = "move";

        var jsModule = await GetJsModule();
        await jsModule.InvokeVoidAsync("clearOverlay", _canvasRef);
        await RenderCanvas(false);
        StateHasChanged();
    }

    // --- Pen Tool ---

    private async Task HandlePenClick(double x, double y)
    {
        // When not drawing, check if clicking on a node of the selected path
        if (!_isPenDrawing && _selectedObject is PathObject existingPath && existingPath.BezierNodes is { Count: >= 2 })
        {
            // Only when no path is being drawn can a click grab a node or control point of the
            // selected path.
            var (nodeIdx, target) = GetPathNodeAtPoint(x, y, existingPath);
            if (nodeIdx >= 0)
            {
                NormalizePathNodes(existingPath);
                _isPathNodeDragging = true;
                _pathDragNodeIndex = nodeIdx;
                _pathDragTarget = target;
                _dragStartX = x;
                _dragStartY = y;
                var node = existingPath.BezierNodes[nodeIdx];
                // A missing control point falls back to its anchor coordinates, so the drag always
                // has an origin.
                _pathDragOrigX = target switch { "cp1" => node.Cp1X ?? node.X, "cp2" => node.Cp2X ?? node.X, _ => node.X };
                _pathDragOrigY = target switch { "cp1" => node.Cp1Y ?? node.Y, "cp2" => node.Cp2Y ?? node.Y, _ => node.Y };
                // The nodes and the bounds are snapshotted so the node drag can be measured
                // against the state at click time.
                _pathNodeSnapshotNodes = SnapshotBezierNodes(existingPath.BezierNodes);
                _pathNodeSnapshotX = existingPath.X;
                _pathNodeSnapshotY = existingPath.Y;
                _pathNodeSnapshotW = existingPath.Width;
                _pathNodeSnapshotH = existingPath.Height;
                return;
            }
        }

        // Check if clicking near first node to close the path
        if (_isPenDrawing && _penNodes.Count >= 3)
        {
            // Closing needs at least three nodes. The 8-unit radius is divided by zoom so it stays
            // about the same on screen. At zoom 2 it is 4 canvas units.
            var first = _penNodes[0];
            double dist = Math.Sqrt((x - first.X) * (x - first.X) + (y - first.Y) * (y - first.Y));
            if (dist < 8 / _zoom)
            {
                await CommitPenPath(closed: true);
                return;
            }
        }

        _isPenDrawing = true;
        // Every click adds a corner node; dragging afterwards may turn it into a smooth node.
        var node2 = new BezierNode { X = x, Y = y, IsSmooth = false };
        _penNodes.Add(node2);
        _isPenDragging = true;
        _penDragStartX = x;
        _penDragStartY = y;
        _penDragNode = node2;

        await DrawPenPreview(x, y);
    }

    private async Task ContinuePenDrag(double x, double y)
    {
        if (_penDragNode == null) return;

        var dx = x - _penDragNode.X;
        var dy = y - _penDragNode.Y;
        var dist = Math.Sqrt(dx * dx + dy * dy);

        // Beyond 3 screen units of movement, the node becomes smooth. Its outgoing handle sits at
        // the cursor and its incoming handle is mirrored. For example, node (100,100) and cursor
        // (110,95) give cp2 (110,95) and cp1 (90,105).
        if (dist > 3 / _zoom)
        {
            _penDragNode.IsSmooth = true;
            _penDragNode.Cp2X = x;
            _penDragNode.Cp2Y = y;
            _penDragNode.Cp1X = _penDragNode.X - dx;
            _penDragNode.Cp1Y = _penDragNode.Y - dy;
        }
        else
        {
            // Within the threshold, any handles are removed, so small jitter leaves a sharp
            // corner.
            _penDragNode.IsSmooth = false;
            _penDragNode.Cp1X = null;
            _penDragNode.Cp1Y = null;
            _penDragNode.Cp2X = null;
            _penDragNode.Cp2Y = null;
        }

        await DrawPenPreview(x, y);
    }

    private void EndPenDrag()
    {
        // Only the drag ends here; the placed nodes remain and pen drawing continues.
        _isPenDragging = false;
        _penDragNode = null;
    }

    private async Task DrawPenPreview(double x, double y)
    {
        var js = await GetJsModule();
        // The overlay is cleared first because each preview is redrawn from scratch from the node
        // list.
        await js.InvokeVoidAsync("clearOverlay", _canvasRef);

        // Nodes are projected to plain anonymous objects carrying only the fields the script
        // reads.
        var nodes = _penNodes.Select(n => new
        {
            n.X, n.Y,
            n.Cp1X, n.Cp1Y, n.Cp2X, n.Cp2Y,
            n.IsSmooth
        }).ToArray();

        await js.InvokeVoidAsync("drawPenPreview", _canvasRef,
            nodes, x, y,
            _drawColor, _drawWidth);
    }

    private async Task CommitPenPath(bool closed = false)
    {
        // A single node cannot form a path, so committing then behaves like a cancel.
        if (_penNodes.Count < 2)
        {
            await CancelPenPath();
            return;
        }

        // Compute bounding box including all Bezier control points
        double minX = _penNodes.Min(n => n.X);
        double minY = _penNodes.Min(n => n.Y);
        double maxX = _penNodes.Max(n => n.X);
        double maxY = _penNodes.Max(n => n.Y);

        // Control points are included in the box because curves can bulge out past their anchors.
        // For example, anchors at x 0 and 100 with a handle at x 130 give a Width of 130.
        foreach (var n in _penNodes)
        {
            if (n.Cp1X.HasValue) { minX = Math.Min(minX, n.Cp1X.Value); maxX = Math.Max(maxX, n.Cp1X.Value); }
            if (n.Cp1Y.HasValue) { minY = Math.Min(minY, n.Cp1Y.Value); maxY = Math.Max(maxY, n.Cp1Y.Value); }
            if (n.Cp2X.HasValue) { minX = Math.Min(minX, n.Cp2X.Value); maxX = Math.Max(maxX, n.Cp2X.Value); }
            if (n.Cp2Y.HasValue) { minY = Math.Min(minY, n.Cp2Y.Value); maxY = Math.Max(maxY, n.Cp2Y.Value); }
        }

        var path = new PathObject
        {
            X = minX,
            Y = minY,
            Width = Math.Max(maxX - minX, 1),
            Height = Math.Max(maxY - minY, 1),
            BezierNodes = _penNodes.ToList(),
            Points = new List<PathPoint>(),
            StrokeColor = _drawColor,
            StrokeWidth = _drawWidth,
            IsClosed = closed,
            LineCap = "round",
            LineJoin = "round"
        };

        path.ZOrder = _doc.ActiveLayer.Objects.Count;
        var cmd = new AddObjectCommand(path, _doc.ActiveLayer.Id);
        _undoRedo.Execute(cmd, _doc);

        _doc.ClearSelection();
        path.IsSelected = true;
        _selectedObject = path;
        _selectionMode = "move";

        // The pen state is reset only after the path is added, so the next click starts a fresh
        // path.
        _isPenDrawing = false;
        _isPenDragging = false;
        _penNodes.Clear();

        var js = await GetJsModule();
        await js.InvokeVoidAsync("clearOverlay", _canvasRef);
        await RenderCanvas(false);
        StateHasChanged();
    }

    private async Task CancelPenPath()
    {
        // Cancelling discards the nodes without adding anything to the history.
        _isPenDrawing = false;
        _isPenDragging = false;
        _penNodes.Clear();
        _penDragNode = null;
        var js = await GetJsModule();
        await js.InvokeVoidAsync("clearOverlay", _canvasRef);
        StateHasChanged();
    }

    // --- Calligraphy ---
    private void StartCalligraphyDraw(double x, double y)
    {
        // The calligraphy stroke begins with the same reset and first point as a freehand stroke.
        _isDragging = true;
        _currentDrawPoints.Clear();
        _currentDrawPoints.Add(new PathPoint(x, y));
    }
}
