namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Represents a single layer in an editor document.
/// Each layer holds a collection of vector objects and rendering properties.
/// </summary>
public class EditorLayer
{
    /// <summary>
    /// Unique layer identifier.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Display name shown in the layers panel.
    /// </summary>
    public string Name { get; set; } = "Layer";

    /// <summary>
    /// Opacity of the entire layer (0.0–1.0), applied during rendering.
    /// </summary>
    public double Opacity { get; set; } = 1.0;

    /// <summary>
    /// Whether the layer is visible on the canvas.
    /// </summary>
    public bool IsVisible { get; set; } = true;

    /// <summary>
    /// Whether the layer is locked against editing.
    /// </summary>
    public bool IsLocked { get; set; } = false;

    /// <summary>
    /// Blend mode used when compositing this layer onto the layers below.
    /// </summary>
    public BlendMode BlendMode { get; set; }

    /// <summary>
    /// Preset generator type of this layer, or None for a regular layer.
    /// </summary>
    public PresetLayerType PresetType { get; set; } = PresetLayerType.None;

    /// <summary>
    /// Time value used by time based preset effects.
    /// </summary>
    public double PresetTime { get; set; } = 0;

    /// <summary>
    /// Flag that whether the preset is animating or not
    /// </summary>
    public bool IsAnimating { get; set; } = true;

    /// <summary>
    /// Custom options object for the preset.
    /// </summary>
    public Dictionary<string, object?> PresetOptions { get; set; } = [];

    /// <summary>
    /// Identifier of the group this layer belongs to, if any.
    /// </summary>
    public Guid? GroupId { get; set; }

    /// <summary>
    /// Master flag to enable or disable all image adjustments.
    /// </summary>
    public bool AdjustmentsEnabled { get; set; } = true;

    /// <summary>
    /// Brightness adjustment offset in the range [-150, 150] where 0 is normal.
    /// </summary>
    public int AdjBrightness { get; set; } = 0;

    /// <summary>
    /// Contrast adjustment multiplier in the range [-100, 100] where 0 is normal.
    /// </summary>
    public int AdjContrast { get; set; } = 0;

    /// <summary>
    /// Cyan-to-Red color balance offset in the range [-100, 100].
    /// </summary>
    public int AdjCyanRed { get; set; } = 0;

    /// <summary>
    /// Magenta-to-Green color balance offset in the range [-100, 100].
    /// </summary>
    public int AdjMagentaGreen { get; set; } = 0;

    /// <summary>
    /// Yellow-to-Blue color balance offset in the range [-100, 100].
    /// </summary>
    public int AdjYellowBlue { get; set; } = 0;

    /// <summary>
    /// Hue rotation angle in degrees in the range [-180, 180].
    /// </summary>
    public int AdjHue { get; set; } = 0;

    /// <summary>
    /// Saturation adjustment in the range [-100, 100] where 0 is normal.
    /// </summary>
    public int AdjSaturation { get; set; } = 0;

    /// <summary>
    /// Lightness adjustment in the range [-100, 100] where 0 is normal.
    /// </summary>
    public int AdjLightness { get; set; } = 0;

    /// <summary>
    /// Inverts all colors in the layer.
    /// </summary>
    public bool AdjInvert { get; set; } = false;

    /// <summary>
    /// Converts the layer to grayscale.
    /// </summary>
    public bool AdjGrayscale { get; set; } = false;

    /// <summary>
    /// Grayscale conversion method: 'average', 'luminosity', or 'desaturate'.
    /// </summary>
    public string AdjGrayscaleMethod { get; set; } = "desaturate";

    /// <summary>
    /// List of RGB (master tone) curve points.
    /// </summary>
    public List<CurvePoint>? AdjCurvesRgb { get; set; }

    /// <summary>
    /// List of Red channel curve points.
    /// </summary>
    public List<CurvePoint>? AdjCurvesR { get; set; }

    /// <summary>
    /// List of Green channel curve points.
    /// </summary>
    public List<CurvePoint>? AdjCurvesG { get; set; }

    /// <summary>
    /// List of Blue channel curve points.
    /// </summary>
    public List<CurvePoint>? AdjCurvesB { get; set; }

    /// <summary>
    /// Input black point offset for levels adjustment in [0, 255].
    /// </summary>
    public double AdjLevelsInputBlack { get; set; } = 0;

    /// <summary>
    /// Input white point for levels adjustment in [0, 255].
    /// </summary>
    public double AdjLevelsInputWhite { get; set; } = 255;

    /// <summary>
    /// Gamma correction value for the levels adjustment.
    /// </summary>
    public double AdjLevelsGamma { get; set; } = 1.0;

