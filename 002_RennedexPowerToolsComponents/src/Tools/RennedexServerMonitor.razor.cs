/*
 * Shows a live dashboard of CPU, GPU, memory, network, process, system-info and log data for one
 * or more servers, built by hand in BuildRenderTree. Each enabled server gets a ServerState with
 * rolling histories and last-seen values. After the first render, one data source is chosen:
 * synthetic generators in sandbox mode, in-process collectors polled by a background loop when
 * rendering interactively on the server, or a SignalR hub that pushes snapshots. Every snapshot or
 * log batch passes through ApplySnapshot or ApplyLogBatch, then the optional metrics callback, a
 * push of normalized series to a JavaScript chart module, and a re-render. OnParametersSetAsync
 * compares parameters with saved copies to decide between rebuilding servers, restarting
 * collection or only re-creating charts, and DisposeAsync tears everything down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rennedex.PowerTools.Blazor.ServerMonitor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Gets ResponsiveClass, IsMobile and IsTabletOrMobile from the responsive base class, and these
/// drive the layout choices in BuildRenderTree. It implements IAsyncDisposable so the renderer
/// awaits the hub and JS module cleanup in DisposeAsync instead of dropping them.
/// </summary>
public class RennedexServerMonitor : RennedexResponsiveComponentBase, IAsyncDisposable
{
    /// <summary>
    /// One of two optional cascaded sources of translated text read by L; when neither is cascaded,
    /// every label falls back to its built-in English text.
    /// </summary>
    [CascadingParameter] public RennedexRootComponentBase? RennedexAppState { get; set; }
    [CascadingParameter] public RennedexCultureState? CultureState { get; set; }

    /// <summary>
    /// Tries the cascaded culture state first, then the app state, and uses the fallback only when
    /// both are missing or return null. For example, with nothing cascaded,
    /// L("ServerMonitor_Title", "Server Monitor") yields "Server Monitor". An empty string from
    /// either source is returned as is.
    /// </summary>
    private string L(string key, string fallback) =>
        CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

    /// <summary>
    /// The stylesheet in MonitorStyles selects on rennedex-server-monitor--tablet and
    /// rennedex-server-monitor--mobile, so this prefix has to stay in step with those selectors or
    /// the tablet and mobile grid rules stop applying.
    /// </summary>
    protected override string ResponsiveModifierPrefix => "rennedex-server-monitor";

    /// <summary>
    /// Each Show flag turns one section on or off in rendering, in chart definitions and in what
    /// the collectors or the hub are asked to gather. OnParametersSetAsync compares all of them
    /// with their saved copies, and any change restarts collection or sends UpdateModules, then
    /// re-creates the charts.
    /// </summary>
    [Parameter] public bool ShowCPUMetrics { get; set; } = true;
    [Parameter] public bool ShowGPUMetrics { get; set; } = true;
    [Parameter] public bool ShowMemoryMetrics { get; set; } = true;
    [Parameter] public bool ShowNetworkUsage { get; set; } = true;
    [Parameter] public bool ShowProcessList { get; set; } = true;
    /// <summary>
    /// Unlike the other module flags, this one defaults to off, so system information appears only
    /// when the caller asks for it.
    /// </summary>
    [Parameter] public bool ShowSystemInfo { get; set; }
    /// <summary>
    /// When false, the header is not rendered and the root gets the frameless class. That also
    /// hides the filter button the header carries on tablet and mobile.
    /// </summary>
    [Parameter] public bool ShowServerMonitorFrame { get; set; } = true;
    /// <summary>
    /// Milliseconds between samples. Every consumer floors it at 1000, so 250 runs at one second
    /// and 2000 stays at two. With MaxHistory 60, the default gives two minutes of history.
    /// </summary>
    [Parameter] public int RefreshInterval { get; set; } = 2000;
    /// <summary>
    /// Mapped to a CSS class in BuildRenderTree; any value not listed there falls to the dark
    /// palette. A change after charts exist also calls refreshTheme in the JS module.
    /// </summary>
    [Parameter] public ServerMonitorTheme Theme { get; set; }
    /// <summary>
    /// Height is written to the root style only when it is non-empty, while Width is always
    /// written. Style is appended last, so it can override both.
    /// </summary>
    [Parameter] public string? Height { get; set; }
    [Parameter] public string Width { get; set; } = "100%";
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public string? Style { get; set; }
    /// <summary>
    /// Caps the rows kept in SortedProcessList through Take. The section header still reports the
    /// full count, so 180 processes with the default show as "showing 50 of 180".
    /// </summary>
    [Parameter] public int MaxDisplayedProcesses { get; set; } = 50;
    /// <summary>
    /// Only entries with IsEnabled set are used, and each Domain becomes the server's key and id.
    /// Change detection compares the list reference, so assigning a new list rebuilds everything,
    /// while adding to the same list instance goes unnoticed.
    /// </summary>
    [Parameter] public List<RennedexServerMonitorConfig>? Servers { get; set; }
    /// <summary>
    /// Raised once per non-null section of every snapshot, for every server, so one sample with
    /// four sections produces four awaited calls.
    /// </summary>
    [Parameter] public EventCallback<ServerMetricsCallbackData> OnMetricsReceived { get; set; }
    /// <summary>
    /// Resolved against the app's base URI with ToAbsoluteUri, so a relative path like the default
    /// reaches the hub on the same host that serves the app.
    /// </summary>
    [Parameter] public string HubUrl { get; set; } = "/rennedex-servermonitorhub";
    /// <summary>
    /// Only the raw value of this flag is tracked for change detection. A production base host
    /// turns sandbox mode on through EffectiveSandbox no matter what this is set to.
    /// </summary>
    [Parameter] public bool UseSandboxData { get; set; }
    /// <summary>
    /// Logs come from synthetic batches in sandbox mode, from LogFilePaths through a local
    /// collector in server mode, and from hub log messages otherwise.
    /// </summary>
    [Parameter] public bool ShowServerLogs { get; set; }
    /// <summary>
    /// Read only when StartServerCollection builds local log collectors. A null or empty array
    /// leaves local states without log files, and the log section then shows its "No log files
    /// configured" text.
    /// </summary>
    [Parameter] public string[]? LogFilePaths { get; set; }
    /// <summary>
    /// Rendered inline under the header on desktop, and inside a summonable panel opened by the
    /// header button on tablet and mobile.
    /// </summary>
    [Parameter] public RenderFragment? FilterContent { get; set; }
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

    // ---- state ----

    private readonly string _componentId = $"rennedex-srvmon-{Guid.NewGuid():N}"[..23];
    /// <summary>
    /// Stays null until OnAfterRenderAsync imports the module. Every JS call checks it first, so
    /// chart, scroll and theme work is skipped until then.
    /// </summary>
    private IJSObjectReference? _jsModule;
    /// <summary>
    /// Created in OnInitialized so it exists before the first render hands it to
    /// initResizeObserver. It is disposed last in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<RennedexServerMonitor>? _dotNetRef;
    /// <summary>
    /// Set once on the first render so setup runs once. OnParametersSetAsync ignores every call
    /// made before it is set, because the first-render setup already reads the current parameters.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Null when no hub was needed, or when a start attempt failed and the connection was
    /// discarded. Each caller checks it or rebuilds it before use.
    /// </summary>
    private HubConnection? _hubConnection;
    /// <summary>
    /// Filled from the process's own OS in server mode and from the hub's GetServerPlatform reply
    /// otherwise. When empty, the header omits the platform badge.
    /// </summary>
    private string _serverPlatform = "";
    /// <summary>
    /// Set by tapping a mobile card and cleared when the detail panel closes. BuildRenderTree shows
    /// the panel only while this id still matches a current server.
    /// </summary>
    private string? _expandedServerId;
    private bool _filterPanelOpen;
    /// <summary>
    /// Controls the single background loop. Each Start method cancels and replaces it, and
    /// StopCollection cancels it and sets it to null, so at most one loop is meant to be running.
    /// </summary>
    private CancellationTokenSource? _timerCts;

    // Per-server state
    private readonly Dictionary<string, ServerState> _serverStates = new();
    private readonly List<ServerState> _orderedStates = new();

    /// <summary>
    /// Holds everything rendered for one server: rolling histories, last readings, sort settings,
    /// log buffers and its data source. The loops and hub handlers write to it only inside
    /// InvokeAsync, so updates and rendering run on the same dispatcher instead of interleaving.
    /// </summary>
    private sealed class ServerState
    {
        /// <summary>
        /// Always equal to Domain, as set in InitializeServerStates. It is used as the dictionary
        /// key, the hub subscription argument and the prefix of chart and log element ids.
        /// </summary>
        public string ServerId { get; init; } = "";
        public string FriendlyName { get; init; } = "";
        public string Domain { get; init; } = "";

        /// <summary>
        /// Percent series of at most MaxHistory entries kept by AddToHistory. The newest value is
        /// last, and it is the one shown as the current figure.
        /// </summary>
        public readonly List<double> CpuHistory = new();
        public readonly List<double> GpuHistory = new();
        public readonly List<double> MemHistory = new();
        /// <summary>
        /// Interface names in order of first appearance. Names are added and never removed for the
        /// lifetime of this state, so an interface that goes away keeps its card with frozen
        /// history.
        /// </summary>
        public readonly List<string> NetInterfaces = new();
        /// <summary>
        /// Bytes-per-second series per interface, created together in ApplySnapshot so every name
        /// in NetInterfaces has both a send and a receive list.
        /// </summary>
        public readonly Dictionary<string, List<double>> NetSendHistory = new();
        public readonly Dictionary<string, List<double>> NetRecvHistory = new();

        /// <summary>
        /// Stays at default until the first snapshot arrives. The header skips default values when
        /// it picks the most recent time across servers.
        /// </summary>
        public DateTime LastUpdate;
        /// <summary>
        /// Its length fixes the core count used for the core bars and for the size of
        /// CoreTopProcess.
        /// </summary>
        public double[]? LastCpuCores;
        /// <summary>
        /// Updated whenever a snapshot carries a GPU section. InitChartsAsync defines a GPU chart
        /// only if this is true at that moment, and the GPU card switches between chart and notice
        /// on it.
        /// </summary>
        public bool GpuAvailable;
        public string? GpuName;
        public long GpuMemUsed, GpuMemTotal;
        public double? GpuTemp;
        public long LastMemTotal, LastMemUsed, LastMemProcess;
        /// <summary>
        /// The full array from the latest snapshot that contained processes, kept so header clicks
        /// can re-sort without waiting for new data.
        /// </summary>
        public ProcessInfo[]? CurrentProcesses;
        public SystemInfoData? SystemInfo;
        /// <summary>
        /// A fresh state sorts by CPU, descending.
        /// </summary>
        public string? SortColumn = "CpuPercent";
        public bool SortDescending = true;
        /// <summary>
        /// The sorted and capped copy that Virtualize renders. It is rebuilt by
        /// UpdateSortedProcessList on every process snapshot and on every header click.
        /// </summary>
        public List<ProcessInfo> SortedProcessList = new();
        /// <summary>
        /// One label per core giving the busiest process seen on that core, or null where none
        /// qualified. It is read by the per-core bar tooltips.
        /// </summary>
        public string[]? CoreTopProcess;

        // Log streaming
        public readonly Dictionary<string, LinkedList<string>> LogBuffers = new();
        /// <summary>
        /// File labels in order of first appearance. Both the log panels and the scroll calls
        /// iterate this list.
        /// </summary>
        public readonly List<string> LogFileLabels = new();

        // Sandbox
        public SyntheticLogGenerator? SyntheticLogGen;
        /// <summary>
        /// Created only by StartServerCollection, for local states when logs are shown and paths
        /// are given. StopCollection disposes it.
        /// </summary>
        public LogStreamCollector? LogCollector;

        // Engines
        public SyntheticMetricsGenerator? SyntheticGen;
        /// <summary>
        /// The in-process collector for local states in server mode. It is replaced on every
        /// StartServerCollection and disposed by StopCollection.
        /// </summary>
        public ServerMetricsCollector? Collector;

        /// <summary>
        /// Only these two exact strings count as local. Any other Domain, including the host's own
        /// name, is treated as remote and fed only through the hub.
        /// </summary>
        public bool IsLocal => Domain is "localhost" or "127.0.0.1";
    }

    /// <summary>
    /// Number of samples kept per series. It also sets the chart x-step: 298 / 59 is about 5.05
    /// viewBox units per sample.
    /// </summary>
    private const int MaxHistory = 60;
    /// <summary>
    /// Per-file line cap. Older lines are dropped from the front as new ones arrive.
    /// </summary>
    private const int MaxLogLines = 500;

    // ---- production hostname detection ----
    private static readonly string[] _productionHostnames = ["www.widgetdemo.example", "widgetdemo.example"];

    /// <summary>
    /// True when the component renders through the interactive server renderer. In that case
    /// collectors can read the host directly; otherwise local metrics come from the hub.
    /// </summary>
    private bool IsServerMode => RendererInfo.Name == "Server";

    /// <summary>
    /// Parses NavigationManager.BaseUri on every read. It feeds EffectiveSandbox, which the
    /// lifecycle and loop-setup methods check repeatedly.
    /// </summary>
    private bool IsProductionHost =>
        _productionHostnames.Contains(new Uri(NavigationManager.BaseUri).Host, StringComparer.OrdinalIgnoreCase);

    private bool EffectiveSandbox => UseSandboxData || IsProductionHost;

    /// <summary>
    /// Servers are counted after filtering and after the localhost fallback, so zero enabled
    /// servers still yields one state and a single-server layout.
    /// </summary>
    private bool IsMultiServer => _orderedStates.Count > 1;

    // ---- lifecycle ----

    protected override void OnInitialized()
    {
        // Created here so the reference exists before OnAfterRenderAsync passes it to the JS
        // module.
        _dotNetRef = DotNetObjectReference.Create(this);
        // Reports the OS of the process running the component, which in server mode is the web
        // host. Outside server mode it stays empty until the hub answers GetServerPlatform.
        _serverPlatform = IsServerMode
            ? (OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux")
            : "";
        // The states must exist before the first render so BuildRenderTree has sections to draw.
        // SaveModuleState then records the starting parameters that later changes are compared
        // against.
        InitializeServerStates();
        SaveModuleState();
    }

    /// <summary>
    /// Drops all existing states and their histories, then builds fresh ones from the current
    /// parameters. Callers that may have running collectors call StopCollection first, because the
    /// old states are no longer reachable afterwards.
    /// </summary>
    private void InitializeServerStates()
    {
        _serverStates.Clear();
        _orderedStates.Clear();

        // For example, two configured servers with one disabled give one state. A null list, or
        // one with nothing enabled, falls back to a single localhost entry named "This web host".
        var configs = Servers?.Where(s => s.IsEnabled).ToList();
        if (configs is null || configs.Count == 0)
            configs = [new RennedexServerMonitorConfig { FriendlyName = "This web host", Domain = "localhost", IsEnabled = true }];

        foreach (var config in configs)
        {
            var state = new ServerState
            {
                ServerId = config.Domain,
                FriendlyName = config.FriendlyName,
                Domain = config.Domain
            };

            // Outside sandbox mode, no source is attached here. Local states get a Collector in
            // StartServerCollection, and remote states receive data only through hub messages.
            if (EffectiveSandbox)
            {
                // Generators are created only in sandbox mode. The log generator is created here
                // if logs are shown already, else by StartSandboxCollection once they are.
                state.SyntheticGen = new SyntheticMetricsGenerator(config.FriendlyName);
                if (ShowServerLogs)
                    state.SyntheticLogGen = new SyntheticLogGenerator(config.FriendlyName);
            }

            // Indexed by Domain, the same value the hub sends back as serverId in
            // ReceiveRemoteMetrics and ReceiveRemoteLogLines.
            _serverStates[config.Domain] = state;
            _orderedStates.Add(state);
        }
    }

    /// <summary>
    /// JS interop is only available after a render, so module import, chart setup and the choice of
    /// data source all happen here, once.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || _initialized) return;
        _initialized = true;

        // Loaded from the library's static web assets. Every later JS call goes through this
        // module reference.
        _jsModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
            "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexServerMonitor.js");
        // Gives the module the root element id and a reference back to this component.
        await _jsModule.InvokeVoidAsync("initResizeObserver", _componentId, _dotNetRef);

        // Chart definitions come from the flags and state as they are now. Before any snapshot has
        // arrived, no interfaces are known and GpuAvailable is false, so only CPU and memory
        // charts are defined until ReinitChartsAsync runs.
        await InitChartsAsync();

        if (EffectiveSandbox)
        {
            // Sandbox mode never opens a hub connection. All data is synthetic and produced inside
            // the component.
            StartSandboxCollection();
        }
        else if (IsServerMode)
        {
            // Local servers are read in-process here, so the hub is needed only if some entry is
            // remote.
            StartServerCollection();

            if (_orderedStates.Any(s => !s.IsLocal))
            {
                await InitHubConnection();
                foreach (var s in _orderedStates.Where(s => !s.IsLocal))
                {
                    // Each remote server is subscribed on its own. A failed call is ignored and
                    // only leaves that server without data, while the others still subscribe.
                    try { await _hubConnection!.InvokeAsync("SubscribeToServer", s.ServerId); } catch { }
                }
            }
        }
        else
        {
            // Without the server renderer, the component cannot read the host directly.
            // StartHubMonitoring asks the hub to sample its own machine, and those ReceiveMetrics
            // pushes land on the first local state.
            await InitHubConnection();
            await StartHubMonitoring();
            foreach (var s in _orderedStates.Where(s => !s.IsLocal))
            {
                try { await _hubConnection!.InvokeAsync("SubscribeToServer", s.ServerId); } catch { }
            }
        }
    }

    /// <summary>
    /// Runs after every parameter set, including each parent re-render. Nothing is done before
    /// first-render setup, since OnAfterRenderAsync starts everything from the current values.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (!_initialized) return;

        // The theme is applied to existing charts only. Before charts exist, InitChartsAsync
        // records the theme it was built with, so nothing is lost.
        if (Theme != _prevTheme && _chartsInitialized && _jsModule is not null)
        {
            _prevTheme = Theme;
            try { await _jsModule.InvokeVoidAsync("refreshTheme", _componentId); } catch { }
        }

        // Compares the raw parameter, not EffectiveSandbox, so only a change the caller makes to
        // UseSandboxData takes this path.
        var sandboxModeChanged = UseSandboxData != _prevUseSandbox;
        // A reference check: a new list with the same content still counts as a change and causes
        // a full rebuild.
        var serversChanged = !ReferenceEquals(Servers, _prevServers);

        // A change of sandbox mode or server list stops collection, rebuilds all states, saves the
        // new baseline, restarts the matching source and re-creates charts. Histories start empty
        // again.
        if (sandboxModeChanged || serversChanged)
        {
            // Must run before InitializeServerStates, because the collectors to dispose are
            // reached through _orderedStates, which is about to be cleared.
            StopCollection();
            InitializeServerStates();
            SaveModuleState();

            if (EffectiveSandbox)
            {
                StartSandboxCollection();
            }
            else if (IsServerMode)
            {
                StartServerCollection();
                if (_orderedStates.Any(s => !s.IsLocal))
                {
                    // An existing connection is reused. A null one, either never created or
                    // dropped after a failed start, is built again here, which is the retry path
                    // InitHubConnection refers to.
                    if (_hubConnection is null) await InitHubConnection();
                    foreach (var s in _orderedStates.Where(s => !s.IsLocal))
                    {
                        try { await _hubConnection!.InvokeAsync("SubscribeToServer", s.ServerId); } catch { }
                    }
                }
            }
            else
            {
                // Hub-only mode restarts hub monitoring with the current interval and flags, then
                // subscribes any remote servers.
                if (_hubConnection is null) await InitHubConnection();
                await StartHubMonitoring();
                foreach (var s in _orderedStates.Where(s => !s.IsLocal))
                {
                    try { await _hubConnection!.InvokeAsync("SubscribeToServer", s.ServerId); } catch { }
                }
            }

            // The server set changed, so chart ids with the old server prefixes are replaced by a
            // fresh set of definitions.
            await ReinitChartsAsync();
        }
        else
        {
            // A lighter path for when servers and sandbox mode are unchanged: only module
            // visibility or the refresh interval is checked.
            var modulesChanged = ShowCPUMetrics != _prevShowCpu ||
                                 ShowGPUMetrics != _prevShowGpu ||
                                 ShowMemoryMetrics != _prevShowMem ||
                                 ShowNetworkUsage != _prevShowNet ||
                                 ShowProcessList != _prevShowProc ||
                                 ShowSystemInfo != _prevShowSysInfo ||
                                 ShowServerLogs != _prevShowServerLogs;
            var intervalChanged = RefreshInterval != _prevInterval;

            if (modulesChanged || intervalChanged)
            {
                // Records the new flags and interval. Servers and UseSandboxData are saved too,
                // but they are unchanged on this path.
                SaveModuleState();

                // The sandbox loop captures the interval at start and creates log generators only
                // at start, so turning logs on or changing the interval takes a restart.
                if (EffectiveSandbox)
                {
                    StopCollection();
                    StartSandboxCollection();
                }
                else if (IsServerMode)
                {
                    // Collect already reads the flags on each tick, but the interval and the log
                    // collectors are fixed when the loop starts, so it is restarted here as well.
                    StopCollection();
                    StartServerCollection();
                }
                else if (_hubConnection is not null)
                {
                    // The hub receives the interval only through StartMonitoring. An interval
                    // change therefore stops and restarts monitoring, while a change to modules
                    // alone goes through UpdateModules.
                    if (intervalChanged)
                    {
                        try { await _hubConnection.InvokeAsync("StopMonitoring"); } catch { }
                        await StartHubMonitoring();
                    }
                    else
                    {
                        try
                        {
                            // The arguments follow the same order as the module flags in
                            // StartMonitoring: CPU, GPU, memory, network, processes, system info,
                            // logs.
                            await _hubConnection.InvokeAsync("UpdateModules",
                                ShowCPUMetrics, ShowGPUMetrics, ShowMemoryMetrics,
                                ShowNetworkUsage, ShowProcessList, ShowSystemInfo, ShowServerLogs);
                        }
                        catch { }
                    }
                }

                // A change to the interval alone leaves the charts as they are, because chart
                // definitions depend only on which modules are shown.
                if (modulesChanged)
                    await ReinitChartsAsync();
            }
        }
    }

    // Previous values for change detection
    private bool _prevShowCpu, _prevShowGpu, _prevShowMem, _prevShowNet, _prevShowProc, _prevShowSysInfo;
    private int _prevInterval;
    private bool _prevUseSandbox;
    private List<RennedexServerMonitorConfig>? _prevServers;
    private bool _prevShowServerLogs;
    /// <summary>
    /// The result of the last initCharts call. While true, data is pushed to the canvases and the
    /// SVG fallbacks get the hidden class.
    /// </summary>
    private bool _chartsInitialized;
    /// <summary>
    /// Updated by both the theme check and InitChartsAsync, so a theme set before charts exist does
    /// not trigger a redundant refresh later.
    /// </summary>
    private ServerMonitorTheme _prevTheme;

    /// <summary>
    /// Copies every parameter that change detection reads. It is called at start and after each
    /// handled change, so the next comparison measures against what is currently running.
    /// </summary>
    private void SaveModuleState()
    {
        _prevShowCpu = ShowCPUMetrics;
        _prevShowGpu = ShowGPUMetrics;
        _prevShowMem = ShowMemoryMetrics;
        _prevShowNet = ShowNetworkUsage;
        _prevShowProc = ShowProcessList;
        _prevShowSysInfo = ShowSystemInfo;
        _prevInterval = RefreshInterval;
        _prevUseSandbox = UseSandboxData;
        _prevServers = Servers;
        _prevShowServerLogs = ShowServerLogs;
    }

    // ---- sandbox collection ----

    private void StartSandboxCollection()
    {
        // Cancelling first stops any previous loop at its next check or delay. The new source then
        // gives this loop its own token.
        _timerCts?.Cancel();
        _timerCts?.Dispose();
        _timerCts = new CancellationTokenSource();
        var ct = _timerCts.Token;
        // Floors the interval at one second, so a RefreshInterval of 300 ticks every 1000 ms.
        var interval = Math.Max(RefreshInterval, 1000);
        // Turning logs on restarts this loop, so sandbox states get their log generator here.
        if (ShowServerLogs)
        {
            // Only sandbox states have SyntheticGen, so remote and local entries built outside
            // sandbox mode never get a log generator here.
            foreach (var state in _orderedStates.Where(s => s.SyntheticGen is not null))
                state.SyntheticLogGen ??= new SyntheticLogGenerator(state.FriendlyName);
        }
        // A fire-and-forget loop on the thread pool. Passing the token to Task.Run also keeps the
        // loop from starting if it was cancelled before being scheduled.
        _ = Task.Run(async () =>
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Servers are processed one after another in each tick. Snapshot generation
                    // happens off the dispatcher, and only the state changes and rendering go
                    // through InvokeAsync.
                    foreach (var state in _orderedStates)
                    {
                        // States without a generator are skipped rather than given zero data, so
                        // their cards keep their previous values.
                        if (state.SyntheticGen is null) continue;
                        var snapshot = state.SyntheticGen.NextSnapshot();
                        // The InvokeAsync call is awaited, so the next server, and the delay, wait
                        // until this server's update, callback, chart push and re-render have
                        // finished.
                        await InvokeAsync(async () =>
                        {
                            ApplySnapshot(state, snapshot);
                            // Logs are checked against the live flag on each tick, so turning logs
                            // off stops new batches without a restart.
                            if (ShowServerLogs && state.SyntheticLogGen is not null)
                            {
                                var batch = state.SyntheticLogGen.NextBatch();
                                ApplyLogBatch(state, batch);
                                await ScrollLogsToBottom(state);
                            }
                            // The callback runs before the chart push, so a slow subscriber delays
                            // the chart and render for this server.
                            await FireMetricsCallback(state, snapshot);
                            if (_chartsInitialized)
                            {
                                // Pushes every server's histories, not just this one, so with N
                                // servers the full chart payload is sent N times per tick.
                                await PushChartDataAsync();
                            }
                            // Requests a re-render of the whole component after each server's
                            // update, so one tick over two servers renders twice.
                            StateHasChanged();
                        });
                    }
                    // Task.Delay throws OperationCanceledException when the token is cancelled,
                    // which ends the loop through the first catch.
                    await Task.Delay(interval, ct);
                }
            }
            catch (OperationCanceledException) { }
            catch { }
        }, ct);
    }

    // ---- local server collection (runs in Server interactive mode) ----

    private void StartServerCollection()
    {
        // Uses the same cancel, replace and one-second floor as the sandbox loop, so only one loop
        // runs at a time.
        _timerCts?.Cancel();
        _timerCts?.Dispose();
        _timerCts = new CancellationTokenSource();
        var ct = _timerCts.Token;
        var interval = Math.Max(RefreshInterval, 1000);

        // Initialize local collector(s) and log collector(s) for localhost entries
        foreach (var state in _orderedStates.Where(s => s.IsLocal))
        {
            // A collector from an earlier start is disposed before replacement, in case
            // StopCollection was not called first.
            state.Collector?.Dispose();
            state.Collector = new ServerMetricsCollector();

            // A log collector exists only when logs are shown and at least one path is given.
            // Turning logs on later relies on OnParametersSetAsync restarting this method.
            if (ShowServerLogs)
            {
                if (LogFilePaths is { Length: > 0 })
                {
                    state.LogCollector?.Dispose();
                    state.LogCollector = new LogStreamCollector(LogFilePaths);
                }
            }
        }

        _ = Task.Run(async () =>
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Iterates local states on each tick, so a remote entry never reaches Collect
                    // even if it has a stale Collector.
                    foreach (var state in _orderedStates.Where(s => s.IsLocal))
                    {
                        // Skips a state whose collector was removed by StopCollection while the
                        // loop was between iterations.
                        if (state.Collector is null) continue;

                        // The current flags are passed on every call, so hiding a module stops its
                        // collection at the next tick without a restart.
                        var snapshot = state.Collector.Collect(
                            ShowCPUMetrics, ShowGPUMetrics, ShowMemoryMetrics,
                            ShowNetworkUsage, ShowProcessList, ShowSystemInfo);
                        await InvokeAsync(async () =>
                        {
                            ApplySnapshot(state, snapshot);
                            // CollectNewLines may return null, which is taken to mean there is
                            // nothing to apply or scroll.
                            if (ShowServerLogs && state.LogCollector is not null)
                            {
                                var batch = state.LogCollector.CollectNewLines();
                                if (batch is not null)
                                {
                                    ApplyLogBatch(state, batch);
                                    await ScrollLogsToBottom(state);
                                }
                            }
                            await FireMetricsCallback(state, snapshot);
                            if (_chartsInitialized)
                            {
                                await PushChartDataAsync();
                            }
                            StateHasChanged();
                        });
                    }
                    await Task.Delay(interval, ct);
                }
            }
            catch (OperationCanceledException) { }
            catch { }
        }, ct);
    }

    /// <summary>
    /// Cancels the loop and disposes every collector and log collector, setting both to null.
    /// Synthetic generators and all histories are kept, so a restart continues with the same data.
    /// </summary>
    private void StopCollection()
    {
        _timerCts?.Cancel();
        _timerCts?.Dispose();
        _timerCts = null;

        foreach (var state in _orderedStates)
        {
            state.Collector?.Dispose();
            state.Collector = null;
            state.LogCollector?.Dispose();
            state.LogCollector = null;
        }
    }

    // ---- hub-based collection (remote servers, or when not rendering on the server) ----

    private async Task InitHubConnection()
    {
        // Automatic reconnect is enabled, and its Reconnected handler below re-issues the
        // monitoring and subscription calls that a new connection id loses.
        _hubConnection = new HubConnectionBuilder()
            .WithUrl(NavigationManager.ToAbsoluteUri(HubUrl))
            .WithAutomaticReconnect()
            .Build();

        // Data the hub collects about its own machine is assigned to the first local state. With
        // only remote servers configured, no state receives it, but charts are still pushed and
        // the view re-rendered.
        _hubConnection.On<ServerMetricsSnapshot>("ReceiveMetrics", snapshot =>
        {
            // Hub handlers run outside the renderer's dispatcher, so the work is moved there with
            // InvokeAsync. The returned task is discarded, so failures inside it are not observed
            // here.
            _ = InvokeAsync(async () =>
            {
                var state = _orderedStates.FirstOrDefault(s => s.IsLocal);
                if (state is not null)
                {
                    ApplySnapshot(state, snapshot);
                    await FireMetricsCallback(state, snapshot);
                }
                if (_chartsInitialized)
                {
                    await PushChartDataAsync();
                }
                StateHasChanged();
            });
        });

        // The serverId is looked up in _serverStates. Ids not found there, such as servers removed
        // by a parameter change, are dropped before any dispatcher work is queued.
        _hubConnection.On<string, ServerMetricsSnapshot>("ReceiveRemoteMetrics", (serverId, snapshot) =>
        {
            if (_serverStates.TryGetValue(serverId, out var state))
            {
                _ = InvokeAsync(async () =>
                {
                    ApplySnapshot(state, snapshot);
                    await FireMetricsCallback(state, snapshot);
                    if (_chartsInitialized)
                    {
                        await PushChartDataAsync();
                    }
                    StateHasChanged();
                });
            }
        });

        // Log batches from the hub's own machine go to the first local state, with the same local
        // fallback rule as ReceiveMetrics.
        _hubConnection.On<LogLineBatch>("ReceiveLogLines", batch =>
        {
            _ = InvokeAsync(async () =>
            {
                var state = _orderedStates.FirstOrDefault(s => s.IsLocal);
                if (state is not null)
                {
                    ApplyLogBatch(state, batch);
                    await ScrollLogsToBottom(state);
                }
                StateHasChanged();
            });
        });

        // Remote log batches are routed by server id like remote metrics. Unknown ids are dropped
        // without re-rendering.
        _hubConnection.On<string, LogLineBatch>("ReceiveRemoteLogLines", (serverId, batch) =>
        {
            if (_serverStates.TryGetValue(serverId, out var state))
            {
                _ = InvokeAsync(async () =>
                {
                    ApplyLogBatch(state, batch);
                    await ScrollLogsToBottom(state);
                    StateHasChanged();
                });
            }
        });

        // After a reconnect the hub knows a new connection id with no monitoring session and no
        // groups, so both are asked for again.
        _hubConnection.Reconnected += _ => InvokeAsync(async () =>
        {
            // In server mode, local metrics come from the in-process collector and sandbox needs
            // no hub, so only hub-only mode asks for monitoring again.
            if (!IsServerMode && !EffectiveSandbox) await StartHubMonitoring();
            foreach (var s in _orderedStates.Where(s => !s.IsLocal))
            {
                try { await _hubConnection!.InvokeAsync("SubscribeToServer", s.ServerId); } catch { }
            }
        });

        // An unreachable hub leaves no connection behind, so the next change of servers or sandbox
        // mode builds a new one and tries again. Until then the cards stay without data.
        try { await _hubConnection.StartAsync(); }
        catch { await _hubConnection.DisposeAsync(); _hubConnection = null; return; }

        // Asked only after a successful start. On failure the platform text keeps whatever
        // OnInitialized set, which outside server mode is empty.
        try
        {
            // In server mode this overwrites the value OnInitialized took from the local OS.
            _serverPlatform = await _hubConnection.InvokeAsync<string>("GetServerPlatform");
        }
        catch { }
    }

    /// <summary>
    /// Asks the hub to start sampling with the floored interval and the current flags. It does
    /// nothing when there is no connection, and call failures are ignored, leaving the cards
    /// without data.
    /// </summary>
    private async Task StartHubMonitoring()
    {
        if (_hubConnection is null) return;
        try
        {
            // The argument order must match the hub's StartMonitoring parameters: interval first,
            // then the seven module flags in the same order as UpdateModules.
            await _hubConnection.InvokeAsync("StartMonitoring",
                Math.Max(RefreshInterval, 1000),
                ShowCPUMetrics, ShowGPUMetrics, ShowMemoryMetrics,
                ShowNetworkUsage, ShowProcessList, ShowSystemInfo, ShowServerLogs);
        }
        catch { }
    }

    // ---- callback helpers ----

    private async Task FireMetricsCallback(ServerState state, ServerMetricsSnapshot snapshot)
    {
        // When no subscriber is attached, it returns before building any payload, so the callback
        // costs nothing in that case.
        if (!OnMetricsReceived.HasDelegate) return;

        // Sections go out in a fixed order, skipping null ones. A snapshot with only CPU and
        // Memory yields two invocations, "CPU" then "Memory".
        var widgets = new (string Name, object? Data)[]
        {
            ("CPU", snapshot.Cpu),
            ("GPU", snapshot.Gpu),
            ("Memory", snapshot.Memory),
            ("Network", snapshot.Network),
            ("Processes", snapshot.Processes),
            ("SystemInfo", snapshot.SystemInfo),
        };

        foreach (var (name, data) in widgets)
        {
            if (data is null) continue;
            // SourceIP carries the configured Domain and SourceDNS the friendly name. Each
            // invocation is awaited before the next.
            await OnMetricsReceived.InvokeAsync(new ServerMetricsCallbackData
            {
                SourceIP = state.Domain,
                SourceDNS = state.FriendlyName,
                WidgetName = name,
                Data = data
            });
        }
    }

    // ---- apply data to per-server state ----

    private void ApplySnapshot(ServerState state, ServerMetricsSnapshot snapshot)
    {
        // Taken from the snapshot, not the local clock. The header shows the latest of these
        // across all servers.
        state.LastUpdate = snapshot.Timestamp;

        // Each section is applied only if present. A section missing from a snapshot leaves that
        // module's figures and history as they were, so a missing Memory section does not clear
        // the memory card.
        if (snapshot.Cpu is not null)
        {
            AddToHistory(state.CpuHistory, snapshot.Cpu.TotalPercent);
            state.LastCpuCores = snapshot.Cpu.PerCorePercent;
        }

        if (snapshot.Gpu is not null)
        {
            // Availability always follows the latest GPU section. When the GPU is reported
            // unavailable, the name, memory, temperature and history keep their earlier values,
            // but the card shows the unavailable notice.
            state.GpuAvailable = snapshot.Gpu.Available;
            if (snapshot.Gpu.Available)
            {
                AddToHistory(state.GpuHistory, snapshot.Gpu.UtilizationPercent);
                state.GpuName = snapshot.Gpu.Name;
                state.GpuMemUsed = snapshot.Gpu.MemoryUsedBytes;
                state.GpuMemTotal = snapshot.Gpu.MemoryTotalBytes;
                state.GpuTemp = snapshot.Gpu.TemperatureCelsius;
            }
        }

        if (snapshot.Memory is not null)
        {
            AddToHistory(state.MemHistory, snapshot.Memory.UsedPercent);
            state.LastMemTotal = snapshot.Memory.TotalBytes;
            state.LastMemUsed = snapshot.Memory.UsedBytes;
            state.LastMemProcess = snapshot.Memory.ProcessWorkingSetBytes;
        }

        if (snapshot.Network is not null)
        {
            // New interfaces are appended to NetInterfaces and get empty send and receive lists
            // before their first values are added, so both lists for a name stay in step.
            foreach (var iface in snapshot.Network.Interfaces)
            {
                if (!state.NetInterfaces.Contains(iface.Name))
                    state.NetInterfaces.Add(iface.Name);

                if (!state.NetSendHistory.ContainsKey(iface.Name))
                    state.NetSendHistory[iface.Name] = [];
                if (!state.NetRecvHistory.ContainsKey(iface.Name))
                    state.NetRecvHistory[iface.Name] = [];

                AddToHistory(state.NetSendHistory[iface.Name], iface.SendBytesPerSec);
                AddToHistory(state.NetRecvHistory[iface.Name], iface.ReceiveBytesPerSec);
            }
        }

        // New process data replaces the old array and is re-sorted at once with the state's
        // current column and direction.
        if (snapshot.Processes is not null)
        {
            state.CurrentProcesses = snapshot.Processes;
            UpdateSortedProcessList(state);
        }

        if (snapshot.SystemInfo is not null)
        {
            state.SystemInfo = snapshot.SystemInfo;
        }

        // Recomputed after every snapshot once both core loads and processes are known, even when
        // this snapshot carried only one of them, so labels can pair a new core count with older
        // processes.
        if (state.LastCpuCores is not null && state.CurrentProcesses is not null)
        {
            // For example, with 4 cores, process A on core 2 at 30% and B on core 2 at 45% gives
            // tops[2] = "B (45.0%)". Cores with no process stay null, and a process reporting core
            // 7 is ignored.
            var cores = state.LastCpuCores.Length;
            var tops = new string[cores];
            var topCpu = new double[cores];

            foreach (var proc in state.CurrentProcesses)
            {
                if (proc.LastCoreIndex is int idx && idx >= 0 && idx < cores)
                {
                    // A strict comparison against a zero start means a process at 0% never becomes
                    // a core's top, and on a tie the first process seen keeps the slot.
                    if (proc.CpuPercent > topCpu[idx])
                    {
                        topCpu[idx] = proc.CpuPercent;
                        tops[idx] = $"{proc.Name} ({proc.CpuPercent:F1}%)";
                    }
                }
            }

            state.CoreTopProcess = tops;
        }
    }

    /// <summary>
    /// Appends a value and drops the oldest once the list passes MaxHistory, so the count never
    /// exceeds 60. The 61st value removes index 0.
    /// </summary>
    private static void AddToHistory(List<double> history, double value)
    {
        history.Add(value);
        if (history.Count > MaxHistory)
        {
            history.RemoveAt(0);
        }
    }

    /// <summary>
    /// Creates a buffer and label the first time a file label appears. Later batches for that label
    /// append to, or replace, the same buffer.
    /// </summary>
    private void ApplyLogBatch(ServerState state, LogLineBatch batch)
    {
        foreach (var fileData in batch.Files)
        {
            if (!state.LogBuffers.ContainsKey(fileData.Label))
            {
                state.LogBuffers[fileData.Label] = new LinkedList<string>();
                state.LogFileLabels.Add(fileData.Label);
            }

            var buffer = state.LogBuffers[fileData.Label];

            // A backfill batch clears the buffer before adding lines, so the buffer becomes a
            // fresh copy instead of duplicating earlier lines.
            if (fileData.IsBackfill)
            {
                buffer.Clear();
            }

            // An error batch adds one marker line carrying the error message instead of any lines.
            // Earlier lines stay in the buffer.
            if (fileData.HasError)
            {
                buffer.AddLast($"[ERROR] {fileData.ErrorMessage}");
            }
            else
            {
                foreach (var line in fileData.Lines)
                {
                    buffer.AddLast(line);
                    // Trims after each added line. With 500 lines buffered, a batch of 3 removes
                    // the 3 oldest, and the buffer stays at 500.
                    while (buffer.Count > MaxLogLines)
                    {
                        buffer.RemoveFirst();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Asks the JS module to scroll each of the server's log terminals. The id passed matches the
    /// data-log-id that RenderLogSection writes on the terminal element.
    /// </summary>
    private async Task ScrollLogsToBottom(ServerState state)
    {
        // Nothing is scrolled before the module is loaded or while logs are hidden. A JS failure
        // ends the loop early but is ignored.
        if (_jsModule is null || !ShowServerLogs) return;
        try
        {
            foreach (var label in state.LogFileLabels)
            {
                await _jsModule.InvokeVoidAsync("scrollLogToBottom",
                    _componentId, $"{state.ServerId}-log-{label}");
            }
        }
        catch { }
    }

    // ---- chart init/update ----

    private async Task InitChartsAsync()
    {
        // Returns when the module is not loaded yet. Otherwise it builds one definition per canvas
        // and sends them in a single initCharts call.
        if (_jsModule is null) return;
        try
        {
            // Remembered so the component re-renders only when the flag flips. The hidden class on
            // the SVG fallbacks depends on that flag.
            var wasInitialized = _chartsInitialized;
            // Each id matches a data-chart-id written by RenderAreaChart or RenderNetChart.
            // Network definitions carry normalized set to true, and the others false.
            var defs = new List<object>();

            foreach (var state in _orderedStates)
            {
                if (ShowCPUMetrics)
                    defs.Add(new { id = $"{state.ServerId}-cpu", normalized = false });
                if (ShowGPUMetrics && state.GpuAvailable)
                    defs.Add(new { id = $"{state.ServerId}-gpu", normalized = false });
                if (ShowMemoryMetrics)
                    defs.Add(new { id = $"{state.ServerId}-mem", normalized = false });
                if (ShowNetworkUsage)
                {
                    foreach (var iface in state.NetInterfaces)
                        defs.Add(new { id = $"{state.ServerId}-net-{iface}", normalized = true });
                }
            }

            // The module reports whether it set the charts up. A false result leaves the SVG
            // fallbacks visible and disables PushChartDataAsync.
            _chartsInitialized = await _jsModule.InvokeAsync<bool>("initCharts", _componentId, defs.ToArray());
            // Marks the theme the charts were built with, so OnParametersSetAsync calls
            // refreshTheme only for later changes.
            _prevTheme = Theme;

            if (_chartsInitialized != wasInitialized)
                StateHasChanged();
        }
        catch { }
    }

    /// <summary>
    /// Called after the server set or visible modules change. It returns at once when the module is
    /// not loaded, so reinit before the first render does nothing.
    /// </summary>
    private async Task ReinitChartsAsync()
    {
        if (_jsModule is null) return;
        await InitChartsAsync();
    }

    /// <summary>
    /// Collects the current series for every server into one dictionary keyed by chart id and sends
    /// it in a single updateChartData call. It does nothing when charts were not initialized.
    /// </summary>
    private async Task PushChartDataAsync()
    {
        if (!_chartsInitialized || _jsModule is null) return;
        try
        {
            var updates = new Dictionary<string, object>();

            foreach (var state in _orderedStates)
            {
                // Percent series are scaled against 100, so a CPU history of 45 and 90 is sent as
                // 0.45 and 0.9.
                if (ShowCPUMetrics && state.CpuHistory.Count > 0)
                    updates[$"{state.ServerId}-cpu"] = new { raw = NormalizeHistory(state.CpuHistory, 100.0) };

                if (ShowGPUMetrics && state.GpuAvailable && state.GpuHistory.Count > 0)
                    updates[$"{state.ServerId}-gpu"] = new { raw = NormalizeHistory(state.GpuHistory, 100.0) };

                if (ShowMemoryMetrics && state.MemHistory.Count > 0)
                    updates[$"{state.ServerId}-mem"] = new { raw = NormalizeHistory(state.MemHistory, 100.0) };

                if (ShowNetworkUsage)
                {
                    foreach (var iface in state.NetInterfaces)
                    {
                        // Send and receive share one scale from GetNetMaxThroughput, so the two
                        // lines on a card are comparable, and the peak sits at about 91% of the
                        // height.
                        var sendData = state.NetSendHistory.GetValueOrDefault(iface);
                        var recvData = state.NetRecvHistory.GetValueOrDefault(iface);
                        if (sendData is not null && recvData is not null)
                        {
                            var maxThroughput = GetNetMaxThroughput(state, iface);
                            updates[$"{state.ServerId}-net-{iface}"] = new
                            {
                                send = NormalizeHistory(sendData, maxThroughput),
                                recv = NormalizeHistory(recvData, maxThroughput)
                            };
                        }
                    }
                }
            }

            // The call is skipped entirely when no series has data yet, which is the case before
            // the first snapshot.
            if (updates.Count > 0)
            {
                await _jsModule.InvokeVoidAsync("updateChartData", _componentId, new { updates });
            }
        }
        catch { }
    }

    /// <summary>
    /// Divides each value by maxValue and clamps the result to 0..1, with the maximum floored at
    /// 0.001 to avoid dividing by zero. For example, 150 over 100 gives 1.0, -5 gives 0.0, and 30
    /// over 0 gives 1.0.
    /// </summary>
    private static double[] NormalizeHistory(List<double> values, double maxValue)
    {
        var result = new double[values.Count];
        var safeMax = Math.Max(maxValue, 0.001);
        for (var i = 0; i < values.Count; i++)
        {
            result[i] = Math.Clamp(values[i] / safeMax, 0.0, 1.0);
        }
        return result;
    }

    /// <summary>
    /// Builds SVG polyline points in the 300 by 100 viewBox. The newest sample sits at x 299 and
    /// each older one is about 5.05 units further left. A value of 50 against 100 maps to y 50.0, 0
    /// maps to 99.0 and 100 maps to 1.0.
    /// </summary>
    private string GetPolylinePoints(List<double> values, double maxValue)
    {
        // An empty history gives an empty points string, which draws nothing.
        if (values.Count == 0) return "";

        var sb = new StringBuilder();
        // The step is sized for a full history, so a short history covers only the right part of
        // the chart instead of being stretched.
        var stepX = 298.0 / Math.Max(MaxHistory - 1, 1);

        for (var i = 0; i < values.Count; i++)
        {
            var x = 299.0 - (values.Count - 1 - i) * stepX;
            var normalized = Math.Clamp(values[i] / Math.Max(maxValue, 0.001), 0, 1);
            var y = 99.0 - normalized * 98;
            if (i > 0) sb.Append(' ');
            // The invariant culture keeps '.' as the decimal separator, which SVG needs, under any
            // UI culture.
            sb.Append(x.ToString("F1", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(y.ToString("F1", CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Draws the same line as GetPolylinePoints, but starts at the bottom under the first point and
    /// ends at the bottom right, closing the area under the curve. A single value of 50 gives
    /// "299.0,99.0 299.0,50.0 299,99.0".
    /// </summary>
    private string GetFillPolygonPoints(List<double> values, double maxValue)
    {
        if (values.Count == 0) return "";

        var ci = CultureInfo.InvariantCulture;
        var stepX = 298.0 / Math.Max(MaxHistory - 1, 1);
        var bottomY = 99.0;
        var sb = new StringBuilder();
        // The x of the oldest sample: with 60 values, 299 - 59 × 5.05 ≈ 1.0.
        var firstX = 299.0 - (values.Count - 1) * stepX;
        sb.Append(firstX.ToString("F1", ci)).Append(',').Append(bottomY.ToString("F1", ci)).Append(' ');

        for (var i = 0; i < values.Count; i++)
        {
            var x = 299.0 - (values.Count - 1 - i) * stepX;
            var normalized = Math.Clamp(values[i] / Math.Max(maxValue, 0.001), 0, 1);
            var y = 99.0 - normalized * 98;
            sb.Append(x.ToString("F1", ci)).Append(',').Append(y.ToString("F1", ci)).Append(' ');
        }

        // Written without the F1 format, so it reads "299", which is still a valid coordinate.
        sb.Append(299.0.ToString(ci)).Append(',').Append(bottomY.ToString("F1", ci));
        return sb.ToString();
    }

    // ---- sorting ----

    private void SortBy(ServerState state, string column)
    {
        // Clicking the active column reverses the direction. Clicking a new column starts
        // descending for CPU and Memory and ascending for the rest: Name goes A to Z first, then Z
        // to A on the next click.
        if (state.SortColumn == column)
        {
            state.SortDescending = !state.SortDescending;
        }
        else
        {
            state.SortColumn = column;
            state.SortDescending = column is "CpuPercent" or "MemoryBytes";
        }

        // The list is rebuilt at once, so the table re-sorts on the click re-render without
        // waiting for the next snapshot.
        UpdateSortedProcessList(state);
    }

    /// <summary>
    /// Gives sort-desc or sort-asc only for the active column, and the CSS adds a down or up arrow
    /// for each. Every other header gets an empty class.
    /// </summary>
    private static string SortClass(ServerState state, string column) =>
        state.SortColumn != column ? "" :
        state.SortDescending ? "sort-desc" : "sort-asc";

    /// <summary>
    /// Orders CurrentProcesses by the state's column and direction, then takes the first
    /// MaxDisplayedProcesses. It returns an empty sequence when no process data has arrived.
    /// </summary>
    private IEnumerable<ProcessInfo> GetSortedProcesses(ServerState state)
    {
        if (state.CurrentProcesses is null) return [];

        // Names compare case-insensitively, while PID, CPU, memory and status use their default
        // ordering. An unknown column falls back to CPU descending, whatever the direction flag
        // says.
        var query = state.SortColumn switch
        {
            "Pid" => state.SortDescending
                ? state.CurrentProcesses.OrderByDescending(p => p.Pid)
                : state.CurrentProcesses.OrderBy(p => p.Pid),
            "Name" => state.SortDescending
                ? state.CurrentProcesses.OrderByDescending(p => p.Name, StringComparer.OrdinalIgnoreCase)
                : state.CurrentProcesses.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase),
            "CpuPercent" => state.SortDescending
                ? state.CurrentProcesses.OrderByDescending(p => p.CpuPercent)
                : state.CurrentProcesses.OrderBy(p => p.CpuPercent),
            "MemoryBytes" => state.SortDescending
                ? state.CurrentProcesses.OrderByDescending(p => p.MemoryBytes)
                : state.CurrentProcesses.OrderBy(p => p.MemoryBytes),
            "Status" => state.SortDescending
                ? state.CurrentProcesses.OrderByDescending(p => p.Status)
                : state.CurrentProcesses.OrderBy(p => p.Status),
            _ => state.CurrentProcesses.OrderByDescending(p => p.CpuPercent)
        };

        // The cap is applied after sorting, so the rows shown are the top entries for the chosen
        // order. A cap of zero or less shows no rows.
        return query.Take(MaxDisplayedProcesses);
    }

    /// <summary>
    /// Materializes the sorted query once per change, so Virtualize gets a stable list instead of
    /// re-running the ordering during each render.
    /// </summary>
    private void UpdateSortedProcessList(ServerState state)
    {
        state.SortedProcessList = GetSortedProcesses(state).ToList();
    }

    // ---- rendering ----

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Maps the Theme enum to one of the palette classes in MonitorStyles, with dark as the
        // default for any unlisted value.
        var themeClass = Theme switch
        {
            ServerMonitorTheme.Light => "rennedex-monitor-light",
            ServerMonitorTheme.Nvidia => "rennedex-monitor-nvidia",
            ServerMonitorTheme.AsusRog => "rennedex-monitor-rog",
            ServerMonitorTheme.Nord => "rennedex-monitor-nord",
            _ => "rennedex-monitor-dark"
        };
        // Counts visible modules. One server with exactly one module adds the single class, which
        // removes the outer frame and padding so the lone card stands alone.
        var moduleCount = new[]
        {
            ShowCPUMetrics, ShowGPUMetrics, ShowMemoryMetrics, ShowNetworkUsage,
            ShowProcessList, ShowSystemInfo, ShowServerLogs
        }.Count(shown => shown);
        var singleClass = !IsMultiServer && moduleCount == 1 ? "rennedex-monitor-single" : "";
        // Empty pieces leave extra spaces inside the string, and Trim removes only those at the
        // ends. Browsers ignore repeated spaces in a class list.
        var rootClass = $"rennedex-monitor {themeClass} {(ShowServerMonitorFrame ? "" : "rennedex-monitor-frameless")} {singleClass} {ResponsiveClass} {CssClass}".Trim();
        // Read once so the whole render uses one layout decision.
        var isMobile = IsMobile;
        var isTabletOrMobile = IsTabletOrMobile;

        // Sequence numbers are literals fixed per call site, which lets the renderer match frames
        // between renders. Helpers that restart at 0 rely on being opened inside their own
        // element.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", _componentId);
        builder.AddAttribute(2, "class", rootClass);
        // For example, Height "400px", Width "100%" and no Style give "height:400px; width:100%;
        // ".
        builder.AddAttribute(3, "style", (string.IsNullOrEmpty(Height) ? "" : $"height:{Height}; ") + $"width:{Width}; {Style}");

        if (ShowServerMonitorFrame)
            RenderHeader(builder, isTabletOrMobile);

        if (FilterContent is not null)
            RenderFilter(builder, isTabletOrMobile);

        // The detail panel appears only on mobile and only while the stored id still names a
        // current server. An id left over from a replaced server list renders nothing.
        if (isMobile && _expandedServerId is not null &&
            _serverStates.GetValueOrDefault(_expandedServerId) is { } expandedState)
            RenderDetailPanel(builder, expandedState);

        // Mobile shows compact tappable cards, and wider layouts show full sections with cards,
        // tables and logs.
        foreach (var state in _orderedStates)
        {
            if (isMobile)
                RenderMobileCard(builder, state);
            else
                RenderServerSection(builder, state);
        }

        builder.CloseElement();
        // The style block is emitted after the root element on every render. It is the same
        // constant each time, so the diff leaves it unchanged.
        builder.AddMarkupContent(670, MonitorStyles);
    }

    /// <summary>
    /// Draws the title, platform badge, latest update time and, on tablet and mobile, the button
    /// that toggles the filter panel.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder, bool isTabletOrMobile)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "rennedex-monitor-header");

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "rennedex-monitor-title");
        builder.AddMarkupContent(8, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><rect x=\"2\" y=\"3\" width=\"20\" height=\"14\" rx=\"2\" ry=\"2\"></rect><line x1=\"8\" y1=\"21\" x2=\"16\" y2=\"21\"></line><line x1=\"12\" y1=\"17\" x2=\"12\" y2=\"21\"></line></svg>");
        builder.AddContent(9, L("ServerMonitor_Title", "Server Monitor"));
        builder.CloseElement();

        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "rennedex-monitor-meta");
        if (!string.IsNullOrEmpty(_serverPlatform))
        {
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "rennedex-monitor-platform");
            builder.AddContent(15, _serverPlatform);
            builder.CloseElement();
        }

        // DefaultIfEmpty keeps Max from throwing when no server has data yet. The default result
        // then hides the time.
        var lastUpdate = _orderedStates
            .Where(s => s.LastUpdate != default)
            .Select(s => s.LastUpdate)
            .DefaultIfEmpty()
            .Max();
        if (lastUpdate != default)
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "rennedex-monitor-time");
            // Converted to local time with the .NET rule, under which an unspecified DateTime kind
            // is treated as UTC, and shown as hours, minutes and seconds.
            builder.AddContent(18, lastUpdate.ToLocalTime().ToString("HH:mm:ss"));
            builder.CloseElement();
        }

        if (isTabletOrMobile)
        {
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "class", "rennedex-monitor-filter-btn");
            builder.AddAttribute(21, "type", "button");
            builder.AddAttribute(22, "title", L("ServerMonitor_FilterSort", "Filter / Sort"));
            // Toggling through EventCallback triggers a re-render, and RenderFilter passes the new
            // value to the panel.
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _filterPanelOpen = !_filterPanelOpen; }));
            builder.AddMarkupContent(24, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><line x1=\"4\" y1=\"6\" x2=\"20\" y2=\"6\"></line><line x1=\"8\" y1=\"12\" x2=\"16\" y2=\"12\"></line><line x1=\"11\" y1=\"18\" x2=\"13\" y2=\"18\"></line></svg>");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// On desktop, FilterContent goes inline below the header. On tablet and mobile it goes into a
    /// summonable panel whose open state is two-way bound to _filterPanelOpen.
    /// </summary>
    private void RenderFilter(RenderTreeBuilder builder, bool isTabletOrMobile)
    {
        if (!isTabletOrMobile)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "rennedex-monitor-filter-inline");
            builder.AddContent(27, FilterContent);
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<RennedexSummonablePanel>(28);
        builder.AddComponentParameter(29, "Title", L("ServerMonitor_FilterSort", "Filter / Sort"));
        builder.AddComponentParameter(30, "ShowCloseButton", true);
        builder.AddComponentParameter(31, "TabletDrawerWidthPx", 320);
        builder.AddComponentParameter(32, "MobileSheetHeight", "70vh");
        builder.AddComponentParameter(33, "IsOpen", _filterPanelOpen);
        // Keeps the field in step when the panel closes itself, so the header button's next click
        // opens it again instead of closing it.
        builder.AddComponentParameter(34, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, (bool value) => { _filterPanelOpen = value; }));
        builder.AddComponentParameter(35, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenElement(36, "div");
            panel.AddAttribute(37, "class", "rennedex-monitor-filter-sheet-body");
            panel.AddContent(38, FilterContent);
            panel.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Opens a full-height panel for one server on mobile, with CPU, memory and network only.
    /// Closing it clears _expandedServerId, which removes the panel on the next render.
    /// </summary>
    private void RenderDetailPanel(RenderTreeBuilder builder, ServerState state)
    {
        builder.OpenComponent<RennedexSummonablePanel>(39);
        builder.AddComponentParameter(40, "IsOpen", true);
        builder.AddComponentParameter(41, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, (bool _) => { _expandedServerId = null; }));
        builder.AddComponentParameter(42, "Title", state.FriendlyName);
        builder.AddComponentParameter(43, "ShowCloseButton", true);
        builder.AddComponentParameter(44, "MobileSheetHeight", "100vh");
        builder.AddComponentParameter(45, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenElement(46, "div");
            panel.AddAttribute(47, "class", "rennedex-monitor-detail-scroll");

            if (ShowCPUMetrics)
            {
                panel.OpenElement(48, "div");
                panel.AddAttribute(49, "class", "rennedex-monitor-detail-metric");
                RenderMetricTitle(panel, "rennedex-monitor-detail-metric-title", L("ServerMonitor_Cpu", "CPU"),
                    "rennedex-mon-cpu-color", FormatLatestPercent(state.CpuHistory));
                // The chart id matches the desktop card's, so the JS definition for this server's
                // CPU applies here. The gradient id uses a separate prefix from RenderCpuCard's.
                RenderAreaChart(panel, $"{state.ServerId}-cpu", $"cpuGradD-{_componentId}-{state.ServerId}",
                    state.CpuHistory, "--isa-mon-accent-cpu");
                panel.CloseElement();
            }

            if (ShowMemoryMetrics)
            {
                panel.OpenElement(90, "div");
                panel.AddAttribute(91, "class", "rennedex-monitor-detail-metric");
                RenderMetricTitle(panel, "rennedex-monitor-detail-metric-title", L("ServerMonitor_Memory", "Memory"),
                    "rennedex-mon-mem-color", FormatLatestPercent(state.MemHistory));
                RenderAreaChart(panel, $"{state.ServerId}-mem", $"memGradD-{_componentId}-{state.ServerId}",
                    state.MemHistory, "--isa-mon-accent-mem");
                // The bar and the byte figures wait for a reading with a non-zero total. Before
                // that, only the chart and the latest percent are shown.
                if (state.LastMemTotal > 0)
                {
                    RenderMeterBar(panel, null, $"width:{LatestWidth(state.MemHistory)}%");
                    panel.OpenElement(138, "div");
                    panel.AddAttribute(139, "class", "rennedex-monitor-card-detail");
                    panel.OpenElement(140, "span");
                    panel.AddContent(141, $"{FormatBytes(state.LastMemUsed)} / {FormatBytes(state.LastMemTotal)}");
                    panel.CloseElement();
                    panel.CloseElement();
                }
                panel.CloseElement();
            }

            if (ShowNetworkUsage && state.NetInterfaces.Count > 0)
            {
                panel.OpenElement(144, "div");
                panel.AddAttribute(145, "class", "rennedex-monitor-detail-metric");
                panel.OpenElement(146, "div");
                panel.AddAttribute(147, "class", "rennedex-monitor-detail-metric-title");
                panel.OpenElement(148, "span");
                panel.AddAttribute(149, "class", "rennedex-monitor-card-label");
                panel.AddContent(150, L("ServerMonitor_Network", "Network"));
                panel.CloseElement();
                panel.CloseElement();
                foreach (var iface in state.NetInterfaces)
                {
                    // Uses the same net card as desktop, with the detail-view flag, which adds
                    // bottom spacing and omits grid lines.
                    RenderNetCard(panel, state, iface, inDetailView: true);
                }
                panel.CloseElement();
            }

            panel.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The whole card opens the detail panel on click, or on Enter or Space from the keyboard. Role
    /// and tabindex make it focusable as a button.
    /// </summary>
    private void RenderMobileCard(RenderTreeBuilder builder, ServerState state)
    {
        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "rennedex-monitor-server-section rennedex-monitor-mobile-card");
        builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _expandedServerId = state.ServerId; }));
        builder.AddAttribute(205, "role", "button");
        builder.AddAttribute(206, "tabindex", "0");
        builder.AddAttribute(207, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) =>
        {
            if (e.Key is "Enter" or " ")
                _expandedServerId = state.ServerId;
        }));

        builder.OpenElement(208, "div");
        builder.AddAttribute(209, "class", "rennedex-monitor-mobile-card-header");
        builder.OpenElement(210, "span");
        builder.AddAttribute(211, "class", "rennedex-monitor-server-title-inline");
        builder.AddContent(212, state.FriendlyName);
        builder.CloseElement();
        builder.OpenElement(214, "span");
        builder.AddAttribute(215, "class", "rennedex-monitor-mobile-card-meta");
        if (ShowCPUMetrics && state.CpuHistory.Count > 0)
        {
            builder.OpenElement(216, "span");
            builder.AddAttribute(217, "class", "rennedex-mon-cpu-color");
            // Shows the latest CPU percent rounded to a whole number, formatted in the current
            // culture.
            builder.AddContent(218, $"CPU {state.CpuHistory[^1].ToString("F0")}%");
            builder.CloseElement();
        }
        if (ShowMemoryMetrics && state.MemHistory.Count > 0)
        {
            builder.OpenElement(221, "span");
            builder.AddAttribute(222, "class", "rennedex-mon-mem-color");
            builder.AddContent(223, $"MEM {state.MemHistory[^1].ToString("F0")}%");
            builder.CloseElement();
        }
        builder.AddMarkupContent(226, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" style=\"opacity:0.6; flex-shrink:0\"><polyline points=\"9 18 15 12 9 6\"></polyline></svg>");
        builder.CloseElement();
        builder.CloseElement();

        if (ShowCPUMetrics || ShowMemoryMetrics)
        {
            builder.OpenElement(227, "div");
            builder.AddAttribute(228, "class", "rennedex-monitor-mobile-card-bars");
            if (ShowCPUMetrics)
                RenderMeterBar(builder, "margin-top:4px", $"background:var(--isa-mon-accent-cpu); width:{LatestWidth(state.CpuHistory)}%");
            if (ShowMemoryMetrics)
                RenderMeterBar(builder, "margin-top:4px", $"width:{LatestWidth(state.MemHistory)}%");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The wrapper class and server title appear only with several servers. A single server renders
    /// its cards without a heading or separator.
    /// </summary>
    private void RenderServerSection(RenderTreeBuilder builder, ServerState state)
    {
        builder.OpenElement(241, "div");
        builder.AddAttribute(242, "class", IsMultiServer ? "rennedex-monitor-server-section" : "");
        if (IsMultiServer)
        {
            builder.OpenElement(243, "div");
            builder.AddAttribute(244, "class", "rennedex-monitor-server-title");
            builder.AddContent(245, state.FriendlyName);
            builder.CloseElement();
        }

        builder.OpenElement(246, "div");
        builder.AddAttribute(247, "class", "rennedex-monitor-grid");
        if (ShowCPUMetrics)
            RenderCpuCard(builder, state);
        if (ShowGPUMetrics)
            RenderGpuCard(builder, state);
        if (ShowMemoryMetrics)
            RenderMemoryCard(builder, state);
        builder.CloseElement();

        if (ShowNetworkUsage)
            RenderNetworkSection(builder, state);
        if (ShowProcessList)
            RenderProcessSection(builder, state);
        // System info appears only after a snapshot has supplied it, even when the flag is on.
        if (ShowSystemInfo && state.SystemInfo is not null)
            RenderSystemInfo(builder, state.SystemInfo);
        if (ShowServerLogs)
            RenderLogSection(builder, state);

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the latest total percent, an area chart, one bar per core with a tooltip naming its
    /// busiest process, and the core count.
    /// </summary>
    private void RenderCpuCard(RenderTreeBuilder builder, ServerState state)
    {
        builder.OpenElement(248, "div");
        builder.AddAttribute(249, "class", "rennedex-monitor-card");
        RenderMetricTitle(builder, "rennedex-monitor-card-header", L("ServerMonitor_Cpu", "CPU"),
            "rennedex-mon-cpu-color", FormatLatestPercent(state.CpuHistory));

        builder.OpenElement(260, "div");
        builder.AddAttribute(261, "class", "rennedex-monitor-card-body");
        RenderAreaChart(builder, $"{state.ServerId}-cpu", $"cpuGrad-{_componentId}-{state.ServerId}",
            state.CpuHistory, "--isa-mon-accent-cpu");

        if (state.LastCpuCores is not null)
        {
            builder.OpenElement(292, "div");
            builder.AddAttribute(293, "class", "rennedex-monitor-cores");
            for (var core = 0; core < state.LastCpuCores.Length; core++)
            {
                var load = state.LastCpuCores[core];
                // Guarded because CoreTopProcess may come from a different core count than the
                // current LastCpuCores, or may not exist yet.
                var topProcess = state.CoreTopProcess is not null && core < state.CoreTopProcess.Length
                    ? state.CoreTopProcess[core]
                    : null;
                // The newline puts the top process on its own line in the browser tooltip, for
                // example "Core 3: 72%" and below it "dotnet (40.1%)".
                var title = topProcess is not null
                    ? $"Core {core}: {load:F0}%\n{topProcess}"
                    : $"Core {core}: {load:F0}%";

                builder.OpenElement(294, "div");
                builder.AddAttribute(295, "class", "rennedex-monitor-core");
                builder.AddAttribute(296, "title", title);
                builder.OpenElement(297, "div");
                builder.AddAttribute(298, "class", "rennedex-monitor-core-fill");
                // Invariant formatting keeps the CSS width valid under cultures that use a comma
                // as decimal separator.
                builder.AddAttribute(299, "style", $"width:{load.ToString("F0", CultureInfo.InvariantCulture)}%");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(301, "div");
            builder.AddAttribute(302, "class", "rennedex-monitor-card-detail");
            builder.AddContent(303, state.LastCpuCores.Length);
            builder.AddContent(304, " ");
            builder.AddContent(305, L("ServerMonitor_CoresUnit", "cores"));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderGpuCard(RenderTreeBuilder builder, ServerState state)
    {
        builder.OpenElement(306, "div");
        builder.AddAttribute(307, "class", "rennedex-monitor-card");
        // When the GPU is available but no sample is stored yet, the value shows 0%. When it is
        // unavailable, the localized N/A text is shown.
        var gpuValue = state.GpuAvailable
            ? $"{(state.GpuHistory.Count > 0 ? state.GpuHistory[^1] : 0.0):F0}%"
            : L("ServerMonitor_NotAvailable", "N/A");
        RenderMetricTitle(builder, "rennedex-monitor-card-header", L("ServerMonitor_Gpu", "GPU"),
            "rennedex-mon-gpu-color", gpuValue);

        builder.OpenElement(319, "div");
        builder.AddAttribute(320, "class", "rennedex-monitor-card-body");
        if (state.GpuAvailable)
        {
            RenderAreaChart(builder, $"{state.ServerId}-gpu", $"gpuGrad-{_componentId}-{state.ServerId}",
                state.GpuHistory, "--isa-mon-accent-gpu");

            builder.OpenElement(352, "div");
            builder.AddAttribute(353, "class", "rennedex-monitor-card-detail");
            if (!string.IsNullOrEmpty(state.GpuName))
            {
                builder.OpenElement(354, "span");
                builder.AddContent(355, state.GpuName);
                builder.CloseElement();
            }
            // VRAM is shown only with a non-zero total, and temperature only when the snapshot
            // reported one.
            if (state.GpuMemTotal > 0)
            {
                builder.OpenElement(356, "span");
                builder.AddContent(357, $"{L("ServerMonitor_Vram", "VRAM:")} {FormatBytes(state.GpuMemUsed)} / {FormatBytes(state.GpuMemTotal)}");
                builder.CloseElement();
            }
            if (state.GpuTemp.HasValue)
            {
                builder.OpenElement(362, "span");
                builder.AddContent(363, $"{state.GpuTemp.Value.ToString("F0")} °C");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(365, "div");
            builder.AddAttribute(366, "class", "rennedex-monitor-unavailable");
            builder.AddContent(367, L("ServerMonitor_GpuUnavailable", "GPU metrics unavailable on this system"));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Shows memory percent, chart and, once a total is known, a fill bar, used over total bytes,
    /// and the working set reported for the process.
    /// </summary>
    private void RenderMemoryCard(RenderTreeBuilder builder, ServerState state)
    {
        builder.OpenElement(368, "div");
        builder.AddAttribute(369, "class", "rennedex-monitor-card");
        RenderMetricTitle(builder, "rennedex-monitor-card-header", L("ServerMonitor_Memory", "Memory"),
            "rennedex-mon-mem-color", FormatLatestPercent(state.MemHistory));

        builder.OpenElement(380, "div");
        builder.AddAttribute(381, "class", "rennedex-monitor-card-body");
        RenderAreaChart(builder, $"{state.ServerId}-mem", $"memGrad-{_componentId}-{state.ServerId}",
            state.MemHistory, "--isa-mon-accent-mem");

        if (state.LastMemTotal > 0)
        {
            RenderMeterBar(builder, null, $"width:{LatestWidth(state.MemHistory)}%");
            builder.OpenElement(418, "div");
            builder.AddAttribute(419, "class", "rennedex-monitor-card-detail");
            builder.OpenElement(420, "span");
            builder.AddContent(421, $"{FormatBytes(state.LastMemUsed)} / {FormatBytes(state.LastMemTotal)}");
            builder.CloseElement();
            builder.OpenElement(425, "span");
            builder.AddContent(426, $"Process: {FormatBytes(state.LastMemProcess)}");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Lists one card per known interface, or a notice when none has been seen yet.
    /// </summary>
    private void RenderNetworkSection(RenderTreeBuilder builder, ServerState state)
    {
        if (state.NetInterfaces.Count > 0)
        {
            builder.OpenElement(428, "div");
            builder.AddAttribute(429, "class", "rennedex-monitor-section");
            builder.OpenElement(430, "div");
            builder.AddAttribute(431, "class", "rennedex-monitor-section-header");
            builder.AddContent(432, L("ServerMonitor_Network", "Network"));
            builder.CloseElement();
            builder.OpenElement(434, "div");
            builder.AddAttribute(435, "class", "rennedex-monitor-net-grid");
            foreach (var iface in state.NetInterfaces)
            {
                RenderNetCard(builder, state, iface, inDetailView: false);
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(487, "div");
            builder.AddAttribute(488, "class", "rennedex-monitor-section");
            builder.OpenElement(489, "div");
            builder.AddAttribute(490, "class", "rennedex-monitor-section-header");
            builder.AddContent(491, L("ServerMonitor_Network", "Network"));
            builder.CloseElement();
            builder.OpenElement(493, "div");
            builder.AddAttribute(494, "class", "rennedex-monitor-unavailable");
            builder.AddContent(495, L("ServerMonitor_NoNetworkInterfaces", "No active network interfaces detected"));
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Shows the latest send and receive rates plus a shared-scale chart. The chart needs both
    /// histories, which ApplySnapshot always creates together.
    /// </summary>
    private void RenderNetCard(RenderTreeBuilder builder, ServerState state, string iface, bool inDetailView)
    {
        var sendData = state.NetSendHistory.GetValueOrDefault(iface);
        var recvData = state.NetRecvHistory.GetValueOrDefault(iface);
        var maxThroughput = GetNetMaxThroughput(state, iface);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rennedex-monitor-net-card");
        if (inDetailView)
            builder.AddAttribute(2, "style", "margin-bottom:8px");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "rennedex-monitor-net-name");
        builder.AddContent(5, iface);
        builder.CloseElement();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "rennedex-monitor-net-stats");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "rennedex-mon-net-send-color");
        // Falls back to "0 B/s" when the interface has no sample yet.
        builder.AddContent(10, $"↑ {(sendData?.Count > 0 ? FormatBytesPerSec(sendData[^1]) : "0 B/s")}");
        builder.CloseElement();
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "rennedex-mon-net-recv-color");
        builder.AddContent(13, $"↓ {(recvData?.Count > 0 ? FormatBytesPerSec(recvData[^1]) : "0 B/s")}");
        builder.CloseElement();
        builder.CloseElement();

        if (sendData is not null && recvData is not null)
            RenderNetChart(builder, $"{state.ServerId}-net-{iface}", sendData, recvData, maxThroughput, showGrid: !inDetailView);

        builder.CloseElement();
    }

    /// <summary>
    /// Header with counts, a sortable header row, and a virtualized body over SortedProcessList.
    /// </summary>
    private void RenderProcessSection(RenderTreeBuilder builder, ServerState state)
    {
        builder.OpenElement(496, "div");
        builder.AddAttribute(497, "class", "rennedex-monitor-section rennedex-monitor-processes");

        builder.OpenElement(498, "div");
        builder.AddAttribute(499, "class", "rennedex-monitor-section-header");
        builder.AddContent(500, L("ServerMonitor_Processes", "Processes"));
        if (state.CurrentProcesses is not null)
        {
            builder.OpenElement(501, "span");
            builder.AddAttribute(502, "class", "rennedex-monitor-process-count");
            builder.AddContent(503, $" (showing {Math.Min(state.CurrentProcesses.Length, MaxDisplayedProcesses)} of {state.CurrentProcesses.Length})");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(509, "div");
        builder.AddAttribute(510, "class", "rennedex-monitor-table-wrap");
        builder.OpenElement(511, "table");
        builder.AddAttribute(512, "class", "rennedex-monitor-table");

        builder.OpenElement(513, "thead");
        builder.OpenElement(514, "tr");
        RenderSortHeader(builder, state, "Pid", L("ServerMonitor_ColPid", "PID"));
        RenderSortHeader(builder, state, "Name", L("ServerMonitor_ColName", "Name"), " rennedex-monitor-col-name");
        RenderSortHeader(builder, state, "CpuPercent", L("ServerMonitor_ColCpuPct", "CPU %"));
        RenderSortHeader(builder, state, "MemoryBytes", L("ServerMonitor_ColMemory", "Memory"));
        RenderSortHeader(builder, state, "Status", L("ServerMonitor_ColStatus", "Status"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(540, "tbody");
        if (state.CurrentProcesses is not null)
        {
            // Virtualize renders only the rows in view. ItemSize 28 matches the 28px row height in
            // the stylesheet, which it uses to size the scroll space.
            builder.OpenComponent<Virtualize<ProcessInfo>>(541);
            builder.AddComponentParameter(542, "Items", state.SortedProcessList);
            builder.AddComponentParameter(543, "ItemSize", 28f);
            builder.AddComponentParameter(544, "ChildContent", (RenderFragment<ProcessInfo>)(proc => row =>
            {
                row.OpenElement(545, "tr");
                row.OpenElement(546, "td");
                row.AddContent(547, proc.Pid);
                row.CloseElement();
                row.OpenElement(549, "td");
                row.AddAttribute(550, "class", "rennedex-monitor-col-name");
                row.AddAttribute(551, "title", proc.Name);
                row.AddContent(552, proc.Name);
                row.CloseElement();
                row.OpenElement(554, "td");
                row.AddContent(555, proc.CpuPercent.ToString("F1"));
                row.CloseElement();
                row.OpenElement(557, "td");
                row.AddContent(558, FormatBytes(proc.MemoryBytes));
                row.CloseElement();
                row.OpenElement(560, "td");
                row.OpenElement(561, "span");
                // Any status other than exactly "Running" gets the warning color.
                row.AddAttribute(562, "class", proc.Status == "Running" ? "" : "rennedex-monitor-status-warn");
                row.AddContent(563, proc.Status);
                row.CloseElement();
                row.CloseElement();
                row.CloseElement();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// extraClass is appended directly to the sort class, so it must begin with a space, as the
    /// Name column's argument does.
    /// </summary>
    private void RenderSortHeader(RenderTreeBuilder builder, ServerState state, string column, string label, string extraClass = "")
    {
        builder.OpenElement(0, "th");
        builder.AddAttribute(1, "class", SortClass(state, column) + extraClass);
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy(state, column)));
        builder.AddContent(3, label);
        builder.CloseElement();
    }

    /// <summary>
    /// Shows CPU model and cores, memory totals, OS version and, if any are listed, one line per
    /// disk with a usage bar.
    /// </summary>
    private void RenderSystemInfo(RenderTreeBuilder builder, SystemInfoData info)
    {
        builder.OpenElement(564, "div");
        builder.AddAttribute(565, "class", "rennedex-monitor-section");
        builder.OpenElement(566, "div");
        builder.AddAttribute(567, "class", "rennedex-monitor-section-header");
        builder.AddContent(568, L("ServerMonitor_SystemInformation", "System Information"));
        builder.CloseElement();

        builder.OpenElement(570, "div");
        builder.AddAttribute(571, "class", "rennedex-monitor-sysinfo");

        builder.OpenElement(572, "div");
        builder.AddAttribute(573, "class", "rennedex-monitor-sysinfo-group");
        builder.OpenElement(574, "div");
        builder.AddAttribute(575, "class", "rennedex-monitor-sysinfo-label");
        builder.AddContent(576, L("ServerMonitor_Cpu", "CPU"));
        builder.CloseElement();
        builder.OpenElement(578, "div");
        builder.AddAttribute(579, "class", "rennedex-monitor-sysinfo-value");
        builder.AddContent(580, info.CpuModel);
        builder.CloseElement();
        builder.OpenElement(582, "div");
        builder.AddAttribute(583, "class", "rennedex-monitor-sysinfo-detail");
        builder.AddContent(584, $"{info.LogicalCores} {L("ServerMonitor_LogicalCores", "logical cores")}");
        if (info.CpuClockMhz is double mhz)
        {
            builder.AddMarkupContent(587, " · ");
            // For example, 3400 MHz shows as "3.40 GHz" and 800 MHz as "800 MHz".
            builder.AddContent(588, mhz >= 1000 ? $"{mhz / 1000:F2} GHz" : $"{mhz:F0} MHz");
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(590, "div");
        builder.AddAttribute(591, "class", "rennedex-monitor-sysinfo-group");
        builder.OpenElement(592, "div");
        builder.AddAttribute(593, "class", "rennedex-monitor-sysinfo-label");
        builder.AddContent(594, L("ServerMonitor_Memory", "Memory"));
        builder.CloseElement();
        builder.OpenElement(596, "div");
        builder.AddAttribute(597, "class", "rennedex-monitor-sysinfo-value");
        builder.AddContent(598, $"{FormatBytes(info.TotalRamBytes)} {L("ServerMonitor_Total", "Total")}");
        builder.CloseElement();
        builder.OpenElement(602, "div");
        builder.AddAttribute(603, "class", "rennedex-monitor-sysinfo-detail");
        builder.AddContent(604, $"{L("ServerMonitor_Used", "Used:")} {FormatBytes(info.UsedRamBytes)}");
        builder.AddMarkupContent(607, " · ");
        builder.AddContent(608, $"{L("ServerMonitor_Free", "Free:")} {FormatBytes(info.FreeRamBytes)}");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(612, "div");
        builder.AddAttribute(613, "class", "rennedex-monitor-sysinfo-group");
        builder.OpenElement(614, "div");
        builder.AddAttribute(615, "class", "rennedex-monitor-sysinfo-label");
        builder.AddContent(616, L("ServerMonitor_Os", "OS"));
        builder.CloseElement();
        builder.OpenElement(618, "div");
        builder.AddAttribute(619, "class", "rennedex-monitor-sysinfo-value");
        builder.AddContent(620, info.OsVersion);
        builder.CloseElement();
        builder.CloseElement();

        if (info.Disks.Length != 0)
        {
            builder.OpenElement(621, "div");
            builder.AddAttribute(622, "class", "rennedex-monitor-sysinfo-group");
            builder.OpenElement(623, "div");
            builder.AddAttribute(624, "class", "rennedex-monitor-sysinfo-label");
            builder.AddContent(625, L("ServerMonitor_Disks", "Disks"));
            builder.CloseElement();
            foreach (var disk in info.Disks)
            {
                // 250 GB used of 500 GB gives "50". A zero total gives "0" instead of dividing by
                // zero.
                var usedPercent = disk.TotalBytes > 0
                    ? ((double)disk.UsedBytes / disk.TotalBytes * 100).ToString("F0", CultureInfo.InvariantCulture)
                    : "0";

                builder.OpenElement(626, "div");
                builder.AddAttribute(627, "class", "rennedex-monitor-sysinfo-disk");
                builder.OpenElement(628, "span");
                builder.AddAttribute(629, "class", "rennedex-monitor-sysinfo-disk-name");
                builder.AddContent(630, disk.Name);
                builder.CloseElement();
                builder.OpenElement(632, "span");
                builder.AddContent(633, $"{FormatBytes(disk.UsedBytes)} / {FormatBytes(disk.TotalBytes)} ({disk.DriveFormat})");
                builder.CloseElement();
                RenderMeterBar(builder, "margin-top:3px", $"width:{usedPercent}%");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// One panel per file label with its buffered lines, a waiting note for an empty buffer, or a
    /// notice when no file has reported at all.
    /// </summary>
    private void RenderLogSection(RenderTreeBuilder builder, ServerState state)
    {
        builder.OpenElement(646, "div");
        builder.AddAttribute(647, "class", "rennedex-monitor-section");
        builder.OpenElement(648, "div");
        builder.AddAttribute(649, "class", "rennedex-monitor-section-header");
        builder.AddContent(650, L("ServerMonitor_ServerLogs", "Server Logs"));
        builder.CloseElement();

        if (state.LogFileLabels.Count > 0)
        {
            foreach (var label in state.LogFileLabels)
            {
                builder.OpenElement(651, "div");
                builder.AddAttribute(652, "class", "rennedex-monitor-log-panel");
                builder.OpenElement(653, "div");
                builder.AddAttribute(654, "class", "rennedex-monitor-log-label");
                builder.AddContent(655, label);
                builder.CloseElement();

                builder.OpenElement(657, "div");
                builder.AddAttribute(658, "class", "rennedex-monitor-log-terminal");
                // ScrollLogsToBottom builds the same "{ServerId}-log-{label}" id, so the two must
                // change together.
                builder.AddAttribute(659, "data-log-id", $"{state.ServerId}-log-{label}");
                if (state.LogBuffers.TryGetValue(label, out var lines) && lines.Count > 0)
                {
                    foreach (var line in lines)
                    {
                        builder.OpenElement(660, "div");
                        builder.AddAttribute(661, "class", "rennedex-monitor-log-line");
                        builder.AddContent(662, line);
                        builder.CloseElement();
                    }
                }
                else
                {
                    builder.OpenElement(663, "div");
                    builder.AddAttribute(664, "class", "rennedex-monitor-log-waiting");
                    builder.AddContent(665, L("ServerMonitor_WaitingForLogs", "Waiting for log data..."));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(666, "div");
            builder.AddAttribute(667, "class", "rennedex-monitor-unavailable");
            builder.AddContent(668, L("ServerMonitor_NoLogFiles", "No log files configured"));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The header row shared by cards and detail metrics: a label and a colored value side by side.
    /// </summary>
    private static void RenderMetricTitle(RenderTreeBuilder builder, string titleClass, string label, string colorClass, string value)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", titleClass);
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "rennedex-monitor-card-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", $"rennedex-monitor-card-value {colorClass}");
        builder.AddContent(7, value);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Places the JS canvas and an SVG fallback in one container, both drawn from the same history
    /// against 100. Once charts are initialized, the SVG is hidden but still computed on each
    /// render.
    /// </summary>
    private void RenderAreaChart(RenderTreeBuilder builder, string chartId, string gradientId, List<double> history, string accentVariable)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rennedex-monitor-chart-container");
        builder.OpenElement(2, "canvas");
        builder.AddAttribute(3, "data-chart-id", chartId);
        builder.AddAttribute(4, "class", "rennedex-monitor-canvas");
        builder.CloseElement();

        builder.OpenElement(5, "svg");
        builder.AddAttribute(6, "viewBox", "0 0 300 100");
        // Uses visibility, not display, so the SVG keeps the container's height under the
        // absolutely positioned canvas.
        builder.AddAttribute(7, "class", "rennedex-monitor-chart " + (_chartsInitialized ? "rennedex-monitor-svg-hidden" : ""));
        builder.AddAttribute(8, "preserveAspectRatio", "none");
        builder.AddMarkupContent(9, ChartGridLines);
        builder.OpenElement(10, "defs");
        builder.OpenElement(11, "linearGradient");
        builder.AddAttribute(12, "id", gradientId);
        builder.AddAttribute(13, "x1", "0");
        builder.AddAttribute(14, "y1", "0");
        builder.AddAttribute(15, "x2", "0");
        builder.AddAttribute(16, "y2", "1");
        builder.AddMarkupContent(17, $"<stop offset=\"0%\" stop-color=\"var({accentVariable})\" stop-opacity=\"0.4\"></stop><stop offset=\"100%\" stop-color=\"var({accentVariable})\" stop-opacity=\"0.05\"></stop>");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(18, "polygon");
        builder.AddAttribute(19, "points", GetFillPolygonPoints(history, 100.0));
        builder.AddAttribute(20, "fill", $"url(#{gradientId})");
        builder.CloseElement();
        builder.OpenElement(21, "polyline");
        builder.AddAttribute(22, "points", GetPolylinePoints(history, 100.0));
        builder.AddAttribute(23, "fill", "none");
        builder.AddAttribute(24, "stroke", $"var({accentVariable})");
        builder.AddAttribute(25, "stroke-width", "1.5");
        builder.AddAttribute(26, "vector-effect", "non-scaling-stroke");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The network version of RenderAreaChart, with two series on one scale. The grid is optional
    /// because the detail view leaves it out.
    /// </summary>
    private void RenderNetChart(RenderTreeBuilder builder, string chartId, List<double> sendData, List<double> recvData, double maxThroughput, bool showGrid)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rennedex-monitor-chart-container rennedex-monitor-chart-container-sm");
        builder.OpenElement(2, "canvas");
        builder.AddAttribute(3, "data-chart-id", chartId);
        builder.AddAttribute(4, "class", "rennedex-monitor-canvas rennedex-monitor-canvas-sm");
        builder.CloseElement();

        builder.OpenElement(5, "svg");
        builder.AddAttribute(6, "viewBox", "0 0 300 100");
        builder.AddAttribute(7, "class", "rennedex-monitor-chart " + (_chartsInitialized ? "rennedex-monitor-svg-hidden" : ""));
        builder.AddAttribute(8, "preserveAspectRatio", "none");
        if (showGrid)
            builder.AddMarkupContent(9, ChartGridLines);
        RenderNetSeries(builder, sendData, maxThroughput, "var(--isa-mon-accent-net-send)");
        RenderNetSeries(builder, recvData, maxThroughput, "var(--isa-mon-accent-net-recv)");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Draws one series as a translucent area under a solid line in the given color. Send and
    /// receive each call it once.
    /// </summary>
    private void RenderNetSeries(RenderTreeBuilder builder, List<double> data, double maxThroughput, string color)
    {
        builder.OpenElement(0, "polygon");
        builder.AddAttribute(1, "points", GetFillPolygonPoints(data, maxThroughput));
        builder.AddAttribute(2, "fill", color);
        builder.AddAttribute(3, "fill-opacity", "0.2");
        builder.CloseElement();
        builder.OpenElement(4, "polyline");
        builder.AddAttribute(5, "points", GetPolylinePoints(data, maxThroughput));
        builder.AddAttribute(6, "fill", "none");
        builder.AddAttribute(7, "stroke", color);
        builder.AddAttribute(8, "stroke-width", "1.5");
        builder.AddAttribute(9, "vector-effect", "non-scaling-stroke");
        builder.CloseElement();
    }

    /// <summary>
    /// barStyle adjusts the track, such as its top margin, and fillStyle carries the width percent
    /// and an optional color.
    /// </summary>
    private static void RenderMeterBar(RenderTreeBuilder builder, string? barStyle, string fillStyle)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rennedex-monitor-mem-bar");
        if (barStyle is not null)
            builder.AddAttribute(2, "style", barStyle);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "rennedex-monitor-mem-fill");
        builder.AddAttribute(5, "style", fillStyle);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows one decimal place, so 42.345 becomes "42.3%". An empty history shows an em dash.
    /// </summary>
    private static string FormatLatestPercent(List<double> history) =>
        history.Count > 0 ? $"{history[^1]:F1}%" : "—";

    /// <summary>
    /// A whole-number width string in invariant format for inline CSS, or "0" before any data.
    /// </summary>
    private static string LatestWidth(List<double> history) =>
        history.Count > 0 ? history[^1].ToString("F0", CultureInfo.InvariantCulture) : "0";

    /// <summary>
    /// Three lines at y 25, 50 and 75 of the 100-unit viewBox mark the quarter levels. Non-scaling
    /// stroke keeps them thin when the chart stretches.
    /// </summary>
    private const string ChartGridLines =
        "<line x1=\"0\" y1=\"25\" x2=\"300\" y2=\"25\" stroke=\"var(--isa-mon-grid)\" stroke-width=\"0.5\" vector-effect=\"non-scaling-stroke\"></line>" +
        "<line x1=\"0\" y1=\"50\" x2=\"300\" y2=\"50\" stroke=\"var(--isa-mon-grid)\" stroke-width=\"0.5\" vector-effect=\"non-scaling-stroke\"></line>" +
        "<line x1=\"0\" y1=\"75\" x2=\"300\" y2=\"75\" stroke=\"var(--isa-mon-grid)\" stroke-width=\"0.5\" vector-effect=\"non-scaling-stroke\"></line>";

    /// <summary>
    /// Each theme class defines the same set of custom properties, and every layout rule below
    /// reads only those variables. A new theme therefore needs the full set. The tablet and mobile
    /// rules hook onto the responsive modifier classes.
    /// </summary>
    private const string MonitorStyles = """
        <style>
            .rennedex-monitor-dark {
                --isa-mon-bg: #1e1e2e;
                --isa-mon-card-bg: #181825;
                --isa-mon-border: #313244;
                --isa-mon-text: #cdd6f4;
                --isa-mon-text-muted: #a6adc8;
                --isa-mon-accent-cpu: #a6e3a1;
                --isa-mon-accent-gpu: #f38ba8;
                --isa-mon-accent-mem: #89b4fa;
                --isa-mon-accent-net-send: #fab387;
                --isa-mon-accent-net-recv: #94e2d5;
                --isa-mon-table-header: #181825;
                --isa-mon-table-row-hover: rgba(205,214,244,0.04);
                --isa-mon-table-border: rgba(205,214,244,0.06);
                --isa-mon-grid: rgba(205,214,244,0.07);
                --isa-mon-chart-bg: rgba(0,0,0,0.2);
                --isa-mon-header-bg: rgba(0,0,0,0.15);
                --isa-mon-status-warn: #fab387;
                --isa-mon-log-bg: #11111b;
                --isa-mon-log-text: #cdd6f4;
                --isa-mon-padding: 10px;
                --isa-mon-gap: 10px;
            }

            .rennedex-monitor-light {
                --isa-mon-bg: #ffffff;
                --isa-mon-card-bg: #f8f9fa;
                --isa-mon-border: #dee2e6;
                --isa-mon-text: #212529;
                --isa-mon-text-muted: #6c757d;
                --isa-mon-accent-cpu: #198754;
                --isa-mon-accent-gpu: #dc3545;
                --isa-mon-accent-mem: #2563eb;
                --isa-mon-accent-net-send: #fd7e14;
                --isa-mon-accent-net-recv: #20c997;
                --isa-mon-table-header: #f1f3f5;
                --isa-mon-table-row-hover: rgba(0,0,0,0.03);
                --isa-mon-table-border: rgba(0,0,0,0.08);
                --isa-mon-grid: rgba(0,0,0,0.08);
                --isa-mon-chart-bg: rgba(0,0,0,0.03);
                --isa-mon-header-bg: rgba(0,0,0,0.04);
                --isa-mon-status-warn: #fd7e14;
                --isa-mon-log-bg: #f1f3f5;
                --isa-mon-log-text: #212529;
                --isa-mon-padding: 10px;
                --isa-mon-gap: 10px;
            }

            .rennedex-monitor-nvidia {
                --isa-mon-bg: #1a1a1a;
                --isa-mon-card-bg: #242424;
                --isa-mon-border: #3a3a3a;
                --isa-mon-text: #e8e8e8;
                --isa-mon-text-muted: #8a8a8a;
                --isa-mon-accent-cpu: #76b900;
                --isa-mon-accent-gpu: #76b900;
                --isa-mon-accent-mem: #76b900;
                --isa-mon-accent-net-send: #a8d94a;
                --isa-mon-accent-net-recv: #4a9e00;
                --isa-mon-table-header: #1e1e1e;
                --isa-mon-table-row-hover: rgba(118,185,0,0.06);
                --isa-mon-table-border: rgba(255,255,255,0.06);
                --isa-mon-grid: rgba(118,185,0,0.12);
                --isa-mon-chart-bg: rgba(0,0,0,0.3);
                --isa-mon-header-bg: rgba(118,185,0,0.08);
                --isa-mon-status-warn: #f5a623;
                --isa-mon-log-bg: #0a0a0a;
                --isa-mon-log-text: #b0b8a0;
                --isa-mon-padding: 10px;
                --isa-mon-gap: 10px;
            }

            .rennedex-monitor-rog {
                --isa-mon-bg: #0d0d0d;
                --isa-mon-card-bg: #1a1a1a;
                --isa-mon-border: #333333;
                --isa-mon-text: #e0e0e0;
                --isa-mon-text-muted: #888888;
                --isa-mon-accent-cpu: #ff0032;
                --isa-mon-accent-gpu: #ff0032;
                --isa-mon-accent-mem: #ff0032;
                --isa-mon-accent-net-send: #ff4d6a;
                --isa-mon-accent-net-recv: #cc0028;
                --isa-mon-table-header: #141414;
                --isa-mon-table-row-hover: rgba(255,0,50,0.06);
                --isa-mon-table-border: rgba(255,255,255,0.06);
                --isa-mon-grid: rgba(255,0,50,0.12);
                --isa-mon-chart-bg: rgba(0,0,0,0.35);
                --isa-mon-header-bg: rgba(255,0,50,0.08);
                --isa-mon-status-warn: #f5a623;
                --isa-mon-log-bg: #080808;
                --isa-mon-log-text: #c0c0c0;
                --isa-mon-padding: 10px;
                --isa-mon-gap: 10px;
            }

            .rennedex-monitor-nord {
                --isa-mon-bg: #2e3440;
                --isa-mon-card-bg: #272c36;
                --isa-mon-border: #3b4252;
                --isa-mon-text: #eceff4;
                --isa-mon-text-muted: #d8dee9;
                --isa-mon-accent-cpu: #a3be8c;
                --isa-mon-accent-gpu: #bf616a;
                --isa-mon-accent-mem: #81a1c1;
                --isa-mon-accent-net-send: #ebcb8b;
                --isa-mon-accent-net-recv: #88c0d0;
                --isa-mon-table-header: #242933;
                --isa-mon-table-row-hover: rgba(236,239,244,0.04);
                --isa-mon-table-border: rgba(236,239,244,0.06);
                --isa-mon-grid: rgba(136,192,208,0.10);
                --isa-mon-chart-bg: rgba(0,0,0,0.2);
                --isa-mon-header-bg: rgba(136,192,208,0.08);
                --isa-mon-status-warn: #ebcb8b;
                --isa-mon-log-bg: #242933;
                --isa-mon-log-text: #d8dee9;
                --isa-mon-padding: 10px;
                --isa-mon-gap: 10px;
            }

            .rennedex-monitor-dracula {
                --isa-mon-bg: #282a36;
                --isa-mon-card-bg: #21222c;
                --isa-mon-border: #44475a;
                --isa-mon-text: #f8f8f2;
                --isa-mon-text-muted: #bfc7d5;
                --isa-mon-accent-cpu: #50fa7b;
                --isa-mon-accent-gpu: #ff79c6;
                --isa-mon-accent-mem: #bd93f9;
                --isa-mon-accent-net-send: #f1fa8c;
                --isa-mon-accent-net-recv: #8be9fd;
                --isa-mon-table-header: #191a21;
                --isa-mon-table-row-hover: rgba(248,248,242,0.04);
                --isa-mon-table-border: rgba(248,248,242,0.06);
                --isa-mon-grid: rgba(189,147,249,0.10);
                --isa-mon-chart-bg: rgba(0,0,0,0.25);
                --isa-mon-header-bg: rgba(189,147,249,0.08);
                --isa-mon-status-warn: #ffb86c;
                --isa-mon-log-bg: #191a21;
                --isa-mon-log-text: #f8f8f2;
                --isa-mon-padding: 10px;
                --isa-mon-gap: 10px;
            }

            .rennedex-monitor {
                display: flex;
                flex-direction: column;
                background-color: var(--isa-mon-bg);
                color: var(--isa-mon-text);
                border: 1px solid var(--isa-mon-border);
                border-radius: var(--isa-border-radius, 6px);
                overflow: auto;
                font-family: "Segoe UI", "Ubuntu", system-ui, -apple-system, sans-serif;
                font-size: 0.875rem;
                line-height: 1.4;
            }

            .rennedex-monitor-frameless {
                border: none;
                border-radius: 0;
                background-color: transparent;
            }

            .rennedex-monitor-header {
                display: flex;
                justify-content: space-between;
                align-items: center;
                padding: 10px 14px;
                border-bottom: 1px solid var(--isa-mon-border);
                background: var(--isa-mon-header-bg);
            }

            .rennedex-monitor-title {
                display: flex;
                align-items: center;
                gap: 8px;
                font-weight: 600;
                font-size: 0.95rem;
            }

            .rennedex-monitor-meta {
                display: flex;
                gap: 12px;
                font-size: 0.8rem;
                color: var(--isa-mon-text-muted);
            }

            .rennedex-monitor-platform {
                padding: 2px 8px;
                background: var(--isa-mon-chart-bg);
                border-radius: 3px;
            }

            /* ── Color utility classes ── */
            .rennedex-mon-cpu-color { color: var(--isa-mon-accent-cpu); }
            .rennedex-mon-gpu-color { color: var(--isa-mon-accent-gpu); }
            .rennedex-mon-mem-color { color: var(--isa-mon-accent-mem); }
            .rennedex-mon-net-send-color { color: var(--isa-mon-accent-net-send); }
            .rennedex-mon-net-recv-color { color: var(--isa-mon-accent-net-recv); }

            /* ── Metric Cards Grid ── */
            .rennedex-monitor-grid {
                display: grid;
                grid-template-columns: repeat(auto-fit, minmax(260px, 1fr));
                gap: var(--isa-mon-gap, 10px);
                padding: var(--isa-mon-padding, 10px);
            }

            .rennedex-monitor-card {
                background: var(--isa-mon-card-bg);
                border: 1px solid var(--isa-mon-border);
                border-radius: 5px;
                overflow: hidden;
            }

            .rennedex-monitor-card-header {
                display: flex;
                justify-content: space-between;
                align-items: center;
                padding: 8px 12px;
                border-bottom: 1px solid var(--isa-mon-table-border);
            }

            .rennedex-monitor-card-label {
                font-weight: 600;
                font-size: 0.8rem;
                text-transform: uppercase;
                letter-spacing: 0.04em;
                color: var(--isa-mon-text-muted);
            }

            .rennedex-monitor-card-value {
                font-weight: 700;
                font-size: 1.1rem;
                font-variant-numeric: tabular-nums;
            }

            .rennedex-monitor-card-body {
                padding: 8px 12px 10px;
            }

            .rennedex-monitor-card-detail {
                display: flex;
                flex-wrap: wrap;
                gap: 8px;
                margin-top: 6px;
                font-size: 0.75rem;
                color: var(--isa-mon-text-muted);
            }

            /* ── SVG Charts ── */
            .rennedex-monitor-chart-container {
                position: relative;
                background: var(--isa-mon-chart-bg);
                border-radius: 3px;
                padding: 2px;
                border: 1px solid var(--isa-mon-table-border);
            }

            .rennedex-monitor-chart-container-sm {
                padding: 1px;
            }

            .rennedex-monitor-chart {
                width: 100%;
                height: 60px;
                display: block;
            }

            .rennedex-monitor-chart-container-sm .rennedex-monitor-chart {
                height: 40px;
            }

            /* ── WebGL/Canvas overlay ── */
            .rennedex-monitor-canvas {
                position: absolute;
                top: 2px;
                left: 2px;
                right: 2px;
                bottom: 2px;
                width: calc(100% - 4px);
                height: calc(100% - 4px);
                border-radius: 2px;
                display: block;
            }

            .rennedex-monitor-canvas-sm {
                top: 1px;
                left: 1px;
                right: 1px;
                bottom: 1px;
                width: calc(100% - 2px);
                height: calc(100% - 2px);
            }

            .rennedex-monitor-svg-hidden {
                visibility: hidden;
            }

            /* ── CPU Per-Core Bars ── */
            .rennedex-monitor-cores {
                display: flex;
                gap: 2px;
                margin-top: 8px;
            }

            .rennedex-monitor-core {
                flex: 1;
                height: 6px;
                background: var(--isa-mon-chart-bg);
                border-radius: 2px;
                overflow: hidden;
            }

            .rennedex-monitor-core-fill {
                height: 100%;
                background: var(--isa-mon-accent-cpu);
                border-radius: 2px;
                transition: width 0.4s ease;
            }

            /* ── Memory Bar ── */
            .rennedex-monitor-mem-bar {
                height: 8px;
                background: var(--isa-mon-chart-bg);
                border-radius: 3px;
                overflow: hidden;
                margin-top: 8px;
            }

            .rennedex-monitor-mem-fill {
                height: 100%;
                background: var(--isa-mon-accent-mem);
                border-radius: 3px;
                transition: width 0.4s ease;
            }

            /* ── Sections (Network, Processes) ── */
            .rennedex-monitor-section {
                padding: 10px;
                border-top: 1px solid var(--isa-mon-border);
            }

            .rennedex-monitor-section-header {
                font-weight: 600;
                font-size: 0.8rem;
                text-transform: uppercase;
                letter-spacing: 0.04em;
                color: var(--isa-mon-text-muted);
                margin-bottom: 8px;
            }

            .rennedex-monitor-process-count {
                font-weight: 400;
                text-transform: none;
            }

            /* ── Network Cards ── */
            .rennedex-monitor-net-grid {
                display: grid;
                grid-template-columns: repeat(auto-fit, minmax(240px, 1fr));
                gap: 8px;
            }

            .rennedex-monitor-net-card {
                background: var(--isa-mon-card-bg);
                border: 1px solid var(--isa-mon-border);
                border-radius: 5px;
                padding: 8px 10px;
            }

            .rennedex-monitor-net-name {
                font-weight: 600;
                font-size: 0.8rem;
                color: var(--isa-mon-text);
                margin-bottom: 4px;
                overflow: hidden;
                text-overflow: ellipsis;
                white-space: nowrap;
            }

            .rennedex-monitor-net-stats {
                display: flex;
                gap: 16px;
                font-size: 0.8rem;
                font-variant-numeric: tabular-nums;
                margin-bottom: 6px;
            }

            /* ── Process Table ── */
            .rennedex-monitor-processes {
                flex: 1;
                min-height: 0;
                display: flex;
                flex-direction: column;
            }

            .rennedex-monitor-table-wrap {
                flex: 1;
                overflow: auto;
                max-height: 400px;
                background: var(--isa-mon-bg);
            }

            .rennedex-monitor-table {
                width: 100%;
                border-collapse: collapse;
                font-size: 0.8rem;
                font-variant-numeric: tabular-nums;
            }

            .rennedex-monitor-table thead {
                position: sticky;
                top: 0;
                z-index: 1;
            }

            .rennedex-monitor-table th {
                padding: 6px 10px;
                text-align: left;
                background: var(--isa-mon-table-header);
                color: var(--isa-mon-text-muted);
                font-weight: 600;
                font-size: 0.75rem;
                text-transform: uppercase;
                letter-spacing: 0.03em;
                cursor: pointer;
                user-select: none;
                border-bottom: 1px solid var(--isa-mon-border);
                white-space: nowrap;
            }

            .rennedex-monitor-table th:hover {
                color: var(--isa-mon-text);
            }

            .rennedex-monitor-table th.sort-asc::after { content: " \25B2"; font-size: 0.65rem; }
            .rennedex-monitor-table th.sort-desc::after { content: " \25BC"; font-size: 0.65rem; }

            .rennedex-monitor-table td {
                padding: 4px 10px;
                border-bottom: 1px solid var(--isa-mon-table-border);
                white-space: nowrap;
            }

            .rennedex-monitor-table tbody tr {
                height: 28px;
            }

            .rennedex-monitor-table tbody tr:hover {
                background: var(--isa-mon-table-row-hover);
            }

            .rennedex-monitor-col-name {
                max-width: 200px;
                overflow: hidden;
                text-overflow: ellipsis;
            }

            .rennedex-monitor-status-warn {
                color: var(--isa-mon-status-warn);
            }

            /* ── Unavailable placeholder ── */
            .rennedex-monitor-unavailable {
                padding: 16px 0;
                text-align: center;
                font-size: 0.8rem;
                color: var(--isa-mon-text-muted);
                font-style: italic;
            }

            /* ── System Info ── */
            .rennedex-monitor-sysinfo {
                display: flex;
                flex-direction: column;
                gap: 10px;
            }

            .rennedex-monitor-sysinfo-group {
                background: var(--isa-mon-card-bg);
                border: 1px solid var(--isa-mon-table-border);
                border-radius: 4px;
                padding: 8px 12px;
            }

            .rennedex-monitor-sysinfo-label {
                font-weight: 600;
                font-size: 0.7rem;
                text-transform: uppercase;
                letter-spacing: 0.04em;
                color: var(--isa-mon-text-muted);
                margin-bottom: 2px;
            }

            .rennedex-monitor-sysinfo-value {
                font-size: 0.85rem;
                color: var(--isa-mon-text);
                word-break: break-word;
            }

            .rennedex-monitor-sysinfo-detail {
                font-size: 0.75rem;
                color: var(--isa-mon-text-muted);
                margin-top: 2px;
            }

            .rennedex-monitor-sysinfo-disk {
                font-size: 0.8rem;
                color: var(--isa-mon-text);
                margin-top: 4px;
            }

            .rennedex-monitor-sysinfo-disk-name {
                font-weight: 600;
                margin-right: 8px;
            }

            /* ── Single widget mode: strip outer frame, keep card styling ── */
            .rennedex-monitor-single {
                background-color: transparent;
                border: none;
                border-radius: 0;
                overflow: visible;
            }

            .rennedex-monitor-single .rennedex-monitor-grid {
                padding: 0;
                gap: 0;
            }

            .rennedex-monitor-single .rennedex-monitor-section {
                border-top: none;
                padding: 0;
            }

            .rennedex-monitor-single .rennedex-monitor-processes {
                background: var(--isa-mon-card-bg);
                border: 1px solid var(--isa-mon-border);
                border-radius: 5px;
                overflow: hidden;
            }

            /* ── Multi-server sections ── */
            .rennedex-monitor-server-section {
                border-top: 1px solid var(--isa-mon-border);
                padding-top: 4px;
            }

            .rennedex-monitor-server-section:first-child {
                border-top: none;
                padding-top: 0;
            }

            .rennedex-monitor-server-title {
                font-weight: 600;
                font-size: 0.85rem;
                padding: 6px 10px;
                color: var(--isa-mon-text);
                background: var(--isa-mon-header-bg);
                border-bottom: 1px solid var(--isa-mon-table-border);
                margin-bottom: 4px;
            }

            /* ── Server Log Panels ── */
            .rennedex-monitor-log-panel {
                background: var(--isa-mon-card-bg);
                border: 1px solid var(--isa-mon-border);
                border-radius: 5px;
                overflow: hidden;
                margin-bottom: 8px;
            }

            .rennedex-monitor-log-panel:last-child {
                margin-bottom: 0;
            }

            .rennedex-monitor-log-label {
                font-weight: 600;
                font-size: 0.75rem;
                text-transform: uppercase;
                letter-spacing: 0.04em;
                color: var(--isa-mon-text-muted);
                padding: 6px 10px;
                border-bottom: 1px solid var(--isa-mon-table-border);
            }

            .rennedex-monitor-log-terminal {
                background: var(--isa-mon-log-bg);
                color: var(--isa-mon-log-text);
                font-family: "Cascadia Code", "Fira Code", "JetBrains Mono", "Consolas", "Monaco", monospace;
                font-size: 0.75rem;
                line-height: 1.5;
                max-height: 300px;
                overflow-y: auto;
                padding: 8px 10px;
                white-space: pre-wrap;
                word-break: break-all;
            }

            .rennedex-monitor-log-line {
                min-height: 1.5em;
            }

            .rennedex-monitor-log-waiting {
                color: var(--isa-mon-text-muted);
                font-style: italic;
                padding: 8px 0;
                text-align: center;
            }

            .rennedex-monitor-log-terminal::-webkit-scrollbar {
                width: 6px;
            }

            .rennedex-monitor-log-terminal::-webkit-scrollbar-track {
                background: transparent;
            }

            .rennedex-monitor-log-terminal::-webkit-scrollbar-thumb {
                background: var(--isa-mon-border);
                border-radius: 3px;
            }

            /* ── Responsive grid: Tablet (≤1024px) — 2 tiles per row ── */
            .rennedex-server-monitor--tablet .rennedex-monitor-grid {
                grid-template-columns: repeat(2, 1fr);
            }

            .rennedex-server-monitor--tablet .rennedex-monitor-net-grid {
                grid-template-columns: repeat(2, 1fr);
            }

            /* ── Responsive grid: Mobile (≤480px) — single column full-width cards ── */
            .rennedex-server-monitor--mobile .rennedex-monitor-grid {
                grid-template-columns: 1fr;
            }

            .rennedex-server-monitor--mobile .rennedex-monitor-net-grid {
                grid-template-columns: 1fr;
            }

            /* ── Mobile tappable server card ── */
            .rennedex-monitor-mobile-card {
                cursor: pointer;
                padding: 10px 14px;
                border-bottom: 1px solid var(--isa-mon-border);
                transition: background-color 150ms ease-out;
            }

            .rennedex-monitor-mobile-card:hover,
            .rennedex-monitor-mobile-card:focus {
                background-color: var(--isa-mon-table-row-hover);
                outline: none;
            }

            .rennedex-monitor-mobile-card-header {
                display: flex;
                align-items: center;
                justify-content: space-between;
                gap: 8px;
            }

            .rennedex-monitor-server-title-inline {
                font-weight: 600;
                font-size: 0.875rem;
                color: var(--isa-mon-text);
            }

            .rennedex-monitor-mobile-card-meta {
                display: flex;
                align-items: center;
                gap: 10px;
                font-size: 0.8rem;
                font-variant-numeric: tabular-nums;
            }

            .rennedex-monitor-mobile-card-bars {
                margin-top: 6px;
            }

            /* ── Filter summon button (Tablet/Mobile header) ── */
            .rennedex-monitor-filter-btn {
                display: flex;
                align-items: center;
                justify-content: center;
                border: none;
                background: transparent;
                cursor: pointer;
                color: var(--isa-mon-text-muted);
                padding: 4px 6px;
                border-radius: 4px;
                transition: color 150ms, background-color 150ms;
            }

            .rennedex-monitor-filter-btn:hover {
                color: var(--isa-mon-text);
                background-color: var(--isa-mon-chart-bg);
            }

            /* ── Inline filter panel (Desktop only) ── */
            .rennedex-monitor-filter-inline {
                padding: 8px 10px;
                border-bottom: 1px solid var(--isa-mon-border);
                background: var(--isa-mon-header-bg);
            }

            /* ── Filter sheet body (Tablet/Mobile RennedexSummonablePanel content) ── */
            .rennedex-monitor-filter-sheet-body {
                padding: 12px;
            }

            /* ── Mobile detail view: scrollable metric panels ── */
            .rennedex-monitor-detail-scroll {
                display: flex;
                flex-direction: column;
                gap: 16px;
                padding: 12px;
                overflow-y: auto;
                height: 100%;
            }

            .rennedex-monitor-detail-metric {
                background: var(--isa-mon-card-bg);
                border: 1px solid var(--isa-mon-border);
                border-radius: 5px;
                padding: 10px 12px;
            }

            .rennedex-monitor-detail-metric-title {
                display: flex;
                justify-content: space-between;
                align-items: center;
                margin-bottom: 8px;
            }
        </style>
        """;

    // ---- helpers ----

    private static double GetNetMaxThroughput(ServerState state, string ifaceName)
    {
        // Starts from a 1024 B/s floor, takes the larger of the send and receive peaks, and adds
        // 10% headroom. A 5000 B/s peak gives 5500, and an idle interface gives 1126.4.
        var max = 1024.0;
        if (state.NetSendHistory.TryGetValue(ifaceName, out var send))
            max = Math.Max(max, send.Count > 0 ? send.Max() : 0);
        if (state.NetRecvHistory.TryGetValue(ifaceName, out var recv))
            max = Math.Max(max, recv.Count > 0 ? recv.Max() : 0);
        return max * 1.1;
    }

    /// <summary>
    /// Uses binary units, so 1536 shows as "1.5 KB" and 3 × 1,073,741,824 as "3.00 GB". Negative
    /// input shows "0 B", and decimals follow the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 0) return "0 B";
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1_048_576 => $"{bytes / 1024.0:F1} KB",
            < 1_073_741_824L => $"{bytes / 1_048_576.0:F1} MB",
            _ => $"{bytes / 1_073_741_824.0:F2} GB"
        };
    }

    /// <summary>
    /// Uses the same binary steps as FormatBytes with /s added, so 2048 shows as "2.0 KB/s". Values
    /// below 1024 are rounded to whole bytes.
    /// </summary>
    private static string FormatBytesPerSec(double bps)
    {
        return bps switch
        {
            < 1024 => $"{bps:F0} B/s",
            < 1_048_576 => $"{bps / 1024.0:F1} KB/s",
            < 1_073_741_824.0 => $"{bps / 1_048_576.0:F1} MB/s",
            _ => $"{bps / 1_073_741_824.0:F2} GB/s"
        };
    }

    // ---- cleanup ----

    public async ValueTask DisposeAsync()
    {
        // Stops the loop first so no new InvokeAsync work is queued, then unsubscribes remote
        // servers and stops hub monitoring, then disposes the connection and the JS module. Each
        // step is wrapped on its own so a failed call does not skip the later ones.
        StopCollection();

        if (_hubConnection is not null)
        {
            foreach (var state in _orderedStates.Where(s => !s.IsLocal))
            {
                try { await _hubConnection.InvokeAsync("UnsubscribeFromServer", state.ServerId); } catch { }
            }
            try { await _hubConnection.InvokeAsync("StopMonitoring"); } catch { }
            try { await _hubConnection.DisposeAsync(); } catch { }
        }
        if (_jsModule is not null)
        {
            try { await _jsModule.InvokeVoidAsync("dispose", _componentId); } catch { }
            try { await _jsModule.DisposeAsync(); } catch { }
        }
        // Released last, after the module's dispose call.
        _dotNetRef?.Dispose();
    }
}
