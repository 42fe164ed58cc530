/*
 * Turns browser input events into editor settings, flips the flags that open and close panels and
 * mobile sheets, and builds the render trees for three mobile sheets: the layer list, the selected
 * object's properties and the kebab menu. The change handlers only parse `e.Value` and write a
 * field; a value that does not parse leaves the old setting in place. The render methods read the
 * same fields (`_doc`, `_selectedObject`, `_mobileLayers`, `_mobileKebab`) that their callbacks
 * write. Most callbacks that change the drawing call `RenderCanvas()` themselves, and the menu
 * actions first clear `_mobileKebab` and then run the action.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexImageEditor
{
    // ── Pen tool handlers ──────────────────────────────────────────────────────

    private void OnSprayDensityChange(ChangeEventArgs e)
    {
        // `int.TryParse` without a culture uses the current culture and rejects decimals, so
        // "12.5" or a null value leaves `_sprayDensity` as it was. No range is enforced here.
        if (int.TryParse(e.Value?.ToString(), out int val)) _sprayDensity = val;
    }

    private void OnSprayGrainSizeChange(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out int val)) _sprayGrainSize = val;
    }

    private void OnSprayFeatherChange(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out int val)) _sprayFeather = val;
    }

    private void OnPenColorChange(ChangeEventArgs e)
    {
        // Only a null value keeps the previous colour. Any other string replaces `_drawColor`
        // without validation, and the brush colour handler below writes the same field.
        _drawColor = e.Value?.ToString() ?? _drawColor;
    }

    private void OnPenWidthChange(ChangeEventArgs e)
    {
        // Invariant culture means "2.5" is read as two and a half in every locale. `_drawWidth` is
        // shared with `OnBrushWidthChange`, so changing the pen width also changes the brush
        // width.
        if (double.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out double val)) _drawWidth = val;
    }

    /// <summary>
    /// Passes `false` to `CommitPenPath`; what that flag selects is defined with `CommitPenPath`.
    /// </summary>
    private async Task OnPenCommitClick() => await CommitPenPath(false);
    private async Task OnPenCancelClick() => await CancelPenPath();

    /// <summary>
    /// Writes the same `_drawColor` field as `OnPenColorChange`, so the pen and the general colour
    /// pickers stay in step.
    /// </summary>
    private void OnColorChange(ChangeEventArgs e)
    {
        _drawColor = e.Value?.ToString() ?? _drawColor;
    }

    private void OnBrushWidthChange(ChangeEventArgs e)
    {
        if (double.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out double val)) _drawWidth = val;
    }

    private void OnNibAngleChange(ChangeEventArgs e)
    {
        // The parsed angle is stored as given, with no wrap into a fixed range.
        if (double.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out double val)) _calligraphyNibAngle = val;
    }

    private void OnNibWidthChange(ChangeEventArgs e)
    {
        if (double.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out double val)) _calligraphyNibWidth = val;
    }

    private void OnFeatherRadiusChange(ChangeEventArgs e)
    {
        // Uses integer parsing, so a fractional feather value is ignored and the old radius is
        // kept.
        if (int.TryParse(e.Value?.ToString(), out int val)) _selectionFeatherRadius = val;
    }

    private void OnMagicWandToleranceChange(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out int val)) _magicWandTolerance = val;
    }

    private void OnMagicWandContiguousChange(ChangeEventArgs e)
    {
        // A null value counts as contiguous (`true`). Any other value must be a boxed bool,
        // because the unboxing cast accepts nothing else.
        _magicWandContiguous = (bool)(e.Value ?? true);
    }

    // ── Import file input references ──────────────────────────────────────────

    private void CaptureIsaiFileInput(object value)
    {
        // Stores the `InputFile` passed in by a ref capture. An object of another type fails the
        // cast.
        _isaiFileInput = (InputFile)value;
    }

    private void CaptureIsatFileInput(object value)
    {
        _isatFileInput = (InputFile)value;
    }

    // ── AI Chat handlers ──────────────────────────────────────────────────────

    private void OnToggleAiChatClick()
    {
        // Flips only the panel flag; no other panel state is touched.
        _showAiChatPanel = !_showAiChatPanel;
    }

    private void OnToggleHistoryClick()
    {
        _showHistory = !_showHistory;
    }

    private void OnClearUnknownEffectsWarning()
    {
        // Setting the warning to null is the only state this handler changes.
        _unknownEffectsWarning = null;
    }

    // ── Mobile responsive handlers ─────────────────────────────────────────────

    private void OnMobileLayersToggle()
    {
        // Each mobile toggle flips its own flag and leaves the other sheets as they are.
        _mobileLayers = !_mobileLayers;
    }

    private void OnMobilePropsToggle()
    {
        _mobileProps = !_mobileProps;
    }

    private void OnMobileKebabToggle()
    {
        _mobileKebab = !_mobileKebab;
    }

    private void OnMobileBackdropClicked(bool v)
    {
        // Only the layers drawer flag is set, to whatever the backdrop reports. The props and
        // kebab sheets have their own setters below.
        _mobileLayers = v;
    }

    private void OnMobilePropsOpenChanged(bool v)
    {
        _mobileProps = v;
    }

    private void OnMobileKebabOpenChanged(bool v)
    {
        _mobileKebab = v;
    }

    /// <summary>Opening the mobile AI chat sheet also pauses the canvas; closing it resumes.</summary>
    private void OnMobileAiChatOpenChanged(bool v)
    {
        _mobileAiChat = v;
        // Both flags always take the same value, so closing the chat sets `_canvasPaused` to false
        // even if something else had paused it.
        _canvasPaused = v;
    }

    /// <summary>
    /// Raw SVG child markup that `LayerVisibilityIcon` puts inside its `&lt;svg&gt;` wrapper.
    /// </summary>
    private const string EyeOpenIconShapes = "<path d=\"M1 12s4-8 11-8 11 8 11 8-4 8-11 8-11-8-11-8z\"></path><circle cx=\"12\" cy=\"12\" r=\"3\"></circle>";
    private const string EyeClosedIconShapes = "<line x1=\"1\" y1=\"1\" x2=\"23\" y2=\"23\"></line>";

    /// <summary>
    /// `size` sets both width and height, while the viewBox stays at 24×24 and the shapes scale
    /// with it. For example, size 12 draws the eye at half its drawn coordinates.
    /// </summary>
    private static string LayerVisibilityIcon(bool visible, int size) =>
        $"<svg width=\"{size}\" height=\"{size}\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\">{(visible ? EyeOpenIconShapes : EyeClosedIconShapes)}</svg>";

    /// <summary>
    /// Mobile layers drawer body. In compact mode the rows leave out the thumbnail
    /// and use smaller visibility icons.
    /// </summary>
    private void RenderMobileLayersContent(RenderTreeBuilder __builder, bool isMobile)
    {
        // The sequence numbers are fixed literals. The compact branch uses 4–19 and the full
        // branch 20–39, so the renderer's diff never treats one row shape as the other.
        __builder.OpenElement(0, "div");
        // When `isMobile` is false, the class string ends in a space and no compact class is
        // added.
        __builder.AddAttribute(1, "class", "rennedex-ie-mobile-layers-content " + (isMobile ? "rennedex-ie-mobile-layers-compact" : ""));
        // When layers are disabled or the document is not ready, only the empty wrapper `div` is
        // emitted.
        if (EnableLayers && _documentReady)
        {
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "rennedex-ie-mobile-layer-list");
            // Walks a reversed sequence of the layers, so the last entry of `_doc.Layers` is
            // listed first. `idx` counts positions in that reversed order.
            foreach (var (layerItem, idx) in _doc.Layers.Reverse<EditorLayer>().Select((l, i) => (l, i)))
            {
                // Maps the reversed position back to the layer's index in `_doc.Layers`. With 3
                // layers, idx 0 gives absIdx 2 and idx 2 gives absIdx 0.
                var absIdx = _doc.Layers.Count - 1 - idx;
                var activeClass = _doc.ActiveLayerIndex == absIdx ? "active" : "";
                // Truncates rather than rounds: an opacity of 0.456 displays as 45%.
                var opacityText = $"{(int)(layerItem.Opacity * 100)}%";
                if (isMobile)
                {
                    __builder.OpenElement(4, "div");
                    __builder.AddAttribute(5, "class", "rennedex-ie-mobile-layer-row rennedex-ie-mobile-layer-row--compact " + activeClass);
                    // `absIdx` is declared inside the loop, so each row's lambda keeps its own
                    // index. Tapping selects that layer, closes the drawer and redraws the canvas.
                    __builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _doc.ActiveLayerIndex = absIdx; _mobileLayers = false; RenderCanvas(); }));
                    __builder.OpenElement(7, "button");
                    __builder.AddAttribute(8, "class", "rennedex-ie-btn rennedex-ie-btn-sm rennedex-ie-vis-btn");
                    // Captures the layer object itself, not its index, so the toggle acts on that
                    // layer.
                    __builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleLayerVisibility(layerItem)));
                    // Stops the click from reaching the row, so tapping the eye toggles visibility
                    // without selecting the layer or closing the drawer.
                    __builder.AddEventStopPropagationAttribute(10, "onclick", true);
                    __builder.AddMarkupContent(11, LayerVisibilityIcon(layerItem.IsVisible, 12));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(12, " ");
                    __builder.OpenElement(13, "span");
                    __builder.AddAttribute(14, "class", "rennedex-ie-mobile-layer-name");
                    __builder.AddContent(15, layerItem.Name);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(16, " ");
                    __builder.OpenElement(17, "span");
                    __builder.AddAttribute(18, "style", "font-size:10px;color:var(--isa-ie-text-muted);flex-shrink:0;");
                    __builder.AddContent(19, opacityText);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(20, "div");
                    __builder.AddAttribute(21, "class", "rennedex-ie-mobile-layer-row " + activeClass);
                    // Same select, close and redraw action as the compact row, under the full
                    // branch's own sequence numbers.
                    __builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _doc.ActiveLayerIndex = absIdx; _mobileLayers = false; RenderCanvas(); }));
                    __builder.OpenElement(23, "button");
                    __builder.AddAttribute(24, "class", "rennedex-ie-btn rennedex-ie-btn-sm rennedex-ie-vis-btn");
                    __builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleLayerVisibility(layerItem)));
                    __builder.AddEventStopPropagationAttribute(26, "onclick", true);
                    __builder.AddMarkupContent(27, LayerVisibilityIcon(layerItem.IsVisible, 14));
                    __builder.CloseElement();
                    // A layer without a thumbnail data URL gets an empty placeholder span, so the
                    // name and opacity stay in the same place.
                    if (!string.IsNullOrEmpty(layerItem.ThumbnailDataUrl))
                    {
                        __builder.OpenElement(28, "img");
                        __builder.AddAttribute(29, "class", "rennedex-ie-layer-thumb");
                        __builder.AddAttribute(30, "src", layerItem.ThumbnailDataUrl);
                        __builder.AddAttribute(31, "alt", layerItem.Name);
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.AddMarkupContent(32, "<span class=\"rennedex-ie-layer-thumb-placeholder\"></span>");
                    }
                    __builder.OpenElement(33, "span");
                    __builder.AddAttribute(34, "class", "rennedex-ie-mobile-layer-name");
                    __builder.AddContent(35, layerItem.Name);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(36, " ");
                    __builder.OpenElement(37, "span");
                    __builder.AddAttribute(38, "style", "font-size:10px;color:var(--isa-ie-text-muted);flex-shrink:0;");
                    __builder.AddContent(39, opacityText);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();

            __builder.OpenElement(40, "div");
            __builder.AddAttribute(41, "class", "rennedex-ie-mobile-layers-actions");
            __builder.OpenElement(42, "button");
            __builder.AddAttribute(43, "class", "rennedex-ie-btn rennedex-ie-btn-sm");
            // Adds a layer through `AddNewLayer`; the drawer stays open.
            __builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddNewLayer()));
            __builder.AddMarkupContent(45, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><line x1=\"12\" y1=\"5\" x2=\"12\" y2=\"19\"></line><line x1=\"5\" y1=\"12\" x2=\"19\" y2=\"12\"></line></svg> ");
            __builder.AddContent(46, L("ImageEditor_NewLayer", "New Layer"));
            __builder.CloseElement();
            __builder.AddMarkupContent(47, " ");
            __builder.OpenElement(48, "button");
            __builder.AddAttribute(49, "class", "rennedex-ie-btn rennedex-ie-btn-sm");
            // Counts only non-preset layers. With one user layer and two presets the button is
            // disabled, so preset layers never let the last user layer be deleted.
            __builder.AddAttribute(50, "disabled", _doc.Layers.Count(l => !l.IsPreset) <= 1);
            // `_doc.ActiveLayer` is read when the click happens, not at render, so the button asks
            // to delete whichever layer is active at that moment.
            __builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDeleteLayer(_doc.ActiveLayer)));
            __builder.AddMarkupContent(52, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><polyline points=\"3 6 5 6 21 6\"></polyline><path d=\"M19 6l-2 14H7L5 6\"></path></svg> ");
            __builder.AddContent(53, L("Delete", "Delete"));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Mobile properties sheet body. Shows position, size, opacity and rotation of the
    /// selected object — or a prompt to tap an object when nothing is selected.
    /// </summary>
    private void RenderMobilePropsContent(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "rennedex-ie-mobile-props-content");
        // With nothing selected, only a prompt to tap an object is shown.
        if (_selectedObject != null)
        {
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "rennedex-ie-props-content");
            __builder.AddAttribute(4, "style", "padding:0.5rem;");

            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "class", "rennedex-ie-prop-group");
            __builder.OpenElement(7, "label");
            __builder.AddContent(8, L("ImageEditor_Position", "Position"));
            __builder.CloseElement();
            __builder.AddMarkupContent(9, " ");
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "rennedex-ie-prop-row");
            __builder.AddMarkupContent(12, "<span>X</span> ");
            __builder.OpenElement(13, "input");
            __builder.AddAttribute(14, "type", "number");
            // Position and size are shown truncated to int: an X of 10.7 displays as 10.
            __builder.AddAttribute(15, "value", (int)_selectedObject.X);
            // Edits go through `OnMobileSetObjectX` and the shared setters rather than writing
            // `_selectedObject` directly.
            __builder.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnMobileSetObjectX));
            __builder.CloseElement();
            __builder.AddMarkupContent(17, " <span>Y</span> ");
            __builder.OpenElement(18, "input");
            __builder.AddAttribute(19, "type", "number");
            __builder.AddAttribute(20, "value", (int)_selectedObject.Y);
            __builder.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnMobileSetObjectY));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(22, " ");

            __builder.OpenElement(23, "div");
            __builder.AddAttribute(24, "class", "rennedex-ie-prop-group");
            __builder.OpenElement(25, "label");
            __builder.AddContent(26, L("ImageEditor_Size", "Size"));
            __builder.CloseElement();
            __builder.AddMarkupContent(27, " ");
            __builder.OpenElement(28, "div");
            __builder.AddAttribute(29, "class", "rennedex-ie-prop-row");
            __builder.AddMarkupContent(30, "<span>W</span> ");
            __builder.OpenElement(31, "input");
            __builder.AddAttribute(32, "type", "number");
            __builder.AddAttribute(33, "value", (int)_selectedObject.Width);
            __builder.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnMobileSetObjectWidth));
            __builder.CloseElement();
            __builder.AddMarkupContent(35, " <span>H</span> ");
            __builder.OpenElement(36, "input");
            __builder.AddAttribute(37, "type", "number");
            __builder.AddAttribute(38, "value", (int)_selectedObject.Height);
            __builder.AddAttribute(39, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnMobileSetObjectHeight));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(40, " ");

            // Turns the 0–1 opacity into a whole percent for both the label and the slider. For
            // example, 0.5 gives 50.
            var opacityPercent = (int)(_selectedObject.Opacity * 100);
            __builder.OpenElement(41, "div");
            __builder.AddAttribute(42, "class", "rennedex-ie-prop-group");
            __builder.OpenElement(43, "label");
            __builder.AddContent(44, L("ImageEditor_Opacity", "Opacity"));
            __builder.AddContent(45, $" ({opacityPercent}%)");
            __builder.CloseElement();
            __builder.AddMarkupContent(46, " ");
            __builder.OpenElement(47, "input");
            __builder.AddAttribute(48, "type", "range");
            __builder.AddAttribute(49, "min", "0");
            __builder.AddAttribute(50, "max", "100");
            __builder.AddAttribute(51, "value", opacityPercent);
            __builder.AddAttribute(52, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                // Checked again at event time, because the selection may have been cleared after
                // this markup was rendered.
                if (_selectedObject != null)
                {
                    // Uses the current culture, unlike the invariant-culture width handlers. The
                    // range input sends whole numbers such as "75".
                    if (double.TryParse(e.Value?.ToString(), out var v))
                    {
                        // Divides by 100 and clamps into 0–1: "75" gives 0.75, and anything past
                        // the ends is held at 0 or 1.
                        _selectedObject.Opacity = Math.Clamp(v / 100.0, 0, 1);
                        RenderCanvas();
                    }
                }
            }));
            __builder.AddAttribute(53, "style", "width:100%; accent-color:var(--isa-ie-accent);");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(54, " ");

            // The rotation is truncated to whole degrees for the label and the slider, which spans
            // −180 to 180.
            var rotationDegrees = (int)_selectedObject.Rotation;
            __builder.OpenElement(55, "div");
            __builder.AddAttribute(56, "class", "rennedex-ie-prop-group");
            __builder.OpenElement(57, "label");
            __builder.AddContent(58, L("ImageEditor_Rotation", "Rotation"));
            __builder.AddContent(59, $" ({rotationDegrees}°)");
            __builder.CloseElement();
            __builder.AddMarkupContent(60, " ");
            __builder.OpenElement(61, "input");
            __builder.AddAttribute(62, "type", "range");
            __builder.AddAttribute(63, "min", "-180");
            __builder.AddAttribute(64, "max", "180");
            __builder.AddAttribute(65, "value", rotationDegrees);
            __builder.AddAttribute(66, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                if (_selectedObject != null)
                {
                    if (double.TryParse(e.Value?.ToString(), out var d))
                    {
                        // Stored in degrees exactly as parsed, with no clamp or wrap, and the
                        // canvas is redrawn.
                        _selectedObject.Rotation = d;
                        RenderCanvas();
                    }
                }
            }));
            __builder.AddAttribute(67, "style", "width:100%; accent-color:var(--isa-ie-accent);");
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(68, "div");
            __builder.AddAttribute(69, "class", "rennedex-ie-props-empty");
            __builder.AddAttribute(70, "style", "padding:1rem;");
            __builder.OpenElement(71, "p");
            __builder.AddContent(72, L("ImageEditor_Mobile_SelectObjectPrompt", "Tap an object on the canvas to edit its properties"));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>Mobile properties sheet input handlers, forwarding to the shared object setters.</summary>
    private async Task OnMobileSetObjectX(ChangeEventArgs e) => await SetObjectX(e);
    /// <summary>
    /// Each wrapper awaits the matching shared setter with the same event args, so the mobile and
    /// desktop property inputs behave the same way.
    /// </summary>
    private async Task OnMobileSetObjectY(ChangeEventArgs e) => await SetObjectY(e);
    private async Task OnMobileSetObjectWidth(ChangeEventArgs e) => await SetObjectWidth(e);
    private async Task OnMobileSetObjectHeight(ChangeEventArgs e) => await SetObjectHeight(e);

    /// <summary>
    /// Mobile kebab menu body: File actions, optional Export formats, AI assistant.
    /// Each action closes the menu first.
    /// </summary>
    private void RenderMobileKebabContent(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "rennedex-ie-mobile-kebab-body");
        // Section headings are plain `div`s with text, not buttons.
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "rennedex-ie-mobile-kebab-section");
        __builder.AddContent(4, L("File", "File"));
        __builder.CloseElement();
        // "New" is hidden when the editor was preloaded, even if `EnableNew` is true.
        if (EnableNew && !_isPreloaded)
        {
            __builder.OpenElement(5, "button");
            __builder.AddAttribute(6, "class", "rennedex-ie-mobile-kebab-item");
            // Clears `_mobileKebab` before opening the dialog, so the menu is closed when the
            // dialog appears.
            __builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _mobileKebab = false; OpenNewImageDialog(); }));
            __builder.AddMarkupContent(8, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M14 2H6a2 2 0 00-2 2v16a2 2 0 002 2h12a2 2 0 002-2V8z\"></path><polyline points=\"14 2 14 8 20 8\"></polyline></svg> ");
            __builder.AddContent(9, L("New", "New"));
            __builder.CloseElement();
        }
        if (EnableImport)
        {
            __builder.OpenElement(10, "button");
            __builder.AddAttribute(11, "class", "rennedex-ie-mobile-kebab-item");
            // The import action closes the menu and then calls `TriggerImportFile`.
            __builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _mobileKebab = false; TriggerImportFile(); }));
            __builder.AddMarkupContent(13, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M21 15v4a2 2 0 01-2 2H5a2 2 0 01-2-2v-4\"></path><polyline points=\"17 8 12 3 7 8\"></polyline><line x1=\"12\" y1=\"3\" x2=\"12\" y2=\"15\"></line></svg> ");
            __builder.AddContent(14, L("ImageEditor_ImportImage", "Import Image…"));
            __builder.CloseElement();
        }
        if (EnableSave)
        {
            __builder.OpenElement(15, "button");
            __builder.AddAttribute(16, "class", "rennedex-ie-mobile-kebab-item");
            __builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _mobileKebab = false; HandleSaveAs(); }));
            __builder.AddMarkupContent(18, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M19 21H5a2 2 0 01-2-2V5a2 2 0 012-2h11l5 5v11a2 2 0 01-2 2z\"></path><polyline points=\"17 21 17 13 7 13 7 21\"></polyline><polyline points=\"7 3 7 8 15 8\"></polyline></svg> ");
            // The label depends on `IsBannerMode`; the action is `HandleSaveAs` in both cases.
            __builder.AddContent(19, IsBannerMode ? L("ImageEditor_SaveTemplateAs", "Save Template As…") : L("ImageEditor_SaveProjectAs", "Save Project As…"));
            __builder.CloseElement();
        }
        if (EnableExport)
        {
            // Adds one button per allowed format, all sharing sequence numbers 20–24 on each pass.
            foreach (var fmt in AllowedExportFormats)
            {
                // Each button's lambda captures its own copy of the format, so it exports that
                // format.
                var localFmt = fmt;
                // Upper-cases the format's text form, so a value that prints as Png is labelled
                // PNG.
                var fmtName = localFmt.ToString().ToUpperInvariant();
                __builder.OpenElement(20, "button");
                __builder.AddAttribute(21, "class", "rennedex-ie-mobile-kebab-item");
                __builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _mobileKebab = false; ExportAs(localFmt); }));
                __builder.AddMarkupContent(23, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M21 15v4a2 2 0 01-2 2H5a2 2 0 01-2-2v-4\"></path><polyline points=\"7 10 12 15 17 10\"></polyline><line x1=\"12\" y1=\"15\" x2=\"12\" y2=\"3\"></line></svg> ");
                // When RennedexAppState is null, the English label is built here instead.
                __builder.AddContent(24, RennedexAppState?.T("ImageEditor_ExportAs", fmtName) ?? $"Export as {fmtName}");
                __builder.CloseElement();
            }
        }
        __builder.OpenElement(25, "div");
        __builder.AddAttribute(26, "class", "rennedex-ie-mobile-kebab-section");
        __builder.AddContent(27, L("ImageEditor_Mobile_AiAssistant", "AI Assistant"));
        __builder.CloseElement();
        __builder.AddMarkupContent(28, " ");
        // The AI assistant entry is always rendered; no `Enable` flag guards it.
        __builder.OpenElement(29, "button");
        __builder.AddAttribute(30, "class", "rennedex-ie-mobile-kebab-item");
        // Closes the menu and then opens the mobile AI chat through `OpenMobileAiChat`.
        __builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _mobileKebab = false; OpenMobileAiChat(); }));
        __builder.AddMarkupContent(32, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.4\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M8 1.5l1.4 3.6L13 6.5l-3.6 1.4L8 11.5 6.6 7.9 3 6.5l3.6-1.4z\"></path><path d=\"M13 11l.6 1.4L15 13l-1.4.6L13 15l-.6-1.4L11 13l1.4-.6z\"></path></svg> ");
        __builder.AddContent(33, L("ImageEditor_AiDescribe", "Describe this image… (AI)"));
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
