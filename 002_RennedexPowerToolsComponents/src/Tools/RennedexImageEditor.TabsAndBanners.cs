/*
 * Handles several editor interactions: gradient drags, placing and restyling web-component
 * mock-ups, zoom, layer grouping, multiple tabs and banner templates. A finished gradient is
 * written either into the active layer's mask or into a new canvas-sized image object. Tabs work
 * by copying the live editing fields into an EditorTab and back again, so the current tab has to
 * be saved before another is restored. Banner switching rebuilds _doc from the template, writes it
 * into the active tab and starts a new undo stack. Drawing goes through the JS module from
 * GetJsModule; when the document changes, the canvas is resized before it is redrawn.
 */
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Stores the pointer as both the last drag point and the gradient end, then has JS draw a
    /// preview line on the overlay from the fixed start point. Nothing is committed to the document
    /// here.
    /// </summary>
    private async Task ContinueGradientDrag(double x, double y)
    {
        _dragLastX = x;
        _dragLastY = y;
        _gradientEndX = x;
        _gradientEndY = y;
        var js = await GetJsModule();
        await js.InvokeVoidAsync("drawOverlayLine", _canvasRef,
            _gradientStartX, _gradientStartY, x, y, _foregroundColor, _backgroundColor);
    }

    private async Task EndGradientDrag(double x, double y)
    {
        _isGradientDragging = false;
        // The end point is the last position recorded by ContinueGradientDrag; the x and y passed
        // in are not used.
        _gradientEndX = _dragLastX;
        _gradientEndY = _dragLastY;
        var dx = Math.Abs(_gradientEndX - _gradientStartX);
        var dy = Math.Abs(_gradientEndY - _gradientStartY);
        // A drag under 2 units on both axes is treated as a click. For example, start (10,10) and
        // end (11,11) give dx=1 and dy=1, so the method returns with nothing rendered or pushed to
        // history.
        if (dx < 2 && dy < 2) return;

        var js = await GetJsModule();
        await js.InvokeVoidAsync("clearOverlay", _canvasRef);

        // When the layer's mask is active, the gradient is painted into the mask image instead of
        // creating an object. Base64 snapshots taken before and after the paint are pushed
        // together as one undo entry.
        if (_doc.ActiveLayer.HasMask && _doc.ActiveLayer.IsMaskActive)
        {
            var maskId = _doc.ActiveLayer.MaskImageId!;
            // A null result from JS becomes an empty string, so the command always receives a
            // string snapshot.
            var beforeB64 = await js.InvokeAsync<string?>("getImageAsBase64", maskId) ?? "";
            // Gradient points are in canvas space, and subtracting the mask offset moves them into
            // the mask image's space. For example, start (100,50) with offset (20,10) becomes
            // (80,40).
            var ox = _doc.ActiveLayer.MaskOffsetX;
            var oy = _doc.ActiveLayer.MaskOffsetY;
            await js.InvokeVoidAsync("renderGradientToMask", _canvasRef, maskId,
                _gradientStartX - ox, _gradientStartY - oy, _gradientEndX - ox, _gradientEndY - oy,
                _foregroundColor, _backgroundColor, _gradientType, (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);
            var afterB64 = await js.InvokeAsync<string?>("getImageAsBase64", maskId) ?? "";
            _undoRedo.Push(new MaskPaintCommand("Gradient to mask", maskId, beforeB64) { AfterBase64 = afterB64 });
            await RenderCanvas();
            StateHasChanged();
            return;
        }

        // A new GUID names the JS-side image the gradient is rendered into, and the ImageObject
        // created below references it by that id.
        var imageId = Guid.NewGuid().ToString();
        // The clip shape is chosen in order: the active selection polygon, else the bounding
        // rectangle of the selected objects on the active layer. If there is neither, p stays null
        // and null is passed to JS.
        var p = _activeSelectionPolygon?.Select(pt => (pt.X, pt.Y)).ToArray();
        if (p is null)
        {
            var selObjs = _doc.ActiveLayer.Objects.Where(o => o.IsSelected).ToList();
            if (selObjs.Count > 0)
            {
                // Objects at (10,20) sized 30x40 and (50,5) sized 10x10 give min (10,5) and max
                // (60,60). The four corners are listed clockwise from top-left.
                var minX = selObjs.Min(o => o.X);
                var minY = selObjs.Min(o => o.Y);
                var maxX = selObjs.Max(o => o.X + o.Width);
                var maxY = selObjs.Max(o => o.Y + o.Height);
                p = [(minX, minY), (maxX, minY), (maxX, maxY), (minX, maxY)];
            }
        }

        await js.InvokeVoidAsync("renderGradientToImage", imageId,
            _gradientStartX, _gradientStartY, _gradientEndX, _gradientEndY,
            _foregroundColor, _backgroundColor, _gradientType,
            (int)_doc.CanvasWidth, (int)_doc.CanvasHeight, p?.Select(pt => new { x = pt.X, y = pt.Y }));

        // The rendered gradient becomes an image placed at the origin at full canvas size, with
        // ZOrder set to the layer's current object count.
        var img = new ImageObject
        {
            X = 0, Y = 0,
            Width = _doc.CanvasWidth, Height = _doc.CanvasHeight,
            ImageId = imageId,
            SourceWidth = (int)_doc.CanvasWidth, SourceHeight = (int)_doc.CanvasHeight,
            ZOrder = _doc.ActiveLayer.Objects.Count
        };
        // Unlike the mask path, this goes through Execute, so the command itself adds the object
        // to the active layer and the add can be undone.
        var cmd = new AddObjectCommand(img, _doc.ActiveLayer.Id);
        _undoRedo.Execute(cmd, _doc);
        await RenderCanvas();
        StateHasChanged();
    }

    /// <summary>
    /// Copies the eight style values of the selected web component into _wcStyleClipboard. Label,
    /// type and content fields are not copied. If the selection is not a WebComponentObject,
    /// nothing happens.
    /// </summary>
    private void CopyWebComponentStyle()
    {
        if (_selectedObject is not WebComponentObject wc) return;
        _wcStyleClipboard = new WebComponentStyle(
            wc.BackgroundColor, wc.BorderColor, wc.TextColor, wc.AccentColor,
            wc.BorderWidth, wc.BorderRadius, wc.BorderStyle, wc.FontSize);
    }

    /// <summary>
    /// Returns when no web component is selected or nothing has been copied yet. The style is
    /// written directly onto the object rather than through _undoRedo, so this change is not in the
    /// history.
    /// </summary>
    private async Task PasteWebComponentStyle()
    {
        if (_selectedObject is not WebComponentObject wc || _wcStyleClipboard is null) return;
        wc.BackgroundColor = _wcStyleClipboard.BackgroundColor;
        wc.BorderColor = _wcStyleClipboard.BorderColor;
        wc.TextColor = _wcStyleClipboard.TextColor;
        wc.AccentColor = _wcStyleClipboard.AccentColor;
        wc.BorderWidth = _wcStyleClipboard.BorderWidth;
        wc.BorderRadius = _wcStyleClipboard.BorderRadius;
        wc.BorderStyle = _wcStyleClipboard.BorderStyle;
        wc.FontSize = _wcStyleClipboard.FontSize;
        await RenderCanvas();
    }

    /// <summary>
    /// Values that do not parse to a WebComponentType leave the current type unchanged.
    /// </summary>
    private void OnWebComponentTypeChanged(ChangeEventArgs e)
    {
        if (Enum.TryParse<WebComponentType>(e.Value?.ToString(), out var val))
            _webComponentType = val;
    }

    /// <summary>
    /// Builds a component of the current type at (x,y) with its default size and a shared neutral
    /// style, then sets type-specific fields below. The starting Label is looked up in
    /// _webComponentLabels, so that map needs an entry for every type that can be selected.
    /// </summary>
    private async Task PlaceWebComponent(double x, double y)
    {
        var (defW, defH) = GetDefaultWebComponentSize(_webComponentType);

        var wc = new WebComponentObject
        {
            X = x,
            Y = y,
            Width = defW,
            Height = defH,
            ComponentType = _webComponentType,
            Label = _webComponentLabels[_webComponentType],
            BackgroundColor = "#ffffff",
            BorderColor = "#cccccc",
            TextColor = "#333333",
            AccentColor = "#3b82f6",
            BorderWidth = 1,
            BorderRadius = 4,
            FontSize = 14
        };

        // Configure defaults based on component type
        switch (_webComponentType)
        {
            // Types with no case here keep only the looked-up label and the base style.
            case WebComponentType.Input:
                wc.Placeholder = "Enter text...";
                break;
            case WebComponentType.Textarea:
                wc.Placeholder = "Enter text...";
                break;
            case WebComponentType.Checkbox:
                wc.Label = "Checkbox";
                wc.IsChecked = false;
                break;
            case WebComponentType.Switch:
                wc.Label = "Toggle";
                wc.IsChecked = true;
                break;
            case WebComponentType.Slider:
                wc.Progress = 50;
                break;
            case WebComponentType.ProgressBar:
                wc.Progress = 65;
                break;
            case WebComponentType.Dropdown:
                wc.Placeholder = "Select...";
                wc.Options = ["Option 1", "Option 2", "Option 3"];
                break;
            case WebComponentType.Tab:
                wc.Options = ["Tab 1", "Tab 2", "Tab 3"];
                wc.SelectedIndex = 0;
                break;
            case WebComponentType.Chip:
                wc.Label = "Chip";
                break;
            case WebComponentType.DateSelector:
                wc.Value = "2026-03-11";
                break;
            case WebComponentType.TimeSelector:
                wc.Value = "12:00";
                break;
            case WebComponentType.DateRangeSelector:
                wc.Value = "2026-03-01 – 2026-03-11";
                break;
            case WebComponentType.DateTimeSelector:
                wc.Value = "2026-03-11 12:00";
                break;
            case WebComponentType.Upload:
                wc.Label = "Drop files here or click to upload";
                break;
            case WebComponentType.Image:
                wc.Label = "Image placeholder";
                break;
            case WebComponentType.Map:
                wc.Label = "Map";
                break;
            // Icon raises the base font size from 14 to 32 so the glyph fills its 48x48 default
            // box.
            case WebComponentType.Icon:
                wc.Label = "★";
                wc.FontSize = 32;
                break;
            case WebComponentType.ColorSelector:
                wc.Value = "#3b82f6";
                break;
        }

        // Add to the currently selected (active) layer
        var targetLayer = _doc.ActiveLayer;
        wc.ZOrder = targetLayer.Objects.Count + 1;
        // After the add, the new component becomes the only selected object, and the tool switches
        // to Select in move mode so it can be dragged right away.
        var cmd = new AddObjectCommand(wc, targetLayer.Id);
        _undoRedo.Execute(cmd, _doc);
        _doc.ClearSelection();
        wc.IsSelected = true;
        _selectedObject = wc;
        _selectionMode = _smMove;
        _activeTool = EditorTool.Select;
        await RenderCanvas();
    }

    /// <summary>
    /// Default width and height for each type, used only when placing a component. Types not listed
    /// fall back to 200x36.
    /// </summary>
    private static (double w, double h) GetDefaultWebComponentSize(WebComponentType type) => type switch
    {
        WebComponentType.Checkbox => (160, 28),
        WebComponentType.Input => (220, 36),
        WebComponentType.Textarea => (240, 100),
        WebComponentType.Slider => (220, 28),
        WebComponentType.Switch => (52, 28),
        WebComponentType.Tab => (300, 36),
        WebComponentType.DateSelector => (180, 36),
        WebComponentType.TimeSelector => (140, 36),
        WebComponentType.DateRangeSelector => (260, 36),
        WebComponentType.Dropdown => (200, 36),
        WebComponentType.DateTimeSelector => (220, 36),
        WebComponentType.Icon => (48, 48),
        WebComponentType.Map => (300, 200),
        WebComponentType.ProgressBar => (220, 20),
        WebComponentType.ColorSelector => (48, 36),
        WebComponentType.Upload => (260, 120),
        WebComponentType.Image => (200, 150),
        WebComponentType.Chip => (80, 28),
        _ => (200, 36),
    };

    /// <summary>
    /// The box takes a percentage, so "150" becomes 1.5. Non-integers and values outside 10 to 500
    /// are ignored. Rulers are refreshed only while they are shown.
    /// </summary>
    private async Task OnZoomInputChanged(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var val) && val >= 10 && val <= 500)
        {
            _zoom = val / 100.0;
            if (_showRulers) await UpdateRulers();
        }
    }

    /// <summary>
    /// Called from JS. Only ctrl+wheel zooms, in steps of 0.1: negative deltaY zooms in up to 5.0
    /// and positive deltaY zooms out down to 0.1. InvokeAsync marshals StateHasChanged onto the
    /// renderer's dispatcher, because this call arrives from JS interop.
    /// </summary>
    [JSInvokable]
    public async Task OnWheel(double deltaY, bool ctrl)
    {
        if (!ctrl) return;
        if (deltaY < 0) _zoom = Math.Min(_zoom + 0.1, 5.0);
        else _zoom = Math.Max(_zoom - 0.1, 0.1);
        if (_showRulers) await UpdateRulers();
        await InvokeAsync(StateHasChanged);
    }

    private async Task SetArrowEndStyle(ShapeObject shape, bool isStart, ChangeEventArgs e)
    {
        // A null value falls back to _asNone; isStart chooses whether the start or the end arrow
        // is set.
        var val = e.Value?.ToString() ?? _asNone;
        if (isStart) shape.ArrowStart = val;
        else shape.ArrowEnd = val;
        await RenderCanvas();
    }

    private void GroupSelectedLayers()
    {
        _showLayerContextMenu = false;
        // Grouping needs at least two selected layers; with fewer, only the context menu closes.
        // The name is numbered from the existing group count, so two groups give "Group 3".
        if (_selectedLayerIndices.Count < 2) return;
        var group = new EditorLayerGroup { Name = $"Group {_doc.Groups.Count + 1}" };
        _doc.Groups.Add(group);
        foreach (var idx in _selectedLayerIndices)
        {
            // Stale indices outside the layer list are skipped rather than throwing.
            if (idx >= 0 && idx < _doc.Layers.Count)
                _doc.Layers[idx].GroupId = group.Id;
        }
        _selectedLayerIndices.Clear();
        StateHasChanged();
    }

    // --- Multi-tab support ---

    private void SaveTabState(EditorTab tab)
    {
        // Stores references to the live document and undo stack, plus copies of the view values.
        // Zoom, pan and grid settings live only in the component fields until saved here. Fields
        // not listed, such as the active tool, are shared across tabs.
        tab.Document = _doc;
        tab.UndoRedo = _undoRedo;
        tab.SelectedObject = _selectedObject;
        tab.SelectionMode = _selectionMode;
        tab.ActiveSelectionPolygon = _activeSelectionPolygon;
        tab.ShowGrid = _showGrid;
        tab.SnapToGrid = _snapToGrid;
        tab.GridSize = _gridSize;
        tab.Zoom = _zoom;
        tab.PanX = _panX;
        tab.PanY = _panY;
        tab.ShowHistory = _showHistory;
    }

    private void RestoreTabState(EditorTab tab)
    {
        // Mirror of SaveTabState. The two methods must cover the same fields, otherwise state
        // carries over from one tab to another.
        _doc = tab.Document;
        _undoRedo = tab.UndoRedo;
        _selectedObject = tab.SelectedObject;
        _selectionMode = tab.SelectionMode;
        _activeSelectionPolygon = tab.ActiveSelectionPolygon;
        _showGrid = tab.ShowGrid;
        _snapToGrid = tab.SnapToGrid;
        _gridSize = tab.GridSize;
        _zoom = tab.Zoom;
        _panX = tab.PanX;
        _panY = tab.PanY;
        _showHistory = tab.ShowHistory;
    }

    private async Task SwitchTab(Guid tabId)
    {
        // The current tab is saved before the new one is restored; reversing the order would store
        // the new tab's values into the old tab.
        if (tabId == _activeTabId) return;

        // Save current tab state
        var currentTab = _tabs.FirstOrDefault(t => t.Id == _activeTabId);
        if (currentTab is not null) SaveTabState(currentTab);

        // Switch to new tab
        var newTab = _tabs.FirstOrDefault(t => t.Id == tabId);
        // An unknown id returns after the save, so the current tab stays active.
        if (newTab is null) return;

        _activeTabId = tabId;
        RestoreTabState(newTab);

        // Re-render
        if (_jsInitialized)
        {
            var js = await GetJsModule();
            await js.InvokeVoidAsync("resize", _canvasRef, _overlayCanvasRef,
                (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);
            await RenderCanvas();
        }

        StateHasChanged();
    }

    private async Task ScrollTabsLeft()
    {
        var js = await GetJsModule();
        // Scrolls the tab strip by a fixed 150 in the given direction; the right-hand button
        // passes +150.
        await js.InvokeVoidAsync("scrollElement", _tabScrollRef, -150);
    }

    private async Task ScrollTabsRight()
    {
        var js = await GetJsModule();
        await js.InvokeVoidAsync("scrollElement", _tabScrollRef, 150);
    }

    private void RequestCloseTab(Guid tabId)
    {
        // Closing is a two-step action: this only records the target and shows the confirmation,
        // and ConfirmCloseTab does the closing.
        _closeTabTargetId = tabId;
        _showCloseTabConfirm = true;
    }

    private async Task ConfirmCloseTab()
    {
        // The target is cleared whether or not a close happened, so a later confirm cannot reuse
        // it.
        _showCloseTabConfirm = false;
        if (_closeTabTargetId.HasValue)
            await CloseTab(_closeTabTargetId.Value);
        _closeTabTargetId = null;
    }

    private async Task CloseTab(Guid tabId)
    {
        // When the active tab is closed, the tab that moved into its index becomes active, or the
        // new last tab if it was at the end. For example, closing index 2 of 3 activates index 1.
        if (_tabs.Count <= 1) return; // Don't close last tab

        var tab = _tabs.FirstOrDefault(t => t.Id == tabId);
        if (tab is null) return;

        var idx = _tabs.IndexOf(tab);
        _tabs.Remove(tab);

        if (tabId == _activeTabId)
        {
            // Switch to adjacent tab
            var newIdx = Math.Min(idx, _tabs.Count - 1);
            // The closed tab has already been removed, so SwitchTab finds no current tab and saves
            // nothing for it.
            await SwitchTab(_tabs[newIdx].Id);
        }
    }

    private async Task CreateNewTab()
    {
        // Save current state first
        var currentTab = _tabs.FirstOrDefault(t => t.Id == _activeTabId);
        if (currentTab is not null) SaveTabState(currentTab);

        // The counter only increases, so untitled names are not reused after tabs are closed.
        _tabCounter++;
        var doc = new EditorDocument();
        doc.AddLayer("Layer 1");
        // Width and height from the new-image fields are clamped to 1 through 8192.
        doc.CanvasWidth = Math.Clamp(_newWidth, 1, 8192);
        doc.CanvasHeight = Math.Clamp(_newHeight, 1, 8192);
        doc.BackgroundColor = _newBgTransparent ? "transparent" : _newBgColor;

        var name = string.IsNullOrWhiteSpace(_newImageName) ? $"Untitled {_tabCounter}" : _newImageName.Trim();
        // The name field is cleared so the next new-image dialog starts empty.
        _newImageName = "";
        var tab = new EditorTab
        {
            Name = name,
            Document = doc,
            UndoRedo = new UndoRedoStack()
        };

        _tabs.Add(tab);
        _activeTabId = tab.Id;
        // Loads the new tab's fields, so zoom, pan and grid settings take whatever values a fresh
        // EditorTab holds.
        RestoreTabState(tab);
        _selectedObject = null;
        _undoRedo = tab.UndoRedo;
        _activeTool = EditorTool.Select;

        if (_jsInitialized)
        {
            var js = await GetJsModule();
            await js.InvokeVoidAsync("resize", _canvasRef, _overlayCanvasRef,
                (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);
            await RenderCanvas();
        }

        StateHasChanged();
    }

    // --- Banner template methods ---

    private void RebuildBannerDocument(BannerFormat banner)
    {
        // With no template, nothing changes. Otherwise the document is rebuilt from the template
        // for the given banner.
        if (_bannerTemplate is null) return;
        _doc = _bannerTemplate.BuildDocumentForBanner(banner);

        // Sync the tab
        var tab = _tabs.FirstOrDefault(t => t.Id == _activeTabId);
        // The tab must hold the same document, or a later RestoreTabState would bring back the one
        // being replaced.
        if (tab is not null) tab.Document = _doc;
    }

    private void InitBannerTemplate()
    {
        _bannerTemplate = new BannerTemplate();
    }

    /// <summary>
    /// Re-renders the thumbnail of every banner in the template, not only the active one, with one
    /// awaited JS call per banner. It is skipped until JS is initialized.
    /// </summary>
    private async Task UpdateActiveBannerThumbnail()
    {
        if (_bannerTemplate is null || !_jsInitialized) return;
        var js = await GetJsModule();
        foreach (var banner in _bannerTemplate.Banners)
            await UpdateSingleBannerThumbnail(js, banner);
    }

    private async Task UpdateSingleBannerThumbnail(IJSObjectReference js, BannerFormat banner)
    {
        // Build layer data for each banner without switching the active one
        var layerData = _bannerTemplate!.BuildDocumentForBanner(banner).Layers
            .Select(l => new
            {
                visible   = l.IsVisible,
                opacity   = l.Opacity,
                blendMode = l.BlendMode.ToString().ToLowerInvariant(),
                objects   = l.Objects.OrderBy(o => o.ZOrder).Select(o => (object)SerializeObject(o)).ToArray()
            })
            .ToArray();

        // Respect the banner's actual aspect ratio: scale to fit within 100×200 while preserving proportions
        var aspect = (double)banner.Width / Math.Max(banner.Height, 1);
        int thumbW, thumbH;
        if (aspect >= 1.0) { thumbW = Math.Min(100, banner.Width); thumbH = (int)(thumbW / aspect); }
        else               { thumbH = Math.Min(200, banner.Height); thumbW = (int)(thumbH * aspect); }
        // Catches portrait shapes whose width overflows. For example, 900x1000 gives 180x200 at
        // first, then 100x111 after this check.
        if (thumbW > 100) { thumbW = 100; thumbH = (int)(thumbW / aspect); }
        if (thumbH > 200) { thumbH = 200; thumbW = (int)(thumbH * aspect); }
        // Extreme ratios can truncate to zero, for example 10000x10 gives 100x0, so both sides are
        // raised to at least 1.
        thumbW = Math.Max(thumbW, 1);
        thumbH = Math.Max(thumbH, 1);

        // JS renders the layers onto a thumbnail of the computed size and returns a data URL,
        // which is stored on the banner for display.
        banner.ThumbnailDataUrl = await js.InvokeAsync<string>(
            "renderBannerThumbnail",
            _canvasRef, layerData,
            banner.Width, banner.Height, thumbW, thumbH, banner.BackgroundColor);
    }

    private async Task SwitchBanner(int index, bool force = false)
    {
        // An out-of-range index is ignored. The already-active index is ignored unless force is
        // set, which RemoveBanner uses.
        if (_bannerTemplate is null || index < 0 || index >= _bannerTemplate.Banners.Count)
            return;
        if (index == _bannerTemplate.ActiveBannerIndex && !force) return;

        // Update thumbnail for the banner we're leaving
        await UpdateActiveBannerThumbnail();

        // Save current tab state
        var currentTab = _tabs.FirstOrDefault(t => t.Id == _activeTabId);
        if (currentTab is not null) SaveTabState(currentTab);

        // Switch active banner
        _bannerTemplate.ActiveBannerIndex = index;
        var newBanner = _bannerTemplate.Banners[index];

        // Auto-detach the banner we're switching to when Sync Editing is off
        if (!_bannerTemplate.SyncEditing)
        {
            // With sync editing off, every still-linked layer ref of the target banner gets its
            // own clone of the shared asset's layer, so edits stay local to that banner. A ref
            // whose asset is not found stays linked.
            foreach (var layerRef in newBanner.LayerRefs.Where(r => !r.IsDetached))
            {
                var asset = _bannerTemplate.SharedAssets.FirstOrDefault(a => a.Id == layerRef.SharedAssetId);
                if (asset is not null)
                {
                    layerRef.IsDetached = true;
                    layerRef.DetachedLayer = CloneLayer(asset.Layer);
                }
            }
        }

        ClearHideExtrasIfNeeded(null);

        RebuildBannerDocument(newBanner);
        _selectedObject = null;
        // Each switch starts an empty history, and the tab picks up this stack at its next
        // SaveTabState.
        _undoRedo = new UndoRedoStack(); // Fresh undo stack per banner

        // Re-render
        if (_jsInitialized)
        {
            var js = await GetJsModule();
            await js.InvokeVoidAsync("resize", _canvasRef, _overlayCanvasRef,
                (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);
            // Preset layers are sent to JS after the resize and before the redraw.
            await SyncAllPresetLayersToJs();
            await RenderCanvas();
        }

        StateHasChanged();
    }

    private async Task AddBannerFromPreset(BannerFormatPreset preset)
    {
        if (_bannerTemplate is null) return;
        _showBannerPresetPicker = false;

        // A new banner gets one linked ref per shared asset, with ZOrder following asset order.
        // Switching to it afterwards also detaches those refs when sync editing is off.
        var banner = new BannerFormat
        {
            Name = preset.Name,
            Width = preset.Width,
            Height = preset.Height,
            Category = preset.Category
        };

        // Add layer refs for all shared assets
        for (int i = 0; i < _bannerTemplate.SharedAssets.Count; i++)
        {
            banner.LayerRefs.Add(new BannerLayerRef
            {
                SharedAssetId = _bannerTemplate.SharedAssets[i].Id,
                ZOrder = i
            });
        }

        _bannerTemplate.Banners.Add(banner);
        await SwitchBanner(_bannerTemplate.Banners.Count - 1);
    }

    private async Task AddCustomBanner()
    {
        if (_bannerTemplate is null) return;
        _showBannerPresetPicker = false;

        // Same as adding from a preset, but with a fixed 800x600 size in the Custom category.
        var banner = new BannerFormat
        {
            Name = "Custom",
            Width = 800,
            Height = 600,
            Category = BannerCategory.Custom
        };

        for (int i = 0; i < _bannerTemplate.SharedAssets.Count; i++)
        {
            banner.LayerRefs.Add(new BannerLayerRef
            {
                SharedAssetId = _bannerTemplate.SharedAssets[i].Id,
                ZOrder = i
            });
        }

        _bannerTemplate.Banners.Add(banner);
        await SwitchBanner(_bannerTemplate.Banners.Count - 1);
    }

    private async Task DuplicateBanner(int index)
    {
        if (_bannerTemplate is null || index < 0 || index >= _bannerTemplate.Banners.Count) return;

        var source = _bannerTemplate.Banners[index];
        // Each layer ref is copied field by field, and detached layers are cloned so the copy's
        // edits do not reach the source. Linked refs still point at the same shared assets. The
        // copy is inserted right after the source and made active.
        var copy = new BannerFormat
        {
            Name = source.Name + " (copy)",
            Width = source.Width,
            Height = source.Height,
            Category = source.Category,
            BackgroundColor = source.BackgroundColor,
            LayerRefs = source.LayerRefs.Select(r => new BannerLayerRef
            {
                SharedAssetId = r.SharedAssetId,
                ZOrder = r.ZOrder,
                IsDetached = r.IsDetached,
                OverrideX = r.OverrideX,
                OverrideY = r.OverrideY,
                OverrideWidth = r.OverrideWidth,
                OverrideHeight = r.OverrideHeight,
                OverrideOpacity = r.OverrideOpacity,
                OverrideVisible = r.OverrideVisible,
                DetachedLayer = r.DetachedLayer is not null ? CloneLayer(r.DetachedLayer) : null
            }).ToList()
        };

        _bannerTemplate.Banners.Insert(index + 1, copy);
        await SwitchBanner(index + 1);
    }

    private async Task RemoveBanner(int index)
    {
        // At least one banner always remains.
        if (_bannerTemplate is null || _bannerTemplate.Banners.Count <= 1) return;

        _bannerTemplate.Banners.RemoveAt(index);

        // Adjust active index: a banner removed before the active one shifts it down by one
        if (index < _bannerTemplate.ActiveBannerIndex)
            _bannerTemplate.ActiveBannerIndex--;
        // If the removed banner was the last one and was active, for example index 2 of 3, the
        // index is clamped to the new last slot, 1.
        if (_bannerTemplate.ActiveBannerIndex >= _bannerTemplate.Banners.Count)
            _bannerTemplate.ActiveBannerIndex = _bannerTemplate.Banners.Count - 1;

        // The index can stay the same while the banner at it changed, so the document is rebuilt
        // even then.
        await SwitchBanner(_bannerTemplate.ActiveBannerIndex, force: true);
    }

    /// <summary>
    /// Turning sync off detaches the active banner's linked layers. Turning it on relinks all of
    /// its detached layers and drops their local copies, so edits made while detached are
    /// discarded. Other banners are not changed here; they are detached when switched to.
    /// </summary>
    private void ToggleSyncEditing()
    {
        if (_bannerTemplate is null) return;

        var wasSync = _bannerTemplate.SyncEditing;
        _bannerTemplate.SyncEditing = !_bannerTemplate.SyncEditing;

        if (wasSync && !_bannerTemplate.SyncEditing)
            AutoDetachCurrentBanner();
        else if (!wasSync && _bannerTemplate.SyncEditing)
            AutoReattachCurrentBanner();

        StateHasChanged();
    }

    private void AutoDetachCurrentBanner()
    {
        if (_bannerTemplate is null) return;
        // With no active banner there is nothing to detach.
        var banner = _bannerTemplate.ActiveBanner;
        if (banner is null) return;

        foreach (var layerRef in banner.LayerRefs.Where(r => !r.IsDetached))
        {
            var asset = _bannerTemplate.SharedAssets.FirstOrDefault(a => a.Id == layerRef.SharedAssetId);
            if (asset is not null)
            {
                layerRef.IsDetached = true;
                layerRef.DetachedLayer = CloneLayer(asset.Layer);
            }
        }
        // Rebuild document so UI reflects the detached state
        RebuildBannerDocument(banner);
    }

    private void AutoReattachCurrentBanner()
    {
        if (_bannerTemplate is null) return;
        var banner = _bannerTemplate.ActiveBanner;
        if (banner is null) return;

        // Only the active banner is relinked; the shared asset's layer is used again once the
        // document is rebuilt.
        foreach (var layerRef in banner.LayerRefs.Where(r => r.IsDetached))
        {
            layerRef.IsDetached = false;
            layerRef.DetachedLayer = null;
        }
        RebuildBannerDocument(banner);
    }

    private void CommitBannerRename(BannerFormat banner, ChangeEventArgs e)
    {
        // Empty or whitespace input keeps the old name, and editing ends either way.
        var name = e.Value?.ToString()?.Trim();
        if (!string.IsNullOrEmpty(name))
            banner.Name = name;
        _editingBannerId = null;
    }

    private void OnBannerRenameKey(KeyboardEventArgs e)
    {
        // Escape cancels editing without renaming; other keys are ignored here.
        if (e.Key == "Escape")
            _editingBannerId = null;
    }
}
