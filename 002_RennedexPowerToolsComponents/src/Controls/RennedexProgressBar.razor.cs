/*
 * Renders a progress bar whose fill size is Value clamped into Min..Max and converted to a
 * percentage. BuildRenderTree takes one of two outputs: when a non-indeterminate animation other
 * than None or Striped is chosen, it builds a div track with an optional canvas; otherwise it
 * emits a rennedex-progress-bar custom element carrying the state as attributes. After each
 * render, OnAfterRenderAsync does the JS work. On the custom-element path it imports a core bridge
 * and calls ensureCore until that succeeds. On the animation path it imports a progress-bar
 * module, calls initialize with the canvas reference, stores the returned instance id and WebGL
 * flag, and afterwards calls update, re-initializing when the animation kind changes. DisposeAsync
 * drops the culture subscription and releases the JS instance and both modules.
 */
using System.Drawing;
using System.Globalization;
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Controls;

/// <summary>
/// Implements IAsyncDisposable so the JS instance and imported modules acquired in
/// OnAfterRenderAsync can be released when the component is removed.
/// </summary>
public class RennedexProgressBar : ComponentBase, IAsyncDisposable
{
    #region CascadingParameter

    /// <summary>
    /// Supplies T lookups and the CultureChanged event; may be absent, in which case L and
    /// OnInitialized simply skip it.
    /// </summary>
    [CascadingParameter]
    public RennedexRootComponentBase? RennedexAppState { get; set; }

    [CascadingParameter]
    public RennedexCultureState? CultureState { get; set; }

    /// <summary>
    /// A null result from either T moves on to the next source, so the fallback is used when no
    /// source knows the key or none is cascaded.
    /// </summary>
    private string L(string key, string fallback)
    {
        // Prefer ambient culture state when present so the bar
        // re-localises live without owners calling StateHasChanged.
        return CultureState?.T(key)
            ?? RennedexAppState?.T(key)
            ?? fallback;
    }

    #endregion

    #region RennedexProgressBar parameters

    /// <summary>
    /// When false, nothing is rendered, and the after-render step only tears down a running JS
    /// instance.
    /// </summary>
    [Parameter]
    public bool Enabled { get; set; } = true;

    /// <summary>Current progress value.</summary>
    [Parameter]
    public double Value { get; set; }

    /// <summary>Minimum value.</summary>
    [Parameter]
    public double Min { get; set; } = 0;

    /// <summary>Maximum value.</summary>
    [Parameter]
    public double Max { get; set; } = 100;

    /// <summary>Bar fill color. Use System.Drawing.KnownColor (e.g., Color.Red, Color.CadetBlue). Used when ColorHex is not set.</summary>
    [Parameter]
    public KnownColor? Color { get; set; } = null;

    /// <summary>Bar color as hex (#RRGGBB). Default = primary blue (#0d6efd).</summary>
    [Parameter]
    public string ColorHex { get; set; } = "";

    /// <summary>Gradient sweep endpoint color. Progress sweeps from Color(ColorHex) at start to GradientColor at end.</summary>
    [Parameter]
    public KnownColor? GradientColor { get; set; }

    /// <summary>Gradient sweep endpoint as hex (#RRGGBB).</summary>
    [Parameter]
    public string GradientColorHex { get; set; } = "";

    /// <summary>Bar size: small, medium, large.</summary>
    [Parameter]
    public RennedexComponentSize Size { get; set; } = RennedexComponentSize.Medium;

    /// <summary>Animation style: None, Striped, ECGTrace, or Segmented.</summary>
    [Parameter]
    public RennedexProgressBarAnimation Animation { get; set; } = RennedexProgressBarAnimation.None;

    /// <summary>Number of segments for Segmented animation. Default: 10.</summary>
    [Parameter]
    public int SegmentCount { get; set; } = 10;

    /// <summary>Show percentage label. Default: true.</summary>
    [Parameter]
    public bool ShowLabel { get; set; } = true;

    /// <summary>Label text above bar. Default: "Progress".</summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// Only a null Label triggers the localised lookup; an explicit empty string is shown as empty.
    /// </summary>
    private string EffectiveLabel => Label ?? L("Progress_Label", "Progress");

    /// <summary>Label position: above or inside bar.</summary>
    [Parameter]
    public RennedexProgressBarLabelPosition LabelPosition { get; set; } = RennedexProgressBarLabelPosition.Above;

