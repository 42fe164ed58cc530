/*
 * Describes a widget callback: its source IP, DNS name and widget name; Data is untyped and
 * defaults to null.
 */
namespace Rennedex.PowerTools.Blazor.ServerMonitor;

public class ServerMetricsCallbackData
{
	public string SourceIP { get; init; } = "";
	public string SourceDNS { get; init; } = "";
	public string WidgetName { get; init; } = "";
	public object Data { get; init; }
}
