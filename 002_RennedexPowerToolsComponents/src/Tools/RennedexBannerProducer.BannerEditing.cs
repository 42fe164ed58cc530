using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Ai.Abstractions;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Modular Banner Producer — single component showing all banners simultaneously.
/// Host manages content upload and ordering; component handles editing + export.
/// </summary>
public partial class RennedexBannerProducer : RennedexResponsiveComponentBase, IAsyncDisposable
{
    [CascadingParameter]
    public RennedexRootComponentBase? RennedexAppState { get; set; }

    [CascadingParameter]
    public RennedexCultureState? CultureState { get; set; }

    protected override string ResponsiveModifierPrefix => "rennedex-bp";

    private string L(string key, string fallback)
    {
        // CultureState is asked first. Only a null result moves on to the app state, and then to
        // the fallback.
        var val = CultureState?.T(key);
        if (val is null) val = RennedexAppState?.T(key) ?? fallback;
        return val;
    }

    /// <summary>
    /// The culture event may fire outside the renderer's synchronization context, so the re-render
    /// is marshalled through InvokeAsync.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    // ── Parameters ────────────────────────────────────────────────────

    /// <summary>Binary ISAT data for the template to load.</summary>
    [Parameter] public byte[]? TemplateData { get; set; }

    /// <summary>
    /// Pre-built ISAT document to load directly — bypasses byte serialisation.
    /// Used only when <see cref="TemplateData"/> is not provided.
    /// </summary>
    [Parameter] public IsatDocument? Template { get; set; }

    /// <summary>Vertical or horizontal thumbnail list layout.</summary>
    [Parameter] public BannerListOrientation BannerListOrientation { get; set; }

    /// <summary>
    /// When true, each selected image shows an "Image Library" overlay button.
    /// Clicking either chooses a local file (existing inline upload) or opens the Image Library
    /// panel via <see cref="OnImageLibraryRequest"/> with the image object's dimensions.
    /// </summary>
    [Parameter] public bool EnableImageLibrary { get; set; }

    /// <summary>Provider API keys for the AI assistant.</summary>
    [Parameter] public RennedexAiVendorKeys? AiKeys { get; set; }

    // ── Order button ──────────────────────────────────────────────────

    /// <summary>When true, shows an Order button that opens a confirmation dialog.</summary>
    [Parameter] public bool ShowOrderButton { get; set; }

    /// <summary>Label text for the Order button.</summary>
    [Parameter] public string? OrderButtonText { get; set; }

    /// <summary>Body text shown in the order confirmation dialog.</summary>
    [Parameter] public string? OrderConfirmationText { get; set; }

    /// <summary>Called when the user confirms an order. Carries all producer results.</summary>
    [Parameter] public EventCallback<BannerProducerOrderResult> OnOrder { get; set; }

    /// <summary>
    /// Called when the user requests an image from the Image Library for a specific image object.
    /// The host supplies the bytes via <c>SupplyLibraryImage()</c> instead of the user picking a local file.
    /// </summary>
    [Parameter] public EventCallback<BannerProducerImageRequest> OnImageLibraryRequest { get; set; }

    // ── Export mode ───────────────────────────────────────────────────

    /// <summary>
    /// Host-supplied candidate items. When non-empty, the producer shows an "Image Library"
    /// overlay through which the user picks an existing image instead of uploading a new one.
    /// </summary>
    [Parameter] public List<ImageLibraryItem>? ImageLibraryItems { get; set; }

    /// <summary>Called when the host should persist the produced output.</summary>
    [Parameter] public EventCallback<BannerProducerExportResult> OnExport { get; set; }

    /// <summary>
    /// When true and no <see cref="OnExport"/> callback is wired, the top toolbar offers a
    /// copy-all download of every banner. Off by default.
    /// </summary>
    [Parameter] public bool EnableLoadButton { get; set; }

    // ── Social media frame ────────────────────────────────────────────

    /// <summary>When true, the active banner is shown inside its social media frame.</summary>
    [Parameter] public bool ShowSocialMediaFrame { get; set; }

