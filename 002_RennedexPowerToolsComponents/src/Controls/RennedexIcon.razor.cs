using System.Text;

using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Controls;

/// <summary>
/// Renders an rennedex-icon custom element and forwards its clicks from the JS core bridge to
/// OnClick. It also asks rennedexIcon.js to load the Bootstrap Icons or Font Awesome stylesheet that
/// the Icon prefix needs. When disabled, nothing renders and the click listener is released.
/// </summary>
public class RennedexIcon : ComponentBase, IAsyncDisposable
{
    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    [Parameter]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Icon class name (e.g. "bi bi-star", "bi-star", "fa fa-star", "fa-star").
    /// </summary>
    [Parameter]
    public string Icon { get; set; } = "";

    /// <summary>
    /// Additional CSS class on the rennedex-icon wrapper.
    /// </summary>
    [Parameter]
    public string CssClass { get; set; } = "";

    /// <summary>
    /// CSS style string applied to the &lt;i&gt; element.
    /// </summary>
    [Parameter]
    public string Style { get; set; } = "";

    /// <summary>
    /// Font size in pixels. Generates font-size CSS appended to Style.
    /// </summary>
    [Parameter]
    public int? Size { get; set; }

    /// <summary>
    /// Icon color (e.g. "red", "#ff0000"). Generates color CSS appended to Style.
    /// </summary>
    [Parameter]
    public string? Color { get; set; }

    /// <summary>
    /// Fired when the icon is clicked; when set, the icon is marked clickable.
    /// </summary>
    [Parameter]
    public EventCallback OnClick { get; set; }

    /// <summary>
    /// Server-side CSS virtual path for Bootstrap Icons
    /// (e.g. "/lib/bootstrap-icons/font/bootstrap-icons.css").
    /// Passed to the icon library check when the Icon uses bi classes.
    /// </summary>
    [Parameter]
    public string BootstrapIconsCssPath { get; set; } = "";

