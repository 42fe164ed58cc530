namespace Rennedex.PowerTools.Components.Common;

/// <summary>
/// Viewport corner the floating action menu is anchored to.
/// </summary>
public enum RennedexFloatingActionMenuPosition
{
    BottomRight,
    BottomLeft,
    TopRight,
    TopLeft
}
