using System.Text.Json;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Components.Controls;

namespace Rennedex.PowerTools.Tests.Controls;

public class MapTests : BunitContext
{
    /// <summary>
    /// Every script module is loaded from this folder, so the module paths must match what the
    /// components import.
    /// </summary>
    private const string Js = "./_content/Rennedex.PowerTools.Blazor/js/";
    private readonly BunitJSModuleInterop _map;

    public MapTests()
    {
        // Loose mode lets JS calls that no test plans return defaults instead of failing the
        // render.
        JSInterop.Mode = JSRuntimeMode.Loose;
        _map = JSInterop.SetupModule(Js + "rennedexMap.js");
    }

    private static readonly RennedexTileProvider Tiles = new() { UrlTemplate = "http://localhost/{z}/{x}/{y}.png", MaxZoom = 19 };

    private static JsonElement Json(object? payload) => JsonSerializer.SerializeToElement(payload, JsonSerializerOptions.Web);

    /// <summary>
    /// Only the latest call to the identifier is read. Several tests skip its first argument, so
    /// the values they check start at index 1.
    /// </summary>
    private static object?[] Args(BunitJSModuleInterop module, string identifier) => module.Invocations[identifier].Last().Arguments.ToArray();

    /// <summary>Plans a result of one of a component's private payload types, given as JSON (the editor and terminal tests use it too).</summary>
    internal static void Returns(BunitJSModuleInterop module, string identifier, Type type, string json)
    {
        // The result type is a private nested type that test code cannot name, so this generic
        // Setup overload is found by reflection. Single fails if that overload's parameter list is
        // not present exactly once.
        var setup = typeof(BunitJSInteropSetupExtensions).GetMethods()
            .Single(m => m.Name == "Setup" && m.GetParameters().Select(p => p.ParameterType).SequenceEqual([typeof(BunitJSInterop), typeof(string), typeof(InvocationMatcher)]));
        // The matcher accepts every invocation, so the planned result answers all calls to the
        // identifier.
        var planned = setup.MakeGenericMethod(type).Invoke(null, [module, identifier, (InvocationMatcher)(_ => true)])!;
        // The payload is deserialized with web options, so camelCase JSON names bind to the
        // payload's properties.
        planned.GetType().GetMethod("SetResult")!.Invoke(planned, [JsonSerializer.Deserialize(json, type, JsonSerializerOptions.Web)]);
    }

    /// <summary>
    /// If the nested type is not found this returns null, and the failure only shows up where the
    /// type is used.
    /// </summary>
    private static Type Nested(string name) => typeof(RennedexMapOfflineStorage).GetNestedType(name, System.Reflection.BindingFlags.NonPublic)!;

