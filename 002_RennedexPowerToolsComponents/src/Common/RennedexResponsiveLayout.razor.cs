using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Common;

/// <summary>
/// Detects the viewport width so components can lay themselves out for the
/// right device class (desktop / tablet / mobile).
///
/// The wrapper listens for <c>rennedex:resize</c> on its own element and
/// exposes the result as the <c>RennedexDeviceClass</c> cascading value.
/// </summary>
public class RennedexResponsiveLayout : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

    private ElementReference _element;
    private IJSObjectReference? _bridge;
    private IJSObjectReference? _resizeHandle;
    private DotNetObjectReference<RennedexResponsiveLayout>? _dotNetRef;
    private bool _listening;

    private RennedexDeviceClass _deviceClass = RennedexDeviceClass.Desktop;
    /// <summary>
    /// int.MaxValue means no width has been measured yet. OnParametersSet checks for it so it does
    /// not classify before a real width arrives.
    /// </summary>
    private int _lastWidth = int.MaxValue;

    /// <summary>
    /// These start as null and 0, so the first OnParametersSet sees a change with the default
    /// breakpoints of 1024 and 480.
    /// </summary>
    private RennedexDeviceClass? _prevOverride;
    private int _prevTablet;
    private int _prevMobile;

    /// <summary>Content nested inside the responsive layout.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Viewport width at or below this is a tablet. Defaults to 1024, the
    /// conventional tablet/desktop seam.
    /// </summary>
    [Parameter] public int TabletBreakpointPx { get; set; } = 1024;

    /// <summary>
    /// Viewport width at or below this is a mobile device. Defaults to 480 (a
    /// common smartphone breakpoint).
    /// </summary>
    [Parameter] public int MobileBreakpointPx { get; set; } = 480;

    /// <summary>
    /// Pin the class regardless of the measured width. While this is set,
    /// measured widths are recorded but do not change the class.
    /// </summary>
    [Parameter] public RennedexDeviceClass? Override { get; set; }

    /// <summary>
    /// Notified when the effective class changes.
    /// </summary>
    [Parameter] public EventCallback<RennedexDeviceClass> OnDeviceClassChanged { get; set; }

    /// <summary>The override rendered as the string the custom element's attribute expects.</summary>
    private string? OverrideAttr => Override switch
    {
        RennedexDeviceClass.Desktop => "desktop",
        RennedexDeviceClass.Tablet  => "tablet",
        RennedexDeviceClass.Mobile  => "mobile",
        _ => null,
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "rennedex-responsive-layout");
        // Invariant culture keeps the attribute text the same whatever culture the circuit runs
        // under.
        builder.AddAttribute(1, "tablet-breakpoint", TabletBreakpointPx.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(2, "mobile-breakpoint", MobileBreakpointPx.ToString(CultureInfo.InvariantCulture));
        // A null value drops the attribute, so no override attribute is written when Override is
        // unset.
        builder.AddAttribute(3, "override", OverrideAttr);
        // The captured element is the target for listen and getSize in OnAfterRenderAsync.
        builder.AddElementReferenceCapture(4, value => _element = value);
        builder.OpenComponent<CascadingValue<RennedexDeviceClass>>(5);
        builder.AddComponentParameter(6, "Value", _deviceClass);
        // Consumers must ask for this exact cascade name. RennedexSummonablePanel binds to it by
        // name.
        builder.AddComponentParameter(7, "Name", "RennedexDeviceClass");
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content => content.AddContent(9, ChildContent)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // An override or breakpoint change must flip the published class
        // immediately, not wait for the element to be remeasured.
        bool overrideChanged = Override != _prevOverride;
        bool tabletChanged = TabletBreakpointPx != _prevTablet;
        bool mobileChanged = MobileBreakpointPx != _prevMobile;

        if (!overrideChanged && !tabletChanged && !mobileChanged)
            return;

        _prevOverride = Override;
        _prevTablet = TabletBreakpointPx;
        _prevMobile = MobileBreakpointPx;

        // The override wins over the measured width. The width is still stored in _lastWidth so
        // clearing the override can reclassify at once.
        if (Override is RennedexDeviceClass pinned)
            SetDeviceClass(pinned);
        else if (_lastWidth != int.MaxValue)
            SetDeviceClass(Classify(_lastWidth));
        // Otherwise the next resize event classifies with the new values.
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The listener and the first measurement are set up only once per component instance.
        if (!firstRender) return;
        try
        {
            _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");

            await _bridge.InvokeVoidAsync("ensureCore");

            _dotNetRef ??= DotNetObjectReference.Create(this);
            // The returned handle is passed back to the bridge's dispose when this component is
            // torn down.
            _resizeHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                "listen", _element, "rennedex:resize", _dotNetRef, nameof(OnViewportResize));
            _listening = true;

            // Read the element's size once so the first render already sees a
            // width; a later resize then classifies like any other.
            var size = await _bridge.InvokeAsync<System.Text.Json.JsonElement>(
                "call", _element, "getSize", "[]");
            if (size.ValueKind == System.Text.Json.JsonValueKind.Object
                && size.TryGetProperty("width", out var wProp)
                && wProp.TryGetInt32(out var width))
            {
                // With the default breakpoints a width of 800 gives Tablet, 480 gives Mobile and
                // 1025 gives Desktop.
                _lastWidth = width;
                if (Override is null)
                {
                    SetDeviceClass(Classify(width));
                    // The class changed after rendering, so a re-render is needed to publish the
                    // new cascading value.
                    StateHasChanged();
                }
            }
        }
        catch
        {
            // No bridge / no JS runtime: the class stays at its default rather
            // than throwing out of the first render.
        }
    }

    [JSInvokable]
    public async Task OnViewportResize(System.Text.Json.JsonElement detail)
    {
        // A payload without an integer width is ignored, and the last known width is kept.
        if (!detail.TryGetProperty("width", out var wProp) || !wProp.TryGetInt32(out var width))
            return;

        _lastWidth = width;
        if (Override is not null)
            return;

        var cls = Classify(width);
        // An unchanged class skips the re-render even though the width moved.
        if (cls == _deviceClass)
            return;

        SetDeviceClass(cls);
        // The JS callback can arrive outside the renderer's context, so the re-render is
        // marshalled through InvokeAsync.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Mobile is tested first, so if MobileBreakpointPx is at least TabletBreakpointPx, Tablet is
    /// never returned.
    /// </summary>
    private RennedexDeviceClass Classify(int widthPx)
    {
        if (widthPx <= MobileBreakpointPx) return RennedexDeviceClass.Mobile;
        if (widthPx <= TabletBreakpointPx) return RennedexDeviceClass.Tablet;
        return RennedexDeviceClass.Desktop;
    }

    private void SetDeviceClass(RennedexDeviceClass cls)
    {
        if (_deviceClass == cls)
            return;

        _deviceClass = cls;
        if (OnDeviceClassChanged.HasDelegate)
            _ = OnDeviceClassChanged.InvokeAsync(cls);
    }

    public async ValueTask DisposeAsync()
    {
        if (_resizeHandle is not null)
        {
            try
            {
                // The listener is removed through the bridge before the bridge itself is disposed.
                if (_bridge is not null)
                    await _bridge.InvokeVoidAsync("dispose", _resizeHandle);
                await _resizeHandle.DisposeAsync();
            }
            catch (JSDisconnectedException) { }
            catch (JSException) { }
            catch (InvalidOperationException) { }
            _resizeHandle = null;
        }

        _listening = false;

        try
        {
            if (_bridge is not null)
                await _bridge.DisposeAsync();
        }
        catch { }

        _bridge = null;
        // The .NET reference is released last, after JS no longer holds a listener that calls into
        // it.
        _dotNetRef?.Dispose();
        _dotNetRef = null;
    }
}
