using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;

namespace Rennedex.PowerTools.Components.Controls
{
    /// <summary>
    /// A radial / circular progress indicator — a stroke-arc that
    /// reflects Value/Max — for the PowerToolsBlazor Controls catalogue.
    /// Renders <c>&lt;rennedex-progress-circle&gt;</c>; the element
    /// draws the arc from its own <c>percent</c> attribute, so Blazor
    /// only ever flips attribute values — no JSInterop on the hot path.
    /// </summary>
    /// <remarks>
    /// No runtime license gate — the component paints unconditionally.
    ///
    /// JSInterop occurs ONLY in <c>OnAfterRenderAsync</c>
    /// (first-presence Import + EnsureCore), because the
    /// <c>rennedex-progress-circle</c> element lives in the shared
    /// <c>rennedexCoreBridge.js</c> package module
    /// (<c>_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js</c>).
    /// </remarks>
    public class RennedexProgressCircle : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Resolved by Blazor injection, so it is set before any lifecycle method that uses it.
        /// </summary>
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

        private ElementReference _element;
        /// <summary>
        /// The module reference is imported once, kept for the component's lifetime and released
        /// only in DisposeAsync.
        /// </summary>
        private IJSObjectReference? _bridge;

        /// <summary>Current progress value</summary>
        [Parameter] public double Value { get; set; }

        /// <summary>Minimum value (default 0)</summary>
        [Parameter] public double Min { get; set; } = 0;

        /// <summary>Maximum value (default 100)</summary>
        [Parameter] public double Max { get; set; } = 100;

        /// <summary>Primary arc color (as KnownColor, e.g. KnownColor.Blue).
        /// Use ColorHex for hex color codes like #FF5733 or #F53</summary>
        [Parameter] public KnownColor? Color { get; set; }

        /// <summary>Primary arc color as hex string (e.g. #FF5733 or #F53).
        /// Takes precedence over Color if both are set</summary>
        [Parameter] public string ColorHex { get; set; } = string.Empty;

        /// <summary>Secondary/accent color (as KnownColor) used for
        /// GradientRing and GlowRing styles. Use GradientColorHex for
        /// hex color codes like #FF5733</summary>
        [Parameter] public KnownColor? GradientColor { get; set; }

        /// <summary>Secondary/accent color as hex string (e.g. #FF5733).
        /// Takes precedence over GradientColor if both are set</summary>
        [Parameter] public string GradientColorHex { get; set; } = string.Empty;

        /// <summary>Rendering style — Flat (single color),
        /// GradientRing (conic gradient primary→second), GlowRing
        /// (neon halo), or Neumorphic (embossed recess)</summary>
        [Parameter] public RennedexProgressBarCircleStyle CircleStyle { get; set; }

        /// <summary>Overall diameter override in px — when set, takes
        /// precedence over Size</summary>
        [Parameter] public int? Diameter { get; set; }

        /// <summary>Stroke width in px (default 10)</summary>
        [Parameter] public int StrokeWidth { get; set; } = 10;

        /// <summary>Show the value label in the center (default true)</summary>
        [Parameter] public bool ShowLabel { get; set; } = true;

        /// <summary>Optional supporting-info text rendered near the
        /// meter (empty → none).</summary>
        [Parameter] public string? HelpText { get; set; }

        /// <summary>Where HelpText lands relative to the meter — Above or
        /// Below.</summary>
        [Parameter] public RennedexProgressCircleHelpTextPosition HelpTextPosition { get; set; }

        /// <summary>Numeric format string for the center percent label
        /// (default "0").</summary>
        [Parameter] public string ValueFormat { get; set; } = "0";

        /// <summary>When false nothing is rendered.</summary>
        [Parameter] public bool Enabled { get; set; } = true;

        /// <summary>Disabled state. Default false.</summary>
        [Parameter] public bool Disabled { get; set; } = false;

        /// <summary>Size preset — overridden by Diameter if set
        /// (Small=80px, Medium=120px, Large=160px)</summary>
        [Parameter] public RennedexComponentSize Size { get; set; } = RennedexComponentSize.Medium;

        /// <summary>
        /// Additional CSS classes.
        /// </summary>
        [Parameter] public string CssClass { get; set; } = string.Empty;

        /// <summary>Effective diameter in px — Diameter wins, else Size
        /// preset mapping.</summary>
        private int EffectiveDiameter => Diameter ?? Size switch
        {
            RennedexComponentSize.Small => 80,
            RennedexComponentSize.Large => 160,
            _ => 120
        };

        /// <summary>Value clamped to [Min, Max] so the arc never
        /// over/under-renders.</summary>
        private double ClampedValue => Math.Max(Min, Math.Min(Max, Value));

