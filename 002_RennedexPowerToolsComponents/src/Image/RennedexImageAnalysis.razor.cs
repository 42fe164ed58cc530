/*
 * Loads an image through a per-element JavaScript bridge and runs up to four edge detectors on its
 * RGBA pixels: a Sobel gradient threshold, Canny, a marching-squares contour tracer and a thinning
 * skeletoniser. It then hands the result back through PushAnalysis. After the first render,
 * OnAfterRenderAsync imports the bridge, attaches three event listeners, probes WebGL and sends
 * the source. The image-loaded event stores the pixels and calls ProcessAndRender. That sends
 * either per-layer masks and colours for WebGL, or a finished composite built on the CPU.
 * OnParametersSetAsync compares every parameter with the snapshot taken at the last render and
 * chooses a reload, a transparency-only pass or a full rerun. A lasso polygon becomes a per-pixel
 * mask that every detector and compositor reads, and saved patterns store parameter sets that can
 * be reapplied and held against later parent renders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Components.Common;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rennedex.PowerTools.Components.Image;

/// <summary>
/// Image Analysis editor component combining Sobel edge detection, anti-aliasing,
/// noise removal, transparency, and custom backgrounds. Uses WebGL when available,
/// CPU fallback otherwise.
/// </summary>
public partial class RennedexImageAnalysis : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Used only once, to import the bridge module in OnAfterRenderAsync; every later JavaScript
    /// call goes through _bridge instead.
    /// </summary>
    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits with no hyphens, so several instances on one
    /// page get distinct element ids.
    /// </summary>
    private string _elementId = $"rennedex-image-analysis-{Guid.NewGuid():N}";
    /// <summary>
    /// Filled by the element reference capture in BuildRenderTree and passed to every bridge call
    /// to name the target element; it is only valid after the first render, which is why all
    /// JavaScript setup waits for OnAfterRenderAsync.
    /// </summary>
    private ElementReference _element;
    /// <summary>
    /// Stays null until OnAfterRenderAsync imports the module and again after DisposeAsync;
    /// PushAnalysis, LoadImage, the export and the snapshot all return early while it is null.
    /// </summary>
    private IJSObjectReference? _bridge;
    /// <summary>
    /// Created once during setup so JavaScript can call the JSInvokable handlers below;
    /// DisposeAsync releases it last, after the listeners that reference it.
    /// </summary>
    private DotNetObjectReference<RennedexImageAnalysis>? _dotNetRef;
    /// <summary>
    /// Handles returned by the bridge's "listen" call, one per subscribed event; each is detached
    /// and released through DisposeListenerAsync.
    /// </summary>
    private IJSObjectReference? _imageLoadedHandle;
    private IJSObjectReference? _lassoHandle;
    private IJSObjectReference? _fullScreenHandle;
    /// <summary>
    /// Set together with _firstRenderComplete once every listener is attached; OnParametersSetAsync
    /// ignores parameter changes until both are true, and the LoadImage at the end of setup picks
    /// up whatever Src is by then.
    /// </summary>
    private bool _coreReady;
    /// <summary>
    /// Written by HandleFullScreenChanged from the JavaScript event payload.
    /// </summary>
    private bool _isFullScreen;
    /// <summary>
    /// Raised by LoadImage and lowered in the finally block of HandleImageLoaded, so it spans the
    /// wait for the image.
    /// </summary>
    private bool _isProcessing;
    /// <summary>
    /// The Src whose pixels are held in _originalPixels; it is set when the pixels arrive, not when
    /// the request is sent, and comparing it with Src decides whether a reload is needed.
    /// </summary>
    private string? _loadedSrc;
    private bool _firstRenderComplete;

    /// <summary>
    /// Four bytes per pixel in row-major order, so pixel (x, y) starts at (y * width + x) * 4;
    /// every detector and compositor indexes it that way.
    /// </summary>
    private byte[]? _originalPixels;
    private int _imageWidth;
    private int _imageHeight;
    /// <summary>
    /// Filled only by RenderWithCpu: the composite without transparency and the union of all layer
    /// edge maps, which let a transparency-only change reapply alpha without running the detectors
    /// again.
    /// </summary>
    private byte[]? _cachedCompositedPixels;
    private bool[]? _cachedCombinedEdgeMap;

    // Lasso selection
    private List<SelectionPoint>? _selectionPoints;
    /// <summary>
    /// One flag per pixel at index y * width + x; null means the whole image is processed, and the
    /// mask is rebuilt whenever the points or the image size change.
    /// </summary>
    private bool[]? _selectionMask;
    /// <summary>
    /// Drives both the element's "lasso" attribute, which JavaScript uses to start drawing, and the
    /// label of the built-in toggle button.
    /// </summary>
    private bool _lassoDrawing;

    // WebGL shader support
    private bool _webglAvailable;
    /// <summary>
    /// Cleared by every LoadImage and set after each WebGL push, so only the first push for an
    /// image carries the base pixels; later pushes send null and rely on the copy already uploaded.
    /// </summary>
    private bool _baseImageUploaded;

    // Saved process configurations
    private List<SavedPattern> _savedPatterns = new();
    /// <summary>
    /// Only ever increases, so names such as "Pattern 3" stay unique even after patterns are
    /// removed; OnPatternRemoved relies on that to identify a pattern by name.
    /// </summary>
    private int _patternCounter = 0;

    // Track all parameters for change detection
    private int _prevTransparency = -1;
    private bool _prevLineDetectEnabled;
    private int _prevLineDetectSensitivity = -1;
    private string _prevLineDetectColor = "";
    private int _prevLineDetectAntiAlias = -1;
    private int _prevLineDetectNoiseRemoval = -1;
    private bool _prevCannyEdgeDetectEnabled;
    private float _prevCannyEdgeDetectSigma = -1;
    private int _prevCannyEdgeDetectLowThreshold = -1;
    private int _prevCannyEdgeDetectHighThreshold = -1;
    private string _prevCannyEdgeDetectColor = "";
    private int _prevCannyEdgeDetectAntiAlias = -1;
    private bool _prevContourFinderEnabled;
    private int _prevContourFinderThreshold = -1;
    private string _prevContourFinderColor = "";
    private int _prevContourFinderAntiAlias = -1;
    private int _prevContourFinderLineWidth = -1;
    private bool _prevSkeletonizeEnabled;
    private int _prevSkeletonizeThreshold = -1;
    private string _prevSkeletonizeColor = "";

    #region Lasso Selection Types

    /// <summary>
    /// A polygon vertex in image pixel coordinates, as reported by the lasso-complete event.
    /// </summary>
    public record SelectionPoint(int X, int Y);

    #endregion

    #region Pattern Record Types

    /// <summary>
    /// Payload of OnPatternSnapshot: the pattern name and a data URL of the black-and-white
    /// composite.
    /// </summary>
    public record AnalysisPatternSnapshotData(string Name, string DataUrl);

    #endregion

    #region Lasso Selection Methods

    /// <summary>
    /// Toggles the selection-drawing overlay on/off.
    /// </summary>
    private async Task ToggleLassoSelection()
    {
        // Only the flag changes; JavaScript notices through the "lasso" attribute once the
        // rerender below has run. The awaited completed task keeps the Task signature that the
        // button's EventCallback and SelectAreaAsync expect.
        _lassoDrawing = !_lassoDrawing;
        StateHasChanged();
        await Task.CompletedTask;
    }

    /// <summary>
    /// JS callback: receives lasso polygon points from pointer events.
    /// </summary>
    [JSInvokable]
    public async Task HandleLassoComplete(JsonElement detail)
    {
        // Payloads that are not an object with a "points" array are ignored, and the current
        // selection is left as it was.
        if (detail.ValueKind != JsonValueKind.Object ||
            !detail.TryGetProperty("points", out var pointsEl)
            || pointsEl.ValueKind != JsonValueKind.Array)
            return;

        var points = new List<SelectionPoint>();
        foreach (var p in pointsEl.EnumerateArray())
        {
            // Entries that lack x or y are skipped; GetInt32 throws if a coordinate is not an
            // integral JSON number.
            if (p.TryGetProperty("x", out var xEl) && p.TryGetProperty("y", out var yEl))
                points.Add(new SelectionPoint(xEl.GetInt32(), yEl.GetInt32()));
        }

        // Fewer than three vertices cannot enclose an area, so the earlier selection and the
        // drawing state are kept.
        if (points.Count < 3) return;

        // Drawing mode ends here, so the rerender below removes the "lasso" attribute.
        _selectionPoints = points;
        _lassoDrawing = false;
        // The mask must exist before ProcessAndRender, because every detector reads
        // _selectionMask.
        GenerateSelectionMask();

        // Echoes the polygon to JavaScript so the surface can draw the selection outline.
        await PushAnalysis(new
        {
            selection = _selectionPoints.Select(p => new { x = p.X, y = p.Y }).ToArray()
        });

        // The active pattern takes a copy of the new polygon, so reloading that pattern later
        // restores this selection.
        var active = _savedPatterns.FirstOrDefault(p => p.IsActive);
        if (active != null)
            active.SelectionPoints = _selectionPoints.ToList();

        await ProcessAndRender();
        StateHasChanged();
    }

    /// <summary>
    /// Clears the current selection.
    /// </summary>
    private async Task ClearSelection()
    {
        // Both the points and the mask are cleared, so the next render covers the whole image; the
        // drawing flag is left untouched.
        _selectionPoints = null;
        _selectionMask = null;
        await PushAnalysis(new { selection = (object?)null });
        await ProcessAndRender();
    }

    /// <summary>
    /// Generates a per-pixel boolean mask from the lasso polygon points,
    /// using a ray-casting point-in-polygon algorithm.
    /// </summary>
    private void GenerateSelectionMask()
    {
        // No mask is built for a degenerate polygon or before image dimensions are known;
        // HandleImageLoaded calls this again once the size arrives.
        if (_selectionPoints is null || _selectionPoints.Count < 3 ||
            _imageWidth == 0 || _imageHeight == 0)
        {
            _selectionMask = null;
            return;
        }

        // The mask is sized to the image, and every pixel outside the polygon's bounding box stays
        // false.
        var mask = new bool[_imageWidth * _imageHeight];
        var poly = _selectionPoints;
        int n = poly.Count;

        // The polygon's bounding box limits the scan; clamping it to the image means a polygon at
        // (-5,10),(50,10),(50,60) on a 40x40 image scans x 0..39 and y 10..39.
        int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
        for (int i = 0; i < n; i++)
        {
            if (poly[i].X < minX) minX = poly[i].X;
            if (poly[i].X > maxX) maxX = poly[i].X;
            if (poly[i].Y < minY) minY = poly[i].Y;
            if (poly[i].Y > maxY) maxY = poly[i].Y;
        }

        minX = Math.Max(0, minX);
        minY = Math.Max(0, minY);
        maxX = Math.Min(_imageWidth - 1, maxX);
        maxY = Math.Min(_imageHeight - 1, maxY);

        // The pixel centre is not offset, so the test treats each pixel as the integer point (px,
        // y).
        for (int y = minY; y <= maxY; y++)
        {
            for (int px = minX; px <= maxX; px++)
            {
                bool inside = false;
                // j trails i, so the pairs (j, i) visit every edge, including the closing edge
                // from the last vertex back to the first.
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    int yi = poly[i].Y, yj = poly[j].Y;
                    int xi = poly[i].X, xj = poly[j].X;
                    // Even-odd rule: only edges that straddle this row are counted.
                    if (yi > y != yj > y)
                    {
                        // This is where the edge crosses row y. The multiply is done in long so
                        // large coordinates cannot overflow int, and the straddle test guarantees
                        // yi differs from yj, so there is no division by zero. Example: edge
                        // (0,0)-(10,20) at y=5 gives 10*5/20+0 = 2, so pixels with px below 2
                        // toggle for that edge.
                        var intersectX = (long)(xj - xi) * (y - yi) / (yj - yi) + xi;
                        if (px < intersectX)
                            inside = !inside;
                    }
                }
                // After an odd number of crossings to the right the pixel is inside. Horizontal
                // edges never count, because both ends sit on the same side of y.
                if (inside)
                    mask[y * _imageWidth + px] = true;
            }
        }

        // The field is assigned only once the mask is complete.
        _selectionMask = mask;
    }

    #endregion Lasso Selection Methods

    #region Pattern Snapshot

    /// <summary>
    /// Fires the <see cref="OnPatternSnapshot"/> callback with a composite snapshot
    /// of all enabled layers at full opacity over a black background.
    /// </summary>
    private async Task FirePatternSnapshot(string name)
    {
        // Nothing happens when no host handler is attached or the bridge is not ready.
        if (!OnPatternSnapshot.HasDelegate || _bridge == null)
            return;

        // An empty array means no image is loaded yet.
        var pixels = GenerateBlueprintPixels();
        if (pixels.Length == 0) return;

        // The bridge's "call" runs a named method on the element with JSON-encoded arguments.
        // System.Text.Json writes the byte array as a base64 string.
        var dataUrl = await _bridge.InvokeAsync<string>("call", _element, "renderToDataUrl",
            JsonSerializer.Serialize(new object[] { pixels, _imageWidth, _imageHeight }));
        // An empty result from the surface fires no event.
        if (!string.IsNullOrEmpty(dataUrl))
            await OnPatternSnapshot.InvokeAsync(new AnalysisPatternSnapshotData(name, dataUrl!));
    }

    #endregion Pattern Snapshot

    #region Fullscreen Handler

    /// <summary>
    /// Handles fullscreen change events from the JS bridge.
    /// </summary>
    [JSInvokable]
    public void HandleFullScreenChanged(JsonElement detail)
    {
        // Malformed payloads are ignored; GetBoolean throws if "isFullScreen" is not a JSON
        // boolean.
        if (detail.ValueKind == JsonValueKind.Object &&
            detail.TryGetProperty("isFullScreen", out var isFsEl))
        {
            _isFullScreen = isFsEl.GetBoolean();
            StateHasChanged();
        }
    }

    #endregion Fullscreen Handler

    #region Rendering Entry Points

    /// <summary>
    /// Processes the current image with all enabled analysis layers and renders to canvas.
    /// Uses WebGL shader path when available, falls back to CPU.
    /// </summary>
    private async Task ProcessAndRender()
    {
        // Nothing renders until HandleImageLoaded has stored pixels and a non-zero size.
        if (_originalPixels == null || _imageWidth == 0 || _imageHeight == 0)
            return;

        // The snapshot is taken before rendering, so the next AnyParameterChanged compares against
        // exactly the values this render used.
        SnapshotParameters();

        // The path is fixed by the WebGL probe made once during setup.
        if (_webglAvailable)
            await RenderWithWebGL();
        else
            await RenderWithCpu();
    }

    /// <summary>
    /// Track all parameters so we can detect changes on next parameter update.
    /// </summary>
    private void SnapshotParameters()
    {
        // Every parameter compared in AnyParameterChanged must be copied here; a parameter left
        // out would be reported as changed on every parent render and rerun the whole pipeline
        // each time.
        _prevTransparency = Transparency;
        _prevLineDetectEnabled = LineDetectEnabled;
        _prevLineDetectSensitivity = LineDetectSensitivity;
        _prevLineDetectColor = LineDetectColor;
        _prevLineDetectAntiAlias = LineDetectAntiAlias;
        _prevLineDetectNoiseRemoval = LineDetectNoiseRemoval;
        _prevCannyEdgeDetectEnabled = CannyEdgeDetectEnabled;
        _prevCannyEdgeDetectSigma = CannyEdgeDetectSigma;
        _prevCannyEdgeDetectLowThreshold = CannyEdgeDetectLowThreshold;
        _prevCannyEdgeDetectHighThreshold = CannyEdgeDetectHighThreshold;
        _prevCannyEdgeDetectColor = CannyEdgeDetectColor;
        _prevCannyEdgeDetectAntiAlias = CannyEdgeDetectAntiAlias;
        _prevContourFinderEnabled = ContourFinderEnabled;
        _prevContourFinderThreshold = ContourFinderThreshold;
        _prevContourFinderColor = ContourFinderColor;
        _prevContourFinderAntiAlias = ContourFinderAntiAlias;
        _prevContourFinderLineWidth = ContourFinderLineWidth;
        _prevSkeletonizeEnabled = SkeletonizeEnabled;
        _prevSkeletonizeThreshold = SkeletonizeThreshold;
        _prevSkeletonizeColor = SkeletonizeColor;
    }

    #endregion Rendering Entry Points

    #region WebGL Rendering

    /// <summary>
    /// Renders using the analysis shader when the core+WebGL is available.
    /// The enabled layer maps are computed in C# and passed in as one RGBA overlay,
    /// one channel per layer.
    /// </summary>
    private async Task RenderWithWebGL()
    {
        // Pixel count; every layer map and the overlay are indexed per pixel.
        int n = _imageWidth * _imageHeight;

        bool[]? sobelMap = null;
        bool[]? cannyMap = null;
        bool[]? contourMap = null;
        bool[]? skeletonMap = null;
        // The maxima stay 1 for layers that are off; enabled Sobel and Canny layers overwrite them
        // with their real gradient maximum through the out parameters.
        float sobelMax = 1f;
        float cannyMax = 1f;

        // Only enabled layers are computed; a disabled layer stays null and contributes zero to
        // its overlay channel.
        if (LineDetectEnabled)
            sobelMap = SobelEdgeMap(_originalPixels!, _imageWidth, _imageHeight, LineDetectSensitivity, LineDetectAntiAlias, LineDetectNoiseRemoval, _selectionMask, out sobelMax);
        if (CannyEdgeDetectEnabled)
            cannyMap = CannyEdgeMap(_originalPixels!, _imageWidth, _imageHeight, CannyEdgeDetectSigma, CannyEdgeDetectLowThreshold, CannyEdgeDetectHighThreshold, out cannyMax, CannyEdgeDetectAntiAlias, _selectionMask);
        if (ContourFinderEnabled)
            contourMap = ContourEdgeMap(_originalPixels!, _imageWidth, _imageHeight, ContourFinderThreshold, ContourFinderAntiAlias, ContourFinderLineWidth, _selectionMask);
        if (SkeletonizeEnabled)
            skeletonMap = SkeletonEdgeMap(_originalPixels!, _imageWidth, _imageHeight, SkeletonizeThreshold, _selectionMask);

        // Four layers are packed into one RGBA buffer, one channel each: red Sobel, green Canny,
        // blue contour, alpha skeleton. 255 marks an edge, so a pixel found only by Sobel and the
        // skeleton becomes (255, 0, 0, 255).
        var overlayRgb = new byte[n * 4];
        for (int i = 0; i < n; i++)
        {
            int baseIdx = i * 4;
            overlayRgb[baseIdx] = sobelMap != null && sobelMap[i] ? (byte)255 : (byte)0;
            overlayRgb[baseIdx + 1] = cannyMap != null && cannyMap[i] ? (byte)255 : (byte)0;
            overlayRgb[baseIdx + 2] = contourMap != null && contourMap[i] ? (byte)255 : (byte)0;
            overlayRgb[baseIdx + 3] = skeletonMap != null && skeletonMap[i] ? (byte)255 : (byte)0;
        }

        // ParseHexColor returns white for null or short strings and throws on non-hex digits, so a
        // bad colour parameter stops the render here.
        var (sR, sG, sB) = ParseHexColor(LineDetectColor);
        var (cR, cG, cB) = ParseHexColor(CannyEdgeDetectColor);
        var (contR, contG, contB) = ParseHexColor(ContourFinderColor);
        var (skelR, skelG, skelB) = ParseHexColor(SkeletonizeColor);

        // These use the same scales as the CPU compositor. Sensitivity 70 gives (100-70)/100*255 =
        // 76.5 on a 0–255 normalised magnitude, and each anti-alias unit adds 25.5, so a value of
        // 2 spans 51. The contour range uses 2.55 per unit, so 100 spans 255.
        float sobelThreshold = (100 - LineDetectSensitivity) / 100f * 255f;
        float sobelAntiAliasRange = LineDetectAntiAlias * 25.5f;
        // Canny's high threshold is a percentage rescaled to 0–255, so 50 becomes 127.5.
        float cannyHighThreshold = CannyEdgeDetectHighThreshold / 100f * 255f;
        float cannyAntiAliasRange = CannyEdgeDetectAntiAlias * 25.5f;
        // The contour threshold is already on the raw 0–255 luminance scale, so it passes through
        // unchanged.
        float contourThreshold = ContourFinderThreshold;
        float contourAntiAliasRange = ContourFinderAntiAlias * 2.55f;

        // Anonymous object serialised into the shader settings: colours as ints, the thresholds
        // and ranges above, the gradient maxima, the transparency and whether a selection mask is
        // attached.
        var analysis = new
        {
            sobelEnabled = LineDetectEnabled,
            cannyEnabled = CannyEdgeDetectEnabled,
            contourEnabled = ContourFinderEnabled,
            skeletonEnabled = SkeletonizeEnabled,
            sobelR = (int)sR,
            sobelG = (int)sG,
            sobelB = (int)sB,
            cannyR = (int)cR,
            cannyG = (int)cG,
            cannyB = (int)cB,
            contourR = (int)contR,
            contourG = (int)contG,
            contourB = (int)contB,
            skeletonR = (int)skelR,
            skeletonG = (int)skelG,
            skeletonB = (int)skelB,
            sobelAntiAlias = LineDetectAntiAlias,
            sobelThreshold,
            sobelAntiAliasRange,
            sobelMax,
            cannyAntiAliasMethod = CannyEdgeDetectAntiAlias > 0,
            cannyHighThreshold,
            cannyAntiAliasRange,
            cannyMax,
            contourAntiAlias = ContourFinderAntiAlias,
            contourThreshold,
            contourAntiAliasRange,
            transparency = (float)Transparency,
            lassoEnabled = _selectionMask != null
        };

        // The base image is sent only on the first push after a load; later pushes send null.
        var basePixels = _baseImageUploaded ? null : _originalPixels;
        byte[]? maskBytes = null;
        // The mask is widened to one byte per pixel (255 selected, 0 not) because a bool array
        // cannot be sent as bytes.
        if (_selectionMask != null)
        {
            maskBytes = new byte[n];
            for (int i = 0; i < n; i++)
                maskBytes[i] = _selectionMask[i] ? (byte)255 : (byte)0;
        }
        await PushAnalysis(new
        {
            webgl = new { basePixels, overlayRgb, selectionMask = maskBytes, analysis, width = _imageWidth, height = _imageHeight }
        });
        // This is set only after the push completes, so a push that throws leaves it false and the
        // next render resends the base image.
        _baseImageUploaded = true;
    }

    #endregion WebGL Rendering

    #region CPU Rendering

    /// <summary>
    /// CPU fallback: applies all enabled layers in sequence and composites the result.
    /// </summary>
    private async Task RenderWithCpu()
    {
        // Transparency is zeroed around the composite so the cached composite keeps the original
        // alpha; transparency is then applied separately below, which spares edge pixels, and the
        // value is restored before anything else runs.
        int savedTransp = Transparency;
        Transparency = 0;
        var compositePixels = CompositeAllLayers(_originalPixels!, _imageWidth, _imageHeight, _selectionMask);
        Transparency = savedTransp;

        // This runs the enabled detectors a second time to get their union, which decides which
        // pixels stay opaque when transparency fades the rest.
        _cachedCombinedEdgeMap = BuildCombinedEdgeMap(_originalPixels!, _imageWidth, _imageHeight, _selectionMask);
        _cachedCompositedPixels = compositePixels;

        byte[] resultPixels;
        // Transparency is applied to a copy so the cached composite stays free of transparency for
        // ApplyTransparencyAndRender.
        if (Transparency > 0)
        {
            resultPixels = new byte[compositePixels.Length];
            Array.Copy(compositePixels, resultPixels, compositePixels.Length);
            ApplyTransparency(resultPixels, _cachedCombinedEdgeMap, _imageWidth, _imageHeight, Transparency, _selectionMask);
        }
        else
        {
            resultPixels = compositePixels;
        }

        await PushAnalysis(new
        {
            composited = new
            {
                pixels = resultPixels,
                width = _imageWidth,
                height = _imageHeight
            }
        });
    }

    /// <summary>
    /// Applies transparency when only transparency changed — no re-detection.
    /// </summary>
    private async Task ApplyTransparencyAndRender()
    {
        // On the WebGL path transparency is a shader value, so the full WebGL render runs again,
        // detectors included.
        if (_webglAvailable)
        {
            _prevTransparency = Transparency;
            await RenderWithWebGL();
            return;
        }

        // Without CPU caches there is nothing to fade; OnParametersSetAsync only takes this path
        // when both caches exist.
        if (_cachedCompositedPixels == null || _cachedCombinedEdgeMap == null) return;
        _prevTransparency = Transparency;

        // The cache is copied because ApplyTransparency writes alpha in place.
        byte[] resultPixels = new byte[_cachedCompositedPixels.Length];
        Array.Copy(_cachedCompositedPixels, resultPixels, _cachedCompositedPixels.Length);
        ApplyTransparency(resultPixels, _cachedCombinedEdgeMap, _imageWidth, _imageHeight, Transparency, _selectionMask);
        await PushAnalysis(new { composited = new { pixels = resultPixels, width = _imageWidth, height = _imageHeight } });
    }

    /// <summary>
    /// Builds a combined boolean edge map from all enabled layers,
    /// respecting the selection mask.
    /// </summary>
    private bool[] BuildCombinedEdgeMap(byte[] rgba, int width, int height, bool[]? selectionMask)
    {
        // A pixel is true when any enabled layer marks it; with no layer enabled the map is all
        // false, so ApplyTransparency fades every selected pixel.
        int n = width * height;
        bool[] combined = new bool[n];

        if (LineDetectEnabled)
        {
            bool[] sobelMap = SobelEdgeMap(rgba, width, height, LineDetectSensitivity, LineDetectAntiAlias, LineDetectNoiseRemoval, selectionMask, out _);
            for (int i = 0; i < n; i++) if (sobelMap[i]) combined[i] = true;
        }

        if (CannyEdgeDetectEnabled)
        {
            bool[] cannyMap = CannyEdgeMap(rgba, width, height, CannyEdgeDetectSigma, CannyEdgeDetectLowThreshold, CannyEdgeDetectHighThreshold, out _, CannyEdgeDetectAntiAlias, selectionMask);
            for (int i = 0; i < n; i++) if (cannyMap[i]) combined[i] = true;
        }

        if (ContourFinderEnabled)
        {
            bool[] contourMap = ContourEdgeMap(rgba, width, height, ContourFinderThreshold, ContourFinderAntiAlias, ContourFinderLineWidth, selectionMask);
            for (int i = 0; i < n; i++) if (contourMap[i]) combined[i] = true;
        }

        if (SkeletonizeEnabled)
        {
            bool[] skelMap = SkeletonEdgeMap(rgba, width, height, SkeletonizeThreshold, selectionMask);
            for (int i = 0; i < n; i++) if (skelMap[i]) combined[i] = true;
        }

        return combined;
    }

    /// <summary>
    /// Applies transparency to everything except the combined edge pixels.
    /// </summary>
    private static void ApplyTransparency(byte[] output, bool[] edgeMap, int width, int height, int transparency, bool[]? selectionMask = null)
    {
        // Zero or negative transparency leaves the buffer untouched.
        if (transparency <= 0) return;

        bool hasMask = selectionMask != null;
        // Alpha is 255 scaled by the remaining opacity in integer maths: transparency 30 gives
        // 255*70/100 = 178, and 100 gives 0.
        byte alpha = (byte)(255 * (100 - transparency) / 100);
        int n = width * height;
        for (int i = 0; i < n; i++)
        {
            // Pixels outside the selection keep their original alpha, so the selection limits the
            // fade to its own area.
            if (hasMask && !selectionMask![i]) continue;
            // Edge pixels keep the opaque alpha the compositor gave them.
            if (!edgeMap[i])
                output[i * 4 + 3] = alpha;
        }
    }

    /// <summary>
    /// Composites all enabled analysis layers together on top of the original or custom bg.
    /// </summary>
    private byte[] CompositeAllLayers(byte[] rgba, int width, int height, bool[]? selectionMask, byte? bgR = null, byte? bgG = null, byte? bgB = null)
    {
        int n = width * height;
        // A background is used only when bgR is given, and then bgG and bgB must also be given,
        // because their Value is read without a check; the only caller shown passes all three.
        bool hasBackground = bgR != null;
        bool hasMask = selectionMask != null;

        var output = new byte[rgba.Length];

        // With a background the source image is discarded entirely and only layer colours are
        // drawn over a flat opaque fill.
        if (hasBackground)
        {
            byte R = bgR!.Value, G = bgG!.Value, B = bgB!.Value;
            for (int i = 0; i < n; i++)
            {
                int idx = i * 4;
                output[idx] = R;
                output[idx + 1] = G;
                output[idx + 2] = B;
                output[idx + 3] = 255;
            }
        }
        else
        {
            // Without a background the image is copied, and a nonzero Transparency fades every
            // pixel uniformly, edges included; both callers in this file set Transparency to 0
            // before calling.
            Array.Copy(rgba, output, rgba.Length);
            if (Transparency > 0)
            {
                byte alpha = (byte)(255 * (100 - Transparency) / 100);
                for (int i = 0; i < n; i++)
                    output[i * 4 + 3] = alpha;
            }
        }

        // Luminance uses the BT.709 weights; it is computed only when some layer is on and feeds
        // the anti-aliased branches, which work from their own gradients.
        float[]? gray = null;
        if (LineDetectEnabled || CannyEdgeDetectEnabled || ContourFinderEnabled || SkeletonizeEnabled)
        {
            gray = new float[n];
            for (int i = 0; i < n; i++)
            {
                int idx = i * 4;
                gray[i] = 0.2126f * rgba[idx] +
                          0.7152f * rgba[idx + 1] +
                          0.0722f * rgba[idx + 2];
            }
        }

        // Layers are painted in a fixed order (Sobel, Canny, contour, skeleton), so where two
        // layers mark the same pixel the later colour wins.
        if (LineDetectEnabled && gray != null)
        {
            // The boolean map is used only by the hard-edged branch; the anti-aliased branch below
            // recomputes the gradient itself, so noise removal has no effect on it.
            bool[] sobelMap = SobelEdgeMap(rgba, width, height, LineDetectSensitivity, LineDetectAntiAlias, LineDetectNoiseRemoval, selectionMask, out float _);
            var (sR, sG, sB) = ParseHexColor(LineDetectColor);

            // The anti-aliased branch blends the layer colour in by gradient strength instead of
            // setting whole pixels.
            if (LineDetectAntiAlias > 0)
            {
                var gradMag = new float[n];
                float maxGradMag = 0f;
                // Border rows and columns are skipped because the 3x3 kernel needs every
                // neighbour; their magnitude stays 0.
                for (int y = 1; y < height - 1; y++)
                {
                    for (int x = 1; x < width - 1; x++)
                    {
                        int idx = y * width + x;
                        if (hasMask && !selectionMask![idx]) continue;
                        float tl = gray[(y - 1) * width + (x - 1)];
                        float tc = gray[(y - 1) * width + x];
                        float tr = gray[(y - 1) * width + (x + 1)];
                        float ml = gray[y * width + (x - 1)];
                        float mr = gray[y * width + (x + 1)];
                        float bl = gray[(y + 1) * width + (x - 1)];
                        float bc = gray[(y + 1) * width + x];
                        float br = gray[(y + 1) * width + (x + 1)];
                        // These are the standard Sobel kernels for horizontal and vertical change.
                        float gx = -tl + tr - 2f * ml + 2f * mr - bl + br;
                        float gy = -tl - 2f * tc - tr + bl + 2f * bc + br;
                        float mag = MathF.Sqrt(gx * gx + gy * gy);
                        gradMag[idx] = mag;
                        if (mag > maxGradMag) maxGradMag = mag;
                    }
                }

                // Example: sensitivity 50 gives a threshold of 127.5, and anti-alias 2 gives a
                // range of 51, so blending runs from 102 to 153.
                float threshold = (100 - LineDetectSensitivity) / 100f * 255f;
                float aaRange = LineDetectAntiAlias * 25.5f;
                for (int y = 1; y < height - 1; y++)
                {
                    for (int x = 1; x < width - 1; x++)
                    {
                        int idx = y * width + x;
                        if (hasMask && !selectionMask![idx]) continue;
                        // Magnitudes are normalised to the strongest gradient in the selected
                        // area, so the threshold is relative to the image; a flat image with a
                        // maximum of 0 maps everything to 0.
                        float mag = maxGradMag > 0 ? gradMag[idx] / maxGradMag * 255f : 0f;
                        float lo = threshold - aaRange * 0.5f;
                        float hi = threshold + aaRange * 0.5f;
                        // At or below the lower bound nothing is painted, which also keeps t from
                        // being negative.
                        if (mag <= lo) continue;
                        // Example: with lo 102 and hi 153 a magnitude of 127.5 gives t = 0.5, and
                        // smoothstep then gives a blend of 0.5, so the pixel moves halfway to the
                        // layer colour.
                        float t = (mag - lo) / (hi - lo);
                        if (t > 1f) t = 1f;
                        // The smoothstep curve 3t^2 - 2t^3 eases in and out, so blending is gentle
                        // near both ends of the range.
                        float blend = t * t * (3f - 2f * t);
                        // Negligible blends are skipped, so those pixels keep their colour and
                        // alpha.
                        if (blend > 0.001f)
                        {
                            int outIdx = idx * 4;
                            // Each channel is interpolated linearly toward the layer colour, and
                            // the byte cast truncates; alpha is forced to 255 so edges stay opaque
                            // even when the image below has faded.
                            output[outIdx] = (byte)(output[outIdx] + (sR - output[outIdx]) * blend);
                            output[outIdx + 1] = (byte)(output[outIdx + 1] + (sG - output[outIdx + 1]) * blend);
                            output[outIdx + 2] = (byte)(output[outIdx + 2] + (sB - output[outIdx + 2]) * blend);
                            output[outIdx + 3] = 255;
                        }
                    }
                }
            }
            else
            {
                // The hard-edged branch paints every pixel in the detector's map with the exact
                // layer colour at full opacity.
                for (int i = 0; i < n; i++)
                {
                    if (sobelMap[i])
                    {
                        int outIdx = i * 4;
                        output[outIdx] = sR;
                        output[outIdx + 1] = sG;
                        output[outIdx + 2] = sB;
                        output[outIdx + 3] = 255;
                    }
                }
            }
        }

        // Canny paints over whatever Sobel drew, so its colour wins on shared pixels.
        if (CannyEdgeDetectEnabled && gray != null)
        {
            // maxGradMag is taken from the detector's out parameter; the anti-aliased branch below
            // uses its own maximum, maxMag.
            bool[] cannyMap = CannyEdgeMap(rgba, width, height, CannyEdgeDetectSigma,
                CannyEdgeDetectLowThreshold, CannyEdgeDetectHighThreshold, out float maxGradMag, CannyEdgeDetectAntiAlias, selectionMask);
            var (cR, cG, cB) = ParseHexColor(CannyEdgeDetectColor);

            // The anti-aliased Canny view uses a plain Sobel gradient of the unblurred luminance,
            // scaled by the high threshold, rather than the hysteresis result in cannyMap.
            if (CannyEdgeDetectAntiAlias > 0)
            {
                var gradMag = new float[n];
                float maxMag = 0f;
                for (int y = 1; y < height - 1; y++)
                {
                    for (int x = 1; x < width - 1; x++)
                    {
                        int idx = y * width + x;
                        if (hasMask && !selectionMask![idx]) continue;
                        float tl = gray[(y - 1) * width + (x - 1)];
                        float tc = gray[(y - 1) * width + x];
                        float tr = gray[(y - 1) * width + (x + 1)];
                        float ml = gray[y * width + (x - 1)];
                        float mr = gray[y * width + (x + 1)];
                        float bl = gray[(y + 1) * width + (x - 1)];
                        float bc = gray[(y + 1) * width + x];
                        float br = gray[(y + 1) * width + (x + 1)];
                        float gx = -tl + tr - 2f * ml + 2f * mr - bl + br;
                        float gy = -tl - 2f * tc - tr + bl + 2f * bc + br;
                        float mag = MathF.Sqrt(gx * gx + gy * gy);
                        gradMag[idx] = mag;
                        if (mag > maxMag) maxMag = mag;
                    }
                }
                // Example: high threshold 50 gives 127.5; with anti-alias 4 the range is 102, so
                // blending runs from 76.5 to 178.5.
                float threshold = CannyEdgeDetectHighThreshold / 100f * 255f;
                float aaRange = CannyEdgeDetectAntiAlias * 25.5f;
                for (int y = 1; y < height - 1; y++)
                {
                    for (int x = 1; x < width - 1; x++)
                    {
                        int idx = y * width + x;
                        if (hasMask && !selectionMask![idx]) continue;
                        float mag = maxMag > 0 ? gradMag[idx] / maxMag * 255f : 0f;
                        float lo = threshold - aaRange * 0.5f;
                        float hi = threshold + aaRange * 0.5f;
                        if (mag <= lo) continue;
                        float t = (mag - lo) / (hi - lo);
                        if (t > 1f) t = 1f;
                        // The same smoothstep as the Sobel branch is used, so equal settings give
                        // equal softness.
                        float blend = t * t * (3f - 2f * t);
                        if (blend > 0.001f)
                        {
                            int outIdx = idx * 4;
                            output[outIdx] = (byte)(output[outIdx] + (cR - output[outIdx]) * blend);
                            output[outIdx + 1] = (byte)(output[outIdx + 1] + (cG - output[outIdx + 1]) * blend);
                            output[outIdx + 2] = (byte)(output[outIdx + 2] + (cB - output[outIdx + 2]) * blend);
                            output[outIdx + 3] = 255;
                        }
                    }
                }
            }
            else
            {
                // The hard-edged branch paints exactly the pixels that survived hysteresis.
                for (int i = 0; i < n; i++)
                {
                    if (cannyMap[i])
                    {
                        int outIdx = i * 4;
                        output[outIdx] = cR;
                        output[outIdx + 1] = cG;
                        output[outIdx + 2] = cB;
                        output[outIdx + 3] = 255;
                    }
                }
            }
        }

        // The contour layer compares brightness against a level instead of measuring gradient, so
        // it outlines regions on either side of ContourFinderThreshold.
        if (ContourFinderEnabled && gray != null)
        {
            bool[] contourMap = ContourEdgeMap(rgba, width, height, ContourFinderThreshold, ContourFinderAntiAlias, ContourFinderLineWidth, selectionMask);
            var (cR, cG, cB) = ParseHexColor(ContourFinderColor);

            // The anti-aliased contour paints pixels whose 3x3 average luminance lies near the
            // threshold, stronger the closer it is; the traced contour map is not used in this
            // branch.
            if (ContourFinderAntiAlias > 0)
            {
                // The range is on the 0–255 luminance scale at 2.55 per unit, so anti-alias 10
                // allows a distance up to 25.5.
                float aaRange = ContourFinderAntiAlias * 2.55f;
                float threshold = ContourFinderThreshold;
                for (int y = 1; y < height - 1; y++)
                {
                    for (int x = 1; x < width - 1; x++)
                    {
                        int idx = y * width + x;
                        if (hasMask && !selectionMask![idx]) continue;
                        float avg = (gray[(y - 1) * width + (x - 1)] + gray[(y - 1) * width + x] + gray[(y - 1) * width + (x + 1)] +
                                     gray[y * width + (x - 1)] + gray[idx] + gray[y * width + (x + 1)] +
                                     gray[(y + 1) * width + (x - 1)] + gray[(y + 1) * width + x] + gray[(y + 1) * width + (x + 1)]) / 9f;
                        // Example: threshold 128 with an average of 140 gives a distance of 12, so
                        // t = 1 - 12/25.5 ≈ 0.53.
                        float dist = MathF.Abs(avg - threshold);
                        if (dist >= aaRange) continue;
                        float t = 1f - Math.Clamp(dist / aaRange, 0f, 1f);
                        // The quintic smootherstep 6t^5 - 15t^4 + 10t^3 turns t ≈ 0.53 into a
                        // blend of about 0.55, and t = 1 exactly on the threshold gives a full
                        // blend.
                        float blend = t * t * t * (t * (t * 6f - 15f) + 10f);
                        if (blend > 0.001f)
                        {
                            int outIdx = idx * 4;
                            output[outIdx] = (byte)(output[outIdx] + (cR - output[outIdx]) * blend);
                            output[outIdx + 1] = (byte)(output[outIdx + 1] + (cG - output[outIdx + 1]) * blend);
                            output[outIdx + 2] = (byte)(output[outIdx + 2] + (cB - output[outIdx + 2]) * blend);
                            output[outIdx + 3] = 255;
                        }
                    }
                }
            }
            else
            {
                // The hard-edged branch paints the traced line pixels, widened by
                // ContourFinderLineWidth.
                for (int i = 0; i < n; i++)
                {
                    if (contourMap[i])
                    {
                        int outIdx = i * 4;
                        output[outIdx] = cR;
                        output[outIdx + 1] = cG;
                        output[outIdx + 2] = cB;
                        output[outIdx + 3] = 255;
                    }
                }
            }
        }

        // The skeleton has no anti-aliased form and is painted last, so its colour wins over every
        // other layer on shared pixels.
        if (SkeletonizeEnabled && gray != null)
        {
            bool[] skelMap = SkeletonEdgeMap(rgba, width, height, SkeletonizeThreshold, selectionMask);
            var (skR, skG, skB) = ParseHexColor(SkeletonizeColor);
            for (int i = 0; i < n; i++)
            {
                if (skelMap[i])
                {
                    int outIdx = i * 4;
                    output[outIdx] = skR;
                    output[outIdx + 1] = skG;
                    output[outIdx + 2] = skB;
                    output[outIdx + 3] = 255;
                }
            }
        }

        return output;
    }

    /// <summary>
    /// Parses a hex color string like "#RRGGBB" or "#RGB" into (R, G, B) bytes.
    /// </summary>
    private static (byte R, byte G, byte B) ParseHexColor(string hex)
    {
        // Null falls back to white, and the leading '#' is optional.
        string h = (hex ?? "#FFFFFF").TrimStart('#');
        // The three-digit form doubles each digit, so "#0F8" becomes "00FF88", which gives (0,
        // 255, 136).
        if (h.Length == 3) h = $"{h[0]}{h[0]}{h[1]}{h[1]}{h[2]}{h[2]}";
        // Strings shorter than six digits give white; longer ones use only the first six, so any
        // trailing alpha pair is ignored. Non-hex characters make Convert.ToByte throw
        // FormatException.
        if (h.Length < 6) return (255, 255, 255);
        return (
            Convert.ToByte(h.Substring(0, 2), 16),
            Convert.ToByte(h.Substring(2, 2), 16),
            Convert.ToByte(h.Substring(4, 2), 16));
    }

    #endregion CPU Rendering

    #region Blueprint Export

    /// <summary>
    /// Generates a black background with all analysis layers rendered as white edges.
    /// Temporarily overrides colors and forces transparency to 0.
    /// </summary>
    private byte[] GenerateBlueprintPixels()
    {
        // An empty array tells callers there is nothing to export.
        if (_originalPixels == null || _imageWidth == 0 || _imageHeight == 0)
            return Array.Empty<byte>();

        // CompositeAllLayers reads the parameter properties directly, so the colours and
        // transparency are swapped and then restored; the swap is synchronous, so no render can
        // observe the temporary values.
        var savedLine = LineDetectColor;
        var savedEdge = CannyEdgeDetectColor;
        var savedContour = ContourFinderColor;
        var savedSkel = SkeletonizeColor;
        var savedTransparency = Transparency;

        LineDetectColor = "#FFFFFF";
        CannyEdgeDetectColor = "#FFFFFF";
        ContourFinderColor = "#FFFFFF";
        SkeletonizeColor = "#FFFFFF";
        Transparency = 0;

        // A black background replaces the image, leaving white wherever any enabled layer draws;
        // anti-aliased layers produce grey steps rather than pure white.
        var pixels = CompositeAllLayers(_originalPixels, _imageWidth, _imageHeight, _selectionMask, 0, 0, 0);

        LineDetectColor = savedLine;
        CannyEdgeDetectColor = savedEdge;
        ContourFinderColor = savedContour;
        SkeletonizeColor = savedSkel;
        Transparency = savedTransparency;

        return pixels;
    }

    /// <summary>
    /// Exports the analysis as a black background with white edge outlines.
    /// </summary>
    private async Task ExportBlueprint()
    {
        // Both the export and the snapshot derive from the same blueprint pixels.
        var pixels = GenerateBlueprintPixels();
        // Nothing happens without an image or before the bridge is ready.
        if (pixels.Length == 0 || _bridge == null) return;

        var dataUrl = await _bridge.InvokeAsync<string>("call", _element, "renderToDataUrl",
            JsonSerializer.Serialize(new object[] { pixels, _imageWidth, _imageHeight }));
        if (!string.IsNullOrEmpty(dataUrl))
        {
            // The file name of the download is fixed.
            await _bridge.InvokeVoidAsync("call", _element, "downloadDataUrl",
                JsonSerializer.Serialize(new object[] { dataUrl!, "analysis-blueprint.png" }));

            // The snapshot is named after the active pattern, or "Blueprint" when none is active,
            // so the host receives the same image it just downloaded.
            var name = _savedPatterns.FirstOrDefault(p => p.IsActive)?.Name ?? "Blueprint";
            await FirePatternSnapshot(name);
        }
    }

    #endregion Blueprint Export

    #region Pattern Management

    /// <summary>
    /// Saves the current process configuration as a named pattern.
    /// </summary>
    private async Task SavePattern()
    {
        // The counter moves first, so a name is consumed even if the snapshot request below fails.
        _patternCounter++;
        string? snapshot = null;
        // The snapshot is best effort: any exception from the bridge leaves it null and the
        // pattern is still saved.
        try
        {
            if (_bridge != null)
                snapshot = await _bridge.InvokeAsync<string>("call", _element, "getSnapshotDataUrl", null);
        }
        catch { }
        // Every parameter is copied by value; ToList gives the pattern its own list of selection
        // points, so later lasso edits do not change it.
        var pattern = new SavedPattern
        {
            Name = $"Pattern {_patternCounter}",
            ImageSrc = Src,
            Transparency = Transparency,
            LineDetectEnabled = LineDetectEnabled,
            LineDetectSensitivity = LineDetectSensitivity,
            LineDetectColor = LineDetectColor,
            LineDetectAntiAlias = LineDetectAntiAlias,
            LineDetectNoiseRemoval = LineDetectNoiseRemoval,
            CannyEdgeDetectEnabled = CannyEdgeDetectEnabled,
            CannyEdgeDetectSigma = CannyEdgeDetectSigma,
            CannyEdgeDetectLowThreshold = CannyEdgeDetectLowThreshold,
            CannyEdgeDetectHighThreshold = CannyEdgeDetectHighThreshold,
            CannyEdgeDetectColor = CannyEdgeDetectColor,
            CannyEdgeDetectAntiAlias = CannyEdgeDetectAntiAlias,
            ContourFinderEnabled = ContourFinderEnabled,
            ContourFinderThreshold = ContourFinderThreshold,
            ContourFinderColor = ContourFinderColor,
            ContourFinderAntiAlias = ContourFinderAntiAlias,
            ContourFinderLineWidth = ContourFinderLineWidth,
            SkeletonizeEnabled = SkeletonizeEnabled,
            SkeletonizeThreshold = SkeletonizeThreshold,
            SkeletonizeColor = SkeletonizeColor,
            SelectionPoints = _selectionPoints?.ToList(),
            SnapshotDataUrl = snapshot,
            IsActive = true
        };

        // Only one pattern is active at a time, and the new one becomes that pattern.
        foreach (var p in _savedPatterns)
            p.IsActive = false;

        _savedPatterns.Add(pattern);

        // The snapshot callback fires after the pattern is added, with the pattern's generated
        // name.
        await FirePatternSnapshot(pattern.Name);
    }

    /// <summary>
    /// Toggles a pattern's active state and re-processes.
    /// </summary>
    private async Task TogglePattern(SavedPattern pattern)
    {
        // Deactivating shows the original pixels without analysis; the parameters keep the
        // pattern's values, and _loadedPattern stops holding them because OnParametersSetAsync
        // checks IsActive.
        if (pattern.IsActive)
        {
            pattern.IsActive = false;
            if (_originalPixels != null)
                await PushAnalysis(new { composited = new { pixels = _originalPixels, width = _imageWidth, height = _imageHeight } });
        }
        else
        {
            // Activating one pattern deactivates all the others first.
            foreach (var p in _savedPatterns)
                p.IsActive = false;

            pattern.IsActive = true;
            await LoadPattern(pattern);
        }
    }

    /// <summary>
    /// Loads a saved pattern's configuration quickly.
    /// </summary>
    private async Task LoadPattern(SavedPattern pattern)
    {
        // The source is compared before ApplyPatternSettings overwrites Src.
        var newSrc = pattern.ImageSrc != _loadedSrc;
        // The parent's values are captured only when no pattern is already held, so switching from
        // one pattern to another still compares against what the parent originally passed.
        if (_loadedPattern == null)
            _parentValuesAtLoad = SettingValues();
        _loadedPattern = pattern;
        ApplyPatternSettings(pattern);
        // LoadImage only sends the request; when a new source loads, HandleImageLoaded renders
        // again once its pixels arrive.
        if (newSrc)
            await LoadImage();

        // The pattern's list is copied, so edits to the selection do not change the saved pattern.
        _selectionPoints = pattern.SelectionPoints?.ToList();

        // A selection is restored only with at least three points, matching HandleLassoComplete;
        // otherwise any current selection is dropped.
        if (_selectionPoints != null && _selectionPoints.Count >= 3)
        {
            GenerateSelectionMask();
            await PushAnalysis(new
            {
                selection = _selectionPoints.Select(p => new { x = p.X, y = p.Y }).ToArray()
            });
        }
        else
        {
            _selectionMask = null;
            await PushAnalysis(new { selection = (object?)null });
        }

        // This renders with the pattern's settings on the pixels currently held.
        await ProcessAndRender();
    }

    /// <summary>
    /// The pattern whose settings are pinned against parent renders; null when none is.
    /// </summary>
    private SavedPattern? _loadedPattern;
    /// <summary>
    /// What SettingValues returned just before the first pattern was applied, which is what the
    /// parent was passing at that time.
    /// </summary>
    private object?[]? _parentValuesAtLoad;

    /// <summary>
    /// Boxed values are compared through SequenceEqual with their own Equals, so equal ints, floats
    /// and strings match; the order and members must match ApplyPatternSettings and the capture in
    /// LoadPattern.
    /// </summary>
    private object?[] SettingValues() =>
    [
        Src, Transparency, LineDetectEnabled, LineDetectSensitivity, LineDetectColor, LineDetectAntiAlias, LineDetectNoiseRemoval,
        CannyEdgeDetectEnabled, CannyEdgeDetectSigma, CannyEdgeDetectLowThreshold, CannyEdgeDetectHighThreshold, CannyEdgeDetectColor,
        CannyEdgeDetectAntiAlias, ContourFinderEnabled, ContourFinderThreshold, ContourFinderColor, ContourFinderAntiAlias,
        ContourFinderLineWidth, SkeletonizeEnabled, SkeletonizeThreshold, SkeletonizeColor
    ];

    /// <summary>
    /// Writes a pattern's source and settings over the parameters. OnParametersSetAsync writes them again after a
    /// parent render that changed none of them, so such a render does not undo the pattern.
    /// </summary>
    private void ApplyPatternSettings(SavedPattern pattern)
    {
        // Parameter properties are written directly, so the component renders the pattern until
        // the parent supplies a value of its own.
        Src = pattern.ImageSrc;
        Transparency = pattern.Transparency;
        LineDetectEnabled = pattern.LineDetectEnabled;
        LineDetectSensitivity = pattern.LineDetectSensitivity;
        LineDetectColor = pattern.LineDetectColor;
        LineDetectAntiAlias = pattern.LineDetectAntiAlias;
        LineDetectNoiseRemoval = pattern.LineDetectNoiseRemoval;
        CannyEdgeDetectEnabled = pattern.CannyEdgeDetectEnabled;
        CannyEdgeDetectSigma = pattern.CannyEdgeDetectSigma;
        CannyEdgeDetectLowThreshold = pattern.CannyEdgeDetectLowThreshold;
        CannyEdgeDetectHighThreshold = pattern.CannyEdgeDetectHighThreshold;
        CannyEdgeDetectColor = pattern.CannyEdgeDetectColor;
        CannyEdgeDetectAntiAlias = pattern.CannyEdgeDetectAntiAlias;
        ContourFinderEnabled = pattern.ContourFinderEnabled;
        ContourFinderThreshold = pattern.ContourFinderThreshold;
        ContourFinderColor = pattern.ContourFinderColor;
        ContourFinderAntiAlias = pattern.ContourFinderAntiAlias;
        ContourFinderLineWidth = pattern.ContourFinderLineWidth;
        SkeletonizeEnabled = pattern.SkeletonizeEnabled;
        SkeletonizeThreshold = pattern.SkeletonizeThreshold;
        SkeletonizeColor = pattern.SkeletonizeColor;
    }

    /// <summary>
    /// Removes a saved pattern.
    /// </summary>
    private async Task RemovePattern(SavedPattern pattern)
    {
        // Removing the active pattern also restores the plain image view; the parameters keep
        // whatever values they hold.
        if (pattern.IsActive && _originalPixels != null)
            await PushAnalysis(new { composited = new { pixels = _originalPixels, width = _imageWidth, height = _imageHeight } });
        // The name is taken before removal so the host can clean up anything stored under it.
        var name = pattern.Name;
        _savedPatterns.Remove(pattern);
        if (OnPatternRemoved.HasDelegate)
            await OnPatternRemoved.InvokeAsync(name);
    }

    /// <summary>
    /// Tooltip listing the pattern's features in fixed order; Sobel and Canny with 40% transparency
    /// and a selection give "Sobel, Canny, Transp 40%, Lasso", and a pattern with none of these
    /// gives an empty string.
    /// </summary>
    private static string GetPatternTooltip(SavedPattern pattern)
    {
        var parts = new List<string>();
        if (pattern.LineDetectEnabled) parts.Add("Sobel");
        if (pattern.CannyEdgeDetectEnabled) parts.Add("Canny");
        if (pattern.ContourFinderEnabled) parts.Add("Contour");
        if (pattern.SkeletonizeEnabled) parts.Add("Skeleton");
        if (pattern.Transparency > 0) parts.Add($"Transp {pattern.Transparency}%");
        // Any stored selection counts here, whatever its point count.
        if (pattern.SelectionPoints != null) parts.Add("Lasso");
        return string.Join(", ", parts);
    }

    #endregion Pattern Management

    #region Lifecycle

    /// <inheritdoc/>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // When disabled, none of the element, the controls or the buttons are produced; only the
        // style block at the end is emitted.
        if (Enabled)
        {
            __builder.OpenElement(0, "rennedex-image-analysis");
            __builder.AddAttribute(1, "id", _elementId);
            __builder.AddAttribute(2, "class", CssClass);
            __builder.AddAttribute(3, "style", Style);
            __builder.AddAttribute(4, "width", Width);
            __builder.AddAttribute(5, "height", Height);
            // Boolean attributes: an empty string makes the attribute present and null leaves it
            // out.
            __builder.AddAttribute(6, "full-screen", FullScreen ? "" : null);
            __builder.AddAttribute(7, "lasso", _lassoDrawing ? "" : null);
            // The captured reference becomes usable only after this render completes, which is why
            // the bridge is set up in OnAfterRenderAsync.
            __builder.AddElementReferenceCapture(8, __value => { _element = __value; });
            __builder.CloseElement();
            if (ChildContent != null)
            {
                __builder.OpenElement(9, "div");
                __builder.AddAttribute(10, "class", "rennedex-ia-controls");
                __builder.AddContent(11, ChildContent);
                __builder.CloseElement();
            }
            // The built-in lasso toolbar is hidden when the host drives these actions through the
            // public methods.
            if (!ExternalButtonControls)
            {
                __builder.OpenElement(12, "div");
                __builder.AddAttribute(13, "class", "rennedex-ia-lasso-toolbar");
                __builder.OpenElement(14, "button");
                __builder.AddAttribute(15, "class", "rennedex-ia-btn rennedex-ia-btn-lasso " + (_lassoDrawing ? "rennedex-ia-btn-lasso-drawing" : ""));
                __builder.AddAttribute(16, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleLassoSelection));
                // Labels are localised through L, with English fallbacks.
                __builder.AddContent(17, _lassoDrawing ? L("ImageAnalysis_CancelLasso", "Cancel...") : L("ImageAnalysis_SelectArea", "Select Area"));
                __builder.CloseElement();
                // The clear button appears only while a selection exists.
                if (_selectionPoints != null)
                {
                    __builder.OpenElement(18, "button");
                    __builder.AddAttribute(19, "class", "rennedex-ia-btn rennedex-ia-btn-lasso-clear");
                    __builder.AddAttribute(20, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ClearSelection));
                    __builder.AddContent(21, L("ImageAnalysis_ClearSelection", "Clear Selection"));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            // Save, export and the pattern list show only while at least one layer is enabled, and
            // only if ShowPatterns is set.
            if (ShowPatterns && AnyLayerEnabled())
            {
                if (!ExternalButtonControls)
                {
                    __builder.OpenElement(22, "div");
                    __builder.AddAttribute(23, "class", "rennedex-ia-pattern-actions");
                    __builder.OpenElement(24, "button");
                    __builder.AddAttribute(25, "class", "rennedex-ia-btn rennedex-ia-btn-save");
                    __builder.AddAttribute(26, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SavePattern));
                    __builder.AddContent(27, L("ImageAnalysis_SavePattern", "Save Pattern"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(28, "\n            ");
                    __builder.OpenElement(29, "button");
                    __builder.AddAttribute(30, "class", "rennedex-ia-btn rennedex-ia-btn-export");
                    __builder.AddAttribute(31, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExportBlueprint));
                    __builder.AddContent(32, L("ImageAnalysis_ExportBlueprint", "Export Blueprint"));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // The list renders only when at least one pattern has been saved.
                if (_savedPatterns.Count > 0)
                {
                    __builder.OpenElement(33, "div");
                    __builder.AddAttribute(34, "class", "rennedex-ia-patterns");
                    foreach (var patInit in _savedPatterns)
                    {
                        // A per-iteration copy is captured by the click lambdas below, so each
                        // button acts on its own pattern.
                        var pat = patInit;
                        __builder.OpenElement(35, "div");
                        __builder.AddAttribute(36, "class", "rennedex-ia-pattern-group");
                        __builder.OpenElement(37, "button");
                        __builder.AddAttribute(38, "class", "rennedex-ia-pattern-btn " + (pat.IsActive ? "rennedex-ia-pattern-active" : ""));
                        // Clicking a pattern name toggles it between active and inactive.
                        __builder.AddAttribute(39, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => TogglePattern(pat)));
                        __builder.AddAttribute(40, "title", GetPatternTooltip(pat));
                        __builder.AddContent(41, pat.Name);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(42, "\n                    ");
                        __builder.OpenElement(43, "button");
                        __builder.AddAttribute(44, "class", "rennedex-ia-pattern-remove " + (pat.IsActive ? "rennedex-ia-pattern-active" : ""));
                        // The remove button beside each name deletes that pattern.
                        __builder.AddAttribute(45, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RemovePattern(pat)));
                        __builder.AddAttribute(46, "title", L("ImageAnalysis_RemovePattern", "Remove pattern"));
                        __builder.AddMarkupContent(47, "\n                        &times;\n                    ");
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
            }
        }
        // Scoped styles for the Blazor-side buttons and pattern list; this block is emitted even
        // when Enabled is false.
        __builder.AddMarkupContent(48, "<style>\n    /* Only the Blazor-master chrome (controls/lasso buttons/pattern list) is\n       styled here; the element-built surface + fullscreen toolbar are styled by\n       the un-scoped core CSS (powertools/core/src/styles/rennedex-image-analysis.css). */\n    .rennedex-ia-controls {\n        padding: 0.5rem 0;\n    }\n\n    .rennedex-ia-lasso-toolbar {\n        margin-bottom: 0.5rem;\n        display: flex;\n        gap: 0.5rem;\n        align-items: center;\n    }\n\n    .rennedex-ia-btn {\n        padding: 0.3rem 0.75rem;\n        border: 1px solid #6c757d;\n        border-radius: 4px;\n        background: transparent;\n        color: inherit;\n        cursor: pointer;\n        font-size: 0.85rem;\n    }\n\n    .rennedex-ia-btn:hover {\n        background: rgba(255, 255, 255, 0.1);\n    }\n\n    .rennedex-ia-btn-lasso {\n        border-color: #FFC107;\n        color: #FFC107;\n    }\n\n    .rennedex-ia-btn-lasso:hover {\n        background: #FFC107;\n        color: #000;\n    }\n\n    .rennedex-ia-btn-lasso-drawing {\n        background: #FFC107;\n        color: #000;\n    }\n\n    .rennedex-ia-btn-lasso-clear {\n        border-color: #dc3545;\n        color: #dc3545;\n    }\n\n    .rennedex-ia-btn-lasso-clear:hover {\n        background: #dc3545;\n        color: #fff;\n    }\n\n    .rennedex-ia-pattern-actions {\n        margin-top: 0.5rem;\n        display: flex;\n        gap: 0.5rem;\n    }\n\n    .rennedex-ia-btn-save {\n        border-color: #0d6efd;\n        color: #0d6efd;\n    }\n\n    .rennedex-ia-btn-save:hover {\n        background: #0d6efd;\n        color: #fff;\n    }\n\n    .rennedex-ia-btn-export {\n        border-color: #6c757d;\n        color: #6c757d;\n    }\n\n    .rennedex-ia-btn-export:hover {\n        background: #6c757d;\n        color: #fff;\n    }\n\n    .rennedex-ia-patterns {\n        margin-top: 0.5rem;\n        display: flex;\n        flex-wrap: wrap;\n        gap: 0.4rem;\n    }\n\n    .rennedex-ia-pattern-group {\n        display: inline-flex;\n        border-radius: 4px;\n        overflow: hidden;\n        border: 1px solid #6c757d;\n    }\n\n    .rennedex-ia-pattern-btn {\n        padding: 0.25rem 0.6rem;\n        border: none;\n        background: transparent;\n        color: inherit;\n        cursor: pointer;\n        font-size: 0.8rem;\n    }\n\n    .rennedex-ia-pattern-btn:hover {\n        background: rgba(255, 255, 255, 0.1);\n    }\n\n    .rennedex-ia-pattern-btn.rennedex-ia-pattern-active {\n        background: #198754;\n        color: #fff;\n    }\n\n    .rennedex-ia-pattern-remove {\n        padding: 0.25rem 0.5rem;\n        border: none;\n        border-left: 1px solid #6c757d;\n        background: transparent;\n        color: inherit;\n        cursor: pointer;\n        font-size: 0.85rem;\n    }\n\n    .rennedex-ia-pattern-remove:hover {\n        background: rgba(220, 53, 69, 0.2);\n    }\n\n    .rennedex-ia-pattern-remove.rennedex-ia-pattern-active {\n        background: #198754;\n        color: #fff;\n        border-left-color: rgba(255, 255, 255, 0.3);\n    }\n</style>");
    }

    /// <summary>
    /// Cascaded app state — used to localize this component's user-facing labels.
    /// </summary>
    [CascadingParameter]
    public RennedexRootComponentBase? RennedexAppState { get; set; }

    /// <summary>
    /// Cascaded culture-text switcher. Used to localize labels at render time.
    /// </summary>
    [CascadingParameter]
    public RennedexCultureState? CultureState { get; set; }

    /// <summary>
    /// Resolves the localized value for <paramref name="key"/>, or the provided
    /// fallback when no translation has been registered for the active culture.
    /// </summary>
    private string L(string key, string fallback) =>
        CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

    /// <inheritdoc/>
    protected override void OnInitialized()
    {
        // Re-render labels when the app's active culture changes mid-session.
        if (RennedexAppState != null)
            RennedexAppState.CultureChanged += OnCultureChanged;
    }

    /// <summary>
    /// InvokeAsync moves the rerender onto the renderer's context, since the culture event may be
    /// raised from elsewhere.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Source image URL. Required — pipeline does nothing without it.
    /// </summary>
    [Parameter] public string Src { get; set; } = string.Empty;

    /// <summary>
    /// Optional — percentage width or CSS size string.
    /// </summary>
    [Parameter] public string? Width { get; set; }

    /// <summary>
    /// Optional — percentage height or CSS size string.
    /// </summary>
    [Parameter] public string? Height { get; set; }

    /// <summary>
    /// 0 = fully visible, 100 = non-edge areas fully transparent.
    /// </summary>
    [Parameter] public int Transparency { get; set; } = 0;

    #region Sobel / Line Detect Layer

    /// <summary>
    /// Enable Sobel edge detection.
    /// </summary>
    [Parameter] public bool LineDetectEnabled { get; set; } = false;

    /// <summary>
    /// Sensitivity percentage (0-100). Higher = more edges.
    /// </summary>
    [Parameter] public int LineDetectSensitivity { get; set; } = 50;

    /// <summary>
    /// Edge highlight color as hex string.
    /// </summary>
    [Parameter] public string LineDetectColor { get; set; } = "#90EE90";

    /// <summary>
    /// Anti-aliasing percentage (0-100). Smooths edges.
    /// </summary>
    [Parameter] public int LineDetectAntiAlias { get; set; } = 0;

    /// <summary>
    /// Noise removal percentage (0-100). Higher = more features removed.
    /// </summary>
    [Parameter] public int LineDetectNoiseRemoval { get; set; } = 0;

    #endregion Sobel / Line Detect Layer

    #region Canny Layer

    /// <summary>
    /// Enable Canny edge detection.
    /// </summary>
    [Parameter] public bool CannyEdgeDetectEnabled { get; set; } = false;

    /// <summary>
    /// Gaussian blur sigma for noise reduction.
    /// 0.5-3.0 typical. Lower finds thin edges, higher filters texture.
    /// </summary>
    [Parameter] public float CannyEdgeDetectSigma { get; set; } = 1.4f;

    /// <summary>
    /// Weak edge threshold percentage of max gradient (0-100).
    /// </summary>
    [Parameter] public int CannyEdgeDetectLowThreshold { get; set; } = 20;

    /// <summary>
    /// Strong edge threshold percentage of max gradient (0-100).
    /// </summary>
    [Parameter] public int CannyEdgeDetectHighThreshold { get; set; } = 50;

    /// <summary>
    /// Edge highlight color as hex string.
    /// </summary>
    [Parameter] public string CannyEdgeDetectColor { get; set; } = "#00CED1";

    /// <summary>
    /// Anti-aliasing percentage (0-100).
    /// </summary>
    [Parameter] public int CannyEdgeDetectAntiAlias { get; set; } = 0;

    #endregion Canny Layer

    #region Contour Layer

    /// <summary>
    /// Highlight major contour outlines/regions.
    /// </summary>
    [Parameter] public bool ContourFinderEnabled { get; set; } = false;

    /// <summary>
    /// Brightness cutoff for contour boundaries (0-255).
    /// </summary>
    [Parameter] public int ContourFinderThreshold { get; set; } = 128;

    /// <summary>
    /// Contour highlight color as hex string.
    /// </summary>
    [Parameter] public string ContourFinderColor { get; set; } = "#FFD700";

    /// <summary>
    /// Anti-aliasing percentage (0-100).
    /// </summary>
    [Parameter] public int ContourFinderAntiAlias { get; set; } = 0;

    /// <summary>
    /// Line width of contour edges (1-5 pixels).
    /// </summary>
    [Parameter] public int ContourFinderLineWidth { get; set; } = 1;

    #endregion Contour Layer

    #region Skeleton Layer

    /// <summary>
    /// Reduce features to single-pixel wide skeleton.
    /// </summary>
    [Parameter] public bool SkeletonizeEnabled { get; set; } = false;

    /// <summary>
    /// Minimum brightness required to maintain skeleton (0-100 percent).
    /// </summary>
    [Parameter] public int SkeletonizeThreshold { get; set; } = 50;

    /// <summary>
    /// Skeleton line color as hex string.
    /// </summary>
    [Parameter] public string SkeletonizeColor { get; set; } = "#FF6347";

    #endregion Skeleton Layer

    /// <summary>
    /// When false, the analysis element and its controls are not rendered.
    /// </summary>
    [Parameter] public bool Enabled { get; set; } = true;

    /// <summary>
    /// Hides the built-in buttons so they can be driven from outside the component.
    /// </summary>
    [Parameter] public bool ExternalButtonControls { get; set; } = false;

    /// <summary>
    /// Show the saved pattern list below the drawing area.
    /// Set to false to manage pattern UI externally.
    /// Defaults to true.
    /// </summary>
    [Parameter] public bool ShowPatterns { get; set; } = true;

    /// <summary>
    /// Sets the element's full-screen attribute.
    /// </summary>
    [Parameter] public bool FullScreen { get; set; } = false;

    /// <summary>
    /// Wraps registered button or content as a child control.
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Adds a custom CSS class to the element.
    /// </summary>
    [Parameter] public string? CssClass { get; set; }

    /// <summary>
    /// Adds an inline CSS style to the element.
    /// </summary>
    [Parameter] public string? Style { get; set; }

    /// <summary>
    /// Called when a pattern is saved, with a data URL of a black background
    /// composite. White = any active layer. Use for persisting pattern images.
    /// </summary>
    [Parameter] public EventCallback<AnalysisPatternSnapshotData> OnPatternSnapshot { get; set; }

    /// <summary>
    /// Called when a pattern is removed from the list by the user.
    /// Use to clean up persisted pattern images.
    /// </summary>
    [Parameter] public EventCallback<string> OnPatternRemoved { get; set; }

    #endregion Lifecycle

    #region Event Handlers

    /// <summary>
    /// Checks whether any analysis layer is enabled.
    /// </summary>
    private bool AnyLayerEnabled() =>
        LineDetectEnabled || CannyEdgeDetectEnabled || ContourFinderEnabled || SkeletonizeEnabled;

    /// <summary>
    /// Checks whether ANY parameter changed since last snapshot.
    /// </summary>
    private bool AnyParameterChanged()
    {
        // Colours are compared as exact strings, so "#fff" against "#FFFFFF" counts as a change,
        // and the sigma float is compared exactly.
        return Transparency != _prevTransparency ||
               LineDetectEnabled != _prevLineDetectEnabled ||
               LineDetectSensitivity != _prevLineDetectSensitivity ||
               LineDetectColor != _prevLineDetectColor ||
               LineDetectAntiAlias != _prevLineDetectAntiAlias ||
               LineDetectNoiseRemoval != _prevLineDetectNoiseRemoval ||
               CannyEdgeDetectEnabled != _prevCannyEdgeDetectEnabled ||
               CannyEdgeDetectSigma != _prevCannyEdgeDetectSigma ||
               CannyEdgeDetectLowThreshold != _prevCannyEdgeDetectLowThreshold ||
               CannyEdgeDetectHighThreshold != _prevCannyEdgeDetectHighThreshold ||
               CannyEdgeDetectColor != _prevCannyEdgeDetectColor ||
               CannyEdgeDetectAntiAlias != _prevCannyEdgeDetectAntiAlias ||
               ContourFinderEnabled != _prevContourFinderEnabled ||
               ContourFinderThreshold != _prevContourFinderThreshold ||
               ContourFinderColor != _prevContourFinderColor ||
               ContourFinderAntiAlias != _prevContourFinderAntiAlias ||
               ContourFinderLineWidth != _prevContourFinderLineWidth ||
               SkeletonizeEnabled != _prevSkeletonizeEnabled ||
               SkeletonizeThreshold != _prevSkeletonizeThreshold ||
               SkeletonizeColor != _prevSkeletonizeColor;
    }

    /// <summary>
    /// Checks whether any parameter besides Transparency changed.
    /// </summary>
    private bool AnyNonTransparencyParameterChanged()
    {
        // Used with the transparency check to choose the fast path that only reapplies alpha.
        return LineDetectEnabled != _prevLineDetectEnabled ||
               LineDetectSensitivity != _prevLineDetectSensitivity ||
               LineDetectColor != _prevLineDetectColor ||
               LineDetectAntiAlias != _prevLineDetectAntiAlias ||
               LineDetectNoiseRemoval != _prevLineDetectNoiseRemoval ||
               CannyEdgeDetectEnabled != _prevCannyEdgeDetectEnabled ||
               CannyEdgeDetectSigma != _prevCannyEdgeDetectSigma ||
               CannyEdgeDetectLowThreshold != _prevCannyEdgeDetectLowThreshold ||
               CannyEdgeDetectHighThreshold != _prevCannyEdgeDetectHighThreshold ||
               CannyEdgeDetectColor != _prevCannyEdgeDetectColor ||
               CannyEdgeDetectAntiAlias != _prevCannyEdgeDetectAntiAlias ||
               ContourFinderEnabled != _prevContourFinderEnabled ||
               ContourFinderThreshold != _prevContourFinderThreshold ||
               ContourFinderColor != _prevContourFinderColor ||
               ContourFinderAntiAlias != _prevContourFinderAntiAlias ||
               ContourFinderLineWidth != _prevContourFinderLineWidth ||
               SkeletonizeEnabled != _prevSkeletonizeEnabled ||
               SkeletonizeThreshold != _prevSkeletonizeThreshold ||
               SkeletonizeColor != _prevSkeletonizeColor;
    }

    /// <summary>
    /// Called after first render — initializes the Blazor-master JS wiring:
    /// ensures the regenerated core module (which registers the element), grabs
    /// the per-element bridge, and attaches the "image loaded" listener. All
    /// rendering happens in the shared UI-free surface.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Setup runs only once per component.
        if (!firstRender) return;

        // Any failure during setup leaves _coreReady false, so parameter updates then stay idle.
        try
        {
            // The bridge module is imported through JavaScript isolation and is specific to this
            // component instance.
            var module = await JSRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
            _bridge = module;
            // ensureCore runs before any listener is attached.
            await _bridge.InvokeVoidAsync("ensureCore");
            _dotNetRef = DotNetObjectReference.Create(this);

            // nameof keeps the callback names in step with the JSInvokable methods if they are
            // renamed.
            _imageLoadedHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                "listen", _element, "rennedex:image-loaded", _dotNetRef, nameof(HandleImageLoaded));
            _lassoHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                "listen", _element, "rennedex:lasso-complete", _dotNetRef, nameof(HandleLassoComplete));
            _fullScreenHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                "listen", _element, "rennedex:fullscreen-changed", _dotNetRef, nameof(HandleFullScreenChanged));
            // The flags are set before the WebGL probe, so OnParametersSetAsync can run during the
            // await that follows.
            _coreReady = true;
            _firstRenderComplete = true;
            // The WebGL probe runs once; its answer fixes the render path for this instance.
            var gl = await _bridge.InvokeAsync<bool>("call", _element, "isWebGLSupported", null);
            _webglAvailable = gl;

            // The first load happens here, because LoadImage needs the bridge created just above.
            if (!string.IsNullOrEmpty(Src))
                await LoadImage();
        }
        catch
        {
            // JS isolation unavailable
        }
    }

    /// <summary>
    /// Re-renders when parameters change. Parameter updates after first render
    /// go here.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Nothing happens until setup completes; the first LoadImage covers parameters received
        // earlier.
        if (!_firstRenderComplete || !_coreReady) return;
        // A loaded pattern's settings are written back while the parent passes the values it passed when the pattern
        // was loaded; a value of the parent's own ends the pattern's hold.
        if (_loadedPattern is { IsActive: true } && SettingValues().SequenceEqual(_parentValuesAtLoad!))
            ApplyPatternSettings(_loadedPattern);
        else
            _loadedPattern = null;
        // A new source triggers a reload, and rendering then waits for HandleImageLoaded; the
        // branches below run only when the loaded source still matches and pixels exist.
        if (!string.IsNullOrEmpty(Src) && Src != _loadedSrc)
        {
            await LoadImage();
        }
        else if (Src == _loadedSrc && _originalPixels != null && AnyParameterChanged())
        {
            // The fast path needs every other parameter unchanged and both CPU caches present; the
            // WebGL path never fills the caches, so it always takes the full render.
            if (Transparency != _prevTransparency && !AnyNonTransparencyParameterChanged() &&
                _cachedCompositedPixels != null && _cachedCombinedEdgeMap != null)
            {
                await ApplyTransparencyAndRender();
            }
            else
            {
                await ProcessAndRender();
            }
        }
    }

    /// <summary>
    /// Loads and displays the source image on the canvas, then runs analysis.
    /// </summary>
    private async Task LoadImage()
    {
        // Without a bridge there is nowhere to send the source.
        if (_bridge == null) return;
        // The new image has to be uploaded again on the next WebGL render.
        _baseImageUploaded = false;
        _isProcessing = true;
        // The rerender reflects the processing state before waiting on JavaScript.
        StateHasChanged();

        // JavaScript loads the source and answers with the image-loaded event, which reaches
        // HandleImageLoaded.
        await PushAnalysis(new { src = Src });
    }

    /// <summary>
    /// Called by JS when the shared surface finishes loading the image. Payload is
    /// { width, height, pixels } (RGBA array). Runs the analysis pipeline from the
    /// pixels, then renders via the bridge.
    /// </summary>
    [JSInvokable]
    public async Task HandleImageLoaded(JsonElement detail)
    {
        // The finally block clears the processing flag even on early returns or exceptions from
        // parsing or rendering.
        try
        {
            // Malformed payloads are dropped, and _loadedSrc stays unchanged.
            if (detail.ValueKind != JsonValueKind.Object) return;
            if (!detail.TryGetProperty("width", out var widthEl) || !detail.TryGetProperty("height", out var heightEl)) return;
            if (!detail.TryGetProperty("pixels", out var pixelsEl) || pixelsEl.ValueKind != JsonValueKind.Array) return;

            // The size is stored before the mask is rebuilt, because GenerateSelectionMask sizes
            // the mask from these fields.
            _imageWidth = widthEl.GetInt32();
            _imageHeight = heightEl.GetInt32();
            // The kept selection is rebuilt for the new size, because every detector indexes the
            // mask per pixel.
            GenerateSelectionMask();
            // The source is marked loaded before the pixels are copied, so a later parameter pass
            // compares against it.
            _loadedSrc = Src;

            // Each JSON number becomes one byte, in order; the array is expected to hold width *
            // height * 4 RGBA values.
            var arr = new byte[pixelsEl.GetArrayLength()];
            int i = 0;
            foreach (var b in pixelsEl.EnumerateArray())
                arr[i++] = (byte)b.GetInt32();
            _originalPixels = arr;

            // Rendering happens here, so a reload renders only after the new pixels are in place.
            await ProcessAndRender();
        }
        finally
        {
            _isProcessing = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Sends analysis data to the JS transform via the per-element bridge.
    /// </summary>
    private async Task PushAnalysis(object analysis)
    {
        // Calls made before setup or after disposal are dropped.
        if (_bridge == null) return;
        // The payload is wrapped as {"analysis": ...} and sent as a JSON string; byte arrays
        // inside are written as base64 strings.
        var detail = JsonSerializer.Serialize(new { analysis });
        await _bridge.InvokeVoidAsync("setProps", _element, detail);
    }

    /// <summary>
    /// Unsubscribes from culture changes, releases cached buffers and disposes
    /// the JS listeners, bridge and .NET reference.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Unsubscribing stops the cascaded state from calling back into this component.
        if (RennedexAppState != null)
            RennedexAppState.CultureChanged -= OnCultureChanged;

        // The large buffers are released so they do not stay reachable through the component.
        _originalPixels = null;
        _cachedCompositedPixels = null;
        _cachedCombinedEdgeMap = null;
        _selectionMask = null;

        // Listeners are detached before the bridge is disposed, because detaching uses the bridge.
        await DisposeListenerAsync(_imageLoadedHandle);
        await DisposeListenerAsync(_lassoHandle);
        await DisposeListenerAsync(_fullScreenHandle);
        _imageLoadedHandle = _lassoHandle = _fullScreenHandle = null;

        // Errors from a lost connection or an already-torn-down runtime are ignored, since the
        // bridge is gone in either case.
        try
        {
            if (_bridge != null)
                await _bridge.DisposeAsync();
        }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
        catch (InvalidOperationException) { }
        _bridge = null;

        // The .NET reference is released last, after nothing on the JavaScript side can still use
        // it.
        _dotNetRef?.Dispose();
        _dotNetRef = null;
    }

    /// <summary>
    /// Detaches a JS event listener and disposes its handle, ignoring a lost connection.
    /// </summary>
    private async Task DisposeListenerAsync(IJSObjectReference? handle)
    {
        // A null handle means that listener was never attached.
        if (handle == null) return;
        try
        {
            // JavaScript is asked to remove the listener before the handle itself is released.
            if (_bridge != null)
                await _bridge.InvokeVoidAsync("dispose", handle);
            await handle.DisposeAsync();
        }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
        catch (InvalidOperationException) { }
    }

    #endregion Event Handlers

    #region Public API

    /// <summary>
    /// Toggles the area selection, as the built-in "Select Area" button does.
    /// </summary>
    public Task SelectAreaAsync() => ToggleLassoSelection();

    /// <summary>
    /// Clears the current area selection.
    /// </summary>
    public Task ClearSelectionAsync() => ClearSelection();

    /// <summary>
    /// Saves the current configuration as a new pattern.
    /// </summary>
    public Task SavePatternAsync() => SavePattern();

    /// <summary>
    /// Exports the analysis as a black and white blueprint image.
    /// </summary>
    public Task ExportBlueprintAsync() => ExportBlueprint();

    /// <summary>
    /// Fires <see cref="OnPatternSnapshot"/> with a composite snapshot under the given name.
    /// </summary>
    public Task CompositeSnapshotAsync(string name = "Snapshot") => FirePatternSnapshot(name);

    #endregion Public API

    #region JS Interop / Core

    /// <summary>
    /// Detects simple straight-line edges using Sobel gradient.
    /// Returns a bool[] where true = edge detected.
    /// When noiseRemoval > 0, connected edge groups smaller than a size derived
    /// from the image dimensions are removed.
    /// </summary>
    internal static bool[] SobelEdgeMap(byte[] rgba, int width, int height,
        int sensitivity, int antiAlias, int noiseRemoval,
        bool[]? selectionMask, out float maxMagnitude)
    {
        // Luminance covers the whole image; the mask limits only where gradients and edges are
        // computed.
        bool hasMask = selectionMask != null;

        var gray = new float[width * height];
        for (int i = 0; i < width * height; i++)
        {
            int idx = i * 4;
            // BT.709 luma weights turn RGB into one brightness value from 0 to 255.
            gray[i] = 0.2126f * rgba[idx] + 0.7152f * rgba[idx + 1] + 0.0722f * rgba[idx + 2];
        }

        var gradMag = new float[width * height];
        float maxMag = 0f;

        // Border pixels are skipped because the kernel needs all eight neighbours, so they are
        // never edges.
        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                int idx = y * width + x;
                // Pixels outside the selection keep zero magnitude and also do not count toward
                // the maximum.
                if (hasMask && !selectionMask![idx]) continue;

                float tl = gray[(y - 1) * width + (x - 1)];
                float tc = gray[(y - 1) * width + x];
                float tr = gray[(y - 1) * width + (x + 1)];
                float ml = gray[y * width + (x - 1)];
                float mr = gray[y * width + (x + 1)];
                float bl = gray[(y + 1) * width + (x - 1)];
                float bc = gray[(y + 1) * width + x];
                float br = gray[(y + 1) * width + (x + 1)];

                float gx = -tl + tr - 2 * ml + 2 * mr - bl + br;
                float gy = -tl - 2 * tc - tr + bl + 2 * bc + br;
                float mag = MathF.Sqrt(gx * gx + gy * gy);
                gradMag[idx] = mag;
                if (mag > maxMag) maxMag = mag;
            }
        }

        // The raw maximum is reported so the WebGL path can normalise with the same value.
        maxMagnitude = maxMag;
        // Higher sensitivity lowers the threshold: 80 gives 51, and 100 gives 0, which marks every
        // interior selected pixel because every normalised magnitude is at least 0.
        float threshold = (100f - sensitivity) / 100f * 255f;
        var edges = new bool[width * height];

        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                int idx = y * width + x;
                if (hasMask && !selectionMask![idx]) continue;
                // Normalising to the strongest gradient makes the threshold relative to the image;
                // a flat area with a maximum of 0 maps to 0.
                float normMag = maxMag > 0 ? gradMag[idx] / maxMag * 255f : 0f;
                edges[idx] = normMag >= threshold;
            }
        }

        if (noiseRemoval > 0)
        {
            // Union-find over pixel indices groups connected edge pixels so small groups can be
            // dropped.
            var parent = new int[width * height];
            var ufRank = new int[width * height];

            // Path halving points each visited node at its grandparent, keeping later lookups
            // short.
            int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
            // Union by rank attaches the shallower tree under the deeper one, and ranks grow only
            // on ties.
            void Union(int a, int b)
            {
                int ra = Find(a), rb = Find(b);
                if (ra == rb) return;
                if (ufRank[ra] < ufRank[rb]) parent[ra] = rb;
                else if (ufRank[ra] > ufRank[rb]) parent[rb] = ra;
                else { parent[rb] = ra; ufRank[ra]++; }
            }

            for (int i = 0; i < parent.Length; i++) parent[i] = i;

            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 1; x < width - 1; x++)
                {
                    int idx = y * width + x;
                    if (!edges[idx]) continue;
                    // Only left and upper neighbours are joined, so connectivity is four-way and
                    // pixels touching only diagonally form separate groups.
                    if (x > 1 && edges[idx - 1]) Union(idx, idx - 1);
                    if (y > 1 && edges[(y - 1) * width + x]) Union(idx, (y - 1) * width + x);
                }
            }

            // Each group's size is counted under its root index.
            var componentSize = new Dictionary<int, int>();
            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 1; x < width - 1; x++)
                {
                    int idx = y * width + x;
                    if (!edges[idx]) continue;
                    int root = Find(idx);
                    componentSize.TryGetValue(root, out int sz);
                    componentSize[root] = sz + 1;
                }
            }

            // The minimum size grows with image size and noiseRemoval: a 400x400 image gives
            // avgDim 4, and noiseRemoval 50 gives 2 + 50*4*0.5 = 102, so groups under 102 pixels
            // are cleared.
            float avgDim = MathF.Sqrt(width * height) / 100f;
            int minSize = (int)(2f + noiseRemoval * avgDim * 0.5f);

            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 1; x < width - 1; x++)
                {
                    int idx = y * width + x;
                    if (!edges[idx]) continue;
                    int root = Find(idx);
                    // Every pixel of an undersized group is cleared, and larger groups are kept
                    // whole.
                    if (componentSize[root] < minSize)
                        edges[idx] = false;
                }
            }
        }

        return edges;
    }

    /// <summary>
    /// Detects edges using the full Canny algorithm:
    /// 1) Convert to grayscale
    /// 2) Apply Gaussian blur (separable, noise reduction)
    /// 3) Compute gradient magnitude and direction via Sobel
    /// 4) Non-maximum suppression (thin edges to 1px)
    /// 5) Double thresholding with hysteresis (edge linking)
    /// </summary>
    internal static bool[] CannyEdgeMap(
        byte[] rgba, int width, int height,
        float sigma, int lowThreshold, int highThreshold, out float maxMagnitude,
        int antiAlias = 0, bool[]? selectionMask = null)
    {
        // The out value is assigned first so every path returns one, even before the real maximum
        // is known.
        maxMagnitude = 0;

        bool hasMask = selectionMask != null;
        int n = width * height;

        // A high threshold below the low one is raised to match it, so there are no weak-only
        // bands.
        if (highThreshold < lowThreshold) highThreshold = lowThreshold;

        var gray = new float[n];
        for (int i = 0; i < n; i++)
        {
            int idx = i * 4;
            gray[i] = 0.2126f * rgba[idx] +
                      0.7152f * rgba[idx + 1] +
                      0.0722f * rgba[idx + 2];
        }

        // The kernel radius is ceil(3 * sigma): sigma 1.4 gives radius 5 and 11 taps.
        int k = (int)MathF.Ceiling(3 * sigma);
        int kernelSize = 2 * k + 1;
        var gauss = new float[kernelSize];
        float gaussSum = 0f;
        for (int i = 0; i < kernelSize; i++)
        {
            float x = i - k;
            // The weights are normalised to sum to 1, so blurring keeps overall brightness.
            gauss[i] = MathF.Exp(-(x * x) / (2 * sigma * sigma));
            gaussSum += gauss[i];
        }
        for (int i = 0; i < kernelSize; i++)
            gauss[i] /= gaussSum;

        // The blur is separable, horizontal then vertical, and clamping repeats edge pixels
        // instead of reading outside the image.
        var blurredH = new float[n];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                float sum = 0f;
                for (int kx = -k; kx <= k; kx++)
                {
                    int nx = Math.Clamp(x + kx, 0, width - 1);
                    sum += gray[y * width + nx] * gauss[kx + k];
                }
                blurredH[y * width + x] = sum;
            }
        }

        var blurred = new float[n];
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                float sum = 0f;
                for (int ky = -k; ky <= k; ky++)
                {
                    int ny = Math.Clamp(y + ky, 0, height - 1);
                    sum += blurredH[ny * width + x] * gauss[ky + k];
                }
                blurred[y * width + x] = sum;
            }
        }

        var gradMag = new float[n];
        var gradDir = new float[n];
        float maxMag = 0f;

        // The Sobel gradient runs on the blurred image; the direction from Atan2 drives the
        // thinning step.
        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                int idx = y * width + x;
                if (hasMask && !selectionMask![idx]) continue;

                float tl = blurred[(y - 1) * width + (x - 1)];
                float tc = blurred[(y - 1) * width + x];
                float tr = blurred[(y - 1) * width + (x + 1)];
                float ml = blurred[y * width + (x - 1)];
                float mr = blurred[y * width + (x + 1)];
                float bl = blurred[(y + 1) * width + (x - 1)];
                float bc = blurred[(y + 1) * width + x];
                float br = blurred[(y + 1) * width + (x + 1)];

                float gx = -tl + tr - 2 * ml + 2 * mr - bl + br;
                float gy = -tl - 2 * tc - tr + bl + 2 * bc + br;
                float mag = MathF.Sqrt(gx * gx + gy * gy);
                gradMag[idx] = mag;
                gradDir[idx] = MathF.Atan2(gy, gx);
                if (mag > maxMag) maxMag = mag;
            }
        }

        maxMagnitude = maxMag;
        var suppressed = new float[n];

        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                int idx = y * width + x;
                if (hasMask && !selectionMask![idx]) continue;

                float mag = gradMag[idx];
                // Zero-magnitude pixels, and those outside the selection, stay suppressed.
                if (mag == 0) continue;

                float angle = gradDir[idx];
                // The direction is folded into [0, π), because a gradient and its opposite compare
                // the same pair of neighbours.
                if (angle < 0) angle += MathF.PI;

                float neighbour1, neighbour2;
                // Angles near 0 or π compare the left and right neighbours, and the three later
                // branches cover the diagonals and the vertical in 45-degree sectors.
                if (angle < MathF.PI / 8 || angle >= 7 * MathF.PI / 8)
                {
                    neighbour1 = gradMag[y * width + (x - 1)];
                    neighbour2 = gradMag[y * width + (x + 1)];
                }
                else if (angle < 3 * MathF.PI / 8)
                {
                    neighbour1 = gradMag[(y - 1) * width + (x - 1)];
                    neighbour2 = gradMag[(y + 1) * width + (x + 1)];
                }
                else if (angle < 5 * MathF.PI / 8)
                {
                    neighbour1 = gradMag[(y - 1) * width + x];
                    neighbour2 = gradMag[(y + 1) * width + x];
                }
                else
                {
                    neighbour1 = gradMag[(y - 1) * width + (x + 1)];
                    neighbour2 = gradMag[(y + 1) * width + (x - 1)];
                }

                // A pixel survives only if it is at least as strong as both neighbours along the
                // gradient; ties survive too, so plateaus can stay wider than one pixel.
                suppressed[idx] = (mag >= neighbour1 && mag >= neighbour2) ? mag : 0f;
            }
        }

        // The thresholds are percentages of the strongest gradient: a maximum of 400 with low 20
        // and high 50 gives 80 and 200.
        float low = maxMag > 0 ? lowThreshold / 100f * maxMag : 0f;
        float high = maxMag > 0 ? highThreshold / 100f * maxMag : 0f;

        // Each pixel is marked 0 for none, 1 for weak or 2 for strong.
        var state = new byte[n];
        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                int idx = y * width + x;
                if (hasMask && !selectionMask![idx]) continue;
                float mag = suppressed[idx];
                if (mag >= high)
                    state[idx] = 2;
                else if (mag >= low)
                    state[idx] = 1;
            }
        }

        // A breadth-first pass from all strong pixels promotes 8-connected weak neighbours; each
        // weak pixel is promoted and queued once, and weak pixels that cannot be reached are
        // dropped.
        var queue = new Queue<int>();
        for (int i = 0; i < n; i++)
        {
            if (state[i] == 2) queue.Enqueue(i);
        }

        while (queue.Count > 0)
        {
            int idx = queue.Dequeue();
            int y = idx / width;
            int x = idx % width;

            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0) continue;
                    int ny = y + dy, nx = x + dx;
                    // Neighbours off the image are skipped; border pixels are state 0 anyway.
                    if (ny < 0 || ny >= height || nx < 0 || nx >= width) continue;
                    int nIdx = ny * width + nx;
                    if (state[nIdx] == 1)
                    {
                        state[nIdx] = 2;
                        queue.Enqueue(nIdx);
                    }
                }
            }
        }

        var edges = new bool[n];
        for (int i = 0; i < n; i++)
        {
            edges[i] = state[i] == 2;
        }

        return edges;
    }

    /// <summary>
    /// Detects major contour outlines/regions by applying a brightness threshold
    /// and extracting the boundary between above-threshold and below-threshold regions
    /// using a marching-squares boundary tracer.
    /// </summary>
    internal static bool[] ContourEdgeMap(byte[] rgba, int width, int height,
        int threshold, int antiAlias = 0, int lineWidth = 1,
        bool[]? selectionMask = null)
    {
        int n = width * height;

        var gray = new float[n];
        for (int i = 0; i < n; i++)
        {
            int idx = i * 4;
            gray[i] = 0.2126f * rgba[idx] +
                      0.7152f * rgba[idx + 1] +
                      0.0722f * rgba[idx + 2];
        }

        // The threshold is on the raw 0–255 luminance scale, so 128 treats a luminance of 127.9 as
        // dark.
        var binary = new bool[n];
        for (int i = 0; i < n; i++)
            binary[i] = gray[i] >= threshold;

        var edges = new bool[n];
        bool hasMask = selectionMask != null;

        // Each step examines one 2x2 cell whose corners form a 4-bit index: top-left 8, top-right
        // 4, bottom-right 2, bottom-left 1.
        for (int y = 0; y < height - 1; y++)
        {
            for (int x = 0; x < width - 1; x++)
            {
                int tl = y * width + x;
                int tr = y * width + (x + 1);
                int br = (y + 1) * width + (x + 1);
                int bl = (y + 1) * width + x;

                // A cell is skipped only when all four corners are outside the selection;
                // DrawLineEdgeOnly still clips each drawn pixel to the mask.
                if (hasMask && !selectionMask![tl] && !selectionMask[tr] && !selectionMask[br] && !selectionMask[bl]) continue;

                int cell = 0;
                if (binary[tl]) cell |= 8;
                if (binary[tr]) cell |= 4;
                if (binary[br]) cell |= 2;
                if (binary[bl]) cell |= 1;
                // A cell that is all light or all dark has no boundary through it.
                if (cell == 0 || cell == 15) continue;

                float vTL = gray[tl], vTR = gray[tr], vBR = gray[br], vBL = gray[bl];

                // Boundary crossings are interpolated along each side: top and bottom are x
                // positions on rows y and y+1, and right and left are y positions on columns x+1
                // and x. Example: top-left 100 and top-right 200 with threshold 128 put the top
                // crossing at x + 0.28.
                float top = x + ContourSafeLerp(vTL, vTR, threshold);
                float rightY = y;
                float rightX = x + 1;
                float right = y + ContourSafeLerp(vTR, vBR, threshold);
                float bottom = x + ContourSafeLerp(vBL, vBR, threshold);
                float bottomY = y + 1;
                float leftX = x;
                float left = y + ContourSafeLerp(vTL, vBL, threshold);

                // Complementary indices such as 1 and 14 share one segment; the ambiguous cells 5
                // and 10 draw two segments each.
                switch (cell)
                {
                    case 1: case 14:
                        DrawLineEdgeOnly(leftX, left, bottom, bottomY, edges, width, height, lineWidth, hasMask, selectionMask!);
                        break;
                    case 2: case 13:
                        DrawLineEdgeOnly(bottom, bottomY, rightX, right, edges, width, height, lineWidth, hasMask, selectionMask!);
                        break;
                    case 3: case 12:
                        DrawLineEdgeOnly(leftX, left, rightX, right, edges, width, height, lineWidth, hasMask, selectionMask!);
                        break;
                    case 4: case 11:
                        DrawLineEdgeOnly(top, rightY, rightX, right, edges, width, height, lineWidth, hasMask, selectionMask!);
                        break;
                    case 5:
                        DrawLineEdgeOnly(leftX, left, top, rightY, edges, width, height, lineWidth, hasMask, selectionMask!);
                        DrawLineEdgeOnly(bottom, bottomY, rightX, right, edges, width, height, lineWidth, hasMask, selectionMask!);
                        break;
                    case 6: case 9:
                        DrawLineEdgeOnly(top, rightY, bottom, bottomY, edges, width, height, lineWidth, hasMask, selectionMask!);
                        break;
                    case 7: case 8:
                        DrawLineEdgeOnly(top, rightY, leftX, left, edges, width, height, lineWidth, hasMask, selectionMask!);
                        break;
                    case 10:
                        DrawLineEdgeOnly(top, rightY, rightX, right, edges, width, height, lineWidth, hasMask, selectionMask!);
                        DrawLineEdgeOnly(leftX, left, bottom, bottomY, edges, width, height, lineWidth, hasMask, selectionMask!);
                        break;
                }
            }
        }

        return edges;
    }

    /// <summary>
    /// Nearly equal corners would divide by almost zero, so the crossing is placed mid-side;
    /// clamping keeps it inside the cell.
    /// </summary>
    private static float ContourSafeLerp(float v0, float v1, float threshold)
    {
        float diff = v1 - v0;
        if (MathF.Abs(diff) < 0.001f) return 0.5f;
        return Math.Clamp((threshold - v0) / diff, 0f, 1f);
    }

    /// <summary>
    /// Rounds both ends to pixels and walks a Bresenham line, stamping a square brush at each step.
    /// </summary>
    private static void DrawLineEdgeOnly(float fx0, float fy0, float fx1, float fy1,
        bool[] isEdge, int width, int height, int lineWidth, bool hasMask, bool[]? selectionMask)
    {
        int x0 = (int)MathF.Round(fx0);
        int y0 = (int)MathF.Round(fy0);
        int x1 = (int)MathF.Round(fx1);
        int y1 = (int)MathF.Round(fy1);

        // The ends are clamped to the image, so the walk stays inside it.
        x0 = Math.Clamp(x0, 0, width - 1);
        y0 = Math.Clamp(y0, 0, height - 1);
        x1 = Math.Clamp(x1, 0, width - 1);
        y1 = Math.Clamp(y1, 0, height - 1);

        int dx = Math.Abs(x1 - x0), dy = Math.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
        int err = dx - dy;
        // Brush half-width is (lineWidth - 1) / 2: widths 1 and 2 give a single pixel, 3 gives 3x3
        // and 5 gives 5x5, so even widths round down.
        int hw = (lineWidth - 1) / 2;

        int cx = x0, cy = y0;
        while (true)
        {
            for (int dy2 = -hw; dy2 <= hw; dy2++)
            {
                for (int dx2 = -hw; dx2 <= hw; dx2++)
                {
                    int nx = cx + dx2, ny = cy + dy2;
                    if (nx >= 0 && nx < width && ny >= 0 && ny < height)
                    {
                        int idx = ny * width + nx;
                        // Without a mask every pixel of the brush counts; with one, only selected
                        // pixels are marked.
                        if (!hasMask || selectionMask![idx])
                            isEdge[idx] = true;
                    }
                }
            }
            // The end point is drawn before the loop stops.
            if (cx == x1 && cy == y1) break;
            int e2 = 2 * err;
            // A diagonal step fires both error updates.
            if (e2 > -dy) { err -= dy; cx += sx; }
            if (e2 < dx) { err += dx; cy += sy; }
        }
    }

    /// <summary>
    /// Detects and thins features to single-pixel wide lines using
    /// the Zhang-Suen thinning algorithm. Iteratively erodes edge pixels
    /// until each feature is reduced to one pixel wide.
    /// </summary>
    internal static bool[] SkeletonEdgeMap(byte[] rgba, int width, int height,
        int threshold, bool[]? selectionMask = null)
    {
        bool hasMask = selectionMask != null;
        int n = width * height;

        var gray = new float[n];
        for (int i = 0; i < n; i++)
        {
            int idx = i * 4;
            gray[i] = 0.2126f * rgba[idx] +
                      0.7152f * rgba[idx + 1] +
                      0.0722f * rgba[idx + 2];
        }

        // The threshold is a percentage rescaled to luminance, so 50 becomes 127.5; bright areas
        // become the features to thin.
        float actualThreshold = threshold / 100f * 255f;
        var edges = new bool[n];

        // Pixels outside the selection start empty and are never thinned.
        for (int i = 0; i < n; i++)
        {
            if (hasMask && !selectionMask![i]) continue;
            edges[i] = gray[i] >= actualThreshold;
        }

        // Thinning repeats until a full pass of both sub-passes removes nothing.
        bool changed = true;
        while (changed)
        {
            changed = false;
            // Removals are collected and applied after the scan, so every decision in a sub-pass
            // sees the same state.
            var toRemove = new List<int>();

            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 1; x < width - 1; x++)
                {
                    int idx = y * width + x;
                    if (!edges[idx]) continue;
                    if (hasMask && !selectionMask![idx]) continue;

                    // Neighbours are named p2 to p9 clockwise, starting with the one directly
                    // above.
                    bool p2 = edges[(y - 1) * width + x];
                    bool p3 = edges[(y - 1) * width + (x + 1)];
                    bool p4 = edges[y * width + (x + 1)];
                    bool p5 = edges[(y + 1) * width + (x + 1)];
                    bool p6 = edges[(y + 1) * width + x];
                    bool p7 = edges[(y + 1) * width + (x - 1)];
                    bool p8 = edges[y * width + (x - 1)];
                    bool p9 = edges[(y - 1) * width + (x - 1)];

                    int nP = (p2 ? 1 : 0) + (p3 ? 1 : 0) + (p4 ? 1 : 0) + (p5 ? 1 : 0) +
                             (p6 ? 1 : 0) + (p7 ? 1 : 0) + (p8 ? 1 : 0) + (p9 ? 1 : 0);

                    // A pixel is removed when it has 2 to 6 neighbours, so line ends and interior
                    // pixels stay; when there is one empty-to-filled step around it, so removal
                    // cannot split a feature; and when the two neighbour triples are not both set.
                    if (nP >= 2 && nP <= 6 &&
                        CountTransitions(p2, p3, p4, p5, p6, p7, p8, p9) == 1 &&
                        !(p2 & p4 & p6) && !(p4 & p6 & p8))
                    {
                        toRemove.Add(idx);
                    }
                }
            }

            if (toRemove.Count > 0)
            {
                changed = true;
                foreach (var idx in toRemove) edges[idx] = false;
            }

            // The list is reused for the second sub-pass.
            toRemove.Clear();

            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 1; x < width - 1; x++)
                {
                    int idx = y * width + x;
                    if (!edges[idx]) continue;
                    if (hasMask && !selectionMask![idx]) continue;

                    bool p2 = edges[(y - 1) * width + x];
                    bool p3 = edges[(y - 1) * width + (x + 1)];
                    bool p4 = edges[y * width + (x + 1)];
                    bool p5 = edges[(y + 1) * width + (x + 1)];
                    bool p6 = edges[(y + 1) * width + x];
                    bool p7 = edges[(y + 1) * width + (x - 1)];
                    bool p8 = edges[y * width + (x - 1)];
                    bool p9 = edges[(y - 1) * width + (x - 1)];

                    int nP = (p2 ? 1 : 0) + (p3 ? 1 : 0) + (p4 ? 1 : 0) + (p5 ? 1 : 0) +
                             (p6 ? 1 : 0) + (p7 ? 1 : 0) + (p8 ? 1 : 0) + (p9 ? 1 : 0);

                    // The second sub-pass uses the mirrored triples, so erosion alternates between
                    // opposite sides and lines thin toward their middle.
                    if (nP >= 2 && nP <= 6 &&
                        CountTransitions(p2, p3, p4, p5, p6, p7, p8, p9) == 1 &&
                        !(p2 & p4 & p8) && !(p2 & p6 & p8))
                    {
                        toRemove.Add(idx);
                    }
                }
            }

            if (toRemove.Count > 0)
            {
                changed = true;
                foreach (var idx in toRemove) edges[idx] = false;
            }
        }

        return edges;
    }

    /// <summary>
    /// Counts empty-to-filled steps around the ring p2 to p9 and back to p2. With only p2 and p3
    /// set the sole step is p9 to p2, giving 1.
    /// </summary>
    private static int CountTransitions(bool p2, bool p3, bool p4, bool p5, bool p6,
        bool p7, bool p8, bool p9)
    {
        int t = 0;
        if (!p2 && p3) t++;
        if (!p3 && p4) t++;
        if (!p4 && p5) t++;
        if (!p5 && p6) t++;
        if (!p6 && p7) t++;
        if (!p7 && p8) t++;
        if (!p8 && p9) t++;
        if (!p9 && p2) t++;
        return t;
    }

    #endregion JS Interop / Core

    /// <summary>
    /// A saved process configuration: the source image, every layer setting,
    /// the selection and a snapshot of the rendered result.
    /// </summary>
    private class SavedPattern
    {
        /// <summary>
        /// Settings mirror the component parameters one for one; SavePattern fills every field, so
        /// these defaults matter only for instances built elsewhere.
        /// </summary>
        public string Name { get; set; } = "";
        public string ImageSrc { get; set; } = "";
        public int Transparency { get; set; }
        public bool LineDetectEnabled { get; set; }
        public int LineDetectSensitivity { get; set; }
        public string LineDetectColor { get; set; } = "#90EE90";
        public int LineDetectAntiAlias { get; set; }
        public int LineDetectNoiseRemoval { get; set; }
        public bool CannyEdgeDetectEnabled { get; set; }
        public float CannyEdgeDetectSigma { get; set; }
        public int CannyEdgeDetectLowThreshold { get; set; }
        public int CannyEdgeDetectHighThreshold { get; set; }
        public string CannyEdgeDetectColor { get; set; } = "#00CED1";
        public int CannyEdgeDetectAntiAlias { get; set; }
        public bool ContourFinderEnabled { get; set; }
        public int ContourFinderThreshold { get; set; }
        public string ContourFinderColor { get; set; } = "#FFD700";
        public int ContourFinderAntiAlias { get; set; }
        public int ContourFinderLineWidth { get; set; }
        public bool SkeletonizeEnabled { get; set; }
        public int SkeletonizeThreshold { get; set; }
        public string SkeletonizeColor { get; set; } = "#FF6347";
        /// <summary>
        /// Null when the pattern was saved without a selection.
        /// </summary>
        public List<RennedexImageAnalysis.SelectionPoint>? SelectionPoints { get; set; }
        public string? SnapshotDataUrl { get; set; }
        /// <summary>
        /// SavePattern and TogglePattern keep at most one pattern active.
        /// </summary>
        public bool IsActive { get; set; }
    }
}
