using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Globalization;
using System.Threading.Tasks;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Controls
{
    /// <summary>
    /// Component that allows the user to select or type a time, optionally including
    /// hour and minute fields, min/max time constraints, and locale-aware display.
    /// </summary>
    public class RennedexTimeSelector : ComponentBase, System.IAsyncDisposable
    {
        // ── injected ──────────────────────────────────────────────────────────

        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

        // ── state ─────────────────────────────────────────────────────────────

        private ElementReference _element;
        private IJSObjectReference? _bridge;
        private IJSObjectReference? _changeHandle;
        private DotNetObjectReference<RennedexTimeSelector>? _dotNetRef;
        private bool _listening;
        private bool _attaching;
        private bool _pushedInitial;
        private string _lastPushedValue = "";

        /// <summary>
        /// Builds the rennedex-time-selector element with all props.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (Enabled)
            {
                __builder.OpenElement(0, "rennedex-time-selector");
                __builder.AddAttribute(1, "placeholder", EffectivePlaceholder);
                __builder.AddAttribute(2, "hour-step", HourStep.ToString(CultureInfo.InvariantCulture));
                __builder.AddAttribute(3, "minute-step", MinuteStep.ToString(CultureInfo.InvariantCulture));
                // Only the 12-hour case emits the attribute ("false"); a null value makes Blazor
                // omit it.
                __builder.AddAttribute(4, "use24-hour-format", Use24HourFormat ? null : "false");
                __builder.AddAttribute(5, "min", HmOrNull(Min));
                __builder.AddAttribute(6, "max", HmOrNull(Max));
                __builder.AddAttribute(7, "min-hour", MinHour?.ToString(CultureInfo.InvariantCulture));
                __builder.AddAttribute(8, "max-hour", MaxHour?.ToString(CultureInfo.InvariantCulture));
                __builder.AddAttribute(9, "hours-not-available", HoursNotAvailableCsv);
                // An empty string renders a bare boolean attribute; null omits it.
                __builder.AddAttribute(10, "disabled", Disabled ? "" : null);
                __builder.AddAttribute(11, "css-class", string.IsNullOrEmpty(CssClass) ? null : CssClass);
                __builder.AddAttribute(12, "render-style", RenderStyle == RennedexDateRenderStyle.Collapsed ? "collapsed" : "fullwidth");
                __builder.AddAttribute(13, "icon-css-class", string.IsNullOrEmpty(IconCssClass) ? null : IconCssClass);
                __builder.AddElementReferenceCapture(14, (__value) => { _element = __value; });
                __builder.CloseElement();
            }
        }

        // ── parameters ────────────────────────────────────────────────────────

        /// <summary>
        /// The selected time value. <see langword="null"/> means no value is set.
        /// </summary>
        [Parameter] public TimeSpan? Value { get; set; }

        /// <summary>
        /// Two-way bind callback fired when the value changes.
        /// </summary>
        [Parameter] public EventCallback<TimeSpan?> ValueChanged { get; set; }

        /// <summary>
        /// Callback fired when the user confirms a time selection.
        /// </summary>
        [Parameter] public EventCallback<TimeSpan?> OnTimeSelected { get; set; }

        /// <summary>
        /// Whether the selector is enabled. When <see langword="false"/>, no markup is rendered.
        /// </summary>
        [Parameter] public bool Enabled { get; set; } = true;

        /// <summary>
        /// Cascaded root component. When present, locale translations are read from it.
        /// </summary>
        [CascadingParameter] public RennedexRootComponentBase RennedexAppState { get; set; } = null!;

        /// <summary>
        /// Optional <see cref="RennedexCultureState"/> cascading value. When provided by a parent,
        /// translations registered on the culture state take priority over the root component.
        /// </summary>
        [CascadingParameter] public RennedexCultureState CultureState { get; set; } = null!;

        /// <summary>
        /// Input placeholder text. Auto-translated via the <c>TimeSelector_Placeholder</c> key when not supplied.
        /// </summary>
        [Parameter] public string? Placeholder { get; set; }

        /// <summary>
        /// Display format string. Defaults to <c>HH:mm</c>.
        /// </summary>
        [Parameter] public string Format { get; set; } = "HH:mm";

        /// <summary>
        /// Step used for the hour field.
        /// </summary>
        [Parameter] public int HourStep { get; set; } = 1;

        /// <summary>
        /// Step used for the minute field.
        /// </summary>
        [Parameter] public int MinuteStep { get; set; } = 1;

        /// <summary>
        /// When <see langword="false"/>, uses 12-hour clock with AM/PM.
        /// Default is <see langword="true"/> (24-hour clock).
        /// </summary>
        [Parameter] public bool Use24HourFormat { get; set; } = true;

        /// <summary>
        /// Minimum selectable time.
        /// </summary>
        [Parameter] public TimeSpan? Min { get; set; }

        /// <summary>
        /// Maximum selectable time.
        /// </summary>
        [Parameter] public TimeSpan? Max { get; set; }

        /// <summary>
        /// Whether the input is disabled.
        /// </summary>
        [Parameter] public bool Disabled { get; set; }

        /// <summary>
        /// Optional additional CSS classes applied to the host element.
        /// </summary>
        [Parameter] public string CssClass { get; set; } = "";

        /// <summary>
        /// Minimum selectable hour.
        /// </summary>
        [Parameter] public int? MinHour { get; set; }

        /// <summary>
        /// Maximum selectable hour.
        /// </summary>
        [Parameter] public int? MaxHour { get; set; }

        /// <summary>
        /// Hour values for which the corresponding popup hour block is disabled (non-clickable).
        /// </summary>
        [Parameter] public List<int>? HoursNotAvailable { get; set; }

        /// <summary>
        /// Inline vs. collapsed-to-icon layout.
        /// </summary>
        [Parameter]
        public RennedexDateRenderStyle RenderStyle { get; set; }

        /// <summary>
        /// Optional custom CSS class for the toggle icon (Collapsed mode only).
        /// </summary>
        [Parameter] public string? IconCssClass { get; set; }

        // ── helpers ───────────────────────────────────────────────────────────

        private string L(string key, string fallback)
        {
            // Culture state is asked first, then the root component, then the fallback; a null
            // result from either lookup falls through to the next.
            return CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;
        }

        /// <summary>
        /// An explicit Placeholder, even an empty one, wins over the translated text.
        /// </summary>
        private string EffectivePlaceholder => Placeholder ?? L("TimeSelector_Placeholder", "Select a time...");

        /// <summary>
        /// Uses only the Hours and Minutes components, so days and seconds are dropped: 1.02:30:45
        /// renders as "02:30".
        /// </summary>
        private static string? HmOrNull(TimeSpan? t) =>
            t is { } v ? $"{v.Hours:D2}:{v.Minutes:D2}" : null;

        /// <summary>
        /// Null or empty list yields null so the attribute is omitted; [8, 12] becomes "8,12".
        /// </summary>
        private string? HoursNotAvailableCsv =>
            HoursNotAvailable is { Count: > 0 }
                ? string.Join(",", HoursNotAvailable.Select(h => h.ToString(CultureInfo.InvariantCulture)))
                : null;

        protected override void OnInitialized()
        {
            if (RennedexAppState is not null)
            {
                RennedexAppState.CultureChanged += OnCultureChanged;
            }
        }

        /// <summary>
        /// Marshals the re-render onto the component's dispatcher.
        /// </summary>
        private void OnCultureChanged() => InvokeAsync(StateHasChanged);

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // A failed registration leaves _listening false, so registration is retried on every
            // later render while enabled.
            if (Enabled && !_listening && !_attaching)
            {
                _attaching = true;
                try
                {
                    // The module is imported once and kept across enable/disable cycles; it is
                    // released only in DisposeAsync.
                    _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                        "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                    await _bridge.InvokeVoidAsync("ensureCore");
                    _dotNetRef ??= DotNetObjectReference.Create(this);
                    _changeHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                        "listen", _element, "rennedex:change",
                        _dotNetRef, nameof(HandleCoreChange));
                    _listening = true;
                    // Forces a fresh push after each (re)registration, even when the value matches
                    // what was pushed before the listener was torn down.
                    _pushedInitial = false;
                }
                catch
                {
                    // best-effort
                }
                finally
                {
                    _attaching = false;
                }
            }
            else if (!Enabled && _listening)
            {
                // The element is no longer rendered once disabled, so its change listener is
                // removed; the bridge and .NET reference are kept for re-enabling.
                await DisposeChangeListenerAsync();
            }

            if (Enabled && _listening)
            {
                try
                {
                    var hm = HmOrNull(Value) ?? "";
                    // Pushes only on the first render after listening starts or when the HH:mm
                    // text differs from what the widget last held, so a change that came from the
                    // widget is not echoed back to it.
                    if (!_pushedInitial || _lastPushedValue != hm)
                    {
                        // An empty string tells the widget no time is set.
                        await _bridge!.InvokeVoidAsync(
                            "setProps", _element,
                            JsonSerializer.Serialize(new { value = hm }));
                        _lastPushedValue = hm;
                        _pushedInitial = true;
                    }
                }
                catch (JSDisconnectedException) { }
                catch (JSException) { }
                catch (InvalidOperationException) { }
            }
        }

        [JSInvokable]
        public async Task HandleCoreChange(JsonElement detail)
        {
            // Changes arriving while Disabled are dropped without updating Value or raising
            // callbacks.
            if (Disabled) return;
            var hm = detail.TryGetProperty("value", out var valProp) && valProp.ValueKind == JsonValueKind.String
                ? valProp.GetString() ?? ""
                : "";

            TimeSpan? parsed = null;
            if (!string.IsNullOrEmpty(hm))
            {
                var parts = hm.Split(':');
                if (parts.Length == 2 &&
                    int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hour) &&
                    int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minute))
                {
                    parsed = new TimeSpan(hour, minute, 0);
                }
            }

            // Set locally before the callbacks so a parent that does not bind Value still sees the
            // chosen time on the next render.
            Value = parsed;
            // Records the widget's own text as already pushed. If that text differs from the HH:mm
            // form of the parsed value (for example "9:05" against "09:05", or unparseable text
            // against ""), the next render pushes the normalized text back.
            _lastPushedValue = hm;
            _pushedInitial = true;

            // Two-way binding is updated before OnTimeSelected is raised.
            await ValueChanged.InvokeAsync(Value);
            await OnTimeSelected.InvokeAsync(Value);
        }

        private async Task DisposeChangeListenerAsync()
        {
            if (_changeHandle is not null)
            {
                try
                {
                    // The bridge unhooks the listener before the handle itself is released.
                    if (_bridge is not null)
                        await _bridge.InvokeVoidAsync("dispose", _changeHandle);
                    await _changeHandle.DisposeAsync();
                }
                catch (JSDisconnectedException) { }
                catch (JSException) { }
                catch (InvalidOperationException) { }
                // Cleared even when the interop calls throw, so the next enable registers a new
                // listener.
                _changeHandle = null;
            }
            _listening = false;
        }

        async ValueTask System.IAsyncDisposable.DisposeAsync()
        {
            // Matches the subscription in OnInitialized so the root component no longer holds this
            // instance.
            if (RennedexAppState is not null)
            {
                RennedexAppState.CultureChanged -= OnCultureChanged;
            }

            // Runs before the bridge is disposed because removing the listener calls through the
            // bridge.
            await DisposeChangeListenerAsync();

            try
            {
                if (_bridge is not null)
                    await _bridge.DisposeAsync();
            }
            catch (JSDisconnectedException) { }
            catch (JSException) { }
            catch (InvalidOperationException) { }
            _bridge = null;

            // Released last, after the JS side no longer holds a listener that could call
            // HandleCoreChange.
            _dotNetRef?.Dispose();
            _dotNetRef = null;
        }
    }
}
