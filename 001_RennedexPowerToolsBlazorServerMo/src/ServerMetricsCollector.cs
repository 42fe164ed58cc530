using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Rennedex.PowerTools.Blazor.ServerMonitor;

/// <summary>
/// Reads real metrics of the machine it runs on. On Linux they come from /proc, /sys and
/// /etc/os-release; elsewhere only what .NET itself reports is filled in. CPU load, network rates
/// and process CPU are differences against the previous call, so one instance serves one polling
/// loop.
/// </summary>
public sealed class ServerMetricsCollector : IDisposable
{
    /// <summary>Clock ticks per second in /proc/[pid]/stat (USER_HZ), 100 on every common kernel.</summary>
    private const double UserHz = 100.0;

    private readonly Stopwatch _clock = Stopwatch.StartNew();

    // Previous /proc/stat readings: [0] is the "cpu" line, [1..] the "cpuN" lines.
    private long[] _prevCpuTotal;
    private long[] _prevCpuIdle;

    private readonly Dictionary<string, (long Sent, long Received)> _prevNet = new();
    private double _prevNetSeconds;

    // Process CPU: ticks on Linux, processor time in ticks of TimeSpan elsewhere, keyed by pid.
    private Dictionary<int, long> _prevProcTime = new();
    private double _prevProcSeconds;

    /// <summary>Set once the GPU tool has failed to start, so it is not tried on every call.</summary>
    private bool _gpuToolMissing;

    private static bool IsLinux => OperatingSystem.IsLinux();

    /// <summary>
    /// Takes one reading of each requested section; a section whose flag is off stays null. The
    /// first call has no previous sample, so it takes a short one first.
    /// </summary>
    public ServerMetricsSnapshot Collect(bool cpu, bool gpu, bool memory, bool network, bool processes, bool systemInfo)
    {
        // Off Linux the CPU total is summed from the process list, so both need it.
        bool needProcesses = processes || (cpu && !IsLinux);
        if ((cpu && _prevCpuTotal == null && IsLinux) || (needProcesses && _prevProcSeconds == 0))
        {
            if (cpu && IsLinux) ReadCpu(null);
            if (needProcesses) ReadProcesses();
            Thread.Sleep(200);
        }
        var processList = needProcesses ? ReadProcesses() : null;

        long memTotal = 0, memAvailable = 0;
        if (memory || systemInfo)
            (memTotal, memAvailable) = ReadMemory();

        return new ServerMetricsSnapshot
        {
            Cpu = cpu ? ReadCpu(processList) : null,
            Gpu = gpu ? ReadGpu() : null,
            Memory = memory ? new MemoryMetrics
            {
                TotalBytes = memTotal,
                AvailableBytes = memAvailable,
                UsedBytes = memTotal - memAvailable,
                ProcessWorkingSetBytes = Environment.WorkingSet,
                ManagedHeapBytes = GC.GetTotalMemory(false),
                UsedPercent = memTotal > 0 ? Math.Round((memTotal - memAvailable) * 100.0 / memTotal, 1) : 0
            } : null,
            Network = network ? ReadNetwork() : null,
            Processes = processes ? processList : null,
            SystemInfo = systemInfo ? ReadSystemInfo(memTotal, memAvailable) : null
        };
    }

    // ── CPU ───────────────────────────────────────────────────────────────────

    private CpuMetrics ReadCpu(ProcessInfo[] processList)
    {
        // Off Linux: the processor time of all processes against the wall time of all cores.
        if (!IsLinux)
            return new CpuMetrics
            {
                TotalPercent = Math.Round(Math.Clamp(processList.Sum(p => p.CpuPercent) / Environment.ProcessorCount, 0, 100), 1),
                ProcessorCount = Environment.ProcessorCount
            };

        // "cpu  user nice system idle iowait irq softirq steal ..." for the total, then one line
        // per core.
        var lines = File.ReadLines("/proc/stat").Where(l => l.StartsWith("cpu", StringComparison.Ordinal)).ToArray();
        var total = new long[lines.Length];
        var idle = new long[lines.Length];
        for (int i = 0; i < lines.Length; i++)
        {
            var fields = lines[i].Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1)
                .Take(8).Select(f => long.Parse(f, CultureInfo.InvariantCulture)).ToArray();
            total[i] = fields.Sum();
            idle[i] = fields[3] + (fields.Length > 4 ? fields[4] : 0);
        }