    [Fact]
    public async Task Map_StartsWithItsMarkers_ReportsClicksZoomAndDrags_AndParsesFeatureProperties()
    {
        var seen = new List<string>();
        RennedexGeoJsonFeatureClickEventArgs? feature = null;
        var cut = Render<RennedexMap>(p => p
            .Add(m => m.Center, new RennedexLatLng(48.85, 2.35)).Add(m => m.Zoom, 13).Add(m => m.TileProvider, Tiles)
            .Add(m => m.OnClick, e => seen.Add($"click {e.LatLng.Lat},{e.LatLng.Lng}"))
            .Add(m => m.OnZoomChanged, z => seen.Add($"zoom {z}"))
            .Add(m => m.OnGeoJsonFeatureClick, e => feature = e)
            .AddChildContent<RennedexMapMarker>(m => m.Add(x => x.MarkerId, "m1").Add(x => x.Position, new RennedexLatLng(48.86, 2.29)).Add(x => x.Draggable, true)
                .Add(x => x.PositionChanged, pos => seen.Add($"moved {pos.Lat},{pos.Lng}"))
                .Add(x => x.OnMarkerReleased, pos => seen.Add($"released {pos.Lat},{pos.Lng}"))));

        // Argument 2 of init is the options payload. It is re-serialized with web options, so its
        // property names are camelCase.
        var init = Json(Args(_map, "init")[2]);
        Assert.Equal(13, init.GetProperty("zoom").GetInt32());
        Assert.Equal(Tiles.UrlTemplate, init.GetProperty("tileProvider").GetProperty("urlTemplate").GetString());
        var marker = Assert.Single(init.GetProperty("markers").EnumerateArray());
        Assert.Equal("m1", marker.GetProperty("id").GetString());
        Assert.True(marker.GetProperty("draggable").GetBoolean());

        var map = cut.Instance;
        await cut.InvokeAsync(() => map.OnMapClick(48.1, 2.2));
        // The first view change keeps zoom 13, so only the change to 14 raises OnZoomChanged.
        await cut.InvokeAsync(() => map.OnViewChanged(48.85, 2.35, 13, 48.8, 2.3, 48.9, 2.4));
        await cut.InvokeAsync(() => map.OnViewChanged(48.85, 2.35, 14, 48.8, 2.3, 48.9, 2.4));
        // A drag end raises PositionChanged and then OnMarkerReleased, and it also moves the
        // marker's EffectivePosition.
        await cut.InvokeAsync(() => map.OnMarkerDragEnd("m1", 48.5, 2.5));
        Assert.Equal(["click 48.1,2.2", "zoom 14", "moved 48.5,2.5", "released 48.5,2.5"], seen);
        Assert.Equal(new RennedexLatLng(48.5, 2.5), cut.FindComponent<RennedexMapMarker>().Instance.EffectivePosition);

        await cut.InvokeAsync(() => map.OnGeoJsonClick("parks", "lux", 48.846, 2.337, """{"name":"Luxembourg","area":23}"""));
        Assert.Equal(("parks", "lux"), (feature!.LayerId, feature.FeatureId));
        Assert.Equal("Luxembourg", ((JsonElement)feature.Properties!["name"]!).GetString());
        // Properties JSON that cannot be parsed leaves Properties null instead of throwing. A null
        // feature id is accepted.
        await cut.InvokeAsync(() => map.OnGeoJsonClick("parks", null, 1, 2, "{broken"));
        Assert.Null(feature.Properties);
    }

    [Fact]
    public async Task Map_SendsGeoJsonAskedForBeforeInit_ShapesWithTheirLabelMode_AndViewCommands()
    {
        // Init is planned but not yet completed, so the component is still waiting on it when the
        // GeoJSON request arrives.
        var init = _map.SetupVoid("init", _ => true);
        var cut = Render<RennedexMap>(p => p.Add(m => m.TileProvider, Tiles));
        var map = cut.Instance;
        await cut.InvokeAsync(() => map.LoadGeoJsonFromUrl("geo/parks.geojson", new RennedexGeoJsonOptions { LayerId = "parks", LabelProperty = "name" }));
        Assert.Empty(_map.Invocations["loadGeoJsonFromUrl"]);
        // Completing init sends the held request. It arrives asynchronously, hence
        // WaitForAssertion.
        init.SetVoidResult();
        cut.WaitForAssertion(() => Assert.Equal("geo/parks.geojson", Args(_map, "loadGeoJsonFromUrl")[1]));
        Assert.Equal("name", Json(Args(_map, "loadGeoJsonFromUrl")[2]).GetProperty("labelProperty").GetString());

        await cut.InvokeAsync(() => map.AddShape(new RennedexMapPolyline { Id = "walk", Label = "Walk", Points = [new(1, 2), new(3, 4)] }));
        await cut.InvokeAsync(() => map.AddShape(new RennedexMapPolygon { Id = "isle", Label = "Isle", LabelShowMode = RennedexMapLabelShowMode.Hover, Points = [new(1, 1), new(1, 2), new(2, 2)] }));
        var shapes = _map.Invocations["addShape"].Select(i => Json(i.Arguments[1])).ToList();
        // A shape that sets no LabelShowMode is sent as "always".
        Assert.Equal(["always", "hover"], shapes.Select(s => s.GetProperty("labelShowMode").GetString()));
        // The isle's second point is (1, 2), so lat + lng = 3.
        Assert.Equal(3, shapes[1].GetProperty("points")[1].GetProperty("lat").GetDouble() + shapes[1].GetProperty("points")[1].GetProperty("lng").GetDouble());

        await cut.InvokeAsync(() => map.SetView(new RennedexLatLng(48.86, 2.34), 15));
        await cut.InvokeAsync(() => map.FitBounds(new RennedexLatLngBounds(new RennedexLatLng(48.84, 2.29), new RennedexLatLng(48.875, 2.37))));
        // The zoom 15 is a boxed int, so this only passes if zoom reaches JS as an int and not as
        // a double.
        Assert.Equal([48.86, 2.34, 15], Args(_map, "setView")[1..]);
        Assert.Equal([48.84, 2.29, 48.875, 2.37], Args(_map, "fitBounds")[1..]);
    }

