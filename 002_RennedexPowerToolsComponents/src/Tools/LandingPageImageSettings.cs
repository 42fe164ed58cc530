using System.Linq;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Shared by ColumnImage sections and image-carrying sub-components, each holding one instance per
/// field key.
/// </summary>
public class LandingPageImageSettings
{
    // Accessibility text shown in place of the image when the browser cannot
    // load it, and read by screen readers (alt attribute)
    public string AltText { get; set; } = "";

    // "contain" (default) or "stretch"  maps to CSS object-fit, applied when
    // the image is rendered in advanced / free-resize mode (image fits a user-resized box)
    public string ObjectFit { get; set; } = "contain";

    // None / AnimateColor / ColorPulse / AnimateColor + Pulse: canvas VisualArr colors
    public string Effect { get; set; } = "None";
    /// <summary>
    /// A CSS color string, alpha included, e.g. 0.3 opacity white.
    /// </summary>
    public string EffectColor { get; set; } = "rgba(255,255,255,0.3)";
    public double EffectSpeed { get; set; } = 3;
    public int EffectSpread { get; set; } = 120;
    public int EffectQuality { get; set; } = 70;
    // Pulse: 0-100 (100 = max stroke/scale/zoom swing)
    public int EffectStrength { get; set; } = 50;
    // Pulse: 200 = 2.00x amplifier
    public int EffectZoom { get; set; } = 100;

    // VaporWave: visibility (0.00-1.00) + orientation (degrees, 0-359, 0 = straight up)
    public double EffectTransparency { get; set; } = 0;
    public int EffectAngle { get; set; } = 0;

    // Raw bytes of the custom image distilled with Rennedex.Mind.IsaiDistill
    // when the editor applies an external image (server or NN-direct paths
    // both produce the same shape). Wrapped as .isai in BPT and shipped
    // alongside the overlay PNG so standalone playback uses the visually-
    // identical VisualArr path instead of either CPU-collapsing escapes or
    // lossy Brotli. Null when distillation failed or the image is procedural.
    public byte[]? IsaiSource { get; set; }

    /// <summary>
    /// IsaiSource is copied with ToArray, so the clone owns its own byte buffer and a null source
    /// stays null. New properties must be added here too, or a clone falls back to their defaults.
    /// </summary>
    public LandingPageImageSettings Clone() => new()
    {
        AltText = AltText,
        ObjectFit = ObjectFit,
        Effect = Effect,
        EffectColor = EffectColor,
        EffectSpeed = EffectSpeed,
        EffectSpread = EffectSpread,
        EffectQuality = EffectQuality,
        EffectTransparency = EffectTransparency,
        EffectAngle = EffectAngle,
        EffectStrength = EffectStrength,
        EffectZoom = EffectZoom,
        IsaiSource = IsaiSource?.ToArray()
    };
}
