using System.Text.Json.Serialization;

namespace Rennedex.PowerTools.Components.Theming;

/// <summary>
/// The CSS framework a theme is exported for. The name is written into generated files and read
/// back by a one-word pattern, so names stay single words.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<IsaCssFramework>))]
public enum IsaCssFramework
{
    None,
    Bootstrap,
    Tailwind
}

/// <summary>
/// A complete theme: colours, metrics, typography, per-component overrides and base style.
/// Serialised as the <c>*.theme.json</c> format.
/// </summary>
public class IsaThemeConfig
{
    public string ThemeName { get; set; } = "Custom";
    public IsaCssFramework Framework { get; set; }
    public IsaThemeColors Colors { get; set; } = new();
    public IsaThemeMetrics Metrics { get; set; } = new();
    public IsaThemeTypography Typography { get; set; } = new();

    /// <summary>Component name → (override property → CSS value).</summary>
    public Dictionary<string, Dictionary<string, string>> ComponentOverrides { get; set; } = new();

    public IsaComponentBaseStyle ComponentBaseStyle { get; set; }
}

/// <summary>
/// Theme colours; the defaults are the light palette.
/// </summary>
public class IsaThemeColors
{
    public string Primary { get; set; } = "#0d6efd";
    public string Secondary { get; set; } = "#6c757d";
    public string Success { get; set; } = "#198754";
    public string Danger { get; set; } = "#dc3545";
    public string Warning { get; set; } = "#ffc107";
    public string Info { get; set; } = "#0dcaf0";
    public string TextColor { get; set; } = "#212529";
    public string TextMuted { get; set; } = "#6c757d";
    public string Background { get; set; } = "#ffffff";
    public string Border { get; set; } = "#dee2e6";
    public string BorderFocus { get; set; } = "#86b7fe";
    public string DisabledBg { get; set; } = "#e9ecef";
    public string TrackBg { get; set; } = "#dee2e6";
    public string BodyBg { get; set; } = "#ffffff";
    public string BodyColor { get; set; } = "#212529";
    public string FocusShadow { get; set; } = "rgba(13,110,253,0.25)";
    public string HoverBg { get; set; } = "#e9ecef";
    public string SelectedBg { get; set; } = "#e2e6ea";
    public string ActiveBg { get; set; } = "#d3d7db";
    public string PrimaryHover { get; set; } = "#0b5ed7";
    public string BgLight { get; set; } = "#f8f9fa";
    public string DangerBg { get; set; } = "#f8d7da";
    public string DisabledText { get; set; } = "#6c757d";
}

/// <summary>
/// Sizes, spacing and motion of a theme.
/// </summary>
public class IsaThemeMetrics
{
    public string BorderRadius { get; set; } = "0.25rem";
    public string BorderRadiusPill { get; set; } = "50rem";
    public string TransitionSpeed { get; set; } = "0.15s";
    public string FocusRingWidth { get; set; } = "0.25rem";
    public string PaddingY { get; set; } = "0.5rem";
    public string PaddingX { get; set; } = "0.75rem";
    public string ShadowPopup { get; set; } = "0 4px 8px rgba(0, 0, 0, 0.1)";
}

/// <summary>
/// Fonts of a theme.
/// </summary>
public class IsaThemeTypography
{
    public string FontFamily { get; set; } = "system-ui, -apple-system, 'Segoe UI', Roboto, sans-serif";
    public string FontSizeSm { get; set; } = "0.875rem";
    public string FontSizeMd { get; set; } = "1rem";
    public string FontSizeLg { get; set; } = "1.25rem";
    public string FontWeightNormal { get; set; } = "400";
    public string FontWeightBold { get; set; } = "600";
}
