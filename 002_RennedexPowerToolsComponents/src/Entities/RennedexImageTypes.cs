namespace Rennedex.PowerTools.Entities;

/// <summary>How RennedexImage shows Src: an img element, its own element's background, or the page body's.</summary>
public enum RennedexImageMode { Image, ElementBackground, BodyBackground }

public enum RennedexImageLoading { Lazy, Eager, Auto }

/// <summary>CSS object-fit; None, the default, writes no object-fit.</summary>
public enum RennedexObjectFit { None, Cover, Contain, Fill, ScaleDown }

public enum RennedexObjectPosition { Center, Top, Bottom, Left, Right, TopLeft, TopRight, BottomLeft, BottomRight }

public enum RennedexBackgroundSize { Cover, Contain, Auto }

public enum RennedexBackgroundPosition { Center, Top, Bottom, Left, Right, TopLeft, TopRight, BottomLeft, BottomRight }

public enum RennedexBackgroundRepeat { NoRepeat, Repeat, RepeatX, RepeatY, Space, Round }

public enum RennedexBackgroundAttachment { Scroll, Fixed, Local }

/// <summary>
/// Canvas effects of RennedexImage, applied in order by rennedexImageEffects.js (which receives the names): Pixelate
/// uses PixelSize, HueRotate uses HueRotate, Saturate uses Saturation and Blur uses BlurStrength.
/// </summary>
public enum RennedexImageEffect { Grayscale, Pixelate, HueRotate, Saturate, Blur }

/// <summary>How a looping carousel wraps: Rewind runs back to the first slide, Continuous moves on to it.</summary>
public enum CarouselLoopMode { Rewind, Continuous }

public enum RennedexCarouselMode { Slide, Marquee }

public enum RennedexMarqueeDirection { Left, Right }
