/*
 * Renders a custom single-date element and keeps its value in step with the Value parameter
 * through the same JavaScript bridge module. OnAfterRenderAsync attaches a "rennedex:change"
 * listener that calls HandleCoreChange, then pushes Value whenever its ISO string differs from the
 * last one sent or received. HandleCoreChange parses the element's string, records it so the next
 * render does not echo it, and raises ValueChanged and OnDateSelected. Setting Enabled to false
 * removes the element and its listener, and disposal also drops the culture subscription, the
 * module and the .NET reference.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Controls;

public class RennedexDateSelector : ComponentBase, IAsyncDisposable
{
    private ElementReference _element;
    private IJSObjectReference? _bridge;
    private IJSObjectReference? _changeHandle;
    private DotNetObjectReference<RennedexDateSelector>? _dotNetRef;
    /// <summary>
    /// _listening is set once listen succeeds, and _attaching prevents overlapping attach attempts
    /// across renders.
    /// </summary>
    private bool _listening;
    private bool _attaching;
    /// <summary>
    /// The last ISO string pushed to or received from the element, where "" stands for no date.
    /// </summary>
    private string _lastPushedValue = "";
    /// <summary>
    /// Cleared on every attach so the first pass afterwards pushes the value unconditionally.
    /// </summary>
    private bool _pushedInitial;

    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    [Parameter] public bool Enabled { get; set; } = true;

    [Parameter] public DateTime? Value { get; set; }
    [Parameter] public EventCallback<DateTime?> ValueChanged { get; set; }

    [Parameter] public EventCallback<DateTime?> OnDateSelected { get; set; }

    [Parameter] public string? Placeholder { get; set; }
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
    /// Tries the cascaded culture state, then the root component, then the fallback text.
    /// </summary>
    private string L(string key, string fallback) =>
        CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

    private string EffectivePlaceholder => Placeholder ?? L("DateSelector_Placeholder", "Select a date...");

    /// <summary>
    /// Always yyyy-MM-dd in invariant culture regardless of Format; null omits the attribute.
    /// </summary>
    private static string? IsoOrNull(DateTime? d) =>
        d.HasValue ? d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When disabled, nothing renders, and OnAfterRenderAsync then removes the listener.
        if (!Enabled)
        {
            return;
        }

        builder.OpenElement(0, "rennedex-date-selector");
        builder.AddAttribute(1, "placeholder", EffectivePlaceholder);
        builder.AddAttribute(2, "min", IsoOrNull(Min));
        builder.AddAttribute(3, "max", IsoOrNull(Max));
        builder.AddAttribute(4, "disabled", Disabled ? "" : null);
        builder.AddAttribute(5, "css-class", string.IsNullOrEmpty(CssClass) ? null : CssClass);
        // Sends the enum's number, with Sunday as 0 and the Monday default as "1".
        builder.AddAttribute(6, "first-day-of-week", ((int)FirstDayOfWeek).ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(7, "render-style", RenderStyle == RennedexDateRenderStyle.Collapsed ? "collapsed" : "fullwidth");
        builder.AddAttribute(8, "icon-css-class", string.IsNullOrEmpty(IconCssClass) ? null : IconCssClass);
        builder.AddAttribute(9, "force-open", ForceOpen ? "" : null);
        // The captured reference is what listen and setProps target after render.
        builder.AddElementReferenceCapture(10, value => _element = value);
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        if (RennedexAppState != null)
        {
            RennedexAppState.CultureChanged += OnCultureChanged;
        }
    }

    private void OnCultureChanged()
    {
        // InvokeAsync runs the re-render on the renderer's context so placeholders use the new
        // culture.
        InvokeAsync(StateHasChanged);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // A failed attach leaves _listening false, so the next render tries again.
        if (Enabled && !_listening && !_attaching)
        {
            _attaching = true;
            try
            {
                // The module import is reused across re-attaches, and ensureCore completes before
                // listen.
                _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                await _bridge.InvokeVoidAsync("ensureCore");
                _dotNetRef ??= DotNetObjectReference.Create(this);
                _changeHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                    "listen", _element, "rennedex:change", _dotNetRef, nameof(HandleCoreChange));
                _listening = true;
                // Forces the push block below to run for the freshly attached element.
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

        if (Enabled && _listening)
        {
            try
            {
                // A null Value is sent as {"value":""}; 5 Jul 2024 is sent as
                // {"value":"2024-07-05"}.
                var iso = IsoOrNull(Value) ?? "";
                if (!_pushedInitial || _lastPushedValue != iso)
                {
                    await _bridge!.InvokeVoidAsync("setProps", _element,
                        JsonSerializer.Serialize(new { value = iso }));
                    _lastPushedValue = iso;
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
        // While Disabled, element events are dropped without changing Value.
        if (Disabled)
        {
            return;
        }

        // A missing or non-string value clears the date; a non-empty string must match yyyy-MM-dd
        // exactly, or ParseExact throws.
        var s = detail.TryGetProperty("value", out var val) && val.ValueKind == JsonValueKind.String
            ? val.GetString() ?? ""
            : "";

        DateTime? parsed = string.IsNullOrEmpty(s)
            ? null
            : DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Recording the received string as last pushed keeps the next render from sending it back
        // to the element.
        Value = parsed;
        _lastPushedValue = s;
        _pushedInitial = true;

        // Both callbacks fire on every accepted event, including when the date is cleared to null
        // or is unchanged.
        await ValueChanged.InvokeAsync(Value);
        await OnDateSelected.InvokeAsync(Value);
    }

    /// <summary>
    /// Removes the listener through the bridge, then releases the handle, ignoring interop
    /// failures; _listening is reset so enabling again re-attaches.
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
    /// The listener is removed before the module is disposed, and the .NET reference is released
    /// afterwards.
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
