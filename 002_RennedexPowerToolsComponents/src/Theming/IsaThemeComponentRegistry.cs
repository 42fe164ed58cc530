using System.Linq;

namespace Rennedex.PowerTools.Components.Theming
{
    /// <summary>
    /// Master registry of all themeable components and their overridable CSS properties.
    /// </summary>
    public static class IsaThemeComponentRegistry
    {
        /// <summary>
        /// Returns all registered components that belong to the given category.
        /// </summary>
        public static IsaThemeComponentInfo[] GetByCategory(IsaComponentCategory category) =>
            Components.Where(c => c.Category == category).ToArray();

        /// <summary>
        /// Returns a human-readable name for a component category.
        /// </summary>
        public static string GetCategoryDisplayName(IsaComponentCategory category) => category switch
        {
            IsaComponentCategory.Inputs => "Inputs",
            IsaComponentCategory.Selection => "Selection",
            IsaComponentCategory.DateInput => "Date Input",
            IsaComponentCategory.Progress => "Progress",
            IsaComponentCategory.Image => "Image",
            IsaComponentCategory.Layout => "Layout",
            IsaComponentCategory.Tools => "Tools",
            IsaComponentCategory.AI => "AI",
            _ => category.ToString()
        };

        /// <summary>
        /// Maps a CSS selector to its render aliases — selectors that must receive
        /// the same property overrides because they are structurally equivalent
        /// (e.g. ::-moz-range-thumb mirrors ::-webkit-slider-thumb).
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, string[]> SelectorAliases = new()
        {
            [".rennedex-slider-input::-webkit-slider-thumb"] = new[] { ".rennedex-slider-input::-moz-range-thumb" },
            [".rennedex-slider-input::-webkit-slider-runnable-track"] = new[] { ".rennedex-slider-input::-moz-range-track" },
            [".rennedex-dropdown-input"] = new[] { ".rennedex-dropdown-popup" },
            [".rennedex-multiselect-input"] = new[] { ".rennedex-multiselect-popup" },
            [".rennedex-checkbox-box.checked"] = new[] { ".rennedex-checkbox-box.indeterminate" },
            [".rennedex-daterange-selector-day.range-start"] = new[] { ".rennedex-daterange-selector-day.range-end" }
        };

        /// <summary>
        /// All registered components with their overridable properties.
        /// </summary>
        public static readonly IsaThemeComponentInfo[] Components =
        [
            // ── Input ─────────────────────────────────────────────────────────
            new(
                BlazorComponentName: "RennedexTextInput",
                DisplayName: "Text Input",
                Category: IsaComponentCategory.Inputs,
                TargetSelectors: [".rennedex-text-input", ".rennedex-text-input-container", ".rennedex-password-toggle", ".rennedex-text-input-validation-message"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "0.25rem"),
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff"),
                    new("color", "Text Color", IsaOverridePropertyType.Color, "#212529"),
                    new("font-size", "Font Size", IsaOverridePropertyType.Size, "1rem"),
                    new("padding", "Padding", IsaOverridePropertyType.Size, "0.5rem 0.75rem"),
                    new("toggle-color", "Toggle Icon Color", IsaOverridePropertyType.Color, "#6c757d", ".rennedex-password-toggle", "color"),
                    new("validation-color", "Validation Text Color", IsaOverridePropertyType.Color, "#dc3545", ".rennedex-text-input-validation-message", "color"),
                    new("validation-font-size", "Validation Font Size", IsaOverridePropertyType.Size, "0.875rem", ".rennedex-text-input-validation-message", "font-size")
                ]),

            new(
                BlazorComponentName: "RennedexTextArea",
                DisplayName: "Text Area",
                Category: IsaComponentCategory.Inputs,
                TargetSelectors: [".rennedex-textarea", ".rennedex-textarea-container", ".rennedex-textarea-div"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "0.25rem"),
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff"),
                    new("color", "Text Color", IsaOverridePropertyType.Color, "#212529"),
                    new("font-size", "Font Size", IsaOverridePropertyType.Size, "1rem"),
                    new("padding", "Padding", IsaOverridePropertyType.Size, "0.5rem 0.75rem"),
                    new("div-min-height", "Div Min Height", IsaOverridePropertyType.Size, "calc(1.5em * 3 + 1rem)", ".rennedex-textarea-div", "min-height")
                ]),

