using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

using Rennedex.PowerTools.Components.Common;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Charts
{
    /// <summary>
    /// Base component for the Rennedex charting suite. Holds all the shared visual knobs as
    /// <c>[Parameter]</c>s, owns the lifecycle that ships the flattened render spec to the shared
    /// <c>RennedexChartCore</c> Three.js engine, and forwards interaction events back to .NET delegates.
    /// Derived chart components build their data and delegate <see cref="BuildRenderSpec"/>.
    /// </summary>
    public abstract class RennedexChartBase : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// The spec last sent to JS, kept so click and hover ids can be mapped back to their
        /// DataItem.
        /// </summary>
        private RennedexChartRenderSpec _lastSpec;

        protected IJSObjectReference JsModule;           // rennedexChartCore.js (legacy 3D engine)
        protected DotNetObjectReference<RennedexChartBase> DotNetRef; // callback target for legacy 3D engine
        protected bool Initialized;
        private IJSObjectReference _bridge;               // rennedexCoreBridge.js shared lifecycle handle
        private IJSObjectReference _element;              // chart container lifecycle handle
        private DotNetObjectReference<RennedexChartBase> _coreRef; // callback target for lifecycle events
        private IJSObjectReference _clickHandle;
        private IJSObjectReference _hoverHandle;
        private IJSObjectReference _hoverEndHandle;

        /// <summary>Root element id, e.g. "rennedex-chart-3f2a91c0b7d84e5f". The canvas carries the same
        /// value in its <c>data-chart-id</c> attribute.</summary>
        protected readonly string ElementId = $"rennedex-chart-{Guid.NewGuid():N}";

        // ---------------------------------------------------------------- Inject
        [Inject] protected IJSRuntime JSRuntime { get; set; }
        [Inject] protected IServiceProvider Services { get; set; }
        [Inject] protected ILoggerFactory LoggerFactory { get; set; }

        // ---------------------------------------------------------------- Cascading parameter
        [CascadingParameter] public RennedexRootComponentBase RennedexAppState { get; set; }

        // ---------------------------------------------------------------- Child content / template

        /// <summary>
        /// Optional subcomponent slot for charts that project from child component data (for example
        /// <c>RennedexGraph</c> reading <c>GraphPointUnit.GraphValue</c>). Chart varieties that consume
        /// plain data arrays ignore this content.
        /// </summary>
        [Parameter] public RenderFragment ChildContent { get; set; }

        /// <summary>Optional per-element tooltip/binding template. Every chart uses the same contract:
        /// <c>RennedexChartElementEvent.DataItem</c> is the bound data item, including <c>GraphValue&lt;T&gt;</c>.</summary>
        internal RennedexGraphItemTemplate ItemTemplate { get; private set; }
        /// <summary>
        /// Only one template is held; a later registration replaces the earlier one.
        /// </summary>
        internal void RegisterItemTemplate(RennedexGraphItemTemplate template) => ItemTemplate = template;

        // ---------------------------------------------------------------- Shared visual parameters
        [Parameter] public int Width { get; set; } = 600;
        [Parameter] public int Height { get; set; } = 400;
        [Parameter] public string Title { get; set; } = "";
        [Parameter] public bool ShowTitle { get; set; } = true;
        [Parameter] public bool ShowLegend { get; set; } = true;
        [Parameter] public bool ShowAxes { get; set; } = true;
        [Parameter] public string XAxisLabel { get; set; } = "";
        [Parameter] public string YAxisLabel { get; set; } = "";
        [Parameter] public bool ShowXAxisLabel { get; set; } = true;
        [Parameter] public bool ShowYAxisLabel { get; set; } = true;
        [Parameter] public bool ShowXAxisTicks { get; set; } = true;
        [Parameter] public bool ShowYAxisTicks { get; set; } = true;

        /// <summary>Responsive sizing mode. <see cref="RennedexChartFit.Native"/> preserves the legacy
        /// intrinsic-width-with-max-width CSS; <see cref="RennedexChartFit.Container"/> fills the parent;
        /// <see cref="RennedexChartFit.ContainerWidth"/> fills only the parent width.</summary>
        [Parameter] public RennedexChartFit Fit { get; set; }

        // Label & rendering controls. The numeric format is shared by the default
        // tooltip text and the Core-drawn data labels.
        [Parameter] public bool ShowDataLabels { get; set; }
        [Parameter] public string DataLabelFormat { get; set; } = "G";
        [Parameter] public string AxisLabelColor { get; set; }
        [Parameter] public string DataLabelColor { get; set; }
        [Parameter] public double AxisLabelFontSize { get; set; } = 12;
        [Parameter] public double TickLabelFontSize { get; set; } = 11;
        [Parameter] public double DataLabelFontSize { get; set; } = 11;
        [Parameter] public string TitleColor { get; set; }
        [Parameter] public double TitleFontSize { get; set; } = 14;
        [Parameter] public string AxisLineColor { get; set; }
        [Parameter] public double AxisLineThickness { get; set; } = 1;
        [Parameter] public RennedexChartGuideLineStyle GuideLineStyle { get; set; } = RennedexChartGuideLineStyle.Solid;
        [Parameter] public bool ShowItemBorder { get; set; }
        [Parameter] public string ItemBorderColor { get; set; } = "#ffffff";
        [Parameter] public bool EnableLighting { get; set; }
        [Parameter] public double LightDirectionX { get; set; } = 1;
        [Parameter] public double LightDirectionY { get; set; } = 1;
        [Parameter] public double LightDirectionZ { get; set; } = 0.7;
        [Parameter] public double LightSpread { get; set; } = 24;
        [Parameter] public double LightDiffuse { get; set; } = 1;
        [Parameter] public double LightDistance { get; set; } = 1;
        [Parameter] public RennedexChartRenderMode RenderMode { get; set; }
        [Parameter] public double Item3DRotationX { get; set; } = 30;
        [Parameter] public double Item3DRotationY { get; set; } = -30;
        [Parameter] public double Item3DRotationZ { get; set; }
        [Parameter] public double Rotation2DX { get; set; }
        [Parameter] public double Rotation2DY { get; set; }
        [Parameter] public bool EnableZoom { get; set; }
        [Parameter] public bool EnableDragRotate { get; set; } = true;
        [Parameter] public bool LockScale { get; set; }
        /// <summary>Canonical Rennedex-owned palette applied to the Three.js scene. Null uses the library default.</summary>
        [Parameter] public RennedexChartPalette Palette { get; set; }
        [Parameter] public RennedexChartTooltipMode TooltipMode { get; set; } = RennedexChartTooltipMode.Hover;
        [Parameter] public bool AllowCopyOnBackgroundClick { get; set; }
        /// <summary>Opt-in custom tooltip renderer. Falls back to label/value text.</summary>
        [Parameter] public Func<RennedexChartElementEvent, string> TooltipContent { get; set; }
        [Parameter] public bool AnimateOnDataChange { get; set; } = true;

        // ---------------------------------------------------------------- Datetime playback
        [Parameter] public bool DatetimePlaybackEnable { get; set; }
        [Parameter] public double PlaybackSpeed { get; set; } = 1;

        /// <summary>Per-element UTC timestamps for derived charts that are bound to a
        /// <c>GraphPointUnit&lt;&gt;</c>-style collection (e.g. <c>RennedexGraphPlotly</c>); subclasses return
        /// null when not applicable. Populates <see cref="RennedexChartRenderSpec.ElementTimestampTicks"/> so the
        /// playback scrubber and per-element animation have data to drive.</summary>
        protected virtual IReadOnlyList<DateTime?> GetTimestamps() => null;

        // ---------------------------------------------------------------- Events
        [Parameter] public EventCallback<RennedexChartElementEvent> OnElementClick { get; set; }
        [Parameter] public EventCallback<RennedexChartElementEvent> OnElementHover { get; set; }

        // ---------------------------------------------------------------- Accessibility rows

        /// <summary>
        /// Emit the visually hidden accessibility rows for this chart. Derived classes override to add their
        /// own <c>&lt;tr&gt;</c> elements; called inside <see cref="BuildRenderTree"/> within the (always-emitted)
        /// <c>&lt;table class="rennedex-chart-a11y"&gt;</c>, after the caption — so a derived 3D chart gets a
        /// meaningful text alternative without restructuring its own markup.
        /// </summary>
        protected virtual void BuildAccessibleRows(RenderTreeBuilder builder, ref int seq) { }

        /// <summary>
        /// A RootElementType switches the root from a plain div to the rennedex-chart element
        /// carrying that type.
        /// </summary>
        protected virtual string RootElementTag => RootElementType != null ? "rennedex-chart" : "div";
        protected virtual string RootElementType => null;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var seq = 0;
            builder.OpenElement(seq++, RootElementTag);
            builder.AddAttribute(seq++, "id", ElementId);
            if (RootElementType != null)
            {
                builder.AddAttribute(seq++, "type", RootElementType);
            }

            builder.AddAttribute(seq++, "class", Fit switch
            {
                RennedexChartFit.Container       => "rennedex-chart rennedex-chart--fit-container",
                RennedexChartFit.ContainerWidth  => "rennedex-chart rennedex-chart--fit-container-width",
                _                              => "rennedex-chart",
            });
            // In the default mode, Width 600 and Height 400 give "max-width:600px;
            // aspect-ratio:600/400". The box shrinks with its parent but never grows past 600px.
            builder.AddAttribute(seq++, "style", Fit switch
            {
                // Container fills the parent in both directions.
                RennedexChartFit.Container => "width:100%; height:100%; position:relative;",
                // FitWidth fills only the parent width at the requested height.
                RennedexChartFit.ContainerWidth => $"width:100%; height:{Height}px; position:relative;",
                _ => $"width:100%; max-width:{Width}px; height:auto; aspect-ratio:{Width}/{Height}; position:relative;",
            });
            builder.AddAttribute(seq++, "role", "img");
            builder.AddAttribute(seq++, "aria-label", AccessibleLabel);

            // Graph target canvas. An optional 2D CSS transform tilts it without a separate 2D renderer.
            builder.OpenElement(seq++, "canvas");
            builder.AddAttribute(seq++, "class", "rennedex-chart-canvas");
            builder.AddAttribute(seq++, "data-chart-id", ElementId);
            var canvasStyle = "display:block; width:100%; height:100%;";
            // The transform is added only when at least one 2D angle is non-zero.
            if (Rotation2DX != 0 || Rotation2DY != 0)
            {
                // The invariant culture keeps '.' as the decimal separator, so 12.5 becomes
                // "12.5deg" rather than "12,5deg" under a comma culture, which CSS would reject.
                var inv = CultureInfo.InvariantCulture;
                canvasStyle += $" transform: perspective(1200px) rotateX({Rotation2DX.ToString(inv)}deg) rotateY({Rotation2DY.ToString(inv)}deg); transform-origin: center center;";
            }
            builder.AddAttribute(seq++, "style", canvasStyle);
            builder.CloseElement();

            // Always emit the visually hidden accessibility table; it surfaces the chart
            // data as text for screen readers regardless of whether ChildContent is present.
            builder.OpenElement(seq++, "table");
            builder.AddAttribute(seq++, "class", "rennedex-chart-a11y");
            // The table is clipped to 1px instead of using display:none, so screen readers still
            // reach its caption and rows.
            builder.AddAttribute(seq++, "style", "position:absolute;width:1px;height:1px;overflow:hidden;clip:rect(0 0 0 0);clip-path:inset(50%);white-space:nowrap;");
            builder.OpenElement(seq++, "caption");
            builder.AddContent(seq++, AccessibleLabel);
            builder.CloseElement();

            // Subclasses emit their accessible data rows here (no-op in the base).
            BuildAccessibleRows(builder, ref seq);

            builder.CloseElement();

            // ChildContent goes into a hidden div so the chart varieties that consume children
            // (e.g. RennedexGraph reads GraphPointUnit-equivalent registrations) still get the
            // markup without rendering it on screen — but ONLY when ChildContent is non-null.
            if (ChildContent != null)
            {
                builder.OpenElement(seq++, "div");
                builder.AddAttribute(seq++, "style", "display:none;");
                // Pass this chart component as a fixed cascading value so child bindings can find their owner.
                builder.OpenComponent<CascadingValue<RennedexChartBase>>(seq++);
                builder.AddComponentParameter(seq++, "Value", this);
                builder.AddComponentParameter(seq++, "IsFixed", true);
                builder.AddComponentParameter(seq++, "ChildContent", (RenderFragment)(b =>
                {
                    b.AddContent(0, ChildContent);
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>Accessible label for the chart. Derived components can override
        /// for a chart-specific description; <see cref="Title"/> always wins when set.</summary>
        protected virtual string AccessibleLabel => string.IsNullOrEmpty(Title) ? ChartType + " chart" : Title;

        protected abstract string ChartType { get; }

        protected abstract RennedexChartRenderSpec BuildRenderSpec();

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Charts with a RootElementType use the bridge/element path and return here; the
            // legacy module path below never runs for them. Initialized is shared by both paths,
            // while each path holds its own JS handles.
            if (RootElementType != null)
            {
                await ElementPathAfterRenderAsync(firstRender);
                return;
            }

            if (firstRender)
            {
                try
                {
                    // Initialized becomes true only after initChart succeeds. If the import, spec
                    // build or initChart fails, it stays false, later renders skip updateChart,
                    // and the chart stays blank for the component's lifetime.
                    JsModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
                        "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexChartCore.js");
                    DotNetRef = DotNetObjectReference.Create(this);
                    var spec = await BuildSpecAsync();
                    await JsModule.InvokeVoidAsync("initChart", ElementId, spec, DotNetRef);
                    Initialized = true;
                }
                catch (JSDisconnectedException)
                {
                    // Circuit went away (typical in server apps when the user navigates).
                }
                catch (JSException)
                {
                    // JS-side errors are swallowed; the chart simply stays blank.
                }
                // The first render returns here, so updateChart runs only from the second render
                // onward, after initChart already received the first spec.
                return;
            }
            if (Initialized && JsModule != null)
            {
                try
                {
                    var spec = await BuildSpecAsync();
                    await JsModule.InvokeVoidAsync("updateChart", ElementId, spec);
                }
                catch (JSDisconnectedException) { }
                catch (JSException) { }
            }
        }

        private async Task ElementPathAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    _bridge = await JSRuntime.InvokeAsync<IJSObjectReference>(
                        "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                    await _bridge.InvokeVoidAsync("ensureCore");
                    _element = await _bridge.InvokeAsync<IJSObjectReference>("byId", ElementId);
                    _coreRef = DotNetObjectReference.Create(this);
                    _clickHandle = await _bridge.InvokeAsync<IJSObjectReference>("listen", _element, "rennedex:element-click", _coreRef, nameof(HandleCoreElementClick));
                    _hoverHandle = await _bridge.InvokeAsync<IJSObjectReference>("listen", _element, "rennedex:element-hover", _coreRef, nameof(HandleCoreElementHover));
                    _hoverEndHandle = await _bridge.InvokeAsync<IJSObjectReference>("listen", _element, "rennedex:hover-end", _coreRef, nameof(HandleCoreHoverEnd));
                    Initialized = true;
                }
                // Unlike the legacy path, this also runs in the first render pass, so the first
                // spec reaches the engine through setProps right after the listeners are attached.
                if (Initialized && _bridge != null && _element != null)
                {
                    var spec = await BuildSpecAsync();
                    // setProps receives a JSON string shaped as {"spec": {...}} with camelCase
                    // names, not a marshalled object.
                    await _bridge.InvokeVoidAsync("setProps", _element, System.Text.Json.JsonSerializer.Serialize(new { spec }, SpecJsonOptions));
                }
            }
            catch (JSDisconnectedException) { }
            catch (JSException) { }
        }

        /// <summary>
        /// Bridge events arrive as a single JSON detail object and are mapped onto the same notify
        /// methods the legacy engine calls.
        /// </summary>
        [JSInvokable]
        public Task HandleCoreElementClick(JsonElement detail)
            => NotifyElementClick(GetInt(detail, "elementId"), GetString(detail, "seriesName"), GetString(detail, "label"), GetDouble(detail, "value"));

        [JSInvokable]
        public Task HandleCoreElementHover(JsonElement detail)
            => NotifyElementHover(GetInt(detail, "elementId"), GetString(detail, "seriesName"), GetString(detail, "label"), GetDouble(detail, "value"));

        [JSInvokable]
        public Task HandleCoreHoverEnd(JsonElement detail) => NotifyHoverEnd();

        /// <summary>
        /// Missing or wrongly typed fields fall back to -1, 0 or "". An elementId of -1 resolves to
        /// a null DataItem unless the spec has an element with that id.
        /// </summary>
        private static int GetInt(JsonElement detail, string name)
            => detail.ValueKind == JsonValueKind.Object && detail.TryGetProperty(name, out var item) && item.TryGetInt32(out var value) ? value : -1;
        private static double GetDouble(JsonElement detail, string name)
            => detail.ValueKind == JsonValueKind.Object && detail.TryGetProperty(name, out var item) && item.TryGetDouble(out var value) ? value : 0;
        private static string GetString(JsonElement detail, string name)
            => detail.ValueKind == JsonValueKind.Object && detail.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : "";

        protected async Task<RennedexChartRenderSpec> BuildSpecAsync()
        {
            var spec = BuildRenderSpec();
            // The shared settings are written after BuildRenderSpec, so anything a derived chart
            // sets on these fields is overwritten by the parameters.
            spec.ChartType = ChartType;
            // Enums travel to the engine as their member names, for example "ContainerWidth".
            spec.Fit = Fit.ToString();
            spec.Width = Width;
            spec.Height = Height;
            spec.Title = Title;
            spec.ShowTitle = ShowTitle;
            spec.ShowLegend = ShowLegend;
            spec.ShowAxes = ShowAxes;
            spec.XAxisLabel = XAxisLabel;
            spec.YAxisLabel = YAxisLabel;
            spec.ShowXAxisLabel = ShowXAxisLabel;
            spec.ShowYAxisLabel = ShowYAxisLabel;
            spec.ShowXAxisTicks = ShowXAxisTicks;
            spec.ShowYAxisTicks = ShowYAxisTicks;
            spec.ShowDataLabels = ShowDataLabels;
            spec.DataLabelFormat = DataLabelFormat;
            spec.AxisLabelColor = AxisLabelColor;
            spec.DataLabelColor = DataLabelColor;
            spec.AxisLabelFontSize = AxisLabelFontSize;
            spec.TickLabelFontSize = TickLabelFontSize;
            spec.DataLabelFontSize = DataLabelFontSize;
            spec.TitleColor = TitleColor;
            spec.TitleFontSize = TitleFontSize;
            spec.AxisLineColor = AxisLineColor;
            spec.AxisLineThickness = AxisLineThickness;
            spec.GuideLineStyle = GuideLineStyle.ToString();
            spec.ShowItemBorder = ShowItemBorder;
            spec.ItemBorderColor = ItemBorderColor;
            spec.EnableLighting = EnableLighting;
            spec.LightDirectionX = LightDirectionX;
            spec.LightDirectionY = LightDirectionY;
            spec.LightDirectionZ = LightDirectionZ;
            spec.LightSpread = LightSpread;
            spec.LightDiffuse = LightDiffuse;
            spec.LightDistance = LightDistance;
            spec.RenderMode = RenderMode.ToString();
            spec.Item3DRotationX = Item3DRotationX;
            spec.Item3DRotationY = Item3DRotationY;
            spec.Item3DRotationZ = Item3DRotationZ;
            spec.Rotation2DX = Rotation2DX;
            spec.Rotation2DY = Rotation2DY;
            spec.EnableZoom = EnableZoom;
            spec.EnableDragRotate = EnableDragRotate;
            spec.LockScale = LockScale;
            spec.Animate = AnimateOnDataChange;
            // A null Palette is replaced with RennedexChartPalette.Default, so the engine always
            // receives a palette.
            spec.Palette = Palette ?? RennedexChartPalette.Default;
            spec.TooltipMode = TooltipMode.ToString();
            spec.AllowCopyOnBackgroundClick = AllowCopyOnBackgroundClick;

            // Datetime playback: surface the chart's input timestamps so the JS engine can drive
            // per-element animations + the playback scrubber. Derived charts return their bound
            // GraphPointUnit.Timestamp values via GetTimestamps(); null/empty leaves the feature off.
            if (DatetimePlaybackEnable)
            {
                var ts = GetTimestamps();
                if (ts != null && ts.Count > 0)
                {
                    // Null timestamps are dropped only for the range. ElementTimestampTicks keeps
                    // them in place, so its indices stay aligned with the timestamp list.
                    var notNull = ts.Where(t => t.HasValue).Select(t => t.Value).ToList();
                    // At least two timestamps are needed to form a range. For example, [null,
                    // 10:00, 10:05] gives start 10:00, end 10:05 and ticks [null, t(10:00),
                    // t(10:05)]. Two equal values still enable the timeline, with start equal to
                    // end.
                    if (notNull.Count >= 2)
                    {
                        spec.TimelineEnabled = true;
                        // DateTime.Ticks is taken as is, whatever its Kind, so values reach the
                        // engine unconverted.
                        spec.TimelineStartUtcTicks = notNull.Min().Ticks;
                        spec.TimelineEndUtcTicks = notNull.Max().Ticks;
                        spec.PlaybackSpeed = PlaybackSpeed;
                        spec.ElementTimestampTicks = ts.Select(t => t.HasValue ? (long?)t.Value.Ticks : null).ToList();
                    }
                }
            }

            if (TooltipMode != RennedexChartTooltipMode.None)
            {
                // BuildRenderSpec may pre-fill Tooltips. Existing entries are kept and only
                // missing ids are filled. spec.Elements must not be null here. With duplicate ids,
                // the first element's text wins.
                spec.Tooltips ??= new Dictionary<int, string>(spec.Elements.Count);
                var templateFragment = ItemTemplate?.ChildContent;
                HtmlRenderer renderer = null;
                try
                {
                    // A registered ItemTemplate takes precedence over TooltipContent. The renderer
                    // exists only when there is a template, and one renderer serves every element
                    // in this pass.
                    if (templateFragment != null) renderer = new HtmlRenderer(Services, LoggerFactory);
                    foreach (var e in spec.Elements)
                    {
                        if (!spec.Tooltips.ContainsKey(e.Id))
                        {
                            var evt = new RennedexChartElementEvent(e.Id, e.SeriesName, e.Label, e.Value, e.DataItem);
                            if (renderer != null && templateFragment != null)
                                spec.Tooltips[e.Id] = await RenderFragmentToHtmlAsync(renderer, templateFragment, evt);
                            else
                                spec.Tooltips[e.Id] = TooltipContent?.Invoke(evt)
                                    ?? WebUtility.HtmlEncode(e.Label + ": " + e.Value.ToString(DataLabelFormat, CultureInfo.InvariantCulture));
                        }
                    }
                }
                finally
                {
                    // The renderer is disposed even when a template render throws.
                    if (renderer != null) await renderer.DisposeAsync();
                }
            }
            // _lastSpec changes only after the spec is fully built. If tooltip rendering throws,
            // click and hover lookups keep resolving against the previous spec.
            _lastSpec = spec;
            return spec;
        }

        /// <summary>
        /// HtmlRenderer must be driven on its own Dispatcher. The template output is hosted in
        /// RennedexFragmentHost through its Body parameter and returned as an HTML string.
        /// </summary>
        private static async Task<string> RenderFragmentToHtmlAsync(HtmlRenderer renderer, RenderFragment<RennedexChartElementEvent> templateFragment, RennedexChartElementEvent evt) =>
            await renderer.Dispatcher.InvokeAsync(async () =>
            {
                var body = templateFragment(evt);
                var parameters = ParameterView.FromDictionary(new Dictionary<string, object> { [nameof(RennedexFragmentHost.Body)] = body });
                var output = await renderer.RenderComponentAsync<RennedexFragmentHost>(parameters);
                return output.ToHtmlString();
            });

        // ---------------------------------------------------------------- JS → .NET callbacks

        [JSInvokable]
        public async Task NotifyElementClick(int elementId, string seriesName, string label, double value)
        {
            if (OnElementClick.HasDelegate)
            {
                await OnElementClick.InvokeAsync(new RennedexChartElementEvent(elementId, seriesName, label, value, ResolveDataItem(elementId)));
            }
        }

        [JSInvokable]
        public async Task NotifyElementHover(int elementId, string seriesName, string label, double value)
        {
            if (OnElementHover.HasDelegate)
            {
                await OnElementHover.InvokeAsync(new RennedexChartElementEvent(elementId, seriesName, label, value, ResolveDataItem(elementId)));
            }
        }

        /// <summary>
        /// Linear scan of the last shipped spec. The first matching id wins, and the result is null
        /// before any spec exists or when no element matches.
        /// </summary>
        private object ResolveDataItem(int elementId)
        {
            if (_lastSpec == null) return null;
            foreach (var e in _lastSpec.Elements)
                if (e.Id == elementId) return e.DataItem;
            return null;
        }

        [JSInvokable]
        public async Task NotifyHoverEnd()
        {
            if (OnElementHover.HasDelegate)
            {
                // Hover end is signalled by invoking OnElementHover with a null event, so hover
                // handlers must accept null.
                await OnElementHover.InvokeAsync(null);
            }
        }

        // ---------------------------------------------------------------- Disposal

        public virtual async ValueTask DisposeAsync()
        {
            // Listener handles go first because DisposeBridgeHandleAsync still needs _bridge to
            // unregister them. _bridge is disposed last among the bridge references.
            await DisposeBridgeHandleAsync(_clickHandle);
            await DisposeBridgeHandleAsync(_hoverHandle);
            await DisposeBridgeHandleAsync(_hoverEndHandle);
            _clickHandle = _hoverHandle = _hoverEndHandle = null;
            await DisposeJsRefAsync(_element);
            _element = null;
            await DisposeJsRefAsync(_bridge);
            _bridge = null;
            // The .NET callback reference is released only after the listeners that call into it
            // are gone.
            _coreRef?.Dispose();
            _coreRef = null;
            if (JsModule != null)
            {
                // destroyChart runs before the module is disposed. If it fails, the module is
                // still disposed.
                try { await JsModule.InvokeVoidAsync("destroyChart", ElementId); } catch { }
                try { await JsModule.DisposeAsync(); } catch { /* the JS runtime may already be torn down */ }
            }
            DotNetRef?.Dispose();
            // Finalization is suppressed although this class declares no finalizer of its own.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Each handle is unregistered on the bridge, then released. JS and disconnection failures
        /// are swallowed so the rest of disposal still runs.
        /// </summary>
        private async Task DisposeBridgeHandleAsync(IJSObjectReference handle)
        {
            if (handle == null) return;
            try
            {
                if (_bridge != null) await _bridge.InvokeVoidAsync("dispose", handle);
                await handle.DisposeAsync();
            }
            catch (JSDisconnectedException) { }
            catch (JSException) { }
            catch (InvalidOperationException) { }
        }
        private static async Task DisposeJsRefAsync(IJSObjectReference reference)
        {
            if (reference == null) return;
            try { await reference.DisposeAsync(); } catch (JSDisconnectedException) {} catch (JSException) {} catch (InvalidOperationException) {}
        }

        /// <summary>Pre-shaped JSON options that match the JS-side serializer expectations.</summary>
        private static readonly JsonSerializerOptions SpecJsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };
    }
}