        var percents = new double[lines.Length];
        if (_prevCpuTotal != null && _prevCpuTotal.Length == lines.Length)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                long dTotal = total[i] - _prevCpuTotal[i];
                long dIdle = idle[i] - _prevCpuIdle[i];
                percents[i] = dTotal > 0 ? Math.Round(Math.Clamp(100.0 * (dTotal - dIdle) / dTotal, 0, 100), 1) : 0;
            }
        }
        _prevCpuTotal = total;
        _prevCpuIdle = idle;

        return new CpuMetrics
        {
            TotalPercent = percents[0],
            PerCorePercent = percents.Skip(1).ToArray(),
            ProcessorCount = lines.Length - 1
        };
    }

    // ── Memory ────────────────────────────────────────────────────────────────

    private static (long Total, long Available) ReadMemory()
    {
        if (!IsLinux)
        {
            var info = GC.GetGCMemoryInfo();
            return (info.TotalAvailableMemoryBytes, info.TotalAvailableMemoryBytes - info.MemoryLoadBytes);
        }

        long total = 0, available = 0;
        foreach (var line in File.ReadLines("/proc/meminfo"))
        {
            if (line.StartsWith("MemTotal:", StringComparison.Ordinal)) total = ParseKb(line);
            else if (line.StartsWith("MemAvailable:", StringComparison.Ordinal)) available = ParseKb(line);
        }
        return (total, available);
    }

    /// <summary>"MemTotal:       24681234 kB" → bytes.</summary>
    private static long ParseKb(string line) =>
        long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1], CultureInfo.InvariantCulture) * 1024;

    // ── Network ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Interfaces that are up and not loopback. On Linux .NET reads their counters from
    /// /proc/net/dev and their state from /sys/class/net.
    /// </summary>
    private NetworkMetrics ReadNetwork()
    {
        var now = _clock.Elapsed.TotalSeconds;
        var elapsed = now - _prevNetSeconds;
        var result = new List<NetworkInterfaceInfo>();

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            var stats = nic.GetIPStatistics();
            long sent = stats.BytesSent, received = stats.BytesReceived;
            long sentDelta = 0, receivedDelta = 0;
            // A counter that went backwards (reset) gives no delta rather than a negative one.
            if (_prevNet.TryGetValue(nic.Name, out var prev))
            {
                sentDelta = Math.Max(0, sent - prev.Sent);
                receivedDelta = Math.Max(0, received - prev.Received);
            }
            _prevNet[nic.Name] = (sent, received);

            result.Add(new NetworkInterfaceInfo
            {
                Name = nic.Name,
                BytesSentDelta = sentDelta,
                BytesReceivedDelta = receivedDelta,
                TotalBytesSent = sent,
                TotalBytesReceived = received,
                SendBytesPerSec = elapsed > 0 ? sentDelta / elapsed : 0,
                ReceiveBytesPerSec = elapsed > 0 ? receivedDelta / elapsed : 0
            });
        }
        _prevNetSeconds = now;

        return new NetworkMetrics { Interfaces = result.ToArray() };
    }

    // ── Processes ─────────────────────────────────────────────────────────────

    private ProcessInfo[] ReadProcesses()
    {
        var now = _clock.Elapsed.TotalSeconds;
        var elapsed = now - _prevProcSeconds;
        var times = new Dictionary<int, long>();
        var result = new List<ProcessInfo>();

        if (IsLinux)
        {
            foreach (var dir in Directory.EnumerateDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
                string stat;
                // A process can end between listing and reading.
                try { stat = File.ReadAllText(Path.Combine(dir, "stat")); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }

                // "pid (comm) state ppid ...": comm may hold spaces and parentheses, so the fields
                // after it are split from the last ')'.
                int open = stat.IndexOf('('), close = stat.LastIndexOf(')');
                if (open < 0 || close < open) continue;
                var fields = stat[(close + 2)..].Split(' ');
                if (fields.Length < 37) continue;

                // fields[0] is field 3 of stat(5): state; utime 14, stime 15, rss 24, processor 39.
                long ticks = long.Parse(fields[11], CultureInfo.InvariantCulture) + long.Parse(fields[12], CultureInfo.InvariantCulture);
                times[pid] = ticks;
                result.Add(new ProcessInfo
                {
                    Pid = pid,
                    Name = stat[(open + 1)..close],
                    CpuPercent = CpuPercent(pid, ticks / UserHz, elapsed),
                    MemoryBytes = long.Parse(fields[21], CultureInfo.InvariantCulture) * Environment.SystemPageSize,
                    Status = fields[0] switch
                    {
                        "R" => "Running",
                        "S" => "Sleeping",
                        "D" => "Disk sleep",
                        "Z" => "Zombie",
                        "T" => "Stopped",
                        "t" => "Tracing stop",
                        "I" => "Idle",
                        "X" => "Dead",
                        var other => other
                    },
                    LastCoreIndex = int.TryParse(fields[36], out var core) ? core : null
                });
            }
        }
        else
        {
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        var cpuTime = process.TotalProcessorTime;
                        times[process.Id] = cpuTime.Ticks;
                        result.Add(new ProcessInfo
                        {
                            Pid = process.Id,
                            Name = process.ProcessName,
                            CpuPercent = CpuPercent(process.Id, cpuTime.TotalSeconds, elapsed),
                            MemoryBytes = process.WorkingSet64,
                            Status = process.Responding ? "Running" : "Not responding"
                        });
                    }
                    // Processes of other users or that have ended give no times.
                    catch (Exception) { }
                }
            }
        }

        _prevProcTime = times;
        _prevProcSeconds = now;
        return result.ToArray();
    }

    /// <summary>
    /// CPU seconds used since the previous sample per wall second, in percent of one core; a
    /// process not seen before counts from zero only when there is no previous sample at all.
    /// </summary>
    private double CpuPercent(int pid, double cpuSeconds, double elapsed)
    {
        if (elapsed <= 0 || _prevProcSeconds == 0 || !_prevProcTime.TryGetValue(pid, out var prev))
            return 0;
        double prevSeconds = IsLinux ? prev / UserHz : TimeSpan.FromTicks(prev).TotalSeconds;
        return Math.Round(Math.Max(0, cpuSeconds - prevSeconds) / elapsed * 100, 1);
    }

    // ── GPU ───────────────────────────────────────────────────────────────────

    /// <summary>
    /// NVIDIA through nvidia-smi, else the DRM sysfs files of an AMD card on Linux; with neither,
    /// Available is false.
    /// </summary>
    private GpuMetrics ReadGpu()
    {
        if (!_gpuToolMissing)
        {
            try
            {
                using var smi = Process.Start(new ProcessStartInfo("nvidia-smi",
                    "--query-gpu=name,utilization.gpu,memory.used,memory.total,temperature.gpu --format=csv,noheader,nounits")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                });
                var line = smi.StandardOutput.ReadLine();
                smi.WaitForExit(2000);
                var parts = line?.Split(',').Select(p => p.Trim()).ToArray();
                if (parts is { Length: 5 })
                {
                    return new GpuMetrics
                    {
                        Available = true,
                        Name = parts[0],
                        UtilizationPercent = ParseDouble(parts[1]),
                        MemoryUsedBytes = (long)(ParseDouble(parts[2]) * 1024 * 1024),
                        MemoryTotalBytes = (long)(ParseDouble(parts[3]) * 1024 * 1024),
                        TemperatureCelsius = double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var t) ? t : null
                    };
                }
            }
            catch (Exception)
            {
                _gpuToolMissing = true;
            }
        }

        if (IsLinux && Directory.Exists("/sys/class/drm"))
        {
            foreach (var card in Directory.EnumerateDirectories("/sys/class/drm", "card*"))
            {
                var busy = Path.Combine(card, "device", "gpu_busy_percent");
                if (!File.Exists(busy)) continue;
                return new GpuMetrics
                {
                    Available = true,
                    Name = Path.GetFileName(card),
                    UtilizationPercent = ParseDouble(File.ReadAllText(busy)),
                    MemoryUsedBytes = (long)ParseDouble(ReadOrEmpty(Path.Combine(card, "device", "mem_info_vram_used"))),
                    MemoryTotalBytes = (long)ParseDouble(ReadOrEmpty(Path.Combine(card, "device", "mem_info_vram_total")))
                };
            }
        }

        return new GpuMetrics { Available = false };
    }

    private static double ParseDouble(string text) =>
        double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    private static string ReadOrEmpty(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

    // ── System information ────────────────────────────────────────────────────

    private static SystemInfoData ReadSystemInfo(long memTotal, long memAvailable)
    {
        string model = "";
        double? clockMhz = null;
        string os = RuntimeInformation.OSDescription;

        if (IsLinux)
        {
            foreach (var line in File.ReadLines("/proc/cpuinfo"))
            {
                var colon = line.IndexOf(':');
                if (colon < 0) continue;
                var key = line[..colon].Trim();
                if (key == "model name" && model.Length == 0) model = line[(colon + 1)..].Trim();
                else if (key == "cpu MHz" && clockMhz == null) clockMhz = ParseDouble(line[(colon + 1)..]);
            }
            // The maximum clock, where the kernel reports one (often absent on virtual machines).
            var maxFreq = ReadOrEmpty("/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq");
            if (maxFreq.Length > 0) clockMhz = ParseDouble(maxFreq) / 1000;

            var pretty = File.Exists("/etc/os-release")
                ? File.ReadLines("/etc/os-release").FirstOrDefault(l => l.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
                : null;
            if (pretty != null) os = pretty["PRETTY_NAME=".Length..].Trim('"');
        }

        // Fixed volumes only: /proc, /sys, tmpfs and the like report DriveType.Ram.
        var disks = new List<DiskInfoData>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady || drive.DriveType != DriveType.Fixed || drive.TotalSize == 0) continue;
                if (disks.Any(d => d.Name == drive.Name)) continue;
                disks.Add(new DiskInfoData
                {
                    Name = drive.Name,
                    DriveFormat = drive.DriveFormat,
                    TotalBytes = drive.TotalSize,
                    FreeBytes = drive.AvailableFreeSpace,
                    UsedBytes = drive.TotalSize - drive.TotalFreeSpace
                });
            }
            catch (Exception) { }
        }

        return new SystemInfoData
        {
            CpuModel = model.Length > 0 ? model : RuntimeInformation.ProcessArchitecture.ToString(),
            CpuClockMhz = clockMhz,
            LogicalCores = Environment.ProcessorCount,
            TotalRamBytes = memTotal,
            UsedRamBytes = memTotal - memAvailable,
            FreeRamBytes = memAvailable,
            OsVersion = os,
            Disks = disks.ToArray()
        };
    }

    public void Dispose()
    {
        _clock.Stop();
        _prevNet.Clear();
        _prevProcTime.Clear();
    }
}
