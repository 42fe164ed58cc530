/*
 * A Blazor component that drives a JavaScript map module through interop. After the first render
 * it imports the module and calls init with the parameters and any markers registered so far, then
 * replays shapes, queued GeoJSON loads and plugins that arrived earlier. Marker components and
 * plugins register through internal methods. Public methods send shapes, layers and view commands
 * once _jsInitialized is set. The script calls back into the [JSInvokable] methods, which refresh
 * the cached center, zoom and bounds and raise the EventCallback parameters. Every script call
 * passes the per-instance container id, and disposal tears down the script map before releasing
 * the module and the .NET reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Controls;

public partial class RennedexMap : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The imported script module. It is null until InitializeMap imports it, and ??= there keeps
    /// an already-imported module on a second attempt.
    /// </summary>
    private IJSObjectReference? _jsModule;
    /// <summary>
    /// Handed to the script in init so it can call the [JSInvokable] methods below; released last
    /// in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<RennedexMap>? _dotNetRef;
    /// <summary>
    /// Set only after the script's init call returns. Until then shapes, markers and GeoJSON loads
    /// are kept in memory for replay, while view commands and UpdateMarker return without doing
    /// anything.
    /// </summary>
    private bool _jsInitialized;
    /// <summary>
    /// Last zoom reported by the script, or the Zoom parameter at init. ZoomIn and ZoomOut
    /// calculate from this value, not from the parameter.
    /// </summary>
    private int _currentZoom;
    /// <summary>
    /// Stays null until the first OnViewChanged callback, so GetBounds returns null before then.
    /// </summary>
    private RennedexLatLngBounds? _currentBounds;
    /// <summary>
    /// Tile provider last sent to the script. It stays null until init, which stops
    /// OnParametersSetAsync from swapping providers on a map that does not exist yet.
    /// </summary>
    private RennedexTileProvider? _prevTileProvider;

    #region Parameters

    [Parameter]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Read only when init is built. Later changes to Center, Zoom, MinZoom, MaxZoom or the
    /// interaction flags are not sent; SetView and PanTo move an existing map.
    /// </summary>
    [Parameter]
    public RennedexLatLng Center { get; set; } = new(51.505, -0.09);

    [Parameter]
    public int Zoom { get; set; } = 13;

    [Parameter]
    public int MinZoom { get; set; } = 1;

    [Parameter]
    public int MaxZoom { get; set; } = 19;

    /// <summary>
    /// Compared by reference in OnParametersSetAsync. A new instance with equal values still
    /// triggers a swap, while changing properties on the same instance does not.
    /// </summary>
    [Parameter]
    public RennedexTileProvider TileProvider { get; set; } = RennedexTileProvider.OpenStreetMap;

    [Parameter]
    public string Width { get; set; } = "100%";

    [Parameter]
    public string Height { get; set; } = "400px";

    [Parameter]
    public bool ZoomControl { get; set; } = true;

    [Parameter]
    public bool ScrollWheelZoom { get; set; } = true;

    [Parameter]
    public bool Dragging { get; set; } = true;

    [Parameter]
    public bool DoubleClickZoom { get; set; } = true;

    [Parameter]
    public bool AttributionControl { get; set; } = true;

    [Parameter]
    public string CssClass { get; set; } = "";

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    #endregion

    #region Events

    /// <summary>
    /// Raised by OnMapClick with the clicked coordinates.
    /// </summary>
    [Parameter]
    public EventCallback<RennedexMapClickEventArgs> OnClick { get; set; }

    /// <summary>
    /// Raised only when the reported zoom differs from the cached one.
    /// </summary>
    [Parameter]
    public EventCallback<int> OnZoomChanged { get; set; }

    [Parameter]
    public EventCallback<RennedexLatLng> OnCenterChanged { get; set; }

    /// <summary>
    /// Raised on every view callback, even when neither zoom nor center changed.
    /// </summary>
    [Parameter]
    public EventCallback<RennedexLatLngBounds> OnBoundsChanged { get; set; }

    [Parameter]
    public EventCallback<RennedexGeoJsonFeatureClickEventArgs> OnGeoJsonFeatureClick { get; set; }

    #endregion

    #region Localization

    /// <summary>
    /// Its CultureChanged event triggers a re-render, and it is the second lookup source in L.
    /// </summary>
    [CascadingParameter]
    public RennedexRootComponentBase? RennedexAppState { get; set; }

    [CascadingParameter]
    public RennedexCultureState? CultureState { get; set; }

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits with no hyphens, so each instance gets its
    /// own "rennedex-map-" id for the script to address.
    /// </summary>
    private readonly string _containerId = $"rennedex-map-{Guid.NewGuid():N}";
    /// <summary>
    /// Markers registered by child components. The list feeds the init payload and is searched by
    /// MarkerId when the script reports clicks and drags.
    /// </summary>
    private readonly List<RennedexMapMarker> _markers = [];
    /// <summary>
    /// Kept for the component's lifetime so shapes added before init can be pushed after it.
    /// </summary>
    private readonly List<RennedexMapShape> _shapes = [];
    /// <summary>
    /// Options per layer id. The load methods write to it and RemoveGeoJson deletes from it.
    /// </summary>
    private readonly Dictionary<string, RennedexGeoJsonOptions> _geoJsonLayers = [];
    // Loads asked for before init, sent once the map exists.
    private readonly Dictionary<string, Func<Task>> _pendingGeoJson = [];

    /// <summary>
    /// (0, 0) until init copies Center, so GetCenter returns (0, 0) before the map exists.
    /// </summary>
    private RennedexLatLng _currentCenter = new(0, 0);

    #endregion

    #region Localization Helper

    /// <summary>
    /// Tries the culture state, then the app state, then the fallback, and moves on whenever a
    /// source is null or returns null. With no cascading values, L("k", "Zoom") yields "Zoom".
    /// </summary>
    private string L(string key, string fallback)
        => CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

    #endregion

    #region Lifecycle

    /// <summary>
    /// InvokeAsync runs the re-render on the component's dispatcher, whichever thread raises the
    /// event.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    protected override void OnInitialized()
    {
        // Matched by the unsubscribe in DisposeAsync.
        if (RennedexAppState is not null)
            RennedexAppState.CultureChanged += OnCultureChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Init runs once, after the first render, when interop calls can reach the rendered page.
        // Later renders never re-run it.
        if (firstRender)
            await InitializeMap();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Hot-swap the tile provider when the Parameter is rebound.
        if (_jsInitialized && _prevTileProvider is not null && !ReferenceEquals(TileProvider, _prevTileProvider))
        {
            // Records the new provider first, so a later parameter set that passes the same
            // instance sends nothing.
            _prevTileProvider = TileProvider;
            // Sends the same three tile fields that init sends, so the script gets the provider in
            // one shape.
            await _jsModule!.InvokeVoidAsync("setTileProvider",
                _containerId,
                new
                {
                    urlTemplate = TileProvider.UrlTemplate,
                    subdomains = TileProvider.Subdomains,
                    tileSize = TileProvider.TileSize
                });
        }
    }

    private async Task InitializeMap()
    {
        try
        {
            // Loads the module from the package's static web assets path.
            _jsModule ??= await JSRuntime.InvokeAsync<IJSObjectReference>("import",
                "./_content/Rennedex.PowerTools.Blazor/js/rennedexMap.js");

            _dotNetRef ??= DotNetObjectReference.Create(this);

            // Markers added before init are only in the list, so they travel inside the init
            // payload instead of through separate addMarker calls.
            var initialMarkers = _markers.Select(m => BuildMarkerData(m)).ToArray();

            await _jsModule.InvokeVoidAsync("init",
                _containerId,
                _dotNetRef,
                new
                {
                    center = new { lat = Center.Lat, lng = Center.Lng },
                    zoom = Zoom,
                    minZoom = MinZoom,
                    maxZoom = MaxZoom,
                    tileProvider = new
                    {
                        urlTemplate = TileProvider.UrlTemplate,
                        subdomains = TileProvider.Subdomains,
                        tileSize = TileProvider.TileSize
                    },
                    dragging = Dragging,
                    scrollWheelZoom = ScrollWheelZoom,
                    doubleClickZoom = DoubleClickZoom,
                    markers = initialMarkers
                });

            // Set only after init returns; an exception in init leaves it false, so every gated
            // method keeps skipping or queuing.
            _jsInitialized = true;
            _currentCenter = Center;
            _currentZoom = Zoom;
            // Starts the tracking that OnParametersSetAsync needs to detect a provider swap.
            _prevTileProvider = TileProvider;

            // Push any shapes that were added before JS was ready.
            foreach (var shape in _shapes)
                await PushShapeToJs(shape);
            // Iterates a copy because the dictionary could change while a load is awaited, for
            // example through RemoveGeoJson. Each load now sees _jsInitialized as true and sends
            // straight to the script.
            foreach (var load in _pendingGeoJson.Values.ToList())
                await load();
            // Cleared after replay; later loads no longer queue because init is done.
            _pendingGeoJson.Clear();

            // Initialize plugins.
            foreach (var plugin in _plugins)
                await plugin.OnMapInitialized();
        }
        catch (InvalidOperationException) { }
        // A script that fails to load or start leaves the map blank instead of ending the circuit.
        catch (JSException) { }
    }

    #endregion

    #region JS Interop Callbacks

    /// <summary>
    /// Ignored when no handler is bound.
    /// </summary>
    [JSInvokable]
    public async Task OnMapClick(double lat, double lng)
    {
        if (OnClick.HasDelegate)
        {
            await OnClick.InvokeAsync(new RennedexMapClickEventArgs
            {
                LatLng = new RennedexLatLng(lat, lng)
            });
        }
    }

    [JSInvokable]
    public async Task OnViewChanged(double centerLat, double centerLng, int zoom,
        double swLat, double swLng, double neLat, double neLng)
    {
        // Builds the bounds from the south-west and north-east corners in the order the script
        // passes them.
        var newCenter = new RennedexLatLng(centerLat, centerLng);
        var newBounds = new RennedexLatLngBounds(
            new RennedexLatLng(swLat, swLng),
            new RennedexLatLng(neLat, neLng));

        // Both checks compare against the cached values before they are overwritten below; the
        // center uses the type's != operator.
        var zoomChanged = zoom != _currentZoom;
        var centerChanged = newCenter != _currentCenter;

        _currentCenter = newCenter;
        _currentZoom = zoom;
        _currentBounds = newBounds;

        // Handlers run in order zoom, center, bounds, each awaited before the next.
        if (zoomChanged && OnZoomChanged.HasDelegate)
            await OnZoomChanged.InvokeAsync(zoom);

        if (centerChanged && OnCenterChanged.HasDelegate)
            await OnCenterChanged.InvokeAsync(newCenter);

        if (OnBoundsChanged.HasDelegate)
            await OnBoundsChanged.InvokeAsync(newBounds);
    }

    [JSInvokable]
    public async Task OnMarkerClick(string markerId)
    {
        // Linear search by MarkerId. A callback for an unknown id does nothing.
        var marker = _markers.FirstOrDefault(m => m.MarkerId == markerId);
        if (marker?.OnClick.HasDelegate == true)
        {
            // Passes the marker's Position property, not the drag position.
            await marker.OnClick.InvokeAsync(marker.Position);
        }
    }

    [JSInvokable]
    public async Task OnMarkerDragEnd(string markerId, double lat, double lng)
    {
        // Unknown ids are ignored, so no events fire for them.
        var marker = _markers.FirstOrDefault(m => m.MarkerId == markerId);
        if (marker is not null)
        {
            var newPos = new RennedexLatLng(lat, lng);

            // Update in-memory position only — do NOT set the tracked Parameter.
            marker.SetDragPosition(newPos);

            // PositionChanged runs before OnMarkerReleased, both with the same coordinates.
            if (marker.PositionChanged.HasDelegate)
                await marker.PositionChanged.InvokeAsync(newPos);

            if (marker.OnMarkerReleased.HasDelegate)
                await marker.OnMarkerReleased.InvokeAsync(newPos);
        }
    }

    [JSInvokable]
    public async Task OnGeoJsonClick(string layerId, string? featureId, double lat, double lng, string? propertiesJson)
    {
        if (OnGeoJsonFeatureClick.HasDelegate)
        {
            // props stays null when the JSON is empty or cannot be parsed. The empty catch lets
            // the event still fire, with null Properties. Parsed values arrive as JsonElement,
            // because System.Text.Json reads object-typed values that way.
            Dictionary<string, object?>? props = null;
            if (!string.IsNullOrEmpty(propertiesJson))
            {
                try
                {
                    props = JsonSerializer.Deserialize<Dictionary<string, object?>>(propertiesJson);
                }
                catch { }
            }

            await OnGeoJsonFeatureClick.InvokeAsync(new RennedexGeoJsonFeatureClickEventArgs
            {
                LayerId = layerId,
                FeatureId = featureId,
                LatLng = new RennedexLatLng(lat, lng),
                Properties = props
            });
        }
    }

    // Exposed for plugins that implement IRennedexMapViewChangeListener.
    [JSInvokable]
    public void OnViewChangedForPlugins()
    {
        // Called synchronously; plugins that do not implement the listener interface are skipped.
        foreach (var plugin in _plugins)
        {
            if (plugin is IRennedexMapViewChangeListener listener)
                listener.OnViewChanged();
        }
    }

    #endregion

    #region Public API

    /// <summary>Adds a marker to the map.</summary>
    internal void AddMarker(RennedexMapMarker marker)
    {
        // Prevent duplicates
        if (_markers.Any(m => m.MarkerId == marker.MarkerId)) return;

        // After init the addMarker call is discarded rather than awaited, so its failures are not
        // seen here.
        _markers.Add(marker);
        if (_jsInitialized)
        {
            _ = _jsModule!.InvokeVoidAsync("addMarker",
                _containerId,
                BuildMarkerData(marker));
        }
    }

    /// <summary>Removes a marker from the map.</summary>
    internal void RemoveMarker(RennedexMapMarker marker)
    {
        // Removes by reference from the list but by MarkerId in the script.
        _markers.Remove(marker);
        if (_jsInitialized)
        {
            _ = _jsModule!.InvokeVoidAsync("removeMarker",
                _containerId, marker.MarkerId);
        }
    }

    /// <summary>Updates an existing marker.</summary>
    internal void UpdateMarker(RennedexMapMarker marker)
    {
        // Before init nothing is sent. The init payload reads each marker's current values when it
        // is built.
        if (!_jsInitialized) return;

        _ = _jsModule!.InvokeVoidAsync("updateMarker",
            _containerId,
            marker.MarkerId,
            BuildMarkerData(marker));
    }

    #endregion

    #region Internal accessors for plugin components

    internal string MapContainerId => _containerId;
    internal IJSObjectReference? MapJsModule => _jsModule;
    internal DotNetObjectReference<RennedexMap>? MapDotNetRef => _dotNetRef;
    /// <summary>Whether the JS map has been initialized.</summary>
    internal bool IsMapInitialized => _jsInitialized;

    /// <summary>
    /// A second plugin with the same PluginId is ignored. Before init, InitializeMap starts
    /// registered plugins; after init, the plugin is started here without awaiting.
    /// </summary>
    internal void RegisterPlugin(IRennedexMapPlugin plugin)
    {
        if (_plugins.Any(p => p.PluginId == plugin.PluginId)) return;
        _plugins.Add(plugin);
        // If the map is already initialized, immediately start the plugin.
        if (_jsInitialized)
            _ = plugin.OnMapInitialized();
    }

    internal void UnregisterPlugin(IRennedexMapPlugin plugin)
    {
        // Only drops the plugin from the list; no script call is made.
        _plugins.Remove(plugin);
    }

    /// <summary>
    /// Registration order is start order in InitializeMap.
    /// </summary>
    private readonly List<IRennedexMapPlugin> _plugins = [];

    /// <summary>
    /// Sends EffectivePosition rather than Position. Child content is reported only as the
    /// hasChildContent flag; the content itself is not sent.
    /// </summary>
    private static object BuildMarkerData(RennedexMapMarker m) => new
    {
        id = m.MarkerId,
        lat = m.EffectivePosition.Lat,
        lng = m.EffectivePosition.Lng,
        title = m.Title,
        draggable = m.Draggable,
        iconUrl = m.IconUrl,
        iconSize = m.IconSize,
        iconCssClass = m.IconCssClass,
        iconColor = m.IconColor,
        iconFontSize = m.IconFontSize,
        popupHtml = m.PopupHtml,
        hasChildContent = m.ChildContent != null,
        popupBackgroundColor = m.PopupBackgroundColor,
        popupBorderColor = m.PopupBorderColor,
        popupBorderRadius = m.PopupBorderRadius,
        popupBorderWidth = m.PopupBorderWidth,
        popupMaxWidth = m.PopupMaxWidth
    };

    #endregion

    #region Shape API

    /// <summary>Adds a shape overlay (polyline, polygon, or circle) to the map.</summary>
    public async Task AddShape(RennedexMapShape shape)
    {
        // Added even before init so InitializeMap can replay it. Duplicate Ids are not checked.
        _shapes.Add(shape);
        if (_jsInitialized)
            await PushShapeToJs(shape);
    }

    /// <summary>Removes a previously added shape by its Id.</summary>
    public async Task RemoveShape(string shapeId)
    {
        // RemoveAll drops every stored shape with that Id, not just the first.
        _shapes.RemoveAll(s => s.Id == shapeId);
        if (_jsInitialized)
        {
            await _jsModule!.InvokeVoidAsync("removeShape", _containerId, shapeId);
        }
    }

    private async Task PushShapeToJs(RennedexMapShape shape)
    {
        // Chosen by runtime type. Polylines carry no fill fields, and circles send center and
        // radius instead of points. In each branch only Hover maps to "hover"; every other mode
        // maps to "always".
        object data = shape switch
        {
            RennedexMapPolyline pl => new
            {
                id = pl.Id,
                type = pl.ShapeType,
                points = pl.Points.Select(p => new { lat = p.Lat, lng = p.Lng }).ToArray(),
                strokeColor = pl.StrokeColor,
                strokeWeight = pl.StrokeWeight,
                strokeOpacity = pl.StrokeOpacity,
                dashArray = pl.DashArray,
                opacity = pl.Opacity,
                showBorder = pl.ShowBorder,
                label = pl.Label,
                labelHtml = pl.LabelHtml,
                labelShowMode = pl.LabelShowMode == RennedexMapLabelShowMode.Hover ? "hover" : "always"
            },
            RennedexMapPolygon pg => new
            {
                id = pg.Id,
                type = pg.ShapeType,
                points = pg.Points.Select(p => new { lat = p.Lat, lng = p.Lng }).ToArray(),
                strokeColor = pg.StrokeColor,
                strokeWeight = pg.StrokeWeight,
                strokeOpacity = pg.StrokeOpacity,
                dashArray = pg.DashArray,
                fillColor = pg.FillColor,
                fillOpacity = pg.FillOpacity,
                opacity = pg.Opacity,
                showBorder = pg.ShowBorder,
                label = pg.Label,
                labelHtml = pg.LabelHtml,
                labelShowMode = pg.LabelShowMode == RennedexMapLabelShowMode.Hover ? "hover" : "always"
            },
            RennedexMapCircle ci => new
            {
                id = ci.Id,
                type = ci.ShapeType,
                center = new { lat = ci.Center.Lat, lng = ci.Center.Lng },
                radius = ci.RadiusMeters,
                strokeColor = ci.StrokeColor,
                strokeWeight = ci.StrokeWeight,
                strokeOpacity = ci.StrokeOpacity,
                dashArray = ci.DashArray,
                fillColor = ci.FillColor,
                fillOpacity = ci.FillOpacity,
                opacity = ci.Opacity,
                showBorder = ci.ShowBorder,
                label = ci.Label,
                labelHtml = ci.LabelHtml,
                labelShowMode = ci.LabelShowMode == RennedexMapLabelShowMode.Hover ? "hover" : "always"
            },
            _ => throw new ArgumentException($"Unknown shape type: {shape.GetType().Name}")
        };

        // Called only after init, either from AddShape or from the replay loop.
        await _jsModule!.InvokeVoidAsync("addShape", _containerId, data);
    }

    /// <summary>Loads GeoJSON data into the map.</summary>
    public async Task LoadGeoJson(string geoJson, RennedexGeoJsonOptions? options = null)
    {
        // A null options argument gets a fresh default, so its LayerId comes from
        // RennedexGeoJsonOptions' defaults.
        options ??= new RennedexGeoJsonOptions();
        // A second load with the same LayerId replaces the stored options. Before init, the load is
        // kept and sent after init.
        _geoJsonLayers[options.LayerId] = options;
        // The closure captures geoJson and options. A second load with the same LayerId before
        // init replaces the queued one, so only the last is sent.
        if (!_jsInitialized)
            _pendingGeoJson[options.LayerId] = () => LoadGeoJson(geoJson, options);

        if (_jsInitialized)
        {
            await _jsModule!.InvokeVoidAsync("loadGeoJson", _containerId, geoJson, new
            {
                layerId = options.LayerId,
                fillColor = options.FillColor,
                fillOpacity = options.FillOpacity,
                strokeColor = options.StrokeColor,
                strokeWeight = options.StrokeWeight,
                strokeOpacity = options.StrokeOpacity,
                opacity = options.Opacity,
                showBorder = options.ShowBorder,
                labelProperty = options.LabelProperty,
                labelShowMode = options.LabelShowMode == RennedexMapLabelShowMode.Hover ? "hover" : "always",
                fitBounds = options.FitBounds
            });
        }
    }

    /// <summary>Loads GeoJSON from a URL into the map.</summary>
    public async Task LoadGeoJsonFromUrl(string url, RennedexGeoJsonOptions? options = null)
    {
        // Same queuing as LoadGeoJson, except the replayed call fetches from the URL in the
        // script.
        options ??= new RennedexGeoJsonOptions();
        _geoJsonLayers[options.LayerId] = options;
        if (!_jsInitialized)
            _pendingGeoJson[options.LayerId] = () => LoadGeoJsonFromUrl(url, options);

        if (_jsInitialized)
        {
            await _jsModule!.InvokeVoidAsync("loadGeoJsonFromUrl", _containerId, url, new
            {
                layerId = options.LayerId,
                fillColor = options.FillColor,
                fillOpacity = options.FillOpacity,
                strokeColor = options.StrokeColor,
                strokeWeight = options.StrokeWeight,
                strokeOpacity = options.StrokeOpacity,
                opacity = options.Opacity,
                showBorder = options.ShowBorder,
                labelProperty = options.LabelProperty,
                labelShowMode = options.LabelShowMode == RennedexMapLabelShowMode.Hover ? "hover" : "always",
                fitBounds = options.FitBounds
            });
        }
    }

    /// <summary>Removes a GeoJSON layer from the map.</summary>
    public async Task RemoveGeoJson(string layerId)
    {
        _geoJsonLayers.Remove(layerId);
        // Also drops the queued load, so a layer removed before init is never sent.
        _pendingGeoJson.Remove(layerId);
        if (_jsInitialized)
        {
            await _jsModule!.InvokeVoidAsync("removeGeoJsonLayer", _containerId, layerId);
        }
    }

    #endregion

    #region Map Control API

    /// <summary>Sets the map view to the specified center and zoom level.</summary>
    public async Task SetView(RennedexLatLng center, int zoom)
    {
        // Before init the view methods return without effect and are not queued.
        if (!_jsInitialized) return;
        await _jsModule!.InvokeVoidAsync("setView", _containerId, center.Lat, center.Lng, zoom);
    }

    /// <summary>Pans the map to the specified position without changing zoom.</summary>
    public async Task PanTo(RennedexLatLng center)
    {
        if (!_jsInitialized) return;
        await _jsModule!.InvokeVoidAsync("panTo", _containerId, center.Lat, center.Lng);
    }

    /// <summary>Zooms in by the specified number of levels.</summary>
    public async Task ZoomIn(int delta = 1)
    {
        if (!_jsInitialized) return;
        // With _currentZoom at 13, ZoomIn(2) requests 15. There is no clamp to MaxZoom here, and
        // _currentZoom changes only when OnViewChanged reports back, so two quick calls both start
        // from 13.
        await _jsModule!.InvokeVoidAsync("setZoom", _containerId, _currentZoom + delta);
    }

    /// <summary>Zooms out by the specified number of levels.</summary>
    public async Task ZoomOut(int delta = 1)
    {
        if (!_jsInitialized) return;
        // Mirrors ZoomIn: with _currentZoom at 13, ZoomOut(3) requests 10.
        await _jsModule!.InvokeVoidAsync("setZoom", _containerId, _currentZoom - delta);
    }

    /// <summary>Fits the map view to the specified bounds.</summary>
    public async Task FitBounds(RennedexLatLngBounds bounds)
    {
        if (!_jsInitialized) return;
        // Sends four numbers, south-west latitude and longitude, then north-east.
        await _jsModule!.InvokeVoidAsync("fitBounds", _containerId,
            bounds.SouthWest.Lat, bounds.SouthWest.Lng,
            bounds.NorthEast.Lat, bounds.NorthEast.Lng);
    }

    /// <summary>Invalidates the map size (useful after resize).</summary>
    public async Task InvalidateSize()
    {
        if (!_jsInitialized) return;
        await _jsModule!.InvokeVoidAsync("invalidateSize", _containerId);
    }

    /// <summary>Gets the current map center.</summary>
    public RennedexLatLng GetCenter() => _currentCenter;

    /// <summary>Gets the current zoom level.</summary>
    public int GetZoom() => _currentZoom;

    /// <summary>Gets the current map bounds.</summary>
    public RennedexLatLngBounds? GetBounds() => _currentBounds;

    #endregion

    #region Disposal

    /// <summary>
    /// Unsubscribes first, then asks the script to dispose the map, then releases the module and
    /// finally the .NET reference.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (RennedexAppState is not null)
            RennedexAppState.CultureChanged -= OnCultureChanged;

        if (_jsModule is not null)
        {
            try
            {
                // If this call throws, the empty catch also skips the module's DisposeAsync below.
                await _jsModule.InvokeVoidAsync("dispose", _containerId);
                await _jsModule.DisposeAsync();
            }
            catch { }
        }
        // Runs even when script disposal failed, so the script can no longer call back into this
        // instance.
        _dotNetRef?.Dispose();
    }

    #endregion
}
