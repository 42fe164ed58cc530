namespace Rennedex.PowerTools.Components.Theming;

/// <summary>
/// Provides per-component scoped CSS themes for the demo pages.
/// Each theme is defined as a color palette that gets injected as a scoped CSS block,
/// overriding the component's default CSS variables.
/// </summary>
public static class IsaDemoThemes
{
    /// <summary>
    /// Available theme names.
    /// </summary>
    public static readonly string[] ThemeNames = ["Light", "Dark", "Nord"];

    /// <summary>
    /// "Light" has no entry, and lookups use the default case-sensitive comparer, so "dark" or
    /// "NORD" find nothing and callers get an empty string.
    /// </summary>
    private static readonly Dictionary<string, ThemeColorSet> Themes = new()
    {
        ["Dark"] = new(
            Primary: "#89b4fa", Secondary: "#a6adc8",
            Success: "#a6e3a1", Danger: "#f38ba8",
            Warning: "#f9e2af", Info: "#94e2d5",
            Text: "#cdd6f4", TextMuted: "#a6adc8", DisabledText: "#585b70",
            Bg: "#1e1e2e", BgLight: "#181825",
            HoverBg: "#313244", SelectedBg: "#45475a", ActiveBg: "#585b70",
            DangerBg: "#45273a", TrackBg: "#45475a",
            DisabledBg: "#313244",
            Border: "#313244",
            BorderFocus: "#89b4fa", FocusShadow: "rgba(137,180,250,0.25)",
            PrimaryHover: "#74c7ec"),
        ["Nord"] = new(
            Primary: "#88c0d0", Secondary: "#d8dee9",
            Success: "#a3be8c", Danger: "#bf616a",
            Warning: "#ebcb8b", Info: "#8fbcbb",
            Text: "#eceff4", TextMuted: "#d8dee9", DisabledText: "#4c566a",
            Bg: "#2e3440", BgLight: "#272c36",
            HoverBg: "#3b4252", SelectedBg: "#434c5e", ActiveBg: "#4c566a",
            DangerBg: "#3d2e33", TrackBg: "#434c5e",
            DisabledBg: "#3b4252",
            Border: "#3b4252",
            BorderFocus: "#88c0d0", FocusShadow: "rgba(136,192,208,0.25)",
            PrimaryHover: "#81a1c1"),
    };

