/*
 * Fabricates a plausible, slowly drifting stream of server metrics without reading the real
 * machine. The constructor draws a fixed machine profile: core count, RAM size, disks, a process
 * list and a SystemInfoData record. It also draws starting levels for CPU, GPU, memory and
 * network. Each NextSnapshot call moves every level with Walk, a bounded random step pulled
 * slightly toward the middle of its range. It then packs the new levels into a
 * ServerMetricsSnapshot. The walked fields and the process array are mutable state carried between
 * calls, so snapshots form a continuous series.
 */
namespace Rennedex.PowerTools.Blazor.ServerMonitor;

/// <summary>
/// Generates realistic-looking server metrics using random-walk with mean reversion.
/// All values stay within physically plausible ranges and move in smooth, correlated patterns.
/// </summary>
public sealed class SyntheticMetricsGenerator
{
    private readonly Random _rng;
    /// <summary>
    /// Drawn as 4–16. It sizes _cpuCores and bounds every process's LastCoreIndex.
    /// </summary>
    private readonly int    _coreCount;
    private readonly string _serverName;

    // ── State (random-walk with mean reversion) ───────────────────────────────

    private double _cpuTotal;
    /// <summary>
    /// Each core is walked independently of _cpuTotal, so the total is not the average of the
    /// cores.
    /// </summary>
    private double[] _cpuCores;

    private double _gpuUtil;
    private double _gpuTemp;

    private double _memUsedPercent;

    private double _netSendRate;
    private double _netRecvRate;
    /// <summary>
    /// Running totals grow by one per-second rate on each NextSnapshot call, as if calls are one
    /// second apart.
    /// </summary>
    private long   _netTotalSent;
    private long   _netTotalRecv;

    private readonly ProcessInfo[] _fakeProcesses;
    /// <summary>
    /// Fixed after construction. Snapshots receive copies with updated RAM figures, and this
    /// instance's used and free values keep their initial draw.
    /// </summary>
    private readonly SystemInfoData _fakeSystemInfo;
    private readonly DiskInfoData[] _fakeDisks;

    // ── Fake data pools ───────────────────────────────────────────────────────

    private static readonly string[] FakeProcessNames =
        ["dotnet", "nginx", "postgres", "redis-server", "node", "kestrel", "docker",
         "systemd", "sshd", "cron", "python3", "java", "grafana", "prometheus",
         "etcd", "containerd", "kubelet", "haproxy", "memcached", "mongod"];

    private static readonly string[] FakeCpuModels =
        ["AMD EPYC 9654 96-Core Processor", "Intel Xeon w9-3595X",
         "AMD Ryzen 9 9950X 16-Core Processor", "Intel Core Ultra 9 285K", "Apple M4 Ultra"];

    private static readonly string[] FakeOsVersions =
        ["Ubuntu 24.04.2 LTS (Noble Numbat)", "Debian GNU/Linux 13 (trixie)",
         "Windows Server 2025 Datacenter", "Red Hat Enterprise Linux 9.5",
         "Fedora Linux 41"];

    /// <param name="serverName">Server name (for seeding variation between instances).</param>
    /// <param name="seed">Optional RNG seed for deterministic replay / testing.</param>
    public SyntheticMetricsGenerator(string serverName, int? seed = null)
    {
        _serverName = serverName;
        // Without a seed, the RNG is unseeded, but the CPU model and OS choices below still come
        // from the server name's hash.
        _rng        = seed.HasValue ? new Random(seed.Value) : new Random();

        // Simulate a realistic server with 4-16 cores
        _coreCount  = _rng.Next(4, 17);

        _cpuTotal = 20 + _rng.NextDouble() * 40;
        _cpuCores = new double[_coreCount];
        for (int i = 0; i < _coreCount; i++)
        {
            _cpuCores[i] = 10 + _rng.NextDouble() * 50;
        }

        _gpuUtil = 15 + _rng.NextDouble() * 50;
        _gpuTemp = 45 + _rng.NextDouble() * 20;

        _memUsedPercent = 40 + _rng.NextDouble() * 30;

        _netSendRate  = 500_000  + _rng.NextDouble() * 2_000_000;
        _netRecvRate  = 1_000_000 + _rng.NextDouble() * 5_000_000;

        _fakeProcesses = BuildFakeProcesses();
        _fakeDisks     = BuildFakeDisks();
        // These indices come from the name hash rather than the RNG, so they do not consume random
        // draws.
        int cpuIdx = System.Math.Abs(serverName.GetHashCode()) % FakeCpuModels.Length;
        int osIdx  = System.Math.Abs(serverName.GetHashCode() / 7) % FakeOsVersions.Length;
        // Whole GiB from 16 to 128. Multiplying as long avoids int overflow.
        long totalRam = (long)_rng.Next(16, 129) * 1024 * 1024 * 1024;
        long usedRam  = (long)(totalRam * _memUsedPercent / 100);
        _fakeSystemInfo = new SystemInfoData
        {
            CpuModel      = FakeCpuModels[cpuIdx],
            CpuClockMhz   = 2400 + _rng.Next(0, 2600),
            LogicalCores  = _coreCount,
            TotalRamBytes = totalRam,
            UsedRamBytes  = usedRam,
            FreeRamBytes  = totalRam - usedRam,
            OsVersion     = FakeOsVersions[osIdx],
            Disks         = _fakeDisks
        };
    }

