namespace Rennedex.PowerTools.Blazor.ServerMonitor;

/// <summary>
/// Reads log file content, handling all IO errors gracefully.
/// Tracks read position to detect new content on subsequent polls.
/// </summary>
public sealed class LogFileTailer : IDisposable
{
	public const int DefaultMaxBufferLines = 500;
	private const int MaxLineLength = 2000;
	private const int ReadChunkSize = 65536; // 64KB

	private readonly string _filePath;
	private readonly string _label;
	private readonly int _maxLines;

	private long _lastPosition;
	private bool _initialReadDone;

	private readonly LinkedList<string> _buffer = new();

	public string FilePath => _filePath;
	public string Label => _label;
	public bool HasError { get; private set; }
	public string ErrorMessage { get; private set; }

	public LogFileTailer(string filePath, int maxLines = DefaultMaxBufferLines)
	{
		_filePath = filePath;
		_label = System.IO.Path.GetFileName(filePath);
		_maxLines = maxLines;
	}

	/// <summary>
	/// Read any new lines since the last call. Returns empty array if nothing new or file unreadable.
	/// </summary>
	public (string[] lines, bool isBackfill) ReadNewLines()
	{
		try
		{
			if (!System.IO.File.Exists(_filePath))
			{
				HasError = true;
				ErrorMessage = $"File not found: {_filePath}";
				return (Array.Empty<string>(), false);
			}

			// Clears a previous not-found state as soon as the file is back.
			HasError = false;
			ErrorMessage = null;

			var fileInfo = new System.IO.FileInfo(_filePath);

			// First read: backfill the last _maxLines
			if (!_initialReadDone)
			{
				var lines = ReadLastLines(fileInfo);
				_initialReadDone = true;
				foreach (var line in lines)
					AddToBuffer(line);
				// Later polls start at the length seen now, so bytes appended during the backfill
				// are read on the next poll.
				_lastPosition = fileInfo.Length;
				return (lines, true);
			}

			// File was truncated — reset
			if (fileInfo.Length < _lastPosition)
			{
				_buffer.Clear();
				_lastPosition = 0;
			}

			// No new content
			if (fileInfo.Length == _lastPosition)
				return (Array.Empty<string>(), false);

			// Read new content since last position
			var newLines = ReadForward(fileInfo.Length);
			foreach (var line in newLines)
				AddToBuffer(line);
			return (newLines, false);
		}
		catch (UnauthorizedAccessException)
		{
			HasError = true;
			ErrorMessage = $"Permission denied: {_filePath}";
			return (Array.Empty<string>(), false);
		}
		catch (System.IO.IOException ex)
		{
			HasError = true;
			ErrorMessage = $"IO error: {ex.Message}";
			return (Array.Empty<string>(), false);
		}
	}

	public string[] GetBufferSnapshot() => _buffer.ToArray();