            new(
                BlazorComponentName: "RennedexNumericInput",
                DisplayName: "Numeric Input",
                Category: IsaComponentCategory.Inputs,
                TargetSelectors: [".rennedex-numeric-input", ".rennedex-numeric-btn", ".rennedex-numeric-input-symbol-prefix"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "0.25rem"),
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff"),
                    new("color", "Text Color", IsaOverridePropertyType.Color, "#212529"),
                    new("font-size", "Font Size", IsaOverridePropertyType.Size, "1rem"),
                    new("prefix-color", "Prefix Color", IsaOverridePropertyType.Color, "#6c757d", ".rennedex-numeric-input-symbol-prefix", "color"),
                    new("prefix-font-size", "Prefix Font Size", IsaOverridePropertyType.Size, "0.95rem", ".rennedex-numeric-input-symbol-prefix", "font-size"),
                    new("prefix-font-weight", "Prefix Font Weight", IsaOverridePropertyType.Text, "400", ".rennedex-numeric-input-symbol-prefix", "font-weight")
                ]),

            new(
                BlazorComponentName: "RennedexUpload",
                DisplayName: "Upload",
                Category: IsaComponentCategory.Inputs,
                TargetSelectors: [".rennedex-upload", ".rennedex-upload-drop-zone"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da", ".rennedex-upload-drop-zone", "border-color"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "0.5rem", ".rennedex-upload-drop-zone", "border-radius"),
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#f8f9fa", ".rennedex-upload-drop-zone", "background-color"),
                    new("color", "Text Color", IsaOverridePropertyType.Color, "#212529"),
                    new("icon-color", "Icon Color", IsaOverridePropertyType.Color, "#6c757d", ".rennedex-upload-icon", "color"),
                    new("hint-color", "Hint Color", IsaOverridePropertyType.Color, "#6c757d", ".rennedex-upload-hint", "color")
                ]),

            new(
                BlazorComponentName: "RennedexEmail",
                DisplayName: "Email",
                Category: IsaComponentCategory.Inputs,
                TargetSelectors: [".rennedex-email", ".rennedex-email-header", ".rennedex-email-body", ".rennedex-email-textarea", ".rennedex-email-footer", ".rennedex-email-btn-send", ".rennedex-email-btn-reply", ".rennedex-email-btn-cancel", ".rennedex-email-popup"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "6px"),
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff"),
                    new("textarea-color", "Textarea Text", IsaOverridePropertyType.Color, "#212529", ".rennedex-email-textarea", "color"),
                    new("label-color", "Label Color", IsaOverridePropertyType.Color, "#6c757d", ".rennedex-email-field-label", "color"),
                    new("send-btn-bg", "Send Button Bg", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-email-btn-send", "background-color"),
                    new("send-btn-color", "Send Button Text", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-email-btn-send", "color"),
                    new("reply-btn-color", "Reply Button Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-email-btn-reply", "color"),
                    new("cancel-btn-color", "Cancel Button Color", IsaOverridePropertyType.Color, "#6c757d", ".rennedex-email-btn-cancel", "color")
                ]),

            // ── Selection ─────────────────────────────────────────────────────
            new(
                BlazorComponentName: "RennedexCheckBox",
                DisplayName: "Checkbox",
                Category: IsaComponentCategory.Selection,
                TargetSelectors: [".rennedex-checkbox-box", ".rennedex-checkbox-label", ".rennedex-checkbox-checked"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "4px"),
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff"),
                    new("color", "Label Color", IsaOverridePropertyType.Color, "#212529"),
                    new("checked-bg", "Checked Fill Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-checkbox-box.checked", "background-color"),
                    new("checked-border", "Checked Border Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-checkbox-box.checked", "border-color"),
                    new("check-color", "Check Symbol Color", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-checkbox-box svg", "stroke")
                ]),

            new(
                BlazorComponentName: "RennedexSwitch",
                DisplayName: "Switch",
                Category: IsaComponentCategory.Selection,
                TargetSelectors: [".rennedex-switch", ".rennedex-switch-track", ".rennedex-switch-thumb", ".rennedex-switch-label"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da", ".rennedex-switch-track", "border-color"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "9999px"),
                    new("track-bg", "Track Background", IsaOverridePropertyType.Color, "#e9ecef", ".rennedex-switch-track", "background-color"),
                    new("active-bg", "Active Track Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-switch-track.active", "background-color"),
                    new("label-color", "Label Color", IsaOverridePropertyType.Color, "#212529", ".rennedex-switch-label", "color")
                ]),

            new(
                BlazorComponentName: "RennedexDropdown",
                DisplayName: "Dropdown",
                Category: IsaComponentCategory.Selection,
                TargetSelectors: [".rennedex-dropdown", ".rennedex-dropdown-input-wrapper", ".rennedex-dropdown-popup", ".rennedex-dropdown-item", ".rennedex-dropdown-item:hover", ".rennedex-dropdown-item.selected", ".rennedex-dropdown-item-check"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "6px"),
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-dropdown-input-wrapper", "background-color"),
                    new("color", "Text Color", IsaOverridePropertyType.Color, "#212529", ".rennedex-dropdown-input", "color"),
                    new("font-size", "Font Size", IsaOverridePropertyType.Size, "0.9rem"),
                    new("popup-bg", "Popup Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-dropdown-popup", "background-color"),
                    new("popup-border-color", "Popup Border Color", IsaOverridePropertyType.Color, "#dee2e6", ".rennedex-dropdown-popup", "border-color"),
                    new("popup-border-radius", "Popup Border Radius", IsaOverridePropertyType.Size, "8px", ".rennedex-dropdown-popup", "border-radius"),
                    new("item-hover-bg", "Item Hover Bg", IsaOverridePropertyType.Color, "#f0f0f0", ".rennedex-dropdown-item:hover", "background-color"),
                    new("item-selected-bg", "Selected Item Bg", IsaOverridePropertyType.Color, "#e8f0fe", ".rennedex-dropdown-item.selected", "background-color"),
                    new("check-color", "Check Icon Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-dropdown-item-check", "color")
                ]),

            new(
                BlazorComponentName: "RennedexMultiSelect",
                DisplayName: "Multi Select",
                Category: IsaComponentCategory.Selection,
                TargetSelectors: [".rennedex-multiselect", ".rennedex-multiselect-input-wrapper", ".rennedex-multiselect-popup", ".rennedex-multiselect-chip", ".rennedex-multiselect-chip.custom", ".rennedex-multiselect-item", ".rennedex-multiselect-item:hover", ".rennedex-multiselect-item.selected", ".rennedex-multiselect-item-check-box", ".rennedex-multiselect-item-check-box.checked", ".rennedex-multiselect-custom-badge"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "6px"),
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-multiselect-input-wrapper", "background-color"),
                    new("color", "Text Color", IsaOverridePropertyType.Color, "#212529", ".rennedex-multiselect-input", "color"),
                    new("font-size", "Font Size", IsaOverridePropertyType.Size, "0.9rem"),
                    new("popup-bg", "Popup Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-multiselect-popup", "background-color"),
                    new("popup-border-color", "Popup Border Color", IsaOverridePropertyType.Color, "#dee2e6", ".rennedex-multiselect-popup", "border-color"),
                    new("popup-border-radius", "Popup Border Radius", IsaOverridePropertyType.Size, "8px", ".rennedex-multiselect-popup", "border-radius"),
                    new("item-hover-bg", "Item Hover Bg", IsaOverridePropertyType.Color, "#f0f0f0", ".rennedex-multiselect-item:hover", "background-color"),
                    new("item-selected-bg", "Selected Item Bg", IsaOverridePropertyType.Color, "#e8f0fe", ".rennedex-multiselect-item.selected", "background-color"),
                    new("chip-bg", "Chip Background", IsaOverridePropertyType.Color, "rgba(13,110,253,0.1)", ".rennedex-multiselect-chip", "background-color"),
                    new("chip-color", "Chip Text Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-multiselect-chip", "color"),
                    new("check-bg", "Checkbox Checked Bg", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-multiselect-item-check-box.checked", "background-color"),
                    new("custom-chip-bg", "Custom Chip Bg", IsaOverridePropertyType.Color, "rgba(108,117,125,0.1)", ".rennedex-multiselect-chip.custom", "background-color"),
                    new("custom-chip-color", "Custom Chip Color", IsaOverridePropertyType.Color, "#212529", ".rennedex-multiselect-chip.custom", "color"),
                    new("custom-badge-bg", "Custom Badge Bg", IsaOverridePropertyType.Color, "rgba(108,117,125,0.15)", ".rennedex-multiselect-custom-badge", "background-color")
                ]),

            new(
                BlazorComponentName: "RennedexSlider",
                DisplayName: "Slider",
                Category: IsaComponentCategory.Selection,
                TargetSelectors: [".rennedex-slider", ".rennedex-slider-fill", ".rennedex-slider-track-container", ".rennedex-slider-input::-webkit-slider-thumb", ".rennedex-slider-input::-moz-range-thumb", ".rennedex-slider-input::-webkit-slider-runnable-track", ".rennedex-slider-input::-moz-range-track"],
                Properties:
                [
                    new("fill-color", "Fill Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-slider-fill", "background-color"),
                    new("track-color", "Track Color", IsaOverridePropertyType.Color, "#e9ecef", ".rennedex-slider-input::-webkit-slider-runnable-track", "background"),
                    new("thumb-color", "Handle Color", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-slider-input::-webkit-slider-thumb", "background-color"),
                    new("thumb-border-color", "Handle Border", IsaOverridePropertyType.Color, "#ced4da", ".rennedex-slider-input::-webkit-slider-thumb", "border-color"),
                    new("thumb-border-radius", "Handle Radius", IsaOverridePropertyType.Size, "50%", ".rennedex-slider-input::-webkit-slider-thumb", "border-radius"),
                    new("color", "Label Color", IsaOverridePropertyType.Color, "#212529")
                ]),

            new(
                BlazorComponentName: "RennedexRating",
                DisplayName: "Rating",
                Category: IsaComponentCategory.Selection,
                TargetSelectors: [".rennedex-rating", ".rennedex-rating-star"],
                Properties:
                [
                    new("filled-color", "Star Color", IsaOverridePropertyType.Color, "#ffc107", ".rennedex-rating-star.filled path", "fill"),
                    new("empty-color", "Empty Star Color", IsaOverridePropertyType.Color, "#e0e0e0", ".rennedex-rating-star.empty path", "fill")
                ]),

            new(
                BlazorComponentName: "RennedexColorSelector",
                DisplayName: "Color Selector",
                Category: IsaComponentCategory.Selection,
                TargetSelectors: [".rennedex-color-selector", ".rennedex-color-selector-popup"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "6px"),
                    new("background-color", "Popup Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-color-selector-popup", "background-color")
                ]),

            new(
                BlazorComponentName: "RennedexLanguage",
                DisplayName: "Language",
                Category: IsaComponentCategory.Selection,
                TargetSelectors: [".rennedex-language"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "6px"),
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff"),
                    new("color", "Text Color", IsaOverridePropertyType.Color, "#212529")
                ]),

            new(
                BlazorComponentName: "RennedexChip",
                DisplayName: "Chip",
                Category: IsaComponentCategory.Selection,
                TargetSelectors: [".rennedex-chip", ".rennedex-chip-filled", ".rennedex-chip-outlined", ".rennedex-chip-soft", ".rennedex-chip-avatar", ".rennedex-chip-close", ".rennedex-chip-content", ".rennedex-chip-icon"],
                Properties:
                [
                    new("background-color", "Filled Background", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-chip-filled", "background-color"),
                    new("filled-color", "Filled Text Color", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-chip-filled", "color"),
                    new("outlined-border", "Outlined Border", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-chip-outlined", "border-color"),
                    new("outlined-color", "Outlined Text", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-chip-outlined", "color"),
                    new("soft-color", "Soft Text Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-chip-soft", "color"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "9999px"),
                    new("font-size", "Font Size", IsaOverridePropertyType.Size, "0.85rem"),
                    new("close-opacity", "Close Button Opacity", IsaOverridePropertyType.Text, "0.65", ".rennedex-chip-close", "opacity")
                ]),

            new(
                BlazorComponentName: "RennedexFilter",
                DisplayName: "Filter",
                Category: IsaComponentCategory.Selection,
                TargetSelectors: [".rennedex-filter", ".rennedex-filter-btn", ".rennedex-filter-badge", ".rennedex-filter-row", ".rennedex-filter-row-header", ".rennedex-filter-row-label", ".rennedex-filter-row-input", ".rennedex-filter-actions"],
                Properties:
                [
                    new("border-color", "Button Border", IsaOverridePropertyType.Color, "#ced4da", ".rennedex-filter-btn", "border-color"),
                    new("background-color", "Button Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-filter-btn", "background-color"),
                    new("color", "Icon Color", IsaOverridePropertyType.Color, "#212529", ".rennedex-filter-btn", "color"),
                    new("badge-bg", "Badge Background", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-filter-badge", "background"),
                    new("row-border", "Row Separator", IsaOverridePropertyType.Color, "#e9ecef", ".rennedex-filter-row", "border-bottom-color"),
                    new("label-color", "Label Color", IsaOverridePropertyType.Color, "#212529", ".rennedex-filter-row-label", "color")
                ]),

            new(
                BlazorComponentName: "RennedexGrid",
                DisplayName: "Grid",
                Category: IsaComponentCategory.Selection,
                TargetSelectors: [".rennedex-grid"],
                Properties:
                [
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-grid", "background"),
                    new("header-bg", "Header Background", IsaOverridePropertyType.Color, "#f8f9fa", ".rennedex-grid-header", "background"),
                    new("color", "Header Text Color", IsaOverridePropertyType.Color, "#212529", ".rennedex-grid-header-cell", "color"),
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#dee2e6", ".rennedex-grid", "border-color"),
                    new("footer-bg", "Paging Background", IsaOverridePropertyType.Color, "#f8f9fa", ".rennedex-grid-paging", "background"),
                    new("header-bg", "Toolbar Background", IsaOverridePropertyType.Color, "#f8f9fa", ".rennedex-grid-toolbar", "background"),
                    new("item-hover-bg", "Row Hover", IsaOverridePropertyType.Color, "rgba(0,0,0,0.02)", ".rennedex-grid-row:hover", "background"),
                    new("item-selected-bg", "Row Selected", IsaOverridePropertyType.Color, "#e7f1ff", ".rennedex-grid-row-selected", "background")
                ]),

            new(
                BlazorComponentName: "RennedexButton",
                DisplayName: "Button",
                Category: IsaComponentCategory.Selection,
                TargetSelectors: [".rennedex-button", ".rennedex-button-filled", ".rennedex-button-outlined", ".rennedex-button-soft", ".rennedex-button-textonly", ".rennedex-button-link", ".rennedex-button-icon", ".rennedex-button-text", ".rennedex-button-anim-wrapper"],
                Properties:
                [
                    new("background-color", "Filled Background", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-button-filled", "background-color"),
                    new("filled-color", "Filled Text Color", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-button-filled", "color"),
                    new("outlined-border", "Outlined Border", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-button-outlined", "border-color"),
                    new("outlined-color", "Outlined Text", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-button-outlined", "color"),
                    new("soft-color", "Soft Text Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-button-soft", "color"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "0.3rem"),
                    new("font-size", "Font Size", IsaOverridePropertyType.Size, "0.9rem")
                ]),

            // ── DateInput ─────────────────────────────────────────────────────
            new(
                BlazorComponentName: "RennedexDateSelector",
                DisplayName: "Date Selector",
                Category: IsaComponentCategory.DateInput,
                TargetSelectors: [".rennedex-date-selector", ".rennedex-calendar", ".rennedex-date-selector-popup", ".rennedex-date-selector-day.selected", ".rennedex-date-selector-day:hover:not(.disabled):not(.selected)", ".rennedex-date-selector-day.today:not(.selected)"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "6px"),
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff"),
                    new("color", "Text Color", IsaOverridePropertyType.Color, "#212529"),
                    new("popup-bg", "Popup Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-date-selector-popup", "background-color"),
                    new("popup-border-color", "Popup Border Color", IsaOverridePropertyType.Color, "#dee2e6", ".rennedex-date-selector-popup", "border-color"),
                    new("selected-day-bg", "Selected Day Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-date-selector-day.selected", "background-color"),
                    new("selected-day-color", "Selected Day Text", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-date-selector-day.selected", "color"),
                    new("selected-cell-color", "Selected Cell Text", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-date-selector-cell.selected", "color"),
                    new("today-color", "Today Text Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-date-selector-day.today:not(.selected)", "color"),
                    new("day-hover-bg", "Day Hover Bg", IsaOverridePropertyType.Color, "#f0f0f0", ".rennedex-date-selector-day:hover:not(.disabled):not(.selected)", "background-color")
                ]),

            new(
                BlazorComponentName: "RennedexTimeSelector",
                DisplayName: "Time Selector",
                Category: IsaComponentCategory.DateInput,
                TargetSelectors: [".rennedex-time-selector", ".rennedex-time-popup"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "6px"),
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff"),
                    new("color", "Text Color", IsaOverridePropertyType.Color, "#212529")
                ]),

            new(
                BlazorComponentName: "RennedexDateTimeSelector",
                DisplayName: "DateTime Selector",
                Category: IsaComponentCategory.DateInput,
                TargetSelectors: [".rennedex-datetime-selector", ".rennedex-datetime-selector-popup", ".rennedex-datetime-selector-day.selected", ".rennedex-datetime-selector-day:hover:not(.disabled):not(.selected)", ".rennedex-datetime-selector-day.today:not(.selected)"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "6px"),
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff"),
                    new("color", "Text Color", IsaOverridePropertyType.Color, "#212529"),
                    new("popup-bg", "Popup Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-datetime-selector-popup", "background-color"),
                    new("popup-border-color", "Popup Border Color", IsaOverridePropertyType.Color, "#dee2e6", ".rennedex-datetime-selector-popup", "border-color"),
                    new("selected-day-bg", "Selected Day Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-datetime-selector-day.selected", "background-color"),
                    new("selected-day-color", "Selected Day Text", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-datetime-selector-day.selected", "color"),
                    new("selected-cell-color", "Selected Cell Text", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-datetime-selector-cell.selected", "color"),
                    new("today-color", "Today Text Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-datetime-selector-day.today:not(.selected)", "color"),
                    new("day-hover-bg", "Day Hover Bg", IsaOverridePropertyType.Color, "#f0f0f0", ".rennedex-datetime-selector-day:hover:not(.disabled):not(.selected)", "background-color")
                ]),

            new(
                BlazorComponentName: "RennedexDateRangeSelector",
                DisplayName: "Date Range Selector",
                Category: IsaComponentCategory.DateInput,
                TargetSelectors: [".rennedex-daterange-selector", ".rennedex-daterange-selector-popup", ".rennedex-daterange-selector-day.in-range", ".rennedex-daterange-selector-day.range-start", ".rennedex-daterange-selector-day:hover:not(.disabled):not(.range-start):not(.range-end)", ".rennedex-daterange-selector-day.today:not(.range-start):not(.range-end)"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "6px"),
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff"),
                    new("color", "Text Color", IsaOverridePropertyType.Color, "#212529"),
                    new("popup-bg", "Popup Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-daterange-selector-popup", "background-color"),
                    new("popup-border-color", "Popup Border Color", IsaOverridePropertyType.Color, "#dee2e6", ".rennedex-daterange-selector-popup", "border-color"),
                    new("range-bg", "Range Highlight", IsaOverridePropertyType.Color, "#e7f1ff", ".rennedex-daterange-selector-day.in-range", "background-color"),
                    new("range-endpoint-bg", "Start/End Date Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-daterange-selector-day.range-start", "background-color"),
                    new("range-start-color", "Start Date Text", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-daterange-selector-day.range-start", "color"),
                    new("range-end-color", "End Date Text", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-daterange-selector-day.range-end", "color"),
                    new("selected-cell-color", "Selected Cell Text", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-daterange-selector-cell.selected", "color"),
                    new("today-color", "Today Text Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-daterange-selector-day.today:not(.range-start):not(.range-end)", "color"),
                    new("day-hover-bg", "Day Hover Bg", IsaOverridePropertyType.Color, "#f0f0f0", ".rennedex-daterange-selector-day:hover:not(.disabled):not(.range-start):not(.range-end)", "background-color")
                ]),

            // ── Progress ──────────────────────────────────────────────────────
            new(
                BlazorComponentName: "RennedexLoader",
                DisplayName: "Loader",
                Category: IsaComponentCategory.Progress,
                TargetSelectors: [".rennedex-loader", ".rennedex-loader-spinner", ".rennedex-loader-dot"],
                Properties:
                [
                    new("dot-color", "Dot Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-loader-dot", "background")
                ]),

            new(
                BlazorComponentName: "RennedexProgressBar",
                DisplayName: "Progress Bar",
                Category: IsaComponentCategory.Progress,
                TargetSelectors: [".rennedex-progressbar", ".rennedex-progressbar-fill", ".rennedex-progressbar-track", ".rennedex-progressbar-label", ".rennedex-progressbar-inside-label"],
                Properties:
                [
                    new("fill-color", "Fill Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-progressbar-fill", "background-color"),
                    new("track-color", "Track Color", IsaOverridePropertyType.Color, "#e9ecef", ".rennedex-progressbar-track", "background-color"),
                    new("label-color", "Label Color", IsaOverridePropertyType.Color, "#212529", ".rennedex-progressbar-label", "color"),
                    new("inside-label-color", "Inside Label Color", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-progressbar-inside-label", "color"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "9999px"),
                    new("height", "Track Height", IsaOverridePropertyType.Size, "16px", ".rennedex-progressbar-track", "height")
                ]),

            new(
                BlazorComponentName: "RennedexProgressCircle",
                DisplayName: "Progress Circle",
                Category: IsaComponentCategory.Progress,
                TargetSelectors: [".rennedex-progress-circle", ".rennedex-progress-circle-progress", ".rennedex-progress-circle-track", ".rennedex-progress-circle-label", ".rennedex-progress-circle-help-text"],
                Properties:
                [
                    new("stroke-color", "Stroke Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-progress-circle-progress", "stroke"),
                    new("track-color", "Track Color", IsaOverridePropertyType.Color, "#d1d5db", ".rennedex-progress-circle-track", "stroke"),
                    new("label-color", "Label Color", IsaOverridePropertyType.Color, "#212529", ".rennedex-progress-circle-label", "fill"),
                    new("help-text-color", "Help Text Color", IsaOverridePropertyType.Color, "#6c757d", ".rennedex-progress-circle-help-text", "fill")
                ]),

            // ── Image ─────────────────────────────────────────────────────────
            new(
                BlazorComponentName: "RennedexCarousel",
                DisplayName: "Carousel",
                Category: IsaComponentCategory.Image,
                TargetSelectors: [".rennedex-carousel", ".rennedex-carousel-arrow", ".rennedex-carousel-dot", ".rennedex-carousel-dot.active", ".rennedex-carousel-pagination"],
                Properties:
                [
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "0.5rem"),
                    new("arrow-bg", "Arrow Background", IsaOverridePropertyType.Color, "rgba(255,255,255,0.85)", ".rennedex-carousel-arrow", "background"),
                    new("arrow-color", "Arrow Color", IsaOverridePropertyType.Color, "#212529", ".rennedex-carousel-arrow", "color"),
                    new("arrow-border", "Arrow Border", IsaOverridePropertyType.Color, "#dee2e6", ".rennedex-carousel-arrow", "border-color"),
                    new("dot-active-color", "Active Dot Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-carousel-dot.active", "background"),
                    new("dot-border-color", "Dot Border Color", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-carousel-dot", "border-color")
                ]),

            // ── Layout ────────────────────────────────────────────────────────
            new(
                BlazorComponentName: "RennedexTab",
                DisplayName: "Tab",
                Category: IsaComponentCategory.Layout,
                TargetSelectors: [".rennedex-tab", ".rennedex-tab-header", ".rennedex-tab-header-item", ".rennedex-tab-content"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "0.25rem"),
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff"),
                    new("color", "Text Color", IsaOverridePropertyType.Color, "#212529"),
                    new("hover-color", "Tab Hover Text", IsaOverridePropertyType.Color, "#6c757d", ".rennedex-tab-header-item:hover", "color"),
                    new("hover-border-color", "Tab Hover Border", IsaOverridePropertyType.Color, "#adb5bd", ".rennedex-tab-header-item:hover", "border-bottom-color"),
                    new("active-color", "Selected Tab Text", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-tab-header-item.rennedex-tab-active", "color"),
                    new("active-border-color", "Selected Tab Border", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-tab-header-item.rennedex-tab-active", "border-bottom-color"),
                    new("inactive-color", "Unselected Tab Text", IsaOverridePropertyType.Color, "#6c757d", ".rennedex-tab-header-item", "color"),
                    new("content-bg", "Content Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-tab-content", "background-color")
                ]),

            new(
                BlazorComponentName: "RennedexDialogue",
                DisplayName: "Dialogue",
                Category: IsaComponentCategory.Layout,
                TargetSelectors: [".rennedex-dialogue", ".rennedex-dialogue-header", ".rennedex-dialogue-body", ".rennedex-dialogue-footer", ".rennedex-dialogue-btn"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#dee2e6"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "8px"),
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff"),
                    new("color", "Text Color", IsaOverridePropertyType.Color, "#212529"),
                    new("header-bg", "Header Background", IsaOverridePropertyType.Color, "#f8f9fa", ".rennedex-dialogue-header", "background-color"),
                    new("footer-bg", "Footer Background", IsaOverridePropertyType.Color, "#f8f9fa", ".rennedex-dialogue-footer", "background-color"),
                    new("btn-yes-bg", "Yes Button Color", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-dialogue-btn-yes", "background-color"),
                    new("btn-no-bg", "No Button Color", IsaOverridePropertyType.Color, "#dc3545", ".rennedex-dialogue-btn-no", "background-color"),
                    new("btn-cancel-bg", "Cancel Button Color", IsaOverridePropertyType.Color, "#6c757d", ".rennedex-dialogue-btn-cancel", "background-color")
                ]),

            // ── Tools ─────────────────────────────────────────────────────────
            new(
                BlazorComponentName: "RennedexServerMonitor",
                DisplayName: "Server Monitor",
                Category: IsaComponentCategory.Tools,
                TargetSelectors: [".rennedex-monitor"],
                Properties:
                [
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "6px", null, "border-radius"),
                    new("mon-bg", "Background", IsaOverridePropertyType.Color, "#ffffff", null, "--isa-mon-bg"),
                    new("mon-card-bg", "Card Background", IsaOverridePropertyType.Color, "#f8f9fa", null, "--isa-mon-card-bg"),
                    new("mon-header-bg", "Header Background", IsaOverridePropertyType.ColorAlpha, "rgba(0,0,0,0.04)", null, "--isa-mon-header-bg"),
                    new("mon-border", "Border Color", IsaOverridePropertyType.Color, "#dee2e6", null, "--isa-mon-border"),
                    new("mon-text", "Text Color", IsaOverridePropertyType.Color, "#212529", null, "--isa-mon-text"),
                    new("mon-text-muted", "Text Muted", IsaOverridePropertyType.Color, "#6c757d", null, "--isa-mon-text-muted"),
                    new("mon-accent-cpu", "CPU Accent", IsaOverridePropertyType.Color, "#198754", null, "--isa-mon-accent-cpu"),
                    new("mon-accent-gpu", "GPU Accent", IsaOverridePropertyType.Color, "#dc3545", null, "--isa-mon-accent-gpu"),
                    new("mon-accent-mem", "Memory Accent", IsaOverridePropertyType.Color, "#2563eb", null, "--isa-mon-accent-mem"),
                    new("mon-accent-net-send", "Net Send", IsaOverridePropertyType.Color, "#fd7e14", null, "--isa-mon-accent-net-send"),
                    new("mon-accent-net-recv", "Net Receive", IsaOverridePropertyType.Color, "#20c997", null, "--isa-mon-accent-net-recv"),
                    new("mon-chart-bg", "Chart Background", IsaOverridePropertyType.ColorAlpha, "rgba(0,0,0,0.03)", null, "--isa-mon-chart-bg"),
                    new("mon-log-bg", "Log Background", IsaOverridePropertyType.Color, "#f1f3f5", null, "--isa-mon-log-bg"),
                    new("mon-log-text", "Log Text", IsaOverridePropertyType.Color, "#212529", null, "--isa-mon-log-text"),
                    new("mon-padding", "Grid Padding", IsaOverridePropertyType.Size, "10px", null, "--isa-mon-padding"),
                    new("mon-gap", "Grid Gap", IsaOverridePropertyType.Size, "10px", null, "--isa-mon-gap")
                ],
                Presets:
                [
                    new("Dark", "Dark", new()
                    {
                        ["mon-bg"] = "#1e1e2e",
                        ["mon-card-bg"] = "#181825",
                        ["mon-header-bg"] = "rgba(0,0,0,0.15)",
                        ["mon-border"] = "#313244",
                        ["mon-text"] = "#cdd6f4",
                        ["mon-text-muted"] = "#a6adc8",
                        ["mon-accent-cpu"] = "#a6e3a1",
                        ["mon-accent-gpu"] = "#f38ba8",
                        ["mon-accent-mem"] = "#89b4fa",
                        ["mon-accent-net-send"] = "#fab387",
                        ["mon-accent-net-recv"] = "#94e2d5",
                        ["mon-chart-bg"] = "rgba(0,0,0,0.2)",
                        ["mon-log-bg"] = "#11111b",
                        ["mon-log-text"] = "#cdd6f4",
                        ["mon-padding"] = "10px",
                        ["mon-gap"] = "10px"
                    }),
                    new("Light", "Light", new()
                    {
                        ["mon-bg"] = "#ffffff",
                        ["mon-card-bg"] = "#f8f9fa",
                        ["mon-header-bg"] = "rgba(0,0,0,0.04)",
                        ["mon-border"] = "#dee2e6",
                        ["mon-text"] = "#212529",
                        ["mon-text-muted"] = "#6c757d",
                        ["mon-accent-cpu"] = "#198754",
                        ["mon-accent-gpu"] = "#dc3545",
                        ["mon-accent-mem"] = "#2563eb",
                        ["mon-accent-net-send"] = "#fd7e14",
                        ["mon-accent-net-recv"] = "#20c997",
                        ["mon-chart-bg"] = "rgba(0,0,0,0.03)",
                        ["mon-log-bg"] = "#f1f3f5",
                        ["mon-log-text"] = "#212529",
                        ["mon-padding"] = "10px",
                        ["mon-gap"] = "10px"
                    }),
                    new("Nvidia", "Nvidia", new()
                    {
                        ["mon-bg"] = "#1a1a1a",
                        ["mon-card-bg"] = "#242424",
                        ["mon-header-bg"] = "rgba(118,185,0,0.08)",
                        ["mon-border"] = "#3a3a3a",
                        ["mon-text"] = "#e8e8e8",
                        ["mon-text-muted"] = "#8a8a8a",
                        ["mon-accent-cpu"] = "#76b900",
                        ["mon-accent-gpu"] = "#76b900",
                        ["mon-accent-mem"] = "#76b900",
                        ["mon-accent-net-send"] = "#a8d94a",
                        ["mon-accent-net-recv"] = "#4a9e00",
                        ["mon-chart-bg"] = "rgba(0,0,0,0.3)",
                        ["mon-log-bg"] = "#0a0a0a",
                        ["mon-log-text"] = "#b0b8a0",
                        ["mon-padding"] = "10px",
                        ["mon-gap"] = "10px"
                    }),
                    new("AsusRog", "ASUS ROG", new()
                    {
                        ["mon-bg"] = "#0d0d0d",
                        ["mon-card-bg"] = "#1a1a1a",
                        ["mon-header-bg"] = "rgba(255,0,50,0.08)",
                        ["mon-border"] = "#333333",
                        ["mon-text"] = "#e0e0e0",
                        ["mon-text-muted"] = "#888888",
                        ["mon-accent-cpu"] = "#ff0032",
                        ["mon-accent-gpu"] = "#ff0032",
                        ["mon-accent-mem"] = "#ff0032",
                        ["mon-accent-net-send"] = "#ff4d6a",
                        ["mon-accent-net-recv"] = "#cc0028",
                        ["mon-chart-bg"] = "rgba(0,0,0,0.35)",
                        ["mon-log-bg"] = "#080808",
                        ["mon-log-text"] = "#c0c0c0",
                        ["mon-padding"] = "10px",
                        ["mon-gap"] = "10px"
                    }),
                    new("Nord", "Nord", new()
                    {
                        ["mon-bg"] = "#2e3440",
                        ["mon-card-bg"] = "#272c36",
                        ["mon-header-bg"] = "rgba(136,192,208,0.08)",
                        ["mon-border"] = "#3b4252",
                        ["mon-text"] = "#eceff4",
                        ["mon-text-muted"] = "#d8dee9",
                        ["mon-accent-cpu"] = "#a3be8c",
                        ["mon-accent-gpu"] = "#bf616a",
                        ["mon-accent-mem"] = "#81a1c1",
                        ["mon-accent-net-send"] = "#ebcb8b",
                        ["mon-accent-net-recv"] = "#88c0d0",
                        ["mon-chart-bg"] = "rgba(0,0,0,0.2)",
                        ["mon-log-bg"] = "#242933",
                        ["mon-log-text"] = "#d8dee9",
                        ["mon-padding"] = "10px",
                        ["mon-gap"] = "10px"
                    })
                ]),

            new(
                BlazorComponentName: "RennedexTerminalClient",
                DisplayName: "Terminal Client",
                Category: IsaComponentCategory.Tools,
                TargetSelectors: [".rennedex-terminal-wrapper"],
                Properties:
                [
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "6px", null, "border-radius"),
                    new("term-bg", "Background", IsaOverridePropertyType.Color, "#ffffff", null, "--isa-term-bg"),
                    new("term-border", "Border Color", IsaOverridePropertyType.Color, "#dee2e6", null, "--isa-term-border"),
                    new("term-tabbar-bg", "Tab Bar Background", IsaOverridePropertyType.Color, "#f1f3f5", null, "--isa-term-tabbar-bg"),
                    new("term-accent", "Accent Color", IsaOverridePropertyType.Color, "#198754", null, "--isa-term-accent"),
                    new("term-tab-text", "Tab Text", IsaOverridePropertyType.Color, "#6c757d", null, "--isa-term-tab-text"),
                    new("term-tab-hover-bg", "Tab Hover Bg", IsaOverridePropertyType.Color, "#e9ecef", null, "--isa-term-tab-hover-bg"),
                    new("term-tab-hover-text", "Tab Hover Text", IsaOverridePropertyType.Color, "#212529", null, "--isa-term-tab-hover-text")
                ],
                Presets:
                [
                    new("Dark", "Dark", new()
                    {
                        ["term-bg"] = "#1e1e2e",
                        ["term-border"] = "#313244",
                        ["term-tabbar-bg"] = "#181825",
                        ["term-accent"] = "#a6e3a1",
                        ["term-tab-text"] = "#a6adc8",
                        ["term-tab-hover-bg"] = "#313244",
                        ["term-tab-hover-text"] = "#cdd6f4"
                    }),
                    new("Light", "Light", new()
                    {
                        ["term-bg"] = "#ffffff",
                        ["term-border"] = "#dee2e6",
                        ["term-tabbar-bg"] = "#f1f3f5",
                        ["term-accent"] = "#198754",
                        ["term-tab-text"] = "#6c757d",
                        ["term-tab-hover-bg"] = "#e9ecef",
                        ["term-tab-hover-text"] = "#212529"
                    }),
                    new("MateDesktop", "MATE Desktop", new()
                    {
                        ["term-bg"] = "#2e3436",
                        ["term-border"] = "#555753",
                        ["term-tabbar-bg"] = "#1c1f20",
                        ["term-accent"] = "#8ae234",
                        ["term-tab-text"] = "#888a85",
                        ["term-tab-hover-bg"] = "#3c3f41",
                        ["term-tab-hover-text"] = "#d3d7cf"
                    }),
                    new("AmigaWorkbench13", "Amiga WB 1.3", new()
                    {
                        ["term-bg"] = "#0055aa",
                        ["term-border"] = "#003d7a",
                        ["term-tabbar-bg"] = "#003d7a",
                        ["term-accent"] = "#ff8800",
                        ["term-tab-text"] = "#aaccff",
                        ["term-tab-hover-bg"] = "#004488",
                        ["term-tab-hover-text"] = "#ffffff"
                    }),
                    new("AmigaWorkbench31", "Amiga WB 3.1", new()
                    {
                        ["term-bg"] = "#aaaaaa",
                        ["term-border"] = "#888888",
                        ["term-tabbar-bg"] = "#999999",
                        ["term-accent"] = "#6688bb",
                        ["term-tab-text"] = "#333333",
                        ["term-tab-hover-bg"] = "#bbbbbb",
                        ["term-tab-hover-text"] = "#000000"
                    }),
                    new("MsDos", "MS-DOS", new()
                    {
                        ["term-bg"] = "#000000",
                        ["term-border"] = "#333333",
                        ["term-tabbar-bg"] = "#0000aa",
                        ["term-accent"] = "#aaaaaa",
                        ["term-tab-text"] = "#666666",
                        ["term-tab-hover-bg"] = "#000088",
                        ["term-tab-hover-text"] = "#aaaaaa"
                    }),
                    new("Commodore64", "Commodore 64", new()
                    {
                        ["term-bg"] = "#4040e0",
                        ["term-border"] = "#7878ff",
                        ["term-tabbar-bg"] = "#3030b0",
                        ["term-accent"] = "#7878ff",
                        ["term-tab-text"] = "#7878ff",
                        ["term-tab-hover-bg"] = "#5050c0",
                        ["term-tab-hover-text"] = "#ffffff"
                    }),
                    new("Nord", "Nord", new()
                    {
                        ["term-bg"] = "#2e3440",
                        ["term-border"] = "#3b4252",
                        ["term-tabbar-bg"] = "#272c36",
                        ["term-accent"] = "#88c0d0",
                        ["term-tab-text"] = "#d8dee9",
                        ["term-tab-hover-bg"] = "#3b4252",
                        ["term-tab-hover-text"] = "#eceff4"
                    })
                ]),

            new(
                BlazorComponentName: "RennedexImageEditor",
                DisplayName: "Image Editor",
                Category: IsaComponentCategory.Tools,
                TargetSelectors: [".rennedex-ie"],
                Properties:
                [
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "8px", null, "border-radius"),
                    new("ie-bg", "Background", IsaOverridePropertyType.Color, "#ffffff", null, "--isa-ie-bg"),
                    new("ie-text", "Text Color", IsaOverridePropertyType.Color, "#212529", null, "--isa-ie-text"),
                    new("ie-toolbar-bg", "Toolbar Background", IsaOverridePropertyType.Color, "#f1f3f5", null, "--isa-ie-toolbar-bg"),
                    new("ie-surface", "Surface / Borders", IsaOverridePropertyType.Color, "#dee2e6", null, "--isa-ie-surface"),
                    new("ie-surface-hover", "Surface Hover", IsaOverridePropertyType.Color, "#ced4da", null, "--isa-ie-surface-hover"),
                    new("ie-surface-active", "Surface Active", IsaOverridePropertyType.Color, "#adb5bd", null, "--isa-ie-surface-active"),
                    new("ie-accent", "Accent Color", IsaOverridePropertyType.Color, "#2563eb", null, "--isa-ie-accent"),
                    new("ie-accent-hover", "Accent Hover", IsaOverridePropertyType.Color, "#1d4ed8", null, "--isa-ie-accent-hover"),
                    new("ie-text-muted", "Text Muted", IsaOverridePropertyType.Color, "#6c757d", null, "--isa-ie-text-muted"),
                    new("ie-text-dim", "Text Dim", IsaOverridePropertyType.Color, "#adb5bd", null, "--isa-ie-text-dim"),
                    new("ie-error", "Error / Delete", IsaOverridePropertyType.Color, "#dc3545", null, "--isa-ie-error"),
                    new("ie-tab-bg", "Tab Bar Background", IsaOverridePropertyType.Color, "#e9ecef", null, "--isa-ie-tab-bg"),
                    new("ie-color-scheme", "Color Scheme", IsaOverridePropertyType.Text, "light", null, "--isa-ie-color-scheme")
                ],
                Presets:
                [
                    new("Dark", "Dark", new()
                    {
                        ["ie-bg"] = "#1e1e2e",
                        ["ie-text"] = "#cdd6f4",
                        ["ie-toolbar-bg"] = "#181825",
                        ["ie-surface"] = "#313244",
                        ["ie-surface-hover"] = "#45475a",
                        ["ie-surface-active"] = "#585b70",
                        ["ie-accent"] = "#89b4fa",
                        ["ie-accent-hover"] = "#74c7ec",
                        ["ie-text-muted"] = "#a6adc8",
                        ["ie-text-dim"] = "#6c7086",
                        ["ie-error"] = "#f38ba8",
                        ["ie-tab-bg"] = "#11111b",
                        ["ie-color-scheme"] = "dark"
                    }),
                    new("Light", "Light", new()
                    {
                        ["ie-bg"] = "#ffffff",
                        ["ie-text"] = "#212529",
                        ["ie-toolbar-bg"] = "#f1f3f5",
                        ["ie-surface"] = "#dee2e6",
                        ["ie-surface-hover"] = "#ced4da",
                        ["ie-surface-active"] = "#adb5bd",
                        ["ie-accent"] = "#2563eb",
                        ["ie-accent-hover"] = "#1d4ed8",
                        ["ie-text-muted"] = "#6c757d",
                        ["ie-text-dim"] = "#adb5bd",
                        ["ie-error"] = "#dc3545",
                        ["ie-tab-bg"] = "#e9ecef",
                        ["ie-color-scheme"] = "light"
                    }),
                    new("Nord", "Nord", new()
                    {
                        ["ie-bg"] = "#2e3440",
                        ["ie-text"] = "#eceff4",
                        ["ie-toolbar-bg"] = "#272c36",
                        ["ie-surface"] = "#3b4252",
                        ["ie-surface-hover"] = "#434c5e",
                        ["ie-surface-active"] = "#4c566a",
                        ["ie-accent"] = "#88c0d0",
                        ["ie-accent-hover"] = "#81a1c1",
                        ["ie-text-muted"] = "#d8dee9",
                        ["ie-text-dim"] = "#7b88a1",
                        ["ie-error"] = "#bf616a",
                        ["ie-tab-bg"] = "#242933",
                        ["ie-color-scheme"] = "dark"
                    })
                ]),

            new(
                BlazorComponentName: "RennedexChartColorGenerator",
                DisplayName: "Chart Color Generator",
                Category: IsaComponentCategory.Tools,
                TargetSelectors: [".rennedex-chart-color-generator", ".rennedex-ccg-swatches", ".rennedex-ccg-json"],
                Properties:
                [
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff"),
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "0.5rem"),
                    new("color", "Text Color", IsaOverridePropertyType.Color, "#212529"),
                    new("swatch-bg", "Swatch Panel Background", IsaOverridePropertyType.Color, "#f8f9fa", ".rennedex-ccg-swatches", "background-color"),
                    new("json-font-size", "JSON Font Size", IsaOverridePropertyType.Size, "0.78rem", ".rennedex-ccg-json", "font-size")
                ]),

            // ── Charts ────────────────────────────────────────────────────────
            new(
                BlazorComponentName: "RennedexChartBar",
                DisplayName: "Bar Chart",
                Category: IsaComponentCategory.Charts,
                TargetSelectors: [".rennedex-chart", ".rennedex-chart-title", ".rennedex-chart-canvas"],
                Properties:
                [
                    new("title-color", "Title Color", IsaOverridePropertyType.Color, "#212529", ".rennedex-chart-title", "color"),
                    new("title-font-size", "Title Font Size", IsaOverridePropertyType.Size, "0.95rem", ".rennedex-chart-title", "font-size"),
                    new("background-color", "Background", IsaOverridePropertyType.Color, "transparent")
                ]),

            new(
                BlazorComponentName: "RennedexChartPie",
                DisplayName: "Pie Chart",
                Category: IsaComponentCategory.Charts,
                TargetSelectors: [".rennedex-chart", ".rennedex-chart-canvas", ".rennedex-chart-tooltip"],
                Properties:
                [
                    new("background-color", "Background", IsaOverridePropertyType.Color, "transparent"),
                    new("tooltip-bg", "Tooltip Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-chart-tooltip", "background"),
                    new("tooltip-border", "Tooltip Border Color", IsaOverridePropertyType.Color, "#ced4da", ".rennedex-chart-tooltip", "border-color")
                ]),

            new(
                BlazorComponentName: "RennedexChartDonut",
                DisplayName: "Donut Chart",
                Category: IsaComponentCategory.Charts,
                TargetSelectors: [".rennedex-chart", ".rennedex-chart-canvas", ".rennedex-chart-tooltip"],
                Properties:
                [
                    new("background-color", "Background", IsaOverridePropertyType.Color, "transparent"),
                    new("tooltip-bg", "Tooltip Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-chart-tooltip", "background"),
                    new("tooltip-border", "Tooltip Border Color", IsaOverridePropertyType.Color, "#ced4da", ".rennedex-chart-tooltip", "border-color")
                ]),

            new(
                BlazorComponentName: "RennedexChartLine",
                DisplayName: "Line Chart",
                Category: IsaComponentCategory.Charts,
                TargetSelectors: [".rennedex-chart", ".rennedex-chart-canvas", ".rennedex-chart-tooltip"],
                Properties:
                [
                    new("background-color", "Background", IsaOverridePropertyType.Color, "transparent"),
                    new("tooltip-bg", "Tooltip Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-chart-tooltip", "background"),
                    new("tooltip-border", "Tooltip Border Color", IsaOverridePropertyType.Color, "#ced4da", ".rennedex-chart-tooltip", "border-color")
                ]),

            new(
                BlazorComponentName: "RennedexChartScatter",
                DisplayName: "Scatter Chart",
                Category: IsaComponentCategory.Charts,
                TargetSelectors: [".rennedex-chart", ".rennedex-chart-canvas", ".rennedex-chart-tooltip"],
                Properties:
                [
                    new("background-color", "Background", IsaOverridePropertyType.Color, "transparent"),
                    new("tooltip-bg", "Tooltip Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-chart-tooltip", "background"),
                    new("tooltip-border", "Tooltip Border Color", IsaOverridePropertyType.Color, "#ced4da", ".rennedex-chart-tooltip", "border-color")
                ]),

            new(
                BlazorComponentName: "RennedexChartHistogram",
                DisplayName: "Histogram Chart",
                Category: IsaComponentCategory.Charts,
                TargetSelectors: [".rennedex-chart", ".rennedex-chart-canvas", ".rennedex-chart-tooltip"],
                Properties:
                [
                    new("background-color", "Background", IsaOverridePropertyType.Color, "transparent"),
                    new("tooltip-bg", "Tooltip Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-chart-tooltip", "background"),
                    new("tooltip-border", "Tooltip Border Color", IsaOverridePropertyType.Color, "#ced4da", ".rennedex-chart-tooltip", "border-color")
                ]),

            new(
                BlazorComponentName: "RennedexChartDateAxis",
                DisplayName: "Date Axis Chart",
                Category: IsaComponentCategory.Charts,
                TargetSelectors: [".rennedex-chart", ".rennedex-chart-canvas", ".rennedex-chart-tooltip"],
                Properties:
                [
                    new("background-color", "Background", IsaOverridePropertyType.Color, "transparent"),
                    new("tooltip-bg", "Tooltip Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-chart-tooltip", "background"),
                    new("tooltip-border", "Tooltip Border Color", IsaOverridePropertyType.Color, "#ced4da", ".rennedex-chart-tooltip", "border-color")
                ]),

            new(
                BlazorComponentName: "RennedexChartRadar",
                DisplayName: "Radar Chart",
                Category: IsaComponentCategory.Charts,
                TargetSelectors: [".rennedex-chart", ".rennedex-chart-canvas", ".rennedex-chart-tooltip"],
                Properties:
                [
                    new("background-color", "Background", IsaOverridePropertyType.Color, "transparent"),
                    new("tooltip-bg", "Tooltip Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-chart-tooltip", "background"),
                    new("tooltip-border", "Tooltip Border Color", IsaOverridePropertyType.Color, "#ced4da", ".rennedex-chart-tooltip", "border-color")
                ]),

            new(
                BlazorComponentName: "RennedexChartPolar",
                DisplayName: "Polar Chart",
                Category: IsaComponentCategory.Charts,
                TargetSelectors: [".rennedex-chart", ".rennedex-chart-canvas", ".rennedex-chart-tooltip"],
                Properties:
                [
                    new("background-color", "Background", IsaOverridePropertyType.Color, "transparent"),
                    new("tooltip-bg", "Tooltip Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-chart-tooltip", "background"),
                    new("tooltip-border", "Tooltip Border Color", IsaOverridePropertyType.Color, "#ced4da", ".rennedex-chart-tooltip", "border-color")
                ]),

            new(
                BlazorComponentName: "RennedexChartFunnel",
                DisplayName: "Funnel Chart",
                Category: IsaComponentCategory.Charts,
                TargetSelectors: [".rennedex-chart", ".rennedex-chart-canvas", ".rennedex-chart-tooltip"],
                Properties:
                [
                    new("background-color", "Background", IsaOverridePropertyType.Color, "transparent"),
                    new("tooltip-bg", "Tooltip Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-chart-tooltip", "background"),
                    new("tooltip-border", "Tooltip Border Color", IsaOverridePropertyType.Color, "#ced4da", ".rennedex-chart-tooltip", "border-color")
                ]),

            new(
                BlazorComponentName: "RennedexChartBubble",
                DisplayName: "Bubble Chart",
                Category: IsaComponentCategory.Charts,
                TargetSelectors: [".rennedex-chart", ".rennedex-chart-canvas", ".rennedex-chart-tooltip"],
                Properties:
                [
                    new("background-color", "Background", IsaOverridePropertyType.Color, "transparent"),
                    new("tooltip-bg", "Tooltip Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-chart-tooltip", "background"),
                    new("tooltip-border", "Tooltip Border Color", IsaOverridePropertyType.Color, "#ced4da", ".rennedex-chart-tooltip", "border-color")
                ]),

            new(
                BlazorComponentName: "RennedexChartBullet",
                DisplayName: "Bullet Chart",
                Category: IsaComponentCategory.Charts,
                TargetSelectors: [".rennedex-chart", ".rennedex-chart-canvas", ".rennedex-chart-tooltip"],
                Properties:
                [
                    new("background-color", "Background", IsaOverridePropertyType.Color, "transparent"),
                    new("tooltip-bg", "Tooltip Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-chart-tooltip", "background"),
                    new("tooltip-border", "Tooltip Border Color", IsaOverridePropertyType.Color, "#ced4da", ".rennedex-chart-tooltip", "border-color")
                ]),

            new(
                BlazorComponentName: "RennedexChartBoxWhisker",
                DisplayName: "Box & Whisker Chart",
                Category: IsaComponentCategory.Charts,
                TargetSelectors: [".rennedex-chart", ".rennedex-chart-canvas", ".rennedex-chart-tooltip"],
                Properties:
                [
                    new("background-color", "Background", IsaOverridePropertyType.Color, "transparent"),
                    new("tooltip-bg", "Tooltip Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-chart-tooltip", "background"),
                    new("tooltip-border", "Tooltip Border Color", IsaOverridePropertyType.Color, "#ced4da", ".rennedex-chart-tooltip", "border-color")
                ]),

            new(
                BlazorComponentName: "RennedexChartTreeMap",
                DisplayName: "Treemap Chart",
                Category: IsaComponentCategory.Charts,
                TargetSelectors: [".rennedex-chart", ".rennedex-chart-canvas", ".rennedex-chart-tooltip"],
                Properties:
                [
                    new("background-color", "Background", IsaOverridePropertyType.Color, "transparent"),
                    new("tooltip-bg", "Tooltip Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-chart-tooltip", "background"),
                    new("tooltip-border", "Tooltip Border Color", IsaOverridePropertyType.Color, "#ced4da", ".rennedex-chart-tooltip", "border-color")
                ]),

            new(
                BlazorComponentName: "RennedexChartTrendline",
                DisplayName: "Trendline Chart",
                Category: IsaComponentCategory.Charts,
                TargetSelectors: [".rennedex-chart", ".rennedex-chart-canvas", ".rennedex-chart-tooltip"],
                Properties:
                [
                    new("background-color", "Background", IsaOverridePropertyType.Color, "transparent"),
                    new("tooltip-bg", "Tooltip Background", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-chart-tooltip", "background"),
                    new("tooltip-border", "Tooltip Border Color", IsaOverridePropertyType.Color, "#ced4da", ".rennedex-chart-tooltip", "border-color")
                ]),
            new(
                BlazorComponentName: "RennedexBannerProducer",
                DisplayName: "Banner Producer",
                Category: IsaComponentCategory.Tools,
                TargetSelectors: [".rennedex-bp"],
                Properties:
                [
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "10px", null, "border-radius"),
                    new("bp-bg", "Background", IsaOverridePropertyType.Color, "#ffffff", null, "--isa-bp-bg"),
                    new("bp-text", "Text Color", IsaOverridePropertyType.Color, "#1a1a2e", null, "--isa-bp-text"),
                    new("bp-text-muted", "Text Muted", IsaOverridePropertyType.Color, "#64748b", null, "--isa-bp-text-muted"),
                    new("bp-accent", "Accent Color", IsaOverridePropertyType.Color, "#6366f1", null, "--isa-bp-accent"),
                    new("bp-accent-hover", "Accent Hover", IsaOverridePropertyType.Color, "#4f46e5", null, "--isa-bp-accent-hover"),
                    new("bp-surface", "Surface", IsaOverridePropertyType.Color, "#f8fafc", null, "--isa-bp-surface"),
                    new("bp-surface-hover", "Surface Hover", IsaOverridePropertyType.Color, "#f1f5f9", null, "--isa-bp-surface-hover"),
                    new("bp-border", "Border", IsaOverridePropertyType.Color, "#e2e8f0", null, "--isa-bp-border"),
                    new("bp-canvas-bg", "Canvas Background", IsaOverridePropertyType.Color, "#f0f0f0", null, "--isa-bp-canvas-bg")
                ],
                Presets:
                [
                    new("Dark", "Dark", new()
                    {
                        ["bp-bg"] = "#1e1e2e",
                        ["bp-text"] = "#cdd6f4",
                        ["bp-text-muted"] = "#a6adc8",
                        ["bp-accent"] = "#89b4fa",
                        ["bp-accent-hover"] = "#74c7ec",
                        ["bp-surface"] = "#181825",
                        ["bp-surface-hover"] = "#313244",
                        ["bp-border"] = "#313244",
                        ["bp-canvas-bg"] = "#11111b"
                    }),
                    new("Light", "Light", new()
                    {
                        ["bp-bg"] = "#ffffff",
                        ["bp-text"] = "#1a1a2e",
                        ["bp-text-muted"] = "#64748b",
                        ["bp-accent"] = "#6366f1",
                        ["bp-accent-hover"] = "#4f46e5",
                        ["bp-surface"] = "#f8fafc",
                        ["bp-surface-hover"] = "#f1f5f9",
                        ["bp-border"] = "#e2e8f0",
                        ["bp-canvas-bg"] = "#f0f0f0"
                    }),
                    new("Nord", "Nord", new()
                    {
                        ["bp-bg"] = "#2e3440",
                        ["bp-text"] = "#eceff4",
                        ["bp-text-muted"] = "#d8dee9",
                        ["bp-accent"] = "#88c0d0",
                        ["bp-accent-hover"] = "#81a1c1",
                        ["bp-surface"] = "#272c36",
                        ["bp-surface-hover"] = "#3b4252",
                        ["bp-border"] = "#3b4252",
                        ["bp-canvas-bg"] = "#242933"
                    })
                ]),

            new(
                BlazorComponentName: "RennedexImageLibrary",
                DisplayName: "Image Library",
                Category: IsaComponentCategory.Tools,
                TargetSelectors: [".rennedex-il"],
                Properties:
                [
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "8px", null, "border-radius"),
                    new("il-bg", "Background", IsaOverridePropertyType.Color, "#ffffff", null, "--isa-il-bg"),
                    new("il-text", "Text Color", IsaOverridePropertyType.Color, "#212529", null, "--isa-il-text"),
                    new("il-text-muted", "Text Muted", IsaOverridePropertyType.Color, "#6c757d", null, "--isa-il-text-muted"),
                    new("il-border", "Border Color", IsaOverridePropertyType.Color, "#dee2e6", null, "--isa-il-border"),
                    new("il-surface", "Surface", IsaOverridePropertyType.Color, "#f8f9fa", null, "--isa-il-surface"),
                    new("il-surface-hover", "Surface Hover", IsaOverridePropertyType.Color, "#e9ecef", null, "--isa-il-surface-hover"),
                    new("il-accent", "Accent Color", IsaOverridePropertyType.Color, "#2563eb", null, "--isa-il-accent"),
                    new("il-accent-hover", "Accent Hover", IsaOverridePropertyType.Color, "#1d4ed8", null, "--isa-il-accent-hover"),
                    new("il-accent-text", "Accent Text", IsaOverridePropertyType.Color, "#ffffff", null, "--isa-il-accent-text"),
                    new("il-color-scheme", "Color Scheme", IsaOverridePropertyType.Text, "light", null, "--isa-il-color-scheme")
                ],
                Presets:
                [
                    new("Dark", "Dark", new()
                    {
                        ["il-bg"] = "#1e1e2e",
                        ["il-text"] = "#cdd6f4",
                        ["il-text-muted"] = "#a6adc8",
                        ["il-border"] = "#313244",
                        ["il-surface"] = "#181825",
                        ["il-surface-hover"] = "#313244",
                        ["il-accent"] = "#89b4fa",
                        ["il-accent-hover"] = "#74c7ec",
                        ["il-accent-text"] = "#1e1e2e",
                        ["il-color-scheme"] = "dark"
                    }),
                    new("Light", "Light", new()
                    {
                        ["il-bg"] = "#ffffff",
                        ["il-text"] = "#212529",
                        ["il-text-muted"] = "#6c757d",
                        ["il-border"] = "#dee2e6",
                        ["il-surface"] = "#f8f9fa",
                        ["il-surface-hover"] = "#e9ecef",
                        ["il-accent"] = "#2563eb",
                        ["il-accent-hover"] = "#1d4ed8",
                        ["il-accent-text"] = "#ffffff",
                        ["il-color-scheme"] = "light"
                    }),
                    new("Nord", "Nord", new()
                    {
                        ["il-bg"] = "#2e3440",
                        ["il-text"] = "#eceff4",
                        ["il-text-muted"] = "#d8dee9",
                        ["il-border"] = "#4c566a",
                        ["il-surface"] = "#3b4252",
                        ["il-surface-hover"] = "#434c5e",
                        ["il-accent"] = "#88c0d0",
                        ["il-accent-hover"] = "#81a1c1",
                        ["il-accent-text"] = "#2e3440",
                        ["il-color-scheme"] = "dark"
                    })
                ]),

            new(
                BlazorComponentName: "RennedexAppFramework",
                DisplayName: "App Framework",
                Category: IsaComponentCategory.Tools,
                TargetSelectors: [".rennedex-appfw", ".rennedex-appfw-header", ".rennedex-appfw-menu-area", ".rennedex-appfw-menu-item", ".rennedex-appfw-menu-item-active", ".rennedex-appfw-content", ".rennedex-appfw-footer"],
                Properties:
                [
                    new("appfw-bg", "Background", IsaOverridePropertyType.Color, "#ffffff", null, "--isa-appfw-bg"),
                    new("appfw-fg", "Text Color", IsaOverridePropertyType.Color, "#212529", null, "--isa-appfw-fg"),
                    new("appfw-header-bg", "Header Background", IsaOverridePropertyType.Color, "#212529", null, "--isa-appfw-header-bg"),
                    new("appfw-header-fg", "Header Text", IsaOverridePropertyType.Color, "#ffffff", null, "--isa-appfw-header-fg"),
                    new("appfw-menu-bg", "Menu Background", IsaOverridePropertyType.Color, "#f8f9fa", null, "--isa-appfw-menu-bg"),
                    new("appfw-menu-fg", "Menu Text", IsaOverridePropertyType.Color, "#212529", null, "--isa-appfw-menu-fg"),
                    new("appfw-menu-hover", "Menu Hover", IsaOverridePropertyType.Color, "#e9ecef", null, "--isa-appfw-menu-hover"),
                    new("appfw-menu-active", "Active Item", IsaOverridePropertyType.Color, "#0d6efd", null, "--isa-appfw-menu-active"),
                    new("appfw-menu-active-fg", "Active Item Text", IsaOverridePropertyType.Color, "#ffffff", null, "--isa-appfw-menu-active-fg"),
                    new("appfw-border", "Border Color", IsaOverridePropertyType.Color, "#dee2e6", null, "--isa-appfw-border"),
                    new("appfw-radius", "Item Border Radius", IsaOverridePropertyType.Size, "0.25rem", null, "--isa-appfw-radius")
                ],
                Presets:
                [
                    new("Light", "Light", new()
                    {
                        ["appfw-bg"] = "#ffffff",
                        ["appfw-fg"] = "#212529",
                        ["appfw-header-bg"] = "#212529",
                        ["appfw-header-fg"] = "#ffffff",
                        ["appfw-menu-bg"] = "#f8f9fa",
                        ["appfw-menu-fg"] = "#212529",
                        ["appfw-menu-hover"] = "#e9ecef",
                        ["appfw-menu-active"] = "#0d6efd",
                        ["appfw-menu-active-fg"] = "#ffffff",
                        ["appfw-border"] = "#dee2e6",
                        ["appfw-radius"] = "0.25rem"
                    }),
                    new("Dark", "Dark", new()
                    {
                        ["appfw-bg"] = "#1e1e2e",
                        ["appfw-fg"] = "#cdd6f4",
                        ["appfw-header-bg"] = "#11111b",
                        ["appfw-header-fg"] = "#cdd6f4",
                        ["appfw-menu-bg"] = "#181825",
                        ["appfw-menu-fg"] = "#cdd6f4",
                        ["appfw-menu-hover"] = "#313244",
                        ["appfw-menu-active"] = "#89b4fa",
                        ["appfw-menu-active-fg"] = "#1e1e2e",
                        ["appfw-border"] = "#313244",
                        ["appfw-radius"] = "0.25rem"
                    }),
                    new("Nord", "Nord", new()
                    {
                        ["appfw-bg"] = "#2e3440",
                        ["appfw-fg"] = "#eceff4",
                        ["appfw-header-bg"] = "#3b4252",
                        ["appfw-header-fg"] = "#eceff4",
                        ["appfw-menu-bg"] = "#272c36",
                        ["appfw-menu-fg"] = "#d8dee9",
                        ["appfw-menu-hover"] = "#3b4252",
                        ["appfw-menu-active"] = "#88c0d0",
                        ["appfw-menu-active-fg"] = "#2e3440",
                        ["appfw-border"] = "#4c566a",
                        ["appfw-radius"] = "0.25rem"
                    })
                ]),

            new(
                BlazorComponentName: "RennedexLandingPage",
                DisplayName: "Landing Page",
                Category: IsaComponentCategory.Tools,
                TargetSelectors: [".rennedex-lp"],
                Properties:
                [
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "8px", null, "border-radius"),
                    new("lp-bg", "Background", IsaOverridePropertyType.Color, "#ffffff", null, "--isa-lp-bg"),
                    new("lp-text", "Text Color", IsaOverridePropertyType.Color, "#333333", null, "--isa-lp-text"),
                    new("lp-border", "Border Color", IsaOverridePropertyType.Color, "#dee2e6", null, "--isa-lp-border"),
                    new("lp-surface", "Surface", IsaOverridePropertyType.Color, "#f8f9fa", null, "--isa-lp-surface"),
                    new("lp-accent", "Accent Color", IsaOverridePropertyType.Color, "#0d6efd", null, "--isa-lp-accent"),
                    new("lp-text-muted", "Text Muted", IsaOverridePropertyType.Color, "#888888", null, "--isa-lp-text-muted")
                ],
                Presets:
                [
                    new("Dark", "Dark", new()
                    {
                        ["lp-bg"] = "#1e1e2e",
                        ["lp-text"] = "#cdd6f4",
                        ["lp-border"] = "#313244",
                        ["lp-surface"] = "#181825",
                        ["lp-accent"] = "#89b4fa",
                        ["lp-text-muted"] = "#a6adc8"
                    }),
                    new("Light", "Light", new()
                    {
                        ["lp-bg"] = "#ffffff",
                        ["lp-text"] = "#333333",
                        ["lp-border"] = "#dee2e6",
                        ["lp-surface"] = "#f8f9fa",
                        ["lp-accent"] = "#0d6efd",
                        ["lp-text-muted"] = "#888888"
                    }),
                    new("Nord", "Nord", new()
                    {
                        ["lp-bg"] = "#2e3440",
                        ["lp-text"] = "#eceff4",
                        ["lp-border"] = "#4c566a",
                        ["lp-surface"] = "#3b4252",
                        ["lp-accent"] = "#88c0d0",
                        ["lp-text-muted"] = "#d8dee9"
                    })
                ]),

            // ── Inputs (additional) ────────────────────────────────────────────
            new(
                BlazorComponentName: "RennedexRichTextEditor",
                DisplayName: "Rich Text Editor",
                Category: IsaComponentCategory.Inputs,
                TargetSelectors: [".rennedex-rte", ".rennedex-rte-toolbar", ".rennedex-rte-btn", ".rennedex-rte-editor", ".rennedex-rte-dialog"],
                Properties:
                [
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff"),
                    new("color", "Text Color", IsaOverridePropertyType.Color, "#333333"),
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da"),
                    new("toolbar-bg", "Toolbar Background", IsaOverridePropertyType.Color, "#f8f9fa", ".rennedex-rte-toolbar", "background"),
                    new("btn-color", "Button Color", IsaOverridePropertyType.Color, "#333333", ".rennedex-rte-btn", "color"),
                    new("btn-active-bg", "Active Button Background", IsaOverridePropertyType.Color, "#0d6efd", ".rennedex-rte-btn.active", "background"),
                    new("btn-active-color", "Active Button Text", IsaOverridePropertyType.Color, "#ffffff", ".rennedex-rte-btn.active", "color")
                ]),

            new(
                BlazorComponentName: "RennedexAISpeechToText",
                DisplayName: "Speech to Text",
                Category: IsaComponentCategory.AI,
                TargetSelectors: [".rennedex-ai-stt"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "0.25rem"),
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff"),
                    new("color", "Text Color", IsaOverridePropertyType.Color, "#212529")
                ]),

            new(
                BlazorComponentName: "RennedexAITextPrompt",
                DisplayName: "Text Prompt",
                Category: IsaComponentCategory.AI,
                TargetSelectors: [".rennedex-ai-text-prompt"],
                Properties:
                [
                    new("border-color", "Border Color", IsaOverridePropertyType.Color, "#ced4da"),
                    new("border-radius", "Border Radius", IsaOverridePropertyType.Size, "0.25rem"),
                    new("background-color", "Background", IsaOverridePropertyType.Color, "#ffffff"),
                    new("color", "Text Color", IsaOverridePropertyType.Color, "#212529")
                ]),

            // ── Layout (additional) ─────────────────────────────────────────────
            new(
                BlazorComponentName: "RennedexError",
                DisplayName: "Error",
                Category: IsaComponentCategory.Layout,
                TargetSelectors: [".rennedex-error-card", ".rennedex-error-container", ".rennedex-error-technical-panel", ".rennedex-error-stacktrace"],
                Properties:
                [
                    new("border-color", "Card Border", IsaOverridePropertyType.Color, "#e2e8f0"),
                    new("border-radius", "Card Radius", IsaOverridePropertyType.Size, "0.75rem"),
                    new("background-color", "Card Background", IsaOverridePropertyType.Color, "#ffffff"),
                    new("color", "Text Color", IsaOverridePropertyType.Color, "#212529"),
                    new("box-shadow", "Card Shadow", IsaOverridePropertyType.Size, "0 4px 24px rgba(0,0,0,0.08)"),
                    new("danger-color", "Icon/Badge Color", IsaOverridePropertyType.Color, "#dc3545", ".rennedex-error-icon", "color"),
                    new("stacktrace-bg", "Stack Trace Background", IsaOverridePropertyType.Color, "#f8f9fa", ".rennedex-error-stacktrace", "background")
                ])
        ];
    }
}
