/*
 * Holds server monitor settings; when nothing is set, each defaults to an enabled localhost
 * monitor.
 */
namespace Rennedex.PowerTools.Blazor.ServerMonitor;

public class RennedexServerMonitorConfig
{
	public string FriendlyName { get; set; } = "This web host";
	public string Domain { get; set; } = "localhost";
	public bool IsEnabled { get; set; } = true;
}
