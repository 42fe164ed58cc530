using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
{
    // ═══════════════════════════════════════════════════════════════
    // FIELD DROPDOWN OPTION TOGGLE
    // ═══════════════════════════════════════════════════════════════

    /// <summary>Flips a boolean dropdown FIELD of the selected text sub-component between True and False, adding it
    /// (set to True) when it does not exist yet.</summary>
    private void ToggleTextStyleField(string key)
    {
        var sc = GetSelectedTextSubComponent();
        if (sc == null) return;
        var f = sc.Fields.FirstOrDefault(x => x.Key == key);
        if (f == null)
        {
            // An absent field counts as False, so the first toggle creates it as "True".
            sc.Fields.Add(new LandingPageField { Key = key, Value = "True", FieldType = LandingPageFieldType.Dropdown,
                DropdownOptions = new List<string>(2) { "False", "True" } });
        }
        else
        {
            // Any value other than "True", including an empty one, flips to "True".
            f.Value = f.Value == "True" ? "False" : "True";
        }
        NotifyDocumentChanged();
        InvokeAsync(StateHasChanged);
    }

    // ═══════════════════════════════════════════════════════════════
    // GRID SETTINGS
    // ═══════════════════════════════════════════════════════════════

    /// <summary>The currently selected Grid sub-component (the selected element when it is a Grid), else null.</summary>
    private LandingPageSubComponent GetSelectedGridSubComponent()
    {
        // The selected element is itself the grid — not a cell nested inside one.
        if (string.IsNullOrEmpty(_selectedComponentId)) return null;
        foreach (var s in _doc.Sections)
        {
            var sc = s.SubComponents.FirstOrDefault(x => x.Id == _selectedComponentId);
            // A match that is not a Grid does not end the search; the remaining sections are still
            // checked.
            if (sc != null && sc.SubComponentType == "Grid") return sc;
        }
        return null;
    }

    /// <summary>Updates a plain Grid field through the undo stack, or adds it when it is missing, addressing a
    /// sub-component directly rather than going through _selectedFieldKey / _selectedSubFieldKey.</summary>
    private void UpdateGridField(LandingPageSubComponent sc, string key, string fieldLabel, string newValue)
    {
        var field = sc.Fields.FirstOrDefault(f => f.Key == key);
        // A missing field counts as "", so setting "" on a missing field changes nothing.
        var oldValue = field?.Value ?? "";
        if (oldValue == newValue) return;

        // A missing field is appended directly, without an undo command, so undo cannot remove it.
        if (field == null)
        {
            sc.Fields.Add(new LandingPageField { Key = key, Label = fieldLabel, Value = newValue });
            NotifyDocumentChanged();
            return;
        }

        var cmd = new LpChangeFieldValueCommand(sc.Id, key, fieldLabel, oldValue, newValue);
        _undoRedo.Execute(cmd, _doc);
        NotifyDocumentChanged();
    }

    private void UpdateSubComponentField(LandingPageSubComponent sc, LandingPageField field, string newValue) =>
        UpdateGridField(sc, field.Key, field.Label, newValue);

    // ── Popover toggles (mutually exclusive, matching the style/font popovers) ──
    private Task ToggleGridColsPopover()
    {
        // An open popover closes on a second click. Opening one closes the other three grid
        // popovers.
        if (_showGridColsPopover) { _showGridColsPopover = false; return Task.CompletedTask; }
        _showGridRowsPopover = _showGridGapPopover = _showGridWidthPopover = false;
        _showGridColsPopover = true;
        return Task.CompletedTask;
    }
    private Task ToggleGridRowsPopover()
    {
        if (_showGridRowsPopover) { _showGridRowsPopover = false; return Task.CompletedTask; }
        _showGridColsPopover = _showGridGapPopover = _showGridWidthPopover = false;
        _showGridRowsPopover = true;
        return Task.CompletedTask;
    }
    private Task ToggleGridGapPopover()
    {
        if (_showGridGapPopover) { _showGridGapPopover = false; return Task.CompletedTask; }
        _showGridColsPopover = _showGridRowsPopover = _showGridWidthPopover = false;
        _showGridGapPopover = true;
        return Task.CompletedTask;
    }
    private Task ToggleGridWidthPopover()
    {
        if (_showGridWidthPopover) { _showGridWidthPopover = false; return Task.CompletedTask; }
        _showGridColsPopover = _showGridRowsPopover = _showGridGapPopover = false;
        _showGridWidthPopover = true;
        return Task.CompletedTask;
    }

    // ── Slider callbacks ──
    private Task OnGridColsChanged(double v)
    {
        var grid = GetSelectedGridSubComponent();
        if (grid == null) return Task.CompletedTask;
        // The slider value is rounded, then clamped to 1–12. For example 12.6 becomes 13 and then
        // 12, and 0.4 becomes 0 and then 1. Math.Round rounds halves to even by default, so 2.5
        // gives 2 and 3.5 gives 4. Invariant culture keeps the stored digits free of locale
        // formatting.
        var intVal = Math.Clamp((int)Math.Round(v), 1, 12).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A fresh column count invalidates any per-cell width tokens, so Column Widths is cleared as well.
        UpdateGridField(grid, "columns", "Columns", intVal);
        // This is a second, separate undo step after the column change. When the field is missing
        // or already empty, UpdateGridField returns early and adds nothing.
        UpdateGridField(grid, "column_widths", "Column Widths", "");
        InvokeAsync(StateHasChanged);
        return Task.CompletedTask;
    }
    private Task OnGridRowsChanged(double v)
    {
        var grid = GetSelectedGridSubComponent();
        if (grid == null) return Task.CompletedTask;
        var intVal = Math.Clamp((int)Math.Round(v), 1, 12).ToString(System.Globalization.CultureInfo.InvariantCulture);
        UpdateGridField(grid, "rows", "Rows", intVal);
        InvokeAsync(StateHasChanged);
        return Task.CompletedTask;
    }
    private Task OnGridGapChanged(double v)
    {
        var grid = GetSelectedGridSubComponent();
        if (grid == null) return Task.CompletedTask;
        var intVal = Math.Clamp((int)Math.Round(v), 0, 10).ToString(System.Globalization.CultureInfo.InvariantCulture);
        UpdateGridField(grid, "gap", "Gap", intVal);
        InvokeAsync(StateHasChanged);
        return Task.CompletedTask;
    }
    private Task OnGridWidthChanged(double v)
    {
        var grid = GetSelectedGridSubComponent();
        if (grid == null) return Task.CompletedTask;
        var intVal = Math.Clamp((int)Math.Round(v), 10, 100).ToString(System.Globalization.CultureInfo.InvariantCulture);
        UpdateGridField(grid, "width", "Width", intVal);
        InvokeAsync(StateHasChanged);
        return Task.CompletedTask;
    }

    // ── Action buttons ──
    private void AlignGrid(string alignment)
    {
        var grid = GetSelectedGridSubComponent();
        if (grid == null) return;
        UpdateGridField(grid, "alignment", "Alignment", alignment);
        InvokeAsync(StateHasChanged);
    }
    private void ToggleGridBorders()
    {
        var grid = GetSelectedGridSubComponent();
        if (grid == null) return;
        // Any value other than exactly "False" counts as borders shown.
        var current = GetSubFieldValue(grid, "show_borders") != "False";
        UpdateGridField(grid, "show_borders", "Show Borders", current ? "False" : "True");
        InvokeAsync(StateHasChanged);
    }

    /// <summary>The currently selected Button sub-component (the selected element when it is a Button), else null.</summary>
    private LandingPageSubComponent GetSelectedButtonSubComponent()
    {
        if (string.IsNullOrEmpty(_selectedComponentId)) return null;
        foreach (var s in _doc.Sections)
        {
            var sc = s.SubComponents.FirstOrDefault(x => x.Id == _selectedComponentId);
            if (sc != null && sc.SubComponentType == "Button") return sc;
        }
        return null;
    }

    /// <summary>Sets the button alignment value. No-op when it is already that value.</summary>
    private void AlignButton(string alignment)
    {
        var btn = GetSelectedButtonSubComponent();
        if (btn == null) return;
        var field = btn.Fields.FirstOrDefault(f => f.Key == "alignment");
        // Unlike the grid fields, a missing alignment field is not added; the call does nothing.
        if (field == null) return;
        if (field.Value == alignment) return;
        field.Value = alignment;
        NotifyDocumentChanged();
        InvokeAsync(StateHasChanged);
    }

    // ── Buttons & CTAs — colors, font size ──

    // All re-run StateHasChanged(): these are driven by a ColorSelection's ValueChanged, which fires while the
    // OUTER editor is rendering — so the Base/Font swatches read stale model Fields (stuck on transparent / the
    // inherited font color) until a later re-render. Forcing one here makes the selection update immediately.

    /// <summary>Applies a color value to the selected button's Base Color field. Called from both the Reset (null) and
    /// the OnValueChanged (non-null) callback of the button base-color swatch.</summary>
    private void OnButtonBaseColorValue(string value)
    {
        var btn = GetSelectedButtonSubComponent();
        if (btn == null) return;
        var field = btn.Fields.FirstOrDefault(f => f.Key == "base_color");
        if (field == null) return;
        // A Reset arrives as null and is stored as an empty string.
        field.Value = value ?? "";
        NotifyDocumentChanged();
        InvokeAsync(StateHasChanged);
    }

    /// <summary>Applies a font color value to the selected button's Font Color field. Called from both
    /// the Reset (null) and OnValueChanged (non-null) callback of the button font-color swatch.</summary>
    private void OnButtonFontColorValue(string value)
    {
        var btn = GetSelectedButtonSubComponent();
        if (btn == null) return;
        var field = btn.Fields.FirstOrDefault(f => f.Key == "font_color");
        if (field == null) return;
        field.Value = value ?? "";
        NotifyDocumentChanged();
        InvokeAsync(StateHasChanged);
    }

    // ── Font size ──

    /// <summary>Opens the selected button's font-size popover, seeding its slider with the button's current
    /// computed pixel size. Closes the other formatting popovers. Toggles when this one is already open.</summary>
    private async Task ToggleButtonFontSizePopover()
    {
        if (_showButtonFontSizePopover) { _showButtonFontSizePopover = false; return; }
        _showFontSizePopover = false;
        _showTextWidthPopover = false;
        if (_jsModule != null)
        {
            try
            {
                // updateElementCssProperty() targets ".rennedex-button" inside the subcomponent, so this slider reads the same element.
                var selector = $"[data-subcomponent-id=\"{_selectedComponentId}\"] .rennedex-button";
                var px = await _jsModule.InvokeAsync<double>("getComputedFontSizePx", _editorId, selector);
                // Readings outside 4–300 px, such as 0 when the element is absent, leave the
                // slider's previous value unchanged.
                if (px >= 4 && px <= 300) _buttonFontSizeSliderValue = px;
            }
            catch { /* font-size unavailable — leave slider at its default */ }
        }
        _showButtonFontSizePopover = true;
    }

    /// <summary>Applies the slider's pixel size to the selected button, letting its height and padding follow the text.</summary>
    private Task OnButtonFontSizeSliderChanged(double px)
    {
        // The slider value is kept even when no button is selected.
        _buttonFontSizeSliderValue = px;
        var btn = GetSelectedButtonSubComponent();
        if (btn == null) return Task.CompletedTask;
        var selector = $"[data-subcomponent-id=\"{btn.Id}\"] .rennedex-button";
        // The pixel value is rounded to a whole number, so 14.5 gives "14px" and 15.5 gives
        // "16px".
        var size = ((int)Math.Round(px)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "px";
        ApplyElementCssProperty(selector, "font-size", size);
        // Auto height and em-based padding let the button's box scale with the new font size
        // instead of clipping it.
        ApplyElementCssProperty(selector, "height", "auto");
        ApplyElementCssProperty(selector, "padding", "0.4em 1em");
        ApplyElementCssProperty(selector, "line-height", "1.2");
        return Task.CompletedTask;
    }

    /// <summary>True while a modal dialog or popup of the designer is showing.</summary>
    private bool IsAnyDialogOpen() =>
        _showCloneWithAiDialog || _showTemplateConfirm || _showNewPagePopup || _showNewProjectConfirm
        || _showStartupTemplatePopup || _showProjectSettings || _showIconPicker || _showImageEditorPopup
        || _showImageLibraryPicker || _showCarouselImagePicker || _showSectionDeleteDialogue
        || _showSubCompDeleteDialogue || _showBgImageDeleteDialogue || _showDemoFileOpsDialog
        || _showJsEditor || _showBgImageEditor || _activeHelpTopic != null;

    /// <summary>Global keydown router for Ctrl shortcuts. Bails while a modal/dialog is open, and bails on
    /// undo/redo/save/open/new when ReadOnly. The Ctrl+, project-settings toggle is also suppressed
    /// while in the minified view.</summary>
    [JSInvokable]
    public async Task OnKeyDown(string key, bool ctrl, bool shift)
    {
        if (!ctrl) return; // Only handle Ctrl shortcuts — plain keypresses bubble up to the browser untouched.

        if (IsAnyDialogOpen()) return;

        // The "or" patterns bind to key first, so this reads ReadOnly && (key is one of the five).
        // Ctrl+E, Ctrl+, and Ctrl+Shift+F still work when ReadOnly.
        if (ReadOnly && key is "z" or "y" or "s" or "o" or "n") return;

        // Keys are matched as exact lowercase strings.
        switch (key)
        {
            case "z":
                // Ctrl+Shift+Z is an alias for Ctrl+Y.
                if (shift) PerformRedo();
                else PerformUndo();
                break;
            case "y":
                PerformRedo();
                break;
            case "s":
                if (shift) await SaveIsal(true);
                else await SaveIsal(false);
                break;
            case "o":
                OpenIsalFilePicker();
                break;
            case "n":
                // Ctrl+Shift+N only raises the confirmation flag; the new project starts from that
                // dialog.
                if (shift) _showNewProjectConfirm = true; else OpenNewPagePopup();
                break;
            case "e":
                await SetMode(Mode == LandingPageMode.Edit ? LandingPageMode.Preview : LandingPageMode.Edit);
                break;
            case ",":
                if (!Minified) _showProjectSettings = !_showProjectSettings;
                break;
            case "f":
                // Ctrl+F without Shift does nothing here.
                if (shift) await ToggleFullscreen();
                break;
        }

        // Any Ctrl key press re-renders, including keys no case handles.
        await InvokeAsync(StateHasChanged);
    }

    // ═══════════════════════════════════════════════════════════════
    // SAVE
    // ═══════════════════════════════════════════════════════════════

    private void FlushPendingFieldCommand()
    {
        // The pending debounced command is recorded once here. The timer is cancelled and cleared
        // afterwards so it does not record the same command again.
        if (_pendingFieldCommand != null)
        {
            _undoRedo.Push(_pendingFieldCommand);
            _pendingFieldCommand = null;
        }
        _fieldDebounceTimer?.Cancel();
        _fieldDebounceTimer = null;
    }

    /// <summary>Clears editor selection state before capturing HTML so selection chrome isn't embedded, then re-renders.</summary>
    private async Task ClearSelectionForExport()
    {
        _selectedSectionId = null;
        _selectedComponentId = null;
        _selectedFieldKey = null;
        _selectedSubFieldKey = null;
        _selectedGridId = null;
        _selectedCellIndex = null;
        await InvokeAsync(StateHasChanged);
        // Yielding gives the queued render a chance to remove the selection state before the
        // script reads the page.
        await Task.Yield();
    }

    private async Task ExportHtml()
    {
        if (_jsModule == null) return;
        await ClearSelectionForExport();
        // Snapshots are taken after the selection is cleared, so they carry no selection state.
        var popupSnapshots = await CapturePopupSnapshots();
        // Portable theme variable overrides, opt-in via ContentThemeIsolation. Assigning here feeds the save/persist path.
        if (ContentThemeIsolation)
            _doc.ContentThemeCss = BuildPortableThemeCss();
        var themeCss = ContentThemeIsolation ? _doc.ContentThemeCss : "";
        // The scripts ({headerScripts, topJs, bottomJs}) are null when the document has no Scripts,
        // and that null is passed on to the script call as is.
        var scripts = _doc.Scripts;
        // A remote GDPR URL is passed only for Popup documents; pages get null.
        var gdprUrl = _doc.Behavior == LandingPageBehavior.Popup ? _doc.RemoteGdprUrl : null;
        var html = await _jsModule.InvokeAsync<string>(
            "exportFullHtml", _editorId, _doc.Metadata.Title, _doc.GlobalCss, themeCss, scripts, popupSnapshots, gdprUrl);
        if (html == null) return;

        var fileName = (_doc.Metadata.Slug ?? "landing-page") + ".html";
        var htmlBytes = System.Text.Encoding.UTF8.GetBytes(html);

        // When a handler is bound, it receives the bytes instead of a browser download.
        if (OnExport.HasDelegate)
            await OnExport.InvokeAsync(new LandingPageExportResult { HtmlData = htmlBytes, FileName = fileName });
        else
            await _jsModule.InvokeVoidAsync("downloadHtml", html, fileName);
    }

    /// <summary>
    /// Popups are not counted; only Page tabs are.
    /// </summary>
    private bool HasMultiplePages => _tabs.Count(t => t.Document.Behavior == LandingPageBehavior.Page) > 1;

    /// <summary>True when the current tab is the project's GDPR popup (located by IsGdpr).</summary>
    private bool IsCurrentTabGdprPopup
    {
        // The local copy means _doc is read once for both checks.
        get { var d = _doc; return d != null && d.Behavior == LandingPageBehavior.Popup && d.IsGdpr; }
    }

    /// <summary>Exports the project's GDPR popup as a self-contained JavaScript module built from its popup snapshot.</summary>
    private async Task ExportGdprModule()
    {
        if (_jsModule == null) return;
        if (!IsCurrentTabGdprPopup) return; // only the project's GDPR popup can produce the module
        await ClearSelectionForExport();
        var popupSnapshots = await CapturePopupSnapshots();
        // Find the active GDPR popup's snapshot by its isGdpr flag and slug.
        var activeSlug = _doc.Metadata.Slug ?? "";
        object gdprPopup = null;
        // Snapshots are read by reflection. The property names "slug" and "isGdpr" must match
        // exactly, and snapshots lacking either one are passed over. Only a boxed bool true
        // matches; a string "true" does not. The first match wins.
        foreach (var snap in popupSnapshots)
        {
            var t = snap.GetType();
            var slugProp = t.GetProperty("slug");
            var gdprProp = t.GetProperty("isGdpr");
            if (slugProp == null || gdprProp == null) continue;
            var slug = slugProp.GetValue(snap) as string ?? "";
            var isGdpr = gdprProp.GetValue(snap);
            if (isGdpr is true && slug == activeSlug) { gdprPopup = snap; break; }
        }
        if (gdprPopup == null) return; // no matching GDPR popup snapshot — nothing to build
        // Same opt-in flag as the page export: ContentThemeIsolation (project-level).
        var themeCss = ContentThemeIsolation ? BuildPortableThemeCss() : "";
        var moduleJs = await _jsModule.InvokeAsync<string>("buildGdprModule", gdprPopup, themeCss);
        if (string.IsNullOrEmpty(moduleJs)) return;
        // A blank slug falls back to "rennedex-gdpr".
        var baseName = string.IsNullOrWhiteSpace(activeSlug) ? "rennedex-gdpr" : activeSlug;
        var fileName = baseName + ".js";
        if (OnExport.HasDelegate)
            await OnExport.InvokeAsync(new LandingPageExportResult { HtmlData = System.Text.Encoding.UTF8.GetBytes(moduleJs), FileName = fileName });
        else
            await _jsModule.InvokeVoidAsync("downloadText", moduleJs, fileName, "application/javascript;charset=utf-8");
    }

    private async Task ExportProjectZip()
    {
        if (_jsModule == null) return;
        await ClearSelectionForExport();

        var pageTabs = _tabs.Where(t => t.Document.Behavior == LandingPageBehavior.Page).ToList();
        // A project with no Page tabs exports nothing.
        if (pageTabs.Count == 0) return;

        // Every Page needs a slug to form its file name. Derive one for any that is missing rather than
        // silently dropping the page from the archive.
        foreach (var tab in pageTabs)
        {
            // The derived slug is written back into the document. It stays after the export and
            // becomes the file's base name below.
            if (string.IsNullOrWhiteSpace(tab.Document.Metadata.Slug))
                tab.Document.Metadata.Slug = SlugifyTitle(
                    string.IsNullOrWhiteSpace(tab.Document.Metadata.Title) ? "page" : tab.Document.Metadata.Title,
                    tab.Document.Id);
        }

        // Popup snapshots are captured once and shared by every page in the archive.
        var popupSnapshots = await CapturePopupSnapshots();
        var originalTabId = _activeTabId;
        var captured = new List<(string FileName, byte[] Bytes)>();
        var usedNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        try
        {
            foreach (var tab in pageTabs)
            {
                // exportFullHtml is given the editor id, not the document. So the switched-to tab
                // must render, and waitForRender must complete, before its HTML is captured.
                // Otherwise the previous tab's markup would be exported under this tab's name.
                if (_activeTabId != tab.Id)
                {
                    SwitchTab(tab.Id);
                    await InvokeAsync(StateHasChanged);
                    await _jsModule.InvokeVoidAsync("waitForRender");
                }

                if (ContentThemeIsolation)
                    _doc.ContentThemeCss = BuildPortableThemeCss();
                var themeCss = ContentThemeIsolation ? _doc.ContentThemeCss : "";
                var scripts = _doc.Scripts;
                var gdprUrl = _doc.Behavior == LandingPageBehavior.Popup ? _doc.RemoteGdprUrl : null;
                var html = await _jsModule.InvokeAsync<string>(
                    "exportFullHtml", _editorId, _doc.Metadata.Title, _doc.GlobalCss, themeCss, scripts, popupSnapshots, gdprUrl);
                // A page whose export returns null is skipped. When every page is skipped, no
                // archive is produced.
                if (html == null) continue;

                var baseName = (_doc.Metadata.Slug ?? "page").Trim();
                if (string.IsNullOrWhiteSpace(baseName)) baseName = "page";
                var fileName = baseName + ".html";
                var suffix = baseName;
                var attempt = 2;
                // The comparer ignores case, so "Promo" and "promo" count as the same name. The
                // counter keeps rising across clashes. Three pages with slug "promo" become
                // promo.html, promo-2.html and promo-3.html.
                while (!usedNames.Add(fileName))
                    fileName = $"{suffix}-{attempt++}.html";

                captured.Add((fileName, System.Text.Encoding.UTF8.GetBytes(html)));
            }
        }
        finally
        {
            // The original tab is restored even when a page export throws. The wait is wrapped so
            // a failure here cannot replace the exception already in flight.
            if (_activeTabId != originalTabId)
            {
                SwitchTab(originalTabId);
                await InvokeAsync(StateHasChanged);
                try { await _jsModule.InvokeVoidAsync("waitForRender"); } catch { }
            }
        }

        if (captured.Count == 0) return;

        byte[] zipData;
        using (var memoryStream = new System.IO.MemoryStream())
        {
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
            // archive writes the ZIP central directory, so ToArray must run after this block
            // closes and not inside it.
            using (var archive = new System.IO.Compression.ZipArchive(memoryStream, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var (fileName, bytes) in captured)
                {
                    var entry = archive.CreateEntry(fileName, System.IO.Compression.CompressionLevel.Optimal);
                    using var entryStream = entry.Open();
                    entryStream.Write(bytes, 0, bytes.Length);
                }
            }
            zipData = memoryStream.ToArray();
        }

        var projectSlug = string.IsNullOrWhiteSpace(_project.Name) ? "landing-page-project" : _project.Name;
        var zipFileName = SlugifyTitle(projectSlug, "project") + ".zip";

        if (OnExport.HasDelegate)
            await OnExport.InvokeAsync(new LandingPageExportResult { HtmlData = zipData, FileName = zipFileName });
        else
            await _jsModule.InvokeVoidAsync("downloadBytesBase64", Convert.ToBase64String(zipData), zipFileName, "application/zip");
    }

    // ═══════════════════════════════════════════════════════════════
    // FULLSCREEN
    // ═══════════════════════════════════════════════════════════════

    private async Task ToggleFullscreen()
    {
        if (_jsModule == null) return;
        // The state is taken from the script's answer rather than flipped locally, so it matches
        // the browser.
        var isFullscreen = await _jsModule.InvokeAsync<bool>("toggleFullscreen", _editorId);
        _isFullscreen = isFullscreen;
    }

    // ═══════════════════════════════════════════════════════════════
    // NOTIFY PARENT
    // ═══════════════════════════════════════════════════════════════

    private void NotifyDocumentChanged()
    {
        // The host callback is not awaited. StateHasChanged runs synchronously, so callers must
        // already be on the renderer's context.
        if (ValueChanged.HasDelegate)
            _ = ValueChanged.InvokeAsync(BuildProjectFromTabs());
        StateHasChanged();
    }

    // ═══════════════════════════════════════════════════════════════
    // HELPERS
    // ═══════════════════════════════════════════════════════════════

    private static string StripHtml(string html)
    {
        if (string.IsNullOrEmpty(html)) return html;
        // Everything from "<" to the next ">" is removed; spaces stay, since the properties box shows
        // this while the user types. "<p>Hi </p>" gives "Hi ". Null and empty input come back unchanged.
        return System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]*>", "");
    }

    /// <summary>
    /// Wraps newText in the same outer HTML tag as oldHtml, so editing a block-level field
    /// (e.g. a footer paragraph) preserves its element type instead of inserting inline text.
    /// Returns newText unchanged when oldHtml has no leading tag.
    /// </summary>
    private static string WrapInOriginalTag(string newText, string oldHtml)
    {
        // Given "new" and `<p style="x">old</p>`, the result is `<p style="x">new</p>`. Input that
        // does not start with a tag returns newText unchanged.
        if (string.IsNullOrEmpty(oldHtml) || !oldHtml.TrimStart().StartsWith('<')) return newText;
        var tagEnd = oldHtml.IndexOf('>');
        if (tagEnd < 0) return newText;
        var openTag = oldHtml.Substring(0, tagEnd + 1); // e.g. <p style="…">
        var tagName = openTag.TrimStart('<').Split(' ', '>')[0]; // e.g. p
        if (string.IsNullOrEmpty(tagName)) return newText;
        return $"{openTag}{newText}</{tagName}>";
    }

    // ═══════════════════════════════════════════════════════════════
    // CONTENT THEMES
    // ═══════════════════════════════════════════════════════════════

    /// <summary>Applies a content theme. One step per pick via <see cref="LpChangeThemeCommand"/> (undo/redo), then persists through
    /// <see cref="ContentThemeChanged"/>.</summary>
    private async Task SelectContentTheme(string themeId)
    {
        // Locked by the project: ignore changes (the read-only picker is the only surface, so this is a guard).
        if (!string.IsNullOrWhiteSpace(PageTheme))
            return;

        // The old values are captured before any change so the command can restore them.
        var oldThemeId = _doc.ContentThemeId;
        var oldCss = _doc.ContentThemeCss;
        _activeContentTheme = themeId;
        // This runs after _activeContentTheme is set, because it and BuildPortableThemeCss both
        // read that field rather than the argument.
        RebuildContentThemeCss();
        _doc.ContentThemeId = themeId;
        // Always store the portable theme override blocks (scoped to body), not the local #editor-* form, so the design
        // carries into export.
        _doc.ContentThemeCss = BuildPortableThemeCss();
        var cmd = new LpChangeThemeCommand(oldThemeId, oldCss, _doc.ContentThemeId, _doc.ContentThemeCss);
        // The theme is already applied above, so the command is pushed onto the stack rather than
        // executed.
        _undoRedo.Push(cmd);
        NotifyDocumentChanged();
        // The host is told of the theme id only after the document change has been raised.
        if (ContentThemeChanged.HasDelegate)
            await ContentThemeChanged.InvokeAsync(themeId);
    }

    /// <summary>Rebuilds the injected canvas preview style block — scoped only so it never touches the host app.
    /// We key off the active theme (no ref needed), so the override is right even with no selection and on the
    /// design's first frame. <c>#id</c> lets the override win over the same-specificity selectors in GlobalCss.</summary>
    private void RebuildContentThemeCss()
    {
        // For editor id "ed1" this gives "#ed1 .rennedex-lp-preview".
        var scope = "#" + _editorId + " .rennedex-lp-preview";
        // A custom theme with a matching id takes precedence over the built-in one. A null
        // ContentThemes list falls through to the built-in theme.
        var custom = ContentThemes?.FirstOrDefault(t => t.Id == _activeContentTheme);
        // Theme vars + editor chrome are one stylesheet (see BuildEditorChromeOverrides).
        _contentThemeCss = (custom != null
                               ? BuildCustomThemeCss(scope, custom)
                               : BuildBuiltInThemeCss(scope, _activeContentTheme))
                           + BuildEditorChromeOverrides(scope);
    }

    /// <summary>Editor-fixed light palette for the embedded color picker / dropdown, emitted into the SAME injected
    /// stylesheet as the project theme vars, so its <c>#id</c> specificity beats the shared components' own
    /// light-dark() styling.</summary>
    private static string BuildEditorChromeOverrides(string scopeSelector)
    {
        var o = new System.Text.StringBuilder();
        o.AppendLine();
        o.Append(scopeSelector).AppendLine(" .rennedex-lp-format-toolbar,");
        o.Append(scopeSelector).AppendLine(" .rennedex-lp-fmt-popover,");
        o.Append(scopeSelector).AppendLine(" .rennedex-lp-object-toolbar,");
        o.Append(scopeSelector).AppendLine(" .rennedex-lp-section-overlay,");
        o.Append(scopeSelector).AppendLine(" .rennedex-lp-edit-indicator,");
        o.Append(scopeSelector).AppendLine(" .rennedex-lp-expand-btn,");
        o.Append(scopeSelector).AppendLine(" .rennedex-color-selector,");
        o.Append(scopeSelector).AppendLine(" .rennedex-color-selector-popup,");
        o.Append(scopeSelector).AppendLine(" .rennedex-dropdown,");
        o.Append(scopeSelector).AppendLine(" .rennedex-dropdown-popup {");
        // Light palette for the shared ColorSelection / SelectDropDown (they theme via light-dark() onto these vars).
        o.AppendLine("  --isa-color-primary: #0d6efd;");
        o.AppendLine("  --isa-color-primary-hover: #0b5ed7;");
        o.AppendLine("  --isa-color-primary-light: #e2e6ea;");
        o.AppendLine("  --isa-color-secondary: #6c757d;");
        o.AppendLine("  --isa-color-success: #198754;");
        o.AppendLine("  --isa-color-danger: #dc3545;");
        o.AppendLine("  --isa-color-danger-bg: #f8d7da;");
        o.AppendLine("  --isa-color-warning: #ffc107;");
        o.AppendLine("  --isa-color-info: #0dcaf0;");
        o.AppendLine("  --isa-color-text: #212529;");
        o.AppendLine("  --isa-color-text-muted: #6c757d;");
        o.AppendLine("  --isa-color-bg: #ffffff;");
        o.AppendLine("  --isa-color-bg-light: #f8f9fa;");
        o.AppendLine("  --isa-color-border: #dee2e6;");
        o.AppendLine("  --isa-color-border-focus: #86b7fe;");
        o.AppendLine("  --isa-color-disabled-bg: #e9ecef;");
        o.AppendLine("  --isa-color-disabled-text: #6c757d;");
        o.AppendLine("  --isa-color-track-bg: #dee2e6;");
        o.AppendLine("  --isa-color-body-bg: #ffffff;");
        o.AppendLine("  --isa-color-body: #212529;");
        o.AppendLine("  --isa-color-hover-bg: #e9ecef;");
        o.AppendLine("  --isa-color-selected-bg: #e2e6ea;");
        o.AppendLine("  --isa-color-active-bg: #d3d7db;");
        o.AppendLine("  --isa-color-surface: #f8f9fa;");
        o.AppendLine("  --isa-color-surface-alt: #f8f9fa;");
        o.AppendLine("  --isa-color-surface-hover: #e9ecef;");
        o.AppendLine("  --isa-focus-shadow: rgba(13,110,253,0.25);");
        o.AppendLine("  color: #212529;"); // inherited by the dropdown button
        o.AppendLine("}");
        // Give the swatch bases and popups an explicit background too, so the editor chrome stays light.
        o.Append(scopeSelector).AppendLine(" .rennedex-color-selector {");
        o.AppendLine("  background-color: transparent;");
        o.AppendLine("  border-color: #dee2e6;");
        o.AppendLine("}");
        o.Append(scopeSelector).AppendLine(" .rennedex-color-selector-popup {");
        o.AppendLine("  background-color: #ffffff;");
        o.AppendLine("  border-color: #dee2e6;");
        o.AppendLine("  color: #212529;");
        o.AppendLine("}");
        o.Append(scopeSelector).AppendLine(" .rennedex-dropdown {");
        o.AppendLine("  background-color: #ffffff;");
        o.AppendLine("  border-color: #dee2e6;");
        o.AppendLine("  color: #212529;");
        o.AppendLine("}");
        o.Append(scopeSelector).AppendLine(" .rennedex-dropdown-popup {");
        o.AppendLine("  background-color: #ffffff;");
        o.AppendLine("  border-color: #dee2e6;");
        o.AppendLine("  color: #212529;");
        o.AppendLine("}");
        return o.ToString();
    }

    /// <summary>A portable version of the active theme's colors: the same values with the scope swapped to <c>body</c>, so the
    /// exported page can re-map its own <c>--rennedex-*</c> variables.</summary>
    private string BuildPortableThemeCss()
    {
        // This uses the same lookup as the preview, so the exported page and the canvas pick the
        // same theme.
        var custom = ContentThemes?.FirstOrDefault(t => t.Id == _activeContentTheme);
        return custom != null
            ? BuildCustomThemeCss("body", custom)
            : BuildBuiltInThemeCss("body", _activeContentTheme);
    }
}
