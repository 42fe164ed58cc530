using System.Text.Json;
using System.Text.RegularExpressions;
using Rennedex.PowerTools.Blazor.ServerMonitor;

namespace Rennedex.PowerTools.Tests.ServerMonitor;

public sealed class SyntheticGeneratorTests
{
    /// <summary>
    /// The time separators are matched with "." so any separator character passes.
    /// </summary>
    private const string Ts = @"\d{4}-\d{2}-\d{2}T\d{2}.\d{2}.\d{2}\.\d{3}Z";

    private static readonly Regex AppLine = new($@"^{Ts} \[(INF|WRN|ERR)\] \S");
    /// <summary>
    /// Braces are doubled inside the interpolated string so the regex gets a literal {3}.
    /// </summary>
    private static readonly Regex AccessLine =
        new($@"^[\d.]+ - - \[{Ts}\] ""(GET|POST|PUT|DELETE|PATCH) /\S+ HTTP/1\.1"" (?<status>\d{{3}}) (?<bytes>\d+) (?<ms>\d+)ms$");

    private static List<LogLineBatch> Batches(SyntheticLogGenerator gen, int count)
        => Enumerable.Range(0, count).Select(_ => gen.NextBatch()).ToList();

    // Timestamps come from DateTime.UtcNow, so only the seeded content is compared.
    private static string[] WithoutTimestamps(IEnumerable<LogLineBatch> batches)
        => batches.SelectMany(b => b.Files.SelectMany(f => f.Lines.Select(l => f.Label + "|" + Regex.Replace(l, Ts, "<ts>"))))
            .ToArray();

    [Theory]
    [InlineData(42)]   // explicit seed
    [InlineData(null)] // seeded from the server name
    public void LogGenerator_SameSeedOrServerName_ProducesTheSameLines(int? seed)
    {
        var a = WithoutTimestamps(Batches(new SyntheticLogGenerator("web-01", seed), 200));
        var b = WithoutTimestamps(Batches(new SyntheticLogGenerator("web-01", seed), 200));

        Assert.NotEmpty(a);
        Assert.Equal(a, b);
    }

