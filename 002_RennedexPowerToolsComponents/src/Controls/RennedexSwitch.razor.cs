using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Controls;

// Server-side wrapper around the `<rennedex-switch>` web component. This class's only DOM
// output is the `<rennedex-switch>` element itself.
//
// Every client-side step goes through the shared bridge module
// `wwwroot/js/rennedexCoreBridge.js`: `ensureCore` makes sure the core script is loaded,
// `listen` relays the element's `rennedex:change` CustomEvent to this instance's
// `[JSInvokable] HandleCoreChange`, and `setProps` pushes the checked state.
public class RennedexSwitch : ComponentBase, IAsyncDisposable
{
    private ElementReference _element;
    // The shared bridge ES module reference (`rennedexCoreBridge.js`).
    private IJSObjectReference? _bridge;
    private IJSObjectReference? _changeHandle;
    private DotNetObjectReference<RennedexSwitch>? _dotNetRef;
    private bool _listening;
    private bool _attaching;
    // The checked state is pushed once after the listener is registered and again whenever
    // Value differs from the last pushed state.
    private bool _pushedInitial;
    private bool _lastPushedChecked;

    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    /// <summary>When false, nothing is rendered and no client-side script is loaded.</summary>
    [Parameter] public bool Enabled { get; set; } = true;

    [Parameter] public bool Value { get; set; }
    [Parameter] public EventCallback<bool> ValueChanged { get; set; }
    [Parameter] public EventCallback<bool> OnClick { get; set; }
    [Parameter] public string? Label { get; set; }

    /// <summary>True when <see cref="Label"/> is usable text. Blank/whitespace labels are omitted
    /// from the markup so callers can supply external labels.</summary>
    private bool HasLabel => !string.IsNullOrWhiteSpace(Label);

    [Parameter] public RennedexLabelPlacement LabelPlacement { get; set; }
    [Parameter] public string? Color { get; set; }
    [Parameter] public bool Disabled { get; set; } = false;
    [Parameter] public RennedexComponentSize Size { get; set; } = RennedexComponentSize.Medium;
    [Parameter] public string CssClass { get; set; } = string.Empty;

    // `LabelPlacement` enum -> the web component's lowercase `label-placement` attribute string.
    private string LabelPlacementAttribute => LabelPlacement switch
    {
        RennedexLabelPlacement.Left => "left",
        RennedexLabelPlacement.Above => "above",
        RennedexLabelPlacement.Below => "below",
        RennedexLabelPlacement.Inside => "inside",
        _ => "right",
    };

    // `Size` enum -> the web component's lowercase `size` attribute string.
    private string SizeAttribute => Size switch
    {
        RennedexComponentSize.Small => "small",
        RennedexComponentSize.Large => "large",
        _ => "medium",
    };

