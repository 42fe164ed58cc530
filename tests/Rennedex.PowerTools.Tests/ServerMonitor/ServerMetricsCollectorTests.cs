using Rennedex.PowerTools.Blazor.ServerMonitor;

namespace Rennedex.PowerTools.Tests.ServerMonitor;

// Linux only, as CI is: the expected values come from /proc and /etc/os-release.
public class ServerMetricsCollectorTests
{
    /// <summary>
    /// /proc/meminfo gives values in kB, as "MemTotal: 16384 kB" → 16384 × 1024 bytes.
    /// </summary>
    private static long MemInfoBytes(string key) =>
        long.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith(key + ":")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;

    [Fact]
    public void Collect_ReadsThisMachine_CoresRamOsDisksAndOwnProcess()
    {
        using var collector = new ServerMetricsCollector();

        var snap = collector.Collect(true, true, true, true, true, true);

        Assert.Equal(Environment.ProcessorCount, snap.Cpu!.ProcessorCount);
        Assert.Equal(Environment.ProcessorCount, snap.Cpu.PerCorePercent!.Length);
        Assert.InRange(snap.Cpu.TotalPercent, 0, 100);
        Assert.Equal(MemInfoBytes("MemTotal"), snap.Memory!.TotalBytes);
        Assert.Equal(snap.Memory.TotalBytes - snap.Memory.AvailableBytes, snap.Memory.UsedBytes);
        Assert.Equal(snap.Memory.TotalBytes, snap.SystemInfo!.TotalRamBytes);
        Assert.Equal(Environment.ProcessorCount, snap.SystemInfo.LogicalCores);
        // Split with a limit of 2 keeps any "=" inside the value. The surrounding quotes are
        // trimmed.
        var pretty = File.ReadLines("/etc/os-release").First(l => l.StartsWith("PRETTY_NAME=")).Split('=', 2)[1].Trim('"');
        Assert.Equal(pretty, snap.SystemInfo.OsVersion);
        Assert.Contains(snap.SystemInfo.Disks, d => d.TotalBytes > 0 && d.UsedBytes + d.FreeBytes <= d.TotalBytes);
        // Pseudo filesystems under /proc and /sys must not be listed as disks.
        Assert.DoesNotContain(snap.SystemInfo.Disks, d => d.Name.StartsWith("/proc") || d.Name.StartsWith("/sys"));
        // The loopback interface is excluded.
        Assert.DoesNotContain(snap.Network!.Interfaces, i => i.Name == "lo");

        var own = Assert.Single(snap.Processes!, p => p.Pid == Environment.ProcessId);
        Assert.Contains(own.Status, new[] { "Running", "Sleeping" });
        Assert.True(own.MemoryBytes > 0);
        Assert.InRange(own.LastCoreIndex!.Value, 0, Environment.ProcessorCount - 1);
        // A GPU may be absent, but one reported as available must have a name.
        Assert.False(snap.Gpu!.Available && string.IsNullOrEmpty(snap.Gpu.Name));
    }

    [Fact]
    public void Collect_LeavesSectionsOff_AndComputesRatesAndProcessCpuFromThePreviousSample()
    {
        using var collector = new ServerMetricsCollector();

        var cpuOnly = collector.Collect(true, false, false, false, false, false);
        Assert.NotNull(cpuOnly.Cpu);
        Assert.Null(cpuOnly.Gpu);
        Assert.Null(cpuOnly.Memory);
        Assert.Null(cpuOnly.Network);
        Assert.Null(cpuOnly.Processes);
        Assert.Null(cpuOnly.SystemInfo);

        // This first sample only primes the previous values, since rates and process CPU are
        // differences from the prior sample.
        collector.Collect(false, false, false, true, true, false);
        // Busy work on this thread so this process has CPU time between the samples.
        var until = DateTime.UtcNow.AddMilliseconds(300);
        var spin = 0.0;
        while (DateTime.UtcNow < until) spin += Math.Sqrt(spin + 1);
        var second = collector.Collect(false, false, false, true, true, false);

        // 300 ms of spinning on one thread between samples should put this process well above 10%.
        Assert.True(second.Processes!.Single(p => p.Pid == Environment.ProcessId).CpuPercent > 10);
        foreach (var nic in second.Network!.Interfaces)
        {
            Assert.True(nic.TotalBytesReceived >= nic.BytesReceivedDelta);
            // Any bytes received since the last sample must show as a positive rate.
            Assert.True(nic.BytesReceivedDelta == 0 || nic.ReceiveBytesPerSec > 0);
        }
    }
}