    [Parameter] public EventCallback<bool> ShowSocialMediaFrameChanged { get; set; }

    [Parameter] public string? FramePageName { get; set; }

    [Parameter] public string? FrameAvatarUrl { get; set; }

    // ── Embedded inline template-upload ───────────────────────────────

    /// <summary>Handles the inline template file picker shown when not loaded.</summary>
    private async Task OnInlineTemplateFileSelected(InputFileChangeEventArgs e)
    {
        var file = e.File;
        if (file is null) return;
        using var ms = new MemoryStream();
        // Reads are capped at 20 × 1024 × 1024 = 20,971,520 bytes, and OpenReadStream throws for
        // larger files.
        await using var stream = file.OpenReadStream(20 * 1024 * 1024);
        await stream.CopyToAsync(ms);
        await LoadTemplate(ms.ToArray());
        // Collapse the new-project panel after loading so the user lands on the editor.
        _mobileFilePanelOpen = false;
        StateHasChanged();
    }

    // ── AI target / scope picker binding ──────────────────────────────

    private List<string> _aiTargetOptions => new()
    {
        L("BannerProducer_AiTarget_Text", "Banner text"),
        L("BannerProducer_AiTarget_Image", "Banner image"),
        L("BannerProducer_AiTarget_Both", "Text and image"),
    };

    private List<string> _aiScopeOptions => new()
    {
        L("BannerProducer_AiScope_Active", "Active banner"),
        L("BannerProducer_AiScope_All", "All selected banners"),
    };

    private string AiTargetDisplay(AiBannerTarget t) => t switch
    {
        AiBannerTarget.Text => L("BannerProducer_AiTarget_Text", "Banner text"),
        AiBannerTarget.Image => L("BannerProducer_AiTarget_Image", "Banner image"),
        _ => L("BannerProducer_AiTarget_Both", "Text and image"),
    };

    /// <summary>
    /// Matching uses the same localized labels that fill the picker, so the picker and this parse
    /// must share keys and fallbacks. Any unmatched string, including null, becomes Both.
    /// </summary>
    private AiBannerTarget ParseAiTarget(string? display)
    {
        if (display == L("BannerProducer_AiTarget_Text", "Banner text")) return AiBannerTarget.Text;
        if (display == L("BannerProducer_AiTarget_Image", "Banner image")) return AiBannerTarget.Image;
        return AiBannerTarget.Both;
    }

    private string AiScopeDisplay(AiBannerScope s) => s == AiBannerScope.AllSelected
        ? L("BannerProducer_AiScope_All", "All selected banners")
        : L("BannerProducer_AiScope_Active", "Active banner");

    /// <summary>
    /// Anything other than the "all selected" label, including null, maps to the active banner
    /// only.
    /// </summary>
    private AiBannerScope ParseAiScope(string? display) =>
        display == L("BannerProducer_AiScope_All", "All selected banners") ? AiBannerScope.AllSelected : AiBannerScope.ActiveBanner;

    /// <summary>
    /// This yields null instead of throwing when nothing is loaded or the index is out of range.
    /// </summary>
    private ProducerBannerState? _activeState =>
        _bannerStates.Count > 0 && _activeBannerIndex >= 0 && _activeBannerIndex < _bannerStates.Count
            ? _bannerStates[_activeBannerIndex]
            : null;

    /// <summary>Social profile on the active banner, or null when the host did not configure a social format.</summary>
    private BannerSocialSpec? _activeSpec => _activeState?.SocialSpec;

    /// <summary>
    /// The frame is drawn only when the toggle is on, the active banner has a social spec, and its
    /// layout is not None.
    /// </summary>
    private bool _showFrameChrome => _socialFrameOn && _activeSpec is not null && _activeSpec.Layout != BannerFrameLayout.None;

    private string _stageProviderClass => _activeSpec is null ? "" : $"rennedex-bp-frame-{_activeSpec.Provider.ToString().ToLowerInvariant()}";
    private string _stageLayoutClass => _activeSpec is null ? "" : $"rennedex-bp-frame-layout-{_activeSpec.Layout.ToString().ToLowerInvariant()}";

