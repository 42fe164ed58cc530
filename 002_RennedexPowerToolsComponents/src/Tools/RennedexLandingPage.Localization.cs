/*
 * Resolves display text for a landing-page editor component. Each locale key is looked up first in
 * a cascaded culture scope, then in the cascaded root app state, and supplied English text is used
 * when neither gives a real translation. Field keys, section and sub-component labels, template
 * names and descriptions, component-type badges and undo-history descriptions are each mapped to
 * locale keys, and all of them go through L. The same partial class declares the component's
 * parameters and small UI helpers for props groups, mobile panels, the clone-with-AI footer and
 * help topics; help bodies are built as render fragments from localized text. OnInitialized
 * subscribes to the app state's culture event so that a language switch triggers a re-render.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using Rennedex.PowerTools.Ai.Abstractions;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Tools;
using Rennedex.PowerTools.Components.Tools.Abstractions;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools
{
    public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
    {
        // ------------------------------------------------------------------
        // T1: Cascading culture state
        // Provides scoped localization without consulting AppState.T() on every call.
        // Falls back to parent AppState.T() when not inside a culture scope.
        // ------------------------------------------------------------------
        [CascadingParameter]
        public RennedexRootComponentBase? RennedexAppState { get; set; }

        /// <summary>
        /// When a culture scope cascades in, it is asked first. Only a null result from it falls
        /// through to the app state.
        /// </summary>
        [CascadingParameter]
        public RennedexCultureState? CultureState { get; set; }

        // T2: Culture locale + fallback to AppState.T(). Never returns the raw key.
        private string L(string key, string fallback) {
            // A missing scope, or a scope that returns null, passes the lookup on to the app
            // state; if both are missing, v stays null. A non-null result from the scope stops the
            // chain there, even when it only echoes the key.
            var v = CultureState?.T(key) ?? RennedexAppState?.T(key);
            // An answer equal to the key counts as not translated, so callers never show raw keys.
            // Example: key "LandingPage_CompGrid" with no entry anywhere, or echoed back
            // unchanged, yields the fallback "Grid".
            return v != null && v != key ? v : fallback;
        }

        // T5: Signal re-render when the active culture changes.
        private void OnCultureChanged() => InvokeAsync(StateHasChanged);


        /// <summary>
        /// Matches the rennedex-lp- prefix of the CSS classes this component emits.
        /// </summary>
        protected override string ResponsiveModifierPrefix => "rennedex-lp";

        // ------------------------------------------------------------------
        // T3: Translate built-in enum/category output to locale keys.
        // If the key is absent, L() returns the fallback text.
        // ------------------------------------------------------------------
        private string LField(LandingPageField f) => LFieldByKey(f.Key, f.Label);

        /// <summary>
        /// Matching is exact and case-sensitive, so "Title" or "alt_text" miss and return the
        /// fallback without any lookup. Several keys can share one locale key ("alt" and
        /// "altText"). A locale name need not mirror its key: "text" uses the Label entry and
        /// "width" uses the WidthPct entry.
        /// </summary>
        private string LFieldByKey(string key, string fallback) => key switch {
            "title" => L("LandingPage_FldLbl_Title", fallback),
            "subtitle" => L("LandingPage_FldLbl_Subtitle", fallback),
            "description" => L("LandingPage_FldLbl_Description", fallback),
            "heading" => L("LandingPage_FldLbl_Heading", fallback),
            "body" => L("LandingPage_FldLbl_Body", fallback),
            "content" => L("LandingPage_FldLbl_Content", fallback),
            "text" => L("LandingPage_FldLbl_Label", fallback),
            "quote" => L("LandingPage_FldLbl_Quote", fallback),
            "author" => L("LandingPage_FldLbl_Author", fallback),
            "name" => L("LandingPage_FldLbl_Name", fallback),
            "price" => L("LandingPage_FldLbl_Price", fallback),
            "features" => L("LandingPage_FldLbl_Features", fallback),
            "imageUrl" => L("LandingPage_FldLbl_ImageUrl", fallback),
            "src" => L("LandingPage_FldLbl_Image", fallback),
            "alt" => L("LandingPage_FldLbl_AltText", fallback),
            "altText" => L("LandingPage_FldLbl_AltText", fallback),
            "caption" => L("LandingPage_FldLbl_Caption", fallback),
            "linked_page_slug" => L("LandingPage_FldLbl_LinkedPage", fallback),
            // Props-panel labels
            "bgImage" => L("LandingPage_FldLbl_BgImage", fallback),
            "bgColor" => L("LandingPage_FldLbl_BgColor", fallback),
            "background_color" => L("LandingPage_FldLbl_Background", fallback),
            "object_fit" => L("LandingPage_FldLbl_ContentFit", fallback),
            "layout" => L("LandingPage_FldLbl_ImagePosition", fallback),
            "icon" => L("LandingPage_FldLbl_IconClass", fallback),
            "icon_position" => L("LandingPage_FldLbl_IconPosition", fallback),
            "variant" => L("LandingPage_FldLbl_Variant", fallback),
            "text_style" => L("LandingPage_FldLbl_TextStyle", fallback),
            "size" => L("LandingPage_FldLbl_Size", fallback),
            "base_color" => L("LandingPage_FldLbl_BaseColor", fallback),
            "font_color" => L("LandingPage_FldLbl_FontColor", fallback),
            "alignment" => L("LandingPage_FldLbl_Alignment", fallback),
            "animated_border" => L("LandingPage_FldLbl_AnimatedBorder", fallback),
            "animation_mode" => L("LandingPage_FldLbl_AnimationMode", fallback),
            "css_class" => L("LandingPage_FldLbl_CssClass", fallback),
            // Link-popup field labels
            "link_type" => L("LandingPage_FldLbl_LinkType", fallback),
            "link_page_slug" => L("LandingPage_FldLbl_Page", fallback),
            "link_url" => L("LandingPage_FldLbl_Url", fallback),
            "open_in_new_tab" => L("LandingPage_FldLbl_OpenInNewTab", fallback),
            // Text component formatting controls.
            "text_bold" => L("LandingPage_FldLbl_Bold", fallback),
            "text_italic" => L("LandingPage_FldLbl_Italic", fallback),
            "text_underline" => L("LandingPage_FldLbl_Underline", fallback),
            "shadow_enabled" => L("LandingPage_FldLbl_DropShadow", fallback),
            "shadow_x" => L("LandingPage_FldLbl_ShadowX", fallback),
            "shadow_y" => L("LandingPage_FldLbl_ShadowY", fallback),
            "shadow_blur" => L("LandingPage_FldLbl_ShadowBlur", fallback),
            "shadow_color" => L("LandingPage_FldLbl_ShadowColor", fallback),
            // Grid field labels
            "columns" => L("LandingPage_FldLbl_Columns", fallback),
            "rows" => L("LandingPage_FldLbl_Rows", fallback),
            "column_widths" => L("LandingPage_FldLbl_ColumnWidths", fallback),
            "gap" => L("LandingPage_FldLbl_Gap", fallback),
            "width" => L("LandingPage_FldLbl_WidthPct", fallback),
            "show_borders" => L("LandingPage_FldLbl_ShowBorders", fallback),
            _ => fallback,
        };

        // Translates a command's stable description key + args; falls back to the English Description.
        // Enum/name args arrive pre-tagged ("comp:"/"field:") and are run through L().
        private string LHistory(ILandingPageCommand cmd) {
            // Commands without a description key keep their stored English text, untranslated.
            var key = cmd.DescriptionKey;
            if (string.IsNullOrEmpty(key)) return cmd.Description;
            // The translated template is a composite-format string whose {0}, {1}… slots are
            // filled from the command's arguments. When no translation exists, the English
            // description itself serves as the template.
            var tmpl = L(key, cmd.Description);
            // Null arguments are treated as none. In that case the template is returned without
            // formatting, so any literal braces in it are left alone.
            var args = cmd.DescriptionArgs ?? Array.Empty<string>();
            if (args.Length == 0) return tmpl;
            var resolved = new object[args.Length];
            // Each argument is resolved on its own, so component and field names inside the
            // sentence also follow the current culture.
            for (var i = 0; i < args.Length; i++) resolved[i] = TranslateHistoryArg(args[i]);
            // A format failure returns the English description instead of throwing into rendering,
            // for example a translated template that references {2} when only two arguments exist,
            // or one with an unbalanced brace. Example: template "Added {0}" with args
            // ["comp:ImageText"] gives "Added Image & Text" when that type has no translation.
            try { return string.Format(tmpl, resolved); } catch { return cmd.Description; }
        }

        /// <summary>
        /// Null or empty arguments become an empty string, so their format slot renders blank.
        /// </summary>
        private string TranslateHistoryArg(string arg) {
            if (string.IsNullOrEmpty(arg)) return string.Empty;
            // After the five-character "comp:" prefix, the rest is a component type name:
            // "comp:Button" becomes LTypeBadge("Button").
            if (arg.StartsWith("comp:", StringComparison.Ordinal))
                return LTypeBadge(arg.Substring(5));
            // A field argument has the form "field:key|fallback" and is split at the first '|', so
            // a '|' inside the fallback text is kept. Example: "field:bgColor|Background color"
            // looks up LandingPage_FldLbl_BgColor with "Background color" as fallback, while
            // "field:gap" uses "gap" as both key and fallback.
            if (arg.StartsWith("field:", StringComparison.Ordinal)) {
                var rest = arg.Substring(6);
                var sep = rest.IndexOf('|');
                var key = sep >= 0 ? rest.Substring(0, sep) : rest;
                var fb = sep >= 0 ? rest.Substring(sep + 1) : rest;
                return LFieldByKey(key, fb);
            }
            // Untagged arguments are inserted unchanged.
            return arg;
        }

        // Default labels arrive as enum names (Header/Hero/...) — translate only when the label
        // is the default; keep any label the user or AI typed verbatim.
        private string LSectionLabel(LandingPageSection sec) {
            // The section type's enum name both builds the locale key and identifies the default
            // label.
            var name = sec.SectionType.ToString();
            // A label counts as default when it is empty or equals the enum name ignoring case.
            // Only then is "LandingPage_SecLbl_" plus the name looked up, with the stored label
            // (or the name, when the label is empty) as fallback. Example: type Header labelled
            // "header" looks up LandingPage_SecLbl_Header and shows "header" if untranslated,
            // while a label such as "About us" is returned as typed.
            return string.IsNullOrEmpty(sec.Label) || string.Equals(sec.Label, name, StringComparison.OrdinalIgnoreCase)
                ? L("LandingPage_SecLbl_" + name, string.IsNullOrEmpty(sec.Label) ? name : sec.Label)
                : sec.Label;
        }

        // Maps the default English label of the known subtypes to its locale key.
        private string LSubComponentLabel(LandingPageSubComponent sc) {
            // A null label is treated as empty, so an unmatched sub-component yields "" rather
            // than null.
            var raw = sc.Label ?? string.Empty;
            // Both the type string and the exact English default must match, ordinally and
            // case-sensitively. Text and Button accept several defaults and the other listed types
            // one each; any edited label or unlisted type is returned as stored. Example: an Image
            // labelled "Image" is localized, one labelled "Logo" is not.
            return sc.SubComponentType switch {
                "Image" when raw == "Image" => L("LandingPage_SubLbl_Image", "Image"),
                "Text" => raw switch {
                    "Text Block" => L("LandingPage_SubLbl_TextBlock", "Text Block"),
                    "Heading" => L("LandingPage_SubLbl_Heading", "Heading"),
                    "Subheading" => L("LandingPage_SubLbl_Subheading", "Subheading"),
                    "Description" => L("LandingPage_SubLbl_Description", "Description"),
                    "Email" => L("LandingPage_SubLbl_Email", "Email"),
                    "Footer Links" => L("LandingPage_SubLbl_FooterLinks", "Footer Links"),
                    "Copyright" => L("LandingPage_SubLbl_Copyright", "Copyright"),
                    "Content" => L("LandingPage_SubLbl_Content", "Content"),
                    _ => raw,
                },
                "Grid" when raw == "Grid" => L("LandingPage_SubLbl_Grid", "Grid"),
                "FeatureCard" when raw == "Feature" => L("LandingPage_SubLbl_FeatureCardDefault", "Feature"),
                "TestimonialCard" when raw == "Author Name" => L("LandingPage_SubLbl_TestimonialAuthor", "Author Name"),
                "PricingTier" when raw == "Plan" => L("LandingPage_SubLbl_PricingTierName", "Plan"),
                "CarouselItem" when raw == "Slide" => L("LandingPage_SubLbl_CarouselSlide", "Slide"),
                "Button" => raw switch {
                    "Click Here" => L("LandingPage_SubLbl_ButtonDefault", "Click Here"),
                    "Get Started" => L("LandingPage_SubLbl_ButtonGetStarted", "Get Started"),
                    _ => raw,
                },
                _ => raw,
            };
        }

        // ------------------------------------------------------------------
        // Re-apply translated labels to sections / sub-components that the
        // AI executor just created (their Label is still the English enum name).
        // ------------------------------------------------------------------
        private void TranslateNewSectionLabel(LandingPageSection sec) {
            // Unlike LSectionLabel, this does not check that the label is still the default. It
            // always looks up the type's key and overwrites Label, keeping the old label only when
            // no translation exists. A section with a typed label would therefore get the
            // translated type name whenever one is available.
            var name = sec.SectionType.ToString();
            sec.Label = L("LandingPage_SecLbl_" + name, sec.Label);
        }

        /// <summary>
        /// Reuses the default-label matching of LSubComponentLabel, so typed labels survive. The
        /// assignment happens only when the text differs, which also turns a null label into "".
        /// </summary>
        private void TranslateNewSubComponentLabel(LandingPageSubComponent sc) {
            var l = LSubComponentLabel(sc);
            if (!string.Equals(l, sc.Label, StringComparison.Ordinal)) sc.Label = l;
        }

        // ------------------------------------------------------------------
        // T5: Template label translation (name + description).
        // Maps template id -> locale key suffix. Unknown ids fall back to Template.Name.
        // ------------------------------------------------------------------
        private static string TemplateKeySuffix(string id) => id switch {
            "business-landing" => "Business",
            "product-showcase" => "Product",
            "portfolio" => "Portfolio",
            "minimal" => "Minimal",
            "recruitment" => "Recruitment",
            "presentation" => "Presentation",
            "empty-popup" => "EmptyPopup",
            "gdpr-popup" => "GdprPopup",
            _ => string.Empty,
        };

        /// <summary>
        /// Ids with no suffix mapping show their own Name untranslated. Mapped ids build a key such
        /// as LandingPage_Tpl_BusinessName for "business-landing".
        /// </summary>
        private string LTemplateName(LandingPageTemplate t) {
            var suffix = TemplateKeySuffix(t.Id);
            return string.IsNullOrEmpty(suffix)
                ? t.Name
                : L($"LandingPage_Tpl_{suffix}Name", t.Name);
        }

        private string LTemplateDescription(LandingPageTemplate t) {
            var suffix = TemplateKeySuffix(t.Id);
            // A null description is shown as empty text and is also the empty fallback when the
            // translation is missing, e.g. for key LandingPage_Tpl_GdprPopupDesc from
            // "gdpr-popup".
            var desc = t.Description ?? string.Empty;
            return string.IsNullOrEmpty(suffix)
                ? desc
                : L($"LandingPage_Tpl_{suffix}Desc", desc);
        }

        // T4: Translate a component-type badge string. Tries enum parse and falls back to the raw text.
        private string LTypeBadge(string typeName) {
            // Null or empty input is returned as received, so a bare "comp:" history argument
            // yields an empty string. Parsing ignores case, so "imagetext" maps to ImageText and
            // shows "Image & Text" when untranslated. Enum.TryParse also accepts numeric text, and
            // a number that names no listed member reaches the switch default and comes back
            // unchanged.
            if (string.IsNullOrEmpty(typeName)) return typeName;
            // Try to map friendly enum name (e.g. "ImageText" -> "Image & Text") via key lookup first.
            if (Enum.TryParse<LandingPageComponentType>(typeName, ignoreCase: true, out var enumVal))
                return TranslateComponentLabel(enumVal, typeName);
            // Unknown type name: return as-is (custom/external type).
            return typeName;
        }

        // Maps LandingPageComponentType to its locale key; falls back to the friendly display name.
        private string TranslateComponentLabel(LandingPageComponentType type, string fallback) => type switch {
            LandingPageComponentType.Header => L("LandingPage_CompHeader", "Header"),
            LandingPageComponentType.Features => L("LandingPage_CompFeatures", "Features"),
            LandingPageComponentType.Content => L("LandingPage_CompContent", "Content"),
            LandingPageComponentType.ImageText => L("LandingPage_CompImageText", "Image & Text"),
            LandingPageComponentType.Testimonials => L("LandingPage_CompTestimonials", "Testimonials"),
            LandingPageComponentType.Pricing => L("LandingPage_CompPricing", "Pricing"),
            LandingPageComponentType.Contact => L("LandingPage_CompContact", "Contact"),
            LandingPageComponentType.Footer => L("LandingPage_CompFooter", "Footer"),
            LandingPageComponentType.Custom => L("LandingPage_CompCustom", "Custom"),
            LandingPageComponentType.Carousel => L("LandingPage_CompCarousel", "Carousel"),
            LandingPageComponentType.FeatureCard => L("LandingPage_CompFeatureCard", "Feature Card"),
            LandingPageComponentType.TestimonialCard => L("LandingPage_CompTestimonialCard", "Testimonial Card"),
            LandingPageComponentType.PricingTier => L("LandingPage_CompPricingTier", "Pricing Tier"),
            LandingPageComponentType.CarouselItem => L("LandingPage_CompCarouselItem", "Carousel Item"),
            LandingPageComponentType.Button => L("LandingPage_CompButton", "Button"),
            LandingPageComponentType.Text => L("LandingPage_CompText", "Text"),
            LandingPageComponentType.Image => L("LandingPage_CompImage", "Image"),
            LandingPageComponentType.Grid => L("LandingPage_CompGrid", "Grid"),
            _ => fallback,
        };

        [Parameter] public EventCallback<LandingPageMode> ModeChanged { get; set; }
        [Parameter] public LandingPageProject? Value { get; set; }
        [Parameter] public EventCallback<LandingPageProject> ValueChanged { get; set; }
        [Parameter] public List<LandingPageTemplate>? Templates { get; set; }
        [Parameter] public EventCallback<LandingPageSaveResult> OnSave { get; set; }
        [Parameter] public EventCallback<LandingPageExportResult> OnExport { get; set; }
        [Parameter] public bool ReadOnly { get; set; }

        // Minified output toggle.
        [Parameter] public bool Minified { get; set; }

        // Save-mode → bytes callback (.isal file).
        [Parameter] public EventCallback<byte[]> OnSaveIsal { get; set; }
        /// <summary>
        /// Parents that omit SaveMode get Auto.
        /// </summary>
        [Parameter] public LandingPageSaveMode SaveMode { get; set; } = LandingPageSaveMode.Auto;
        [Parameter] public byte[]? InitialIsalData { get; set; }
        [Parameter] public string? InitialIsalUrl { get; set; }
        [Parameter] public bool ImageLibraryAvailable { get; set; }
        [Parameter] public List<ImageLibraryItem>? ImageLibraryItems { get; set; }
        [Parameter] public bool ContentThemeIsolation { get; set; }
        [Parameter] public EventCallback<string> ContentThemeChanged { get; set; }
        [Parameter] public string? PageTheme { get; set; }
        [Parameter] public List<LandingPageContentTheme>? ContentThemes { get; set; }
        [Parameter] public Dictionary<string, string>? ColorPalette { get; set; }
        [Parameter] public RennedexAiVendorKeys? AiKeys { get; set; }

        /// <summary>
        /// Remove reports whether the key was present. A present key is removed, collapsing the
        /// group, and an absent key is added, expanding it, so one call flips the state.
        /// </summary>
        private void TogglePropsGroup(string key) {
            if (!_expandedPropsGroups.Remove(key)) _expandedPropsGroups.Add(key);
        }

        /// <summary>
        /// A group is expanded exactly when its key is in the collection.
        /// </summary>
        private bool IsPropsGroupExpanded(string key) => _expandedPropsGroups.Contains(key);

        // Returns true when the current slug is shared with another open tab.
        // Used by the slug input to show a duplicate-warning glyph.
        private bool HasDuplicateSlug => !string.IsNullOrWhiteSpace(_doc.Metadata.Slug)
            && _tabs.Count(t => (t.Document.Metadata.Slug ?? "") == _doc.Metadata.Slug) > 1;

        /// <summary>
        /// The dirty flag records that the top script's highlighted view no longer matches its
        /// text. The edit is then reported like any other document change.
        /// </summary>
        private void OnJsTopChanged() {
            _jsTopHighlightDirty = true;
            NotifyDocumentChanged();
        }

        /// <summary>
        /// Same as OnJsTopChanged, but for the bottom script and its own dirty flag.
        /// </summary>
        private void OnJsBottomChanged() {
            _jsBottomHighlightDirty = true;
            NotifyDocumentChanged();
        }

        // Human-readable labels for background sizing and repeat modes (raw CSS stored in model).
        private static string BgSizeLabel(string v) => v switch {
            "cover" => "Cover (fill)",
            "contain" => "Contain (fit)",
            "auto" => "Auto",
            "100% 100%" => "Stretch",
            _ => v,
        };

        /// <summary>
        /// As with the size labels, unlisted CSS values such as "round" or "space" are shown as raw
        /// CSS text.
        /// </summary>
        private static string BgRepeatLabel(string v) => v switch {
            "no-repeat" => "No Repeat",
            "repeat" => "Repeat",
            "repeat-x" => "Repeat X",
            "repeat-y" => "Repeat Y",
            _ => v,
        };

        /// <summary>
        /// Only these seven keywords get friendly names. Compound values such as "bottom right", or
        /// percentage pairs, appear as stored.
        /// </summary>
        private static string BgPositionLabel(string v) => v switch {
            "center" => "Center",
            "top" => "Top",
            "bottom" => "Bottom",
            "left" => "Left",
            "right" => "Right",
            "top left" => "Top Left",
            "top right" => "Top Right",
            _ => v,
        };

        // Opens the specified mobile panel; closes all others.
        private void OpenMobilePanel(string panel) {
            // All five flags are cleared first, so at most one mobile panel is open afterwards. An
            // unrecognized panel name therefore just closes everything.
            _mobileSectionsPanelOpen = false;
            _mobileEditPanelOpen = false;
            _mobileHtmlPanelOpen = false;
            _mobileCssPanelOpen = false;
            _mobileSavePanelOpen = false;
            switch (panel) {
                case "sections": _mobileSectionsPanelOpen = true; break;
                case "edit": _mobileEditPanelOpen = true; break;
                // The HTML and CSS panels also load their editor content each time they are
                // opened.
                case "html": _mobileHtmlPanelOpen = true; LoadHtmlEditorContent(); break;
                case "css": _mobileCssPanelOpen = true; LoadCssEditorContent(); break;
                case "save": _mobileSavePanelOpen = true; break;
            }
        }

        // ------------------------------------------------------------------
        // T3: Clone-with-AI slideout — service injection + helpers
        [Inject]
        private ILandingPageCloneFetcher CloneFetcher { get; set; } = default!;

        // T3: Clone-with-AI helpers used by the clone slideout footer.
        private string CloneYesLabel {
            // Any phase other than Input, Review or Error shows the Generate label, the same as
            // Review.
            get {
                return _cloneWithAiPhase switch {
                    CloneWithAiPhase.Input => L("LandingPage_CloneWithAi_Analyze", "Analyze"),
                    CloneWithAiPhase.Review => L("LandingPage_CloneWithAi_Generate", "Generate"),
                    CloneWithAiPhase.Error => L("LandingPage_CloneWithAi_Retry", "Retry"),
                    _ => L("LandingPage_CloneWithAi_Generate", "Generate"),
                };
            }
        }

        // Records the chosen option for a clarifying question, replacing an earlier choice.
        private void SelectCloneAnswer(string questionId, string optionId) => _cloneSelectedAnswers[questionId] = optionId;

        // Returns true when all clarifying questions have a selected answer.
        private bool AllClarifyingQuestionsAnswered() {
            // With no analysis result there is nothing to answer, so the check passes. An empty
            // question list passes too.
            if (_cloneAnalysisResult == null) return true;
            foreach (var q in _cloneAnalysisResult.ClarifyingQuestions) {
                // Answers are matched by question Id, so leftover answers stored under other ids
                // are ignored and do not count.
                if (!_cloneSelectedAnswers.ContainsKey(q.Id)) return false;
            }
            return true;
        }

        // ------------------------------------------------------------------
        // T11: In-app help system — topbar dropdown + modal content panel.
        // ------------------------------------------------------------------
        private void OpenHelp(HelpTopic topic) {
            // Closing the dropdown and setting the topic in one step means picking a topic hides
            // the menu and opens that topic in the same render.
            _showHelpMenu = false;
            _activeHelpTopic = topic;
        }

        /// <summary>
        /// Unlisted topics get the generic Help title.
        /// </summary>
        private string HelpTitle(HelpTopic t) => t switch {
            HelpTopic.Shortcuts => L("LandingPage_HelpShortcuts", "Keyboard Shortcuts"),
            HelpTopic.BusinessPage => L("LandingPage_HelpBusinessPage", "How to create a business page"),
            HelpTopic.Gdpr => L("LandingPage_HelpGdpr", "How to configure GDPR"),
            HelpTopic.Recruiting => L("LandingPage_HelpRecruiting", "How to create a recruiting page"),
            _ => L("LandingPage_Help", "Help"),
        };

        // Keyboard shortcut rows shown in the Shortcuts help topic.
        private (string Sym, string Label)[] GetShortcutRows() => new[]
        {
            ("Ctrl+Z", L("LandingPage_Shortcut_Undo", "Undo")),
            ("Ctrl+Y / Ctrl+Shift+Z", L("LandingPage_Shortcut_Redo", "Redo")),
            ("Ctrl+S", L("LandingPage_Shortcut_Save", "Save")),
            ("Ctrl+Shift+S", L("LandingPage_Shortcut_SaveAs", "Save As…")),
            ("Ctrl+O", L("LandingPage_Shortcut_OpenIsal", "Open .isal")),
            ("Ctrl+N", L("LandingPage_Shortcut_NewPage", "New page")),
            ("Ctrl+Shift+N", L("LandingPage_Shortcut_NewProject", "New project")),
            ("Ctrl+E", L("LandingPage_Shortcut_ToggleEditPreview", "Toggle Edit / Preview")),
            ("Ctrl+,", L("LandingPage_Shortcut_ProjectSettings", "Project settings")),
            ("Ctrl+Shift+F", L("LandingPage_Shortcut_ToggleFullscreen", "Toggle fullscreen")),
        };

        // Help body fragments. Step-by-step content, not full guides.
        private RenderFragment RenderHelpContent(HelpTopic topic) => builder => {
            // Only one case renders per fragment, so each branch can restart its sequence numbers
            // at 0.
            switch (topic) {
                case HelpTopic.Shortcuts:
                    builder.OpenElement(0, "p");
                    builder.AddAttribute(1, "class", "rennedex-lp-help-lead");
                    builder.AddContent(2, L("LandingPage_HelpShortcutsLead", "On macOS, use ⌘ instead of Ctrl. Shortcuts only fire when no dialog is open and no text field has focus."));
                    builder.CloseElement();
                    builder.OpenElement(3, "table");
                    builder.AddAttribute(4, "class", "rennedex-lp-help-table");
                    builder.OpenElement(5, "tbody");
                    // Shortcut rows continue from 6 after the lead paragraph, table and tbody.
                    // Each row uses six numbers (tr, td, kbd, key text, td, label), so the first
                    // row takes 6–11 and the second 12–17.
                    var seq = 6;
                    foreach (var row in GetShortcutRows()) {
                        builder.OpenElement(seq++, "tr");
                        // The kbd element sits inside the first cell, so the two CloseElement
                        // calls close kbd and then td.
                        builder.OpenElement(seq++, "td"); builder.OpenElement(seq++, "kbd"); builder.AddContent(seq++, row.Sym); builder.CloseElement(); builder.CloseElement();
                        builder.OpenElement(seq++, "td"); builder.AddContent(seq++, row.Label); builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement(); // tbody
                    builder.CloseElement(); // table
                    break;
                case HelpTopic.BusinessPage:
                    // The localized body is inserted as raw markup, so a translation for this key
                    // must carry its own paragraph and list HTML. When no translation exists, the
                    // built-in English markup below is used.
                    builder.AddMarkupContent(0, L("LandingPage_HelpBusinessPageBody", """
<p class="rennedex-lp-help-lead">A business page introduces your company, product, and value proposition — and points visitors at a single primary action (sign up, contact sales, book a demo).</p>
<ol class="rennedex-lp-help-list">
    <li><b>Start from a template.</b> File → New Page (Ctrl+N) and pick a business template — it gives you hero, features, pricing and contact sections wired together.</li>
    <li><b>Set company info.</b> Open Project Settings (Ctrl+,) and set the project name and base URL — these drive page metadata and link generation.</li>
    <li><b>Edit the hero.</b> Click the headline and rewrite it as your value proposition (one sentence). Replace the subheading and the CTA button label. Replace the hero image: click it → "Edit image…" or "From Library".</li>
    <li><b>Replace the logo.</b> Header section → click the logo image field → set URL or open the image library.</li>
    <li><b>Trim and tune sections.</b> Use the Sections sidebar to delete sections you don't need. Drag in extras (Features, Testimonials, Pricing) from the palette.</li>
    <li><b>Wire CTAs.</b> Every Button has a Link field — point it at your sign-up route, mailto:, or external URL.</li>
    <li><b>Theme it.</b> Project Settings → palette controls colors used across all sections. Pick a primary color that matches your brand.</li>
    <li><b>Preview and save.</b> Ctrl+E to preview on real device sizes, Ctrl+S to save the .isal. Export as static HTML when ready (File → Export Page as HTML).</li>
</ol>
"""));
                    break;
                case HelpTopic.Gdpr:
                    // The same raw-markup rule as the business-page body applies: a translation
                    // replaces the whole HTML block, not just the text.
                    builder.AddMarkupContent(0, L("LandingPage_HelpGdprBody", """
<p class="rennedex-lp-help-lead">GDPR consent is built as a separate "popup" page inside the same project, and can either render in the page or be exported as a self-contained .js module reused across sites.</p>
<ol class="rennedex-lp-help-list">
    <li><b>Add a GDPR popup page.</b> File → New Page (Ctrl+N) → choose the GDPR / consent template. It becomes its own tab in the project.</li>
    <li><b>Edit the consent text.</b> Click the body copy and explain what data you collect and why. Be specific: vague text fails compliance review.</li>
    <li><b>Define cookie categories.</b> The template provides Necessary / Analytics / Marketing toggles. <b>Necessary must be on and locked. Analytics and Marketing must default to off</b> — pre-checked optional categories violate GDPR.</li>
    <li><b>Style the buttons.</b> Three buttons are required by best practice: <i>Accept all</i>, <i>Reject all</i>, <i>Customize</i>. Reject must be as visually prominent as Accept (no dark patterns).</li>
    <li><b>Preview the flow.</b> Ctrl+E to switch to preview and click through Accept / Reject / Customize. Confirm the popup hides after a choice and respects the user's selection.</li>
    <li><b>Reuse across sites.</b> File → Export GDPR Module (.js) — produces a self-contained script. Host it on your CDN, then add <code>&lt;script src="https://cdn.example.com/gdpr.js"&gt;&lt;/script&gt;</code> to any site. Updates to consent text/categories only need re-deploying the .js.</li>
    <li><b>Audit before launch.</b> Verify your privacy policy URL is linked, the data-controller name is correct, and the consent log is captured by your analytics integration.</li>
</ol>
"""));
                    break;
                case HelpTopic.Recruiting:
                    // The same raw-markup rule applies here. A translation should keep the help
                    // lead and list classes used by the English markup.
                    builder.AddMarkupContent(0, L("LandingPage_HelpRecruitingBody", """
<p class="rennedex-lp-help-lead">A recruiting page sells the company to candidates — culture, growth, perks — and routes interest to your ATS or hiring inbox with as little friction as possible.</p>
<ol class="rennedex-lp-help-list">
    <li><b>Start from a template.</b> File → New Page (Ctrl+N) and pick a hiring / careers template, or start from a business template and remove the pricing section.</li>
    <li><b>Lead with intent.</b> Hero headline = what you're hiring for ("We're hiring engineers who care about craft"). Subheading = one sentence on the company.</li>
    <li><b>Show, don't tell.</b> Replace the hero image with a real team photo. Use the image editor (click image → "Edit image…") to crop and apply a consistent treatment to every team photo.</li>
    <li><b>Add "Why work here".</b> Use a Features section: 3–6 short cards covering culture, growth, comp philosophy, remote policy, learning budget — whatever's distinctive.</li>
    <li><b>List open roles.</b> Add a Cards or Carousel section with one card per role: title, location, brief blurb, "Apply" button linking to the ATS posting.</li>
    <li><b>Add a fallback path.</b> Include a "Don't see your role?" section with a mailto: button to your hiring inbox — captures speculative applicants who otherwise bounce.</li>
    <li><b>Add social proof.</b> A Testimonials section with quotes from current employees beats any marketing copy.</li>
    <li><b>Preview, save, ship.</b> Ctrl+E for preview, Ctrl+S to save, then Export Page as HTML and host under <code>/careers</code> on your domain.</li>
</ol>
"""));
                    break;
            }
        };

        /// <summary>
        /// Only the app state's culture event is subscribed, and only when that cascade is present.
        /// The handler re-renders through InvokeAsync, so a change raised outside the renderer's
        /// synchronization context can still update the component.
        /// </summary>
        protected override void OnInitialized() {
            if (RennedexAppState != null) RennedexAppState.CultureChanged += OnCultureChanged;
        }
    }
}
