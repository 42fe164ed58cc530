/*
 * Event handlers that turn raw input from the editor's markup into changes on filters, shapes,
 * text, paths and web-component objects, most of them followed by a canvas redraw. Numeric and
 * enum input is parsed first, and text that fails to parse leaves the object unchanged with no
 * redraw. Focus handlers keep the current colour in the shared _colorBeforeEdit field, which the
 * path stroke handler later reads and clears. The remaining members forward to SwitchBanner or
 * SetArrowEndStyle, or set editing and dropdown state.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
{
    private async Task OnStrengthApply(SmartFilter filter, ChangeEventArgs e)
    {
        // Invariant culture makes "0.5" parse the same on every locale, while "0,5" fails and
        // leaves strength unchanged.
        if (double.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out var val))
        {
            filter.Parameters["strength"] = val;
            await RenderCanvas();
        }
    }

    private async Task OnOpacityChange(SmartFilter filter, ChangeEventArgs e)
    {
        if (double.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out var val))
        {
            filter.Opacity = val;
            await RenderCanvas();
        }
    }

    private async Task SelectBanner(int idx)
    {
        await SwitchBanner(idx);
    }

    private void BeginBannerRename(BannerFormat banner)
    {
        _editingBannerId = banner.Id;
    }

    private void SelectDrawWidth(double val)
    {
        _drawWidth = val;
        // Clearing the open dropdown closes the thickness picker once a width is picked.
        _openThicknessDropdown = null;
    }

    private bool IsAssetLinkedInBanner(SharedAsset asset, BannerFormat banner)
    {
        // Only references that point at this asset and are not detached count, so a banner holding
        // only detached copies returns false.
        return banner.LayerRefs.Any(r => r.SharedAssetId == asset.Id && !r.IsDetached);
    }

    // ═══ INLINE OBJECT COLOR FIELDS ═══
    private void OnShapeBgColorFocus(ShapeObject shape)
    {
        _colorBeforeEdit = shape.FillColor;
    }

    private void OnShapeBorderColorFocus(ShapeObject shape)
    {
        _colorBeforeEdit = shape.StrokeColor;
    }

    private async Task OnArrowEndStartChangeWrapper(ShapeObject shape, ChangeEventArgs e)
    {
        // True targets the arrow's start; the End wrapper below passes false.
        await SetArrowEndStyle(shape, true, e);
    }

    private async Task OnArrowEndEndChangeWrapper(ShapeObject shape, ChangeEventArgs e)
    {
        await SetArrowEndStyle(shape, false, e);
    }

    private void OnTextColorFocus(TextObject text)
    {
        _colorBeforeEdit = text.Color;
    }

    private bool LayerContainsText(EditorLayer layer, TextObject text)
    {
        return layer.Objects.Contains(text);
    }

    private async Task OnWebCompTypeChange(WebComponentObject wc, ChangeEventArgs e)
    {
        // A null value fails to parse, so the object keeps its type and is not redrawn.
        if (Enum.TryParse<WebComponentType>(e.Value?.ToString(), out var type))
        {
            wc.ComponentType = type;
            // Changing the type also replaces the label and size with that type's defaults,
            // discarding any custom ones.
            wc.Label = _webComponentLabels[type];
            var (defW, defH) = GetDefaultWebComponentSize(type);
            wc.Width = defW;
            wc.Height = defH;
            await RenderCanvas();
        }
    }

    private async Task OnWebCompLabelApply(WebComponentObject wc, ChangeEventArgs e)
    {
        // Null input becomes an empty label, whereas the colour handlers below keep the previous
        // colour on null.
        wc.Label = e.Value?.ToString() ?? string.Empty;
        await RenderCanvas();
    }

    private async Task OnWebCompPlaceholderApply(WebComponentObject wc, ChangeEventArgs e)
    {
        wc.Placeholder = e.Value?.ToString() ?? string.Empty;
        await RenderCanvas();
    }

    private async Task OnWebCompValueApply(WebComponentObject wc, ChangeEventArgs e)
    {
        wc.Value = e.Value?.ToString() ?? string.Empty;
        await RenderCanvas();
    }

    private async Task OnWebCompBgColorChange(WebComponentObject wc, ChangeEventArgs e)
    {
        wc.BackgroundColor = e.Value?.ToString() ?? wc.BackgroundColor;
        await RenderCanvas();
    }

    private async Task OnWebCompBorderColorChange(WebComponentObject wc, ChangeEventArgs e)
    {
        wc.BorderColor = e.Value?.ToString() ?? wc.BorderColor;
        await RenderCanvas();
    }

    private void OnPathStrokeColorFocus(PathObject path)
    {
        _colorBeforeEdit = path.StrokeColor;
    }

    private async Task OnPathStrokeColorWrapper(PathObject path)
    {
        // Writes back the colour captured by OnPathStrokeColorFocus, then clears the capture so it
        // does not carry over to a later edit.
        path.StrokeColor = _colorBeforeEdit;
        _colorBeforeEdit = null;
        await RenderCanvas();
    }
}
