/*****************************************************************************/
/*  File: RennedexLoader.razor.cs                                            */
/*  Namespace: Rennedex.PowerTools.Components.Controls                       */
/*                                                                           */
/*  Page loader component with WebGL3D-accelerated shape animations.        */
/*  Automatically falls back to pure CSS/HTML animations on devices         */
/*  without WebGL support.                                                  */
/*                                                                           */
/*  FEATURES:                                                                */
/*  - Full-screen overlay, inline or small loader with configurable shape  */
/*  - WebGL3D rendering path                                                */
/*  - Pure CSS/HTML animation fallback                                      */
/*                                                                           */
/*  USAGE:                                                                   */
/*  <RennedexLoader Shape="RennedexLoaderShape.BreathingCube" IsLoading="true" /> */
/*                                                                           */
/*  Dependencies: rennedexLoader.js, rennedexCoreBridge.js                    */
/*****************************************************************************/

using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System;
using System.Threading.Tasks;

namespace Rennedex.PowerTools.Components.Controls;

/// <summary>
/// Page loader component with WebGL3D/CSS dual-path rendering.
/// Drop into envelope pages, split-screen pages, or anywhere that needs a loading indicator.
/// </summary>
public partial class RennedexLoader : ComponentBase, IAsyncDisposable
{
    // ── Injected Services ──

    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

    // ── Parameters ──

    /// <summary>
    /// The shape to animate.
    /// </summary>
    /// <seealso cref="RennedexLoaderShape"/>
    [Parameter] public RennedexLoaderShape Shape { get; set; }

    /// <summary>
    /// Animation type controlling how the loader is displayed.
    /// FullScreen = fixed overlay, Inline = embedded, Small = compact inline.
    /// </summary>
    /// <seealso cref="RennedexLoaderAnimationType"/>
    [Parameter] public RennedexLoaderAnimationType AnimationType { get; set; } = RennedexLoaderAnimationType.Inline;

    /// <summary>
    /// Whether the loader is visible. Set to false to hide after content loads.
    /// </summary>
    [Parameter] public bool IsLoading { get; set; } = true;

    /// <summary>
    /// Assigns a CallBack to be used when the loader Ended or disabled.
    /// </summary>
    [Parameter] public EventCallback OnLoaderEnded { get; set; }

    /// <summary>
    /// Hex color for the loader (e.g. #667eea).
    /// </summary>
    [Parameter] public string Color { get; set; } = string.Empty;

    /// <summary>
    /// Size in pixels for the loader. Inline mode defaults to 128, full-screen defaults to 192, small to 48.
    /// </summary>
    [Parameter] public int Size { get; set; }

    /// <summary>Additional CSS classes to apply to the container.</summary>
    [Parameter] public string CssClass { get; set; } = string.Empty;

    /// <summary>Inline styles to apply to the container.</summary>
    [Parameter] public string Style { get; set; } = string.Empty;

    // ── Private State ──

    /// <summary>Null until the first parameter set, so only a real true-to-false change counts.</summary>
    private bool? _prevIsLoading;
    /// <summary>
    /// Static, so one result is shared by every loader in the process. null renders the CSS path
    /// until the check runs. A false set by any instance's failure sends all later loaders to CSS.
    /// </summary>
    private static bool? _webGLSupported;         // null = not tested yet
    private IJSObjectReference? _jsModule;
    /// <summary>
    /// A per-instance id lets several loaders on one page each address their own canvas in JS.
    /// </summary>
    private string _canvasId = $"rennedex-loader-{Guid.NewGuid():N}";
    private bool _webGLInitialized;
    private bool _needsWebGLInit;
    /// <summary>Whether the last render drew the canvas rather than the CSS element.</summary>
    private bool _canvasRendered;
    private string _prevColor = string.Empty;
    private RennedexLoaderShape _prevShape;
    private RennedexLoaderAnimationType _prevAnimationType;
    private int _prevSize;

    // Standard attribute-based element render for the CSS path.
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (!IsLoading) return;

