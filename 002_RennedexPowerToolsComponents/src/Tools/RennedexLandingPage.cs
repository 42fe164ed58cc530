/*
 * Edits or previews a multi-page landing-page project held as tabs, backed by a JavaScript module
 * that manages the editor surface in the browser. OnParametersSet moves the bound Value, a blank
 * starter project or inline serialized data into the tab list and prepares templates, palette and
 * theme CSS. OnAfterRenderAsync imports the JS module on the first render and starts either the
 * edit-mode or the preview-mode managers; SetMode later swaps between them, and DisposeAsync tears
 * them down. The selection methods keep _selectedComponentId, _selectedSectionId, _selectedSection
 * and the grid-cell selection consistent with one another. The property handlers look up the
 * selected element, change the document model and call NotifyDocumentChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Components.Common;
using Rennedex.Licensing;

namespace Rennedex.PowerTools.Components.Tools
{
    public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Runs on every parameter update from the parent. Tabs are rebuilt only when Value is a
        /// different object from _project, compared by reference, so a re-render with the same
        /// bound project keeps the current tab state.
        /// </summary>
        protected override void OnParametersSet()
        {
            if (Value != null && !ReferenceEquals(Value, _project))
            {
                BuildTabsFromProject(Value);
            }
            else if (_tabs.Count == 0)
            {
                // ① Start with blank tab when no project is bound yet.
                var blank = new LandingPageProject { Pages = new List<LandingPageDocument> { new LandingPageDocument() } };
                BuildTabsFromProject(blank);
            }

            // ① One-way: apply Value (external/consumer binding) into the internal tab list.
            // When Value is null (no @bind-Value set by consumer), optionally load bytes from
            // InitialIsalData then InitialIsalUrl (see OnAfterRenderAsync for URL fetch).
            if (Value == null)
            {
                var b64 = InitialIsalData;
                // Inline data replaces the document only while the editor still shows the single
                // blank starter tab with no sections. A later parameter update therefore cannot
                // overwrite sections the user has added.
                if (b64 != null && b64.Length > 0 && _tabs.Count == 1 && _doc.Sections.Count == 0)
                {
                    var proj = IsalSerializer.DeserializeProject(InitialIsalData);
                    // A null result from deserialization leaves the blank starter tab in place.
                    if (proj != null) BuildTabsFromProject(proj);
                }
            }

            // When no Templates parameter is supplied, the built-in template set is used.
            _templates = Templates ?? LandingPageTemplates.GetAll();
            // Keeps at most the first 18 non-blank palette values, in dictionary order. A null or
            // empty ColorPalette gives null, not an empty list.
            _paletteColorList = ColorPalette != null && ColorPalette.Count > 0
                ? ColorPalette.Values.Where(v => !string.IsNullOrWhiteSpace(v)).Take(18).ToList()
                : null;

            // ⑦ Push theme CSS to the browser whenever PageTheme parameter changes.
            if (!string.IsNullOrWhiteSpace(PageTheme) && _activeContentTheme != PageTheme)
            {
                // The theme is recorded before the CSS is rebuilt, so a later call with the same
                // PageTheme skips this branch.
                _activeContentTheme = PageTheme;
                RebuildContentThemeCss();
                if (ContentThemeIsolation)
                {
                    // With isolation on, the portable theme CSS is also stored on the document
                    // itself, so it stays with the page data.
                    _doc.ContentThemeCss = BuildPortableThemeCss();
                }
            }
            else if (ContentThemeIsolation && string.IsNullOrEmpty(_contentThemeCss))
            {
                // Isolation is on but no CSS has been built yet, for example because PageTheme is
                // blank: the CSS is built once here.
                RebuildContentThemeCss();
            }
        }

        /// <summary>
        /// The firstRender block runs once. Every later step is guarded by _jsModule != null,
        /// because no JS call can be made until the module import has finished.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                _jsModule = await JS.InvokeAsync<IJSObjectReference>("import",
                    "./_content/Rennedex.PowerTools.Blazor/js/rennedexLandingPage.js");
                // Passes a reference to this component so the JS side can call back into .NET
                // methods.
                await _jsModule.InvokeVoidAsync("init", _editorId,
                    DotNetObjectReference.Create(this));

                // Edit mode attaches the drag-drop, keyboard, inline-editing, panel-resize and
                // hover-sync managers. Preview mode attaches only the observation and
                // page-lifecycle trackers.
                if (Mode == LandingPageMode.Edit)
                {
                    await _jsModule.InvokeVoidAsync("initDragDrop", _editorId);
                    await _jsModule.InvokeVoidAsync("initKeyboard", _editorId);
                    await _jsModule.InvokeVoidAsync("initInlineEditing", _editorId);
                    await _jsModule.InvokeVoidAsync("initPanelResize", _editorId);
                    await _jsModule.InvokeVoidAsync("initSectionsPanelResize", _editorId);
                    await _jsModule.InvokeVoidAsync("initSidebarHoverSync", _editorId);
                }
                else
                {
                    await _jsModule.InvokeVoidAsync("initObservationTracking", _editorId);
                    await _jsModule.InvokeVoidAsync("initPageLifecycle", _editorId);
                }

                // ── URL-based load (once per component instance) ─────────────────
                if (!_initialIsalUrlAttempted
                    && Value == null
                    && (InitialIsalData == null || InitialIsalData.Length == 0)
                    && !string.IsNullOrWhiteSpace(InitialIsalUrl))
                {
                    // The flag is set before the await, so the URL load is tried at most once per
                    // component instance, whatever its outcome.
                    _initialIsalUrlAttempted = true;
                    await TryLoadInitialIsalFromUrl();
                }

                // ── Startup auto-load (first render) ─────────────────────────
                if (!_startupPopupShown && Mode == LandingPageMode.Edit
                    && !ReadOnly && EnableTemplateSelector && IsProjectEmpty())
                {
                    // Check if there's at least one non-Popup template to auto-load
                    var autoLoadTemplate = _templates.Any(t =>
                        t.Behavior != LandingPageBehavior.Popup);
                    // The startup popup opens only if at least one template is not a Popup
                    // template, because only those can be auto-loaded.
                    if (autoLoadTemplate)
                    {
                        // _startupPopupShown stops the popup from reopening on later renders.
                        // StateHasChanged is needed because field changes made after a render do
                        // not trigger a render on their own.
                        _startupPopupShown = true;
                        _showStartupTemplatePopup = true;
                        StateHasChanged();
                    }
                }
            }

            // ── Load per-element CSS lazily after first render when element exists ──────────
            if (_needsAsyncCssLoad && _jsModule != null && !string.IsNullOrEmpty(_elementSelector))
            {
                // The flag is cleared before the await, so renders that happen while the CSS is
                // loading do not start a second load.
                _needsAsyncCssLoad = false;
                await LoadElementCssFromDomAsync();
            }

            if (_focusRenameInputOnNextRender && (_editingTabIdValue.HasValue || _renamingTreeNodeId != null))
            {
                // Focus is applied one render after the rename input appears, since only then does
                // the element exist. Failures are ignored, for example when the input has already
                // been removed.
                _focusRenameInputOnNextRender = false;
                try { await _renameInputRef.FocusAsync(); } catch { }
            }

            if (Mode == LandingPageMode.Edit && _jsModule != null)
            {
                // An empty string is passed when the selection is a section or is not one of the
                // toolbar-hosting sub-component types.
                var toolbarHostSubId = GetSelectedSubComponentIdForToolbar();
                try
                {
                    await _jsModule.InvokeVoidAsync(
                        "positionFormatToolbars",
                        _editorId,
                        toolbarHostSubId ?? "");
                }
                catch { /* toolbar positioning is best-effort */ }
            }

            // ── Refresh slider metrics when selection changes ─────────────────
            if (_jsModule != null && _selectedComponentId != _sliderMetricsSubId)
            {
                // The current selection is recorded before the await. RefreshElementSliderMetrics
                // calls StateHasChanged, and on the render that follows the ids are equal, so the
                // metrics are not fetched again in a loop.
                _sliderMetricsSubId = _selectedComponentId;
                await RefreshElementSliderMetrics();
            }

            if (Mode == LandingPageMode.Edit && _jsModule != null)
            {
                // Runs after every edit-mode render, so grid handles are set up again for any grid
                // markup that has been re-rendered.
                try { await _jsModule.InvokeVoidAsync("setupGridResizeHandlers", _editorId); }
                catch { /* grid resize setup is optional */ }
            }

            // JS highlighting overlay: refresh whenever the content is marked dirty
            if (_jsModule != null && _showJsEditor)
            {
                if (_jsTopHighlightDirty)
                {
                    // Each dirty flag is cleared before its call, so each text change causes at
                    // most one highlight update.
                    _jsTopHighlightDirty = false;
                    try { await _jsModule.InvokeVoidAsync("updateJsHighlight",
                        _jsTopTextareaId, _jsTopHighlightId); } catch { }
                }
                if (_jsBottomHighlightDirty)
                {
                    _jsBottomHighlightDirty = false;
                    try { await _jsModule.InvokeVoidAsync("updateJsHighlight",
                        _jsBottomTextareaId, _jsBottomHighlightId); } catch { }
                }
            }
        }

        // ── Refresh slider metrics from component settings ─────────────────
        private async Task RefreshElementSliderMetrics()
        {
            // Searches the sections in order and uses the first sub-component whose id matches. A
            // selected section id matches nothing, so the method returns early.
            if (_jsModule == null || string.IsNullOrEmpty(_selectedComponentId)) return;
            LandingPageSubComponent? sc = null;
            foreach (var sec in _doc.Sections)
            {
                sc = sec.SubComponents.FirstOrDefault(s => s.Id == _selectedComponentId);
                if (sc != null) break;
            }
            if (sc == null) return;
            try
            {
                if (sc.SubComponentType == "Text")
                {
                    // The same data attribute selector that the other JS calls use to find the
                    // sub-component in the DOM.
                    var tSel = $"[data-subcomponent-id=\"{sc.Id}\"]";
                    var wp = await _jsModule.InvokeAsync<double>("getElementWidthPercent", _editorId, tSel);
                    // Only widths from 1 to 100 percent are accepted. Any other result, such as 0
                    // when the element is not found, leaves the slider at its previous value.
                    if (wp >= 1 && wp <= 100) _textWidthSliderValue = wp;
                    // Text sliders show HTML-tag-specific font size (<h1>–<h6>, <p>), fall back to wrapper
                    var fs = await _jsModule.InvokeAsync<double>("getComputedFontSizePx", _editorId,
                        tSel + " h1, " + tSel + " h2, " + tSel + " h3, " + tSel + " h4, " + tSel + " h5, " + tSel + " h6, " + tSel + " p");
                    // If no heading or paragraph inside the text gives a size of at least 4px (for
                    // example, 0 when there is none), the wrapper element's own font size is used.
                    if (fs < 4) fs = await _jsModule.InvokeAsync<double>("getComputedFontSizePx", _editorId, tSel);
                    // Sizes outside 4–300px are ignored, so an unmeasurable element does not move
                    // the slider.
                    if (fs >= 4 && fs <= 300) _fontSizeSliderValue = fs;
                }
                else if (sc.SubComponentType == "Button")
                {
                    // Button sliders show the computed font size reported by JS
                    var fs = await _jsModule.InvokeAsync<double>("getCurrentFontSizePx", _editorId);
                    // Same 4–300px guard for the button font-size slider.
                    if (fs >= 4 && fs <= 300) _buttonFontSizeSliderValue = fs;
                }
                // The slider fields changed after the render, so the component has to be asked to
                // render again to show them.
                StateHasChanged();
            }
            catch { }
        }

        // ── Get selected sub-component ID for toolbar positioning ─────────────────

        private string? GetSelectedSubComponentIdForToolbar()
        {
            // Returns the sub-component id only for the listed types that host a format toolbar. A
            // section id, an unknown id or any other type gives null.
            if (string.IsNullOrEmpty(_selectedComponentId)) return null;
            foreach (var sec in _doc.Sections)
            {
                var sc = sec.SubComponents.FirstOrDefault(s => s.Id == _selectedComponentId);
                if (sc != null)
                    return sc.SubComponentType is "Text" or "Grid" or "Button" or "Image"
                        or "FeatureCard" or "PricingTier" or "TestimonialCard" or "CarouselItem"
                        ? sc.Id : null;
            }
            return null;
        }

        // ── IAsyncDisposable ──────────────────────────────────────────────────

        public async ValueTask DisposeAsync()
        {
            // Unsubscribes first, so a culture change during teardown cannot reach a component
            // that is being disposed.
            if (RennedexAppState != null)
            {
                RennedexAppState.CultureChanged -= OnCultureChanged;
            }

            _htmlAutoSaveTimer?.Dispose();
            _cssAutoApplyTimer?.Dispose();
            _fieldDebounceTimer?.Cancel();
            _bgDebounceTimer?.Cancel();
            // The edit-mode and preview-mode managers are both torn down whatever the current Mode
            // is, and "dispose" is called last for the editor as a whole.
            if (_jsModule != null)
            {
                try
                {
                    await _jsModule.InvokeVoidAsync("disposeInlineEditing", _editorId);
                    await _jsModule.InvokeVoidAsync("disposeCssPicker", _editorId);
                    await _jsModule.InvokeVoidAsync("disposeKeyboard", _editorId);
                    await _jsModule.InvokeVoidAsync("disposePanelResize", _editorId);
                    await _jsModule.InvokeVoidAsync("disposeSectionsPanelResize", _editorId);
                    await _jsModule.InvokeVoidAsync("disposeObservationTracking", _editorId);
                    await _jsModule.InvokeVoidAsync("disposePageLifecycle", _editorId);
                    await _jsModule.InvokeVoidAsync("dispose", _editorId);
                }
                catch (JSDisconnectedException) { }
                // The module reference is disposed in its own try, so it is still released if the
                // teardown calls above hit a disconnected circuit.
                try { await _jsModule.DisposeAsync(); }
                catch (JSDisconnectedException) { }
            }
        }

        /// <summary>
        /// Mode is set locally and reported through ModeChanged for two-way binding, then the JS
        /// managers are swapped. Each branch stops the other mode's managers before starting its
        /// own, so the two sets never run at the same time.
        /// </summary>
        private async Task SetMode(LandingPageMode mode)
        {
            Mode = mode;
            await ModeChanged.InvokeAsync(mode);
            if (_jsModule != null)
            {
                if (mode == LandingPageMode.Edit)
                {
                    // Requests a render of the edit-mode markup before the edit managers are
                    // attached to it.
                    await InvokeAsync(StateHasChanged);

                    // Dispose preview-mode observers BEFORE initialising edit managers.
                    await _jsModule.InvokeVoidAsync("disposePageLifecycle", _editorId);
                    await _jsModule.InvokeVoidAsync("disposeObservationTracking", _editorId);

                    await _jsModule.InvokeVoidAsync("initDragDrop", _editorId);
                    await _jsModule.InvokeVoidAsync("initKeyboard", _editorId);
                    await _jsModule.InvokeVoidAsync("initInlineEditing", _editorId);
                    await _jsModule.InvokeVoidAsync("initPanelResize", _editorId);
                    await _jsModule.InvokeVoidAsync("initSectionsPanelResize", _editorId);
                    await _jsModule.InvokeVoidAsync("initSidebarHoverSync", _editorId);
                }
                else
                {
                    // Stop edit-mode managers first, before re-enabling preview observers.
                    await _jsModule.InvokeVoidAsync("disposePanelResize", _editorId);
                    await _jsModule.InvokeVoidAsync("disposeSectionsPanelResize", _editorId);
                    await _jsModule.InvokeVoidAsync("disposeInlineEditing", _editorId);
                    await _jsModule.InvokeVoidAsync("disposeKeyboard", _editorId);
                    // Now start preview-mode observers.
                    await _jsModule.InvokeVoidAsync("initObservationTracking", _editorId);
                    await _jsModule.InvokeVoidAsync("initPageLifecycle", _editorId);
                }
            }
        }

        // ── Section selection ─────────────────────────────────────────────────

        private void SelectSection(string sectionId)
        {
            // Selection is ignored outside edit mode. The section id also becomes
            // _selectedComponentId, so the toolbar lookup returns null for a section.
            if (Mode != LandingPageMode.Edit) return;
            _selectedSectionId = sectionId;
            _selectedSection = _doc.Sections.FirstOrDefault(s => s.Id == sectionId);
            _selectedComponentId = sectionId;      // top-level selection
            _selectedFieldKey = null;              // sub-component-level (cleared)
            _propsTab = "components";              // back to single-panel mode
            _editingSliderField = null;
            // ScrollToSection is not awaited; the scroll runs without blocking the selection
            // update.
            ScrollToSection(sectionId);

            // Refresh CSS + HTML editors to reflect the newly selected target element
            if (_sidebarTab == "css") { LoadCssEditorContent(); }
            else if (_sidebarTab == "html" && _htmlEditorMode == "selected") { LoadHtmlEditorContent(); }
        }

        /// <summary>
        /// Used by the sidebar. SelectComponent accepts both section and sub-component ids, and
        /// after selecting, the open HTML or CSS editor is scrolled to the section's text.
        /// </summary>
        private async void SelectSectionFromSidebar(string sectionId)
        {
            SelectComponent(sectionId);
            ScrollToSection(sectionId);
            if (_sidebarTab == "html" && _htmlEditorMode == "page" && _jsModule != null)
            {
                // Find the section's HTML range in _htmlEditorContent and scroll there
                var sec = _doc.Sections.FirstOrDefault(s => s.Id == sectionId);
                if (sec != null)
                {
                    // The offset is the character index of the first ordinal match of this marker
                    // in the page HTML. If the label, id or marker text differ, idx is -1 and
                    // nothing scrolls.
                    var marker = $"<!-- ══ Section: {sec.Label} ({sec.Id})";
                    var idx = _htmlEditorContent.IndexOf(marker, System.StringComparison.Ordinal);
                    if (idx >= 0)
                        await _jsModule.InvokeVoidAsync("scrollEditorToOffset", _editorId, "rennedex-lp-html-textarea", idx);
                }
            }
            if (_sidebarTab == "css" && _jsModule != null)
            {
                // Find the section's CSS range in the CSS editor content and scroll there
                var sec = _doc.Sections.FirstOrDefault(s => s.Id == sectionId);
                if (sec != null)
                {
                    // This CSS marker contains only the label, so with two sections both labelled
                    // "Hero" the editor scrolls to the first one.
                    var marker = "/* ── Section: " + sec.Label;
                    var idx = _cssEditorContent.IndexOf(marker, System.StringComparison.Ordinal);
                    if (idx >= 0)
                        await _jsModule.InvokeVoidAsync("scrollEditorToOffset", _editorId, "rennedex-lp-css-textarea", idx);
                }
            }
            if (_sidebarTab == "html" && _htmlEditorMode == "selected")
            {
                _selectedSection = _doc.Sections.FirstOrDefault(s => s.Id == sectionId);
                LoadHtmlEditorContent();
            }
            // Needed because this async void handler changes state after its awaits, when
            // automatic re-rendering no longer covers it.
            StateHasChanged();
        }

        /// <summary>
        /// First tries componentId as a section id. If that fails, it treats the id as a
        /// sub-component and selects the section that contains it. Grid-cell and card-field
        /// selection are always cleared.
        /// </summary>
        private void SelectComponent(string componentId)
        {
            if (Mode != LandingPageMode.Edit) return;
            _selectedComponentId = componentId;// Click on a sub-component: also select its parent section
            _selectedGridId = null;               // clear any cell selection
            _selectedCellIndex = null;
            _selectedSubFieldKey = null;          // no focused card field
            _selectedSection = _doc.Sections.FirstOrDefault(s => s.Id == _selectedComponentId);
            _selectedSectionId = _selectedSection?.Id;
            if (_selectedSection == null)
            {
                // Clicked a sub-component inside a section — find its parent
                foreach (var sec in _doc.Sections)
                {
                    if (sec.SubComponents.Any(sc => sc.Id == _selectedComponentId))
                    {
                        _selectedSectionId = sec.Id;
                        _selectedSection = sec;
                        break;
                    }
                }
            }
            _propsTab = "components";             // back to single-panel mode
            _editingSliderField = null;

            // Refresh CSS + HTML editors to reflect the newly selected target element
            if (_sidebarTab == "css") { LoadCssEditorContent(); }
            else if (_sidebarTab == "html" && _htmlEditorMode == "selected") { LoadHtmlEditorContent(); }
        }

        private void SelectSubField(string componentId, string fieldKey)
        {
            // SelectComponent clears _selectedSubFieldKey, so the field key has to be set after
            // the call, not before.
            SelectComponent(componentId);
            _selectedSubFieldKey = fieldKey;
        }

        private void ToggleCardExpand(string cardId)
        {
            if (_expandedCards.Contains(cardId)) _expandedCards.Remove(cardId);
            else _expandedCards.Add(cardId);
        }

        /// <summary>
        /// Card types whose individual fields can be selected through SelectSubField.
        /// </summary>
        private bool IsCardWithFields(LandingPageSubComponent sc) =>
            sc.SubComponentType == "FeatureCard"
            || sc.SubComponentType == "TestimonialCard"
            || sc.SubComponentType == "PricingTier";

        /// <summary>
        /// Selecting a cell makes the grid itself the selected component and its containing section
        /// the selected section. Only the CSS editor is refreshed here, not the HTML editor.
        /// </summary>
        private void SelectGridCell(string gridId, int cellIndex)
        {
            if (Mode != LandingPageMode.Edit) return;
            _selectedGridId = gridId;
            _selectedCellIndex = cellIndex;
            _selectedComponentId = gridId;
            _selectedSubFieldKey = null;
            _selectedSection = _doc.Sections.FirstOrDefault(s => s.SubComponents.Any(sc => sc.Id == gridId));
            _selectedSectionId = _selectedSection?.Id;
            _propsTab = "components";
            _editingSliderField = null;
            if (_sidebarTab == "css") LoadCssEditorContent();
        }

        private void ToggleExpand(string sectionId)
        {
            if (_expandedSections.Contains(sectionId)) _expandedSections.Remove(sectionId);
            else _expandedSections.Add(sectionId);
        }

        private void ToggleGridExpand(string gridId)
        {
            if (_expandedGrids.Contains(gridId)) _expandedGrids.Remove(gridId);
            else _expandedGrids.Add(gridId);
        }

        private void ToggleCellExpand(string cellKey)
        {
            if (_expandedGridCells.Contains(cellKey)) _expandedGridCells.Remove(cellKey);
            else _expandedGridCells.Add(cellKey);
        }

        /// <summary>
        /// Creates the dictionary and the entry on demand and stores them on the grid, so it is
        /// meant for writes. PeekCellSettings reads without adding empty entries.
        /// </summary>
        private LandingPageCellSettings GetOrCreateCellSettings(LandingPageSubComponent grid, int cellIndex)
        {
            grid.CellSettings ??= new Dictionary<int, LandingPageCellSettings>();
            if (!grid.CellSettings.TryGetValue(cellIndex, out var s))
            {
                s = new LandingPageCellSettings();
                grid.CellSettings[cellIndex] = s;
            }
            return s;
        }

        private LandingPageCellSettings? PeekCellSettings(LandingPageSubComponent grid, int cellIndex)
        {
            if (grid.CellSettings == null) return null;
            if (!grid.CellSettings.TryGetValue(cellIndex, out var s)) return null;
            return s;
        }

        /// <summary>Builds margin/padding inline style from vertical + horizontal pairs.</summary>
        private static string BuildSpacingStyle(LandingPageSubComponent sc)
        {
            int mv = sc.MarginVertical;
            int mh = sc.MarginHorizontal;
            int pv = sc.PaddingVertical;
            int ph = sc.PaddingHorizontal;
            string s = "";
            if (mv != 0 || mh != 0) s += $"margin:{mv}px {mh}px;";
            if (pv != 0 || ph != 0) s += $"padding:{pv}px {ph}px;";
            return s;
        }

        /// <summary>Gets the currently selected sub-component, or null if none is selected.</summary>
        private LandingPageSubComponent? GetSelectedSubComponent()
        {
            // Returns null when the selected id belongs to a section, since only sub-components
            // are searched.
            if (_selectedComponentId == null) return null;
            return _doc.Sections
                .SelectMany(s => s.SubComponents)
                .FirstOrDefault(sc => sc.Id == _selectedComponentId);
        }

        // ── Spacing popover toggles ───────────────────────────────────────────

        private void ToggleSpacingMarginPopover()
        {
            // The margin and padding popovers are mutually exclusive: opening one closes the
            // other.
            _showSpacingMarginPopover = !_showSpacingMarginPopover;
            _showSpacingPaddingPopover = false;
        }

        private void ToggleSpacingPaddingPopover()
        {
            _showSpacingPaddingPopover = !_showSpacingPaddingPopover;
            _showSpacingMarginPopover = false;
        }

        private void OnMarginVerticalChanged(double value)
        {
            var sc = GetSelectedSubComponent();
            if (sc == null) return;
            // Math.Round rounds halves to the nearest even number, so a slider value of 12.5 is
            // stored as 12.
            sc.MarginVertical = (int)Math.Round(value);
            NotifyDocumentChanged();
        }
        private void OnMarginHorizontalChanged(double value)
        {
            var sc = GetSelectedSubComponent();
            if (sc == null) return;
            sc.MarginHorizontal = (int)Math.Round(value);
            NotifyDocumentChanged();
        }
        private void OnPaddingVerticalChangedSub(double value)
        {
            var sc = GetSelectedSubComponent();
            if (sc == null) return;
            sc.PaddingVertical = (int)Math.Round(value);
            NotifyDocumentChanged();
        }
        private void OnPaddingHorizontalChangedSub(double value)
        {
            var sc = GetSelectedSubComponent();
            if (sc == null) return;
            sc.PaddingHorizontal = (int)Math.Round(value);
            NotifyDocumentChanged();
        }

        private void ToggleImageWidthPopover()
        {
            _showImageWidthPopover = !_showImageWidthPopover;
            _showImageHeightPopover = false;
        }

        private void ToggleImageHeightPopover()
        {
            _showImageHeightPopover = !_showImageHeightPopover;
            _showImageWidthPopover = false;
        }

        /// <summary>
        /// With the scale locked, the ratio is taken from the old size before the width is
        /// replaced. For example, 400×300 set to width 200 gives a ratio of 0.75 and a height of
        /// 150, never less than 1. If either old dimension or the new width is 0 or less, only the
        /// width changes.
        /// </summary>
        private void OnImageWidthPxChanged(double value)
        {
            var sc = GetSelectedSubComponent();
            if (sc == null || sc.SubComponentType != "Image") return;
            int newW = (int)Math.Round(value);
            if (sc.ImageLockScale && sc.ImageWidthPx > 0 && sc.ImageHeightPx > 0 && newW > 0)
            {
                double ratio = (double)sc.ImageHeightPx / sc.ImageWidthPx;
                sc.ImageHeightPx = Math.Max(1, (int)Math.Round(newW * ratio));
            }
            sc.ImageWidthPx = newW;
            NotifyDocumentChanged();
        }

        /// <summary>
        /// The mirror of the width handler. For example, 400×300 set to height 150 gives a ratio of
        /// about 1.333 and a width of 200.
        /// </summary>
        private void OnImageHeightPxChanged(double value)
        {
            var sc = GetSelectedSubComponent();
            if (sc == null || sc.SubComponentType != "Image") return;
            int newH = (int)Math.Round(value);
            if (sc.ImageLockScale && sc.ImageWidthPx > 0 && sc.ImageHeightPx > 0 && newH > 0)
            {
                double ratio = (double)sc.ImageWidthPx / sc.ImageHeightPx;
                sc.ImageWidthPx = Math.Max(1, (int)Math.Round(newH * ratio));
            }
            sc.ImageHeightPx = newH;
            NotifyDocumentChanged();
        }

        private void ToggleImageLockScale()
        {
            var sc = GetSelectedSubComponent();
            if (sc == null || sc.SubComponentType != "Image") return;
            sc.ImageLockScale = !sc.ImageLockScale;
            NotifyDocumentChanged();
        }

        /// <summary>
        /// When a grid cell is selected, its settings take priority over the section's. Null is
        /// stored as an empty string, and a missing grid or section returns without sending a
        /// change notification.
        /// </summary>
        private void OnLayoutDisplayChanged(string? value)
        {
            // If a Grid cell is selected, write to that cell's settings.
            if (_selectedGridId != null && _selectedCellIndex != null)
            {
                var grid = _doc.Sections
                    .SelectMany(s => s.SubComponents)
                    .FirstOrDefault(c => c.Id == _selectedGridId && c.SubComponentType == "Grid");
                if (grid == null) return;
                GetOrCreateCellSettings(grid, _selectedCellIndex.Value).Display = value ?? "";
            }
            else
            {
                var sec = _doc.Sections.FirstOrDefault(s => s.Id == _selectedSectionId);
                if (sec == null) return;
                sec.Display = value ?? "";
            }
            NotifyDocumentChanged();
        }

        /// <summary>
        /// The same routing as OnLayoutDisplayChanged, applied to justify-content.
        /// </summary>
        private void OnLayoutJustifyChanged(string? value)
        {
            if (_selectedGridId != null && _selectedCellIndex != null)
            {
                var grid = _doc.Sections
                    .SelectMany(s => s.SubComponents)
                    .FirstOrDefault(c => c.Id == _selectedGridId && c.SubComponentType == "Grid");
                if (grid == null) return;
                GetOrCreateCellSettings(grid, _selectedCellIndex.Value).JustifyContent = value ?? "";
            }
            else
            {
                var sec = _doc.Sections.FirstOrDefault(s => s.Id == _selectedSectionId);
                if (sec == null) return;
                sec.JustifyContent = value ?? "";
            }
            NotifyDocumentChanged();
        }

        /// <summary>
        /// Cell background applies only when a grid cell is selected; otherwise nothing happens.
        /// </summary>
        private void OnCellBackgroundColorChanged(string? value)
        {
            if (_selectedGridId == null || _selectedCellIndex == null) return;
            var grid = _doc.Sections
                .SelectMany(s => s.SubComponents)
                .FirstOrDefault(c => c.Id == _selectedGridId && c.SubComponentType == "Grid");
            if (grid == null) return;
            GetOrCreateCellSettings(grid, _selectedCellIndex.Value).BackgroundColor = value ?? "";
            NotifyDocumentChanged();
        }

        /// <summary>
        /// Does nothing before the JS module has been imported on the first render.
        /// </summary>
        private async void ScrollToSection(string sectionId)
        {
            if (_jsModule != null)
                await _jsModule.InvokeVoidAsync("scrollToSection", _editorId, sectionId);
        }
    }
}
