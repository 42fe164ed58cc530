namespace Rennedex.PowerTools.Entities;

/// <summary>
/// Visual effects of RennedexAnimationEffect and the image carousel: water and rain effects,
/// entrances (zoom in, slide in), exits (zoom out, slide out) and 3D perspective or refraction.
/// None plays nothing and Instant shows the content at once.
/// </summary>
public enum RennedexEffect
{
    None,
    WaterRipple,
    SeaWater,
    Rain,
    ZoomIn,
    SlideInTop,
    SlideInBottom,
    SlideInLeft,
    SlideInRight,
    ZoomOut,
    SlideOutTop,
    SlideOutBottom,
    SlideOutLeft,
    SlideOutRight,
    Instant,
    Perspective,
    Refraction
}
