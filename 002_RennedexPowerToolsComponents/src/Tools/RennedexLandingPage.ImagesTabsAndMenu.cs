using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
{
    private async Task OnImageUrlChanged(LandingPageSubComponent img, string url)
    {
        var field = img.Fields.FirstOrDefault(f => f.Key == "src");
        if (field == null) return;
        // Gate the "URL changed" path on whether the current Image Editor holds an .isai source.
        // If it does, the new on-disk raster no longer matches the project; prompt before
        // discarding. Decline => keep the old URL.
        if (!await ConfirmDiscardIsaiSourceAsync(img, "src", url)) return;
        OnFieldChanged(field, url);
        await DetectImageDimensionsAsync(img, url);
    }

    private LandingPageImageSettings GetOrCreateImageSettings(string entityId, string fieldKey)
    {
        foreach (var sec in _doc.Sections)
        {
            if (sec.Id == entityId)
            {
                if (sec.ImageSettings == null) sec.ImageSettings = new();
                if (!sec.ImageSettings.TryGetValue(fieldKey, out var s))
                {
                    s = new();
                    sec.ImageSettings[fieldKey] = s;
                }
                return s;
            }
            foreach (var sub in sec.SubComponents)
            {
                if (sub.Id == entityId)
                {
                    if (sub.ImageSettings == null) sub.ImageSettings = new();
                    if (!sub.ImageSettings.TryGetValue(fieldKey, out var s))
                    {
                        s = new();
                        sub.ImageSettings[fieldKey] = s;
                    }
                    return s;
                }
            }
        }
        return new LandingPageImageSettings(); // fallback (shouldn't normally happen)
    }

    private string? GetFieldValue(string entityId, string fieldKey)
    {
        foreach (var sec in _doc.Sections)
        {
            if (sec.Id == entityId)
                return sec.Fields.FirstOrDefault(f => f.Key == fieldKey)?.Value;
            foreach (var sub in sec.SubComponents)
                if (sub.Id == entityId)
                    return sub.Fields.FirstOrDefault(f => f.Key == fieldKey)?.Value;
        }
        return null;
    }

    /// <summary>
    /// Prompt the user before discarding an editable <c>.isai</c> source because something
    /// just changed the visible image URL (manual URL edit, picking a library image, loading
    /// a different image, etc.). Returns true to proceed (and clears <see cref="LandingPageImageSettings.IsaiSource"/>),
    /// false to cancel the change.
    ///
    /// No-op when the entity has no isai editable, or when JS prompts can't run.
    /// </summary>
    private async Task<bool> ConfirmDiscardIsaiSourceAsync(object owner, string fieldKey, string newUrl)
    {
        var entityId = ResolveEntityId(owner);
        if (entityId == null) return true;

        var current = GetOrCreateImageSettings(entityId, fieldKey);
        if (current.IsaiSource == null || current.IsaiSource.Length == 0) return true;
        if (_jsModule == null) return true; // can't prompt — silently allow

        try
        {
            var ok = await _jsModule.InvokeAsync<bool>("confirmDialog",
                "Editing the URL discards the editable .isai source for this image. Continue?");
            if (ok) current.IsaiSource = null;
            return ok;
        }
        catch
        {
            return true;
        }
    }

    private static string? ResolveEntityId(object owner) => owner switch
    {
        LandingPageSection sec => sec.Id,
        LandingPageSubComponent sub => sub.Id,
        _ => null,
    };

    // ---- Image editor popup plumbing (parent-owned, sibling to the library) ----
    private Task OpenImageEditorFor(object owner, string fieldKey)
    {
        var entityId = ResolveEntityId(owner);
        return entityId == null ? Task.CompletedTask : OpenImageEditorForEntity(entityId, fieldKey);
    }

    private async Task OpenImageEditorForEntity(string entityId, string fieldKey)
    {
        if (_showImageEditorPopup) return;
        _imageEditorEntityId = entityId;
        _imageEditorFieldKey = fieldKey;
        _imageEditorPreloadIsai = null;
        _imageEditorPreloadRaster = null;
        _imageEditorPreloadMime = "image/png";

        var settings = GetOrCreateImageSettings(entityId, fieldKey);
        var url = GetFieldValue(entityId, fieldKey);

        // Prefer an existing editable .isai over re-rendering a raster — it lets the
        // user keep editing the original layered source.
        var isai = settings.IsaiSource;
        if (isai != null && isai.Length > 0)
        {
            _imageEditorPreloadIsai = settings.IsaiSource;
        }
        else if (!string.IsNullOrWhiteSpace(url))
        {
            if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                // Decode data: URLs on the .NET side, keeping the MIME type as a hint.
                var (bytes, mime) = DecodeDataUrl(url);
                _imageEditorPreloadRaster = bytes;
                _imageEditorPreloadMime = mime;
            }
            else if (_jsModule != null)
            {
                try
                {
                    // JS fetches the URL and hands back the bytes together with their MIME type.
                    var fetched = await _jsModule.InvokeAsync<FetchedImage>("fetchUrlAsBytes", url);
                    _imageEditorPreloadRaster = fetched?.Bytes;
                    _imageEditorPreloadMime = fetched?.Mime ?? "image/png";
                }
                catch
                {
                    // Bridge couldn't fetch (CORS / network). Open empty canvas; user can still
                    // import a local file or pick another library image.
                    if (_jsModule != null)
                        await _jsModule.InvokeVoidAsync("showAlert",
                            "Could not fetch the current image (CORS or network). Opening editor empty.");
                }
            }
        }

        _showImageEditorPopup = true;
        StateHasChanged();
    }

    private static (byte[] Bytes, string Mime) DecodeDataUrl(string dataUrl)
    {
        // data:[<mime>][;<param>...][;base64],<payload>
        var comma = dataUrl.IndexOf(',');
        if (comma < 0) return (Array.Empty<byte>(), "image/png");
        var header = dataUrl[5..comma];
        var mime = "image/png";
        bool isBase64 = false;
        foreach (var part in header.Split(';'))
        {
            if (part == "base64") isBase64 = true;
            else if (part.Contains('/')) mime = part;
        }
        var payload = dataUrl[(comma + 1)..];
        try
        {
            if (isBase64) return (Convert.FromBase64String(payload), mime);
            return (System.Text.Encoding.UTF8.GetBytes(Uri.UnescapeDataString(payload)), mime);
        }
        catch
        {
            return (Array.Empty<byte>(), mime);
        }
    }

    private async Task OnImageEditorHostSave(ImageEditorHostSaveResult r)
    {
        if (_imageEditorEntityId == null || _imageEditorFieldKey == null) return;

        // Guardrails: refuse > 25 MB, warn > 8 MB. Source size matters most since it travels
        // with the project; the raster is a derived projection so it doesn't count separately.
        if (r.IsaiData.Length > IsaiHardLimitBytes)
        {
            if (_jsModule != null)
                await _jsModule.InvokeVoidAsync("showAlert",
                    $"Image source is {r.IsaiData.Length / (1024 * 1024)} MB — over the 25 MB limit. " +
                    "Use Export As inside the editor and reference the result by URL instead.");
            return;
        }
        if (r.IsaiData.Length > IsaiSoftWarnBytes && _jsModule != null)
        {
            await _jsModule.InvokeVoidAsync("showAlert",
                $"Heads up: this image source is {r.IsaiData.Length / (1024 * 1024)} MB. " +
                "It will be embedded inside the .isal page and increase its size accordingly.");
        }

        var entityId = _imageEditorEntityId;
        var fieldKey = _imageEditorFieldKey;
        var rasterDataUrl = "data:" + r.RasterMimeType + ";base64," + Convert.ToBase64String(r.RasterData);

        var oldSettings = GetOrCreateImageSettings(entityId, fieldKey).Clone();
        var newSettings = oldSettings.Clone();
        newSettings.IsaiSource = r.IsaiData;

        var oldUrl = GetFieldValue(entityId, fieldKey) ?? "";
        var label = FindFieldLabel(entityId, fieldKey) ?? "Image";

        var fieldCmd = new LpChangeFieldValueCommand(entityId, fieldKey, label, oldUrl, rasterDataUrl);
        var settingsCmd = new LpChangeImageSettingsCommand(entityId, fieldKey, oldSettings, newSettings);
        var compound = new LpCompositeCommand("Edit image",
            new List<ILandingPageCommand> { fieldCmd, settingsCmd },
            "LandingPage_Hist_EditImage", null);
        _undoRedo.Execute(compound, _doc);

        // Image sub-components take over the editor's artboard size.
        var imgSub = _doc.Sections
            .SelectMany(s => s.SubComponents)
            .FirstOrDefault(c => c.Id == entityId);
        if (imgSub != null && imgSub.SubComponentType == "Image")
        {
            imgSub.ImageWidthPx = r.Width;
            imgSub.ImageHeightPx = r.Height;
        }

        CloseImageEditorPopup();
        NotifyDocumentChanged();
    }

    private string? FindFieldLabel(string entityId, string fieldKey)
    {
        foreach (var sec in _doc.Sections)
        {
            if (sec.Id == entityId)
                return sec.Fields.FirstOrDefault(f => f.Key == fieldKey)?.Label;
            foreach (var sub in sec.SubComponents)
                if (sub.Id == entityId)
                    return sub.Fields.FirstOrDefault(f => f.Key == fieldKey)?.Label;
        }
        return null;
    }

    private void CloseImageEditorPopup()
    {
        _showImageEditorPopup = false;
        _imageEditorEntityId = null;
        _imageEditorFieldKey = null;
        _imageEditorPreloadIsai = null;
        _imageEditorPreloadRaster = null;
        _imageEditorPreloadMime = "image/png";
        StateHasChanged();
    }

    private async Task DetectImageDimensionsAsync(LandingPageSubComponent img, string url)
    {
        if (_jsModule == null || string.IsNullOrWhiteSpace(url)) return;
        if (img.ImageWidthPx > 0 && img.ImageHeightPx > 0) return; // already set, don't override user choice
        try
        {
            var dims = await _jsModule.InvokeAsync<ImageDimensions>("getImageNaturalDimensions", url);
            if (dims == null || dims.Width <= 0 || dims.Height <= 0) return;

            var w = dims.Width;
            var h = dims.Height;
            if (w > AutoDetectedImageMaxWidthPx)
            {
                var ratio = (double)dims.Height / dims.Width;
                w = AutoDetectedImageMaxWidthPx;
                h = Math.Max(1, (int)Math.Round(w * ratio));
            }

            // Apply per-field: only set width if unset, only set height if unset.
            // Never override a value the user has already typed in.
            bool changed = false;
            if (img.ImageWidthPx == 0) { img.ImageWidthPx = w; changed = true; }
            if (img.ImageHeightPx == 0) { img.ImageHeightPx = h; changed = true; }

            if (changed)
            {
                NotifyDocumentChanged();
                StateHasChanged();
            }
        }
        catch
        {
            // Auto-detection is best-effort: invalid/broken URLs, CORS blocks,
            // network failures. None of these should bubble up.
        }
    }

    private void OpenImageLibrary(string target, Action<string> callback)
    {
        _imageLibraryTarget = target;
        _imageLibraryCallback = callback;
        _showImageLibraryPicker = true;
    }

    private void OnImageLibraryChosen(ImageLibrarySelection selection)
    {
        _showImageLibraryPicker = false;
        // Single mode returns at most one item.
        if (selection.SelectedItems.Count > 0 && _imageLibraryCallback != null)
        {
            _imageLibraryCallback(selection.SelectedItems[0].Url);
        }
        _imageLibraryCallback = null;
        _imageLibraryTarget = null;
        StateHasChanged();
    }

    private void OnImageLibraryChosenMulti(ImageLibrarySelection selection)
    {
        _showImageLibraryPicker = false;

        if (_selectedSection?.SectionType == LandingPageSectionType.Carousel)
        {
            foreach (var item in selection.SelectedItems)
            {
                var newItem = LandingPageTemplates.CreateCarouselItem(
                    _selectedSection.SubComponents.Count,
                    item.Url,
                    item.Name ?? "",
                    "");
                _selectedSection.SubComponents.Add(newItem);
            }
            NotifyDocumentChanged();
        }

        _imageLibraryCallback = null;
        _imageLibraryTarget = null;
        StateHasChanged();
    }

    private void BuildTabsFromProject(LandingPageProject project)
    {
        _project = project;
        _tabs.Clear();

        var pages = project.Pages.Count > 0 ? project.Pages : new List<LandingPageDocument> { new LandingPageDocument() };

        foreach (var doc in pages)
        {
            foreach (var sec in doc.Sections)
                LandingPageTemplates.MigrateFlatFieldsToSubComponents(sec);
            // Make sure the scripts block exists and top JS has a generated default
            // so users can always open Advanced → Top JS and see something.
            doc.Scripts ??= new LandingPageScriptConfig();
            if (string.IsNullOrWhiteSpace(doc.Scripts.TopJs))
                doc.Scripts.TopJs = LandingPageScriptConfig.BuildDefaultTopJs();
            _tabs.Add(new LandingPageTab
            {
                Document = doc,
                ActiveContentTheme = !string.IsNullOrEmpty(doc.ContentThemeId) ? doc.ContentThemeId : ContentTheme,
            });
        }

        _activeTabId = _tabs[0].Id;
        RestoreTabState();
    }

    private LandingPageProject BuildProjectFromTabs()
    {
        // The pages are the tabs' own documents. No SaveTabState here: it records a pending field
        // edit, and this runs on every keystroke, which would make each one its own undo step.
        _project.Pages = _tabs.Select(t => t.Document).ToList();
        return _project;
    }

    private void SaveTabState()
    {
        FlushPendingFieldCommand();
        var tab = _tabs.FirstOrDefault(t => t.Id == _activeTabId);
        if (tab == null) return;

        tab.SelectedSectionId = _selectedSectionId;
        tab.SelectedComponentId = _selectedComponentId;
        tab.PropsTab = _propsTab;
        tab.LeftPanelCollapsed = _leftPanelCollapsed;
        tab.ShowHistory = _showHistory;
        tab.ActiveContentTheme = _activeContentTheme;
        tab.ContentThemeCss = _contentThemeCss;
        tab.ExpandedSections = new HashSet<string>(_expandedSections);
        tab.PendingFieldCommand = _pendingFieldCommand;
    }

    private void RestoreTabState()
    {
        var tab = _tabs.FirstOrDefault(t => t.Id == _activeTabId);
        if (tab == null) return;

        _doc = tab.Document;
        _undoRedo = tab.UndoRedo;
        _selectedSectionId = tab.SelectedSectionId;
        _selectedSection = _doc.Sections.FirstOrDefault(s => s.Id == _selectedSectionId);
        _selectedComponentId = tab.SelectedComponentId;
        _propsTab = tab.PropsTab;
        _leftPanelCollapsed = tab.LeftPanelCollapsed;
        _showHistory = tab.ShowHistory;
        _activeContentTheme = tab.ActiveContentTheme;
        _contentThemeCss = tab.ContentThemeCss;
        _expandedSections.Clear();
        foreach (var s in tab.ExpandedSections) _expandedSections.Add(s);
        _pendingFieldCommand = tab.PendingFieldCommand;

        // A tab that has not built its theme CSS yet (opened from a file, new or duplicated) builds it
        // now, from the theme its page was saved or created with.
        if (string.IsNullOrEmpty(_contentThemeCss))
        {
            if (!string.IsNullOrEmpty(_doc.ContentThemeId)) _activeContentTheme = _doc.ContentThemeId;
            RebuildContentThemeCss();
        }
    }

    private void BeginTabRename(LandingPageTab tab)
    {
        _editingTabIdValue = tab.Id;
        _renameDraft = tab.Document.Metadata.Title;
        _focusRenameInputOnNextRender = true;
        StateHasChanged();
    }

    private void CommitTabRename(LandingPageTab tab)
    {
        var newTitle = _renameDraft.Trim();
        if (!string.IsNullOrEmpty(newTitle))
        {
            tab.Document.Metadata.Title = newTitle;
            // Bootstrap a slug if the page never had one — keeps "dirty title without slug"
            // from slipping through silently. Users can still edit the slug independently
            // in the Links popup.
            if (string.IsNullOrWhiteSpace(tab.Document.Metadata.Slug))
                tab.Document.Metadata.Slug = SlugifyTitle(newTitle, tab.Document.Id);
        }
        _editingTabIdValue = null;
        NotifyDocumentChanged();
    }

    private string SlugifyTitle(string title, string fallbackId)
    {
        // ASCII-only slug: letters/digits kept (lowercased), whitespace + underscore + hyphen
        // collapse to a single hyphen, anything else is dropped. Trim leading/trailing
        // hyphens so "  Hello World  " becomes "hello-world", not "-hello-world-".
        var sb = new System.Text.StringBuilder();
        foreach (var c in title.ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(c))
                sb.Append(c);
            else if (c == ' ' || c == '-' || c == '_')
            {
                // Avoid stacking consecutive hyphens from runs like "foo  bar".
                if (sb.Length > 0 && sb[sb.Length - 1] != '-')
                    sb.Append('-');
            }
        }
        var slug = sb.ToString().Trim('-');

        // Collapse runs the user could accidentally produce internally too, e.g. "Hi: World"
        // → after the colon we shouldn't have "--" leaking through.
        while (slug.Contains("--", StringComparison.Ordinal))
            slug = slug.Replace("--", "-", StringComparison.Ordinal);

        // Pathological titles that round-trip to empty (e.g. "!!!" or all-CJK) get the start
        // of the doc id so the rename still persists *something* the user can see and edit later.
        if (string.IsNullOrWhiteSpace(slug))
            slug = "page-" + fallbackId.Substring(0, Math.Min(6, fallbackId.Length));

        var baseSlug = slug;
        int suffix = 2;
        while (_tabs.Any(t => t.Document.Id != fallbackId && (t.Document.Metadata.Slug ?? "") == slug))
            slug = $"{baseSlug}-{suffix++}";
        return slug;
    }

    private IEnumerable<LandingPageTab> LinkablePages()
    {
        foreach (var t in _tabs)
        {
            if (t.Id == _activeTabId) continue; // can't jump to self — viewer URLs would still work but the local tab list can't see it
            if (string.IsNullOrWhiteSpace(t.Document.Metadata.Slug))
                t.Document.Metadata.Slug = SlugifyTitle(t.Document.Metadata.Title ?? "page", t.Document.Id);
            yield return t;
        }
    }

    private string LinkPageDisplayLabel(string slug)
    {
        var page = LinkablePages().FirstOrDefault(p => (p.Document.Metadata.Slug ?? "") == slug);
        if (page == null) return slug;
        var title = string.IsNullOrWhiteSpace(page.Document.Metadata.Title) ? L("LandingPage_UntitledPage", "Untitled Page") : page.Document.Metadata.Title;
        return page.Document.Behavior == LandingPageBehavior.Popup
            ? $"{title} (popup)"
            : title;
    }

    // Menu dropdown helpers.

    private static string LayoutToLabel(LandingPageLayout l) => l switch
    {
        LandingPageLayout.LeftMenu => "Left menu",
        LandingPageLayout.TopMenu => "Top menu",
        _ => "None",
    };

    private static LandingPageLayout LabelToLayout(string label) => label switch
    {
        "Left menu" => LandingPageLayout.LeftMenu,
        "Top menu" => LandingPageLayout.TopMenu,
        _ => LandingPageLayout.None,
    };

    private static string MobileModeToLabel(MenuMobileMode m) => m switch
    {
        MenuMobileMode.BottomBar => "Bottom bar (icons)",
        _ => "Hamburger (top bar)",
    };

    private static MenuMobileMode LabelToMobileMode(string label) => label switch
    {
        "Bottom bar (icons)" => MenuMobileMode.BottomBar,
        _ => MenuMobileMode.Hamburger,
    };

    private static string MenuLinkTypeToLabel(MenuLinkType t) => t switch
    {
        MenuLinkType.External => "External URL",
        MenuLinkType.JavaScript => "JavaScript",
        MenuLinkType.Page => "Page",
        _ => "Anchor",
    };

    private static MenuLinkType LabelToMenuLinkType(string label) => label switch
    {
        "External URL" => MenuLinkType.External,
        "JavaScript" => MenuLinkType.JavaScript,
        "Page" => MenuLinkType.Page,
        _ => MenuLinkType.Anchor,
    };

    // Turn a menu item into the href the browser uses for the anchor tag. The anchor case
    // prepends "#" if missing, so the user can type either "projects" or "#projects".
    private string ResolveMenuItemHref(LandingPageMenuItem item)
    {
        var target = (item.LinkTarget ?? "").Trim();
        switch (item.LinkType)
        {
            case MenuLinkType.Anchor:
                return string.IsNullOrEmpty(target) ? "#" : (target.StartsWith('#') ? target : "#" + target);
            case MenuLinkType.External:
                return string.IsNullOrEmpty(target) ? "#" : target;
            case MenuLinkType.Page:
                // Popup-only target: the actual top-level anchor mustn't navigate (that would
                // tear the document apart). OnMenuItemClicked opens the popup instead.
                if (FindPopupTargetDoc(target) != null) return "javascript:void(0)";
                return ResolvePageLink(target);
            case MenuLinkType.JavaScript:
                return "javascript:void(0)"; // anchor never fires navigation
            default:
                return "#";
        }
    }

    // True when this item's target page is flagged Popup only — clicks on such items
    // open the popup instead of real navigation.
    private bool MenuItemTargetsPopup(LandingPageMenuItem item)
    {
        return item.LinkType == MenuLinkType.Page
            && FindPopupTargetDoc((item.LinkTarget ?? "").Trim()) != null;
    }

    // Toggles the hamburger/bottom-bar nav.
    private void ToggleMobileNav()
    {
        _mobileNavOpen = !_mobileNavOpen;
    }

    // True when the link's default browser navigation must be suppressed: anchors,
    // JavaScript items, popup targets, and every link while editing.
    private bool MenuLinkPreventsDefault(LandingPageMenuItem item)
    {
        if (item.LinkType == MenuLinkType.Anchor) return true;
        if (item.LinkType == MenuLinkType.JavaScript) return true;
        if (MenuItemTargetsPopup(item)) return true;
        return Mode == LandingPageMode.Edit; // Page/External in edit mode
    }

    private bool MenuLinkOpensExternally(LandingPageMenuItem item)
    {
        return Mode == LandingPageMode.ViewLive
            && (item.LinkType == MenuLinkType.External || item.LinkType == MenuLinkType.Page);
    }

    // Called on every nav-menu link click regardless of Mode. Three jobs, in order:
    //   1. Close the mobile nav overlay so picking a page doesn't leave the menu open.
    //   2. If the target is a popup-only page, open the popup on top of this page — the
    //      nav click becomes an "open popup" action regardless of whether the current
    //      surface is Edit or ViewLive.
    //   3. Execute JavaScript-type menu items via JS interop. Edit mode skips this so the
    //      author can click through JS-bearing nav items without running them.
    private async Task OnMenuItemClicked(LandingPageMenuItem item)
    {
        _mobileNavOpen = false;

        var target = (item.LinkTarget ?? "").Trim();

        // Popup-target case: only Page-type items can resolve to a popup doc.
        if (item.LinkType == MenuLinkType.Page)
        {
            var popupDoc = FindPopupTargetDoc(target);
            if (popupDoc != null)
            {
                OpenPopupPreview(popupDoc);
                return;
            }
        }

        // Edit mode: click does nothing else — JS isn't executed on author preview.
        if (Mode == LandingPageMode.Edit) return;

        if (item.LinkType == MenuLinkType.JavaScript && !string.IsNullOrWhiteSpace(target))
        {
            try { await JS.InvokeVoidAsync("eval", target); }
            catch { /* menu click never throws out */ }
        }
    }

    // Pull each item in sort-order. The collection itself is unsorted — user can reorder
    // via the arrow buttons — so the renderer sorts at paint time.
    private IEnumerable<LandingPageMenuItem> OrderedMenuItems() =>
        EffectiveMenu().Items.OrderBy(i => i.Order);

    // Does this page have a visible menu impacting its layout?
    private bool MenuIsVisible => EffectiveMenu().Layout != LandingPageLayout.None;

    // Resolve which menu config is effective for the currently-displayed document:
    //
    //   1. No source set, or the source is this page itself → own config.
    //   2. The source page no longer exists in the project → own config.
    //   3. The source page points back at this page (a cycle) → own config.
    //   4. Otherwise → the source page's config.
    private LandingPageMenuConfig EffectiveMenu()
    {
        var srcId = _doc.Menu.MenuSourcePageId;
        if (string.IsNullOrWhiteSpace(srcId))
            return _doc.Menu;
        // Self-claim — doc already authoritative.
        if (srcId == _doc.Id)
            return _doc.Menu;
        var sourceTab = _tabs.FirstOrDefault(t => t.Document.Id == srcId);
        if (sourceTab == null)
        {
            // Stale borrow — referenced page no longer exists.
            return _doc.Menu;
        }
        // Cycle: the source borrows from us, so neither side can win.
        if (sourceTab.Document.Menu.MenuSourcePageId == _doc.Id)
            return _doc.Menu;
        return sourceTab.Document.Menu;
    }

    // True when there's at least one eligible page (= not current, a real page rather than
    // a popup, with its own visible menu that isn't itself borrowed) to inherit the menu
    // from. Gates the "Use menu from" card so it only shows when there's something
    // sensible to pick.
    private bool HasMenuSourceCandidates =>
        _tabs.Any(t => t.Document.Id != _doc.Id
            && t.Document.Behavior == LandingPageBehavior.Page
            && t.Document.Menu.Layout != LandingPageLayout.None
            && string.IsNullOrWhiteSpace(t.Document.Menu.MenuSourcePageId));

    private IEnumerable<LandingPageTab> MenuSourceCandidateTabs() =>
        _tabs.Where(t => t.Document.Id != _doc.Id
            && t.Document.Behavior == LandingPageBehavior.Page
            && t.Document.Menu.Layout != LandingPageLayout.None
            && string.IsNullOrWhiteSpace(t.Document.Menu.MenuSourcePageId));

    private string MenuSourceLabel(LandingPageDocument doc)
    {
        var tab = _tabs.FirstOrDefault(t => t.Document.Id == doc.Id);
        var title = tab?.Document.Metadata.Title;
        return string.IsNullOrWhiteSpace(title) ? "(untitled page)" : title;
    }

    // Inline style for the nav container. All the per-menu colors / size / padding land
    // here so the SCSS stays structural and doesn't need a per-page rule.
    private string BuildMenuInlineStyle()
    {
        var m = EffectiveMenu();
        var sb = new System.Text.StringBuilder();
        if (!string.IsNullOrWhiteSpace(m.BackgroundColor))
            sb.Append($"background-color:{m.BackgroundColor};");
        if (!string.IsNullOrWhiteSpace(m.FontColor))
            sb.Append($"color:{m.FontColor};");
        sb.Append($"font-size:{m.FontSizePx}px;");
        if (!string.IsNullOrWhiteSpace(m.FontStyle) && m.FontStyle != "normal")
            sb.Append($"font-style:{m.FontStyle};");
        sb.Append($"padding:{m.PaddingPx}px;");
        if (m.MarginPx != 0)
            sb.Append($"margin:{m.MarginPx}px;");
        if (m.Layout == LandingPageLayout.LeftMenu)
            sb.Append($"width:{m.WidthPx}px;flex-shrink:0;");
        if (m.Layout == LandingPageLayout.TopMenu)
            sb.Append($"height:{m.HeightPx}px;flex-shrink:0;");
        return sb.ToString();
    }

    // Active-highlight match: compares the menu item's LinkTarget against the
    // current document's slug (case-insensitive — slugs are hyphenated lowercase but we
    // still don't want "Home" to mismatch "home"). External / JavaScript items never
    // match, so they never gain the active-accent styling.
    private bool IsMenuItemActive(LandingPageMenuItem item)
    {
        // Flag gates the whole feature — authors who don't want a tracking indicator can
        // turn it off and the renderer skips here regardless of whether the current page
        // is actually in the menu.
        if (!EffectiveMenu().ActiveHighlightEnabled) return false;
        if (item.LinkType != MenuLinkType.Page) return false;
        var current = (_doc.Metadata.Slug ?? "").Trim().Trim('/');
        var target = (item.LinkTarget ?? "").Trim().Trim('/');
        return !string.IsNullOrEmpty(current)
            && string.Equals(current, target, StringComparison.OrdinalIgnoreCase);
    }
}