    protected override void OnInitialized()
    {
        if (RennedexAppState != null) RennedexAppState.CultureChanged += OnCultureChanged;
        // The last host value is tracked separately so that OnParametersSetAsync only resets the
        // local frame toggle when the host actually changes the parameter. Otherwise every parent
        // re-render would overwrite the user's toggle.
        _socialFrameOn = ShowSocialMediaFrame;
        _prevShowSocialMediaFrame = ShowSocialMediaFrame;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _dotNetRef = DotNetObjectReference.Create(this);
            _jsModule = await JS.InvokeAsync<IJSObjectReference>("import",
                "./_content/Rennedex.PowerTools.Blazor/js/rennedexBannerProducer.js");
        }

        // initProducer runs once, after the canvas reference has been captured. The 800×600 size
        // is only the initial buffer, since RenderActiveBanner resizes to each banner's native
        // size.
        if (_jsModule != null && !_jsInitialized && _canvasRef.Id != null)
        {
            _jsInitialized = true;
            await _jsModule.InvokeVoidAsync("initProducer", _canvasRef, _overlayCanvasRef, 800, 600, _dotNetRef);
            // A template passed as a parameter arrived before the module was there: load it now.
            if (TemplateData is not null) await LoadTemplate(TemplateData);
            else if (Template is not null) await LoadIsatDocument(Template);
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        if (ShowSocialMediaFrame != _prevShowSocialMediaFrame)
        {
            _prevShowSocialMediaFrame = ShowSocialMediaFrame;
            _socialFrameOn = ShowSocialMediaFrame;
            if (_jsInitialized && _templateLoaded)
                await RenderActiveBanner();
        }

        // Loading waits for the JS module, because images, masks and fonts are uploaded through
        // it. _templateLoaded means only the first template that arrives is loaded here.
        if (!_jsInitialized) return;

        // Raw template bytes take precedence over a pre-built IsatDocument
        if (TemplateData is not null && !_templateLoaded)
            await LoadTemplate(TemplateData);
        else if (Template is not null && !_templateLoaded)
            await LoadIsatDocument(Template);
    }

    public async ValueTask DisposeAsync()
    {
        if (RennedexAppState != null) RennedexAppState.CultureChanged -= OnCultureChanged;
        if (_jsModule != null && _jsInitialized)
        {
            // During teardown the JS side may already be gone. Failures are ignored so that the
            // .NET reference below is still disposed.
            try { await _jsModule.InvokeVoidAsync("disposeProducer", _canvasRef); } catch { }
            try { await _jsModule.DisposeAsync(); } catch { }
        }
        _dotNetRef?.Dispose();
    }

    // ── Template loading ───────────────────────────────────────────────

    private async Task LoadTemplate(byte[] data)
    {
        var isat = IsatSerializer.DeserializeIsat(data);
        if (isat is null) return;
        await LoadIsatDocument(isat);
    }

    private async Task LoadIsatDocument(IsatDocument isat)
    {
        if (_jsModule == null) return;

        // Images and masks are registered by id before any layer is rendered, so that layers can
        // reference them.
        foreach (var (id, base64) in isat.Images)
            await _jsModule.InvokeVoidAsync("uploadImageFromBase64", id, base64);
        foreach (var (id, base64) in isat.Masks)
            await _jsModule.InvokeVoidAsync("uploadImageFromBase64", id, base64);

        // Pre-load any embedded web fonts so a text object can reference them by family name
        foreach (var (name, url) in isat.WebFonts)
        {
            var ok = await _jsModule.InvokeAsync<bool>("loadWebFont", name, url);
            // Only fonts that loaded successfully are recorded. A failed font is skipped, not
            // retried.
            if (ok) _loadedWebFonts[name] = url;
        }

        _bannerTemplate = IsatSerializer.BuildBannerTemplate(isat);
        // Undo entries hold banner indices from the previous template, and the selection an object
        // of its documents, so they are dropped along with the old states.
        _aiUndoStack.Clear();
        _showAiChatPanel = false;
        _selectedObject = null;
        _selectedObjectId = null;

        // Auto-select all banners on load.
        _bannerStates.Clear();
        foreach (var fmt in _bannerTemplate.Banners)
        {
            var resolvedDoc = _bannerTemplate.BuildDocumentForBanner(fmt, copyShared: true);
            _bannerStates.Add(new ProducerBannerState
            {
                Banner = fmt,
                IsSelected = true,
                ResolvedDocument = resolvedDoc,
                SocialSpec = BannerSocialProviderRegistry.Resolve(fmt),
            });
        }

        // With zero banners the index is still 0, but _activeState yields null and nothing is
        // rendered.
        _activeBannerIndex = 0;
        _templateLoaded = true;

        if (_bannerStates.Count > 0)
        {
            // Thumbnails are generated after the main canvas is drawn, and only when at least one
            // banner exists.
            await RenderActiveBanner();
            await GenerateAllThumbnails();
        }

        StateHasChanged();
    }

