/*
 * Wraps a Quill-based browser editor as a Blazor component. The C# side draws the toolbar, the
 * link/image/video dialogs and an optional AI side panel, and drives the editor only through JS
 * interop calls that carry a per-instance element id. The first render imports the JavaScript
 * module and initialises the editor. After that, toolbar clicks become toggleFormat/applyFormat
 * calls, and the browser reports back through OnJsContentChanged and OnJsSelectionChanged; the
 * second of these refreshes the flags that highlight active buttons. Export and import move
 * content between the editor and bytes, and a per-language dictionary keeps one HTML body per
 * language code, which switching and LLM translation read and write. Actions that need the JS
 * module do nothing until the module has loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Rennedex.PowerTools.Ai.Abstractions;
using Rennedex.PowerTools.Components.Ai;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Implements IAsyncDisposable so the JS-side editor, the module reference and the .NET object
/// reference that JS uses for callbacks can be released when the component leaves the render tree.
/// </summary>
public class RennedexRichTextEditor : ComponentBase, IAsyncDisposable
{
    #region Overrides
    /// <summary>
    /// Supplies translated labels and the CultureChanged event. This is the only culture source the
    /// component subscribes to for re-rendering.
    /// </summary>
    [CascadingParameter]
    public RennedexRootComponentBase? RennedexAppState { get; set; }

    [CascadingParameter]
    public RennedexCultureState? CultureState { get; set; }

    /// <summary>
    /// Resolves a label in three steps: CultureState first, then the app state, then the literal
    /// fallback. For example, with neither cascading value present, L("RTE_Bold", "Bold") yields
    /// "Bold". A step is skipped whenever it is null or its T call returns null.
    /// </summary>
    private string L(string key, string fallback) => CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

    /// <summary>
    /// Marshals the re-render onto the renderer's dispatcher through InvokeAsync, because the
    /// culture event is raised from outside this component's own event handling.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);
    #endregion

    #region Parameters - Basic
    [Parameter]
    public bool Enabled { get; set; } = true;

    [Parameter]
    public string? Width { get; set; } = "100%";

    [Parameter]
    public string? Height { get; set; } = "400px";

    [Parameter]
    public string? CssClass { get; set; }

    [Parameter]
    public string? Style { get; set; }

    /// <summary>
    /// InPlace drops the toolbar entirely and starts the editor with the "bubble" theme; Widget
    /// shows the toolbar and uses "snow". Both are chosen in BuildRenderTree and
    /// OnAfterRenderAsync.
    /// </summary>
    [Parameter]
    public RteMode Mode { get; set; } = RteMode.Widget;
    #endregion

    #region Parameters - Content
    [Parameter]
    public bool ReadOnly { get; set; }

    [Parameter]
    public string? Placeholder { get; set; }

    /// <summary>
    /// Read only once, as the editor's starting content when InitialContent is null. Later the
    /// browser overwrites it in OnJsContentChanged, and a new Value from the parent is not pushed
    /// into the editor.
    /// </summary>
    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    /// <summary>
    /// Takes precedence over Value when the editor is initialised. A null in both starts the editor
    /// empty.
    /// </summary>
    [Parameter]
    public string? InitialContent { get; set; }
    #endregion

    #region Parameters - Toolbar
    /// <summary>
    /// A flags value. Each toolbar block is drawn only when its bit is set, which is tested through
    /// HasGroup.
    /// </summary>
    [Parameter]
    public RteToolbarGroup EnabledToolbarGroups { get; set; } = RteToolbarGroup.Default;
    #endregion

    #region Parameters - Events
    [Parameter]
    public EventCallback<bool> FullScreenChanged { get; set; }

    [Parameter]
    public EventCallback<RteSaveResult> OnSave { get; set; }

    [Parameter]
    public EventCallback<string> OnContentChanged { get; set; }
    #endregion

    #region Parameters - Export
    /// <summary>
    /// When a handler is attached, export results go to it instead of being downloaded in the
    /// browser through downloadBlob.
    /// </summary>
    [Parameter]
    public EventCallback<RteExportResult> OnExport { get; set; }

    /// <summary>
    /// Sets the order and content of the Export dropdown. Formats outside the four known ones show
    /// their enum name, and they never match _exportFormatLookup, so picking one does nothing.
    /// </summary>
    [Parameter]
    public RteExportFormat[] AllowedExportFormats { get; set; } = [RteExportFormat.HtmlBlob, RteExportFormat.Docx];

    /// <summary>
    /// Both this flag and the Import toolbar bit are needed before the import button and its hidden
    /// file input are rendered.
    /// </summary>
    [Parameter]
    public bool EnableImport { get; set; }
    #endregion

    #region Parameters - Language
    /// <summary>
    /// Off hides the language bar completely. OneShot makes a finished translation replace the
    /// editor content. Any other mode only stores the translation under its language code.
    /// </summary>
    [Parameter]
    public RteLanguageMode LanguageMode { get; set; } = RteLanguageMode.Off;

    /// <summary>
    /// Used only in OnInitialized to pick the starting language. The component later assigns this
    /// property itself when switching, but it renders from _activeLanguageInternal.
    /// </summary>
    [Parameter]
    public string? ActiveLanguage { get; set; }

    [Parameter]
    public EventCallback<string> ActiveLanguageChanged { get; set; }

    [Parameter]
    public List<string>? AvailableLanguages { get; set; }

    /// <summary>
    /// Copied entry by entry into _languageStore during initialisation. Edits then happen on that
    /// store, and the parent receives fresh copies through LanguageContentChanged.
    /// </summary>
    [Parameter]
    public Dictionary<string, string>? LanguageContent { get; set; }

    [Parameter]
    public EventCallback<Dictionary<string, string>> LanguageContentChanged { get; set; }

    /// <summary>
    /// Supplies the key, endpoint, model and system prompt handed to the translator. While this is
    /// null, the "Translate to..." dropdown is not rendered and TranslateToLanguage returns at
    /// once.
    /// </summary>
    [Parameter]
    public RteLlmConfig? LlmConfig { get; set; }

    [Parameter]
    public EventCallback<RteTranslationProgress> OnTranslationProgress { get; set; }

    [Parameter]
    public string? ExportHubUrl { get; set; }
    #endregion

    #region Parameters - AI assistant
    /// <summary>
    /// When true, adds an "AI" button to the toolbar that opens a side panel
    /// where the user can chat with an LLM. Text responses are inserted at the
    /// editor's current cursor position.
    /// </summary>
    [Parameter]
    public bool EnableAi { get; set; }

    /// <summary>
    /// Optional system prompt injected into every AI request before the user's
    /// prompt. Use this to constrain output style ("professional", "casual", …).
    /// </summary>
    [Parameter]
    public string? AiSystemPrompt { get; set; }

    /// <summary>
    /// Optional title shown at the top of the AI side panel. Defaults to
    /// "AI assistant".
    /// </summary>
    [Parameter]
    public string? AiPanelTitle { get; set; }
    #endregion

    #region State
    /// <summary>
    /// Null until the first render's import finishes. Almost every action checks it first and
    /// quietly returns, so calls made before that moment are dropped rather than queued.
    /// </summary>
    private IJSObjectReference? _jsModule;
    /// <summary>
    /// Handed to the JS init call so the browser can invoke the [JSInvokable] methods below. It is
    /// disposed last in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<RennedexRichTextEditor>? _dotNetRef;
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, such as rennedex-rte-3f2a…, so several
    /// editors on one page get distinct element ids. Every JS call passes this id to pick its
    /// editor.
    /// </summary>
    private readonly string _editorId = $"rennedex-rte-{Guid.NewGuid():N}";
    /// <summary>
    /// Set to true before the awaits in OnAfterRenderAsync, so a render that completes while init
    /// is still pending does not start a second init.
    /// </summary>
    private bool _jsInitialized;
    /// <summary>
    /// Only adds a CSS class that fixes the container to the viewport. No JS is involved, and the
    /// parent is told through FullScreenChanged.
    /// </summary>
    private bool _isFullscreen;
    private InputFile? _importFileInput;

    // Toolbar state
    private bool _isBold, _isItalic, _isUnderline, _isStrike;
    private bool _isSubscript, _isSuperscript;
    private bool _isBlockquote, _isCodeBlock;
    private bool _isOrderedList, _isBulletList, _isCheckList;
    /// <summary>
    /// These hold dropdown display names such as "Heading 2" or "Arial", not editor format values.
    /// An empty string makes the dropdown show its placeholder.
    /// </summary>
    private string? _currentBlockFormat;
    private string? _currentFont;
    private string? _currentSize;
    private string? _currentAlign;
    /// <summary>
    /// Updated from the selection only when the selection reports a colour, so the picker keeps its
    /// last colour over plain text.
    /// </summary>
    private string? _textColor;
    private string? _bgColor;

    // Dropdown items
    private readonly List<string> _blockFormatItems =
    [
        "Heading 1", "Heading 2", "Heading 3", "Heading 4", "Heading 5", "Heading 6",
        "Normal"
    ];

    /// <summary>
    /// Every entry must also be a key in _fontFamilyMap. A name missing from the map clears the
    /// font instead of applying it.
    /// </summary>
    private readonly List<string> _fontFamilyItems =
    [
        "Serif", "Sans Serif", "Monospace",
        "Georgia", "Palatino", "Times New Roman",
        "Arial", "Helvetica", "Verdana", "Courier New", "Lucida Console"
    ];

    /// <summary>
    /// Offers no entry for the default size. Clearing the dropdown sends size=false, which removes
    /// the size format.
    /// </summary>
    private readonly List<string> _fontSizeItems = ["Small", "Large", "Huge"];

    // Export/Import
    private bool _isExporting;
    private bool _isImporting;

    // Translation
    private bool _isTranslating;
    /// <summary>
    /// A percentage from 0 to 100, written by the translator's progress callback and shown rounded
    /// with F0.
    /// </summary>
    private float _translationProgress;
    private string? _translationTarget;
    /// <summary>
    /// Maps language code to HTML. The active language's entry is stale while the user types and is
    /// refreshed from the editor only when switching, in GetAllLanguageContentAsync, or through
    /// SetLanguageContent.
    /// </summary>
    private readonly Dictionary<string, string> _languageStore = new();
    /// <summary>
    /// The code the editor currently shows. It is null when neither ActiveLanguage nor
    /// AvailableLanguages gives one.
    /// </summary>
    private string? _activeLanguageInternal;

    // Link/Image/Video dialogs
    private bool _showLinkDialog, _showImageDialog, _showVideoDialog;
    /// <summary>
    /// Bound to the dialog inputs and reset to empty each time a dialog is opened, so a reopened
    /// dialog never shows the previous entry.
    /// </summary>
    private string _linkUrl = "", _linkText = "";
    private string _imageUrl = "";
    private string _videoUrl = "";

    // AI side panel visibility (toolbar toggle)
    private bool _showAiPanel;

    // Built-in default system prompt used when no AiSystemPrompt override is supplied.
    // Constrains the model so its output is safe to insert verbatim at the cursor.
    private const string _defaultAiSystemPrompt =
        "You are a writing assistant integrated into a rich text editor. The user will ask you to " +
        "draft, rewrite, summarise, expand, or translate text. Reply with the requested text only — " +
        "no markdown fences, no preamble, no commentary. Your reply will be inserted directly into " +
        "the user's document at the cursor (replacing any selected text).";
    #endregion

    #region Toolbar Button Markup
    /// <summary>
    /// The sequence numbers are fixed literals that the renderer uses to match elements between
    /// renders. New markup needs its own unused numbers, and existing ones should not be shifted
    /// within a block.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Joins the classes with spaces even when parts are empty. For example, CssClass null, not
        // fullscreen, Widget mode gives "rennedex-rte   rennedex-rte-widget"; browsers ignore the
        // extra spaces.
        builder.AddAttribute(1, "class", "rennedex-rte " + CssClass + " " + (_isFullscreen ? "rennedex-rte-fullscreen" : "") + " " + (Mode == RteMode.InPlace ? "rennedex-rte-inplace" : "rennedex-rte-widget"));
        // The parts are concatenated unvalidated. With the defaults and no Style this gives
        // "width:100%; height:400px; ".
        builder.AddAttribute(2, "style", "width:" + Width + "; height:" + Height + "; " + Style);

        // A read-only editor or InPlace mode renders no toolbar. With it go the dialog and AI
        // buttons, so those dialogs and the AI panel cannot be opened in these cases.
        if (Mode == RteMode.Widget && !ReadOnly)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "rennedex-rte-toolbar");

            // Each group below draws its own trailing separator span. A disabled group therefore
            // removes its separator as well.
            if (HasGroup(RteToolbarGroup.UndoRedo))
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "rennedex-rte-toolbar-group");
                builder.OpenElement(7, "button");
                builder.AddAttribute(8, "class", "rennedex-rte-btn");
                // Undo and redo are delegated to the browser editor's own history. No history is
                // kept in .NET.
                builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnUndo));
                builder.AddAttribute(10, "title", L("RTE_UndoAction", "Undo"));
                builder.AddMarkupContent(11, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M3 7v6h6\"></path><path d=\"M21 17a9 9 0 00-9-9 9 9 0 00-6.69 3L3 13\"></path></svg>");
                builder.CloseElement();
                // Whitespace-only markup that reproduces the spacing between inline buttons, so
                // they are laid out as in hand-written markup.
                builder.AddMarkupContent(12, "\n                    ");
                builder.OpenElement(13, "button");
                builder.AddAttribute(14, "class", "rennedex-rte-btn");
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRedo));
                builder.AddAttribute(16, "title", L("RTE_RedoAction", "Redo"));
                builder.AddMarkupContent(17, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M21 7v6h-6\"></path><path d=\"M3 17a9 9 0 019-9 9 9 0 016.69 3L21 13\"></path></svg>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(18, "\n                <span class=\"rennedex-rte-sep\"></span>");
            }

            if (HasGroup(RteToolbarGroup.TextFormat))
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "rennedex-rte-toolbar-group");
                builder.OpenElement(21, "button");
                // The highlight comes from _isBold, which only OnJsSelectionChanged updates.
                // Clicking a button does not change it until the browser reports the new
                // selection.
                builder.AddAttribute(22, "class", "rennedex-rte-btn " + ActiveClass(_isBold));
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFormat("bold")));
                builder.AddAttribute(24, "title", L("RTE_Bold", "Bold"));
                builder.AddMarkupContent(25, "<strong>B</strong>");
                builder.CloseElement();
                builder.AddMarkupContent(26, "\n                    ");
                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "class", "rennedex-rte-btn " + ActiveClass(_isItalic));
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFormat("italic")));
                builder.AddAttribute(30, "title", L("RTE_Italic", "Italic"));
                builder.AddMarkupContent(31, "<em>I</em>");
                builder.CloseElement();
                builder.AddMarkupContent(32, "\n                    ");
                builder.OpenElement(33, "button");
                builder.AddAttribute(34, "class", "rennedex-rte-btn " + ActiveClass(_isUnderline));
                builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFormat("underline")));
                builder.AddAttribute(36, "title", L("RTE_Underline", "Underline"));
                builder.AddMarkupContent(37, "<u>U</u>");
                builder.CloseElement();
                builder.AddMarkupContent(38, "\n                    ");
                builder.OpenElement(39, "button");
                builder.AddAttribute(40, "class", "rennedex-rte-btn " + ActiveClass(_isStrike));
                builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFormat("strike")));
                builder.AddAttribute(42, "title", L("RTE_Strikethrough", "Strikethrough"));
                builder.AddMarkupContent(43, "<s>S</s>");
                builder.CloseElement();
                builder.AddMarkupContent(44, "\n                    ");
                builder.OpenElement(45, "button");
                builder.AddAttribute(46, "class", "rennedex-rte-btn " + ActiveClass(_isSubscript));
                // Subscript and superscript use the same "script" format value, so turning one on
                // replaces the other in the editor.
                builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSubscript));
                builder.AddAttribute(48, "title", L("RTE_Subscript", "Subscript"));
                builder.AddMarkupContent(49, "<span>x<sub>₂</sub></span>");
                builder.CloseElement();
                builder.AddMarkupContent(50, "\n                    ");
                builder.OpenElement(51, "button");
                builder.AddAttribute(52, "class", "rennedex-rte-btn " + ActiveClass(_isSuperscript));
                builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSuperscript));
                builder.AddAttribute(54, "title", L("RTE_Superscript", "Superscript"));
                builder.AddMarkupContent(55, "<span>x<sup>²</sup></span>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(56, "\n                <span class=\"rennedex-rte-sep\"></span>");
            }

            if (HasGroup(RteToolbarGroup.BlockFormat))
            {
                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "rennedex-rte-toolbar-group");
                // The dropdown works with display names. OnBlockFormatDropdown translates them
                // through _blockFormatMap into header levels.
                builder.OpenComponent<RennedexDropdown>(59);
                builder.AddComponentParameter(60, "Value", _currentBlockFormat);
                builder.AddComponentParameter(61, "ValueChanged", EventCallback.Factory.Create<string>(this, OnBlockFormatDropdown));
                builder.AddComponentParameter(62, "Items", _blockFormatItems);
                builder.AddComponentParameter(63, "Placeholder", L("RTE_Normal", "Normal"));
                builder.AddComponentParameter(64, "Width", "130px");
                builder.AddComponentParameter(65, "CssClass", "rennedex-rte-dropdown");
                builder.CloseComponent();
                builder.AddMarkupContent(66, "\n                    ");
                builder.OpenElement(67, "button");
                builder.AddAttribute(68, "class", "rennedex-rte-btn " + ActiveClass(_isBlockquote));
                builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFormat("blockquote")));
                builder.AddAttribute(70, "title", L("RTE_Blockquote", "Blockquote"));
                builder.AddMarkupContent(71, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M3 21c3 0 7-1 7-8V5c0-1.25-.756-2.017-2-2H4c-1.25 0-2 .75-2 1.972V11c0 1.25.75 2 2 2 1 0 1 0 1 1v1c0 1-1 2-2 2s-1 .008-1 1.031V21z\"></path><path d=\"M15 21c3 0 7-1 7-8V5c0-1.25-.757-2.017-2-2h-4c-1.25 0-2 .75-2 1.972V11c0 1.25.75 2 2 2h.75c0 2.25.25 4-2.75 4v3c0 1 0 1 1 1z\"></path></svg>");
                builder.CloseElement();
                builder.AddMarkupContent(72, "\n                    ");
                builder.OpenElement(73, "button");
                builder.AddAttribute(74, "class", "rennedex-rte-btn " + ActiveClass(_isCodeBlock));
                builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFormat("code-block")));
                builder.AddAttribute(76, "title", L("RTE_CodeBlock", "Code Block"));
                builder.AddMarkupContent(77, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><polyline points=\"16 18 22 12 16 6\"></polyline><polyline points=\"8 6 2 12 8 18\"></polyline></svg>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(78, "\n                <span class=\"rennedex-rte-sep\"></span>");
            }

            if (HasGroup(RteToolbarGroup.Lists))
            {
                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "class", "rennedex-rte-toolbar-group");
                builder.OpenElement(81, "button");
                builder.AddAttribute(82, "class", "rennedex-rte-btn " + ActiveClass(_isOrderedList));
                builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOrderedList));
                builder.AddAttribute(84, "title", L("RTE_OrderedList", "Ordered List"));
                builder.AddMarkupContent(85, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><line x1=\"10\" y1=\"6\" x2=\"21\" y2=\"6\"></line><line x1=\"10\" y1=\"12\" x2=\"21\" y2=\"12\"></line><line x1=\"10\" y1=\"18\" x2=\"21\" y2=\"18\"></line><path d=\"M4 6h1v4\"></path><path d=\"M4 10h2\"></path><path d=\"M6 18H4c0-1 2-2 2-3s-1-1.5-2-1\"></path></svg>");
                builder.CloseElement();
                builder.AddMarkupContent(86, "\n                    ");
                builder.OpenElement(87, "button");
                builder.AddAttribute(88, "class", "rennedex-rte-btn " + ActiveClass(_isBulletList));
                builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleBulletList));
                builder.AddAttribute(90, "title", L("RTE_UnorderedList", "Bullet List"));
                builder.AddMarkupContent(91, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><line x1=\"9\" y1=\"6\" x2=\"20\" y2=\"6\"></line><line x1=\"9\" y1=\"12\" x2=\"20\" y2=\"12\"></line><line x1=\"9\" y1=\"18\" x2=\"20\" y2=\"18\"></line><circle cx=\"4\" cy=\"6\" r=\"1.5\" fill=\"currentColor\"></circle><circle cx=\"4\" cy=\"12\" r=\"1.5\" fill=\"currentColor\"></circle><circle cx=\"4\" cy=\"18\" r=\"1.5\" fill=\"currentColor\"></circle></svg>");
                builder.CloseElement();
                builder.AddMarkupContent(92, "\n                    ");
                builder.OpenElement(93, "button");
                builder.AddAttribute(94, "class", "rennedex-rte-btn " + ActiveClass(_isCheckList));
                builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCheckList));
                builder.AddAttribute(96, "title", L("RTE_Checklist", "Checklist"));
                builder.AddMarkupContent(97, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><rect x=\"3\" y=\"5\" width=\"6\" height=\"6\" rx=\"1\"></rect><path d=\"M5 8l1.5 1.5L9 7\"></path><line x1=\"13\" y1=\"8\" x2=\"21\" y2=\"8\"></line><rect x=\"3\" y=\"14\" width=\"6\" height=\"6\" rx=\"1\"></rect><line x1=\"13\" y1=\"17\" x2=\"21\" y2=\"17\"></line></svg>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(98, "\n                <span class=\"rennedex-rte-sep\"></span>");
            }

            if (HasGroup(RteToolbarGroup.Indentation))
            {
                builder.OpenElement(99, "div");
                builder.AddAttribute(100, "class", "rennedex-rte-toolbar-group");
                builder.OpenElement(101, "button");
                builder.AddAttribute(102, "class", "rennedex-rte-btn");
                builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IndentMore));
                builder.AddAttribute(104, "title", L("RTE_Indent", "Indent"));
                builder.AddMarkupContent(105, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><line x1=\"3\" y1=\"4\" x2=\"21\" y2=\"4\"></line><line x1=\"3\" y1=\"20\" x2=\"21\" y2=\"20\"></line><line x1=\"11\" y1=\"9\" x2=\"21\" y2=\"9\"></line><line x1=\"11\" y1=\"15\" x2=\"21\" y2=\"15\"></line><polyline points=\"4 9 8 12 4 15\"></polyline></svg>");
                builder.CloseElement();
                builder.AddMarkupContent(106, "\n                    ");
                builder.OpenElement(107, "button");
                builder.AddAttribute(108, "class", "rennedex-rte-btn");
                builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IndentLess));
                builder.AddAttribute(110, "title", L("RTE_Outdent", "Outdent"));
                builder.AddMarkupContent(111, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><line x1=\"3\" y1=\"4\" x2=\"21\" y2=\"4\"></line><line x1=\"3\" y1=\"20\" x2=\"21\" y2=\"20\"></line><line x1=\"11\" y1=\"9\" x2=\"21\" y2=\"9\"></line><line x1=\"11\" y1=\"15\" x2=\"21\" y2=\"15\"></line><polyline points=\"8 9 4 12 8 15\"></polyline></svg>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(112, "\n                <span class=\"rennedex-rte-sep\"></span>");
            }

            if (HasGroup(RteToolbarGroup.FontFamily))
            {
                builder.OpenElement(113, "div");
                builder.AddAttribute(114, "class", "rennedex-rte-toolbar-group");
                builder.OpenComponent<RennedexDropdown>(115);
                builder.AddComponentParameter(116, "Value", _currentFont);
                // Filterable lets the user type to narrow the eleven font entries. The chosen name
                // is mapped through _fontFamilyMap before being sent.
                builder.AddComponentParameter(117, "ValueChanged", EventCallback.Factory.Create<string>(this, OnFontFamilyDropdown));
                builder.AddComponentParameter(118, "Items", _fontFamilyItems);
                builder.AddComponentParameter(119, "Placeholder", L("RTE_FontFamily", "Font"));
                builder.AddComponentParameter(120, "Filterable", true);
                builder.AddComponentParameter(121, "Width", "130px");
                builder.AddComponentParameter(122, "CssClass", "rennedex-rte-dropdown");
                builder.CloseComponent();
                builder.CloseElement();
            }

            if (HasGroup(RteToolbarGroup.FontSize))
            {
                builder.OpenElement(123, "div");
                builder.AddAttribute(124, "class", "rennedex-rte-toolbar-group");
                builder.OpenComponent<RennedexDropdown>(125);
                builder.AddComponentParameter(126, "Value", _currentSize);
                builder.AddComponentParameter(127, "ValueChanged", EventCallback.Factory.Create<string>(this, OnFontSizeDropdown));
                builder.AddComponentParameter(128, "Items", _fontSizeItems);
                builder.AddComponentParameter(129, "Placeholder", L("RTE_FontSize", "Size"));
                builder.AddComponentParameter(130, "Width", "90px");
                builder.AddComponentParameter(131, "CssClass", "rennedex-rte-dropdown");
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(132, "\n                <span class=\"rennedex-rte-sep\"></span>");
            }

            if (HasGroup(RteToolbarGroup.TextColor))
            {
                builder.OpenElement(133, "div");
                builder.AddAttribute(134, "class", "rennedex-rte-toolbar-group rennedex-rte-color-group");
                // Text and background colour each get their own picker with alpha turned off. Each
                // picked value is sent to the editor unchanged as the color or background format.
                builder.OpenComponent<RennedexColorSelector>(135);
                builder.AddComponentParameter(136, "Value", _textColor);
                builder.AddComponentParameter(137, "ValueChanged", EventCallback.Factory.Create<string>(this, OnTextColorPicked));
                builder.AddComponentParameter(138, "Size", RennedexComponentSize.Small);
                builder.AddComponentParameter(139, "ShowAlpha", false);
                builder.AddComponentParameter(140, "ShowEyeDropper", true);
                builder.AddComponentParameter(141, "CssClass", "rennedex-rte-color-picker");
                builder.CloseComponent();
                builder.AddMarkupContent(142, "\n                    ");
                builder.OpenComponent<RennedexColorSelector>(143);
                builder.AddComponentParameter(144, "Value", _bgColor);
                builder.AddComponentParameter(145, "ValueChanged", EventCallback.Factory.Create<string>(this, OnBgColorPicked));
                builder.AddComponentParameter(146, "Size", RennedexComponentSize.Small);
                builder.AddComponentParameter(147, "ShowAlpha", false);
                builder.AddComponentParameter(148, "ShowEyeDropper", true);
                builder.AddComponentParameter(149, "CssClass", "rennedex-rte-color-picker");
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(150, "\n                <span class=\"rennedex-rte-sep\"></span>");
            }

            if (HasGroup(RteToolbarGroup.Alignment))
            {
                builder.OpenElement(151, "div");
                builder.AddAttribute(152, "class", "rennedex-rte-toolbar-group");
                builder.OpenElement(153, "button");
                // Left alignment is stored as an empty string, because the editor reports no align
                // value for left-aligned text and OnJsSelectionChanged turns that missing value
                // into "".
                builder.AddAttribute(154, "class", "rennedex-rte-btn " + (_currentAlign == "" ? "active" : ""));
                builder.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetAlign("")));
                builder.AddAttribute(156, "title", L("RTE_AlignLeft", "Left"));
                builder.AddMarkupContent(157, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><line x1=\"3\" y1=\"6\" x2=\"21\" y2=\"6\"></line><line x1=\"3\" y1=\"12\" x2=\"15\" y2=\"12\"></line><line x1=\"3\" y1=\"18\" x2=\"18\" y2=\"18\"></line></svg>");
                builder.CloseElement();
                builder.AddMarkupContent(158, "\n                    ");
                builder.OpenElement(159, "button");
                builder.AddAttribute(160, "class", "rennedex-rte-btn " + (_currentAlign == "center" ? "active" : ""));
                builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetAlign("center")));
                builder.AddAttribute(162, "title", L("RTE_AlignCenter", "Center"));
                builder.AddMarkupContent(163, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><line x1=\"3\" y1=\"6\" x2=\"21\" y2=\"6\"></line><line x1=\"6\" y1=\"12\" x2=\"18\" y2=\"12\"></line><line x1=\"4\" y1=\"18\" x2=\"20\" y2=\"18\"></line></svg>");
                builder.CloseElement();
                builder.AddMarkupContent(164, "\n                    ");
                builder.OpenElement(165, "button");
                builder.AddAttribute(166, "class", "rennedex-rte-btn " + (_currentAlign == "right" ? "active" : ""));
                builder.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetAlign("right")));
                builder.AddAttribute(168, "title", L("RTE_AlignRight", "Right"));
                builder.AddMarkupContent(169, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><line x1=\"3\" y1=\"6\" x2=\"21\" y2=\"6\"></line><line x1=\"9\" y1=\"12\" x2=\"21\" y2=\"12\"></line><line x1=\"6\" y1=\"18\" x2=\"21\" y2=\"18\"></line></svg>");
                builder.CloseElement();
                builder.AddMarkupContent(170, "\n                    ");
                builder.OpenElement(171, "button");
                builder.AddAttribute(172, "class", "rennedex-rte-btn " + (_currentAlign == "justify" ? "active" : ""));
                builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetAlign("justify")));
                builder.AddAttribute(174, "title", L("RTE_AlignJustify", "Justify"));
                builder.AddMarkupContent(175, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><line x1=\"3\" y1=\"6\" x2=\"21\" y2=\"6\"></line><line x1=\"3\" y1=\"12\" x2=\"21\" y2=\"12\"></line><line x1=\"3\" y1=\"18\" x2=\"21\" y2=\"18\"></line></svg>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(176, "\n                <span class=\"rennedex-rte-sep\"></span>");
            }

            if (HasGroup(RteToolbarGroup.Media))
            {
                builder.OpenElement(177, "div");
                builder.AddAttribute(178, "class", "rennedex-rte-toolbar-group");
                builder.OpenElement(179, "button");
                builder.AddAttribute(180, "class", "rennedex-rte-btn");
                builder.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowLinkDialog));
                builder.AddAttribute(182, "title", L("RTE_InsertLink", "Insert Link"));
                builder.AddMarkupContent(183, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M10 13a5 5 0 007.54.54l3-3a5 5 0 00-7.07-7.07l-1.72 1.71\"></path><path d=\"M14 11a5 5 0 00-7.54-.54l-3 3a5 5 0 007.07 7.07l1.71-1.71\"></path></svg>");
                builder.CloseElement();
                builder.AddMarkupContent(184, "\n                    ");
                builder.OpenElement(185, "button");
                builder.AddAttribute(186, "class", "rennedex-rte-btn");
                builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowImageDialog));
                builder.AddAttribute(188, "title", L("RTE_InsertImage", "Insert Image"));
                builder.AddMarkupContent(189, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"2\"></rect><circle cx=\"8.5\" cy=\"8.5\" r=\"1.5\"></circle><path d=\"M21 15l-5-5L5 21\"></path></svg>");
                builder.CloseElement();
                builder.AddMarkupContent(190, "\n                    ");
                builder.OpenElement(191, "button");
                builder.AddAttribute(192, "class", "rennedex-rte-btn");
                builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowVideoDialog));
                builder.AddAttribute(194, "title", L("RTE_InsertVideo", "Insert Video"));
                builder.AddMarkupContent(195, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><rect x=\"2\" y=\"4\" width=\"20\" height=\"16\" rx=\"2\"></rect><polygon points=\"10 9 16 12 10 15\" fill=\"currentColor\"></polygon></svg>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(196, "\n                <span class=\"rennedex-rte-sep\"></span>");
            }

            if (HasGroup(RteToolbarGroup.CleanFormat))
            {
                builder.OpenElement(197, "div");
                builder.AddAttribute(198, "class", "rennedex-rte-toolbar-group");
                builder.OpenElement(199, "button");
                builder.AddAttribute(200, "class", "rennedex-rte-btn");
                builder.AddAttribute(201, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CleanFormatting));
                builder.AddAttribute(202, "title", L("RTE_CleanFormat", "Clear Formatting"));
                builder.AddMarkupContent(203, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M4 7V4h16v3\"></path><path d=\"M9 20h6\"></path><path d=\"M12 4v16\"></path><line x1=\"3\" y1=\"21\" x2=\"21\" y2=\"3\"></line></svg>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(204, "\n                <span class=\"rennedex-rte-sep\"></span>");
            }

            if (HasGroup(RteToolbarGroup.Export))
            {
                builder.OpenElement(205, "div");
                builder.AddAttribute(206, "class", "rennedex-rte-toolbar-group");
                builder.OpenComponent<RennedexDropdown>(207);
                // An empty string is passed on every render, so the component itself never holds a
                // chosen export format, and picking a format is handled purely as an event.
                builder.AddComponentParameter(208, "Value", "");
                builder.AddComponentParameter(209, "ValueChanged", EventCallback.Factory.Create<string>(this, OnExportSelected));
                builder.AddComponentParameter(210, "Items", _exportFormatItems);
                builder.AddComponentParameter(211, "Placeholder", L("RTE_Export", "Export"));
                builder.AddComponentParameter(212, "Width", "110px");
                builder.AddComponentParameter(213, "CssClass", "rennedex-rte-dropdown");
                builder.CloseComponent();
                builder.CloseElement();
            }

            // The InputFile stays hidden. The visible button asks JS, through clickFileInput, to
            // open it. The accept list is only a browser hint, and HandleFileImport decides by
            // extension.
            if (HasGroup(RteToolbarGroup.Import) && EnableImport)
            {
                builder.OpenElement(214, "div");
                builder.AddAttribute(215, "class", "rennedex-rte-toolbar-group");
                builder.OpenElement(216, "button");
                builder.AddAttribute(217, "class", "rennedex-rte-btn");
                builder.AddAttribute(218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TriggerImport));
                builder.AddAttribute(219, "title", L("RTE_Import", "Import"));
                builder.AddMarkupContent(220, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M21 15v4a2 2 0 01-2 2H5a2 2 0 01-2-2v-4\"></path><polyline points=\"7 10 12 15 17 10\"></polyline><line x1=\"12\" y1=\"15\" x2=\"12\" y2=\"3\"></line></svg>");
                builder.CloseElement();
                builder.AddMarkupContent(221, "\n                    ");
                builder.OpenComponent<InputFile>(222);
                builder.AddComponentParameter(223, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, HandleFileImport));
                builder.AddComponentParameter(224, "accept", ".docx,.html,.htm");
                builder.AddComponentParameter(225, "style", "display:none");
                // Keeps a reference to the rendered InputFile component. It is reassigned on every
                // render in which the import group appears.
                builder.AddComponentReferenceCapture(226, value => _importFileInput = (InputFile)value);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(227, "\n                <span class=\"rennedex-rte-sep\"></span>");
            }

            // The language bar needs LanguageMode other than Off and at least two languages.
            if (LanguageMode != RteLanguageMode.Off && AvailableLanguages?.Count > 1)
            {
                builder.AddMarkupContent(228, "<span class=\"rennedex-rte-sep\"></span>\n                ");
                builder.OpenElement(229, "div");
                builder.AddAttribute(230, "class", "rennedex-rte-toolbar-group");
                builder.OpenComponent<RennedexDropdown>(231);
                // Items are the display names built once in OnInitialized, and the current value
                // is mapped the same way, so both sides compare display names, not codes.
                builder.AddComponentParameter(232, "Items", _languageDisplayNames);
                builder.AddComponentParameter(233, "Value", GetCurrentLanguageDisplay());
                builder.AddComponentParameter(234, "ValueChanged", EventCallback.Factory.Create<string>(this, OnLanguageSelected));
                builder.AddComponentParameter(235, "Width", "120px");
                builder.AddComponentParameter(236, "Placeholder", L("RTE_Language", "Language"));
                builder.CloseComponent();

                // Hidden during a translation so a second one cannot be started from here. The
                // progress span below takes its place.
                if (LlmConfig != null && !_isTranslating)
                {
                    builder.OpenComponent<RennedexDropdown>(237);
                    // Lists every available language except the active one, so the content cannot
                    // be translated into the language it is already shown in.
                    builder.AddComponentParameter(238, "Items", AvailableLanguages.Where(l => l != _activeLanguageInternal).Select(GetLanguageDisplayName).ToList());
                    builder.AddComponentParameter(239, "ValueChanged", EventCallback.Factory.Create<string>(this, TranslateToLanguage));
                    builder.AddComponentParameter(240, "Width", "140px");
                    builder.AddComponentParameter(241, "Placeholder", L("RTE_TranslateTo", "Translate to..."));
                    builder.CloseComponent();
                }

                if (_isTranslating)
                {
                    builder.OpenElement(242, "span");
                    builder.AddAttribute(243, "class", "rennedex-rte-translating");
                    builder.AddContent(244, L("RTE_Translating", "Translating"));
                    builder.AddContent(245, " ");
                    builder.AddContent(246, _translationTarget);
                    builder.AddContent(247, " ");
                    // F0 rounds the percentage for display. For example, 42.7 is shown as "43%".
                    builder.AddContent(248, $"{_translationProgress:F0}%");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            // The AI group carries the push-right class, so it and everything after it sit at the
            // right end of the toolbar.
            if (EnableAi)
            {
                builder.OpenElement(249, "div");
                builder.AddAttribute(250, "class", "rennedex-rte-toolbar-group rennedex-rte-toolbar-push-right");
                builder.OpenElement(251, "button");
                builder.AddAttribute(252, "class", "rennedex-rte-btn " + (_showAiPanel ? "active" : ""));
                builder.AddAttribute(253, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAiPanel));
                builder.AddAttribute(254, "title", L("RTE_AiAssistant", "AI assistant"));
                builder.AddMarkupContent(255, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M12 3l1.9 4.6L18.5 9.5l-4.6 1.9L12 16l-1.9-4.6L5.5 9.5l4.6-1.9z\"></path>\n                            <path d=\"M19 14l.9 2.1L22 17l-2.1.9L19 20l-.9-2.1L16 17l2.1-.9z\"></path></svg>");
                builder.CloseElement();
                builder.CloseElement();
            }

            if (HasGroup(RteToolbarGroup.Fullscreen))
            {
                builder.OpenElement(256, "div");
                // Only one group should push right. When the AI group exists it already does, and
                // Fullscreen simply follows it.
                builder.AddAttribute(257, "class", "rennedex-rte-toolbar-group " + (EnableAi ? "" : "rennedex-rte-toolbar-push-right"));
                builder.OpenElement(258, "button");
                builder.AddAttribute(259, "class", "rennedex-rte-btn");
                builder.AddAttribute(260, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFullscreen));
                builder.AddAttribute(261, "title", _isFullscreen ? L("RTE_ExitFullscreen", "Exit Fullscreen") : L("RTE_Fullscreen", "Fullscreen"));
                // The icon and the title both reflect the state the button returns to, such as
                // "Exit Fullscreen" while in fullscreen.
                if (_isFullscreen)
                {
                    builder.AddMarkupContent(262, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M8 3v3a2 2 0 01-2 2H3\"></path><path d=\"M21 8h-3a2 2 0 01-2-2V3\"></path><path d=\"M3 16h3a2 2 0 012 2v3\"></path><path d=\"M16 21v-3a2 2 0 012-2h3\"></path></svg>");
                }
                else
                {
                    builder.AddMarkupContent(263, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M8 3H5a2 2 0 00-2 2v3\"></path><path d=\"M21 8V5a2 2 0 00-2-2h-3\"></path><path d=\"M3 16v3a2 2 0 002 2h3\"></path><path d=\"M16 21h3a2 2 0 002-2v-3\"></path></svg>");
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Rendered outside the toolbar, inside the container. Because the container is
        // position:relative, the overlay covers only the editor, not the whole page.
        if (_showLinkDialog)
        {
            builder.OpenElement(264, "div");
            builder.AddAttribute(265, "class", "rennedex-rte-dialog-overlay");
            // A click on the dimmed overlay closes the dialog without inserting anything.
            builder.AddAttribute(266, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseLinkDialog));
            builder.OpenElement(267, "div");
            builder.AddAttribute(268, "class", "rennedex-rte-dialog");
            // Stops clicks inside the dialog box from bubbling to the overlay, which would
            // otherwise close the dialog on every click into its fields.
            builder.AddEventStopPropagationAttribute(269, "onclick", true);
            builder.OpenElement(270, "h4");
            builder.AddContent(271, L("RTE_InsertLink", "Insert Link"));
            builder.CloseElement();
            builder.AddMarkupContent(272, "\n                ");
            builder.OpenElement(273, "label");
            builder.AddContent(274, L("RTE_LinkUrl", "URL"));
            builder.CloseElement();
            builder.AddMarkupContent(275, "\n                ");
            builder.OpenElement(276, "input");
            builder.AddAttribute(277, "type", "url");
            builder.AddAttribute(278, "class", "rennedex-rte-dialog-input");
            builder.AddAttribute(279, "placeholder", "https://");
            builder.AddAttribute(280, "value", BindConverter.FormatValue(_linkUrl));
            // Binds on change, not on each keystroke, so _linkUrl holds the committed input value.
            builder.AddAttribute(281, "onchange", EventCallback.Factory.CreateBinder(this, value => _linkUrl = value, _linkUrl));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(282, "\n                ");
            builder.OpenElement(283, "label");
            builder.AddContent(284, L("RTE_LinkText", "Text (optional)"));
            builder.CloseElement();
            builder.AddMarkupContent(285, "\n                ");
            builder.OpenElement(286, "input");
            builder.AddAttribute(287, "type", "text");
            builder.AddAttribute(288, "class", "rennedex-rte-dialog-input");
            builder.AddAttribute(289, "value", BindConverter.FormatValue(_linkText));
            builder.AddAttribute(290, "onchange", EventCallback.Factory.CreateBinder(this, value => _linkText = value, _linkText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(291, "\n                ");
            builder.OpenElement(292, "div");
            builder.AddAttribute(293, "class", "rennedex-rte-dialog-actions");
            builder.OpenElement(294, "button");
            builder.AddAttribute(295, "class", "rennedex-rte-dialog-btn rennedex-rte-dialog-btn-primary");
            builder.AddAttribute(296, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InsertLink));
            builder.AddContent(297, L("RTE_Insert", "Insert"));
            builder.CloseElement();
            builder.AddMarkupContent(298, "\n                    ");
            builder.OpenElement(299, "button");
            builder.AddAttribute(300, "class", "rennedex-rte-dialog-btn");
            builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseLinkDialog));
            builder.AddContent(302, L("RTE_Cancel", "Cancel"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Follows the same overlay pattern as the link dialog, but with only a URL field.
        if (_showImageDialog)
        {
            builder.OpenElement(303, "div");
            builder.AddAttribute(304, "class", "rennedex-rte-dialog-overlay");
            builder.AddAttribute(305, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseImageDialog));
            builder.OpenElement(306, "div");
            builder.AddAttribute(307, "class", "rennedex-rte-dialog");
            builder.AddEventStopPropagationAttribute(308, "onclick", true);
            builder.OpenElement(309, "h4");
            builder.AddContent(310, L("RTE_InsertImage", "Insert Image"));
            builder.CloseElement();
            builder.AddMarkupContent(311, "\n                ");
            builder.OpenElement(312, "label");
            builder.AddContent(313, L("RTE_ImageUrl", "Image URL"));
            builder.CloseElement();
            builder.AddMarkupContent(314, "\n                ");
            builder.OpenElement(315, "input");
            builder.AddAttribute(316, "type", "url");
            builder.AddAttribute(317, "class", "rennedex-rte-dialog-input");
            builder.AddAttribute(318, "placeholder", "https://");
            builder.AddAttribute(319, "value", BindConverter.FormatValue(_imageUrl));
            builder.AddAttribute(320, "onchange", EventCallback.Factory.CreateBinder(this, value => _imageUrl = value, _imageUrl));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(321, "\n                ");
            builder.OpenElement(322, "div");
            builder.AddAttribute(323, "class", "rennedex-rte-dialog-actions");
            builder.OpenElement(324, "button");
            builder.AddAttribute(325, "class", "rennedex-rte-dialog-btn rennedex-rte-dialog-btn-primary");
            builder.AddAttribute(326, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InsertImage));
            builder.AddContent(327, L("RTE_Insert", "Insert"));
            builder.CloseElement();
            builder.AddMarkupContent(328, "\n                    ");
            builder.OpenElement(329, "button");
            builder.AddAttribute(330, "class", "rennedex-rte-dialog-btn");
            builder.AddAttribute(331, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseImageDialog));
            builder.AddContent(332, L("RTE_Cancel", "Cancel"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Follows the same overlay pattern. The URL goes to insertVideo as typed; any conversion
        // into an embeddable form happens in JS.
        if (_showVideoDialog)
        {
            builder.OpenElement(333, "div");
            builder.AddAttribute(334, "class", "rennedex-rte-dialog-overlay");
            builder.AddAttribute(335, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseVideoDialog));
            builder.OpenElement(336, "div");
            builder.AddAttribute(337, "class", "rennedex-rte-dialog");
            builder.AddEventStopPropagationAttribute(338, "onclick", true);
            builder.OpenElement(339, "h4");
            builder.AddContent(340, L("RTE_InsertVideo", "Insert Video"));
            builder.CloseElement();
            builder.AddMarkupContent(341, "\n                ");
            builder.OpenElement(342, "label");
            builder.AddContent(343, L("RTE_VideoUrl", "Video URL"));
            builder.CloseElement();
            builder.AddMarkupContent(344, "\n                ");
            builder.OpenElement(345, "input");
            builder.AddAttribute(346, "type", "url");
            builder.AddAttribute(347, "class", "rennedex-rte-dialog-input");
            builder.AddAttribute(348, "placeholder", "https://youtube.com/...");
            builder.AddAttribute(349, "value", BindConverter.FormatValue(_videoUrl));
            builder.AddAttribute(350, "onchange", EventCallback.Factory.CreateBinder(this, value => _videoUrl = value, _videoUrl));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(351, "\n                ");
            builder.OpenElement(352, "div");
            builder.AddAttribute(353, "class", "rennedex-rte-dialog-actions");
            builder.OpenElement(354, "button");
            builder.AddAttribute(355, "class", "rennedex-rte-dialog-btn rennedex-rte-dialog-btn-primary");
            builder.AddAttribute(356, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InsertVideo));
            builder.AddContent(357, L("RTE_Insert", "Insert"));
            builder.CloseElement();
            builder.AddMarkupContent(358, "\n                    ");
            builder.OpenElement(359, "button");
            builder.AddAttribute(360, "class", "rennedex-rte-dialog-btn");
            builder.AddAttribute(361, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseVideoDialog));
            builder.AddContent(362, L("RTE_Cancel", "Cancel"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The body row holds the editor host and, optionally, the AI panel side by side; the CSS
        // gives the panel a fixed 360px width.
        builder.OpenElement(363, "div");
        builder.AddAttribute(364, "class", "rennedex-rte-body");
        builder.OpenElement(365, "div");
        // JS attaches the editor to this empty div by id. Blazor never renders children into it,
        // so the markup the editor creates there is left untouched by diffing.
        builder.AddAttribute(366, "id", _editorId);
        builder.AddAttribute(367, "class", "rennedex-rte-editor");
        builder.CloseElement();

        // Both flags are needed. Since _showAiPanel starts false and only toolbar-driven methods
        // set it, the panel appears only when the toolbar is shown.
        if (EnableAi && _showAiPanel)
        {
            builder.OpenComponent<RennedexAiChatPanel>(368);
            builder.AddComponentParameter(369, "Visible", true);
            builder.AddComponentParameter(370, "EnabledCapabilities", AiCapabilities.Text);
            // A caller-supplied prompt fully replaces the built-in one; the two are not combined.
            builder.AddComponentParameter(371, "SystemPrompt", AiSystemPrompt ?? _defaultAiSystemPrompt);
            builder.AddComponentParameter(372, "PanelTitle", AiPanelTitle ?? L("RTE_AiAssistant", "AI assistant"));
            builder.AddComponentParameter(373, "ComposerPlaceholder", L("RTE_AiPromptPlaceholder", "Ask the AI to write or rewrite text…"));
            // Each text reply is forwarded to OnAiTextResponse, which inserts it at the editor's
            // cursor.
            builder.AddComponentParameter(374, "OnTextResponse", EventCallback.Factory.Create<string>(this, OnAiTextResponse));
            builder.AddComponentParameter(375, "VisibleChanged", EventCallback.Factory.Create<bool>(this, OnAiPanelVisibleChanged));
            builder.AddComponentParameter(376, "PanelClass", "rennedex-rte-ai-panel");
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(377, "\n\n");
        // The stylesheet is emitted inline with every editor instance. It also hides Quill's own
        // snow toolbar, since this component draws its own.
        builder.AddMarkupContent(378, @"<style>
    /* ── Container ── */
    .rennedex-rte { display: flex; flex-direction: column; border: 1px solid var(--isa-color-border, #ced4da); border-radius: var(--isa-border-radius, 0.375rem); background: var(--isa-color-bg, #fff); overflow: hidden; position: relative; }
    .rennedex-rte-widget { box-shadow: 0 1px 3px rgba(0,0,0,0.08); }
    .rennedex-rte-inplace { border: none; box-shadow: none; background: transparent; }
    .rennedex-rte-fullscreen { position: fixed; top: 0; left: 0; width: 100vw !important; height: 100vh !important; z-index: 9999; border-radius: 0; border: none; }

    /* ── Toolbar ── */
    .rennedex-rte-toolbar { display: flex; flex-wrap: wrap; align-items: center; gap: 2px; padding: 6px 8px; border-bottom: 1px solid var(--isa-color-border, #e0e0e0); background: var(--isa-color-bg-light, #f8f9fa); min-height: 40px; user-select: none; }
    .rennedex-rte-toolbar-group { display: flex; align-items: center; gap: 1px; }
    .rennedex-rte-toolbar-push-right { margin-left: auto; }
    .rennedex-rte-sep { width: 1px; height: 22px; background: var(--isa-color-border, #d0d0d0); margin: 0 4px; flex-shrink: 0; }

    /* ── Toolbar Buttons ── */
    .rennedex-rte-btn { display: inline-flex; align-items: center; justify-content: center; width: 30px; height: 30px; border: none; border-radius: 4px; background: transparent; color: var(--isa-color-text, #333); cursor: pointer; font-size: 14px; padding: 0; transition: background 0.15s, color 0.15s; }
    .rennedex-rte-btn:hover { background: var(--isa-color-hover-bg, rgba(0,0,0,0.08)); }
    .rennedex-rte-btn.active { background: var(--isa-color-primary, #0d6efd); color: #fff; }
    .rennedex-rte-btn:active { transform: scale(0.95); }
    .rennedex-rte-btn svg { pointer-events: none; }

    /* ── RennedexDropdown overrides for compact toolbar ── */
    .rennedex-rte-dropdown { display: inline-block; vertical-align: middle; }
    .rennedex-rte-dropdown .rennedex-dropdown { font-size: 12px; }
    .rennedex-rte-dropdown .rennedex-dropdown-input { height: 28px; font-size: 12px; padding: 2px 8px; }

    /* ── RennedexColorSelector in toolbar ── */
    .rennedex-rte-color-group { gap: 4px; }
    .rennedex-rte-color-picker { display: inline-block; vertical-align: middle; }

    /* ── Body row (editor + optional AI side panel) ── */
    .rennedex-rte-body { flex: 1; display: flex; flex-direction: row; min-height: 0; overflow: hidden; }
    .rennedex-rte-ai-panel { width: 360px; flex-shrink: 0; min-height: 0; }
    @media (max-width: 720px) { .rennedex-rte-ai-panel { width: 100%; position: absolute; right: 0; top: 0; bottom: 0; z-index: 50; } }

    /* ── Editor area ── */
    .rennedex-rte-editor { flex: 1; overflow-y: auto; min-height: 100px; min-width: 0; }
    .rennedex-rte-editor .ql-editor { min-height: 100%; padding: 16px 20px; font-family: var(--isa-font-family, -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif); font-size: var(--isa-font-size-md, 1rem); line-height: 1.6; color: var(--isa-color-text, #212529); outline: none; }
    .rennedex-rte-editor .ql-editor.ql-blank::before { color: var(--isa-color-text-muted, #6c757d); font-style: italic; }
    .rennedex-rte-editor .ql-editor h1 { font-size: 2em; margin: 0.67em 0; }
    .rennedex-rte-editor .ql-editor h2 { font-size: 1.5em; margin: 0.75em 0; }
    .rennedex-rte-editor .ql-editor h3 { font-size: 1.17em; margin: 0.83em 0; }
    .rennedex-rte-editor .ql-editor blockquote { border-left: 4px solid var(--isa-color-primary, #0d6efd); margin: 0.5em 0; padding: 0.5em 1em; color: var(--isa-color-text-muted, #666); background: var(--isa-color-bg-light, #f8f9fa); border-radius: 0 4px 4px 0; }
    .rennedex-rte-editor .ql-editor pre { background: #282c34; color: #abb2bf; padding: 1em; border-radius: 6px; overflow-x: auto; font-family: 'Fira Code', 'Cascadia Code', 'Courier New', monospace; }
    .rennedex-rte-editor .ql-editor img { max-width: 100%; border-radius: 4px; }

    /* ── Override Quill hardcoded styles so BPT themes take precedence ── */
    .rennedex-rte .ql-toolbar.ql-snow { display: none; }
    .rennedex-rte .ql-container.ql-snow { border: none; background: transparent; }
    .rennedex-rte .ql-snow .ql-tooltip { background-color: var(--isa-color-bg, #fff); color: var(--isa-color-text, #333); border-color: var(--isa-color-border, #ccc); }
    .rennedex-rte .ql-snow .ql-tooltip input[type=""text""] { background: var(--isa-color-bg, #fff); color: var(--isa-color-text, #333); border-color: var(--isa-color-border, #ccc); }
    .rennedex-rte .ql-snow .ql-tooltip a.ql-action, .rennedex-rte .ql-snow .ql-tooltip a.ql-remove { color: var(--isa-color-primary, #06c); }
    .rennedex-rte .ql-snow .ql-stroke { stroke: var(--isa-color-text, #444); }
    .rennedex-rte .ql-snow .ql-fill, .rennedex-rte .ql-snow .ql-stroke.ql-fill { fill: var(--isa-color-text, #444); }
    .rennedex-rte .ql-snow .ql-picker { color: var(--isa-color-text, #444); }
    .rennedex-rte .ql-snow .ql-picker-options { background-color: var(--isa-color-bg, #fff); border-color: var(--isa-color-border, #ccc); }

    /* ── Dialogs ── */
    .rennedex-rte-dialog-overlay { position: absolute; inset: 0; background: rgba(0,0,0,0.4); display: flex; align-items: center; justify-content: center; z-index: 100; backdrop-filter: blur(2px); }
    .rennedex-rte-dialog { background: var(--isa-color-bg, #fff); border-radius: 8px; padding: 20px 24px; min-width: 340px; max-width: 90%; box-shadow: 0 8px 32px rgba(0,0,0,0.2); }
    .rennedex-rte-dialog h4 { margin: 0 0 16px; font-size: 1.1rem; color: var(--isa-color-text, #333); }
    .rennedex-rte-dialog label { display: block; font-size: 0.85rem; color: var(--isa-color-text-muted, #666); margin: 8px 0 4px; }
    .rennedex-rte-dialog-input { width: 100%; padding: 8px 10px; border: 1px solid var(--isa-color-border, #ced4da); border-radius: 4px; font-size: 0.9rem; outline: none; box-sizing: border-box; }
    .rennedex-rte-dialog-input:focus { border-color: var(--isa-color-primary, #0d6efd); box-shadow: 0 0 0 2px rgba(13,110,253,0.15); }
    .rennedex-rte-dialog-actions { display: flex; gap: 8px; justify-content: flex-end; margin-top: 16px; }
    .rennedex-rte-dialog-btn { padding: 6px 16px; border: 1px solid var(--isa-color-border, #ced4da); border-radius: 4px; background: var(--isa-color-bg, #fff); color: var(--isa-color-text, #333); cursor: pointer; font-size: 0.85rem; }
    .rennedex-rte-dialog-btn:hover { background: var(--isa-color-hover-bg, #f0f0f0); }
    .rennedex-rte-dialog-btn-primary { background: var(--isa-color-primary, #0d6efd); color: #fff; border-color: var(--isa-color-primary, #0d6efd); }
    .rennedex-rte-dialog-btn-primary:hover { opacity: 0.9; }
</style>");
    }
    #endregion

    #region Dropdown Options
    /// <summary>
    /// Recomputed on every access, so a changed AllowedExportFormats is reflected on the next
    /// render. The labels must match the keys of _exportFormatLookup for a pick to export.
    /// </summary>
    private List<string> _exportFormatItems => AllowedExportFormats.Select(f => f switch
    {
        RteExportFormat.HtmlBlob => "HTML",
        RteExportFormat.HtmlPage => "HTML Page",
        RteExportFormat.Pdf => "PDF",
        RteExportFormat.Docx => "DOCX",
        _ => f.ToString()
    }).ToList();
    #endregion

    #region Helpers
    /// <summary>
    /// "Normal" is deliberately absent. A lookup miss clears the header, which is how choosing
    /// "Normal" removes a heading.
    /// </summary>
    private static readonly Dictionary<string, string> _blockFormatMap = new()
    {
        ["Heading 1"] = "1",
        ["Heading 2"] = "2",
        ["Heading 3"] = "3",
        ["Heading 4"] = "4",
        ["Heading 5"] = "5",
        ["Heading 6"] = "6"
    };

    /// <summary>
    /// Converts the header level the editor reports, as a string (see GetString), back into a
    /// dropdown label. For example, "3" becomes "Heading 3".
    /// </summary>
    private static readonly Dictionary<string, string> _blockFormatReverseMap = new()
    {
        ["1"] = "Heading 1",
        ["2"] = "Heading 2",
        ["3"] = "Heading 3",
        ["4"] = "Heading 4",
        ["5"] = "Heading 5",
        ["6"] = "Heading 6"
    };

    /// <summary>
    /// Values are the font names sent to the editor. The reverse lookup in OnJsSelectionChanged
    /// searches these values, so each value must be unique. For example, "Palatino Linotype" maps
    /// back to "Palatino".
    /// </summary>
    private static readonly Dictionary<string, string> _fontFamilyMap = new()
    {
        ["Serif"] = "serif",
        ["Sans Serif"] = "sans-serif",
        ["Monospace"] = "monospace",
        ["Georgia"] = "Georgia",
        ["Palatino"] = "Palatino Linotype",
        ["Times New Roman"] = "Times New Roman",
        ["Arial"] = "Arial",
        ["Helvetica"] = "Helvetica",
        ["Verdana"] = "Verdana",
        ["Courier New"] = "Courier New",
        ["Lucida Console"] = "Lucida Console"
    };

    /// <summary>
    /// Keys are the dropdown labels and values are the editor's size names. The reverse lookup in
    /// OnJsSelectionChanged searches the values.
    /// </summary>
    private static readonly Dictionary<string, string> _fontSizeMap = new()
    {
        ["Small"] = "small",
        ["Large"] = "large",
        ["Huge"] = "huge"
    };

    /// <summary>
    /// Inverts the labels of _exportFormatItems. A label without an entry here cannot be exported.
    /// </summary>
    private static readonly Dictionary<string, RteExportFormat> _exportFormatLookup = new()
    {
        ["HTML"] = RteExportFormat.HtmlBlob,
        ["HTML Page"] = RteExportFormat.HtmlPage,
        ["PDF"] = RteExportFormat.Pdf,
        ["DOCX"] = RteExportFormat.Docx
    };

    /// <summary>
    /// HasFlag is true only when every bit of the argument is set in EnabledToolbarGroups.
    /// </summary>
    private bool HasGroup(RteToolbarGroup group) => EnabledToolbarGroups.HasFlag(group);

    private string ActiveClass(bool active) => active ? "active" : "";
    #endregion

    #region Internal State
    /// <summary>
    /// Filled in OnInitialized and read directly by the language dropdown as its Items.
    /// </summary>
    private readonly List<string> _languageDisplayNames = [];
    #endregion

    #region Lifecycle
    /// <summary>
    /// LanguageContent and the display names are copied once, here. Later changes to the
    /// LanguageContent or AvailableLanguages parameters do not reach _languageStore or the
    /// dropdown. Without an ActiveLanguage the first available language is active.
    /// </summary>
    protected override void OnInitialized()
    {
        // Paired with the unsubscribe in DisposeAsync, so the app state does not keep calling back
        // into a disposed component.
        if (RennedexAppState != null)
        {
            RennedexAppState.CultureChanged += OnCultureChanged;
        }

        // An explicit ActiveLanguage wins. Otherwise the first code in AvailableLanguages is used,
        // and with no languages the value stays null.
        _activeLanguageInternal = ActiveLanguage ?? AvailableLanguages?.FirstOrDefault();
        // Must run after the parameters are available, because it reads AvailableLanguages.
        InitLanguageDisplayNames();

        // Copies entries instead of keeping the parent's dictionary, so edits made here do not
        // silently change the parent's instance.
        if (LanguageContent != null)
        {
            foreach (var (lang, html) in LanguageContent)
            {
                _languageStore[lang] = html;
            }
        }
    }

    /// <summary>
    /// The steps are in two blocks so init also runs on a later render if the import finished but
    /// init did not happen in the first pass.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Created before the import so it is ready for the init call that follows.
            _dotNetRef = DotNetObjectReference.Create(this);
            // Loads the editor's JavaScript from the static-web-asset path of the component
            // library.
            _jsModule = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexRichTextEditor.js");
        }

        // Runs once per component instance; _jsInitialized guards it.
        if (_jsModule != null && !_jsInitialized)
        {
            _jsInitialized = true;
            // The same theme is passed to loadQuill and to init, so the assets that are loaded
            // match the editor that is created.
            var theme = Mode == RteMode.InPlace ? "bubble" : "snow";
            await _jsModule.InvokeVoidAsync("loadQuill", theme);
            // InitialContent wins over Value, and an empty string is used when both are null. The
            // placeholder falls back to the translated "Start writing..." label.
            await _jsModule.InvokeVoidAsync("init", _editorId, _dotNetRef, new
            {
                theme,
                readOnly = ReadOnly,
                placeholder = Placeholder ?? L("RTE_Placeholder", "Start writing..."),
                content = InitialContent ?? Value ?? ""
            });
        }
    }

    /// <summary>
    /// Only ReadOnly is forwarded to the live editor on parameter changes. Calls before init are
    /// skipped because init already sends the starting readOnly value.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (_jsInitialized && _jsModule != null)
        {
            await _jsModule.InvokeVoidAsync("setReadOnly", _editorId, ReadOnly);
        }
    }

    /// <summary>
    /// Unsubscribing comes first. JS cleanup runs only when init was reached, since there is no
    /// editor to dispose otherwise.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (RennedexAppState != null)
        {
            RennedexAppState.CultureChanged -= OnCultureChanged;
        }

        if (_jsModule != null && _jsInitialized)
        {
            // Each JS call has its own empty catch, so a failure in the JS dispose, such as a lost
            // browser connection, still lets the module itself be released.
            try { await _jsModule.InvokeVoidAsync("dispose", _editorId); } catch { }
            try { await _jsModule.DisposeAsync(); } catch { }
        }
        // Disposed last, after the JS editor is torn down, so no more callbacks can reach this
        // instance.
        _dotNetRef?.Dispose();
    }
    #endregion

    #region JS Interop Callbacks
    /// <summary>
    /// Called by JS whenever the editor content changes. It sets Value itself first so the
    /// component's copy matches before either callback runs, then raises ValueChanged for two-way
    /// binding and OnContentChanged for plain listeners.
    /// </summary>
    [JSInvokable]
    public async Task OnJsContentChanged(string html)
    {
        Value = html;
        if (ValueChanged.HasDelegate)
            await ValueChanged.InvokeAsync(html);
        if (OnContentChanged.HasDelegate)
            await OnContentChanged.InvokeAsync(html);
    }

    /// <summary>
    /// Receives the formats at the current selection as a JSON object and rebuilds every toolbar
    /// flag and dropdown value from it, then requests a re-render.
    /// </summary>
    [JSInvokable]
    public Task OnJsSelectionChanged(string formatsJson)
    {
        try
        {
            // A JSON null deserialises to null, which returns without changing any state.
            var formats = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(formatsJson);
            if (formats == null) return Task.CompletedTask;

            _isBold = GetBool(formats, "bold");
            _isItalic = GetBool(formats, "italic");
            _isUnderline = GetBool(formats, "underline");
            _isStrike = GetBool(formats, "strike");
            // Both flags read the same "script" key, so at most one of them is true.
            _isSubscript = GetString(formats, "script") == "sub";
            _isSuperscript = GetString(formats, "script") == "super";
            _isBlockquote = GetBool(formats, "blockquote");
            _isCodeBlock = GetBool(formats, "code-block");

            var listType = GetString(formats, "list");
            _isOrderedList = listType == "ordered";
            _isBulletList = listType == "bullet";
            _isCheckList = listType == "check";

            var headerVal = GetString(formats, "header") ?? "";
            // A missing header gives "", which also misses the map and clears the dropdown to its
            // placeholder.
            _currentBlockFormat = _blockFormatReverseMap.GetValueOrDefault(headerVal, "");

            var fontVal = GetString(formats, "font") ?? "";
            // A value not in the map makes FirstOrDefault return the default pair, whose Key is
            // null, so the ?? turns it into "".
            _currentFont = _fontFamilyMap.FirstOrDefault(kv => kv.Value == fontVal).Key ?? "";

            var sizeVal = GetString(formats, "size") ?? "";
            _currentSize = _fontSizeMap.FirstOrDefault(kv => kv.Value == sizeVal).Key ?? "";

            // Left alignment arrives as no value and becomes "", matching the left button's
            // SetAlign("").
            _currentAlign = GetString(formats, "align") ?? "";

            // Colours are only ever overwritten with a reported value, never cleared, unlike every
            // other field updated here.
            var color = GetString(formats, "color");
            if (color != null) _textColor = color;
            var bg = GetString(formats, "background");
            if (bg != null) _bgColor = bg;

            // Requests the re-render through InvokeAsync because this method is entered from a JS
            // interop call.
            InvokeAsync(StateHasChanged);
        }
        catch { }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Only a JSON true counts. A missing key, false, a string or a number all give false.
    /// </summary>
    private static bool GetBool(Dictionary<string, System.Text.Json.JsonElement> d, string key)
    {
        return d.TryGetValue(key, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.True;
    }

    /// <summary>
    /// Numbers are turned into strings so header levels match the string keys of
    /// _blockFormatReverseMap; for example, 2 becomes "2". GetInt32 throws on a non-integer, and
    /// that exception is caught in OnJsSelectionChanged.
    /// </summary>
    private static string? GetString(Dictionary<string, System.Text.Json.JsonElement> d, string key)
    {
        if (!d.TryGetValue(key, out var v)) return null;
        if (v.ValueKind == System.Text.Json.JsonValueKind.String) return v.GetString();
        // A boolean or object value gives null, the same as a missing key.
        if (v.ValueKind == System.Text.Json.JsonValueKind.Number) return v.GetInt32().ToString();
        return null;
    }
    #endregion

    #region Toolbar Actions
    /// <summary>
    /// Lets the browser side flip the named format on the current selection. The C# flags are not
    /// consulted, unlike ApplyFormat's callers.
    /// </summary>
    private async Task ToggleFormat(string format)
    {
        if (_jsModule == null) return;
        await _jsModule.InvokeVoidAsync("toggleFormat", _editorId, format);
    }

    /// <summary>
    /// Passing false removes a format; any other value sets it. The value is serialised as JSON, so
    /// a string, a number or a boolean each reach JS with its own type.
    /// </summary>
    private async Task ApplyFormat(string format, object? value)
    {
        if (_jsModule == null) return;
        await _jsModule.InvokeVoidAsync("applyFormat", _editorId, format, value);
    }

    /// <summary>
    /// Chooses between removing and setting from the last reported flag. For example, with
    /// subscript active the call sends script=false; otherwise it sends script="sub".
    /// </summary>
    private async Task ToggleSubscript() => await ApplyFormat("script", _isSubscript ? false : "sub");
    private async Task ToggleSuperscript() => await ApplyFormat("script", _isSuperscript ? false : "super");
    /// <summary>
    /// All three list toggles share the "list" format, so choosing a different list type replaces
    /// the current one rather than nesting.
    /// </summary>
    private async Task ToggleOrderedList() => await ApplyFormat("list", _isOrderedList ? false : "ordered");
    private async Task ToggleBulletList() => await ApplyFormat("list", _isBulletList ? false : "bullet");
    private async Task ToggleCheckList() => await ApplyFormat("list", _isCheckList ? false : "check");
    /// <summary>
    /// The indent value is a relative step string, "+1" or "-1", passed through unchanged.
    /// </summary>
    private async Task IndentMore() => await ApplyFormat("indent", "+1");
    private async Task IndentLess() => await ApplyFormat("indent", "-1");

    /// <summary>
    /// The chosen label is stored before the JS call so the dropdown keeps showing it even before
    /// the browser reports the new selection.
    /// </summary>
    private async Task OnBlockFormatDropdown(string displayName)
    {
        _currentBlockFormat = displayName;
        // An empty choice or any label outside the map, including "Normal", sends header=false.
        // For example, "Heading 3" maps to "3", is parsed to 3, and is sent as the number 3.
        if (string.IsNullOrEmpty(displayName) || !_blockFormatMap.TryGetValue(displayName, out var level))
        {
            await ApplyFormat("header", false);
        }
        else if (int.TryParse(level, out int lvl))
        {
            await ApplyFormat("header", lvl);
        }
    }

    /// <summary>
    /// Follows the same pattern as the block format: a mapped label sends its font name, while an
    /// empty or unknown label removes the font.
    /// </summary>
    private async Task OnFontFamilyDropdown(string displayName)
    {
        _currentFont = displayName;
        if (string.IsNullOrEmpty(displayName) || !_fontFamilyMap.TryGetValue(displayName, out var font))
        {
            await ApplyFormat("font", false);
        }
        else
        {
            await ApplyFormat("font", font);
        }
    }

    /// <summary>
    /// Follows the same pattern for sizes. For example, "Large" sends "large", and clearing the
    /// dropdown sends size=false.
    /// </summary>
    private async Task OnFontSizeDropdown(string displayName)
    {
        _currentSize = displayName;
        if (string.IsNullOrEmpty(displayName) || !_fontSizeMap.TryGetValue(displayName, out var size))
        {
            await ApplyFormat("size", false);
        }
        else
        {
            await ApplyFormat("size", size);
        }
    }

    /// <summary>
    /// The picker's value is sent unchanged, so the colour string format is whatever
    /// RennedexColorSelector produces.
    /// </summary>
    private async Task OnTextColorPicked(string color)
    {
        _textColor = color;
        await ApplyFormat("color", _textColor);
    }

    private async Task OnBgColorPicked(string color)
    {
        _bgColor = color;
        await ApplyFormat("background", _bgColor);
    }

    /// <summary>
    /// An empty string, used for left alignment, is converted to false so the align format is
    /// removed instead of set to "".
    /// </summary>
    private async Task SetAlign(string align)
    {
        _currentAlign = align;
        await ApplyFormat("align", string.IsNullOrEmpty(align) ? false : align);
    }

    /// <summary>
    /// Sends each inline and header format as its own removal call, in sequence. Blockquote, code
    /// block, list and indent are not among them and stay as they are.
    /// </summary>
    private async Task CleanFormatting()
    {
        if (_jsModule == null) return;
        // Clear all formats one by one
        await _jsModule.InvokeVoidAsync("applyFormat", _editorId, "bold", false);
        await _jsModule.InvokeVoidAsync("applyFormat", _editorId, "italic", false);
        await _jsModule.InvokeVoidAsync("applyFormat", _editorId, "underline", false);
        await _jsModule.InvokeVoidAsync("applyFormat", _editorId, "strike", false);
        await _jsModule.InvokeVoidAsync("applyFormat", _editorId, "script", false);
        await _jsModule.InvokeVoidAsync("applyFormat", _editorId, "color", false);
        await _jsModule.InvokeVoidAsync("applyFormat", _editorId, "background", false);
        await _jsModule.InvokeVoidAsync("applyFormat", _editorId, "font", false);
        await _jsModule.InvokeVoidAsync("applyFormat", _editorId, "size", false);
        await _jsModule.InvokeVoidAsync("applyFormat", _editorId, "header", false);
        await _jsModule.InvokeVoidAsync("applyFormat", _editorId, "align", false);
    }

    /// <summary>
    /// Both undo and redo do nothing before the JS module is loaded.
    /// </summary>
    private async Task OnUndo()
    {
        if (_jsModule != null)
            await _jsModule.InvokeVoidAsync("undo", _editorId);
    }

    private async Task OnRedo()
    {
        if (_jsModule != null)
            await _jsModule.InvokeVoidAsync("redo", _editorId);
    }

    /// <summary>
    /// The flag is flipped before the callback is awaited, so the parent receives the new state.
    /// </summary>
    private async Task ToggleFullscreen()
    {
        _isFullscreen = !_isFullscreen;
        if (FullScreenChanged.HasDelegate)
            await FullScreenChanged.InvokeAsync(_isFullscreen);
    }

    /// <summary>
    /// Only flips visibility. The panel component itself is created or removed by BuildRenderTree
    /// on the next render.
    /// </summary>
    private void ToggleAiPanel()
    {
        _showAiPanel = !_showAiPanel;
    }

    /// <summary>
    /// Lets the panel close itself, for example from its own close control, while this field stays
    /// the single source of visibility.
    /// </summary>
    private void OnAiPanelVisibleChanged(bool visible)
    {
        _showAiPanel = visible;
    }

    /// <summary>
    /// Replies are dropped while the editor is read-only or when the reply is empty; otherwise they
    /// are inserted at the cursor by JS.
    /// </summary>
    private async Task OnAiTextResponse(string text)
    {
        if (_jsModule == null || ReadOnly || string.IsNullOrEmpty(text)) return;
        await _jsModule.InvokeVoidAsync("insertText", _editorId, text);
    }
    #endregion

    #region Dialog Actions
    /// <summary>
    /// Clears both fields before showing the dialog so a new link starts blank.
    /// </summary>
    private void ShowLinkDialog()
    {
        _linkUrl = "";
        _linkText = "";
        _showLinkDialog = true;
    }

    private void CloseLinkDialog() => _showLinkDialog = false;

    /// <summary>
    /// A blank or whitespace-only URL closes the dialog without inserting anything; the text field
    /// may stay empty.
    /// </summary>
    private async Task InsertLink()
    {
        // The link text is passed even when empty, and JS decides how to handle a link without
        // text.
        if (_jsModule != null && !string.IsNullOrWhiteSpace(_linkUrl))
            await _jsModule.InvokeVoidAsync("insertLink", _editorId, _linkUrl, _linkText);
        _showLinkDialog = false;
    }

    private void ShowImageDialog()
    {
        _imageUrl = "";
        _showImageDialog = true;
    }

    private void CloseImageDialog() => _showImageDialog = false;

    /// <summary>
    /// Uses the same rule as InsertLink: the image is inserted only for a non-blank URL, and the
    /// dialog closes either way.
    /// </summary>
    private async Task InsertImage()
    {
        if (_jsModule != null && !string.IsNullOrWhiteSpace(_imageUrl))
            await _jsModule.InvokeVoidAsync("insertImage", _editorId, _imageUrl);
        _showImageDialog = false;
    }

    private void ShowVideoDialog()
    {
        _videoUrl = "";
        _showVideoDialog = true;
    }

    private void CloseVideoDialog() => _showVideoDialog = false;

    /// <summary>
    /// Uses the same rule: the video is inserted only for a non-blank URL, and the dialog closes
    /// either way.
    /// </summary>
    private async Task InsertVideo()
    {
        if (_jsModule != null && !string.IsNullOrWhiteSpace(_videoUrl))
            await _jsModule.InvokeVoidAsync("insertVideo", _editorId, _videoUrl);
        _showVideoDialog = false;
    }
    #endregion

    #region Export
    /// <summary>
    /// Maps the chosen label back to a format, builds the bytes and either hands them to OnExport
    /// or downloads them in the browser.
    /// </summary>
    private async Task OnExportSelected(string displayName)
    {
        if (_jsModule == null || string.IsNullOrEmpty(displayName))
            return;

        // Labels made by ToString for unknown enum values end here, because they have no lookup
        // entry.
        if (!_exportFormatLookup.TryGetValue(displayName, out var format))
            return;

        // Set and rendered before the awaits, and reset in the finally, so the flag returns to
        // false even when a JS call throws.
        _isExporting = true;
        StateHasChanged();

        try
        {
            RteExportResult result;
            // Each case fills result from a different source. The default case returns from inside
            // the try, which still runs the finally.
            switch (format)
            {
                case RteExportFormat.HtmlBlob:
                    {
                        var html = await _jsModule.InvokeAsync<string>("getHtml", _editorId);
                        result = new RteExportResult
                        {
                            Format = format,
                            Data = Encoding.UTF8.GetBytes(html),
                            FileName = "document.html",
                            MimeType = "text/html"
                        };
                        break;
                    }
                case RteExportFormat.HtmlPage:
                    {
                        // Passes "Document" as the page title and a null third argument to
                        // getFullHtmlPage.
                        var fullHtml = await _jsModule.InvokeAsync<string>("getFullHtmlPage", _editorId, "Document", (string?)null);
                        result = new RteExportResult
                        {
                            Format = format,
                            Data = Encoding.UTF8.GetBytes(fullHtml),
                            FileName = "document.html",
                            MimeType = "text/html"
                        };
                        break;
                    }
                case RteExportFormat.Docx:
                    {
                        // The DOCX bytes are produced in the browser and returned to .NET as a
                        // byte array.
                        var bytes = await _jsModule.InvokeAsync<byte[]>("exportDocxClient", _editorId, "Document");
                        result = new RteExportResult
                        {
                            Format = format,
                            Data = bytes,
                            FileName = "document.docx",
                            MimeType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document"
                        };
                        break;
                    }
                case RteExportFormat.Pdf:
                    {
                        // Built in .NET from the editor's HTML, by the converter the hub uses too.
                        var html = await _jsModule.InvokeAsync<string>("getHtml", _editorId);
                        result = new RteExportResult
                        {
                            Format = format,
                            Data = new Services.DocumentExport.RennedexHtmlToPdfConverter().ConvertToBytes(html, "Document"),
                            FileName = "document.pdf",
                            MimeType = "application/pdf"
                        };
                        break;
                    }
                // Guards formats that the lookup could produce but that have no case here; nothing
                // is exported or downloaded for them.
                default:
                    return;
            }

            // An attached handler replaces the download completely, so it alone decides what
            // happens with the file.
            if (OnExport.HasDelegate)
            {
                await OnExport.InvokeAsync(result);
            }
            else
            {
                await _jsModule.InvokeVoidAsync("downloadBlob", result.Data, result.FileName, result.MimeType);
            }
        }
        finally
        {
            _isExporting = false;
            StateHasChanged();
        }
    }
    #endregion

    #region Import
    /// <summary>
    /// Opens the hidden file picker through JS, keyed by the editor id.
    /// </summary>
    private async Task TriggerImport()
    {
        if (_jsModule != null)
            await _jsModule.InvokeVoidAsync("clickFileInput", _editorId);
    }

    /// <summary>
    /// Reads the picked file fully into memory, then sends it to the editor as DOCX or as HTML.
    /// Errors from reading or from JS propagate after the flag is reset.
    /// </summary>
    private async Task HandleFileImport(InputFileChangeEventArgs e)
    {
        if (_jsModule == null)
            return;

        var file = e.File;
        if (file == null)
            return;

        _isImporting = true;
        StateHasChanged();

        try
        {
            // The limit is 50 × 1024 × 1024 = 52,428,800 bytes. A larger file makes the read
            // stream throw instead of being cut short.
            await using var stream = file.OpenReadStream(maxAllowedSize: 50 * 1024 * 1024);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            var bytes = ms.ToArray();

            // The type is chosen only by the file name's extension, case-insensitively, so
            // "Report.DOCX" counts as DOCX.
            if (file.Name.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            {
                // The DOCX bytes are sent to JS as a base64 string for importDocx to convert.
                var base64 = Convert.ToBase64String(bytes);
                await _jsModule.InvokeVoidAsync("importDocx", _editorId, base64);
            }
            else
            {
                // Every file that is not DOCX is decoded as UTF-8 and loaded as HTML, replacing
                // the current content.
                var html = Encoding.UTF8.GetString(bytes);
                await _jsModule.InvokeVoidAsync("setContent", _editorId, html);
            }
        }
        finally
        {
            _isImporting = false;
            StateHasChanged();
        }
    }
    #endregion

    #region Language / Translation
    /// <summary>
    /// Seven codes have fixed names; any other code is upper-cased, so "it" shows as "IT". Two
    /// codes with the same display name, such as "xx" and "XX", cannot be told apart in the
    /// dropdowns.
    /// </summary>
    private string GetLanguageDisplayName(string code) => code switch
    {
        "en" => "English",
        "nb" => "Norsk",
        "de" => "Deutsch",
        "fr" => "Français",
        "es" => "Español",
        "sv" => "Svenska",
        "zh" => "中文",
        _ => code.ToUpperInvariant()
    };

    /// <summary>
    /// Builds the list in the order of AvailableLanguages. A null list leaves it empty.
    /// </summary>
    private void InitLanguageDisplayNames()
    {
        _languageDisplayNames.Clear();
        foreach (var lang in AvailableLanguages ?? [])
        {
            _languageDisplayNames.Add(GetLanguageDisplayName(lang));
        }
    }

    /// <summary>
    /// Only called while the language bar is shown, which needs at least two languages, so
    /// _activeLanguageInternal has been set from the first of them in OnInitialized.
    /// </summary>
    private string GetCurrentLanguageDisplay()
    {
        return GetLanguageDisplayName(_activeLanguageInternal!);
    }

    /// <summary>
    /// Turns the chosen display name back into a code. Choosing the language already active is
    /// ignored.
    /// </summary>
    private async Task OnLanguageSelected(string displayName)
    {
        // Matches by display name, so with duplicate names the first matching code in
        // AvailableLanguages wins.
        var targetLang = AvailableLanguages!.FirstOrDefault(c => GetLanguageDisplayName(c) == displayName);
        if (targetLang == null || targetLang == _activeLanguageInternal)
            return;

        await SwitchLanguageAsync(targetLang);
    }

    /// <summary>
    /// The order matters: the editor's HTML is saved under the old code before
    /// _activeLanguageInternal changes. If these steps were swapped, the unsaved edits would be
    /// stored under the new language or lost.
    /// </summary>
    private async Task SwitchLanguageAsync(string targetLang)
    {
        if (_jsModule == null) return;

        // Save current editor content to store
        var currentHtml = await _jsModule.InvokeAsync<string>("getHtml", _editorId);
        // Overwrites whatever the store held for the old language with the editor's current HTML.
        _languageStore[_activeLanguageInternal!] = currentHtml;

        // Load target content
        _activeLanguageInternal = targetLang;
        // Also writes the parameter property, although rendering reads only
        // _activeLanguageInternal.
        ActiveLanguage = targetLang;
        // A language with no stored entry opens as an empty editor.
        var targetHtml = _languageStore.GetValueOrDefault(targetLang, "");
        await _jsModule.InvokeVoidAsync("setContent", _editorId, targetHtml);

        // Notify parent of changes
        if (ActiveLanguageChanged.HasDelegate)
            await ActiveLanguageChanged.InvokeAsync(targetLang);
        // The parent receives a copy, so changing the dictionary it gets does not affect
        // _languageStore.
        if (LanguageContentChanged.HasDelegate)
            await LanguageContentChanged.InvokeAsync(new Dictionary<string, string>(_languageStore));

        // Re-renders so the language dropdown and the "Translate to" list reflect the new active
        // language.
        StateHasChanged();
    }

    /// <summary>
    /// Translates the editor's current HTML, not the stored entry, into the chosen language and
    /// stores the result under that language's code.
    /// </summary>
    private async Task TranslateToLanguage(string targetDisplayName)
    {
        // Uses the same display-name reverse lookup as OnLanguageSelected. Without a config or a
        // loaded module nothing happens.
        var targetLang = AvailableLanguages!.FirstOrDefault(c => GetLanguageDisplayName(c) == targetDisplayName);
        if (targetLang == null || LlmConfig == null || _jsModule == null)
            return;

        // The progress state is reset and rendered before any await, so the progress span replaces
        // the translate dropdown at once.
        _isTranslating = true;
        _translationTarget = targetDisplayName;
        _translationProgress = 0f;
        StateHasChanged();

        try
        {
            // Unsaved edits in the editor are included, because the source HTML is read live.
            var currentHtml = await _jsModule.InvokeAsync<string>("getHtml", _editorId);
            var translator = new Services.DocumentExport.RennedexLlmTranslator();

            // Progress<T> posts each report to the synchronization context captured here, and
            // InvokeAsync then schedules the re-render on the renderer.
            var progress = new Progress<Services.DocumentExport.LlmTranslationProgress>(p =>
            {
                _translationProgress = p.PercentComplete;
                if (OnTranslationProgress.HasDelegate)
                    OnTranslationProgress.InvokeAsync(new RteTranslationProgress
                    {
                        TotalChunks = p.TotalChunks,
                        CompletedChunks = p.CompletedChunks,
                        TargetLanguage = targetLang
                    });
                InvokeAsync(StateHasChanged);
            });

            // Translator failures propagate to the caller; the finally below still clears the
            // translating state.
            var translatedHtml = await translator.TranslateHtmlAsync(
                currentHtml, targetLang, LlmConfig.ApiKey, LlmConfig.EndpointUrl,
                LlmConfig.ModelName, LlmConfig.SystemPrompt, progress);

            // Replaces any earlier content for the target language without asking.
            _languageStore[targetLang] = translatedHtml;

            // In OneShot mode the translation also becomes the editor's active content at once. In
            // other modes the editor stays on the source language and the translation is seen
            // after switching.
            if (LanguageMode == RteLanguageMode.OneShot)
            {
                _activeLanguageInternal = targetLang;
                ActiveLanguage = targetLang;
                await _jsModule.InvokeVoidAsync("setContent", _editorId, translatedHtml);
            }

            // Sends a copy of the whole store, now including the new translation.
            if (LanguageContentChanged.HasDelegate)
                await LanguageContentChanged.InvokeAsync(new Dictionary<string, string>(_languageStore));
        }
        finally
        {
            // Cleared in every outcome so the translate dropdown comes back.
            _isTranslating = false;
            StateHasChanged();
        }
    }
    #endregion

    #region Public API
    /// <summary>
    /// Returns "" before the JS module has loaded, which is indistinguishable from an empty
    /// document.
    /// </summary>
    public async Task<string> GetHtmlAsync()
    {
        if (_jsModule == null) return "";
        return await _jsModule.InvokeAsync<string>("getHtml", _editorId);
    }

    public async Task SetContentAsync(string html)
    {
        if (_jsModule == null) return;
        await _jsModule.InvokeVoidAsync("setContent", _editorId, html);
    }

    public async Task FocusAsync()
    {
        if (_jsModule != null)
            await _jsModule.InvokeVoidAsync("focus", _editorId);
    }

    /// <summary>
    /// A null title becomes "Document", the same title the HTML Page export uses.
    /// </summary>
    public async Task<string> GetFullHtmlPageAsync(string? title = null)
    {
        if (_jsModule == null) return "";
        return await _jsModule.InvokeAsync<string>("getFullHtmlPage", _editorId, title ?? "Document", null);
    }

    /// <summary>
    /// The active language's entry is refreshed from the editor before the copy is taken. Before
    /// the JS module loads, or with no language, the store is returned as it stands.
    /// </summary>
    public async Task<Dictionary<string, string>> GetAllLanguageContentAsync()
    {
        if (_jsModule != null && _activeLanguageInternal != null)
        {
            var currentHtml = await _jsModule.InvokeAsync<string>("getHtml", _editorId);
            _languageStore[_activeLanguageInternal] = currentHtml;
        }
        return new Dictionary<string, string>(_languageStore);
    }

    /// <summary>
    /// Codes outside AvailableLanguages are ignored. The active code itself is not excluded, so
    /// passing it re-saves the editor HTML and loads it back.
    /// </summary>
    public async Task SetActiveLanguageAsync(string languageCode)
    {
        if (AvailableLanguages?.Contains(languageCode) == true)
            await SwitchLanguageAsync(languageCode);
    }

    /// <summary>
    /// Writes only the store. If languageCode is the active language, the editor is not updated,
    /// and the next switch away overwrites this entry with the editor's HTML.
    /// </summary>
    public void SetLanguageContent(string languageCode, string html)
    {
        _languageStore[languageCode] = html;
    }
    #endregion

    #region Inject
    /// <summary>
    /// Supplied by dependency injection and used only for the module import in OnAfterRenderAsync;
    /// every later call goes through _jsModule.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    #endregion
}
