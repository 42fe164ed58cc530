using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System.Globalization;
using System.Text.Json;

namespace Rennedex.PowerTools.Components.Animation;

/// <summary>
/// Blazor wrapper for the <c>rennedex-background</c> element.
/// </summary>
public class RennedexBackground : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// IJSRuntime injected by Blazor.
    /// </summary>
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    // ---- Childcontent
    /// <summary>
    /// Child content for the background container.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    // ---- Primary rendering attributes (mirrored to DOM) ----
    /// <summary>
    /// Selected background style.
    /// Mirrored attribute: <c>background-style</c>.
    /// </summary>
    [Parameter]
    public RennedexBackgroundStyle Style { get; set; }

    /// <summary>
    /// When false, loop animation is disabled (single/split color).
    /// HTML attribute: <c>animated</c>.
    /// </summary>
    [Parameter]
    public bool Animated { get; set; }

    /// <summary>
    /// Animation speed multiplier. Lower is slower.
    /// HTML attribute: <c>speed</c>.
    /// Valid Values: Decimal
    /// </summary>
    [Parameter]
    public double Speed { get; set; } = 1;

    /// <summary>
    /// Pattern scale.
    /// HTML attribute: <c>scale</c>.
    /// </summary>
    [Parameter]
    public double Scale { get; set; } = 1;

    /// <summary>
    /// Noisy field noise amount.
    /// HTML attribute: <c>intensity</c>.
    /// </summary>
    [Parameter]
    public double Intensity { get; set; }

    /// <summary>
    /// Noisy field random seed.
    /// HTML attribute: <c>seed</c>.
    /// </summary>
    [Parameter]
    public int Seed { get; set; }

    /// <summary>
    /// Single-color background fill, or "" to use CSS.
    /// HTML attribute: <c>background-color</c> Default: <c>""</c>.
    /// accepts any CSS color value, hex, rgba, or named colors.
    /// </summary>
    [Parameter]
    public string BackgroundColor { get; set; }  = "";

    // ---- Complex property (passed via JS property, not attribute) ----

    /// <summary>
    /// Gradient colors. Sets the JS element's <c>colors</c> property.
    /// </summary>

    [Parameter]
    public List<string>? Colors{ get; set; }

    /// <summary>
    /// Runtime renderer: "svg", "css", or "auto".
    /// attribute <c>renderer</c>. default <c>"auto"</c>
    /// </summary>
    [Parameter]
    public string Renderer{ get; set; }= "auto";

    /// <summary>
    /// Explicit target element.
    /// HTML Attribute <c>target</c>.
    /// </summary>
    [Parameter]
    public string? Target { get; set; }

    /// <summary>
    /// Background image source.
    /// attribute <c>image-src</c>.
    /// accepts any path, URL, or data URI.
    /// </summary>
    [Parameter]
    public string ImageSrc{ get; set; }


    /// <summary>
    /// Image background behavior.
    /// attribute <c>image-behavior</c>.
    /// </summary>

    [Parameter]
    public RennedexBackgroundImageBehavior ImageBehavior { get; set; }

    /// <summary>
    /// Parallax factor for followScroll.
    /// Attribute <c>parallax-speed</c>.
    /// </summary>
    [Parameter]
    public double ParallaxSpeed{ get; set; }

    /// <summary>
    /// CSS selector to measure for followScroll.
    /// attribute <c>follow-selector</c>.
    /// </summary>
    [Parameter]
    public string? FollowSelector { get; set; }

    // ---- Props object (pushed to JS through setProps) ----
    /// <summary>
    /// Full props config JSON string, same shape as JS Props interface.
    /// </summary>
    [Parameter]
    public string? Config { get; set; }

    // ---- Events ----
    /// <summary>
    /// Fires when the renderer changes or falls back.
    /// c# type <c>EventCallback&lt;string&gt;</c> <c>renderer-changed</c>
    /// </summary>
    [Parameter]
    public EventCallback<string> OnRendererChanged { get; set; }

    /// <summary>
    /// Fires when config changes through <see cref="SetConfigAsync"/>.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnConfigChanged { get; set; }

    /// <summary>
    /// Numbers are written culture-independently, e.g. 0.5 as "0.5" and never "0,5".
    /// </summary>
    private static string Inv(double value) =>
        value.ToString(CultureInfo.InvariantCulture);

    private static string Inv(int value) =>
        value.ToString(CultureInfo.InvariantCulture);

    // ---- Internals ----

    private string? _elementId;
    private ElementReference _element;
    private IJSObjectReference? _bridge;
    private DotNetObjectReference<RennedexBackground>? _dotNetRef;
    private IJSObjectReference? _rendererHandle;
    private IJSObjectReference? _configHandle;
    /// <summary>
    /// This is set only after the import and both listeners succeed. It gates property pushes and
    /// every imperative method except CheckWebGLSupportAsync.
    /// </summary>
    private bool _ready;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "rennedex-background");
        builder.AddAttribute(1, "id", _elementId);
        // The enum member name is lowercased, so renaming a member changes the value the element
        // receives.
        builder.AddAttribute(2, "background-style", Style.ToString().ToLowerInvariant());
        // This is written only when false. When true the attribute is omitted.
        builder.AddAttribute(3, "animated", Animated ? null : "false");
        builder.AddAttribute(4, "speed", Inv(Speed));
        builder.AddAttribute(5, "scale", Inv(Scale));
        builder.AddAttribute(6, "intensity", Inv(Intensity));
        builder.AddAttribute(7, "seed", Inv(Seed));
        // An empty string still renders the attribute, with an empty value. Only null omits it.
        builder.AddAttribute(8, "background-color", BackgroundColor);
        builder.AddAttribute(9, "renderer", Renderer);
        builder.AddAttribute(10, "target", Target);
        builder.AddAttribute(11, "image-src", ImageSrc);
        builder.AddAttribute(12, "image-behavior", ImageBehavior.ToString().ToLowerInvariant());
        builder.AddAttribute(13, "parallax-speed", Inv(ParallaxSpeed));
        builder.AddAttribute(14, "follow-selector", FollowSelector);
        builder.AddElementReferenceCapture(15, value => _element = value);
        builder.AddContent(16, ChildContent);
        builder.CloseElement();
    }

    /// <summary>
    /// Props are pushed here because OnParametersSetAsync ran before this point while _ready was
    /// still false.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                _bridge = await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                await _bridge.InvokeVoidAsync("ensureCore");
                _dotNetRef = DotNetObjectReference.Create(this);

                _rendererHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                    "listen", _element, "rennedex:renderer-changed",
                    _dotNetRef, nameof(HandleCoreRendererChanged));

                _configHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                    "listen", _element, "rennedex:config-changed",
                    _dotNetRef, nameof(HandleCoreConfigChanged));

                // _ready is set before the push, so pushes from later parameter sets are allowed
                // once setup finishes.
                _ready = true;
                await PushComplexProps();
            }
            catch (InvalidOperationException) { }
            catch (JSDisconnectedException) { }
            catch (JSException) { }
        }
    }

    /// <summary>
    /// Every parameter set after setup re-sends colors and config, even when they did not change.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (_ready)
            await PushComplexProps();
    }

    // Colors and config can't be expressed as attributes, so we push them as JS properties.
    private async Task PushComplexProps()
    {
        // This can be reached with a null bridge only if setup failed before the import completed.
        if (_bridge == null)
            return;

        try
        {
            // colors is always sent, and a null list serializes as JSON null. Config is already a
            // JSON string and is nested as a string value, e.g.
            // {"colors":["#000","#fff"],"config":"{\"a\":1}"}.
            var props = new Dictionary<string, object?>
            {
                ["colors"] = Colors
            };
            // A null or empty Config omits the config key rather than sending an empty value.
            if (!string.IsNullOrEmpty(Config))
                props["config"] = Config;
            await _bridge.InvokeVoidAsync("setProps", _element, JsonSerializer.Serialize(props));
        }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
        catch (InvalidOperationException) { }
    }

    // ---- JSInvokable callbacks ----
    [JSInvokable]
    public async Task HandleCoreRendererChanged(JsonElement detail)
    {
        if (OnRendererChanged.HasDelegate
            && detail.ValueKind == JsonValueKind.Object
            && detail.TryGetProperty("renderer", out var r)
            && r.ValueKind == JsonValueKind.String)
        {
            await OnRendererChanged.InvokeAsync(r.GetString());
        }
    }

    [JSInvokable]
    public async Task HandleCoreConfigChanged(JsonElement detail)
    {
        if (OnConfigChanged.HasDelegate
            && detail.ValueKind == JsonValueKind.Object
            && detail.TryGetProperty("config", out var configElement)
            && configElement.ValueKind == JsonValueKind.String)
        {
            await OnConfigChanged.InvokeAsync(configElement.GetString());
        }
    }

    /// <summary>
    /// Unlike the event handler, this passes the string through without checking it.
    /// </summary>
    [JSInvokable]
    public async Task NotifyRendererChanged(string activeRenderer)
    {
        if (OnRendererChanged.HasDelegate)
            await OnRendererChanged.InvokeAsync(activeRenderer);
    }

    // ---- Imperative methods ----

    public async Task<string?> SetRendererAsync(string mode)
    {
        // Before setup completes, or if it failed, this returns null without calling script.
        if (!_ready || _bridge == null)
            return null;

        try
        {
            // Arguments travel as a JSON array string, e.g. mode "svg" becomes ["svg"].
            return await _bridge.InvokeAsync<string?>(
                "call", _element, "setRenderer", JsonSerializer.Serialize(new[] { mode }));
        }
        catch { return null; }
    }

    public async Task<string?> GetActiveRendererAsync()
    {
        if (!_ready || _bridge == null)
            return null;

        try
        {
            return await _bridge.InvokeAsync<string?>(
                "call", _element, "getActiveRenderer", null);
        }
        catch { return null; }
    }

    public async Task<string?> GetConfigAsync()
    {
        if (!_ready || _bridge == null)
            return null;

        try
        {
            return await _bridge.InvokeAsync<string?>(
                "call", _element, "getConfig", null);
        }
        catch { return null; }
    }

    /// <summary>
    /// OnConfigChanged is raised here directly with the passed string, and only if the script call
    /// did not throw.
    /// </summary>
    public async Task SetConfigAsync(string? configJson)
    {
        if (!_ready || _bridge == null)
            return;

        try
        {
            // A null configJson is sent as [null].
            await _bridge.InvokeVoidAsync(
                "call", _element, "setConfig", JsonSerializer.Serialize(new[] { configJson }));

            if (OnConfigChanged.HasDelegate)
                await OnConfigChanged.InvokeAsync(configJson);
        }
        catch { }
    }

    public async Task<string?> GenerateRandomAsync()
    {
        if (!_ready || _bridge == null)
            return null;

        try
        {
            var json = await _bridge.InvokeAsync<string?>(
                "call", _element, "generateRandom", null);

            // The event is raised only for a non-null result.
            if (OnConfigChanged.HasDelegate && json != null)
                await OnConfigChanged.InvokeAsync(json);

            return json;
        }
        catch { return null; }
    }

    /// <summary>
    /// This checks only _bridge, not _ready, so it works when the import succeeded even if listener
    /// setup then failed. False means either unsupported or the query failed.
    /// </summary>
    public async Task<bool> CheckWebGLSupportAsync()
    {
        if (_bridge == null)
            return false;

        try
        {
            return await _bridge.InvokeAsync<bool>(
                "call", _element, "checkWebGLSupport", null);
        }
        catch { return false; }
    }

    /// <summary>
    /// The listeners are removed while _bridge is still available to unsubscribe them. The .NET
    /// reference is released last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisposeListenerAsync(_rendererHandle);
        await DisposeListenerAsync(_configHandle);
        // Nulling the handles makes a repeated DisposeAsync skip them.
        _rendererHandle = _configHandle = null;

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

    /// <summary>
    /// The script subscription is removed through the bridge first, then the handle itself is
    /// released. Interop failures are swallowed.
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
