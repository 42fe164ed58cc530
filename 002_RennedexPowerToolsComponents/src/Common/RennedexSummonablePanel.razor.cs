using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Common;

/// <summary>
/// A panel that renders inline at desktop and, at tablet/mobile, renders as
/// <c>&lt;rennedex-summonable-panel&gt;</c> (a drawer or a sheet). The device
/// class comes from the <c>RennedexDeviceClass</c> cascading value unless
/// <see cref="ForcedDeviceClass"/> is set.
///
/// At desktop no custom element is emitted; a wrapper div renders and is
/// hidden while the panel is closed.
/// </summary>
public class RennedexSummonablePanel : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

    private ElementReference _element;
    private IJSObjectReference? _bridge;
    private IJSObjectReference? _changeHandle;
    private DotNetObjectReference<RennedexSummonablePanel>? _dotNetRef;
    // The open state this component last pushed to the element.
    private bool _lastPushedOpen;
    // Whether the open state has been pushed since the listener was installed.
    private bool _pushedInitial;
    // Whether the change listener has been installed. If the custom element is
    // unavailable the bridge throws, and render must stay correct without it.
    private bool _listening;
    private bool _attaching;

    /// <summary>Whether the panel is summoned. Two-way via <see cref="IsOpenChanged"/>.</summary>
    [Parameter] public bool IsOpen { get; set; } = true;

    /// <summary>Accessible name for the overlaid panel's dialog surface.</summary>
    [Parameter] public string Title { get; set; } = "";

    /// <summary>
    /// Width (px) of the inline desktop column. Affects the desktop path only.
    /// </summary>
    [Parameter] public int DesktopWidthPx { get; set; } = 320;

    /// <summary>Drawer width (px) at tablet scale.</summary>
    [Parameter] public int TabletDrawerWidthPx { get; set; } = 360;

    /// <summary>Sheet height on mobile.</summary>
    [Parameter] public string MobileSheetHeight { get; set; } = "75vh";

    /// <summary>Whether the panel offers a close control.</summary>
    [Parameter] public bool ShowCloseButton { get; set; } = true;

    /// <summary>Extra CSS class(es) applied to the panel container. Defaults to empty.</summary>
    [Parameter] public string CssClass { get; set; } = "";

    /// <summary>Stacking order for the panel.</summary>
    [Parameter] public int ZIndex { get; set; } = 1041;

    /// <summary>Content of the panel.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [CascadingParameter(Name = "RennedexDeviceClass")]
    public RennedexDeviceClass? DeviceClass { get; set; }

    /// <summary>
    /// Override the effective device class for this panel. When set it takes
    /// precedence over the <c>RennedexDeviceClass</c> cascade.
    /// </summary>
    [Parameter] public RennedexDeviceClass? ForcedDeviceClass { get; set; }

    /// <summary>
    /// The forced class beats the cascade. Outside any responsive layout the panel behaves as
    /// desktop.
    /// </summary>
    private RennedexDeviceClass EffectiveDeviceClass => ForcedDeviceClass ?? DeviceClass ?? RennedexDeviceClass.Desktop;

    /// <summary>Notified when the dialog itself closes.</summary>
    [Parameter] public EventCallback<bool> IsOpenChanged { get; set; }

    private string DesktopStyle => $"width: {DesktopWidthPx}px;";
    /// <summary>
    /// Tablet opens as a right-side drawer sized by width. Mobile opens as a bottom sheet sized by
    /// MobileSheetHeight.
    /// </summary>
    private string OverlaySide => EffectiveDeviceClass == RennedexDeviceClass.Tablet ? "right" : "bottom";
    private string OverlaySize => EffectiveDeviceClass == RennedexDeviceClass.Tablet
        ? $"{TabletDrawerWidthPx}px"
        : MobileSheetHeight;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (EffectiveDeviceClass == RennedexDeviceClass.Desktop)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "rennedex-sp-desktop " + CssClass);
            builder.AddAttribute(2, "style", DesktopStyle);
            // A false value omits the boolean attribute, so an open desktop panel is visible.
            builder.AddAttribute(3, "hidden", !IsOpen);
            builder.AddContent(4, ChildContent);
            builder.CloseElement();
            return;
        }

        // A closed panel off desktop renders nothing. Its element disappears, and
        // OnAfterRenderAsync then drops the listener.
        if (IsOpen)
        {
            builder.OpenElement(5, "rennedex-summonable-panel");
            builder.AddAttribute(6, "open");
            builder.AddAttribute(7, "side", OverlaySide);
            builder.AddAttribute(8, "title", Title);
            builder.AddAttribute(9, "size", OverlaySize);
            // Null omits the attribute. closable is written only as "false", so the element's
            // default applies when the close button is shown.
            builder.AddAttribute(10, "css-class", string.IsNullOrEmpty(CssClass) ? null : CssClass);
            builder.AddAttribute(11, "closable", ShowCloseButton ? null : "false");
            builder.AddAttribute(12, "z-index", ZIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));
            builder.AddElementReferenceCapture(13, value => _element = value);
            builder.AddContent(14, ChildContent);
            builder.CloseElement();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The overlay element exists only for a non-desktop effective class
        // while the panel is open.
        bool overlayActive = EffectiveDeviceClass != RennedexDeviceClass.Desktop && IsOpen;

        // _pushedInitial is reset with each new listener so the fresh element always receives the
        // open state once.
        if (overlayActive && !_listening && !_attaching)
        {
            _attaching = true;
            try
            {
                _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                await _bridge.InvokeVoidAsync("ensureCore");

                _dotNetRef ??= DotNetObjectReference.Create(this);
                _changeHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                    "listen", _element, "rennedex:change", _dotNetRef, nameof(HandleCoreChange));
                _listening = true;
                _pushedInitial = false;
            }
            catch
            {
                // Overlay core unavailable: the panel renders without it.
            }
            finally
            {
                _attaching = false;
            }
        }
        else if (!overlayActive && _listening)
        {
            // The overlay element is gone, either because of a switch to desktop or a close, so
            // its listener is released.
            await DisposeChangeListenerAsync();
        }

        // Push the open state once the listener is installed, and again
        // whenever it differs from what was last pushed.
        if (overlayActive && _listening)
        {
            try
            {
                if (!_pushedInitial || _lastPushedOpen != IsOpen)
                {
                    // The props go as a JSON string, for example {"open":true}.
                    await _bridge!.InvokeVoidAsync("setProps", _element,
                        JsonSerializer.Serialize(new { open = IsOpen }));
                    _lastPushedOpen = IsOpen;
                    _pushedInitial = true;
                }
            }
            catch (JSDisconnectedException) { }
            catch (JSException) { }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Dialog-initiated close. Forward to the consumer's two-way bind and
    /// re-render. detail = { open, ... }; only open=false is a dialog close.
    /// </summary>
    [JSInvokable]
    public async Task HandleCoreChange(JsonElement detail)
    {
        // Only an explicit JSON false counts. A true value, a missing value or any other kind is
        // ignored.
        if (detail.TryGetProperty("open", out var openProp)
            && openProp.ValueKind == JsonValueKind.False)
        {
            await ClosePanel();
            // With IsOpen now false this render removes the overlay element.
            StateHasChanged();
        }
    }

    /// <summary>Single authority for a user-close.</summary>
    private async Task ClosePanel()
    {
        // This is set locally because the parent may not re-render. A bound parent passes false
        // back on its next render.
        IsOpen = false;

        // The core already closed its own dialog, so mark the pushed flag so
        // the next OnAfterRenderAsync does not see IsOpen != _lastPushedOpen
        // and emit a redundant setProps.
        _lastPushedOpen = false;

        await IsOpenChanged.InvokeAsync(false);
    }

    private async Task DisposeChangeListenerAsync()
    {
        if (_changeHandle is not null)
        {
            // Taken before the first await: two overlapping renders can both get here, and only
            // one of them may release the handle.
            var handle = _changeHandle;
            _changeHandle = null;
            try
            {
                if (_bridge is not null)
                    await _bridge.InvokeVoidAsync("dispose", handle);
                await handle.DisposeAsync();
            }
            catch (JSDisconnectedException) { }
            catch (JSException) { }
            catch (InvalidOperationException) { }
        }

        _listening = false;
    }

    public async ValueTask DisposeAsync()
    {
        // The change listener is released before the bridge that removes it is disposed.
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
        // The .NET reference is disposed after JS no longer holds a listener that calls into it.
        _dotNetRef?.Dispose();
        _dotNetRef = null;
    }
}
