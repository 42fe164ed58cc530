/*
 * Renders a Blazor wrapper around the `<rennedex-date-time-selector>` custom element and keeps its
 * value in sync with the `Value` parameter. All parameters are written as invariant-culture string
 * attributes on each render. After a render, a JS bridge module is imported once and a
 * `rennedex:change` listener is attached that calls back into `HandleCoreChange`. The current
 * value is pushed through `setProps` only when it differs from the last value sent or received.
 * Disabling the component or disposing it removes the listener, and disposal also releases the
 * bridge and the .NET reference.
 */
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Rennedex.PowerTools.Components.Controls;

/// <summary>
/// Combined date and time picker, backed by the framework-independent Rennedex
/// web component <c>&lt;rennedex-date-time-selector&gt;</c>. Uses the calendar's declarative
/// property setters (min/max-date, min/max-hour, hours-not-available, step,
/// 12/24h format). Date+time always comes from the calendar.
/// The element's <c>value</c> is the selected ISO date (minute precision) or empty; we listen to
/// the <c>rennedex:change</c> event and sync back.
/// </summary>
public class RennedexDateTimeSelector : ComponentBase, IAsyncDisposable
{
    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    [Parameter]
    public bool Enabled { get; set; } = true;

    [Parameter]
    public DateTime? Value { get; set; }

    [Parameter]
    public EventCallback<DateTime?> ValueChanged { get; set; }

    [Parameter]
    public EventCallback<DateTime?> OnDateTimeSelected { get; set; }

    [Parameter]
    public string Placeholder { get; set; }

    [Parameter]
    public string Format { get; set; } = "yyyy-MM-dd HH:mm";

    [Parameter]
    public DateTime? MinDate { get; set; }

    [Parameter]
    public DateTime? MaxDate { get; set; }

    [Parameter]
    public int? MinHour { get; set; }

    [Parameter]
    public int? MaxHour { get; set; }

    /// <summary>Hours (0-23) to disable entirely across the calendar, e.g. lunch 12-13.</summary>
    [Parameter]
    public List<int> HoursNotAvailable { get; set; }

    [Parameter]
    public int HourStep { get; set; } = 1;

    [Parameter]
    public int MinuteStep { get; set; } = 1;

    /// <summary>When true, renders time 24h; when false, 12h. Default is true.</summary>
    [Parameter]
    public bool Use24HourFormat { get; set; } = true;

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public string CssClass { get; set; } = "";

    [Parameter]
    public DayOfWeek FirstDayOfWeek { get; set; } = DayOfWeek.Monday;

    [Parameter]
    public bool ForceOpen { get; set; }

    /// <summary>
    /// Controls whether the picker renders its display field. <see cref="RennedexDateRenderStyle.FullWidth"/>
    /// (default) renders the normal field; <see cref="RennedexDateRenderStyle.Collapsed"/> renders it collapsed.
    /// </summary>
    [Parameter]
    public RennedexDateRenderStyle RenderStyle { get; set; } = RennedexDateRenderStyle.FullWidth;

    /// <summary>
    /// Override the default calendar button icon.
    /// </summary>
    [Parameter]
    public string IconCssClass { get; set; }

    [Parameter]
    public CultureInfo FormatCulture { get; set; }

    [CascadingParameter]
    public RennedexRootComponentBase RennedexAppState { get; set; }

    [CascadingParameter]
    public RennedexCultureState CultureState { get; set; }

    /// <summary>
    /// Holds the ISO string last exchanged with the element, whether pushed from .NET or received
    /// from the change event, so that identical values are not sent back again.
    /// </summary>
    private string _lastPushedValue = "";

    private string L(string key, string fallback)
    {
        // Looks up the key in the cascaded culture state first, then the app state, and finally
        // uses the fallback; a null from either lookup moves on to the next.
        return CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;
    }

    private string EffectivePlaceholder => Placeholder ?? L("DateTimeSelector_Placeholder", "Select date and time...");

