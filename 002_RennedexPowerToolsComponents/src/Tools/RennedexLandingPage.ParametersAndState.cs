/*
 * Declares the landing page editor component's parameters and its private working state. These
 * fields have no logic of their own and are shared by the other parts of the partial class.
 * Element IDs are generated once per instance from fresh GUIDs, so two editors on one page get
 * different DOM IDs. `LandingPageTab` holds per-document copies of the document, undo stack, props
 * tab, content theme and expanded sections, matching fields that the component also keeps
 * directly.
 */
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
{
    /// <summary>
    /// These are Blazor parameters set by the parent markup. When the parent leaves one unset, the
    /// initializer value applies, such as full width, 80vh height and Edit mode.
    /// </summary>
    [Parameter] public string Width { get; set; } = "100%";
    [Parameter] public string Height { get; set; } = "80vh";
    [Parameter] public string CssClass { get; set; } = "";
    [Parameter] public LandingPageMode Mode { get; set; } = LandingPageMode.Edit;
    [Parameter] public bool EnableExport { get; set; } = true;
    [Parameter] public bool EnableSave { get; set; } = true;
    [Parameter] public bool EnableTemplateSelector { get; set; } = true;
    [Parameter] public string ContentTheme { get; set; } = "Light";

    /// <summary>
    /// The `N` format writes the GUID as 32 hex digits with no hyphens. That keeps the ID a plain
    /// token that is unique to this component instance.
    /// </summary>
    private readonly string _editorId = $"rennedex-lp-{Guid.NewGuid():N}";
    private LandingPageDocument _doc = new();
    private List<LandingPageTemplate> _templates = new();

    private string _propsTab = "components";
    private string _activeContentTheme = "Light";
    private string _contentThemeCss = "";
    private readonly HashSet<string> _expandedSections = new();
    private readonly HashSet<string> _expandedGrids = new();
    private readonly HashSet<string> _expandedGridCells = new();
    /// <summary>
    /// These three property groups start expanded. The other expansion sets start empty, so their
    /// items start collapsed.
    /// </summary>
    private readonly HashSet<string> _expandedPropsGroups = new() { "content", "section", "style" };

    private LandingPageUndoRedoStack _undoRedo = new();

    private string _pickedCssSelector = "";
    private string _sidebarTab = "properties";

    private HashSet<string> _expandedCards = new();
    private string _deviceMode = "responsive";
    private string _htmlEditorMode = "selected";
    private string _htmlEditorContent = "";
    private string _cssEditorContent = "";
    private string _elementSelector = "";
    private string _inlineEditFontSize = "16";
    private double _fontSizeSliderValue = 16;
    private double _buttonFontSizeSliderValue = 16;
    private double _textWidthSliderValue = 100;
    private bool _generalSettingsExpanded = true;

    private List<string> _cloneTemplateChoices = new();

    /// <summary>
    /// Each JS editor textarea and its highlight overlay get their own GUID-based ID. This keeps
    /// the top and bottom editors of one instance distinct from each other and from other
    /// instances.
    /// </summary>
    private readonly string _jsTopTextareaId = $"rennedex-lp-jstop-{Guid.NewGuid():N}";
    private readonly string _jsTopHighlightId = $"rennedex-lp-jstoph-{Guid.NewGuid():N}";
    private readonly string _jsBottomTextareaId = $"rennedex-lp-jsbot-{Guid.NewGuid():N}";
    private readonly string _jsBottomHighlightId = $"rennedex-lp-jsboth-{Guid.NewGuid():N}";
    /// <summary>
    /// Both dirty flags start true, which marks each highlight as not yet matching its textarea.
    /// </summary>
    private bool _jsTopHighlightDirty = true;
    private bool _jsBottomHighlightDirty = true;

    private string _jsEditorNewScriptUrl = "";
    private string _carouselNewImageUrl = "";
    /// <summary>
    /// These two dictionaries are keyed by string and hold a current index and a play flag for each
    /// key. A key that is absent has no entry at all, so it does not mean 0 or false.
    /// </summary>
    private readonly Dictionary<string, int> _carouselIndex = new();
    private readonly Dictionary<string, bool> _carouselPlayState = new();

    private string _demoFileOpsMessage = "";

    private LandingPageProject _project = new();
    private List<LandingPageTab> _tabs = new();

    /// <summary>
    /// Bundles one document with its own undo stack, selection and panel state, so each open tab
    /// carries a separate editing context.
    /// </summary>
    private sealed class LandingPageTab
    {
        /// <summary>
        /// `Id` is get-only and set once at construction, so a tab's identity stays fixed even when
        /// its `Document` is replaced.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public LandingPageDocument Document { get; set; } = new();
        public LandingPageUndoRedoStack UndoRedo { get; set; } = new();
        public string? SelectedSectionId { get; set; }
        public string? SelectedComponentId { get; set; }
        public string PropsTab { get; set; } = "components";
        public string ActiveContentTheme { get; set; } = "Light";
        public string ContentThemeCss { get; set; } = "";
        public bool LeftPanelCollapsed { get; set; }
        public bool ShowHistory { get; set; }
        public HashSet<string> ExpandedSections { get; set; } = new();
        public LpChangeFieldValueCommand? PendingFieldCommand { get; set; }
    }

    private sealed record CloneTemplateCatalogEntry(string Id, string Name, string Description, List<string> SectionLabels);

    /// <summary>
    /// Both members are nullable, so a fetch result may lack bytes or a MIME type.
    /// </summary>
    private sealed class FetchedImage
    {
        public byte[]? Bytes { get; set; }
        public string? Mime { get; set; }
    }

    private sealed class ImageDimensions
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    private string _renameDraft = "";
    private string _cloneUrl = "";
    private readonly Dictionary<string, string> _cloneSelectedAnswers = new();
    private string _cloneChosenTemplateId = "";

    private string _iconPickerFilter = "";

    /// <summary>
    /// Each background setting has a current value and an `_bgOriginal` counterpart. Their defaults
    /// match (cover, no-repeat, center), so the two start out equal.
    /// </summary>
    private string _bgImageUrl = "";
    private string _bgColor = "";
    private string _bgSize = "cover";
    private string _bgRepeat = "no-repeat";
    private string _bgPosition = "center";
    private string _bgOriginalImageUrl = "";
    private string _bgOriginalColor = "";
    private string _bgOriginalSize = "cover";
    private string _bgOriginalRepeat = "no-repeat";
    private string _bgOriginalPosition = "center";

    /// <summary>
    /// The ordinal comparer makes key lookups exact and case-sensitive. Keys differing only in case
    /// are separate entries, each with its own timestamp.
    /// </summary>
    private readonly Dictionary<string, DateTime> _carouselWheelGuard = new(StringComparer.Ordinal);

    /// <summary>
    /// PNG is the preload MIME type used until this field is set to something else.
    /// </summary>
    private string _imageEditorPreloadMime = "image/png";
}
