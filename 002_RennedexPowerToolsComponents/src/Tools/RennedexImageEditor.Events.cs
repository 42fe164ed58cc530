/*
 * Handles the select tool's pointer-up, Bezier node dragging, and hit-testing of handles and path
 * nodes for the image editor. During a drag the selected objects, and a linked layer mask, are
 * changed live. On pointer-up the handlers read the final values, put the start values back, and
 * run a command holding both states through _undoRedo, so each gesture becomes one history entry.
 * GetHandleAtPoint returns a handle code that HandleSelectUp branches on: 0–7 for box handles, 8
 * for rotate, 9/10 for shape corners and -1 for none. GetPathNodeAtPoint returns a node index and
 * target that HandlePathNodeDrag and HandlePathNodeUp read back through _pathDragNodeIndex and
 * _pathDragTarget.
 */
#pragma warning disable CS0618
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexImageEditor
{
    // ---- Drag/resize/select pointer events ----

    private async Task HandleSelectUp(double x, double y)
    {
        // With nothing selected the method returns at once, so the overlay is not cleared and the
        // canvas is not redrawn.
        if (_selectedObject == null) return;

        var jsModule = await GetJsModule();
        await jsModule.InvokeVoidAsync("clearDragSnapshots", _canvasRef);

        // Codes 9 and 10 are returned only for rectangle, ellipse, triangle and diamond shapes,
        // which offer just these two corner handles.
        if (_dragHandle == 9 || _dragHandle == 10) // Shape corner handle → resize
        {
            double newPX = _selectedObject.X, newPY = _selectedObject.Y;
            double newPW = _selectedObject.Width, newPH = _selectedObject.Height;
            // The 0.1 threshold keeps a click without real motion out of history; a drift of 0.05
            // in every value creates no command.
            bool posChanged = System.Math.Abs(newPX - _dragObjStartX) > 0.1
                              || System.Math.Abs(newPY - _dragObjStartY) > 0.1
                              || System.Math.Abs(newPW - _dragObjStartW) > 0.1
                              || System.Math.Abs(newPH - _dragObjStartH) > 0.1;
            if (posChanged)
            {
                // The object goes back to its start geometry before Execute, so the command starts
                // from the state it records as "from". This branch leaves the layer mask alone.
                _selectedObject.X = _dragObjStartX; _selectedObject.Y = _dragObjStartY;
                _selectedObject.Width = _dragObjStartW; _selectedObject.Height = _dragObjStartH;
                var pCmd = new ResizeObjectCommand(_selectedObject.Id,
                    _dragObjStartX, _dragObjStartY, _dragObjStartW, _dragObjStartH,
                    newPX, newPY, newPW, newPH);
                _undoRedo.Execute(pCmd, _doc);
            }
        }
        else if (_dragHandle == -1)
        {
            double newX = _selectedObject.X, newY = _selectedObject.Y;
            // A plain move is judged by position only, with the same 0.1 threshold.
            if (System.Math.Abs(newX - _dragObjStartX) > 0.1 || System.Math.Abs(newY - _dragObjStartY) > 0.1)
            {
                var commands = new List<IEditorCommand>();

                _selectedObject.X = _dragObjStartX; _selectedObject.Y = _dragObjStartY;
                commands.Add(new MoveObjectCommand(_selectedObject.Id, _dragObjStartX, _dragObjStartY, newX, newY));

                // Multi-drag: commit other selected objects
                if (_dragMultiStarts != null)
                {
                    // Every other selected object moves by the primary object's delta. If the
                    // primary goes from (100,50) to (130,40), the delta is (30,-10), and an object
                    // that started at (10,10) ends at (40,0).
                    double deltaX = newX - _dragObjStartX, deltaY = newY - _dragObjStartY;
                    foreach (var (id, startPos) in _dragMultiStarts)
                    {
                        // The primary object's move was already added above.
                        if (id == _selectedObject.Id) continue;
                        // Objects are looked up across all layers by id; any that no longer exist
                        // are skipped.
                        var obj = _doc.Layers.SelectMany(l => l.Objects).FirstOrDefault(o => o.Id == id);
                        if (obj == null) continue;
                        double toX = startPos.x + deltaX, toY = startPos.y + deltaY;
                        // Each object is reset to its start so its command replays the move.
                        obj.X = startPos.x; obj.Y = startPos.y;
                        commands.Add(new MoveObjectCommand(id, startPos.x, startPos.y, toX, toY));
                    }
                }

                // Mask follows with object
                var layerMK = _dragObjectLayer;
                // A linked mask shifts by the same delta. A start offset of (5,5) with a delta of
                // (30,-10) gives a new offset of (35,-5).
                if (layerMK != null && layerMK.HasMask && layerMK.IsMaskLinked)
                {
                    double newMaskOffX = _dragMaskStartOffsetX + (newX - _dragObjStartX);
                    double newMaskOffY = _dragMaskStartOffsetY + (newY - _dragObjStartY);
                    // The offset is reset to its start value, as is done for the objects.
                    _dragObjectLayer!.MaskOffsetX = _dragMaskStartOffsetX;
                    _dragObjectLayer.MaskOffsetY = _dragMaskStartOffsetY;
                    commands.Add(new MaskOffsetCommand(_dragObjectLayer.Id,
                        _dragMaskStartOffsetX, _dragMaskStartOffsetY,
                        newMaskOffX, newMaskOffY));
                }

                // With several commands a single "Move" composite is used, so one undo reverses
                // the whole group.
                if (commands.Count > 1)
                    _undoRedo.Execute(new CompositeCommand("Move", commands), _doc);
                else
                    _undoRedo.Execute(commands[0], _doc);
            }
            // The multi-drag starts are dropped whether or not anything moved.
            _dragMultiStarts = null;
        }
        else if (_dragHandle == 8)
        {
            double newRotation = _selectedObject.Rotation;
            double oldRotation = _dragObjStartW; // _dragObjStartW holds the start rotation for the rotate handle
            // Rotation is in degrees, as the conversion in GetHandleAtPoint shows; changes of 0.1°
            // or less are ignored.
            if (System.Math.Abs(newRotation - oldRotation) > 0.1)
            {
                // The object's rotation is put back to its start value before the command runs.
                _selectedObject.Rotation = oldRotation;
                var rotCmd = new RotateObjectCommand(_selectedObject.Id, oldRotation, newRotation);
                var commands = new List<IEditorCommand> { rotCmd };

                // Rotate mask in tandem (mask stays visually locked)
                var layerM = _dragObjectLayer;
                // The mask bitmap is only turned when the linked mask has an image id to pass to
                // the JavaScript side.
                if (layerM != null && layerM.HasMask && layerM.IsMaskLinked && !string.IsNullOrEmpty(_dragObjectLayer!.MaskImageId))
                {
                    var jsm = await GetJsModule();
                    // The mask image before the turn is kept as base64 so it can be restored on
                    // undo; a null result becomes an empty string.
                    string beforeB64 = await jsm.InvokeAsync<string>("getImageAsBase64", _dragObjectLayer.MaskImageId) ?? "";
                    double deltaAngle = newRotation - oldRotation;
                    // The orbit centre is the object's centre moved into mask space by subtracting
                    // the mask offset. X=100, Width=50 and MaskOffsetX=20 give 105.
                    double orbitCx = _selectedObject.X + _selectedObject.Width / 2 - _dragObjectLayer.MaskOffsetX;
                    double orbitCy = _selectedObject.Y + _selectedObject.Height / 2 - _dragObjectLayer.MaskOffsetY;
                    // The scale factors stay at 1 and only the angle change is applied. The canvas
                    // size is cast to int, so fractional parts are dropped.
                    await jsm.InvokeVoidAsync("transformMaskBitmap", _dragObjectLayer.MaskImageId,
                        1.0, 1.0, deltaAngle, orbitCx, orbitCy,
                        (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);
                    string afterB64 = await jsm.InvokeAsync<string>("getImageAsBase64", _dragObjectLayer.MaskImageId) ?? "";
                    // Unlike the object's properties, the bitmap is not turned back before
                    // Execute; the command carries both images.
                    commands.Add(new MaskPaintCommand("Rotate mask", _dragObjectLayer.MaskImageId, beforeB64) { AfterBase64 = afterB64 });
                }

                if (commands.Count > 1)
                    _undoRedo.Execute(new CompositeCommand("Rotate", commands), _doc);
                else
                    _undoRedo.Execute(rotCmd, _doc);
            }
        }
        else
        {
            // Every other handle code, mainly the box handles 0–7, is treated as a resize.
            double newX = _selectedObject.X, newY = _selectedObject.Y;
            double newW = _selectedObject.Width, newH = _selectedObject.Height;
            var commands = new List<IEditorCommand>();

            // Snapshot bezier nodes after drag for undo
            List<BezierNode>? resizeNodesAfter = null;
            // Nodes are captured only when a node snapshot was taken at the start of the drag,
            // which means the path's nodes were changed during the resize.
            if (_selectedObject is PathObject spRes && spRes.BezierNodes != null && _pathResizeSnapshotNodes != null)
            {
                resizeNodesAfter = SnapshotBezierNodes(spRes.BezierNodes);
            }

            // The command is built from the current values before they are overwritten by the
            // revert below.
            var resizeCmd = new ResizeObjectCommand(_selectedObject.Id,
                _dragObjStartX, _dragObjStartY, _dragObjStartW, _dragObjStartH, newX, newY, newW, newH);
            _selectedObject.X = _dragObjStartX; _selectedObject.Y = _dragObjStartY;
            _selectedObject.Width = _dragObjStartW; _selectedObject.Height = _dragObjStartH;

            // Restore bezier nodes to initial state for undo
            if (_selectedObject is PathObject spResRevert && _pathResizeSnapshotNodes != null)
            {
                // The nodes are rebuilt from fresh copies, so the live path does not share objects
                // with the snapshot list that the command also holds.
                spResRevert.BezierNodes = _pathResizeSnapshotNodes.Select(n => new BezierNode
                {
                    X = n.X, Y = n.Y, Cp1X = n.Cp1X, Cp1Y = n.Cp1Y, Cp2X = n.Cp2X, Cp2Y = n.Cp2Y,
                }).ToList();
            }
            commands.Add(resizeCmd);

            // Add bezier node move command if nodes changed during resize
            if (resizeNodesAfter != null && _pathResizeSnapshotNodes != null)
            {
                // The node command carries both node lists along with the start and end bounds, so
                // undo can restore the shape and the box together.
                commands.Add(new MoveBezierNodeCommand(
                    _selectedObject.Id,
                    _pathResizeSnapshotNodes,
                    _dragObjStartX, _dragObjStartY, _dragObjStartW, _dragObjStartH,
                    resizeNodesAfter,
                    newX, newY, newW, newH));
            }
            // The snapshot is cleared so the next resize does not reuse it.
            _pathResizeSnapshotNodes = null;

            // A linked mask with an image follows the resize in two ways: by offset and by a scale
            // of its bitmap.
            if (_dragObjectLayer != null && _dragObjectLayer.HasMask && _dragObjectLayer.IsMaskLinked && !string.IsNullOrEmpty(_dragObjectLayer.MaskImageId))
            {
                double offDx = newX - _dragObjStartX, offDy = newY - _dragObjStartY;
                // Here the threshold is 0.01, not 0.1.
                if (System.Math.Abs(offDx) > 0.01 || System.Math.Abs(offDy) > 0.01)
                {
                    _dragObjectLayer.MaskOffsetX = _dragMaskStartOffsetX;
                    _dragObjectLayer.MaskOffsetY = _dragMaskStartOffsetY;
                    commands.Add(new MaskOffsetCommand(_dragObjectLayer.Id,
                        _dragMaskStartOffsetX, _dragMaskStartOffsetY,
                        _dragMaskStartOffsetX + offDx, _dragMaskStartOffsetY + offDy));
                }
                // Also commit mask bitmap scale if object scale changed
                var oldW = _dragObjStartW; var oldH = _dragObjStartH;
                // Each scale factor is the new size over the old one; 200→300 gives 1.5. An old
                // size of 0.1 or less falls back to 1, which avoids dividing by near zero.
                double scaleX = oldW > 0.1 ? newW / oldW : 1;
                double scaleY = oldH > 0.1 ? newH / oldH : 1;
                if (System.Math.Abs(scaleX - 1.0) > 0.001 || System.Math.Abs(scaleY - 1.0) > 0.001)
                {
                    var jsm = await GetJsModule();
                    string beforeMaskB64 = await jsm.InvokeAsync<string>("getImageAsBase64", _dragObjectLayer.MaskImageId) ?? "";
                    // The scale centre uses the start geometry and the start mask offset, so the
                    // bitmap scales about the object's original centre in mask space.
                    double bCx = _dragObjStartX + oldW / 2 - _dragMaskStartOffsetX;
                    double bCy = _dragObjStartY + oldH / 2 - _dragMaskStartOffsetY;
                    await jsm.InvokeVoidAsync("transformMaskBitmap", _dragObjectLayer.MaskImageId,
                        scaleX, scaleY, 0, bCx, bCy, (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);
                    string afterMaskB64 = await jsm.InvokeAsync<string>("getImageAsBase64", _dragObjectLayer.MaskImageId) ?? "";
                    commands.Add(new MaskPaintCommand("Scale mask", _dragObjectLayer.MaskImageId, beforeMaskB64) { AfterBase64 = afterMaskB64 });
                }
            }

            // As with move and rotate, several commands are grouped into a "Resize" composite that
            // undoes in one step.
            if (commands.Count > 1)
                _undoRedo.Execute(new CompositeCommand("Resize", commands), _doc);
            else
                _undoRedo.Execute(resizeCmd, _doc);
        }

        // The overlay is cleared, then the canvas redraws in full (not fast) mode.
        var js = await GetJsModule();
        await js.InvokeVoidAsync("clearOverlay", _canvasRef);
        await RenderCanvas(false);
    }

    // ---- Bezier Path Node Drag ----

    private async Task HandlePathNodeDrag(double x, double y)
    {
        // Node editing needs a path with at least two nodes, which matches GetPathNodeAtPoint.
        if (_selectedObject is not PathObject path ||
            path.BezierNodes == null || path.BezierNodes.Count < 2) return;
        // The stored index may be -1 or out of date, so it is range-checked before use.
        if (_pathDragNodeIndex < 0 || _pathDragNodeIndex >= path.BezierNodes.Count) return;

        var node = path.BezierNodes[_pathDragNodeIndex];

        // The delta runs from the pointer's start, and the target is set to its start coordinates
        // plus this delta, so repeated move events do not build up error.
        double deltaX = x - _dragStartX,
        deltaY = y - _dragStartY;

        switch (_pathDragTarget)
        {
            case "anchor":
                {
                    double newX = _pathDragOrigX + deltaX;
                    double newY = _pathDragOrigY + deltaY;
                    // dX/dY is the anchor's movement since the last event. Adding it to both
                    // control points keeps their offsets; moving the anchor from (10,10) to
                    // (12,15) shifts each handle by (2,5).
                    double dX = newX - node.X;
                    double dY = newY - node.Y;
                    node.X = newX;
                    node.Y = newY;

                    // The Y coordinates of the control points are only shifted when the matching X
                    // has a value.
                    if (node.Cp1X.HasValue) { node.Cp1X += dX; node.Cp1Y += dY; }
                    if (node.Cp2X.HasValue) { node.Cp2X += dX; node.Cp2Y += dY; }
                    break;
                }

            case "cp1":
                {
                    node.Cp1X = _pathDragOrigX + deltaX;
                    node.Cp1Y = _pathDragOrigY + deltaY;

                    // Smooth node: keep the opposite handle's length, mirror its direction
                    if (node.IsSmooth && node.Cp2X.HasValue )
                    {
                        // The opposite handle's current length is kept.
                        double oppDist = System.Math.Sqrt(
                            System.Math.Pow(node.Cp2X.Value - node.X, 2) +
                            System.Math.Pow(node.Cp2Y!.Value - node.Y, 2));
                        // Its new direction points from the dragged handle through the anchor.
                        // With the anchor at (0,0), cp1 dragged to (3,4) and a cp2 length of 10,
                        // cp2 becomes (-6,-8).
                        double mirrorDx = node.X - node.Cp1X.Value;
                        double mirrorDy = node.Y - node.Cp1Y!.Value;
                        double mirrorLen = System.Math.Sqrt(mirrorDx * mirrorDx + mirrorDy * mirrorDy);
                        // When the handle sits on the anchor the direction is undefined, so the
                        // opposite handle stays where it is.
                        if (mirrorLen > 0.001)
                        {
                            node.Cp2X = node.X + (mirrorDx / mirrorLen) * oppDist;
                            node.Cp2Y = node.Y + (mirrorDy / mirrorLen) * oppDist;
                        }
                    }
                    break;
                }

            case "cp2":
            {
                node.Cp2X = _pathDragOrigX + deltaX;
                node.Cp2Y = _pathDragOrigY + deltaY;

                // Smooth node: keep the opposite handle's length, mirror its direction
                if (node.IsSmooth && node.Cp1X.HasValue )
                {
                    // This mirrors the cp1 case, with the roles swapped.
                    double oppDist = System.Math.Sqrt(
                        System.Math.Pow(node.Cp1X.Value - node.X, 2) +
                        System.Math.Pow(node.Cp1Y!.Value - node.Y, 2));
                    double mirrorDx = node.X - node.Cp2X.Value;
                    double mirrorDy = node.Y - node.Cp2Y!.Value;
                    double mirrorLen = System.Math.Sqrt(mirrorDx * mirrorDx + mirrorDy * mirrorDy);
                    if (mirrorLen > 0.001)
                    {
                        node.Cp1X = node.X + (mirrorDx / mirrorLen) * oppDist;
                        node.Cp1Y = node.Y + (mirrorDy / mirrorLen) * oppDist;
                    }
                }
                break;
            }
        }

        // The canvas is redrawn on every move event.
        await RenderCanvas(false);
        StateHasChanged(); // re-render node handle positions
    }

    // ---- Bezier Path Node Pointer Up ----

    private async Task HandlePathNodeUp()
    {
        // A command is built only when a node snapshot was captured at drag start.
        if (_selectedObject is PathObject path && _pathNodeSnapshotNodes != null && path.BezierNodes != null)
        {
            double origX = _pathDragOrigX;
            // This is the dragged point's final X. A control point with no value reads as 0.
            double newX = _pathDragTarget switch
            {
                "cp1" => path.BezierNodes[_pathDragNodeIndex].Cp1X.GetValueOrDefault(),
                "cp2" => path.BezierNodes[_pathDragNodeIndex].Cp2X.GetValueOrDefault(),
                _ => path.BezierNodes[_pathDragNodeIndex].X,
            };
            double origY = _pathDragOrigY;
            double newY = _pathDragTarget switch
            {
                "cp1" => path.BezierNodes[_pathDragNodeIndex].Cp1Y.GetValueOrDefault(),
                "cp2" => path.BezierNodes[_pathDragNodeIndex].Cp2Y.GetValueOrDefault(),
                _ => path.BezierNodes[_pathDragNodeIndex].Y,
            };

            // An exact comparison with the start coordinates; a click on a node without motion
            // creates no command.
            if (origX != newX || origY != newY)
            {
                // The bounds are recomputed first so the captured end state has X/Y/Width/Height
                // that match the moved nodes.
                RecalcPathBounds(path);

                var afterNodes = SnapshotBezierNodes(path.BezierNodes);

                // Capture current (post-drag) state BEFORE reverting
                double currentX = path.X, currentY = path.Y, currentWidth = path.Width, currentHeight = path.Height;

                // The nodes, including IsSmooth, and the bounds are restored from the snapshot so
                // the command runs from the pre-drag state.
                path.BezierNodes = _pathNodeSnapshotNodes.Select(n => new BezierNode
                {
                    X = n.X, Y = n.Y, Cp1X = n.Cp1X, Cp1Y = n.Cp1Y, Cp2X = n.Cp2X, Cp2Y = n.Cp2Y,
                    IsSmooth = n.IsSmooth,
                }).ToList();
                path.X = _pathNodeSnapshotX; path.Y = _pathNodeSnapshotY;
                path.Width = _pathNodeSnapshotW; path.Height = _pathNodeSnapshotH;
                var cmd = new MoveBezierNodeCommand(path.Id, _pathNodeSnapshotNodes,
                    _pathNodeSnapshotX, _pathNodeSnapshotY, _pathNodeSnapshotW, _pathNodeSnapshotH,
                    afterNodes, currentX, currentY, currentWidth, currentHeight);
                _undoRedo.Execute(cmd, _doc);
            }
        }

        // The drag state is reset whether or not a command was made.
        _isPathNodeDragging = false;
        _pathDragNodeIndex = -1;
        _pathDragTarget = "";
        _pathNodeSnapshotNodes = null;
        await RenderCanvas(false);
    }

    // ---- Drag handle detection ----

    private int GetHandleAtPoint(double px, double py, EditorObject obj)
    {
        // The hit test is a square: both axis distances must be under 10, not the straight-line
        // distance.
        const double HIT_RADIUS = 10;
        double x = obj.X, y = obj.Y, w = obj.Width, h = obj.Height;

        // Corner handles only for rectangles, ellipses, triangles and diamonds (HandleSelectDown)
        if (obj is ShapeObject { ShapeType: ShapeType.Rectangle or ShapeType.Ellipse or ShapeType.Triangle or ShapeType.Diamond })
        {
            // These shapes are tested unrotated and offer only these corner handles. The
            // rotate handle and the box handles never come up for them.
            if (System.Math.Abs(px - x) < HIT_RADIUS && System.Math.Abs(py - y) < HIT_RADIUS) return 9;
            // The bottom-right corner returns 10 and the top-left returns 9; everything else on
            // these shapes is a miss.
            if (System.Math.Abs(px - (x + w)) < HIT_RADIUS && System.Math.Abs(py - (y + h)) < HIT_RADIUS) return 10;
            return -1;
        }

        // Compute inverse rotation to transform click point into unrotated space
        double centerX = x + w / 2, centerY = y + h / 2;
        double hitX = px, hitY = py;
        // The click point is turned by minus the object's rotation about its centre, so it can be
        // compared with unrotated handle positions.
        if (System.Math.Abs(obj.Rotation) > 0.01)
        {
            double angleRad = -obj.Rotation * System.Math.PI / 180;
            double dx = px - centerX, dy = py - centerY;
            hitX = centerX + dx * System.Math.Cos(angleRad) - dy * System.Math.Sin(angleRad);
            hitY = centerY + dx * System.Math.Sin(angleRad) + dy * System.Math.Cos(angleRad);
        }

        // Rotate handle sits above top-center
        double rotHandleX = x + w / 2;
        // The rotate handle sits 25 units above the top edge's midpoint and is tested before the
        // box handles, so it wins where they overlap.
        double rotHandleY = y - 25;
        if (System.Math.Abs(hitX - rotHandleX) < HIT_RADIUS && System.Math.Abs(hitY - rotHandleY) < HIT_RADIUS) return 8;

        // The index order gives the codes: 0 top-left, 1 top-centre, 2 top-right, 3 middle-left, 4
        // middle-right, 5 bottom-left, 6 bottom-centre, 7 bottom-right.
        var pts = new[]
        {
            new[]{x,y},new[]{x+w/2,y},new[]{x+w,y},
            new[]{x,y+h/2},new[]{x+w,y+h/2},
            new[]{x,y+h},new[]{x+w/2,y+h},new[]{x+w,y+h},
        };
        // The first match wins, so on a box small enough that handles overlap, the lower index is
        // chosen.
        for (int i = 0; i < pts.Length; i++)
            if (System.Math.Abs(hitX - pts[i][0]) < HIT_RADIUS && System.Math.Abs(hitY - pts[i][1]) < HIT_RADIUS)
                return i;

        return -1;
    }

    // ---- Bezier Path Node Hit Detection ----

    /// <summary>
    /// Detects which Bezier path node handle was clicked.
    /// Returns (nodeIndex, target) where target = "anchor", "cp1", "cp2", or "" for none.
    /// </summary>
    private (int nodeIndex, string target) GetPathNodeAtPoint(double px, double py, PathObject path)
    {
        // A null list or one with fewer than two nodes is not treated as editable.
        var nodes = path.BezierNodes;
        if (nodes == null || nodes.Count < 2) return (-1, "");

        const double HIT_RADIUS = 8;

        // Node coordinates are stored relative to the path; the offset moves them to canvas space
        // for testing.
        var (offX, offY) = ComputePathOffset(path);

        // Check control points first (draw on top of anchors)
        for (int i = 0; i < path.BezierNodes.Count; i++)
        {
            // For each node cp1 is tested before cp2, and all control points before any anchor.
            var nd = path.BezierNodes[i];
            if (nd.Cp1X.HasValue && nd.Cp1Y.HasValue &&
                System.Math.Abs(px - (nd.Cp1X.Value + offX)) < HIT_RADIUS &&
                System.Math.Abs(py - (nd.Cp1Y.Value + offY)) < HIT_RADIUS)
                return (i, "cp1");
            if (nd.Cp2X.HasValue && nd.Cp2Y.HasValue &&
                System.Math.Abs(px - (nd.Cp2X.Value + offX)) < HIT_RADIUS &&
                System.Math.Abs(py - (nd.Cp2Y.Value + offY)) < HIT_RADIUS)
                return (i, "cp2");
        }

        // Check anchor points
        for (int i = 0; i < path.BezierNodes.Count; i++)
        {
            // Anchors are tested in list order, so where anchors overlap the earlier index wins.
            var nd = path.BezierNodes[i];
            if (System.Math.Abs(px - (nd.X + offX)) < HIT_RADIUS &&
                System.Math.Abs(py - (nd.Y + offY)) < HIT_RADIUS)
                return (i, "anchor");
        }

        // No hit gives (-1, ""), which HandlePathNodeDrag rejects through its index check.
        return (-1, "");
    }

    /// <summary>Compute the offset between the path's position and the minimum of its
    /// anchor and control point coordinates.</summary>
    private static (double offX, double offY) ComputePathOffset(PathObject path)
    {
        var nodes = path.BezierNodes;
        if (nodes == null || nodes.Count < 2) return (0, 0);

        // Control points may extend beyond anchors. Consider ALL nodes to compute the
        // true minimum, not just anchor points.
        double minX = double.MaxValue, minY = double.MaxValue;
        // Control point coordinates take part in the minimum whenever they have a value. A path at
        // X=100 whose smallest node coordinate is 20 has offX = 80.
        foreach (var node in path.BezierNodes!)
        {
            if (node.X < minX) minX = node.X;
            if (node.Y < minY) minY = node.Y;
            if (node.Cp1X.HasValue && node.Cp1X.Value < minX) minX = node.Cp1X.Value;
            if (node.Cp1Y.HasValue && node.Cp1Y.Value < minY) minY = node.Cp1Y.Value;
            if (node.Cp2X.HasValue && node.Cp2X.Value < minX) minX = node.Cp2X.Value;
            if (node.Cp2Y.HasValue && node.Cp2Y.Value < minY) minY = node.Cp2Y.Value;
        }
        return (path.X - minX, path.Y - minY);
    }

    /// <summary>Recompute Width/Height from current node X/Y/Cp values (used after node drag).</summary>
    private static void RecalcPathBounds(PathObject path)
    {
        var nodes = path.BezierNodes;
        // One node is enough here; the width and height are then clamped to 1.
        if (nodes == null || nodes.Count < 1) return;

        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;

        foreach (var nd in path.BezierNodes!)
        {
            minX = System.Math.Min(minX, nd.X);
            minY = System.Math.Min(minY, nd.Y);
            maxX = System.Math.Max(maxX, nd.X);
            maxY = System.Math.Max(maxY, nd.Y);

            if (nd.Cp1X.HasValue)
            {
                minX = System.Math.Min(minX, nd.Cp1X!.Value);
                maxX = System.Math.Max(maxX, nd.Cp1X!.Value);
            }
            if (nd.Cp1Y.HasValue)
            {
                minY = System.Math.Min(minY, nd.Cp1Y!.Value);
                maxY = System.Math.Max(maxY, nd.Cp1Y!.Value);
            }
            if (nd.Cp2X.HasValue)
            {
                minX = System.Math.Min(minX, nd.Cp2X!.Value);
                maxX = System.Math.Max(maxX, nd.Cp2X!.Value);
            }
            if (nd.Cp2Y.HasValue)
            {
                minY = System.Math.Min(minY, nd.Cp2Y!.Value);
                maxY = System.Math.Max(maxY, nd.Cp2Y!.Value);
            }
        }

        // The path's position becomes the smallest node coordinate, so ComputePathOffset returns
        // (0,0) right after this call.
        path.X = minX;
        path.Y = minY;
        // The width and height are at least 1, even for a path that is flat or a single point.
        path.Width = System.Math.Max(maxX - minX, 1);
        path.Height = System.Math.Max(maxY - minY, 1);
    }

    /// <summary>Shift all node and control point coordinates by the path offset.</summary>
    private static void NormalizePathNodes(PathObject path)
    {
        // Every coordinate is shifted so the smallest one lines up with path.X/Y; after that the
        // offset is zero.
        var (offX, offY) = ComputePathOffset(path);
        // Nodes already in place are left alone.
        if (offX == 0 && offY == 0) return;
        foreach (var node in path.BezierNodes!)
        {
            node.X += offX;
            node.Y += offY;
            if (node.Cp1X.HasValue) { node.Cp1X += offX; node.Cp1Y += offY; }
            if (node.Cp2X.HasValue) { node.Cp2X += offX; node.Cp2Y += offY; }
        }
    }

    /// <summary>
    /// A deep copy that includes IsSmooth, so later edits to the live nodes do not change a
    /// snapshot held by a command.
    /// </summary>
    private static List<BezierNode> SnapshotBezierNodes(List<BezierNode> nodes) =>
        nodes.Select(n => new BezierNode
        {
            X = n.X, Y = n.Y, Cp1X = n.Cp1X, Cp1Y = n.Cp1Y, Cp2X = n.Cp2X, Cp2Y = n.Cp2Y,
            IsSmooth = n.IsSmooth,
        }).ToList();
}
