/*
 * Handles input events from the properties panel for shapes, text objects and preset layers,
 * writing each new value onto the object and then redrawing with RenderCanvas. Numeric fields are
 * parsed with TryParse, and input that fails to parse is dropped without a redraw, so a half-typed
 * number leaves the object unchanged. Preset layer handlers only delegate, each naming the option
 * key its control edits. Sliders are wired as triples of Snapshot, Changed and Commit handlers
 * that pass the same key to SnapshotPresetOptions, PreviewPresetOptionNum and
 * CommitPresetOptionNum.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexImageEditor
{
    private async Task OnShapeTextChanged(WebComponentObject wc, ChangeEventArgs e)
    {
        // A null event value keeps the current color rather than clearing it.
        wc.TextColor = e.Value?.ToString() ?? wc.TextColor;
        await RenderCanvas();
    }

    private async Task OnShapeAccentColorChanged(WebComponentObject wc, ChangeEventArgs e)
    {
        wc.AccentColor = e.Value?.ToString() ?? wc.AccentColor;
        await RenderCanvas();
    }

    private async Task OnShapeBorderWidthChanged(WebComponentObject wc, ChangeEventArgs e)
    {
        // Unparsable text such as "" or "1,5" makes TryParse fail, so the width and the canvas
        // stay as they were.
        if (double.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out var w))
        {
            wc.BorderWidth = w;
            await RenderCanvas();
        }
    }

    private async Task OnShapeBorderRadiusChanged(WebComponentObject wc, ChangeEventArgs e)
    {
        if (double.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out var r))
        {
            wc.BorderRadius = r;
            await RenderCanvas();
        }
    }

    private async Task OnShapeBorderStyleChanged(WebComponentObject wc, ChangeEventArgs e)
    {
        // A null value falls back to _bsSolid instead of keeping the previous style, unlike the
        // color handlers.
        wc.BorderStyle = e.Value?.ToString() ?? _bsSolid;
        await RenderCanvas();
    }

    private async Task OnShapeFontSizeChanged(WebComponentObject wc, ChangeEventArgs e)
    {
        if (double.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out var f))
        {
            // Sizes are floored at 8: an entry of 5 is stored as 8, while 12 stays 12.
            wc.FontSize = Math.Max(8, f);
            await RenderCanvas();
        }
    }

    private async Task OnShapeProgressChanged(WebComponentObject wc, ChangeEventArgs e)
    {
        if (double.TryParse(e.Value?.ToString(), out var p))
        {
            wc.Progress = p;
            await RenderCanvas();
        }
    }

    private async Task OnShapeIsCheckedChanged(WebComponentObject wc, ChangeEventArgs e)
    {
        // The value is cast straight to bool, as a checkbox sends it. A null value counts as
        // unchecked, and any other non-bool type would throw InvalidCastException.
        wc.IsChecked = (bool)(e.Value ?? false);
        await RenderCanvas();
    }

    private async Task RevertTextColor(TextObject text)
    {
        // Puts back the color saved in _colorBeforeEdit. The field is read before it is cleared,
        // and clearing it ends that saved state.
        text.Color = _colorBeforeEdit;
        _colorBeforeEdit = null;
        await RenderCanvas();
    }

    private async Task OnTextAutoFitTextChanged(TextObject text, ChangeEventArgs e)
    {
        text.AutoFitText = (bool)(e.Value ?? false);
        // Auto-fitted text switches the selection mode to _smMove; turning auto-fit off switches
        // it to _smTransform.
        _selectionMode = text.AutoFitText ? _smMove : _smTransform;
        await RenderCanvas();
        // StateHasChanged runs after the redraw so the panel re-renders and shows the new
        // selection mode, which the other handlers do not change.
        StateHasChanged();
    }

    private async Task OnTextAttachedPathIdChanged(TextObject text, ChangeEventArgs e)
    {
        var v = e.Value?.ToString();
        // An empty selection, such as a "none" option with an empty value, is stored as null and
        // detaches the text from any path.
        text.AttachedPathId = string.IsNullOrEmpty(v) ? null : v;
        await RenderCanvas();
    }

    private async Task OnTextPathOffsetChanged(TextObject text, ChangeEventArgs e)
    {
        // Parsed with the invariant culture, so "." is the decimal separator whatever the user's
        // locale, as the border, radius and font-size handlers do. The progress slider sends whole
        // numbers and the seed box reads the current culture.
        if (double.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out var v))
        {
            text.PathTextOffset = v;
            await RenderCanvas();
        }
    }

    private async Task OnTextPathReverseChanged(TextObject text, ChangeEventArgs e)
    {
        text.PathTextReverse = (bool)(e.Value ?? false);
        await RenderCanvas();
    }

    /// <summary>
    /// Opacity uses separate preview and commit handlers, so the value can be previewed while
    /// dragging and committed once at the end.
    /// </summary>
    private Task PreviewPresetOpacity(EditorLayer presetLayer, ChangeEventArgs e) => PreviewPresetLayerOpacity(presetLayer, e);
    private void CommitPresetOpacity(EditorLayer presetLayer, ChangeEventArgs e) => CommitPresetLayerOpacity(presetLayer, e);

    private async Task CommitPresetManualTime(EditorLayer presetLayer, ChangeEventArgs e) =>
        await CommitManualTime(presetLayer, e);

    private async Task StartPresetTimeEdit(EditorLayer presetLayer) =>
        await StartTimeEdit(presetLayer);

    private async Task OnPresetStyleChanged(EditorLayer presetLayer, ChangeEventArgs e)
        => await SetPresetOption(presetLayer, "style", e.Value?.ToString());

    /// <summary>
    /// Each Snapshot method takes the layer's preset options through SnapshotPresetOptions before
    /// its slider's Changed and Commit handlers use them.
    /// </summary>
    private void SnapshotPresetNoise(EditorLayer presetLayer) => SnapshotPresetOptions(presetLayer);

    private async Task OnPresetNoiseScaleChanged(EditorLayer presetLayer, ChangeEventArgs e) =>
        await PreviewPresetOptionNum(presetLayer, "scale", e);

    private void OnPresetNoiseScaleCommit(EditorLayer presetLayer, ChangeEventArgs e) =>
        CommitPresetOptionNum(presetLayer, "scale", e);

    private void SnapshotPresetIntensity(EditorLayer presetLayer) => SnapshotPresetOptions(presetLayer);

    private async Task OnPresetIntensityChanged(EditorLayer presetLayer, ChangeEventArgs e) =>
        await PreviewPresetOptionNum(presetLayer, "intensity", e);

    private void OnPresetIntensityCommit(EditorLayer presetLayer, ChangeEventArgs e) =>
        CommitPresetOptionNum(presetLayer, "intensity", e);

    private async Task OnPresetBgColorChanged(EditorLayer presetLayer, ChangeEventArgs e)
        => await SetPresetOption(presetLayer, "backgroundColor", e.Value?.ToString());

    /// <summary>
    /// The option key is built from the index, so idx 2 writes "color2".
    /// </summary>
    private async Task OnPresetColorChanged(
        EditorLayer presetLayer,
        int idx,
        ChangeEventArgs e)
        => await SetPresetOption(presetLayer, $"color{idx}", e.Value?.ToString());

    private async Task AddPresetColor(EditorLayer presetLayer)
        => await AddBgColor(presetLayer);

    private async Task RemovePresetColor(EditorLayer presetLayer)
        => await RemoveBgColor(presetLayer);

    private void OnPresetSeedChanged(EditorLayer presetLayer, ChangeEventArgs e)
    {
        // Input that does not parse leaves the seed unchanged.
        if (double.TryParse(e.Value?.ToString(), out var v))
            SetPresetOptionDirect(presetLayer, "seed", v);
    }

    /// <summary>
    /// Random.Shared.Next excludes its upper bound, so the seed is a whole number from 1 to 9999.
    /// </summary>
    private async Task RandomizePresetSeed(EditorLayer presetLayer)
        => await SetPresetOptionDirect(presetLayer, "seed", Random.Shared.Next(1, 10000));

    private void SnapshotPresetSnow(EditorLayer presetLayer) => SnapshotPresetOptions(presetLayer);

    private async Task OnPresetSnowSpeedChanged(EditorLayer presetLayer, ChangeEventArgs e) =>
        await PreviewPresetOptionNum(presetLayer, "speed", e);

    private void OnPresetSnowSpeedCommit(EditorLayer presetLayer, ChangeEventArgs e) =>
        CommitPresetOptionNum(presetLayer, "speed", e);

    private void SnapshotPresetSnowSpread(EditorLayer presetLayer) => SnapshotPresetOptions(presetLayer);

    /// <summary>
    /// Snow, rain and wind spread sliders all write the same "spread" key on the layer they are
    /// given.
    /// </summary>
    private async Task OnPresetSnowSpreadChanged(EditorLayer presetLayer, ChangeEventArgs e) =>
        await PreviewPresetOptionNum(presetLayer, "spread", e);

    private void OnPresetSnowSpreadCommit(EditorLayer presetLayer, ChangeEventArgs e) =>
        CommitPresetOptionNum(presetLayer, "spread", e);

    private void SnapshotPresetRainSpread(EditorLayer presetLayer) => SnapshotPresetOptions(presetLayer);

    private async Task OnPresetRainSpreadChanged(EditorLayer presetLayer, ChangeEventArgs e) =>
        await PreviewPresetOptionNum(presetLayer, "spread", e);

    private void OnPresetRainSpreadCommit(EditorLayer presetLayer, ChangeEventArgs e) =>
        CommitPresetOptionNum(presetLayer, "spread", e);

    private void SnapshotPresetWaterLine(EditorLayer presetLayer) => SnapshotPresetOptions(presetLayer);

    private async Task OnPresetWaterLineChanged(EditorLayer presetLayer, ChangeEventArgs e) =>
        await PreviewPresetOptionNum(presetLayer, "waterLine", e);

    private void OnPresetWaterLineCommit(EditorLayer presetLayer, ChangeEventArgs e) =>
        CommitPresetOptionNum(presetLayer, "waterLine", e);

    private void SnapshotPresetWind(EditorLayer presetLayer) => SnapshotPresetOptions(presetLayer);

    private async Task OnPresetWindSpreadChanged(EditorLayer presetLayer, ChangeEventArgs e) =>
        await PreviewPresetOptionNum(presetLayer, "spread", e);

    private void OnPresetWindSpreadCommit(EditorLayer presetLayer, ChangeEventArgs e) =>
        CommitPresetOptionNum(presetLayer, "spread", e);

    private void SnapshotPresetRainAngle(EditorLayer presetLayer) => SnapshotPresetOptions(presetLayer);

    /// <summary>
    /// Rain angle uses its own "rainAngle" key, so it is stored apart from the shared "spread"
    /// value.
    /// </summary>
    private async Task OnPresetRainAngleChanged(EditorLayer presetLayer, ChangeEventArgs e) =>
        await PreviewPresetOptionNum(presetLayer, "rainAngle", e);

    private void OnPresetRainAngleCommit(EditorLayer presetLayer, ChangeEventArgs e) =>
        CommitPresetOptionNum(presetLayer, "rainAngle", e);
}
