/*
 * Lists model identifiers for a vendor and capability. In proxy mode it first asks a browser
 * script module's listModels function. Otherwise, or when that call fails or returns nothing, it
 * uses a fixed table.
 */
using Rennedex.PowerTools.Ai.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Ai;

internal static class AiModelCatalog
{
    public static async Task<IReadOnlyList<string>> GetModelsForAsync(
        IServiceProvider services,
        IJSRuntime js,
        string vendor,
        AiCapability capability,
        CancellationToken ct = default)
    {
        // Try the proxy live endpoint first if proxy mode is wired. Falls
        // back to the static catalog on any error / empty result.
        if (services.GetService<IRennedexAiProxyMarker>() is not null)
        {
            try
            {
                var module = await js.InvokeAsync<IJSObjectReference>("import", ct, "./_content/Rennedex.PowerTools.Blazor.AI/js/rennedexAi.js");
                try
                {
                    // The capability is sent as its enum name. Only a response with Ok true and at
                    // least one model is used. Anything else, including a thrown error or
                    // cancellation, falls through to the table.
                    var resp = await module.InvokeAsync<ProxyModelsResponse?>("listModels", ct, vendor, capability.ToString());
                    if (resp?.Ok == true && resp.Models?.Count > 0)
                    {
                        return resp.Models;
                    }
                }
                finally
                {
                    try { await module.DisposeAsync(); } catch { }
                }
            }
            catch { /* fall through to static catalog */ }
        }

        return Fallback(vendor, capability);
    }

    /// <summary>
    /// The vendor name is lower-cased before matching, so any casing works. Unknown vendors, and
    /// capabilities a vendor has no entry for, give an empty list.
    /// </summary>
    public static IReadOnlyList<string> Fallback(string vendor, AiCapability capability) =>
        (vendor.ToLowerInvariant(), capability) switch
        {
            ("claude", AiCapability.Text) or ("claude", AiCapability.Vision) => ["claude-opus-4-7", "claude-sonnet-4-6", "claude-haiku-4-5"],
            ("openai", AiCapability.Text) => ["gpt-4o", "gpt-4o-mini", "o3-mini"],
            ("openai", AiCapability.Vision) => ["gpt-4o", "gpt-4o-mini"],
            ("openai", AiCapability.ImageGen) => ["gpt-image-1"],
            ("gemini", AiCapability.Text) or ("gemini", AiCapability.Vision) => ["gemini-2.5-pro", "gemini-2.5-flash"],
            ("gemini", AiCapability.ImageGen) => ["gemini-2.5-flash-image"],
            _ => [],
        };

    private sealed class ProxyModelsResponse
    {
        public bool Ok { get; set; }
        /// <summary>
        /// Defaults to an empty list, but a payload with an explicit null still sets it to null,
        /// which the null-conditional check above handles.
        /// </summary>
        public List<string> Models { get; set; } = new();
        public string? ErrorMessage { get; set; }
    }
}
