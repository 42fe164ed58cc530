/*
 * Keeps the editor's UI state and small event handlers for a landing-page component. It holds
 * expand/collapse flags for the settings panels and property groups. It has setters that write one
 * field into `_doc` and then report the change through a shared hook. Image picking is wired
 * through a stored callback, and the three toolbar menus close each other. Sidebar tab switches
 * reload the HTML or CSS editor text. There are static render helpers, and async disposal leaves
 * the hub session before releasing the hub connection and the JS module.
 */
namespace Rennedex.PowerTools.Components.Tools;

#region using
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using global::SignalRChat.Hubs;
using global::SignalRChat;
using global::SignalRChat.ViewModels;
using global::Rennedex.PowerTools.Widgets;
using global::Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
#endregion using
public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
{
  #region Fields

  /// <summary>
  /// The seven page-settings panel flags start collapsed. Each flag is flipped by its own toggle
  /// below, independently of the others, so any number of panels can be open at once.
  /// </summary>
  bool   _generalSettingsExpanded     = false;
  bool   _showGdprDevHooks            = false;
  bool   _showRemoteGdprInfo          = false;
  bool   _menuSettingsExpanded        = false;
  bool   _seoSettingsExpanded         = false;
  bool   _jsSettingsExpanded          = false;
  bool   _bgSettingsExpanded          = false;

  void ToggleGeneralSettings() => _generalSettingsExpanded = !_generalSettingsExpanded;
  void ToggleGdprDevHooks()    => _showGdprDevHooks        = !_showGdprDevHooks;
  void ToggleRemoteGdprInfo()  => _showRemoteGdprInfo      = !_showRemoteGdprInfo;
  void ToggleMenuSettings()    => _menuSettingsExpanded    = !_menuSettingsExpanded;
  void ToggleSeoSettings()     => _seoSettingsExpanded     = !_seoSettingsExpanded;
  void ToggleJsSettings()      => _jsSettingsExpanded      = !_jsSettingsExpanded;
  void ToggleBgSettings()      => _bgSettingsExpanded      = !_bgSettingsExpanded;

  /// <summary>True when the tab's document is the page the menu is taken from.</summary>
  bool IsMenuSourceTab(LandingPageTab t) => t.Document.Id == _doc.Menu.MenuSourcePageId;

  /// <summary>Opens the image library to pick the open graph image.</summary>
  void PickOgImage()
  {
    // The "og-image" key becomes the picker's context type. The lambda runs only when the picker
    // later delivers a URL: it stores the URL in the metadata and then passes the same value to
    // the change hook.
    OpenImageLibrary("og-image", url =>
    {
      _doc.Metadata.OgImageUrl = url;
      OnMetaOgImageChanged(url);
    });
  }

  // ── Background fields ──────────────────────────────────────────────────────

  void SetBackgroundMode(LandingPageBackgroundMode mode)
  {
    // Each background setter below follows the same order. It writes one property of
    // `_doc.Background` and then calls `OnBackgroundPropertyChanged`, so every edit goes through
    // the one shared hook.
    _doc.Background.Mode = mode;
    OnBackgroundPropertyChanged();
  }

  /// <summary>Turns the animated background on or off.</summary>
  void OnBgAnimatedChanged(bool v)
  {
    _doc.Background.Animated = v;
    OnBackgroundPropertyChanged();
  }

  /// <summary>Updates the default (base) background color.</summary>
  void OnBgDefaultColorChange(string color)
  {
    _doc.Background.BackgroundColor = color;
    OnBackgroundPropertyChanged();
  }

  /// <summary>Adds a new color to the animated background gradient cycle.</summary>
  void OnBgAddColor()
  {
    // Appends a fixed rgba value with 0.5 alpha. Nothing checks for duplicates, so repeated clicks
    // add identical entries to the gradient list.
    _doc.Background.Colors.Add("rgba(128,128,255,0.5)");
    OnBackgroundPropertyChanged();
  }

  /// <summary>Updates the background image URL.</summary>
  void OnBgImageUrl(string v)
  {
    _doc.Background.ImageUrl = v;
    OnBackgroundPropertyChanged();
  }

  /// <summary>Opens the image library to pick a background image.</summary>
  void PickBgImage()
  {
    // Same callback pattern as the open graph picker, but under the "bg-image" key. The chosen URL
    // replaces `ImageUrl` and is then reported through the background hook.
    OpenImageLibrary("bg-image", url =>
    {
      _doc.Background.ImageUrl = url;
      OnBackgroundPropertyChanged();
    });
  }

  /// <summary>Updates the background image size (CSS shorthand).</summary>
  void OnBgImageSize(string v)
  {
    _doc.Background.BackgroundSize = v;
    OnBackgroundPropertyChanged();
  }

  /// <summary>Updates the background image position.</summary>
  void OnBgImagePosition(string v)
  {
    _doc.Background.BackgroundPosition = v;
    OnBackgroundPropertyChanged();
  }

  /// <summary>Updates the background image repeat.</summary>
  void OnBgImageRepeat(string v)
  {
    _doc.Background.BackgroundRepeat = v;
    OnBackgroundPropertyChanged();
  }

  /// <summary>Updates the background image attachment.</summary>
  void OnBgImageAttachment(string v)
  {
    _doc.Background.BackgroundAttachment = v;
    OnBackgroundPropertyChanged();
  }

  /// <summary>Updates the fallback color rendered behind the background image.</summary>
  void OnBgImageBgColor(string v)
  {
    _doc.Background.ImageBackgroundColor = v;
    OnBackgroundPropertyChanged();
  }

  // ── Sidebar (right panel) tab and collection visibility ───────────────────
  string  _sidebarTab         = "properties"; // "properties" | "html" | "css"
  /// <summary>
  /// Chooses whether the HTML tab shows the selected element or the whole page. `ShowSelectedHtml`
  /// and `ShowPageHtml` set it before reloading the editor.
  /// </summary>
  string  _htmlEditorMode     = "selected";   // "selected" | "page"

  // ── Sidebar drag-to-reorder ───────────────────────────────────────────────
  string?           _dragSidebarId;          // id of the tab being dragged
  /// <summary>
  /// Both drag ids are cleared together by `EndSidebarDrag`.
  /// </summary>
  string?           _dropTargetSidebarId;    // id of the tab being hovered over

  /// <summary>
  /// Only the content group starts expanded; the other eight property groups start collapsed.
  /// </summary>
  bool _propsGroupContentExpanded = true;
  bool _propsGroupSectionExpanded = false;
  bool _propsGroupCarouselExpanded = false;
  bool _propsGroupBackgroundExpanded = false;
  bool _propsGroupStyleExpanded = false;
  bool _propsGroupSizeExpanded = false;
  bool _propsGroupSpacingExpanded = false;
  bool _propsGroupLinkExpanded = false;
  bool _propsGroupLayoutExpanded = false;

  /// <summary>
  /// Flips the flag that matches the group name. The "bgimage" key maps to
  /// `_propsGroupBackgroundExpanded`. An unknown name matches no case and changes nothing, and
  /// groups do not close one another.
  /// </summary>
  void TogglePropsGroup(string group)
   {
    switch (group)
     {
      case "content":    _propsGroupContentExpanded    = !_propsGroupContentExpanded;    break;
      case "section":    _propsGroupSectionExpanded    = !_propsGroupSectionExpanded;    break;
      case "carousel":   _propsGroupCarouselExpanded   = !_propsGroupCarouselExpanded;   break;
      case "bgimage":    _propsGroupBackgroundExpanded = !_propsGroupBackgroundExpanded; break;
      case "style":      _propsGroupStyleExpanded      = !_propsGroupStyleExpanded;      break;
      case "size":       _propsGroupSizeExpanded       = !_propsGroupSizeExpanded;       break;
      case "spacing":    _propsGroupSpacingExpanded    = !_propsGroupSpacingExpanded;    break;
      case "link":       _propsGroupLinkExpanded       = !_propsGroupLinkExpanded;       break;
      case "layout":     _propsGroupLayoutExpanded     = !_propsGroupLayoutExpanded;     break;
    }
   return;
  }

  // ── LandingPageSettings Content Panel ───────────────────────────────────────────

  /// <summary>Opens the image picker with the given field key binding.</summary>
  void OpenImageLibrary(string fieldKey, Action<string> callback)
   {
    // Picker state is three fields. A new call replaces the previously stored callback, so only
    // the latest caller receives the chosen URL.
    _showImagePickerInline = true;
    _currentImageContextType = fieldKey;
    _imagePickerCallback = callback;
    return;
   }

  // ── Image on-page menu + default menu ────────────────────────────────────

  static void IgnoreValue(string value) {}

  /// <summary>
  /// The carousel picker uses its own flag rather than `OpenImageLibrary`, so no callback or
  /// context key is stored for it.
  /// </summary>
  void OpenCarouselImagePicker() => _showCarouselImagePicker = true;

  /// <summary>
  /// Clearing both the key and the settings object closes the image settings view.
  /// </summary>
  void CloseImageSettings()
  {
    _selectedImageFieldKey = null;
    _selectedImageSettings = null;
  }

  /// <summary>
  /// These handlers write through `_selectedImageSettings` without a null check. They therefore
  /// rely on image settings being open, meaning `CloseImageSettings` has not cleared it, and each
  /// then calls the shared image hook.
  /// </summary>
  void OnImageAltTextChanged(string v)     { _selectedImageSettings.AltText     = v; OnImageSettingsChanged(); }
  void OnImageObjectFitChanged(string v)   { _selectedImageSettings.ObjectFit   = v; OnImageSettingsChanged(); }
  void OnImageEffectChanged(string v)      { _selectedImageSettings.Effect      = v; OnImageSettingsChanged(); }
  void OnImageEffectColorChanged(string v) { _selectedImageSettings.EffectColor = v; OnImageSettingsChanged(); }
  void OnImageEffectSpeedChanged(double v) { _selectedImageSettings.EffectSpeed = v; OnImageSettingsChanged(); }

  #endregion helpers

  #region Drag-and-drop — element palette

  /// <summary>
  /// Acts only when the palette drag is a section: it adds a section of the dragged component type,
  /// then clears the drag type. Any other drag type is left for `OnPaletteDropAnywhere` to clear.
  /// </summary>
  void OnPaletteSectionDrop()   { if (_paletteDragType == "section") { AddSectionFromPalette(_paletteDragComponentType); _paletteDragType = null; } }
  /// <summary>
  /// Clears the drag type whatever it was, so a drop outside any target still ends the palette
  /// drag.
  /// </summary>
  void OnPaletteDropAnywhere()  { _paletteDragType = null; }
             // drop anywhere completes the drag

  #endregion Drag-and-drop — element palette

  #region Desktop/mobile view variables

  /// <summary>Sets the device preview mode ("responsive", "desktop", "tablet", "android", "iphone").</summary>
  void SetDeviceMode(string mode)     => _deviceMode = mode;

  /// <summary>
  /// Flips the AI chat panel between shown and hidden on each call.
  /// </summary>
  void ToggleAiChatPanel()            => _showAiChatPanel = !_showAiChatPanel;

  /// <summary>
  /// The collapse and expand methods assign fixed values rather than flipping them, so repeated
  /// calls leave the same state.
  /// </summary>
  void CollapseLeftPanel()            => _leftPanelCollapsed  = true;
  void ExpandLeftPanel()              => _leftPanelCollapsed  = false;
  void CollapseRightPanel()           => _rightPanelCollapsed = true;
  void ExpandRightPanel()             => _rightPanelCollapsed = false;

  #endregion Desktop/mobile view variables

  #region HTML and CSS editor

  /// <summary>
  /// Unlike the HTML and CSS tabs, the properties tab reloads no editor content.
  /// </summary>
  void ShowPropertiesTab() => _sidebarTab = "properties";

  void ShowHtmlTab()
  {
    // The tab is set and then the editor text is reloaded, so each switch to this tab refreshes
    // its content.
    _sidebarTab = "html";
    LoadHtmlEditorContent();
  }

  void ShowCssTab()
  {
    _sidebarTab = "css";
    LoadCssEditorContent();
  }

  void ShowSelectedHtml()
  {
    // The mode is stored before `LoadHtmlEditorContent` runs.
    _htmlEditorMode = "selected";
    LoadHtmlEditorContent();
  }

  void ShowPageHtml()
  {
    _htmlEditorMode = "page";
    LoadHtmlEditorContent();
  }

  void SyncHtmlEditorScroll()
  {
    // This is a no-op until `_jsModule` is set. The returned task is discarded, so the call does
    // not wait for the scroll sync and does not observe its errors.
    if (_jsModule is not null)
      _ = _jsModule.InvokeVoidAsync("syncEditorScroll", _editorId, "rennedex-lp-html-textarea");
  }

  void SyncCssEditorScroll()
  {
    if (_jsModule is not null)
      _ = _jsModule.InvokeVoidAsync("syncEditorScroll", _editorId, "rennedex-lp-css-textarea");
  }

  #endregion HTML and CSS editor

  #region Mode switching

  /// <summary>
  /// Both mode switches delegate to `SetMode` and return its task for the caller to await.
  /// </summary>
  Task SwitchToEditMode() => SetMode(LandingPageMode.Edit);
  Task SwitchToViewMode() => SetMode(LandingPageMode.View);

  /// <summary>
  /// `_propsTab` is a separate selector from `_sidebarTab`.
  /// </summary>
  void ShowPageSettingsTab() => _propsTab = "page-settings";
  void ShowComponentsTab()   => _propsTab = "components";

  #endregion Mode switching

  #region Toolbar actions

  /// <summary>
  /// Each menu toggle flips its own flag and forces the other two closed, so these methods leave at
  /// most one of the file, template and help menus open.
  /// </summary>
  void ToggleFileMenu()
  {
    _showFileMenu = !_showFileMenu;
    _showTemplateMenu = false;
    _showHelpMenu = false;
  }

  /// <summary>
  /// Closes only the file menu; the template and help flags are left alone.
  /// </summary>
  void CloseFileMenu() => _showFileMenu = false;

  void ToggleTemplateMenu()
  {
    _showTemplateMenu = !_showTemplateMenu;
    _showFileMenu = false;
    _showHelpMenu = false;
  }

  void CloseTemplateMenu() => _showTemplateMenu = false;

  void ToggleHelpMenu()
  {
    _showHelpMenu = !_showHelpMenu;
    _showFileMenu = false;
    _showTemplateMenu = false;
  }

  void CloseHelpMenu() => _showHelpMenu = false;

  /// <summary>
  /// Each help shortcut passes a fixed topic to `OpenHelp`.
  /// </summary>
  void OpenShortcutsHelp()    => OpenHelp(HelpTopic.Shortcuts);
  void OpenBusinessPageHelp() => OpenHelp(HelpTopic.BusinessPage);
  void OpenGdprHelp()         => OpenHelp(HelpTopic.Gdpr);
  void OpenRecruitingHelp()   => OpenHelp(HelpTopic.Recruiting);

  /// <summary>
  /// The project name and base URL are assigned directly, with no change hook, unlike the
  /// background setters.
  /// </summary>
  void ToggleProjectSettings()             => _showProjectSettings = !_showProjectSettings;
  void CloseProjectSettings()              => _showProjectSettings = false;
  void OnProjectNameChanged(string v)      => _project.Name = v;
  void OnProjectBaseUrlChanged(string v)   => _project.BaseUrl = v;

  /// <summary>
  /// Flips the history panel between shown and hidden on each call.
  /// </summary>
  void ToggleHistory() => _showHistory = !_showHistory;

  /// <summary>Returns the document to its first recorded state.</summary>
  void RevertToInitialState() => _undoRedo.GoToState(0, _doc);

  /// <summary>
  /// A null input value becomes an empty string.
  /// </summary>
  void OnRenameDraftInput(ChangeEventArgs e) => _renameDraft = e.Value?.ToString() ?? string.Empty;

  // ── New: Project ──────────────────────────────────────────────────────────

  void FileMenuNewProject()
  {
    // The menu is closed and only the confirmation flag is raised; no project is replaced here.
    _showFileMenu = false;
    _showNewProjectConfirm = true;
  }

  /// <summary>
  /// Closes the file menu first, then opens the new-page popup.
  /// </summary>
  void FileMenuNewPage()
  {
    _showFileMenu = false;
    OpenNewPagePopup();
  }

  /// <summary>
  /// Closes the file menu first, then opens the file picker.
  /// </summary>
  void FileMenuOpenProject()
  {
    _showFileMenu = false;
    OpenIsalFilePicker();
  }

  #endregion Toolbar actions

  #region Inspector panel state
  /// <summary>
  /// Finds the selected sub-component by id with `FirstOrDefault`. Nothing happens if there is no
  /// selection or the id is not found. The value is stored unclamped before the change hook runs.
  /// </summary>
  void OnTextWidthSliderChanged(double v) { if (_selectedComponentId is not null) { var sc = _doc.SubComponents.FirstOrDefault(x => x.Id == _selectedComponentId); if (sc is not null) { sc.TextContainerWidthPercent = v; OnSubComponentPropertyChanged(sc); } } }
  /// <summary>
  /// Only values from 0.5 to 3 inclusive are kept; anything else clears the override to null. For
  /// example, 2.5 is stored, while 0.4 and 4 both become null.
  /// </summary>
  void OnFontSizeSliderChanged(double v)   { if (_selectedComponentId is not null) { var sc = _doc.SubComponents.FirstOrDefault(x => x.Id == _selectedComponentId); if (sc is not null) { sc.TemplateFontSizeOverride = v is >= 0.5 and <= 3 ? v : null; OnSubComponentPropertyChanged(sc); } } }

  bool IsSelectedComponent(LandingPageSubComponent sc) => sc.Id == _selectedComponentId;
  bool IsSelectedOfType(LandingPageSubComponent sc, string type) => sc.Id == _selectedComponentId && sc.SubComponentType == type;
  /// <summary>
  /// True only for the selected component when its type is one of the four card types: FeatureCard,
  /// TestimonialCard, PricingTier or CarouselItem.
  /// </summary>
  bool IsSelectedCard(LandingPageSubComponent sc) =>
    sc.Id == _selectedComponentId &&
    (sc.SubComponentType == "FeatureCard" || sc.SubComponentType == "TestimonialCard" || sc.SubComponentType == "PricingTier" || sc.SubComponentType == "CarouselItem");
  /// <summary>
  /// Grid selection is tracked by `_selectedGridId`, not by `_selectedComponentId`.
  /// </summary>
  bool IsSelectedGrid(LandingPageSubComponent c) => c.Id == _selectedGridId && c.SubComponentType == "Grid";
  /// <summary>
  /// Matches a field when its key is among the keys related to the currently selected field.
  /// </summary>
  bool IsRelatedField(LandingPageField f) => GetRelatedFieldKeys(_selectedFieldKey).Contains(f.Key);

  /// <summary>
  /// Each formatting button passes a command name with a null value to `FormatSelection`.
  /// </summary>
  Task FormatBold()         => FormatSelection("bold", null);
  Task FormatItalic()       => FormatSelection("italic", null);
  Task FormatUnderline()    => FormatSelection("underline", null);
  Task FormatBulletList()   => FormatSelection("insertUnorderedList", null);
  Task FormatNumberedList() => FormatSelection("insertOrderedList", null);

  /// <summary>
  /// Alignment is passed as a capitalized direction word to the matching text, button or grid
  /// method.
  /// </summary>
  void AlignTextLeft()     => AlignText("Left");
  void AlignTextCenter()   => AlignText("Center");
  void AlignTextRight()    => AlignText("Right");
  void AlignButtonLeft()   => AlignButton("Left");
  void AlignButtonCenter() => AlignButton("Center");
  void AlignButtonRight()  => AlignButton("Right");
  void AlignGridLeft()     => AlignGrid("Left");
  void AlignGridCenter()   => AlignGrid("Center");
  void AlignGridRight()    => AlignGrid("Right");

  /// <summary>
  /// Each style toggle names a text style field by key.
  /// </summary>
  void ToggleBoldStyle()      => ToggleTextStyleField("text_bold");
  void ToggleItalicStyle()    => ToggleTextStyleField("text_italic");
  void ToggleUnderlineStyle() => ToggleTextStyleField("text_underline");

  /// <summary>
  /// A null input value becomes an empty string before the change handler runs.
  /// </summary>
  void OnButtonLinkTypeInput(ChangeEventArgs e)   => OnButtonLinkTypeChanged(e.Value?.ToString() ?? string.Empty);
  void OnButtonLinkTargetInput(ChangeEventArgs e) => OnButtonLinkTargetChanged(e.Value?.ToString() ?? string.Empty);

  /// <summary>
  /// Toggles the visibility of `_selectedSection`.
  /// </summary>
  void OnSectionVisibilityToggled(bool val) => ExecuteToggleVisibility(_selectedSection);
  #endregion Inspector panel state

  #region Render helpers

  /// <summary>
  /// These prompts are static and shared by every instance. `AddMarkupContent` renders the
  /// paragraph tags as markup rather than as text.
  /// </summary>
  static readonly RenderFragment RemoveSectionBackgroundPrompt = builder =>
    builder.AddMarkupContent(0, "<p>Remove the background image from this section?</p>");

  static readonly RenderFragment ReplaceProjectPrompt = builder =>
    builder.AddMarkupContent(0, "<p>Loading a new template will replace the current project, including all open pages. What would you like to do with the current project?</p>");

  /// <summary>
  /// Each option helper wraps the label from its label function in a span, using fixed sequence
  /// numbers 0 and 1.
  /// </summary>
  static RenderFragment BgSizeOption(string v) => builder =>
  {
    builder.OpenElement(0, "span");
    builder.AddContent(1, BgSizeLabel(v));
    builder.CloseElement();
  };

  static RenderFragment BgRepeatOption(string v) => builder =>
  {
    builder.OpenElement(0, "span");
    builder.AddContent(1, BgRepeatLabel(v));
    builder.CloseElement();
  };

  static RenderFragment BgPositionOption(string v) => builder =>
  {
    builder.OpenElement(0, "span");
    builder.AddContent(1, BgPositionLabel(v));
    builder.CloseElement();
  };

  /// <summary>
  /// True only for the PlainText, Text and Number field types.
  /// </summary>
  static bool IsPlainInputField(LandingPageField f) =>
    f.FieldType == LandingPageFieldType.PlainText || f.FieldType == LandingPageFieldType.Text || f.FieldType == LandingPageFieldType.Number;

  static bool IsInlineStyledType(LandingPageSubComponent sc) =>
    sc.SubComponentType is "Button" or "Text" or "Image" or "Grid";

  static bool IsVisibleInEditor(LandingPageSubComponent sc) => !sc.IsEditorHidden;

  static bool IsNotPopupTemplate(LandingPageTemplate t) => t.Behavior != LandingPageBehavior.Popup;

  /// <summary>
  /// Null slugs become empty strings and are then filtered out, so only non-empty slugs remain. The
  /// query is lazy and runs each time it is enumerated.
  /// </summary>
  static IEnumerable<string> GetTabSlugs(IEnumerable<LandingPageTab> tabs) =>
    tabs.Select(t => t.Document.Metadata.Slug ?? string.Empty).Where(s => !string.IsNullOrEmpty(s));

  /// <summary>
  /// Trims the input and parses it with the invariant culture; anything that does not parse gives
  /// 0. For example, " 1.5 " becomes 1.5, while "1fr" and "abc" both become 0.
  /// </summary>
  static double ParseTrackFraction(string p) =>
    double.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0d;

  /// <summary>
  /// Keeps at most two decimals and appends "fr". For example, 2 becomes "2fr" and 0.333 becomes
  /// "0.33fr".
  /// </summary>
  static string FormatTrackFraction(double p) => p.ToString("0.##", CultureInfo.InvariantCulture) + "fr";

  #endregion Render helpers

  /// <summary>
  /// Sends "LeaveSession" first while the connection is still usable. Any failure is swallowed so
  /// disposal continues, then the hub connection is disposed and finally the JS module.
  /// </summary>
  public async ValueTask DisposeAsync()
   {
    // Leave the hub if still in a session
    if (_hubConnection is not null)
      try { await _hubConnection.InvokeAsync("LeaveSession", _sessionId); } catch { }
    if (_hubConnection is not null) await _hubConnection.DisposeAsync();
    if (_jsModule is not null) await _jsModule.DisposeAsync();
   }

  #region Drag-and-drop — element sidebar reordering

  /// <summary>
  /// Resets both the dragged and the hovered sidebar id, ending any sidebar reorder drag.
  /// </summary>
  void EndSidebarDrag()
  {
    _dragSidebarId = null;
    _dropTargetSidebarId = null;
  }

  #endregion Drag-and-drop — sidebar reordering
}
