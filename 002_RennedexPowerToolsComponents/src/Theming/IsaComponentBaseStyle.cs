using System.Text;
using System.Text.Json.Serialization;

namespace Rennedex.PowerTools.Components.Theming;

/// <summary>
/// Shape and density preset applied to all components on top of the theme colours.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<IsaComponentBaseStyle>))]
public enum IsaComponentBaseStyle
{
    Default,
    Rounded,
    Compact
}

/// <summary>
/// The metrics and typography of each <see cref="IsaComponentBaseStyle"/>.
/// </summary>
public static class IsaComponentBaseStylePresets
{
    public static IsaThemeMetrics GetMetrics(IsaComponentBaseStyle style) => style switch
    {
        IsaComponentBaseStyle.Rounded => new IsaThemeMetrics
        {
            BorderRadius = "0.75rem",
            PaddingY = "0.55rem",
            PaddingX = "1rem",
            ShadowPopup = "0 8px 24px rgba(0, 0, 0, 0.12)",
        },
        IsaComponentBaseStyle.Compact => new IsaThemeMetrics
        {
            BorderRadius = "0.125rem",
            PaddingY = "0.25rem",
            PaddingX = "0.5rem",
            TransitionSpeed = "0.1s",
        },
        _ => new IsaThemeMetrics(),
    };

    public static IsaThemeTypography GetTypography(IsaComponentBaseStyle style) => style switch
    {
        IsaComponentBaseStyle.Compact => new IsaThemeTypography
        {
            FontSizeSm = "0.75rem",
            FontSizeMd = "0.875rem",
            FontSizeLg = "1rem",
        },
        _ => new IsaThemeTypography(),
    };

    /// <summary>
    /// A <c>:root</c> rule setting the style's metric and font-size variables; "" for Default, which
    /// leaves the theme's own values in force.
    /// </summary>
    public static string GenerateCssVariables(IsaComponentBaseStyle style)
    {
        if (style == IsaComponentBaseStyle.Default)
            return "";

        var m = GetMetrics(style);
        var t = GetTypography(style);
        var sb = new StringBuilder(":root {");
        sb.Append($" --isa-border-radius: {m.BorderRadius};");
        sb.Append($" --isa-transition-speed: {m.TransitionSpeed};");
        sb.Append($" --isa-padding-y: {m.PaddingY};");
        sb.Append($" --isa-padding-x: {m.PaddingX};");
        sb.Append($" --isa-shadow-popup: {m.ShadowPopup};");
        sb.Append($" --isa-font-size-sm: {t.FontSizeSm};");
        sb.Append($" --isa-font-size-md: {t.FontSizeMd};");
        sb.Append($" --isa-font-size-lg: {t.FontSizeLg};");
        sb.Append(" }");
        return sb.ToString();
    }
}
