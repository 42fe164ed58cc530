namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// One undoable step on an <see cref="EditorDocument"/>, kept by <see cref="UndoRedoStack"/>.
/// </summary>
public interface IEditorCommand
{
    string Description { get; }
    void Execute(EditorDocument doc);
    void Undo(EditorDocument doc);
}

// ── Objects ─────────────────────────────────────────────────────────────────
// Defaults are the values a loaded .isai object gets when a field is missing.

public class ImageObject : EditorObject
{
    public override string ObjectType => "image";
    /// <summary>Key of the bitmap in the browser's image store.</summary>
    public string ImageId { get; set; } = "";
    public int SourceWidth { get; set; }
    public int SourceHeight { get; set; }
    public CropRect? Crop { get; set; }
    public double Brightness { get; set; }
    public double Contrast { get; set; }
    public double Saturation { get; set; }
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }
}

public class ShapeObject : EditorObject
{
    public override string ObjectType => "shape";
    public ShapeType ShapeType { get; set; } = ShapeType.Rectangle;
    public string? FillColor { get; set; }
    public string StrokeColor { get; set; } = "#000";
    public double StrokeWidth { get; set; } = 2.0;
    public string StrokeAlignment { get; set; } = "center";
    public double CornerRadius { get; set; }
    public string LineDash { get; set; } = "solid";
    public string ArrowStart { get; set; } = "none";
    public string ArrowEnd { get; set; } = "arrow";
    /// <summary>Image drawn inside the shape; the offsets and scale apply only while it is set.</summary>
    public string? FillImageId { get; set; }
    public double FillImageOffsetX { get; set; }
    public double FillImageOffsetY { get; set; }
    public double FillImageScale { get; set; } = 1;
    public int FillImageSourceWidth { get; set; }
    public int FillImageSourceHeight { get; set; }
}

public class TextObject : EditorObject
{
    public override string ObjectType => "text";
    public string Text { get; set; } = "Text";
    public string FontFamily { get; set; } = "sans-serif";
    public double FontSize { get; set; } = 24;
    public string FontWeight { get; set; } = "normal";
    public string FontStyle { get; set; } = "normal";
    public string Color { get; set; } = "#000000";
    public string TextAlign { get; set; } = "left";
    public string? FontUrl { get; set; }
    /// <summary>Id ("N" form) of the <see cref="PathObject"/> the text runs along, if any.</summary>
    public string? AttachedPathId { get; set; }
    public double PathTextOffset { get; set; }
    public bool PathTextReverse { get; set; }
    /// <summary>Shrinks or grows the font so the text fits the object's box.</summary>
    public bool AutoFitText { get; set; }
}

public class PathObject : EditorObject
{
    public override string ObjectType => "path";
    /// <summary>Freehand points; <see cref="BezierNodes"/> take precedence when present.</summary>
    public List<PathPoint> Points { get; set; } = new();
    public List<BezierNode>? BezierNodes { get; set; }
    public string StrokeColor { get; set; } = "#000";
    public double StrokeWidth { get; set; } = 2.0;
    public bool IsClosed { get; set; }
    public string LineCap { get; set; } = "round";
    public string LineJoin { get; set; } = "round";
    /// <summary>Brush hardness, 0–100.</summary>
    public int Hardness { get; set; } = 100;
    public string FalloffCurve { get; set; } = "linear";
}

public class WebComponentObject : EditorObject
{
    public override string ObjectType => "webcomponent";
    public WebComponentType ComponentType { get; set; } = WebComponentType.TextField;
    public string Label { get; set; } = "";
    public string Placeholder { get; set; } = "";
    public string Value { get; set; } = "";
    public string BackgroundColor { get; set; } = "#ffffff";
    public string BorderColor { get; set; } = "#cccccc";
    public string TextColor { get; set; } = "#333333";
    public string AccentColor { get; set; } = "#3b82f6";
    public double BorderWidth { get; set; } = 1.0;
    public double BorderRadius { get; set; } = 4.0;
    public string BorderStyle { get; set; } = "solid";
    public double FontSize { get; set; } = 14.0;
    /// <summary>0–100, for progress bars and sliders.</summary>
    public double Progress { get; set; } = 50.0;
    public bool IsChecked { get; set; }
    public List<string> Options { get; set; } = new();
    public int SelectedIndex { get; set; }
}

/// <summary>The visual properties copied and pasted between web components.</summary>
public record WebComponentStyle(string BackgroundColor, string BorderColor, string TextColor, string AccentColor,
    double BorderWidth, double BorderRadius, string BorderStyle, double FontSize);

