/*
 * Renders a custom date-range element and keeps its value in step with the StartDate and EndDate
 * parameters through a JavaScript bridge module. After a render, OnAfterRenderAsync imports the
 * module, registers a listener that routes the element's "rennedex:change" event to
 * HandleCoreChange, and pushes the current range only when it differs from what was last pushed.
 * HandleCoreChange parses the element's value, records it as last pushed so the next render does
 * not send it back, and raises the change and selection callbacks. Setting Enabled to false
 * removes the element and its listener, and disposal releases the culture subscription, the module
 * and the .NET reference.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Controls;

public class RennedexDateRangeSelector : ComponentBase, IAsyncDisposable
{
    private ElementReference _element;
    private IJSObjectReference? _bridge;
    private IJSObjectReference? _changeHandle;
    private DotNetObjectReference<RennedexDateRangeSelector>? _dotNetRef;
    /// <summary>
    /// _listening turns true only after listen succeeds, and _attaching blocks a second attach
    /// while an earlier attach is still awaiting.
    /// </summary>
    private bool _listening;
    private bool _attaching;
    /// <summary>
    /// The last ISO strings sent to or received from the element, with "" meaning no date, compared
    /// with the parameters to skip redundant setProps calls.
    /// </summary>
    private string _lastPushedStart = "";
    private string _lastPushedEnd = "";
    /// <summary>
    /// Cleared on each new attach so the first pass afterwards pushes the range even when it
    /// matches the stored strings.
    /// </summary>
    private bool _pushedInitial;

    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    [Parameter] public bool Enabled { get; set; } = true;

    [Parameter] public DateTime? StartDate { get; set; }
    [Parameter] public EventCallback<DateTime?> StartDateChanged { get; set; }

    [Parameter] public DateTime? EndDate { get; set; }
    [Parameter] public EventCallback<DateTime?> EndDateChanged { get; set; }

    [Parameter] public EventCallback OnRangeSelected { get; set; }
    [Parameter] public EventCallback<DateTime?> OnStartDateSelected { get; set; }
    [Parameter] public EventCallback<DateTime?> OnEndDateSelected { get; set; }

    [Parameter] public string? StartPlaceholder { get; set; }
    [Parameter] public string? EndPlaceholder { get; set; }
    [Parameter] public DateTime? Min { get; set; }
    [Parameter] public DateTime? Max { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool ForceOpen { get; set; }
    [Parameter] public RennedexDateRenderStyle RenderStyle { get; set; }
    [Parameter] public string? IconCssClass { get; set; }

    [Parameter] public string Format { get; set; } = "yyyy-MM-dd";
    [Parameter] public CultureInfo? FormatCulture { get; set; }
    [Parameter] public string CssClass { get; set; } = "";
    [Parameter] public DayOfWeek FirstDayOfWeek { get; set; } = DayOfWeek.Monday;

    [CascadingParameter] public RennedexRootComponentBase? RennedexAppState { get; set; }

    [CascadingParameter] public RennedexCultureState? CultureState { get; set; }

    /// <summary>
    /// Tries the cascaded culture state, then the root component, then falls back to the given text
    /// when both are absent or return null.
    /// </summary>
    private string L(string key, string fallback) =>
        CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

    private string EffectiveStartPlaceholder => StartPlaceholder ?? L("DateRange_StartDate", "Start date");
    private string EffectiveEndPlaceholder => EndPlaceholder ?? L("DateRange_EndDate", "End date");

    /// <summary>
    /// Always yyyy-MM-dd in invariant culture, whatever Format holds, e.g. 3 Feb 2024 gives
    /// "2024-02-03"; null leaves the attribute out of the rendered element.
    /// </summary>
    private static string? IsoOrNull(DateTime? d) =>
        d.HasValue ? d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// Like IsoOrNull but yields "" for no date, the form used in the pushed value object and the
    /// last-pushed comparison.
    /// </summary>
    private static string Iso(DateTime? d) =>
        d.HasValue ? d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With Enabled false nothing renders, and the next OnAfterRenderAsync removes the
        // listener.
        if (!Enabled)
        {
            return;
        }

        builder.OpenElement(0, "rennedex-date-range-selector");
        builder.AddAttribute(1, "start-placeholder", EffectiveStartPlaceholder);
        builder.AddAttribute(2, "end-placeholder", EffectiveEndPlaceholder);
        builder.AddAttribute(3, "min", IsoOrNull(Min));
        builder.AddAttribute(4, "max", IsoOrNull(Max));
        // An empty string renders the bare boolean attribute, and null omits it.
        builder.AddAttribute(5, "disabled", Disabled ? "" : null);
        builder.AddAttribute(6, "css-class", string.IsNullOrEmpty(CssClass) ? null : CssClass);
        // Sends the enum's number, where Sunday is 0, so the Monday default sends "1".
        builder.AddAttribute(7, "first-day-of-week", ((int)FirstDayOfWeek).ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(8, "render-style", RenderStyle == RennedexDateRenderStyle.Collapsed ? "collapsed" : "fullwidth");
        builder.AddAttribute(9, "icon-css-class", string.IsNullOrEmpty(IconCssClass) ? null : IconCssClass);
        builder.AddAttribute(10, "force-open", ForceOpen ? "" : null);
        // The reference is captured before OnAfterRenderAsync runs, which hands it to listen and
        // setProps.
        builder.AddElementReferenceCapture(11, value => _element = value);
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        if (RennedexAppState != null)
        {
            // Re-rendering on culture change lets the placeholders pick up new translations.
            RennedexAppState.CultureChanged += OnCultureChanged;
        }
    }

    private void OnCultureChanged()
    {
        // InvokeAsync runs the re-render on the renderer's synchronization context.
        InvokeAsync(StateHasChanged);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // If the attach throws, _listening stays false, so the attach is tried again on the next
        // render.
        if (Enabled && !_listening && !_attaching)
        {
            _attaching = true;
            try
            {
                // The module is imported once and reused across re-attaches, and ensureCore
                // completes before listen is called.
                _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                await _bridge.InvokeVoidAsync("ensureCore");
                _dotNetRef ??= DotNetObjectReference.Create(this);
                _changeHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                    "listen", _element, "rennedex:change", _dotNetRef, nameof(HandleCoreChange));
                _listening = true;
                // Forces the push block below to send the range to the newly attached element.
                _pushedInitial = false;
            }
            catch
            {
            }
            finally
            {
                _attaching = false;
            }
        }
        else if (!Enabled && _listening)
        {
            await DisposeChangeListenerAsync();
        }

        // Runs in the same pass as a successful attach, so the element gets its value right after
        // listening starts.
        if (Enabled && _listening)
        {
            try
            {
                var start = Iso(StartDate);
                var end = Iso(EndDate);
                if (!_pushedInitial || _lastPushedStart != start || _lastPushedEnd != end)
                {
                    // For a start of 1 Mar 2024 and no end, this sends
                    // {"value":{"start":"2024-03-01","end":""}}; re-renders caused by other
                    // parameters send nothing.
                    await _bridge!.InvokeVoidAsync("setProps", _element,
                        JsonSerializer.Serialize(new { value = new { start, end } }));
                    _lastPushedStart = start;
                    _lastPushedEnd = end;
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
        // While Disabled, element events are ignored and the stored values stay unchanged.
        if (Disabled)
        {
            return;
        }

        if (!detail.TryGetProperty("value", out var val) || val.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // A missing or non-string start or end becomes "" and therefore null; any other string
        // must be exactly yyyy-MM-dd or ParseExact throws.
        var s = val.TryGetProperty("start", out var ps) && ps.ValueKind == JsonValueKind.String
            ? ps.GetString() ?? ""
            : "";
        var e = val.TryGetProperty("end", out var pe) && pe.ValueKind == JsonValueKind.String
            ? pe.GetString() ?? ""
            : "";

        DateTime? start = string.IsNullOrEmpty(s)
            ? null
            : DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        DateTime? end = string.IsNullOrEmpty(e)
            ? null
            : DateTime.ParseExact(e, "yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Compared against the properties before they are overwritten. A first pick of a start
        // with no end raises only OnStartDateSelected; a later end pick sets both rangeNowComplete
        // and endJustPicked.
        var startChanged = start != StartDate;
        var endChanged = end != EndDate;
        var rangeNowComplete = start.HasValue && end.HasValue && (startChanged || endChanged);
        var endJustPicked = end.HasValue && endChanged;
        var startJustPicked = start.HasValue && startChanged && !end.HasValue;

        StartDate = start;
        EndDate = end;
        // Storing the received strings means the render that follows the parent's update finds no
        // difference and does not push the same range back.
        _lastPushedStart = s;
        _lastPushedEnd = e;
        _pushedInitial = true;

        // Both change callbacks fire on every accepted change, even for the side that did not
        // change. They pass the picked values, not the properties: the parent's re-render after
        // the first callback sets the properties back to the parent's not yet updated end.
        await StartDateChanged.InvokeAsync(start);
        await EndDateChanged.InvokeAsync(end);
        // The selection callbacks fire in this order: start picked, range complete, end picked.
        if (startJustPicked)
        {
            await OnStartDateSelected.InvokeAsync(start);
        }

        if (rangeNowComplete)
        {
            await OnRangeSelected.InvokeAsync();
        }

        if (endJustPicked)
        {
            await OnEndDateSelected.InvokeAsync(end);
        }
    }

    /// <summary>
    /// Asks the bridge to drop the listener, then releases the JS handle, swallowing interop
    /// failures so teardown continues. _listening is cleared even when there was no handle, so
    /// re-enabling attaches again.
    /// </summary>
    private async Task DisposeChangeListenerAsync()
    {
        if (_changeHandle != null)
        {
            try
            {
                if (_bridge != null)
                {
                    await _bridge.InvokeVoidAsync("dispose", _changeHandle);
                }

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
    /// The listener is removed while _bridge still exists, and the .NET reference is released last.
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
            {
                await _bridge.DisposeAsync();
            }
        }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
        catch (InvalidOperationException) { }

        _bridge = null;
        _dotNetRef?.Dispose();
        _dotNetRef = null;
    }
}
