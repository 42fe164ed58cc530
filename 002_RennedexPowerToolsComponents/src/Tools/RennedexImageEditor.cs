/*
 * Backs the image editor component by driving a JavaScript canvas module from Blazor lifecycle
 * events. Parameter updates and the first render mark the document ready; only once both have
 * happened does OnAfterRenderAsync initialise the module and load the preload data, the image or a
 * blank canvas. Before that point, load requests only set flags. RenderCanvas serialises every
 * non-preset layer into one batch call, then refreshes the selection, thumbnails, banner autosave,
 * rulers, guides and preset images. The _prev fields stop the same parameter array from being
 * loaded twice.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
{
    [CascadingParameter] public RennedexRootComponentBase? RennedexAppState { get; set; }
    [CascadingParameter] public RennedexCultureState? CultureState { get; set; }

    /// <summary>
    /// Looks up a locale key. Reads from RennedexCultureState first,
    /// falls back to RennedexRootComponentBase.T(), then to the given fallback.
    /// </summary>
    private string L(string key, string fallback)
        => CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

    /// <summary>
    /// InvokeAsync runs the re-render on the renderer's dispatcher, because the event may be raised
    /// from another context.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    // ── Parameters ──────────────────────────────────────────────────────
    [Parameter] public byte[]? ImageData { get; set; }
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public string? Style { get; set; }
    [Parameter] public bool FullScreen { get; set; }
    [Parameter] public SaveBehaviour SaveBehaviour { get; set; } = SaveBehaviour.ReturnBytes;
    [Parameter] public EventCallback<ImageEditorSaveResult> OnSave { get; set; }
    [Parameter] public EditorHostMode HostMode { get; set; } = EditorHostMode.Standalone;
    [Parameter] public bool DisableSaveAs { get; set; }
    [Parameter] public EventCallback<ImageEditorHostSaveResult> OnHostSave { get; set; }
    [Parameter] public byte[]? PreloadIsaiData { get; set; }
    [Parameter] public EditorMode EditorMode { get; set; } = EditorMode.PhotoEditor;
    [Parameter] public byte[]? PreloadIsatData { get; set; }
    [Parameter] public List<BannerFormatPreset>? BannerTemplateFormats { get; set; }
    [Parameter] public BannerFormatsMode BannerTemplateFormatsMode { get; set; } = BannerFormatsMode.PresetOnly;
    [Parameter] public EventCallback<ImageEditorExportResult> OnExport { get; set; }
    [Parameter] public EventCallback<byte[]?> OnImageChanged { get; set; }
    /// <summary>Google Fonts API key. When set, the font picker shows all Google Fonts with autocomplete search. If empty, Google Fonts are hidden.</summary>
    [Parameter] public string? GoogleFontsApiKey { get; set; }
    /// <summary>Optional content rendered below the tab bar but above the editor toolbar. Useful for injecting custom tabs.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }
    /// <summary>Enables the image library panel in the Assets modal.</summary>
    [Parameter] public bool EnableImageLibrary { get; set; }
    /// <summary>Developer-provided pre-installed image assets for the library. Rendered as read-only items.</summary>
    [Parameter] public List<ImageLibraryItem>? ImageLibraryItems { get; set; }

    /// <inheritdoc/>
    protected override string ResponsiveModifierPrefix => "rennedex-ie";

    private bool IsBannerMode => EditorMode == EditorMode.BannerEditor;
    /// <summary>
    /// This is false when there is no banner template or no active banner.
    /// </summary>
    private bool IsActiveBannerLocked
        => IsBannerMode && (_bannerTemplate?.ActiveBanner?.IsLocked ?? false);

    // ── Lifecycle ───────────────────────────────────────────────────────
    protected override void OnInitialized()
    {
        // Only RennedexAppState is subscribed to. CultureState changes reach this component only
        // through cascading-parameter updates.
        if (RennedexAppState != null)
            RennedexAppState.CultureChanged += OnCultureChanged;

        // LoadImageFromParameter writes into Layers[0], so this starting layer must exist.
        _doc.AddLayer("Background");
        _prevEditorMode = EditorMode;
        BuildToolList();
        if (IsBannerMode)
            InitBannerTemplate();

        // The first tab holds the component's own _doc and _undoRedo, so edits made through those
        // fields show up in this tab.
        var tab = new EditorTab
        {
            Name = IsBannerMode ? "Banner" : "Untitled 1",
            Document = _doc,
            UndoRedo = _undoRedo
        };
        _tabs.Add(tab);
        _activeTabId = tab.Id;
    }

    protected override async Task OnParametersSetAsync()
    {
        BuildToolList();

        if (EditorMode != _prevEditorMode)
        {
            _prevEditorMode = EditorMode;
            // A template is created only when switching into banner mode and none exists yet;
            // switching away keeps the existing template.
            if (IsBannerMode && _bannerTemplate == null)
                InitBannerTemplate();
        }

        // On byte[], != compares references. A new array with the same bytes reloads, but an array
        // changed in place does not.
        if (ImageData != null && ImageData != _prevImageData)
        {
            _prevImageData = ImageData;
            _documentReady = true;
            // Before the module is initialised only the flags are set, and OnAfterRenderAsync
            // performs the load once initialisation is done.
            if (_jsInitialized)
                await LoadImageFromParameter();
        }

        if (PreloadIsaiData != null && PreloadIsaiData != _prevPreloadIsaiData)
        {
            _prevPreloadIsaiData = PreloadIsaiData;
            _isPreloaded = true;
            _documentReady = true;
            if (_jsInitialized)
                await LoadIsaiFromBytes(PreloadIsaiData);
        }

        // If both preload arrays change in the same update after initialisation, both are loaded
        // and the Isat data is applied last.
        if (PreloadIsatData != null && PreloadIsatData != _prevPreloadIsatData)
        {
            _prevPreloadIsatData = PreloadIsatData;
            _isPreloaded = true;
            _documentReady = true;
            if (_jsInitialized)
                await LoadIsatFromBytes(PreloadIsatData);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _firstRenderComplete = true;
            var fileState = await (await GetJsModule()).InvokeAsync<FileStateResult>("getFileState");
            _hasFileSystemAccess = fileState.HasFileSystemAccess;

            // Preload data takes precedence over ImageData. Returning here skips the
            // initialisation block, and StateHasChanged triggers a later render whose
            // OnAfterRenderAsync(false) call reaches it.
            if (PreloadIsatData != null || PreloadIsaiData != null)
            {
                _isPreloaded = true;
                _documentReady = true;
                StateHasChanged();
                return;
            }

            if (ImageData != null)
            {
                _documentReady = true;
                StateHasChanged();
                return;
            }

            // Neither dialog sets _documentReady here, so the module is not initialised on this
            // path.
            if (IsBannerMode && !string.IsNullOrEmpty(await LoadBannerStateFromStorage()))
                _showBannerRecoveryDialog = true;
            else
                _showNewCanvasDialog = true;
            StateHasChanged();
        }

        // This runs at most once, because InitializeJs sets _jsInitialized.
        if (_documentReady && !_jsInitialized && _firstRenderComplete)
        {
            await InitializeJs();

            // Only one source is loaded, in the order Isat, then Isai, then ImageData, then a
            // blank canvas.
            if (PreloadIsatData != null)
            {
                _prevPreloadIsatData = PreloadIsatData;
                await LoadIsatFromBytes(PreloadIsatData);
            }
            else if (PreloadIsaiData != null)
            {
                _prevPreloadIsaiData = PreloadIsaiData;
                await LoadIsaiFromBytes(PreloadIsaiData);
            }
            else if (ImageData != null)
            {
                await LoadImageFromParameter();
            }
            else
            {
                // A blank document only needs the canvases sized to the document and a first draw.
                var js = await GetJsModule();
                await js.InvokeVoidAsync("resize", _canvasRef, _overlayCanvasRef, (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);
                await RenderCanvas();
            }
        }
    }

    // ── JS interop ──────────────────────────────────────────────────────
    private async Task InitializeJs()
    {
        var js = await GetJsModule();
        // This reference is passed to init so the module can call back into this component.
        _dotNetRef = DotNetObjectReference.Create(this);
        bool demoHost = IsDemoHost();
        await js.InvokeVoidAsync("init", _canvasRef, _overlayCanvasRef, (int)_doc.CanvasWidth, (int)_doc.CanvasHeight, _dotNetRef, demoHost, RennedexWebFonts.BaseUrl);
        _jsInitialized = true;
        await SyncToolAndCursorToJs();
        await LoadAdjustmentPanelState();
    }

    private async Task EnsureJsInitialized()
    {
        if (_jsInitialized)
            return;

        // The render is queued and the method yields so it can run before init receives the canvas
        // references.
        StateHasChanged();
        await Task.Yield();
        await InitializeJs();
    }

    private async Task<IJSObjectReference> GetJsModule()
    {
        // The module is imported on the first call and the cached reference is reused afterwards.
        _jsModule ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
            "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexImageEditor.js");
        return _jsModule;
    }

    private async Task LoadImageFromParameter()
    {
        // Null or empty data is ignored and the document is left unchanged.
        if (ImageData == null || ImageData.Length == 0)
            return;

        var js = await GetJsModule();
        _imageId = Guid.NewGuid().ToString("N");
        // The module returns width and height in slots 0 and 1. For example, a 1920x1080 upload
        // gives a 1920x1080 canvas and an image object at its native size.
        var size = await js.InvokeAsync<int[]>("uploadImage", _imageId, ImageData);

        var imgObj = new ImageObject
        {
            ImageId = _imageId,
            SourceWidth = size[0],
            SourceHeight = size[1],
            Width = size[0],
            Height = size[1]
        };

        _doc.CanvasWidth = size[0];
        _doc.CanvasHeight = size[1];
        await js.InvokeVoidAsync("resize", _canvasRef, _overlayCanvasRef, size[0], size[1]);

        // Any existing objects on the first layer are replaced, and the undo history is cleared so
        // earlier edits can no longer be undone.
        _doc.Layers[0].Objects.Clear();
        _doc.Layers[0].Objects.Add(imgObj);
        _undoRedo.Clear();

        await RenderCanvas();
        StateHasChanged();
    }

    // ── Rendering ───────────────────────────────────────────────────────
    private async Task RenderCanvas(bool fastMode = false)
    {
        // This is a no-op until the module has been initialised.
        if (!_jsInitialized)
            return;

        var js = await GetJsModule();
        var layers = BuildRenderLayers(fastMode);

        var baseLayer = _doc.Layers.FirstOrDefault(l => !l.IsPreset);
        string background;
        // When the base layer is hidden, "clear" is sent if any preset layer is visible and
        // "transparent" otherwise. When the base layer is shown, the document colour is sent.
        if (baseLayer != null && !baseLayer.IsVisible)
            background = _doc.Layers.Any(l => l.IsPreset && l.IsVisible) ? "clear" : "transparent";
        else
            background = _doc.BackgroundColor;

        // A grid below size 5, for example 4, is not sent and so is not drawn.
        object? grid = _showGrid && _gridSize >= 5
            ? new { size = _gridSize, color = _doc.BackgroundColor }
            : null;
        // Null means all four channels are on. A mask object is sent only when at least one
        // channel is switched off.
        object? channels = !_channelR || !_channelG || !_channelB || !_channelA
            ? new { r = _channelR, g = _channelG, b = _channelB, a = _channelA }
            : null;

        await js.InvokeVoidAsync("renderBatch", _canvasRef, layers, (int)_doc.CanvasWidth, (int)_doc.CanvasHeight, background, grid, fastMode, channels);

        // Fast mode stops after the draw and skips selection sync, thumbnails, banner autosave,
        // rulers, guides and preset images.
        if (fastMode)
            return;

        await SyncSelectedObjectToJs();

        // The task is not awaited. Its continuation runs on the thread pool and re-renders through
        // InvokeAsync only if the task did not fault.
        void RefreshAfter(Task task) =>
            task.ContinueWith(t =>
            {
                if (!t.IsFaulted)
                    InvokeAsync(StateHasChanged);
            }, TaskScheduler.Default);

        RefreshAfter(UpdateLayerThumbnails());

        // Channel thumbnails are generated only while the channels tab is open.
        if (_layersPanelTab == "channels")
            GenerateChannelThumbnails();

        if (_showHistory)
            RefreshAfter(CaptureHistoryThumbnail());

        if (IsBannerMode && _bannerTemplate != null)
        {
            RefreshAfter(UpdateActiveBannerThumbnail());
            ScheduleBannerAutoSave();
        }

        if (_showRulers)
            await UpdateRulers();

        if (_guides.Count > 0)
            await RenderGuides();

        // Visible water ripple presets receive the freshly drawn main canvas as their content
        // image.
        if (_doc.Layers.Any(l => l.PresetType == PresetLayerType.WaterRipple && l.IsVisible))
            await SyncPresetContentImages();
    }

    private async Task SyncPresetContentImages()
    {
        var js = await GetJsModule();
        foreach (var layer in _doc.Layers.Where(l => l.PresetType == PresetLayerType.WaterRipple && l.IsVisible))
        {
            await js.InvokeVoidAsync("setPresetContentImage", layer.Id.ToString("N"), _canvasRef);
        }
    }

    /// <summary>
    /// Only non-preset layers are counted, matching the order BuildRenderLayers sends to the
    /// module. For layers [preset, A, B] with the object in B, the result is 1, and it is -1 if the
    /// object is not found.
    /// </summary>
    private int ComputeDraggedLayerIndex(EditorObject obj)
    {
        int index = 0;
        foreach (var layer in _doc.Layers.Where(l => !l.IsPreset))
        {
            if (layer.Objects.Contains(obj))
                return index;
            index++;
        }
        return -1;
    }

    private object[] BuildRenderLayers(bool fastMode = false)
    {
        // This is stored in a field because SerializeObject reads it from there rather than taking
        // a parameter.
        _fastModeSerialization = fastMode;
        var layers = new List<object>();

        foreach (var layer in _doc.Layers.Where(l => !l.IsPreset))
        {
            var objects = new List<object>();
            // Objects are sent in ascending ZOrder. The object currently being edited inline is
            // left out of the batch.
            foreach (var obj in layer.Objects.OrderBy(o => o.ZOrder))
            {
                if (_inlineEditingObjId.HasValue && obj.Id == _inlineEditingObjId.Value)
                    continue;
                objects.Add(SerializeObject(obj));
            }

            layers.Add(IsatSerializer.SerializeLayerForJs(layer, objects));
        }

        return layers.ToArray();
    }

    private object SerializeObject(EditorObject obj) =>
        IsatSerializer.SerializeObjectForJs(_doc, obj, _hideExtras, _selectionMode, _fastModeSerialization);
}
