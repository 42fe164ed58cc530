namespace Rennedex.PowerTools.Components.Common;

/// <summary>
/// Layout class of the viewport, published by <see cref="RennedexResponsiveLayout"/>.
/// Desktop comes first so an absent cascade (the enum's default) means desktop.
/// </summary>
public enum RennedexDeviceClass
{
    Desktop,
    Tablet,
    Mobile
}