    /// <summary>
    /// Server-side CSS virtual path for Font Awesome
    /// (e.g. "/lib/fontawesome/css/fontawesome.min.css").
    /// Passed to the icon library check when the Icon uses fa classes.
    /// </summary>
    [Parameter]
    public string FontAwesomeCssPath { get; set; } = "";
    
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        if (Enabled)
        {
            builder.OpenElement(0, "rennedex-icon");
            builder.AddAttribute(1, "icon", Icon);
            // Blazor omits attributes whose value is null, so empty style or class values produce
            // no attribute at all.
            builder.AddAttribute(2, "icon-style", string.IsNullOrEmpty(ComputedStyle) ? null : ComputedStyle);
            builder.AddAttribute(3, "css-class", string.IsNullOrEmpty(CssClass) ? null : CssClass);
            // An empty string renders clickable as a bare boolean attribute; null leaves it off.
            builder.AddAttribute(4, "clickable", OnClick.HasDelegate ? "" : null);
            // _element is valid only after rendering, which is why the listener is attached in
            // OnAfterRenderAsync.
            builder.AddElementReferenceCapture(5, __value => _element = __value);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Size and Color come first and Style last, so Style wins for repeated properties. For
    /// example, Size 16, Color "red" and Style "" give "font-size: 16px; color: red;".
    /// </summary>
    private string ComputedStyle
    {
        get
        {
            var sb = new StringBuilder();
            if (Size.HasValue)
            {
                sb.Append($"font-size: {Size.Value}px; ");
            }

            if (!string.IsNullOrEmpty(Color))
            {
                sb.Append($"color: {Color}; ");
            }

            if (!string.IsNullOrEmpty(Style))
            {
                sb.Append(Style);
            }

            return sb.ToString().TrimEnd();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (Enabled && !_listening && !_attaching)
        {
            // On failure _listening stays false and the next render retries. _bridge and
            // _dotNetRef are reused across those retries.
            _attaching = true;
            try
            {
                // Ensure core is loaded
                _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import",
                    "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                await _bridge.InvokeVoidAsync("ensureCore");

                // Attach click listener via bridge
                _dotNetRef ??= DotNetObjectReference.Create(this);
                _clickHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                    "listen", _element, "rennedex:click", _dotNetRef, "HandleCoreClick");
                _listening = true;
            }
            catch
            {
                // Retried on the next render
            }
            finally
            {
                _attaching = false;
            }
        }
        else if (!Enabled && _listening)
        {
            await DisposeListenerAsync();
        }

        // Dynamic detection of libraries
        if (Enabled && !string.IsNullOrEmpty(Icon))
        {
            var prefix = GetIconPrefix(Icon);
            // After the first render, a check runs when the prefix has changed, also for an icon
            // that was empty or disabled at first. Switching between icons of the same library
            // therefore never re-checks.
            if (firstRender || prefix != _lastCheckedPrefix)
            {
                await CheckLibrary();
            }
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        // Runs before render, so an Icon change reaches the library check without waiting. The
        // following OnAfterRenderAsync then sees the same prefix and skips the check.
        if (_iconModule != null && !string.IsNullOrEmpty(Icon))
        {
            var prefix = GetIconPrefix(Icon);
            if (prefix != _lastCheckedPrefix)
            {
                await CheckLibrary();
            }
        }
    }

    private async Task CheckLibrary()
    {
        try
        {
            _iconModule ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                "import",
                "./_content/Rennedex.PowerTools.Blazor/js/rennedexIcon.js");

            await _iconModule.InvokeVoidAsync("checkIconLibrary", Icon, BootstrapIconsCssPath, FontAwesomeCssPath);
            // Recorded only after a successful call, so a failed check is retried on the next
            // prefix comparison.
            _lastCheckedPrefix = GetIconPrefix(Icon);
        }
        catch
        {
            // JS failure is non-critical
        }
    }

    /// <summary>
    /// "bi bi-star" and "bi-star" give "bi", and "fa-solid fa-star" or "fas fa-star" gives "fa".
    /// Anything else gives null, which still counts as a prefix change.
    /// </summary>
    private static string? GetIconPrefix(string icon)
    {
        if (icon.StartsWith("bi ") || icon.StartsWith("bi-"))
        {
            return "bi";
        }

        if (icon.StartsWith("fa-") || icon.StartsWith("fa ") || icon.StartsWith("fas ") || icon.StartsWith("far ") || icon.StartsWith("fab "))
        {
            return "fa";
        }

        return null;
    }

    /// <summary>
    /// Called from JS through _dotNetRef; the event detail is not used.
    /// </summary>
    [JSInvokable]
    public async Task HandleCoreClick(System.Text.Json.JsonElement detail)
    {
        if (OnClick.HasDelegate)
        {
            await OnClick.InvokeAsync();
        }
    }

    private async Task DisposeListenerAsync()
    {
        if (_clickHandle is not null)
        {
            try
            {
                // Release the listener registration in the bridge first
                if (_bridge is not null)
                {
                    // The bridge receives the handle as an argument, so the handle is released
                    // there before it is disposed itself.
                    await _bridge.InvokeVoidAsync("dispose", _clickHandle);
                }

                await _clickHandle.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // Circuit is gone — DOM listener is already defunct
            }
            catch (JSException)
            {
                // Transient JS error during cleanup - ignore
            }
            catch (InvalidOperationException)
            {
                // Component disposed during await
            }

            // Cleared even when cleanup threw, so a later attach starts from a fresh handle.
            _clickHandle = null;
        }

        _listening = false;
    }

    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        // The listener is released first because its cleanup calls into _bridge.
        await DisposeListenerAsync();

        try
        {
            if (_bridge is not null)
            {
                await _bridge.DisposeAsync();
            }
        }
        catch (JSDisconnectedException)
        {
            // Circuit already gone — module reference is stale
        }
        catch (JSException)
        {
            // Transient JS error during cleanup
        }
        catch (InvalidOperationException)
        {
            // Component disposed during cleanup
        }

        try
        {
            if (_iconModule is not null)
            {
                await _iconModule.DisposeAsync();
            }
        }
        catch (JSDisconnectedException)
        {
            // Circuit already gone — module reference is stale
        }
        catch (JSException)
        {
            // Transient JS error during cleanup
        }
        catch (InvalidOperationException)
        {
            // Component disposed during cleanup
        }

        _bridge = null;
        _iconModule = null;
        // The .NET reference is disposed last, after JS no longer holds a listener that calls it.
        _dotNetRef?.Dispose();
        _dotNetRef = null;
    }
    
    ElementReference _element;
    IJSObjectReference? _bridge;
    IJSObjectReference? _clickHandle;
    DotNetObjectReference<RennedexIcon>? _dotNetRef;
    bool _listening;
    bool _attaching;

    private IJSObjectReference? _iconModule;
    private string? _lastCheckedPrefix;
}