	/// <summary>
	/// Read the last N lines from the end of the file by reading backward in chunks.
	/// </summary>
	private string[] ReadLastLines(System.IO.FileInfo fileInfo)
	{
		if (fileInfo.Length == 0)
			return Array.Empty<string>();

		try
		{
			// Shares read, write and delete so the tailer does not block the process writing or
			// rotating the log.
			using var stream = new System.IO.FileStream(_filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
			var collected = new List<string>();
			long position = stream.Length;
			var remainder = "";

			while (position > 0 && collected.Count < _maxLines)
			{
				// Reads backward in 64KB steps until _maxLines lines are collected or offset 0 is
				// reached. A 150000-byte file is read as 84464..150000, 18928..84464, then
				// 0..18928.
				int readSize = (int)Math.Min(ReadChunkSize, position);
				position -= readSize;
				// Only the chunk at the end of the file can end in the empty tail after a trailing
				// newline; in an earlier chunk an empty last part is a blank line of the file.
				bool atFileEnd = position + readSize == stream.Length;
				stream.Seek(position, System.IO.SeekOrigin.Begin);

				var buf = new byte[readSize];
				int bytesRead = stream.Read(buf, 0, readSize);
				// The previous chunk's leading fragment is appended here because it continues the
				// last line of this earlier chunk. A multi-byte UTF-8 character split at a chunk
				// boundary decodes as replacement characters.
				var chunk = System.Text.Encoding.UTF8.GetString(buf, 0, bytesRead) + remainder;
				remainder = "";

				var parts = chunk.Split('\n');

				// The first part might be incomplete (continued from previous chunk)
				if (position > 0)
				{
					// parts[0] may start mid-line, so it is held back until the earlier chunk is
					// read or the start of the file is reached.
					remainder = parts[0];
					// Process from the end of parts backward
					for (int i = parts.Length - 1; i >= 1 && collected.Count < _maxLines; i--)
					{
						var line = parts[i].TrimEnd('\r');
						// Only the last part of the final chunk can be the empty tail after a trailing
						// newline; blank lines inside the file are kept.
						if (line.Length > 0 || i < parts.Length - 1 || !atFileEnd) // skip final empty from trailing newline
							collected.Add(TruncateLine(line));
					}
				}
				else
				{
					// We've reached the beginning of file — process ALL parts (including parts[0])
					for (int i = parts.Length - 1; i >= 0 && collected.Count < _maxLines; i--)
					{
						var line = parts[i].TrimEnd('\r');
						if (line.Length > 0 || i < parts.Length - 1 || !atFileEnd)
							collected.Add(TruncateLine(line));
					}
				}
			}

			// Handle remainder from the last backward pass
			if (remainder.Length > 0 && collected.Count < _maxLines)
				collected.Add(TruncateLine(remainder.TrimEnd('\r')));

			// Collected is in reverse order — flip it
			collected.Reverse();

			// Trim empty first/last entries
			if (collected.Count > 0 && string.IsNullOrEmpty(collected[0]))
				collected.RemoveAt(0);
			if (collected.Count > 0 && string.IsNullOrEmpty(collected[^1]))
				collected.RemoveAt(collected.Count - 1);

			return collected.ToArray();
		}
		catch (Exception ex) when (ex is not UnauthorizedAccessException and not System.IO.IOException)
		{
			return Array.Empty<string>();
		}
	}

	/// <summary>
	/// Read new content forward from the last known position.
	/// </summary>
	private string[] ReadForward(long currentLength)
	{
		try
		{
			using var stream = new System.IO.FileStream(_filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);

			// If the file is smaller than our last position, it was truncated
			if (_lastPosition >= currentLength)
			{
				_lastPosition = currentLength;
				return Array.Empty<string>();
			}

			stream.Seek(_lastPosition, System.IO.SeekOrigin.Begin);
			// Reads at most 1MB per poll; any rest stays beyond _lastPosition and is read on later
			// polls.
			int toRead = (int)Math.Min(currentLength - _lastPosition, 1024 * 1024);
			var buf = new byte[toRead];
			int bytesRead = stream.Read(buf, 0, toRead);
			// Advances by the bytes actually read, so a short read is picked up again next time. A
			// line split at the read end comes back as two entries.
			_lastPosition += bytesRead;

			var text = System.Text.Encoding.UTF8.GetString(buf, 0, bytesRead);
			var parts = text.Split('\n');
			var result = new List<string>();

			foreach (var part in parts)
			{
				var line = part.TrimEnd('\r');
				// Blank lines are dropped on forward reads, unlike the backfill, which keeps inner
				// blank lines.
				if (line.Length > 0)
					result.Add(TruncateLine(line));
			}

			return result.ToArray();
		}
		catch
		{
			return Array.Empty<string>();
		}
	}

	private void AddToBuffer(string line)
	{
		_buffer.AddLast(line);
		// Keeps only the newest _maxLines lines, dropping the oldest first.
		while (_buffer.Count > _maxLines)
			_buffer.RemoveFirst();
	}

	private static string TruncateLine(string line)
		=> line.Length > MaxLineLength ? line[..MaxLineLength] + "..." : line;

	public void Dispose()
	{
	}
}
