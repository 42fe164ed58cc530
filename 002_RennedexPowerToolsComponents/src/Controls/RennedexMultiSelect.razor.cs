/*
 * Renders a custom element and keeps it in step with a JavaScript bridge module. After each render
 * it loads the bridge if it is not held yet, attaches a "rennedex:change" listener, and pushes
 * items and value as JSON props only when their serialized form differs from what was last pushed.
 * Browser-side changes come back through HandleCoreChange, which stores the new Value, marks it as
 * already pushed and raises both callbacks. When Enabled is false the element is not rendered and
 * the listener is detached. Disposal also releases the bridge and the .NET reference and
 * unsubscribes from culture changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Text.Json;

namespace Rennedex.PowerTools.Components.Controls;

public class RennedexMultiSelect : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JSRuntime { get; set; }

    [Parameter] public bool Enabled { get; set; } = true;
    [Parameter] public List<string> Value { get; set; } = new();
    [Parameter] public EventCallback<List<string>> ValueChanged { get; set; }
    [Parameter] public EventCallback<List<string>> OnSelectionChanged { get; set; }
    [Parameter] public List<string> Items { get; set; } = new();
    [Parameter] public string Placeholder { get; set; }
    /// <summary>
    /// An explicit Placeholder wins; otherwise the localized text is used, with the English
    /// fallback if no translation is found.
    /// </summary>
    private string EffectivePlaceholder => Placeholder ?? L("MultiSelect_Placeholder", "Select items...");
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool Filterable { get; set; } = true;
    [Parameter] public int MinFilterLength { get; set; } = 1;
    [Parameter] public RenderFragment<string> ItemTemplate { get; set; }
    [Parameter] public string CssClass { get; set; } = "";
    [Parameter] public bool ForceOpen { get; set; }
    [Parameter] public bool HideScrollbar { get; set; }
    [Parameter] public string Width { get; set; }
    [Parameter] public string DropdownListWidth { get; set; }
    [Parameter] public string DropdownListItemWidthPadding { get; set; }
    [Parameter] public string DropdownListItemHeightPadding { get; set; }
    [Parameter] public int? MaxSelections { get; set; }
    [Parameter] public bool AllowCustom { get; set; }

    private ElementReference _element;
    private IJSObjectReference _bridge;
    private IJSObjectReference _changeHandle;
    private DotNetObjectReference<RennedexMultiSelect> _dotNetRef;
    private bool _listening;
    private bool _attaching;
    private bool _pushedInitial;
    private string _lastPushedValueJson;
    private string _lastPushedItemsJson;

    /// <summary>
    /// Boolean options are emitted as an empty attribute when on and null when off, so Blazor omits
    /// the attribute. Filterable works the other way round and only writes "false" when it is
    /// turned off.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Enabled)
        {
            __builder.OpenElement(0, "rennedex-multi-select");
__builder.AddAttribute(1, "placeholder", EffectivePlaceholder);
__builder.AddAttribute(2, "filterable", Filterable ? null : "false");
__builder.AddAttribute(3, "min-filter-length", MinFilterLength.ToString(System.Globalization.CultureInfo.InvariantCulture));
__builder.AddAttribute(4, "disabled", Disabled ? "" : null);
__builder.AddAttribute(5, "css-class", string.IsNullOrEmpty(CssClass) ? null : CssClass);
__builder.AddAttribute(6, "force-open", ForceOpen ? "" : null);
__builder.AddAttribute(7, "hide-scrollbar", HideScrollbar ? "" : null);
__builder.AddAttribute(8, "width", string.IsNullOrEmpty(Width) ? null : Width);
__builder.AddAttribute(9, "dropdown-list-width", string.IsNullOrEmpty(DropdownListWidth) ? null : DropdownListWidth);
__builder.AddAttribute(10, "dropdown-list-item-width-padding", string.IsNullOrEmpty(DropdownListItemWidthPadding) ? null : DropdownListItemWidthPadding);
__builder.AddAttribute(11, "dropdown-list-item-height-padding", string.IsNullOrEmpty(DropdownListItemHeightPadding) ? null : DropdownListItemHeightPadding);
__builder.AddAttribute(12, "max-selections", MaxSelections?.ToString(System.Globalization.CultureInfo.InvariantCulture));
__builder.AddAttribute(13, "allow-custom", AllowCustom ? "" : null);
// The captured reference is what OnAfterRenderAsync passes to the bridge for listening and for
// setProps.
__builder.AddElementReferenceCapture(14, (__value) => {
_element = __value;
            });
            __builder.CloseElement();
        }
    }
    [CascadingParameter] public Rennedex.PowerTools.Components.Common.RennedexRootComponentBase RennedexAppState { get; set; }
    [CascadingParameter] public Rennedex.PowerTools.Components.Common.RennedexCultureState CultureState { get; set; }
    /// <summary>
    /// Translation is looked up in CultureState first, then in the app state, then the supplied
    /// fallback is used.
    /// </summary>
    private string L(string key, string fallback) => CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;
    protected override void OnInitialized()
    {
        if (RennedexAppState != null)
        {
            // The subscription lets the localized placeholder re-render on a culture switch. It is
            // removed in DisposeAsync.
            RennedexAppState.CultureChanged += OnCultureChanged;
        }
    }
    /// <summary>
    /// StateHasChanged is routed through InvokeAsync so it runs on the component's dispatcher.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // _attaching stops a second render from starting another attach while the awaits below are
        // still pending. If attaching throws, the error is swallowed and _listening stays false,
        // so the next render tries again.
        if (Enabled && !_listening && !_attaching)
        {
            _attaching = true;
            try
            {
                _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                await _bridge.InvokeVoidAsync("ensureCore");
                _dotNetRef ??= DotNetObjectReference.Create(this);
                _changeHandle = await _bridge.InvokeAsync<IJSObjectReference>("listen", _element, "rennedex:change", _dotNetRef, nameof(HandleCoreChange));
                _listening = true;
                // Clearing these forces a full push of items and value to the newly attached
                // listener.
                _pushedInitial = false;
                _lastPushedItemsJson = null;
            }
            catch { }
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
                // Items are compared by their JSON text. For example, ["a","b"] gives the same
                // string as last time, so no call is made even if the list instance is new.
                var itemsJson = JsonSerializer.Serialize(Items ?? new List<string>());
                if (_lastPushedItemsJson != itemsJson)
                {
                    // Items go in their own setProps call, made before the value call.
                    await _bridge.InvokeVoidAsync("setProps", _element, JsonSerializer.Serialize(new { items = Items ?? new List<string>() }));
                    _lastPushedItemsJson = itemsJson;
                }

                var valueJson = JsonSerializer.Serialize(Value ?? new List<string>());
                // The first pass after attaching always sends the value, even if it is empty or
                // matches a stale cached string.
                if (!_pushedInitial || _lastPushedValueJson != valueJson)
                {
                    await _bridge.InvokeVoidAsync("setProps", _element, JsonSerializer.Serialize(new { value = Value ?? new List<string>() }));
                    _lastPushedValueJson = valueJson;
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
        // While Disabled, browser changes are ignored and Value is left as it was.
        if (Disabled) return;
        if (!detail.TryGetProperty("value", out var arr) || arr.ValueKind != JsonValueKind.Array) return;
        var list = new List<string>();
        foreach (var item in arr.EnumerateArray())
            if (item.ValueKind == JsonValueKind.String) list.Add(item.GetString() ?? "");
        Value = list;
        // Recording the received list as already pushed means the next render sees equal JSON and
        // does not send the same value back to the element.
        _lastPushedValueJson = JsonSerializer.Serialize(list);
        _pushedInitial = true;
        await ValueChanged.InvokeAsync(Value);
        await OnSelectionChanged.InvokeAsync(Value);
    }

    private async Task DisposeChangeListenerAsync()
    {
        if (_changeHandle != null)
        {
            try
            {
                // The bridge is asked to remove the listener before the handle itself is released.
                if (_bridge != null) await _bridge.InvokeVoidAsync("dispose", _changeHandle);
                await _changeHandle.DisposeAsync();
            }
            catch (JSDisconnectedException) { }
            catch (JSException) { }
            catch (InvalidOperationException) { }
            _changeHandle = null;
        }
        // Set even when there was no handle, so a later enabled render attaches again.
        _listening = false;
    }

    async ValueTask System.IAsyncDisposable.DisposeAsync()
    {
        if (RennedexAppState != null)
        {
            RennedexAppState.CultureChanged -= OnCultureChanged;
        }
        await DisposeChangeListenerAsync();
        try
        {
            // JS errors are swallowed here, as they are elsewhere, so disposal still clears the
            // bridge and releases the .NET reference.
            if (_bridge != null) await _bridge.DisposeAsync();
        }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
        catch (InvalidOperationException) { }
        _bridge = null;
        _dotNetRef?.Dispose();
        _dotNetRef = null;
    }
}