        /// <summary>Fill percent 0..1 after clamping Value to [Min, Max]
        /// — decides the arc's sweep.</summary>
        private double FillPercent
        {
            get
            {
                // A zero or inverted range, such as Min 50 and Max 50, gives an empty arc instead
                // of dividing by zero or a negative span.
                if (Max <= Min)
                {
                    return 0;
                }
                // For example, Min 0, Max 200 and Value 50 give 0.25. Value 250 clamps to 200 and
                // gives 1.
                return (ClampedValue - Min) / (Max - Min);
            }
        }

        /// <summary>Center value label text — percent string formatted
        /// with ValueFormat (e.g. "50%").</summary>
        private string LabelText =>
            (FillPercent * 100).ToString(ValueFormat, CultureInfo.InvariantCulture) + "%";

        /// <summary>Track color — neutral gray, or a faint white ring
        /// for the dark GlowRing style.</summary>
        private string TrackColor =>
            CircleStyle == RennedexProgressBarCircleStyle.GlowRing
                ? "rgba(255,255,255,0.15)"
                : "#d1d5db";

        /// <summary>Shell circle-style attribute value.</summary>
        private string CircleStyleAttribute => CircleStyle switch
        {
            RennedexProgressBarCircleStyle.Neumorphic => "neumorphic",
            RennedexProgressBarCircleStyle.GradientRing => "gradient",
            RennedexProgressBarCircleStyle.GlowRing => "glow",
            _ => "flat"
        };

        /// <summary>Shell help-text-position attribute value — maps the
        /// enum to the element's attribute vocabulary.</summary>
        private string HelpTextPositionAttribute =>
            HelpTextPosition == RennedexProgressCircleHelpTextPosition.Below ? "below" : "above";

        /// <summary>Parsed primary color as (r, g, b) — ColorHex wins
        /// over Color.</summary>
        private (byte r, byte g, byte b)? EffectiveColorRgb
        {
            get
            {
                // Only "#RGB" and "#RRGGBB" are parsed. Any other length, a value without a
                // leading '#' or with non-hex digits, falls through to Color.
                if (!string.IsNullOrEmpty(ColorHex) && ColorHex.StartsWith("#") && ColorHex[1..].All(char.IsAsciiHexDigit))
                {
                    // Short form doubles each digit: "#F53" becomes "#FF5533", which gives (255,
                    // 85, 51).
                    string hex = ColorHex.Length == 4
                        ? $"#{ColorHex[1]}{ColorHex[1]}{ColorHex[2]}{ColorHex[2]}{ColorHex[3]}{ColorHex[3]}"
                        : ColorHex;
                    if (hex.Length == 7)
                    {
                        byte r = Convert.ToByte(hex.Substring(1, 2), 16);
                        byte g = Convert.ToByte(hex.Substring(3, 2), 16);
                        byte b = Convert.ToByte(hex.Substring(5, 2), 16);
                        return (r, g, b);
                    }
                }

                if (Color.HasValue)
                {
                    // Alpha is dropped because only R, G and B reach the css rgb() string.
                    var color = System.Drawing.Color.FromKnownColor(Color.Value);
                    return (color.R, color.G, color.B);
                }

                // Null makes EffectiveColorCss fall back to its default colour.
                return null;
            }
        }

        /// <summary>Parsed secondary/accent color as (r, g, b) —
        /// GradientColorHex wins over GradientColor.</summary>
        private (byte r, byte g, byte b)? GradientColorRgb
        {
            get
            {
                // This follows the same rules as the primary colour: "#RGB" or "#RRGGBB" wins, and
                // anything else falls through to GradientColor.
                if (!string.IsNullOrEmpty(GradientColorHex) && GradientColorHex.StartsWith("#") && GradientColorHex[1..].All(char.IsAsciiHexDigit))
                {
                    string hex = GradientColorHex.Length == 4
                        ? $"#{GradientColorHex[1]}{GradientColorHex[1]}{GradientColorHex[2]}{GradientColorHex[2]}{GradientColorHex[3]}{GradientColorHex[3]}"
                        : GradientColorHex;
                    if (hex.Length == 7)
                    {
                        byte r = Convert.ToByte(hex.Substring(1, 2), 16);
                        byte g = Convert.ToByte(hex.Substring(3, 2), 16);
                        byte b = Convert.ToByte(hex.Substring(5, 2), 16);
                        return (r, g, b);
                    }
                }

                if (GradientColor.HasValue)
                {
                    var color = System.Drawing.Color.FromKnownColor(GradientColor.Value);
                    return (color.R, color.G, color.B);
                }

                // Null makes the gradient colour fall back to the primary colour, so the gradient
                // style renders as one colour.
                return null;
            }
        }

