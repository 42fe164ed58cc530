using System;
using System.Collections.Generic;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Serializable representation of an editor object (path, shape, text, image).
/// Used for .isai file format with single-source-of-truth serialization.
///
/// This is the canonical serialization format for design objects.
/// Both Admin and Services use this class for .isai file loading/saving.
/// </summary>
public class IsaiObject
{
    // ── Common properties ──────────────────────────────────────

    public string Type { get; set; } = "";
    /// <summary>
    /// The object's id in "N" form, so references to it (a text's AttachedPathId) survive a save
    /// and load. Files without it give the object a new id.
    /// </summary>
    public string? Id { get; set; }
    /// <summary>
    /// Position, size and rotation are plain doubles, not nullable, so every object carries them
    /// and a missing value reads back as 0.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
    /// <summary>Horizontal shear in radians (Illustrator-style shear tool). Applied after rotation.</summary>
    public double SkewX { get; set; }
    /// <summary>Vertical shear in radians. Applied after rotation.</summary>
    public double SkewY { get; set; }
    /// <summary>
    /// Defaults to 1.0 rather than the double default of 0, so an object built or deserialized
    /// without Opacity stays fully visible.
    /// </summary>
    public double Opacity { get; set; } = 1.0;
    public bool IsLocked { get; set; }
    /// <summary>
    /// Defaults to 0, and nothing here keeps ZOrder unique, so several objects can share a value.
    /// </summary>
    public int ZOrder { get; set; }

    // ── Shape-specific properties ──────────────────────────────

    /// <summary>Shape type: "rect", "ellipse", "triangle", "star", "polygon", "arrow"</summary>
    public string? ShapeType { get; set; }
    /// <summary>Fill color as CSS color or "gradient(...)" string</summary>
    public string? FillColor { get; set; }
    /// <summary>
    /// The style members from here on are nullable so that "not set" stays distinct from an
    /// explicit 0 or empty value; each group applies only to its own object type.
    /// </summary>
    public string? StrokeColor { get; set; }
    public double? StrokeWidth { get; set; }
    /// <summary>Where the stroke sits relative to the shape's path. "Center" (default,
    /// straddles the path with the inward half clipped), "Inside" (entirely inward of
    /// the path via clipPath + doubled lineWidth), or "Outside" (entirely outward
    /// with elements stacked above the shape's fill). Paired with
    /// CornerRadius to give shapes Illustrator/Figma-parity rounded corners + stroke
    /// alignment support.</summary>
    public string? StrokeAlignment { get; set; }
    /// <summary>Corner radius (px) applied to rect / triangle / polygon / arrow / star
    /// shapes via ctx.arcTo. null or 0 = sharp corners (historic default).</summary>
    public double? CornerRadius { get; set; }
    public string? LineDash { get; set; } // comma-separated, e.g. "5,5"
    public string? ArrowStart { get; set; } // none, triangle, dot, diamond, chevron, open
    public string? ArrowEnd { get; set; }

    // ── Fill image (captured image content on shape) ──────────────
    public string? FillImageId { get; set; }
    /// <summary>
    /// Like FillImageScale, the offsets are optional and only have meaning while FillImageId is
    /// set.
    /// </summary>
    public double? FillImageOffsetX { get; set; }
    public double? FillImageOffsetY { get; set; }
    /// <summary>Scale factor applied when drawing the fill image at render time. Defaults to 1.0.</summary>
    public double? FillImageScale { get; set; }
    /// <summary>Source pixel width of the captured fill image (set once at capture)</summary>
    public int? FillImageSourceWidth { get; set; }
    /// <summary>Source pixel height of the captured fill image (set once at capture)</summary>
    public int? FillImageSourceHeight { get; set; }

    // ── Text-specific properties ───────────────────────────────

    public string? Text { get; set; }
    public string? FontFamily { get; set; }
    public double? FontSize { get; set; }
    public string? FontWeight { get; set; }
    public string? FontStyle { get; set; }
    public string? Color { get; set; }
    public string? TextAlign { get; set; }
    public string? FontUrl { get; set; }
    public string? AttachedPathId { get; set; }
    public double? PathTextOffset { get; set; }
    public bool? PathTextReverse { get; set; }
    /// <summary>Whether text should auto-shrink/grow to fit within bounds</summary>
    public bool? AutoFitText { get; set; }

    // ── Path-specific properties ───────────────────────────────

    public List<PathPoint>? Points { get; set; }
    /// <summary>
    /// Points and BezierNodes are both optional; the model does not force a path to use one or the
    /// other.
    /// </summary>
    public List<BezierNode>? BezierNodes { get; set; }
    public bool? IsClosed { get; set; }
    public string? LineCap { get; set; }
    public string? LineJoin { get; set; }

    // ── Brush-specific properties ──────────────────────────────

    public int? Hardness { get; set; }
    public string? FalloffCurve { get; set; }

    // ── Image-specific properties ──────────────────────────────

    public string? ImageId { get; set; }
    /// <summary>
    /// Whole-pixel source size, kept separate from the double Width and Height the object is placed
    /// at.
    /// </summary>
    public int? SourceWidth { get; set; }
    public int? SourceHeight { get; set; }
    public CropRect? Crop { get; set; }
    /// <summary>
    /// The adjustments are nullable, so an image that never had them set keeps null rather than 0.
    /// </summary>
    public double? Brightness { get; set; }
    public double? Contrast { get; set; }
    public double? Saturation { get; set; }
    public bool? FlipH { get; set; }
    public bool? FlipV { get; set; }

    // ── Component-specific properties ─────────────────────────────────

    /// <summary>UI component type: "Label", "Button", "TextField", "TextArea", "Checkbox", "Select", "Slider", "Radio"</summary>
    public string? ComponentType { get; set; }

    /// <summary>Displayed text for labels, button captions, field labels</summary>
    public string? Label { get; set; }

    /// <summary>Placeholder text for input components (TextField, TextArea)</summary>
    public string? Placeholder { get; set; }

    /// <summary>Current value for input components</summary>
    public string? Value { get; set; }

    /// <summary>Background/fill color for button, field, checkbox backgrounds</summary>
    public string? BackgroundColor { get; set; }

    /// <summary>Border color for fields, buttons, and input controls</summary>
    public string? BorderColor { get; set; }

    /// <summary>Text color for component text</summary>
    public string? TextColor { get; set; }

    /// <summary>Accent color for checkbox/radio/slider active state</summary>
    public string? AccentColor { get; set; }

    /// <summary>Border width in pixels</summary>
    public double? BorderWidth { get; set; }

    /// <summary>Border radius in pixels (for rounded corners)</summary>
    public double? BorderRadius { get; set; }

    /// <summary>Border style: solid, dashed, dotted, none</summary>
    public string? BorderStyle { get; set; }

    /// <summary>Progress value (0-100) for progress bar components</summary>
    public double? Progress { get; set; }

    /// <summary>Whether checkbox/radio is checked</summary>
    public bool? IsChecked { get; set; }

    /// <summary>Available options for Select/Radio components (one per line)</summary>
    public List<string>? Options { get; set; }

    /// <summary>Selected option index for Select/Radio components</summary>
    public int? SelectedIndex { get; set; }
}
