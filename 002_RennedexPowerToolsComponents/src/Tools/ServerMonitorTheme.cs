namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Colour themes of <see cref="RennedexServerMonitor"/>. Dark is value 0, the parameter's default.
/// </summary>
public enum ServerMonitorTheme
{
    Dark,
    Light,
    Nvidia,
    AsusRog,
    Nord
}
