using Rennedex.PowerTools.Components.Theming;

namespace Rennedex.PowerTools.Tests.Theming;

public sealed class ThemeCssTests
{
    [Fact]
    public void BaseStyleCss_IsEmptyForDefault_AndCarriesThePresetValuesOtherwise()
    {
        // The default style emits nothing, not even an empty :root block.
        Assert.Equal("", IsaComponentBaseStylePresets.GenerateCssVariables(IsaComponentBaseStyle.Default));

        var m = IsaComponentBaseStylePresets.GetMetrics(IsaComponentBaseStyle.Compact);
        var t = IsaComponentBaseStylePresets.GetTypography(IsaComponentBaseStyle.Compact);
        var css = IsaComponentBaseStylePresets.GenerateCssVariables(IsaComponentBaseStyle.Compact);

        Assert.StartsWith(":root {", css);
        // Every metric and typography value must appear as "name: value;".
        foreach (var (name, value) in new[]
        {
            ("--isa-border-radius", m.BorderRadius), ("--isa-transition-speed", m.TransitionSpeed),
            ("--isa-padding-y", m.PaddingY), ("--isa-padding-x", m.PaddingX), ("--isa-shadow-popup", m.ShadowPopup),
            ("--isa-font-size-sm", t.FontSizeSm), ("--isa-font-size-md", t.FontSizeMd), ("--isa-font-size-lg", t.FontSizeLg),
        })
            Assert.Contains($"{name}: {value};", css);
    }

    [Fact]
    public void Registry_EntriesAreNamedUniqueAndHaveSelectors()
    {
        var components = IsaThemeComponentRegistry.Components;

        Assert.NotEmpty(components);
        Assert.All(components, c =>
        {
            Assert.False(string.IsNullOrWhiteSpace(c.Name));
            Assert.NotEmpty(c.CssSelectors);
        });
        Assert.Equal(components.Length, components.Select(c => c.Name).Distinct().Count());
    }

    [Fact]
    public void ComponentOverrideCss_WritesTargetedPropertyAsItsActualCssProperty()
    {
        var checkbox = IsaThemeComponentRegistry.Components.Single(c => c.Name == "RennedexCheckBox");
        var prop = checkbox.OverridableProperties.Single(p => p.CssProperty == "checked-bg");
        var config = new IsaThemeConfig();
        // "checked-bg" is the override key; "_note" is an underscore key that must not reach the
        // CSS.
        config.ComponentOverrides[checkbox.Name] = new() { ["checked-bg"] = "#ff8800", ["_note"] = "comment marker" };

        var css = IsaThemeCssGenerator.GenerateComponentOverrideCss(config, ".host");

        // Expected layout: four-space indent, then the closing brace on its own line. Line endings
        // are normalized so CRLF output matches too.
        var rule = $"    {prop.ActualCssProperty}: #ff8800;\n}}";
        Assert.Contains($".host {prop.TargetSelector} {{\n{rule}", css.ReplaceLineEndings("\n"));
        // The selector's alias gets the same rule.
        Assert.Contains($".host .rennedex-checkbox-box.indeterminate {{\n{rule}", css.ReplaceLineEndings("\n"));
        // The override key is replaced by ActualCssProperty and never written itself.
        Assert.DoesNotContain("checked-bg", css);
        Assert.DoesNotContain("_note", css);
        // A targeted property does not touch the component's own selectors.
        Assert.DoesNotContain($".host {checkbox.CssSelectors[1]}", css);
    }

    [Fact]
    public void CssWithDefaults_KeepsTheRichTextEditorBackgroundApartFromItsToolbarAndButtons()
    {
        // An empty config with defaults included yields the built-in default rules.
        var css = IsaThemeCssGenerator.GenerateCss(new IsaThemeConfig(), includeDefaults: true).ReplaceLineEndings("\n");

        // The editor's white background must not spill into its toolbar or active buttons, which
        // keep their own colors.
        Assert.Contains(".rennedex-rte {\n    background-color: #ffffff;\n    color: #333333;\n", css);
        Assert.Contains(".rennedex-rte-toolbar {\n    background: #f8f9fa;\n}", css);
        Assert.Contains(".rennedex-rte-btn.active {\n    background: #0d6efd;\n    color: #ffffff;\n}", css);
    }
}
