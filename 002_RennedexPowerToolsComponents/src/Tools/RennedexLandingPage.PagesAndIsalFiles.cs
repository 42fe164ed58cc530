/*
 * Manages the page tabs and project files of a landing-page editor: duplicating a tab, creating or
 * overriding a page from an optional template and theme, applying multi-page templates, and
 * starting a blank project. Copies are made by a camelCase JSON round-trip and then given fresh
 * GUID ids, with sub-component parent links remapped so nesting survives. Code that adds a tab
 * calls SaveTabState before changing _tabs and _activeTabId, RestoreTabState afterwards, then
 * NotifyDocumentChanged. Projects are saved and loaded through IsalSerializer, and saves go to a
 * callback, a browser download through the JS module, or both. Popup pages are captured by
 * switching to each tab, waiting for the render and reading content through JS, then switching
 * back.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Its BaseUri is used both to resolve a relative seed URL and to decide whether the editor
    /// runs on the demo host.
    /// </summary>
    [Inject] NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// HttpClient is looked up at load time, so without a registered client the initial seed load
    /// is skipped rather than failing.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject]
    IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Inserts a copy right after its source tab and makes it active. An unknown id or a failed
    /// deserialization returns without any change.
    /// </summary>
    private void DuplicateTab(Guid tabId)
    {
        var source = _tabs.FirstOrDefault(t => t.Id == tabId);
        if (source == null) return;

        // Deep-clone via JSON round-trip to avoid mutating the original
        var jsonOpts = new System.Text.Json.JsonSerializerOptions
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
        };
        // The same options are used in both directions so property names match; only what the
        // serializer writes and reads back reaches the copy, and the source document is never
        // touched.
        var clonedDoc = System.Text.Json.JsonSerializer.Deserialize<LandingPageDocument>(
            System.Text.Json.JsonSerializer.Serialize(source.Document, jsonOpts), jsonOpts);
        if (clonedDoc == null) return;

        // Fresh IDs for the new document
        clonedDoc.Id = Guid.NewGuid().ToString("N");

        // New IDs for menu items
        foreach (var item in clonedDoc.Menu.Items)
            item.Id = Guid.NewGuid().ToString("N");

        // New IDs for every section and sub-component (with ancestry remapping)
        foreach (var section in clonedDoc.Sections)
        {
            section.Id = Guid.NewGuid().ToString("N");

            // All new ids are assigned before parents are remapped, because a child may come
            // before its parent in the list. A parent id not found in this section keeps its old
            // value.
            var subIdMap = new Dictionary<string, string>();
            foreach (var sc in section.SubComponents)
            {
                var newId = Guid.NewGuid().ToString("N");
                subIdMap[sc.Id] = newId;
                sc.Id = newId;
            }
            foreach (var sc in section.SubComponents)
            {
                if (sc.ParentSubComponentId != null && subIdMap.TryGetValue(sc.ParentSubComponentId, out var newParent))
                    sc.ParentSubComponentId = newParent;
            }
        }

        // Title & slug labelled as a copy
        var baseTitle = string.IsNullOrWhiteSpace(clonedDoc.Metadata.Title) ? L("LandingPage_UntitledPage", "Untitled Page") : clonedDoc.Metadata.Title;
        // The title always gets a copy suffix, while an empty slug stays empty rather than
        // becoming "-copy".
        clonedDoc.Metadata.Title = MakeUniqueDuplicateName(baseTitle);
        if (!string.IsNullOrWhiteSpace(clonedDoc.Metadata.Slug))
            clonedDoc.Metadata.Slug = MakeUniqueDuplicateSlug(clonedDoc.Metadata.Slug);

        var newTab = new LandingPageTab { Document = clonedDoc };
        // SaveTabState runs while _activeTabId still names the source tab, and RestoreTabState
        // only after it names the new tab.
        SaveTabState();
        var pos = _tabs.IndexOf(source) + 1;
        _tabs.Insert(pos, newTab);
        _activeTabId = newTab.Id;
        RestoreTabState();
        NotifyDocumentChanged();
    }

    private string MakeUniqueDuplicateName(string baseName)
    {
        // Titles of every tab, the source included, are compared case-insensitively, with null
        // titles as "". With "Home" and "Home (Copy)" open, "Home (Copy)" is taken and the loop
        // returns "Home (Copy 2)".
        var existing = _tabs.Select(t => t.Document.Metadata.Title ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidate = baseName + " (Copy)";
        if (!existing.Contains(candidate)) return candidate;
        for (int i = 2; i < 1000; i++)
        {
            candidate = $"{baseName} (Copy {i})";
            if (!existing.Contains(candidate)) return candidate;
        }
        // After the numbered tries 2 to 999 fail, six hex characters of a new GUID are used,
        // without a further clash check.
        return baseName + " (Copy " + Guid.NewGuid().ToString("N")[..6] + ")";
    }

    /// <summary>
    /// Slug version of the naming above: "pricing" becomes "pricing-copy", then "pricing-copy-2"
    /// and so on, compared case-insensitively.
    /// </summary>
    private string MakeUniqueDuplicateSlug(string baseSlug)
    {
        var existing = _tabs.Select(t => t.Document.Metadata.Slug ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidate = baseSlug + "-copy";
        if (!existing.Contains(candidate)) return candidate;
        for (int i = 2; i < 1000; i++)
        {
            candidate = $"{baseSlug}-copy-{i}";
            if (!existing.Contains(candidate)) return candidate;
        }
        return baseSlug + "-copy-" + Guid.NewGuid().ToString("N")[..6];
    }

    private void OpenNewPagePopup()
    {
        // Clearing both choices means the popup opens with no template and no theme selected.
        _newPageTemplateId = null;
        _newPageThemeId = null;
        _showNewPagePopup = true;
    }

    /// <summary>
    /// Appends a new tab at the end. A multi-page template replaces the whole project instead, and
    /// an unknown template id acts like no template, giving a blank document.
    /// </summary>
    private void CreateNewPageTab()
    {
        var template = _newPageTemplateId != null ? _templates.FirstOrDefault(t => t.Id == _newPageTemplateId) : null;
        if (template != null && template.IsMultiPage)
        {
            ApplyMultiPageTemplate(template);
            _showNewPagePopup = false;
            return;
        }

        var doc = new LandingPageDocument();
        if (template != null)
        {
            var jsonOpts = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
            // A template's Document takes precedence over its Sections. In the Document case only
            // the document id is refreshed; section and sub-component ids keep the template's
            // values, as they also do in the flat-section case.
            if (template.Document != null)
            {
                // Single-page template authored as a LandingPageDocument.
                var clonedDoc = JsonSerializer.Deserialize<LandingPageDocument>(
                    JsonSerializer.Serialize(template.Document, jsonOpts), jsonOpts);
                if (clonedDoc != null)
                {
                    clonedDoc.Id = Guid.NewGuid().ToString("N");
                    doc = clonedDoc;
                }
            }
            else
            {
                // Single-page template authored as a flat section list.
                var clonedSections = JsonSerializer.Deserialize<List<LandingPageSection>>(
                    JsonSerializer.Serialize(template.Sections, jsonOpts), jsonOpts);
                if (clonedSections != null)
                    doc.Sections.AddRange(clonedSections);

                // Inherit the behaviour the template was authored with.
                doc.Behavior = template.Behavior;
            }
            // The template name overrides any title carried in the template document; a blank name
            // leaves it.
            if (!string.IsNullOrWhiteSpace(template.Name))
                doc.Metadata.Title = template.Name;
        }
        // The theme choice applies whether or not a template was picked.
        if (_newPageThemeId != null)
            doc.ContentThemeId = _newPageThemeId;

        var tab = new LandingPageTab { Document = doc };
        SaveTabState();
        _tabs.Add(tab);
        _activeTabId = tab.Id;
        RestoreTabState();
        _showNewPagePopup = false;
        NotifyDocumentChanged();
    }

    /// <summary>
    /// Replaces the active page's sections through an undoable command. With a theme but no
    /// template only SelectContentTheme runs, and an unknown template id yields an empty section
    /// list, which clears the page.
    /// </summary>
    private void OverrideCurrentPage()
    {
        if (_newPageTemplateId != null)
        {
            var template = _templates.FirstOrDefault(t => t.Id == _newPageTemplateId);
            if (template != null && template.IsMultiPage)
            {
                // A multi-page template can't land on one tab; give it its own pages.
                ApplyMultiPageTemplate(template);
                _showNewPagePopup = false;
                return;
            }

            var newSections = new List<LandingPageSection>();
            if (template != null)
            {
                var jsonOpts = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                // Sections of a Document-form template are preferred over its flat Sections list;
                // a null result becomes an empty list.
                newSections = JsonSerializer.Deserialize<List<LandingPageSection>>(
                    JsonSerializer.Serialize(template.Document?.Sections ?? template.Sections, jsonOpts), jsonOpts) ?? new List<LandingPageSection>();
            }

            // The command is built against the current _doc and run through _undoRedo, so applying
            // the template can be undone.
            var templateCmd = new LpReplaceDocumentCommand("Apply template", _doc, newSections, _newPageTemplateId, null, null, "LandingPage_Hist_ApplyTemplate", null);
            _undoRedo.Execute(templateCmd, _doc);
        }
        if (_newPageThemeId != null)
            SelectContentTheme(_newPageThemeId);

        // Selection and expansion are cleared because they may name sections that no longer exist.
        _selectedSectionId = null;
        _selectedSection = null;
        _selectedComponentId = null;
        _expandedSections.Clear();
        _showNewPagePopup = false;
        NotifyDocumentChanged();
    }

    /// <summary>
    /// Applies a multi-page <see cref="LandingPageTemplate"/>: swaps the whole project
    /// for the template's page set (every page gets fresh IDs, and the menu source is
    /// remapped).
    /// </summary>
    private void ApplyMultiPageTemplate(LandingPageTemplate template)
    {
        var jsonOpts = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        // Pages are cloned from the template, so the template itself keeps its ids.
        var pages = JsonSerializer.Deserialize<List<LandingPageDocument>>(
            JsonSerializer.Serialize(template.Pages, jsonOpts), jsonOpts) ?? new List<LandingPageDocument>();

        // Fresh doc id + section/sub-component ids per page, remapping SC parent links.
        var docIdMap = new Dictionary<string, string>();
        foreach (var page in pages)
        {
            // docIdMap keeps old-to-new page ids for the menu-source pass below.
            var newDocId = Guid.NewGuid().ToString("N");
            docIdMap[page.Id] = newDocId;
            page.Id = newDocId;
            foreach (var section in page.Sections)
            {
                section.Id = Guid.NewGuid().ToString("N");
                var scIdMap = new Dictionary<string, string>();
                foreach (var sc in section.SubComponents)
                {
                    var newId = Guid.NewGuid().ToString("N");
                    scIdMap[sc.Id] = newId;
                    sc.Id = newId;
                }
                foreach (var sc in section.SubComponents)
                {
                    if (sc.ParentSubComponentId != null && scIdMap.TryGetValue(sc.ParentSubComponentId, out var newParent))
                        sc.ParentSubComponentId = newParent;
                }

                // Replace the template's default labels with the current language.
                TranslateNewSectionLabel(section);
                // Labels are translated after the ids are set, for every sub-component of the
                // section.
                foreach (var sc in section.SubComponents)
                    TranslateNewSubComponentLabel(sc);
            }
        }

        // Remap "this site's menu" source ids onto the new pages.
        foreach (var page in pages)
        {
            // This pass runs only after every page has a new id, so a menu source naming a later
            // page is remapped too; a blank source or one not among the template's pages is left
            // as is.
            var src = page.Menu.MenuSourcePageId;
            if (!string.IsNullOrEmpty(src) && docIdMap.TryGetValue(src, out var newSrc))
                page.Menu.MenuSourcePageId = newSrc;
        }

        var project = new LandingPageProject { Name = template.Name, Pages = pages };
        // Selection is cleared before the tabs are rebuilt from the new project.
        _selectedSectionId = null;
        _selectedSection = null;
        _selectedComponentId = null;
        _expandedSections.Clear();
        BuildTabsFromProject(project);
        NotifyDocumentChanged();
    }

    private void NewProject()
    {
        _showNewProjectConfirm = false;
        // A new project always starts with one blank page.
        var project = new LandingPageProject { Pages = [new LandingPageDocument()] };
        BuildTabsFromProject(project);
        NotifyDocumentChanged();
    }

    private bool IsProjectEmpty()
    {
        // Counts as empty with no tabs, or a single tab with no sections and a blank title; a null
        // Metadata counts as a blank title, and any second tab counts as content.
        if (_tabs.Count == 0) return true;
        if (_tabs.Count > 1) return false;
        var doc = _tabs[0].Document;
        return doc.Sections.Count == 0 && string.IsNullOrWhiteSpace(doc.Metadata?.Title);
    }

    private void OnStartupPopupTemplateSelected(string templateId)
    {
        // Each startup handler closes the popup first and then hands off.
        _showStartupTemplatePopup = false;
        ApplyTemplateById(templateId);
    }

    private void OnStartupPopupStartBlank()
    {
        _showStartupTemplatePopup = false;
    }

    private void OnStartupPopupOpenIsal()
    {
        _showStartupTemplatePopup = false;
        OpenIsalFilePicker();
    }

    private void OnStartupPopupCloneWithAi()
    {
        _showStartupTemplatePopup = false;
        OpenCloneWithAi();
    }

    private void OnNewPagePopupCloneWithAi()
    {
        _showNewPagePopup = false;
        // The page tab is created first, so the AI clone opens with that new tab active; the
        // template and theme chosen in the popup still apply.
        CreateNewPageTab();
        OpenCloneWithAi();
    }

    private async Task ScrollTabsLeft()
    {
        // A negative offset scrolls left; until the JS module is loaded the buttons do nothing.
        if (_jsModule != null) await _jsModule.InvokeVoidAsync("scrollElement", _tabScrollRef, -150);
    }

    private async Task ScrollTabsRight()
    {
        if (_jsModule != null) await _jsModule.InvokeVoidAsync("scrollElement", _tabScrollRef, 150);
    }

    private async Task SaveIsal(bool forceDownload = false)
    {
        // On the demo host this shows a dialog and stops before anything is serialized.
        if (IsDemoFileOpsBlocked("save")) return;

        var project = BuildProjectFromTabs();
        // Serialized once, so callback and download get the same bytes.
        byte[] data = IsalSerializer.Serialize(project);

        // With Both mode and no subscriber, only the download happens. Auto calls back when there
        // is a subscriber and downloads otherwise.
        bool doCallback = SaveMode is LandingPageSaveMode.Callback or LandingPageSaveMode.Both or LandingPageSaveMode.Auto;
        // forceDownload adds a download in every mode. Auto with a subscriber only calls back;
        // Callback or Auto without one falls back to download; Both without one only downloads.
        bool doDownload = forceDownload || SaveMode is LandingPageSaveMode.Download or LandingPageSaveMode.Both;

        // If callback (or auto) mode but no subscriber, fall back to download
        if (SaveMode is LandingPageSaveMode.Callback or LandingPageSaveMode.Auto && !OnSaveIsal.HasDelegate)
            doDownload = true;

        if (doCallback && OnSaveIsal.HasDelegate)
            await OnSaveIsal.InvokeAsync(data);

        if (doDownload && _jsModule != null)
        {
            // Lowercased, with each character outside a-z, 0-9, hyphen and underscore turned into
            // a hyphen: "My Site!" gives "my-site-.isal", and a blank name gives "project.isal".
            string filename = Regex.Replace((string.IsNullOrWhiteSpace(project.Name) ? "project" : project.Name).ToLowerInvariant(),
                @"[^a-z0-9\-_]", "-") + ".isal";
            // The bytes are passed to JS as a UTF-8 decoded string.
            await _jsModule.InvokeVoidAsync("downloadIsal", Encoding.UTF8.GetString(data), filename);
        }
    }

    private void OpenIsalFilePicker()
    {
        if (IsDemoFileOpsBlocked("open")) return;
        _showIsalFileInput = true;
    }

    private async Task OnIsalFileUploaded(List<RennedexUploadFile> files)
    {
        // The picker is hidden first; only the first file is read, with the read capped at 50 MiB.
        _showIsalFileInput = false;
        if (files.Count == 0) return;

        var input = files[0];
        using var stream = input.BrowserFile.OpenReadStream(maxAllowedSize: 50 * 1024 * 1024);
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        var data = ms.ToArray();
        // An empty file or one that does not deserialize leaves the current project untouched.
        if (data.Length == 0) return;

        var loaded = IsalSerializer.DeserializeProject(data);
        if (loaded == null) return;
        BuildTabsFromProject(loaded);
        NotifyDocumentChanged();
        StateHasChanged();
    }

    /// <summary>
    /// Seeds the editor from <see cref="InitialIsalUrl"/> using the HttpClient
    /// registered in the service provider. Relative URLs resolve against
    /// <c>NavigationManager.BaseUri</c>.
    /// </summary>
    private async Task TryLoadInitialIsalFromUrl()
    {
        // Skipped with no URL or no HttpClient.
        if (string.IsNullOrWhiteSpace(InitialIsalUrl)) return;
        var http = Services.GetService<HttpClient>();
        if (http == null) return;
        // Any failure, whether URL, network or deserialization, is swallowed and leaves the editor
        // as it was.
        try
        {
            var url = InitialIsalUrl!;
            if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
                url = new Uri(new Uri(Navigation.BaseUri), url).ToString();
            var data = await http.GetByteArrayAsync(url);
            if (data.Length == 0) return;
            var loaded = IsalSerializer.DeserializeProject(data);
            if (loaded == null) return;
            BuildTabsFromProject(loaded);
            NotifyDocumentChanged();
            StateHasChanged();
        }
        catch { /* seed is best-effort */ }
    }

    private bool IsDemoFileOpsBlocked(string verb)
    {
        // Returns true to block. Any verb other than "save" shows the opening message, and the
        // file menu is closed so only the dialog remains.
        if (!IsDemoHost) return false;
        _demoFileOpsMessage = verb == "save"
            ? "Saving .isal files is disabled on the public demo. Run Rennedex.PowerTools.Blazor locally or in your own deployment to save and load projects."
            : "Opening .isal files is disabled on the public demo. Run Rennedex.PowerTools.Blazor locally or in your own deployment to save and load projects.";
        _showDemoFileOpsDialog = true;
        _showFileMenu = false;
        return true;
    }

    private bool IsDemoHost
    {
        get
        {
            try
            {
                // The lowercased host of BaseUri is compared with two fixed names; a base URI that
                // fails to parse counts as not the demo host.
                var host = new Uri(Navigation.BaseUri).Host.ToLowerInvariant();
                return host == "public-demo.example" || host == "www.public-demo.example";
            }
            catch { return false; }
        }
    }

    // ── Helpers ─────────────────────────────────────────────────────────────
    private static decimal ParseDecimal(string value) =>
        decimal.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m;

    /// <summary>
    /// Returns a clickable href for a nav target. When the project has a BaseUrl
    /// set, each page becomes its own .html under that folder — e.g.
    /// "https://sub.example.com/pricing.html". With no BaseUrl it points at a
    /// relative "slug.html".
    /// </summary>
    private string ResolvePageLink(string slug)
    {
        if (string.IsNullOrWhiteSpace(slug)) return "#";
        var baseUrl = _project.BaseUrl.TrimEnd('/');
        if (!string.IsNullOrWhiteSpace(baseUrl))
            return baseUrl + "/" + slug + ".html";
        return slug + ".html";
    }

    /// <summary>
    /// Finds the Popup-behavior document (if any) whose slug matches.
    /// </summary>
    private LandingPageDocument? FindPopupTargetDoc(string slug)
    {
        // Uses a case-sensitive match, unlike the copy-name checks, and the first matching Popup
        // tab wins.
        if (string.IsNullOrWhiteSpace(slug)) return null;
        return _tabs
            .FirstOrDefault(t => t.Document.Behavior == LandingPageBehavior.Popup &&
                                 (t.Document.Metadata.Slug ?? "") == slug)?
            .Document;
    }

    /// <summary>
    /// Captures content + optional popup modal HTML for every Popup-behavior tab in the project,
    /// cycling through them and returning to the original tab when done. Empty list when the
    /// project has no popups or the JS module isn't loaded.
    /// </summary>
    private async Task<List<object>> CapturePopupSnapshots()
    {
        if (_jsModule == null) return new List<object>();

        // Only tabs with Popup behavior are captured, in tab order.
        var popups = _tabs.Where(t => t.Document.Behavior == LandingPageBehavior.Popup).ToList();
        if (popups.Count == 0) return new List<object>();

        var snapshots = new List<object>();
        var originalTabId = _activeTabId;

        try
        {
            // A popup without a slug gets one from SlugifyTitle, using its title or "popup" plus
            // its id; this writes into the document, so the slug remains after capture.
            foreach (var pop in popups)
            {
                // Ensure the popup has a slug.
                if (string.IsNullOrWhiteSpace(pop.Document.Metadata.Slug))
                    pop.Document.Metadata.Slug = SlugifyTitle(
                        string.IsNullOrWhiteSpace(pop.Document.Metadata.Title) ? "popup" : pop.Document.Metadata.Title,
                        pop.Document.Id);

                // The tab is switched only when needed, and the DOM is read only after a re-render
                // and the JS waitForRender call.
                if (_activeTabId != pop.Id)
                {
                    SwitchTab(pop.Id);
                    await InvokeAsync(StateHasChanged);
                    await _jsModule.InvokeVoidAsync("waitForRender");
                }

                var content = await _jsModule.InvokeAsync<string>("capturePopupContent", _editorId);
                // A null capture skips that popup with no snapshot, though a slug may already have
                // been assigned.
                if (content == null) continue;

                // Property names here become the keys of the snapshot object as written.
                snapshots.Add(new
                {
                    slug = pop.Document.Metadata.Slug ?? "",
                    title = pop.Document.Metadata.Title ?? "",
                    modalStyle = BuildPopupModalStyle(pop.Document),
                    hideHeader = pop.Document.PopupHideHeader,
                    isModal = pop.Document.PopupIsModal,
                    isGdpr = pop.Document.IsGdpr,
                    gdpr = pop.Document.IsGdpr ? BuildGdprSnapshot(pop.Document.Gdpr) : null,
                    content,
                });
            }
        }
        finally
        {
            // Restore the user's active tab + layout no matter what.
            if (_activeTabId != originalTabId)
            {
                // Runs even when a capture throws; errors from waitForRender here are ignored,
                // while errors from the loop still propagate after the switch back.
                SwitchTab(originalTabId);
                await InvokeAsync(StateHasChanged);
                try { await _jsModule.InvokeVoidAsync("waitForRender"); }
                catch { /* design surface may not be mounted — ignore */ }
            }
        }

        return snapshots;
    }

    private void OpenPopupPreview(LandingPageDocument doc)
    {
        _popupPreviewDoc = doc;
    }

    private void ClosePopupPreview()
    {
        _popupPreviewDoc = null;
    }

    /// <summary>
    /// Builds the GDPR settings snapshot carried with a popup snapshot. The category and
    /// framework lists are always present (possibly empty, never null).
    /// </summary>
    private object? BuildGdprSnapshot(GdprPopupSettings? g)
    {
        // Null settings give a null snapshot. Necessary is always listed, enabled by default and
        // locked, whatever its configuration says.
        if (g == null) return null;

        // ToDictionary throws on duplicate categories, and defaults[c] needs an entry for each
        // category listed in categoryOrder.
        var defaults = GdprPopupSettings.DefaultCategories().ToDictionary(c => c.Category);
        var categoryOrder = new[] { GdprConsentCategory.Necessary, GdprConsentCategory.Functional,
                                    GdprConsentCategory.Analytics, GdprConsentCategory.Marketing };

        // Order is fixed. With EnabledCategories set to Analytics only, the result holds Necessary
        // then Analytics, each taking its configured label unless that is blank.
        var categories = categoryOrder
            .Where(c => c == GdprConsentCategory.Necessary || g.EnabledCategories.HasFlag(c))
            .Select(c =>
            {
                var cfg = g.Categories.FirstOrDefault(x => x.Category == c);
                var def = defaults[c];
                return new
                {
                    key = c.ToString().ToLowerInvariant(),
                    label = string.IsNullOrWhiteSpace(cfg?.Label) ? def.Label : cfg!.Label,
                    description = string.IsNullOrWhiteSpace(cfg?.Description) ? def.Description : cfg!.Description,
                    defaultEnabled = c == GdprConsentCategory.Necessary || (cfg?.DefaultEnabled ?? def.DefaultEnabled),
                    locked = c == GdprConsentCategory.Necessary || (cfg?.Locked ?? def.Locked),
                };
            })
            .ToList();

        var frameworkOrder = new[] { GdprFrameworkBadge.DataPrivacyFramework, GdprFrameworkBadge.IsoIec27701,
                                     GdprFrameworkBadge.IabTcf, GdprFrameworkBadge.IcoUk };
        // Frameworks follow a fixed order, and a flagged framework with no policy URL gets "".
        var frameworks = frameworkOrder
            .Where(f => g.Frameworks.HasFlag(f))
            .Select(f => new
            {
                kind = f.ToString(),
                label = FrameworkLabel(f),
                policyUrl = g.FrameworkPolicyUrls.TryGetValue(f.ToString(), out var url) ? url : "",
            })
            .ToList();

        // StorageKey and ConsentEventName fall back when blank, but the button labels fall back
        // only when null, so an empty label stays empty.
        return new
        {
            renderLocation = g.RenderLocation.ToString(),
            externalProvider = g.ExternalProvider.ToString(),
            providerConfigId = g.ProviderConfigId ?? "",
            providerRegion = g.ProviderRegion ?? "",
            storageKey = string.IsNullOrWhiteSpace(g.StorageKey) ? "rennedex-consent-v1" : g.StorageKey,
            consentEventName = string.IsNullOrWhiteSpace(g.ConsentEventName) ? "rennedex-consent-changed" : g.ConsentEventName,
            showRevisitButton = g.ShowRevisitButton,
            acceptAllLabel = g.AcceptAllLabel ?? "Accept all",
            rejectAllLabel = g.RejectAllLabel ?? "Reject all",
            customizeLabel = g.CustomizeLabel ?? "Customize",
            savePreferencesLabel = g.SavePreferencesLabel ?? "Save preferences",
            categories,
            frameworks,
        };
    }

    /// <summary>
    /// Builds the inline-style string the modal host page uses for its <c>.sb-popup-modal</c> panel.
    /// </summary>
    private static string BuildPopupModalStyle(LandingPageDocument doc)
    {
        // With width 600, a blank unit and auto width off, width becomes "600px"; an auto flag
        // gives "auto" whatever the number. Border width and radius are always in px.
        var unit = string.IsNullOrWhiteSpace(doc.PopupSizeUnit) ? "px" : doc.PopupSizeUnit;
        var w = doc.PopupWidthAuto ? "auto" : doc.PopupWidth.ToString(System.Globalization.CultureInfo.InvariantCulture) + unit;
        var h = doc.PopupHeightAuto ? "auto" : doc.PopupHeight.ToString(System.Globalization.CultureInfo.InvariantCulture) + unit;
        var border = string.IsNullOrWhiteSpace(doc.PopupBorderColor) ? "#dee2e6" : doc.PopupBorderColor;
        return $"width:{w};height:{h};" +
               $"max-width:95vw;max-height:95vh;overflow:auto;" +
               $"border:{doc.PopupBorderWidth}px solid {border};" +
               $"border-radius:{doc.PopupBorderRadius}px;";
    }

    /// <summary>
    /// Enum.TryParse here is case-sensitive and also accepts numeric strings; anything else gives
    /// defaultValue.
    /// </summary>
    private static T ParseEnum<T>(string value, T defaultValue) where T : struct, Enum =>
        Enum.TryParse<T>(value, out var r) ? r : defaultValue;

    /// <summary>
    /// Section types not listed get "■".
    /// </summary>
    private static string GetSectionIcon(LandingPageSectionType type) => type switch
    {
        LandingPageSectionType.Header => "⭐",
        LandingPageSectionType.Features => "✨",
        LandingPageSectionType.Content => "✏",
        LandingPageSectionType.ImageText => "🖼",
        LandingPageSectionType.Testimonials => "💬",
        LandingPageSectionType.Pricing => "💰",
        LandingPageSectionType.Contact => "✉",
        LandingPageSectionType.Footer => "━",
        LandingPageSectionType.Carousel => "🎞",
        LandingPageSectionType.Custom => "⚙",
        _ => "■"
    };
}
