using System.Text;
using System.Text.Json;
using Rennedex.PowerTools.Components.Theming;

namespace Rennedex.PowerTools.Tests.Theming;

public sealed class ThemeParsingTests
{
    private static readonly JsonSerializerOptions Camel = new(JsonSerializerDefaults.Web);

    private static string Json(object value) => JsonSerializer.Serialize(value, Camel);

    private static IsaThemeConfig? Parse(string text, string? hint, IsaThemeFormat? format = null)
        => IsaThemeParser.Parse(Encoding.UTF8.GetBytes(text), hint, format);

    // Every colour, metric and font value differs from its default and from the others.
    private static IsaThemeConfig DistinctTheme()
    {
        var config = new IsaThemeConfig { ThemeName = "Round Trip", Framework = IsaCssFramework.Bootstrap };
        var i = 0;
        foreach (object part in new object[] { config.Colors, config.Metrics, config.Typography })
            foreach (var p in part.GetType().GetProperties())
                p.SetValue(part, $"#{++i:x6}");
        config.Colors.FocusShadow = "rgba(1,2,3,0.4)";
        config.Metrics.ShadowPopup = "0 2px 6px rgba(0, 0, 0, 0.3)";
        config.Typography.FontFamily = "'Fira Sans', Arial, sans-serif";
        config.ComponentOverrides["RennedexCheckBox"] = new()
        {
            ["border-radius"] = "6px",  // written on each of the component's own selectors
            ["checked-bg"] = "#ff8800", // written as background-color on .checked and its .indeterminate alias
        };
        return config;
    }

    [Fact]
    public void GeneratedCss_ParsesBackToTheSameTheme()
    {
        var config = DistinctTheme();

        var css = IsaThemeCssGenerator.GenerateCss(config, ":root");
        var parsed = IsaThemeParser.Parse(Encoding.UTF8.GetBytes(css), "x.theme.css", null);

        Assert.NotNull(parsed);
        Assert.Equal(Json(config.Colors), Json(parsed.Colors));
        Assert.Equal(Json(config.Metrics), Json(parsed.Metrics));
        Assert.Equal(Json(config.Typography), Json(parsed.Typography));
        Assert.Equal(IsaCssFramework.Bootstrap, parsed.Framework);
        Assert.Equal(Json(config.ComponentOverrides), Json(parsed.ComponentOverrides));
    }

    [Fact]
    public void JsonThemeFile_WithBom_RestoresTheWholeConfig()
    {
        var config = DistinctTheme();
        config.ComponentBaseStyle = IsaComponentBaseStyle.Compact;
        var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(Json(config))).ToArray();

        var parsed = IsaThemeParser.Parse(bytes, "x.theme.json", null);

