/*
 * Holds the rename input's state and builds the bottom sheets used to edit the landing page on
 * small screens. The Set…PanelOpen methods flip one flag per sheet; opening the HTML or CSS sheet
 * also reloads that editor's text first. Each Render…SheetBody method builds one sheet's markup
 * with RenderTreeBuilder. They read state shared across the partial class, such as _doc,
 * _selectedComponentId, _selectedSection and the editor buffers, and wire events back to handlers
 * defined elsewhere in the class. Picking a section and the save, export and cancel buttons clear
 * their sheet's flag as part of the handler, so that sheet closes after the action.
 */
using System.Globalization;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
{
    #region Rename

    /// <summary>
    /// Receives the rendered rename input's element reference and keeps it in _renameInputRef, so
    /// other members can address that element after rendering.
    /// </summary>
    private void CaptureRenameInputRef(ElementReference value)
    {
        _renameInputRef = value;
    }

    /// <summary>
    /// Runs on every input event and copies the typed text into _renameDraft. A null event value is
    /// stored as an empty string, so the draft is never null.
    /// </summary>
    private void OnRenameDraftInput(ChangeEventArgs e)
    {
        _renameDraft = e.Value?.ToString() ?? string.Empty;
    }

    #endregion

    #region Mobile Sheets

    /// <summary>
    /// Only sets the flag; the sections sheet needs no preloading because it reads _doc directly
    /// each time it renders.
    /// </summary>
    private void SetMobileSectionsPanelOpen(bool open)
    {
        _mobileSectionsPanelOpen = open;
    }

    private void SetMobileEditPanelOpen(bool open)
    {
        _mobileEditPanelOpen = open;
    }

    /// <summary>
    /// Opening reloads the HTML buffer so the sheet shows the current selection or page rather than
    /// stale text. Closing leaves the buffer untouched.
    /// </summary>
    private void SetMobileHtmlPanelOpen(bool open)
    {
        _mobileHtmlPanelOpen = open;
        if (open)
            LoadHtmlEditorContent();
    }

    /// <summary>
    /// Same pattern as the HTML sheet: the CSS buffer is refreshed only when the sheet opens.
    /// </summary>
    private void SetMobileCssPanelOpen(bool open)
    {
        _mobileCssPanelOpen = open;
        if (open)
            LoadCssEditorContent();
    }

    private void SetMobileSavePanelOpen(bool open)
    {
        _mobileSavePanelOpen = open;
    }

    /// <summary>Section list with move and delete actions for the mobile sections sheet.</summary>
    private void RenderMobileSectionsSheetBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rennedex-lp-mobile-sheet-body");

        // The header holds only the move buttons. Each button is disabled when the matching
        // CanMoveSelected check returns false, so a move never runs from a position where it is
        // not allowed.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "rennedex-lp-sidebar-header rennedex-lp-sidebar-header-inline");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "rennedex-lp-sidebar-actions");

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", "rennedex-lp-btn rennedex-lp-btn-sm");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MoveSelectedUp));
        builder.AddAttribute(9, "title", L("LandingPage_MoveUp", "Move up"));
        builder.AddAttribute(10, "disabled", !CanMoveSelectedUp());
        builder.AddMarkupContent(11, "↑");
        builder.CloseElement();

        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "rennedex-lp-btn rennedex-lp-btn-sm");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MoveSelectedDown));
        builder.AddAttribute(15, "title", L("LandingPage_MoveDown", "Move down"));
        builder.AddAttribute(16, "disabled", !CanMoveSelectedDown());
        builder.AddMarkupContent(17, "↓");
        builder.CloseElement();

        // The first close ends the actions div and the second ends the header div, matching the
        // two opens above.
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "rennedex-lp-section-list");
        // Rows are listed by each section's Order value, not by their position in the list, so the
        // sheet matches the page's rendered order. Sequence numbers repeat on every pass, which is
        // how Blazor expects loop bodies to be numbered.
        foreach (var sec in _doc.Sections.OrderBy(s => s.Order))
        {
            var selected = _selectedComponentId == sec.Id;

            builder.OpenElement(20, "div");
            // The class string always carries both slots. An unselected, visible row gets
            // "rennedex-lp-section-item" with two trailing spaces, which the browser ignores.
            builder.AddAttribute(21, "class", $"rennedex-lp-section-item {(selected ? "selected" : "")} {(!sec.IsVisible ? "hidden-section" : "")}");
            // Tapping a row selects that section and then clears the sheet flag, so the sheet
            // closes on the re-render. The lambda captures sec, which is a fresh variable on each
            // foreach pass, so each row selects its own section.
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                SelectSectionFromSidebar(sec.Id);
                _mobileSectionsPanelOpen = false;
            }));

            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "rennedex-lp-section-icon");
            builder.AddContent(25, GetSectionIcon(sec.SectionType));
            builder.CloseElement();

            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "rennedex-lp-section-label");
            builder.AddContent(28, LSectionLabel(sec));
            builder.CloseElement();

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "rennedex-lp-section-actions");
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "rennedex-lp-btn-icon rennedex-lp-trash-btn");
            builder.AddAttribute(33, "title", L("LandingPage_Delete", "Delete"));
            // Delete is blocked in read-only mode. It goes through ConfirmDeleteSection instead of
            // removing the section directly.
            builder.AddAttribute(34, "disabled", ReadOnly);
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDeleteSection(sec)));
            // Stopping propagation keeps this click from also reaching the row's onclick. Without
            // it, tapping delete would also select the section and close the sheet.
            builder.AddEventStopPropagationAttribute(36, "onclick", true);
            builder.AddMarkupContent(37, "<svg viewBox=\"0 0 16 16\" width=\"12\" height=\"12\"><path d=\"M2 4h12M5 4V3h6v1M4 4l1 9h6l1-9\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>Tracking ID and field editors for the selected element in the mobile edit sheet.</summary>
    private void RenderMobileEditSheetBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rennedex-lp-mobile-sheet-body");

        // GetSelectedEntity returns a tuple. In this method, a null Item1 means nothing is
        // selected, Item2 is the header text, Item3 feeds the type badge, Item4 is the field list
        // and Item5 is true when the selection is a whole section.
        var mobileSelEntity = GetSelectedEntity();
        if (mobileSelEntity.Item1 is null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "rennedex-lp-editor-hint");
            builder.AddContent(4, L("LandingPage_Mobile_EditEmptyState", "Tap an element in the preview to edit."));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "rennedex-lp-detail-panel");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "rennedex-lp-detail-header");
            builder.OpenElement(9, "span");
            builder.AddContent(10, mobileSelEntity.Item2);
            builder.CloseElement();
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "rennedex-lp-props-type");
            builder.AddContent(13, LTypeBadge(mobileSelEntity.Item3));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "rennedex-lp-detail-body");

            // For a section, the target is looked up across every section in _doc. For a
            // sub-component, it is searched only inside _selectedSection, so the result is null
            // when no section is selected or the id is not found there.
            object? trackingTarget = mobileSelEntity.Item5
                ? _doc.Sections.FirstOrDefault(s => s.Id == _selectedComponentId)
                : _selectedSection?.SubComponents.FirstOrDefault(sc => sc.Id == _selectedComponentId);
            // Any other result, including null, yields an empty string. In that case the field
            // below is not rendered at all.
            var trackingId = trackingTarget switch
            {
                LandingPageSection section => section.TrackingId,
                LandingPageSubComponent subComponent => subComponent.TrackingId,
                _ => ""
            };

            // The tracking field is shown only when a concrete section or sub-component was found.
            // Edits go through OnTrackingIdChanged rather than being written here.
            if (trackingTarget is not null)
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "rennedex-lp-field");
                builder.OpenElement(18, "label");
                builder.AddAttribute(19, "class", "rennedex-lp-field-label");
                builder.AddContent(20, L("LandingPage_TrackingId", "Tracking ID"));
                builder.CloseElement();
                builder.OpenComponent<RennedexTextInput>(21);
                builder.AddComponentParameter(22, "Value", trackingId);
                builder.AddComponentParameter(23, "Placeholder", L("LandingPage_TrackingIdPlaceholder", "e.g. hero-cta"));
                builder.AddComponentParameter(24, "Disabled", ReadOnly);
                builder.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<string>(this, OnTrackingIdChanged));
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Field editors appear only for sub-components. A selected section shows just its
            // tracking ID, even when Item4 carries fields.
            if (!mobileSelEntity.Item5 && mobileSelEntity.Item4 is not null)
            {
                foreach (var field in mobileSelEntity.Item4)
                {
                    // The ValueChanged lambdas below close over capturedField and sc, which are
                    // new locals on each pass, so each editor updates its own field.
                    var capturedField = field;
                    // This lookup repeats the one used for trackingTarget. When it finds nothing,
                    // the label is still written but no input follows it.
                    var sc = _selectedSection?.SubComponents.FirstOrDefault(x => x.Id == _selectedComponentId);

                    builder.OpenElement(26, "div");
                    builder.AddAttribute(27, "class", "rennedex-lp-field");
                    builder.OpenElement(28, "label");
                    builder.AddAttribute(29, "class", "rennedex-lp-field-label");
                    builder.AddContent(30, LField(capturedField));
                    builder.CloseElement();

                    if (capturedField.FieldType == LandingPageFieldType.Number && sc is not null)
                    {
                        // The stored value is parsed with the invariant culture, so "12.5" reads
                        // as 12.5 whatever the user's locale is. An unparsable or empty value
                        // falls back to Min, or to 0 when Min is null. For example, "abc" with no
                        // Min shows the slider at 0.
                        var value = float.TryParse(capturedField.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                            ? number
                            : capturedField.Min.GetValueOrDefault();

                        builder.OpenComponent<RennedexSlider>(31);
                        builder.AddComponentParameter(32, "Value", (double)value);
                        // Missing bounds default to 0 for Min, 100 for Max and 1 for Step. A field
                        // with none of them set becomes a 0–100 slider moving in steps of 1.
                        builder.AddComponentParameter(33, "Min", (double)capturedField.Min.GetValueOrDefault());
                        builder.AddComponentParameter(34, "Max", (double)capturedField.Max.GetValueOrDefault(100));
                        builder.AddComponentParameter(35, "Step", (double)capturedField.Step.GetValueOrDefault(1));
                        builder.AddComponentParameter(36, "Disabled", ReadOnly);
                        // The slider's double is written back as invariant text, so 12.5 is stored
                        // as "12.5" and never as "12,5". That keeps it readable by the parse above
                        // on the next render.
                        builder.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<double>(this,
                            v => UpdateSubComponentField(sc, capturedField, v.ToString(CultureInfo.InvariantCulture))));
                        builder.CloseComponent();
                    }
                    else if (sc is not null)
                    {
                        // Every field type other than Number gets a plain text input bound to the
                        // field's raw string value.
                        builder.OpenComponent<RennedexTextInput>(38);
                        builder.AddComponentParameter(39, "Value", capturedField.Value);
                        builder.AddComponentParameter(40, "Placeholder", capturedField.Placeholder);
                        builder.AddComponentParameter(41, "Disabled", ReadOnly);
                        builder.AddComponentParameter(42, "ValueChanged", EventCallback.Factory.Create<string>(this,
                            v => UpdateSubComponentField(sc, capturedField, v)));
                        builder.CloseComponent();
                    }

                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>HTML code editor for the mobile HTML sheet.</summary>
    private void RenderMobileHtmlSheetBody(RenderTreeBuilder builder, bool isMobile)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rennedex-lp-mobile-sheet-body rennedex-lp-mobile-sheet-body-code");

        // The landscape tip is added only when the caller passes isMobile. The editor itself
        // renders the same either way.
        if (isMobile)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "rennedex-lp-mobile-landscape-hint");
            builder.AddContent(4, L("LandingPage_Mobile_LandscapeHint", "Tip: rotate to landscape for easier editing."));
            builder.CloseElement();
        }

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "rennedex-lp-editor-pane");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "rennedex-lp-editor-toggle");

        builder.OpenElement(9, "label");
        // The two radios share the name "htmlModeMob", so the browser treats them as one group.
        // _htmlEditorMode holds "selected" or "page" and drives both the checked state and the
        // active class.
        builder.AddAttribute(10, "class", $"rennedex-lp-editor-radio {(_htmlEditorMode == "selected" ? "active" : "")}");
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "type", "radio");
        builder.AddAttribute(13, "name", "htmlModeMob");
        builder.AddAttribute(14, "checked", _htmlEditorMode == "selected");
        // Switching mode reloads the buffer right away, so the textarea shows the selected
        // section's HTML or the whole page's HTML to match the new mode.
        builder.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () =>
        {
            _htmlEditorMode = "selected";
            LoadHtmlEditorContent();
        }));
        builder.CloseElement();
        builder.AddContent(16, L("LandingPage_HtmlModeSelected", "Selected object"));
        builder.CloseElement();

        builder.OpenElement(17, "label");
        builder.AddAttribute(18, "class", $"rennedex-lp-editor-radio {(_htmlEditorMode == "page" ? "active" : "")}");
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "type", "radio");
        builder.AddAttribute(21, "name", "htmlModeMob");
        builder.AddAttribute(22, "checked", _htmlEditorMode == "page");
        builder.AddAttribute(23, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () =>
        {
            _htmlEditorMode = "page";
            LoadHtmlEditorContent();
        }));
        builder.CloseElement();
        builder.AddContent(24, L("LandingPage_HtmlModeEntirePage", "Entire page"));
        builder.CloseElement();

        builder.CloseElement();

        // "Selected object" mode needs a selected section. Without one, only a hint is shown and
        // no editor is built.
        if (_htmlEditorMode == "selected" && _selectedSection is null)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "rennedex-lp-editor-hint");
            builder.AddContent(27, L("LandingPage_HintSelectSectionHtml", "Select a section to edit its HTML."));
            builder.CloseElement();
        }
        else
        {
            // The reset button appears only while HasAnyHtmlOverride reports an override, and it
            // is disabled in read-only mode.
            if (HasAnyHtmlOverride())
            {
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "rennedex-lp-editor-hint rennedex-lp-editor-override-hint");
                builder.OpenElement(30, "span");
                builder.AddContent(31, L("LandingPage_HintHtmlOverride", "Edits replace the section's structured rendering."));
                builder.CloseElement();
                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "type", "button");
                builder.AddAttribute(34, "class", "rennedex-lp-editor-reset-btn");
                builder.AddAttribute(35, "disabled", ReadOnly);
                builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetHtmlOverride));
                builder.AddContent(37, L("LandingPage_ResetToStructured", "Reset to structured"));
                builder.CloseElement();
                builder.CloseElement();
            }

            // The pre shows RenderHtmlTokens output for the same text as the textarea. aria-hidden
            // keeps that copy out of the accessibility tree, so only the textarea is announced.
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "rennedex-lp-highlight-editor");
            builder.OpenElement(40, "pre");
            builder.AddAttribute(41, "class", "rennedex-lp-highlight-pre");
            builder.AddAttribute(42, "aria-hidden", "true");
            builder.AddContent(43, RenderHtmlTokens(_htmlEditorContent));
            builder.CloseElement();
            builder.OpenElement(44, "textarea");
            builder.AddAttribute(45, "class", "rennedex-lp-highlight-textarea rennedex-lp-html-textarea");
            builder.AddAttribute(46, "spellcheck", "false");
            builder.AddAttribute(47, "value", _htmlEditorContent);
            builder.AddAttribute(48, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnHtmlEditorInput));
            // The browser already holds what was typed: without this the re-render after each
            // keystroke writes the value back and the caret jumps to the end.
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnHtmlEditorClick));
            // The key includes _htmlEditorVersion. When the version changes, Blazor discards the
            // old textarea and builds a new one, which pushes the new content in even though the
            // value attribute is otherwise not written back.
            builder.SetKey($"mob-html-{_htmlEditorVersion}");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>CSS code editor with element picker for the mobile CSS sheet.</summary>
    private void RenderMobileCssSheetBody(RenderTreeBuilder builder, bool isMobile)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rennedex-lp-mobile-sheet-body rennedex-lp-mobile-sheet-body-code");

        if (isMobile)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "rennedex-lp-mobile-landscape-hint");
            builder.AddContent(4, L("LandingPage_Mobile_LandscapeHint", "Tip: rotate to landscape for easier editing."));
            builder.CloseElement();
        }

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "rennedex-lp-editor-pane");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "rennedex-lp-css-picker-bar");
        builder.OpenElement(9, "button");
        // One button toggles picker mode. Its label reads Cancel while the picker is active and
        // Pick Element otherwise, and the active class marks that state.
        builder.AddAttribute(10, "class", $"rennedex-lp-btn rennedex-lp-btn-sm {(_cssPickerActive ? "active" : "")}");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCssPicker));
        builder.AddContent(12, _cssPickerActive ? L("LandingPage_Cancel", "Cancel") : L("LandingPage_PickElement", "Pick Element"));
        builder.CloseElement();

        // Clear and the selector preview appear only after a selector has been picked. The title
        // shows the full selector on hover, while the inline flex style lets the span shrink
        // inside the bar.
        if (!string.IsNullOrEmpty(_pickedCssSelector))
        {
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "class", "rennedex-lp-btn rennedex-lp-btn-sm");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearPickedElement));
            builder.AddContent(16, L("LandingPage_Clear", "Clear"));
            builder.CloseElement();
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "rennedex-lp-css-selector-preview");
            builder.AddAttribute(19, "title", _pickedCssSelector);
            builder.AddAttribute(20, "style", "flex:1;min-width:0;");
            builder.AddContent(21, _pickedCssSelector);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The CSS editor uses the same overlay pattern as the HTML sheet, with a token-colored pre
        // and a textarea over the same buffer.
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "rennedex-lp-highlight-editor");
        builder.OpenElement(24, "pre");
        builder.AddAttribute(25, "class", "rennedex-lp-highlight-pre");
        builder.AddAttribute(26, "aria-hidden", "true");
        builder.AddContent(27, RenderCssTokens(_cssEditorContent));
        builder.CloseElement();
        builder.OpenElement(28, "textarea");
        builder.AddAttribute(29, "class", "rennedex-lp-highlight-textarea rennedex-lp-css-textarea");
        builder.AddAttribute(30, "spellcheck", "false");
        builder.AddAttribute(31, "value", _cssEditorContent);
        builder.AddAttribute(32, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCssEditorInput));
        // As in the HTML editor, the browser keeps the typed value so the caret stays in place
        // while re-renders happen on each input.
        builder.SetUpdatesAttributeName("value");
        // Changing _cssEditorVersion forces Blazor to rebuild the textarea so it shows newly
        // loaded content. The "mob-css-" prefix keeps these keys apart from the HTML editor's
        // keys.
        builder.SetKey($"mob-css-{_cssEditorVersion}");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Save confirmation with optional HTML export for the mobile save sheet.</summary>
    private void RenderMobileSaveSheetBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rennedex-lp-mobile-save-body");

        builder.OpenElement(2, "p");
        builder.AddAttribute(3, "class", "rennedex-lp-mobile-save-msg");
        builder.AddContent(4, L("LandingPage_Mobile_SaveConfirmMsg", "Save the current project as a .isal file?"));
        builder.CloseElement();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "rennedex-lp-mobile-save-actions");

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "rennedex-lp-btn rennedex-lp-btn-primary");
        // Save stays visible but disabled when EnableSave is false, while Export below is left out
        // entirely when EnableExport is false.
        builder.AddAttribute(9, "disabled", !EnableSave);
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
        {
            // The flag is cleared before awaiting. Blazor re-renders when the handler first
            // yields, so the sheet closes while the save is still running rather than after it
            // finishes.
            _mobileSavePanelOpen = false;
            await SaveAsync();
        }));
        builder.AddContent(11, L("LandingPage_SaveIsal", "Save .isal"));
        builder.CloseElement();

        if (EnableExport)
        {
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "rennedex-lp-btn");
            // Export follows the same order as save: the sheet closes first, then the HTML export
            // runs.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
                _mobileSavePanelOpen = false;
                await ExportCurrentPageHtmlAsync();
            }));
            builder.AddContent(15, L("LandingPage_ExportHtml", "Export Current Page as HTML"));
            builder.CloseElement();
        }

        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "rennedex-lp-btn rennedex-lp-btn-subtle");
        // Cancel only clears the flag. Nothing is saved or exported, and the sheet closes on the
        // next render.
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _mobileSavePanelOpen = false));
        builder.AddContent(19, L("Cancel", "Cancel"));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    #endregion
}
