/*
 * Groups the per-file results of one collection pass; Timestamp defaults to the UTC time of
 * creation.
 */
namespace Rennedex.PowerTools.Blazor.ServerMonitor;

public record LogLineBatch
{
	public DateTime Timestamp { get; init; } = DateTime.UtcNow;
	public LogFileLines[] Files { get; init; } = Array.Empty<LogFileLines>();
}
