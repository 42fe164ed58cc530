using System.Text.Json.Serialization;

namespace Rennedex.PowerTools.Components.Controls;

// Option types of the input and display controls. The first member of each enum is the default of
// the parameters that set none.

public enum RennedexComponentSize { Small, Medium, Large }

public enum RennedexLabelPlacement { Right, Left, Above, Below, Inside }

public enum RennedexChipVariant { Filled, Outlined, Soft }

public enum RennedexDateRenderStyle { FullWidth, Collapsed }

/// <summary>Loader animations; the member names are sent to the browser.</summary>
public enum RennedexLoaderShape { Circles, PulsingRing, BouncingDots, DnaHelix, BreathingCube }

public enum RennedexLoaderAnimationType { Inline, FullScreen, Small }

/// <summary>
/// Rules of RennedexNumericInput. IntegerOnly and IntegerAndDecimal are the names RennedexFilter
/// passes: the first takes whole numbers as Integer does, the second any number as Decimal does.
/// </summary>
public enum NumericValidation { None, Integer, Decimal, Percentage, Currency, IntegerOnly, IntegerAndDecimal }

public enum NumericTextAlignment { Left, Right }

public enum TextValidation { None, EmailValidation, PasswordValidation }

/// <summary>Bar animations; the member names are sent to the browser.</summary>
public enum RennedexProgressBarAnimation { None, Striped, ECGTrace, Segmented }

public enum RennedexProgressBarLabelPosition { Above, Inside }

public enum RennedexProgressBarOrientation { Horizontal, Vertical }

public enum RennedexProgressBarCircleStyle { Flat, GradientRing, GlowRing, Neumorphic }

public enum RennedexProgressCircleHelpTextPosition { Above, Below }

public enum RennedexRatingPrecision { Full, Half }

/// <summary>The {"value": …} object a control pushes to its element with setProps.</summary>
public record PropsPayload<T>([property: JsonPropertyName("value")] T Value);

// ── Grid ──────────────────────────────────────────────────────────────────────

public enum RennedexGridSortDirection { None, Ascending, Descending }

public enum RennedexGridSelectionMode { None, Single, Multi }

public enum RennedexGridRenderMode { Table, Tiles }

public enum RennedexGridTileSize { Small, Medium, Big }

public class RennedexGridSortEventArgs
{
    public string PropertyName { get; set; } = "";
    public RennedexGridSortDirection Direction { get; set; }
}

/// <summary>What a save reports: the changed rows, and per row its original and the changed properties.</summary>
public class RennedexGridSaveEventArgs<T>
{
    public List<T> ChangedItems { get; set; } = [];
    public List<RennedexGridRowChange<T>> Changes { get; set; } = [];
}

public class RennedexGridRowChange<T>
{
    public T Item { get; set; } = default!;
    public T Original { get; set; } = default!;
    public List<string> ChangedProperties { get; set; } = [];
}

// ── Dialogue and button ───────────────────────────────────────────────────────

/// <summary>Why a dialogue closed: a dismissal (Escape, backdrop, ×) or one of its stripe buttons.</summary>
public enum RennedexDialogueCloseReason { Escape, Backdrop, CloseButton, Yes, No, Cancel }

public class RennedexDialogueResult
{
    public RennedexDialogueCloseReason Reason { get; set; }
}

public enum RennedexButtonVariant { Filled, Outlined }

/// <summary>Standard is a filled or outlined button, TextOnly a borderless text button, HttpLink a link to Href styled as the button.</summary>
public enum RennedexButtonMode { Standard, TextOnly, HttpLink }

public enum RennedexButtonIconPosition { Left, Right }

public enum RennedexButtonTextStyle { Normal, Bold, Italic, BoldAndItalic }

/// <summary>How an animated border moves: always, or only while the pointer is over the button.</summary>
public enum RennedexButtonAnimationMode { Circle, DiagonalSwipe, CircleOnHover, DiagonalSwipeOnHover }

// ── Text area and tabs ────────────────────────────────────────────────────────

public enum TextAreaRenderMode { TextArea, Div }

public enum TextAreaAutoScale { None, Vertical, Horizontal, Both }

public enum RennedexTabMode { Contained, Bar }

public enum RennedexTabAlignment { Start, Center, End, Justify, Stretched }

public enum RennedexTabPosition { Top, Bottom, Left, Right }

public class RennedexTabChangedEventArgs
{
    public int TabIndex { get; set; }
    public string Text { get; set; } = "";
}
