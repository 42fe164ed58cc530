// STAND-IN for the remote monitor agent that runs on each monitored server. Nothing in the
// project pushes remote data, so this console program does: every interval it reads this machine
// with ServerMetricsCollector and the given log files with LogStreamCollector, and hands both to
// the monitor hub as the given server id (PushRemoteMetrics / PushRemoteLogLines). The server id
// must equal the Domain of a non-local Servers entry of RennedexServerMonitor.
//
//   dotnet run --project stubs/Rennedex.ServerMonitor.AgentStandIn -- \
//       --hub http://127.0.0.1:5080/rennedex-servermonitorhub --server agent-1 [--interval 2000] [--log FILE]...
using Microsoft.AspNetCore.SignalR.Client;
using Rennedex.PowerTools.Blazor.ServerMonitor;

string Arg(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var hubUrl = Arg("--hub", Environment.GetEnvironmentVariable("RENNEDEX_MONITOR_HUB") ?? "http://127.0.0.1:5080/rennedex-servermonitorhub");
var serverId = Arg("--server", "agent-1");
var interval = int.Parse(Arg("--interval", "2000"));
var logFiles = args.Where((_, i) => i > 0 && args[i - 1] == "--log").ToArray();

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };

await using var connection = new HubConnectionBuilder().WithUrl(hubUrl).WithAutomaticReconnect().Build();
await connection.StartAsync(stop.Token);
Console.WriteLine($"Pushing metrics for '{serverId}' to {hubUrl} every {interval} ms.");

using var collector = new ServerMetricsCollector();
using var logs = new LogStreamCollector(logFiles);
try
{
    while (!stop.IsCancellationRequested)
    {
        var snapshot = collector.Collect(true, true, true, true, true, true);
        var batch = logs.CollectNewLines();
        // While the web host is away the readings of this tick are dropped; a connection that
        // gave up reconnecting is started again.
        try
        {
            if (connection.State == HubConnectionState.Disconnected)
                await connection.StartAsync(stop.Token);
            await connection.InvokeAsync("PushRemoteMetrics", serverId, snapshot, stop.Token);
            if (batch != null)
                await connection.InvokeAsync("PushRemoteLogLines", serverId, batch, stop.Token);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Console.WriteLine($"Push failed: {e.Message}");
        }
        await Task.Delay(interval, stop.Token);
    }
}
catch (OperationCanceledException) { }
