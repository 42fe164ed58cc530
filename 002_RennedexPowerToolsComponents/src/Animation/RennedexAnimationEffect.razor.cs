/*
 * Wraps the rennedex-animation-effect custom element for Blazor and turns parameters into HTML
 * attributes on each render. OnParametersSet copies most parameters into private fields, and
 * BuildRenderTree writes them out as invariant-culture strings. After the first render,
 * OnAfterRenderAsync imports a JS bridge module and subscribes to three element events. Each event
 * is routed back to a JSInvokable method that raises the matching EventCallback. DisposeAsync
 * removes those subscriptions before releasing the bridge and the .NET object reference.
 */
using Rennedex.PowerTools.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System.Globalization;
using System.Text.Json;

namespace Rennedex.PowerTools.Components.Animation;

/// <summary>
/// Blazor wrapper for the <c>rennedex-animation-effect</c> element.
/// </summary>
public class RennedexAnimationEffect : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each instance gets its own id. The id
    /// is fixed for the component's lifetime.
    /// </summary>
    private string _elementId = $"rennedex-animation-{Guid.NewGuid():N}";

    /// <summary>
    /// IJSRuntime injected by Blazor.
    /// </summary>
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    /// <summary>
    /// Selected animation effect.
    /// </summary>
    [Parameter]
    public RennedexEffect Effect { get; set; }

    /// <summary>
    /// Optional child content for slide-style effects.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Optional render width.
    /// </summary>
    [Parameter]
    public string Width { get; set; } = "100%";

    /// <summary>
    /// Optional render height.
    /// </summary>
    [Parameter]
    public string Height { get; set; } = "100%";

    /// <summary>
    /// Optional CSS class.
    /// </summary>
    [Parameter]
    public string? CssClass { get; set; }

    /// <summary>
    /// PNW drop color.
    /// </summary>
    [Parameter]
    public string Color { get; set; } = "rgba(255, 255, 255, 0.3)";

    /// <summary>
    /// PNW droplet fall speed.
    /// </summary>
    [Parameter]
    public double Speed { get; set; } = 3.0;

    /// <summary>
    /// PNW fade speed.
    /// </summary>
    [Parameter]
    public double FadeSpeed { get; set; } = 0.03;

    /// <summary>
    /// PNW minimum speed threshold.
    /// </summary>
    [Parameter]
    public double MinSpeedThreshold { get; set; } = 1.0;

    /// <summary>
    /// PNW random horizontal drift.
    /// </summary>
    [Parameter]
    public int Spread { get; set; } = 120;

    /// <summary>
    /// PNW animation end Y coordinate.
    /// </summary>
    [Parameter]
    public int WaterLine { get; set; } = 30;

    /// <summary>
    /// PNW fade droplets near horizon.
    /// </summary>
    [Parameter]
    public bool HorizonFade { get; set; } = true;

    /// <summary>
    /// PNW droplet ripple collision.
    /// </summary>
    [Parameter]
    public bool Collision { get; set; } = true;

    /// <summary>
    /// PNW rain landing angle.
    /// </summary>
    [Parameter]
    public int RainAngle { get; set; } = 0;

    /// <summary>
    /// PNW incoming angle.
    /// </summary>
    [Parameter]
    public int Angle { get; set; } = 0;

    /// <summary>
    /// PNW wave/rain strength.
    /// </summary>
    [Parameter]
    public int Strength { get; set; } = 50;

    /// <summary>
    /// PNW zoom percentage.
    /// </summary>
    [Parameter]
    public int Zoom { get; set; } = 100;

    /// <summary>
    /// PNW zoom depth.
    /// </summary>
    [Parameter]
    public int Depth { get; set; } = 50;

    /// <summary>
    /// PNW Sea Water terrain quality.
    /// </summary>
    [Parameter]
    public int Quality { get; set; } = 70;

    /// <summary>
    /// PNW overlay opacity.
    /// </summary>
    [Parameter]
    public double Transparency { get; set; } = 0.0;

    /// <summary>
    /// PNW water blur amount.
    /// </summary>
    [Parameter]
    public double BlurLevel { get; set; } = 10.0;

    /// <summary>
    /// PNW center focus percentage.
    /// </summary>
    [Parameter]
    public int ZoomFactor { get; set; } = 80;

    /// <summary>
    /// PNW slide-in bounce count.
    /// </summary>
    [Parameter]
    public int BounceCount { get; set; } = 0;

    /// <summary>
    /// PNW bounce strength.
    /// </summary>
    [Parameter]
    public double BounceStrength { get; set; } = 5.0;

    /// <summary>
    /// Optional container z-index.
    /// </summary>
    [Parameter]
    public int? ZIndex { get; set; }

    /// <summary>
    /// Starts the animation when true.
    /// </summary>
    [Parameter]
    public bool AnimationStart { get; set; }

    /// <summary>
    /// Called when the animation completes.
    /// </summary>
    [Parameter]
    public EventCallback OnAnimationEnd { get; set; }

    /// <summary>
    /// Optional style attribute.
    /// </summary>
    [Parameter]
    public string? Style { get; set; }

    /// <summary>
    /// Preferred renderer: auto, css, webgl2, dom-overlay.
    /// </summary>
    [Parameter]
    public string Renderer { get; set; } = "auto";

    /// <summary>
    /// Called when the renderer activates or falls back.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnRendererChanged { get; set; }

    /// <summary>
    /// Called when WebGL2 is unavailable and renderer fell back to CSS.
    /// </summary>
    [Parameter]
    public EventCallback OnWebGLNotSupported { get; set; }

    /// <summary>
    /// Returns the active renderer as resolved in the browser.
    /// </summary>
    public async Task<string?> GetActiveRendererAsync()
    {
        // Null until the first render has imported the bridge, and also null when that import
        // failed.
        if (_bridge == null)
            return null;

        try
        {
            // The bridge's "call" export is given the element, a method name and null for the
            // argument list. Any JS failure, including a lost circuit, is turned into a null
            // result.
            return await _bridge.InvokeAsync<string?>("call", _element, "getActiveRenderer", null);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only for these two effects does BuildRenderTree read Angle, Strength, Zoom and Depth
    /// straight from the parameters. Every other effect reads the copied fields.
    /// </summary>
    private bool _isLiveGeometry =>
        _effect is RennedexEffect.Perspective or RennedexEffect.Refraction;

    /// <summary>
    /// Decides whether the first render also queries the browser for renderer state and WebGL
    /// support.
    /// </summary>
    private bool _isWebGlEffect =>
        _effect is RennedexEffect.WaterRipple or RennedexEffect.SeaWater or RennedexEffect.Rain;

    /// <summary>
    /// These fields are copied from the parameters on every parameter set, so a host that re-renders
    /// one instance with new settings gets them.
    /// </summary>
    private string _color = "";
    private string _renderer = "auto";
    private ElementReference _element;
    private IJSObjectReference? _bridge;
    private DotNetObjectReference<RennedexAnimationEffect>? _dotNetRef;
    private IJSObjectReference? _endHandle;
    private IJSObjectReference? _rendererHandle;
    private IJSObjectReference? _webglHandle;
    private RennedexEffect _effect;
    private double _speed;
    private double _fadeSpeed;
    private double _minSpeedThreshold;
    private int _spread;
    private int _waterLine;
    private bool _horizonFade;
    private bool _collision;
    private int _rainAngle;
    private int _angle;
    private int _strength;
    private int _zoom;
    private int _depth;
    private int _quality;
    private double _transparency;
    private double _blurLevel;
    private int _zoomFactor;
    private int _bounceCount;
    private double _bounceStrength;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers 0 to 30 are constants, and Blazor's diffing matches attributes by
        // them. Keep them fixed and unique when adding attributes.
        builder.OpenElement(0, "rennedex-animation-effect");
        builder.AddAttribute(1, "id", _elementId);
        builder.AddAttribute(2, "class", CssClass);
        builder.AddAttribute(3, "effect", EffectAttribute(_effect));
        builder.AddAttribute(4, "width", Width);
        builder.AddAttribute(5, "height", Height);
        // Blazor leaves out an attribute whose value is null, so a null ZIndex means no z-index
        // attribute at all.
        builder.AddAttribute(6, "z-index", ZIndex?.ToString(CultureInfo.InvariantCulture));
        // An empty Style is turned into null so that no empty container-style attribute is
        // written.
        builder.AddAttribute(7, "container-style", string.IsNullOrEmpty(Style) ? null : Style);
        builder.AddAttribute(8, "color", _color);
        // Invariant culture keeps the decimal point stable. For example, 0.03 is written as "0.03"
        // even under a culture that would format it as "0,03".
        builder.AddAttribute(9, "speed", Inv(_speed));
        builder.AddAttribute(10, "fade-speed", Inv(_fadeSpeed));
        builder.AddAttribute(11, "min-speed-threshold", Inv(_minSpeedThreshold));
        builder.AddAttribute(12, "spread", Inv(_spread));
        builder.AddAttribute(13, "water-line", Inv(_waterLine));
        // These two flags appear only as the literal "false". When a flag is true the attribute is
        // omitted.
        builder.AddAttribute(14, "horizon-fade", _horizonFade ? null : "false");
        builder.AddAttribute(15, "collision", _collision ? null : "false");
        builder.AddAttribute(16, "rain-angle", Inv(_rainAngle));

        // Geometry of the live effects follows the current parameters.
        builder.AddAttribute(17, "angle", Inv(_isLiveGeometry ? Angle : _angle));
        builder.AddAttribute(18, "strength", Inv(_isLiveGeometry ? Strength : _strength));
        builder.AddAttribute(19, "zoom", Inv(_isLiveGeometry ? Zoom : _zoom));
        builder.AddAttribute(20, "depth", Inv(_isLiveGeometry ? Depth : _depth));

        builder.AddAttribute(21, "quality", Inv(_quality));
        builder.AddAttribute(22, "transparency", Inv(_transparency));
        builder.AddAttribute(23, "blur-level", Inv(_blurLevel));
        builder.AddAttribute(24, "zoom-factor", Inv(_zoomFactor));
        builder.AddAttribute(25, "bounce-count", Inv(_bounceCount));
        builder.AddAttribute(26, "bounce-strength", Inv(_bounceStrength));
        builder.AddAttribute(27, "renderer", _renderer);
        // Presence-only attribute: an empty string adds it and null removes it. Toggling
        // AnimationStart therefore adds or removes animation-start on the element.
        builder.AddAttribute(28, "animation-start", AnimationStart ? "" : null);
        // _element only points at the DOM node after this render has been applied. This is why all
        // JS calls wait for OnAfterRenderAsync.
        builder.AddElementReferenceCapture(29, value => _element = value);
        builder.AddContent(30, ChildContent);
        builder.CloseElement();
    }

    /// <summary>
    /// Runs before each render triggered by new parameters, so the fields read in BuildRenderTree
    /// reflect the latest values.
    /// </summary>
    protected override void OnParametersSet()
    {
        _effect = Effect;
        _color = Color;
        _speed = Speed;
        _fadeSpeed = FadeSpeed;
        _minSpeedThreshold = MinSpeedThreshold;
        _spread = Spread;
        _waterLine = WaterLine;
        _horizonFade = HorizonFade;
        _collision = Collision;
        _rainAngle = RainAngle;
        _angle = Angle;
        _strength = Strength;
        _zoom = Zoom;
        _depth = Depth;
        _quality = Quality;
        _transparency = Transparency;
        _blurLevel = BlurLevel;
        _zoomFactor = ZoomFactor;
        _bounceCount = BounceCount;
        _bounceStrength = BounceStrength;
        _renderer = Renderer;
    }

    /// <summary>
    /// Maps the enum to the element's kebab-case effect names. Any value not listed here, such as
    /// an undefined cast, becomes "none".
    /// </summary>
    private static string EffectAttribute(RennedexEffect effect) =>
        effect switch
        {
            RennedexEffect.WaterRipple => "water-ripple",
            RennedexEffect.SeaWater => "sea-water",
            RennedexEffect.Rain => "rain",
            RennedexEffect.ZoomIn => "zoom-in",
            RennedexEffect.SlideInTop => "slide-in-top",
            RennedexEffect.SlideInBottom => "slide-in-bottom",
            RennedexEffect.SlideInLeft => "slide-in-left",
            RennedexEffect.SlideInRight => "slide-in-right",
            RennedexEffect.ZoomOut => "zoom-out",
            RennedexEffect.SlideOutTop => "slide-out-top",
            RennedexEffect.SlideOutBottom => "slide-out-bottom",
            RennedexEffect.SlideOutLeft => "slide-out-left",
            RennedexEffect.SlideOutRight => "slide-out-right",
            RennedexEffect.Instant => "instant",
            RennedexEffect.Perspective => "perspective",
            RennedexEffect.Refraction => "refraction",
            _ => "none"
        };

    private static string Inv(double value) =>
        value.ToString(CultureInfo.InvariantCulture);

    private static string Inv(int value) =>
        value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// JS setup happens only once. Later parameter changes reach the element only through attribute
    /// updates from BuildRenderTree.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        // Any failure in this block is swallowed. _bridge may already be set while some listener
        // handles stay null; DisposeAsync and the other methods allow for that.
        try
        {
            // Imports the bridge module from the package's static content path. Every later call
            // goes through the returned module reference.
            _bridge = await JSRuntime.InvokeAsync<IJSObjectReference>(
                "import",
                "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");

            // Called before any listener is attached, so the element is prepared by the time
            // "listen" runs.
            await _bridge.InvokeVoidAsync("ensureCore");

            // Lets JS call this instance's JSInvokable methods by name. The reference is kept
            // until DisposeAsync releases it.
            _dotNetRef = DotNetObjectReference.Create(this);
            // Each "listen" call returns a handle that DisposeListenerAsync later passes back to
            // the bridge to unsubscribe.
            _endHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                "listen",
                _element,
                "rennedex:animation-end",
                _dotNetRef,
                nameof(HandleCoreAnimationEnd));

            _rendererHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                "listen",
                _element,
                "rennedex:renderer-changed",
                _dotNetRef,
                nameof(HandleCoreRendererChanged));

            _webglHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                "listen",
                _element,
                "rennedex:webgl-not-supported",
                _dotNetRef,
                nameof(HandleCoreWebGlNotSupported));

            // For WebGL effects, the renderer state is read once right after subscribing, and the
            // same callbacks the events would trigger are raised from it.
            if (_isWebGlEffect)
            {
                // Arguments are null here, as in GetActiveRendererAsync. A result that is not a
                // JSON object is ignored.
                var state = await _bridge.InvokeAsync<JsonElement>("call", _element, "getRendererState", null);
                if (state.ValueKind == JsonValueKind.Object)
                {
                    // Only an explicit JSON false fires OnWebGLNotSupported. A missing property or
                    // true does nothing.
                    if (state.TryGetProperty("webglSupported", out var supported) &&
                        supported.ValueKind == JsonValueKind.False &&
                        OnWebGLNotSupported.HasDelegate)
                    {
                        await OnWebGLNotSupported.InvokeAsync();
                    }

                    // The resolved renderer name is reported only when it is a string. A null or
                    // missing value skips the callback.
                    if (state.TryGetProperty("renderer", out var activeRenderer) &&
                        activeRenderer.ValueKind == JsonValueKind.String &&
                        OnRendererChanged.HasDelegate)
                    {
                        await OnRendererChanged.InvokeAsync(activeRenderer.GetString());
                    }
                }
            }
        }
        catch
        {
            // Static markup still works if JS isn't available.
        }
    }

    /// <summary>
    /// The event detail is ignored; the call is forwarded to NotifyAnimationEnd.
    /// </summary>
    [JSInvokable]
    public Task HandleCoreAnimationEnd(JsonElement detail) => NotifyAnimationEnd();

    /// <summary>
    /// Raises OnRendererChanged only when the detail is an object with a string "renderer"
    /// property. Any other shape is dropped silently.
    /// </summary>
    [JSInvokable]
    public async Task HandleCoreRendererChanged(JsonElement detail)
    {
        if (OnRendererChanged.HasDelegate
            && detail.ValueKind == JsonValueKind.Object
            && detail.TryGetProperty("renderer", out var renderer)
            && renderer.ValueKind == JsonValueKind.String)
        {
            await OnRendererChanged.InvokeAsync(renderer.GetString());
        }
    }

    /// <summary>
    /// The event detail is not inspected; the event itself is the signal.
    /// </summary>
    [JSInvokable]
    public async Task HandleCoreWebGlNotSupported(JsonElement detail)
    {
        if (OnWebGLNotSupported.HasDelegate)
            await OnWebGLNotSupported.InvokeAsync();
    }

    /// <summary>
    /// Also JSInvokable in its own right, so JS can call it directly as well as through
    /// HandleCoreAnimationEnd.
    /// </summary>
    [JSInvokable]
    public async Task NotifyAnimationEnd()
    {
        if (OnAnimationEnd.HasDelegate)
            await OnAnimationEnd.InvokeAsync();
    }

    /// <summary>
    /// Listeners are removed first, while _bridge is still set, because DisposeListenerAsync uses
    /// the bridge's "dispose" export. The bridge module is released next, and the .NET reference
    /// last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisposeListenerAsync(_endHandle);
        await DisposeListenerAsync(_rendererHandle);
        await DisposeListenerAsync(_webglHandle);
        // Clearing the handles and the bridge makes a second DisposeAsync call do nothing.
        _endHandle = _rendererHandle = _webglHandle = null;

        // Disconnected-circuit, JS and invalid-operation errors are swallowed so disposal can
        // finish during shutdown.
        try
        {
            if (_bridge != null)
                await _bridge.DisposeAsync();
        }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
        catch (InvalidOperationException) { }
        _bridge = null;

        // After this, JS can no longer reach the JSInvokable methods through this reference.
        _dotNetRef?.Dispose();
        _dotNetRef = null;
    }

    /// <summary>
    /// Asks the bridge to unsubscribe the handle, then releases the handle's JS object reference.
    /// If the bridge is already null, only the reference is released.
    /// </summary>
    private async Task DisposeListenerAsync(IJSObjectReference? handle)
    {
        if (handle == null)
            return;

        try
        {
            if (_bridge != null)
                await _bridge.InvokeVoidAsync("dispose", handle);
            await handle.DisposeAsync();
        }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
        catch (InvalidOperationException) { }
    }
}