    /// <summary>
    /// Generates scoped CSS for a specific component within a demo scope.
    /// Returns an empty string for the "Light" theme (no overrides needed).
    /// </summary>
    /// <param name="scopeId">The HTML id of the demo container (e.g. "isa-valselbtn-demo")</param>
    /// <param name="componentName">The component name used in the registry (e.g. "IsaValueSelectButton")</param>
    /// <param name="themeName">Theme name from ThemeNames</param>
    public static string GetScopedCss(string scopeId, string componentName, string themeName)
    {
        // Light and any unknown name both produce no CSS, so a misspelt theme looks the same as
        // the default one.
        if (themeName == "Light" || !Themes.TryGetValue(themeName, out var t))
            return "";

        var sb = new System.Text.StringBuilder();

        // 1. Container overrides — inject --isa-color-* variables
        sb.AppendLine($"#{scopeId} {{");
        sb.AppendLine($"  --isa-color-primary: {t.Primary};");
        sb.AppendLine($"  --isa-color-secondary: {t.Secondary};");
        sb.AppendLine($"  --isa-color-success: {t.Success};");
        sb.AppendLine($"  --isa-color-danger: {t.Danger};");
        sb.AppendLine($"  --isa-color-warning: {t.Warning};");
        sb.AppendLine($"  --isa-color-info: {t.Info};");
        sb.AppendLine($"  --isa-color-text: {t.Text};");
        sb.AppendLine($"  --isa-color-text-muted: {t.TextMuted};");
        sb.AppendLine($"  --isa-color-bg: {t.Bg};");
        sb.AppendLine($"  --isa-color-border: {t.Border};");
        sb.AppendLine($"  --isa-color-border-focus: {t.BorderFocus};");
        sb.AppendLine($"  --isa-color-disabled-bg: {t.DisabledBg};");
        sb.AppendLine($"  --isa-color-track-bg: {t.TrackBg};");
        // Body background and text colors
        sb.AppendLine($"  --isa-color-body-bg: {t.Bg};");
        sb.AppendLine($"  --isa-color-body: {t.Text};");
        // Focus ring color
        sb.AppendLine($"  --isa-focus-shadow: {t.FocusShadow};");
        // Hover/selected/active surface colors
        sb.AppendLine($"  --isa-color-hover-bg: {t.HoverBg};");
        sb.AppendLine($"  --isa-color-selected-bg: {t.SelectedBg};");
        sb.AppendLine($"  --isa-color-active-bg: {t.ActiveBg};");
        sb.AppendLine($"  --isa-color-primary-hover: {t.PrimaryHover};");
        sb.AppendLine($"  --isa-color-bg-light: {t.BgLight};");
        sb.AppendLine($"  --isa-color-danger-bg: {t.DangerBg};");
        sb.AppendLine($"  --isa-color-disabled-text: {t.DisabledText};");
        // Container-level overrides for text, borders, backgrounds
        sb.AppendLine($"  background-color: {t.Bg};");
        sb.AppendLine($"  color: {t.Text};");
        sb.AppendLine("  border-radius: 0.375rem;");
        sb.AppendLine("}");

        // 1b. Bootstrap .card polyfill — inject the theme variables at
        // #scopeId .card level so any .card child under this scope gets
        // the themed colors.
        sb.AppendLine($"#{scopeId} .card {{");
        // This list leaves out body-bg and body, which the container sets. Inside a card those two
        // are inherited from the scope.
        sb.AppendLine($"  --isa-color-primary: {t.Primary};");
        sb.AppendLine($"  --isa-color-secondary: {t.Secondary};");
        sb.AppendLine($"  --isa-color-success: {t.Success};");
        sb.AppendLine($"  --isa-color-danger: {t.Danger};");
        sb.AppendLine($"  --isa-color-warning: {t.Warning};");
        sb.AppendLine($"  --isa-color-info: {t.Info};");
        sb.AppendLine($"  --isa-color-text: {t.Text};");
        sb.AppendLine($"  --isa-color-text-muted: {t.TextMuted};");
        sb.AppendLine($"  --isa-color-bg: {t.Bg};");
        sb.AppendLine($"  --isa-color-border: {t.Border};");
        sb.AppendLine($"  --isa-color-border-focus: {t.BorderFocus};");
        sb.AppendLine($"  --isa-color-disabled-bg: {t.DisabledBg};");
        sb.AppendLine($"  --isa-color-disabled-text: {t.DisabledText};");
        sb.AppendLine($"  --isa-color-track-bg: {t.TrackBg};");
        sb.AppendLine($"  --isa-focus-shadow: {t.FocusShadow};");
        sb.AppendLine($"  --isa-color-hover-bg: {t.HoverBg};");
        sb.AppendLine($"  --isa-color-selected-bg: {t.SelectedBg};");
        sb.AppendLine($"  --isa-color-active-bg: {t.ActiveBg};");
        sb.AppendLine($"  --isa-color-primary-hover: {t.PrimaryHover};");
        sb.AppendLine($"  --isa-color-bg-light: {t.BgLight};");
        sb.AppendLine($"  --isa-color-danger-bg: {t.DangerBg};");
        // A transparent card lets the scope's Bg show through. GetDemoAreaCss differs here and
        // paints cards with Bg.
        sb.AppendLine($"  background-color: transparent; border-color: {t.Border}; color: {t.Text};");
        sb.AppendLine("}");
        sb.AppendLine($"#{scopeId} .card-body {{ background-color: transparent; }}");

        // Bootstrap .table polyfill — ensure background and text colors
        // adapt to the selected scoped theme.
        sb.AppendLine($"#{scopeId} .table {{ --bs-table-bg: {t.Bg}; --bs-table-color: {t.Text}; --bs-table-border-color: {t.Border}; color: {t.Text}; }}");
        // Header cells take BgLight, while body rows take Bg through --bs-table-bg.
        sb.AppendLine($"#{scopeId} .table th {{ background-color: {t.BgLight}; color: {t.Text}; }}");

        // 2. Component-specific overrides — emit individual rules
        // on the component's own class selectors.
        var info = IsaThemeComponentRegistry.Components.FirstOrDefault(c => c.Name == componentName);
        // The lookup is an exact, case-sensitive name match and takes the first entry. An
        // unregistered name still returns the container, card and table rules, just without
        // component rules.
        if (info is not null)
        {
            EmitComponentOverrides(sb, scopeId, info, t);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Generates scoped CSS for a demo area identified by a CSS class
    /// inside the demo container.
    /// </summary>
    /// <param name="scopeId">The HTML id of the demo container</param>
    /// <param name="areaClass">CSS class name identifying the demo area (e.g. "isa-demo-area")</param>
    /// <param name="themeName">Theme name from ThemeNames</param>
    public static string GetDemoAreaCss(string scopeId, string areaClass, string themeName)
    {
        if (themeName == "Light" || !Themes.TryGetValue(themeName, out var t))
            return "";

        // Plain concatenation: scopeId must be a bare element id and areaClass a single class name
        // without its leading dot.
        string prefix = "#" + scopeId + " ." + areaClass;
        var sb = new System.Text.StringBuilder();

        // Theme variable overrides for the demo area
        sb.AppendLine($"{prefix} {{");
        AppendThemeVariables(sb, t);
        sb.AppendLine($"  color: {t.Text};");
        sb.AppendLine("}");

        // Bootstrap .card polyfill scoped to the demo area
        sb.AppendLine($"{prefix} .card {{");
        AppendThemeVariables(sb, t);
        sb.AppendLine($"  background-color: {t.Bg}; border-color: {t.Border}; color: {t.Text};");
        sb.AppendLine("}");
        sb.AppendLine($"{prefix} .card-body {{ background-color: transparent; }}");
        sb.AppendLine($"{prefix} .card .card-header {{ background: {t.BgLight}; color: {t.Text}; border-bottom-color: {t.Border}; }}");

        // Bootstrap label/small/strong inside card
        sb.AppendLine($"{prefix} .card label, {prefix} .card small, {prefix} .card strong, {prefix} .card p {{ color: {t.Text}; }}");

        // Per-component overrides scoped to this demo area
        foreach (var info in IsaThemeComponentRegistry.Components)
        {
            // EmitComponentOverrides prefixes its scope with "#", so passing "scopeId .areaClass"
            // yields nested selectors. For example, scope "demo", area "isa-demo-area" and
            // selector ".isa-x" give "#demo .isa-demo-area .isa-x".
            EmitComponentOverrides(sb, scopeId + " ." + areaClass, info, t);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Generates component-only scoped CSS for showless components (no .card wrapper).
    /// </summary>
    /// <param name="scopeId">The HTML id of the demo container (e.g. "isa-valselbtn-demo")</param>
    /// <param name="themeName">Theme name from ThemeNames</param>
    public static string GetComponentScopedCss(string scopeId, string themeName)
    {
        // Unlike GetScopedCss, the container gets only variables, with no background or text
        // colour. Rules are emitted for every registered component rather than one.
        if (themeName == "Light" || !Themes.TryGetValue(themeName, out var t))
            return "";

        var sb = new System.Text.StringBuilder();

        // Container-level theme variables (no .card or .table — showless components only)
        sb.AppendLine($"#{scopeId} {{");
        sb.AppendLine($"  --isa-color-primary: {t.Primary};");
        sb.AppendLine($"  --isa-color-secondary: {t.Secondary};");
        sb.AppendLine($"  --isa-color-success: {t.Success};");
        sb.AppendLine($"  --isa-color-danger: {t.Danger};");
        sb.AppendLine($"  --isa-color-warning: {t.Warning};");
        sb.AppendLine($"  --isa-color-info: {t.Info};");
        sb.AppendLine($"  --isa-color-text: {t.Text};");
        sb.AppendLine($"  --isa-color-text-muted: {t.TextMuted};");
        sb.AppendLine($"  --isa-color-bg: {t.Bg};");
        sb.AppendLine($"  --isa-color-border: {t.Border};");
        sb.AppendLine($"  --isa-color-border-focus: {t.BorderFocus};");
        sb.AppendLine($"  --isa-color-disabled-bg: {t.DisabledBg};");
        sb.AppendLine($"  --isa-color-track-bg: {t.TrackBg};");
        sb.AppendLine($"  --isa-color-body-bg: {t.Bg};");
        sb.AppendLine($"  --isa-color-body: {t.Text};");
        sb.AppendLine($"  --isa-focus-shadow: {t.FocusShadow};");
        sb.AppendLine($"  --isa-color-hover-bg: {t.HoverBg};");
        sb.AppendLine($"  --isa-color-selected-bg: {t.SelectedBg};");
        sb.AppendLine($"  --isa-color-active-bg: {t.ActiveBg};");
        sb.AppendLine($"  --isa-color-primary-hover: {t.PrimaryHover};");
        sb.AppendLine($"  --isa-color-bg-light: {t.BgLight};");
        sb.AppendLine($"  --isa-color-danger-bg: {t.DangerBg};");
        sb.AppendLine($"  --isa-color-disabled-text: {t.DisabledText};");
        sb.AppendLine("}");

        // Emit overrides for ALL registered components
        foreach (var info in IsaThemeComponentRegistry.Components)
        {
            EmitComponentOverrides(sb, scopeId, info, t);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Generates scoped CSS for ALL registered components.
    /// </summary>
    /// <param name="scopeId">The HTML id of the container</param>
    /// <param name="config">The theme config with current overrides</param>
    public static string GetAllComponentsCss(string scopeId, IsaThemeConfig config)
    {
        var c = config.Colors;
        // The arguments are positional and all strings, so they must follow the record's parameter
        // order exactly. If two are swapped, the code still compiles and quietly uses the wrong
        // colour. Config names differ from record names here: TextColor feeds Text and Background
        // feeds Bg.
        var t = new ThemeColorSet(c.Primary, c.Secondary, c.Success, c.Danger, c.Warning, c.Info,
            c.TextColor, c.TextMuted, c.DisabledText, c.Background, c.BgLight,
            c.HoverBg, c.SelectedBg, c.ActiveBg, c.DangerBg, c.TrackBg, c.DisabledBg,
            c.Border, c.BorderFocus, c.FocusShadow, c.PrimaryHover);

        var sb = new System.Text.StringBuilder();
        foreach (var info in IsaThemeComponentRegistry.Components)
        {
            // Only component rules are emitted, with no container variables. Colours come from
            // config rather than Themes, so this also covers Light and custom palettes. An empty
            // registry gives an empty string.
            EmitComponentOverrides(sb, scopeId, info, t);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Emits individual CSS rules for each overridable property
    /// of a component, resolving colors from the theme color set.
    /// </summary>
    private static void EmitComponentOverrides(
        System.Text.StringBuilder sb,
        string scopeId,
        IsaThemeComponentInfo info,
        ThemeColorSet t)
    {
        // Group properties by target selector (or CssSelectors) so we emit one rule per selector
        var byTarget = new Dictionary<string, Dictionary<string, string>>();

        foreach (var prop in info.OverridableProperties)
        {
            // Special case: color-scheme
            if (prop.Type == IsaOverridePropertyType.Text &&
                prop.CssProperty.EndsWith("-color-scheme"))
            {
                var actualProp = prop.ActualCssProperty ?? prop.CssProperty;
                // A TargetSelector replaces the component's own selectors instead of adding to
                // them. It is used verbatim after "#scopeId ", so it must be a complete selector
                // relative to the scope.
                var targetSelector = prop.TargetSelector;
                var selectors = targetSelector is not null
                    ? new[] { targetSelector }
                    : info.CssSelectors;

                foreach (var sel in selectors)
                {
                    if (!byTarget.TryGetValue(sel, out var decls))
                        byTarget[sel] = decls = new Dictionary<string, string>();
                    // The value follows the palette: "dark" when Bg is darker than Text, else "light".
                    // The continue below keeps these Text-typed properties away from the
                    // colour-only filter.
                    decls[actualProp] = ColorSchemeFor(t);
                }
                continue;
            }

            // Only color-typed properties are resolved from the theme.
            if (prop.Type != IsaOverridePropertyType.Color &&
                prop.Type != IsaOverridePropertyType.BackgroundColor)
                continue;

            // The logical key picks the colour, not ActualCssProperty. A null result, from an
            // unknown key or a structural one such as "popup-border-radius", drops the property
            // entirely.
            var css = ResolveColor(prop.CssProperty, prop.TargetSelector, t);
            if (css is null) continue;

            var actualProp2 = prop.ActualCssProperty ?? prop.CssProperty;
            var targetSelector2 = prop.TargetSelector;
            var selectors2 = targetSelector2 is not null
                ? new[] { targetSelector2 }
                : info.CssSelectors;

            foreach (var sel in selectors2)
            {
                if (!byTarget.TryGetValue(sel, out var decls))
                    byTarget[sel] = decls = new Dictionary<string, string>();
                // Later props overwrite earlier ones for the same property
                decls[actualProp2] = css;
            }
        }

        foreach (var (selector, decls) in byTarget)
        {
            // Emit rules for the component's primary selector AND any known aliases
            var allSelectors = new List<string> { selector };
            // Aliases are found by the exact selector string, so a TargetSelector gets none unless
            // it is itself a key in SelectorAliases. Each alias gets its own rule rather than
            // sharing a comma list. That way a selector the browser rejects does not discard the
            // declarations for the others.
            if (IsaThemeComponentRegistry.SelectorAliases.TryGetValue(selector, out var aliases))
                allSelectors.AddRange(aliases);

            // One declaration string is built per selector and shared by the selector and its
            // aliases. For example, color then border-color gives "color: #cdd6f4; border-color:
            // #313244; ". An entry is only created together with a declaration, so the braces are
            // never empty.
            var declaration = string.Join("", decls.Select(p => $"{p.Key}: {p.Value}; "));
            foreach (var sel in allSelectors)
            {
                sb.Append($"#{scopeId} {sel}")
                  .Append(" { ")
                  .Append(declaration)
                  .AppendLine("}");
            }
        }
    }

    /// <summary>
    /// Appends the full set of --isa-color-* CSS variable declarations for a theme.
    /// </summary>
    private static void AppendThemeVariables(System.Text.StringBuilder sb, ThemeColorSet t)
    {
        sb.AppendLine($"  --isa-color-primary: {t.Primary};");
        sb.AppendLine($"  --isa-color-secondary: {t.Secondary};");
        sb.AppendLine($"  --isa-color-success: {t.Success};");
        sb.AppendLine($"  --isa-color-danger: {t.Danger};");
        sb.AppendLine($"  --isa-color-warning: {t.Warning};");
        sb.AppendLine($"  --isa-color-info: {t.Info};");
        sb.AppendLine($"  --isa-color-text: {t.Text};");
        sb.AppendLine($"  --isa-color-text-muted: {t.TextMuted};");
        sb.AppendLine($"  --isa-color-bg: {t.Bg};");
        sb.AppendLine($"  --isa-color-border: {t.Border};");
        sb.AppendLine($"  --isa-color-border-focus: {t.BorderFocus};");
        sb.AppendLine($"  --isa-color-disabled-bg: {t.DisabledBg};");
        sb.AppendLine($"  --isa-color-track-bg: {t.TrackBg};");
        sb.AppendLine($"  --isa-color-body-bg: {t.Bg};");
        sb.AppendLine($"  --isa-color-body: {t.Text};");
        sb.AppendLine($"  --isa-focus-shadow: {t.FocusShadow};");
        sb.AppendLine($"  --isa-color-hover-bg: {t.HoverBg};");
        sb.AppendLine($"  --isa-color-selected-bg: {t.SelectedBg};");
        sb.AppendLine($"  --isa-color-active-bg: {t.ActiveBg};");
        sb.AppendLine($"  --isa-color-primary-hover: {t.PrimaryHover};");
        sb.AppendLine($"  --isa-color-bg-light: {t.BgLight};");
        sb.AppendLine($"  --isa-color-danger-bg: {t.DangerBg};");
        sb.AppendLine($"  --isa-color-disabled-text: {t.DisabledText};");
        // These four surface variables are only emitted by GetDemoAreaCss. They reuse existing
        // palette entries, so surface and surface-alt are both BgLight.
        sb.AppendLine($"  --isa-color-surface: {t.BgLight};");
        sb.AppendLine($"  --isa-color-surface-alt: {t.BgLight};");
        sb.AppendLine($"  --isa-color-surface-hover: {t.HoverBg};");
        sb.AppendLine($"  --isa-color-primary-light: {t.SelectedBg};");
    }

    /// <summary>
    /// Returns "dark" when the palette background is darker than its text, else "light".
    /// Colours that are not hex keep "dark".
    /// </summary>
    private static string ColorSchemeFor(ThemeColorSet t)
    {
        var bg = HexBrightness(t.Bg);
        var fg = HexBrightness(t.Text);
        return bg is null || fg is null || bg < fg ? "dark" : "light";
    }

    private static int? HexBrightness(string? color)
    {
        var s = color?.Trim();
        if (s is null || !s.StartsWith('#')) return null;
        var hex = s.Substring(1);
        if (hex.Length == 3) hex = string.Concat(hex.Select(ch => new string(ch, 2)));
        if (hex.Length != 6 ||
            !int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var v))
            return null;
        return ((v >> 16) & 0xFF) + ((v >> 8) & 0xFF) + (v & 0xFF);
    }

    // ==================== Private Types ====================

    private record ThemeColorSet(
        string Primary, string Secondary,
        string Success, string Danger, string Warning, string Info,
        string Text, string TextMuted, string DisabledText,
        string Bg, string BgLight,
        string HoverBg, string SelectedBg, string ActiveBg,
        string DangerBg, string TrackBg,
        string DisabledBg,
        string Border, string BorderFocus, string FocusShadow,
        string PrimaryHover);

    /// <summary>
    /// Resolves a color value for a given CSS property key and target selector,
    /// using the appropriate theme color set values.
    /// </summary>
    private static string? ResolveColor(string key, string? targetSelector, ThemeColorSet t)
    {
        // --- Target-aware mapping (when TargetSelector is set) ---

        if (targetSelector is not null)
        {
            var sel = targetSelector.ToLowerInvariant();
            // Matching is by plain substring on the lowercased selector. So "inactive" counts as
            // selected because it contains "active", and ".sender" matches ".send". Selected wins
            // over hover: ".item.selected:hover" is selected, not hover-only.
            bool isSelected = sel.Contains("checked") || sel.Contains("selected") ||
                              sel.Contains("active") || sel.Contains("filled") ||
                              sel.Contains(".send") || sel.Contains("range-start") ||
                              sel.Contains("range-end");
            bool isHoverOnly = sel.Contains("hover") && !isSelected;
            bool isPopup = sel.Contains("popup");
            bool isHeaderFooter = sel.Contains("header") || sel.Contains("footer") ||
                                  sel.Contains("track") || sel.Contains("pagination");

            // Only background-color, color and border-color are decided here. Every other key
            // falls through to the key table below, even when a target selector is set. Background
            // order is: selected, hover, popup, header/footer/track/pagination, drop-zone, then
            // Bg. So ".popup .item:hover" resolves to HoverBg, not Bg.
            if (key == "background-color")
            {
                if (isSelected) return t.Primary;
                if (isHoverOnly) return t.HoverBg;
                if (isPopup) return t.Bg;
                if (isHeaderFooter) return t.BgLight;
                // .drop-zone targets → BgLight
                if (sel.Contains("drop-zone")) return t.BgLight;
                // With no keyword matched, a target's background falls back to the plain theme
                // background.
                return t.Bg; // default for backgroundColor
            }

            if (key == "color")
            {
                // Selected text is fixed white in every palette, drawn on the Primary background
                // chosen above.
                if (isSelected) return "#ffffff";
                return t.Text;
            }

            if (key == "border-color")
            {
                // Selected targets get a Primary border to match their Primary background.
                if (isSelected) return t.Primary;
                return t.Border;
            }
        }

        // --- Default mapping (no TargetSelector, or key not matched by target logic) ---

        return key switch
        {
            "background-color"
                => t.Bg,
            "color"
                => t.Text,
            "border-color"
                => t.Border,

            // Popup/dropdown
            "popup-bg"
                => t.Bg,
            "popup-border" or "popup-border-color"
                => t.Border,
            "popup-border-radius"
                => null, // structural, no theme equivalent

            // Light surfaces
            "arrow-bg" or "header-bg" or "footer-bg" or "content-bg" or "tab-bg" or "textarea-bg"
                => t.BgLight,

            // Text colors
            "log-text" or "label-color" or "arrow-color" or "textarea-color"
                => t.Text,
            "chip-color" => t.Text,

            // Muted text
            "cancel-btn-color" or "toggle-color" or "prefix-color" or "tab-text" or
            "icon-color" or "hint-color" or "inactive-color"
                => t.TextMuted,

            "validation-color" => t.Danger,

            // Accent backgrounds
            "dot-active-color" or "check-bg" or "active-bg" or "dot-color" or "checked-bg" or
            "fill-color" or "send-btn-bg" or "thumb-color" or "selected-day-bg" or "range-endpoint-bg"
                => t.Primary,

            "filled-color" => "#ffffff",
            "inside-label-color" or "check-color" or "send-btn-color" => "#ffffff",

            // Datepicker
            "selected-day-color" or "selected-cell-color" or "range-end-color" or "range-start-color"
                => t.Bg,

            // MultiSelect
            "soft-color" or "outlined-color" or "outlined-border" => t.Primary,
            "active-color" or "hover-color" or "today-color" or "reply-btn-color" => t.Primary,
            "hover-border-color" or "thumb-border-color" or "active-border-color" or "checked-border"
                => t.Primary,

            // Chips and badges
            "chip-bg" => t.BgLight,
            "custom-chip-bg" or "custom-badge-bg" => t.SelectedBg,
            "custom-chip-color" => t.Text,

            // Hover/selected items
            "day-hover-bg" or "hover-bg" or "item-hover-bg" => t.HoverBg,
            "item-selected-bg" or "range-bg" => t.SelectedBg,

            // Tracks
            "track-bg" or "track-color" or "empty-color" => t.TrackBg,

            // Borders
            "dot-border-color" or "arrow-border" => t.Border,

            // Monitoring
            "chart-bg" => "rgba(0,0,0,0.2)",
            "mon-header-bg" => "rgba(0,0,0,0.1)",

            // RichTextEditor
            "toolbar-bg" => t.Bg,
            "btn-color" => t.Text,
            "btn-active-bg" => t.Primary,
            "btn-active-color" => "#ffffff",

            // IsaInternetExplorer
            "ie-bg" => t.Bg,
            "ie-text" => t.Text,
            "ie-toolbar-bg" => t.BgLight,
            "ie-surface" => t.Border,
            "ie-surface-hover" => t.SelectedBg,
            "ie-surface-active" => t.ActiveBg,
            "ie-accent" => t.Primary,
            "ie-accent-hover" => t.PrimaryHover,
            "ie-text-muted" => t.TextMuted,
            "ie-text-dim" => t.DisabledText,
            "ie-error" => t.Danger,
            "ie-tab-bg" => t.BgLight,

            // LoginPage
            "lp-bg" => t.Bg,
            "lp-text" => t.Text,
            "lp-border" => t.Border,
            "lp-surface" => t.BgLight,
            "lp-accent" => t.Primary,
            "lp-text-muted" => t.TextMuted,

            // AppFramework
            "appfw-bg" => t.Bg,
            "appfw-fg" => t.Text,
            "appfw-header-bg" => t.BgLight,
            "appfw-header-fg" => t.Text,
            "appfw-menu-bg" => t.BgLight,
            "appfw-menu-fg" => t.Text,
            "appfw-menu-hover" => t.HoverBg,
            "appfw-menu-active" => t.Primary,
            "appfw-menu-active-fg" => "#ffffff",
            "appfw-border" => t.Border,

            // IsaIssueLogger
            "il-bg" => t.Bg,
            "il-text" => t.Text,
            "il-text-muted" => t.TextMuted,
            "il-border" => t.Border,
            "il-surface" => t.BgLight,
            "il-surface-hover" => t.HoverBg,
            "il-accent" => t.Primary,
            "il-accent-hover" => t.PrimaryHover,
            "il-accent-text" => "#ffffff",

            // IsaBackupPro
            "bp-bg" => t.Bg,
            "bp-text" => t.Text,
            "bp-text-muted" => t.TextMuted,
            "bp-accent" => t.Primary,
            "bp-accent-hover" => t.PrimaryHover,
            "bp-surface" => t.BgLight,
            "bp-surface-hover" => t.HoverBg,
            "bp-border" => t.Border,
            "bp-canvas-bg" => t.BgLight,

            _ => null,
        };
    }
}
