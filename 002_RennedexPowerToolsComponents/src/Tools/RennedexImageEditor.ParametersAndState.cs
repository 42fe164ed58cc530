using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
{
    // ================================================================
    //                          PARAMETERS
    // ================================================================

    /// <summary>Preferred export MIME type.</summary>
    [Parameter] public string MimeType { get; set; } = "image/png";

    /// <summary>Editor canvas width (CSS value, e.g. "100%" or "1200px").</summary>
    [Parameter] public string Width { get; set; } = "100%";

    /// <summary>Editor canvas height (CSS value, e.g. "80vh" or "600px").</summary>
    [Parameter] public string Height { get; set; } = "80vh";

    /// <summary>Show shape and drawing tools in the toolbar.</summary>
    [Parameter] public bool EnableDrawingTools { get; set; } = true;

    /// <summary>Show the text tool in the toolbar.</summary>
    [Parameter] public bool EnableTextTool { get; set; } = true;

    /// <summary>Show the Layers panel button in the Properties sidebar.</summary>
    [Parameter] public bool EnableLayers { get; set; } = true;

    /// <summary>Show the Filters dropdown in the command bar (Brightness/Contrast, Curves, Blur, Diffuse Glow, etc.).</summary>
    [Parameter] public bool EnableImageAdjustments { get; set; } = true;

    /// <summary>Which export formats are shown in the Export flyout.</summary>
    [Parameter] public ExportFormat[] AllowedExportFormats { get; set; } = [ExportFormat.Png, ExportFormat.Jpeg, ExportFormat.WebP, ExportFormat.Svg];

    /// <summary>Show the "New Image" button in the command bar.</summary>
    [Parameter] public bool EnableNew { get; set; } = true;

    /// <summary>Show the "Import Image" button in the command bar.</summary>
    [Parameter] public bool EnableImport { get; set; } = true;

    /// <summary>Show the Export dropdown in the command bar.</summary>
    [Parameter] public bool EnableExport { get; set; } = true;

    /// <summary>Show the "Save" button in the command bar.</summary>
    [Parameter] public bool EnableSave { get; set; } = true;

    /// <summary>Show the "Load" button in the command bar.</summary>
    [Parameter] public bool EnableLoad { get; set; } = true;

    /// <summary>
    /// Restrict which tools are available. When empty (default), all tools are enabled.
    /// When specified, only listed tools are shown in the toolbar/menus and their keyboard shortcuts.
    /// Example: EnabledTools="EditorTool.Text,EditorTool.Select,EditorTool.Zoom"
    /// </summary>
    [Parameter] public EditorTool[] EnabledTools { get; set; } = [];

    // ================================================================
    //                          STATE
    // ================================================================

    EditorDocument _doc = new();
    UndoRedoStack _undoRedo = new();
    EditorTool _activeTool = EditorTool.Select;
    string _selectionMode = "move";
    /// <summary>
    /// 1.0 shows the image at 100 % scale.
    /// </summary>
    double _zoom = 1.0;
    bool _showProperties = true;
    bool _showSwatches = true;

    // ── Multi-image tabs ─────────────────────────────────────────────
    List<EditorTab> _tabs = [];
    int _tabCounter = 1;

    // Expand/contract
    int _expandContractPx = 5;
    string _expandContractMode = "expand";

    // Edge detection
    string _analysisAlgorithm = "sobel";
    int _analysisSensitivity = 50;
    float _analysisSigma = 1.4f;
    /// <summary>
    /// The low and high thresholds work as a pair. The defaults keep low (20) below high (50).
    /// </summary>
    int _analysisLowThreshold = 20;
    int _analysisHighThreshold = 50;
    int _analysisThreshold = 128;
    int _analysisLineWidth = 1;
    string _analysisColor = "#90EE90";
    string _analysisOutput = "layer";
    bool _adjAnalysisExpanded = true;

    // Image adjustments — which panels are expanded
    Dictionary<string, bool> _adjPanels = new()
    {
        ["bc"] = false,
        ["cb"] = false,
        ["sat"] = false,
        ["inv"] = false,
        ["gs"] = false,
        ["curves"] = false,
        ["levels"] = false,
        ["blur"] = false
    };
    /// <summary>
    /// These flags are separate from the _adjPanels entries. They start expanded (true), while
    /// every _adjPanels entry starts collapsed.
    /// </summary>
    bool _adjBcExpanded = true;
    bool _adjCbExpanded = true;
    bool _adjSatExpanded = true;
    string _curvesChannel = "rgb";
    /// <summary>
    /// 256 units across gives one unit for each 8-bit input level, 0 to 255.
    /// </summary>
    double _curvesSvgWidth = 256;
    double _curvesSvgHeight = 200;

    // Web component
    WebComponentType _webComponentType = WebComponentType.Input;

    // Misc
    string _imageId = "";          // single shared image for all layers
    int _gridSize = 20;
    HashSet<string> _selectedBannerPresets = new();
    string _bannerNewCategoryFilter = "All";
    string _bannerNewSearch = "";
    double _layersHeight = 180;   // resizable layers panel height (px)

    // Per-history-index thumbnail cache: historyIndex -> scaled-down PNG data URI
    Dictionary<int, string> _historyThumbnails = [];
    string _saveAsFileName = "";
    int _newWidth = 1280;
    int _newHeight = 720;
    string _newImageName = "";
    string _newBgColor = "#ffffff";
    /// <summary>
    /// Together with _resizeAnchorCol this picks one cell of a 3×3 anchor grid, and (1, 1) is the
    /// centre cell. Values outside 0 to 2 match no cell.
    /// </summary>
    int _resizeAnchorRow = 1;  // 0=top, 1=center, 2=bottom
    int _resizeAnchorCol = 1;  // 0=left, 1=center, 2=right
    string _layersPanelTab = "layers";  // "layers" | "channels"
    bool _channelR = true, _channelG = true, _channelB = true, _channelA = true;
    /// <summary>
    /// -1 means no handle is held. Anything from 0 up names the handle currently under the pointer
    /// drag.
    /// </summary>
    int _dragHandle = -1;  // which transform handle is being dragged

    // Lasso state
    List<PathPoint> _lassoPoints = [];             // active drag points
    List<PathPoint> _polyLassoPoints = [];         // committed polygon vertices

    // Magic Wand state
    int _magicWandTolerance = 32;
    bool _magicWandContiguous = true;

    // Web font tracking for fonts not in the system font list
    Dictionary<string, string> _loadedWebFonts = []; // fontName -> link element ID
    List<string> _failedFontLoads = []; // fonts that failed to load from CDN
    List<PathPoint> _currentDrawPoints = []; // active draw points for generic shape drag
    string _drawColor = "#000000";
    double _drawWidth = 3;
    string _strokeColor = "#000000";        // stroke color for shapes/lines
    string _strokeAlignment = "center";     // inside, center, outside
    string _lineBrushType = "solid";        // solid, dashed, dotted, applique, pencil-sketch, ink-stroke, watercolor, airbrush, charcoal, crayon, spray-paint, capucine, zigzag, charcoal-line, wild-curves, short-woody-branch, wiggly-lightning, watercolor-line, waves, dense-twigs, straight-branch-line, pampas-grass, lightning-line
    string _foregroundColor = "#000000";    // foreground color for brushes/fills
    string _backgroundColor = "#ffffff";    // background color
    int _brushHardness = 100;              // 0-100%, edge softness
    string _brushFalloffCurve = "linear";   // linear, ease-in, ease-out, ease-in-out, gaussian
    string _autoSelectMode = "Layer";        // General: "Layer" or "Group"
    int _newDpi = 72;                       // DPI for new images
    string _arrowStartStyle = "none";       // none, arrow, dot, serif, stripe
    string _arrowEndStyle = "arrow";        // none, arrow, dot, serif, stripe
    string _gradientType = "linear";        // linear, radial, angled, reflected, diamond
    List<EditorGuide> _guides = [];        // ruler guides
    bool _snapEnabled = true;              // snap to guides
    double _cloneOpacity = 1.0;            // clone stamp opacity (0.0-1.0)
    int _sprayRadius = 30;                 // spray can radius in pixels
    /// <summary>
    /// With the defaults a stroke places 15 dots, each 4 px across (grain radius 2), inside a
    /// circle 60 px across (radius 30).
    /// </summary>
    int _sprayDensity = 15;                // dots per stroke
    int _sprayGrainSize = 2;               // radius of each paint dot in pixels
    
    // Bezier/Pen tool state
    List<BezierNode> _penNodes = [];       // in-progress pen path nodes
    int _pathDragNodeIndex = -1;           // index of node being dragged (-1 = none)
    /// <summary>
    /// Read together with _pathDragNodeIndex: empty here while that index is -1 means neither a
    /// node nor a handle is being dragged.
    /// </summary>
    string _pathDragTarget = "";           // "node", "handleIn", "handleOut"
    
    // Calligraphy state
    double _calligraphyNibAngle = 45;      // nib angle in degrees
    double _calligraphyNibWidth = 4;       // nib width in pixels
    
    // Liquify state
    double _liquifyBrushSize = 60;         // brush radius for mesh displacement
    double _liquifyBrushStrength = 50;     // displacement intensity (0-100)
    int _liquifyMeshDensity = 10;          // grid density for mesh warp (5-30)

    // Brush Presets
    List<BrushPreset> _brushPresets =
    [
        new BrushPreset { Name = "Hard Round", Type = BrushType.HardRound, Size = 5, Hardness = 100, FalloffCurve = "linear" },
        new BrushPreset { Name = "Soft Round", Type = BrushType.SoftRound, Size = 20, Hardness = 40, FalloffCurve = "ease-in" },
        new BrushPreset { Name = "Airbrush", Type = BrushType.Airbrush, Size = 40, Hardness = 10, FalloffCurve = "ease-in" },
        new BrushPreset { Name = "Flat Hard", Type = BrushType.Flat, Size = 8, Hardness = 100, FalloffCurve = "linear" },
        new BrushPreset { Name = "Charcoal", Type = BrushType.Charcoal, Size = 12, Hardness = 60, FalloffCurve = "ease-out" },
        new BrushPreset { Name = "Fine Tip", Type = BrushType.HardRound, Size = 2, Hardness = 100, FalloffCurve = "linear" },
        new BrushPreset { Name = "Medium Soft", Type = BrushType.SoftRound, Size = 30, Hardness = 50, FalloffCurve = "linear" },
        new BrushPreset { Name = "Large Soft", Type = BrushType.SoftRound, Size = 60, Hardness = 20, FalloffCurve = "ease-in" }
    ];

    // Color Swatches
    List<ColorSwatch> _colorSwatches =
    [
        new ColorSwatch { Color = "#000000" }, new ColorSwatch { Color = "#ffffff" },
        new ColorSwatch { Color = "#ff0000" }, new ColorSwatch { Color = "#ff6600" },
        new ColorSwatch { Color = "#ffcc00" }, new ColorSwatch { Color = "#ffff00" },
        new ColorSwatch { Color = "#66ff00" }, new ColorSwatch { Color = "#00ff00" },
        new ColorSwatch { Color = "#00ff66" }, new ColorSwatch { Color = "#00ffcc" },
        new ColorSwatch { Color = "#00ccff" }, new ColorSwatch { Color = "#0066ff" },
        new ColorSwatch { Color = "#0000ff" }, new ColorSwatch { Color = "#6600ff" },
        new ColorSwatch { Color = "#cc00ff" }, new ColorSwatch { Color = "#ff00cc" },
        new ColorSwatch { Color = "#ff0066" }, new ColorSwatch { Color = "#990000" },
        new ColorSwatch { Color = "#994400" }, new ColorSwatch { Color = "#999900" },
        new ColorSwatch { Color = "#009900" }, new ColorSwatch { Color = "#009999" },
        new ColorSwatch { Color = "#000099" }, new ColorSwatch { Color = "#990099" },
        new ColorSwatch { Color = "#666666" }, new ColorSwatch { Color = "#999999" },
        new ColorSwatch { Color = "#cccccc" }, new ColorSwatch { Color = "#333333" },
        new ColorSwatch { Color = "#553300" }, new ColorSwatch { Color = "#ff9966" }
    ];


    // Saved speed multipliers for banner presets (GUID → multiplier)
    private readonly Dictionary<Guid, double> _presetSavedSpeeds = new();

    // Layer drag state
    int _dragLayerIndex = -1;    // index of layer being dragged
    /// <summary>
    /// -1 here and in _dragLayerIndex means no layer drag is under way. Both hold list positions
    /// rather than layer identities, so they stop pointing at the same layer once the layer order
    /// changes.
    /// </summary>
    int _dropTargetIndex = -1;   // index of the layer being hovered over (drop target)
    /// <summary>
    /// A set, so selecting the same layer twice leaves one entry. Like the drag fields it stores
    /// positions, which shift when layers are added, removed or moved.
    /// </summary>
    HashSet<int> _selectedLayerIndices = new();  // multi-select support
    /// <summary>
    /// -1 means no layer menu is open. Storing a single index allows at most one layer context menu
    /// at a time.
    /// </summary>
    int _layerContextMenuIndex = -1;  // which layer's context menu is open
    /// <summary>
    /// Kept apart from _layerContextMenuIndex so the mask menu and the layer menu each track their
    /// own layer. -1 means closed.
    /// </summary>
    int _maskContextMenuLayerIndex = -1;  // which layer's mask context menu is open

    /// <summary>
    /// Kept apart from _bannerNewCategoryFilter and _bannerNewSearch, so each banner preset list
    /// keeps its own category filter and search text.
    /// </summary>
    string _bannerCategoryFilter = "All";
    string _bannerPresetSearch = "";

    // Web component label lookup
    static readonly Dictionary<WebComponentType, string> _webComponentLabels = new()
    {
        [WebComponentType.Checkbox] = "Checkbox",
        [WebComponentType.Input] = "Text Input",
        [WebComponentType.Textarea] = "Textarea",
        [WebComponentType.Slider] = "Slider",
        [WebComponentType.Switch] = "Switch",
        [WebComponentType.Tab] = "Tab Bar",
        [WebComponentType.DateSelector] = "Date Selector",
        [WebComponentType.TimeSelector] = "Time Selector",
        [WebComponentType.DateRangeSelector] = "Date Range",
        [WebComponentType.Dropdown] = "Dropdown",
        [WebComponentType.DateTimeSelector] = "DateTime",
        [WebComponentType.Icon] = "Icon",
        [WebComponentType.Map] = "Map",
        [WebComponentType.ProgressBar] = "Progress Bar",
        [WebComponentType.ColorSelector] = "Color Picker",
        [WebComponentType.Upload] = "Upload",
        [WebComponentType.Image] = "Image",
        [WebComponentType.Chip] = "Chip",
    };

    // Default bg colors for new layers in shared mode
    static readonly string[] _defaultBgColors =
    [
        "rgba(100, 150, 255, 0.6)",
        "rgba(200, 80, 180, 0.5)",
        "rgba(80, 220, 200, 0.5)",
        "rgba(255, 200, 100, 0.5)",
        "rgba(100, 255, 150, 0.5)"
    ];

    // Live Text: available line thicknesses
    static readonly (string Label, double Value)[] _lineThicknesses =
    [
        ("1px", 1), ("2px", 2), ("3px", 3), ("4px", 4), ("6px", 6),
        ("8px", 8), ("10px", 10), ("14px", 14), ("20px", 20)
    ];

    // Version string for top menu and About dialog
    static readonly string _rennedexVersion = typeof(RennedexImageEditor).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    // File handle state of the current document
    private record FileStateResult(bool HasHandle, string FileName, bool HasFileSystemAccess);

    // Toolbar tool definition
    private record ToolDef(EditorTool Tool, string Name, string Icon);

    // Clipped image region with its source dimensions
    private record ClipResult(string ImageId, double X, double Y, double Width, double Height, int SourceWidth, int SourceHeight);

    // Clipboard image placement
    private record ClipboardResult(string ImageId, int X, int Y, int Width, int Height);
}