    private ElementReference _element;
    /// <summary>
    /// Created once per component and reused across renders and listener reattachments; it is
    /// released only in `DisposeAsync`.
    /// </summary>
    private IJSObjectReference _bridge;            // imported module: ensureCore / setProps / listen / dispose
    private IJSObjectReference _changeHandle;      // listener token for rennedex:change
    private DotNetObjectReference<RennedexDateTimeSelector> _dotNetRef;
    private bool _listening;
    /// <summary>
    /// Set while the asynchronous attach is in flight, so a render that completes during the awaits
    /// does not start a second attach.
    /// </summary>
    private bool _attaching;
    /// <summary>
    /// Reset on every new attach, so the first render after attaching always pushes the value, even
    /// if it equals `_lastPushedValue`.
    /// </summary>
    private bool _pushedInitial;

    // ---- JSON-safe property values (framework-independent, not .NET-format)
    private static string IsoOrNull(DateTime? d) =>
        d.HasValue ? d.Value.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// For example, `[12, 13]` gives `"12,13"`; a null or empty list gives null, which leaves the
    /// attribute off the element.
    /// </summary>
    private string HoursNotAvailableCsv =>
        HoursNotAvailable is { Count: > 0 }
            ? string.Join(",", HoursNotAvailable.Select(h => h.ToString(CultureInfo.InvariantCulture)))
            : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When disabled, nothing is rendered, so `_element` keeps its last captured reference
        // while `OnAfterRenderAsync` tears the listener down.
        if (Enabled)
        {
            builder.OpenElement(0, "rennedex-date-time-selector");
            builder.AddAttribute(1, "placeholder", EffectivePlaceholder);
            builder.AddAttribute(2, "min-date", IsoOrNull(MinDate));
            builder.AddAttribute(3, "max-date", IsoOrNull(MaxDate));
            builder.AddAttribute(4, "min-hour", MinHour?.ToString(CultureInfo.InvariantCulture));
            builder.AddAttribute(5, "max-hour", MaxHour?.ToString(CultureInfo.InvariantCulture));
            builder.AddAttribute(6, "hours-not-available", HoursNotAvailableCsv);
            builder.AddAttribute(7, "hour-step", HourStep.ToString(CultureInfo.InvariantCulture));
            builder.AddAttribute(8, "minute-step", MinuteStep.ToString(CultureInfo.InvariantCulture));
            // The attribute is emitted only for 12-hour mode; in 24-hour mode it is null, so
            // Blazor omits it.
            builder.AddAttribute(9, "use24-hour-format", Use24HourFormat ? null : "false");
            // An empty string renders `disabled` as a present boolean attribute, and null removes
            // it; `force-open` below follows the same rule.
            builder.AddAttribute(10, "disabled", Disabled ? "" : null);
            builder.AddAttribute(11, "css-class", string.IsNullOrEmpty(CssClass) ? null : CssClass);
            // Sent as the enum's integer value, with Sunday as 0 and Monday as 1.
            builder.AddAttribute(12, "first-day-of-week", ((int)FirstDayOfWeek).ToString(CultureInfo.InvariantCulture));
            builder.AddAttribute(13, "render-style", RenderStyle == RennedexDateRenderStyle.Collapsed ? "collapsed" : "fullwidth");
            builder.AddAttribute(14, "icon-css-class", string.IsNullOrEmpty(IconCssClass) ? null : IconCssClass);
            builder.AddAttribute(15, "force-open", ForceOpen ? "" : null);
            builder.AddElementReferenceCapture(16, element => _element = element);
            builder.CloseElement();
        }
    }

    protected override void OnInitialized()
    {
        if (RennedexAppState != null)
        {
            // Rerenders on culture changes so the localized placeholder refreshes; the handler is
            // removed again in `DisposeAsync`.
            RennedexAppState.CultureChanged += OnCultureChanged;
        }
    }

    private void OnCultureChanged()
    {
        // Goes through `InvokeAsync` because the event may be raised outside the renderer's
        // synchronization context.
        InvokeAsync(StateHasChanged);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Attaches only when enabled, not yet listening, and not already attaching; this runs on
        // every render, not just the first, so the listener is restored after re-enabling.
        if (Enabled && !_listening && !_attaching)
        {
            _attaching = true;
            try
            {
                // The module is imported only while `_bridge` is null, so repeated attaches reuse
                // it.
                _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                await _bridge.InvokeVoidAsync("ensureCore");
                _dotNetRef ??= DotNetObjectReference.Create(this);
                // Listen directly on the element for the bubbling composed rennedex:change event.
                _changeHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                    "listen", _element, "rennedex:change", _dotNetRef, nameof(HandleCoreChange));
                // If any step above throws, the catch leaves `_listening` false, so the next
                // render tries to attach again.
                _listening = true;
                _pushedInitial = false;
            }
            catch
            {
                /* swallow circuit/JS-disconnect errors */
            }
            finally
            {
                _attaching = false;
            }
        }
        else if (!Enabled && _listening)
        {
            // Switching `Enabled` off drops the listener, and a later switch back on reattaches it
            // through the branch above.
            await DisposeChangeListenerAsync();
        }

        if (Enabled && _listening)
        {
            try
            {
                // A null `Value` becomes an empty string, which tells the element to clear its
                // selection.
                var iso = IsoOrNull(Value) ?? "";
                // For example, if `Value` is unchanged since the last render and the initial push
                // has already happened, no interop call is made.
                if (!_pushedInitial || _lastPushedValue != iso)
                {
                    // The payload is a JSON object with a single `value` property holding the
                    // minute-precision ISO string or an empty string.
                    await _bridge.InvokeVoidAsync(
                        "setProps", _element, JsonSerializer.Serialize(new { value = iso }));
                    _lastPushedValue = iso;
                    _pushedInitial = true;
                }
            }
            catch (JSDisconnectedException) { }
            catch (JSException) { }
            catch (InvalidOperationException) { }
        }

    }

    /// <summary>
    /// Invoked from <c>rennedex:change</c>. <c>detail.value</c> is the ISO datetime (minute precision) or
    /// empty; updates <see cref="Value"/> and fires the callbacks.
    /// </summary>
    [JSInvokable]
    public async Task HandleCoreChange(JsonElement detail)
    {
        // Events are ignored while `Disabled` is set, so `Value` and the callbacks stay untouched.
        if (Disabled) return;
        var value = detail.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

        // An empty or missing value maps to null; otherwise the string must match
        // `yyyy-MM-ddTHH:mm` exactly, the same shape `IsoOrNull` produces.
        DateTime? newValue = string.IsNullOrEmpty(value)
            ? null
            : DateTime.ParseExact(value, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);

        Value = newValue;
        // Recording the received string means the next `OnAfterRenderAsync` finds no difference
        // and does not echo the value back to the element.
        _lastPushedValue = value;
        _pushedInitial = true;

        // `ValueChanged` fires before `OnDateTimeSelected`, and both receive the same parsed
        // value, possibly null.
        await ValueChanged.InvokeAsync(Value);
        await OnDateTimeSelected.InvokeAsync(Value);
    }

    /// <summary>
    /// Asks the bridge to remove the listener, then releases the handle; disconnect errors are
    /// ignored, and `_listening` is cleared in every case.
    /// </summary>
    private async Task DisposeChangeListenerAsync()
    {
        if (_changeHandle != null)
        {
            try
            {
                if (_bridge != null)
                    await _bridge.InvokeVoidAsync("dispose", _changeHandle);
                await _changeHandle.DisposeAsync();
            }
            catch (JSDisconnectedException) { }
            catch (JSException) { }
            catch (InvalidOperationException) { }
            _changeHandle = null;
        }
        _listening = false;
    }

    /// <summary>
    /// Unsubscribes from culture changes, removes the listener while the bridge still exists, then
    /// disposes the bridge and finally the .NET reference the listener was using.
    /// </summary>
    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        if (RennedexAppState != null)
        {
            RennedexAppState.CultureChanged -= OnCultureChanged;
        }

        await DisposeChangeListenerAsync();
        try
        {
            if (_bridge != null)
                await _bridge.DisposeAsync();
        }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
        catch (InvalidOperationException) { }
        _bridge = null;
        _dotNetRef?.Dispose();
        _dotNetRef = null;
    }
}