public record EditorObjectBounds(double X, double Y, double Width, double Height, double Rotation);

// ── Geometry ────────────────────────────────────────────────────────────────

public record PathPoint(double X, double Y);

/// <summary>Anchor of a Bezier path; a null control point means a straight segment on that side.</summary>
public class BezierNode
{
    public double X { get; set; }
    public double Y { get; set; }
    public double? Cp1X { get; set; }
    public double? Cp1Y { get; set; }
    public double? Cp2X { get; set; }
    public double? Cp2Y { get; set; }
    public bool IsSmooth { get; set; }
}

/// <summary>Point of a tone curve, both axes 0–255.</summary>
public class CurvePoint
{
    public double X { get; set; }
    public double Y { get; set; }
}

/// <summary>Part of the source image that is shown, in source pixels.</summary>
public class CropRect
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

// ── Document structure ──────────────────────────────────────────────────────

public class EditorLayerGroup
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Group";
    public bool IsVisible { get; set; } = true;
    public bool IsExpanded { get; set; } = true;
}

public class EditorGuide
{
    public bool IsHorizontal { get; set; }
    /// <summary>Canvas coordinate of the guide: Y for a horizontal guide, X for a vertical one.</summary>
    public double Position { get; set; }
    public string Color { get; set; } = "#00bcd4";
}

// ── Layer effects and filters ───────────────────────────────────────────────

public class LayerEffects
{
    public DropShadowEffect? DropShadow { get; set; }
    public OuterGlowEffect? OuterGlow { get; set; }
    public InnerGlowEffect? InnerGlow { get; set; }
    public StrokeEffect? Stroke { get; set; }
    public BevelEffect? Bevel { get; set; }

    public bool HasAnyEnabled =>
        DropShadow?.Enabled == true || OuterGlow?.Enabled == true || InnerGlow?.Enabled == true
        || Stroke?.Enabled == true || Bevel?.Enabled == true;
}

public class DropShadowEffect
{
    public bool Enabled { get; set; }
    public string Color { get; set; } = "#000000";
    public double OffsetX { get; set; } = 5;
    public double OffsetY { get; set; } = 5;
    public double Blur { get; set; } = 10;
    public double Spread { get; set; }
}

public class OuterGlowEffect
{
    public bool Enabled { get; set; }
    public string Color { get; set; } = "#ffffff";
    public double Size { get; set; } = 10;
    /// <summary>Fraction 0–1.</summary>
    public double Opacity { get; set; } = 0.75;
}

public class InnerGlowEffect
{
    public bool Enabled { get; set; }
    public string Color { get; set; } = "#ffffff";
    public double Size { get; set; } = 10;
    /// <summary>Fraction 0–1.</summary>
    public double Opacity { get; set; } = 0.75;
}

public class StrokeEffect
{
    public bool Enabled { get; set; }
    public string Color { get; set; } = "#000000";
    public double Width { get; set; } = 2;
    /// <summary>"outside", "inside" or "center".</summary>
    public string Position { get; set; } = "outside";
}

public class BevelEffect
{
    public bool Enabled { get; set; }
    public double Depth { get; set; } = 3;
    public double Angle { get; set; } = 135;
    public double Softness { get; set; } = 2;
    public string HighlightColor { get; set; } = "#ffffff";
    public string ShadowColor { get; set; } = "#000000";
}

/// <summary>
/// Non-destructive filter on a layer. Each Type keeps its value under the key AddSmartFilter sets:
/// "radius" (GaussianBlur), "amount" (Sharpen, Noise), "intensity" (Sepia), "strength" (Vignette).
/// </summary>
public class SmartFilter
{
    public string Type { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public Dictionary<string, object> Parameters { get; set; } = new();
    public double Opacity { get; set; } = 1.0;
    public string BlendMode { get; set; } = "normal";
}

// ── Tool settings and browser results ───────────────────────────────────────

public class BrushPreset
{
    public string Name { get; set; } = "";
    public BrushType Type { get; set; }
    public double Size { get; set; }
    public int Hardness { get; set; } = 100;
    public string FalloffCurve { get; set; } = "linear";
}

public class ColorSwatch
{
    public string? Name { get; set; }
    public string Color { get; set; } = "#000000";
}

/// <summary>What rennedexImageEditor.js loadGoogleFont returns.</summary>
public class FontLoadResult
{
    public bool Success { get; set; }
    public string? Url { get; set; }
}

/// <summary>What rennedexImageEditor.js applyEraserToLayer returns: the erased layer as one new image.</summary>
public class EraserResult
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public string ImageId { get; set; } = "";
}
