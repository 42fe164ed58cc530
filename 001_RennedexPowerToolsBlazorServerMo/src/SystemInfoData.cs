namespace Rennedex.PowerTools.Blazor.ServerMonitor;

/// <summary>Hardware and OS specifications about this machine.</summary>
public record SystemInfoData
{
    /// <summary>CPU model string (e.g. Intel Xeon E5-2699 v4).</summary>
    public string CpuModel { get; init; } = "";

    /// <summary>Max clock frequency in MHz, null if not detectable.</summary>
    public double? CpuClockMhz { get; init; }

    /// <summary>Count of logical processors/threads.</summary>
    public int LogicalCores { get; init; }

    /// <summary>Total installed memory in bytes.</summary>
    public long TotalRamBytes { get; init; }

    /// <summary>Currently used memory in bytes.</summary>
    public long UsedRamBytes { get; init; }

    /// <summary>Free available memory in bytes.</summary>
    public long FreeRamBytes { get; init; }

    /// <summary>OS version string (e.g. Ubuntu 24.04.2 LTS).</summary>
    public string OsVersion { get; init; } = "";

    /// <summary>Array of disk volumes with usage stats.</summary>
    public DiskInfoData[] Disks { get; init; } = Array.Empty<DiskInfoData>();
}

/// <summary>Stats for a single mounted disk volume.</summary>
public record DiskInfoData
{
    /// <summary>Volume name (e.g. /, C:\).</summary>
    public string Name { get; init; } = "";

    /// <summary>Filesystem format (ext4, NTFS, APFS).</summary>
    public string DriveFormat { get; init; } = "";

    /// <summary>Total capacity in bytes.</summary>
    public long TotalBytes { get; init; }

    /// <summary>Free space in bytes.</summary>
    public long FreeBytes { get; init; }

    /// <summary>Used space in bytes.</summary>
    public long UsedBytes { get; init; }
}
