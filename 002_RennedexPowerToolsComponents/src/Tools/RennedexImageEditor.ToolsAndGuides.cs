/*
 * Implements the image editor's tool switching, selection and guide helpers, toolbar list, brush
 * previews, colour swapping, paint bucket, eyedropper, marquee and magic-wand selection, and the
 * start of gradient drags. These methods share the component's fields: _doc, _selectedObject,
 * _activeTool, _guides, _activeSelectionPolygon and the colour fields. Moves and paint-bucket
 * fills go through _undoRedo.Execute so they can be undone. Calls to the browser side first await
 * GetJsModule and then invoke a named function, usually passing _canvasRef. Methods that change
 * the document or selection finish with RenderCanvas followed by StateHasChanged, so the canvas
 * and the Blazor markup stay in step.
 */
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
{
    // ===== GEOMETRY HELPERS =====

    private static bool SegmentsIntersect(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
    {
        // d1 and d2 give the side of line CD on which A and B lie, and d3 and d4 give the side of
        // line AB on which C and D lie. Only the sign matters: positive, negative or zero
        // (collinear).
        double d1 = Cross(cx, cy, dx, dy, ax, ay);
        double d2 = Cross(cx, cy, dx, dy, bx, by);
        double d3 = Cross(ax, ay, bx, by, cx, cy);
        double d4 = Cross(ax, ay, bx, by, dx, dy);

        // A proper crossing needs strictly opposite signs on both pairs. Example: A(0,0) B(2,2)
        // against C(0,2) D(2,0) gives d1 = -4 and d2 = 4, and d3 and d4 are likewise opposite, so
        // the segments cross.
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
            ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
            return true;

        // Collinear endpoints lying on the other segment
        if (d1 == 0 && OnSegment(cx, cy, dx, dy, ax, ay)) return true;
        if (d2 == 0 && OnSegment(cx, cy, dx, dy, bx, by)) return true;
        if (d3 == 0 && OnSegment(ax, ay, bx, by, cx, cy)) return true;
        if (d4 == 0 && OnSegment(ax, ay, bx, by, dx, dy)) return true;
        // Touching only counts when a cross value is exactly zero, because the comparisons are
        // exact double equality.
        return false;
    }

    /// <summary>
    /// Returns the z component of the cross product of O→A and O→B. Example: O(0,0), A(1,0), B(0,1)
    /// gives 1*1 - 0*0 = 1, and a result of 0 means the three points are collinear.
    /// </summary>
    private static double Cross(double ox, double oy, double ax, double ay, double bx, double by)
    {
        return (ax - ox) * (by - oy) - (ay - oy) * (bx - ox);
    }

    /// <summary>
    /// Checks only that R lies inside the bounding box of PQ. That is enough to mean "on the
    /// segment" only because SegmentsIntersect calls it after a zero cross value has already shown
    /// R is collinear with P and Q.
    /// </summary>
    private static bool OnSegment(double px, double py, double qx, double qy, double rx, double ry)
    {
        return Math.Min(px, qx) <= rx && rx <= Math.Max(px, qx)
            && Math.Min(py, qy) <= ry && ry <= Math.Max(py, qy);
    }

    private async Task NudgeSelected(double dx, double dy, bool shift)
    {
        if (_selectedObject == null) return;

        // Shift multiplies the step by 20. Example: dx = 1 with shift moves X from 100 to 120, and
        // without shift to 101.
        var step = shift ? 20 : 1;
        var oldX = _selectedObject.X;
        var oldY = _selectedObject.Y;
        var newX = oldX + dx * step;
        var newY = oldY + dy * step;

        var moveCmd = new MoveObjectCommand(_selectedObject.Id, oldX, oldY, newX, newY);

        // Find the layer this object belongs to
        var obj = _selectedObject;
        // The layer is found by reference containment. If no layer holds the object, the result is
        // null and only the object move runs.
        var layer = _doc.Layers.FirstOrDefault(l => l.Objects.Contains(obj));

        // If the layer has a linked mask, offset it too
        if (layer != null && layer.HasMask && layer.IsMaskLinked)
        {
            var oldOffX = layer.MaskOffsetX;
            var oldOffY = layer.MaskOffsetY;
            var newOffX = oldOffX + dx * step;
            var newOffY = oldOffY + dy * step;
            var offsetCmd = new MaskOffsetCommand(layer.Id, oldOffX, oldOffY, newOffX, newOffY);
            // Bundling both commands means a single undo restores the object position and the mask
            // offset together, so the linked mask cannot drift from its object.
            var composite = new CompositeCommand("Move", new System.Collections.Generic.List<IEditorCommand> { moveCmd, offsetCmd });
            _undoRedo.Execute(composite, _doc);
        }
        else
        {
            _undoRedo.Execute(moveCmd, _doc);
        }

        await RenderCanvas();
        StateHasChanged();
    }

    private async Task SetTool(EditorTool tool)
    {
        // An unfinished pen path is committed before leaving the Pen tool. Reselecting Pen itself
        // keeps the path open.
        if (_isPenDrawing && tool != EditorTool.Pen)
            await CommitPenPath(false);

        _activeTool = tool;

        // Remember if object was selected before tool switch
        var wasSelected = _selectedObject != null;

        // Clear selection if switching away from Select tool
        if (tool != EditorTool.Select && wasSelected)
        {
            // The document's selection flags and _selectedObject are cleared together so they
            // never disagree.
            _doc.ClearSelection();
            _selectedObject = null;
        }

        // Clone Stamp defaults to a 60px brush
        if (tool == EditorTool.CloneStamp)
            _drawWidth = 60;

        // Update active tool and cursor before potentially re-rendering
        await SyncToolAndCursorToJs();

        // If we had a selection and switched away, re-render to clear handles
        if (wasSelected)
        {
            // If the new tool is Select, the current object info is sent again. Otherwise the
            // selection was cleared above, so JS receives null.
            await SyncSelectedObjectToJs();
            await RenderCanvas();
        }
    }

    private async Task SyncToolAndCursorToJs()
    {
        var js = await GetJsModule();
        // Tools not listed here, such as brushes, shapes, text, crop and eyedropper, all share the
        // "draw" mode on the JS side. They are told apart by C# handlers such as HandlePaintBucket
        // and HandleEyeDropper.
        string jsToolName = _activeTool switch
        {
            EditorTool.Select => "select",
            EditorTool.Pan => "pan",
            EditorTool.Gradient => "gradient",
            EditorTool.Marquee => "marquee",
            EditorTool.Lasso => "lasso",
            EditorTool.PolygonalLasso => "polyLasso",
            EditorTool.MagicWand => "magicWand",
            _ => "draw"
        };
        // The cursor is computed at sync time, so a change to _isPanning takes effect only after
        // this method runs again.
        string cursor = GetToolCursor();
        await js.InvokeVoidAsync("setActiveTool", _canvasRef, jsToolName, cursor);
    }

    private async Task SyncSelectedObjectToJs()
    {
        var js = await GetJsModule();
        // Object geometry and _selectionMode are sent only while the Select tool is active. In
        // every other case JS receives null.
        if (_selectedObject != null && _activeTool == EditorTool.Select)
        {
            await js.InvokeVoidAsync("setSelectedObjectInfo", _canvasRef, new
            {
                _selectedObject.X,
                _selectedObject.Y,
                _selectedObject.Width,
                _selectedObject.Height,
                _selectedObject.Rotation,
                Mode = _selectionMode
            });
        }
        else
        {
            await js.InvokeVoidAsync("setSelectedObjectInfo", _canvasRef, null);
        }
    }

    /// <summary>
    /// Hiding stops the marching ants and clears the JS object info, and remembers which object was
    /// selected in _hideExtrasObject. Showing again redraws both from the state kept in C#.
    /// </summary>
    private async Task ToggleHideExtras()
    {
        _hideExtras = !_hideExtras;
        _hideExtrasObject = _hideExtras ? _selectedObject : null;
        var js = await GetJsModule();
        if (_hideExtras)
        {
            await js.InvokeVoidAsync("stopMarchingAnts");
            await js.InvokeVoidAsync("setSelectedObjectInfo", _canvasRef, null);
        }
        else
        {
            // _activeSelectionPolygon is kept while extras are hidden. It is redrawn only if it
            // has at least three points, the minimum for an area.
            if (_activeSelectionPolygon != null && _activeSelectionPolygon.Count >= 3)
            {
                var pts = _activeSelectionPolygon.Select(p => new { X = p.X, Y = p.Y }).ToArray();
                await js.InvokeVoidAsync("startMarchingAnts", _canvasRef, pts);
            }
            await SyncSelectedObjectToJs();
        }
        await RenderCanvas();
        StateHasChanged();
    }

    /// <summary>
    /// Extras stay hidden only when the new selection is the same object, by reference, that was
    /// selected when they were hidden. A null or different selection turns them back on. This
    /// method only resets the flags and makes no JS call or render.
    /// </summary>
    private void ClearHideExtrasIfNeeded(EditorObject? newSelection)
    {
        if (!_hideExtras) return;
        if (newSelection != null && newSelection == _hideExtrasObject) return;
        _hideExtras = false;
        _hideExtrasObject = null;
    }

    private async Task ToggleRulers()
    {
        _showRulers = !_showRulers;
        StateHasChanged(); // let Blazor render the new rulers <div> first
        if (_showRulers)
        {
            // Allow the rulers div to exist in the DOM before JS queries it
            await Task.Yield();
            await UpdateRulers();
        }
    }

    private async Task UpdateRulers()
    {
        // Does nothing while rulers are off or before JS is initialised. The rulers are drawn from
        // the canvas size, zoom and pan, with the last two arguments fixed at 0.
        if (!_showRulers || !_jsInitialized) return;
        var js = await GetJsModule();
        await js.InvokeVoidAsync("drawRulers", _rulerHRef, _rulerVRef,
            _doc.CanvasWidth, _doc.CanvasHeight, _zoom, _panX, _panY, 0, 0);
    }

    private void AddGuide(bool isHorizontal, double position)
    {
        // Guides are appended without any duplicate check and keep the default Color. Nothing is
        // drawn until RenderGuides runs.
        _guides.Add(new EditorGuide { IsHorizontal = isHorizontal, Position = position });
    }

    private void ClearAllGuides()
    {
        _guides.Clear();
    }

    private async Task RenderGuides()
    {
        // With no guides this returns before any JS call. Each guide is sent as orientation,
        // position and colour together with the canvas size.
        if (_guides.Count == 0 || !_jsInitialized) return;
        var js = await GetJsModule();
        var guideData = _guides.Select(g => new { g.IsHorizontal, g.Position, g.Color }).ToArray();
        await js.InvokeVoidAsync("renderGuides", _canvasRef, guideData, _doc.CanvasWidth, _doc.CanvasHeight);
    }

    private double SnapToGuides(double value, bool horizontal)
    {
        // The first guide in insertion order with the matching orientation and within
        // _snapThreshold wins, not the nearest one. Example: threshold 5, guides at 100 and 103,
        // value 102 returns 100.
        if (!_snapEnabled || _guides.Count == 0) return value;
        foreach (var guide in _guides)
        {
            if (guide.IsHorizontal != horizontal) continue;
            if (Math.Abs(guide.Position - value) <= _snapThreshold) return guide.Position;
        }
        return value;
    }

    /// <summary>
    /// Vertical guides snap x and horizontal guides snap y. For each guide the left or top edge is
    /// tried first, then the centre, then the right or bottom edge, and the first match ends the
    /// loop. Example: x = 74, w = 50, guide at 100, threshold 5: the left edge is 26 away, the
    /// centre 99 is 1 away, so snapX = 75.
    /// </summary>
    private (double x, double y) SnapObjectToGuides(double x, double y, double w, double h)
    {
        if (!_snapEnabled || _guides.Count == 0) return (x, y);
        double snapX = x, snapY = y;
        foreach (var guide in _guides.Where(g => !g.IsHorizontal))
        {
            if (Math.Abs(x - guide.Position) <= _snapThreshold) { snapX = guide.Position; break; }
            if (Math.Abs(x + w / 2 - guide.Position) <= _snapThreshold) { snapX = guide.Position - w / 2; break; }
            if (Math.Abs(x + w - guide.Position) <= _snapThreshold) { snapX = guide.Position - w; break; }
        }
        foreach (var guide in _guides.Where(g => g.IsHorizontal))
        {
            if (Math.Abs(y - guide.Position) <= _snapThreshold) { snapY = guide.Position; break; }
            if (Math.Abs(y + h / 2 - guide.Position) <= _snapThreshold) { snapY = guide.Position - h / 2; break; }
            if (Math.Abs(y + h - guide.Position) <= _snapThreshold) { snapY = guide.Position - h; break; }
        }
        return (snapX, snapY);
    }

    private bool IsActiveLayerObscured()
    {
        int activeIdx = _doc.ActiveLayerIndex;
        // A negative index means there is no active layer, which counts as not obscured.
        if (activeIdx < 0) return false;
        // Only layers after the active one in the list are checked. Any visible preset layer among
        // them makes the result true, and hidden presets are ignored.
        for (int i = activeIdx + 1; i < _doc.Layers.Count; i++)
        {
            var layer = _doc.Layers[i];
            if (layer.IsPreset && layer.IsVisible) return true;
        }
        return false;
    }

    private string GetToolCursor()
    {
        // Values are CSS cursor keywords, apart from Select, which returns whatever _smMove holds.
        // Pan switches between grab and grabbing according to _isPanning.
        return _activeTool switch
        {
            EditorTool.Pan => _isPanning ? "grabbing" : "grab",
            EditorTool.Select => _smMove,
            EditorTool.Lasso => "crosshair",
            EditorTool.PolygonalLasso => "crosshair",
            EditorTool.MagicWand => "crosshair",
            EditorTool.Text => "text",
            EditorTool.ColorPicker => "crosshair",
            EditorTool.PaintBucket => "pointer",
            EditorTool.EyeDropper => "crosshair",
            EditorTool.Marquee => "crosshair",
            EditorTool.Gradient => "crosshair",
            EditorTool.WebComponent => "copy",
            _ => "crosshair"
        };
    }

    // ===== TOOL LIST =====
    private void BuildToolList()
    {
        // The list is rebuilt from scratch on every call. Insertion order is the toolbar order,
        // and each label carries the shortcut hint shown to the user.
        _availableTools = new();
        _availableTools.Add(new ToolDef(EditorTool.Pan, "Pan (H)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><path d='M18 11V6a2 2 0 00-4 0v5'/><path d='M14 10V4a2 2 0 00-4 0v6'/><path d='M10 10.5V5a2 2 0 00-4 0v9'/><path d='M18 11a2 2 0 014 0v3a8 8 0 01-8 8h-2c-2.76 0-3.89-1.85-5-3L4 15'/></svg>"));
        _availableTools.Add(new ToolDef(EditorTool.Select, "Move (S)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2' stroke-linecap='round' stroke-linejoin='round'><path d='M12 2l3 3h-2v5h5v-2l3 3-3 3v-2h-5v5h2l-3 3-3-3h2v-5H5v2l-3-3 3-3v2h5V5H8l3-3z'/></svg>"));
        _availableTools.Add(new ToolDef(EditorTool.Lasso, "Lasso (W)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><path d='M12 2C6.48 2 2 5.58 2 10c0 3.07 2.15 5.74 5.33 7.15-.22 1.33-.93 2.48-1.83 3.35a.5.5 0 00.35.85c2.36 0 4.33-1.16 5.56-2.72.19.01.39.02.59.02 5.52 0 10-3.58 10-8S17.52 2 12 2z' stroke-dasharray='4 2'/></svg>"));
        _availableTools.Add(new ToolDef(EditorTool.PolygonalLasso, "Polygonal Lasso (Shift+W)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><polygon points='4,18 8,4 18,6 20,16 12,20' stroke-dasharray='4 2'/></svg>"));
        _availableTools.Add(new ToolDef(EditorTool.Marquee, "Marquee (M)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2' stroke-dasharray='3 2'><rect x='3' y='3' width='18' height='18'/></svg>"));
        _availableTools.Add(new ToolDef(EditorTool.MagicWand, "Magic Wand (Q)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><path d='M15 4l-1 1 4 4 1-1a2.83 2.83 0 0 0-4-4z'/><path d='M14 5L3 16l4 4 11-11'/><path d='M9 15l-4-4'/><circle cx='19' cy='19' r='.8' fill='currentColor' stroke='none'/><circle cx='21' cy='15' r='.8' fill='currentColor' stroke='none'/><circle cx='15' cy='21' r='.8' fill='currentColor' stroke='none'/></svg>"));
        _availableTools.Add(new ToolDef(EditorTool.Crop, "Crop (C)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><path d='M6 2v14a2 2 0 002 2h14'/><path d='M18 22V8a2 2 0 00-2-2H2'/></svg>"));
        // Drawing tools only when EnableDrawingTools is true
        if (EnableDrawingTools)
        {
            _availableTools.Add(new ToolDef(EditorTool.Pencil, "Pencil (P)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><path d='M12 19l7-7 3 3-7 7-3-3z'/><path d='M18 13l-1.5-7.5L2 2l3.5 14.5L13 18l5-5z'/></svg>"));
            _availableTools.Add(new ToolDef(EditorTool.Eraser, "Eraser (D)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><path d='M20 20H7L3 16c-1-1-1-2.5 0-3.5l9-9c1-1 2.5-1 3.5 0l7 7c1 1 1 2.5 0 3.5L16 20'/></svg>"));
            _availableTools.Add(new ToolDef(EditorTool.PaintBucket, "Paint Bucket (F)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><path d='M19 11l-8-8-8.6 8.6a2 2 0 000 2.8l5.2 5.2a2 2 0 002.8 0L19 11z'/><path d='M5 2l5 5'/><path d='M20 14c.5.5 1 2 0 3s-2 .5-3 0'/></svg>"));
            _availableTools.Add(new ToolDef(EditorTool.EyeDropper, "Eye Dropper (I)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><path d='M2 22l1-1h3l9-9'/><path d='M15 12l-1.5-1.5L20 4l1.5 1.5-6.5 6.5z'/><circle cx='21' cy='3' r='1'/></svg>"));
            _availableTools.Add(new ToolDef(EditorTool.CloneStamp, "Clone Stamp (J)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><circle cx='12' cy='12' r='3'/><path d='M12 2v4'/><path d='M12 18v4'/><path d='M2 12h4'/><path d='M18 12h4'/><circle cx='12' cy='12' r='9' stroke-dasharray='4 2'/></svg>"));
            _availableTools.Add(new ToolDef(EditorTool.Spray, "Spray (Y)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><circle cx='5' cy='4' r='1' fill='currentColor'/><circle cx='8' cy='2' r='1' fill='currentColor'/><circle cx='11' cy='4' r='1' fill='currentColor'/><circle cx='7' cy='6' r='1' fill='currentColor'/><circle cx='10' cy='7' r='1' fill='currentColor'/><rect x='6' y='10' width='6' height='12' rx='1'/><path d='M9 10V7'/></svg>"));
            // Text needs both EnableDrawingTools and EnableTextTool.
            if (EnableTextTool)
                _availableTools.Add(new ToolDef(EditorTool.Text, "Text (T)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><polyline points='4 7 4 4 20 4 20 7'/><line x1='9.5' y1='20' x2='14.5' y2='20'/><line x1='12' y1='4' x2='12' y2='20'/></svg>"));
            _availableTools.Add(new ToolDef(EditorTool.Pen, "Pen (N)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><path d='M12 19l7-7 3 3-7 7H12v-3z'/><path d='M18 13l-1.5-7.5L2 2l3.5 14.5L13 18l5-5z'/><circle cx='9' cy='9' r='2' fill='currentColor'/></svg>"));
            _availableTools.Add(new ToolDef(EditorTool.Calligraphy, "Calligraphy (K)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><path d='M6 20Q10 16 12 10T18 2'/><path d='M4 22l2-2'/><line x1='16' y1='4' x2='20' y2='2' stroke-width='3'/></svg>"));
            _availableTools.Add(new ToolDef(EditorTool.Rectangle, "Box (B)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><rect x='3' y='3' width='18' height='18' rx='2'/></svg>"));
            _availableTools.Add(new ToolDef(EditorTool.Ellipse, "Ellipse (E)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><ellipse cx='12' cy='12' rx='10' ry='8'/></svg>"));
            _availableTools.Add(new ToolDef(EditorTool.Triangle, "Triangle (R)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><polygon points='12,3 22,21 2,21'/></svg>"));
            _availableTools.Add(new ToolDef(EditorTool.Line, "Line (L)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><line x1='4' y1='20' x2='20' y2='4'/></svg>"));
            _availableTools.Add(new ToolDef(EditorTool.Arrow, "Arrow (A)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><line x1='5' y1='12' x2='19' y2='12'/><polyline points='12 5 19 12 12 19'/></svg>"));
        }
        if (EnableDrawingTools)
        {
            // Gradient sits under its own identical check after the block, so it always ends up
            // last among the drawing tools.
            _availableTools.Add(new ToolDef(EditorTool.Gradient, "Gradient (G)", "<svg width='18' height='18' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2'><rect x='3' y='3' width='18' height='18' rx='2'/><defs><linearGradient id='grd'><stop offset='0%' stop-color='currentColor'/><stop offset='100%' stop-color='currentColor' stop-opacity='0'/></linearGradient></defs><rect x='5' y='5' width='14' height='14' fill='url(#grd)' stroke='none'/></svg>"));
        }
        // Filter to EnabledTools when set
        if (EnabledTools.Length > 0)
        {
            // A non-empty EnabledTools list only narrows the list already built and keeps its
            // order. It cannot bring back a tool excluded by the flags above, and an empty list
            // applies no filter.
            var allowed = new System.Collections.Generic.HashSet<EditorTool>(EnabledTools);
            _availableTools = _availableTools.Where(t => allowed.Contains(t.Tool)).ToList();
        }
    }

    // ===== BRUSH PREVIEW =====

    private static string GetBrushDotStyle(double size, int hardness, double maxDiam)
    {
        // The diameter is clamped between 2 and maxDiam, with the floor applied last. Example:
        // size 150 with maxDiam 40 gives 40, and size 1 gives 2.
        double d = Math.Max(2, Math.Min(size, maxDiam));
        // Hardness is clamped to 0–100 and scaled to the solid inner stop of the gradient,
        // truncated to an int. Example: 100 gives 60% and 55 gives 33%.
        int innerPct = (int)(Math.Clamp(hardness, 0, 100) * 0.6);
        // InvariantCulture keeps a dot as the decimal separator in the CSS whatever the current
        // culture is.
        return $"width:{d.ToString(CultureInfo.InvariantCulture)}px;" +
               $"height:{d.ToString(CultureInfo.InvariantCulture)}px;" +
               $"border-radius:50%;" +
               $"background:radial-gradient(circle,#cdd6f4 {innerPct}%,transparent 100%);" +
               $"flex-shrink:0;";
    }

    /// <summary>
    /// Unknown curve names fall back to the linear icon, just as GetFalloffLabel falls back to
    /// "Linear".
    /// </summary>
    private static string GetFalloffCurveSvg(string curve) => curve switch
    {
        "linear" => "<svg width='20' height='20' viewBox='0 0 20 20'><line x1='2' y1='18' x2='18' y2='2' stroke='#89b4fa' stroke-width='2'/></svg>",
        "ease-in" => "<svg width='20' height='20' viewBox='0 0 20 20'><path d='M2 18 Q2 2 18 2' fill='none' stroke='#89b4fa' stroke-width='2'/></svg>",
        "ease-out" => "<svg width='20' height='20' viewBox='0 0 20 20'><path d='M2 18 Q18 18 18 2' fill='none' stroke='#89b4fa' stroke-width='2'/></svg>",
        _ => "<svg width='20' height='20' viewBox='0 0 20 20'><line x1='2' y1='18' x2='18' y2='2' stroke='#89b4fa' stroke-width='2'/></svg>"
    };

    private static string GetFalloffLabel(string curve) => curve switch
    {
        "linear" => "Linear",
        "ease-in" => "Ease In",
        "ease-out" => "Ease Out",
        _ => "Linear"
    };

    private void ToggleThicknessDropdown(string id)
    {
        // Clicking the open dropdown's id closes it, and any other id replaces it, so at most one
        // dropdown is open.
        _openThicknessDropdown = _openThicknessDropdown == id ? null : id;
    }

    // ===== COLOR =====
    private void SwapForeBackColors()
    {
        var tmp = _backgroundColor;
        _backgroundColor = _foregroundColor;
        _foregroundColor = tmp;
        // _drawColor always follows the new foreground so drawing uses the swapped colour at once.
        _drawColor = _foregroundColor;
    }

    private void ResetForeBackColors()
    {
        _foregroundColor = "#000000";
        _backgroundColor = "#ffffff";
        _drawColor = _foregroundColor;
    }

    // ===== PAINT BUCKET — recolors the clicked object, or fills selection / canvas =====
    private async Task HandlePaintBucket(double x, double y)
    {
        var hit = _doc.HitTest(x, y);
        if (hit == null)
        {
            var layer = _doc.ActiveLayer;
            // Clicking empty space on a preset active layer does nothing.
            if (layer.IsPreset) return;

            // Determine fill rectangle: selection bounds or whole canvas
            double fillX = 0, fillY = 0, fillW = _doc.CanvasWidth, fillH = _doc.CanvasHeight;

            // With a selection of at least three points, the fill uses the polygon's axis-aligned
            // bounding box. A lasso or wand shape is therefore filled as a rectangle. Without a
            // selection, the whole canvas is filled.
            if (_activeSelectionPolygon != null && _activeSelectionPolygon.Count >= 3)
            {
                fillX = _activeSelectionPolygon.Min(p => p.X);
                fillY = _activeSelectionPolygon.Min(p => p.Y);
                fillW = _activeSelectionPolygon.Max(p => p.X) - fillX;
                fillH = _activeSelectionPolygon.Max(p => p.Y) - fillY;
            }

            // Add a new filled rectangle at the determined bounds
            var shape = new ShapeObject
            {
                ShapeType = ShapeType.Rectangle,
                X = fillX, Y = fillY, Width = fillW, Height = fillH,
                FillColor = _foregroundColor,
                StrokeWidth = 0,
                StrokeColor = "transparent",
                ZOrder = layer.Objects.Count
            };
            // Adding through a command puts the fill on the undo stack. Its ZOrder equals the
            // layer's current object count, one past the existing objects.
            var cmd = new AddObjectCommand(shape, layer.Id);
            _undoRedo.Execute(cmd, _doc);
            await RenderCanvas();
            StateHasChanged();
            return;
        }

        // Recolor the clicked object and select it
        switch (hit)
        {
            // Shapes change fill, text changes colour, and paths change stroke. Any other object
            // type keeps its colours but is still selected below.
            case ShapeObject shapeObj:
                shapeObj.FillColor = _foregroundColor;
                break;
            case TextObject textObj:
                textObj.Color = _foregroundColor;
                break;
            case PathObject pathObj:
                pathObj.StrokeColor = _foregroundColor;
                break;
        }
        // The whole document selection is cleared first so the clicked object ends up as the only
        // selected one.
        _doc.ClearSelection();
        hit.IsSelected = true;
        _selectedObject = hit;
        await RenderCanvas();
        StateHasChanged();
    }

    // ===== EYEDROPPER — clicking sets fore color =====
    private async Task HandleEyeDropper(double x, double y)
    {
        var js = await GetJsModule();
        // The colour is read from the rendered canvas at the given point. A null or empty result
        // leaves both colours unchanged.
        var hex = await js.InvokeAsync<string>("getPixelColor", _canvasRef, x, y);
        if (!string.IsNullOrEmpty(hex))
        {
            _foregroundColor = hex;
            _drawColor = hex;
            StateHasChanged();
        }
    }

    // ===== MARQUEE / LASSO / MAGIC WAND SELECTION =====

    private void StartMarqueeSelect(double x, double y)
    {
        // The end starts at the press point, so a click with no drag gives a zero-size rectangle
        // that EndMarqueeSelect rejects.
        _isMarqueeSelecting = true;
        _marqueeStartX = x;
        _marqueeStartY = y;
        _marqueeEndX = x;
        _marqueeEndY = y;
    }

    private async Task ContinueMarqueeSelect(double x, double y)
    {
        // Always update coordinates — needed for 0-drag click safety
        _dragLastX = x;
        _dragLastY = y;
        _marqueeEndX = x;
        _marqueeEndY = y;
        var js = await GetJsModule();
        // The rectangle is normalised so dragging up or left still gives a positive size. Example:
        // start (50,50) and pointer (20,80) give x 20, y 50, w 30, h 30.
        double rx = Math.Min(_marqueeStartX, x);
        double ry = Math.Min(_marqueeStartY, y);
        double rw = Math.Abs(x - _marqueeStartX);
        double rh = Math.Abs(y - _marqueeStartY);
        await js.InvokeVoidAsync("drawOverlayRect", _canvasRef, rx, ry, rw, rh);
    }

    private async Task EndMarqueeSelect(double x, double y)
    {
        _isMarqueeSelecting = false;
        // JS DOM events are fire-and-forget — the `x,y` from ContinueMarqueeSelect JS calls
        // may not have finished updating _marqueeEndX/_dragLastX before this fires.
        // Use _dragLastX/_dragLastY (updated by ContinueMarqueeSelect) as the authoritative endpoint.
        double endX = _dragLastX;
        double endY = _dragLastY;
        _marqueeEndX = endX;
        _marqueeEndY = endY;
        double rx = Math.Min(_marqueeStartX, endX);
        double ry = Math.Min(_marqueeStartY, endY);
        double rw = Math.Abs(endX - _marqueeStartX);
        double rh = Math.Abs(endY - _marqueeStartY);
        // The minimum is 2 units on each side. The early return leaves _activeSelectionPolygon as
        // it was.
        if (rw < 2 || rh < 2) return; // too small
        // The corners run top-left, top-right, bottom-right, bottom-left.
        _activeSelectionPolygon = new System.Collections.Generic.List<PathPoint>
        {
            new PathPoint(rx, ry),
            new PathPoint(rx + rw, ry),
            new PathPoint(rx + rw, ry + rh),
            new PathPoint(rx, ry + rh)
        };
        // The points are projected to plain X/Y objects before being passed to the JS
        // marching-ants call.
        var pts = _activeSelectionPolygon.Select(p => new { X = p.X, Y = p.Y }).ToArray();
        var js = await GetJsModule();
        await js.InvokeVoidAsync("clearOverlay", _canvasRef);
        await js.InvokeVoidAsync("startMarchingAnts", _canvasRef, pts);
    }

    private async Task HandleMagicWand(double x, double y)
    {
        var js = await GetJsModule();
        // The 0–255 tolerance is rescaled by 441/255 before JS receives it. Example: 255 becomes
        // 441 and 32 becomes about 55.3.
        double scaledTol = _magicWandTolerance * 441.0 / 255.0;
        var result = await js.InvokeAsync<double[][]>(
            "magicWandSelect", _canvasRef, x, y, scaledTol, _magicWandContiguous);
        // Each returned row holds x at index 0 and y at index 1. Fewer than three points cannot
        // enclose an area, so the earlier selection is kept.
        if (result == null || result.Length < 3) return;
        _activeSelectionPolygon = result.Select(p => new PathPoint(p[0], p[1])).ToList();
        // A fresh wand selection is never treated as inverted, whatever the previous selection
        // was.
        _isSelectionInverted = false;
        var pts = _activeSelectionPolygon.Select(p => new { X = p.X, Y = p.Y }).ToArray();
        await js.InvokeVoidAsync("clearOverlay", _canvasRef);
        await js.InvokeVoidAsync("startMarchingAnts", _canvasRef, pts);
        StateHasChanged();
    }

    // ===== GRADIENT TOOL =====

    private void StartGradientDrag(double x, double y)
    {
        // Both gradient endpoints start at the press point.
        _isGradientDragging = true;
        _gradientStartX = x;
        _gradientStartY = y;
        _gradientEndX = x;
        _gradientEndY = y;
    }
}
