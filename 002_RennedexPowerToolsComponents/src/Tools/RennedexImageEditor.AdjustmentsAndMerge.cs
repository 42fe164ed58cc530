/*
 * Handles the image editor's AI image merge, image analysis, persistence of panel and banner
 * state, the Curves adjustment editor, and layer flattening and merging. Most operations follow
 * the same sequence. A call on the JS module from GetJsModule does the pixel work and returns an
 * image id or dimensions. Then the shared _doc model is updated, mostly through commands on
 * _undoRedo. Finally RenderCanvas redraws the canvas. Panel and banner state are stored through JS
 * calls, and failures there are swallowed, so persistence is best-effort.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Text.Json;
using Rennedex.PowerTools.Ai.Abstractions;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
{
    // ── AI Merge ────────────────────────────────────────────────────────────
    private async Task MergeImageIntoSelectedLayer(AiImage image)
    {
        // Replacement needs an image object to be selected; any other selection, or none, sends
        // the image to PlaceImageResultAsLayer instead.
        if (_selectedObject is not ImageObject)
        {
            // No image object selected — add as a new layer above current
            await PlaceImageResultAsLayer(image);
            return;
        }

        // Replace the active layer's contents with the uploaded image
        var js = await GetJsModule();
        var imageId = Guid.NewGuid().ToString("N");
        // The JS side stores the bytes under the new id and returns the natural size as a
        // two-element array, width first.
        var dims = await js.InvokeAsync<int[]>("uploadImage", imageId, image.Bytes);
        var imgObj = new ImageObject
        {
            ImageId = imageId,
            SourceWidth = dims[0],
            SourceHeight = dims[1],
            Width = dims[0],
            Height = dims[1],
            X = (_doc.CanvasWidth - dims[0]) / 2,
            Y = (_doc.CanvasHeight - dims[1]) / 2,
            ZOrder = 0
        };

        // Fit inside canvas
        if (imgObj.Width > _doc.CanvasWidth || imgObj.Height > _doc.CanvasHeight)
        {
            // The smaller ratio makes both sides fit. For example, a 1600×900 image on an 800×600
            // canvas gets scale min(0.5, 0.667) = 0.5, which gives 800×450 at X 0, Y 75.
            var scale = Math.Min(_doc.CanvasWidth / imgObj.Width, _doc.CanvasHeight / imgObj.Height);
            imgObj.Width *= scale;
            imgObj.Height *= scale;
            imgObj.X = (_doc.CanvasWidth - imgObj.Width) / 2;
            imgObj.Y = (_doc.CanvasHeight - imgObj.Height) / 2;
        }

        // The command swaps out every object on the active layer for this one image and goes
        // through _undoRedo, so the replacement can be undone.
        var cmd = new ReplaceLayerObjectsCommand(
            _doc.ActiveLayerIndex,
            new List<EditorObject> { imgObj },
            "Replace layer with AI image");
        _undoRedo.Execute(cmd, _doc);
        await RenderCanvas();
    }

    private async Task ApplyImageAnalysis()
    {
        // The dialog closes before the JS call, so it is already hidden even when the analysis
        // returns no result.
        _showImageAnalysisDialog = false;
        var js = await GetJsModule();
        var resultId = await js.InvokeAsync<string?>("applyImageAnalysis", _canvasRef,
            _analysisAlgorithm, new
            {
                sensitivity = _analysisSensitivity, sigma = _analysisSigma,
                lowThreshold = _analysisLowThreshold, highThreshold = _analysisHighThreshold, threshold = _analysisThreshold,
                lineWidth = _analysisLineWidth, color = _analysisColor, antiAlias = _analysisAntiAlias
            },
            (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);
        // A null id means the JS side produced no image; the document is left untouched.
        if (resultId == null) return;

        // If editing a layer mask, apply the analysis result to the mask instead of a new layer
        if (_analysisOutput == "mask" && _doc.ActiveLayer.HasMask && _doc.ActiveLayer.MaskImageId != null)
        {
            // The mask is swapped only when one already exists. This assignment changes the layer
            // directly rather than going through _undoRedo.
            _doc.ActiveLayer.MaskImageId = resultId;
            await RenderCanvas();
        }
        else
        {
            // The analysis result covers the whole canvas, so the object sits at the origin at
            // canvas size.
            var imgObj = new ImageObject
            {
                X = 0, Y = 0,
                Width = _doc.CanvasWidth, Height = _doc.CanvasHeight,
                ImageId = resultId,
                SourceWidth = (int)_doc.CanvasWidth, SourceHeight = (int)_doc.CanvasHeight
            };
            var newLayer = new EditorLayer
            {
                Name = $"Analysis ({_analysisAlgorithm})",
                Objects = { imgObj }
            };
            var cmd = new AddLayerCommand(newLayer);
            _undoRedo.Execute(cmd, _doc);
            // Makes the last layer active, which is where the code expects the newly added
            // analysis layer to be.
            _doc.ActiveLayerIndex = _doc.Layers.Count - 1;
            await RenderCanvas();
        }
        StateHasChanged();
    }

    private bool AnyAdjustmentPanelOpen() =>
        _showImageAnalysisDialog || _adjPanels.Values.Any(v => v);

    /// <summary>
    /// The range check runs first, and &amp;&amp; short-circuits, so ActiveLayer is never read with
    /// an out-of-range index. Preset layers are never editable here.
    /// </summary>
    private bool IsActiveLayerEditable() =>
        _doc.ActiveLayerIndex >= 0 && _doc.ActiveLayerIndex < _doc.Layers.Count
        && !_doc.ActiveLayer.IsPreset;

    /// <summary>
    /// The indexer expects the panel key to exist in _adjPanels. The save task is not awaited, so
    /// the toggle returns before the state is stored.
    /// </summary>
    private void ToggleAdjustmentPanel(string panel) { _showImageMenu = false; _adjPanels[panel] = !_adjPanels[panel]; SaveAdjustmentPanelState(); }
    private void CloseAdjustmentPanel(string panel) { _adjPanels[panel] = false; SaveAdjustmentPanelState(); }

    private async Task SaveAdjustmentPanelState()
    {
        try
        {
            var module = await GetJsModule();
            // Only the open/closed map and four section-expanded flags are stored, as one JSON
            // string handed to the JS side.
            var state = new Dictionary<string, object>
            {
                ["panels"] = _adjPanels,
                ["analysisExpanded"] = _adjAnalysisExpanded,
                ["bcExpanded"] = _adjBcExpanded,
                ["cbExpanded"] = _adjCbExpanded,
                ["satExpanded"] = _adjSatExpanded
            };
            await module.InvokeVoidAsync("savePanelState", System.Text.Json.JsonSerializer.Serialize(state));
        }
        catch { }
    }

    private async Task LoadAdjustmentPanelState()
    {
        try
        {
            var module = await GetJsModule();
            var json = await module.InvokeAsync<string?>("loadPanelState");
            // Nothing saved yet (null or empty) leaves the current defaults in place.
            if (string.IsNullOrEmpty(json)) return;
            var state = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(json);
            if (state.TryGetProperty("panels", out var panels))
            {
                // Names not already in _adjPanels are ignored, so stale or unknown entries cannot
                // add panels.
                foreach (var p in panels.EnumerateObject())
                    if (_adjPanels.ContainsKey(p.Name))
                        _adjPanels[p.Name] = p.Value.GetBoolean();
            }
            // Each missing property keeps its current value. A non-boolean value makes GetBoolean
            // throw, and the catch below then leaves any values already applied.
            if (state.TryGetProperty("analysisExpanded", out var ae)) _adjAnalysisExpanded = ae.GetBoolean();
            if (state.TryGetProperty("bcExpanded", out var be)) _adjBcExpanded = be.GetBoolean();
            if (state.TryGetProperty("cbExpanded", out var ce)) _adjCbExpanded = ce.GetBoolean();
            if (state.TryGetProperty("satExpanded", out var se)) _adjSatExpanded = se.GetBoolean();
        }
        catch { }
    }

    private void ScheduleBannerAutoSave()
    {
        // Auto-save applies only in banner mode with a template and an initialized JS module.
        if (!IsBannerMode || _bannerTemplate == null || !_jsInitialized) return;
        // Debounce: each call cancels the previous pending save, so only the last call in a burst
        // writes. For example, edits at 0 s and 1.5 s produce a single save at about 3.5 s.
        _bannerAutoSaveCts?.Cancel();
        _bannerAutoSaveCts = new System.Threading.CancellationTokenSource();
        var token = _bannerAutoSaveCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(2000, token);
                // InvokeAsync runs the save on the component's dispatcher, since this code runs
                // inside Task.Run.
                if (!token.IsCancellationRequested)
                    await InvokeAsync(SaveBannerStateToStorage);
            }
            catch (TaskCanceledException) { }
        });
    }

    private async Task SaveBannerStateToStorage()
    {
        try
        {
            if (_bannerTemplate == null || !_jsInitialized) return;
            var bytes = await BuildIsatBytes();
            // The ISAT bytes are stored as UTF-8 text. RecoverBannerState turns them back into
            // bytes the same way.
            var json = System.Text.Encoding.UTF8.GetString(bytes);
            var module = await GetJsModule();
            await module.InvokeVoidAsync("saveBannerState", json);
        }
        catch { }
    }

    private async Task<string?> LoadBannerStateFromStorage()
    {
        try
        {
            var module = await GetJsModule();
            // A failure returns null, the same as having nothing saved, so callers cannot tell the
            // two apart.
            return await module.InvokeAsync<string?>("loadBannerState");
        }
        catch { return null; }
    }

    private async Task ClearBannerStateFromStorage()
    {
        try
        {
            var module = await GetJsModule();
            await module.InvokeVoidAsync("clearBannerState");
        }
        catch { }
    }

    private async Task RecoverBannerState()
    {
        // The document is marked ready before JS initialization and before any saved state is
        // loaded.
        _documentReady = true;
        await EnsureJsInitialized();
        var json = await LoadBannerStateFromStorage();
        // Without saved state nothing is loaded, but the recovery dialog still closes.
        if (!string.IsNullOrEmpty(json))
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(json);
            await LoadIsatFromBytes(bytes);
        }
        _showBannerRecoveryDialog = false;
        StateHasChanged();
    }

    private async Task StartFreshBanner()
    {
        // The pending auto-save is cancelled first so it cannot write the old banner back after
        // the clear below.
        _bannerAutoSaveCts?.Cancel();
        _bannerAutoSaveCts?.Dispose();
        _bannerAutoSaveCts = null;
        await ClearBannerStateFromStorage();
        _showBannerRecoveryDialog = false;
        if (_jsInitialized)
        {
            var module = await GetJsModule();
            // Each teardown call is wrapped on its own, so a failure in one does not stop the
            // re-init that follows.
            try { await module.InvokeVoidAsync("disposeAllPresetLayers"); } catch { }
            try { await module.InvokeVoidAsync("dispose", _canvasRef); } catch { }
            _dotNetRef?.Dispose();
            // A new DotNetObjectReference replaces the disposed one before init hands it to the JS
            // side with an 800×600 canvas.
            _dotNetRef = DotNetObjectReference.Create(this);
            var isDemo = IsDemoHost();
            await module.InvokeVoidAsync("init", _canvasRef, _overlayCanvasRef, 800, 600, _dotNetRef, isDemo, RennedexWebFonts.BaseUrl);
        }
        // Reset banner template to defaults
        InitBannerTemplate();
        // Create a blank document
        _doc = new EditorDocument();
        _doc.AddLayer("Background");
        _undoRedo = new UndoRedoStack();
        _selectedObject = null;
        _selectedBannerPresets.Clear();
        // The active tab is pointed at the new document so the tab and the component share the
        // same instance.
        var tab = _tabs.FirstOrDefault(t => t.Id == _activeTabId);
        if (tab != null)
        {
            tab.Document = _doc;
            tab.Name = "Banner";
        }
        // The new-canvas dialog opens next so the blank 'Background' document can be sized.
        _showNewCanvasDialog = true; // Show new-canvas dialog after recovery screen
        StateHasChanged();
    }

    private async Task SetLayerAdjustment(Action<EditorLayer> setter)
    {
        // Non-editable layers, including presets, are skipped without any change.
        if (!IsActiveLayerEditable()) return;
        setter(_doc.ActiveLayer);
        await RenderCanvas();
    }

    private async Task ResetLayerAdjustment(Action<EditorLayer> resetter)
    {
        if (!IsActiveLayerEditable()) return;
        resetter(_doc.ActiveLayer);
        await RenderCanvas();
        // Unlike SetLayerAdjustment, reset also re-renders the component so the controls show the
        // restored values.
        StateHasChanged();
    }

    // ── Curves control points ──────────────────────────────────────────────

    /// <summary>Convert a pointer event's element-local pixel offset to SVG coordinate space (0-255).
    /// Uses pixel dimensions captured on pointerdown so the mapping
    /// stays correct even after the panel is moved or resized between events.</summary>
    private (double, double) CurvesEventToSvg(PointerEventArgs e)
    {
        // Maps pixels to a 256-unit box. For example, on a 200×200 px element, offset (100, 50)
        // gives x = 128 and y = 256 − 64 = 192. Y is flipped so the top of the element is high
        // output.
        var scaleX = 256.0 / _curvesSvgWidth;
        var scaleY = 256.0 / _curvesSvgHeight;
        var x = Math.Clamp(e.OffsetX * scaleX, 0, 255);
        // At the very top, y would be 256, so the clamp caps both axes at 255.
        var y = Math.Clamp(256.0 - (e.OffsetY * scaleY), 0, 255);
        return (x, y);
    }

    /// <summary>Get the appropriate control point list for the current curves channel, creating if needed.</summary>
    private List<CurvePoint> GetOrCreateCurvePoints()
    {
        var l = _doc.ActiveLayer;
        // Only "r", "g" and "b" pick single channels; any other value uses the composite list.
        // Missing lists are created on the layer.
        var pts = _curvesChannel switch
        {
            "r" => l.AdjCurvesR ??= new List<CurvePoint>(),
            "g" => l.AdjCurvesG ??= new List<CurvePoint>(),
            "b" => l.AdjCurvesB ??= new List<CurvePoint>(),
            _ => l.AdjCurvesRgb ??= new List<CurvePoint>()
        };
        // An empty list is seeded with the identity endpoints (0,0) and (255,255).
        if (pts.Count == 0) { pts.Add(new CurvePoint { X = 0, Y = 0 }); pts.Add(new CurvePoint { X = 255, Y = 255 }); }
        return pts;
    }

    private async Task CurvesPointerDown(PointerEventArgs e)
    {
        if (!IsActiveLayerEditable()) return;
        try
        {
            // The element is measured on every press. A failed call or a non-positive size keeps
            // the previous dimensions.
            var dims = await _jsModule!.InvokeAsync<double[]>("getElementDimensions", _curvesSvgRef);
            if (dims != null && dims.Length >= 2 && dims[0] > 0 && dims[1] > 0)
            {
                _curvesSvgWidth = dims[0];
                _curvesSvgHeight = dims[1];
            }
        }
        catch { }
        var (x, y) = CurvesEventToSvg(e);
        var pts = GetOrCreateCurvePoints();
        var newPt = new CurvePoint { X = x, Y = y };
        // The point is appended unsorted; BuildCurveSplinePath sorts by X when drawing. The canvas
        // is not redrawn until the pointer is released.
        pts.Add(newPt);
        _curvesDragPoint = newPt;
        _curvesDragActive = true;
        StateHasChanged();
    }

    private async Task CurvesPointPointerDown(PointerEventArgs e, CurvePoint pt)
    {
        if (!IsActiveLayerEditable()) return;
        // Double-click removes the point
        if (e.Detail >= 2)
        {
            // e.Detail is the click count, so a second click removes the point instead of starting
            // a drag.
            CurvesRemovePointSync(pt);
            await RenderCanvas();
            StateHasChanged();
            return;
        }
        // Capture SVG viewport dimensions for accurate coordinate mapping
        try
        {
            var dims = await _jsModule!.InvokeAsync<double[]>("getElementDimensions", _curvesSvgRef);
            if (dims != null && dims.Length >= 2 && dims[0] > 0 && dims[1] > 0)
            {
                _curvesSvgWidth = dims[0];
                _curvesSvgHeight = dims[1];
            }
        }
        catch { }
        // Dragging works on the same point object held in the layer's list, so moves change the
        // layer data directly.
        _curvesDragPoint = pt;
        _curvesDragActive = true;
        StateHasChanged();
    }

    private void CurvesPointerMove(PointerEventArgs e)
    {
        if (!_curvesDragActive || _curvesDragPoint == null) return;
        // Only the component re-renders while dragging; the canvas is redrawn once, on pointer up.
        var (x, y) = CurvesEventToSvg(e);
        _curvesDragPoint.X = x;
        _curvesDragPoint.Y = y;
        StateHasChanged();
    }

    private async Task CurvesPointerUp(PointerEventArgs e)
    {
        if (_curvesDragActive)
        {
            // Releasing the pointer without an active drag does nothing.
            _curvesDragActive = false;
            _curvesDragPoint = null;
            await RenderCanvas();
            StateHasChanged();
        }
    }

    private void CurvesRemovePointSync(CurvePoint pt)
    {
        var l = _doc.ActiveLayer;
        // Unlike GetOrCreateCurvePoints, this creates no list; a missing list stays null and
        // nothing is removed.
        var pts = _curvesChannel switch
        {
            "r" => l.AdjCurvesR,
            "g" => l.AdjCurvesG,
            "b" => l.AdjCurvesB,
            _ => l.AdjCurvesRgb
        };
        pts?.Remove(pt);
        // An emptied list is set back to null, which matches the state CurvesReset leaves.
        // Removing a point from a two-point list leaves one point, not an empty list.
        if (pts?.Count == 0)
        {
            switch (_curvesChannel)
            {
                case "r": l.AdjCurvesR = null; break;
                case "g": l.AdjCurvesG = null; break;
                case "b": l.AdjCurvesB = null; break;
                default: l.AdjCurvesRgb = null; break;
            }
        }
        // Drag state is cleared in case the removed point was the one being dragged.
        _curvesDragPoint = null;
        _curvesDragActive = false;
    }

    private async Task CurvesRemovePoint(CurvePoint pt)
    {
        CurvesRemovePointSync(pt);
        await RenderCanvas();
        StateHasChanged();
    }

    /// <summary>Build a monotone-cubic spline SVG path through the given control points.</summary>
    private string BuildCurveSplinePath(List<CurvePoint> points)
    {
        // Points are sorted by X here because drags and additions leave the list in any order.
        var sorted = points.OrderBy(p => p.X).ToList();
        if (sorted.Count < 2) return "";
        // With two points the curve is a straight line. For example, (0,0) and (255,255) give "M
        // 0.0 256.0 L 255.0 1.0".
        if (sorted.Count == 2)
            return $"M {F(sorted[0].X)} {F(256 - sorted[0].Y)} L {F(sorted[1].X)} {F(256 - sorted[1].Y)}";

        // Monotone cubic interpolation (Fritsch-Carlson method)
        var n = sorted.Count;
        var xs = sorted.Select(p => p.X).ToArray();
        // The flip uses 256, so an input y of 0 becomes 256 and 255 becomes 1.
        var ys = sorted.Select(p => 256 - p.Y).ToArray(); // Flip Y for SVG coordinate space

        // Compute slopes between consecutive points
        var dx = new double[n - 1];
        var dy = new double[n - 1];
        var m = new double[n];
        for (var i = 0; i < n - 1; i++)
        {
            dx[i] = xs[i + 1] - xs[i];
            dy[i] = ys[i + 1] - ys[i];
        }

        var delta = new double[n - 1];
        for (var i = 0; i < n - 1; i++)
            delta[i] = dx[i] == 0 ? 0 : dy[i] / dx[i];

        // Inner tangents are the mean of the neighbouring secants; the end tangents take their
        // single secant.
        m[0] = delta[0];
        for (var i = 1; i < n - 1; i++)
            m[i] = (delta[i - 1] + delta[i]) / 2;
        m[n - 1] = delta[n - 2];

        // Adjust slopes to prevent overshoot (monotone constraint)
        for (var i = 0; i < n - 1; i++)
        {
            // On a flat segment both tangents are set to zero so the curve does not bulge between
            // equal values.
            if (Math.Abs(delta[i]) < 1e-10) { m[i] = m[i + 1] = 0; continue; }
            var alpha = m[i] / delta[i];
            var beta = m[i + 1] / delta[i];
            var h = Math.Sqrt(alpha * alpha + beta * beta);
            // Tangents are scaled back onto a radius-3 circle. For example, secant 1 with both
            // tangents 3 gives h ≈ 4.24, so each tangent becomes 3·3/4.24 ≈ 2.12.
            if (h > 3) { m[i] = 3 * alpha / h * delta[i]; m[i + 1] = 3 * beta / h * delta[i]; }
        }

        // Build SVG path using cubic Bezier segments
        var sb = new System.Text.StringBuilder();
        sb.Append($"M {F(xs[0])} {F(ys[0])}");
        for (var i = 0; i < n - 1; i++)
        {
            // This is the Hermite-to-Bezier conversion: control points sit one third of the
            // segment width along each end tangent.
            var step = dx[i] / 3;
            var cp1x = xs[i] + step;
            var cp1y = ys[i] + m[i] * step;
            var cp2x = xs[i + 1] - step;
            var cp2y = ys[i + 1] - m[i + 1] * step;
            sb.Append($" C {F(cp1x)} {F(cp1y)}, {F(cp2x)} {F(cp2y)}, {F(xs[i + 1])} {F(ys[i + 1])}");
        }
        return sb.ToString();

        // Invariant culture keeps '.' as the decimal mark, so the SVG path parses in any locale.
        static string F(double v) => v.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void SetCurvesChannel(string channel) => _curvesChannel = channel;

    private void ApplyBrushPreset(BrushPreset preset)
    {
        // Only size, hardness and falloff are copied from the preset, and the brush library
        // closes.
        _drawWidth = preset.Size;
        _brushHardness = preset.Hardness;
        _brushFalloffCurve = preset.FalloffCurve;
        _showBrushLibrary = false;
    }

    private async Task CurvesReset()
    {
        if (!IsActiveLayerEditable()) return;
        var l = _doc.ActiveLayer;
        // All four channel lists are cleared together, not just the channel on screen.
        l.AdjCurvesRgb = null; l.AdjCurvesR = null; l.AdjCurvesG = null; l.AdjCurvesB = null;
        await RenderCanvas();
        StateHasChanged();
    }

    private async Task FlattenImage()
    {
        _showImageMenu = false;
        var js = await GetJsModule();
        // The JS side composites the canvas at document size and returns the new image id, or null
        // to abort with no change.
        var result = await js.InvokeAsync<string?>("flattenImage", _canvasRef, (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);
        if (result == null) return;

        // Keep preset layers, destroy stack layers, add a single flattened layer
        var preset = _doc.Layers.Where(l => l.IsPreset).ToList();
        // Preset layers are re-added in their old relative order beneath the single 'Flattened'
        // layer.
        _doc.Layers.Clear();
        foreach (var p in preset) _doc.Layers.Add(p);
        var imgLayer = new EditorLayer { Name = "Flattened" };
        imgLayer.Objects.Add(new ImageObject
        {
            X = 0, Y = 0,
            Width = _doc.CanvasWidth, Height = _doc.CanvasHeight,
            ImageId = result,
            SourceWidth = (int)_doc.CanvasWidth,
            SourceHeight = (int)_doc.CanvasHeight
        });
        _doc.Layers.Add(imgLayer);
        _doc.ActiveLayerIndex = _doc.Layers.Count - 1;
        _selectedObject = null;
        // The layer list is rebuilt directly rather than through a command, and the undo history
        // is cleared with it.
        _undoRedo.Clear();
        await RenderCanvas();
        StateHasChanged();
    }

    private async Task MergeDown()
    {
        _showLayerContextMenu = false;
        _showImageMenu = false;
        var idx = _doc.ActiveLayerIndex;
        var activeLayer = _doc.ActiveLayer;
        if (activeLayer.IsPreset) return;
        // Find the next non-preset layer below
        var belowIdx = -1;
        // The search walks downward and skips presets. For example, with [Background, Preset, A]
        // and A active, belowIdx is 0.
        for (var i = idx - 1; i >= 0; i--)
        {
            if (!_doc.Layers[i].IsPreset) { belowIdx = i; break; }
        }
        if (belowIdx < 0) return;

        var belowLayer = _doc.Layers[belowIdx];

        // Composite ONLY these two layers into a single image
        var js = await GetJsModule();
        // Layers are passed bottom first so the lower layer is composited under the active one.
        var renderLayers = BuildRenderLayersForSubset(new[] { belowLayer, activeLayer });
        var mergedId = await js.InvokeAsync<string?>("mergeLayers", _canvasRef, renderLayers,
            (int)_doc.CanvasWidth, (int)_doc.CanvasHeight, "transparent");
        if (mergedId == null) return;

        // Create result layer using the lower layer's properties
        var resultLayer = new EditorLayer
        {
            Name = belowLayer.Name,
            Opacity = belowLayer.Opacity,
            BlendMode = belowLayer.BlendMode,
            GroupId = belowLayer.GroupId,
            IsVisible = true
        };
        resultLayer.Objects.Add(new ImageObject
        {
            X = 0, Y = 0,
            Width = _doc.CanvasWidth, Height = _doc.CanvasHeight,
            ImageId = mergedId,
            SourceWidth = (int)_doc.CanvasWidth,
            SourceHeight = (int)_doc.CanvasHeight
        });

        // Undo/redo composite: add result, remove active, remove below (adding first, so neither
        // removal meets the last layer, which RemoveLayerCommand refuses), then move the result,
        // now last of one layer fewer, to where the lower layer was
        var cmds = new List<IEditorCommand>
        {
            new AddLayerCommand(resultLayer),
            new RemoveLayerCommand(activeLayer.Id),
            new RemoveLayerCommand(belowLayer.Id),
            new ReorderLayerCommand(_doc.Layers.Count - 2, belowIdx),
        };
        // All four steps run as one composite, so a single undo restores both source layers and
        // their order, and a redo puts the result back in place.
        var mergeCmd = new CompositeCommand("Merge down", cmds);
        _undoRedo.Execute(mergeCmd, _doc);

        // The active index is found by looking up the result object, because the reorder has
        // changed positions.
        _doc.ActiveLayerIndex = _doc.Layers.IndexOf(resultLayer);
        _selectedLayerIndices.Clear();
        _selectedLayerIndices.Add(_doc.ActiveLayerIndex);
        _selectedObject = null;

        await RenderCanvas();
        StateHasChanged();
    }

    private async Task MergeVisibleLayers()
    {
        _showLayerContextMenu = false;
        _showImageMenu = false;
        // Hidden and preset layers are left out; fewer than two remaining layers means there is
        // nothing to merge.
        var visibleLayers = _doc.Layers.Where(l => l.IsVisible && !l.IsPreset).ToList();
        if (visibleLayers.Count < 2) return;

        var js = await GetJsModule();
        var renderLayers = BuildRenderLayersForSubset(visibleLayers);
        var mergedId = await js.InvokeAsync<string?>("mergeLayers", _canvasRef, renderLayers,
            (int)_doc.CanvasWidth, (int)_doc.CanvasHeight, "transparent");
        if (mergedId == null) return;

        // Where keeps the list order, so the first entry is the lowest merged layer, and its
        // properties go to the result.
        var firstLayer = visibleLayers[0];
        var resultLayer = new EditorLayer
        {
            Name = "Merged Visible",
            Opacity = firstLayer.Opacity,
            BlendMode = firstLayer.BlendMode,
            GroupId = firstLayer.GroupId,
            IsVisible = true
        };
        resultLayer.Objects.Add(new ImageObject
        {
            X = 0, Y = 0,
            Width = _doc.CanvasWidth, Height = _doc.CanvasHeight,
            ImageId = mergedId,
            SourceWidth = (int)_doc.CanvasWidth,
            SourceHeight = (int)_doc.CanvasHeight
        });

        // Composite command: add merged result, remove all visible layers (adding first, so no
        // removal meets the last layer, which RemoveLayerCommand refuses)
        var cmds = new List<IEditorCommand> { new AddLayerCommand(resultLayer) };
        // Indices are read before execution, while every merged layer is still in _doc.Layers.
        var indices = visibleLayers.Select(l => _doc.Layers.IndexOf(l)).OrderByDescending(i => i).ToList();
        foreach (var i in indices)
            cmds.Add(new RemoveLayerCommand(_doc.Layers[i].Id));
        var firstIdx = indices.Min();
        // Move result to where the first visible layer was, inside the same undoable step: after
        // the removals it is the last layer
        cmds.Add(new ReorderLayerCommand(_doc.Layers.Count - indices.Count, firstIdx));
        var mergeCmd = new CompositeCommand("Merge visible", cmds);
        _undoRedo.Execute(mergeCmd, _doc);

        _doc.ActiveLayerIndex = _doc.Layers.IndexOf(resultLayer);
        _selectedLayerIndices.Clear();
        _selectedLayerIndices.Add(_doc.ActiveLayerIndex);
        _selectedObject = null;

        await RenderCanvas();
        StateHasChanged();
    }

    // ── Serialize a subset of layers for JS compositing ─────────────────────

    private object[] BuildRenderLayersForSubset(IEnumerable<EditorLayer> layers)
    {
        var list = new List<object>();
        foreach (var l in layers)
        {
            // Preset layers are skipped even if a caller passes them in.
            if (l.IsPreset) continue;
            var objs = new List<object>();
            // Objects are serialized in ascending ZOrder, and layers keep the caller's order,
            // bottom first.
            foreach (var o in l.Objects.OrderBy(o => o.ZOrder))
                objs.Add(SerializeObject(o));
            // The same layer payload as renderBatch's, so mergeLayers reads the adjustments,
            // effects and filters under the same keys.
            list.Add(IsatSerializer.SerializeLayerForJs(l, objs));
        }
        return list.ToArray();
    }

    // ── Helpers ─────────────────────────────────────────────────────────────

    /// <summary>Snap a coordinate to the grid if snap is enabled.</summary>
    private double Snap(double v) => _snapToGrid && _gridSize >= 5 ? Math.Round(v / _gridSize) * _gridSize : v;
}