    /// <summary>Generates the next synthetic metrics snapshot.</summary>
    public ServerMetricsSnapshot NextSnapshot()
    {
        // Walks always run in this fixed order on the shared RNG, so a seeded generator replays
        // the same sequence. Reordering them changes every later value.
        _cpuTotal = Walk(_cpuTotal, 3.0, 2.0, 98.0);
        for (int i = 0; i < _coreCount; i++)
        {
            _cpuCores[i] = Walk(_cpuCores[i], 5.0, 0.0, 100.0);
        }

        _gpuUtil = Walk(_gpuUtil, 4.0, 0.0, 100.0);
        _gpuTemp = Walk(_gpuTemp, 1.5, 35.0, 95.0);

        _memUsedPercent = Walk(_memUsedPercent, 1.0, 15.0, 95.0);

        _netSendRate = Walk(_netSendRate, 200_000, 10_000, 10_000_000);
        _netRecvRate = Walk(_netRecvRate, 400_000, 50_000, 50_000_000);
        _netTotalSent += (long)_netSendRate;
        _netTotalRecv += (long)_netRecvRate;

        var procs = WalkProcesses();
        long memTotal = _fakeSystemInfo.TotalRamBytes;
        // Used RAM is recomputed from the walked percentage each call. For example, 64 GiB at 50%
        // gives 32 GiB.
        long memUsed  = (long)(memTotal * _memUsedPercent / 100);

        // GPU memory used scales with utilization: at 50% it reports 12 of 24 GiB. Working set and
        // managed heap are fixed 12% and 4% fractions of used RAM.
        return new ServerMetricsSnapshot
        {
            Timestamp = DateTime.UtcNow,
            Cpu = new CpuMetrics
            {
                TotalPercent    = Math.Round(_cpuTotal, 1),
                PerCorePercent  = _cpuCores.Select(c => Math.Round(c, 1)).ToArray(),
                ProcessorCount  = _coreCount
            },
            Gpu = new GpuMetrics
            {
                Available            = true,
                Name                 = "NVIDIA RTX 4090 (Synthetic)",
                UtilizationPercent   = Math.Round(_gpuUtil, 1),
                MemoryUsedBytes      = (long)(24L * 1024 * 1024 * 1024 * _gpuUtil / 100),
                MemoryTotalBytes     = 24L * 1024 * 1024 * 1024,
                TemperatureCelsius   = Math.Round(_gpuTemp, 1)
            },
            Memory = new MemoryMetrics
            {
                TotalBytes             = memTotal,
                AvailableBytes         = memTotal - memUsed,
                UsedBytes              = memUsed,
                ProcessWorkingSetBytes = (long)(memUsed * 0.12),
                ManagedHeapBytes       = (long)(memUsed * 0.04),
                UsedPercent            = Math.Round(_memUsedPercent, 1)
            },
            Network = new NetworkMetrics
            {
                Interfaces =
                [
                    new NetworkInterfaceInfo
                    {
                        Name               = "eth0",
                        BytesSentDelta     = (long)_netSendRate,
                        BytesReceivedDelta = (long)_netRecvRate,
                        TotalBytesSent     = _netTotalSent,
                        TotalBytesReceived = _netTotalRecv,
                        SendBytesPerSec    = _netSendRate,
                        ReceiveBytesPerSec = _netRecvRate
                    }
                ]
            },
            Processes  = procs,
            SystemInfo = _fakeSystemInfo with { UsedRamBytes = memUsed, FreeRamBytes = memTotal - memUsed }
        };
    }