    // ── Rendering ─────────────────────────────────────────────────────

    private async Task RenderActiveBanner()
    {
        if (_jsModule is null || _bannerStates.Count == 0) return;
        // This relies on _activeBannerIndex being in range, which SetActiveBanner and
        // LoadIsatDocument maintain.
        var state = _bannerStates[_activeBannerIndex];
        var doc = state.ResolvedDocument;

        // Keep canvas pixel-buffer in sync with the banner's native (not scaled) dimensions.
        // CSS handles the visual downscaling — the 2D context stays at full resolution.
        await _jsModule.InvokeVoidAsync("resize", _canvasRef, _overlayCanvasRef,
            (int)doc.CanvasWidth, (int)doc.CanvasHeight);

        await _jsModule.InvokeVoidAsync("setProducerCanvasSize", _canvasRef, (int)doc.CanvasWidth, (int)doc.CanvasHeight);

        // Serialize layers for JS
        var layers = IsatSerializer.SerializeLayersForJs(doc);

        // Convert editor objects to plain objects for highlight tracking
        var flatObjects = doc.Layers
            .SelectMany(l => l.Objects)
            .Select(o => new
            {
                id = o.Id.ToString("N"), o.ObjectType,
                x = o.X, y = o.Y, width = o.Width, height = o.Height,
                rotation = o.Rotation, zOrder = o.ZOrder
            })
            .ToArray();
        await _jsModule.InvokeVoidAsync("setProducerObjects", _canvasRef, flatObjects);

        // Paint the banner's configured background.
        var bg = state.Banner.BackgroundColor;
        await _jsModule.InvokeVoidAsync("renderProducerCanvas", _canvasRef, layers,
            (int)doc.CanvasWidth, (int)doc.CanvasHeight, bg);

        // Restore selection highlight for the active banner (switching banners would otherwise
        // drop the highlight since the canvas is redrawn from scratch).
        if (_selectedObjectId != null)
            await _jsModule.InvokeVoidAsync("highlightObject", _canvasRef, _selectedObjectId, flatObjects);
    }

    private async Task GenerateAllThumbnails()
    {
        if (_jsModule is null) return;

        const int maxThumbW = 100, maxThumbH = 200;
        foreach (var state in _bannerStates)
        {
            var layers = IsatSerializer.SerializeLayersForJs(state.ResolvedDocument);

            // Uniform scale derived from the banner's own aspect ratio.
            // Wider banners get the full width budget;
            // taller banners get the full height budget (and width shrinks to match).
            double aspect = (double)state.Banner.Width / Math.Max(state.Banner.Height, 1);
            // Uniform scale keeps the banner's aspect ratio, and the Min calls keep small banners
            // from being upscaled. A 728×90 banner gives 100×12, a 160×600 banner gives 53×200,
            // and a 50×50 banner stays 50×50.
            int thumbW, thumbH;
            if (aspect >= 1.0)
            {
                thumbW = Math.Min(maxThumbW, state.Banner.Width);
                thumbH = (int)(thumbW / aspect);
            }
            else
            {
                thumbH = Math.Min(maxThumbH, state.Banner.Height);
                thumbW = (int)(thumbH * aspect);
            }
            // Only the tall branch can overshoot the 100 px width budget. A 300×400 banner first
            // gives 150×200, and this line brings it down to 100×133.
            if (thumbW > maxThumbW) { thumbW = maxThumbW; thumbH = (int)(thumbW / aspect); }
            if (thumbH > maxThumbH) { thumbH = maxThumbH; thumbW = (int)(thumbH * aspect); }
            // Very thin banners can truncate to zero. A 2000×10 banner gives (int)(100 / 200) = 0,
            // which is raised to 1 here.
            thumbW = Math.Max(thumbW, 1);
            thumbH = Math.Max(thumbH, 1);

            state.ThumbnailDataUrl = await _jsModule.InvokeAsync<string>("renderBannerThumbnail",
                _canvasRef, layers,
                state.Banner.Width, state.Banner.Height,
                thumbW, thumbH,
                state.Banner.BackgroundColor);
        }
        StateHasChanged();
    }

