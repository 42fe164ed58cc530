/*
 * Receives pointer and keyboard events forwarded from JavaScript and routes them to the editor's
 * tools. OnPointerDown checks the pause and lock state, closes menus, commits inline text and
 * clears or keeps the current region selection before it dispatches on _activeTool. The tool cases
 * in OnPointerMove and OnPointerUp act only while a flag set during the press is true, such as
 * _isDragging, _isCreating or _isLassoing, so a move or release without a matching press does
 * nothing for that tool. OnKeyDown maps shortcuts to editor commands and single letters to tools,
 * and skips the destructive commands while IsActiveBannerLocked holds. The Select tool's press and
 * drag handlers share the drag-start fields and _dragHandle: the press sets them, and each drag
 * step reads them to choose between moving, resizing, rotating, path-node editing and fill-image
 * panning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Tools;

#region Partial Class
public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Entry point for a pointer press from JavaScript, with x and y passed unchanged to the
        /// tool handlers. Only button 0 is handled, and nothing happens while _canvasPaused is set.
        /// While IsActiveBannerLocked is true, only the Select tool receives presses. ctrl is
        /// forwarded only to the clone stamp handler.
        /// </summary>
        [JSInvokable]
        public async Task OnPointerDown(double x, double y, int button, bool shift, bool ctrl = false)
        {
            if (button != 0) return; // Only left-click drives the tools
            if (_canvasPaused) return;
            if (IsActiveBannerLocked && _activeTool != EditorTool.Select) return;

            // Close convert-selection popup on any canvas click.
            _openThicknessDropdown = null;
            _showSnapToPopup = false;
            _showFalloffDropdown = false;

            // Commit the text when clicking away.
            if (_isInlineEditing)
            {
                // The editing flags are cleared before the JS editor is hidden and the canvas is
                // redrawn, so RenderCanvas runs with inline editing already off.
                _isInlineEditing = false;
                _inlineEditingObjId = null;
                await (await GetJsModule()).InvokeVoidAsync("hideInlineTextEditor");
                await RenderCanvas();
            }

            _showExportMenu = false;
            _showFileMenu = false;

            // Selection clicked outside bounds: Deselect active selection
            if (_activeSelectionPolygon != null && (_activeTool == EditorTool.Marquee || _activeTool == EditorTool.Lasso || _activeTool == EditorTool.PolygonalLasso || _activeTool == EditorTool.MagicWand))
            {
                // Containment must be tested before _activeSelectionPolygon is set to null below.
                // Any press with one of these selection tools clears the current selection. The
                // early return applies only when the press lands outside it.
                var wasOutside = !PointInPolygon(x, y, _activeSelectionPolygon);
                _activeSelectionPolygon = null;
                _isSelectionInverted = false;
                await (await GetJsModule()).InvokeVoidAsync("stopMarchingAnts");

                // MagicWand is left out of this check, so a wand click outside the old selection
                // still reaches HandleMagicWand in the switch below. Marquee, Lasso and
                // PolygonalLasso clicks outside only deselect. A click inside the old selection
                // clears it and then starts the tool normally.
                if (wasOutside && (_activeTool == EditorTool.Marquee || _activeTool == EditorTool.Lasso || _activeTool == EditorTool.PolygonalLasso))
                {
                    // This path skips the StateHasChanged at the end of the method, so it requests
                    // the render itself.
                    StateHasChanged();
                    return; // Just deselect, don't immediately start drawing a new lasso path on the same click.
                }
            }

            // If the active layer is a preset, automatically switch to the first drawable (non-preset) layer.
            // This ensures the user can draw/modify objects immediately without having to manually select a layer.
            if (_doc.ActiveLayer.IsPreset && _activeTool != EditorTool.Select)
            {
                // FindIndex yields -1 when every layer is a preset, and in that case the press is
                // dropped. With layers [preset, preset, drawable] the active index becomes 2.
                var firstDrawable = _doc.Layers.FindIndex(l => !l.IsPreset);
                if (firstDrawable >= 0) _doc.ActiveLayerIndex = firstDrawable;
                else return; // no drawable layers at all
            }

            // A tool without a case here does nothing on a press, leaving only the closed menus
            // and the render below.
            switch (_activeTool)
            {
                case EditorTool.Select:
                    await HandleSelectDown(x, y, shift);
                    break;
                case EditorTool.Lasso:
                    StartLasso(x, y);
                    break;
                case EditorTool.PolygonalLasso:
                    await HandlePolyLassoClick(x, y);
                    break;
                case EditorTool.Pencil:
                case EditorTool.Eraser:
                    StartFreehandDraw(x, y);
                    break;
                case EditorTool.CloneStamp:
                    await HandleCloneStampDown(x, y, ctrl);
                    break;
                case EditorTool.Spray:
                    StartSpray(x, y);
                    break;
                case EditorTool.Pen:
                    await HandlePenClick(x, y);
                    break;
                case EditorTool.Calligraphy:
                    StartCalligraphyDraw(x, y);
                    break;
                case EditorTool.Rectangle:
                case EditorTool.Ellipse:
                case EditorTool.Triangle:
                case EditorTool.Line:
                case EditorTool.Arrow:
                    StartShapeCreate(x, y);
                    break;
                case EditorTool.Text:
                    await PlaceText(x, y);
                    break;
                case EditorTool.Crop:
                    StartCrop(x, y);
                    break;
                case EditorTool.Pan:
                    // The start point is recorded and _isPanning is set, which OnPanDelta requires
                    // before it applies any delta.
                    _isPanning = true;
                    _panStartX = x;
                    _panStartY = y;
                    break;
                case EditorTool.PaintBucket:
                    await HandlePaintBucket(x, y);
                    break;
                case EditorTool.Marquee:
                    StartMarqueeSelect(x, y);
                    break;
                case EditorTool.EyeDropper:
                    await HandleEyeDropper(x, y);
                    break;
                case EditorTool.MagicWand:
                    await HandleMagicWand(x, y);
                    break;
                case EditorTool.Gradient:
                    StartGradientDrag(x, y);
                    break;
                case EditorTool.WebComponent:
                    await PlaceWebComponent(x, y);
                    break;
            }

            // Requests a re-render after every dispatched press, including tools whose handler
            // already redrew the canvas.
            StateHasChanged();
        }

        /// <summary>
        /// Handles pointer movement. Each tool case runs only while its gesture flag is true, so
        /// plain hovering with these tools does nothing here. shift is stored in _lastShift on
        /// every move, before any tool check, and is also passed on to select drags and shape
        /// creation.
        /// </summary>
        [JSInvokable]
        public async Task OnPointerMove(double x, double y, object[]? batchedPoints, bool shift = false)
        {
            _lastShift = shift;

            switch (_activeTool)
            {
                case EditorTool.Select:
                    // A path node drag takes priority over an object drag, in line with
                    // HandleSelectDown checking node hits before any other hit.
                    if (_isPathNodeDragging) await HandlePathNodeDrag(x, y);
                    else if (_isDragging) await HandleSelectDrag(x, y, shift);
                    break;
                case EditorTool.Lasso:
                    if (_isLassoing) await ContinueLasso(x, y);
                    break;
                case EditorTool.PolygonalLasso:
                    if (_isPolyLassoing) await ContinuePolyLasso(x, y);
                    break;
                case EditorTool.Pencil:
                case EditorTool.Eraser:
                    if (_isDragging) await ContinueFreehandDraw(x, y);
                    break;
                case EditorTool.CloneStamp:
                    if (_isDragging) await ContinueCloneStamp(x, y);
                    break;
                case EditorTool.Spray:
                    if (_isDragging) await ContinueSpray(x, y);
                    break;
                case EditorTool.Pen:
                    // The Pen tool checks in this order: a node drag, then a pen drag, then the
                    // preview drawn while a path is in progress.
                    if (_isPathNodeDragging) await HandlePathNodeDrag(x, y);
                    else if (_isPenDragging) await ContinuePenDrag(x, y);
                    else if (_isPenDrawing) await DrawPenPreview(x, y);
                    break;
                case EditorTool.Calligraphy:
                    if (_isDragging) await ContinueCalligraphyDraw(x, y);
                    break;
                case EditorTool.Rectangle:
                case EditorTool.Ellipse:
                case EditorTool.Triangle:
                case EditorTool.Line:
                case EditorTool.Arrow:
                    if (_isCreating) await ContinueShapeCreate(x, y, shift);
                    break;
                case EditorTool.Crop:
                    if (_isCreating) await ContinueCrop(x, y);
                    break;
                case EditorTool.Marquee:
                    if (_isMarqueeSelecting) await ContinueMarqueeSelect(x, y);
                    break;
                case EditorTool.Gradient:
                    if (_isGradientDragging) await ContinueGradientDrag(x, y);
                    break;
                // Pan is handled client-side + OnPanDelta
            }
        }

        /// <summary>
        /// Applies a pan offset sent from the client while the Pan gesture is active. Deltas
        /// accumulate, so calls of (5, 0) and (3, 2) move the view by (8, 2). Rulers are refreshed
        /// only when they are shown. Calls that arrive while _isPanning is false, such as after
        /// OnPointerUp, are ignored.
        /// </summary>
        [JSInvokable]
        public async Task OnPanDelta(double dx, double dy)
        {
            if (_isPanning)
            {
                _panX += dx;
                _panY += dy;
                if (_showRulers) await UpdateRulers();
                StateHasChanged();
            }
        }

        /// <summary>
        /// Finishes the gesture begun in OnPointerDown. The Pen tool's drag ends synchronously
        /// through EndPenDrag. PolygonalLasso has no case, so releasing the button does not end
        /// that path.
        /// </summary>
        [JSInvokable]
        public async Task OnPointerUp(double x, double y)
        {
            switch (_activeTool)
            {
                case EditorTool.Select:
                    if (_isPathNodeDragging) await HandlePathNodeUp();
                    else if (_isDragging) await HandleSelectUp(x, y);
                    break;
                case EditorTool.Lasso:
                    if (_isLassoing) await EndLasso();
                    break;
                case EditorTool.Pencil:
                case EditorTool.Eraser:
                    if (_isDragging) await EndFreehandDraw();
                    break;
                case EditorTool.CloneStamp:
                    if (_isDragging) await EndCloneStamp();
                    break;
                case EditorTool.Spray:
                    if (_isDragging) await EndSpray();
                    break;
                case EditorTool.Pen:
                    if (_isPathNodeDragging) await HandlePathNodeUp();
                    else if (_isPenDragging) EndPenDrag();
                    break;
                case EditorTool.Calligraphy:
                    if (_isDragging) await EndCalligraphyDraw();
                    break;
                case EditorTool.Rectangle:
                case EditorTool.Ellipse:
                case EditorTool.Triangle:
                case EditorTool.Line:
                case EditorTool.Arrow:
                    if (_isCreating) await EndShapeCreate(x, y);
                    break;
                case EditorTool.Crop:
                    if (_isCreating) await EndCrop(x, y);
                    break;
                case EditorTool.Marquee:
                    if (_isMarqueeSelecting) await EndMarqueeSelect(x, y);
                    break;
                case EditorTool.Gradient:
                    if (_isGradientDragging) await EndGradientDrag(x, y);
                    break;
            }

            // These three flags are reset for every tool after the dispatch, so the End methods
            // above still see them set. Other gesture flags, such as _isLassoing or
            // _isMarqueeSelecting, are not touched here.
            _isDragging = false;
            _isCreating = false;
            _isPanning = false;

            StateHasChanged();
        }

        /// <summary>
        /// Movement with no button held is used only to update the polygonal lasso while a path is
        /// open.
        /// </summary>
        [JSInvokable]
        public async Task OnPointerHover(double x, double y)
        {
            if (_activeTool == EditorTool.PolygonalLasso && _isPolyLassoing)
            {
                await ContinuePolyLasso(x, y);
            }
        }

        /// <summary>
        /// Releasing the space bar ends both the space-held state and any fill-image drag, so a
        /// shape's fill image stops following the pointer once space is let go.
        /// </summary>
        [JSInvokable]
        public void OnKeyUp(string key)
        {
            if (key == " ")
            {
                _isSpaceHeld = false;
                _isFillImageDragging = false;
            }
        }

        /// <summary>
        /// Keyboard dispatch. The if-else chain takes the first matching branch, so order matters:
        /// Ctrl+Backspace with a selection polygon fills it before the plain Delete/Backspace
        /// branch is reached, and single-letter tool keys are checked only when no earlier branch
        /// matched and neither ctrl nor alt is held. Ctrl+H, Ctrl+C, Ctrl+S, Enter, Escape, the
        /// space toggle and tool switching still run while the lock is on.
        /// </summary>
        [JSInvokable]
        public async Task OnKeyDown(string key, bool ctrl, bool shift, bool alt)
        {
            // Space is marked held before the chain runs and still reaches the later space branch.
            // One press therefore enables fill-image dragging and can also toggle an animation
            // layer.
            if (key == " ") _isSpaceHeld = true;

            // All destructive shortcuts are blocked while Active is locked.
            var active = IsActiveBannerLocked;

            if (ctrl && key == "z") { if (!active) { await Undo(); StateHasChanged(); } }
            else if (ctrl && key == "y") { if (!active) { await Redo(); StateHasChanged(); } }
            else if (ctrl && key == "h") { await ToggleHideExtras(); }
            else if (ctrl && key == "a") { if (!active) await SelectAll(); }
            else if (ctrl && key == "c") { await CopySelection(); StateHasChanged(); }
            else if (ctrl && key == "v") { if (!active) { await PasteSelection(); StateHasChanged(); } }
            else if (ctrl && key == "j") { if (!active) { await DuplicateActiveLayer(); StateHasChanged(); } }
            else if (ctrl && key == "s") { if (EnableSave) { if (_loadedFileName != null || HostMode == EditorHostMode.EmbeddedHost) await HandleSave(); else await HandleSaveAs(); } }
            else if (ctrl && shift && key == "I") { if (!active) { await InvertSelection(); await RenderCanvas(); StateHasChanged(); } }
            else if (ctrl && key == "t" && _selectedObject is not ShapeObject { ShapeType: ShapeType.Rectangle or ShapeType.Ellipse }) { if (!active) { _selectionMode = _selectionMode == _smTransform ? _smMove : _smTransform; await RenderCanvas(); StateHasChanged(); } }
            else if (ctrl && key == "r" && _selectedObject != null && _selectedObject is not ShapeObject { ShapeType: ShapeType.Rectangle or ShapeType.Ellipse }) { if (!active) { _selectionMode = _selectionMode == _smRotate ? _smMove : _smRotate; await RenderCanvas(); StateHasChanged(); } }
            else if (ctrl && key == "Backspace" && _activeSelectionPolygon != null) { if (!active) await FillSelectionWithColor(_backgroundColor); }
            else if (key == "Delete" || key == "Backspace") { if (!active) { await DeleteSelected(); StateHasChanged(); } }
            else if (key == "Enter")
            {
                // Enter does something only when a pen path is in progress, which it commits.
                if (_isPenDrawing) { await CommitPenPath(); StateHasChanged(); }
            }
            else if (key == "Escape")
            {
                // Escape also cancels an in-progress polygonal lasso path.
                if (_isPenDrawing) { await CancelPenPath(); StateHasChanged(); return; }
                // An Escape that cancels a pen path returns before reaching this point, so the
                // object selection survives that Escape. An open polygonal lasso loses its points
                // and its overlay drawing, and the code then goes on to clear the whole selection
                // as for any other Escape.
                if (_isPolyLassoing)
                {
                    _isPolyLassoing = false;
                    _polyLassoPoints.Clear();
                    await (await GetJsModule()).InvokeVoidAsync("clearOverlay", _canvasRef);
                }
                // The rest mirrors the empty-click branch of HandleSelectDown: the selection
                // flags, the selection polygon and the marching ants are all cleared before the
                // redraw.
                ClearHideExtrasIfNeeded(null);
                _doc.ClearSelection();
                _selectedObject = null;
                _isSelectionInverted = false;
                _activeSelectionPolygon = null;
                await (await GetJsModule()).InvokeVoidAsync("stopMarchingAnts");
                await RenderCanvas();
                StateHasChanged();
            }
            else if (key == "ArrowLeft") { if (!active) await NudgeSelected(-1, 0, shift); }
            else if (key == "ArrowRight") { if (!active) await NudgeSelected(1, 0, shift); }
            else if (key == "ArrowUp") { if (!active) await NudgeSelected(0, -1, shift); }
            else if (key == "ArrowDown") { if (!active) await NudgeSelected(0, 1, shift); }
            else if (key == " ") { if (_doc.ActiveLayer.IsAnimationEffect) { await TogglePresetAnimation(_doc.ActiveLayer); StateHasChanged(); } }
            else if (!ctrl && !alt)
            {
                // Letters are lowercased, so Caps Lock or Shift still pick the tool. Shift matters
                // only for W, where it gives CloneStamp instead of MagicWand. J also selects
                // CloneStamp, Q also selects MagicWand, and X swaps the colours without changing
                // the tool.
                switch (key.ToLowerInvariant())
                {
                    case "s": await SetTool(EditorTool.Select); break;
                    case "p": await SetTool(EditorTool.Pencil); break;
                    case "d": await SetTool(EditorTool.Eraser); break;
                    case "b": await SetTool(EditorTool.Rectangle); break;
                    case "e": await SetTool(EditorTool.Ellipse); break;
                    case "r": await SetTool(EditorTool.Triangle); break;
                    case "l": await SetTool(EditorTool.Line); break;
                    case "a": await SetTool(EditorTool.Arrow); break;
                    case "t": await SetTool(EditorTool.Text); break;
                    case "c": await SetTool(EditorTool.Crop); break;
                    case "h": await SetTool(EditorTool.Pan); break;
                    case "g": await SetTool(EditorTool.Gradient); break;
                    case "w": await SetTool(shift ? EditorTool.CloneStamp : EditorTool.MagicWand); break;  // W=Magic Wand, Shift+W=Clone Stamp
                    case "f": await SetTool(EditorTool.PaintBucket); break;
                    case "m": await SetTool(EditorTool.Marquee); break;
                    case "i": await SetTool(EditorTool.EyeDropper); break;
                    case "j": await SetTool(EditorTool.CloneStamp); break;
                    case "y": await SetTool(EditorTool.Spray); break;
                    case "n": await SetTool(EditorTool.Pen); break;
                    case "k": await SetTool(EditorTool.Calligraphy); break;
                    case "q": await SetTool(EditorTool.MagicWand); break;
                    case "x": SwapForeBackColors(); StateHasChanged(); break;
                }
            }
        }

        // ════════════════════════════════════════════════════════════════════
        // SELECT TOOL
        // ════════════════════════════════════════════════════════════════════

        private async Task HandleSelectDown(double x, double y, bool shift)
        {
            // Starts a Select-tool gesture and fixes which kind of drag later moves perform. It
            // checks in priority order: a path node or control point in move mode; a corner handle
            // on rectangle, ellipse, triangle and diamond shapes; a transform or rotate handle on
            // other selected objects; a plain object hit; and finally an empty click that clears
            // everything. The first three return early after recording their start values. The
            // last two fall through to the snapshot capture and the redraw at the end.
            _isFillImageDragging = false; // re-evaluated on next drag move

            // ---- Path node editing (Move mode only): hit-test anchors (and off-curve handles for
            // Bezier/cp-style nodes) before falling through to plain selection. Showing the control
            // points is driven by Move mode — Transform and Rotate expose their own handles instead.
            if (_selectionMode == "move" && _selectedObject is PathObject pathForNode &&
                pathForNode.BezierNodes != null && pathForNode.BezierNodes.Count >= 2)
            {
                // A negative index means no node was hit, and the press continues to the checks
                // below. hitTarget "cp1" or "cp2" means a control point was hit; any other value
                // means the anchor.
                var (hitIdx, hitTarget) = GetPathNodeAtPoint(x, y, pathForNode);
                if (hitIdx >= 0)
                {
                    // Nodes are normalised before the snapshot below is taken, so the snapshot
                    // holds the normalised form.
                    NormalizePathNodes(pathForNode);
                    _isPathNodeDragging = true;
                    _pathDragNodeIndex = hitIdx;
                    _pathDragTarget = hitTarget;
                    _dragStartX = x;
                    _dragStartY = y;
                    var n = pathForNode.BezierNodes[hitIdx];
                    // The start position is the hit part's own coordinates, falling back to the
                    // anchor when that control point is null. For example, a node at (40, 60) with
                    // no Cp1, hit on "cp1", starts from (40, 60).
                    _pathDragOrigX = hitTarget switch
                    {
                        "cp1" => n.Cp1X ?? n.X,
                        "cp2" => n.Cp2X ?? n.X,
                        _ => n.X
                    };
                    _pathDragOrigY = hitTarget switch
                    {
                        "cp1" => n.Cp1Y ?? n.Y,
                        "cp2" => n.Cp2Y ?? n.Y,
                        _ => n.Y
                    };
                    // The nodes and the path's bounds are captured before anything moves, giving
                    // the state from before this node drag.
                    _pathNodeSnapshotNodes = SnapshotBezierNodes(pathForNode.BezierNodes);
                    _pathNodeSnapshotX = pathForNode.X;
                    _pathNodeSnapshotY = pathForNode.Y;
                    _pathNodeSnapshotW = pathForNode.Width;
                    _pathNodeSnapshotH = pathForNode.Height;
                    return;
                }
            }

            // Handle hit-testing — only for shapes with corner handles (GetHandleAtPoint).
            if (_selectedObject is ShapeObject { ShapeType: ShapeType.Rectangle or ShapeType.Ellipse or ShapeType.Triangle or ShapeType.Diamond })
            {
                // Only handles 9 and 10 start a drag here. Any other result, including no handle,
                // skips the transform/rotate branch below and falls through to the object hit
                // test.
                _dragHandle = GetHandleAtPoint(x, y, _selectedObject);

                // Corner dragging handle (9 = TopLeft, 10 = BottomRight)
                if (_dragHandle == 9 || _dragHandle == 10)
                {
                    _isDragging = true;
                    _dragStartX = x; _dragStartY = y;
                    _dragObjStartX = _selectedObject.X; _dragObjStartY = _selectedObject.Y;
                    _dragObjStartW = _selectedObject.Width; _dragObjStartH = _selectedObject.Height;
                    return;
                }
            }
            else if (_selectedObject != null && _selectionMode != "move")
            {
                // For non-shape overlays (e.g. text bounding box resize box)
                _dragHandle = GetHandleAtPoint(x, y, _selectedObject);
                // Transform mode accepts handles 0 to 7 and rotate mode accepts only handle 8; any
                // other combination falls through to the hit test.
                if (_dragHandle >= 0 && ((_selectionMode == "transform" && _dragHandle <= 7) || (_selectionMode == "rotate" && _dragHandle == 8)))
                {
                    _isDragging = true;
                    _dragStartX = x; _dragStartY = y;
                    _dragObjStartX = _selectedObject.X; _dragObjStartY = _selectedObject.Y;
                    // For the rotation handle, the width slot holds the starting Rotation instead
                    // of the width.
                    _dragObjStartW = _dragHandle == 8 ? _selectedObject.Rotation : _selectedObject.Width;
                    _dragObjStartH = _selectedObject.Height;
                    // Capture snapshot for path resize undo
                    _pathResizeSnapshotNodes = (_selectedObject is PathObject psr && psr.BezierNodes != null)
                        ? SnapshotBezierNodes(psr.BezierNodes)
                        : null;
                    // Pre-render all layers EXCEPT the one containing the dragged object.
                    // Text objects resized via handles are excluded: they must always re-render.
                    // Skip if multi-selected: mixed-layer case needs full re-render on every frame.
                    if (!(_selectedObject is TextObject && _dragHandle is >= 0 and <= 7)
                        && _doc.AllSelectedObjects().Count <= 1)
                    {
                        // No snapshot is taken when the layer index is negative. The id is sent in
                        // the Guid "N" format, 32 hex digits with no hyphens.
                        int dragLayerIdx = ComputeDraggedLayerIndex(_selectedObject);
                        if (dragLayerIdx >= 0)
                        {
                            var fullLayers = BuildRenderLayers(false);
                            await (await GetJsModule()).InvokeVoidAsync("captureDragSnapshots",
                                _canvasRef, fullLayers,
                                (int)_doc.CanvasWidth, (int)_doc.CanvasHeight,
                                _doc.BackgroundColor,
                                _selectedObject.Id.ToString("N"), dragLayerIdx);
                        }
                    }
                    return;
                }
            }

            // Hit test object
            var hit = _doc.HitTest(x, y);
            // With shift held, a hit toggles membership. Removing the object makes the last
            // remaining selected object the primary one, or null if none remain. Adding it makes
            // it the primary one.
            if (hit != null)
            {
                ClearHideExtrasIfNeeded(hit);
                if (shift)
                {
                    if (hit.IsSelected)
                    {
                        hit.IsSelected = false;
                        var remaining = _doc.AllSelectedObjects();
                        _selectedObject = remaining.Count > 0 ? remaining[remaining.Count - 1] : null;
                    }
                    else
                    {
                        hit.IsSelected = true;
                        _selectedObject = hit;
                    }
                }
                else
                {
                    // A plain click on an object that is already selected keeps the rest of the
                    // selection, so a multi-selection can be dragged from any member. Clicking an
                    // unselected object replaces the selection.
                    if (!hit.IsSelected)
                    {
                        _doc.ClearSelection();
                        hit.IsSelected = true;
                    }
                    _selectedObject = hit;
                }

                // Only text objects without Auto-Fit Text open in Transform mode; everything else opens in Move mode.
                _selectionMode = (hit is TextObject { AutoFitText: false }) ? "transform" : "move";
                // A hit always starts a centre drag (_dragHandle -1), even when shift has just
                // deselected the object. If shift removed the last selected object,
                // _selectedObject is null and the start position falls back to the hit object's.
                // HandleSelectDrag then returns at once because _selectedObject is null.
                _isDragging = true;
                _dragHandle = -1;
                _dragStartX = x; _dragStartY = y;
                _dragObjStartX = _selectedObject?.X ?? hit.X; _dragObjStartY = _selectedObject?.Y ?? hit.Y;

                // If multiple objects are selected, record their starting positions so they
                // all move together when the user drags any one of them.
                var allSelected = _doc.AllSelectedObjects();
                // Start positions are keyed by object id. With a single selected object the map is
                // null and only the primary object moves.
                if (allSelected.Count > 1)
                {
                    _dragMultiStarts = new Dictionary<Guid, (double, double)>();
                    foreach (var o in allSelected)
                        _dragMultiStarts[o.Id] = (o.X, o.Y);
                }
                else
                {
                    _dragMultiStarts = null;
                }
                // The first layer holding the dragged object is kept, together with its starting
                // mask offset, for linked-mask updates during the drag. With no such layer, both
                // offsets start at 0.
                _dragObjectLayer = _doc.Layers.FirstOrDefault(l => l.Objects.Contains(_selectedObject ?? hit));
                _dragMaskStartOffsetX = _dragObjectLayer?.MaskOffsetX ?? 0.0;
                _dragMaskStartOffsetY = _dragObjectLayer?.MaskOffsetY ?? 0.0;

                // With auto-select on, the first layer containing the hit becomes active. In Group
                // mode, a grouped layer fills _selectedLayerIndices with every layer that shares
                // its GroupId; otherwise that list is left as it was.
                if (_autoSelect)
                {
                    for (int i = 0; i < _doc.Layers.Count; i++)
                    {
                        if (_doc.Layers[i].Objects.Contains(hit))
                        {
                            _doc.ActiveLayerIndex = i;

                            // If it's grouped and we chose Group selection, activate ALL layers in this group.
                            if (_autoSelectMode == "Group" && _doc.Layers[i].GroupId != null)
                            {
                                _selectedLayerIndices.Clear();
                                var gId = _doc.Layers[i].GroupId!.Value;
                                for (int j = 0; j < _doc.Layers.Count; j++)
                                {
                                    if (_doc.Layers[j].GroupId == gId)
                                        _selectedLayerIndices.Add(j);
                                }
                            }
                            break;
                        }
                    }
                }
            }
            else
            {
                // A click on empty canvas clears the object selection, the inversion and the
                // selection polygon, and stops the marching ants animation in JS.
                ClearHideExtrasIfNeeded(null);
                _doc.ClearSelection();
                _selectedObject = null;
                _isSelectionInverted = false;
                _activeSelectionPolygon = null;
                await (await GetJsModule()).InvokeVoidAsync("stopMarchingAnts");
            }

            // Pre-render all layers EXCEPT the selected object's layer so the move loop
            // can reuse the cached background.
            // Skip if multi-selected: mixed-layer case needs full re-render on every frame.
            if (_selectedObject != null && _doc.AllSelectedObjects().Count <= 1)
            {
                // This runs after both the hit and the miss paths. After a miss, _selectedObject
                // is null and no snapshot is taken.
                int dragLayerIdx = ComputeDraggedLayerIndex(_selectedObject);
                if (dragLayerIdx >= 0)
                {
                    var fullLayers = BuildRenderLayers(false);
                    await (await GetJsModule()).InvokeVoidAsync("captureDragSnapshots",
                        _canvasRef, fullLayers,
                        (int)_doc.CanvasWidth, (int)_doc.CanvasHeight,
                        _doc.BackgroundColor,
                        _selectedObject.Id.ToString("N"), dragLayerIdx);
                }
            }

            // The redraw shows the new selection state before any drag move arrives.
            await RenderCanvas();
        }

        /// <summary>
        /// Applies one drag step of the Select tool using the values recorded in HandleSelectDown.
        /// Each step is computed from the start position plus the total pointer offset, so rounding
        /// does not build up across moves. _dragHandle picks the behaviour: 9 and 10 resize from a
        /// corner, -1 moves, 8 rotates, and any other value goes to ApplyResizeHandles.
        /// </summary>
        private async Task HandleSelectDrag(double x, double y, bool shift = false)
        {
            if (_selectedObject == null) return;

            // Fill image drag: explicit toolbox mode OR hold-Space.
            if (_selectedObject is ShapeObject sDrag && !string.IsNullOrEmpty(sDrag.FillImageId) &&
                (_isFillImageDragging || _isSpaceHeld))
            {
                // The first move captures the pointer position and the current offset. Later moves
                // shift the fill image by the total pointer offset: an offset of 10, with the
                // pointer moved from 100 to 130, becomes 40. The shape itself does not move.
                if (!_isFillImageDragging)
                {
                    // First frame of drag — capture reference values.
                    _isFillImageDragging = true;
                    _fillImageDragStartX = x;
                    _fillImageDragStartY = y;
                    _fillImageDragStartOffsetX = sDrag.FillImageOffsetX;
                    _fillImageDragStartOffsetY = sDrag.FillImageOffsetY;
                }
                sDrag.FillImageOffsetX = _fillImageDragStartOffsetX + (x - _fillImageDragStartX);
                sDrag.FillImageOffsetY = _fillImageDragStartOffsetY + (y - _fillImageDragStartY);
                await RenderCanvas();
                return;
            }

            // dx and dy are measured from the press point, not from the previous move.
            double dx = x - _dragStartX;
            double dy = y - _dragStartY;

            // The top-left corner follows the pointer while width and height shrink by the
            // distance X and Y moved, which keeps the bottom-right corner fixed. X 50, W 100 and
            // dx 20 give X 70 and W 80, provided Snap leaves 70 unchanged.
            if (_dragHandle == 9)
            {
                // Top-Left handle
                _selectedObject.X = Snap(_dragObjStartX + dx);
                _selectedObject.Y = Snap(_dragObjStartY + dy);
                _selectedObject.Width = _dragObjStartW - (_selectedObject.X - _dragObjStartX);
                _selectedObject.Height = _dragObjStartH - (_selectedObject.Y - _dragObjStartY);
            }
            else if (_dragHandle == 10)
            {
                // Bottom-Right handle
                _selectedObject.Width = Snap(_dragObjStartW + dx);
                _selectedObject.Height = Snap(_dragObjStartH + dy);
            }
            else if (_dragHandle == -1)
            {
                // Center drag (snap candidate edges to canvas and other objects)
                double rawX = Snap(_dragObjStartX + dx);
                double rawY = Snap(_dragObjStartY + dy);
                // The snapped position is adjusted first against edges, with the object's own id
                // passed along, and then against guides; the guide result is the final position.
                var (adjX, adjY) = SnapToEdges(rawX, rawY,
                    _selectedObject!.Width, _selectedObject.Height, _selectedObject.Id);
                var (snapX, snapY) = SnapObjectToGuides(adjX, adjY, _selectedObject.Width, _selectedObject.Height);
                _selectedObject.X = snapX;
                _selectedObject.Y = snapY;

                // Move all other selected objects by the same delta (multi-object drag)
                if (_dragMultiStarts != null)
                {
                    // Compute delta from the original drag start to keep relative offsets intact.
                    double deltaX = snapX - _dragObjStartX;
                    // The delta uses the final snapped position, so every other object moves
                    // exactly as far as the primary one. If the primary object's X goes from 100
                    // to 130, an object that started at 10 goes to 40.
                    double deltaY = snapY - _dragObjStartY;

                    foreach (var kvp in _dragMultiStarts)
                    {
                        var (id, start) = kvp;
                        if (id == _selectedObject.Id) continue;
                        // Search the active layer first (fast), then fall back to full tree
                        EditorObject? other = _doc.ActiveLayer.Objects.FirstOrDefault(o => o.Id == id)
                            ?? _doc.Layers.SelectMany(l => l.Objects).FirstOrDefault(o => o.Id == id);
                        // Other objects are looked up by id on every move, and an id that is no
                        // longer found is skipped.
                        if (other != null)
                        {
                            other.X = start.Item1 + deltaX;
                            other.Y = start.Item2 + deltaY;
                        }
                    }
                }

                // Keep linked mask content aligned with the dragged layer's parent object.
                var draggedLayer = _dragObjectLayer;
                // Only a layer with a linked mask has its mask offset moved, by the same distance
                // as the object.
                if (draggedLayer != null && draggedLayer.HasMask && draggedLayer.IsMaskLinked)
                {
                    _dragObjectLayer!.MaskOffsetX = _dragMaskStartOffsetX + (snapX - _dragObjStartX);
                    _dragObjectLayer.MaskOffsetY = _dragMaskStartOffsetY + (snapY - _dragObjStartY);
                }
            }
            else if (_dragHandle == 8)
            {
                // Rotation handle
                double cx = _selectedObject.X + _selectedObject.Width / 2;
                // The angle runs from the object's centre to the pointer, plus 90 degrees, so a
                // pointer straight above the centre gives 0: atan2(-d, 0) is -90 degrees, and
                // adding 90 gives 0. The result is not wrapped, so it lies above -90 and up to
                // 270.
                double cy = _selectedObject.Y + _selectedObject.Height / 2;
                double rad = Math.Atan2(y - cy, x - cx);
                double deg = (rad * 180 / Math.PI) + 90;
                _selectedObject.Rotation = deg;
            }
            else
            {
                // Resize handles 0 to 7 are passed to ApplyResizeHandles with the total offset and
                // shift, and the mask then follows any change in the object's X and Y.
                ApplyResizeHandles(dx, dy, shift);

                // Keep linked mask content aligned when resizing a layer's parent object.
                var draggedLayer = _dragObjectLayer;
                if (draggedLayer != null && draggedLayer.HasMask && draggedLayer.IsMaskLinked)
                {
                    _dragObjectLayer!.MaskOffsetX = _dragMaskStartOffsetX + (_selectedObject.X - _dragObjStartX);
                    _dragObjectLayer.MaskOffsetY = _dragMaskStartOffsetY + (_selectedObject.Y - _dragObjStartY);
                }
            }

            await RenderCanvas(true);

            // Edge distances are drawn after the redraw so they sit on top of it, and only during
            // a move drag, not during a resize or rotation.
            if (_showEdgeDistances && _selectedObject != null && _dragHandle == -1)
            {
                var module = await GetJsModule();
                await module.InvokeVoidAsync("drawEdgeDistances",
                    _canvasRef,
                    _selectedObject.X, _selectedObject.Y,
                    _selectedObject.Width, _selectedObject.Height,
                    _doc.CanvasWidth, _doc.CanvasHeight);
            }

            StateHasChanged();
        }
    }

#endregion Partial Class
