using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Rennedex.PowerTools.Blazor.ServerMonitor;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// SignalR creates a new hub instance for each call, so anything that must outlive one call, such
/// as sessions or config, is kept in static fields.
/// </summary>
public class RennedexServerMonitorHub : Hub
{
    /// <summary>Keyed by SignalR connectionId so disconnects find the right session</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, MonitorSession> _sessions = new();

    /// <summary>Log file paths read once from server config (not per-client)</summary>
    private static string[]? _localLogFilePaths;

    /// <summary>
    /// Only the first instance built with a config fills the log paths; later instances never
    /// re-read them. A missing section becomes an empty array, so log streaming stays off.
    /// </summary>
    public RennedexServerMonitorHub(IConfiguration? config = null)
    {
        if (_localLogFilePaths == null && config != null)
        {
            _localLogFilePaths = config.GetSection("ServerMonitor:LogFiles").Get<string[]>() ?? Array.Empty<string>();
        }
    }

    /// <summary>
    /// Client calls this to request a monitoring stream.
    /// intervalMs: how often to push metrics (at least 100ms).
    /// Module flags control which modules are active for this session.
    /// </summary>
    public Task StartMonitoring(
        int intervalMs,
        bool showCpu,
        bool showGpu,
        bool showMemory,
        bool showNetwork,
        bool showProcesses,
        bool showSystemInfo = false,
        bool showServerLogs = false)
    {
        var connId = Context.ConnectionId;

        // Cancels any loop already running for this connection, so calling this twice never leaves
        // two loops pushing to one client.
        StopExisting(connId);

        var cts = new CancellationTokenSource();
        var collector = new ServerMetricsCollector();

        var session = new MonitorSession(collector, cts)
        {
            ShowCpu = showCpu,
            ShowGpu = showGpu,
            ShowMemory = showMemory,
            ShowNetwork = showNetwork,
            ShowProcesses = showProcesses,
            ShowSystemInfo = showSystemInfo,
            ShowServerLogs = showServerLogs
        };

        // Create log collector if needed
        LogStreamCollector? logCollector = null;
        if (showServerLogs)
        {
            var paths = _localLogFilePaths;
            if (paths != null && paths.Length > 0)
            {
                logCollector = new LogStreamCollector(_localLogFilePaths!);
                session.LogCollector = logCollector;
            }
        }

        // The session is stored before the loop starts, so an UpdateModules call that arrives
        // right away still finds it.
        _sessions[connId] = session;

        // The client proxy is captured here because the background loop runs after this hub
        // instance and its Context are gone.
        var client = Clients.Client(Context.ConnectionId);
        var ct = cts.Token;
        // Requests below 100 ms are raised to 100 ms; for example, 0 or -5 becomes 100.
        var interval = Math.Max(intervalMs, 100);

        // Fire-and-forget, so the hub call returns at once while the loop keeps running until its
        // token is cancelled.
        _ = Task.Run(async () =>
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Flags are read from the session on every tick, so UpdateModules takes effect
                    // on the next push.
                    var snap = collector.Collect(
                        session.ShowCpu,
                        session.ShowGpu,
                        session.ShowMemory,
                        session.ShowNetwork,
                        session.ShowProcesses,
                        session.ShowSystemInfo);

                    await client.SendAsync("ReceiveMetrics", snap, ct);

                    // Collect and send log lines separately
                    if (session.ShowServerLogs && session.LogCollector != null)
                    {
                        var logBatch = session.LogCollector.CollectNewLines();
                        // A null batch means there is nothing new, and no message is sent.
                        if (logBatch != null)
                        {
                            await client.SendAsync("ReceiveLogLines", logBatch, ct);
                        }
                    }

                    // Passing the token lets a cancel end the wait at once instead of after a full
                    // interval.
                    await Task.Delay(interval, ct);
                }
            }
            catch (OperationCanceledException) { }
            catch { /* client disconnected */ }
            finally
            {
                // Runs however the loop ends: on cancel, on a failed send or on a collector
                // exception.
                collector.Dispose();
                session.LogCollector?.Dispose();
            }
        }, ct);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Client calls this to update which modules are active without restarting the loop.
    /// </summary>
    public Task UpdateModules(
        bool showCpu,
        bool showGpu,
        bool showMemory,
        bool showNetwork,
        bool showProcesses,
        bool showSystemInfo = false,
        bool showServerLogs = false)
    {
        // An unknown connection, for example one that never started or already stopped, is
        // ignored.
        if (_sessions.TryGetValue(Context.ConnectionId, out var session))
        {
            session.ShowCpu = showCpu;
            session.ShowGpu = showGpu;
            session.ShowMemory = showMemory;
            session.ShowNetwork = showNetwork;
            session.ShowProcesses = showProcesses;
            session.ShowSystemInfo = showSystemInfo;
            session.ShowServerLogs = showServerLogs;

            // Manage log collector lifecycle
            if (showServerLogs && session.LogCollector == null)
            {
                // Create log collector if toggling on
                var paths = _localLogFilePaths;
                if (paths != null && paths.Length > 0)
                {
                    session.LogCollector = new LogStreamCollector(_localLogFilePaths!);
                }
            }
            else if (!showServerLogs && session.LogCollector != null)
            {
                // Dispose log collector if toggling off
                session.LogCollector.Dispose();
                // Clearing the reference lets the loop skip logs and lets a later toggle-on create
                // a fresh collector.
                session.LogCollector = null;
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Client calls this to stop the monitoring loop without disconnecting.
    /// </summary>
    public Task StopMonitoring()
    {
        StopExisting(Context.ConnectionId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the server OS platform.
    /// </summary>
    public Task<string> GetServerPlatform()
    {
        if (System.OperatingSystem.IsWindows()) return Task.FromResult("Windows");
        if (System.OperatingSystem.IsMacOS()) return Task.FromResult("macOS");
        // Any OS that is not Windows or macOS is reported as Linux.
        return Task.FromResult("Linux");
    }

    /// <summary>
    /// Push remote server metrics into a SignalR group.
    /// Clients subscribed to the group receive the data via ReceiveRemoteMetrics.
    /// </summary>
    public async Task PushRemoteMetrics(string serverId, ServerMetricsSnapshot snapshot)
    {
        // The "monitor-" prefix must match the group name used in SubscribeToServer and
        // UnsubscribeFromServer.
        await Clients.Group("monitor-" + serverId).SendAsync("ReceiveRemoteMetrics", serverId, snapshot);
    }

    /// <summary>
    /// Push remote log lines into a SignalR group.
    /// </summary>
    public async Task PushRemoteLogLines(string serverId, LogLineBatch batch)
    {
        await Clients.Group("monitor-" + serverId).SendAsync("ReceiveRemoteLogLines", serverId, batch);
    }

    /// <summary>
    /// Subscribe this connection to receive metrics for a remote server.
    /// </summary>
    public async Task SubscribeToServer(string serverId)
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, "monitor-" + serverId);
    }

    /// <summary>
    /// Unsubscribe from a remote server's metrics.
    /// </summary>
    public async Task UnsubscribeFromServer(string serverId)
    {
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, "monitor-" + serverId);
    }

    /// <summary>
    /// Cleanup on disconnect (browser tab close, network drop, etc.).
    /// </summary>
    public override Task OnDisconnectedAsync(Exception? exception)
    {
        StopExisting(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// TryRemove lets only one caller tear down a session; a missing key does nothing. The loop's
    /// own finally block disposes the metrics collector.
    /// </summary>
    private static void StopExisting(string key)
    {
        if (_sessions.TryRemove(key, out var existing))
        {
            existing.LogCollector?.Dispose();
            // Cancel comes before Dispose so the loop sees the cancelled token.
            existing.Cts.Cancel();
            existing.Cts.Dispose();
        }
    }

    /// <summary>
    /// Show flags are mutable so UpdateModules can change them while the loop is reading them.
    /// </summary>
    private record MonitorSession(
        ServerMetricsCollector Collector,
        CancellationTokenSource Cts)
    {
        public bool ShowCpu { get; set; } = true;
        public bool ShowGpu { get; set; } = true;
        public bool ShowMemory { get; set; } = true;
        public bool ShowNetwork { get; set; } = true;
        public bool ShowProcesses { get; set; } = true;
        public bool ShowSystemInfo { get; set; }
        public bool ShowServerLogs { get; set; } = false;
        public LogStreamCollector? LogCollector { get; set; }
    }
}
