using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Ai.Abstractions;
using Rennedex.PowerTools.Components.Ai;
using Rennedex.PowerTools.Components.Common;
using RennedexRootComponentBase = Rennedex.PowerTools.Components.Common.RennedexRootComponentBase;

namespace Rennedex.PowerTools.Components.Ai;

/// <summary>
/// Sign-in card shown when the user has no API key for any provider. Offers
/// big branded buttons (Claude / OpenAI / Gemini) that open each vendor's
/// key-management page in a new tab, plus a fallback paste box so the user
/// can enter a key manually.
///
/// Vendor pages are non-OAuth settings URLs; the user copies the API key
/// there and pastes it back here.
/// </summary>
public partial class RennedexAiConnectCard : ComponentBase, IAsyncDisposable
{
    [CascadingParameter]
    public RennedexRootComponentBase? RennedexAppState { get; set; }

    [CascadingParameter]
    public RennedexCultureState? CultureState { get; set; }

    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Which capabilities the consuming app actually uses. Default is text-only.
    /// </summary>
    [Parameter]
    public AiCapabilities EnabledCapabilities { get; set; } = AiCapabilities.Text;

    [Parameter]
    public bool IsBusy { get; set; }

    [Parameter]
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Fires after the user successfully activates a pasted key. Argument is
    /// <c>(Vendor, Key)</c>. Parent should close the dialog.
    /// </summary>
    [Parameter]
    public EventCallback<(string Vendor, string Key)> OnKeyActivated { get; set; }

    private string _pasteVendor = "Claude";
    private string _pasteKey = "";


    // Demo-mode detection: when the proxy reports demo mode, swap the primary
    // sign-in surface for an info banner so visitors don't try to paste a key
    // on a public demo deployment.
    private bool _demoMode;
    private Microsoft.JSInterop.IJSObjectReference? _module;

    /// <summary>
    /// Blazor renders once before this await finishes, so the sign-in card can appear briefly
    /// before the demo banner replaces it. Any failure here leaves _demoMode false, so the normal
    /// card stays.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var proxyMarker = Services.GetService<Rennedex.PowerTools.Ai.Abstractions.IRennedexAiProxyMarker>();
        if (proxyMarker is not null)
        {
            try
            {
                var module = await GetModuleAsync();
                var status = await module.InvokeAsync<ProxyAuthStatusForCard?>("authStatus");
                if (status is not null) _demoMode = status.Demo;
            }
            catch
            {
                // Best effort.
            }
        }
    }

    // Localised accessor: prefers RennedexCultureState over RennedexAppState.T.
    private string L(string key, string fallback)
    {
        string? text = CultureState?.T(key) ?? RennedexAppState?.T(key);
        // A translator that returns the key itself counts as a missing translation, and the
        // fallback is shown instead.
        return text is not null && text != key ? text : fallback;
    }

    private async Task OpenVendorKeyPageAsync(string vendor)
    {
        // Vendor strings must match the button and option values exactly. Any other name opens
        // nothing.
        string? url = vendor switch
        {
            "Claude" => "https://console.anthropic.com/settings/keys",
            "OpenAI" => "https://platform.openai.com/api-keys",
            "Gemini" => "https://aistudio.google.com/apikey",
            _ => null,
        };
        if (url is null) return;
        await JS.InvokeVoidAsync("open", url, "_blank");
    }

    private async Task ActivatePastedKeyAsync()
    {
        if (string.IsNullOrWhiteSpace(_pasteKey) || string.IsNullOrWhiteSpace(_pasteVendor)) return;
        string vendor = _pasteVendor;
        // The input is cleared before any async work, so the raw key does not stay in the field
        // even if storing it fails.
        string key = AsciiSanitizer.CleanAscii(_pasteKey);
        _pasteKey = "";

        // If cleaning leaves nothing, nothing is stored, OnKeyActivated is not raised and the card says why.
        if (string.IsNullOrEmpty(key))
        {
            ErrorMessage = L("RennedexAiChat_KeyNotAscii", "An API key is made of printable ASCII characters; this one has none.");
            return;
        }

        var proxyMarker = Services.GetService<Rennedex.PowerTools.Ai.Abstractions.IRennedexAiProxyMarker>();
        if (proxyMarker is not null)
        {
            try
            {
                var module = await GetModuleAsync();
                // With a proxy registered, the key goes to the JS module instead of
                // sessionStorage. Errors are swallowed and OnKeyActivated is not raised.
                await module.InvokeVoidAsync("activateKey", new { vendor, key });
            }
            catch
            {
                // Best effort.
                return;
            }
        }
        else
        {
            await AiKeyResolver.WriteSessionStorageKeyAsync(JS, vendor, key);
        }

        // The callback receives the cleaned key, not the pasted text.
        if (OnKeyActivated.HasDelegate)
            await OnKeyActivated.InvokeAsync((vendor, key));
    }

    private async Task<IJSObjectReference> GetModuleAsync()
    {
        // The module is imported once per component instance and reused until DisposeAsync
        // releases it.
        _module ??= await JS.InvokeAsync<IJSObjectReference>(
            "import", "./_content/Rennedex.PowerTools.Blazor.AI/js/rennedexAi.js");
        return _module;
    }

    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            // Errors during disposal are ignored so teardown never throws.
            try { await _module.DisposeAsync(); } catch { }
            _module = null;
        }
    }

    /// <summary>
    /// Only the Demo flag is read from authStatus. Other fields in the result are ignored.
    /// </summary>
    private sealed class ProxyAuthStatusForCard
    {
        public bool Demo { get; set; }
    }
}
