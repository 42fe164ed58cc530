/*
 * Converts a theme configuration into stylesheet text and reads stylesheet text back into a
 * configuration. One table of custom-property names and getters drives the inline style string,
 * the full CSS stylesheet and the SCSS files, and a matching switch maps the same names back when
 * CSS is parsed, so the table and the switch have to change together. Per-component overrides come
 * from a registry of components, each with selectors, overridable properties, optional target
 * selectors and selector aliases. Generation turns override keys into real CSS properties and
 * grouped rules, and ParseComponentOverrides follows the same registry backwards using the header
 * comments that GenerateCss writes. Bootstrap and Tailwind sources are parsed into a partial
 * configuration, after which DeriveColors fills hover, selected, focus and other derived colors
 * from the base palette using small hex-color helpers.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Rennedex.PowerTools.Components.Theming;

public static partial class IsaThemeCssGenerator
{
    /// <summary>
    /// Each entry pairs a CSS custom-property name with a label and a getter on the config.
    /// GenerateInlineVariables, GenerateCss and GenerateScss all walk it in order, and GenerateCss
    /// inserts its Metrics and Typography headings when it reaches --isa-border-radius and
    /// --isa-font-family, so those two must stay first in their groups. The label is written only
    /// as a trailing SCSS comment. Every name here has a matching case in SetConfigValue; an entry
    /// added without one is written out but not read back by ParseCssToConfig.
    /// </summary>
    private static readonly (string Var, string Label, Func<IsaThemeConfig, string> Get)[] VariableMap =
    [
        ("--isa-color-primary", "Primary", c => c.Colors.Primary),
        ("--isa-color-secondary", "Secondary", c => c.Colors.Secondary),
        ("--isa-color-success", "Success", c => c.Colors.Success),
        ("--isa-color-danger", "Danger", c => c.Colors.Danger),
        ("--isa-color-warning", "Warning", c => c.Colors.Warning),
        ("--isa-color-info", "Info", c => c.Colors.Info),
        ("--isa-color-text", "Text", c => c.Colors.TextColor),
        ("--isa-color-text-muted", "Text Muted", c => c.Colors.TextMuted),
        ("--isa-color-bg", "Background", c => c.Colors.Background),
        ("--isa-color-border", "Border", c => c.Colors.Border),
        ("--isa-color-border-focus", "Border Focus", c => c.Colors.BorderFocus),
        ("--isa-color-disabled-bg", "Disabled Bg", c => c.Colors.DisabledBg),
        ("--isa-color-track-bg", "Track Bg", c => c.Colors.TrackBg),
        ("--isa-color-body-bg", "Body Bg", c => c.Colors.BodyBg),
        ("--isa-color-body", "Body Color", c => c.Colors.BodyColor),
        ("--isa-focus-shadow", "Focus Shadow", c => c.Colors.FocusShadow),
        ("--isa-color-hover-bg", "Hover Bg", c => c.Colors.HoverBg),
        ("--isa-color-selected-bg", "Selected Bg", c => c.Colors.SelectedBg),
        ("--isa-color-active-bg", "Active Bg", c => c.Colors.ActiveBg),
        ("--isa-color-primary-hover", "Primary Hover", c => c.Colors.PrimaryHover),
        ("--isa-color-bg-light", "Light Bg", c => c.Colors.BgLight),
        ("--isa-color-danger-bg", "Danger Bg", c => c.Colors.DangerBg),
        ("--isa-color-disabled-text", "Disabled Text", c => c.Colors.DisabledText),
        ("--isa-border-radius", "Border Radius", c => c.Metrics.BorderRadius),
        ("--isa-border-radius-pill", "Pill Radius", c => c.Metrics.BorderRadiusPill),
        ("--isa-transition-speed", "Transition Speed", c => c.Metrics.TransitionSpeed),
        ("--isa-focus-ring-width", "Focus Ring Width", c => c.Metrics.FocusRingWidth),
        ("--isa-padding-y", "Padding Y", c => c.Metrics.PaddingY),
        ("--isa-padding-x", "Padding X", c => c.Metrics.PaddingX),
        ("--isa-shadow-popup", "Popup Shadow", c => c.Metrics.ShadowPopup),
        ("--isa-font-family", "Font Family", c => c.Typography.FontFamily),
        ("--isa-font-size-sm", "Font Size SM", c => c.Typography.FontSizeSm),
        ("--isa-font-size-md", "Font Size MD", c => c.Typography.FontSizeMd),
        ("--isa-font-size-lg", "Font Size LG", c => c.Typography.FontSizeLg),
        ("--isa-font-weight-normal", "Font Weight Normal", c => c.Typography.FontWeightNormal),
        ("--isa-font-weight-bold", "Font Weight Bold", c => c.Typography.FontWeightBold),
    ];

    // ── CSS Generation ────────────────────────────────────────

    /// <summary>
    /// Generate an inline style for a ThemeHost div that overrides CSS variables.
    /// </summary>
    public static string GenerateInlineVariables(IsaThemeConfig config)
    {
        // Builds a single-line declaration list for a style attribute: each entry becomes "name:
        // value; " with the config value inserted as it is, without escaping or checking.
        var sb = new StringBuilder();
        foreach (var v in VariableMap)
            sb.Append($"{v.Var}: {v.Get(config)}; ");

        // For Bootstrap, its --bs-* variables are redefined on the same element; most point at the
        // --isa-* variables through var(), so they follow them once the browser resolves the
        // style.
        if (config.Framework == IsaCssFramework.Bootstrap)
        {
            sb.Append($"--bs-primary: var(--isa-color-primary); ");
            sb.Append($"--bs-secondary: var(--isa-color-secondary); ");
            sb.Append($"--bs-success: var(--isa-color-success); ");
            sb.Append($"--bs-danger: var(--isa-color-danger); ");
            sb.Append($"--bs-warning: var(--isa-color-warning); ");
            sb.Append($"--bs-info: var(--isa-color-info); ");
            sb.Append($"--bs-body-color: var(--isa-color-body); ");
            sb.Append($"--bs-body-bg: var(--isa-color-body-bg); ");
            sb.Append($"--bs-border-color: var(--isa-color-border); ");
            sb.Append($"--bs-border-radius: var(--isa-border-radius); ");
            // Bootstrap builds translucent colors as rgba(var(--…-rgb), alpha), which needs a bare
            // triplet rather than a hex value, so these are converted in C#. For example a body
            // color of #ffffff gives "255, 255, 255"; anything HexToRgbTuple cannot read gives "0,
            // 0, 0".
            sb.Append($"--bs-body-color-rgb: {HexToRgb(config.Colors.BodyColor)}; ");
            sb.Append($"--bs-body-bg-rgb: {HexToRgb(config.Colors.BodyBg)}; ");
            sb.Append($"--bs-emphasis-color-rgb: {HexToRgb(config.Colors.TextColor)}; ");
            sb.Append($"--bs-border-color-translucent: rgba({HexToRgb(config.Colors.Border)}, 0.175); ");
            sb.Append("--bs-emphasis-color: var(--isa-color-text); ");
            // Here the secondary and tertiary text colors are computed straight from the hex body
            // color, whereas GenerateCss refers to --bs-body-color-rgb; for a readable hex value
            // both give the same rgba, e.g. #000000 gives rgba(0, 0, 0, 0.75).
            sb.Append($"--bs-secondary-color: rgba({HexToRgb(config.Colors.BodyColor)}, 0.75); ");
            sb.Append($"--bs-tertiary-color: rgba({HexToRgb(config.Colors.BodyColor)}, 0.5); ");
            sb.Append("--bs-secondary-bg: var(--isa-color-disabled-bg); ");
            sb.Append("--bs-tertiary-bg: var(--isa-color-bg-light); ");
            sb.Append("--bs-link-color: var(--isa-color-primary); ");
            sb.Append("--bs-link-hover-color: var(--isa-color-primary-hover); ");
            sb.Append("--bs-focus-ring-color: var(--isa-focus-shadow); ");
            sb.Append("--bs-form-valid-color: var(--isa-color-success); ");
            sb.Append("--bs-form-valid-border-color: var(--isa-color-success); ");
            sb.Append("--bs-form-invalid-color: var(--isa-color-danger); ");
            sb.Append("--bs-form-invalid-border-color: var(--isa-color-danger); ");
            sb.Append("--bs-body-font-size: var(--isa-font-size-md); ");
        }

        // TrimEnd drops only the trailing space after the last semicolon.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Generate the theme stylesheet, mapping component overrides to their actual CSS properties.
    /// </summary>
    public static string GenerateCss(IsaThemeConfig config, string scopeSelector = ":root", bool includeDefaults = false)
    {
        // Writes a header, one variable block under scopeSelector, optional Bootstrap bridge
        // variables, then one section per component; the heading line carrying each component name
        // is what ParseComponentOverrides later searches for.
        var sb = new StringBuilder();

        // Header comment
        sb.AppendLine($"/* IsaThemeBuilder - \"{config.ThemeName}\" */");
        // The date comes from the clock at call time, so two runs of the same config on different
        // days differ in this line.
        sb.AppendLine($"/* Generated: {DateTime.UtcNow:yyyy-MM-dd} */");
        sb.AppendLine($"/* Framework: {config.Framework} */");
        // ParseCssToConfig reads this marker back with RennedexFrameworkRegex, which captures a
        // single word, so the enum name must stay one word. The line above is for humans only.
        sb.AppendLine($"/* @rennedex-framework: {config.Framework} */");
        sb.AppendLine();

        // Theme variables block
        sb.AppendLine($"{scopeSelector} {{");
        sb.AppendLine("    /* Colors */");
        // The Colors heading is written before the loop because the first map entries are colors;
        // later headings are inserted inside it.
        foreach (var v in VariableMap)
        {
            // Add section comments
            var section = v.Var.StartsWith("--isa-color") || v.Var.StartsWith("--isa-focus-shadow") ? "Colors"
                : v.Var.StartsWith("--isa-border") || v.Var.StartsWith("--isa-transition") || v.Var.StartsWith("--isa-focus-ring") || v.Var.StartsWith("--isa-padding") ? "Metrics"
                : v.Var.StartsWith("--isa-font") ? "Typography"
                : null;
            // section is only used to place headings: a heading goes in once, just before the
            // first variable of its group, with a blank line before it. --isa-color-border counts
            // as a color because the --isa-color prefix is tested first, while --isa-border-radius
            // falls under Metrics. A variable whose prefix matches none of the tests, such as
            // --isa-shadow-popup, gets null but is still written in its current group.
            if (section == "Metrics" && v.Var == "--isa-border-radius")
            {
                sb.AppendLine();
                sb.AppendLine("    /* Metrics */");
            }
            else if (section == "Typography" && v.Var == "--isa-font-family")
            {
                sb.AppendLine();
                sb.AppendLine("    /* Typography */");
            }

            sb.AppendLine($"    {v.Var}: {v.Get(config)};");
        }

        // The same Bootstrap bridge as in GenerateInlineVariables, written as indented lines
        // inside the scope block so it applies wherever the theme variables apply.
        if (config.Framework == IsaCssFramework.Bootstrap)
        {
            sb.AppendLine();
            sb.AppendLine("    /* Bootstrap variable overrides */");
            sb.AppendLine("    --bs-primary: var(--isa-color-primary);");
            sb.AppendLine("    --bs-secondary: var(--isa-color-secondary);");
            sb.AppendLine("    --bs-success: var(--isa-color-success);");
            sb.AppendLine("    --bs-danger: var(--isa-color-danger);");
            sb.AppendLine("    --bs-warning: var(--isa-color-warning);");
            sb.AppendLine("    --bs-info: var(--isa-color-info);");
            sb.AppendLine("    --bs-body-color: var(--isa-color-body);");
            sb.AppendLine("    --bs-body-bg: var(--isa-color-body-bg);");
            sb.AppendLine("    --bs-border-color: var(--isa-color-border);");
            sb.AppendLine("    --bs-border-radius: var(--isa-border-radius);");
            sb.AppendLine($"    --bs-body-color-rgb: {HexToRgb(config.Colors.BodyColor)};");
            sb.AppendLine($"    --bs-body-bg-rgb: {HexToRgb(config.Colors.BodyBg)};");
            sb.AppendLine($"    --bs-emphasis-color-rgb: {HexToRgb(config.Colors.TextColor)};");
            sb.AppendLine($"    --bs-border-color-translucent: rgba({HexToRgb(config.Colors.Border)}, 0.175);");
            sb.AppendLine("    --bs-emphasis-color: var(--isa-color-text);");
            // These two use the --bs-body-color-rgb variable defined a few lines above, so the
            // browser resolves them within the same scope.
            sb.AppendLine("    --bs-secondary-color: rgba(var(--bs-body-color-rgb), 0.75);");
            sb.AppendLine("    --bs-tertiary-color: rgba(var(--bs-body-color-rgb), 0.5);");
            sb.AppendLine("    --bs-secondary-bg: var(--isa-color-disabled-bg);");
            sb.AppendLine("    --bs-tertiary-bg: var(--isa-color-bg-light);");
            sb.AppendLine("    --bs-link-color: var(--isa-color-primary);");
            sb.AppendLine("    --bs-link-hover-color: var(--isa-color-primary-hover);");
            sb.AppendLine("    --bs-focus-ring-color: var(--isa-focus-shadow);");
            sb.AppendLine("    --bs-form-valid-color: var(--isa-color-success);");
            sb.AppendLine("    --bs-form-valid-border-color: var(--isa-color-success);");
            sb.AppendLine("    --bs-form-invalid-color: var(--isa-color-danger);");
            sb.AppendLine("    --bs-form-invalid-border-color: var(--isa-color-danger);");
            sb.AppendLine("    --bs-body-font-size: var(--isa-font-size-md);");
        }

        sb.AppendLine("}");

        // Component-specific overrides or defaults
        var componentsToEmit = includeDefaults
            ? IsaThemeComponentRegistry.Components
            : IsaThemeComponentRegistry.Components
                .Where(c => config.ComponentOverrides.ContainsKey(c.Name))
                .ToArray();

        // With includeDefaults every registered component is emitted, otherwise only those with an
        // entry in ComponentOverrides; when nothing qualifies the output ends after the variable
        // block with no component heading.
        if (componentsToEmit.Length > 0)
        {
            sb.AppendLine();
            sb.AppendLine(includeDefaults ? "/* Component styles */" : "/* Component-specific overrides */");
            foreach (var info in componentsToEmit)
            {
                // Keys here are override keys (OverridableProperty.CssProperty), not yet the real
                // CSS property names; defaults go in first so configured values with the same key
                // replace them.
                var componentOverrideProps = new Dictionary<string, string>();

                // If including defaults, start with component defaults
                if (includeDefaults)
                {
                    foreach (var p in info.OverridableProperties)
                    {
                        componentOverrideProps[p.CssProperty] = p.DefaultValue;
                    }
                }

                // Merge configured overrides
                if (config.ComponentOverrides.TryGetValue(info.Name, out var overrides))
                {
                    // An override key that no overridable property declares is still kept and
                    // later emitted under its own name on the component's own selectors.
                    foreach (var (overrideKey, value) in overrides)
                    {
                        if (overrideKey.StartsWith('_')) continue; // Skip comment markers
                        componentOverrideProps[overrideKey] = value;
                    }
                }

                // A component whose merged set is empty is skipped before its heading is written.
                if (componentOverrideProps.Count == 0) continue;

                sb.AppendLine();
                sb.AppendLine($"/* {info.DisplayName} ({info.Name}) */");

                // Separate properties by target selector
                var singleSelectorProps = new Dictionary<string, string>();
                var targetedSelectorProps = new Dictionary<string, Dictionary<string, string>>();

                // Each key is resolved to the property that actually goes into the rule and to the
                // selector it applies to. Example: a key whose registry entry has
                // ActualCssProperty "background-color" and TargetSelector ".x .y" lands in
                // targetedSelectorProps[".x .y"]["background-color"]; a key with no registry entry
                // keeps its own name and goes to the component's selectors. Two keys that resolve
                // to the same property under the same selector overwrite each other, the one
                // enumerated later winning.
                foreach (var (overrideKey, value) in componentOverrideProps)
                {
                    var overrideProp = info.OverridableProperties.FirstOrDefault(p => p.CssProperty == overrideKey);
                    var actualCssProp = overrideProp?.ActualCssProperty ?? overrideKey;
                    var target = overrideProp?.TargetSelector;

                    if (target == null)
                    {
                        singleSelectorProps[actualCssProp] = value;
                    }
                    else
                    {
                        if (!targetedSelectorProps.ContainsKey(target))
                            targetedSelectorProps[target] = new Dictionary<string, string>();
                        targetedSelectorProps[target][actualCssProp] = value;
                    }
                }

                // Emit original selectors with singleSelector overrides
                if (singleSelectorProps.Count > 0)
                {
                    // The same declaration block is repeated once per selector in
                    // info.CssSelectors rather than joined into one selector list.
                    foreach (var selector in info.CssSelectors)
                    {
                        sb.AppendLine($"{selector} {{");
                        foreach (var (cssProp, value) in singleSelectorProps)
                        {
                            sb.AppendLine($"    {cssProp}: {value};");
                        }
                        sb.AppendLine("}");
                    }
                }

                // Emit targeted selector overrides
                // Targeted properties also need alias expansion
                foreach (var (targetSelector, props) in targetedSelectorProps)
                {
                    // Each target selector gets its own rule, and each registered alias of that
                    // selector gets an identical copy; the alias lookup is keyed by the target
                    // selector string exactly as written in the registry.
                    EmitSelectorOverride(sb, targetSelector, props);

                    // Expand aliases for targeted selectors as well
                    if (IsaThemeComponentRegistry.SelectorAliases.TryGetValue(targetSelector, out var aliases))
                    {
                        foreach (var alias in aliases)
                        {
                            EmitSelectorOverride(sb, alias, props);
                        }
                    }
                }
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes one rule with the given selector and every declaration in props, four-space indented,
    /// in the dictionary's enumeration order.
    /// </summary>
    private static void EmitSelectorOverride(StringBuilder sb, string selector, Dictionary<string, string> props)
    {
        sb.AppendLine($"{selector} {{");
        foreach (var (cssProp, value) in props)
        {
            sb.AppendLine($"    {cssProp}: {value};");
        }
        sb.AppendLine("}");
    }

    /// <summary>
    /// Generate CSS for a single component's overrides only (used for live preview).
    /// </summary>
    public static string GenerateComponentOverrideCss(IsaThemeConfig config, string? scopeSelector = null)
    {
        // Builds only component rules, with no variable block, no defaults and no heading
        // comments, so its output carries none of the markers ParseComponentOverrides looks for.
        // An empty override dictionary returns an empty string at once.
        if (config.ComponentOverrides.Count == 0) return "";

        // A non-empty scope is prefixed with a space, making every selector a descendant of it:
        // scope ".preview" and selector ".btn" give ".preview .btn". Target selectors and aliases
        // get the same prefix.
        var scope = string.IsNullOrEmpty(scopeSelector) ? "" : scopeSelector + " ";
        var sb = new StringBuilder();

        // Iterates the config's overrides rather than the registry, so names not in the registry
        // are dropped here and output order follows the override dictionary.
        foreach (var (componentName, overrides) in config.ComponentOverrides)
        {
            var info = IsaThemeComponentRegistry.Components.FirstOrDefault(c => c.Name == componentName);
            if (info == null || overrides.Count == 0) continue;

            // Separate properties by target selector
            var singleSelectorProps = new Dictionary<string, string>();
            var targetedSelectorProps = new Dictionary<string, Dictionary<string, string>>();

            foreach (var (overrideKey, value) in overrides)
            {
                // The same grouping as in GenerateCss, minus defaults: underscore keys are
                // skipped, registry entries supply the actual property and target, and unknown
                // keys fall through under their own names.
                if (overrideKey.StartsWith('_')) continue;

                var overrideProp = info.OverridableProperties.FirstOrDefault(p => p.CssProperty == overrideKey);
                var actualCssProp = overrideProp?.ActualCssProperty ?? overrideKey;
                var target = overrideProp?.TargetSelector;

                if (target == null)
                {
                    singleSelectorProps[actualCssProp] = value;
                }
                else
                {
                    if (!targetedSelectorProps.ContainsKey(target))
                        targetedSelectorProps[target] = new Dictionary<string, string>();
                    targetedSelectorProps[target][actualCssProp] = value;
                }
            }

            // Emit original selectors with singleSelector overrides
            if (singleSelectorProps.Count > 0)
            {
                foreach (var selector in info.CssSelectors)
                {
                    sb.AppendLine($"{scope}{selector} {{");
                    foreach (var (cssProp, value) in singleSelectorProps)
                    {
                        sb.AppendLine($"    {cssProp}: {value};");
                    }
                    sb.AppendLine("}");
                }
            }

            // Emit targeted selector overrides
            foreach (var (targetSelector, props) in targetedSelectorProps)
            {
                // The alias lookup uses the unscoped target selector, because the alias map is
                // keyed by registry selectors; the scope is added only to the emitted text.
                EmitSelectorOverride(sb, scope + targetSelector, props);

                // Expand aliases for targeted selectors too
                if (IsaThemeComponentRegistry.SelectorAliases.TryGetValue(targetSelector, out var aliases))
                {
                    foreach (var alias in aliases)
                    {
                        EmitSelectorOverride(sb, scope + alias, props);
                    }
                }
            }
        }

        return sb.ToString();
    }

    // ── SCSS Generation ───────────────────────────────────────

    public static Dictionary<string, string> GenerateScss(IsaThemeConfig config)
    {
        // Returns three file names mapped to their contents: a variables file, a partial holding a
        // mixin, and an entry file that includes the mixin at :root. The partials are referenced
        // by @use names without underscore or extension, so the keys must stay as written for the
        // generated @use lines to resolve.
        var files = new Dictionary<string, string>();

        // _variables.scss
        var varsSb = new StringBuilder();
        varsSb.AppendLine($"// IsaThemeBuilder - \"{config.ThemeName}\"");
        varsSb.AppendLine($"// Generated: {DateTime.UtcNow:yyyy-MM-dd}");
        varsSb.AppendLine($"// @rennedex-framework: {config.Framework}");
        varsSb.AppendLine();
        foreach (var v in VariableMap)
        {
            // Replace swaps every "--" for "$", so --isa-color-primary becomes $isa-color-primary;
            // the map names contain "--" only at the start.
            var scssName = v.Var.Replace("--", "$");
            varsSb.AppendLine($"{scssName}: {v.Get(config)}; // {v.Label}");
        }
        files["_variables.scss"] = varsSb.ToString();

        // _rennedex-theme.scss
        var themeSb = new StringBuilder();
        // "as *" brings the variables in without a namespace, so the mixin body can name the
        // $isa-… variables directly.
        themeSb.AppendLine("@use 'variables' as *;");
        themeSb.AppendLine();
        themeSb.AppendLine("@mixin rennedex-theme {");
        foreach (var v in VariableMap)
        {
            var scssName = v.Var.Replace("--", "$");
            // In the C# interpolated string {{ and }} are literal braces, so this writes e.g.
            // "--isa-color-primary: #{$isa-color-primary};". Sass needs the #{} interpolation
            // because it otherwise treats custom-property values as plain text and would not
            // substitute the variable.
            themeSb.AppendLine($"    {v.Var}: #{{{scssName}}};");
        }

        // Bootstrap bridge
        if (config.Framework == IsaCssFramework.Bootstrap)
        {
            themeSb.AppendLine();
            themeSb.AppendLine("    // Bootstrap overrides");
            themeSb.AppendLine("    --bs-primary: var(--isa-color-primary);");
            themeSb.AppendLine("    --bs-secondary: var(--isa-color-secondary);");
            themeSb.AppendLine("    --bs-success: var(--isa-color-success);");
            themeSb.AppendLine("    --bs-danger: var(--isa-color-danger);");
            themeSb.AppendLine("    --bs-warning: var(--isa-color-warning);");
            themeSb.AppendLine("    --bs-info: var(--isa-color-info);");
            themeSb.AppendLine("    --bs-body-color: var(--isa-color-body);");
            themeSb.AppendLine("    --bs-body-bg: var(--isa-color-body-bg);");
            themeSb.AppendLine("    --bs-border-color: var(--isa-color-border);");
            themeSb.AppendLine("    --bs-border-radius: var(--isa-border-radius);");
            themeSb.AppendLine();
            themeSb.AppendLine("    // RGB variants (required by Bootstrap for translucent overlays)");
            // Unlike the other bridge lines, these triplets are resolved now from the current
            // config values, not from the Sass variables, so editing _variables.scss afterwards
            // does not change them.
            themeSb.AppendLine($"    --bs-body-color-rgb: {HexToRgb(config.Colors.BodyColor)};");
            themeSb.AppendLine($"    --bs-body-bg-rgb: {HexToRgb(config.Colors.BodyBg)};");
            themeSb.AppendLine($"    --bs-emphasis-color-rgb: {HexToRgb(config.Colors.TextColor)};");
            themeSb.AppendLine($"    --bs-border-color-translucent: rgba({HexToRgb(config.Colors.Border)}, 0.175);");
            themeSb.AppendLine();
            themeSb.AppendLine("    // Semantic surfaces");
            themeSb.AppendLine("    --bs-emphasis-color: var(--isa-color-text);");
            themeSb.AppendLine($"    --bs-secondary-color: rgba({HexToRgb(config.Colors.BodyColor)}, 0.75);");
            themeSb.AppendLine($"    --bs-tertiary-color: rgba({HexToRgb(config.Colors.BodyColor)}, 0.5);");
            themeSb.AppendLine("    --bs-secondary-bg: var(--isa-color-disabled-bg);");
            themeSb.AppendLine("    --bs-tertiary-bg: var(--isa-color-bg-light);");
            themeSb.AppendLine();
            themeSb.AppendLine("    // Links");
            themeSb.AppendLine("    --bs-link-color: var(--isa-color-primary);");
            themeSb.AppendLine("    --bs-link-hover-color: var(--isa-color-primary-hover);");
            themeSb.AppendLine();
            themeSb.AppendLine("    // Focus ring & form validation");
            themeSb.AppendLine("    --bs-focus-ring-color: var(--isa-focus-shadow);");
            themeSb.AppendLine("    --bs-form-valid-color: var(--isa-color-success);");
            themeSb.AppendLine("    --bs-form-valid-border-color: var(--isa-color-success);");
            themeSb.AppendLine("    --bs-form-invalid-color: var(--isa-color-danger);");
            themeSb.AppendLine("    --bs-form-invalid-border-color: var(--isa-color-danger);");
            themeSb.AppendLine();
            themeSb.AppendLine("    // Typography");
            themeSb.AppendLine("    --bs-body-font-size: var(--isa-font-size-md);");
        }

        themeSb.AppendLine("}");
        files["_rennedex-theme.scss"] = themeSb.ToString();

        // theme.scss
        var mainSb = new StringBuilder();
        mainSb.AppendLine("@use 'rennedex-theme';");
        mainSb.AppendLine();
        mainSb.AppendLine(":root {");
        // @use takes its namespace from the file name without the underscore, which gives the
        // doubled "rennedex-theme.rennedex-theme".
        mainSb.AppendLine("    @include rennedex-theme.rennedex-theme;");
        mainSb.AppendLine("}");
        files["theme.scss"] = mainSb.ToString();

        return files;
    }

    // ── Tailwind Generation ───────────────────────────────────

    public static string GenerateTailwindConfig(IsaThemeConfig config)
    {
        // Emits a JavaScript fragment with only the six semantic colors, the base border radius
        // and the font family; the other config values have no counterpart here. Values are placed
        // inside single quotes as they are.
        var sb = new StringBuilder();
        sb.AppendLine("// Add to your tailwind.config.js theme.extend section:");
        sb.AppendLine("module.exports = {");
        sb.AppendLine("  theme: {");
        sb.AppendLine("    extend: {");
        sb.AppendLine("      colors: {");
        sb.AppendLine($"        'rennedex-primary': '{config.Colors.Primary}',");
        sb.AppendLine($"        'rennedex-secondary': '{config.Colors.Secondary}',");
        sb.AppendLine($"        'rennedex-success': '{config.Colors.Success}',");
        sb.AppendLine($"        'rennedex-danger': '{config.Colors.Danger}',");
        sb.AppendLine($"        'rennedex-warning': '{config.Colors.Warning}',");
        sb.AppendLine($"        'rennedex-info': '{config.Colors.Info}',");
        sb.AppendLine("      },");
        sb.AppendLine("      borderRadius: {");
        sb.AppendLine($"        'bpt': '{config.Metrics.BorderRadius}',");
        sb.AppendLine("      },");
        sb.AppendLine("      fontFamily: {");
        // The font family string is the single element of the array, so a comma-separated stack
        // stays one entry rather than being split.
        sb.AppendLine($"        'bpt': ['{config.Typography.FontFamily}'],");
        sb.AppendLine("      },");
        sb.AppendLine("    },");
        sb.AppendLine("  },");
        sb.AppendLine("};");
        return sb.ToString();
    }

    // ── Config Parsing (from uploaded CSS) ────────────────────

    /// <summary>
    /// Parse a Bootstrap _variables.scss file and extract theme config.
    /// </summary>
    public static IsaThemeConfig ParseBootstrapScss(string content)
    {
        // Starts from the config's own defaults and overwrites only the fields whose Bootstrap
        // variable is present, then derives the rest.
        var config = new IsaThemeConfig { Framework = IsaCssFramework.Bootstrap };
        // The regex only accepts names starting with a lowercase letter, but the rest may be mixed
        // case, so the case-insensitive dictionary lets "$body-Bg" fill body-bg. A name declared
        // twice keeps its last value.
        var vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (Match m in BootstrapScssVariableRegex().Matches(content))
        {
            var name = m.Groups[1].Value.Trim();
            // The value stops at the first ; or !, so "#fff !default" yields "#fff" after Trim; a
            // value that refers to another variable, such as "$blue", is stored as that text.
            var value = m.Groups[2].Value.Trim();
            vars[name] = value;
        }

        // Map Bootstrap variables to IsaTheme config
        if (vars.TryGetValue("primary", out var primary)) config.Colors.Primary = primary;
        if (vars.TryGetValue("secondary", out var secondary)) config.Colors.Secondary = secondary;
        if (vars.TryGetValue("success", out var success)) config.Colors.Success = success;
        if (vars.TryGetValue("danger", out var danger)) config.Colors.Danger = danger;
        if (vars.TryGetValue("warning", out var warning)) config.Colors.Warning = warning;
        if (vars.TryGetValue("info", out var info)) config.Colors.Info = info;

        // body-bg and body-color each fill two config fields, the general background or text and
        // the body-specific one, so both stay in step.
        if (vars.TryGetValue("body-bg", out var bodyBg)) { config.Colors.Background = bodyBg; config.Colors.BodyBg = bodyBg; }
        if (vars.TryGetValue("body-color", out var bodyColor)) { config.Colors.TextColor = bodyColor; config.Colors.BodyColor = bodyColor; }
        if (vars.TryGetValue("border-color", out var borderColor)) config.Colors.Border = borderColor;

        if (vars.TryGetValue("border-radius", out var radius)) config.Metrics.BorderRadius = radius;
        if (vars.TryGetValue("font-family-base", out var font)) config.Typography.FontFamily = font;
        if (vars.TryGetValue("font-size-base", out var fontSize)) config.Typography.FontSizeMd = fontSize;

        // Muted and disabled colors from the gray scale
        if (vars.TryGetValue("gray-600", out var muted)) config.Colors.TextMuted = muted;
        // DeriveColors later compares TextMuted and DisabledBg with a freshly constructed
        // IsaThemeColors, so a file without gray-600 or gray-300 gets derived DisabledText and
        // TrackBg values instead of copies.
        if (vars.TryGetValue("gray-300", out var disabled)) config.Colors.DisabledBg = disabled;

        // Populate derived colors
        DeriveColors(config);

        return config;
    }

    /// <summary>
    /// Parse a Tailwind CSS file or config and extract theme colors.
    /// </summary>
    public static IsaThemeConfig ParseTailwindConfig(string content)
    {
        // Collects colors from two syntaxes into one case-insensitive dictionary, maps a fixed set
        // of names onto the config, then derives the rest.
        var config = new IsaThemeConfig { Framework = IsaCssFramework.Tailwind };

        // Try to extract from CSS custom properties in @theme blocks
        var colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Matches "--color-NAME: VALUE;" anywhere in the text, capturing NAME without the prefix,
        // so "--color-blue-500: …;" is stored under "blue-500". Any value is accepted here, not
        // just hex.
        foreach (Match m in TailwindCssColorRegex().Matches(content))
        {
            var name = m.Groups[1].Value.Trim();
            var value = m.Groups[2].Value.Trim();
            colors[name] = value;
        }

        // Also check JS/TS config format: 'color-name': '#hex'
        foreach (Match m in TailwindJsColorRegex().Matches(content))
        {
            // The JS pattern takes an optionally quoted key and a quoted value. Only hex or rgb*
            // values are kept, and because this loop runs second, a JS entry overwrites a CSS
            // entry of the same name. Only flat keys like 'blue-500' can match the names looked up
            // below; a nested palette object yields keys such as '500'.
            var name = m.Groups[1].Value.Trim().Trim('\'', '"');
            var value = m.Groups[2].Value.Trim().Trim('\'', '"');
            if (value.StartsWith('#') || value.StartsWith("rgb"))
            {
                colors[name] = value;
            }
        }

        // Map common Tailwind color names to IsaThemeConfig
        MapTailwindColor(colors, config, c => c.Colors.Primary, "primary", "blue-500");
        // Each call tries its names left to right and takes the first present, and the first name
        // is also the config field it writes. Example: with no "secondary" entry but a "gray-500"
        // entry, Secondary gets the gray-500 value; the same entry can also fill text-muted.
        MapTailwindColor(colors, config, c => c.Colors.Secondary, "secondary", "gray-500");
        MapTailwindColor(colors, config, c => c.Colors.Success, "success", "green-500", "emerald-500");
        MapTailwindColor(colors, config, c => c.Colors.Danger, "danger", "red-500");
        MapTailwindColor(colors, config, c => c.Colors.Warning, "warning", "yellow-500", "amber-500");
        MapTailwindColor(colors, config, c => c.Colors.Info, "info", "cyan-500", "sky-500");
        MapTailwindColor(colors, config, c => c.Colors.TextColor, "text", "gray-900");
        MapTailwindColor(colors, config, c => c.Colors.TextMuted, "text-muted", "gray-500");
        MapTailwindColor(colors, config, c => c.Colors.Background, "background", "white", "gray-50");
        MapTailwindColor(colors, config, c => c.Colors.Border, "border", "gray-300");

        // The body pair copies the mapped or default background and text before colors are derived
        // from them.
        config.Colors.BodyBg = config.Colors.Background;
        config.Colors.BodyColor = config.Colors.TextColor;

        DeriveColors(config);

        return config;
    }

    /// <summary>
    /// Derive computed colors from base colors when not explicitly available from uploaded CSS.
    /// </summary>
    private static void DeriveColors(IsaThemeConfig config)
    {
        // Overwrites the derived fields from Background, Primary, Danger and TextColor, so it must
        // run after those are set; whatever an earlier step put in the derived fields is replaced.
        // Lightening or darkening follows the background: on a light background hover and light
        // shades are darker, on a dark one lighter. Unreadable hex inputs are treated as black by
        // the helpers.
        var bg = config.Colors.Background;
        var primary = config.Colors.Primary;
        var danger = config.Colors.Danger;
        var text = config.Colors.TextColor;
        // Example: #ffffff gives luminance 1.0, so isLight is true and HoverBg becomes
        // DarkenHex("#ffffff", 5) = #f2f2f2, since 255 × 0.95 = 242.25 rounds to 242.
        var isLight = IsLightColor(bg);

        // Hover/selected/active backgrounds - subtle variations
        config.Colors.HoverBg = isLight ? DarkenHex(bg, 5) : LightenHex(bg, 5);
        // Selected and active tints mix a share of primary into the background:
        // BlendHex("#0000ff", "#ffffff", 0.15) gives #d9d9ff, as 255 + (0 − 255) × 0.15 = 216.75
        // rounds to 217 (d9) on red and green.
        config.Colors.SelectedBg = BlendHex(primary, bg, 0.15);
        config.Colors.ActiveBg = BlendHex(primary, bg, 0.25);

        // Primary hover - slightly darker
        config.Colors.PrimaryHover = DarkenHex(primary, 10);

        // Border focus
        config.Colors.BorderFocus = primary;

        // Focus shadow
        var (pR, pG, pB) = HexToRgbTuple(primary);
        // The focus shadow is primary at 25% opacity, written without spaces: primary #ff0000
        // gives rgba(255,0,0,0.25).
        config.Colors.FocusShadow = $"rgba({pR},{pG},{pB},0.25)";

        // Bg light
        config.Colors.BgLight = isLight ? DarkenHex(bg, 3) : LightenHex(bg, 3);

        // Track bg (if not explicitly set)
        if (config.Colors.DisabledBg == new IsaThemeColors().DisabledBg)
            config.Colors.TrackBg = isLight ? DarkenHex(bg, 8) : LightenHex(bg, 8);
        else
            config.Colors.TrackBg = config.Colors.DisabledBg;

        // Danger bg
        config.Colors.DangerBg = BlendHex(danger, bg, 0.15);

        // Disabled text (muted, for disabled states)
        config.Colors.DisabledText = config.Colors.TextMuted == new IsaThemeColors().TextMuted
            ? (isLight ? LightenHex(text, 40) : DarkenHex(text, 40))
            : config.Colors.TextMuted;
    }

    /// <summary>
    /// Looks up each candidate name in order and stops at the first hit, writing that value to the
    /// field named by the first candidate; when none is present the config keeps its value.
    /// </summary>
    private static void MapTailwindColor(
        Dictionary<string, string> colors,
        IsaThemeConfig config,
        Func<IsaThemeConfig, object> _,
        params string[] candidateNames)
    {
        foreach (var name in candidateNames)
        {
            if (colors.TryGetValue(name, out var value))
            {
                SetTailwindColorValue(config, candidateNames[0], value);
                return;
            }
        }
    }

    /// <summary>
    /// Maps a logical name to its config field. The cases must match the first names passed to
    /// MapTailwindColor; a first name with no case here is silently ignored.
    /// </summary>
    private static void SetTailwindColorValue(IsaThemeConfig config, string logicalName, string value)
    {
        switch (logicalName)
        {
            case "primary": config.Colors.Primary = value; break;
            case "secondary": config.Colors.Secondary = value; break;
            case "success": config.Colors.Success = value; break;
            case "danger": config.Colors.Danger = value; break;
            case "warning": config.Colors.Warning = value; break;
            case "info": config.Colors.Info = value; break;
            case "text": config.Colors.TextColor = value; break;
            case "text-muted": config.Colors.TextMuted = value; break;
            case "background": config.Colors.Background = value; break;
            case "border": config.Colors.Border = value; break;
        }
    }

    // ── Helper Methods ────────────────────────────────────────

    private static string DarkenHex(string hex, double percent)
    {
        // Scales each channel toward zero: percent 10 on #ffffff gives 255 × 0.9 = 229.5, which
        // Math.Round rounds to even 230, i.e. #e6e6e6.
        var (r, g, b) = HexToRgbTuple(hex);
        var factor = 1.0 - percent / 100.0;
        return RgbToHex(
            (int)Math.Round(Math.Clamp(r * factor, 0, 255)),
            (int)Math.Round(Math.Clamp(g * factor, 0, 255)),
            (int)Math.Round(Math.Clamp(b * factor, 0, 255)));
    }

    /// <summary>
    /// Moves each channel the given fraction of the way toward 255: percent 5 on #000000 gives 0 +
    /// 255 × 0.05 = 12.75, rounded to 13, i.e. #0d0d0d.
    /// </summary>
    private static string LightenHex(string hex, double percent)
    {
        var (r, g, b) = HexToRgbTuple(hex);
        var factor = percent / 100.0;
        return RgbToHex(
            (int)Math.Round(Math.Clamp(r + (255 - r) * factor, 0, 255)),
            (int)Math.Round(Math.Clamp(g + (255 - g) * factor, 0, 255)),
            (int)Math.Round(Math.Clamp(b + (255 - b) * factor, 0, 255)));
    }

    /// <summary>
    /// Blend two hex colors. ratio=1.0 means full hex1, ratio=0.0 means full hex2.
    /// </summary>
    private static string BlendHex(string hex1, string hex2, double ratio)
    {
        // Linear interpolation per channel from hex2 toward hex1; ratio itself is not clamped, but
        // RgbToHex clamps each result to 0–255.
        var (r1, g1, b1) = HexToRgbTuple(hex1);
        var (r2, g2, b2) = HexToRgbTuple(hex2);
        return RgbToHex(
            (int)Math.Round(r2 + (r1 - r2) * ratio),
            (int)Math.Round(g2 + (g1 - g2) * ratio),
            (int)Math.Round(b2 + (b1 - b2) * ratio));
    }

    /// <summary>
    /// Accepts 3- or 6-digit hex with or without a leading #; anything else, including rgb() text,
    /// a color name or a non-hex digit, returns (0, 0, 0).
    /// </summary>
    private static (int R, int G, int B) HexToRgbTuple(string hex)
    {
        hex = hex.TrimStart('#');
        // The short form doubles each digit: "abc" becomes "aabbcc", read as (170, 187, 204).
        if (hex.Length == 3) hex = $"{hex[0]}{hex[0]}{hex[1]}{hex[1]}{hex[2]}{hex[2]}";
        if (hex.Length != 6) return (0, 0, 0);
        // Convert.ToInt32 with base 16 throws on characters that are not hex digits, and the catch
        // turns that into black.
        try { return (Convert.ToInt32(hex[..2], 16), Convert.ToInt32(hex[2..4], 16), Convert.ToInt32(hex[4..6], 16)); }
        catch { return (0, 0, 0); }
    }

    /// <summary>
    /// Convert a hex color to a comma-separated "r, g, b" string.
    /// </summary>
    private static string HexToRgb(string hex)
    {
        // Used to fill Bootstrap's *-rgb variables; "#fff" gives "255, 255, 255".
        var (r, g, b) = HexToRgbTuple(hex);
        return $"{r}, {g}, {b}";
    }

    /// <summary>
    /// Clamps each channel and formats it as two lowercase hex digits, so (300, −5, 16) gives
    /// #ff0010.
    /// </summary>
    private static string RgbToHex(int r, int g, int b)
    {
        r = Math.Clamp(r, 0, 255);
        g = Math.Clamp(g, 0, 255);
        b = Math.Clamp(b, 0, 255);
        return $"#{r:x2}{g:x2}{b:x2}";
    }

    /// <summary>
    /// Weights the channels 0.299, 0.587 and 0.114 and compares with half of full brightness:
    /// #808080 gives 128/255 ≈ 0.502 and counts as light, #7f7f7f gives ≈ 0.498 and counts as dark.
    /// </summary>
    private static bool IsLightColor(string hex)
    {
        var (r, g, b) = HexToRgbTuple(hex);
        // Perceived luminance formula
        var luminance = (0.299 * r + 0.587 * g + 0.114 * b) / 255.0;
        return luminance > 0.5;
    }

    /// <summary>
    /// Captures an SCSS variable name without the $ and its value up to the first ; or !, allowing
    /// an optional !default before the semicolon.
    /// </summary>
    [GeneratedRegex(@"\$([a-z][\w-]*)\s*:\s*([^;!]+)(?:\s*!default)?;")]
    private static partial Regex BootstrapScssVariableRegex();

    [GeneratedRegex(@"--color-([\w-]+)\s*:\s*([^;]+);")]
    private static partial Regex TailwindCssColorRegex();

    /// <summary>
    /// Quotes around the key are optional and need not match; the value must be enclosed in quotes
    /// and cannot itself contain a quote.
    /// </summary>
    [GeneratedRegex(@"['""]?([\w-]+)['""]?\s*:\s*['""]([^'""]+)['""]")]
    private static partial Regex TailwindJsColorRegex();

    /// <summary>
    /// Parse CSS text containing theme variables back into IsaThemeConfig.
    /// </summary>
    public static IsaThemeConfig ParseCssToConfig(string css)
    {
        // Starts from a default config and overwrites each field whose --isa-* variable appears;
        // derived colors are taken as written rather than recomputed, and a variable that appears
        // more than once keeps its last value.
        var config = new IsaThemeConfig();

        // The regex needs a colon right after the name, so var(--isa-…) references inside the
        // Bootstrap bridge lines do not match; names without a case in SetConfigValue are ignored.
        foreach (Match m in CssVariableRegex().Matches(css))
        {
            var varName = m.Groups[1].Value.Trim();
            var value = m.Groups[2].Value.Trim().TrimEnd(';');

            SetConfigValue(config, varName, value);
        }

        // Detect framework from comment
        var fwMatch = RennedexFrameworkRegex().Match(css);
        // The marker wins when present, and a marker naming neither framework leaves the config's
        // default framework. Without a marker, the text is searched case-sensitively, first for
        // --bs-primary and then for the lowercase word tailwind.
        if (fwMatch.Success)
        {
            var fw = fwMatch.Groups[1].Value.Trim();
            if (fw.Equals("Bootstrap", StringComparison.OrdinalIgnoreCase))
                config.Framework = IsaCssFramework.Bootstrap;
            else if (fw.Equals("Tailwind", StringComparison.OrdinalIgnoreCase))
                config.Framework = IsaCssFramework.Tailwind;
        }
        else if (css.Contains("--bs-primary"))
        {
            config.Framework = IsaCssFramework.Bootstrap;
        }
        else if (css.Contains("tailwind"))
        {
            config.Framework = IsaCssFramework.Tailwind;
        }

        return config;
    }

    /// <summary>
    /// Inverse of VariableMap: each case sets the field that the map's getter for the same name
    /// reads; unknown names fall through with no effect.
    /// </summary>
    private static void SetConfigValue(IsaThemeConfig config, string variable, string value)
    {
        switch (variable)
        {
            case "--isa-color-primary": config.Colors.Primary = value; break;
            case "--isa-color-secondary": config.Colors.Secondary = value; break;
            case "--isa-color-success": config.Colors.Success = value; break;
            case "--isa-color-danger": config.Colors.Danger = value; break;
            case "--isa-color-warning": config.Colors.Warning = value; break;
            case "--isa-color-info": config.Colors.Info = value; break;
            case "--isa-color-text": config.Colors.TextColor = value; break;
            case "--isa-color-text-muted": config.Colors.TextMuted = value; break;
            case "--isa-color-bg": config.Colors.Background = value; break;
            case "--isa-color-border": config.Colors.Border = value; break;
            case "--isa-color-border-focus": config.Colors.BorderFocus = value; break;
            case "--isa-color-disabled-bg": config.Colors.DisabledBg = value; break;
            case "--isa-color-track-bg": config.Colors.TrackBg = value; break;
            case "--isa-color-body-bg": config.Colors.BodyBg = value; break;
            case "--isa-color-body": config.Colors.BodyColor = value; break;
            case "--isa-focus-shadow": config.Colors.FocusShadow = value; break;
            case "--isa-color-hover-bg": config.Colors.HoverBg = value; break;
            case "--isa-color-selected-bg": config.Colors.SelectedBg = value; break;
            case "--isa-color-active-bg": config.Colors.ActiveBg = value; break;
            case "--isa-color-primary-hover": config.Colors.PrimaryHover = value; break;
            case "--isa-color-bg-light": config.Colors.BgLight = value; break;
            case "--isa-color-danger-bg": config.Colors.DangerBg = value; break;
            case "--isa-color-disabled-text": config.Colors.DisabledText = value; break;
            case "--isa-border-radius": config.Metrics.BorderRadius = value; break;
            case "--isa-border-radius-pill": config.Metrics.BorderRadiusPill = value; break;
            case "--isa-transition-speed": config.Metrics.TransitionSpeed = value; break;
            case "--isa-focus-ring-width": config.Metrics.FocusRingWidth = value; break;
            case "--isa-padding-y": config.Metrics.PaddingY = value; break;
            case "--isa-padding-x": config.Metrics.PaddingX = value; break;
            case "--isa-shadow-popup": config.Metrics.ShadowPopup = value; break;
            case "--isa-font-family": config.Typography.FontFamily = value; break;
            case "--isa-font-size-sm": config.Typography.FontSizeSm = value; break;
            case "--isa-font-size-md": config.Typography.FontSizeMd = value; break;
            case "--isa-font-size-lg": config.Typography.FontSizeLg = value; break;
            case "--isa-font-weight-normal": config.Typography.FontWeightNormal = value; break;
            case "--isa-font-weight-bold": config.Typography.FontWeightBold = value; break;
        }
    }

    [GeneratedRegex(@"(--isa-[\w-]+)\s*:\s*([^;]+);")]
    private static partial Regex CssVariableRegex();

    /// <summary>
    /// Matches only the block-comment form that GenerateCss writes, with optional whitespace around
    /// the marker and its value.
    /// </summary>
    [GeneratedRegex(@"/\*\s*@rennedex-framework:\s*(\w+)\s*\*/")]
    private static partial Regex RennedexFrameworkRegex();

    /// <summary>
    /// Parse component-specific override CSS back into the ComponentOverrides dictionary.
    /// Looks for comment markers like "/* Display Name (name) */" followed by CSS rules.
    /// </summary>
    public static Dictionary<string, Dictionary<string, string>> ParseComponentOverrides(string css)
    {
        var result = new Dictionary<string, Dictionary<string, string>>();

        // Match component comment headers: /* Display Name (name) */
        var commentMatches = ComponentCommentRegex().Matches(css);

        // Build a reverse alias map: actual CSS selector -> original selector
        var reverseAliases = new Dictionary<string, string>();
        // Every alias points back to the registry selector it was expanded from; if one alias is
        // listed under two originals, the later one wins.
        foreach (var (original, aliases) in IsaThemeComponentRegistry.SelectorAliases)
        {
            foreach (var alias in aliases)
            {
                reverseAliases[alias] = original;
            }
        }

        for (int i = 0; i < commentMatches.Count; i++)
        {
            var commentMatch = commentMatches[i];
            var componentName = commentMatch.Groups[1].Value;
            // A heading whose name is not in the registry is skipped, but it still ends the
            // previous component's section, since section bounds come from all heading matches.
            var info = IsaThemeComponentRegistry.Components.FirstOrDefault(c => c.Name == componentName);
            if (info == null) continue;

            // Get the text between this comment and the next comment (or end of string)
            var startIdx = commentMatch.Index + commentMatch.Length;
            // A section runs from the end of this heading to the start of the next heading match,
            // or to the end of the text.
            var endIdx = i + 1 < commentMatches.Count ? commentMatches[i + 1].Index : css.Length;
            var section = css[startIdx..endIdx];

            // Find CSS rules in this section
            var ruleMatches = CssRuleRegex().Matches(section);
            // Each rule's selector is all non-brace text before its {, trimmed, and it must equal
            // a registry selector or alias exactly to be mapped.
            foreach (Match rule in ruleMatches)
            {
                var ruleSelector = rule.Groups[1].Value.Trim();
                // Empty pieces from a trailing semicolon are dropped.
                var declarations = rule.Groups[2].Value.Split(';', StringSplitOptions.RemoveEmptyEntries);

                foreach (var decl in declarations)
                {
                    // Splits at the first colon only, so a value that itself contains colons keeps
                    // them; a piece with no colon, or with nothing before it, is skipped.
                    var colonIdx = decl.IndexOf(':');
                    if (colonIdx <= 0) continue;

                    var prop = decl[..colonIdx].Trim();
                    var value = decl[(colonIdx + 1)..].Trim();
                    if (string.IsNullOrEmpty(value)) continue;

                    // Reverse-map CSS property back to rennedex CssProperty key
                    var overrideKey = ReverseMapProperty(info, ruleSelector, prop, reverseAliases);
                    // Declarations that match no overridable property of this component come back
                    // null and are dropped.
                    if (overrideKey == null) continue;

                    // Skip if same as default
                    var overrideProp = info.OverridableProperties.FirstOrDefault(p => p.CssProperty == overrideKey);
                    // A value equal to the property's default is left out, so parsing a stylesheet
                    // written with includeDefaults yields only the values that differ. The
                    // comparison is exact string equality after Trim.
                    if (overrideProp != null && value == overrideProp.DefaultValue) continue;

                    if (!result.ContainsKey(componentName))
                        result[componentName] = new Dictionary<string, string>();

                    // If the same key appears in several rules, such as a target selector and its
                    // alias, the last one read wins.
                    result[componentName][overrideKey] = value;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Reverse-map a (cssSelector, cssProperty) pair back to an OverridableProperty.CssProperty key.
    /// </summary>
    private static string? ReverseMapProperty(
        IsaThemeComponentInfo info,
        string selector,
        string cssProp,
        Dictionary<string, string> reverseAliases)
    {
        // Normalize selector to the original form
        var normalizedSelector = reverseAliases.TryGetValue(selector, out var orig) ? orig : selector;

        // First try: match targetSelector + actualCssProperty
        foreach (var p in info.OverridableProperties)
        {
            // Resolution takes two passes. The first tries properties whose TargetSelector equals
            // the normalised selector, comparing on ActualCssProperty or, without one, on the key
            // itself. The second runs only if the selector is one of the component's own
            // selectors, and tries properties with no target. Example: a "color" declaration on an
            // alias of ".a .b" is normalised to ".a .b" and returns the key of the property
            // targeting ".a .b" whose actual property is color. The first matching property in
            // registry order is returned.
            if (p.TargetSelector != null && p.TargetSelector == normalizedSelector)
            {
                var matchProp = p.ActualCssProperty ?? p.CssProperty;
                if (matchProp == cssProp)
                    return p.CssProperty;
            }
        }

        // Second try: match against the standard CSS selectors (singleSelector=true case)
        if (info.CssSelectors.Contains(normalizedSelector))
        {
            foreach (var p in info.OverridableProperties)
            {
                if (p.TargetSelector == null) // singleSelector
                {
                    var matchProp = p.ActualCssProperty ?? p.CssProperty;
                    if (matchProp == cssProp)
                        return p.CssProperty;
                }
            }
        }

        // Neither pass found a property for this selector and CSS property.
        return null;
    }

    // Regex source-generated partial declarations for component CSS parsing
    [GeneratedRegex(@"/\*\s*.+?\s*\((\w+)\)\s*\*/")]
    private static partial Regex ComponentCommentRegex();

    /// <summary>
    /// No nesting is handled: the body stops at the first }, which fits the flat rules the
    /// generator writes.
    /// </summary>
    [GeneratedRegex(@"([^{}]+)\{([^}]*)\}")]
    private static partial Regex CssRuleRegex();
}
