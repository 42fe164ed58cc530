/*
 * Adds offline tile storage to a parent map as a plugin: it registers itself on initialization,
 * and when the map reports it is ready it imports its own JS module, calls init, loads the saved
 * areas and draws their outlines. The user opens the panel and starts a selection. JS then reports
 * the drawn rectangle through OnSelectionCompleteJs, and the component asks JS for a tile estimate
 * and shows a confirmation panel. ConfirmSelection writes the area's metadata, runs the download
 * and writes the metadata again with the final results. Progress comes back through
 * OnDownloadProgressJs. Area metadata and tiles are kept by the JS module; _savedAreas is only a
 * cached copy, reloaded through loadAreas.
 */
using System.Globalization;
using Rennedex.Licensing;
using Rennedex.PowerTools.Blazor.ServerMonitor;
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Controls
{
    /// <summary>
    /// Renders nothing but the style block until both Enabled is true and InitializePlugin has set
    /// _mapReady. As an IAsyncDisposable it removes its outlines, tells JS to dispose, releases the
    /// .NET reference and unregisters from the map in DisposeAsync.
    /// </summary>
    public class RennedexMapOfflineStorage : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Used only to import the component's JS module, once per instance; all later interop goes
        /// through _jsModule.
        /// </summary>
        [Inject]
        private IJSRuntime JSRuntime { get; set; } = default!;

        /// <summary>
        /// Every map operation goes through this cascaded map: plugin registration, shapes, fitting
        /// bounds, the tile provider and the container id. When it is null nothing is registered,
        /// InitializePlugin is never called and the UI stays hidden.
        /// </summary>
        [CascadingParameter]
        public RennedexMap? ParentMap { get; set; }

        [Parameter]
        public bool Enabled { get; set; } = true;

        [Parameter]
        public bool ShowSavedAreas { get; set; } = true;

        /// <summary>
        /// Number of zoom levels added below and above the zoom at which the rectangle was drawn,
        /// clamped to the provider's limits. For example, a rectangle drawn at zoom 12 with offset
        /// 2 proposes levels 10 to 14.
        /// </summary>
        [Parameter]
        public int ZoomRangeOffset { get; set; } = 2;

        /// <summary>
        /// Cap on the estimated tile count. Above it the confirm panel shows a warning, the
        /// Download button is disabled, and ConfirmSelection returns without saving anything.
        /// </summary>
        [Parameter]
        public int MaxTilesPerDownload { get; set; } = 5000;

        /// <summary>
        /// Both selection colours are read only when InitializePlugin builds the config for the JS
        /// init call.
        /// </summary>
        [Parameter]
        public string SelectionStrokeColor { get; set; } = "#1976d2";

        [Parameter]
        public string SelectionFillColor { get; set; } = "rgba(25,118,210,0.15)";

        /// <summary>
        /// Both saved-area colours are read each time AddSavedAreaOutline builds a polygon, so a
        /// change shows at the next outline rebuild.
        /// </summary>
        [Parameter]
        public string SavedAreaStrokeColor { get; set; } = "#4caf50";

        [Parameter]
        public string SavedAreaFillColor { get; set; } = "rgba(76,175,80,0.1)";

        /// <summary>
        /// Raised after startDownload returns and the metadata has been saved again, with the
        /// record carrying the final byte count and completion flag.
        /// </summary>
        [Parameter]
        public EventCallback<RennedexOfflineArea> OnAreaSaved { get; set; }

        /// <summary>
        /// Raised with the record as it was in the cached list before removal; it is not raised
        /// when the id was not in that list.
        /// </summary>
        [Parameter]
        public EventCallback<RennedexOfflineArea> OnAreaRemoved { get; set; }

        /// <summary>
        /// Raised for every progress call from JS, including the final complete or error call.
        /// </summary>
        [Parameter]
        public EventCallback<RennedexOfflineDownloadProgress> OnDownloadProgress { get; set; }

        [CascadingParameter]
        public RennedexRootComponentBase? RennedexAppState { get; set; }

        [CascadingParameter]
        public RennedexCultureState? CultureState { get; set; }

        /// <summary>
        /// Tries CultureState, then the app state, then the given fallback. Only a null moves to
        /// the next source, so a translator returning an empty string wins over the fallback.
        /// </summary>
        private string L(string key, string fallback)
            => CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each instance has its own id,
        /// exposed to the map as the adapter's PluginId.
        /// </summary>
        private string _pluginId = $"rennedex-offline-{Guid.NewGuid():N}";
        /// <summary>
        /// Null until InitializePlugin imports the module; most public methods return early while
        /// it is null.
        /// </summary>
        private IJSObjectReference? _jsModule;
        /// <summary>
        /// Passed to JS init so the script can call the [JSInvokable] methods; created once and
        /// disposed in DisposeAsync, after which those callbacks can no longer reach this instance.
        /// </summary>
        private DotNetObjectReference<RennedexMapOfflineStorage>? _dotNetRef;
        /// <summary>
        /// Kept so that the same adapter instance that was registered can be unregistered in
        /// DisposeAsync.
        /// </summary>
        private OfflineStoragePlugin? _pluginAdapter;

        // ---- selection state ----
        private bool _mapReady;
        /// <summary>
        /// True from StartSelection until CancelSelection or OnSelectionCompleteJs, and shows the
        /// drawing hint while it is set.
        /// </summary>
        private bool _selectionMode;
        /// <summary>
        /// The confirmation panel renders only while this is set and _selectedBounds is non-null;
        /// CancelSelection clears both.
        /// </summary>
        private bool _showConfirmation;
        private RennedexLatLngBounds? _selectedBounds;
        private int _selectedZoom;
        /// <summary>
        /// Zoom range shown in the picker and sent to calculateTileInfo and startDownload.
        /// AdjustZoom only widens it: it lowers the minimum or raises the maximum.
        /// </summary>
        private int _confirmMinZoom;
        private int _confirmMaxZoom;
        /// <summary>
        /// Both estimates come from the JS calculateTileInfo result and are recalculated whenever
        /// the selection or the zoom range changes.
        /// </summary>
        private int _estimatedTileCount;
        private long _estimatedBytes;
        /// <summary>
        /// Bound to the name input and reset to empty for each new selection; a blank value becomes
        /// "Area N" in ConfirmSelection.
        /// </summary>
        private string _areaName = "";

        // ---- download state ----
        private bool _downloading;
        private string? _downloadingAreaId;
        /// <summary>
        /// Progress counters drawn in the progress bar. The total starts as the estimate in
        /// ConfirmSelection and is then replaced by each total that JS reports.
        /// </summary>
        private int _downloadProgress;
        private int _downloadTotal;

        // ---- panel state ----
        private bool _panelOpen;
        /// <summary>
        /// Cache of the JS-stored areas. RefreshSavedAreas replaces it with a new list;
        /// ConfirmSelection and RemoveArea add to it and remove from it in place between refreshes.
        /// </summary>
        private List<RennedexOfflineArea> _savedAreas = new();
        /// <summary>
        /// Remembers the shape id handed to ParentMap.AddShape for each area, so outlines can be
        /// removed one at a time, all together before a rebuild, or on dispose.
        /// </summary>
        private readonly Dictionary<string, string> _areaShapeIds = new(); // areaId -> shapeId
        /// <summary>
        /// Sum of BytesStored over the cached list, recomputed on refresh and removal; this is
        /// separate from the JS figure returned by GetStorageUsed.
        /// </summary>
        private long _totalStorageUsed;
        /// <summary>
        /// Id of the single row that currently shows the inline Delete/Cancel pair; null means
        /// every row shows its trash button.
        /// </summary>
        private string? _deleteConfirmId;

        // ---------------- Rendering ----------------

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Both conditions gate all interactive markup; the style block at the end is emitted
            // either way.
            if (Enabled && _mapReady)
            {
                // Hint bar shown while the user draws the rectangle, with a Cancel button that
                // also tells JS to leave selection mode.
                if (_selectionMode)
                {
                    builder.OpenElement(0, "div");
                    builder.AddAttribute(1, "class", "rennedex-offline-selection-hint");
                    builder.OpenElement(2, "span");
                    builder.AddContent(3, L("Map_DrawSelection", "Draw a rectangle to select area"));
                    builder.CloseElement();
                    builder.OpenElement(4, "button");
                    builder.AddAttribute(5, "type", "button");
                    builder.AddAttribute(6, "class", "rennedex-offline-cancel-btn");
                    builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSelection));
                    builder.AddContent(8, L("Cancel", "Cancel"));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Confirmation panel with a name field, zoom picker, tile and byte estimate, and
                // Cancel/Download buttons.
                if (_showConfirmation && _selectedBounds != null)
                {
                    builder.OpenElement(10, "div");
                    builder.AddAttribute(11, "class", "rennedex-offline-confirm-panel");
                    // Stops clicks inside the panel from propagating to the handlers of enclosing
                    // elements.
                    builder.AddEventStopPropagationAttribute(12, "onclick", true);

                    builder.OpenElement(13, "div");
                    builder.AddAttribute(14, "class", "rennedex-offline-confirm-header");
                    builder.AddContent(15, L("Map_ConfirmOfflineArea", "Save Offline Area"));
                    builder.CloseElement();

                    builder.OpenElement(17, "div");
                    builder.AddAttribute(18, "class", "rennedex-offline-confirm-body");

                    // name field
                    builder.OpenElement(19, "div");
                    builder.AddAttribute(20, "class", "rennedex-offline-field");
                    builder.OpenElement(21, "label");
                    builder.AddContent(22, L("Map_AreaName", "Name (optional)"));
                    builder.CloseElement();
                    builder.OpenElement(24, "input");
                    builder.AddAttribute(25, "type", "text");
                    builder.AddAttribute(26, "class", "rennedex-offline-input");
                    builder.AddAttribute(27, "placeholder", L("Map_AreaNamePlaceholder", "e.g. City Center"));
                    // These three lines do by hand what @bind does for an onchange input: they
                    // format the value, write the changed text back into _areaName, and mark
                    // "value" as updated by the event so the renderer keeps the input and the
                    // field in step.
                    builder.AddAttribute(28, "value", BindConverter.FormatValue(_areaName));
                    builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, value => _areaName = value!, _areaName));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();

                    // zoom picker
                    builder.OpenElement(31, "div");
                    builder.AddAttribute(32, "class", "rennedex-offline-zoom-picker");
                    builder.OpenElement(33, "label");
                    builder.AddContent(34, L("Map_ZoomRange", "Zoom range"));
                    builder.CloseElement();
                    builder.OpenElement(36, "div");
                    builder.AddAttribute(37, "class", "rennedex-offline-zoom-controls");
                    builder.OpenElement(38, "button");
                    builder.AddAttribute(39, "type", "button");
                    // Lowers the minimum zoom by one. It is disabled at the provider's minimum,
                    // which is 0 when there is no provider, matching the clamp in AdjustZoom.
                    builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AdjustZoom(-1)));
                    builder.AddAttribute(41, "disabled", _confirmMinZoom <= (ParentMap?.TileProvider?.MinZoom ?? 0));
                    builder.AddMarkupContent(42, "−");
                    builder.CloseElement();
                    builder.OpenElement(44, "span");
                    builder.AddContent(45, _confirmMinZoom);
                    builder.AddMarkupContent(46, " – ");
                    builder.AddContent(47, _confirmMaxZoom);
                    builder.CloseElement();
                    builder.OpenElement(49, "button");
                    builder.AddAttribute(50, "type", "button");
                    // Raises the maximum zoom by one. It is disabled at the provider's maximum,
                    // which defaults to 19, the same bound used in OnSelectionCompleteJs and
                    // AdjustZoom.
                    builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AdjustZoom(1)));
                    builder.AddAttribute(52, "disabled", _confirmMaxZoom >= (ParentMap?.TileProvider?.MaxZoom ?? 19));
                    builder.AddContent(53, "+");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    // estimate
                    builder.OpenElement(55, "div");
                    builder.AddAttribute(56, "class", "rennedex-offline-estimate");
                    builder.OpenElement(57, "div");
                    builder.OpenElement(58, "strong");
                    builder.AddContent(59, _estimatedTileCount);
                    builder.CloseElement();
                    builder.AddContent(60, " ");
                    builder.AddContent(61, L("Map_Tiles", "tiles"));
                    builder.CloseElement();
                    builder.OpenElement(63, "div");
                    builder.AddContent(64, "~");
                    builder.AddContent(65, FormatBytes(_estimatedBytes));
                    builder.CloseElement();
                    builder.CloseElement();

                    // The same comparison also disables the Download button below and is checked
                    // again inside ConfirmSelection.
                    if (_estimatedTileCount > MaxTilesPerDownload)
                    {
                        builder.OpenElement(66, "div");
                        builder.AddAttribute(67, "class", "rennedex-offline-warning");
                        builder.AddContent(68, L("Map_TooManyTiles", "Too many tiles. Reduce zoom range."));
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    // footer
                    builder.OpenElement(70, "div");
                    builder.AddAttribute(71, "class", "rennedex-offline-confirm-footer");
                    builder.OpenElement(72, "button");
                    builder.AddAttribute(73, "type", "button");
                    builder.AddAttribute(74, "class", "rennedex-offline-btn rennedex-offline-btn-cancel");
                    builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSelection));
                    builder.AddContent(76, L("Cancel", "Cancel"));
                    builder.CloseElement();
                    builder.OpenElement(78, "button");
                    builder.AddAttribute(79, "type", "button");
                    builder.AddAttribute(80, "class", "rennedex-offline-btn rennedex-offline-btn-confirm");
                    builder.AddAttribute(81, "disabled", _estimatedTileCount > MaxTilesPerDownload);
                    builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmSelection));
                    builder.AddContent(83, L("Map_DownloadTiles", "Download"));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }

                if (_downloading)
                {
                    // Percentage of tiles done; a zero total yields 0 instead of dividing by zero.
                    // For example, 250 of 1000 gives 25, written as "25.0" with the invariant
                    // culture so the CSS width always uses a decimal point.
                    var percent = _downloadTotal > 0 ? (double)_downloadProgress / _downloadTotal * 100 : 0;

                    builder.OpenElement(84, "div");
                    builder.AddAttribute(85, "class", "rennedex-offline-progress-bar");
                    builder.OpenElement(86, "div");
                    builder.AddAttribute(87, "class", "rennedex-offline-progress-fill");
                    builder.AddAttribute(88, "style", "width: " + percent.ToString("F1", CultureInfo.InvariantCulture) + "%");
                    builder.CloseElement();
                    builder.OpenElement(90, "span");
                    builder.AddAttribute(91, "class", "rennedex-offline-progress-text");
                    builder.AddContent(92, _downloadProgress);
                    builder.AddContent(93, " / ");
                    builder.AddContent(94, _downloadTotal);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // panel toggle
                builder.OpenElement(95, "button");
                builder.AddAttribute(96, "type", "button");
                builder.AddAttribute(97, "class", "rennedex-offline-panel-toggle");
                builder.AddAttribute(98, "title", L("Map_OfflineAreas", "Offline Areas"));
                builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePanel));
                // Stopping propagation keeps the toggle click from also reaching the handlers of
                // enclosing elements.
                builder.AddEventStopPropagationAttribute(100, "onclick", true);
                builder.AddMarkupContent(101, DownloadIconMarkup);
                builder.CloseElement();

                if (_panelOpen)
                {
                    builder.OpenElement(102, "div");
                    builder.AddAttribute(103, "class", "rennedex-offline-panel");
                    builder.AddEventStopPropagationAttribute(104, "onclick", true);

                    builder.OpenElement(105, "div");
                    builder.AddAttribute(106, "class", "rennedex-offline-panel-header");
                    builder.OpenElement(107, "span");
                    builder.AddContent(108, L("Map_OfflineAreas", "Offline Areas"));
                    builder.CloseElement();
                    builder.OpenElement(110, "button");
                    builder.AddAttribute(111, "type", "button");
                    builder.AddAttribute(112, "class", "rennedex-offline-panel-close");
                    // Closing only hides the panel; the cached list is refreshed the next time
                    // TogglePanel opens it.
                    builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _panelOpen = false));
                    builder.AddMarkupContent(114, "×");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(116, "div");
                    builder.AddAttribute(117, "class", "rennedex-offline-panel-body");
                    if (_savedAreas.Count == 0)
                    {
                        builder.OpenElement(118, "div");
                        builder.AddAttribute(119, "class", "rennedex-offline-empty");
                        builder.AddContent(120, L("Map_NoOfflineAreas", "No saved areas"));
                        builder.CloseElement();
                    }
                    else
                    {
                        // One row per cached area. Clicking the info part fits the map to that
                        // area, and the lambdas capture the loop's own area variable.
                        foreach (var area in _savedAreas)
                        {
                            builder.OpenElement(121, "div");
                            builder.AddAttribute(122, "class", "rennedex-offline-area-item");

                            builder.OpenElement(123, "div");
                            builder.AddAttribute(124, "class", "rennedex-offline-area-info");
                            builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FitToArea(area)));
                            builder.OpenElement(126, "div");
                            builder.AddAttribute(127, "class", "rennedex-offline-area-name");
                            builder.AddContent(128, area.Name);
                            builder.CloseElement();
                            builder.OpenElement(130, "div");
                            builder.AddAttribute(131, "class", "rennedex-offline-area-meta");
                            builder.AddContent(132, area.TileCount);
                            builder.AddContent(133, " ");
                            builder.AddContent(134, L("Map_Tiles", "tiles"));
                            builder.AddMarkupContent(135, " · ");
                            builder.AddContent(136, FormatBytes(area.BytesStored));
                            // Areas whose metadata still has DownloadComplete false get an
                            // "(incomplete)" marker. This includes an area whose download never
                            // finished, because ConfirmSelection saves the metadata with false
                            // before downloading.
                            if (!area.DownloadComplete)
                            {
                                builder.OpenElement(137, "span");
                                builder.AddAttribute(138, "class", "rennedex-offline-incomplete");
                                builder.AddContent(139, L("Map_Incomplete", "(incomplete)"));
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                            builder.CloseElement();

                            // Deletion takes two clicks: the trash button sets _deleteConfirmId,
                            // then Delete calls ConfirmDelete or Cancel clears the id.
                            if (_deleteConfirmId == area.Id)
                            {
                                builder.OpenElement(140, "div");
                                builder.AddAttribute(141, "class", "rennedex-offline-delete-confirm");
                                builder.OpenElement(142, "button");
                                builder.AddAttribute(143, "type", "button");
                                builder.AddAttribute(144, "class", "rennedex-offline-btn-sm rennedex-offline-btn-danger");
                                builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDelete(area.Id)));
                                builder.AddContent(146, L("Map_ConfirmDelete", "Delete"));
                                builder.CloseElement();
                                builder.OpenElement(148, "button");
                                builder.AddAttribute(149, "type", "button");
                                builder.AddAttribute(150, "class", "rennedex-offline-btn-sm");
                                builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _deleteConfirmId = null));
                                builder.AddContent(152, L("Cancel", "Cancel"));
                                builder.CloseElement();
                                builder.CloseElement();
                            }
                            else
                            {
                                builder.OpenElement(153, "button");
                                builder.AddAttribute(154, "type", "button");
                                builder.AddAttribute(155, "class", "rennedex-offline-delete-btn");
                                builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _deleteConfirmId = area.Id));
                                builder.AddAttribute(157, "title", L("Delete", "Delete"));
                                builder.AddMarkupContent(158, DeleteIconMarkup);
                                builder.CloseElement();
                            }

                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();

                    builder.OpenElement(160, "div");
                    builder.AddAttribute(161, "class", "rennedex-offline-panel-footer");
                    builder.OpenElement(162, "span");
                    builder.AddContent(163, L("Map_TotalStorage", "Total"));
                    builder.AddContent(164, ": ");
                    builder.AddContent(165, FormatBytes(_totalStorageUsed));
                    builder.CloseElement();
                    builder.OpenElement(167, "button");
                    builder.AddAttribute(168, "type", "button");
                    builder.AddAttribute(169, "class", "rennedex-offline-btn rennedex-offline-btn-primary");
                    // Adding an area is blocked while a download or a selection is in progress;
                    // StartSelection checks _downloading again.
                    builder.AddAttribute(170, "disabled", _downloading || _selectionMode);
                    builder.AddAttribute(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartSelection));
                    builder.AddMarkupContent(172, "\n                    + ");
                    builder.AddContent(173, L("Map_AddArea", "Add Area"));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }
            }

            // Emitted on every render, even when Enabled is false or the map is not ready, so the
            // classes above are always defined.
            builder.AddMarkupContent(174, StyleMarkup);
        }

        /// <summary>
        /// Only registers the adapter here; all JS work waits until the map calls OnMapInitialized,
        /// because init needs the map's own JS module and container.
        /// </summary>
        protected override void OnInitialized()
        {
            _pluginAdapter = new OfflineStoragePlugin(this);
            ParentMap?.RegisterPlugin(_pluginAdapter);
        }

        private async Task InitializePlugin()
        {
            // Leaves _mapReady false, and so the UI hidden, when the map's module does not exist
            // yet.
            if (ParentMap?.MapJsModule == null) return;

            // With ??= a repeated initialization reuses the already imported module and the same
            // .NET reference.
            _jsModule ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexMapOfflineStorage.js");

            _dotNetRef ??= DotNetObjectReference.Create(this);

            // Missing provider values become an empty string or empty array; providerUrl and
            // mapTypeId are both taken from the URL template.
            var config = new
            {
                providerUrl = ParentMap.TileProvider?.UrlTemplate ?? "",
                subdomains = ParentMap.TileProvider?.Subdomains ?? Array.Empty<string>(),
                mapTypeId = ParentMap.TileProvider?.UrlTemplate ?? "",
                selectionStrokeColor = SelectionStrokeColor,
                selectionFillColor = SelectionFillColor
            };

            // JS receives the map container id, the .NET reference for callbacks, the map's own
            // module and the config, in that order.
            await _jsModule.InvokeVoidAsync("init",
                ParentMap.MapContainerId,
                _dotNetRef,
                ParentMap.MapJsModule,
                config);

            _mapReady = true;

            // Load existing areas and show outlines
            await RefreshSavedAreas();
            await ShowSavedAreaOutlines();

            // Routes the re-render through the component's dispatcher, since this method is
            // entered from the map's plugin callback and not from a UI event.
            await InvokeAsync(StateHasChanged);
        }

        // ---------------- Selection ----------------

        public async Task StartSelection()
        {
            // Does nothing before initialization or during a download; the Add Area button is
            // disabled in those same states.
            if (!_mapReady || _jsModule == null) return;
            if (_downloading) return;

            _selectionMode = true;
            _showConfirmation = false;
            await _jsModule.InvokeVoidAsync("enterSelectionMode", ParentMap!.MapContainerId);
            StateHasChanged();
        }

        /// <summary>
        /// Clearing _selectedBounds hides the confirmation panel as well as the hint, and JS is
        /// told to leave selection mode even when the call came from the confirmation panel.
        /// </summary>
        public async Task CancelSelection()
        {
            _selectionMode = false;
            _showConfirmation = false;
            _selectedBounds = null;
            if (_jsModule != null)
                await _jsModule.InvokeVoidAsync("exitSelectionMode", ParentMap!.MapContainerId);
            StateHasChanged();
        }

        /// <summary>
        /// Called from JS when the rectangle is finished, with its edges and the current zoom. It
        /// builds the bounds from the southwest and northeast corners, clamps the proposed zoom
        /// range to the provider, and awaits the estimate before switching from the hint to the
        /// confirmation panel. For example, zoom 18 with offset 2 and a maximum of 19 gives the
        /// range 16 to 19.
        /// </summary>
        [JSInvokable]
        public async Task OnSelectionCompleteJs(double south, double west, double north, double east, int zoom, double rx, double ry, double rw, double rh)
        {
            _selectedBounds = new RennedexLatLngBounds(
                new RennedexLatLng(south, west),
                new RennedexLatLng(north, east));
            _selectedZoom = zoom;

            var tileProvider = ParentMap?.TileProvider;
            var minZ = tileProvider?.MinZoom ?? 0;
            var maxZ = tileProvider?.MaxZoom ?? 19;

            _confirmMinZoom = Math.Max(minZ, zoom - ZoomRangeOffset);
            _confirmMaxZoom = Math.Min(maxZ, zoom + ZoomRangeOffset);

            await UpdateTileEstimate();

            _selectionMode = false;
            _showConfirmation = true;
            _areaName = "";
            // Uses InvokeAsync because this call comes from JS.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Sends the selected edges and current zoom range to JS and stores the returned count and
        /// byte estimate. It does not render; callers trigger the re-render.
        /// </summary>
        private async Task UpdateTileEstimate()
        {
            if (_jsModule == null || _selectedBounds == null) return;

            var info = await _jsModule.InvokeAsync<TileInfo>("calculateTileInfo",
                new
                {
                    south = _selectedBounds.SouthWest.Lat,
                    west = _selectedBounds.SouthWest.Lng,
                    north = _selectedBounds.NorthEast.Lat,
                    east = _selectedBounds.NorthEast.Lng,
                },
                _confirmMinZoom,
                _confirmMaxZoom);

            _estimatedTileCount = info.Count;
            _estimatedBytes = info.EstimatedBytes;
        }

        /// <summary>
        /// Runs the whole save: it writes the metadata first, shows the progress bar, awaits the
        /// full download, writes the metadata again with the results, then reloads the areas and
        /// outlines. _downloading is not cleared here; OnDownloadProgressJs clears it when JS
        /// reports completion or an error.
        /// </summary>
        private async Task ConfirmSelection()
        {
            if (_jsModule == null || _selectedBounds == null) return;
            if (_estimatedTileCount > MaxTilesPerDownload) return;

            // Generate area ID and save metadata
            var areaId = Guid.NewGuid().ToString("N");
            var providerUrl = ParentMap?.TileProvider?.UrlTemplate ?? "";

            // A blank name becomes "Area N", where N is one more than the cached count; with two
            // saved areas the new one is "Area 3". Otherwise the trimmed input is used.
            var area = new RennedexOfflineArea(
                Id: areaId,
                Name: string.IsNullOrWhiteSpace(_areaName) ? $"Area {_savedAreas.Count + 1}" : _areaName.Trim(),
                ProviderUrl: providerUrl,
                Bounds: _selectedBounds,
                MinZoom: _confirmMinZoom,
                MaxZoom: _confirmMaxZoom,
                TileCount: _estimatedTileCount,
                BytesStored: 0,
                CreatedAt: DateTime.UtcNow,
                DownloadComplete: false);

            // Save metadata in JS
            await _jsModule.InvokeVoidAsync("saveAreaMetadata", new
            {
                area.Id,
                area.Name,
                area.ProviderUrl,
                Bounds = new
                {
                    area.Bounds.South,
                    area.Bounds.West,
                    area.Bounds.North,
                    area.Bounds.East
                },
                area.MinZoom,
                area.MaxZoom,
                area.TileCount,
                BytesStored = 0L,
                CreatedAt = new DateTimeOffset(area.CreatedAt).ToUnixTimeMilliseconds(),
                DownloadComplete = false
            });

            // Adding the area locally lets the panel list it during the download, before the next
            // refresh.
            _savedAreas.Add(area);

            // Start download
            _showConfirmation = false;
            // The progress bar renders from these fields. The total starts at the estimate until
            // JS reports its own.
            _downloading = true;
            _downloadingAreaId = areaId;
            _downloadProgress = 0;
            _downloadTotal = _estimatedTileCount;

            // Clear selection overlay before download
            await _jsModule.InvokeVoidAsync("clearSelectionOverlay", ParentMap!.MapContainerId);

            // Exit selection mode
            await _jsModule.InvokeVoidAsync("exitSelectionMode", ParentMap.MapContainerId);

            // Renders now so the progress bar appears before the long await below.
            StateHasChanged();

            // This returns when download completes, which may take longer than the default
            // interop timeout: the call is made without one.
            var result = await _jsModule.InvokeAsync<DownloadResult>("startDownload", CancellationToken.None, new object[] {
                ParentMap.MapContainerId,
                areaId,
                new
                {
                    south = _selectedBounds.South,
                    west = _selectedBounds.West,
                    north = _selectedBounds.North,
                    east = _selectedBounds.East
                },
                _confirmMinZoom,
                _confirmMaxZoom });

            // Update area with final results
            var updatedArea = area with
            {
                BytesStored = result.BytesStored,
                DownloadComplete = result.Complete
            };

            // Save updated metadata
            await _jsModule.InvokeVoidAsync("saveAreaMetadata", new
            {
                updatedArea.Id,
                updatedArea.Name,
                updatedArea.ProviderUrl,
                Bounds = new
                {
                    updatedArea.Bounds.South,
                    updatedArea.Bounds.West,
                    updatedArea.Bounds.North,
                    updatedArea.Bounds.East
                },
                updatedArea.MinZoom,
                updatedArea.MaxZoom,
                updatedArea.TileCount,
                updatedArea.BytesStored,
                CreatedAt = new DateTimeOffset(updatedArea.CreatedAt).ToUnixTimeMilliseconds(),
                updatedArea.DownloadComplete
            });

            // Reloading replaces the locally added record with what JS stored and recomputes the
            // total, then rebuilds the outlines so the new area gets one.
            await RefreshSavedAreas();
            await ShowSavedAreaOutlines();

            if (OnAreaSaved.HasDelegate)
                await OnAreaSaved.InvokeAsync(updatedArea);
        }

        // ---------------- Saved Areas ----------------

        private async Task RefreshSavedAreas()
        {
            // Does nothing before the module is imported, leaving the cached list and total as
            // they are.
            if (_jsModule == null) return;

            // Maps each JS record into an area, converting CreatedAt from Unix milliseconds to a
            // UTC DateTime, then replaces the cache and recomputes the total, which is 0 when the
            // list is empty.
            var areas = await _jsModule.InvokeAsync<List<JsAreaData>>("loadAreas");
            _savedAreas = areas.Select(a => new RennedexOfflineArea(
                Id: a.Id,
                Name: a.Name,
                ProviderUrl: a.ProviderUrl,
                Bounds: new RennedexLatLngBounds(
                    new RennedexLatLng(a.Bounds.South, a.Bounds.West),
                    new RennedexLatLng(a.Bounds.North, a.Bounds.East)),
                MinZoom: a.MinZoom,
                MaxZoom: a.MaxZoom,
                TileCount: a.TileCount,
                BytesStored: a.BytesStored,
                CreatedAt: DateTimeOffset.FromUnixTimeMilliseconds(a.CreatedAt).UtcDateTime,
                DownloadComplete: a.DownloadComplete)).ToList();

            _totalStorageUsed = _savedAreas.Sum(a => a.BytesStored);
        }

        private async Task ShowSavedAreaOutlines()
        {
            // When ShowSavedAreas is false, this returns before touching anything, so outlines
            // already drawn stay on the map.
            if (ParentMap == null || !ShowSavedAreas) return;

            // Remove old outlines
            foreach (var shapeId in _areaShapeIds.Values)
                await ParentMap.RemoveShape(shapeId);
            _areaShapeIds.Clear();

            foreach (var area in _savedAreas)
                await AddSavedAreaOutline(area);
        }

        /// <summary>
        /// Draws one saved area as a dashed rectangle labelled with its name on hover, and records
        /// its shape id.
        /// </summary>
        private async Task AddSavedAreaOutline(RennedexOfflineArea area)
        {
            if (ParentMap == null) return;

            // The shape id comes from the area id, and the four corners run southwest, northwest,
            // northeast, southeast.
            var polygon = new RennedexMapPolygon
            {
                Id = $"offline-area-{area.Id}",
                Points = new List<RennedexLatLng>
                {
                    new(area.Bounds.South, area.Bounds.West),
                    new(area.Bounds.North, area.Bounds.West),
                    new(area.Bounds.North, area.Bounds.East),
                    new(area.Bounds.South, area.Bounds.East)
                },
                StrokeColor = SavedAreaStrokeColor,
                StrokeWeight = 2,
                StrokeOpacity = 0.8,
                DashArray = "8 4",
                FillColor = SavedAreaFillColor,
                FillOpacity = 0.1,
                Label = area.Name,
                LabelShowMode = RennedexMapLabelShowMode.Hover
            };

            await ParentMap.AddShape(polygon);
            _areaShapeIds[area.Id] = polygon.Id;
        }

        /// <summary>
        /// Returns without error for an area with no tracked outline, for example when
        /// ShowSavedAreas is false.
        /// </summary>
        private async Task RemoveSavedAreaOutline(string areaId)
        {
            if (ParentMap == null) return;
            if (!_areaShapeIds.TryGetValue(areaId, out var shapeId)) return;
            await ParentMap.RemoveShape(shapeId);
            _areaShapeIds.Remove(areaId);
        }

        /// <summary>
        /// Reloads from JS before returning. The wrapper views the list current at return time:
        /// RemoveArea's in-place removal shows through it, while a later refresh assigns a new list
        /// and leaves this view unchanged.
        /// </summary>
        public async Task<IReadOnlyList<RennedexOfflineArea>> GetSavedAreas()
        {
            await RefreshSavedAreas();
            return _savedAreas.AsReadOnly();
        }

        /// <summary>
        /// Removes the area from JS storage, then its outline, then the cached entry. The record is
        /// looked up before removal so OnAreaRemoved can receive it. An unknown id still goes to
        /// JS, but no event is raised.
        /// </summary>
        public async Task RemoveArea(string areaId)
        {
            if (_jsModule == null) return;

            await _jsModule.InvokeVoidAsync("removeArea", areaId);
            await RemoveSavedAreaOutline(areaId);

            var area = _savedAreas.FirstOrDefault(a => a.Id == areaId);
            _savedAreas.RemoveAll(a => a.Id == areaId);
            _totalStorageUsed = _savedAreas.Sum(a => a.BytesStored);

            if (area != null && OnAreaRemoved.HasDelegate)
                await OnAreaRemoved.InvokeAsync(area);

            StateHasChanged();
        }

        /// <summary>
        /// Returns JS's own storage figure, not the cached _totalStorageUsed, and 0 before
        /// initialization.
        /// </summary>
        public async Task<long> GetStorageUsed()
        {
            if (_jsModule == null) return 0;
            return await _jsModule.InvokeAsync<long>("getStorageUsed");
        }

        // ---------------- Panel ----------------

        private void AdjustZoom(int delta)
        {
            var tileProvider = ParentMap?.TileProvider;
            var minZ = tileProvider?.MinZoom ?? 0;
            var maxZ = tileProvider?.MaxZoom ?? 19;

            if (delta > 0)
            {
                _confirmMaxZoom = Math.Min(maxZ, _confirmMaxZoom + 1);
            }
            else if (delta < 0)
            {
                _confirmMinZoom = Math.Max(minZ, _confirmMinZoom - 1);
            }

            // Recalculate tile estimate (fire and forget - UI will update)
            _ = UpdateTileEstimate().ContinueWith(_ => InvokeAsync(StateHasChanged));
        }

        /// <summary>
        /// The list is refreshed only when the panel opens, not when it closes.
        /// </summary>
        private async Task TogglePanel()
        {
            _panelOpen = !_panelOpen;
            if (_panelOpen)
                await RefreshSavedAreas();
        }

        private async Task FitToArea(RennedexOfflineArea area)
        {
            if (ParentMap == null) return;
            await ParentMap.FitBounds(area.Bounds);
        }

        /// <summary>
        /// Clearing the confirm id first puts the row back to its trash button in the same render
        /// that removes it.
        /// </summary>
        private async Task ConfirmDelete(string areaId)
        {
            _deleteConfirmId = null;
            await RemoveArea(areaId);
        }

        // ---------------- JS callbacks ----------------

        [JSInvokable]
        public async Task OnDownloadProgressJs(string areaId, int downloaded, int total, bool complete, string? error)
        {
            _downloadProgress = downloaded;
            _downloadTotal = total;

            if (complete || error != null)
            {
                _downloading = false;
                _downloadingAreaId = null;
                if (complete)
                {
                    await RefreshSavedAreas();
                    await ShowSavedAreaOutlines();
                }
            }

            if (OnDownloadProgress.HasDelegate)
                await OnDownloadProgress.InvokeAsync(new RennedexOfflineDownloadProgress(
                    areaId, downloaded, total, complete, error));

            await InvokeAsync(StateHasChanged);
        }

        // ---------------- Helpers ----------------

        private static string FormatBytes(long bytes) => bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
            < 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
            _ => $"{bytes / (1024.0 * 1024 * 1024):F2} GB"
        };

        // ---------------- Dispose ----------------

        public async ValueTask DisposeAsync()
        {
            if (ParentMap != null)
            {
                foreach (var shapeId in _areaShapeIds.Values)
                {
                    try { await ParentMap.RemoveShape(shapeId); } catch { }
                }
            }

            if (_jsModule != null)
            {
                try
                {
                    await _jsModule.InvokeVoidAsync("dispose", ParentMap?.MapContainerId ?? "");
                    await _jsModule.DisposeAsync();
                }
                catch { }
            }

            _dotNetRef?.Dispose();

            if (_pluginAdapter != null)
                ParentMap?.UnregisterPlugin(_pluginAdapter);
        }

        // ---------------- Markup ----------------

        private const string DownloadIconMarkup =
            "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" width=\"18\" height=\"18\">" +
            "<path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4\"></path>\n            " +
            "<polyline points=\"7 10 12 15 17 10\"></polyline>\n            " +
            "<line x1=\"12\" y1=\"15\" x2=\"12\" y2=\"3\"></line></svg>";

        /// <summary>
        /// Raw SVG markup for each row's delete button.
        /// </summary>
        private const string DeleteIconMarkup =
            "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" width=\"14\" height=\"14\">" +
            "<polyline points=\"3 6 5 6 21 6\"></polyline>\n                                        " +
            "<path d=\"M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6\"></path>\n                                        " +
            "<path d=\"M10 11v6M14 11v6\"></path></svg>";

        /// <summary>
        /// Every class is prefixed with rennedex-offline-, and theme values come from CSS custom
        /// properties with literal fallbacks. The z-index values layer the toggle at 15, the panel
        /// at 20, and the hint, confirm panel and progress bar at 25.
        /// </summary>
        private const string StyleMarkup = """
<style>
    .rennedex-offline-selection-hint {
        position: absolute;
        top: 10px;
        left: 50%;
        transform: translateX(-50%);
        z-index: 25;
        background: rgba(25, 118, 210, 0.9);
        color: #fff;
        padding: 6px 16px;
        border-radius: 20px;
        font-size: var(--isa-font-size-sm, 13px);
        display: flex;
        align-items: center;
        gap: 12px;
        box-shadow: 0 2px 8px rgba(0,0,0,0.2);
    }
    .rennedex-offline-cancel-btn {
        background: rgba(255,255,255,0.2);
        border: none;
        color: #fff;
        padding: 2px 10px;
        border-radius: 12px;
        cursor: pointer;
        font-size: inherit;
    }
    .rennedex-offline-cancel-btn:hover { background: rgba(255,255,255,0.3); }

    .rennedex-offline-confirm-panel {
        position: absolute;
        bottom: 20px;
        left: 50%;
        transform: translateX(-50%);
        z-index: 25;
        background: var(--isa-color-bg, #fff);
        border: 1px solid var(--isa-color-border, #dee2e6);
        border-radius: var(--isa-border-radius, 8px);
        box-shadow: 0 4px 16px rgba(0,0,0,0.15);
        width: 300px;
        font-size: var(--isa-font-size-sm, 13px);
    }
    .rennedex-offline-confirm-header {
        padding: 10px 14px;
        font-weight: 600;
        border-bottom: 1px solid var(--isa-color-border, #dee2e6);
    }
    .rennedex-offline-confirm-body { padding: 12px 14px; }
    .rennedex-offline-confirm-footer {
        padding: 8px 14px;
        border-top: 1px solid var(--isa-color-border, #dee2e6);
        display: flex;
        justify-content: flex-end;
        gap: 8px;
    }
    .rennedex-offline-field { margin-bottom: 10px; }
    .rennedex-offline-field label {
        display: block;
        font-weight: 500;
        margin-bottom: 4px;
        color: var(--isa-color-text-muted, #6c757d);
    }
    .rennedex-offline-input {
        width: 100%;
        padding: 4px 8px;
        border: 1px solid var(--isa-color-border, #dee2e6);
        border-radius: 4px;
        font-size: inherit;
        background: var(--isa-color-bg, #fff);
        color: var(--isa-color-text, #212529);
    }
    .rennedex-offline-zoom-picker { margin-bottom: 10px; }
    .rennedex-offline-zoom-picker label {
        display: block;
        font-weight: 500;
        margin-bottom: 4px;
        color: var(--isa-color-text-muted, #6c757d);
    }
    .rennedex-offline-zoom-controls {
        display: flex;
        align-items: center;
        gap: 10px;
    }
    .rennedex-offline-zoom-controls button {
        width: 28px;
        height: 28px;
        border: 1px solid var(--isa-color-border, #dee2e6);
        border-radius: 4px;
        background: var(--isa-color-bg, #fff);
        cursor: pointer;
        font-size: 16px;
        line-height: 1;
        color: var(--isa-color-text, #212529);
    }
    .rennedex-offline-zoom-controls button:hover { background: var(--isa-color-bg-hover, #f8f9fa); }
    .rennedex-offline-zoom-controls button:disabled { opacity: 0.4; cursor: default; }
    .rennedex-offline-estimate {
        display: flex;
        justify-content: space-between;
        padding: 6px 0;
        color: var(--isa-color-text-muted, #6c757d);
    }
    .rennedex-offline-warning {
        color: #dc3545;
        font-weight: 500;
        padding: 4px 0;
    }

    .rennedex-offline-btn {
        padding: 5px 14px;
        border: 1px solid var(--isa-color-border, #dee2e6);
        border-radius: 4px;
        background: var(--isa-color-bg, #fff);
        cursor: pointer;
        font-size: var(--isa-font-size-sm, 13px);
        color: var(--isa-color-text, #212529);
    }
    .rennedex-offline-btn:hover { background: var(--isa-color-bg-hover, #f8f9fa); }
    .rennedex-offline-btn:disabled { opacity: 0.5; cursor: default; }
    .rennedex-offline-btn-confirm {
        background: #1976d2;
        color: #fff;
        border-color: #1976d2;
    }
    .rennedex-offline-btn-confirm:hover { background: #1565c0; }
    .rennedex-offline-btn-primary {
        background: #1976d2;
        color: #fff;
        border-color: #1976d2;
    }
    .rennedex-offline-btn-primary:hover { background: #1565c0; }

    .rennedex-offline-progress-bar {
        position: absolute;
        bottom: 0;
        left: 0;
        right: 0;
        height: 24px;
        background: rgba(0,0,0,0.1);
        z-index: 25;
    }
    .rennedex-offline-progress-fill {
        height: 100%;
        background: #1976d2;
        transition: width 0.3s ease;
    }
    .rennedex-offline-progress-text {
        position: absolute;
        top: 50%;
        left: 50%;
        transform: translate(-50%, -50%);
        font-size: 11px;
        font-weight: 600;
        color: #fff;
        text-shadow: 0 1px 2px rgba(0,0,0,0.3);
    }

    .rennedex-offline-panel-toggle {
        position: absolute;
        top: 10px;
        right: 10px;
        z-index: 15;
        width: 34px;
        height: 34px;
        background: var(--isa-color-bg, #fff);
        border: 1px solid var(--isa-color-border, #dee2e6);
        border-radius: var(--isa-border-radius, 8px);
        cursor: pointer;
        display: flex;
        align-items: center;
        justify-content: center;
        box-shadow: 0 1px 4px rgba(0,0,0,0.1);
        color: var(--isa-color-text, #212529);
    }
    .rennedex-offline-panel-toggle:hover { background: var(--isa-color-bg-hover, #f8f9fa); }

    .rennedex-offline-panel {
        position: absolute;
        top: 50px;
        right: 10px;
        z-index: 20;
        width: 280px;
        max-height: calc(100% - 70px);
        background: var(--isa-color-bg, #fff);
        border: 1px solid var(--isa-color-border, #dee2e6);
        border-radius: var(--isa-border-radius, 8px);
        box-shadow: 0 4px 16px rgba(0,0,0,0.15);
        display: flex;
        flex-direction: column;
        font-size: var(--isa-font-size-sm, 13px);
    }
    .rennedex-offline-panel-header {
        padding: 10px 14px;
        font-weight: 600;
        border-bottom: 1px solid var(--isa-color-border, #dee2e6);
        display: flex;
        justify-content: space-between;
        align-items: center;
    }
    .rennedex-offline-panel-close {
        background: none;
        border: none;
        font-size: 18px;
        cursor: pointer;
        color: var(--isa-color-text-muted, #6c757d);
        padding: 0 4px;
    }
    .rennedex-offline-panel-body {
        flex: 1;
        overflow-y: auto;
        padding: 8px 0;
    }
    .rennedex-offline-panel-footer {
        padding: 10px 14px;
        border-top: 1px solid var(--isa-color-border, #dee2e6);
        display: flex;
        justify-content: space-between;
        align-items: center;
        color: var(--isa-color-text-muted, #6c757d);
    }
    .rennedex-offline-empty {
        padding: 20px 14px;
        text-align: center;
        color: var(--isa-color-text-muted, #6c757d);
    }
    .rennedex-offline-area-item {
        display: flex;
        align-items: center;
        padding: 6px 14px;
        gap: 8px;
    }
    .rennedex-offline-area-item:hover { background: var(--isa-color-bg-hover, #f8f9fa); }
    .rennedex-offline-area-info {
        flex: 1;
        cursor: pointer;
        min-width: 0;
    }
    .rennedex-offline-area-name {
        font-weight: 500;
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
    }
    .rennedex-offline-area-meta {
        font-size: 11px;
        color: var(--isa-color-text-muted, #6c757d);
    }
    .rennedex-offline-incomplete { color: #f57c00; }
    .rennedex-offline-delete-btn {
        background: none;
        border: none;
        cursor: pointer;
        color: var(--isa-color-text-muted, #6c757d);
        padding: 4px;
        border-radius: 4px;
        flex-shrink: 0;
    }
    .rennedex-offline-delete-btn:hover { color: #dc3545; background: rgba(220,53,69,0.1); }
    .rennedex-offline-delete-confirm {
        display: flex;
        gap: 4px;
        flex-shrink: 0;
    }
    .rennedex-offline-btn-sm {
        padding: 2px 8px;
        border: 1px solid var(--isa-color-border, #dee2e6);
        border-radius: 4px;
        background: var(--isa-color-bg, #fff);
        cursor: pointer;
        font-size: 11px;
    }
    .rennedex-offline-btn-danger {
        background: #dc3545;
        color: #fff;
        border-color: #dc3545;
    }
</style>
""";

        // ---------------- Internal types ----------------

        private record TileInfo(int Count, long EstimatedBytes);
        /// <summary>
        /// Results deserialized from calculateTileInfo and startDownload. Blazor's interop
        /// serializer matches property names case-insensitively and writes the anonymous objects
        /// above with camelCase names.
        /// </summary>
        private record DownloadResult(int Downloaded, long BytesStored, bool Complete);

        /// <summary>
        /// Shape of each item from loadAreas, mirroring what saveAreaMetadata writes; CreatedAt is
        /// Unix milliseconds.
        /// </summary>
        private record JsAreaData(
            string Id,
            string Name,
            string ProviderUrl,
            JsBounds Bounds,
            int MinZoom,
            int MaxZoom,
            int TileCount,
            long BytesStored,
            long CreatedAt,
            bool DownloadComplete);

        /// <summary>
        /// Nested edges of a JS area record, converted into RennedexLatLngBounds in
        /// RefreshSavedAreas.
        /// </summary>
        private record JsBounds(
            double South,
            double West,
            double North,
            double East);

        /// <summary>
        /// Adapter that the map holds as its plugin. It reports the owner's id and forwards map
        /// initialization to InitializePlugin, while view changes are ignored.
        /// </summary>
        private class OfflineStoragePlugin : IRennedexMapPlugin, IRennedexMapViewChangeListener
        {
            private readonly RennedexMapOfflineStorage _owner;
            public OfflineStoragePlugin(RennedexMapOfflineStorage owner) { _owner = owner; }
            public string PluginId => _owner._pluginId;
            public async Task OnMapInitialized() => await _owner.InitializePlugin();
            public void OnViewChanged() { }
        }
    }
}
