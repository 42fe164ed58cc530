namespace Rennedex.PowerTools.Blazor.ServerMonitor;

/// <summary>Represents a single OS process and its resource usage.</summary>
public record ProcessInfo
{
    /// <summary>OS process identifier.</summary>
    public int Pid { get; init; }

    /// <summary>Process name (e.g. nginx, dotnet, node).</summary>
    public string Name { get; init; } = "";

    /// <summary>CPU usage as a percentage.</summary>
    public double CpuPercent { get; init; }

    /// <summary>Working set memory in bytes.</summary>
    public long MemoryBytes { get; init; }

    /// <summary>Reported run state: Running, Sleeping, Zombie, etc.</summary>
    public string Status { get; init; } = "Running";

    /// <summary>Logical core this process was last scheduled on (null if unavailable).</summary>
    public int? LastCoreIndex { get; init; }
}
