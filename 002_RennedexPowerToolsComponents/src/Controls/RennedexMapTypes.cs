namespace Rennedex.PowerTools.Components.Controls;

/// <summary>A geographic position in degrees; equal values are equal positions.</summary>
public readonly record struct RennedexLatLng(double Lat, double Lng);

public record RennedexLatLngBounds(RennedexLatLng SouthWest, RennedexLatLng NorthEast)
{
    public double South => SouthWest.Lat;
    public double West => SouthWest.Lng;
    public double North => NorthEast.Lat;
    public double East => NorthEast.Lng;
}

/// <summary>Where map tiles come from: a URL template with {s}, {z}, {x} and {y}.</summary>
public class RennedexTileProvider
{
    public string UrlTemplate { get; set; } = "";
    public string[] Subdomains { get; set; } = [];
    public int TileSize { get; set; } = 256;
    /// <summary>Attribution shown in the corner of the map, as HTML.</summary>
    public string Attribution { get; set; } = "";
    public int MinZoom { get; set; }
    public int MaxZoom { get; set; } = 19;

    /// <summary>The public OpenStreetMap tile servers. Hosts that run offline pass their own provider.</summary>
    public static RennedexTileProvider OpenStreetMap => new()
    {
        UrlTemplate = "https://{s}.tile.openstreetmap.org/{z}/{x}/{y}.png",
        Subdomains = ["a", "b", "c"],
        Attribution = "&copy; <a href=\"https://www.openstreetmap.org/copyright\">OpenStreetMap</a> contributors",
        MaxZoom = 19
    };
}

public enum RennedexMapLabelShowMode { Always, Hover }

/// <summary>An overlay drawn on the map; ShapeType tells the script which kind.</summary>
public abstract class RennedexMapShape
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public abstract string ShapeType { get; }
    public string StrokeColor { get; set; } = "#3388ff";
    public double StrokeWeight { get; set; } = 3;
    public double StrokeOpacity { get; set; } = 1;
    public string? DashArray { get; set; }
    public double Opacity { get; set; } = 1;
    public bool ShowBorder { get; set; } = true;
    public string? Label { get; set; }
    public string? LabelHtml { get; set; }
    public RennedexMapLabelShowMode LabelShowMode { get; set; }
}

public class RennedexMapPolyline : RennedexMapShape
{
    public override string ShapeType => "polyline";
    public List<RennedexLatLng> Points { get; set; } = [];
}

public class RennedexMapPolygon : RennedexMapShape
{
    public override string ShapeType => "polygon";
    public List<RennedexLatLng> Points { get; set; } = [];
    public string FillColor { get; set; } = "#3388ff";
    public double FillOpacity { get; set; } = 0.2;
}

public class RennedexMapCircle : RennedexMapShape
{
    public override string ShapeType => "circle";
    public RennedexLatLng Center { get; set; }
    public double RadiusMeters { get; set; } = 100;
    public string FillColor { get; set; } = "#3388ff";
    public double FillOpacity { get; set; } = 0.2;
}

public class RennedexGeoJsonOptions
{
    public string LayerId { get; set; } = "geojson";
    public string FillColor { get; set; } = "#3388ff";
    public double FillOpacity { get; set; } = 0.2;
    public string StrokeColor { get; set; } = "#3388ff";
    public double StrokeWeight { get; set; } = 2;
    public double StrokeOpacity { get; set; } = 1;
    public double Opacity { get; set; } = 1;
    public bool ShowBorder { get; set; } = true;
    /// <summary>The feature property whose value labels each feature.</summary>
    public string? LabelProperty { get; set; }
    public RennedexMapLabelShowMode LabelShowMode { get; set; }
    public bool FitBounds { get; set; }
}

public class RennedexMapClickEventArgs
{
    public RennedexLatLng LatLng { get; set; }
}

public class RennedexGeoJsonFeatureClickEventArgs
{
    public string LayerId { get; set; } = "";
    public string? FeatureId { get; set; }
    public RennedexLatLng LatLng { get; set; }
    public Dictionary<string, object?>? Properties { get; set; }
}

/// <summary>A component that works on a parent RennedexMap and starts once the map is up.</summary>
public interface IRennedexMapPlugin
{
    string PluginId { get; }
    Task OnMapInitialized();
}

/// <summary>A plugin told about every pan and zoom of its map.</summary>
public interface IRennedexMapViewChangeListener
{
    void OnViewChanged();
}

public enum RennedexDatapointShape { Circle, Square, Triangle }

public enum RennedexBarGraphPosition { TopLeft, TopRight, BottomLeft, BottomRight }

public enum RennedexBarGraphOrientation { Vertical, Horizontal }

public enum RennedexBarGraphResolution { Year, Month, Week, Day, Hour }

/// <summary>The period a bar-graph click narrowed the timeline to; null ends show the whole track.</summary>
public class RennedexBarGraphFilterEventArgs
{
    public DateTime? Start { get; set; }
    public DateTime? End { get; set; }
    public RennedexBarGraphResolution Resolution { get; set; }
}

/// <summary>A rectangle of map tiles stored for offline use.</summary>
public record RennedexOfflineArea(
    string Id,
    string Name,
    string ProviderUrl,
    RennedexLatLngBounds Bounds,
    int MinZoom,
    int MaxZoom,
    int TileCount,
    long BytesStored,
    DateTime CreatedAt,
    bool DownloadComplete);

public record RennedexOfflineDownloadProgress(string AreaId, int Downloaded, int Total, bool Complete, string? Error);