    // ── Banner navigation ─────────────────────────────────────────────

    private async Task SetActiveBanner(int index)
    {
        // Re-selecting the current banner or passing an out-of-range index does nothing and causes
        // no redraw.
        if (index == _activeBannerIndex || index < 0 || index >= _bannerStates.Count) return;
        _activeBannerIndex = index;
        // Selection and the pending upload are cleared because they referred to objects of the
        // previous banner's document.
        _selectedObject = null;
        _selectedObjectId = null;
        _showUploadInline = false;
        if (_jsModule != null)
            await _jsModule.InvokeVoidAsync("clearHighlight", _canvasRef);
        await RenderActiveBanner();
        StateHasChanged();
    }

    // ── Multi-select generation ───────────────────────────────────────

    private void ToggleBannerSelection(int index)
    {
        if (index >= 0 && index < _bannerStates.Count)
            _bannerStates[index].IsSelected = !_bannerStates[index].IsSelected;
    }

    /// <summary>Switch handler — sets absolutely instead of toggling so the switch
    /// click and a row click cannot cancel each other out.</summary>
    private void ToggleBannerSelectionSwitch(int index, bool value)
    {
        if (index >= 0 && index < _bannerStates.Count)
            _bannerStates[index].IsSelected = value;
    }

    /// <summary>
    /// An empty banner list counts as not all selected, so the select-all switch starts off.
    /// </summary>
    private bool AllBannersSelected => _bannerStates.Count > 0 && _bannerStates.All(s => s.IsSelected);

    private void OnToggleSelectAll(bool value)
    {
        if (value) SelectAllBanners(); else DeselectAllBanners();
    }

    public void SelectAllBanners()
    {
        foreach (var b in _bannerStates) b.IsSelected = true;
    }

    public void DeselectAllBanners()
    {
        foreach (var b in _bannerStates) b.IsSelected = false;
    }

    // ── Object selection (from JS callback) ──────────────────────────

    [JSInvokable]
    public async Task OnObjectSelected(string objectId, string objectType)
    {
        _selectedObjectId = objectId;
        _showUploadInline = false;

        var doc = _bannerStates[_activeBannerIndex].ResolvedDocument;
        // An unparsable id falls back to Guid.Empty instead of throwing. Ids are sent in "N"
        // format, which TryParse accepts.
        var objectGuid = Guid.TryParse(objectId, out var parsed) ? parsed : Guid.Empty;
        _selectedObject = doc.Layers
            .SelectMany(l => l.Objects)
            .FirstOrDefault(o => o.Id == objectGuid);

        if (_jsModule != null)
        {
            // Pass all objects along with the id of the highlighted one.
            var flat = doc.Layers.SelectMany(l => l.Objects)
                .Select(o => new
                {
                    id = o.Id.ToString("N"), o.ObjectType,
                    x = o.X, y = o.Y, width = o.Width, height = o.Height,
                    rotation = o.Rotation, zOrder = o.ZOrder
                }).ToArray();
            await _jsModule.InvokeVoidAsync("highlightObject", _canvasRef, objectId, flat);
        }

        StateHasChanged();
    }