    /// <summary>Value format string. Default: "0". Examples: "0.0", "0.00".</summary>
    [Parameter]
    public string ValueFormat { get; set; } = "0";

    /// <summary>Additional CSS class(es) for the container.</summary>
    [Parameter]
    public string CssClass { get; set; } = "";

    /// <summary>
    /// Legacy switch, consulted only when Animation is None (see EffectiveAnimation).
    /// </summary>
    [Parameter]
    public bool Striped { get; set; } = false;

    /// <summary>
    /// Has effect only when the effective animation is Striped; it turns static stripes into moving
    /// ones.
    /// </summary>
    [Parameter]
    public bool Animated { get; set; } = false;

    /// <summary>
    /// Suppresses the canvas path entirely and is passed to the custom element as a boolean
    /// attribute.
    /// </summary>
    [Parameter]
    public bool Indeterminate { get; set; } = false;

    /// <summary>
    /// Decides whether the fill is sized by width or height; in the animation path a vertical bar
    /// also gets no label header.
    /// </summary>
    [Parameter]
    public RennedexProgressBarOrientation Orientation { get; set; } = RennedexProgressBarOrientation.Horizontal;

    private ElementReference _element;

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;
    /// <summary>
    /// Progress-bar JS module, imported on first need and reused for initialize, update and
    /// dispose; released in DisposeAsync.
    /// </summary>
    private IJSObjectReference? _jsModule;
    /// <summary>
    /// Core bridge module, imported only on the custom-element path.
    /// </summary>
    private IJSObjectReference? _bridge;
    /// <summary>
    /// Set only after ensureCore succeeds, so a failed import or call is tried again on the next
    /// render.
    /// </summary>
    private bool _coreEnsured;
    private ElementReference _trackRef;
    private ElementReference _canvasRef;
    /// <summary>
    /// Starts true so the first animated render includes a canvas for initialize to use; afterwards
    /// it mirrors initialize's Webgl result.
    /// </summary>
    private bool _webglSupported = true;
    /// <summary>
    /// Together with _instanceId this tracks the live JS instance; the id is passed to update and
    /// dispose and reset to empty after dispose.
    /// </summary>
    private bool _jsInitialized;
    private string _instanceId = string.Empty;
    /// <summary>
    /// Shape of the value returned by the JS initialize call, filled in by JS interop
    /// deserialization.
    /// </summary>
    private record WebGLInitResult(bool Webgl, string InstanceId);
    /// <summary>
    /// Animation kind seen in the previous after-render; a difference forces re-initialization of
    /// the JS instance.
    /// </summary>
    private RennedexProgressBarAnimation _prevAnimation;

    /// <summary>
    /// True when a time-based animation (non-None) requires a GPU canvas or CSS animation.
    /// </summary>
    private bool NeedsWebGLAnimation => !Indeterminate && EffectiveAnimation != RennedexProgressBarAnimation.None && EffectiveAnimation != RennedexProgressBarAnimation.Striped;

    /// <summary>
    /// Use canvas rendering when WebGL is supported and animation is needed.
    /// </summary>
    private bool UseCanvas => NeedsWebGLAnimation && _webglSupported;

    /// <summary>
    /// Use CSS fallback when WebGL is NOT supported and animation is needed.
    /// </summary>
    private bool UseCssFallback => NeedsWebGLAnimation && !_webglSupported;

    /// <summary>
    /// True when any animation (canvas or CSS fallback) should be active.
    /// </summary>
    private bool UseLegacyAnimationPath => NeedsWebGLAnimation;

    /// <summary>CSS class applied to fill div for CSS fallback, or empty.</summary>
    private string AnimationCssClass => EffectiveAnimation switch
    {
        RennedexProgressBarAnimation.ECGTrace => "rennedex-progressbar-ecg",
        RennedexProgressBarAnimation.Segmented => "rennedex-progressbar-segmented",
        _ => ""
    };

    /// <summary>Fallback class used when WebGL is unavailable.</summary>
    private string FallbackCssClass
    {
        get
        {
            // Non-empty only after initialize has reported that WebGL is unavailable, which makes
            // the track carry the CSS animation class instead.
            if (!UseCssFallback) return "";
            return AnimationCssClass;
        }
    }

