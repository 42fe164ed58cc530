/*
 * Immutable, init-only records that hold one timestamped reading of machine metrics.
 * ServerMetricsSnapshot groups the CPU, GPU, memory, network, process and system-info sections,
 * and each section may be null so a snapshot can leave a category out.
 */
namespace Rennedex.PowerTools.Blazor.ServerMonitor;

/// <summary>
/// A single point-in-time snapshot of overall system metrics, for charting over time.
/// </summary>
public record ServerMetricsSnapshot
{
    /// <summary>
    /// Defaults to the UTC time at which the record is constructed whenever no value is supplied.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    public CpuMetrics? Cpu { get; init; }
    public GpuMetrics? Gpu { get; init; }
    public MemoryMetrics? Memory { get; init; }
    public NetworkMetrics? Network { get; init; }
    public ProcessInfo[]? Processes { get; init; }
    public SystemInfoData? SystemInfo { get; init; }
}

public record CpuMetrics
{
    public double TotalPercent { get; init; }
    public double[]? PerCorePercent { get; init; }
    public int ProcessorCount { get; init; }
}

public record GpuMetrics
{
    public bool Available { get; init; }
    public string? Name { get; init; }
    public double UtilizationPercent { get; init; }
    public long MemoryUsedBytes { get; init; }
    public long MemoryTotalBytes { get; init; }
    public double? TemperatureCelsius { get; init; }
}

public record MemoryMetrics
{
    public long TotalBytes { get; init; }
    public long AvailableBytes { get; init; }
    public long UsedBytes { get; init; }
    public long ProcessWorkingSetBytes { get; init; }
    public long ManagedHeapBytes { get; init; }
    /// <summary>
    /// Stored as given; nothing here derives it from UsedBytes and TotalBytes, so the caller must
    /// keep them consistent.
    /// </summary>
    public double UsedPercent { get; init; }
}

public record NetworkMetrics
{
    /// <summary>
    /// Starts as an empty array, so readers can loop over it without a null check unless null is
    /// assigned explicitly.
    /// </summary>
    public NetworkInterfaceInfo[] Interfaces { get; init; } = Array.Empty<NetworkInterfaceInfo>();
}

public record NetworkInterfaceInfo
{
    public string Name { get; init; } = "";
    public long BytesSentDelta { get; init; }
    public long BytesReceivedDelta { get; init; }
    public long TotalBytesSent { get; init; }
    public long TotalBytesReceived { get; init; }
    public double SendBytesPerSec { get; init; }
    public double ReceiveBytesPerSec { get; init; }
}
