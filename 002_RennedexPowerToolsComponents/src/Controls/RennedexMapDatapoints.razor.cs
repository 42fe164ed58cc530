/*
 * Plots a list of data points on a parent RennedexMap through a JavaScript module, and overlays a
 * timeline slider and a drill-down bar graph that both work from the points' timestamps.
 * OnInitialized registers a nested DatapointsPlugin adapter with the map. When the map reports it
 * is initialized, InitializePlugin imports the script, sends options and data, and sets _mapReady;
 * after that, OnParametersSetAsync compares parameters with the _prev snapshots and pushes only
 * what changed. Timestamps are cached in ascending order in _timestamps, and the timeline works on
 * the subset inside _filterStart/_filterEnd, which bar-graph clicks and drill-ups set while moving
 * through _bgDrillStack. The scripts call back through the JSInvokable methods for hover, point
 * clicks and bar clicks, and DisposeAsync tears down both modules and unregisters the adapter.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Globalization;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Controls;

/// <summary>
/// A map plugin that renders data points on the map. Supports circles, squares,
/// and triangles as markers, optionally connected by a line. Includes a timeline
/// slider overlay for navigating through time-based data. Place inside an RennedexMap component.
/// </summary>
/// <typeparam name="T">The type of data point object.</typeparam>
public class RennedexMapDatapoints<T> : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Used to import both script modules. The datapoints module is imported once per instance; the
    /// bar graph module is imported again after DisposeBarGraph clears its reference.
    /// </summary>
    [Inject] IJSRuntime JSRuntime { get; set; } = default!;

    /// <summary>Collection of data items to plot on the map.</summary>
    [Parameter] public IReadOnlyList<T>? Data { get; set; }

    /// <summary>Function to extract the latitude from a data item.</summary>
    [Parameter] public Func<T, double>? LatSelector { get; set; }

    /// <summary>Function to extract the longitude from a data item.</summary>
    [Parameter] public Func<T, double>? LngSelector { get; set; }

    /// <summary>Function to extract the timestamp from a data item. Required for timeline slider.</summary>
    [Parameter] public Func<T, DateTime>? TimestampSelector { get; set; }

    /// <summary>Marker shape for each data point.</summary>
    [Parameter] public RennedexDatapointShape Shape { get; set; }

    /// <summary>Marker size in pixels. Default: 6.</summary>
    [Parameter] public int ShapeSize { get; set; } = 6;

    /// <summary>
    /// Function to extract an optional per-point fill color (CSS color string) from a data item.
    /// Returns null to use the default <see cref="Color"/>.
    /// </summary>
    [Parameter] public Func<T, string?>? ColorSelector { get; set; }

    /// <summary>Default fill color for data points (CSS color string). Default: "#3388ff".</summary>
    [Parameter] public string Color { get; set; } = "#3388ff";

    /// <summary>Whether to draw a line connecting the data points in timestamp order. Default: true.</summary>
    [Parameter] public bool ConnectPoints { get; set; } = true;

    /// <summary>Line color (CSS color string). Default: "#3388ff".</summary>
    [Parameter] public string LineColor { get; set; } = "#3388ff";

    /// <summary>Line opacity (0-1). Default: 0.6.</summary>
    [Parameter] public double LineOpacity { get; set; } = 0.6;

    /// <summary>Line weight in pixels. Default: 2.</summary>
    [Parameter] public int LineWeight { get; set; } = 2;

    /// <summary>Optional render fragment displayed in a popup when hovering over a data point.</summary>
    [Parameter] public RenderFragment<T>? PopupTemplate { get; set; }

    /// <summary>Optional callback invoked when a data point is clicked.</summary>
    [Parameter] public EventCallback<T> OnDatapointClick { get; set; }

    /// <summary>Optional callback fired when the timeline playhead moves, carrying the index of the effective (filtered) data point.</summary>
    [Parameter] public EventCallback<int> OnPlayheadChanged { get; set; }

    /// <summary>
    /// Total number of expected timeline points (including any not yet received via SignalR).
    /// When set, the timeline max accounts for future points even if they haven't arrived yet,
    /// allowing the playhead to stay at the correct position as new data streams in.
    /// </summary>
    [Parameter] public int? TimelineTotal { get; set; }

    /// <summary>Whether to show the timeline slider overlay at the bottom of the map. Default: true.</summary>
    [Parameter] public bool ShowTimeline { get; set; } = true;

    /// <summary>Whether to show the bar graph overlay on top of the map. Default: false.</summary>
    [Parameter] public bool ShowBarGraph { get; set; }

    /// <summary>Position of the bar graph overlay on the map. Default: BottomRight.</summary>
    [Parameter] public RennedexBarGraphPosition BarGraphPosition { get; set; } = RennedexBarGraphPosition.BottomRight;

    /// <summary>Width of the bar graph overlay. CSS value. Default: "320px".</summary>
    [Parameter] public string BarGraphWidth { get; set; } = "320px";

    /// <summary>Height of the bar graph overlay. CSS value. Default: "180px".</summary>
    [Parameter] public string BarGraphHeight { get; set; } = "180px";

    /// <summary>Opacity of the bar graph overlay (0-1). Default: 0.85.</summary>
    [Parameter] public double BarGraphOpacity { get; set; } = 0.85;

    /// <summary>Bar orientation (vertical or horizontal).</summary>
    [Parameter] public RennedexBarGraphOrientation BarGraphOrientation { get; set; }

    /// <summary>Bar fill color (CSS color string). Default: "#3388ff".</summary>
    [Parameter] public string BarColor { get; set; } = "#3388ff";

    /// <summary>Bar fill color on hover (CSS color string). Default: "#2266cc".</summary>
    [Parameter] public string BarHoverColor { get; set; } = "#2266cc";

    /// <summary>Bar fill color when selected for drill/filter (CSS color string). Default: "#ff6633".</summary>
    [Parameter] public string BarSelectedColor { get; set; } = "#ff6633";

    /// <summary>Optional callback fired when a bar graph click or drill-up changes the time filter.</summary>
    [Parameter] public EventCallback<RennedexBarGraphFilterEventArgs> OnBarGraphFilterChanged { get; set; }

    /// <summary>The parent map this plugin is registered with.</summary>
    [CascadingParameter] public RennedexMap? ParentMap { get; set; }

    /// <summary>
    /// Per-instance key passed first to every call into the datapoints script, so several instances
    /// on one map stay apart. The adapter also exposes it as PluginId.
    /// </summary>
    private string _pluginId = $"rennedex-dp-{Guid.NewGuid():N}";
    /// <summary>
    /// Stays null until InitializePlugin runs, and every push method returns early while it is
    /// null.
    /// </summary>
    private IJSObjectReference? _jsModule;
    /// <summary>
    /// Shared by both script modules. Whichever init runs first creates it, and it is disposed only
    /// in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<RennedexMapDatapoints<T>>? _dotNetRef;
    private DatapointsPlugin? _pluginAdapter;
    /// <summary>
    /// The last Data instance sent to the script, compared by reference only. Assigning a new list
    /// triggers a push; adding items to the same list instance does not.
    /// </summary>
    private IReadOnlyList<T>? _prevData;
    /// <summary>
    /// This and the following _prev fields hold the options last sent to the script.
    /// SnapshotOptions fills them, and OnParametersSetAsync compares against them.
    /// </summary>
    private RennedexDatapointShape _prevShape;
    private int _prevShapeSize;
    private string _prevColor = "";
    private bool _prevConnectPoints;
    private string _prevLineColor = "";
    private double _prevLineOpacity;
    private int _prevLineWeight;
    /// <summary>
    /// Set at the end of the JS init in InitializePlugin. Until then OnParametersSetAsync does
    /// nothing, because InitializePlugin sends the current parameters itself.
    /// </summary>
    private bool _mapReady;

    // Popup
    private bool _showPopup;
    /// <summary>
    /// Screen position reported by the script on hover, used directly as the popup's left and top
    /// in pixels.
    /// </summary>
    private double _popupX;
    private double _popupY;
    /// <summary>
    /// Index into Data of the hovered point; -1 means no point has been hovered yet.
    /// </summary>
    private int _popupPointIndex = -1;

    // Timeline
    private int _timelineMax;
    /// <summary>
    /// Slider position. When TimelineTotal exceeds the filtered count, it can be larger than the
    /// last valid index into the effective timestamps, so readers clamp it.
    /// </summary>
    private int _timelineValue;
    private string _timelineLabel = "";
    /// <summary>
    /// Every Data timestamp in ascending order, duplicates kept. The timeline filters this list,
    /// and the bar graph groups it.
    /// </summary>
    private List<DateTime> _timestamps = new();
    /// <summary>
    /// Together with _filterEnd, these are inclusive bounds for the timeline. Only SetTimeFilter
    /// assigns them, and null means unbounded on that side.
    /// </summary>
    private DateTime? _filterStart;
    private DateTime? _filterEnd;

    // Bar graph
    private IJSObjectReference? _bgJsModule;
    /// <summary>
    /// Id the overlay canvas is rendered with, and the id the bar graph script is told to draw on.
    /// </summary>
    private string _bgCanvasId = $"rennedex-bg-canvas-{Guid.NewGuid():N}";
    private string _bgPluginId = $"rennedex-bg-{Guid.NewGuid():N}";
    /// <summary>
    /// Gates both rendering of the bar graph overlay and BarGraphRefreshBars. It is true only
    /// between InitBarGraph and DisposeBarGraph.
    /// </summary>
    private bool _bgMapReady;
    /// <summary>
    /// One entry per drill step, with the top being the current period. Each entry records the
    /// resolution at which its bar was clicked, not the resolution shown inside it.
    /// </summary>
    private readonly Stack<BarGraphDrillState> _bgDrillStack = new();
    /// <summary>
    /// Resolution of the bars now shown. It is chosen automatically at root level and advanced by
    /// BarGraphNextResolution when drilling down.
    /// </summary>
    private RennedexBarGraphResolution _bgCurrentResolution;
    private string _bgBreadcrumb = "All";
    /// <summary>
    /// Bars in the order sent to the script, so the index OnBarClicked receives points into this
    /// list.
    /// </summary>
    private List<BarGraphBarData> _bgCurrentBars = new();
    /// <summary>
    /// Tracks whether the overlay was requested on the previous parameter pass, so
    /// OnParametersSetAsync can detect turning it on or off.
    /// </summary>
    private bool _prevShowBarGraph;
    private RennedexBarGraphOrientation _prevBarOrientation;
    private string _prevBarColor = "";
    private string _prevBarHoverColor = "";
    private string _prevBarSelectedColor = "";

    /// <summary>
    /// One drill step: the clicked bar's label and its half-open period [PeriodStart, PeriodEnd),
    /// plus the resolution of the level it was clicked at.
    /// </summary>
    private sealed record BarGraphDrillState(
        RennedexBarGraphResolution Resolution,
        string Label,
        DateTime PeriodStart,
        DateTime PeriodEnd);

    /// <summary>
    /// One bar: how many timestamps fall in [Start, End), plus the label drawn under it.
    /// </summary>
    private sealed record BarGraphBarData(
        string Label,
        int Count,
        DateTime Start,
        DateTime End);

    // ── Localization ──────────────────────────────────────

    /// <summary>Culture state cascaded from a parent <c>RennedexConfigProvider</c> that drives localized strings. When <c>null</c>, the datapoints plugin falls back to the inline defaults.</summary>
    [CascadingParameter] public RennedexCultureState? CultureState { get; set; }

    /// <summary>App shell cascaded by the framework. Provides the legacy <c>T(key)</c> translation function used when no culture state is present.</summary>
    [CascadingParameter] public RennedexRootComponentBase? RennedexAppState { get; set; }

    /// <summary>
    /// Tries the cascaded culture state first, then the app shell's T, then the inline fallback; a
    /// null from either source moves on to the next one.
    /// </summary>
    private string L(string key, string fallback) =>
        CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

    /// <summary>
    /// InvokeAsync runs the re-render on the component's dispatcher whatever thread raises the
    /// event; the returned task is not awaited.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    // ── BarGraph position CSS ──────────────────────────────

    private string _barPositionClass => BarGraphPosition switch
    {
        RennedexBarGraphPosition.TopLeft => "pos-top-left",
        RennedexBarGraphPosition.TopRight => "pos-top-right",
        RennedexBarGraphPosition.BottomLeft => "pos-bottom-left",
        RennedexBarGraphPosition.BottomRight => "pos-bottom-right",
        _ => "pos-bottom-right",
    };

    /// <summary>
    /// Hand-written render tree with three optional overlays followed by a style block that is
    /// always emitted. Each position's sequence number must stay constant for Blazor's diffing, so
    /// new elements need new numbers rather than renumbered ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The popup renders only while a hover is active and an index has been set.
        if (_showPopup && _popupPointIndex >= 0)
        {
            // Checks the index against the current Data again because Data can change after the
            // hover was recorded. A null Data counts as zero items, which also makes the later
            // Data! dereference valid.
            if (_popupPointIndex < (Data?.Count ?? 0) && PopupTemplate != null)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "rennedex-map-datapoint-popup");
                // Invariant culture keeps a dot as the decimal separator in CSS. For example,
                // _popupX 120.5 gives left:120.5px, where a comma culture would produce invalid
                // CSS. The translate and the 10px lift place the box's bottom-centre tip just
                // above the point.
                __builder.AddAttribute(2, "style", "position:absolute; left:" + _popupX.ToString(CultureInfo.InvariantCulture) + "px; top:" + (_popupY - 10).ToString(CultureInfo.InvariantCulture) + "px; transform:translate(-50%, -100%); z-index:25; pointer-events:none;");
                __builder.OpenElement(3, "div");
                __builder.AddAttribute(4, "class", "rennedex-map-popup-content");
                __builder.AddContent(5, PopupTemplate(Data![_popupPointIndex]));
                __builder.CloseElement();
                __builder.AddMarkupContent(6, "\n        <div class=\"rennedex-map-popup-tip\"></div>");
                __builder.CloseElement();
            }
        }
        // Shown only with at least two points, which matches UpdateTimelineRange zeroing the range
        // below two cached timestamps.
        if (ShowTimeline && Data != null && Data.Count > 1)
        {
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "rennedex-map-timeline-overlay");
            // Keeps clicks on the overlay from reaching the map underneath.
            __builder.AddEventStopPropagationAttribute(9, "onclick", true);
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "rennedex-map-timeline-inner");
            __builder.OpenElement(12, "span");
            __builder.AddAttribute(13, "class", "rennedex-map-timeline-label");
            __builder.AddContent(14, _timelineLabel);
            __builder.CloseElement();
            __builder.AddMarkupContent(15, "\n            ");
            __builder.OpenElement(16, "input");
            __builder.AddAttribute(17, "type", "range");
            __builder.AddAttribute(18, "class", "rennedex-map-timeline-slider");
            __builder.AddAttribute(19, "min", "0");
            // The slider runs from 0 to _timelineMax, so each step is one effective point, plus
            // any extra steps reserved by TimelineTotal.
            __builder.AddAttribute(20, "max", _timelineMax);
            __builder.AddAttribute(21, "value", _timelineValue);
            // oninput fires on every step while dragging, not only on release, so the playhead
            // follows the thumb.
            __builder.AddAttribute(22, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, OnTimelineInput));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The overlay and its canvas appear only after InitBarGraph has set _bgMapReady and
        // re-rendered.
        if (ShowBarGraph && _bgMapReady)
        {
            __builder.OpenElement(23, "div");
            __builder.AddAttribute(24, "class", "rennedex-map-bargraph-overlay " + _barPositionClass);
            __builder.AddAttribute(25, "style", "width:" + BarGraphWidth + "; height:" + BarGraphHeight + "; opacity:" + BarGraphOpacity.ToString(CultureInfo.InvariantCulture) + ";");
            __builder.AddEventStopPropagationAttribute(26, "onclick", true);
            __builder.OpenElement(27, "div");
            __builder.AddAttribute(28, "class", "rennedex-map-bargraph-header");
            // The back button exists only while drilled in; BarGraphDrillUp pops one level per
            // click.
            if (_bgDrillStack.Count > 0)
            {
                __builder.OpenElement(29, "button");
                __builder.AddAttribute(30, "class", "rennedex-map-bargraph-back");
                __builder.AddAttribute(31, "type", "button");
                __builder.AddAttribute(32, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, BarGraphDrillUp));
                // aria-label goes through L so screen readers get the localized word.
                __builder.AddAttribute(33, "aria-label", L("Back", "Back"));
                __builder.AddMarkupContent(34, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.5\" width=\"14\" height=\"14\"><polyline points=\"15 18 9 12 15 6\"></polyline></svg>");
                __builder.CloseElement();
            }
            __builder.OpenElement(35, "span");
            __builder.AddAttribute(36, "class", "rennedex-map-bargraph-breadcrumb");
            __builder.AddContent(37, _bgBreadcrumb);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(38, "\n        ");
            __builder.OpenElement(39, "div");
            __builder.AddAttribute(40, "class", "rennedex-map-bargraph-chart");
            __builder.OpenElement(41, "canvas");
            // Must match the canvas id passed to the bar graph script's init.
            __builder.AddAttribute(42, "id", _bgCanvasId);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The four pos-* rules here are the values _barPositionClass produces, so both must change
        // together.
        __builder.AddMarkupContent(43, "<style>\n    .rennedex-map-timeline-overlay {\n        position: absolute;\n        top: 10px;\n        left: 50px;\n        right: 50px;\n        z-index: 15;\n        background: rgba(255, 255, 255, 0.88);\n        border-radius: var(--isa-border-radius, 8px);\n        padding: 6px 14px;\n        box-shadow: 0 2px 8px rgba(0, 0, 0, 0.15);\n        pointer-events: auto;\n    }\n\n    .rennedex-map-timeline-inner {\n        display: flex;\n        align-items: center;\n        gap: 10px;\n    }\n\n    .rennedex-map-timeline-label {\n        font-size: 0.75rem;\n        font-weight: 600;\n        color: var(--isa-color-text, #333);\n        white-space: nowrap;\n        min-width: 70px;\n    }\n\n    .rennedex-map-timeline-slider {\n        flex: 1;\n        height: 6px;\n        cursor: pointer;\n        accent-color: var(--isa-color-primary, #3388ff);\n    }\n\n    .rennedex-map-datapoint-popup {\n        pointer-events: none;\n        animation: rennedex-dp-popup-in 0.15s ease-out;\n    }\n\n    @keyframes rennedex-dp-popup-in {\n        from { opacity: 0; transform: translate(-50%, -100%) translateY(5px); }\n        to   { opacity: 1; transform: translate(-50%, -100%) translateY(0); }\n    }\n\n    /* ===== Bar graph overlay ===== */\n\n    .rennedex-map-bargraph-overlay {\n        position: absolute;\n        z-index: 15;\n        background: rgba(255, 255, 255, 0.92);\n        border-radius: var(--isa-border-radius, 8px);\n        box-shadow: 0 2px 10px rgba(0, 0, 0, 0.18);\n        display: flex;\n        flex-direction: column;\n        overflow: hidden;\n        pointer-events: auto;\n    }\n\n    .rennedex-map-bargraph-overlay.pos-top-left     { top: 10px; left: 10px; }\n    .rennedex-map-bargraph-overlay.pos-top-right    { top: 10px; right: 10px; }\n    .rennedex-map-bargraph-overlay.pos-bottom-left  { bottom: 30px; left: 10px; }\n    .rennedex-map-bargraph-overlay.pos-bottom-right { bottom: 30px; right: 10px; }\n\n    .rennedex-map-bargraph-header {\n        display: flex;\n        align-items: center;\n        gap: 6px;\n        padding: 4px 10px;\n        border-bottom: 1px solid rgba(0, 0, 0, 0.08);\n        min-height: 26px;\n    }\n\n    .rennedex-map-bargraph-back {\n        border: none;\n        background: transparent;\n        cursor: pointer;\n        padding: 2px;\n        color: var(--isa-color-text-muted, #666);\n        border-radius: 4px;\n        display: flex;\n        align-items: center;\n    }\n\n    .rennedex-map-bargraph-back:hover {\n        background: rgba(0, 0, 0, 0.06);\n        color: var(--isa-color-text, #333);\n    }\n\n    .rennedex-map-bargraph-breadcrumb {\n        font-size: 0.7rem;\n        font-weight: 600;\n        color: var(--isa-color-text-muted, #666);\n        white-space: nowrap;\n        overflow: hidden;\n        text-overflow: ellipsis;\n    }\n\n    .rennedex-map-bargraph-chart {\n        flex: 1;\n        padding: 4px;\n        min-height: 0;\n    }\n\n    .rennedex-map-bargraph-chart canvas {\n        width: 100%;\n        height: 100%;\n    }\n</style>");
    }

    /// <summary>
    /// Registering the adapter is what later leads the map to call OnMapInitialized. The culture
    /// subscription made here is removed in DisposeAsync.
    /// </summary>
    protected override void OnInitialized()
    {
        _pluginAdapter = new DatapointsPlugin(this);
        // Without a cascaded parent map the adapter is never registered, _mapReady stays false,
        // and no points are ever drawn.
        ParentMap?.RegisterPlugin(_pluginAdapter);

        if (RennedexAppState is not null)
            RennedexAppState.CultureChanged += OnCultureChanged;
    }

    /// <summary>
    /// Pushes only what changed since the last push: data by reference, plot options by value, and
    /// the bar graph shown or hidden or restyled.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (!_mapReady) return;

        // Reference comparison only, so changed contents inside the same list instance go
        // unnoticed.
        var dataChanged = !ReferenceEquals(Data, _prevData);
        var optionsChanged =
            Shape != _prevShape ||
            ShapeSize != _prevShapeSize ||
            Color != _prevColor ||
            ConnectPoints != _prevConnectPoints ||
            LineColor != _prevLineColor ||
            LineOpacity != _prevLineOpacity ||
            LineWeight != _prevLineWeight;

        // Order matters: the timestamp cache is rebuilt before the timeline range and the bars,
        // because both read _timestamps.
        if (dataChanged)
        {
            _prevData = Data;
            await PushDataToJs();
            UpdateTimestampCache();
            UpdateTimelineRange();
            BarGraphRefreshBars();
        }

        // Snapshots before pushing, so the values compared next time are the ones just sent.
        if (optionsChanged)
        {
            SnapshotOptions();
            await PushOptionsToJs();
        }

        // Toggle the bar graph overlay based on ShowBarGraph
        if (ShowBarGraph && !_prevShowBarGraph)
        {
            // Sets the flag before any await, so the next pass takes the restyle branch instead of
            // initializing again. It then requests a render and yields before the JS init.
            _prevShowBarGraph = true;
            await InvokeAsync(StateHasChanged);
            await Task.Yield();
            await InitBarGraph();
        }
        else if (!ShowBarGraph && _prevShowBarGraph)
        {
            // Hiding disposes the script and resets the drill state; showing again starts at root.
            _prevShowBarGraph = false;
            await DisposeBarGraph();
        }
        else if (ShowBarGraph && _bgMapReady)
        {
            // Bar graph options changed? Push to JS (no hide/show)
            if (BarGraphOrientation != _prevBarOrientation ||
                BarColor != _prevBarColor ||
                BarHoverColor != _prevBarHoverColor ||
                BarSelectedColor != _prevBarSelectedColor)
            {
                // Restyles in place through updateOptions, keeping the drill level and bars. The
                // orientation is sent as the lowercase enum name.
                SnapshotBarGraphOptions();
                if (_bgJsModule is not null)
                    await _bgJsModule.InvokeVoidAsync("updateOptions", _bgPluginId,
                        new {
                            orientation = BarGraphOrientation.ToString().ToLowerInvariant(),
                            barColor = BarColor,
                            barHoverColor = BarHoverColor,
                            barSelectedColor = BarSelectedColor
                        });
            }
        }
    }

    /// <summary>
    /// Records the plot options just sent to the script; OnParametersSetAsync diffs against these.
    /// </summary>
    private void SnapshotOptions()
    {
        _prevShape = Shape;
        _prevShapeSize = ShapeSize;
        _prevColor = Color;
        _prevConnectPoints = ConnectPoints;
        _prevLineColor = LineColor;
        _prevLineOpacity = LineOpacity;
        _prevLineWeight = LineWeight;
    }

    /// <summary>
    /// Records the bar colours and orientation just sent, used for the restyle check in
    /// OnParametersSetAsync.
    /// </summary>
    private void SnapshotBarGraphOptions()
    {
        _prevBarOrientation = BarGraphOrientation;
        _prevBarColor = BarColor;
        _prevBarHoverColor = BarHoverColor;
        _prevBarSelectedColor = BarSelectedColor;
    }

    /// <summary>
    /// Runs from the adapter once the map is up. Order: import, init with the current options,
    /// enable interaction, snapshot, mark ready, push data, then start the bar graph if requested.
    /// When Data is null or empty, _prevData stays null, so the next parameter pass with a non-null
    /// Data counts as a change and pushes it.
    /// </summary>
    private async Task InitializePlugin()
    {
        // ??= imports the module only the first time.
        _jsModule ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
            "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexMapDatapoints.js");

        _dotNetRef ??= DotNetObjectReference.Create(this);

        // ParentMap! relies on this running only through the adapter, which is registered only
        // with a non-null ParentMap.
        await _jsModule.InvokeVoidAsync("init",
            ParentMap!.MapContainerId,
            _pluginId,
            _dotNetRef,
            new
            {
                shape = Shape.ToString().ToLowerInvariant(),
                shapeSize = ShapeSize,
                color = Color,
                connect = ConnectPoints,
                lineColor = LineColor,
                lineOpacity = LineOpacity,
                lineWeight = LineWeight
            });

        await _jsModule.InvokeVoidAsync("enableInteraction", _pluginId);
        // Snapshotting right after init means the first parameter pass does not resend unchanged
        // options.
        SnapshotOptions();
        // Set before the data push, so later parameter passes diff against this state instead of
        // returning early.
        _mapReady = true;

        if (Data is not null && Data.Count > 0)
        {
            _prevData = Data;
            await PushDataToJs();
            UpdateTimestampCache();
            UpdateTimelineRange();
        }

        // If ShowBarGraph is true from the start, init the bar graph
        if (ShowBarGraph)
        {
            _prevShowBarGraph = true;
            // Requests a render and yields before the bar graph script's init.
            StateHasChanged();
            await Task.Yield();
            await InitBarGraph();
        }
    }

    /// <summary>
    /// Sends nothing unless the module and all three selectors are present, so without
    /// TimestampSelector no points are drawn. The array keeps Data's order, so point i is Data[i],
    /// which is the index the hover and click callbacks are checked against.
    /// </summary>
    private async Task PushDataToJs()
    {
        if (_jsModule is null || Data is null || LatSelector is null || LngSelector is null || TimestampSelector is null) return;

        var points = Data.Select(d => new
        {
            lat = LatSelector(d),
            lng = LngSelector(d),
            time = new DateTimeOffset(TimestampSelector(d)).ToUnixTimeMilliseconds(),
            color = ColorSelector?.Invoke(d)
        }).ToArray();

        await _jsModule.InvokeVoidAsync("setData", _pluginId, points);
    }

    /// <summary>
    /// Sends the same option shape as init, used when only options changed.
    /// </summary>
    private async Task PushOptionsToJs()
    {
        if (_jsModule is null) return;

        await _jsModule.InvokeVoidAsync("updateOptions", _pluginId,
            new
            {
                shape = Shape.ToString().ToLowerInvariant(),
                shapeSize = ShapeSize,
                color = Color,
                connect = ConnectPoints,
                lineColor = LineColor,
                lineOpacity = LineOpacity,
                lineWeight = LineWeight
            });
    }

    /// <summary>
    /// Rebuilds the sorted timestamp cache from Data; a null Data or TimestampSelector empties it.
    /// </summary>
    private void UpdateTimestampCache()
    {
        if (Data is null || TimestampSelector is null)
        {
            _timestamps.Clear();
            return;
        }

        // Duplicates are kept, so two points with equal timestamps occupy two slider steps.
        _timestamps = Data.Select(d => TimestampSelector(d)).OrderBy(t => t).ToList();
    }

    /// <summary>
    /// Derives the slider range and label from the filtered timestamps. With 10 cached timestamps
    /// of which 4 pass the filter and TimelineTotal 20, max is 19, value is 3 and the label is the
    /// 4th time; without TimelineTotal, max and value are both 3. Fewer than two cached timestamps
    /// resets everything.
    /// </summary>
    private void UpdateTimelineRange()
    {
        if (_timestamps.Count < 2) { _timelineMax = 0; _timelineValue = 0; _timelineLabel = ""; return; }

        var effective = GetEffectiveTimestamps();
        var effectiveCount = effective.Count;

        // TimelineTotal can exceed effective timestamps (future points not yet received)
        if (TimelineTotal.HasValue && TimelineTotal.Value > effectiveCount)
        {
            // Reserving steps for points not yet received keeps the thumb at the latest received
            // point while the track already spans the full expected length.
            _timelineMax = Math.Max(0, TimelineTotal.Value - 1);
            _timelineValue = Math.Max(0, effectiveCount - 1);
        }
        else
        {
            _timelineMax = Math.Max(0, effectiveCount - 1);
            _timelineValue = _timelineMax;
        }

        // In a custom format string, ':' is the culture's time separator, and when a filter leaves
        // nothing the label is blank.
        _timelineLabel = effectiveCount > 0
            ? effective[^1].ToString("HH:mm:ss")
            : "";
    }

    /// <summary>
    /// Stores the raw slider value, but clamps it for the lookup. With 5 effective points and
    /// TimelineTotal 20, dragging to 12 moves the playhead to the 5th point and reports index 4.
    /// </summary>
    private async Task OnTimelineInput(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        // A value that does not parse as an integer is ignored and leaves the state unchanged.
        if (!int.TryParse(e.Value?.ToString(), out var idx)) return;
        _timelineValue = idx;

        var effective = GetEffectiveTimestamps();
        if (effective.Count == 0) return;

        // Clamping covers the steps reserved by TimelineTotal that have no point yet.
        var clampedIndex = Math.Min(idx, effective.Count - 1);
        var pointTime = effective[clampedIndex];
        var ms = new DateTimeOffset(pointTime).ToUnixTimeMilliseconds();
        _timelineLabel = pointTime.ToString("HH:mm:ss");

        // The script receives the point's time in Unix milliseconds, converted the same way as in
        // PushDataToJs, so the values match.
        if (_jsModule is not null)
            await _jsModule.InvokeVoidAsync("setPlayhead", _pluginId, ms);

        // Subscribers receive the clamped index into the filtered points, not the raw slider
        // value.
        if (OnPlayheadChanged.HasDelegate)
            await OnPlayheadChanged.InvokeAsync(clampedIndex);
    }

    /// <summary>Returns the cached timestamps filtered by the current time filter, if any.</summary>
    private List<DateTime> GetEffectiveTimestamps()
    {
        // Both bounds are inclusive here, so a timestamp equal to _filterEnd stays on the
        // timeline.
        IEnumerable<DateTime> effective = _timestamps;
        if (_filterStart.HasValue)
            effective = effective.Where(t => t >= _filterStart!.Value);
        if (_filterEnd.HasValue)
            effective = effective.Where(t => t <= _filterEnd!.Value);
        return effective.ToList();
    }

    /// <summary>Externally move the timeline playhead to a specific point index.</summary>
    public async Task SetPlayheadIndex(int index)
    {
        // Out-of-range indices are ignored, and the index counts only points that pass the time
        // filter.
        var effective = GetEffectiveTimestamps();
        if (index < 0 || index >= effective.Count) return;
        _timelineValue = index;
        var pointTime = effective[index];
        var ms = new DateTimeOffset(pointTime).ToUnixTimeMilliseconds();
        _timelineLabel = pointTime.ToString("HH:mm:ss");

        if (_jsModule is not null)
            await _jsModule.InvokeVoidAsync("setPlayhead", _pluginId, ms);

        // Calls StateHasChanged directly, so callers must already be on the component's
        // dispatcher.
        StateHasChanged();
    }

    /// <summary>Clear the playhead, reset the timeline to the last point, and remove the highlight.</summary>
    public async Task ClearPlayhead()
    {
        // Moves the thumb to the end of the track. The label uses the last cached timestamp
        // without applying the time filter.
        _timelineValue = _timelineMax;
        if (_timestamps.Count > 0)
            _timelineLabel = _timestamps[^1].ToString("HH:mm:ss");

        if (_jsModule is not null)
            await _jsModule.InvokeVoidAsync("setPlayhead", _pluginId, (long?)null);

        StateHasChanged();
    }

    /// <summary>Returns the number of points currently shown (respects time filter).</summary>
    public int GetEffectivePointCount() => GetEffectiveTimestamps().Count;

    // ── Bar Graph ─────────────────────────────────────────

    private async Task InitBarGraph()
    {
        // Re-imported after DisposeBarGraph clears the reference, so toggling ShowBarGraph gets a
        // fresh module.
        _bgJsModule ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
            "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexMapBarGraph.js");

        // Reuses the reference the datapoints module may already hold, since both scripts call
        // back into this component.
        _dotNetRef ??= DotNetObjectReference.Create(this);

        // The canvas is rendered only once _bgMapReady is set below; the script draws on it when it
        // appears.
        await Task.Yield();

        // The canvas id is passed here even though the canvas is rendered only once _bgMapReady is
        // set below.
        await _bgJsModule.InvokeVoidAsync("init",
            _bgPluginId,
            _bgCanvasId,
            _dotNetRef!,
            new
            {
                orientation = BarGraphOrientation.ToString().ToLowerInvariant(),
                barColor = BarColor,
                barHoverColor = BarHoverColor,
                barSelectedColor = BarSelectedColor
            });

        // After init: snapshot the styling, mark ready (which both BarGraphRefreshBars and the
        // overlay render require), build the bars, then render.
        SnapshotBarGraphOptions();
        _bgMapReady = true;
        BarGraphRefreshBars();
        StateHasChanged();
    }

    /// <summary>
    /// Resets the drill state to root while _filterStart and _filterEnd are left as they are.
    /// Errors while disposing the module are discarded.
    /// </summary>
    private async Task DisposeBarGraph()
    {
        if (_bgJsModule is not null)
        {
            try
            {
                await _bgJsModule.InvokeVoidAsync("dispose", _bgPluginId);
                await _bgJsModule.DisposeAsync();
            }
            catch { /* swallow — module may already be disposed */ }
            _bgJsModule = null;
        }
        _bgMapReady = false;
        _bgDrillStack.Clear();
        _bgBreadcrumb = "All";
        _bgCurrentBars = new();
    }

    /// <summary>
    /// Applies the filter locally first so the timeline range is updated before the script hears of
    /// it. null for either bound removes that side of the filter.
    /// </summary>
    private void SetTimeFilter(DateTime? start, DateTime? end)
    {
        _filterStart = start;
        _filterEnd = end;
        UpdateTimelineRange();

        if (_jsModule is not null)
        {
            long? startMs = start.HasValue ? new DateTimeOffset(start.Value).ToUnixTimeMilliseconds() : null;
            long? endMs = end.HasValue ? new DateTimeOffset(end.Value).ToUnixTimeMilliseconds() : null;
            // Fire-and-forget on the dispatcher, so synchronous callers do not wait. Only
            // circuit-disconnect and disposal exceptions are caught.
            _ = InvokeAsync(async () =>
            {
                try { await _jsModule.InvokeVoidAsync("setTimeFilter", _pluginId, startMs, endMs); }
                catch (JSDisconnectedException) { /* navigation disposal race */ }
                catch (ObjectDisposedException) { /* navigation disposal race */ }
            });
        }

        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Rebuilds the bars for the period on top of the drill stack, or for all timestamps at root.
    /// With no cached timestamps it returns without pushing anything; an empty period pushes an
    /// empty list to clear the chart.
    /// </summary>
    private void BarGraphRefreshBars()
    {
        if (!_bgMapReady || _timestamps.Count == 0) return;

        DateTime? periodStart = null;
        DateTime? periodEnd = null;
        if (_bgDrillStack.Count > 0)
        {
            var drillState = _bgDrillStack.Peek();
            periodStart = drillState.PeriodStart;
            periodEnd = drillState.PeriodEnd;
        }

        IEnumerable<DateTime> effective = _timestamps;
        if (periodStart.HasValue)
            effective = effective.Where(t => t >= periodStart.Value);
        // End is exclusive here, so a timestamp exactly on a bar's End belongs to the following
        // bar.
        if (periodEnd.HasValue)
            effective = effective.Where(t => t < periodEnd.Value);
        var effectiveList = effective.ToList();

        if (effectiveList.Count == 0)
        {
            _bgCurrentBars = new();
            BarGraphPushBarsToJs();
            return;
        }

        // Auto-select resolution if at root level (no drill stack)
        if (_bgDrillStack.Count == 0)
            _bgCurrentResolution = BarGraphAutoSelectResolution(effectiveList);

        // Drilled levels keep the resolution set by BarGraphNextResolution; only root re-chooses
        // it from the data's span.
        _bgCurrentBars = BarGraphAggregateBars(effectiveList, _bgCurrentResolution, periodStart, periodEnd);
        BarGraphPushBarsToJs();
    }

    /// <summary>
    /// Picks the resolution from the span between the first and last entries, which assumes the
    /// list is sorted. A 30-day span gives Week, 3 days gives Day, and 1.5 days gives Hour; the
    /// comparisons are strict, so exactly 14 days gives Day.
    /// </summary>
    private static RennedexBarGraphResolution BarGraphAutoSelectResolution(List<DateTime> timestamps)
    {
        if (timestamps.Count < 2) return RennedexBarGraphResolution.Hour;

        var totalDays = (timestamps[^1] - timestamps[0]).TotalDays;
        if (totalDays > 365) return RennedexBarGraphResolution.Year;
        if (totalDays > 60) return RennedexBarGraphResolution.Month;
        if (totalDays > 14) return RennedexBarGraphResolution.Week;
        if (totalDays > 2) return RennedexBarGraphResolution.Day;
        return RennedexBarGraphResolution.Hour;
    }

    /// <summary>
    /// Builds one bar per non-empty period, ordered by time. Empty periods produce no bar, so bar
    /// positions do not mark time gaps. periodEnd is not used here.
    /// </summary>
    private static List<BarGraphBarData> BarGraphAggregateBars(
        List<DateTime> timestamps, RennedexBarGraphResolution resolution, DateTime? periodStart, DateTime? periodEnd)
    {
        var bars = new List<BarGraphBarData>();

        switch (resolution)
        {
            case RennedexBarGraphResolution.Year:
                // Year bars span 1 January to the next 1 January.
                foreach (var group in timestamps.GroupBy(t => t.Year).OrderBy(g => g.Key))
                {
                    var start = new DateTime(group.Key, 1, 1);
                    var end = new DateTime(group.Key + 1, 1, 1);
                    bars.Add(new BarGraphBarData(group.Key.ToString(), group.Count(), start, end));
                }
                break;

            case RennedexBarGraphResolution.Month:
                foreach (var group in timestamps.GroupBy(t => new { t.Year, t.Month }).OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Month))
                {
                    var start = new DateTime(group.Key.Year, group.Key.Month, 1);
                    var end = start.AddMonths(1);
                    // "MMM" yields the abbreviated month name in the current culture, with no
                    // year.
                    bars.Add(new BarGraphBarData(start.ToString("MMM"), group.Count(), start, end));
                }
                break;

            case RennedexBarGraphResolution.Week:
                // Weeks are 7-day blocks counted from the drilled period's start, or from the
                // first timestamp's date at root, not calendar weeks. With an anchor of 1 March, 9
                // March gives 8/7 = 1, which is W2, spanning 8 to 15 March; a last block can reach
                // past the month's end.
                var baseDate = periodStart ?? timestamps[0].Date;
                foreach (var group in timestamps.GroupBy(t => (int)((t.Date - baseDate).TotalDays / 7)).OrderBy(g => g.Key))
                {
                    var start = baseDate.AddDays(group.Key * 7);
                    var end = start.AddDays(7);
                    bars.Add(new BarGraphBarData($"W{group.Key + 1}", group.Count(), start, end));
                }
                break;

            case RennedexBarGraphResolution.Day:
                foreach (var group in timestamps.GroupBy(t => t.Date).OrderBy(g => g.Key))
                {
                    var start = group.Key;
                    var end = start.AddDays(1);
                    // The label is only the day of the month, so bars across two months can share
                    // a label.
                    bars.Add(new BarGraphBarData(group.Key.Day.ToString(), group.Count(), start, end));
                }
                break;

            case RennedexBarGraphResolution.Hour:
                foreach (var group in timestamps.GroupBy(t => new { t.Date, t.Hour }).OrderBy(g => g.Key.Date).ThenBy(g => g.Key.Hour))
                {
                    // The label uses two-digit hours, so hour 9 becomes "09:00", and the bar spans
                    // that full hour.
                    var start = new DateTime(group.Key.Date.Year, group.Key.Date.Month, group.Key.Date.Day, group.Key.Hour, 0, 0);
                    var end = start.AddHours(1);
                    bars.Add(new BarGraphBarData($"{group.Key.Hour:00}:00", group.Count(), start, end));
                }
                break;
        }

        return bars;
    }

    /// <summary>
    /// Copies the bars into plain objects before the fire-and-forget call, so later changes to
    /// _bgCurrentBars do not affect what is sent.
    /// </summary>
    private void BarGraphPushBarsToJs()
    {
        if (_bgJsModule is null) return;
        var barData = _bgCurrentBars.Select(b => new
        {
            label = b.Label,
            count = b.Count,
            start = new DateTimeOffset(b.Start).ToUnixTimeMilliseconds(),
            end = new DateTimeOffset(b.End).ToUnixTimeMilliseconds()
        }).ToArray();
        _ = InvokeAsync(async () =>
        {
            try { await _bgJsModule.InvokeVoidAsync("setBars", _bgPluginId, barData); }
            catch (JSDisconnectedException) { /* navigation disposal race */ }
            catch (ObjectDisposedException) { /* navigation disposal race */ }
        });
    }

    /// <summary>
    /// Each drill step moves one level finer; Hour is the finest level and maps to itself.
    /// </summary>
    private static RennedexBarGraphResolution BarGraphNextResolution(RennedexBarGraphResolution current) => current switch
    {
        RennedexBarGraphResolution.Year => RennedexBarGraphResolution.Month,
        RennedexBarGraphResolution.Month => RennedexBarGraphResolution.Week,
        RennedexBarGraphResolution.Week => RennedexBarGraphResolution.Day,
        RennedexBarGraphResolution.Day => RennedexBarGraphResolution.Hour,
        RennedexBarGraphResolution.Hour => RennedexBarGraphResolution.Hour,
        _ => RennedexBarGraphResolution.Hour
    };

    /// <summary>
    /// Called by the bar graph script with an index into _bgCurrentBars; indices outside the list
    /// are ignored.
    /// </summary>
    [JSInvokable]
    public async Task OnBarClicked(int index)
    {
        if (index < 0 || index >= _bgCurrentBars.Count) return;
        var bar = _bgCurrentBars[index];

        // Hour is the leaf level: the click stays at Hour, but is pushed as a step of its own
        // (replacing an earlier hour's), so Back undoes it even when Hour is the root level.
        if (_bgCurrentResolution == RennedexBarGraphResolution.Hour)
        {
            // Leaf level — filter the timeline to this range
            if (_bgDrillStack.TryPeek(out var top) && top.Resolution == RennedexBarGraphResolution.Hour)
                _bgDrillStack.Pop();
            // The pushed state keeps Hour as its resolution, which BarGraphDrillUp uses when this
            // level is popped.
            _bgDrillStack.Push(new BarGraphDrillState(_bgCurrentResolution, bar.Label, bar.Start, bar.End));
            BarGraphUpdateBreadcrumb();
            SetTimeFilter(bar.Start, bar.End);

            if (OnBarGraphFilterChanged.HasDelegate)
                await OnBarGraphFilterChanged.InvokeAsync(new RennedexBarGraphFilterEventArgs
                {
                    Start = bar.Start,
                    End = bar.End,
                    Resolution = _bgCurrentResolution
                });
            // Re-renders so the breadcrumb and back button reflect the new stack.
            StateHasChanged();
            return;
        }

        // Drill down into next resolution
        _bgDrillStack.Push(new BarGraphDrillState(_bgCurrentResolution, bar.Label, bar.Start, bar.End));
        // Advances only after the push, so the stored state records the level that was clicked.
        // Clicking "Mar" at Month pushes (Month, "Mar", 1 March, 1 April) and switches to Week.
        _bgCurrentResolution = BarGraphNextResolution(_bgCurrentResolution);
        BarGraphUpdateBreadcrumb();
        // The filter callback reports the new, finer resolution along with the clicked bar's
        // range.
        SetTimeFilter(bar.Start, bar.End);

        if (OnBarGraphFilterChanged.HasDelegate)
            await OnBarGraphFilterChanged.InvokeAsync(new RennedexBarGraphFilterEventArgs
            {
                Start = bar.Start,
                End = bar.End,
                Resolution = _bgCurrentResolution
            });

        // Refreshes after both the stack and the resolution are updated, because it reads both.
        BarGraphRefreshBars();
        StateHasChanged();
    }

    /// <summary>
    /// Pops one level and restores the period below it. With the stack [2023, Mar], popping Mar
    /// leaves 2023 on top, which shows months across all of 2023 again. Emptying the stack
    /// re-chooses the resolution from all timestamps and clears the filter.
    /// </summary>
    private async Task BarGraphDrillUp()
    {
        if (_bgDrillStack.Count == 0) return;

        _bgDrillStack.Pop();

        if (_bgDrillStack.Count > 0)
        {
            var state = _bgDrillStack.Peek();
            // The state's Resolution is the level its bar was clicked at, so the next finer level
            // is what was displayed inside that period.
            _bgCurrentResolution = BarGraphNextResolution(state.Resolution);
            SetTimeFilter(state.PeriodStart, state.PeriodEnd);

            if (OnBarGraphFilterChanged.HasDelegate)
                await OnBarGraphFilterChanged.InvokeAsync(new RennedexBarGraphFilterEventArgs
                {
                    Start = state.PeriodStart,
                    End = state.PeriodEnd,
                    Resolution = _bgCurrentResolution
                });
        }
        else
        {
            // Back to root
            if (_timestamps.Count > 0)
                _bgCurrentResolution = BarGraphAutoSelectResolution(_timestamps);
            SetTimeFilter(null, null);

            if (OnBarGraphFilterChanged.HasDelegate)
                await OnBarGraphFilterChanged.InvokeAsync(new RennedexBarGraphFilterEventArgs
                {
                    Start = null,
                    End = null,
                    Resolution = _bgCurrentResolution
                });
        }

        // No StateHasChanged is needed here, because this runs as an onclick EventCallback
        // targeting this component, which re-renders after it completes.
        BarGraphUpdateBreadcrumb();
        BarGraphRefreshBars();
    }

    /// <summary>
    /// Stack enumeration starts at the top, so Reverse gives root-to-leaf order, for example "2023
    /// → Mar → W2".
    /// </summary>
    private void BarGraphUpdateBreadcrumb()
    {
        _bgBreadcrumb = _bgDrillStack.Count == 0
            ? "All"
            : string.Join(" → ", _bgDrillStack.Reverse().Select(s => s.Label));
    }

    /// <summary>
    /// Called from the script with a Data index. It is ignored without a template or with an index
    /// outside Data, and re-renders through InvokeAsync because the call comes in from interop.
    /// </summary>
    [JSInvokable]
    public void OnDatapointHover(int index, double screenX, double screenY)
    {
        if (PopupTemplate is null || Data is null || index < 0 || index >= Data.Count) return;
        _popupPointIndex = index;
        _popupX = screenX;
        _popupY = screenY;
        _showPopup = true;
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Hides the popup but keeps the last index, which BuildRenderTree ignores while _showPopup is
    /// false.
    /// </summary>
    [JSInvokable]
    public void OnDatapointHoverEnd()
    {
        _showPopup = false;
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Forwards a clicked point's item. The index is checked against the current Data because it
    /// comes from the script.
    /// </summary>
    [JSInvokable]
    public async Task OnDatapointClicked(int index)
    {
        if (Data is null || index < 0 || index >= Data.Count) return;
        if (OnDatapointClick.HasDelegate)
            await OnDatapointClick.InvokeAsync(Data[index]);
    }

    /// <summary>
    /// Unsubscribes first, then disposes the bar graph and the datapoints script, swallowing any
    /// errors from them. It disposes the shared .NET reference only after both scripts were told to
    /// dispose, and unregisters from the map last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (RennedexAppState is not null)
            RennedexAppState.CultureChanged -= OnCultureChanged;

        await DisposeBarGraph();
        if (_jsModule is not null)
        {
            try
            {
                await _jsModule.InvokeVoidAsync("dispose", _pluginId);
                await _jsModule.DisposeAsync();
            }
            catch { }
        }
        _dotNetRef?.Dispose();

        if (_pluginAdapter is not null)
            ParentMap?.UnregisterPlugin(_pluginAdapter);
    }

    /// <summary>
    /// Adapter the map calls for lifecycle and view events. As a nested class it reaches the
    /// owner's private state and forwards each event to it.
    /// </summary>
    private class DatapointsPlugin : IRennedexMapPlugin, IRennedexMapViewChangeListener
    {
        private readonly RennedexMapDatapoints<T> _owner;

        public DatapointsPlugin(RennedexMapDatapoints<T> owner) => _owner = owner;

        public string PluginId => _owner._pluginId;

        /// <summary>
        /// Initializes the owner, then immediately sends the map's current view state, so the
        /// script does not wait for the first view change.
        /// </summary>
        public async Task OnMapInitialized()
        {
            await _owner.InitializePlugin();

            if (_owner.ParentMap?.MapJsModule is not null)
            {
                // The state is read as a plain object and passed to the datapoints script
                // unchanged.
                var state = await _owner.ParentMap.MapJsModule.InvokeAsync<object>(
                    "getInstanceState", _owner.ParentMap.MapContainerId);
                if (_owner._jsModule is not null)
                    await _owner._jsModule.InvokeVoidAsync("onViewChanged", _owner._pluginId, state);
            }
        }

        /// <summary>
        /// Synchronous hook, so the work is queued on the owner's dispatcher and not awaited.
        /// Disconnect and disposal exceptions during navigation are discarded.
        /// </summary>
        public void OnViewChanged()
        {
            if (_owner._jsModule is null || _owner.ParentMap?.MapJsModule is null) return;

            _ = _owner.InvokeAsync(async () =>
            {
                try
                {
                    var state = await _owner.ParentMap.MapJsModule.InvokeAsync<object>(
                        "getInstanceState", _owner.ParentMap.MapContainerId);
                    await _owner._jsModule.InvokeVoidAsync("onViewChanged", _owner._pluginId, state);
                }
                catch (JSDisconnectedException) { /* navigation disposal race */ }
                catch (ObjectDisposedException) { /* navigation disposal race */ }
            });
        }
    }
}
