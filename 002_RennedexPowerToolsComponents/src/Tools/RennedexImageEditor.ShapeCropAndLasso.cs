/*
 * Runs the editor's pointer tools: calligraphy strokes, the liquify modal, the layer eraser, shape
 * drawing, text placement and inline editing, crop, freehand and polygon lasso, plus undo and
 * redo. Most tools follow a start, continue and end pattern: a start method records drag fields,
 * continue methods redraw a preview on the overlay through the JS module, and the end method
 * builds an object or edit. That edit runs through _undoRedo so it can be undone, and the end
 * method then clears the overlay and re-renders. The tools share _doc, _selectedObject,
 * _currentDrawPoints, the _dragStart/_dragLast coordinates and the lasso point lists. Undo and
 * Redo also resize the JS canvas and restore pixel snapshots that live on the JS side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools
{
    public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// The point is recorded even when the active layer is obscured, but only drawn when it is
        /// not. Each call resends every stroke point so far, so JS redraws the whole preview stroke
        /// with the current nib angle and width.
        /// </summary>
        private async Task ContinueCalligraphyDraw(double x, double y)
        {
            _currentDrawPoints.Add(new PathPoint(x, y));
            if (IsActiveLayerObscured()) return;
            var js = await GetJsModule();
            var wirePts = _currentDrawPoints.Select(p => new { x = p.X, y = p.Y }).ToArray();
            await js.InvokeVoidAsync("drawCalligraphyOverlay",
                _canvasRef, wirePts, _drawColor, _drawWidth, _calligraphyNibAngle, _calligraphyNibWidth);
        }

        /// <summary>
        /// A stroke with fewer than two points only ends the drag and adds no object.
        /// </summary>
        private async Task EndCalligraphyDraw()
        {
            if (_currentDrawPoints.Count < 2)
            {
                _isDragging = false;
                return;
            }

            // A separate list, so later changes to _currentDrawPoints do not change the new
            // object's Points.
            var pts = new List<PathPoint>(_currentDrawPoints);
            double minX = pts.Min(p => p.X), minY = pts.Min(p => p.Y);
            double maxX = pts.Max(p => p.X), maxY = pts.Max(p => p.Y);

            // The bounds grow by the nib's reach on each side. With _drawWidth 4 and nib width
            // 1.5, pad is 6, so points from x 10 to 50 give X 4 and Width 52. Math.Max keeps a
            // zero-extent box at least 1 wide. Hardness holds the nib angle, and FalloffCurve
            // holds the nib width in invariant culture, such as "calligraphy:1.5", so the decimal
            // point is the same in every locale.
            double pad = _drawWidth * _calligraphyNibWidth;
            var path = new PathObject
            {
                X = minX - pad,
                Y = minY - pad,
                Width = Math.Max(maxX - minX + pad * 2, 1),
                Height = Math.Max(maxY - minY + pad * 2, 1),
                Points = pts,
                StrokeColor = _drawColor,
                StrokeWidth = _drawWidth,
                Hardness = (int)_calligraphyNibAngle,
                FalloffCurve = "calligraphy:" + _calligraphyNibWidth.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
            // ZOrder equal to the current object count, so a layer with 3 objects gives the new
            // path ZOrder 3.
            path.ZOrder = _doc.ActiveLayer.Objects.Count;

            var cmd = new AddObjectCommand(path, _doc.ActiveLayer.Id);
            // Run through the undo stack so one undo removes the whole stroke.
            _undoRedo.Execute(cmd, _doc);

            _doc.ClearSelection();
            path.IsSelected = true;
            _selectedObject = path;
            _selectionMode = _smMove;

            var js = await GetJsModule();
            // The preview is cleared before the committed path is rendered, so the stroke is not
            // drawn twice.
            await js.InvokeVoidAsync("clearOverlay", _canvasRef);
            await RenderCanvas();
            _isDragging = false;
            StateHasChanged();
        }


        /// <summary>
        /// Does nothing unless the active layer exists and has objects. _liquifyShowMesh is reset
        /// on each open.
        /// </summary>
        private async Task OpenLiquifyModal()
        {
            if (_doc.ActiveLayer == null || _doc.ActiveLayer.Objects.Count == 0) return;
            _showLiquifyModal = true;
            _liquifyShowMesh = false;
            StateHasChanged();
            // StateHasChanged plus the short delay let the modal render, so _liquifyCanvasRef can
            // point at its canvas before liquifyInit uses it.
            await Task.Delay(50);
            var js = await GetJsModule();
            // Objects go to JS in ascending ZOrder, bottom to top, as the source image for the
            // warp.
            var wireObjs = _doc.ActiveLayer.Objects
                .OrderBy(o => o.ZOrder)
                .Select(SerializeObject)
                .ToArray();
            await js.InvokeVoidAsync("liquifyInit",
                _liquifyCanvasRef, new { objects = wireObjs },
                (int)_doc.CanvasWidth, (int)_doc.CanvasHeight, _liquifyMeshDensity);
        }

        /// <summary>
        /// Resets the warp using the current mesh density.
        /// </summary>
        private async Task LiquifyReset()
        {
            var js = await GetJsModule();
            await js.InvokeVoidAsync("liquifyReset", _liquifyCanvasRef, _liquifyMeshDensity);
        }

        /// <summary>
        /// The first dab goes from the press point to itself. Strength is a 0 to 100 setting scaled
        /// to a fraction, so 40 becomes 0.4. The brush mode's enum name is lowercased for JS.
        /// </summary>
        private async Task OnLiquifyPointerDown(PointerEventArgs e)
        {
            _isLiquifyDragging = true;
            var (cx, cy) = GetLiquifyCanvasCoords(e);
            _liquifyLastX = cx; _liquifyLastY = cy;
            var js = await GetJsModule();
            await js.InvokeVoidAsync("liquifyBrush",
                _liquifyCanvasRef, cx, cy, cx, cy,
                _liquifyBrushMode.ToString().ToLowerInvariant(),
                _liquifyBrushSize,
                _liquifyBrushStrength / 100.0,
                _liquifyShowMesh);
        }

        /// <summary>
        /// Each move sends the segment from the last point to the current one. The last point is
        /// updated only after the call, so consecutive segments join.
        /// </summary>
        private async Task OnLiquifyPointerMove(PointerEventArgs e)
        {
            if (!_isLiquifyDragging) return;
            var (cx, cy) = GetLiquifyCanvasCoords(e);
            var js = await GetJsModule();
            await js.InvokeVoidAsync("liquifyBrush",
                _liquifyCanvasRef,
                _liquifyLastX, _liquifyLastY, cx, cy,
                _liquifyBrushMode.ToString().ToLowerInvariant(),
                _liquifyBrushSize,
                _liquifyBrushStrength / 100.0,
                _liquifyShowMesh);
            _liquifyLastX = cx; _liquifyLastY = cy;
        }

        private void OnLiquifyPointerUp(PointerEventArgs e)
        {
            _isLiquifyDragging = false;
        }

        /// <summary>
        /// Returns the pointer offsets relative to the event's target element as they are, with no
        /// scaling.
        /// </summary>
        private (double x, double y) GetLiquifyCanvasCoords(PointerEventArgs e)
        {
            return (e.OffsetX, e.OffsetY);
        }

        /// <summary>
        /// The modal closes first. If JS reports the apply failed, the method returns with the
        /// layer unchanged. On success JS has stored the warped result under the new imageId.
        /// </summary>
        private async Task ApplyLiquify()
        {
            _showLiquifyModal = false;
            var js = await GetJsModule();
            var imageId = Guid.NewGuid().ToString("N");
            var ok = await js.InvokeAsync<bool>("liquifyApply", _liquifyCanvasRef, imageId);
            if (!ok) return;

            // The result covers the whole canvas at ZOrder 0, because it replaces every object on
            // the layer.
            var newImg = new ImageObject
            {
                ImageId = imageId,
                X = 0, Y = 0,
                Width = _doc.CanvasWidth,
                Height = _doc.CanvasHeight,
                ZOrder = 0,
            };

            // Create a composite command: remove all objects, add new image
            var layer = _doc.ActiveLayer;
            // Each removal and the single add form one composite, so a single undo brings back the
            // original objects.
            var commands = new List<IEditorCommand>();
            foreach (var obj in layer.Objects.ToList())
                commands.Add(new RemoveObjectCommand(obj, layer.Id));
            commands.Add(new AddObjectCommand(newImg, layer.Id));
            var composite = new CompositeCommand("Liquify", commands);
            _undoRedo.Execute(composite, _doc);

            _doc.ClearSelection();
            _selectedObject = newImg;
            newImg.IsSelected = true;
            await RenderCanvas();
            StateHasChanged();
        }

        private void CancelLiquify()
        {
            _showLiquifyModal = false;
            StateHasChanged();
        }


        /// <summary>
        /// Flattens the active eraser stroke into the given layer through JS and replaces all the
        /// layer's objects with the result.
        /// </summary>
        private async Task ApplyEraserToLayer(EditorLayer layer)
        {
            var js = await GetJsModule();

            var sortedObjs = layer.Objects.OrderBy(o => o.ZOrder).ToArray();

            // An empty layer gets no command, only the end of the drag and a cleared overlay.
            if (sortedObjs.Length == 0)
            {
                _isDragging = false;
                await js.InvokeVoidAsync("clearOverlay", _canvasRef);
                return;
            }

            var wireObjs = sortedObjs.Select(SerializeObject).ToArray();
            var eraserPts = _currentDrawPoints.Select(p => new { x = p.X, y = p.Y }).ToArray();
            // The radius is three times the draw width, so width 5 erases 15 px around each stroke
            // point.
            double eraserRadius = _drawWidth * 3;

            // JS returns at most one image with its bounds. A null result leaves newObjs empty, so
            // the layer ends up with no objects.
            var result = await js.InvokeAsync<EraserResult?>("applyEraserToLayer",
                wireObjs, eraserPts, eraserRadius, (int)_doc.CanvasWidth, (int)_doc.CanvasHeight, _eraserFeather);

            await js.InvokeVoidAsync("clearOverlay", _canvasRef);

            var newObjs = new List<EditorObject>();
            if (result != null)
                newObjs.Add(new ImageObject
                {
                    X = result.X, Y = result.Y,
                    Width = result.Width, Height = result.Height,
                    ImageId = result.ImageId,
                    ZOrder = 0,
                });

            // The layer is addressed by its index in _doc.Layers, and the replacement is one undo
            // step named "Eraser".
            var cmd = new ReplaceLayerObjectsCommand(_doc.Layers.IndexOf(layer), newObjs, "Eraser");
            _undoRedo.Execute(cmd, _doc);

            _selectedObject = null;
            _doc.ClearSelection();

            await RenderCanvas();
            _isDragging = false;
            StateHasChanged();
        }


        /// <summary>
        /// The last point is set to the start as well, so EndShapeCreate has a valid end point even
        /// when the pointer never moves.
        /// </summary>
        private void StartShapeCreate(double x, double y)
        {
            _isCreating = true;
            _dragStartX = x; _dragStartY = y;
            _dragLastX = x; _dragLastY = y;
        }

        /// <summary>
        /// Both ends are snapped before any geometry is computed. The string names here must match
        /// the shape types the JS overlay draws.
        /// </summary>
        private async Task ContinueShapeCreate(double x, double y, bool shift = false)
        {
            if (IsActiveLayerObscured()) return;
            _dragLastX = x; _dragLastY = y;
            var js = await GetJsModule();
            double cx = Snap(x), cy = Snap(y);
            double sx = Snap(_dragStartX), sy = Snap(_dragStartY);

            string shapeType = _activeTool switch
            {
                EditorTool.Rectangle => "rectangle",
                EditorTool.Ellipse   => "ellipse",
                EditorTool.Triangle  => "triangle",
                EditorTool.Line      => "line",
                EditorTool.Arrow     => _asArrow,
                _                    => "rectangle"
            };

            // Lines keep signed extents to preserve direction: a drag from (100,100) to (40,130)
            // gives width -60 and height 30. Other shapes are normalized to the top-left, giving
            // (40,100) with size 60 by 30.
            double ox, oy, ow, oh;
            if (shapeType == "line" || shapeType == _asArrow)
            {
                // Line preserves direction from start — no normalization
                ox = sx; oy = sy; ow = cx - sx; oh = cy - sy;
            }
            else
            {
                ox = Math.Min(sx, cx); oy = Math.Min(sy, cy);
                ow = Math.Abs(cx - sx); oh = Math.Abs(cy - sy);

                // Shift makes a square from the larger side. In the example above the side is 60.
                // The drag went left, so x becomes 100 - 60 = 40. It went down, so y stays 100.
                if (shift)
                {
                    double side = Math.Max(ow, oh);
                    ow = side; oh = side;
                    if (cx < sx) ox = sx - side;
                    if (cy < sy) oy = sy - side;
                }
            }

            // Lines and arrows preview with a stroke at least 2 wide, matching the width
            // EndShapeCreate stores.
            double previewStrokeW = (shapeType == "line" || shapeType == _asArrow) ? Math.Max(_strokeWidth, 2) : _strokeWidth;
            await js.InvokeVoidAsync("drawOverlayShape",
                _canvasRef, shapeType, ox, oy, ow, oh,
                _foregroundColor, _strokeColor, previewStrokeW, _lineBrushType);
        }

        /// <summary>
        /// Rebuilds the preview's geometry from the last recorded drag point and _lastShift, using
        /// the ShapeType enum instead of strings.
        /// </summary>
        private async Task EndShapeCreate(double x, double y)
        {
            double cx = Snap(_dragLastX), cy = Snap(_dragLastY);
            double sx_ = Snap(_dragStartX), sy_ = Snap(_dragStartY);

            var shapeType = _activeTool switch
            {
                EditorTool.Rectangle => ShapeType.Rectangle,
                EditorTool.Ellipse   => ShapeType.Ellipse,
                EditorTool.Triangle  => ShapeType.Triangle,
                EditorTool.Line      => ShapeType.Line,
                EditorTool.Arrow     => ShapeType.Arrow,
                _                    => ShapeType.Rectangle
            };

            double x_, y_, sw, sh;
            if (shapeType == ShapeType.Line || shapeType == ShapeType.Arrow)
            {
                x_ = sx_; y_ = sy_; sw = cx - sx_; sh = cy - sy_;
            }
            else
            {
                x_ = Math.Min(sx_, cx); y_ = Math.Min(sy_, cy);
                sw = Math.Abs(cx - sx_); sh = Math.Abs(cy - sy_);

                if (_lastShift)
                {
                    double side = Math.Max(sw, sh);
                    sw = side; sh = side;
                    if (cx < sx_) x_ = sx_ - side;
                    if (cy < sy_) y_ = sy_ - side;
                }
            }

            // A drag under 3 px on both axes counts as a click and makes no shape. A 100 by 1 drag
            // still creates one.
            if (Math.Abs(sw) < 3 && Math.Abs(sh) < 3)
            {
                _isCreating = false;
                return;
            }

            var layer = _doc.ActiveLayer;

            // With an active mask, the shape is painted into the mask in black instead of becoming
            // an object. Coordinates move into mask space: with mask offset (20,10), a shape at
            // (50,40) is painted at (30,30).
            if (layer.HasMask && layer.IsMaskActive && !string.IsNullOrEmpty(layer.MaskImageId))
            {
                var js = await GetJsModule();
                var maskId = layer.MaskImageId;
                string beforeB64 = await js.InvokeAsync<string>("getImageAsBase64", maskId) ?? "";

                double mox = layer.MaskOffsetX, moy = layer.MaskOffsetY;
                await js.InvokeVoidAsync("paintShapeToMask", maskId,
                    shapeType.ToString(), x_ - mox, y_ - moy, sw, sh,
                    "#000000", _strokeWidth,
                    (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);

                string afterB64 = await js.InvokeAsync<string>("getImageAsBase64", maskId) ?? "";
                // Push, not Execute, because the pixels are already painted. Undo and Redo write
                // the before and after snapshots back to the mask.
                _undoRedo.Push(new MaskPaintCommand("Shape to mask", maskId, beforeB64) { AfterBase64 = afterB64 });

                await js.InvokeVoidAsync("clearOverlay", _canvasRef);
                await RenderCanvas(false);
                return;
            }

            // ArrowStart and ArrowEnd take the user's arrow styles only for arrows. Other shapes
            // get _asNone and _asArrow.
            var shape = new ShapeObject
            {
                X = x_, Y = y_, Width = sw, Height = sh,
                ShapeType = shapeType,
                FillColor = _foregroundColor,
                StrokeColor = _strokeColor,
                StrokeWidth = (shapeType == ShapeType.Line || shapeType == ShapeType.Arrow) ? Math.Max(_strokeWidth, 2) : _strokeWidth,
                StrokeAlignment = _strokeAlignment,
                LineDash = _lineBrushType,
                ArrowStart = shapeType == ShapeType.Arrow ? _arrowStartStyle : _asNone,
                ArrowEnd   = shapeType == ShapeType.Arrow ? _arrowEndStyle : _asArrow,
            };
            // In banner sync mode the shape goes through the shared-asset helper. Otherwise it is
            // added on top of the active layer as one undo step.
            if (IsBannerMode && _bannerTemplate?.SyncEditing == true)
            {
                await AddObjectAsBannerSharedAsset(shape, shapeType.ToString());
            }
            else
            {
                shape.ZOrder = _doc.ActiveLayer.Objects.Count;
                var cmd = new AddObjectCommand(shape, _doc.ActiveLayer.Id);
                _undoRedo.Execute(cmd, _doc);
            }

            _doc.ClearSelection();
            shape.IsSelected = true;
            _selectedObject = shape;
            _selectionMode = _smMove;

            // After creating a shape the tool switches to Select, with the new shape selected in
            // Move mode.
            await SetTool(EditorTool.Select);

            var js2 = await GetJsModule();
            await js2.InvokeVoidAsync("clearOverlay", _canvasRef);
            await RenderCanvas();
            StateHasChanged();
        }


        /// <summary>
        /// Clicking an existing text object reopens it for editing instead of adding another.
        /// </summary>
        private async Task PlaceText(double x, double y)
        {
            // If an existing text object is under the cursor, edit it inline instead of creating a new one.
            if (_doc.HitTest(x, y) is TextObject existing)
            {
                _doc.ClearSelection();
                existing.IsSelected = true;
                _selectedObject = existing;
                await StartInlineTextEdit(existing);
                StateHasChanged();
                return;
            }

            // New text is 200 by 40 at the snapped click point, with placeholder "Text" at size 24
            // in the foreground color.
            var text = new TextObject
            {
                X = Snap(x), Y = Snap(y),
                Width = 200, Height = 40,
                Text = "Text",
                FontSize = 24,
                Color = _foregroundColor,
            };
            if (IsBannerMode && _bannerTemplate?.SyncEditing == true)
            {
                await AddObjectAsBannerSharedAsset(text, "Text");
            }
            else
            {
                // ZOrder 0 because the text gets a fresh layer of its own, created and added in
                // one command.
                text.ZOrder = 0;
                var cmd = CreateObjectOnNewLayer(text, "Text");
                _undoRedo.Execute(cmd, _doc);
            }

            _doc.ClearSelection();
            text.IsSelected = true;
            _selectedObject = text;
            // Auto-fit texts can't be resized — open on the Move tab.
            _selectionMode = text.AutoFitText ? _smMove : _smTransform;
            await SetTool(EditorTool.Select);

            await RenderCanvas();
            // The new text opens straight in the inline editor so the placeholder can be typed
            // over.
            await StartInlineTextEdit(text);
        }

        /// <summary>
        /// Called from JS. Only a text object under the point reacts, and any other hit is ignored.
        /// </summary>
        [JSInvokable]
        public async Task OnDoubleClick(double x, double y)
        {
            if (_doc.HitTest(x, y) is TextObject hit)
            {
                _doc.ClearSelection();
                hit.IsSelected = true;
                _selectedObject = hit;
                await StartInlineTextEdit(hit);
                StateHasChanged();
            }
        }

        /// <summary>
        /// Marks the object as inline editing and renders before JS shows the editor. The id goes
        /// out as 32 hex digits with no hyphens. _dotNetRef lets the editor call
        /// OnInlineTextChanged and OnInlineTextCommit.
        /// </summary>
        private async Task StartInlineTextEdit(TextObject textObj)
        {
            _isInlineEditing = true;
            _inlineEditingObjId = textObj.Id;
            await RenderCanvas();

            var js = await GetJsModule();
            await js.InvokeVoidAsync("showInlineTextEditor",
                _canvasRef,
                textObj.Id.ToString("N"),
                textObj.X,
                textObj.Y,
                textObj.Width,
                textObj.Height,
                textObj.Text,
                textObj.FontFamily,
                textObj.FontSize,
                textObj.FontWeight,
                textObj.FontStyle,
                textObj.Color,
                textObj.TextAlign,
                _dotNetRef,
                textObj.AutoFitText);
        }

        /// <summary>
        /// Applies to whatever _selectedObject is, not looked up by _inlineEditingObjId, and
        /// changes it directly without an undo command. Height only grows: 40 to 60 is taken, 60 to
        /// 50 is ignored. Auto-fit text keeps its height.
        /// </summary>
        [JSInvokable]
        public async Task OnInlineTextChanged(string text, double newHeight)
        {
            if (_selectedObject is TextObject textObj)
            {
                textObj.Text = text;
                if (!textObj.AutoFitText && newHeight > textObj.Height)
                {
                    textObj.Height = newHeight;
                }
                await RenderCanvas();
                StateHasChanged();
            }
        }

        /// <summary>
        /// Same update as a live change, and also ends inline editing so normal rendering resumes.
        /// </summary>
        [JSInvokable]
        public async Task OnInlineTextCommit(string text, double newHeight)
        {
            if (_selectedObject is TextObject textObj)
            {
                textObj.Text = text;
                if (!textObj.AutoFitText && newHeight > textObj.Height)
                {
                    textObj.Height = newHeight;
                }
                _isInlineEditing = false;
                _inlineEditingObjId = null;
                await RenderCanvas();
                StateHasChanged();
            }
        }

        private void StartCrop(double x, double y)
        {
            _isCreating = true;
            _dragStartX = x; _dragStartY = y;
        }

        /// <summary>
        /// The preview rectangle is normalized from any drag direction but not clamped. Clamping
        /// happens in EndCrop.
        /// </summary>
        private async Task ContinueCrop(double x, double y)
        {
            _dragLastX = x; _dragLastY = y;
            double cx = Math.Min(_dragStartX, x), cy = Math.Min(_dragStartY, y);
            double cw = Math.Abs(x - _dragStartX), ch = Math.Abs(y - _dragStartY);
            var js = await GetJsModule();
            await js.InvokeVoidAsync("drawOverlayCropRegion", _canvasRef, cx, cy, cw, ch,
                _doc.CanvasWidth, _doc.CanvasHeight);
        }

        /// <summary>
        /// Uses the last drag point from ContinueCrop and clamps the rectangle to the canvas. On an
        /// 800 by 600 canvas, a drag from (700,100) to (900,400) gives x 700 with width min(200,
        /// 100) = 100, and y 100 with height 300.
        /// </summary>
        private async Task EndCrop(double x, double y)
        {
            double ex2 = _dragLastX, ey2 = _dragLastY;
            double cx = Math.Max(0, Math.Min(_dragStartX, ex2));
            double cy = Math.Max(0, Math.Min(_dragStartY, ey2));
            double cw = Math.Min(Math.Abs(ex2 - _dragStartX), _doc.CanvasWidth  - cx);
            double ch = Math.Min(Math.Abs(ey2 - _dragStartY), _doc.CanvasHeight - cy);
            // A region under 10 px on either side is dropped and its overlay cleared.
            if (cw < 10 || ch < 10)
            {
                var js = await GetJsModule();
                await js.InvokeVoidAsync("clearOverlay", _canvasRef);
                return;
            }
            // Show the confirm modal so the user can verify selection before cropping
            _pendingCropX = cx; _pendingCropY = cy;
            _pendingCropW = cw; _pendingCropH = ch;
            _showCropConfirm = true;
            StateHasChanged();
        }

        /// <summary>
        /// Hides the confirm modal and clears the overlay. The pending values stay but are unused
        /// until the next EndCrop.
        /// </summary>
        private async Task CancelCrop()
        {
            _showCropConfirm = false;
            var js = await GetJsModule();
            await js.InvokeVoidAsync("clearOverlay", _canvasRef);
        }

        /// <summary>
        /// Crops the document to the rectangle EndCrop stored: the canvas takes its size and every
        /// object moves by its top-left corner, as one undo step.
        /// </summary>
        private async Task ApplyCrop()
        {
            _showCropConfirm = false;
            // Values are rounded to whole pixels, so 12.6 becomes 13. Math.Round rounds halves to
            // even, so 12.5 becomes 12. The current size is passed so undo can restore it.
            _undoRedo.Execute(new CropCanvasCommand(Math.Round(_pendingCropX), Math.Round(_pendingCropY), _doc.CanvasWidth, _doc.CanvasHeight,
                Math.Round(_pendingCropW), Math.Round(_pendingCropH)), _doc);
            var js = await GetJsModule();
            await js.InvokeVoidAsync("clearOverlay", _canvasRef);
            // The JS canvases must be resized to the new document size before rendering.
            await ResizeJsCanvas();
            await RenderCanvas();
        }

        /// <summary>
        /// Resizes both the main and overlay canvases to the document size in whole pixels.
        /// </summary>
        private async Task ResizeJsCanvas() => await (await GetJsModule()).InvokeVoidAsync("resize",
            _canvasRef, _overlayCanvasRef, (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);

        /// <summary>Sets the canvas size and shifts objects, path points and masks by (-x, -y); undo reverses both.</summary>
        private sealed class CropCanvasCommand(double x, double y, double oldW, double oldH, double newW, double newH) : IEditorCommand
        {
            public string Description => "Crop";
            /// <summary>
            /// A crop at (100,50) moves an object from (150,80) to (50,30). Undo adds the offset
            /// back and restores the old size.
            /// </summary>
            public void Execute(EditorDocument doc) => Apply(doc, -x, -y, newW, newH);
            public void Undo(EditorDocument doc) => Apply(doc, x, y, oldW, oldH);

            /// <summary>
            /// Mask offsets move with the objects, so each mask stays aligned with its layer's
            /// content.
            /// </summary>
            private static void Apply(EditorDocument doc, double dx, double dy, double w, double h)
            {
                doc.CanvasWidth = w;
                doc.CanvasHeight = h;
                ShiftAllObjects(doc, dx, dy);
                foreach (var layer in doc.Layers.Where(l => l.HasMask))
                {
                    layer.MaskOffsetX += dx;
                    layer.MaskOffsetY += dy;
                }
            }
        }

        /// <summary>Moves every object of every layer by (dx, dy), as a canvas crop or resize needs.</summary>
        private static void ShiftAllObjects(EditorDocument doc, double dx, double dy)
        {
            foreach (var layer in doc.Layers)
                foreach (var obj in layer.Objects)
                {
                    obj.X += dx;
                    obj.Y += dy;
                    if (obj is PathObject path)
                        path.Points = path.Points.Select(p => new PathPoint(p.X + dx, p.Y + dy)).ToList();
                }
        }

        /// <summary>
        /// Each lasso starts from an empty point list.
        /// </summary>
        private void StartLasso(double x, double y)
        {
            _isLassoing = true;
            _lassoPoints.Clear();
            _lassoPoints.Add(new PathPoint(x, y));
        }

        /// <summary>
        /// Each move appends a point and redraws the whole open polygon. False is the flag that
        /// ContinuePolyLasso uses to show a near-start snap.
        /// </summary>
        private async Task ContinueLasso(double x, double y)
        {
            _lassoPoints.Add(new PathPoint(x, y));
            var js = await GetJsModule();
            var pts = _lassoPoints.Select(p => new { x = p.X, y = p.Y }).ToArray();
            await js.InvokeVoidAsync("drawOverlayLasso", _canvasRef, pts, false);
        }

        /// <summary>
        /// Fewer than 3 points cannot enclose anything, so only the overlay is cleared.
        /// </summary>
        private async Task EndLasso()
        {
            _isLassoing = false;
            if (_lassoPoints.Count < 3)
            {
                var js = await GetJsModule();
                await js.InvokeVoidAsync("clearOverlay", _canvasRef);
                return;
            }
            SelectObjectsInPolygon(_lassoPoints);
            // A copy, so the next StartLasso clearing _lassoPoints does not empty the active
            // selection.
            _activeSelectionPolygon = new List<PathPoint>(_lassoPoints);
            var js2 = await GetJsModule();
            var finalPts = _lassoPoints.Select(p => new { x = p.X, y = p.Y }).ToArray();
            await js2.InvokeVoidAsync("startMarchingAnts", _canvasRef, finalPts);
            await RenderCanvas(false);
            StateHasChanged();
        }

        /// <summary>
        /// The first click starts the polygon. Later clicks add vertices until one closes it.
        /// </summary>
        private async Task HandlePolyLassoClick(double x, double y)
        {
            if (!_isPolyLassoing)
            {
                _isPolyLassoing = true;
                _polyLassoPoints.Clear();
                _polyLassoPoints.Add(new PathPoint(x, y));
                return;
            }

            var first = _polyLassoPoints[0];
            // A click within 12 px of the first vertex closes the polygon once it has at least 3
            // points. From (100,100), a click at (108,105) is about 9.4 px away and closes it. The
            // closing click is not added as a vertex.
            double distToStart = Math.Sqrt(Math.Pow(x - first.X, 2) + Math.Pow(y - first.Y, 2));
            bool closingSnap = distToStart < 12 && _polyLassoPoints.Count >= 3;

            if (closingSnap)
            {
                await EndPolyLasso();
                return;
            }

            _polyLassoPoints.Add(new PathPoint(x, y));

            var js = await GetJsModule();
            var pts = _polyLassoPoints.Select(p => new { x = p.X, y = p.Y }).ToArray();
            await js.InvokeVoidAsync("drawOverlayLasso", _canvasRef, pts, false);
        }

        /// <summary>
        /// The cursor is shown as a temporary last vertex without being stored. closingSnap tells
        /// JS that a click here would close the polygon.
        /// </summary>
        private async Task ContinuePolyLasso(double x, double y)
        {
            if (!_isPolyLassoing || _polyLassoPoints.Count == 0) return;

            var js = await GetJsModule();
            var preview = _polyLassoPoints
                .Concat(new[] { new PathPoint(x, y) })
                .Select(p => new { x = p.X, y = p.Y })
                .ToArray();

            var first = _polyLassoPoints[0];
            double distToStart = Math.Sqrt(Math.Pow(x - first.X, 2) + Math.Pow(y - first.Y, 2));
            bool closingSnap = distToStart < 12 && _polyLassoPoints.Count >= 3;

            await js.InvokeVoidAsync("drawOverlayLasso", _canvasRef, preview, closingSnap);
        }

        /// <summary>
        /// Same finish as the freehand lasso, with the same 3-point minimum and copied polygon.
        /// </summary>
        private async Task EndPolyLasso()
        {
            _isPolyLassoing = false;
            if (_polyLassoPoints.Count < 3)
            {
                var js = await GetJsModule();
                await js.InvokeVoidAsync("clearOverlay", _canvasRef);
                return;
            }
            SelectObjectsInPolygon(_polyLassoPoints);
            _activeSelectionPolygon = new List<PathPoint>(_polyLassoPoints);
            var js2 = await GetJsModule();
            var pts = _polyLassoPoints.Select(p => new { x = p.X, y = p.Y }).ToArray();
            await js2.InvokeVoidAsync("startMarchingAnts", _canvasRef, pts);
            await RenderCanvas(false);
            StateHasChanged();
        }

        /// <summary>
        /// Clears the selection first, then selects each active-layer object whose bounding-box
        /// center lies inside the polygon. An object at (10,20) sized 100 by 40 is tested at
        /// (60,40). _selectedObject ends as the last match in layer order, or null when none match.
        /// </summary>
        private void SelectObjectsInPolygon(List<PathPoint> polygon)
        {
            _doc.ClearSelection();
            _selectedObject = null;
            foreach (var obj in _doc.ActiveLayer.Objects)
            {
                double cx = obj.X + obj.Width / 2, cy = obj.Y + obj.Height / 2;
                if (PointInPolygon(cx, cy, polygon))
                { obj.IsSelected = true; _selectedObject = obj; }
            }
        }

        /// <summary>
        /// Even-odd ray casting: each edge whose ends lie on opposite sides of py is intersected
        /// with that horizontal line, and each crossing right of px flips the result. The side test
        /// ensures yj differs from yi, so the division never divides by zero. For the square
        /// (0,0),(10,0),(10,10),(0,10) and point (5,5), only the right edge at x 10 counts, so the
        /// point is inside.
        /// </summary>
        private static bool PointInPolygon(double px, double py, List<PathPoint> polygon)
        {
            bool inside = false;
            int n = polygon.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = polygon[i].X, yi = polygon[i].Y;
                double xj = polygon[j].X, yj = polygon[j].Y;
                if (((yi > py) != (yj > py)) &&
                    (px < (xj - xi) * (py - yi) / (yj - yi) + xi))
                    inside = !inside;
            }
            return inside;
        }


        /// <summary>
        /// A null result from an empty stack flattens to nothing, so only the selection is cleared
        /// and the canvas is re-synced and rendered.
        /// </summary>
        private async Task Undo()
        {
            var cmd = _undoRedo.Undo(_doc);
            _selectedObject = null;
            _doc.ClearSelection();
            if (Flatten(cmd).Any(c => c is CropCanvasCommand)) await ResizeJsCanvas();
            // The selection polygon and the pixels of masks and images are restored here from the
            // command's snapshots, also from those inside a composite (mask rotate/scale), last
            // first. Undo uses the old or before state, and redo uses the new or after state.
            if (cmd is SelectionChangeCommand selCmd)
                await RestoreSelectionPolygon(selCmd.OldPolygon);
            // Reverse order means that when several steps touch one image, the first step's
            // before-snapshot is written last, leaving the state from before the whole composite.
            foreach (var step in Flatten(cmd).Reverse())
            {
                if (step is MaskPaintCommand maskCmd)
                    await RestoreMaskBitmap(maskCmd.MaskId, maskCmd.BeforeBase64);
                if (step is CloneStampCommand stampCmd)
                    await RestoreMaskBitmap(stampCmd.ImageId, stampCmd.BeforeBase64);
            }
            // Preset layers are re-synced to JS after each undo, before rendering.
            await SyncAllPresetLayersToJs();
            await RenderCanvas(false);
        }

        private async Task Redo()
        {
            var cmd = _undoRedo.Redo(_doc);
            _selectedObject = null;
            _doc.ClearSelection();
            if (Flatten(cmd).Any(c => c is CropCanvasCommand)) await ResizeJsCanvas();
            if (cmd is SelectionChangeCommand selCmd)
                await RestoreSelectionPolygon(selCmd.NewPolygon);
            // Forward order, so the last step's after-snapshot is the one left in place.
            foreach (var step in Flatten(cmd))
            {
                if (step is MaskPaintCommand maskCmd)
                    await RestoreMaskBitmap(maskCmd.MaskId, maskCmd.AfterBase64);
                if (step is CloneStampCommand stampCmd)
                    await RestoreMaskBitmap(stampCmd.ImageId, stampCmd.AfterBase64);
            }
            await SyncAllPresetLayersToJs();
            await RenderCanvas(false);
        }

        /// <summary>The command itself and, for a composite, the commands it groups, in run order.</summary>
        private static IEnumerable<IEditorCommand> Flatten(IEditorCommand? cmd) => cmd switch
        {
            CompositeCommand composite => composite.Commands.SelectMany(Flatten),
            null => Enumerable.Empty<IEditorCommand>(),
            _ => new[] { cmd }
        };

        /// <summary>
        /// Stores a 48 by 36 thumbnail under the current undo count, replacing any earlier one at
        /// that index. A null URL stores nothing.
        /// </summary>
        private async Task CaptureHistoryThumbnail()
        {
            var js = await GetJsModule();
            int idx = _undoRedo.UndoCount;
            var url = await js.InvokeAsync<string?>("captureCanvasThumbnail", _canvasRef, 48, 36);
            if (url != null) _historyThumbnails[idx] = url;
        }
    }
}
