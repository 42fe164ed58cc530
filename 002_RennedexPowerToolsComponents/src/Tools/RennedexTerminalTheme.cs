namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Colour schemes of <see cref="RennedexTerminalClient"/>; MateDesktop is the parameter's default.
/// </summary>
public enum RennedexTerminalTheme
{
    MateDesktop,
    Dark,
    Light,
    AmigaWorkbench13,
    AmigaWorkbench31,
    MsDos,
    Commodore64,
    Nord
}