        /// <summary>Parsed primary color as css rgb() string, fallback
        /// blue-ish (#0d6efd). Set as the element's color attribute.</summary>
        private string EffectiveColorCss =>
            EffectiveColorRgb is (byte r, byte g, byte b) ? $"rgb({r},{g},{b})" : "#0d6efd";

        /// <summary>Parsed secondary color as css rgb() string, fallback
        /// to the primary color. Set as gradient-color attribute.</summary>
        private string EffectiveGradientColorCss =>
            GradientColorRgb is (byte r, byte g, byte b) ? $"rgb({r},{g},{b})" : EffectiveColorCss;

        /// <summary>One-shot first-presence activation: Import +
        /// EnsureCore only. No render callback is registered now or
        /// ever.</summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Nothing is imported while Enabled is false, because no element is rendered then.
            // Activation waits for the first enabled render.
            if (Enabled && !_coreEnsured)
            {
                try
                {
                    // ??= keeps a module already imported by an earlier attempt, so a retry after
                    // a failed ensureCore does not import it again.
                    _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                        "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                    await _bridge.InvokeVoidAsync("ensureCore");
                    // This is set only after both calls succeed. If either call fails, the flag
                    // stays false and the next render tries again.
                    _coreEnsured = true;
                }
                catch
                {
                    // A failed package load keeps the element inert.
                }
            }
        }

        /// <summary>
        /// This becomes true once, after the import and ensureCore have both completed.
        /// </summary>
        private bool _coreEnsured;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // When disabled, no frames are emitted at all, so the element and its reference are
            // gone until Enabled returns.
            if (!Enabled)
            {
                return;
            }

            // Sequence numbers are fixed literals per call site. Blazor diffs on them, so they
            // must not be renumbered dynamically or reused.
            __builder.OpenElement(0, "rennedex-progress-circle");
            // Live props: every parameter is forwarded as an attribute.
            __builder.AddAttribute(1, "percent", FillPercent.ToString(
                "0.######", CultureInfo.InvariantCulture));
            // Every number is written with invariant culture so the element always reads '.' as
            // the decimal point, whatever the server culture is.
            __builder.AddAttribute(2, "diameter", EffectiveDiameter.ToString(
                CultureInfo.InvariantCulture));
            __builder.AddAttribute(3, "stroke-width", StrokeWidth.ToString(
                CultureInfo.InvariantCulture));
            __builder.AddAttribute(4, "color", EffectiveColorCss);
            __builder.AddAttribute(5, "gradient-color",
                EffectiveGradientColorCss);
            __builder.AddAttribute(6, "track-color", TrackColor);
            __builder.AddAttribute(7, "circle-style", CircleStyleAttribute);
            // A null value omits the attribute. The label is shown by default and hidden only by
            // an explicit "false".
            __builder.AddAttribute(8, "show-label",
                ShowLabel ? null : "false");
            __builder.AddAttribute(9, "label", LabelText);
            // help-text is OMITTED when HelpText is empty; the position
            // attribute is emitted unconditionally for a stable
            // attribute set.
            __builder.AddAttribute(10, "help-text",
                string.IsNullOrEmpty(HelpText) ? null : HelpText);
            __builder.AddAttribute(11, "help-text-position",
                HelpTextPositionAttribute);
            // An empty string emits a bare boolean attribute, and null removes it.
            __builder.AddAttribute(12, "disabled",
                Disabled ? (string?)"" : null);
            __builder.AddAttribute(13, "css-class",
                string.IsNullOrEmpty(CssClass) ? null : CssClass);
            // The capture is added after all attributes, because Blazor accepts attributes only
            // directly after OpenElement or other attributes.
            __builder.AddElementReferenceCapture(14, __value => _element = __value);
            __builder.CloseElement();
        }

        /// <summary>
        /// Disposes the bridge module reference
        /// (<c>rennedexCoreBridge.js</c>); swallows
        /// <c>JSDisconnectedException</c> / <c>JSException</c> /
        /// <c>InvalidOperationException</c> (a torn-down host page may
        /// already be gone).
        /// </summary>
        async ValueTask IAsyncDisposable.DisposeAsync()
        {
            try
            {
                if (_bridge is not null)
                {
                    await _bridge.DisposeAsync();
                }
            }
            catch (JSDisconnectedException)
            {
            }
            catch (JSException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            // Clearing the field makes a second dispose a no-op.
            _bridge = null;
        }
    }
}
