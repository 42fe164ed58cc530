/*
 * Renders a rennedex-lightning-effect custom element whose attributes carry the component's
 * parameters. After the first render it imports a JavaScript bridge module, calls its ensureCore,
 * and registers three listeners that route the element's complete, sparks-fired and
 * renderer-changed events into the JSInvokable handlers. Those handlers read the event detail and
 * raise the matching EventCallback only when a delegate is attached. The _ready flag holds
 * SetRendererAsync and GetActiveRendererAsync back until every setup step has succeeded, while
 * CheckWebGLSupportAsync needs only the bridge. DisposeAsync removes the listeners before
 * releasing the bridge, and releases the .NET reference last.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Threading.Tasks;

namespace Rennedex.PowerTools.Components.Animation;

/// <summary>
/// Blazor wrapper around the rennedex-lightning-effect custom element. It forwards parameters as
/// attributes and relays the element's events back as callbacks.
/// </summary>
public class RennedexLightningEffect : Microsoft.AspNetCore.Components.ComponentBase, System.IAsyncDisposable
{
    /// <summary>
    /// Filled by the element reference capture during rendering, so it only points at a real
    /// element after the first render; this is why every JS call waits for OnAfterRenderAsync.
    /// </summary>
    private Microsoft.AspNetCore.Components.ElementReference _element;
    private Microsoft.JSInterop.IJSObjectReference? _bridge;
    private Microsoft.JSInterop.DotNetObjectReference<RennedexLightningEffect>? _dotNetRef;
    /// <summary>
    /// One handle per event, returned by the bridge's listen call; DisposeListenerAsync passes each
    /// back to the bridge's dispose and then releases it.
    /// </summary>
    private Microsoft.JSInterop.IJSObjectReference? _completeHandle;
    private Microsoft.JSInterop.IJSObjectReference? _sparksHandle;
    private Microsoft.JSInterop.IJSObjectReference? _rendererHandle;
    /// <summary>
    /// Set only after the import, ensureCore and all three listen calls have succeeded; if any
    /// caught exception interrupts setup, it stays false.
    /// </summary>
    private bool _ready;
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "rennedex-lightning-effect");
        __builder.AddAttribute(1, "id", this._elementId);
        // Numbers go through Inv, so a double such as 0.6 is written as "0.6" even under a culture
        // that would format it as "0,6".
        __builder.AddAttribute(2, "strikes", Inv(this.Strikes));
        __builder.AddAttribute(3, "speed", Inv(this.Speed));
        __builder.AddAttribute(4, "branch-density", Inv(this.BranchDensity));
        __builder.AddAttribute(5, "spark-count", Inv(this.SparkCount));
        __builder.AddAttribute(6, "flash-intensity", Inv(this.FlashIntensity));
        __builder.AddAttribute(7, "color", this.Color);
        __builder.AddAttribute(8, "glow-spread", Inv(this.GlowSpread));
        __builder.AddAttribute(9, "jaggedness", Inv(this.Jaggedness));
        __builder.AddAttribute(10, "renderer", this.Renderer);
        // Stores the rendered element so it can be passed to the bridge as the event target and
        // call target.
        __builder.AddElementReferenceCapture(11, (__value) => {
            this._element = __value;
        });
        // Child content is rendered inside the custom element.
        __builder.AddContent(12, this.ChildContent);
        __builder.CloseElement();
    }
    /// <summary>Total number of strikes to fire (0 = continuous).</summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public int Strikes { get; set; }

    /// <summary>Speed multiplier for effect timing.</summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public double Speed { get; set; } = 1.0;

    /// <summary>Fractal depth for bolt branching.</summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public int BranchDensity { get; set; } = 50;

    /// <summary>Particles per strike event.</summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public int SparkCount { get; set; } = 30;

    /// <summary>Screen flash opacity (0-1).</summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public double FlashIntensity { get; set; } = 0.6;

    /// <summary>Bolt and spark color (CSS color string).</summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public string Color { get; set; } = "rgba(180, 200, 255, 1.0)";

    /// <summary>Glow trail extent in pixels.</summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public int GlowSpread { get; set; } = 15;

    /// <summary>Bolt path zigzag (0-1).</summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public double Jaggedness { get; set; } = 0.5;

    /// <summary>Renderer selection — auto (default), webgl, or canvas2d.</summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public string Renderer { get; set; } = "auto";

    /// <summary>Content displayed behind the lightning effect.</summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.RenderFragment? ChildContent { get; set; }

    /// <summary>Fired after all strikes complete. Not fired when Strikes = 0 (continuous).</summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback OnComplete { get; set; }

    /// <summary>Fired each time sparks are produced.</summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<RennedexLightningSparkEventArgs> OnSparksFired { get; set; }

    /// <summary>Fired when the renderer changes between 'webgl' and 'canvas2d' due to fallback.</summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<string> OnRendererChanged { get; set; }

    [Microsoft.AspNetCore.Components.Inject]
    private Microsoft.JSInterop.IJSRuntime? JSRuntime { get; set; }

    /// <summary>
    /// Unique per instance: the "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    private string _elementId = $"rennedex-lightning-{System.Guid.NewGuid():N}";

    private static string Inv(double value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    private static string Inv(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    protected override async System.Threading.Tasks.Task OnAfterRenderAsync(bool firstRender)
    {
        // Later renders only update attributes through BuildRenderTree; the bridge and listeners
        // are set up once.
        if (!firstRender) return;
        // The caught exceptions are swallowed, for example a disconnected circuit during prerender
        // or teardown, which leaves the component not ready instead of failing the render.
        try
        {
            _bridge = await JSRuntime!.InvokeAsync<Microsoft.JSInterop.IJSObjectReference>(
                "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");

            await _bridge.InvokeVoidAsync("ensureCore");

            // A single reference is shared by all three listeners; the bridge calls back the
            // method named in each listen call.
            _dotNetRef = Microsoft.JSInterop.DotNetObjectReference.Create(this);

            // nameof keeps the callback name in step with the handler method's real name.
            _completeHandle = await _bridge.InvokeAsync<Microsoft.JSInterop.IJSObjectReference>(
                "listen", _element, "rennedex:complete", _dotNetRef, nameof(HandleCoreComplete));

            _sparksHandle = await _bridge.InvokeAsync<Microsoft.JSInterop.IJSObjectReference>(
                "listen", _element, "rennedex:sparks-fired", _dotNetRef, nameof(HandleCoreSparksFired));

            _rendererHandle = await _bridge.InvokeAsync<Microsoft.JSInterop.IJSObjectReference>(
                "listen", _element, "rennedex:renderer-changed", _dotNetRef, nameof(HandleCoreRendererChanged));

            _ready = true;
        }
        catch (System.InvalidOperationException) { }
        catch (Microsoft.JSInterop.JSDisconnectedException) { }
        catch (Microsoft.JSInterop.JSException) { }
    }

    /// <summary>
    /// This is the target of the "rennedex:complete" listener. The event detail is not used.
    /// </summary>
    [Microsoft.JSInterop.JSInvokable]
    public System.Threading.Tasks.Task HandleCoreComplete(System.Text.Json.JsonElement detail)
    {
        // The detail is ignored, and the work is passed to NotifyComplete.
        return NotifyComplete();
    }

    [Microsoft.JSInterop.JSInvokable]
    public async System.Threading.Tasks.Task HandleCoreSparksFired(System.Text.Json.JsonElement detail)
    {
        // A detail that is not a JSON object, such as null or an array, drops the event without
        // raising the callback.
        if (detail.ValueKind != System.Text.Json.JsonValueKind.Object) return;

        // Missing or non-numeric fields fall back to zero; for example {"x":12.5,"sparkCount":30}
        // yields X=12.5, Y=0, SparkCount=30.
        var x = detail.TryGetProperty("x", out var xEl) && xEl.ValueKind == System.Text.Json.JsonValueKind.Number
            ? xEl.GetDouble()
            : 0.0;

        var y = detail.TryGetProperty("y", out var yEl) && yEl.ValueKind == System.Text.Json.JsonValueKind.Number
            ? yEl.GetDouble()
            : 0.0;

        var sparkCount = detail.TryGetProperty("sparkCount", out var scEl) &&
                         scEl.ValueKind == System.Text.Json.JsonValueKind.Number
            ? scEl.GetInt32()
            : 0;

        await NotifySparksFired(x, y, sparkCount);
    }

    [Microsoft.JSInterop.JSInvokable]
    public async System.Threading.Tasks.Task HandleCoreRendererChanged(System.Text.Json.JsonElement detail)
    {
        // HasDelegate is checked first, so nothing is parsed when no one listens; a detail without
        // a string "renderer" property is silently ignored.
        if (OnRendererChanged.HasDelegate &&
            detail.ValueKind == System.Text.Json.JsonValueKind.Object &&
            detail.TryGetProperty("renderer", out var renderer) &&
            renderer.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            await OnRendererChanged.InvokeAsync(renderer.GetString());
        }
    }

    /// <summary>
    /// Also JSInvokable, so script can call it directly with no arguments, separately from the
    /// listener path.
    /// </summary>
    [Microsoft.JSInterop.JSInvokable]
    public async System.Threading.Tasks.Task NotifyComplete()
    {
        if (OnComplete.HasDelegate)
            await OnComplete.InvokeAsync();
    }

    [Microsoft.JSInterop.JSInvokable]
    public async System.Threading.Tasks.Task NotifySparksFired(double x, double y, int sparkCount)
    {
        // The event args are only built when a subscriber exists.
        if (OnSparksFired.HasDelegate)
            await OnSparksFired.InvokeAsync(new RennedexLightningSparkEventArgs { X = x, Y = y, SparkCount = sparkCount });
    }

    [Microsoft.JSInterop.JSInvokable]
    public async System.Threading.Tasks.Task NotifyRendererChanged(string activeRenderer)
    {
        if (OnRendererChanged.HasDelegate)
            await OnRendererChanged.InvokeAsync(activeRenderer);
    }

    public async System.Threading.Tasks.Task<string?> SetRendererAsync(string mode)
    {
        // Returns null before setup completes, after setup failed, and (through the catch-all)
        // when the call throws, so callers cannot tell these cases apart.
        if (!_ready || _bridge is null) return null;
        try
        {
            // Arguments travel as a JSON array string; mode "webgl" is sent as ["webgl"], while
            // calls that take no arguments pass null.
            return await _bridge.InvokeAsync<string>("call", _element, "setRenderer",
                JsonSerializer.Serialize(new[] { mode }));
        }
        catch { return null; }
    }

    public async System.Threading.Tasks.Task<string?> GetActiveRendererAsync()
    {
        if (!_ready || _bridge is null) return null;
        try
        {
            return await _bridge.InvokeAsync<string>("call", _element, "getActiveRenderer", null);
        }
        catch { return null; }
    }

    public async System.Threading.Tasks.Task<bool> CheckWebGLSupportAsync()
    {
        // Checks only the bridge, not _ready, so it still answers when the import succeeded but a
        // later setup step threw; false is returned both for no support and for a failed call.
        if (_bridge is null) return false;
        try
        {
            return await _bridge.InvokeAsync<bool>("call", _element, "checkWebGLSupport", null);
        }
        catch { return false; }
    }

    public async System.Threading.Tasks.ValueTask DisposeAsync()
    {
        // Listeners go first because DisposeListenerAsync needs the bridge alive to ask it to
        // unregister each one.
        await DisposeListenerAsync(_completeHandle);
        await DisposeListenerAsync(_sparksHandle);
        await DisposeListenerAsync(_rendererHandle);
        // Clearing the handles means a second DisposeAsync finds nothing left to unregister.
        _completeHandle = _sparksHandle = _rendererHandle = null;

        // Bridge disposal errors are swallowed, since the JS side may already be gone when the
        // component is torn down.
        try { if (_bridge is not null) await _bridge.DisposeAsync(); }
        catch (Microsoft.JSInterop.JSDisconnectedException) { }
        catch (Microsoft.JSInterop.JSException) { }
        catch (System.InvalidOperationException) { }
        _bridge = null;

        // Released after the listeners are removed, so no registered listener is left pointing at
        // a disposed reference.
        _dotNetRef?.Dispose();
        _dotNetRef = null;
    }

    private async System.Threading.Tasks.Task DisposeListenerAsync(Microsoft.JSInterop.IJSObjectReference? handle)
    {
        // Null when setup never reached that listen call, or when the handle was already disposed.
        if (handle is null) return;
        try
        {
            // When the bridge is gone, the listener cannot be unregistered on the JS side, and
            // only the handle itself is released.
            if (_bridge is not null)
                await _bridge.InvokeVoidAsync("dispose", handle);
            await handle.DisposeAsync();
        }
        catch (Microsoft.JSInterop.JSDisconnectedException) { }
        catch (Microsoft.JSInterop.JSException) { }
        catch (System.InvalidOperationException) { }
    }
}
