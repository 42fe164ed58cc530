using Rennedex.PowerTools.Blazor.ServerMonitor;

namespace Rennedex.PowerTools.Tests.ServerMonitor;

public sealed class LogFileTailerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own directory, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "sm-tailer-" + Guid.NewGuid().ToString("N"));

    public LogFileTailerTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string PathFor(string name) => Path.Combine(_dir, name);

    [Fact]
    public void FirstRead_BackfillsOnlyTheLastMaxLines_KeepingInnerBlankLinesAndTrimmingCr()
    {
        var path = PathFor("app.log");
        // Five lines: a, b, c, "", d. The final newline adds no empty line, and maxLines 3 keeps
        // c, "", d with the CRs trimmed.
        File.WriteAllText(path, "a\nb\nc\r\n\r\nd\r\n");
        using var tailer = new LogFileTailer(path, maxLines: 3);

        var (lines, isBackfill) = tailer.ReadNewLines();

        Assert.True(isBackfill);
        Assert.Equal(new[] { "c", "", "d" }, lines);
        Assert.False(tailer.HasError);
    }

    [Theory]
    [InlineData(2500)] // stops inside the second 64 KB chunk once maxLines is reached
    [InlineData(5000)] // reaches offset 0 and must emit the held-back first line
    public void Backfill_AcrossThe64KbChunkBoundary_KeepsLinesIntact(int maxLines)
    {
        // 4000 CRLF lines of 42 bytes (three backward chunks, boundaries mid-line), with some inner blank lines.
        var all = Enumerable.Range(0, 4000).Select(i => i % 500 == 250 ? "" : $"line {i:D5} " + new string('x', 29)).ToArray();
        var path = PathFor("big.log");
        File.WriteAllText(path, string.Join("\r\n", all) + "\r\n");
        // The file must span more than two 64 KB chunks, or the test no longer crosses a chunk
        // boundary.
        Assert.True(new FileInfo(path).Length > 2 * 65536);
        using var tailer = new LogFileTailer(path, maxLines);

        var (lines, isBackfill) = tailer.ReadNewLines();

        Assert.True(isBackfill);
        Assert.Equal(all.TakeLast(maxLines).ToArray(), lines);
    }

    [Fact]
    public void Backfill_BlankLineWhoseNewlineStartsAChunk_IsKept()
    {
        // 12 + 1 + 65535 bytes: the blank line's "\n" is the first byte of the last 64 KB chunk.
        var body = Enumerable.Repeat(new string('z', 63), 1023).Append(new string('y', 62)).ToArray();
        var path = PathFor("edge.log");
        File.WriteAllText(path, "head1\nhead2\n\n" + string.Join("\n", body) + "\n");
        using var tailer = new LogFileTailer(path, 5000);

        var (lines, _) = tailer.ReadNewLines();

        // The read reaches offset 0, so the head lines come before the whole body.
        Assert.Equal(new[] { "head1", "head2", "" }.Concat(body).ToArray(), lines);
    }

    [Fact]
    public void LaterAppend_IsReturnedAsNewLines_AndNothingNewReturnsEmpty()
    {
        var path = PathFor("app.log");
        File.WriteAllText(path, "old1\nold2\n");
        using var tailer = new LogFileTailer(path);
        tailer.ReadNewLines();

        File.AppendAllText(path, "new1\r\n\nnew2\n");
        var (appended, appendedIsBackfill) = tailer.ReadNewLines();
        var (nothing, nothingIsBackfill) = tailer.ReadNewLines();

        // Forward reads drop blank lines and never repeat already-read content.
        Assert.Equal(new[] { "new1", "new2" }, appended);
        Assert.False(appendedIsBackfill);
        Assert.Empty(nothing);
        Assert.False(nothingIsBackfill);
    }

    [Fact]
    public void FileRewrittenShorter_ResetsToStart_AndClearsTheOldBuffer()
    {
        var path = PathFor("app.log");
        File.WriteAllText(path, "first old line\nsecond old line\n");
        using var tailer = new LogFileTailer(path);
        tailer.ReadNewLines();

        // The file is now shorter than the read position, so reading restarts at offset 0 and the
        // result is not a backfill.
        File.WriteAllText(path, "fresh\n");
        var (lines, isBackfill) = tailer.ReadNewLines();

        Assert.Equal(new[] { "fresh" }, lines);
        Assert.False(isBackfill);
        Assert.Equal(new[] { "fresh" }, tailer.GetBufferSnapshot());
    }

    [Fact]
    public void MissingFile_SetsFileNotFoundError_AndRecoversWhenTheFileAppears()
    {
        var path = PathFor("late.log");
        using var tailer = new LogFileTailer(path);

        var (missing, _) = tailer.ReadNewLines();

        Assert.Empty(missing);
        Assert.True(tailer.HasError);
        // The message carries the path so the missing file can be identified.
        Assert.StartsWith("File not found", tailer.ErrorMessage);
        Assert.Contains(path, tailer.ErrorMessage);

        File.WriteAllText(path, "hello\n");
        var (lines, isBackfill) = tailer.ReadNewLines();

        Assert.False(tailer.HasError);
        Assert.Null(tailer.ErrorMessage);
        // The failed poll must not consume the initial backfill.
        Assert.True(isBackfill);
        Assert.Equal(new[] { "hello" }, lines);
    }

    [Fact]
    public void FirstReadOfALockedFile_ReportsTheError_AndBackfillsOnceTheLockIsGone()
    {
        var path = PathFor("locked.log");
        File.WriteAllText(path, "a\nb\n");
        using var tailer = new LogFileTailer(path);

        // FileShare.None makes the tailer's open fail while this stream stays open.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var (locked, _) = tailer.ReadNewLines();
            Assert.Empty(locked);
            Assert.True(tailer.HasError);
        }
        var (lines, isBackfill) = tailer.ReadNewLines();

        Assert.False(tailer.HasError);
        Assert.True(isBackfill);
        Assert.Equal(new[] { "a", "b" }, lines);
    }

    [Theory]
    [InlineData(false)] // backward (backfill) read
    [InlineData(true)]  // forward (append) read
    public void LinesLongerThan2000Chars_AreCutTo2000PlusEllipsis(bool appendAfterBackfill)
    {
        var path = PathFor("long.log");
        var exact = new string('e', 2000);
        var longer = new string('l', 2001);
        var content = exact + "\n" + longer + "\n";
        // In the append case the file starts empty, so the first read is an empty backfill and the
        // content arrives as a forward read.
        File.WriteAllText(path, appendAfterBackfill ? "" : content);
        using var tailer = new LogFileTailer(path);

        var (lines, _) = tailer.ReadNewLines();
        if (appendAfterBackfill)
        {
            File.AppendAllText(path, content);
            (lines, _) = tailer.ReadNewLines();
        }

        // Exactly 2000 characters stays unchanged; 2001 is cut to 2000 plus "...", 2003 in all.
        Assert.Equal(new[] { exact, new string('l', 2000) + "..." }, lines);
    }

    [Fact]
    public void BufferSnapshot_KeepsOnlyTheNewestMaxLines_InOrder()
    {
        var path = PathFor("app.log");
        File.WriteAllText(path, "1\n2\n3\n4\n");
        using var tailer = new LogFileTailer(path, maxLines: 3);
        tailer.ReadNewLines();

        File.AppendAllText(path, "5\n6\n");
        tailer.ReadNewLines();

        // The backfill keeps 2, 3, 4; appending 5 and 6 pushes out 2 and 3.
        Assert.Equal(new[] { "4", "5", "6" }, tailer.GetBufferSnapshot());
    }
}
