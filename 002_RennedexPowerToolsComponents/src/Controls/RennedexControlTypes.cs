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
