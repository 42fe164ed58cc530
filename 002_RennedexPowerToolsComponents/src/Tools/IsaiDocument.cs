namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Root representation of an entire .isai project file.
/// </summary>
public class IsaiDocument
{
    /// <summary>
    /// Version of the .isai schema (e.g. "1.0").
    /// </summary>
    public string Version { get; set; } = "1.0";

    /// <summary>
    /// Version of the RennedexPowerTools application that created this file.
    /// Used for version compatibility checks.
    /// </summary>
    public string? CreatedWithVersion { get; set; }

    /// <summary>
    /// The canvas default width in pixels.
    /// </summary>
    public double CanvasWidth { get; set; }

    /// <summary>
    /// The canvas default height in pixels.
    /// </summary>
    public double CanvasHeight { get; set; }

    /// <summary>
    /// Core background fill color in hex format (e.g. '#ffffff' or '#00000000').
    /// </summary>
    public string BackgroundColor { get; set; } = "#ffffff";

    /// <summary>
    /// List of bundle core layers.
    /// </summary>
    public List<IsaiLayer> Layers { get; set; } = new List<IsaiLayer>();

    /// <summary>
    /// List of bundle core groups.
    /// </summary>
    public List<IsaiGroup> Groups { get; set; } = new List<IsaiGroup>();

