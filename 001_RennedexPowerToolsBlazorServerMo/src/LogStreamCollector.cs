namespace Rennedex.PowerTools.Blazor.ServerMonitor;

/// <summary>
/// Manages multiple log file tailers and produces batches of new lines for broadcast.
/// </summary>
public sealed class LogStreamCollector : IDisposable
{
	private readonly List<LogFileTailer> _tailers = new();

	public LogStreamCollector(IEnumerable<string> filePaths)
	{
		foreach (var path in filePaths)
			_tailers.Add(new LogFileTailer(path));
	}

	/// <summary>
	/// Collect new lines from all tailed files. Returns null if no new content across all files.
	/// </summary>
	public LogLineBatch CollectNewLines()
	{
		var filesWithNewLines = new List<LogFileLines>();

		foreach (var tailer in _tailers)
		{
			var (lines, isBackfill) = tailer.ReadNewLines();
			// Files in error are reported on every poll, even with no lines, so clients keep
			// seeing the error.
			if (lines.Length > 0 || tailer.HasError)
			{
				filesWithNewLines.Add(new LogFileLines
				{
					Label = tailer.Label,
					FilePath = tailer.FilePath,
					Lines = lines,
					IsBackfill = isBackfill,
					HasError = tailer.HasError,
					ErrorMessage = tailer.ErrorMessage,
				});
			}
		}

		// Null rather than an empty batch tells the caller there is nothing to broadcast.
		if (filesWithNewLines.Count == 0)
			return null;

		return new LogLineBatch
		{
			Files = filesWithNewLines.ToArray(),
		};
	}

	/// <summary>
	/// Get a full initial backfill batch for a new subscriber.
	/// </summary>
	public LogLineBatch GetBackfill()
	{
		// Sends each tailer's buffered lines, at most its line limit, without reading the files
		// again. A file never polled has an empty buffer.
		var files = _tailers.Select(t => new LogFileLines
		{
			Label = t.Label,
			FilePath = t.FilePath,
			Lines = t.GetBufferSnapshot(),
			IsBackfill = true,
			HasError = t.HasError,
			ErrorMessage = t.ErrorMessage,
		}).ToArray();

		return new LogLineBatch { Files = files };
	}

	public void Dispose()
	{
		foreach (var tailer in _tailers)
			tailer.Dispose();
	}
}
