using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System.Globalization;
using System.Text.Json;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Controls;

public class RennedexNumericInput : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Gets and sets the current numeric value.
    /// </summary>
    [Parameter]
    public decimal Value { get; set; }
    /// <summary>
    /// Gets and sets an event callback for when the value changes.
    /// </summary>
    [Parameter]
    public EventCallback<decimal> ValueChanged { get; set; }
    /// <summary>
    /// Gets and sets whether the input is enabled for user interaction.
    /// </summary>
    [Parameter]
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Gets and sets whether the input is disabled.
    /// </summary>
    [Parameter]
    public bool Disabled { get; set; } = false;
    /// <summary>
    /// Gets and sets the minimum allowed value.
    /// </summary>
    [Parameter]
    public decimal? MinValue { get; set; }
    /// <summary>
    /// Gets and sets the maximum allowed value.
    /// </summary>
    [Parameter]
    public decimal? MaxValue { get; set; }
    /// <summary>
    /// Gets and sets the increment / decrement step when the spinner buttons are used. Defaults to 1 when not provided.
    /// </summary>
    [Parameter]
    public decimal? Step { get; set; } = 1;
    /// <summary>
    /// Gets and sets the number of decimal places to display.
    /// </summary>
    [Parameter]
    public int? Decimals { get; set; } = null;
    /// <summary>
    /// Gets and sets the decimal places to display in normal mode.
    /// </summary>
    [Parameter]
    public int? DecimalPlaces { get; set; } = null;
    /// <summary>
    /// Gets and sets the input placeholder text.
    /// </summary>
    [Parameter]
    public string Placeholder { get; set; } = string.Empty;
    /// <summary>
    /// Gets and sets the input label.
    /// </summary>
    [Parameter]
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Gets and sets the current culture for formatting.
    /// </summary>
    [Parameter]
    public CultureInfo? Culture { get; set; } = null;
    /// <summary>
    /// Gets and sets whether to show the formatted value preview.
    /// </summary>
    [Parameter]
    public bool ShowFormattedPreview { get; set; } = false;
    /// <summary>
    /// Gets and sets the numeric validation mode.
    /// </summary>
    [Parameter]
    public NumericValidation Validation { get; set; } = NumericValidation.Decimal;
    /// <summary>
    /// Gets and sets custom thousand separator.
    /// </summary>
    [Parameter]
    public string? ThousandSeparator { get; set; } = null;
    /// <summary>
    /// Gets and sets whether to show the currency symbol for currency type.
    /// </summary>
    [Parameter]
    public bool ShowCurrencySymbol { get; set; } = true;
    /// <summary>
    /// Gets and sets whether to show leading symbol for percentage type.
    /// </summary>
    [Parameter]
    public bool ShowLeadingSymbol { get; set; } = true;
    /// <summary>
    /// Gets and sets whether to show trailing symbol for percentage type.
    /// </summary>
    [Parameter]
    public bool ShowTrailingSymbol { get; set; } = true;
    /// <summary>
    /// Gets and sets whether to show the range slider beneath the input.
    /// </summary>
    [Parameter]
    public bool ShowRangeSlider { get; set; } = false;
    /// <summary>
    /// Gets and sets the text alignment inside the input field.
    /// </summary>
    [Parameter]
    public NumericTextAlignment TextAlignment { get; set; }
    /// <summary>
    /// Gets and sets a callback for when the user has entered a new value.
    /// </summary>
    [Parameter]
    public EventCallback<decimal> OnValueEntered { get; set; }

    /// <summary>Raised when the user empties the box.</summary>
    [Parameter]
    public EventCallback OnValueCleared { get; set; }
    /// <summary>
    /// Gets and sets a callback fired when the input receives focus.
    /// </summary>
    [Parameter]
    public EventCallback OnFocusIn { get; set; }
    /// <summary>
    /// Gets and sets a callback fired when the input loses focus.
    /// </summary>
    [Parameter]
    public EventCallback OnFocusOut { get; set; }
    /// <summary>
    /// Gets and sets the CSS class to apply to the component.
    /// </summary>
    [Parameter]
    public string CssClass { get; set; } = string.Empty;
    /// <summary>
    /// Gets and sets the inline style to apply to the component.
    /// </summary>
    [Parameter]
    public string Style { get; set; } = string.Empty;
    /// <summary>
    /// Gets and sets the cascaded RennedexAppState.
    /// </summary>
    [CascadingParameter]
    public RennedexRootComponentBase? RennedexAppState { get; set; } = null;
    /// <summary>
    /// Gets and sets the cascaded RennedexCultureState.
    /// </summary>
    [CascadingParameter]
    public RennedexCultureState? CultureState { get; set; } = null;

    /// <summary>
    /// Translates a string by key using the cascaded culture state (preferred) or app state.
    /// Falls back to the provided default if neither culture state nor app state is available.
    /// </summary>
    private string L(string key, string fallback)
        => CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;
    /// <summary>
    /// Gets the CSS class for the text alignment.
    /// </summary>
    private string AlignmentCssClass => TextAlignment == NumericTextAlignment.Right
        ? "rennedex-align-right"
        : string.Empty;

    /// <summary>
    /// Returns null when no class is left, so Blazor omits the attribute entirely.
    /// </summary>
    private string CombinedCssClass => string.Join(' ', new[] { AlignmentCssClass, CssClass }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim() is string s && s.Length > 0 ? s : null;

    /// <summary>
    /// The effective input step, guaranteeing a non-zero value.
    /// Priority: explicit Step (when > 0) → 1 for integer → 10^-Decimals for decimal/currency → 1.
    /// </summary>
    private decimal EffectiveStep
    {
        get
        {
            // "is > 0" is false for null, zero and negative values, so the step is never zero or
            // negative. For example, Decimals 2 gives 0.01, while Decimals 0 falls through to 1.
            if (Step is > 0) return Step.Value;
            if (Validation == NumericValidation.Integer) return 1m;
            if (Decimals is > 0) return (decimal)Math.Pow(10, -Decimals.Value);
            return 1m;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When Enabled is false nothing renders and no element is captured, and OnAfterRenderAsync
        // tears the listeners down. Disabled instead renders the field with a disabled attribute.
        if (!Enabled)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rennedex-numeric-input-wrapper");

        if (!string.IsNullOrEmpty(Label))
        {
            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "class", "rennedex-numeric-input-label");
            builder.AddContent(4, Label);
            builder.CloseElement();
        }

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "rennedex-numeric-input-container");
        builder.OpenElement(7, "rennedex-numeric-input");
        // Numbers go to the element with the invariant culture so the core always receives a dot
        // decimal, whatever the page culture is.
        builder.AddAttribute(8, "valid", IsValid ? "true" : "false");
        builder.AddAttribute(9, "css-class", CombinedCssClass);
        builder.AddAttribute(10, "input-style", string.IsNullOrEmpty(Style) ? null : Style);
        builder.AddAttribute(11, "value", Value.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(12, "placeholder", string.IsNullOrEmpty(Placeholder) ? null : Placeholder);
        // An empty string renders the boolean attribute, and null omits it.
        builder.AddAttribute(13, "disabled", Disabled ? "" : null);
        builder.AddAttribute(14, "min", MinValue?.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(15, "max", MaxValue?.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(16, "step", EffectiveStep.ToString(CultureInfo.InvariantCulture));
        builder.AddElementReferenceCapture(17, reference => _element = reference);
        builder.CloseElement();
        builder.CloseElement();

        if (!IsValid && !string.IsNullOrEmpty(ValidationMessage))
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "rennedex-numeric-input-validation-message");
            builder.AddContent(20, ValidationMessage);
            builder.CloseElement();
        }

        // The slider needs both bounds, because they become its min and max.
        if (ShowRangeSlider && MinValue.HasValue && MaxValue.HasValue)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "rennedex-numeric-slider-container");

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "rennedex-numeric-slider-track-area");

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "rennedex-numeric-slider-visual");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "rennedex-numeric-slider-fill");
            // The invariant culture keeps CSS receiving "37.5" rather than a comma decimal.
            builder.AddAttribute(29, "style", "width: " + SliderPercent.ToString(CultureInfo.InvariantCulture) + "%");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(30, "\n                ");

            builder.OpenElement(31, "input");
            builder.AddAttribute(32, "type", "range");
            builder.AddAttribute(33, "class", "rennedex-numeric-slider-input");
            builder.AddAttribute(34, "min", MinValue.Value.ToString(CultureInfo.InvariantCulture));
            builder.AddAttribute(35, "max", MaxValue.Value.ToString(CultureInfo.InvariantCulture));
            builder.AddAttribute(36, "step", SliderStep.ToString(CultureInfo.InvariantCulture));
            builder.AddAttribute(37, "value", ClampedSliderValue.ToString(CultureInfo.InvariantCulture));
            builder.AddAttribute(38, "disabled", Disabled);
            builder.AddAttribute<ChangeEventArgs>(39, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleSliderInput));
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(40, "\n            ");

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "rennedex-numeric-slider-labels");
            builder.OpenElement(43, "span");
            builder.AddContent(44, MinValue.Value);
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n                ");
            builder.OpenElement(46, "span");
            builder.AddContent(47, MaxValue.Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        if (ShowFormattedPreview && !string.IsNullOrEmpty(FormattedValue))
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "rennedex-numeric-input-preview");
            builder.OpenElement(50, "small");
            builder.AddContent(51, "Formatted: ");
            builder.AddContent(52, FormattedValue);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        UpdateFormattedValue();
        // Only the app state is subscribed, and it must be unsubscribed in DisposeAsync.
        if (RennedexAppState is not null)
            RennedexAppState.CultureChanged += OnCultureChanged;
    }

    /// <summary>
    /// The event may be raised off the renderer's context, so the re-render is dispatched through
    /// InvokeAsync.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    protected override void OnParametersSet()
    {
        // RennedexFilter passes IntegerOnly and IntegerAndDecimal; they follow the Integer and
        // Decimal rules.
        Validation = Validation switch
        {
            NumericValidation.IntegerOnly => NumericValidation.Integer,
            NumericValidation.IntegerAndDecimal => NumericValidation.Decimal,
            var mode => mode
        };
        // Recomputed on each parameter set so a new Value or culture from the parent shows in the
        // preview.
        UpdateFormattedValue();
    }

    /// <summary>
    /// Gets the effective culture to use for formatting.
    /// Priority: Culture parameter → CultureState (cascaded) → RennedexAppState (cascaded) → CurrentCulture.
    /// </summary>
    private CultureInfo GetEffectiveCulture()
    {
        if (Culture is not null)
            return Culture;

        if (CultureState is not null)
            return CultureState.GetCultureInfo();

        if (RennedexAppState is not null)
            return RennedexAppState.GetCultureInfo();

        return CultureInfo.CurrentCulture;
    }

    /// <summary>
    /// Gets the effective decimal places count.
    /// Priority: DecimalPlaces parameter → Decimals parameter → Default based on validation mode.
    /// </summary>
    private int GetEffectiveDecimalPlaces()
    {
        // DecimalPlaces controls display only. Decimals also sets rounding and step, so both can
        // be used together.
        if (DecimalPlaces.HasValue)
            return DecimalPlaces.Value;

        if (Decimals.HasValue)
            return Decimals.Value;

        return Validation == NumericValidation.Integer ? 0 : 2;
    }

    /// <summary>
    /// Runs after every render, because _element is only captured once the custom element exists.
    /// _listening keeps the listeners from being wired twice. If wiring throws, _listening stays
    /// false and the next render tries again.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Wire core listeners when enabled and not yet listening
        if (Enabled && !_listening && !_attaching)
        {
            _attaching = true;
            try
            {
                // The module reference is cached and reused across disable and enable cycles, and
                // it is released only in DisposeAsync.
                _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");

                // Ensure the core is loaded
                await _bridge.InvokeVoidAsync("ensureCore");

                // One .NET reference serves all three listeners and is released only when the
                // component is disposed.
                _dotNetRef ??= DotNetObjectReference.Create(this);

                _changeHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                    "listen", _element, "rennedex:change", _dotNetRef, nameof(HandleCoreChange));
                _focusHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                    "listen", _element, "rennedex:focus", _dotNetRef, nameof(HandleCoreFocus));
                _blurHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                    "listen", _element, "rennedex:blur", _dotNetRef, nameof(HandleCoreBlur));

                // _pushedInitial is reset on every wiring so that after a disable and enable cycle
                // the current Value is pushed again, even if it has not changed.
                _listening = true;
                _pushedInitial = false;
            }
            catch
            {
                // Circuit closed during wiring — stop cleanly.
            }
            finally
            {
                _attaching = false;
            }
        }
        // Tear down when the input is disabled
        else if (!Enabled && _listening)
        {
            await DisposeListenersAsync();
        }

        // Push the current value to the core whenever it changes (or for the first time)
        if (Enabled && _listening)
        {
            // Pushing only on change avoids a JS round trip on every render.
            if (!_pushedInitial || _lastPushedValue != Value)
            {
                try
                {
                    var json = JsonSerializer.Serialize(new PropsPayload<decimal>(Value));
                    await _bridge!.InvokeVoidAsync("setProps", _element, json);

                    // The pushed state is recorded only after a successful call, so a failed push
                    // is retried on the next render.
                    _lastPushedValue = Value;
                    _pushedInitial = true;
                }
                catch (Microsoft.JSInterop.JSDisconnectedException) { }
                catch (Microsoft.JSInterop.JSException) { }
                catch (System.InvalidOperationException) { }
            }
        }
    }

    [JSInvokable]
    public async Task HandleCoreChange(JsonElement detail)
    {
        // An emptied box reports null. Value becomes 0 and counts as pushed, so a host that binds
        // 0 for "no value" (as RennedexFilter does) leaves the box empty; others push their value
        // back.
        if (detail.TryGetProperty("value", out var cleared) && cleared.ValueKind == JsonValueKind.Null)
        {
            Value = 0;
            _lastPushedValue = 0;
            _pushedInitial = true;
            await OnValueCleared.InvokeAsync();
            return;
        }

        // Events whose detail has no numeric value are ignored and leave Value unchanged.
        // GetDecimal throws a FormatException when the number cannot be represented as a decimal.
        decimal newValue;
        if (detail.TryGetProperty("value", out var val) && val.ValueKind == JsonValueKind.Number)
            newValue = val.GetDecimal();
        else
            return;

        // Honor the decimals limit
        if (Decimals is >= 0)
            newValue = Math.Round(newValue, Decimals.Value, MidpointRounding.AwayFromZero);

        // By here newValue is rounded to Decimals places away from zero. For example, Decimals 2
        // turns 2.345 into 2.35 and -2.345 into -2.35. DecimalPlaces has no effect on this
        // rounding.
        Value = newValue;
        // Recording the value as already pushed stops the next render from sending it straight
        // back to the core.
        _lastPushedValue = newValue;
        _pushedInitial = true;
        await ValueChanged.InvokeAsync(Value);
        await OnValueEntered.InvokeAsync(Value);
        ValidateInput();
        UpdateFormattedValue();
        // The parent's re-render ran before validation, so the message needs a render of its own.
        StateHasChanged();
    }

    [JSInvokable]
    public async Task HandleCoreFocus(JsonElement detail)
    {
        await OnFocusIn.InvokeAsync();
    }

    [JSInvokable]
    public async Task HandleCoreBlur(JsonElement detail)
    {
        // Validation runs on blur as well as on change, so messages update when the user leaves
        // the field.
        ValidateInput();
        UpdateFormattedValue();
        StateHasChanged();
        await OnFocusOut.InvokeAsync();
    }

    /// <summary>
    /// Validates the input based on current settings.
    /// </summary>
    private void ValidateInput()
    {
        // The checks run in order min, max, then mode, and only the first failure is reported.
        // With MinValue 5 and Value 3 the message reads "Value must be at least 5." even in
        // Percentage mode.
        if (MinValue.HasValue && Value < MinValue.Value)
        {
            IsValid = false;
            ValidationMessage = string.Format(L("NumericInput_MinValue", "Value must be at least {0}."), MinValue.Value);
            return;
        }

        if (MaxValue.HasValue && Value > MaxValue.Value)
        {
            IsValid = false;
            ValidationMessage = string.Format(L("NumericInput_MaxValue", "Value must be at most {0}."), MaxValue.Value);
            return;
        }

        switch (Validation)
        {
            case NumericValidation.Integer:
                // Math.Floor(-2.5) is -3, so negative fractions fail as well, while 4.0 passes.
                if (Value != Math.Floor(Value))
                {
                    IsValid = false;
                    ValidationMessage = L("NumericInput_WholeNumber", "Value must be a whole number.");
                    return;
                }
                break;
            case NumericValidation.Percentage:
                // Percentage values are expected in the range 0 to 100, which matches the division
                // by 100 in UpdateFormattedValue.
                if (Value < 0 || Value > 100)
                {
                    IsValid = false;
                    ValidationMessage = L("NumericInput_PercentageRange", "Percentage must be between 0 and 100.");
                    return;
                }
                break;
        }

        IsValid = true;
        ValidationMessage = string.Empty;
    }

    /// <summary>
    /// Updates the formatted value preview using effective culture and decimal places.
    /// </summary>
    private void UpdateFormattedValue()
    {
        var effectiveCulture = GetEffectiveCulture();
        var decimalPlaces = GetEffectiveDecimalPlaces();

        // The culture's NumberFormatInfo can be read-only, and setting a separator on it would
        // throw. The clone is a writable copy, and the culture itself stays unchanged.
        var numberFormat = (NumberFormatInfo)effectiveCulture.NumberFormat.Clone();

        // Apply custom separators if provided
        if (ThousandSeparator is not null)
        {
            numberFormat.NumberGroupSeparator = ThousandSeparator;
            numberFormat.CurrencyGroupSeparator = ThousandSeparator;
            numberFormat.PercentGroupSeparator = ThousandSeparator;
        }

        // P multiplies by 100, so Value is stored as 0 to 100 and divided first. For example, 12.5
        // with 2 places gives "12.50%" in en-US. Integer mode always uses N0 and ignores decimal
        // places.
        FormattedValue = Validation switch
        {
            NumericValidation.Currency => ShowCurrencySymbol
                ? Value.ToString("C" + decimalPlaces, numberFormat)
                : Value.ToString("N" + decimalPlaces, numberFormat),
            NumericValidation.Integer => Value.ToString("N0", numberFormat),
            NumericValidation.Percentage => (Value / 100).ToString("P" + decimalPlaces, numberFormat),
            NumericValidation.Decimal => Value.ToString("N" + decimalPlaces, numberFormat),
            _ => Value.ToString("N2", numberFormat)
        };
    }
    /// <summary>
    /// Gets and sets whether the current input value is valid.
    /// </summary>
    private bool IsValid { get; set; } = true;
    /// <summary>
    /// Gets and sets the current validation message (if any).
    /// </summary>
    private string ValidationMessage { get; set; } = string.Empty;
    /// <summary>
    /// Gets and sets the formatted display value.
    /// </summary>
    private string FormattedValue { get; set; } = string.Empty;
    /// <summary>
    /// Gets the current percentage (0-100) of the value within the min/max range.
    /// Returns 0 if range is not set or invalid.
    /// </summary>
    private double SliderPercent
    {
        get
        {
            // Equal bounds would divide zero by zero and give NaN in double, so 0 is returned
            // instead. The clamp keeps the result within 0 to 100. For example, min 0, max 200 and
            // value 75 give 37.5.
            if (!MinValue.HasValue || !MaxValue.HasValue || MaxValue.Value == MinValue.Value)
                return 0;

            var clamped = Math.Max((double)MinValue.Value, Math.Min((double)MaxValue.Value, (double)Value));
            return ((clamped - (double)MinValue.Value) / ((double)MaxValue.Value - (double)MinValue.Value)) * 100;
        }
    }

    /// <summary>
    /// Gets the current value, clamped to min/max range if set.
    /// </summary>
    private decimal ClampedSliderValue
    {
        get
        {
            if (!MinValue.HasValue || !MaxValue.HasValue)
                return Value;

            return Math.Max(MinValue.Value, Math.Min(MaxValue.Value, Value));
        }
    }

    /// <summary>
    /// Gets the slider step based on validation mode and decimal places.
    /// </summary>
    private decimal SliderStep
    {
        get
        {
            if (Step is > 0) return Step.Value;
            if (Validation == NumericValidation.Integer) return 1m;
            // This can differ from EffectiveStep. Decimals 0 gives 1, a negative Decimals of -1
            // gives 10, and with no Decimals the step is 0.01 where EffectiveStep gives 1.
            if (Decimals is { } d) return (decimal)Math.Pow(10, -d);
            return 0.01m;
        }
    }

    /// <summary>
    /// Handles slider input and updates single value.
    /// </summary>
    private async Task HandleSliderInput(ChangeEventArgs e)
    {
        // A range input reports its value with a dot separator, so it is parsed with the invariant
        // culture. A null value is read as 0.
        if (!decimal.TryParse(e.Value?.ToString() ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out var newValue))
            return;

        if (Decimals is >= 0)
            newValue = Math.Round(newValue, Decimals.Value, MidpointRounding.AwayFromZero);
        else if (Validation == NumericValidation.Integer)
            newValue = Math.Round(newValue, 0, MidpointRounding.AwayFromZero);

        // Clamping happens after rounding, so a value that rounds past a bound is pulled back to
        // that bound.
        if (MinValue.HasValue && newValue < MinValue.Value)
            newValue = MinValue.Value;

        if (MaxValue.HasValue && newValue > MaxValue.Value)
            newValue = MaxValue.Value;

        // _lastPushedValue is left unchanged here, so the next render sees a difference and pushes
        // the slider's value to the core, which keeps the text field in step with the slider.
        Value = newValue;
        await ValueChanged.InvokeAsync(Value);
        await OnValueEntered.InvokeAsync(Value);
        ValidateInput();
        UpdateFormattedValue();
    }
    /// <summary>
    /// IJSRuntime instance injected into the component.
    /// </summary>
    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;
    private ElementReference _element;
    private IJSObjectReference? _bridge;
    private IJSObjectReference? _changeHandle;
    private IJSObjectReference? _focusHandle;
    private IJSObjectReference? _blurHandle;
    private DotNetObjectReference<RennedexNumericInput>? _dotNetRef;
    private bool _listening;
    private bool _attaching;
    private bool _pushedInitial;
    private decimal _lastPushedValue;

    /// <summary>
    /// Disposes of all registered core listener handles.
    /// Called when the input is disabled or the component is disposed.
    /// </summary>
    private async Task DisposeListenersAsync()
    {
        // Each handle is released in the core through the bridge, then as a JS reference. Errors
        // are caught per handle so one failure does not stop the rest. The fields are cleared in
        // any case so re-enabling wires fresh listeners.
        foreach (var handle in new[] { _changeHandle, _focusHandle, _blurHandle })
        {
            if (handle is not null)
            {
                try
                {
                    if (_bridge is not null)
                        await _bridge.InvokeVoidAsync("dispose", handle);
                    await handle.DisposeAsync();
                }
                catch (Microsoft.JSInterop.JSDisconnectedException) { }
                catch (Microsoft.JSInterop.JSException) { }
                catch (System.InvalidOperationException) { }
            }
        }
        _changeHandle = null;
        _focusHandle = null;
        _blurHandle = null;
        _listening = false;
    }

    /// <summary>
    /// Releases unmanaged and managed resources used by the component.
    /// </summary>
    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        // Unsubscribe from culture-change event
        if (RennedexAppState is not null)
            RennedexAppState.CultureChanged -= OnCultureChanged;

        // Listeners are removed before the bridge is disposed because their removal goes through
        // the bridge. _dotNetRef is disposed last so callbacks from the core stay valid until the
        // listeners are gone.
        await DisposeListenersAsync();

        try
        {
            if (_bridge is not null)
                await _bridge.DisposeAsync();
        }
        catch (Microsoft.JSInterop.JSDisconnectedException) { }
        catch (Microsoft.JSInterop.JSException) { }
        catch (System.InvalidOperationException) { }

        _bridge = null;

        _dotNetRef?.Dispose();
        _dotNetRef = null;
    }
}
