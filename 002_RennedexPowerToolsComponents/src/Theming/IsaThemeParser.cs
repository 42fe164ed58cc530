using System.Text;
using System.Text.Json;

namespace Rennedex.PowerTools.Components.Theming;

/// <summary>
/// The file formats a theme can be loaded from.
/// </summary>
public enum IsaThemeFormat
{
    /// <summary>A serialised <see cref="IsaThemeConfig"/> (<c>*.theme.json</c>).</summary>
    Json,
    /// <summary>A stylesheet with <c>--isa-*</c> variables, as written by <see cref="IsaThemeCssGenerator.GenerateCss"/>.</summary>
    Css,
    /// <summary>A Bootstrap <c>_variables.scss</c> file.</summary>
    BootstrapScss,
    /// <summary>A <c>tailwind.config.js</c> file.</summary>
    TailwindConfig
}

/// <summary>
/// Turns theme file content into an <see cref="IsaThemeConfig"/>.
/// </summary>
public static class IsaThemeParser
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Parses <paramref name="data"/> in <paramref name="format"/>, or, when no format is given, in
    /// the format named by the file extension in <paramref name="hint"/> or recognised from the
    /// content. Returns null when the format cannot be recognised.
    /// </summary>
    public static IsaThemeConfig? Parse(byte[] data, string? hint, IsaThemeFormat? format)
    {
        var text = Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
        return (format ?? DetectFormat(text, hint)) switch
        {
            IsaThemeFormat.Json => JsonSerializer.Deserialize<IsaThemeConfig>(text, JsonOptions),
            IsaThemeFormat.Css => ParseCss(text),
            IsaThemeFormat.BootstrapScss => IsaThemeCssGenerator.ParseBootstrapScss(text),
            IsaThemeFormat.TailwindConfig => IsaThemeCssGenerator.ParseTailwindConfig(text),
            _ => null,
        };
    }

    private static IsaThemeConfig ParseCss(string css)
    {
        var config = IsaThemeCssGenerator.ParseCssToConfig(css);
        config.ComponentOverrides = IsaThemeCssGenerator.ParseComponentOverrides(css);
        return config;
    }

    private static IsaThemeFormat? DetectFormat(string text, string? hint)
    {
        // The hint may be a URL with a query string; only its path counts.
        var name = (hint ?? "").Split('?', '#')[0].ToLowerInvariant();
        if (name.EndsWith(".json")) return IsaThemeFormat.Json;
        if (name.EndsWith(".scss")) return IsaThemeFormat.BootstrapScss;
        if (name.EndsWith(".css")) return IsaThemeFormat.Css;
        if (name.Contains("tailwind") || name.EndsWith(".js") || name.EndsWith(".cjs") || name.EndsWith(".mjs") || name.EndsWith(".ts"))
            return IsaThemeFormat.TailwindConfig;

        var trimmed = text.TrimStart();
        if (trimmed.StartsWith('{')) return IsaThemeFormat.Json;
        if (text.Contains("--isa-")) return IsaThemeFormat.Css;
        if (text.Contains("module.exports") || text.Contains("export default")) return IsaThemeFormat.TailwindConfig;
        if (trimmed.StartsWith('$') || text.Contains("\n$")) return IsaThemeFormat.BootstrapScss;
        return null;
    }
}