        Assert.Equal(Json(config), Json(parsed!));
    }

    [Fact]
    public void HandWrittenPartialJson_ReadsEnumNamesAndKeepsDefaultsForMissingMembers()
    {
        const string json = """
            {
              "themeName": "Partial",
              "framework": "Tailwind",
              "componentBaseStyle": "Rounded",
              "colors": { "primary": "#112233" }
            }
            """;

        var parsed = Parse(json, "brand.theme.json");

        Assert.NotNull(parsed);
        Assert.Equal("Partial", parsed.ThemeName);
        Assert.Equal(IsaCssFramework.Tailwind, parsed.Framework);
        Assert.Equal(IsaComponentBaseStyle.Rounded, parsed.ComponentBaseStyle);
        Assert.Equal("#112233", parsed.Colors.Primary);
        Assert.Equal(new IsaThemeColors().Secondary, parsed.Colors.Secondary);
        Assert.Equal(Json(new IsaThemeMetrics()), Json(parsed.Metrics));
        Assert.Equal(Json(new IsaThemeTypography()), Json(parsed.Typography));
        Assert.Empty(parsed.ComponentOverrides);
    }

    // Each content is written so that the format must come from the step named in the comment; the
    // primary colour and the framework show which reader ran. The scss and tailwind files refer to
    // --isa- variables, which would make content detection read them as CSS.
    [Theory]
    // hint extension, after dropping the URL query string
    [InlineData("https://cdn.example.com/brand/_variables.scss?v=3", "$primary: #a4a4a4;\n$link-color: var(--isa-color-primary);", null, IsaCssFramework.Bootstrap, "#a4a4a4")]
    // hint file name
    [InlineData("tailwind.config.js", "module.exports = { theme: { colors: { primary: '#a3a3a3', accent: 'var(--isa-color-info)' } } };", null, IsaCssFramework.Tailwind, "#a3a3a3")]
    // content: JSON object
    [InlineData(null, "{ \"colors\": { \"primary\": \"#a1a1a1\" } }", null, IsaCssFramework.None, "#a1a1a1")]
    // content: --isa- variables, unknown extension
    [InlineData("upload.txt", ":root { --isa-color-primary: #a2a2a2; }", null, IsaCssFramework.None, "#a2a2a2")]
    // content: module.exports
    [InlineData(null, "module.exports = { theme: { extend: { colors: { primary: '#a3a3a3' } } } };", null, IsaCssFramework.Tailwind, "#a3a3a3")]
    // content: SCSS variable on a later line
    [InlineData(null, "// brand\n$primary: #a4a4a4;", null, IsaCssFramework.Bootstrap, "#a4a4a4")]
    // unrecognised content
    [InlineData(null, "just some notes", null, null, null)]
    // an explicit format wins over a misleading hint
    [InlineData("brand.json", "$primary: #a4a4a4;", IsaThemeFormat.BootstrapScss, IsaCssFramework.Bootstrap, "#a4a4a4")]
    public void Parse_PicksTheReader_FromFormatHintOrContent(
        string? hint, string content, IsaThemeFormat? format, IsaCssFramework? framework, string? primary)
    {
        var parsed = Parse(content, hint, format);

        Assert.Equal(framework, parsed?.Framework);
        Assert.Equal(primary, parsed?.Colors.Primary);
    }

    [Fact]
    public void BootstrapScss_MapsVariables_AndDerivesStateColours()
    {
        const string scss = """
            $primary: #6f42c1 !default;
            $body-bg: #212529;
            $border-radius: .5rem;
            $font-family-base: "Inter", sans-serif;
            """;

        var c = IsaThemeCssGenerator.ParseBootstrapScss(scss);

        Assert.Equal(IsaCssFramework.Bootstrap, c.Framework);
        Assert.Equal("#6f42c1", c.Colors.Primary);
        Assert.Equal(("#212529", "#212529"), (c.Colors.Background, c.Colors.BodyBg));
        Assert.Equal(".5rem", c.Metrics.BorderRadius);
        Assert.Equal("\"Inter\", sans-serif", c.Typography.FontFamily);
        // Derived from primary (111, 66, 193): darkened 10% -> (100, 59, 174).
        Assert.Equal("#643bae", c.Colors.PrimaryHover);
        Assert.Equal("rgba(111,66,193,0.25)", c.Colors.FocusShadow);
        // #212529 is dark, so the hover colour is lightened 5%: (33, 37, 41) -> (44, 48, 52).
        Assert.Equal("#2c3034", c.Colors.HoverBg);
        // 15% primary over the background: (45, 41, 64).
        Assert.Equal("#2d2940", c.Colors.SelectedBg);
    }

    [Fact]
    public void TailwindConfig_MapsNamedAndPaletteColours()
    {
        const string js = """
            module.exports = {
              theme: { extend: { colors: {
                primary: '#7c3aed',
                'red-500': '#ef4444',
                'emerald-500': '#10b981',
                'gray-900': '#111827',
                white: '#fefefe',
              } } },
            };
            """;

        var c = IsaThemeCssGenerator.ParseTailwindConfig(js);

        Assert.Equal(IsaCssFramework.Tailwind, c.Framework);
        Assert.Equal("#7c3aed", c.Colors.Primary);  // logical name
        Assert.Equal("#ef4444", c.Colors.Danger);   // palette fallback
        Assert.Equal("#10b981", c.Colors.Success);  // second palette fallback
        Assert.Equal("#111827", c.Colors.BodyColor); // gray-900 -> text, copied to body
        Assert.Equal("#fefefe", c.Colors.BodyBg);    // white -> background, copied to body
        Assert.Equal(new IsaThemeColors().Secondary, c.Colors.Secondary);

        // Tailwind v4 declares its palette as CSS variables in @theme.
        var v4 = IsaThemeCssGenerator.ParseTailwindConfig("@theme { --color-blue-500: #3b82f6; --color-sky-500: #0ea5e9; }");
        Assert.Equal("#3b82f6", v4.Colors.Primary);
        Assert.Equal("#0ea5e9", v4.Colors.Info);
    }
}