        _canvasRendered = UseWebGL;
        if (UseWebGL)
        {
            // Wrap the canvas in overlay / container markup so sizing and
            // positioning are consistent with the CSS loader.
            var size = DisplaySize;
            if (AnimationType == RennedexLoaderAnimationType.FullScreen)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "rennedex-loader-overlay");
                __builder.OpenElement(2, "div");
                __builder.AddAttribute(3, "class", "rennedex-loader-container");
                __builder.AddAttribute(4, "style",
                    $"width:{size}px;height:{size}px;{GetContainerStyle()}");
                __builder.AddContent(5, RenderCanvas());
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(6, "div");
                __builder.AddAttribute(7, "class", "rennedex-loader-container");
                __builder.AddAttribute(8, "style",
                    $"width:{size}px;height:{size}px;{GetContainerStyle()}");
                __builder.AddContent(9, RenderCanvas());
                __builder.CloseElement();
            }
        }
        else
        {
            __builder.OpenElement(10, "rennedex-loader");
            __builder.AddAttribute(11, "shape", ShapeAttribute);
            __builder.AddAttribute(12, "animation-type", AnimationTypeAttribute);
            // Invariant culture keeps the number free of culture-specific formatting.
            __builder.AddAttribute(13, "display-size", DisplaySize.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // A null value makes Blazor omit the attribute rather than emit an empty one.
            __builder.AddAttribute(14, "container-style", string.IsNullOrEmpty(GetContainerStyle()) ? null : GetContainerStyle());
            __builder.AddAttribute(15, "css-class", string.IsNullOrEmpty(CssClass) ? null : CssClass);

            __builder.AddElementReferenceCapture(16, __value => _element = __value);
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// A positive Size is clamped to 20–300: 500 gives 300 and 10 gives 20. Zero or negative uses
    /// the type default.
    /// </summary>
    private int DisplaySize => Size > 0
        ? Math.Clamp(Size, 20, 300)
        : AnimationType switch
        {
            RennedexLoaderAnimationType.FullScreen => 192,
            RennedexLoaderAnimationType.Small => 48,
            _ => 128
        };

    private bool UseWebGL => _webGLSupported == true;

    /// <summary>
    /// Any unlisted shape falls back to "circles".
    /// </summary>
    private string ShapeAttribute => Shape switch
    {
        RennedexLoaderShape.PulsingRing => "pulsing-ring",
        RennedexLoaderShape.BouncingDots => "bouncing-dots",
        RennedexLoaderShape.DnaHelix => "dna-helix",
        RennedexLoaderShape.BreathingCube => "breathing-cube",
        _ => "circles"
    };

    private string AnimationTypeAttribute => AnimationType switch
    {
        RennedexLoaderAnimationType.FullScreen => "full-screen",
        RennedexLoaderAnimationType.Small => "small",
        _ => "inline"
    };

    private bool _coreEnsured = false;
    private IJSObjectReference? _bridge;
    private Microsoft.AspNetCore.Components.ElementReference _element;

    // ── Lifecycle ──

    protected override async Task OnParametersSetAsync()
    {
        // Fires only on a true-to-false change; a loader first given IsLoading=false raises nothing.
        if (_prevIsLoading == true && !IsLoading)
        {
            await OnLoaderEnded.InvokeAsync();
            // The canvas leaves the page with the loader, so the next load initialises a new one.
            if (_webGLInitialized && _jsModule != null)
            {
                try { await _jsModule.InvokeVoidAsync("dispose", _canvasId); } catch { }
            }
            _webGLInitialized = false;
        }
        _prevIsLoading = IsLoading;

        // Animation type change: dispose and re-init at the new size
        if (_webGLInitialized && AnimationType != _prevAnimationType)
        {
            // Previous values are recorded before the dispose call, so a failed dispose is not
            // retried.
            _prevAnimationType = AnimationType;
            _prevSize = DisplaySize;
            _webGLInitialized = false;
            _needsWebGLInit = true;

            if (_jsModule != null)
            {
                try
                {
                    await _jsModule.InvokeVoidAsync("dispose", _canvasId);
                }
                catch { }
            }

            // A new id makes the next render emit a fresh canvas, which the deferred init in
            // OnAfterRenderAsync sets up with the current values. Returning skips resize and
            // update because init already receives them.
            _canvasId = $"rennedex-loader-{Guid.NewGuid():N}";
            return;
        }

        // Size-only change (no type change): resize the existing canvas in place.
        if (_webGLInitialized && _jsModule != null && DisplaySize != _prevSize)
        {
            _prevSize = DisplaySize;
            try
            {
                await _jsModule.InvokeVoidAsync("resize", _canvasId, DisplaySize);
            }
            catch { }
        }

        // Update parameters on already-initialized WebGL3D canvas
        if (_webGLInitialized && _jsModule != null)
        {
            if (Shape != _prevShape || Color != _prevColor)
            {
                // Recorded before the call, so a failed update is not resent until Shape or Color
                // changes again.
                _prevShape = Shape;
                _prevColor = Color;
                try
                {
                    // JS receives the enum member name here, not the kebab-case names used by the
                    // CSS element.
                    await _jsModule.InvokeVoidAsync("update", _canvasId, Shape.ToString(), Color);
                }
                catch { }
            }
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Nothing is rendered while not loading, so there is no element for JS to work on.
        if (!IsLoading)
        {
            return;
        }

        try
        {
            // On the first render while loading, and on the first after a load ended or started
            // late, when no canvas is initialised or waiting for its deferred init.
            if (!_webGLInitialized && !_needsWebGLInit)
            {
                // Import the JS module on first render
                if (_jsModule is null)
                {
                    _jsModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
                        "import",
                        "./_content/Rennedex.PowerTools.Blazor/js/rennedexLoader.js");
                }

                // Check WebGL3D support
                if (!_webGLSupported.HasValue)
                {
                    // The first render drew the CSS element because support was still unknown, so
                    // no canvas exists yet. Re-rendering puts the canvas in the DOM and returning
                    // defers init to the next render.
                    var supported = await _jsModule.InvokeAsync<bool>("checkWebGLSupport");
                    _webGLSupported = supported;
                    if (supported)
                    {
                        _needsWebGLInit = true;
                        StateHasChanged();
                        return;
                    }
                }

                // Another loader may have found support after this one drew the CSS element, so
                // the canvas is rendered first and initialised on the next render.
                if (UseWebGL && !_canvasRendered)
                {
                    _needsWebGLInit = true;
                    StateHasChanged();
                    return;
                }

                // WebGL3D is supported — initialize the 3D canvas
                if (_webGLSupported == true && !_webGLInitialized)
                {
                    _prevShape = Shape;
                    _prevColor = Color;
                    _prevAnimationType = AnimationType;
                    _prevSize = DisplaySize;
                    await _jsModule.InvokeVoidAsync("init", _canvasId, Shape.ToString(), Color, DisplaySize);
                    _webGLInitialized = true;
                }
            }
            // Deferred init: the canvas has been rendered after the support check
            // or an animation type change, so it is in the DOM now.
            else if (_needsWebGLInit && !_webGLInitialized && _jsModule != null)
            {
                _needsWebGLInit = false;
                _prevShape = Shape;
                _prevColor = Color;
                _prevAnimationType = AnimationType;
                _prevSize = DisplaySize;
                await _jsModule.InvokeVoidAsync("init", _canvasId, Shape.ToString(), Color, DisplaySize);
                _webGLInitialized = true;
            }

            // Make sure the CSS loader element is available once it's in the DOM.
            if (!UseWebGL && !_coreEnsured)
            {
                if (_bridge == null)
                {
                    _bridge = await JSRuntime.InvokeAsync<IJSObjectReference>("import",
                        "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                }
                await _bridge.InvokeVoidAsync("ensureCore");
                _coreEnsured = true;
            }
        }
        catch
        {
            // Any failure (import, support check, init or bridge) switches every instance to the
            // CSS path, and a re-render swaps a drawn canvas for the CSS element. When the CSS
            // element is already drawn there is nothing to swap, so a failing bridge is tried
            // again only on the next render instead of in an endless render loop.
            _webGLSupported = false; // Fall back gracefully
            _needsWebGLInit = false;
            if (_canvasRendered) StateHasChanged();
        }
    }

    private string GetContainerStyle()
    {
        var styles = new System.Collections.Generic.List<string>();

        // Style is appended after the colour variable so it can override it. For example, Color
        // "#667eea" and Style "margin:0" give "--isa-loader-color: #667eea; margin:0".
        if (!string.IsNullOrWhiteSpace(Color))
        {
            styles.Add($"--isa-loader-color: {Color}");
        }
        if (!string.IsNullOrWhiteSpace(Style))
        {
            styles.Add(Style);
        }

        return string.Join("; ", styles);
    }

    private RenderFragment RenderCanvas() => builder =>
    {
        // Supersample for retina/4K displays — renders at 2x CSS size then scales down
        const int supersample = 2;
        // For example, DisplaySize 128 gives a 256×256 backing buffer shown at 128px.
        var internalSize = DisplaySize * supersample;
        builder.OpenElement(17, "canvas");
        builder.AddAttribute(18, "id", _canvasId);
        builder.AddAttribute(19, "class", "rennedex-loader-canvas " + CssClass);
        builder.AddAttribute(20, "width", internalSize);
        builder.AddAttribute(21, "height", internalSize);
        builder.AddAttribute(22, "style",
            $"width:{DisplaySize}px;height:{DisplaySize}px;");
        builder.CloseElement();
    };

    // ── IAsyncDisposable ──

    public async ValueTask DisposeAsync()
    {
        // A canvas is disposed only if init completed. The module reference is released afterwards
        // either way.
        if (_webGLInitialized && _jsModule is not null)
        {
            try
            {
                await _jsModule.InvokeVoidAsync("dispose", _canvasId);
            }
            catch { }
        }

        if (_jsModule is not null)
        {
            try
            {
                await _jsModule.DisposeAsync();
            }
            catch { }
        }

        // Dispose the bridge object reference if we grabbed it.
        try
        {
            // Only these JS and interop exceptions are swallowed. Any other exception propagates
            // to the caller.
            if (_bridge != null) await _bridge.DisposeAsync();
        }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
        catch (InvalidOperationException) { }
        _bridge = null;
    }
}