    [JSInvokable]
    public async Task OnObjectDeselected() => await DeselectObject();

    /// <summary>Double-click on a text object — currently no action.</summary>
    [JSInvokable]
    public void OnTextDoubleClick(string objectId) { }

    private async Task DeselectObject()
    {
        _selectedObject = null;
        _selectedObjectId = null;
        _showUploadInline = false;
        if (_jsModule != null)
            await _jsModule.InvokeVoidAsync("clearHighlight", _canvasRef);
        StateHasChanged();
    }

    // ── Object edit controls ──────────────────────────────────────────

    private async Task OnTextChanged()
    {
        await RenderActiveBanner();
        await GenerateAllThumbnails();
    }

    private async Task AdjustFontSize(TextObject text, int delta)
    {
        // The size is clamped to 6–200, so 198 + 5 gives 200 and 8 − 5 gives 6.
        text.FontSize = Math.Clamp(text.FontSize + delta, 6, 200);
        await RenderActiveBanner();
        await GenerateAllThumbnails();
    }

    private async Task SetFontSize(TextObject text, ChangeEventArgs e)
    {
        // Parsing uses the current culture. Input that is not a number is ignored and triggers no
        // re-render.
        if (double.TryParse(e.Value?.ToString(), out var size))
        {
            text.FontSize = Math.Clamp(size, 6, 200);
            await RenderActiveBanner();
            await GenerateAllThumbnails();
        }
    }

    private async Task SetTextColor(TextObject text, ChangeEventArgs e)
    {
        // A missing value falls back to black, so the text colour is never null.
        text.Color = e.Value?.ToString() ?? "#000000";
        await RenderActiveBanner();
        await GenerateAllThumbnails();
    }

    private async Task SetShapeFillColor(ShapeObject shape, ChangeEventArgs e)
    {
        // Fill may become null, whereas stroke falls back to "#000".
        shape.FillColor = e.Value?.ToString();
        await RenderActiveBanner();
        await GenerateAllThumbnails();
    }

    private async Task SetShapeStrokeColor(ShapeObject shape, ChangeEventArgs e)
    {
        shape.StrokeColor = e.Value?.ToString() ?? "#000";
        await RenderActiveBanner();
        await GenerateAllThumbnails();
    }

    // ── Image replacement ─────────────────────────────────────────────

    /// <summary>
    /// Called when a user clicks an image object and wants to replace its pixel data.
    /// Shows the inline upload UI with this object as the replace target.
    /// When files are picked, <see cref="OnUploadedFiles"/> replaces the image data in-place.
    /// </summary>
    private void StartImageUpload(ImageObject imgObj)
    {
        _pendingImageReplace = imgObj;
        _showUploadInline = true;
    }

    private async Task OnUploadedFiles(List<Rennedex.PowerTools.Components.Controls.RennedexUploadFile> files)
    {
        // Only the first picked file is used. The other files are ignored.
        if (_pendingImageReplace is null || _jsModule is null || files.Count == 0) return;

        var file = files[0];
        if (file.BrowserFile is null) return;

        await using var stream = file.BrowserFile.OpenReadStream(20 * 1024 * 1024);
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        var imageData = ms.ToArray();

        // A fresh id is registered for the new bytes, and only this object is repointed to it.
        var newImageId = Guid.NewGuid().ToString("N");
        var dims = await _jsModule.InvokeAsync<int[]>("uploadImage", newImageId, imageData);
        _pendingImageReplace.ImageId = newImageId;
        // The source size is only updated when JS reports width and height. Otherwise the previous
        // size is kept.
        if (dims is { Length: >= 2 })
        {
            _pendingImageReplace.SourceWidth = dims[0];
            _pendingImageReplace.SourceHeight = dims[1];
        }

        _showUploadInline = false;
        _pendingImageReplace = null;
        await RenderActiveBanner();
        await GenerateAllThumbnails();
        StateHasChanged();
    }

    // ── Image Library — request/supply flow ───────────────────────────

