/*
 * Carries one file's lines from a poll or backfill, with any read error, as LogStreamCollector
 * fills it per tailer.
 */
namespace Rennedex.PowerTools.Blazor.ServerMonitor;

public record LogFileLines
{
	public string Label { get; init; } = "";
	public string FilePath { get; init; } = "";
	public string[] Lines { get; init; } = Array.Empty<string>();
	public bool IsBackfill { get; init; }
	public bool HasError { get; init; }
	public string ErrorMessage { get; init; }
}
