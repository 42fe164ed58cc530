/*
 * Turns the selected banners into deliverables and draws the social-ad mockup around the canvas
 * preview. Export goes through ExportSelectedBannersInternal, which works through the selected
 * entries of _bannerStates in list order. For each one it asks the JS module to render a PNG on
 * the shared _canvasRef. It then builds an .isai bundle that embeds the fonts, images and masks
 * the banner uses. The Order confirmation, the Download button and the public
 * ExportSelectedBannersAsync all reuse that list. The AI helpers resolve which banner indices an
 * AI action targets, snapshot those banners for undo, and write generated text or images into
 * them. The RenderFrame* fragments read the active banner's AdCopy and _activeSpec to build a
 * platform-style frame for each layout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Banner Producer — bulk banner generation from a .isai template.
/// </summary>
public partial class RennedexBannerProducer : RennedexResponsiveComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Injected by the Blazor DI container when the component is created.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; }

    // ── Sizing & chrome ────────────────────────────────────────────────────────
    [Parameter] public string Width { get; set; } = "100%";
    [Parameter] public string Height { get; set; } = "85vh";
    [Parameter] public string CssClass { get; set; } = "";
    [Parameter] public string Style { get; set; } = "";

    // ── Per-banner editing toggles ─────────────────────────────────────────────
    [Parameter] public bool EnableFullScreen { get; set; } = true;
    [Parameter] public bool EnableImageUpload { get; set; } = true;
    [Parameter] public bool EnableTextEditing { get; set; } = true;
    [Parameter] public bool EnableColorOverrides { get; set; } = true;
    [Parameter] public bool EnableFontSizeAdjust { get; set; } = true;
    [Parameter] public bool EnableAi { get; set; } = true;

    // ── Export toggles ─────────────────────────────────────────────────────────
    [Parameter] public bool ShowDownloadButton { get; set; } = true;
    // When false, the user is expected to grab the per-banner bytes via OnExport.

    // ── Social media ad frame ──────────────────────────────────────────────────

    /// <summary>
    /// When enabled (and the loaded social ads template has an active per-banner spec),
    /// the canvas preview is wrapped in a platform-styled mockup and the editor
    /// exposes per-banner ad-copy inputs in a sidebar mode.
    /// </summary>
    [Parameter] public bool EnableSocialMediaFrame { get; set; } = true;

    /// <summary>
    /// When enabled, the editor shows per-banner ad-copy inputs sourced from the active
    /// <see cref="BannerSocialSpec"/>. Only meaningful alongside <see cref="EnableSocialMediaFrame"/>.
    /// </summary>
    [Parameter] public bool EnableAdCopyFields { get; set; } = true;

    // ── Banner library ─────────────────────────────────────────────────────────
    private List<ProducerBannerState> _bannerStates = new();
    /// <summary>
    /// Passed to IsatSerializer.BuildIsaiDocument on every export, so the fonts recorded here are
    /// carried into each exported .isai file.
    /// </summary>
    private Dictionary<string, string> _loadedWebFonts = new();

    // ── AI target ──────────────────────────────────────────────────────────────
    private AiBannerTarget _aiTarget = AiBannerTarget.Both;

    /// <summary>
    /// A GUID in "N" format (32 hex digits, no hyphens) keeps this element id unique when several
    /// producer instances share a page.
    /// </summary>
    private readonly string _inlineLoadInputId = $"rennedex-bp-load-{Guid.NewGuid():N}";

    // ── AI undo ────────────────────────────────────────────────────────────────
    private readonly Stack<List<(int bannerIndex, string snapshot)>> _aiUndoStack = new();

    /// <summary>
    /// With the AllSelected scope the result is the indices of selected banners in list order; for
    /// example, states [selected, unselected, selected] give [0, 2]. Otherwise it is just the
    /// active banner, or an empty list when none is active.
    /// </summary>
    private List<int> GetAiTargetBannerIndices()
    {
        if (_aiScope == AiBannerScope.AllSelected)
            return _bannerStates
                .Select((s, i) => (s, i))
                .Where(t => t.s.IsSelected)
                .Select(t => t.i)
                .ToList();

        // Guards the "no active banner" case, where the index can be -1, and any index left stale
        // after the list shrinks.
        if (_activeBannerIndex < 0 || _activeBannerIndex >= _bannerStates.Count)
            return new List<int>();

        return new List<int> { _activeBannerIndex };
    }

    /// <summary>
    /// Records only what the AI helpers below change: each text object's Id and Text, and each
    /// image object's ImageId and source size, taken across all layers. It returns JSON, or null
    /// for an out-of-range index. Pairs of banner index and snapshot of this kind are what
    /// _aiUndoStack holds.
    /// </summary>
    private string CaptureBannerSnapshot(int idx)
    {
        if (idx < 0 || idx >= _bannerStates.Count) return null;
        var doc = _bannerStates[idx].ResolvedDocument;
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            texts = doc.Layers.SelectMany(l => l.Objects).OfType<TextObject>().Select(t => new { id = t.Id.ToString("N"), text = t.Text }).ToList(),
            images = doc.Layers.SelectMany(l => l.Objects).OfType<ImageObject>().Select(i => new { id = i.Id.ToString("N"), imageId = i.ImageId, srcW = i.SourceWidth, srcH = i.SourceHeight }).ToList()
        });
    }

    /// <summary>
    /// Every text object in every layer of the banner receives the same text; nothing is chosen per
    /// object. An invalid index is ignored.
    /// </summary>
    private void ApplyAiTextToBanner(int idx, string text)
    {
        if (idx < 0 || idx >= _bannerStates.Count) return;
        foreach (var t in _bannerStates[idx].ResolvedDocument.Layers.SelectMany(l => l.Objects).OfType<TextObject>())
            t.Text = text;
    }

    /// <summary>
    /// Every image object in the banner is pointed at the same imageId. Source sizes are
    /// overwritten only when positive, so passing 0 keeps the current value. For example, srcW 1024
    /// with srcH 0 sets width 1024 and leaves height as it was.
    /// </summary>
    private void ApplyAiImageToBanner(int idx, string imageId, int srcW, int srcH)
    {
        if (idx < 0 || idx >= _bannerStates.Count) return;
        foreach (var i in _bannerStates[idx].ResolvedDocument.Layers.SelectMany(l => l.Objects).OfType<ImageObject>())
        {
            i.ImageId = imageId;
            if (srcW > 0) i.SourceWidth = srcW;
            if (srcH > 0) i.SourceHeight = srcH;
        }
    }

    // ── Actions ────────────────────────────────────────────────────────────────

    private void OnOrderClick()
    {
        // Open the review modal. The Order button itself doesn't save yet — the modal confirms.
        if (!_bannerStates.Any(b => b.IsSelected)) return;
        // Reached only when at least one banner is selected; the click does nothing otherwise.
        _showOrderReview = true;
    }

    private void CloseOrderReview()
    {
        _showOrderReview = false;
    }

    /// <summary>
    /// The busy flag is set and a render is forced before the first await, so the UI shows the
    /// exporting state during the JS calls. The finally clears it even when export throws. In that
    /// case the modal stays open, because _showOrderReview is reset only after a successful export.
    /// </summary>
    private async Task ConfirmOrder()
    {
        _isExporting = true;
        StateHasChanged();
        try
        {
            var banners = await ExportSelectedBannersInternal();
            _showOrderReview = false;

            // OnOrder fires after the modal is closed, with the same banner list that was just
            // exported.
            await OnOrder.InvokeAsync(new BannerProducerOrderResult { Banners = banners });
        }
        finally
        {
            _isExporting = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Exports the selected banners, then downloads them. One result is saved directly as
    /// "&lt;BannerName&gt;.png", while two or more are bundled into "banners.zip". Zero results
    /// download nothing, but OnExport still fires with an empty list when a handler is attached.
    /// </summary>
    private async Task OnDownloadClick()
    {
        _isExporting = true;
        StateHasChanged();
        try
        {
            var result = await ExportSelectedBannersInternal();

            // The export already returns an empty list when _jsModule is null; this check also
            // guards the download calls themselves.
            if (_jsModule is not null && result.Count > 0)
            {
                if (result.Count == 1)
                {
                    await _jsModule.InvokeVoidAsync("downloadBlob",
                        result[0].PngBytes, result[0].BannerName + ".png", "image/png");
                }
                else
                {
                    // Each zip entry is named after its banner. Two banners with the same name
                    // produce the same entry name.
                    var zipItems = result.Select(b => new { Name = b.BannerName + ".png", Bytes = b.PngBytes }).ToArray();
                    await _jsModule.InvokeVoidAsync("downloadBannersAsZip", zipItems, "banners.zip");
                }
            }

            // OnExport receives the same results that were downloaded, so a host can keep the
            // bytes as well.
            if (OnExport.HasDelegate)
                await OnExport.InvokeAsync(new BannerProducerExportResult { Banners = result });
        }
        finally
        {
            _isExporting = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Bundle the currently-selected banners into PNG + .isai pairs and return them to the caller.
    /// </summary>
    public async Task<BannerProducerExportResult> ExportSelectedBannersAsync()
    {
        // Unlike the two button handlers, this path does not set _isExporting, does not call
        // StateHasChanged and triggers no download; it only returns the data.
        var banners = await ExportSelectedBannersInternal();
        return new BannerProducerExportResult { Banners = banners };
    }

    /// <summary>
    /// Banners are processed one after another with sequential awaits, and every PNG render is
    /// handed the same _canvasRef. The output order follows _bannerStates, and each entry pairs the
    /// rendered PNG with the serialized .isai bytes.
    /// </summary>
    private async Task<List<BannerProducerBannerOutput>> ExportSelectedBannersInternal()
    {
        var outputs = new List<BannerProducerBannerOutput>();

        // Returns an empty list, not an error, when the JS module or template is not ready.
        // Callers then see zero banners.
        if (_jsModule is null || _bannerTemplate is null) return outputs;

        foreach (var state in _bannerStates.Where(b => b.IsSelected))
        {
            var doc = state.ResolvedDocument;

            // The resolved document's layers are serialized for JS and rendered at the banner's
            // own width, height and background color, not the size of the editor view.
            var layersData = IsatSerializer.SerializeLayersForJs(doc);
            var pngBytes = await _jsModule.InvokeAsync<byte[]>(
                "exportBannerAsPng", _canvasRef,
                layersData, state.Banner.Width, state.Banner.Height,
                state.Banner.BackgroundColor);

            var isai = IsatSerializer.BuildIsaiDocument(doc, null, _loadedWebFonts);
            // Two sets per banner: image references go to allImageIds and mask references to
            // maskIds. Using sets means an image shared by several objects is fetched and embedded
            // only once.
            var allImageIds = new HashSet<string>();
            var maskIds = new HashSet<string>();
            foreach (var layer in doc.Layers)
                IsatSerializer.CollectImageIds(layer, allImageIds, maskIds);

            foreach (var imageId in allImageIds)
            {
                try
                {
                    // Each image's data is fetched from the JS side as base64. A null result is
                    // skipped, and an exception from the call is caught so the remaining images
                    // and banners still export. The .isai then simply lacks that image.
                    var b64 = await _jsModule.InvokeAsync<string>("getImageAsBase64", imageId);
                    if (b64 is not null) isai.Images[imageId] = b64;
                }
                catch { }
            }
            foreach (var maskId in maskIds)
            {
                try
                {
                    // Masks are fetched the same way as images but stored in the separate Masks
                    // map.
                    var b64 = await _jsModule.InvokeAsync<string>("getImageAsBase64", maskId);
                    if (b64 is not null) isai.Masks[maskId] = b64;
                }
                catch { }
            }

            var isaiBytes = IsatSerializer.SerializeIsaiToBytes(isai);

            // AdCopy is copied into a new dictionary, so later edits to the banner's ad copy do
            // not change an output already returned. SocialProvider falls back to None for banners
            // without a social spec.
            outputs.Add(new BannerProducerBannerOutput
            {
                BannerId = state.Banner.Id.ToString("N"),
                BannerName = state.Banner.Name,
                Width = state.Banner.Width,
                Height = state.Banner.Height,
                IsaiBytes = isaiBytes,
                PngBytes = pngBytes,
                SocialProvider = state.SocialSpec?.Provider ?? BannerSocialProvider.None,
                AdCopy = new Dictionary<string, string>(state.AdCopy)
            });
        }

        return outputs;
    }

    private void ToggleFullscreen() => _isFullscreen = !_isFullscreen;

    /// <summary>
    /// Flips the frame and stores the new value in both fields. It raises
    /// ShowSocialMediaFrameChanged only when a handler is attached, then re-renders the active
    /// banner so the canvas matches the new framing.
    /// </summary>
    private async Task ToggleSocialMediaFrame()
    {
        _socialFrameOn = !_socialFrameOn;
        _prevShowSocialMediaFrame = _socialFrameOn;
        if (ShowSocialMediaFrameChanged.HasDelegate)
            await ShowSocialMediaFrameChanged.InvokeAsync(_socialFrameOn);
        await RenderActiveBanner();
        StateHasChanged();
    }

    /// <summary>
    /// Inserts or overwrites the key on the active banner; a null input value is stored as "".
    /// Without an active banner the edit is dropped.
    /// </summary>
    private void SetAdCopy(string key, ChangeEventArgs e)
    {
        if (_activeState is null) return;
        _activeState.AdCopy[key] = e.Value?.ToString() ?? "";
    }

    /// <summary>
    /// Never returns null: a null or empty key, no active banner, or a missing key all give "".
    /// </summary>
    private string GetAdCopyValue(string key)
    {
        if (string.IsNullOrEmpty(key) || _activeState is null) return "";
        return _activeState.AdCopy.TryGetValue(key, out var v) ? v : "";
    }

    /// <summary>
    /// Returns the body field's text, cut to the field's RecommendedLength when it is longer. For
    /// example, a cap of 125 on 200 characters keeps the first 125, trims trailing whitespace, adds
    /// "…" and reports true. Without a matching field or a length, the text is returned whole.
    /// </summary>
    private (string Text, bool Truncated) GetFrameBodyPreview()
    {
        var key = _activeSpec?.PreviewBodyField;
        if (key is null) return ("", false);
        var raw = GetAdCopyValue(key);
        if (string.IsNullOrEmpty(raw)) return ("", false);
        var cap = _activeSpec.Fields.FirstOrDefault(f => f.Name == key)?.RecommendedLength;
        if (cap.HasValue && raw.Length > cap.Value)
            return (raw[..cap.Value].TrimEnd() + "…", true);
        return (raw, false);
    }

    private string GetFrameHeadlinePreview()
    {
        var key = _activeSpec?.PreviewHeadlineField;
        if (key is null) return "";
        return GetAdCopyValue(key);
    }

    /// <summary>
    /// Falls back to the localised "Your Brand" when FramePageName is empty or whitespace.
    /// </summary>
    private string GetFramePageName()
    {
        return string.IsNullOrWhiteSpace(FramePageName)
            ? L("BannerProducer_YourBrand", "Your Brand")
            : FramePageName;
    }

    /// <summary>
    /// Falls back to "example.com" when no display_link ad copy has been entered.
    /// </summary>
    private string GetFrameDisplayLink()
    {
        var v = GetAdCopyValue("display_link");
        return string.IsNullOrWhiteSpace(v) ? "example.com" : v;
    }

    /// <summary>
    /// Falls back to the localised "Learn More" when no cta ad copy has been entered.
    /// </summary>
    private string GetFrameCtaLabel()
    {
        var v = GetAdCopyValue("cta");
        return string.IsNullOrWhiteSpace(v) ? L("BannerProducer_LearnMore", "Learn More") : v;
    }

    /// <summary>
    /// Returns "" when no avatar URL is set, so the avatar element keeps only its CSS class
    /// styling.
    /// </summary>
    private string AvatarStyle()
    {
        if (!string.IsNullOrWhiteSpace(FrameAvatarUrl))
            return $"background-image: url('{FrameAvatarUrl}');";
        return "";
    }

    /// <summary>
    /// Draws only for the Feed layout: a header with avatar, page name, a "Sponsored" label and a
    /// menu glyph, then the optional body text. Every other layout emits nothing above the canvas.
    /// The sequence numbers are fixed literals, as Blazor's diffing expects.
    /// </summary>
    private RenderFragment RenderFrameTop() => builder =>
    {
        if (_activeSpec is null) return;

        switch (_activeSpec.Layout)
        {
            case BannerFrameLayout.Feed:
                builder.OpenElement(0, "div"); builder.AddAttribute(1, "class", "rennedex-bp-frame-header");
                builder.OpenElement(2, "div"); builder.AddAttribute(3, "class", "rennedex-bp-frame-avatar");
                builder.AddAttribute(4, "style", AvatarStyle());
                builder.CloseElement();
                builder.OpenElement(5, "div"); builder.AddAttribute(6, "class", "rennedex-bp-frame-page-meta");
                builder.OpenElement(7, "span"); builder.AddAttribute(8, "class", "rennedex-bp-frame-page-name");
                builder.AddContent(9, GetFramePageName());
                builder.CloseElement();
                builder.OpenElement(10, "span"); builder.AddAttribute(11, "class", "rennedex-bp-frame-sponsored");
                builder.AddContent(12, L("BannerProducer_Sponsored", "Sponsored"));
                builder.AddContent(13, " · 🌐");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(14, "span"); builder.AddAttribute(15, "class", "rennedex-bp-frame-more");
                builder.AddContent(16, "⋯");
                builder.CloseElement();
                builder.CloseElement();

                // The body block is emitted only when there is text. "See more" is appended only
                // when GetFrameBodyPreview shortened it.
                var (bodyText, bodyTruncated) = GetFrameBodyPreview();
                if (!string.IsNullOrEmpty(bodyText))
                {
                    builder.OpenElement(17, "div"); builder.AddAttribute(18, "class", "rennedex-bp-frame-body");
                    builder.AddContent(19, bodyText);
                    if (bodyTruncated)
                    {
                        builder.OpenElement(20, "span"); builder.AddAttribute(21, "class", "rennedex-bp-frame-body-more");
                        builder.AddContent(22, " " + L("BannerProducer_SeeMore", "See more"));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                break;
        }
    };

    /// <summary>
    /// Draws below the canvas for the Feed, Thumbnail and Pin layouts; no other layout adds
    /// anything here.
    /// </summary>
    private RenderFragment RenderFrameBottom() => builder =>
    {
        if (_activeSpec is null) return;

        switch (_activeSpec.Layout)
        {
            case BannerFrameLayout.Feed:
                var headline = GetFrameHeadlinePreview();
                // The CTA bar appears when a headline exists. For Facebook and LinkedIn it always
                // appears, showing the placeholder headline until one is typed.
                if (!string.IsNullOrEmpty(headline) || _activeSpec.Provider == BannerSocialProvider.Facebook ||
                    _activeSpec.Provider == BannerSocialProvider.LinkedIn)
                {
                    builder.OpenElement(0, "div"); builder.AddAttribute(1, "class", "rennedex-bp-frame-cta-bar");
                    builder.OpenElement(2, "div"); builder.AddAttribute(3, "class", "rennedex-bp-frame-cta-text");
                    builder.OpenElement(4, "span"); builder.AddAttribute(5, "class", "rennedex-bp-frame-cta-domain");
                    builder.AddContent(6, GetFrameDisplayLink());
                    builder.CloseElement();
                    builder.OpenElement(7, "span"); builder.AddAttribute(8, "class", "rennedex-bp-frame-cta-headline");
                    builder.AddContent(9, string.IsNullOrEmpty(headline)
                        ? L("BannerProducer_HeadlinePlaceholder", "Your headline appears here")
                        : headline);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(10, "button"); builder.AddAttribute(11, "class", "rennedex-bp-frame-cta-button");
                    // Rendered disabled because the button is a visual mockup, not an action.
                    builder.AddAttribute(12, "disabled", true);
                    builder.AddContent(13, GetFrameCtaLabel());
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(14, "div"); builder.AddAttribute(15, "class", "rennedex-bp-frame-reactions");
                // The reaction row is one markup block, with each label taken from L.
                builder.AddMarkupContent(16,
                    "<span class=\"rennedex-bp-frame-reaction\">👍 " + L("BannerProducer_Like", "Like") + "</span>" +
                    "<span class=\"rennedex-bp-frame-reaction\">💬 " + L("BannerProducer_Comment", "Comment") + "</span>" +
                    "<span class=\"rennedex-bp-frame-reaction\">↗ " + L("BannerProducer_Share", "Share") + "</span>");
                builder.CloseElement();
                break;

            // The title comes from the spec's headline field, with a placeholder. The channel line
            // uses the "channel" ad copy, falling back to the page name.
            case BannerFrameLayout.Thumbnail:
                // YouTube thumbnail — title row overlaying the avatar area's bottom-left.
                var titleText = GetFrameHeadlinePreview();
                var channelText = GetAdCopyValue("channel");
                builder.OpenElement(0, "div"); builder.AddAttribute(1, "class", "rennedex-bp-frame-yt-bottom");
                builder.OpenElement(2, "div"); builder.AddAttribute(3, "class", "rennedex-bp-frame-avatar");
                builder.AddAttribute(4, "style", AvatarStyle());
                builder.CloseElement();
                builder.OpenElement(5, "div"); builder.AddAttribute(6, "class", "rennedex-bp-frame-yt-meta");
                builder.OpenElement(7, "span"); builder.AddAttribute(8, "class", "rennedex-bp-frame-yt-title");
                builder.AddContent(9, string.IsNullOrEmpty(titleText)
                    ? L("BannerProducer_VideoTitlePlaceholder", "Your video title")
                    : titleText);
                builder.CloseElement();
                builder.OpenElement(10, "span"); builder.AddAttribute(11, "class", "rennedex-bp-frame-yt-channel");
                builder.AddContent(12, string.IsNullOrEmpty(channelText) ? GetFramePageName() : channelText);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                break;

            // The pin block is emitted only when a title or description exists, and each part is
            // emitted only when it is non-empty.
            case BannerFrameLayout.Pin:
                var pinTitle = GetAdCopyValue("title");
                var pinDesc = GetAdCopyValue("description");
                if (!string.IsNullOrEmpty(pinTitle) || !string.IsNullOrEmpty(pinDesc))
                {
                    builder.OpenElement(0, "div"); builder.AddAttribute(1, "class", "rennedex-bp-frame-pin-bottom");
                    if (!string.IsNullOrEmpty(pinTitle))
                    {
                        builder.OpenElement(2, "div"); builder.AddAttribute(3, "class", "rennedex-bp-frame-pin-title");
                        builder.AddContent(4, pinTitle);
                        builder.CloseElement();
                    }
                    if (!string.IsNullOrEmpty(pinDesc))
                    {
                        builder.OpenElement(5, "div"); builder.AddAttribute(6, "class", "rennedex-bp-frame-pin-desc");
                        builder.AddContent(7, pinDesc);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                break;
        }
    };

    /// <summary>
    /// Draws over the canvas for the Story, Cover and Thumbnail layouts; Feed and Pin add nothing
    /// here.
    /// </summary>
    private RenderFragment RenderFrameOverlay() => builder =>
    {
        if (_activeSpec is null) return;
        switch (_activeSpec.Layout)
        {
            // Three decorative progress segments with the first marked active, a header with
            // avatar and page name, and a CTA label at the bottom.
            case BannerFrameLayout.Story:
                // Story progress dots (decorative) + CTA bar at the bottom.
                builder.OpenElement(0, "div"); builder.AddAttribute(1, "class", "rennedex-bp-frame-story-top");
                builder.AddMarkupContent(2,
                    "<span class=\"rennedex-bp-frame-story-segment active\"></span>" +
                    "<span class=\"rennedex-bp-frame-story-segment\"></span>" +
                    "<span class=\"rennedex-bp-frame-story-segment\"></span>");
                builder.CloseElement();
                builder.OpenElement(3, "div"); builder.AddAttribute(4, "class", "rennedex-bp-frame-story-header");
                builder.OpenElement(5, "div"); builder.AddAttribute(6, "class", "rennedex-bp-frame-avatar");
                builder.AddAttribute(7, "style", AvatarStyle());
                builder.CloseElement();
                builder.OpenElement(8, "span"); builder.AddAttribute(9, "class", "rennedex-bp-frame-story-name");
                builder.AddContent(10, GetFramePageName());
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(11, "div"); builder.AddAttribute(12, "class", "rennedex-bp-frame-story-footer");
                builder.OpenElement(13, "span"); builder.AddAttribute(14, "class", "rennedex-bp-frame-story-cta");
                builder.AddContent(15, GetFrameCtaLabel());
                builder.CloseElement();
                builder.CloseElement();
                break;

            // A profile badge of avatar plus page name overlaid on the cover image.
            case BannerFrameLayout.Cover:
                builder.OpenElement(0, "div"); builder.AddAttribute(1, "class", "rennedex-bp-frame-cover-profile");
                builder.OpenElement(2, "div"); builder.AddAttribute(3, "class", "rennedex-bp-frame-avatar");
                builder.AddAttribute(4, "style", AvatarStyle());
                builder.CloseElement();
                builder.OpenElement(5, "span"); builder.AddAttribute(6, "class", "rennedex-bp-frame-cover-name");
                builder.AddContent(7, GetFramePageName());
                builder.CloseElement();
                builder.CloseElement();
                break;

            // The video duration badge always shows "0:30".
            case BannerFrameLayout.Thumbnail:
                builder.OpenElement(0, "span"); builder.AddAttribute(1, "class", "rennedex-bp-frame-yt-duration");
                builder.AddContent(2, "0:30");
                builder.CloseElement();
                break;
        }
    };

    /// <summary>
    /// Returns a localised type label for an editor object for the objects list.
    /// </summary>
    private string GetObjectTypeLabel(EditorObject obj) => obj switch
    {
        TextObject => L("BannerProducer_TextObject", "Text"),
        ImageObject => L("BannerProducer_ImageObject", "Image"),
        ShapeObject => L("BannerProducer_ShapeObject", "Shape"),
        PathObject => L("BannerProducer_PathObject", "Path"),
        _ => L("BannerProducer_Object", "Object")
    };

    /// <summary>
    /// Reset the active banner back to the template's default state, discarding any
    /// overrides the user has applied.
    /// </summary>
    private async Task ResetToDefaults()
    {
        // Needs a loaded template and an active banner; otherwise it does nothing.
        if (!_templateLoaded || _bannerTemplate is null) return;

        var active = _activeState;
        if (active is null) return;

        // The banner's resolved document is rebuilt from the template, replacing the old object
        // instances along with every override made on them.
        active.ResolvedDocument = _bannerTemplate.BuildDocumentForBanner(active.Banner, copyShared: true);

        // Drop any ad-copy edits too.
        active.AdCopy.Clear();

        // The selection and the inline panels referred to objects in the discarded document, so
        // they are cleared.
        _selectedObject = null;
        _selectedObjectId = null;
        _showUploadInline = false;
        _mobileTextPanelOpen = false;
        _mobileBgPanelOpen = false;

        // Removes the canvas highlight, which may still outline an object from the old document.
        if (_jsModule is not null)
            await _jsModule.InvokeVoidAsync("clearHighlight", _canvasRef);

        await RenderActiveBanner();
        // All thumbnails are regenerated, which includes this banner's thumbnail, so it shows the
        // default content again.
        await GenerateAllThumbnails();
        StateHasChanged();
    }
}
