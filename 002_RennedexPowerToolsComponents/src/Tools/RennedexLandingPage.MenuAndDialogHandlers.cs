/*
 * Event handlers and render fragments for the landing page editor's mobile panels, File and
 * Template menus, element palette, confirmation dialogs, the clone-with-AI dialog and several side
 * editors. Most handlers first clear the flag that shows their menu or panel, then call a shared
 * save, export or template routine, so every entry point runs the same code path. Dialog bodies
 * are built directly with RenderTreeBuilder. The clone dialog chooses its body from
 * _cloneWithAiPhase and reads the analysis and the chosen answers from fields. Background and
 * script editors write into the fields or _doc and then call a change hook. View helpers at the
 * end parse numbers, wrap undoable background edits and build section styles.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using Rennedex.PowerTools.Components.Controls;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Ai;
using Rennedex.PowerTools.Ai.Abstractions;

namespace Rennedex.PowerTools.Components.Tools
{
    public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
    {
        // Mobile panels

        private async Task SaveIsalFromMobilePanel()
        {
            // The flag is cleared before the await, so the panel can close as soon as the handler
            // yields, while the save is still running.
            _mobileSavePanelOpen = false;
            await SaveIsal(false);
        }

        /// <summary>
        /// Closes the panel first and then runs the same HTML export that the File menu uses.
        /// </summary>
        private async Task ExportHtmlFromMobilePanel()
        {
            _mobileSavePanelOpen = false;
            await ExportHtml();
        }

        /// <summary>
        /// Only hides the panel; nothing is saved or exported.
        /// </summary>
        private void CloseMobileSavePanel() => _mobileSavePanelOpen = false;

        /// <summary>
        /// The plain save passes false. The File menu's "Save As" entry is the one that passes
        /// true.
        /// </summary>
        private Task SaveAsync() => SaveIsal(false);

        private Task ExportCurrentPageHtmlAsync() => ExportHtml();

        /// <summary>
        /// Each of these opens a panel by passing a fixed key to OpenMobilePanel. The key strings
        /// must stay in step with what that method accepts.
        /// </summary>
        private void OpenMobileSectionsPanel() => OpenMobilePanel("sections");

        private void OpenMobileEditPanel() => OpenMobilePanel("edit");

        private void OpenMobileHtmlPanel() => OpenMobilePanel("html");

        private void OpenMobileCssPanel() => OpenMobilePanel("css");

        private void OpenMobileSavePanel() => OpenMobilePanel("save");

        // File menu

        private async Task SaveIsalFromFileMenu()
        {
            // Each File menu entry hides the menu first and then awaits the shared routine, so the
            // menu is already closed while the work runs.
            _showFileMenu = false;
            await SaveIsal(false);
        }

        private async Task SaveIsalAsFromFileMenu()
        {
            // Passes true, where the plain save passes false; this is the only shown call that
            // does so.
            _showFileMenu = false;
            await SaveIsal(true);
        }

        private async Task ExportHtmlFromFileMenu()
        {
            _showFileMenu = false;
            await ExportHtml();
        }

        private async Task ExportProjectZipFromFileMenu()
        {
            _showFileMenu = false;
            await ExportProjectZip();
        }

        private async Task ExportGdprModuleFromFileMenu()
        {
            _showFileMenu = false;
            await ExportGdprModule();
        }

        // Template menu

        private void SelectTemplateFromMenu(string templateId)
        {
            // The menu closes first, and the id is then wrapped in a ChangeEventArgs so it can go
            // through the same OnTemplateSelected handler that takes select input changes.
            _showTemplateMenu = false;
            OnTemplateSelected(new ChangeEventArgs { Value = templateId });
        }

        // Element palette

        private void StartPaletteElementDrag(bool enabled, LandingPageComponentDescriptor elemDesc)
        {
            // A disabled palette entry does nothing. Otherwise the drag kind "element" and the
            // descriptor's component type are stored in fields, and nothing else happens here.
            if (enabled)
            {
                _paletteDragType = "element";
                _paletteDragComponentType = elemDesc.ComponentType;
            }
        }

        private void AddPaletteElement(bool enabled, LandingPageComponentDescriptor elemDesc)
        {
            // Uses the same enabled gate as dragging, so a disabled element cannot be added by
            // clicking it either.
            if (enabled)
            {
                AddSubComponentFromPalette(elemDesc.ComponentType);
            }
        }

        // Confirmation dialogs

        private void OnSectionDeleteDialogueVisibleChanged(bool value) => _showSectionDeleteDialogue = value;

        /// <summary>
        /// With no section selected the body stays empty, which also keeps the null label from
        /// being read.
        /// </summary>
        private void RenderSectionDeleteBody(RenderTreeBuilder builder)
        {
            if (_sectionToDelete == null)
            {
                return;
            }

            // The hard-coded sequence numbers let Blazor's diff match render tree frames across
            // renders. Each one must stay a fixed literal that is unique within its method, not a
            // computed value.
            builder.OpenElement(4582, "p");
            builder.AddContent(4583, "Remove ");
            builder.OpenElement(4584, "strong");
            builder.AddContent(4585, _sectionToDelete.Label);
            builder.CloseElement();
            builder.AddContent(4586, "? This action can be undone.");
            builder.CloseElement();
        }

        private void OnSubCompDeleteDialogueVisibleChanged(bool value) => _showSubCompDeleteDialogue = value;

        /// <summary>
        /// Same pattern as the section body, but without the undo note after the label.
        /// </summary>
        private void RenderSubCompDeleteBody(RenderTreeBuilder builder)
        {
            if (_subCompToDelete == null)
            {
                return;
            }

            builder.OpenElement(4600, "p");
            builder.AddContent(4601, "Remove ");
            builder.OpenElement(4602, "strong");
            builder.AddContent(4603, _subCompToDelete.Label);
            builder.CloseElement();
            builder.AddContent(4604, "?");
            builder.CloseElement();
        }

        private void OnBgImageDeleteDialogueVisibleChanged(bool value) => _showBgImageDeleteDialogue = value;

        private void OnDemoFileOpsDialogVisibleChanged(bool value) => _showDemoFileOpsDialog = value;

        /// <summary>
        /// The body only shows whatever text is currently in _demoFileOpsMessage.
        /// </summary>
        private void RenderDemoFileOpsBody(RenderTreeBuilder builder)
        {
            builder.OpenElement(4630, "p");
            builder.AddContent(4631, _demoFileOpsMessage);
            builder.CloseElement();
        }

        private void OnTemplateConfirmVisibleChanged(bool value) => _showTemplateConfirm = value;

        // Clone with AI dialog

        private void OnCloneWithAiDialogVisibleChanged(bool value) => _showCloneWithAiDialog = value;

        private void RenderCloneWithAiBody(RenderTreeBuilder builder)
        {
            // Fetching, Analyzing and Generating share one busy view. Review renders nothing until
            // an analysis exists, and a phase not listed here renders an empty body because the
            // switch has no default.
            switch (_cloneWithAiPhase)
            {
                case CloneWithAiPhase.Input:
                    RenderCloneUrlInput(builder);
                    break;
                case CloneWithAiPhase.NoKey:
                    RenderCloneNoKey(builder);
                    break;
                case CloneWithAiPhase.Fetching:
                case CloneWithAiPhase.Analyzing:
                case CloneWithAiPhase.Generating:
                    RenderCloneBusy(builder);
                    break;
                case CloneWithAiPhase.Review:
                    if (_cloneAnalysisResult != null)
                    {
                        RenderCloneReview(builder, _cloneAnalysisResult);
                    }
                    break;
                case CloneWithAiPhase.Error:
                    RenderCloneError(builder);
                    break;
            }
        }

        /// <summary>
        /// Renders the URL field together with its label and a hint.
        /// </summary>
        private void RenderCloneUrlInput(RenderTreeBuilder builder)
        {
            builder.OpenElement(4661, "div");
            builder.AddAttribute(4662, "class", "rennedex-lp-clone-form");

            builder.OpenElement(4663, "label");
            builder.AddAttribute(4664, "class", "rennedex-lp-field-label");
            builder.AddContent(4665, L("LandingPage_CloneWithAi_UrlLabel", "URL to clone from"));
            builder.CloseElement();
            // Raw whitespace markup between elements. It only affects spacing in the output HTML.
            builder.AddMarkupContent(4666, "\n                ");

            builder.OpenElement(4667, "input");
            builder.AddAttribute(4668, "class", "rennedex-lp-text-input");
            builder.AddAttribute(4669, "type", "url");
            builder.AddAttribute(4670, "placeholder", "https://example.com/the-page");
            builder.AddAttribute(4671, "value", BindConverter.FormatValue(_cloneUrl));
            // Binding on oninput updates _cloneUrl on every keystroke rather than only on change.
            builder.AddAttribute(4672, "oninput", EventCallback.Factory.CreateBinder(this, value => _cloneUrl = value, _cloneUrl));
            // Tells the renderer that this event updates the value attribute, so a re-render does
            // not overwrite what the user is typing.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(4673, "\n                ");

            builder.OpenElement(4674, "p");
            builder.AddAttribute(4675, "class", "rennedex-lp-clone-hint");
            builder.AddContent(4676, L("LandingPage_CloneWithAi_InputHint", "The AI will fetch the page, suggest the best-fit template, and may ask 1–3 short questions before generating."));
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Shown when no AI key is available, and offers a connect card limited to text capability.
        /// </summary>
        private void RenderCloneNoKey(RenderTreeBuilder builder)
        {
            builder.OpenElement(4677, "div");
            builder.AddAttribute(4678, "class", "rennedex-lp-clone-form");

            builder.OpenElement(4679, "p");
            builder.AddAttribute(4680, "class", "rennedex-lp-clone-hint");
            builder.AddContent(4681, L("LandingPage_CloneWithAi_NoKeyHint", "Connect an AI provider to continue. Your key never reaches Rennedex.PowerTools.Blazor."));
            builder.CloseElement();
            builder.AddMarkupContent(4682, "\n                ");

            builder.OpenComponent<RennedexAiConnectCard>(4683);
            builder.AddComponentParameter(4684, "EnabledCapabilities", AiCapabilities.Text);
            // The card reports the activated key as a pair of strings, and OnCloneKeyActivated
            // receives that tuple.
            builder.AddComponentParameter(4685, "OnKeyActivated", EventCallback.Factory.Create<(string, string)>(this, OnCloneKeyActivated));
            builder.CloseComponent();

            builder.CloseElement();
        }

        private void RenderCloneBusy(RenderTreeBuilder builder)
        {
            // The empty default is reached only if this method is called outside the three busy
            // phases.
            var busyText = _cloneWithAiPhase switch
            {
                CloneWithAiPhase.Fetching => L("LandingPage_CloneWithAi_Fetching", "Fetching the page…"),
                CloneWithAiPhase.Analyzing => L("LandingPage_CloneWithAi_Analyzing", "Analyzing the content…"),
                CloneWithAiPhase.Generating => L("LandingPage_CloneWithAi_Generating", "Generating your page…"),
                _ => ""
            };

            builder.OpenElement(4686, "div");
            builder.AddAttribute(4687, "class", "rennedex-lp-clone-busy");
            // The spinner is static markup marked aria-hidden, so screen readers hear only the
            // status text.
            builder.AddMarkupContent(4688, "<div class=\"rennedex-lp-clone-spinner\" aria-hidden=\"true\"></div>\n                ");
            builder.OpenElement(4689, "div");
            builder.AddAttribute(4690, "class", "rennedex-lp-clone-busy-text");
            builder.AddContent(4691, busyText);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Lays out the review step: a template dropdown, an optional rationale, and, when the
        /// analysis has any, the clarifying questions with answer chips.
        /// </summary>
        private void RenderCloneReview(RenderTreeBuilder builder, CloneWithAiAnalysis analysis)
        {
            builder.OpenElement(4692, "div");
            builder.AddAttribute(4693, "class", "rennedex-lp-clone-review");

            builder.OpenElement(4694, "div");
            builder.AddAttribute(4695, "class", "rennedex-lp-clone-suggest");
            builder.OpenElement(4696, "div");
            builder.AddAttribute(4697, "class", "rennedex-lp-clone-suggest-label");
            builder.AddContent(4698, L("LandingPage_CloneWithAi_SuggestedTemplate", "Suggested template"));
            builder.CloseElement();
            builder.AddMarkupContent(4699, "\n                    ");
            builder.OpenComponent<RennedexDropdown>(4700);
            // The dropdown shows _cloneTemplateChoices with _cloneChosenTemplateId selected.
            // Changes go to OnCloneTemplateChanged, not straight into the field.
            builder.AddComponentParameter(4701, "Items", _cloneTemplateChoices);
            builder.AddComponentParameter(4702, "Value", _cloneChosenTemplateId);
            builder.AddComponentParameter(4703, "ValueChanged", EventCallback.Factory.Create<string>(this, OnCloneTemplateChanged));
            builder.CloseComponent();
            builder.CloseElement();

            // A null or blank rationale is skipped entirely, so no empty paragraph is rendered.
            if (!string.IsNullOrWhiteSpace(analysis.Rationale))
            {
                builder.OpenElement(4704, "p");
                builder.AddAttribute(4705, "class", "rennedex-lp-clone-rationale");
                builder.AddContent(4706, analysis.Rationale);
                builder.CloseElement();
            }

            // With zero questions, neither the header, the chips nor the remaining-answers hint is
            // rendered.
            if (analysis.ClarifyingQuestions.Count > 0)
            {
                builder.OpenElement(4707, "div");
                builder.AddAttribute(4708, "class", "rennedex-lp-clone-clarify-header");
                builder.AddContent(4709, L("LandingPage_CloneWithAi_ClarifyHeader", "A few questions to get this right"));
                builder.CloseElement();

                foreach (ClarifyingQuestion question in analysis.ClarifyingQuestions)
                {
                    builder.OpenElement(4710, "div");
                    builder.AddAttribute(4711, "class", "rennedex-lp-clone-clarify-q");
                    builder.OpenElement(4712, "div");
                    builder.AddAttribute(4713, "class", "rennedex-lp-clone-clarify-text");
                    builder.AddContent(4714, question.Text);
                    builder.CloseElement();
                    builder.AddMarkupContent(4715, "\n                            ");

                    builder.OpenElement(4716, "div");
                    builder.AddAttribute(4717, "class", "rennedex-lp-clone-chips");
                    foreach (ClarifyingAnswerOption option in question.Options)
                    {
                        // The ids are copied into locals so each chip's click lambda keeps the ids
                        // of its own question and option.
                        var questionId = question.Id;
                        var optionId = option.Id;
                        // A chip is selected only when the dictionary holds its question and the
                        // stored option id equals this option. For example, with q1 mapped to b,
                        // only chip b of q1 is highlighted.
                        bool selected = _cloneSelectedAnswers.TryGetValue(questionId, out var chosen) && chosen == optionId;

                        builder.OpenElement(4718, "button");
                        builder.AddAttribute(4719, "type", "button");
                        // When a chip is not selected, the class ends in a trailing space instead
                        // of "selected".
                        builder.AddAttribute(4720, "class", "rennedex-lp-clone-chip " + (selected ? "selected" : ""));
                        builder.AddAttribute(4721, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCloneAnswer(questionId, optionId)));
                        builder.AddContent(4722, option.Text);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }

                // The hint appears until AllClarifyingQuestionsAnswered returns true.
                if (!AllClarifyingQuestionsAnswered())
                {
                    builder.OpenElement(4723, "div");
                    builder.AddAttribute(4724, "class", "rennedex-lp-clone-hint");
                    builder.AddContent(4725, L("LandingPage_CloneWithAi_AnswerRemaining", "Pick an answer to every question to continue."));
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        private void RenderCloneError(RenderTreeBuilder builder)
        {
            builder.OpenElement(4726, "div");
            builder.AddAttribute(4727, "class", "rennedex-lp-clone-form");

            builder.OpenElement(4728, "div");
            builder.AddAttribute(4729, "class", "rennedex-lp-clone-error");
            // A null message falls back to the localized generic text.
            builder.AddContent(4730, _cloneErrorMessage ?? L("LandingPage_CloneWithAi_ErrorGeneric", "Something went wrong. Try again."));
            builder.CloseElement();
            builder.AddMarkupContent(4731, "\n                ");

            builder.OpenElement(4732, "p");
            builder.AddAttribute(4733, "class", "rennedex-lp-clone-hint");
            builder.AddContent(4734, L("LandingPage_CloneWithAi_ErrorRetryHint", "Click Retry to try the last step again, or Cancel to start over."));
            builder.CloseElement();

            builder.CloseElement();
        }

        // Section background editor

        private void OnBgColorChanged(string v)
        {
            // Each background setter stores its value and then calls ApplyBgEditsLive, so the
            // canvas updates on every change.
            _bgColor = v;
            ApplyBgEditsLive();
        }

        private void OnBgImageUrlChanged(string url)
        {
            _bgImageUrl = url;
            ApplyBgEditsLive();
        }

        /// <summary>
        /// Reuses OnBgImageUrlChanged as the callback, so a picked image goes through the same
        /// live-apply path as a typed URL.
        /// </summary>
        private void OpenBgImageLibrary() => OpenImageLibrary("section-bg", OnBgImageUrlChanged);

        /// <summary>
        /// Only opens the confirmation dialog; the image is left in place here.
        /// </summary>
        private void ConfirmBgImageDelete() => _showBgImageDeleteDialogue = true;

        private void OnBgSizeChanged(string v)
        {
            _bgSize = v;
            ApplyBgEditsLive();
        }

        private void OnBgRepeatChanged(string v)
        {
            _bgRepeat = v;
            ApplyBgEditsLive();
        }

        private void OnBgPositionChanged(string v)
        {
            _bgPosition = v;
            ApplyBgEditsLive();
        }

        // Carousel image picker

        private void CloseCarouselImagePicker() => _showCarouselImagePicker = false;

        private void OnCarouselNewImageUrlChanged(string v) => _carouselNewImageUrl = v;

        /// <summary>
        /// Passes a no-op callback, so choosing an image triggers nothing through this call.
        /// </summary>
        private void OpenCarouselImageLibrary() => OpenImageLibrary("carousel-multi", _ => { });

        // Project file input

        private void CloseIsalFileInput() => _showIsalFileInput = false;

        // New page popup

        private void CloseNewPagePopup() => _showNewPagePopup = false;

        /// <summary>
        /// Setting the id back to null clears the selection.
        /// </summary>
        private void ClearNewPageTemplate() => _newPageTemplateId = null;

        private void ClearNewPageTheme() => _newPageThemeId = null;

        /// <summary>
        /// Compares case-insensitively: with PageTheme "Dark", the name "dark" counts as the same
        /// theme and returns false.
        /// </summary>
        private bool IsOtherThemeName(string n) => !string.Equals(n, PageTheme, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Unlike the name check, this uses ordinal, case-sensitive equality, so an Id of "dark"
        /// against "Dark" counts as another theme.
        /// </summary>
        private bool IsOtherContentTheme(LandingPageContentTheme c) => c.Id != PageTheme;

        // Icon picker

        private void OnIconPickerFilterInput(ChangeEventArgs e) => _iconPickerFilter = e.Value?.ToString() ?? string.Empty;

        // New project confirmation

        private void CloseNewProjectConfirm() => _showNewProjectConfirm = false;

        // Help

        private void CloseHelpTopic() => _activeHelpTopic = null;

        // Script editor

        private void CloseJsEditor() => _showJsEditor = false;

        /// <summary>
        /// Only stores the URL being typed.
        /// </summary>
        private void OnJsEditorNewScriptUrlChanged(string v) => _jsEditorNewScriptUrl = v;

        /// <summary>
        /// Each of the two script editors has its own fullscreen flag.
        /// </summary>
        private void ToggleJsTopFullscreen() => _jsTopFullscreen = !_jsTopFullscreen;

        /// <summary>
        /// Writes the text into the document's top script and calls the change hook. It returns a
        /// completed Task to fit an async callback signature.
        /// </summary>
        private Task OnJsTopValueChanged(string value)
        {
            _doc.Scripts.TopJs = value;
            OnJsTopChanged();
            return Task.CompletedTask;
        }

        private void ToggleJsBottomFullscreen() => _jsBottomFullscreen = !_jsBottomFullscreen;

        /// <summary>
        /// Mirrors the top editor, but for BottomJs.
        /// </summary>
        private Task OnJsBottomValueChanged(string value)
        {
            _doc.Scripts.BottomJs = value;
            OnJsBottomChanged();
            return Task.CompletedTask;
        }

        // Image library picker

        private void CloseImageLibraryPicker() => _showImageLibraryPicker = false;

        // View helpers

        /// <summary>Device preview sizes: the page frame's max width (0 = the canvas width).</summary>
        private static readonly (string Kind, string Label, int Px)[] _viewports =
            [("responsive", "Responsive", 0), ("desktop", "Desktop 1280", 1280), ("tablet", "Tablet 768", 768), ("mobile", "Mobile 375", 375)];

        /// <summary>An input's value as a number (invariant culture), 0 when it does not parse.</summary>
        private static double Num(ChangeEventArgs e) =>
            double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

        /// <summary>One page-background edit, undoable like the slider tweaks.</summary>
        private void EditBackground(Action<LandingPageBackgroundConfig> edit)
        {
            // With no background config there is nothing to edit, so the edit is dropped and no
            // snapshot is taken.
            if (_doc.Background == null) return;
            // The snapshot is taken only when none is held yet. A run of edits therefore keeps the
            // state from before the first edit until the field is reset to null.
            _bgBeforeEdit ??= _doc.Background.Clone();
            edit(_doc.Background);
            OnBackgroundPropertyChanged();
        }

        /// <summary>Inline style of a section on the canvas: padding (8 px steps), height, layout, colour and background image.</summary>
        private string BuildSectionStyle(LandingPageSection s)
        {
            // A bgColor field value takes precedence over the section's BackgroundColor property,
            // which is used only when the field is blank.
            var bgImage = GetFieldValue(s, "bgImage");
            var bgColor = GetFieldValue(s, "bgColor");
            if (string.IsNullOrWhiteSpace(bgColor)) bgColor = s.BackgroundColor;
            // Padding is stored in 8 px steps: vertical 2 and horizontal 3 give "padding:16px
            // 24px;".
            var style = $"padding:{s.PaddingVertical * 8}px {s.PaddingHorizontal * 8}px;";
            // Zero or a negative height adds no min-height, so the content decides the height.
            if (s.StandardHeight > 0) style += $"min-height:{s.StandardHeight}px;";
            if (!string.IsNullOrWhiteSpace(s.Display)) style += $"display:{s.Display};";
            if (!string.IsNullOrWhiteSpace(s.JustifyContent)) style += $"justify-content:{s.JustifyContent};";
            if (!string.IsNullOrWhiteSpace(bgColor)) style += $"background-color:{bgColor};";
            // Size, repeat and position are written only when an image is set, and they are
            // inserted exactly as the fields return them.
            if (!string.IsNullOrWhiteSpace(bgImage))
                style += $"background-image:url('{bgImage}');background-size:{GetFieldValue(s, "bgSize")};" +
                         $"background-repeat:{GetFieldValue(s, "bgRepeat")};background-position:{GetFieldValue(s, "bgPosition")};";
            // Example: padding 2/3, no height or layout, a blank bgColor field, BackgroundColor
            // "#fff" and no image give "padding:16px 24px;background-color:#fff;".
            return style;
        }
    }
}
