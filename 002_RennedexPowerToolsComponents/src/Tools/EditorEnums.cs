namespace Rennedex.PowerTools.Components.Tools;

/// <summary>How a layer is composited onto the layers below; the renderer maps each to a canvas composite operation.</summary>
public enum BlendMode { Normal, Multiply, Screen, Overlay, Darken, Lighten, ColorDodge, ColorBurn, SoftLight, HardLight, Difference, Exclusion }

/// <summary>Generator behind a preset layer; None is a regular layer.</summary>
public enum PresetLayerType { None, Background, WaterRipple, SeaWater, Rain, Particle, Wind }

public enum EditorTool
{
    Select, Pan, Lasso, PolygonalLasso, Marquee, MagicWand, Crop, Pencil, Eraser, PaintBucket, EyeDropper, CloneStamp,
    Spray, Text, Pen, Calligraphy, Rectangle, Ellipse, Triangle, Line, Arrow, Gradient, WebComponent, ColorPicker
}

public enum ShapeType { Rectangle, Ellipse, Triangle, Line, Arrow, Diamond }

/// <summary>Canvas-drawn mock-up of a library control.</summary>
public enum WebComponentType
{
    Checkbox, Input, Textarea, Slider, Switch, Tab, DateSelector, TimeSelector, DateRangeSelector, Dropdown,
    DateTimeSelector, Icon, Map, ProgressBar, ColorSelector, Upload, Image, Chip, TextField
}

public enum ExportFormat { Png, Jpeg, WebP, Svg }

/// <summary>ReturnBytes downloads the saved file; ReturnAsCallbackEvent raises OnSave with its bytes.</summary>
public enum SaveBehaviour { ReturnBytes, ReturnAsCallbackEvent }

public enum EditorHostMode { Standalone, EmbeddedHost }

public enum EditorMode { PhotoEditor, BannerEditor, FreeCanvas }

public enum AlignmentType { Left, CenterH, Right, Top, CenterV, Bottom }

public enum DistributionType { Horizontal, Vertical }

public enum BooleanOperation { Union, Difference, Intersection, Exclusion }

public enum LiquifyBrushMode { Push }

public enum BrushType { HardRound, SoftRound, Airbrush, Flat, Charcoal }

/// <summary>Which layers the AI assistant receives as vision context.</summary>
public enum AiLayerContextMode { All, SelectedOnly, EachSeparately, LinkedComponent }

/// <summary>Where an AI reply goes: a new layer, or into the selected object.</summary>
public enum AiResultTargetMode { NewLayer, MergeIntoSelected }

public enum BannerCategory { Social, Newspaper, Web, Custom }

/// <summary>PresetOnly adds the host's banner formats to the built-in presets; ReplaceDefaults offers only the host's.</summary>
public enum BannerFormatsMode { PresetOnly, ReplaceDefaults }
