using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Rennedex.PowerTools.Blazor.ServerMonitor;
using Rennedex.PowerTools.Components.Tools;

namespace Rennedex.PowerTools.Tests.Tools;

/// <summary>
/// The monitor hub on a real Kestrel host on 127.0.0.1. The hub reads ServerMonitor:LogFiles once
/// per process, so every host here is given the same file.
/// </summary>
public sealed class ServerMonitorHubTests : BunitContext
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan Reconnect = TimeSpan.FromSeconds(40);
    /// <summary>
    /// The process id keeps parallel test processes from sharing a log file; the constructor
    /// rewrites it before each test.
    /// </summary>
    private static readonly string LogFile = Path.Combine(Path.GetTempPath(), $"sm-hub-{Environment.ProcessId}.log");

    public ServerMonitorHubTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexServerMonitor.js");
        // The monitor component is rendered as if it were interactive on the server.
        SetRendererInfo(new RendererInfo("Server", true));
        File.WriteAllText(LogFile, "hub line\n");
    }

    /// <summary>A host with both library hubs.</summary>
    internal static async Task<WebApplication> StartHost(string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url).UseShutdownTimeout(TimeSpan.FromSeconds(1));
        builder.Logging.ClearProviders();
        // Every host gets the same file, since the hub reads this setting only once per process.
        builder.Configuration["ServerMonitor:LogFiles:0"] = LogFile;
        builder.Services.AddSignalR();
        var app = builder.Build();
        app.MapRennedexServerMonitorHub();
        app.MapRennedexTerminalHub();
        await app.StartAsync();
        return app;
    }

    private static HubConnection Connect(WebApplication host) =>
        new HubConnectionBuilder().WithUrl(host.Urls.First() + "/rennedex-servermonitorhub").Build();

    [Fact]
    public async Task HubClient_StartsMonitoring_ChangesModules_AndStops()
    {
        await using var host = await StartHost();
        await using var client = Connect(host);
        var metrics = new ConcurrentQueue<ServerMetricsSnapshot>();
        var logs = new TaskCompletionSource<LogLineBatch>();
        client.On<ServerMetricsSnapshot>("ReceiveMetrics", metrics.Enqueue);
        client.On<LogLineBatch>("ReceiveLogLines", b => logs.TrySetResult(b));
        await client.StartAsync();

        await client.InvokeAsync("StartMonitoring", 200, true, false, true, false, false, false, true);
        var batch = await logs.Task.WaitAsync(Wait);
        Assert.Equal(new[] { "hub line" }, Assert.Single(batch.Files).Lines);
        await WaitUntil(() => !metrics.IsEmpty);
        Assert.True(metrics.TryPeek(out var first));
        Assert.NotNull(first!.Cpu);
        Assert.NotNull(first.Memory);
        // The process module was started off, so a snapshot carries no process list.
        Assert.Null(first.Processes);

        await client.InvokeAsync("UpdateModules", false, false, false, false, true, false, false);
        // After the switch, only the process module reports and CPU and memory come back null.
        await WaitUntil(() => metrics.Any(s => s.Processes is not null && s.Cpu is null && s.Memory is null));

        await client.InvokeAsync("StopMonitoring");
        // The first pause lets a snapshot already on its way arrive; after that the count must not
        // grow.
        await Task.Delay(400);
        var count = metrics.Count;
        await Task.Delay(600);
        Assert.Equal(count, metrics.Count);
        // The expected platform assumes the tests run on a Linux host.
        Assert.Equal("Linux", await client.InvokeAsync<string>("GetServerPlatform"));
    }

    [Fact]
    public async Task RemoteServer_GetsTheAgentsPushes_ThroughItsGroup_AgainAfterAReconnect()
    {
        // Not disposed through "await using", because the test stops this host partway through and
        // starts a new one.
        var host = await StartHost();
        var url = host.Urls.First();
        var cut = Render<RennedexServerMonitor>(p => p
            .Add(m => m.HubUrl, url + "/rennedex-servermonitorhub")
            .Add(m => m.ShowServerLogs, true)
            .Add(m => m.ShowProcessList, false)
            .Add(m => m.Servers, [new() { FriendlyName = "Here", Domain = "localhost" }, new() { FriendlyName = "Far", Domain = "agent-t" }]));
        string RemoteCpu() => cut.FindAll(".rennedex-monitor-server-section")[1].QuerySelector(".rennedex-mon-cpu-color")!.TextContent;

        var agent = Connect(host);
        await agent.StartAsync();
        await PushUntil(agent, 42.5, () => RemoteCpu() == "42.5%");
        await agent.InvokeAsync("PushRemoteLogLines", "agent-t", new LogLineBatch { Files = [new LogFileLines { Label = "far.log", Lines = ["from far"] }] });
        cut.WaitForAssertion(() => Assert.Equal("from far", cut.Find("[data-log-id='agent-t-log-far.log']").TextContent), Wait);
        Assert.Equal(new[] { "Here", "Far" }, cut.FindAll(".rennedex-monitor-server-title").Select(e => e.TextContent));
        await agent.DisposeAsync();

        // The same address again: the component's connection comes back with a new id.
        await host.StopAsync();
        await host.DisposeAsync();
        // A new host on the same URL, so the component's retry reaches it.
        await using var again = await StartHost(url);
        await using var agent2 = Connect(again);
        await agent2.StartAsync();
        await PushUntil(agent2, 17.5, () => RemoteCpu() == "17.5%");
    }

    /// <summary>Pushes until the component shows it; a reconnect can take until the client's 10 s retry.</summary>
    private static async Task PushUntil(HubConnection agent, double cpu, Func<bool> shown)
    {
        var snapshot = new ServerMetricsSnapshot { Cpu = new CpuMetrics { TotalPercent = cpu, PerCorePercent = [cpu], ProcessorCount = 1 } };
        await WaitUntil(async () =>
        {
            // Pushes sent before the component has rejoined the agent's group are lost, so the
            // push repeats on every poll.
            await agent.InvokeAsync("PushRemoteMetrics", "agent-t", snapshot);
            return shown();
        }, Reconnect);
    }

    /// <summary>Polls: data that reaches the browser side only through JS calls causes no render to wait for.</summary>
    internal static Task WaitUntil(Func<bool> condition, TimeSpan? timeout = null) =>
        WaitUntil(() => Task.FromResult(condition()), timeout);

    /// <summary>Polls with a condition that awaits, so no pool thread is blocked while the suite runs in parallel.</summary>
    internal static async Task WaitUntil(Func<Task<bool>> condition, TimeSpan? timeout = null)
    {
        var until = DateTime.UtcNow + (timeout ?? Wait);
        while (!await condition())
        {
            // Checked only after a failed condition, so a condition already met never times out.
            Assert.True(DateTime.UtcNow < until, "timed out");
            await Task.Delay(200);
        }
    }
}