    /// <summary>Style giving the track a custom "on" background color. Resolves the
    /// consumer-supplied <see cref="Color"/> (#hex, rgb/rgba, or CSS named color) into a
    /// `background-color` declaration. Only applied while the switch is on.</summary>
    private string TrackColorStyle
    {
        get
        {
            // When the switch is off or Color is blank, "" is returned. The render then omits the
            // attribute, so the element's own track colour applies.
            if (!Value || string.IsNullOrWhiteSpace(Color))
                return "";
            string trimmed = Color.Trim();
            if (trimmed.StartsWith('#'))
            {
                string hex = trimmed.ToLowerInvariant();
                // Shorthand "#abc" becomes "#aabbcc". Only six hex digits pass, and anything else
                // starting with '#' gives "".
                if (hex.Length == 4)
                    hex = $"#{hex[1]}{hex[1]}{hex[2]}{hex[2]}{hex[3]}{hex[3]}";
                if (hex.Length == 7 && Regex.IsMatch(hex, @"^#[0-9a-f]{6}$"))
                    return $"background-color: {hex}";
                return "";
            }
            // Only the "rgb(" prefix is passed through, unchecked. Other text falls through to the
            // named-colour lookup.
            if (trimmed.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase))
                return $"background-color: {trimmed}";
            // KnownColor names match case-insensitively. The alpha channel is not carried over.
            if (Enum.TryParse<System.Drawing.KnownColor>(trimmed, ignoreCase: true, out var known))
            {
                var c = System.Drawing.Color.FromKnownColor(known);
                return $"background-color: rgb({c.R},{c.G},{c.B})";
            }
            return "";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Enabled)
            return;
        builder.OpenElement(0, "rennedex-switch");
        // Presence attributes: "" writes checked or disabled, and null leaves it out.
        builder.AddAttribute(1, "checked", Value ? "" : null);
        // Blank or whitespace labels are left out.
        builder.AddAttribute(2, "label", HasLabel ? Label : null);
        builder.AddAttribute(3, "label-placement", LabelPlacementAttribute);
        builder.AddAttribute(4, "size", SizeAttribute);
        builder.AddAttribute(5, "disabled", Disabled ? "" : null);
        // Empty strings become null, so the attribute is omitted rather than written empty.
        builder.AddAttribute(6, "track-color-style", string.IsNullOrEmpty(TrackColorStyle) ? null : TrackColorStyle);
        builder.AddAttribute(7, "css-class", string.IsNullOrEmpty(CssClass) ? null : CssClass);
        builder.AddElementReferenceCapture(8, reference => _element = reference);
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Retried on each render until it succeeds, because a failure leaves _listening false.
        if (Enabled && !_listening && !_attaching)
        {
            _attaching = true;
            try
            {
                // Load the shared bridge module and make sure the core script is present.
                _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                await _bridge.InvokeVoidAsync("ensureCore");
                // Instance-scoped relay: the element's 'rennedex:change' event is forwarded
                // to `[JSInvokable] HandleCoreChange`.
                _dotNetRef ??= DotNetObjectReference.Create(this);
                _changeHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                    "listen", _element, "rennedex:change", _dotNetRef, "HandleCoreChange");
                _listening = true;
                // A new listener, possibly on a freshly rendered element, always gets one push
                // whatever _lastPushedChecked holds.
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
            await DisposeChangeListenerAsync();
        }

        // Push the checked state once the listener exists, and again whenever it changed.
        if (Enabled && _listening
            && (!_pushedInitial || _lastPushedChecked != Value))
        {
            try
            {
                // Serialized as {"checked":true} or {"checked":false}, the property the element
                // reads, as for the check box.
                object props = new { @checked = Value };
                string json = System.Text.Json.JsonSerializer.Serialize(props);
                await _bridge!.InvokeVoidAsync("setProps", _element, json);
                _lastPushedChecked = Value;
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

    /// <summary>The `rennedex:change` relay. `detail.checked` carries the new state; when it is
    /// missing or not a boolean, the current <see cref="Value"/> is toggled instead. Nothing is
    /// reported while <see cref="Disabled"/> is set.</summary>
    [JSInvokable]
    public async Task HandleCoreChange(System.Text.Json.JsonElement detail)
    {
        if (Disabled)
            return;
        // A boolean "checked" is used as is. Any other kind of value, or none at all, toggles the
        // current Value.
        bool newValue = detail.TryGetProperty("checked", out var checkedEl)
                        && (checkedEl.ValueKind == System.Text.Json.JsonValueKind.True
                            || checkedEl.ValueKind == System.Text.Json.JsonValueKind.False)
            ? checkedEl.GetBoolean()
            : !Value;
        Value = newValue;
        // Recording the reported state as already pushed stops the next render from sending that
        // state back to the element that produced it.
        _lastPushedChecked = newValue;
        _pushedInitial = true;
        // ValueChanged runs before OnClick, each awaited, and both receive the new state.
        await ValueChanged.InvokeAsync(Value);
        await OnClick.InvokeAsync(Value);
    }

    private async Task DisposeChangeListenerAsync()
    {
        if (_changeHandle is not null)
        {
            try
            {
                if (_bridge is not null)
                    await _bridge.InvokeVoidAsync("dispose", _changeHandle);
                await _changeHandle.DisposeAsync();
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
            _changeHandle = null;
        }
        // Always false afterwards, so re-enabling attaches a new listener.
        _listening = false;
    }

    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        // Removing the listener still calls the bridge, so it has to happen before the module is
        // disposed.
        await DisposeChangeListenerAsync();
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
        // Released after the listener, so no JS callback can reach HandleCoreChange through it.
        _dotNetRef?.Dispose();
        _dotNetRef = null;
    }
}
