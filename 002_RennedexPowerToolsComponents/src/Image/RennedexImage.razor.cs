/*
 * Shows an image as an img element, as a div background, or as a background set by JavaScript on
 * the page body or on elements with a given class name. Markup comes only from the Image mode and
 * from ElementBackground without a class name; the body and class cases render nothing and are
 * styled through a JS module after the first render. Image effects go through a second JS module:
 * they are applied after the first render and again whenever OnParametersSetAsync finds that the
 * effect settings differ from the last snapshot. The generated element id ties the markup to every
 * JS call, and the applied-flags tell DisposeAsync what it has to undo.
 */
using System.Linq;
using Rennedex.PowerTools.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Image;

public class RennedexImage : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Imported on first use by either background path and shared by both; DisposeAsync also uses
    /// it to remove styles before disposing it.
    /// </summary>
    private IJSObjectReference? _jsModule;
    /// <summary>
    /// Separate module used only for effects. It is imported the first time ApplyImageEffects runs
    /// with a non-empty Src, even if there are no effects to apply.
    /// </summary>
    private IJSObjectReference? _effectsModule;
    /// <summary>
    /// Set only after a background JS call succeeds, so DisposeAsync removes styles only when they
    /// were actually set.
    /// </summary>
    private bool _stylesApplied;
    /// <summary>
    /// True after a successful applyEffects call. It decides whether cleanupEffects is needed when
    /// effects are removed or the component is disposed.
    /// </summary>
    private bool _effectsApplied;
    /// <summary>
    /// Parameters are set before the first render, when the element does not exist yet. This flag
    /// keeps OnParametersSetAsync from calling JS until OnAfterRenderAsync has run.
    /// </summary>
    private bool _firstRenderComplete;
    /// <summary>
    /// Snapshot of the effect settings last sent to JS. The list is stored as a copy, so later
    /// changes to the caller's list in place still count as a change.
    /// </summary>
    private List<RennedexImageEffect>? _prevEffects;
    private int _prevPixelSize;
    private int _prevHueRotate;
    private double _prevSaturation;
    private int _prevBlurStrength;
    /// <summary>
    /// Unique per instance; the "N" format gives a GUID without hyphens. The same id is passed to
    /// the effects module so it can find this element.
    /// </summary>
    private string _elementId = $"rennedex-image-{Guid.NewGuid():N}";

    /// <summary>
    /// Image mode returns right after the img element. ElementBackground without a class name
    /// renders a div around ChildContent. Every other case renders nothing, because JS styles
    /// existing elements instead.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (Mode == RennedexImageMode.Image)
        {
            __builder.OpenElement(0, "img");
            __builder.AddAttribute(1, "id", _elementId);
            __builder.AddAttribute(2, "src", Src);
            __builder.AddAttribute(3, "alt", Alt);
            __builder.AddAttribute(4, "class", CssClass);
            // Inline styles built from Width, Height, object-fit, object-position and the raw
            // Style string.
            __builder.AddAttribute(5, "style", GetImageStyle());
            __builder.AddAttribute(6, "loading", GetLoadingCss());
            // Set only when effects are used. It puts the request in CORS mode, and a server that
            // sends no CORS headers then makes the image fail to load.
            __builder.AddAttribute(7, "crossorigin", HasImageEffects ? "anonymous" : null);
            // Added after the explicit attributes, so in Blazor a captured attribute with the same
            // name, such as style, replaces the value above.
            __builder.AddMultipleAttributes(8, AdditionalAttributes);
            __builder.CloseElement();
            return;
        }

        // When AssignToClassName is set, no div is rendered; ApplyClassBackgroundStyles styles the
        // matching elements instead.
        if (Mode == RennedexImageMode.ElementBackground &&
            string.IsNullOrEmpty(AssignToClassName))
        {
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "id", _elementId);
            __builder.AddAttribute(11, "class", CssClass);
            __builder.AddAttribute(12, "style", GetBackgroundStyle());
            __builder.AddMultipleAttributes(13, AdditionalAttributes);
            // ChildContent appears only in this div; Image mode ignores it.
            __builder.AddContent(14, ChildContent);
            __builder.CloseElement();
        }
    }

    #region Parameters / Injects

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    [Parameter]
    public RennedexImageMode Mode { get; set; }

    [Parameter]
    public string Src { get; set; } = string.Empty;

    [Parameter]
    public string Alt { get; set; } = string.Empty;

    [Parameter]
    public string? CssClass { get; set; }

    [Parameter]
    public string? Width { get; set; }

    [Parameter]
    public string? Height { get; set; }

    [Parameter]
    public RennedexImageLoading Loading { get; set; }

    [Parameter]
    public RennedexObjectFit? ObjectFit { get; set; }

    [Parameter]
    public RennedexObjectPosition? ObjectPosition { get; set; }

    [Parameter]
    public RennedexBackgroundSize BackgroundSize { get; set; }

    [Parameter]
    public RennedexBackgroundPosition BackgroundPosition { get; set; }

    [Parameter]
    public RennedexBackgroundRepeat BackgroundRepeat { get; set; }

    [Parameter]
    public RennedexBackgroundAttachment BackgroundAttachment { get; set; }

    [Parameter]
    public string? BackgroundColor { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public string? Style { get; set; }

    [Parameter]
    public string? AssignToClassName { get; set; }

    [Parameter]
    public string[]? BodyBackgroundOverlaySelectors { get; set; }

    [Parameter]
    public List<RennedexImageEffect>? ImageEffects { get; set; }

    /// <summary>
    /// Clamped to 2–100 before it is sent to JS, so 1 becomes 2.
    /// </summary>
    [Parameter]
    public int PixelSize { get; set; } = 8;

    /// <summary>
    /// Clamped to 0–360 before it is sent, so 400 becomes 360.
    /// </summary>
    [Parameter]
    public int HueRotate { get; set; }

    /// <summary>
    /// Clamped to 0–3 before it is sent. Changes smaller than 0.001 do not trigger a reapply.
    /// </summary>
    [Parameter]
    public double Saturation { get; set; } = 1d;

    /// <summary>
    /// Clamped to 1–10 before it is sent.
    /// </summary>
    [Parameter]
    public int BlurStrength { get; set; } = 2;

    /// <summary>
    /// Collects attributes that match no parameter and spreads them onto the rendered img or div.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public Dictionary<string, object>? AdditionalAttributes { get; set; }

    #endregion

    #region Computed Properties

    private bool HasImageEffects =>
        ImageEffects != null && ImageEffects.Count > 0;

    #endregion

    #region Commands / Procedures

    /// <summary>
    /// Backgrounds are applied only here, on the first render. Later changes to Src or the
    /// background parameters are not sent again; only effects respond to parameter updates.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            if (Mode == RennedexImageMode.BodyBackground)
            {
                await ApplyBodyBackgroundStyles();
            }
            else if (Mode == RennedexImageMode.ElementBackground &&
                     !string.IsNullOrEmpty(AssignToClassName))
            {
                await ApplyClassBackgroundStyles();
            }

            if (HasImageEffects)
            {
                await ApplyImageEffects();
                // The snapshot is taken even if ApplyImageEffects returned early or caught an
                // error. That way the next comparison is against the settings last attempted.
                SnapshotEffectParams();
            }

            // Set only after the awaited JS calls, so a parameter update during them does not
            // reapply effects.
            _firstRenderComplete = true;
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        if (!_firstRenderComplete)
        {
            return;
        }

        // Example: with no effects at the first render, no snapshot exists, so the stored
        // PixelSize 0 differs from the default 8. The first update then calls ApplyImageEffects,
        // which imports the module, finds no effects and returns, and the snapshot is then filled
        // in.
        if (EffectParamsChanged())
        {
            await ApplyImageEffects();
            SnapshotEffectParams();
        }
    }

    /// <summary>
    /// Checks the effect list first and then each numeric setting, returning at the first
    /// difference found.
    /// </summary>
    private bool EffectParamsChanged()
    {
        if (!EffectListsEqual(_prevEffects, ImageEffects))
        {
            return true;
        }

        if (_prevPixelSize != PixelSize)
        {
            return true;
        }

        if (_prevHueRotate != HueRotate)
        {
            return true;
        }

        // Compared with a tolerance so floating-point noise is ignored; 1.0 against 1.0005 is
        // treated as unchanged.
        if (Math.Abs(_prevSaturation - Saturation) > 0.001)
        {
            return true;
        }

        if (_prevBlurStrength != BlurStrength)
        {
            return true;
        }

        return false;
    }

    private void SnapshotEffectParams()
    {
        // ToList makes a new list, so the snapshot is not the same object as the parameter.
        _prevEffects = ImageEffects?.ToList();
        _prevPixelSize = PixelSize;
        _prevHueRotate = HueRotate;
        _prevSaturation = Saturation;
        _prevBlurStrength = BlurStrength;
    }

    /// <summary>
    /// Null equals only null. Otherwise the lists are compared position by position with !=, so the
    /// same effects in a different order count as a change.
    /// </summary>
    private static bool EffectListsEqual(
        List<RennedexImageEffect>? a,
        List<RennedexImageEffect>? b)
    {
        if (a == null && b == null)
        {
            return true;
        }

        if (a == null || b == null)
        {
            return false;
        }

        if (a.Count != b.Count)
        {
            return false;
        }

        for (var i = 0; i < a.Count; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }

        return true;
    }

    private async Task ApplyImageEffects()
    {
        // With an empty Src nothing is imported or cleaned up, even if effects were applied
        // before.
        if (string.IsNullOrEmpty(Src))
        {
            return;
        }

        try
        {
            if (_effectsModule == null)
            {
                _effectsModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import",
                    "./_content/Rennedex.PowerTools.Blazor/js/rennedexImageEffects.js");
            }

            // Effects were removed, so they are cleaned up only if an earlier apply succeeded. The
            // flag is cleared so DisposeAsync does not clean up twice.
            if (!HasImageEffects)
            {
                if (_effectsApplied)
                {
                    await _effectsModule.InvokeVoidAsync(
                        "cleanupEffects",
                        _elementId);
                    _effectsApplied = false;
                }

                return;
            }

            // Each effect is sent to JS by its ToString name.
            var effectNames = ImageEffects!.Select(e => e.ToString()).ToArray();
            // Sent as one options object. Numeric values are clamped here, for example Saturation
            // -0.5 becomes 0 and BlurStrength 20 becomes 10.
            var options = new
            {
                elementId = _elementId,
                src = Src,
                mode = Mode.ToString(),
                effects = effectNames,
                pixelSize = Math.Clamp(PixelSize, 2, 100),
                hueRotate = Math.Clamp(HueRotate, 0, 360),
                saturation = Math.Clamp(Saturation, 0d, 3d),
                blurStrength = Math.Clamp(BlurStrength, 1, 10)
            };

            await _effectsModule.InvokeVoidAsync("applyEffects", options);
            _effectsApplied = true;
        }
        catch (InvalidOperationException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure is written to the console and the component keeps working without
            // effects; InvalidOperationException is dropped without a message.
            Console.WriteLine($"RennedexImage effects error: {ex.Message}");
        }
    }

    /// <summary>
    /// The body lies outside this component's markup, so styles are applied through JS together
    /// with the optional overlay selectors.
    /// </summary>
    private async Task ApplyBodyBackgroundStyles()
    {
        if (string.IsNullOrEmpty(Src))
        {
            return;
        }

        try
        {
            if (_jsModule == null)
            {
                _jsModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import",
                    "./_content/Rennedex.PowerTools.Blazor/js/rennedexImage.js");
            }

            // The same dictionary is used by the class path, so both apply identical background
            // settings.
            var styles = GetBackgroundStylesDictionary();

            await _jsModule.InvokeVoidAsync(
                "applyBackgroundToBody",
                styles,
                BodyBackgroundOverlaySelectors);

            // Not reached if the import or the call throws, so a failed apply is never undone on
            // disposal.
            _stylesApplied = true;
        }
        catch
        {
            // Non-critical
        }
    }

    /// <summary>
    /// AssignToClassName is checked again here, although OnAfterRenderAsync only calls this when it
    /// is set.
    /// </summary>
    private async Task ApplyClassBackgroundStyles()
    {
        if (string.IsNullOrEmpty(Src) ||
            string.IsNullOrEmpty(AssignToClassName))
        {
            return;
        }

        try
        {
            if (_jsModule == null)
            {
                _jsModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import",
                    "./_content/Rennedex.PowerTools.Blazor/js/rennedexImage.js");
            }

            var styles = GetBackgroundStylesDictionary();

            await _jsModule.InvokeVoidAsync(
                "applyBackgroundToClassName",
                AssignToClassName,
                styles);

            _stylesApplied = true;
        }
        catch
        {
            // Non-critical
        }
    }

    /// <summary>
    /// Keys use DOM style property names in camelCase for the JS side. backgroundColor is included
    /// only when set, while the other four always get a value through the fallbacks.
    /// </summary>
    private Dictionary<string, string> GetBackgroundStylesDictionary()
    {
        var styles = new Dictionary<string, string>
        {
            ["backgroundImage"] = $"url('{Src}')",
            ["backgroundSize"] = GetBackgroundSizeCss(),
            ["backgroundPosition"] = GetBackgroundPositionCss(),
            ["backgroundRepeat"] = GetBackgroundRepeatCss(),
            ["backgroundAttachment"] = GetBackgroundAttachmentCss()
        };

        if (!string.IsNullOrEmpty(BackgroundColor))
        {
            styles["backgroundColor"] = BackgroundColor;
        }

        return styles;
    }

    #endregion

    #region Queries

    /// <summary>
    /// Parts are joined with "; " and have no trailing semicolon. For example, Width "100px" with
    /// ObjectFit Cover gives "width: 100px; object-fit: cover". Style comes last.
    /// </summary>
    private string GetImageStyle()
    {
        var baseStyle = new List<string>();

        if (!string.IsNullOrEmpty(Width))
        {
            baseStyle.Add($"width: {Width}");
        }

        if (!string.IsNullOrEmpty(Height))
        {
            baseStyle.Add($"height: {Height}");
        }

        // The enum's zero-valued member is treated like no value and emits no object-fit.
        if (ObjectFit.HasValue && ObjectFit.Value != default)
        {
            baseStyle.Add($"object-fit: {GetObjectFitCss()}");
        }

        if (ObjectPosition.HasValue)
        {
            baseStyle.Add($"object-position: {GetObjectPositionCss()}");
        }

        if (!string.IsNullOrEmpty(Style))
        {
            baseStyle.Add(Style);
        }

        return string.Join("; ", baseStyle);
    }

    /// <summary>
    /// Size, position, repeat and attachment are always written, even when Src is empty and there
    /// is no background image.
    /// </summary>
    private string GetBackgroundStyle()
    {
        var styles = new List<string>();

        if (!string.IsNullOrEmpty(Src))
        {
            styles.Add($"background-image: url('{Src}')");
        }

        styles.Add($"background-size: {GetBackgroundSizeCss()}");
        styles.Add($"background-position: {GetBackgroundPositionCss()}");
        styles.Add($"background-repeat: {GetBackgroundRepeatCss()}");
        styles.Add($"background-attachment: {GetBackgroundAttachmentCss()}");

        if (!string.IsNullOrEmpty(BackgroundColor))
        {
            styles.Add($"background-color: {BackgroundColor}");
        }

        if (!string.IsNullOrEmpty(Width))
        {
            styles.Add($"width: {Width}");
        }

        if (!string.IsNullOrEmpty(Height))
        {
            styles.Add($"height: {Height}");
        }

        if (!string.IsNullOrEmpty(Style))
        {
            styles.Add(Style);
        }

        return string.Join("; ", styles);
    }

    /// <summary>
    /// Values outside the three named members fall back to "lazy".
    /// </summary>
    private string GetLoadingCss()
    {
        return Loading switch
        {
            RennedexImageLoading.Lazy => "lazy",
            RennedexImageLoading.Eager => "eager",
            RennedexImageLoading.Auto => "auto",
            _ => "lazy"
        };
    }

    /// <summary>
    /// Called only when ObjectFit has a non-default value; any value not listed gives "none".
    /// </summary>
    private string GetObjectFitCss()
    {
        return ObjectFit switch
        {
            RennedexObjectFit.Cover => "cover",
            RennedexObjectFit.Contain => "contain",
            RennedexObjectFit.Fill => "fill",
            RennedexObjectFit.ScaleDown => "scale-down",
            RennedexObjectFit.None => "none",
            _ => "none"
        };
    }

    /// <summary>
    /// Called only when ObjectPosition has a value; unlisted values give "center".
    /// </summary>
    private string GetObjectPositionCss()
    {
        return ObjectPosition switch
        {
            RennedexObjectPosition.Center => "center",
            RennedexObjectPosition.Top => "top",
            RennedexObjectPosition.Bottom => "bottom",
            RennedexObjectPosition.Left => "left",
            RennedexObjectPosition.Right => "right",
            RennedexObjectPosition.TopLeft => "top left",
            RennedexObjectPosition.TopRight => "top right",
            RennedexObjectPosition.BottomLeft => "bottom left",
            RennedexObjectPosition.BottomRight => "bottom right",
            _ => "center"
        };
    }

    /// <summary>
    /// Unlisted values give "cover", the same CSS as the Cover member.
    /// </summary>
    private string GetBackgroundSizeCss()
    {
        return BackgroundSize switch
        {
            RennedexBackgroundSize.Cover => "cover",
            RennedexBackgroundSize.Contain => "contain",
            RennedexBackgroundSize.Auto => "auto",
            _ => "cover"
        };
    }

    private string GetBackgroundPositionCss()
    {
        return BackgroundPosition switch
        {
            RennedexBackgroundPosition.Center => "center",
            RennedexBackgroundPosition.Top => "top",
            RennedexBackgroundPosition.Bottom => "bottom",
            RennedexBackgroundPosition.Left => "left",
            RennedexBackgroundPosition.Right => "right",
            RennedexBackgroundPosition.TopLeft => "top left",
            RennedexBackgroundPosition.TopRight => "top right",
            RennedexBackgroundPosition.BottomLeft => "bottom left",
            RennedexBackgroundPosition.BottomRight => "bottom right",
            _ => "center"
        };
    }

    /// <summary>
    /// Unlisted values give "no-repeat".
    /// </summary>
    private string GetBackgroundRepeatCss()
    {
        return BackgroundRepeat switch
        {
            RennedexBackgroundRepeat.NoRepeat => "no-repeat",
            RennedexBackgroundRepeat.Repeat => "repeat",
            RennedexBackgroundRepeat.RepeatX => "repeat-x",
            RennedexBackgroundRepeat.RepeatY => "repeat-y",
            RennedexBackgroundRepeat.Space => "space",
            RennedexBackgroundRepeat.Round => "round",
            _ => "no-repeat"
        };
    }

    /// <summary>
    /// Unlisted values give "scroll".
    /// </summary>
    private string GetBackgroundAttachmentCss()
    {
        return BackgroundAttachment switch
        {
            RennedexBackgroundAttachment.Scroll => "scroll",
            RennedexBackgroundAttachment.Fixed => "fixed",
            RennedexBackgroundAttachment.Local => "local",
            _ => "scroll"
        };
    }

    #endregion

    #region Disposal

    /// <summary>
    /// Effects are cleaned up first, then backgrounds are removed, then the style module is
    /// disposed. Each step has its own try, so a failure in one does not skip the others.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_effectsModule != null)
        {
            try
            {
                if (_effectsApplied)
                {
                    await _effectsModule.InvokeVoidAsync(
                        "cleanupEffects",
                        _elementId);
                }

                await _effectsModule.DisposeAsync();
            }
            catch
            {
                // Module may already be disposed
            }
        }

        if (_stylesApplied && _jsModule != null)
        {
            try
            {
                // Removes all six properties, including backgroundColor, whether or not a color
                // was set.
                var properties = new[]
                {
                    "backgroundImage",
                    "backgroundSize",
                    "backgroundPosition",
                    "backgroundRepeat",
                    "backgroundAttachment",
                    "backgroundColor"
                };

                // Removal follows the current Mode and AssignToClassName, not the values used when
                // the styles were applied.
                var mode = Mode;
                if (mode == RennedexImageMode.BodyBackground)
                {
                    // Cast so the array goes as one argument, not as the argument list.
                    await _jsModule.InvokeVoidAsync(
                        "removeBackgroundFromBody",
                        (object)properties);
                }
                else if (mode == RennedexImageMode.ElementBackground &&
                         !string.IsNullOrEmpty(AssignToClassName))
                {
                    // There are two arguments here, so the array is passed as the second one and
                    // no cast is needed.
                    await _jsModule.InvokeVoidAsync(
                        "removeBackgroundFromClassName",
                        AssignToClassName,
                        properties);
                }
            }
            catch
            {
                // Module may already be disposed
            }
        }

        // Disposed whether or not styles were applied, because the import can succeed before a
        // later call fails.
        if (_jsModule != null)
        {
            try
            {
                await _jsModule.DisposeAsync();
            }
            catch
            {
                // Module may already be disposed
            }
        }
    }

    #endregion
}