    [Fact]
    public async Task Map_WhoseScriptFailsToStart_StaysBlankWithoutEndingTheCircuit()
    {
        // Init throws, yet Render completes. Later view commands are dropped instead of being sent
        // to a map that never started.
        _map.SetupVoid("init", _ => true).SetException(new JSException("Leaflet failed"));
        var cut = Render<RennedexMap>(p => p.Add(m => m.TileProvider, Tiles));

        await cut.InvokeAsync(() => cut.Instance.SetView(new RennedexLatLng(1, 2), 3));
        Assert.Empty(_map.Invocations["setView"]);
    }

    public record Fix(double Lat, double Lng, DateTime Time);

    [Fact]
    public async Task Datapoints_GoToJsInDataOrder_BarsDrillFromYearToMonth_AndAnHourClickCanBeUndone()
    {
        var points = JSInterop.SetupModule(Js + "rennedexMapDatapoints.js");
        var bars = JSInterop.SetupModule(Js + "rennedexMapBarGraph.js");
        var filters = new List<string>();
        Fix? clicked = null;
        // The timestamps are deliberately out of order (2025 first), so data order and time order
        // can be told apart.
        List<Fix> track = [new(1, 1, new DateTime(2025, 6, 1, 9, 0, 0)), new(2, 2, new DateTime(2024, 5, 2, 8, 0, 0)), new(3, 3, new DateTime(2024, 7, 9, 8, 30, 0))];
        var cut = Render<RennedexMap>(p => p.Add(m => m.TileProvider, Tiles)
            .AddChildContent<RennedexMapDatapoints<Fix>>(d => d.Add(x => x.Data, track).Add(x => x.ShowBarGraph, true)
                .Add(x => x.LatSelector, f => f.Lat).Add(x => x.LngSelector, f => f.Lng).Add(x => x.TimestampSelector, f => f.Time)
                .Add(x => x.OnDatapointClick, f => clicked = f)
                .Add(x => x.OnBarGraphFilterChanged, e => filters.Add($"{e.Start:yyyy-MM-dd HH}|{e.Resolution}"))));

        // setData keeps the list's order, not the timestamp order.
        Assert.Equal([1.0, 2, 3], Json(Args(points, "setData")[1]).EnumerateArray().Select(p => p.GetProperty("lat").GetDouble()));
        string[] Labels() => Json(Args(bars, "setBars")[1]).EnumerateArray().Select(b => b.GetProperty("label").GetString()!).ToArray();
        // The bars are grouped by year and sorted: 2024, then 2025.
        cut.WaitForAssertion(() => Assert.Equal(["2024", "2025"], Labels()));
        Assert.Single(cut.FindAll(".rennedex-map-bargraph-overlay canvas"));

        var plugin = cut.FindComponent<RennedexMapDatapoints<Fix>>();
        // Index 1 maps back to the same instance as track[1].
        await cut.InvokeAsync(() => plugin.Instance.OnDatapointClicked(1));
        Assert.Same(track[1], clicked);

        // Bar 0 is 2024. It drills to months starting 2024-01-01, and the May and July readings
        // give two month bars.
        await cut.InvokeAsync(() => plugin.Instance.OnBarClicked(0));
        Assert.Equal("2024-01-01 00|Month", filters.Last());
        cut.WaitForAssertion(() => Assert.Equal(2, Labels().Length));
        // The filter is the Unix milliseconds of local midnight on 2024-01-01, because
        // DateTimeOffset applies the local offset to an unspecified DateTime.
        Assert.Equal(new DateTimeOffset(new DateTime(2024, 1, 1)).ToUnixTimeMilliseconds(), (long?)Args(points, "setTimeFilter")[1]);

        // One day of readings starts at the Hour level, which drills no further; Back clears the hour's filter.
        plugin.Render(d => d.Add(x => x.Data, [new(1, 1, new DateTime(2024, 5, 2, 8, 10, 0)), new(2, 2, new DateTime(2024, 5, 2, 9, 40, 0))]));
        cut.Find(".rennedex-map-bargraph-back").Click();
        cut.WaitForAssertion(() => Assert.Equal(["08:00", "09:00"], Labels()));
        await cut.InvokeAsync(() => plugin.Instance.OnBarClicked(1));
        Assert.Equal("2024-05-02 09|Hour", filters.Last());
        cut.Find(".rennedex-map-bargraph-back").Click();
        // Leaving the hour level reports a filter with no Start, which formats as empty. At the
        // top level the Back button disappears.
        Assert.Equal("|Hour", filters.Last());
        Assert.Empty(cut.FindAll(".rennedex-map-bargraph-back"));
    }

