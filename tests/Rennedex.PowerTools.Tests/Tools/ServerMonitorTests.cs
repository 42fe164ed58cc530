using System.Net.NetworkInformation;
using Microsoft.AspNetCore.Components;
using Rennedex.PowerTools.Blazor.ServerMonitor;
using Rennedex.PowerTools.Components.Tools;

namespace Rennedex.PowerTools.Tests.Tools;

public sealed class ServerMonitorTests : BunitContext
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Each test instance gets its own directory, so tests running in parallel never share log
    /// files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "sm-view-" + Guid.NewGuid().ToString("N"));

    public ServerMonitorTests()
    {
        Directory.CreateDirectory(_dir);
        // In loose mode, JS calls with no setup return defaults instead of throwing.
        JSInterop.Mode = JSRuntimeMode.Loose;
        // The module answers initCharts with false here, so the SVG fallback is what renders.
        JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexServerMonitor.js");
        SetRendererInfo(new RendererInfo("Server", true));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The base is disposed first so the component stops reading the log files before their
        // directory is removed.
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void ServerMode_ShowsThisMachine_AndEveryRefreshAddsASample()
    {
        var cut = Render<RennedexServerMonitor>(p => p
            .Add(m => m.ShowSystemInfo, true)
            .Add(m => m.ShowProcessList, false)
            .Add(m => m.RefreshInterval, 1000));

        cut.WaitForAssertion(() => Assert.Equal(Environment.ProcessorCount, cut.FindAll(".rennedex-monitor-core").Count), Wait);
        // The first line of /proc/meminfo is MemTotal in kB, and dividing by 1,048,576 gives GB;
        // 16,777,216 kB shows as "16.00 GB Total".
        var ramGb = long.Parse(File.ReadLines("/proc/meminfo").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1_048_576.0;
        var sysInfo = cut.Find(".rennedex-monitor-sysinfo").TextContent;
        Assert.Contains($"{Environment.ProcessorCount} logical cores", sysInfo);
        Assert.Contains($"{ramGb:F2} GB Total", sysInfo);
        // Only interfaces that are up and not loopback are expected. Both sides are sorted,
        // because the component's order is not part of the check.
        var expectedInterfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.Name).Order();
        Assert.Equal(expectedInterfaces, cut.FindAll(".rennedex-monitor-net-name").Select(e => e.TextContent).Order());
        Assert.Equal("Linux", cut.Find(".rennedex-monitor-platform").TextContent);

        // The first polyline is the CPU chart, and each space-separated point in it is one sample.
        int CpuSamples() => cut.Find("polyline").GetAttribute("points")!.Split(' ').Length;
        var before = CpuSamples();
        cut.WaitForAssertion(() => Assert.True(CpuSamples() > before), Wait);
    }

    [Fact]
    public void ProcessTable_SortsByEachColumn_AndShowsTheCount()
    {
        var cut = Render<RennedexServerMonitor>(p => p
            .Add(m => m.UseSandboxData, true)
            .Add(m => m.MaxDisplayedProcesses, 5));
        // The total is matched loosely because the sandbox process count varies.
        cut.WaitForAssertion(() => Assert.Matches(@"\(showing 5 of \d+\)", cut.Find(".rennedex-monitor-process-count").TextContent), Wait);

        List<string> Column(int index) => cut.FindAll(".rennedex-monitor-table tbody tr").Select(r => r.Children[index].TextContent).ToList();
        // Clicks and refreshes reach the renderer on its own thread, so each sort is waited for.
        void Click(string header, int index, string sort)
        {
            cut.FindAll(".rennedex-monitor-table th").First(th => th.TextContent == header).Click();
            cut.WaitForAssertion(() => Assert.Contains(sort, cut.FindAll("th")[index].ClassList), Wait);
        }

        // CPU descending is the starting order. Each column is read once: a refresh may come
        // between two reads.
        var cpu = Column(2);
        Assert.Equal(cpu.OrderByDescending(double.Parse), cpu);
        Assert.Equal("sort-desc", cut.FindAll("th")[2].ClassName);

        Click("PID", 0, "sort-asc");
        var pids = Column(0).Select(int.Parse).ToList();
        Assert.Equal(pids.Order(), pids);
        Click("PID", 0, "sort-desc");
        pids = Column(0).Select(int.Parse).ToList();
        Assert.Equal(pids.OrderDescending(), pids);

        Click("Name", 1, "sort-asc");
        var names = Column(1);
        Assert.Equal(names.Order(StringComparer.OrdinalIgnoreCase), names);
        Click("Status", 4, "sort-asc");
        Click("Memory", 3, "sort-desc");
    }

    [Fact]
    public void Logs_ShowAppendedLines_AndAnErrorLineForAMissingFile()
    {
        var log = Path.Combine(_dir, "app.log");
        File.WriteAllText(log, "first\n");
        var cut = Render<RennedexServerMonitor>(p => p
            .Add(m => m.ShowServerLogs, true)
            .Add(m => m.ShowProcessList, false)
            .Add(m => m.RefreshInterval, 1000)
            .Add(m => m.LogFilePaths, new[] { log, Path.Combine(_dir, "gone.log") }));

        cut.WaitForAssertion(() => Assert.Equal(new[] { "app.log", "gone.log" }, cut.FindAll(".rennedex-monitor-log-label").Select(e => e.TextContent)), Wait);
        File.AppendAllText(log, "second\n");

        cut.WaitForAssertion(() => Assert.Equal(new[] { "first", "second" },
            cut.FindAll("[data-log-id='localhost-log-app.log'] .rennedex-monitor-log-line").Select(e => e.TextContent)), Wait);
        // A missing file yields an error line in its own log view instead of breaking the other
        // logs.
        Assert.StartsWith("[ERROR] File not found", cut.Find("[data-log-id='localhost-log-gone.log'] .rennedex-monitor-log-line").TextContent);
    }

    [Fact]
    public void UnreachableHub_KeepsTheComponentRunning_AndTheLocalServerCollecting()
    {
        var cut = Render<RennedexServerMonitor>(p => p
            .Add(m => m.HubUrl, "http://127.0.0.1:9/rennedex-servermonitorhub")
            .Add(m => m.ShowProcessList, false)
            .Add(m => m.RefreshInterval, 1000)
            .Add(m => m.Servers, [
                new() { FriendlyName = "Here", Domain = "localhost", IsEnabled = true },
                new() { FriendlyName = "Far", Domain = "far.example", IsEnabled = true }]));

        // Even though the hub cannot be reached, the local server still reports its cores.
        cut.WaitForAssertion(() => Assert.Equal(Environment.ProcessorCount, cut.FindAll(".rennedex-monitor-core").Count), Wait);
    }

    [Fact]
    public void Sandbox_RaisesOneCallbackPerSection_LogsCanBeTurnedOnLater_AndThemesSwitch()
    {
        var received = new List<ServerMetricsCallbackData>();
        var cut = Render<RennedexServerMonitor>(p => p
            .Add(m => m.UseSandboxData, true)
            .Add(m => m.RefreshInterval, 1000)
            .Add(m => m.ShowSystemInfo, true)
            .Add(m => m.OnMetricsReceived, (ServerMetricsCallbackData d) => received.Add(d)));

        // The first six callbacks are one per section, in this order. Later refreshes add more,
        // hence Take(6).
        cut.WaitForAssertion(() => Assert.Equal(
            new[] { "CPU", "GPU", "Memory", "Network", "Processes", "SystemInfo" },
            received.Take(6).Select(d => d.WidgetName)), Wait);
        // Every callback, not just the first six, names the local host as its source.
        Assert.All(received, d => Assert.Equal(("localhost", "This web host"), (d.SourceIP, d.SourceDNS)));
        Assert.IsType<CpuMetrics>(received[0].Data);
        Assert.Contains("rennedex-monitor-dark", cut.Find(".rennedex-monitor").ClassName);

        cut.Render(p => p.Add(m => m.ShowServerLogs, true).Add(m => m.Theme, ServerMonitorTheme.Nord));

        Assert.Contains("rennedex-monitor-nord", cut.Find(".rennedex-monitor").ClassName);
        // A batch may hold no line for a file, so one log is enough to show they are on.
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll(".rennedex-monitor-log-line")), Wait);
        // Every label shown must be one of these two names, but both need not appear yet.
        Assert.Subset(new HashSet<string> { "access.log", "app.log" },
            cut.FindAll(".rennedex-monitor-log-label").Select(e => e.TextContent).ToHashSet());
    }
}