    [Fact]
    public void LogGenerator_BatchesHoldZeroToFiveLines_InNonEmptyAppAndAccessEntries()
    {
        var batches = Batches(new SyntheticLogGenerator("web-01", seed: 7), 1000);
        var lineCounts = new HashSet<int>();

        foreach (var batch in batches)
        {
            // A label appears at most once per batch.
            Assert.Equal(batch.Files.Length, batch.Files.Select(f => f.Label).Distinct().Count());
            lineCounts.Add(batch.Files.Sum(f => f.Lines.Length));
            foreach (var file in batch.Files)
            {
                // Files with no lines are left out, so a zero-line batch has no files at all.
                Assert.NotEmpty(file.Lines);
                var (expectedPath, pattern) = file.Label switch
                {
                    "app.log" => ("/var/log/myapp/app.log", AppLine),
                    "access.log" => ("/var/log/nginx/access.log", AccessLine),
                    _ => throw new Xunit.Sdk.XunitException($"unexpected label {file.Label}"),
                };
                Assert.Equal(expectedPath, file.FilePath);
                Assert.All(file.Lines, l => Assert.Matches(pattern, l));
            }
        }

        // Over 1000 batches every total from 0 to 5 occurs and nothing outside it.
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, lineCounts.Order());
    }

    [Fact]
    public void LogGenerator_AccessLines_ReportBodyBytesOnlyFor2xx()
    {
        var access = Batches(new SyntheticLogGenerator("web-01", seed: 3), 1000)
            .SelectMany(b => b.Files).Where(f => f.Label == "access.log")
            .SelectMany(f => f.Lines).Select(l => AccessLine.Match(l)).ToList();

        foreach (var m in access)
        {
            int bytes = int.Parse(m.Groups["bytes"].Value);
            // 2xx responses carry 100 to 49 999 body bytes; every other status reports 0.
            if (m.Groups["status"].Value[0] == '2')
                Assert.InRange(bytes, 100, 49_999);
            else
                Assert.Equal(0, bytes);
            Assert.InRange(int.Parse(m.Groups["ms"].Value), 1, 799);
        }
        // Both status branches must actually occur in the sample.
        Assert.Contains(access, m => m.Groups["status"].Value == "200");
        Assert.Contains(access, m => m.Groups["status"].Value[0] != '2');
    }

    [Fact]
    public void MetricsGenerator_SameSeed_ProducesTheSameSnapshots()
    {
        static string Run()
        {
            var gen = new SyntheticMetricsGenerator("web-01", seed: 11);
            return JsonSerializer.Serialize(
                Enumerable.Range(0, 50).Select(_ => gen.NextSnapshot() with { Timestamp = default }).ToArray());
        }

        Assert.Equal(Run(), Run());
    }

    [Fact]
    public void MetricsGenerator_Snapshots_StayWithinBoundsAndConsistent()
    {
        var coreCounts = new HashSet<int>();
        // 60 seeds make both ends of the core range, 4 and 16, show up.
        for (int seed = 0; seed < 60; seed++)
        {
            var gen = new SyntheticMetricsGenerator("web-01", seed);
            long sentSum = 0, recvSum = 0;
            int cores = 0;

            for (int i = 0; i < 100; i++)
            {
                var s = gen.NextSnapshot();
                if (i == 0)
                    coreCounts.Add(cores = s.Cpu!.ProcessorCount);

                Assert.Equal(cores, s.Cpu!.ProcessorCount);
                Assert.Equal(cores, s.Cpu.PerCorePercent!.Length);
                Assert.Equal(cores, s.SystemInfo!.LogicalCores);
                Assert.InRange(s.Cpu.TotalPercent, 2.0, 98.0);
                Assert.All(s.Cpu.PerCorePercent, c => Assert.InRange(c, 0.0, 100.0));

                Assert.InRange(s.Gpu!.UtilizationPercent, 0.0, 100.0);
                Assert.InRange(s.Gpu.TemperatureCelsius!.Value, 35.0, 95.0);

                var mem = s.Memory!;
                Assert.InRange(mem.UsedPercent, 15.0, 95.0);
                // Between 16 GiB and 128 GiB (16L << 30 = 17 179 869 184 bytes).
                Assert.InRange(mem.TotalBytes, 16L << 30, 128L << 30);
                Assert.Equal(mem.TotalBytes, mem.UsedBytes + mem.AvailableBytes);
                Assert.Equal(mem.UsedBytes, s.SystemInfo.UsedRamBytes);
                Assert.Equal(mem.AvailableBytes, s.SystemInfo.FreeRamBytes);

                var nic = Assert.Single(s.Network!.Interfaces);
                Assert.InRange(nic.SendBytesPerSec, 10_000, 10_000_000);
                Assert.InRange(nic.ReceiveBytesPerSec, 50_000, 50_000_000);
                // Totals are running sums of the deltas, starting from zero.
                Assert.Equal(sentSum += nic.BytesSentDelta, nic.TotalBytesSent);
                Assert.Equal(recvSum += nic.BytesReceivedDelta, nic.TotalBytesReceived);

                Assert.InRange(s.Processes!.Length, 8, 20);
                Assert.Equal(s.Processes.Length, s.Processes.Select(p => p.Name).Distinct().Count());
                Assert.All(s.Processes, p =>
                {
                    Assert.InRange(p.CpuPercent, 0.0, 40.0);
                    // Between 5 MiB and 2 GiB per process.
                    Assert.InRange(p.MemoryBytes, 5L << 20, 2L << 30);
                    Assert.InRange(p.LastCoreIndex!.Value, 0, cores - 1);
                });
            }
        }

        // 4-16 logical cores per instance.
        Assert.Equal(4, coreCounts.Min());
        Assert.Equal(16, coreCounts.Max());
    }
}