    private RennedexProgressBarAnimation EffectiveAnimation
    {
        get
        {
            // Example: Animation ECGTrace with Striped true gives ECGTrace; Animation None with
            // Striped true gives Striped; both off gives None.
            if (Animation != RennedexProgressBarAnimation.None) return Animation;
            // Legacy: Striped param sets Striped animation
            return Striped ? RennedexProgressBarAnimation.Striped : RennedexProgressBarAnimation.None;
        }
    }

    /// <summary>
    /// Stripes move when Animated is set or when Striped was chosen through Animation itself; the
    /// legacy Striped flag alone gives static stripes.
    /// </summary>
    private bool EffectiveStripedAnimated => EffectiveAnimation == RennedexProgressBarAnimation.Striped && (Animated || Animation == RennedexProgressBarAnimation.Striped);

    /// <summary>
    /// Resolve bar fill color as (R, G, B) bytes. A valid ColorHex takes precedence over Color (KnownColor).
    /// Returns null when neither is specified.
    /// </summary>
    private (byte R, byte G, byte B)? EffectiveColorRgb
    {
        get
        {
            // Accepts only #RRGGBB or #RGB; any other form, non-hex digits included, falls through
            // to Color.
            if (!string.IsNullOrEmpty(ColorHex) && ColorHex.StartsWith("#") && (ColorHex.Length == 7 || ColorHex.Length == 4) && ColorHex[1..].All(char.IsAsciiHexDigit))
            {
                // Short form doubles each digit, so "#0af" becomes "#00aaff", and the pairs then
                // parse as 0, 170, 255.
                var cleanHex = ColorHex.Length == 4
                    ? $"#{ColorHex[1]}{ColorHex[1]}{ColorHex[2]}{ColorHex[2]}{ColorHex[3]}{ColorHex[3]}"
                    : ColorHex;
                var r = Convert.ToByte(cleanHex.Substring(1, 2), 16);
                var g = Convert.ToByte(cleanHex.Substring(3, 2), 16);
                var b = Convert.ToByte(cleanHex.Substring(5, 2), 16);
                return (r, g, b);
            }
            // Reached only when ColorHex is empty or fails the format check above.
            if (Color.HasValue)
            {
                var c = System.Drawing.Color.FromKnownColor(Color.Value);
                return (c.R, c.G, c.B);
            }
            return null;
        }
    }

    /// <summary>
    /// Resolve gradient end color as (R, G, B) bytes. A valid GradientColorHex takes precedence over GradientColor (KnownColor).
    /// Returns null when neither is specified (no gradient).
    /// </summary>
    private (byte R, byte G, byte B)? GradientColorRgb
    {
        get
        {
            // Same validation and #RGB expansion as EffectiveColorRgb, applied to the gradient end
            // color.
            if (!string.IsNullOrEmpty(GradientColorHex) && GradientColorHex.StartsWith("#") && (GradientColorHex.Length == 7 || GradientColorHex.Length == 4) && GradientColorHex[1..].All(char.IsAsciiHexDigit))
            {
                var cleanHex = GradientColorHex.Length == 4
                    ? $"#{GradientColorHex[1]}{GradientColorHex[1]}{GradientColorHex[2]}{GradientColorHex[2]}{GradientColorHex[3]}{GradientColorHex[3]}"
                    : GradientColorHex;
                var r = Convert.ToByte(cleanHex.Substring(1, 2), 16);
                var g = Convert.ToByte(cleanHex.Substring(3, 2), 16);
                var b = Convert.ToByte(cleanHex.Substring(5, 2), 16);
                return (r, g, b);
            }
            if (GradientColor.HasValue)
            {
                var c = System.Drawing.Color.FromKnownColor(GradientColor.Value);
                return (c.R, c.G, c.B);
            }
            return null;
        }
    }

    /// <summary>
    /// Resolved fill color as CSS rgb() string, or "" if no color specified (gradient default).
    /// </summary>
    private string EffectiveColorCss
    {
        get
        {
            var rgb = EffectiveColorRgb;
            return rgb.HasValue
                ? $"rgb({rgb.Value.R},{rgb.Value.G},{rgb.Value.B})"
                : "";
        }
    }