    [Fact]
    public async Task OfflineStorage_ListsStoredAreas_DownloadsASelectionInTheProvidersZoomRange_AndRemovesAnArea()
    {
        var offline = JSInterop.SetupModule(Js + "rennedexMapOfflineStorage.js");
        // The area list is planned as List<JsAreaData>, a private nested type, built through
        // reflection.
        Returns(offline, "loadAreas", typeof(List<>).MakeGenericType(Nested("JsAreaData")),
            """[{"id":"old","name":"Old town","providerUrl":"u","bounds":{"south":1,"west":2,"north":3,"east":4},"minZoom":12,"maxZoom":14,"tileCount":9,"bytesStored":2048,"createdAt":0,"downloadComplete":true}]""");
        Returns(offline, "calculateTileInfo", Nested("TileInfo"), """{"count":12,"estimatedBytes":180000}""");
        Returns(offline, "startDownload", Nested("DownloadResult"), """{"downloaded":12,"bytesStored":34567,"complete":true}""");
        var events = new List<string>();
        var cut = Render<RennedexMap>(p => p.Add(m => m.TileProvider, Tiles)
            .AddChildContent<RennedexMapOfflineStorage>(o => o.Add(x => x.ZoomRangeOffset, 2)
                .Add(x => x.OnAreaSaved, a => events.Add($"saved {a.Name} {a.MinZoom}-{a.MaxZoom} {a.BytesStored} {a.DownloadComplete}"))
                .Add(x => x.OnAreaRemoved, a => events.Add($"removed {a.Name}"))
                .Add(x => x.OnDownloadProgress, d => events.Add($"progress {d.Downloaded}/{d.Total}"))));
        // Each stored area is drawn on the map as a shape with id "offline-area-" followed by the
        // area id.
        Assert.Equal("offline-area-old", Json(Args(_map, "addShape")[1]).GetProperty("id").GetString());
        var storage = cut.FindComponent<RennedexMapOfflineStorage>();

        cut.Find(".rennedex-offline-panel-toggle").Click();
        Assert.Equal("Old town", cut.Find(".rennedex-offline-area-name").TextContent);
        cut.Find(".rennedex-offline-btn-primary").Click();
        Assert.Single(offline.Invocations["enterSelectionMode"]);
        // The selection reports zoom 18. With an offset of 2 this gives 16..20, and the top is
        // capped at the provider's MaxZoom of 19.
        await cut.InvokeAsync(() => storage.Instance.OnSelectionCompleteJs(48.85, 2.33, 48.86, 2.35, 18, 10, 10, 200, 100));
        Assert.Equal([16, 19], Args(offline, "calculateTileInfo")[1..]);
        cut.Find(".rennedex-offline-input").Change("Louvre");
        cut.Find(".rennedex-offline-btn-confirm").Click();
        await cut.InvokeAsync(() => storage.Instance.OnDownloadProgressJs("x", 5, 12, false, null));

        var download = Args(offline, "startDownload");
        Assert.Equal([16, 19], download[3..]);
        // The download and the saved metadata share one generated area id.
        Assert.Equal(Json(Args(offline, "saveAreaMetadata")[0]).GetProperty("id").GetString(), download[1]);
        // The saved event carries the bytes the download stored (34567), not the estimate
        // (180000), and it fires before the later progress report.
        Assert.Equal(["saved Louvre 16-19 34567 True", "progress 5/12"], events);

        cut.Find(".rennedex-offline-delete-btn").Click();
        // Removal needs a second click on the danger button. It then deletes the stored area and
        // its shape on the map.
        cut.Find(".rennedex-offline-btn-danger").Click();
        Assert.Equal("old", Args(offline, "removeArea")[0]);
        Assert.Equal("offline-area-old", Args(_map, "removeShape")[1]);
        Assert.Equal("removed Old town", events.Last());
    }
}
