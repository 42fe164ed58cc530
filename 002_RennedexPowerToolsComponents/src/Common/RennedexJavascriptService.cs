using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Services.Interfaces;

namespace Rennedex.PowerTools.Components.Common;

/// <summary>The library's <see cref="IJavascriptService"/>, on wwwroot/js/rennedexJavascriptService.js.</summary>
public sealed class RennedexJavascriptService(IJSRuntime jsRuntime) : IJavascriptService, IAsyncDisposable
{
    private IJSObjectReference? _module;

    /// <summary>
    /// Imports the module on the first call and keeps it, so later calls reuse the same reference.
    /// </summary>
    private async ValueTask<IJSObjectReference> Module() =>
        _module ??= await jsRuntime.InvokeAsync<IJSObjectReference>(
            "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexJavascriptService.js");

    public async Task<int> TextAutoScaleUp(ElementReference element, string? key, int maxFontSize, bool fill) =>
        await (await Module()).InvokeAsync<int>("textAutoScaleUp", element, key, maxFontSize, fill);

    public async Task<int> TextAutoScaleDown(ElementReference element, string? key, int minFontSize, bool fill) =>
        await (await Module()).InvokeAsync<int>("textAutoScaleDown", element, key, minFontSize, fill);

    public async Task<BrowserDimensions> GetBrowserDimensions() =>
        await (await Module()).InvokeAsync<BrowserDimensions>("getBrowserDimensions");

    public async ValueTask DisposeAsync()
    {
        if (_module is null) return;
        // When the circuit is already gone there is no browser side left to release, so the
        // disconnect is ignored.
        try { await _module.DisposeAsync(); } catch (JSDisconnectedException) { }
    }
}
