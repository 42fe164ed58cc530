using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Controls;

// Server-side wrapper around the `<rennedex-slider>` web component. This class's only DOM
// output is the `<rennedex-slider>` element itself.
//
// Every client-side step goes through the shared bridge module
// `wwwroot/js/rennedexCoreBridge.js`: `ensureCore` makes sure the core script is loaded,
// `listen` relays the element's `rennedex:input` CustomEvent to this instance's
// `[JSInvokable] HandleCoreInput`, and `setProps` pushes the current value(s).
public class RennedexSlider : ComponentBase, IAsyncDisposable
{
    private ElementReference _element;
    // The shared bridge ES module reference (`rennedexCoreBridge.js`).
    private IJSObjectReference? _bridge;
    private IJSObjectReference? _inputHandle;
    private DotNetObjectReference<RennedexSlider>? _dotNetRef;
    private bool _listening;
    private bool _attaching;
    // Set once the current props have been pushed after the listener was registered.
    private bool _pushedInitial;

    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    /// <summary>When false, nothing is rendered and no client-side script is loaded.</summary>
    [Parameter] public bool Enabled { get; set; } = true;

    [Parameter] public string? Label { get; set; }
    [Parameter] public double Value { get; set; }
    [Parameter] public EventCallback<double> ValueChanged { get; set; }
    [Parameter] public EventCallback<double> OnValueChanged { get; set; }
    [Parameter] public bool Range { get; set; }
    [Parameter] public double ValueLow { get; set; }
    [Parameter] public EventCallback<double> ValueLowChanged { get; set; }
    [Parameter] public EventCallback<double> OnValueLowChanged { get; set; }
    [Parameter] public double ValueHigh { get; set; } = 100;
    [Parameter] public EventCallback<double> ValueHighChanged { get; set; }
    [Parameter] public EventCallback<double> OnValueHighChanged { get; set; }
    [Parameter] public double Min { get; set; } = 0;
    [Parameter] public double Max { get; set; } = 100;
    [Parameter] public double Step { get; set; } = 1;
    [Parameter] public double MinGap { get; set; } = 0;
    [Parameter] public string? ColorLow { get; set; }
    [Parameter] public string? ColorHigh { get; set; }
    [Parameter] public bool ShowTicks { get; set; } = false;
    [Parameter] public bool ShowLabels { get; set; } = true;
    [Parameter] public bool ShowValue { get; set; } = true;
    [Parameter] public string? LabelLow { get; set; }
    [Parameter] public string? LabelHigh { get; set; }
    [Parameter] public string ValueFormat { get; set; } = "0";
    [Parameter] public bool Disabled { get; set; } = false;
    [Parameter] public string? Color { get; set; }
    [Parameter] public RennedexComponentSize Size { get; set; } = RennedexComponentSize.Medium;
    [Parameter] public string CssClass { get; set; } = string.Empty;

    // `Size` enum -> the web component's lowercase `size` attribute string.
    private string SizeAttr => Size switch
    {
        RennedexComponentSize.Small => "small",
        RennedexComponentSize.Large => "large",
        _ => "medium",
    };

    // Range values clamped to [Min, Max] and kept at least MinGap apart.
    private double EffectiveValueLow => Math.Clamp(Math.Clamp(ValueLow, Min, Math.Max(Min, ValueHigh - MinGap)), Min, Max);
    /// <summary>
    /// EffectiveValueLow is settled first. High is then raised to at least low + MinGap, capped at
    /// Max. Example with Min 0, Max 100 and MinGap 10: ValueLow 20 with ValueHigh 5 gives low 0,
    /// because its upper bound is max(0, 5 - 10) = 0, and high 10. ValueLow 95 with ValueHigh 100
    /// gives low 90 and high 100. If Max - Min is below MinGap, the gap cannot be kept and both are
    /// only clamped to [Min, Max].
    /// </summary>
    private double EffectiveValueHigh => Math.Clamp(Math.Clamp(ValueHigh, Math.Min(Max, EffectiveValueLow + MinGap), Max), Min, Max);

    /// <summary>Custom-property style on the host for the accent or the Range thumb colors.</summary>
    private string RootStyle
    {
        get
        {
            List<string> parts = [];
            // In range mode only the two thumb colours apply and Color is ignored. In single mode
            // ColorLow and ColorHigh are ignored.
            if (Range)
            {
                string? low = ResolveCssColor(ColorLow);
                if (!string.IsNullOrEmpty(low))
                    parts.Add($"--isa-slider-thumb-low: {low}");
                string? high = ResolveCssColor(ColorHigh);
                if (!string.IsNullOrEmpty(high))
                    parts.Add($"--isa-slider-thumb-high: {high}");
            }
            else
            {
                string? accent = ResolveCssColor(Color);
                if (!string.IsNullOrEmpty(accent))
                    parts.Add($"--isa-slider-accent: {accent}");
            }
            // Entries are joined without a trailing separator. An empty list yields "", so no
            // custom properties are set.
            return string.Join("; ", parts);
        }
    }

