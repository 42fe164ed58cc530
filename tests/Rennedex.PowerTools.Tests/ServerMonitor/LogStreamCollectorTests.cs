using Rennedex.PowerTools.Blazor.ServerMonitor;

namespace Rennedex.PowerTools.Tests.ServerMonitor;

public sealed class LogStreamCollectorTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "sm-collector-" + Guid.NewGuid().ToString("N"));

    public LogStreamCollectorTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string PathFor(string name) => Path.Combine(_dir, name);

    [Fact]
    public void CollectNewLines_BackfillsFirst_ReturnsNullWhenNothingNew_ThenReportsAppends()
    {
        var path = PathFor("app.log");
        File.WriteAllText(path, "a\nb\n");
        // Opening the collector reads nothing; the first CollectNewLines does the backfill.
        using var collector = new LogStreamCollector([path]);

        var first = collector.CollectNewLines();
        var idle = collector.CollectNewLines();
        File.AppendAllText(path, "c\n");
        var appended = collector.CollectNewLines();

        var backfill = Assert.Single(first.Files);
        // Label is the file name only, while FilePath keeps the full path.
        Assert.Equal("app.log", backfill.Label);
        Assert.Equal(path, backfill.FilePath);
        Assert.True(backfill.IsBackfill);
        Assert.Equal(new[] { "a", "b" }, backfill.Lines);

        // An idle poll yields null, not an empty batch.
        Assert.Null(idle);

        var update = Assert.Single(appended.Files);
        Assert.False(update.IsBackfill);
        Assert.Equal(new[] { "c" }, update.Lines);
    }

    [Fact]
    public void MissingFile_IsReportedWithItsErrorOnEveryPoll()
    {
        var present = PathFor("present.log");
        var missing = PathFor("missing.log");
        File.WriteAllText(present, "x\n");
        using var collector = new LogStreamCollector([present, missing]);

        collector.CollectNewLines();
        // Nothing new in the present file: the batch would be null without the error entry.
        var second = collector.CollectNewLines();

        // The present file has nothing new and is left out, so only the error entry remains.
        var entry = Assert.Single(second.Files);
        Assert.Equal(missing, entry.FilePath);
        Assert.True(entry.HasError);
        Assert.StartsWith("File not found", entry.ErrorMessage);
        Assert.Empty(entry.Lines);
    }

    [Fact]
    public void GetBackfill_ReturnsBufferedLinesAsBackfill_WithoutReadingTheFiles()
    {
        var path = PathFor("app.log");
        File.WriteAllText(path, "a\nb\n");
        using var collector = new LogStreamCollector([path]);

        // Never polled: the buffer is empty and GetBackfill must not read the file itself.
        Assert.Empty(Assert.Single(collector.GetBackfill().Files).Lines);

        collector.CollectNewLines();
        File.AppendAllText(path, "c\n");
        collector.CollectNewLines();
        var file = Assert.Single(collector.GetBackfill().Files);

        Assert.True(file.IsBackfill);
        Assert.False(file.HasError);
        // The buffer holds the backfill followed by the appended line.
        Assert.Equal(new[] { "a", "b", "c" }, file.Lines);
        // GetBackfill must not have consumed anything: the next poll still sees no new content.
        Assert.Null(collector.CollectNewLines());
    }
}
