/*
 * Picks the client object that serves each capability the caller asks for (text, vision, image
 * generation) and labels each pick with a vendor, a display name and a localized source string.
 * ResolveAsync first looks for a proxy marker service and, if one is registered, hands off to
 * ResolveViaProxyAsync, which asks a browser script module for the proxy's auth snapshot.
 * Otherwise it walks KnownVendors in order and takes a key from the per-instance set, then the
 * cascaded set, then browser session storage. It asks the matching factory for clients, and any
 * slot still empty afterwards falls back to clients registered in the service provider. The two
 * session storage helpers build the same storage key, so a key written by
 * WriteSessionStorageKeyAsync is the one read back during resolution.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Ai.Abstractions;

namespace Rennedex.PowerTools.Components.Ai;

public static class AiKeyResolver
{

    /// <summary>
    /// Each capability has four fields: client, vendor, display name and source label. All four are
    /// null when the capability was not wanted or not resolved. In the server fallback, Vendor can
    /// stay null while Display holds the host label. ResolvedKeys maps each vendor that had both a
    /// factory and a key to that key, even when no client came from it. In proxy mode its values
    /// are a placeholder.
    /// </summary>
    public sealed record Result(
        ITextAiClient? TextClient, string? TextVendor, string? TextDisplay, string? TextSource,
        IVisionAiClient? VisionClient, string? VisionVendor, string? VisionDisplay, string? VisionSource,
        IImageGenAiClient? ImageClient, string? ImageVendor, string? ImageDisplay, string? ImageSource,
        IReadOnlyDictionary<string, string> ResolvedKeys);

    /// <summary>
    /// The order sets priority: for each capability, the first vendor here with a registered
    /// factory, a key and a non-null client wins.
    /// </summary>
    public static readonly IReadOnlyList<string> KnownVendors =
        [
        "Claude",
        "OpenAI",
        "Gemini",
        ];

    public static async Task<Result> ResolveAsync(
        IServiceProvider services,
        IJSRuntime js,
        RennedexAiVendorKeys? perInstance,
        RennedexAiVendorKeys? cascaded,
        AiCapabilities want,
        Func<string, string, string> localize)
    {
        // ── Proxy mode: the host registered IRennedexAiProxyMarker. We ask
        //    the proxy which vendors the user has authenticated and return
        //    the registered clients for those capabilities.
        if (services.GetService<IRennedexAiProxyMarker>() is not null)
        {
            return await ResolveViaProxyAsync(services, js, want, localize);
        }

        // Of several factories with one ProviderName (case aside), the first registered is used.
        var factories = services.GetServices<IAiClientFactory>()
                                .DistinctBy(f => f.ProviderName, StringComparer.OrdinalIgnoreCase)
                                .ToDictionary(f => f.ProviderName, StringComparer.OrdinalIgnoreCase);
        // Each flag is tested on its own, so want can combine capabilities. With no flag set, no
        // client is created, but keys are still read and recorded in ResolvedKeys.
        bool wantText = want.HasFlag(AiCapabilities.Text);
        bool wantVision = want.HasFlag(AiCapabilities.Vision);
        bool wantImage = want.HasFlag(AiCapabilities.ImageGen);

        ITextAiClient? resolvedText = null; string? textVendor = null; string? textDisplay = null; string? textSource = null;
        IVisionAiClient? resolvedVision = null; string? visionVendor = null; string? visionDisplay = null; string? visionSource = null;
        IImageGenAiClient? resolvedImage = null; string? imageVendor = null; string? imageDisplay = null; string? imageSource = null;
        var resolvedKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var vendor in KnownVendors)
        {
            // A vendor with no registered factory is skipped before any key lookup, so session
            // storage is never read for it.
            if (!factories.TryGetValue(vendor, out var factory))
            {
                continue;
            }

            string? key = null; string? source = null;

            // Per-instance keys beat cascaded ones, which beat the session-stored key.
            // Whitespace-only values count as absent, so the next source is tried. Both host
            // sources share one label.
            var fromInstance = perInstance?.GetKey(vendor);
            if (!string.IsNullOrWhiteSpace(fromInstance))
            { key = fromInstance; source = localize("RennedexAiChat_KeySource_Host", "via host"); }

            if (key is null)
            {
                var fromCascaded = cascaded?.GetKey(vendor);
                if (!string.IsNullOrWhiteSpace(fromCascaded))
                { key = fromCascaded; source = localize("RennedexAiChat_KeySource_Host", "via host"); }
            }

            if (key is null)
            {
                // This is one awaited interop call per keyless vendor. Any failure comes back as
                // null and simply leaves the vendor unkeyed.
                var fromSession = await ReadSessionStorageKeyAsync(js, vendor);
                if (!string.IsNullOrWhiteSpace(fromSession))
                { key = fromSession; source = localize("RennedexAiChat_KeySource_You", "via you"); }
            }

            if (key is null)
            {
                continue; // no key for this vendor — skip
            }

            // The key is recorded before any client is created, so a vendor whose factory returns
            // no client still appears in ResolvedKeys.
            resolvedKeys[vendor] = key;

            // A slot is filled at most once. A null from the factory leaves it open for a later
            // vendor. Example: if Text and Vision are wanted and the first keyed vendor supports
            // only Text, Vision goes to the next keyed vendor that supports it.
            if (wantText && resolvedText is null && factory.SupportsText)
            {
                resolvedText = factory.CreateTextClient(key);
                if (resolvedText is not null) { textVendor = factory.ProviderName; textDisplay = factory.DisplayName; textSource = source; }
            }
            if (wantVision && resolvedVision is null && factory.SupportsVision)
            {
                resolvedVision = factory.CreateVisionClient(key);
                if (resolvedVision is not null) { visionVendor = factory.ProviderName; visionDisplay = factory.DisplayName; visionSource = source; }
            }
            if (wantImage && resolvedImage is null && factory.SupportsImageGen)
            {
                resolvedImage = factory.CreateImageGenClient(key);
                if (resolvedImage is not null) { imageVendor = factory.ProviderName; imageDisplay = factory.DisplayName; imageSource = source; }
            }
        }

        // Final fallback: DI-registered clients. Only fills the slots we
        // couldn't resolve from the keys above.
        var avail = services.GetService<IAiAvailability>();
        var hostLabel = localize("RennedexAiChat_HostConfigured", "Host");
        var serverSource = localize("RennedexAiChat_KeySource_Server", "via server");

        if (wantText && resolvedText is null)
        {
            resolvedText = services.GetService<ITextAiClient>();
            if (resolvedText is not null)
            {
                // The fallback client gets a vendor name only when IAiAvailability names a
                // provider that also has a registered factory. Otherwise Vendor stays null and
                // Display becomes the host label. Source is the server label either way.
                var v = avail?.GetProviderFor(AiCapability.Text);
                if (v is not null && factories.TryGetValue(v, out var f)) { textVendor = f.ProviderName; textDisplay = f.DisplayName; }
                else { textDisplay = hostLabel; }
                textSource = serverSource;
            }
        }
        if (wantVision && resolvedVision is null)
        {
            resolvedVision = services.GetService<IVisionAiClient>();
            if (resolvedVision is not null)
            {
                var v = avail?.GetProviderFor(AiCapability.Vision);
                if (v is not null && factories.TryGetValue(v, out var f)) { visionVendor = f.ProviderName; visionDisplay = f.DisplayName; }
                else { visionDisplay = hostLabel; }
                visionSource = serverSource;
            }
        }
        if (wantImage && resolvedImage is null)
        {
            resolvedImage = services.GetService<IImageGenAiClient>();
            if (resolvedImage is not null)
            {
                var v = avail?.GetProviderFor(AiCapability.ImageGen);
                if (v is not null && factories.TryGetValue(v, out var f)) { imageVendor = f.ProviderName; imageDisplay = f.DisplayName; }
                else { imageDisplay = hostLabel; }
                imageSource = serverSource;
            }
        }

        return new Result(
            resolvedText, textVendor, textDisplay, textSource,
            resolvedVision, visionVendor, visionDisplay, visionSource,
            resolvedImage, imageVendor, imageDisplay, imageSource,
            resolvedKeys);
    }

    /// <summary>
    /// The storage key is a fixed prefix plus the lower-cased vendor, so vendor casing does not
    /// matter. Any exception from the interop call is swallowed and reported as no key.
    /// </summary>
    public static async Task<string?> ReadSessionStorageKeyAsync(IJSRuntime js, string vendor)
    {
        try
        {
            return await js.InvokeAsync<string?>("sessionStorage.getItem", $"rennedex.ai.byok.{vendor.ToLowerInvariant()}");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the same storage key as the reader. Failures are ignored, so the caller gets no signal
    /// when the key was not saved.
    /// </summary>
    public static async Task WriteSessionStorageKeyAsync(IJSRuntime js, string vendor, string apiKey)
    {
        try
        {
            await js.InvokeVoidAsync("sessionStorage.setItem", $"rennedex.ai.byok.{vendor.ToLowerInvariant()}", apiKey);
        }
        catch { /* storage unavailable */ }
    }

    // ── Proxy mode ────────────────────────────────────────────────────

    /// <summary>
    /// The caller's authentication snapshot as reported by the proxy:
    /// which vendors have a key and which vendor serves each capability.
    /// </summary>
    private sealed class ProxyAuthStatus
    {
        /// <summary>
        /// When this is false, or when no snapshot could be fetched, resolution returns a result
        /// with every client and label null.
        /// </summary>
        public bool Active { get; set; }
        public List<string>? Vendors { get; set; }
        /// <summary>
        /// Text, Vision and Image each hold the vendor name serving that capability; null or empty
        /// means none.
        /// </summary>
        public string? Text { get; set; }
        public string? Vision { get; set; }
        public string? Image { get; set; }
    }

    private static async Task<Result> ResolveViaProxyAsync(
        IServiceProvider services,
        IJSRuntime js,
        AiCapabilities want,
        Func<string, string, string> localize)
    {
        ProxyAuthStatus? status;
        try
        {
            // The module is imported on every call and disposed in finally, even when authStatus
            // throws. Dispose errors are dropped so they cannot replace the status. Any import or
            // call failure sets status to null.
            var module = await js.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Rennedex.PowerTools.Blazor.AI/js/rennedexAi.js");
            try
            {
                status = await module.InvokeAsync<ProxyAuthStatus?>("authStatus");
            }
            finally
            {
                try { await module.DisposeAsync(); } catch { }
            }
        }
        catch { status = null; }

        // In proxy mode the factories are used only to turn vendor names into display names.
        var factories = services.GetServices<IAiClientFactory>()
                                .DistinctBy(f => f.ProviderName, StringComparer.OrdinalIgnoreCase)
                                .ToDictionary(f => f.ProviderName, StringComparer.OrdinalIgnoreCase);
        var resolvedKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var proxyLabel = localize("RennedexAiChat_KeySource_Proxy", "via proxy");

        // An inactive or unreadable status still returns an empty ResolvedKeys dictionary rather
        // than null.
        if (status is null || !status.Active)
        {
            return new Result(null, null, null, null, null, null, null, null, null, null, null, null, resolvedKeys);
        }

        ITextAiClient? resolvedText = null; string? textVendor = null; string? textDisplay = null; string? textSource = null;
        IVisionAiClient? resolvedVision = null; string? visionVendor = null; string? visionDisplay = null; string? visionSource = null;
        IImageGenAiClient? resolvedImage = null; string? imageVendor = null; string? imageDisplay = null; string? imageSource = null;

        if (want.HasFlag(AiCapabilities.Text) && !string.IsNullOrEmpty(status.Text))
        {
            // The client comes from the service provider, not a factory; the status only decides
            // whether to use it and which vendor to report. If no such client is registered, the
            // slot stays null even though the proxy names a vendor.
            resolvedText = services.GetService<ITextAiClient>();
            if (resolvedText is not null)
            {
                textVendor = status.Text;
                // Falls back to the raw vendor name when no factory matches it.
                textDisplay = factories.TryGetValue(status.Text, out var f) ? f.DisplayName : status.Text;
                textSource = proxyLabel;
            }
        }
        if (want.HasFlag(AiCapabilities.Vision) && !string.IsNullOrEmpty(status.Vision))
        {
            resolvedVision = services.GetService<IVisionAiClient>();
            if (resolvedVision is not null)
            {
                visionVendor = status.Vision;
                visionDisplay = factories.TryGetValue(status.Vision, out var f) ? f.DisplayName : status.Vision;
                visionSource = proxyLabel;
            }
        }
        if (want.HasFlag(AiCapabilities.ImageGen) && !string.IsNullOrEmpty(status.Image))
        {
            resolvedImage = services.GetService<IImageGenAiClient>();
            if (resolvedImage is not null)
            {
                imageVendor = status.Image;
                imageDisplay = factories.TryGetValue(status.Image, out var f) ? f.DisplayName : status.Image;
                imageSource = proxyLabel;
            }
        }

        // Only the vendor names are recorded; the key values aren't exposed.
        if (status.Vendors is not null)
        {
            // Names that differ only in case collapse into one entry, because the dictionary
            // ignores case.
            foreach (var v in status.Vendors)
            {
                resolvedKeys[v] = "<proxy>";
            }
        }

        return new Result(
            resolvedText, textVendor, textDisplay, textSource,
            resolvedVision, visionVendor, visionDisplay, visionSource,
            resolvedImage, imageVendor, imageDisplay, imageSource,
            resolvedKeys);
    }
}