    /// <summary>Inline color on the Range low-value output so it tracks <see cref="ColorLow"/>.</summary>
    private string LowValueColorStyle =>
        Range && !string.IsNullOrEmpty(ResolveCssColor(ColorLow))
            ? $"color: {ResolveCssColor(ColorLow)}; font-weight: 600;"
            : "";

    /// <summary>Inline color on the Range high-value output so it tracks <see cref="ColorHigh"/>.</summary>
    private string HighValueColorStyle =>
        Range && !string.IsNullOrEmpty(ResolveCssColor(ColorHigh))
            ? $"color: {ResolveCssColor(ColorHigh)}; font-weight: 600;"
            : "";

    /// <summary>Normalizes a consumer color string into a valid CSS color for the web component's
    /// custom properties. Accepts #hex (incl. 3-digit shorthand), rgb()/rgba(), and CSS named colors
    /// (e.g. "CadetBlue"). Returns "" for unrecognized input so the web default accent is kept.</summary>
    private static string ResolveCssColor(string? color)
    {
        if (string.IsNullOrWhiteSpace(color))
            return "";
        string trimmed = color.Trim();
        if (trimmed.StartsWith('#'))
        {
            // Lowercased so the pattern only needs a-f.
            string hex = trimmed.ToLowerInvariant();
            // The length includes the '#', so "#abc" becomes "#aabbcc".
            if (hex.Length == 4)
                hex = $"#{hex[1]}{hex[1]}{hex[2]}{hex[2]}{hex[3]}{hex[3]}";
            // Only six hex digits pass. Four- or eight-digit forms and any other length return "".
            if (hex.Length == 7 && Regex.IsMatch(hex, @"^#[0-9a-f]{6}$"))
                return hex;
            return "";
        }
        // The text is passed through as given, without checking what follows the prefix.
        if (trimmed.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("rgba(", StringComparison.OrdinalIgnoreCase))
            return trimmed;
        // KnownColor names match case-insensitively. The result is written as rgb() without the
        // alpha channel.
        if (Enum.TryParse<System.Drawing.KnownColor>(trimmed, ignoreCase: true, out var known))
        {
            var c = System.Drawing.Color.FromKnownColor(known);
            return $"rgb({c.R},{c.G},{c.B})";
        }
        return "";
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With Enabled false nothing is emitted and no element reference is captured. The next
        // OnAfterRenderAsync removes any existing listener.
        if (!Enabled)
            return;
        builder.OpenElement(0, "rennedex-slider");
        // Range and disabled are written as "" to be present and null to be left out. The
        // show-ticks, show-labels and show-value attributes are always written as "true" or
        // "false".
        builder.AddAttribute(1, "range", Range ? "" : null);
        // Numbers use the invariant culture, so the decimal separator is "." whatever the server
        // culture.
        builder.AddAttribute(2, "min", Min.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(3, "max", Max.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(4, "step", Step.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(5, "min-gap", MinGap.ToString(CultureInfo.InvariantCulture));
        // In range mode the single value attribute is dropped. The low and high attributes carry
        // the clamped effective values, not the raw parameters.
        builder.AddAttribute(6, "value", Range ? null : Value.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(7, "value-low", Range ? EffectiveValueLow.ToString(CultureInfo.InvariantCulture) : null);
        builder.AddAttribute(8, "value-high", Range ? EffectiveValueHigh.ToString(CultureInfo.InvariantCulture) : null);
        builder.AddAttribute(9, "label", Label);
        builder.AddAttribute(10, "label-low", LabelLow);
        builder.AddAttribute(11, "label-high", LabelHigh);
        builder.AddAttribute(12, "show-ticks", ShowTicks ? "true" : "false");
        builder.AddAttribute(13, "show-labels", ShowLabels ? "true" : "false");
        builder.AddAttribute(14, "show-value", ShowValue ? "true" : "false");
        builder.AddAttribute(15, "value-format", ValueFormat);
        builder.AddAttribute(16, "disabled", Disabled ? "" : null);
        builder.AddAttribute(17, "size", SizeAttr);
        builder.AddAttribute(18, "root-style", RootStyle);
        builder.AddAttribute(19, "low-value-color-style", LowValueColorStyle);
        builder.AddAttribute(20, "high-value-color-style", HighValueColorStyle);
        builder.AddAttribute(21, "css-class", CssClass);
        builder.AddElementReferenceCapture(22, reference => _element = reference);
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The attach is retried on every render until it succeeds, not only the first one. A
        // failure leaves _listening false.
        if (Enabled && !_listening && !_attaching)
        {
            _attaching = true;
            try
            {
                // Load the shared bridge module and make sure the core script is present.
                _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                await _bridge.InvokeVoidAsync("ensureCore");
                // Instance-scoped relay: the element's 'rennedex:input' event is forwarded
                // to `[JSInvokable] HandleCoreInput`.
                _dotNetRef ??= DotNetObjectReference.Create(this);
                // _element is set here only because this runs after BuildRenderTree captured it.
                // If Enabled goes false and back to true, a new element is rendered and a new
                // listener is attached to it.
                _inputHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                    "listen", _element, "rennedex:input", _dotNetRef, "HandleCoreInput");
                _listening = true;
                _pushedInitial = false;
            }
            catch
            {
                // Not running in a browser yet (e.g. prerender) — nothing to wire; the
                // listener is attached on a later render.
            }
            finally
            {
                _attaching = false;
            }
        }
        else if (!Enabled && _listening)
        {
            // After a render with Enabled false the element is gone. The bridge module stays
            // loaded for reuse if Enabled returns.
            await DisposeInputListenerAsync();
        }

        // Push the current value(s) on every render once the listener exists.
        if (Enabled && _listening)
        {
            try
            {
                // Unlike the switch, props are pushed after every render, even when nothing
                // changed. The JSON is {"value":n} in single mode or {"value":{"low":l,"high":h}}
                // in range mode, with member names kept as written.
                object props = Range
                    ? new
                    {
                        value = new
                        {
                            low = EffectiveValueLow,
                            high = EffectiveValueHigh,
                        },
                    }
                    : new
                    {
                        value = Value,
                    };

                // This is serialized to a string, so setProps receives JSON text rather than an
                // object.
                string json = System.Text.Json.JsonSerializer.Serialize(props);
                await _bridge!.InvokeVoidAsync("setProps", _element, json);
                _pushedInitial = true;
            }
            catch (JSDisconnectedException)
            {
                // The circuit is gone; nothing to update.
            }
            catch (JSException)
            {
                // The element/component is already gone.
            }
            catch (InvalidOperationException)
            {
                // The module was already disposed.
            }
        }
    }

    /// <summary>The `rennedex:input` relay. `detail.value` is the new number when not in range
    /// mode and an object `{ low, high }` in range mode. Malformed detail is skipped; nothing is
    /// reported while <see cref="Disabled"/> is set.</summary>
    [JSInvokable]
    public async Task HandleCoreInput(System.Text.Json.JsonElement detail)
    {
        // Events that arrive while Disabled is set are dropped without updating any value.
        if (Disabled)
            return;
        if (!detail.TryGetProperty("value", out var valueElement))
            return;
        if (Range)
        {
            // A missing or non-numeric low/high keeps the current value.
            if (valueElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                return;
            double low = valueElement.TryGetProperty("low", out var lowEl) && lowEl.TryGetDouble(out double lowValue)
                ? lowValue
                : ValueLow;
            double high = valueElement.TryGetProperty("high", out var highEl) && highEl.TryGetDouble(out double highValue)
                ? highValue
                : ValueHigh;
            // The comparison is exact, and each bound reports only when it moved. Dragging one
            // thumb therefore never reports the other.
            bool lowChanged = low != ValueLow;
            bool highChanged = high != ValueHigh;
            // The parameters are overwritten with the raw reported values before the callbacks
            // run. Clamping happens only when the next render recomputes the effective values.
            ValueLow = low;
            ValueHigh = high;
            if (lowChanged)
            {
                // The two-way binding callback runs before the On...Changed notification, and each
                // is awaited in turn.
                await ValueLowChanged.InvokeAsync(ValueLow);
                await OnValueLowChanged.InvokeAsync(ValueLow);
            }
            if (highChanged)
            {
                await ValueHighChanged.InvokeAsync(ValueHigh);
                await OnValueHighChanged.InvokeAsync(ValueHigh);
            }
        }
        else
        {
            // Single mode has no change check, so every event is reported even when the number
            // equals Value.
            if (!valueElement.TryGetDouble(out double newValue))
                return;
            Value = newValue;
            await ValueChanged.InvokeAsync(Value);
            await OnValueChanged.InvokeAsync(Value);
        }
    }

    private async Task DisposeInputListenerAsync()
    {
        if (_inputHandle is not null)
        {
            try
            {
                // The bridge removes the JS-side listener before the handle reference itself is
                // released.
                if (_bridge is not null)
                    await _bridge.InvokeVoidAsync("dispose", _inputHandle);
                await _inputHandle.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // The circuit disconnected between the C#-side guard and the JS call.
            }
            catch (JSException)
            {
                // The element/component is already gone.
            }
            catch (InvalidOperationException)
            {
                // The module was already disposed.
            }
            // Cleared even when the JS calls threw, so a later attach starts fresh.
            _inputHandle = null;
        }
        _listening = false;
    }

    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        // Removing the listener still calls into the bridge module, so it has to happen before the
        // module is disposed.
        await DisposeInputListenerAsync();
        try
        {
            if (_bridge is not null)
                await _bridge.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
            // Circuit already torn down.
        }
        catch (JSException)
        {
            // Module gone.
        }
        catch (InvalidOperationException)
        {
            // Already disposed.
        }
        _bridge = null;
        // Released last, once no JS listener can still reach HandleCoreInput through it.
        _dotNetRef?.Dispose();
        _dotNetRef = null;
    }
}