    /// <summary>
    /// Dictionary of loaded raster textures mapping content path to embedded base64 strings.
    /// </summary>
    public Dictionary<string, string> Images { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Dictionary of loaded mask stencil textures mapping content path to embedded base64 string.
    /// </summary>
    public Dictionary<string, string> Masks { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Dictionary of embedded web fonts.
    /// </summary>
    public Dictionary<string, string> WebFonts { get; set; } = new Dictionary<string, string>();
}

/// <summary>
/// Lightweight representation of an effect applied to a layer.
/// </summary>
public class IsaiEffect
{
    /// <summary>
    /// Effect name identifier.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Minimum format version required.
    /// </summary>
    public string MinVersion { get; set; } = "1.0";

    /// <summary>
    /// Key-value dictionary of parameters.
    /// </summary>
    public Dictionary<string, object?> Parameters { get; set; } = new Dictionary<string, object?>();
}

/// <summary>
/// Lightweight representation of a group of layers.
/// </summary>
public class IsaiGroup
{
    /// <summary>
    /// Group identifier.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// Group display name.
    /// </summary>
    public string Name { get; set; } = "Group";

    /// <summary>
    /// Visibility flag.
    /// </summary>
    public bool IsVisible { get; set; } = true;

    /// <summary>
    /// Expanded in UI flag.
    /// </summary>
    public bool IsExpanded { get; set; } = true;
}

/// <summary>
/// Represents a JSON-serialized layer inside an Rennedex PowerTools image editor project file (.isai).
/// </summary>
public class IsaiLayer
{
    /// <summary>
    /// Layer display name.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Layer opacity level.
    /// </summary>
    public double Opacity { get; set; } = 1.0;

    /// <summary>
    /// Visibility flag.
    /// </summary>
    public bool IsVisible { get; set; } = true;

    /// <summary>
    /// Whether layer is locked.
    /// </summary>
    public bool IsLocked { get; set; } = false;

    /// <summary>
    /// Blend mode identifier.
    /// </summary>
    public string BlendMode { get; set; } = "Normal";

    /// <summary>
    /// Specialized or default preset type.
    /// </summary>
    public string PresetType { get; set; } = "None";

    /// <summary>
    /// Time or animation tick for dynamic generators.
    /// </summary>
    public double PresetTime { get; set; } = 0;

    /// <summary>
    /// Whether preset animation is running.
    /// </summary>
    public bool IsAnimating { get; set; } = true;

    /// <summary>
    /// Serialized layer preset options structure.
    /// </summary>
    public Dictionary<string, object?> PresetOptions { get; set; } = new Dictionary<string, object?>();

    /// <summary>
    /// Bundle of editor objects (shapes, clip ovals, text) assigned to this layer.
    /// </summary>
    public List<IsaiObject> Objects { get; set; } = new List<IsaiObject>();

    /// <summary>
    /// Group identifier.
    /// </summary>
    public string? GroupId { get; set; }

    /// <summary>
    /// Whether the layer has a mask.
    /// </summary>
    public bool HasMask { get; set; } = false;

    /// <summary>
    /// Whether layer mask is linked to the layer.
    /// </summary>
    public bool IsMaskLinked { get; set; } = true;

    /// <summary>
    /// Mask image identifier or source.
    /// </summary>
    public string? MaskImageId { get; set; }

    /// <summary>
    /// Mask horizontal offset.
    /// </summary>
    public double MaskOffsetX { get; set; } = 0;

    /// <summary>
    /// Mask vertical offset.
    /// </summary>
    public double MaskOffsetY { get; set; } = 0;

    /// <summary>
    /// Brightness adjustment offset.
    /// </summary>
    public int AdjBrightness { get; set; } = 0;

    /// <summary>
    /// Contrast adjustment multiplier.
    /// </summary>
    public int AdjContrast { get; set; } = 0;

    /// <summary>
    /// Cyan-to-Red color balance offset.
    /// </summary>
    public int AdjCyanRed { get; set; } = 0;

    /// <summary>
    /// Magenta-to-Green color balance offset.
    /// </summary>
    public int AdjMagentaGreen { get; set; } = 0;

    /// <summary>
    /// Yellow-to-Blue color balance offset.
    /// </summary>
    public int AdjYellowBlue { get; set; } = 0;

    /// <summary>
    /// Hue rotation angle in degrees.
    /// </summary>
    public int AdjHue { get; set; } = 0;

    /// <summary>
    /// Saturation adjustment.
    /// </summary>
    public int AdjSaturation { get; set; } = 0;

    /// <summary>
    /// Lightness adjustment.
    /// </summary>
    public int AdjLightness { get; set; } = 0;

    /// <summary>
    /// Invert colors flag.
    /// </summary>
    public bool AdjInvert { get; set; } = false;

    /// <summary>
    /// Grayscale conversion flag.
    /// </summary>
    public bool AdjGrayscale { get; set; } = false;

    /// <summary>
    /// Grayscale method identifier.
    /// </summary>
    public string AdjGrayscaleMethod { get; set; } = "desaturate";

    /// <summary>
    /// RGB curve control points.
    /// </summary>
    public List<CurvePoint>? AdjCurvesRgb { get; set; }

    /// <summary>
    /// Red channel curve control points.
    /// </summary>
    public List<CurvePoint>? AdjCurvesR { get; set; }

    /// <summary>
    /// Green channel curve control points.
    /// </summary>
    public List<CurvePoint>? AdjCurvesG { get; set; }

    /// <summary>
    /// Blue channel curve control points.
    /// </summary>
    public List<CurvePoint>? AdjCurvesB { get; set; }

    /// <summary>
    /// Levels input black value.
    /// </summary>
    public double AdjLevelsInputBlack { get; set; } = 0;

    /// <summary>
    /// Levels input white value.
    /// </summary>
    public double AdjLevelsInputWhite { get; set; } = 255;

    /// <summary>
    /// Levels gamma correction value.
    /// </summary>
    public double AdjLevelsGamma { get; set; } = 1.0;

    /// <summary>
    /// Levels output black value.
    /// </summary>
    public double AdjLevelsOutputBlack { get; set; } = 0;

    /// <summary>
    /// Levels output white value.
    /// </summary>
    public double AdjLevelsOutputWhite { get; set; } = 255;

    /// <summary>
    /// Gaussian blur sigma.
    /// </summary>
    public double AdjGaussianBlur { get; set; } = 0;

    /// <summary>
    /// Motion blur angle.
    /// </summary>
    public double AdjMotionBlurAngle { get; set; } = 0;

    /// <summary>
    /// Motion blur distance.
    /// </summary>
    public double AdjMotionBlurDistance { get; set; } = 0;

    /// <summary>
    /// Simple layer visual effects.
    /// </summary>
    public LayerEffects? LayerEffects { get; set; }

    /// <summary>
    /// Bundled smart filters.
    /// </summary>
    public List<SmartFilter>? SmartFilters { get; set; }

    /// <summary>
    /// Unrecognized third-party or custom extensions.
    /// </summary>
    public List<IsaiEffect> Effects { get; set; } = new List<IsaiEffect>();
}