    // ── Random-walk with mean reversion (Ornstein-Uhlenbeck-like) ─────────────

    private double Walk(double current, double volatility, double min, double max)
    {
        // Box-Muller normal distribution
        double u1 = 1 - _rng.NextDouble();
        // u1 is taken as 1 − NextDouble so that it lies in (0, 1], keeping Math.Log away from
        // zero.
        double u2 = _rng.NextDouble();
        // Box-Muller gives a standard normal value, scaled so that volatility is the step's
        // standard deviation.
        double step = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Sin(2 * Math.PI * u2) * volatility;

        double next = current + step;

        // Mean reversion toward middle of range
        double mean = (min + max) / 2.0;
        // Each step is pulled 2% of the gap toward the range midpoint. For CPU total (range 2–98,
        // mean 50), a value of 90 with a zero step becomes 89.2.
        next += (mean - next) * 0.02;

        // Clamping keeps the result within [min, max] whatever the random step.
        return Math.Clamp(next, min, max);
    }

    // ── Process generation ────────────────────────────────────────────────────

    private ProcessInfo[] BuildFakeProcesses()
    {
        // Picks 8 to 20 processes.
        var count   = _rng.Next(8, FakeProcessNames.Length + 1);
        // Ordering by random keys shuffles the names, so the chosen names are distinct.
        var chosen  = FakeProcessNames.OrderBy(_ => _rng.Next()).Take(count).ToArray();
        var result  = new ProcessInfo[chosen.Length];
        for (int i = 0; i < chosen.Length; i++)
        {
            result[i] = new ProcessInfo
            {
                Pid           = 1000 + _rng.Next(1, 30000),
                Name          = chosen[i],
                CpuPercent    = Math.Round(_rng.NextDouble() * 15, 1),
                MemoryBytes   = _rng.Next(10, 500) * 1024L * 1024,
                Status        = "Running",
                LastCoreIndex = _rng.Next(0, _coreCount)
            };
        }
        return result;
    }

    private ProcessInfo[] WalkProcesses()
    {
        var newArr = new ProcessInfo[_fakeProcesses.Length];
        for (int i = 0; i < _fakeProcesses.Length; i++)
        {
            var p  = _fakeProcesses[i];
            // The range 0–40 has a midpoint of 20, so process CPU, which starts at 0–15, drifts
            // upward over time.
            var cpu = Walk(p.CpuPercent, 2.0, 0.0, 40.0);
            // The step size is 3% of the current memory, so larger processes move more. The result
            // is clamped to between 5 MiB and 2 GiB.
            var mem = (long)Walk(p.MemoryBytes, p.MemoryBytes * 0.03, 5L * 1024 * 1024, 2L * 1024 * 1024 * 1024);
            // Writing the new record back makes the next call continue from this value.
            _fakeProcesses[i] = p with
            {
                CpuPercent    = Math.Round(cpu, 1),
                MemoryBytes   = mem,
                LastCoreIndex = _rng.Next(0, _coreCount)
            };
            newArr[i] = _fakeProcesses[i];
        }
        // Returns a fresh array, so a returned snapshot's array is not overwritten by later calls.
        return newArr;
    }

    private DiskInfoData[] BuildFakeDisks()
    {
        // One to three disks, named in order starting at "/".
        var count = _rng.Next(1, 4);
        var disks = new DiskInfoData[count];
        string[] names = ["/", "/home", "/var", "/data"];
        for (int i = 0; i < count; i++)
        {
            long total = _rng.Next(100, 2001) * 1024L * 1024 * 1024;
            // Used space is 20–80% of a 100–2000 GiB total, and free is the remainder.
            long used  = (long)(total * (0.2 + _rng.NextDouble() * 0.6));
            disks[i] = new DiskInfoData
            {
                Name        = names[i % names.Length],
                DriveFormat = "ext4",
                TotalBytes  = total,
                UsedBytes   = used,
                FreeBytes   = total - used
            };
        }
        return disks;
    }
}