    /// <summary>
    /// Example with the default range 0..100: a Value of 150 becomes 100 and -5 becomes 0.
    /// </summary>
    private double ClampedValue => Math.Max(Min, Math.Min(Max, Value));

    private double FillPercent
    {
        get
        {
            // An empty or inverted range would divide by zero or a negative width, so the fill is
            // reported as 0.
            if (Max <= Min) return 0;
            // Example: Min 20, Max 220, Value 70 gives (70 - 20) / 200 * 100 = 25.
            return (ClampedValue - Min) / (Max - Min) * 100;
        }
    }

    private string SizeCssClass => Size switch
    {
        RennedexComponentSize.Small => "rennedex-progressbar-sm",
        RennedexComponentSize.Large => "rennedex-progressbar-lg",
        _ => "rennedex-progressbar-md"
    };

    private string SizeAttribute => Size switch
    {
        RennedexComponentSize.Small => "small",
        RennedexComponentSize.Large => "large",
        _ => "medium"
    };

    private string OrientationCssClass => Orientation == RennedexProgressBarOrientation.Vertical
        ? "rennedex-progressbar-vertical"
        : "";

    private string OrientationAttribute => Orientation == RennedexProgressBarOrientation.Vertical
        ? "vertical"
        : "horizontal";

    private string LabelPositionAttribute => LabelPosition == RennedexProgressBarLabelPosition.Inside
        ? "inside"
        : "above";

    private string DisabledCssClass => Disabled
        ? "disabled"
        : "";

    [Parameter]
    public bool Disabled { get; set; }

    private string StripedCssClass => EffectiveAnimation == RennedexProgressBarAnimation.Striped ? "striped" : "";

    private string AnimatedCssClass => EffectiveStripedAnimated ? "animated" : "";

    /// <summary>
    /// Shows the fill percentage, not the raw Value, in invariant culture; 33.333 gives "33%" with
    /// "0" and "33.3%" with "0.0".
    /// </summary>
    private string LabelText => FillPercent.ToString(ValueFormat, System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Inline background-color style for the fill.
    /// Empty when no color overrides are specified.
    /// </summary>
    private string FillColorStyle
    {
        get
        {
            var color = EffectiveColorCss;
            return !string.IsNullOrEmpty(color)
                ? $"background-color: {color}"
                : "";
        }
    }

    private string FillStyle
    {
        get
        {
            // Invariant culture keeps a dot as the decimal separator whatever the UI culture, so
            // the CSS stays valid; 33.33333 becomes "33.333".
            var percent = FillPercent.ToString("0.###", CultureInfo.InvariantCulture);

            var parts = new List<string>();
            if (Orientation == RennedexProgressBarOrientation.Vertical)
            {
                parts.Add($"height: {percent}%");
            }
            else
            {
                parts.Add($"width: {percent}%");
            }

            var color = EffectiveColorCss;
            if (!string.IsNullOrEmpty(color)) parts.Add($"background-color: {color}");

            // The gradient color is exposed to the stripes at 30% alpha through a CSS custom
            // property, and only for Striped bars.
            if (EffectiveAnimation == RennedexProgressBarAnimation.Striped)
            {
                var gradientRgb = GradientColorRgb;
                if (gradientRgb.HasValue)
                {
                    var css = $"rgba({gradientRgb.Value.R},{gradientRgb.Value.G},{gradientRgb.Value.B}, 0.3)";
                    parts.Add($"--isa-stripe-color: {css}");
                }
            }

            // The result always starts with the width or height declaration, followed by the
            // optional color and stripe entries.
            return string.Join("; ", parts);
        }
    }

    private string TrackStyle => "";

    #endregion

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Enabled) return;

        // This path serves both the canvas and the CSS fallback. Every other case, including
        // Indeterminate, renders the rennedex-progress-bar custom element below.
        if (UseLegacyAnimationPath)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", $"rennedex-progressbar {OrientationCssClass} {SizeCssClass} {DisabledCssClass} {CssClass}");