    private ImageObject? GetFirstImageObjectOnActiveBanner() =>
        _activeState?.ResolvedDocument.Layers.SelectMany(l => l.Objects).OfType<ImageObject>().FirstOrDefault();

    private bool HasAnyImageObjectOnActiveBanner() => GetFirstImageObjectOnActiveBanner() is not null;

    private async Task OpenLibraryFromToolbar()
    {
        // A selected image takes precedence. Without one, the first image on the active banner is
        // used, and with no image at all nothing happens.
        var target = (_selectedObject as ImageObject) ?? GetFirstImageObjectOnActiveBanner();
        if (target is null) return;
        await RequestImageFromLibrary(target);
    }

    private async Task RequestImageFromLibrary(ImageObject imgObj)
    {
        _pendingImageReplace = imgObj;

        // Local-only library (host-supplied items) — pop the in-component picker overlay
        // instead of calling back to the host.
        if (ImageLibraryItems?.Count > 0)
        {
            _showImageLibraryOverlay = true;
            StateHasChanged();
            return;
        }

        // Fallback: no candidate list — the host handles the request
        // through OnImageLibraryRequest.
        var request = new BannerProducerImageRequest
        {
            ObjectId = imgObj.Id.ToString("N"),
            PlaceholderLabel = imgObj is not null && imgObj.SourceWidth > 0
                ? $"{imgObj.SourceWidth}×{imgObj.SourceHeight}"
                : null,
            ExpectedWidth = imgObj.SourceWidth,
            ExpectedHeight = imgObj.SourceHeight,
        };
        // The id is remembered so that SupplyLibraryImage only accepts bytes for the latest
        // request. Answers with a stale or unknown id are ignored.
        _pendingLibraryRequestId = request.RequestId;
        await OnImageLibraryRequest.InvokeAsync(request);
    }

    private async Task OnLibraryImageChosen(ImageLibrarySelection selection)
    {
        _showImageLibraryOverlay = false;
        if (_pendingImageReplace is null || _jsModule is null || selection.SelectedItems.Count == 0) return;

        var item = selection.SelectedItems[0];
        // The library module is imported for each pick and released in the finally block, even if
        // the fetch fails.
        var ilModule = await JS.InvokeAsync<IJSObjectReference>(
            "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexImageLibrary.js");
        try
        {
            var bytes = await ilModule.InvokeAsync<byte[]>("fetchImageAsBytes", item.Url);
            var newImageId = Guid.NewGuid().ToString("N");
            var dims = await _jsModule.InvokeAsync<int[]>("uploadImage", newImageId, bytes);
            _pendingImageReplace.ImageId = newImageId;
            if (dims is { Length: >= 2 })
            {
                _pendingImageReplace.SourceWidth = dims[0];
                _pendingImageReplace.SourceHeight = dims[1];
            }
            _pendingImageReplace = null;
            await RenderActiveBanner();
            await GenerateAllThumbnails();
            StateHasChanged();
        }
        finally { await ilModule.DisposeAsync(); }
    }

    private void CloseImageLibraryOverlay()
    {
        _showImageLibraryOverlay = false;
        _pendingImageReplace = null;
    }

    public async Task SupplyLibraryImage(string requestId, byte[] imageData)
    {
        // The request must match and an image target must still be pending. After a successful
        // supply both are cleared, so a second supply with the same id does nothing.
        if (_pendingLibraryRequestId != requestId || _pendingImageReplace is null || _jsModule is null) return;

        var newImageId = Guid.NewGuid().ToString("N");
        var dims = await _jsModule.InvokeAsync<int[]>("uploadImage", newImageId, imageData);
        _pendingImageReplace.ImageId = newImageId;
        if (dims is { Length: >= 2 })
        {
            _pendingImageReplace.SourceWidth = dims[0];
            _pendingImageReplace.SourceHeight = dims[1];
        }

        _pendingImageReplace = null;
        _pendingLibraryRequestId = null;
        await RenderActiveBanner();
        await GenerateAllThumbnails();
        StateHasChanged();
    }

    // ── AI chat assistant ─────────────────────────────────────────────