    /// <summary>
    /// Output black point for levels adjustment in [0, 255].
    /// </summary>
    public double AdjLevelsOutputBlack { get; set; } = 0;

    /// <summary>
    /// Output white point for levels adjustment in [0, 255].
    /// </summary>
    public double AdjLevelsOutputWhite { get; set; } = 255;

    /// <summary>
    /// Gaussian blur radius in pixels, 0 means no blur.
    /// </summary>
    public double AdjGaussianBlur { get; set; } = 0;

    /// <summary>
    /// Motion blur angle in degrees.
    /// </summary>
    public double AdjMotionBlurAngle { get; set; } = 0;

    /// <summary>
    /// Motion blur distance in pixels, 0 means no blur.
    /// </summary>
    public double AdjMotionBlurDistance { get; set; } = 0;

    /// <summary>
    /// Computed property that determines if any raster adjustments are active.
    /// </summary>
    public bool HasAdjustments =>
           AdjBrightness != 0
        || AdjContrast != 0
        || AdjCyanRed != 0
        || AdjMagentaGreen != 0
        || AdjYellowBlue != 0
        || AdjHue != 0
        || AdjSaturation != 0
        || AdjLightness != 0
        || AdjInvert
        || AdjGrayscale
        || AdjCurvesRgb != null
        || AdjCurvesR != null
        || AdjCurvesG != null
        || AdjCurvesB != null
        || AdjLevelsInputBlack != 0
        || AdjLevelsInputWhite != 255
        || Math.Abs(AdjLevelsGamma - 1.0) > 0.001
        || AdjLevelsOutputBlack != 0
        || AdjLevelsOutputWhite != 255
        || AdjGaussianBlur > 0
        || AdjMotionBlurDistance > 0;

    /// <summary>
    /// Whether the layer has a mask.
    /// </summary>
    public bool HasMask { get; set; }

    /// <summary>
    /// Whether layer mask is visible in canvas preview.
    /// </summary>
    public bool IsMaskVisible { get; set; } = true;

    /// <summary>
    /// Whether mask enabled active filtering of layer transparency.
    /// </summary>
    public bool IsMaskActive { get; set; }

    /// <summary>
    /// Whether layer mask is linked to the layer or independent.
    /// </summary>
    public bool IsMaskLinked { get; set; } = true;

    /// <summary>
    /// Identifier or URL string of the mask stencil image asset.
    /// </summary>
    public string? MaskImageId { get; set; }

    /// <summary>
    /// Horizontal mask offset displacement in canvas pixels.
    /// </summary>
    public double MaskOffsetX { get; set; } = 0;

    /// <summary>
    /// Vertical mask offset displacement in canvas pixels.
    /// </summary>
    public double MaskOffsetY { get; set; } = 0;

    /// <summary>
    /// Computed property that returns true for any preset layer (PresetType other than None).
    /// </summary>
    public bool IsPreset => PresetType != PresetLayerType.None;

    /// <summary>
    /// Computed property that returns true for background generator layers.
    /// </summary>
    public bool IsBackground => PresetType == PresetLayerType.Background;

    /// <summary>
    /// True for effect layers that render animations overlaying lower layers
    /// (Particle / Wind / Rain). These layers' IsAnimating flag
    /// controls whether their frames advance each playback tick.
    /// </summary>
    public bool IsAnimationEffect => PresetType is PresetLayerType.Particle
                                              or PresetLayerType.Wind
                                              or PresetLayerType.Rain;

    /// <summary>
    /// True for generator layers whose output changes with
    /// <see cref="PresetTime"/>: background layers and the wind and rain effects.
    /// </summary>
    public bool IsTimeBased => PresetType == PresetLayerType.Background
                            || PresetType == PresetLayerType.Wind
                            || PresetType == PresetLayerType.Rain;

    /// <summary>
    /// List of vector objects owned by this layer.
    /// </summary>
    public List<EditorObject> Objects { get; set; } = new List<EditorObject>();

    /// <summary>
    /// Base64 or URL representation of the layer's mask thumbnail.
    /// </summary>
    public string? MaskThumbnailDataUrl { get; set; }

    /// <summary>
    /// List of non-destructive smart layer filters.
    /// </summary>
    public List<SmartFilter> SmartFilters { get; set; } = [];

    /// <summary>
    /// Unknown or future effect objects parsed from ISAI content containers.
    /// </summary>
    public List<IsaiEffect> UnknownEffects { get; set; } = [];

    /// <summary>
    /// Base64 or URL representation of the layer's thumbnail.
    /// </summary>
    public string? ThumbnailDataUrl { get; set; }

    /// <summary>
    /// Layer effects applied to this layer.
    /// </summary>
    public LayerEffects? Effects { get; set; }
}