            // The name and value header appears only for horizontal bars on this path.
            if (ShowLabel && Orientation == RennedexProgressBarOrientation.Horizontal)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", $"rennedex-progressbar-label-container {SizeCssClass}");
                builder.OpenElement(4, "span");
                builder.AddAttribute(5, "class", "rennedex-progressbar-label");
                builder.AddContent(6, EffectiveLabel);
                builder.CloseElement();
                builder.AddMarkupContent(7, "\n");
                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "class", "rennedex-progressbar-label-value");
                builder.AddContent(10, LabelText);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", $"rennedex-progressbar-track {SizeCssClass} {StripedCssClass} {AnimatedCssClass} {FallbackCssClass}");
            builder.AddAttribute(13, "style", TrackStyle);
            builder.AddElementReferenceCapture(14, value => _trackRef = value);

            // The canvas is omitted once WebGL is known to be unsupported; while present, its
            // reference is what initialize draws into.
            if (UseCanvas)
            {
                builder.OpenElement(15, "canvas");
                builder.AddAttribute(16, "class", "rennedex-progressbar-canvas");
                builder.AddElementReferenceCapture(17, value => _canvasRef = value);
                builder.CloseElement();
            }

            // ECGTrace draws no fill div, so its only visual is the canvas or the track's fallback
            // class.
            if (EffectiveAnimation != RennedexProgressBarAnimation.ECGTrace)
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", $"rennedex-progressbar-fill {SizeCssClass}");
                builder.AddAttribute(20, "style", FillStyle);

                // The inside label lives in the fill div, so ECGTrace bars never show it.
                if (ShowLabel && LabelPosition == RennedexProgressBarLabelPosition.Inside)
                {
                    builder.OpenElement(22, "span");
                    builder.AddAttribute(23, "class", $"rennedex-progressbar-inside-label {SizeCssClass}");
                    builder.AddContent(24, LabelText);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            // Returning here keeps the custom element below from also being rendered.
            return;
        }

        // Boolean state is written as "" to set an attribute and null to omit it, because Blazor
        // drops attributes whose value is null.
        builder.OpenElement(25, "rennedex-progress-bar");
        // Up to six decimals in invariant culture, so the element gets finer precision than the
        // label text.
        builder.AddAttribute(26, "percent", FillPercent.ToString("0.######", CultureInfo.InvariantCulture));
        builder.AddAttribute(27, "fill-style", string.IsNullOrEmpty(FillStyle) ? null : FillStyle);
        builder.AddAttribute(28, "fill-color-style", string.IsNullOrEmpty(FillColorStyle) ? null : FillColorStyle);
        builder.AddAttribute(29, "indeterminate", Indeterminate ? "" : null);
        builder.AddAttribute(30, "striped", StripedCssClass == "striped" ? "" : null);
        builder.AddAttribute(31, "animated", AnimatedCssClass == "animated" ? "" : null);
        builder.AddAttribute(32, "orientation", OrientationAttribute);
        builder.AddAttribute(33, "size", SizeAttribute);
        // Written only as "false" when the label is hidden; otherwise the attribute is left off.
        builder.AddAttribute(34, "show-label", ShowLabel ? null : "false");
        builder.AddAttribute(35, "label-position", LabelPositionAttribute);
        builder.AddAttribute(36, "label", EffectiveLabel);
        builder.AddAttribute(37, "label-text", LabelText);
        builder.AddAttribute(38, "disabled", Disabled ? "" : null);
        builder.AddAttribute(39, "css-class", string.IsNullOrEmpty(CssClass) ? null : CssClass);
        builder.AddElementReferenceCapture(40, value => _element = value);
        builder.CloseElement();
    }

    /// <summary>
    /// The subscription is removed again in DisposeAsync; CultureState is not subscribed here.
    /// </summary>
    protected override void OnInitialized()
    {
        // Subscribe to culture changes so user-visible ("" default) labels
        // refresh when the app culture switches.
        if (RennedexAppState != null)
            RennedexAppState.CultureChanged += OnCultureChanged;
    }

    private void OnCultureChanged()
    {
        // InvokeAsync marshals the re-render onto the renderer's synchronization context in case
        // the event is raised from another thread.
        InvokeAsync(StateHasChanged);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Custom-element path only; any failure is swallowed and, because the flag stays false,
        // retried on the next render.
        if (Enabled && !UseLegacyAnimationPath && !_coreEnsured)
        {
            try
            {
                _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                await _bridge.InvokeVoidAsync("ensureCore");
                _coreEnsured = true;
            }
            catch
            {
                // Non-critical
            }
        }

        // An indeterminate bar with no live JS instance has nothing to start or stop.
        if (Indeterminate && !_jsInitialized) return;

        // The previous animation is updated before any early return, so a change is always
        // measured against the last render.
        var animChanged = _prevAnimation != EffectiveAnimation;
        _prevAnimation = EffectiveAnimation;

        // Covers a disabled bar, an animation switched off, and an instance already initialized
        // without WebGL; each case disposes a live instance and clears the flag.
        if (!Enabled || !NeedsWebGLAnimation || (_jsInitialized && !_webglSupported))
        {
            // Animation removed or WebGL not supported — dispose if we had an instance
            if (_jsInitialized && !string.IsNullOrEmpty(_instanceId) && _jsModule != null)
            {
                await _jsModule.InvokeVoidAsync("dispose", _instanceId);
                _instanceId = string.Empty;
                _jsInitialized = false;
            }
            return;
        }

        if (_jsModule == null)
            _jsModule = await JSRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexProgressBar.js");

        // Runs on the first animated render, or when the animation kind changes while WebGL works;
        // the old instance is disposed first so JS never holds two for this component.
        if (!_jsInitialized || (animChanged && _webglSupported))
        {
            // Dispose old WebGL instance before creating new one (animation type changed)
            if (!string.IsNullOrEmpty(_instanceId))
                await _jsModule.InvokeVoidAsync("dispose", _instanceId);

            // Initialize WebGL shader
            var rgb = EffectiveColorRgb;
            var gradRgb = GradientColorRgb;
            // Missing fill colors default to 13, 110, 253 (the #0d6efd primary blue); the gradient
            // end falls back to the fill color, so with no gradient set both ends match.
            var result = await _jsModule.InvokeAsync<WebGLInitResult>(
                "initialize",
                _canvasRef,
                new
                {
                    Animation = EffectiveAnimation.ToString(),
                    Value,
                    Min,
                    Max,
                    R = rgb?.R ?? 13,
                    G = rgb?.G ?? 110,
                    B = rgb?.B ?? 253,
                    GradientR = gradRgb?.R ?? rgb?.R ?? 13,
                    GradientG = gradRgb?.G ?? rgb?.G ?? 110,
                    GradientB = gradRgb?.B ?? rgb?.B ?? 253,
                    SegmentCount
                }
            );
            // These three fields decide whether later renders use update, re-initialize, or switch
            // to the CSS fallback.
            _webglSupported = result.Webgl;
            _instanceId = result.InstanceId;
            _jsInitialized = true;

            // Re-render with fallback styling if WebGL is not available
            if (!_webglSupported)
                StateHasChanged();
        }
        else if (!string.IsNullOrEmpty(_instanceId))
        {
            var rgb = EffectiveColorRgb;
            var gradRgb = GradientColorRgb;
            await _jsModule!.InvokeVoidAsync(
                "update",
                _instanceId,
                new
                {
                    Animation = EffectiveAnimation.ToString(),
                    Value,
                    Min,
                    Max,
                    R = rgb?.R ?? 13,
                    G = rgb?.G ?? 110,
                    B = rgb?.B ?? 253,
                    GradientR = gradRgb?.R ?? rgb?.R ?? 13,
                    GradientG = gradRgb?.G ?? rgb?.G ?? 110,
                    GradientB = gradRgb?.B ?? rgb?.B ?? 253,
                    SegmentCount
                }
            );
        }
    }

    /// <summary>
    /// Order: culture unsubscribe, then the JS instance before its module, then the bridge; a
    /// disconnected circuit is tolerated, and bridge cleanup also tolerates JSException and
    /// InvalidOperationException.
    /// </summary>
    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        if (RennedexAppState != null)
            RennedexAppState.CultureChanged -= OnCultureChanged;

        if (_jsModule != null)
        {
            try
            {
                if (!string.IsNullOrEmpty(_instanceId))
                    await _jsModule.InvokeVoidAsync("dispose", _instanceId);
                await _jsModule.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // Circuit disconnected
            }
        }

        try
        {
            if (_bridge != null) await _bridge.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
            // Circuit disconnected
        }
        catch (JSException)
        {
            // Bridge already torn down; ignore
        }
        catch (InvalidOperationException)
        {
            // JSRuntime no longer available (circuit gone); ignore
        }
        // Cleared so no later call can reuse a bridge that has already been released.
        _bridge = null;
    }
}