    private void OpenAiPanel(AiBannerTarget target)
    {
        if (!_templateLoaded) return;
        _aiTarget = target;
        _showAiChatPanel = true;
    }

    private void ToggleAiPanel()
    {
        if (!_templateLoaded) return;
        // Closing keeps the current target. Only opening resets it.
        if (_showAiChatPanel) { _showAiChatPanel = false; return; }

        // Opening the panel resets the target to text and image.
        _aiTarget = AiBannerTarget.Both;
        _showAiChatPanel = true;
    }

    private Task<List<(byte[] Data, string MimeType)>> BuildBannerAiContext()
    {
        var imgs = new List<(byte[] Data, string MimeType)>();
        var thumb = _activeState?.ThumbnailDataUrl;
        // The active banner's thumbnail is the only image sent as context. Its data URL is split
        // into header and payload, e.g. "data:image/png;base64,…" gives "image/png".
        if (thumb is not null && thumb.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            var commaIdx = thumb.IndexOf(',');
            if (commaIdx > 0)
            {
                var header = thumb[..commaIdx];
                var mimeStart = header.IndexOf(':') + 1;
                var mimeEnd = header.IndexOf(';');
                // A header with no readable MIME type falls back to image/png.
                var mime = mimeStart > 0 && mimeEnd > mimeStart ? header[mimeStart..mimeEnd] : "image/png";
                try
                {
                    // Invalid base64 is swallowed, and the request then carries no image.
                    var raw = Convert.FromBase64String(thumb[(commaIdx + 1)..]);
                    if (raw.Length > 0) imgs.Add((raw, mime));
                }
                catch { }
            }
        }
        // The work is synchronous, so the list is wrapped in a completed task.
        return Task.FromResult(imgs);
    }

    private async Task HandleAiTextResponse(string text)
    {
        // Replies that are text-only are ignored when the target is images only.
        if (_aiTarget == AiBannerTarget.Image) return;

        var targetIndices = GetAiTargetBannerIndices();
        var snapshot = new List<(int, string)>();
        foreach (var i in targetIndices)
        {
            // Each banner is snapshotted before the text is applied. One reply pushes a single
            // undo entry covering every changed banner. A banner whose snapshot is null is still
            // changed but cannot be restored.
            var snap = CaptureBannerSnapshot(i);
            if (snap is not null) snapshot.Add((i, snap));
            ApplyAiTextToBanner(i, text);
        }
        // Nothing is pushed when no snapshot was captured, so an undo never pops an empty entry.
        if (snapshot.Count > 0) _aiUndoStack.Push(snapshot);

        await RenderActiveBanner();
        await GenerateAllThumbnails();
        StateHasChanged();
    }

    /// <summary>Uploads an AI-produced image once and applies it to every target banner,
    /// recording an undo snapshot per banner.</summary>
    private async Task HandleAiImageResponse(AiImage image)
    {
        if (_aiTarget == AiBannerTarget.Text) return;                 // text-only scope; shouldn't fire
        if (_jsModule is null || image.Bytes is null || image.Bytes.Length == 0) return;

        // The image is uploaded once, and every target banner points at the same new id.
        var newImageId = Guid.NewGuid().ToString("N");
        var dims = await _jsModule.InvokeAsync<int[]>("uploadImage", newImageId, image.Bytes);
        // Dimensions reported by JS take precedence, then the image's own metadata, then 0.
        int srcW = dims is { Length: >= 2 } ? dims[0] : image.Width ?? 0;
        int srcH = dims is { Length: >= 2 } ? dims[1] : image.Height ?? 0;

        var targetIndices = GetAiTargetBannerIndices();
        var snapshot = new List<(int, string)>();
        foreach (var i in targetIndices)
        {
            var snap = CaptureBannerSnapshot(i);
            if (snap is not null) snapshot.Add((i, snap));
            ApplyAiImageToBanner(i, newImageId, srcW, srcH);
        }
        if (snapshot.Count > 0) _aiUndoStack.Push(snapshot);

        await RenderActiveBanner();
        await GenerateAllThumbnails();
        StateHasChanged();
    }
}
