/*
 * Builds the editor's panel UI pieces and routes their events back into the component's private
 * state. It renders the AI chat panel for mobile and tablet, plus the mobile tool list and tool
 * grid, all through hand-written RenderTreeBuilder calls. It also holds the handlers for the
 * colour pickers, tab renaming, toasts, history and the adjustment panels. The snap, align,
 * distribute, boolean, history and panel-close handlers are thin wrappers that pass a fixed
 * argument to a shared method. The adjustment handlers parse the raw ChangeEventArgs value, fall
 * back to a neutral default when parsing fails, and hand a per-layer setter lambda to
 * SetLayerAdjustment or ResetLayerAdjustment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Controls;
using System.Text.Json;
using Rennedex.PowerTools.Ai.Abstractions;
using Rennedex.PowerTools.Components.Ai;
using System.Runtime.CompilerServices;

namespace Rennedex.PowerTools.Components.Tools
{
    /// <summary>
    /// Image Editor Tool - Professional inline image editing component
    /// Full implementation with layers, adjustments, effects, and non-destructive processing
    /// </summary>
    public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
    {
        // ---- AI chat panels ----

        private void RenderMobileAiChatPanel(RenderTreeBuilder builder)
        {
            // Mobile and tablet share one builder; they differ only in which visibility field the
            // VisibleChanged callback writes back to, so closing the panel from inside clears the
            // right flag.
            RenderAiChatPanel(builder, _mobileAiChat, v => _mobileAiChat = v);
        }

        private void RenderTabletAiChatPanel(RenderTreeBuilder builder)
        {
            RenderAiChatPanel(builder, _tabletAiChat, v => _tabletAiChat = v);
        }

        private void RenderAiChatPanel(RenderTreeBuilder builder, bool visible, Action<bool> setVisible)
        {
            // The sequence numbers 0 to 10 are constants at this call site, which is what Blazor's
            // diffing expects; keep them fixed rather than computed when adding parameters.
            builder.OpenComponent<RennedexAiChatPanel>(0);
            builder.AddComponentParameter(1, "AiKeys", AiKeys);
            builder.AddComponentParameter(2, "SystemPrompt", AiChatSkillPrimer);
            builder.AddComponentParameter(3, "EnabledCapabilities", AiCapabilities.All);
            // The method is handed over as a delegate, not called here, so the layer images are
            // built only when the chat panel invokes it.
            builder.AddComponentParameter(4, "VisionContextProvider", new Func<Task<List<(byte[], string)>>>(BuildLayerContext));
            // Creating callbacks with this as the receiver makes the editor re-render after each
            // AI response handler finishes.
            builder.AddComponentParameter(5, "OnTextResponse", EventCallback.Factory.Create<string>(this, new Func<string, Task>(HandleAiTextResponse)));
            builder.AddComponentParameter(6, "OnImageResponse", EventCallback.Factory.Create<AiImage>(this, new Func<AiImage, Task>(HandleAiImageResponse)));
            builder.AddComponentParameter(7, "ComposerPlaceholder", L("ImageEditor_AiChat_Composer_Placeholder", "Ask the AI about this image… "));
            builder.AddComponentParameter(8, "Visible", visible);
            // Together with Visible this forms a two-way binding: the chat panel reports its new
            // visibility and setVisible stores it in the caller's field.
            builder.AddComponentParameter(9, "VisibleChanged", EventCallback.Factory.Create<bool>(this, setVisible));
            // The layer-context dropdown is passed as a RenderFragment, so the chat panel decides
            // where and when this extra row is drawn inside its composer settings.
            builder.AddAttribute(10, "ExtraComposerConfigRows", (RenderFragment)RenderAiLayerContextRow);
            builder.CloseComponent();
        }

        private void RenderAiLayerContextRow(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "class", "rennedex-ai-chat-modelrow-label");
            builder.AddContent(2, L("ImageEditor_AiChat_LayerContext", "Layer context"));
            builder.CloseElement();
            builder.AddMarkupContent(3, "\n");
            builder.OpenComponent<RennedexDropdown>(4);
            builder.AddComponentParameter(5, "CssClass", "rennedex-ai-chat-modelrow-dropdown");
            builder.AddComponentParameter(6, "Items", _aiLayerContextOptions);
            // The dropdown works with display strings, while the editor stores a mode.
            // AiLayerContextDisplay and ParseAiLayerContext must stay inverses, or the chosen item
            // will not show as selected after the round trip.
            builder.AddComponentParameter(7, "Value", AiLayerContextDisplay(_aiLayerContextMode));
            builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, new Action<string>(v =>
            {
                // Only the stored mode changes here; nothing is sent to the chat until context is
                // requested again.
                _aiLayerContextMode = ParseAiLayerContext(v);
            })));
            builder.AddComponentParameter(9, "Width", "100%");
            builder.CloseComponent();
        }

        private void SetTabletAiChat(bool visible)
        {
            // Same effect as the lambda the tablet panel uses, in method form for places that need
            // a named handler.
            _tabletAiChat = visible;
        }

        // ---- Mobile tool menus ----

        private void RenderMobileToolList(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "rennedex-ie-mobile-tool-list");
            // Every entry reuses sequence numbers 2 to 8 and has no key, so Blazor matches these
            // buttons by position when the entry list changes.
            foreach (var entry in _mobileToolEntries)
            {
                // Each button's click closure holds its own entry, so clicking passes that entry's
                // tool, not the last one in the loop.
                var localEntry = entry;
                builder.OpenElement(2, "button");
                // The active modifier is added only when the entry's Tool equals _activeTool;
                // otherwise the class ends with a harmless trailing space.
                builder.AddAttribute(3, "class", "rennedex-ie-mobile-tool-item " + (_activeTool == localEntry.Tool ? "rennedex-ie-mobile-tool-item--active" : ""));
                builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMobileToolEntryClick(localEntry)));
                // Casting to MarkupString writes Icon as raw HTML without encoding, so Icon is
                // expected to contain markup such as an SVG.
                builder.AddContent(5, (MarkupString)localEntry.Icon);
                builder.AddMarkupContent(6, "\n");
                builder.OpenElement(7, "span");
                builder.AddContent(8, localEntry.Name);
                builder.CloseElement();
                builder.CloseElement();
            }
            // After the entries comes a fixed final button. It toggles the full tool grid instead
            // of selecting a tool.
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "rennedex-ie-mobile-tool-item rennedex-ie-mobile-tool-item--more");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(ToggleMobileToolGrid)));
            builder.AddMarkupContent(12, "<svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><rect x=\"3\" y=\"3\" width=\"7\" height=\"7\" rx=\"1.5\"></rect>\n<rect x=\"14\" y=\"3\" width=\"7\" height=\"7\" rx=\"1.5\"></rect>\n<rect x=\"3\" y=\"14\" width=\"7\" height=\"7\" rx=\"1.5\"></rect>\n<path d=\"M17.5 14v7M14 17.5h7\"></path></svg>\n");
            builder.OpenElement(13, "span");
            builder.AddContent(14, L("ImageEditor_Mobile_MoreTools", "More tools"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void ToggleMobileToolGrid()
        {
            _mobileToolGrid = !_mobileToolGrid;
        }

        private void SetMobileToolGrid(bool visible)
        {
            _mobileToolGrid = visible;
        }

        /// <summary>
        /// Unlike a grid click, choosing from the list leaves _mobileToolGrid as it is.
        /// </summary>
        private Task OnMobileToolEntryClick(ToolDef entry) => SetTool(entry.Tool);

        // Picking a tool from the grid closes the grid.
        private async Task OnMobileToolGridItemClick(ToolDef tool)
        {
            // The grid flag is cleared before awaiting SetTool, so any render that happens during
            // the await already shows the grid closed.
            _mobileToolGrid = false;
            await SetTool(tool.Tool);
        }

        private void RenderMobileToolGrid(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "rennedex-ie-mobile-tool-grid");
            // The grid lists every tool in _availableTools, while the strip above shows only
            // _mobileToolEntries; both mark the tool equal to _activeTool.
            foreach (var tool in _availableTools)
            {
                var localTool = tool;
                builder.OpenElement(2, "button");
                builder.AddAttribute(3, "class", "rennedex-ie-mobile-tool-grid-item " + (_activeTool == localTool.Tool ? "rennedex-ie-mobile-tool-grid-item--active" : ""));
                builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMobileToolGridItemClick(localTool)));
                builder.AddContent(5, (MarkupString)localTool.Icon);
                builder.AddMarkupContent(6, "\n");
                builder.OpenElement(7, "span");
                builder.AddContent(8, localTool.Name);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // ---- Colors ----

        private void OnForegroundColorChanged(ChangeEventArgs e)
        {
            // A null value keeps the previous colour. The foreground is also copied into
            // _drawColor, so for example picking "#ff0000" sets both fields to "#ff0000" and the
            // drawing tools use it at once.
            _foregroundColor = e.Value?.ToString() ?? _foregroundColor;
            _drawColor = _foregroundColor;
        }

        private void OnBackgroundColorChanged(ChangeEventArgs e)
        {
            // The background colour is stored only; unlike the foreground, it does not change
            // _drawColor.
            _backgroundColor = e.Value?.ToString() ?? _backgroundColor;
        }

        // ---- Element references ----

        private void SetCanvasAreaRef(ElementReference value) => _canvasAreaRef = value;
        /// <summary>
        /// Each of these setters only stores the given element reference in its field.
        /// </summary>
        private void SetTabScrollRef(ElementReference value) => _tabScrollRef = value;
        private void SetRulerHRef(ElementReference value) => _rulerHRef = value;
        private void SetRulerVRef(ElementReference value) => _rulerVRef = value;
        private void SetCanvasRef(ElementReference value) => _canvasRef = value;
        private void SetOverlayCanvasRef(ElementReference value) => _overlayCanvasRef = value;
        private void SetCurvesSvgRef(ElementReference value) => _curvesSvgRef = value;

        // ---- Tabs and toasts ----

        private void OnTabRenameKeyDown(KeyboardEventArgs e)
        {
            // Escape and Enter both end editing by clearing _editingTabId, and any other key keeps
            // the rename box open. Neither branch commits or reverts the name itself.
            if (e.Key == "Escape")
            {
                _editingTabId = null;
                return;
            }
            if (e.Key == "Enter")
            {
                _editingTabId = null;
            }
        }

        private void EndTabRename()
        {
            // Clears the editing id the same way the Enter and Escape keys do.
            _editingTabId = null;
        }

        private void DismissFontLoadFailToast()
        {
            _showFontLoadFailToast = false;
        }

        // ---- Snap, align, distribute, boolean operations ----

        private void ToggleSnapToPopup()
        {
            _showSnapToPopup = !_showSnapToPopup;
        }

        private bool LayerContainsSelectedObject(EditorLayer layer)
        {
            // True only when the currently selected object is one of this layer's Objects.
            return layer.Objects.Contains(_selectedObject);
        }

        /// <summary>
        /// The arguments are (column, row) on a 3×3 grid, where 0 means left or top, 1 means centre
        /// or middle and 2 means right or bottom. For example, SnapBottomRight passes (2, 2) and
        /// SnapMiddleLeft passes (0, 1).
        /// </summary>
        private Task SnapTopLeft() => SnapObjectTo(0, 0);
        private Task SnapTopCenter() => SnapObjectTo(1, 0);
        private Task SnapTopRight() => SnapObjectTo(2, 0);
        private Task SnapMiddleLeft() => SnapObjectTo(0, 1);
        private Task SnapMiddleCenter() => SnapObjectTo(1, 1);
        private Task SnapMiddleRight() => SnapObjectTo(2, 1);
        private Task SnapBottomLeft() => SnapObjectTo(0, 2);
        private Task SnapBottomCenter() => SnapObjectTo(1, 2);
        private Task SnapBottomRight() => SnapObjectTo(2, 2);

        /// <summary>
        /// Each alignment button passes one AlignmentType value to the shared AlignObjects.
        /// </summary>
        private Task AlignLeft() => AlignObjects(AlignmentType.Left);
        private Task AlignCenterH() => AlignObjects(AlignmentType.CenterH);
        private Task AlignRight() => AlignObjects(AlignmentType.Right);
        private Task AlignTop() => AlignObjects(AlignmentType.Top);
        private Task AlignCenterV() => AlignObjects(AlignmentType.CenterV);
        private Task AlignBottom() => AlignObjects(AlignmentType.Bottom);

        /// <summary>
        /// The two distribute buttons differ only in the DistributionType they pass to
        /// DistributeObjects.
        /// </summary>
        private Task DistributeHorizontally() => DistributeObjects(DistributionType.Horizontal);
        private Task DistributeVertically() => DistributeObjects(DistributionType.Vertical);

        /// <summary>
        /// Each boolean button passes its BooleanOperation to the shared ApplyBooleanOperation.
        /// </summary>
        private Task BooleanUnion() => ApplyBooleanOperation(BooleanOperation.Union);
        private Task BooleanDifference() => ApplyBooleanOperation(BooleanOperation.Difference);
        private Task BooleanIntersection() => ApplyBooleanOperation(BooleanOperation.Intersection);
        private Task BooleanExclusion() => ApplyBooleanOperation(BooleanOperation.Exclusion);

        // ---- History ----

        private void CloseHistory()
        {
            _showHistory = false;
        }

        /// <summary>
        /// Jumps to history index 0, the first entry in the history list.
        /// </summary>
        private Task GoToOriginalHistoryState() => GoToHistoryState(0);

        // ---- Adjustments panel and image analysis ----

        private void ToggleAdjustmentsPanelCollapsed()
        {
            // These toggles only flip the bool that controls whether a section is collapsed or
            // expanded.
            _adjustmentsPanelCollapsed = !_adjustmentsPanelCollapsed;
        }

        private void ToggleAdjAnalysisExpanded()
        {
            _adjAnalysisExpanded = !_adjAnalysisExpanded;
        }

        private void CloseImageAnalysisDialog()
        {
            _showImageAnalysisDialog = false;
        }

        /// <summary>
        /// Each analysis setter only stores its value; nothing is recomputed here.
        /// </summary>
        private void SetAnalysisAlgorithm(string value) => _analysisAlgorithm = value;
        private void SetAnalysisSensitivity(int value) => _analysisSensitivity = value;
        private void SetAnalysisSigma(float value) => _analysisSigma = value;
        private void SetAnalysisLowThreshold(int value) => _analysisLowThreshold = value;
        private void SetAnalysisHighThreshold(int value) => _analysisHighThreshold = value;
        private void SetAnalysisThreshold(int value) => _analysisThreshold = value;
        private void SetAnalysisLineWidth(int value) => _analysisLineWidth = value;
        private void SetAnalysisColor(string value) => _analysisColor = value;
        private void SetAnalysisAntiAlias(int value) => _analysisAntiAlias = value;
        private void SetAnalysisOutput(string value) => _analysisOutput = value;

        // ---- Brightness / contrast ----

        private void ToggleAdjBcExpanded()
        {
            _adjBcExpanded = !_adjBcExpanded;
        }

        /// <summary>
        /// Every Close…Panel method hands its own panel field to the shared CloseAdjustmentPanel.
        /// </summary>
        private void CloseBrightnessContrastPanel() => CloseAdjustmentPanel(_adjBrightnessContrast);

        /// <summary>
        /// int.TryParse uses the current culture, and a null or unparseable value becomes 0. For
        /// example "25" gives 25, while "" or "12.5" gives 0, which resets the slider instead of
        /// keeping the old value.
        /// </summary>
        private Task OnAdjBrightnessChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjBrightness = int.TryParse(e.Value?.ToString(), out var v) ? v : 0);

        private Task OnAdjContrastChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjContrast = int.TryParse(e.Value?.ToString(), out var v) ? v : 0);

        /// <summary>
        /// The reset writes the same neutral zeros that the parse fallback produces.
        /// </summary>
        private Task ResetBrightnessContrast() =>
            ResetLayerAdjustment(l =>
            {
                l.AdjBrightness = 0;
                l.AdjContrast = 0;
            });

        // ---- Color balance ----

        private void ToggleAdjCbExpanded()
        {
            _adjCbExpanded = !_adjCbExpanded;
        }

        private void CloseColorBalancePanel() => CloseAdjustmentPanel(_adjColorBalance);

        /// <summary>
        /// The colour balance sliders follow the brightness pattern: an integer parse with 0 as the
        /// fallback.
        /// </summary>
        private Task OnAdjCyanRedChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjCyanRed = int.TryParse(e.Value?.ToString(), out var v) ? v : 0);

        private Task OnAdjMagentaGreenChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjMagentaGreen = int.TryParse(e.Value?.ToString(), out var v) ? v : 0);

        private Task OnAdjYellowBlueChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjYellowBlue = int.TryParse(e.Value?.ToString(), out var v) ? v : 0);

        private Task ResetColorBalance() =>
            ResetLayerAdjustment(l =>
            {
                l.AdjCyanRed = 0;
                l.AdjMagentaGreen = 0;
                l.AdjYellowBlue = 0;
            });

        // ---- Hue / saturation ----

        private void ToggleAdjSatExpanded()
        {
            _adjSatExpanded = !_adjSatExpanded;
        }

        private void CloseSaturatePanel() => CloseAdjustmentPanel(_adjSaturate);

        /// <summary>
        /// The hue, saturation and lightness handlers also fall back to 0 when parsing fails, which
        /// matches ResetHueSaturation.
        /// </summary>
        private Task OnAdjHueChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjHue = int.TryParse(e.Value?.ToString(), out var v) ? v : 0);

        private Task OnAdjSaturationChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjSaturation = int.TryParse(e.Value?.ToString(), out var v) ? v : 0);

        private Task OnAdjLightnessChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjLightness = int.TryParse(e.Value?.ToString(), out var v) ? v : 0);

        private Task ResetHueSaturation() =>
            ResetLayerAdjustment(l =>
            {
                l.AdjHue = 0;
                l.AdjSaturation = 0;
                l.AdjLightness = 0;
            });

        // ---- Invert / grayscale ----

        private void CloseInvertPanel() => CloseAdjustmentPanel(_adjInvert);

        /// <summary>
        /// e.Value is unboxed straight to bool, and null counts as false, so the checkbox must
        /// supply a boxed bool.
        /// </summary>
        private Task OnAdjInvertChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjInvert = (bool)(e.Value ?? false));

        private void CloseGrayscalePanel() => CloseAdjustmentPanel(_adjGrayscale);

        private Task OnAdjGrayscaleChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjGrayscale = (bool)(e.Value ?? false));

        /// <summary>
        /// A null method value is stored as an empty string, not left unchanged.
        /// </summary>
        private Task OnAdjGrayscaleMethodChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjGrayscaleMethod = e.Value?.ToString() ?? string.Empty);

        // ---- Curves ----

        private void ToggleAdjCurvesExpanded()
        {
            _adjCurvesExpanded = !_adjCurvesExpanded;
        }

        private void CloseCurvesPanel() => CloseAdjustmentPanel(_adjCurves);

        /// <summary>
        /// The channel keys are "rgb", "r", "g" and "b"; SetCurvesChannel receives exactly these
        /// strings.
        /// </summary>
        private void SelectCurvesChannelRgb() => SetCurvesChannel("rgb");
        private void SelectCurvesChannelRed() => SetCurvesChannel("r");
        private void SelectCurvesChannelGreen() => SetCurvesChannel("g");
        private void SelectCurvesChannelBlue() => SetCurvesChannel("b");

        // ---- Levels ----

        private void ToggleAdjLevelsExpanded()
        {
            _adjLevelsExpanded = !_adjLevelsExpanded;
        }

        private void CloseLevelsPanel() => CloseAdjustmentPanel(_adjLevels);

        /// <summary>
        /// On a failed parse, each Levels field falls back to its neutral value: black 0, white
        /// 255, gamma 1. These are the same values ResetLevels writes.
        /// </summary>
        private Task OnAdjLevelsInputBlackChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjLevelsInputBlack = double.TryParse(e.Value?.ToString(), out var v) ? v : 0d);

        /// <summary>
        /// Only gamma is parsed with the invariant culture, so "1.5" gives 1.5 in every locale. The
        /// black and white fields use the current culture.
        /// </summary>
        private Task OnAdjLevelsGammaChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjLevelsGamma = double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 1d);

        private Task OnAdjLevelsInputWhiteChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjLevelsInputWhite = double.TryParse(e.Value?.ToString(), out var v) ? v : 255d);

        private Task OnAdjLevelsOutputBlackChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjLevelsOutputBlack = double.TryParse(e.Value?.ToString(), out var v) ? v : 0d);

        private Task OnAdjLevelsOutputWhiteChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjLevelsOutputWhite = double.TryParse(e.Value?.ToString(), out var v) ? v : 255d);

        private Task ResetLevels() =>
            ResetLayerAdjustment(l =>
            {
                l.AdjLevelsInputBlack = 0d;
                l.AdjLevelsInputWhite = 255d;
                l.AdjLevelsGamma = 1d;
                l.AdjLevelsOutputBlack = 0d;
                l.AdjLevelsOutputWhite = 255d;
            });

        // ---- Blur ----

        private void ToggleAdjBlurExpanded()
        {
            _adjBlurExpanded = !_adjBlurExpanded;
        }

        private void CloseBlurPanel() => CloseAdjustmentPanel(_adjBlur);

        /// <summary>
        /// The Gaussian radius and motion distance parse with the invariant culture, so a '.'
        /// decimal point works in every locale. The motion angle uses the current culture.
        /// </summary>
        private Task OnAdjGaussianBlurChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjGaussianBlur = double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0d);

        private Task OnAdjMotionBlurDistanceChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjMotionBlurDistance = double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0d);

        private Task OnAdjMotionBlurAngleChanged(ChangeEventArgs e) =>
            SetLayerAdjustment(l => l.AdjMotionBlurAngle = double.TryParse(e.Value?.ToString(), out var v) ? v : 0d);

        /// <summary>
        /// The reset sets all three blur values to the zeros that the parse fallbacks produce.
        /// </summary>
        private Task ResetBlur() =>
            ResetLayerAdjustment(l =>
            {
                l.AdjGaussianBlur = 0d;
                l.AdjMotionBlurAngle = 0d;
                l.AdjMotionBlurDistance = 0d;
            });

        // ---- Effects ----

        private void ToggleAdjEffectsExpanded()
        {
            // The effects section only flips its expanded flag here.
            _adjEffectsExpanded = !_adjEffectsExpanded;
        }
    }
}
