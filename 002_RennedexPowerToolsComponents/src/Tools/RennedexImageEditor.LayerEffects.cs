/*
 * Handles change events from the editor's adjustment and layer-style controls. Adjustment handlers
 * parse the event value, fall back to a default when parsing fails, and write the result to the
 * active layer through MutateSelectedLayer. MutateSelectedLayer passes the work to
 * SetLayerAdjustment, which checks that the layer is editable and redraws. Layer-style handlers
 * change the given LayerEffects object's drop shadow, outer glow or stroke directly and then call
 * RenderCanvas(false).
 */
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using System.Globalization;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Image editor with layers, adjustments and layer effects.
/// </summary>
public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
{
    // ── Adjustment updaters ──────────────────────────────────────────────────

    // The same job as SetLayerAdjustment: change the active layer if it is editable, then redraw.
    private Task MutateSelectedLayer(Action<EditorLayer> mutate) => SetLayerAdjustment(mutate);

    /// <summary>
    /// Parses with the invariant culture, so "0.8" reads as 0.8 whatever the UI culture is.
    /// Unparsable input sets gamma to 1.0.
    /// </summary>
    private void OnLevelsGammaChanged(ChangeEventArgs e)
    {
        double val;
        MutateSelectedLayer(l => l.AdjLevelsGamma = double.TryParse(e.Value?.ToString(),
            NumberStyles.Any, CultureInfo.InvariantCulture, out val) ? val : 1.0);
    }

    /// <summary>
    /// Parses with the current culture's default number style. Unparsable input resets input white
    /// to 255, while the output-black handler resets to 0.
    /// </summary>
    private void OnLevelsInputWhiteChanged(ChangeEventArgs e)
    {
        double val;
        MutateSelectedLayer(l => l.AdjLevelsInputWhite = double.TryParse(e.Value?.ToString(), out val) ? val : 255.0);
    }
    private void OnLevelsOutputBlackChanged(ChangeEventArgs e)
    {
        double val;
        MutateSelectedLayer(l => l.AdjLevelsOutputBlack = double.TryParse(e.Value?.ToString(), out val) ? val : 0.0);
    }
    private void OnLevelsOutputWhiteChanged(ChangeEventArgs e)
    {
        double val;
        MutateSelectedLayer(l => l.AdjLevelsOutputWhite = double.TryParse(e.Value?.ToString(), out val) ? val : 255.0);
    }
    private void OnGaussianBlurChanged(ChangeEventArgs e)
    {
        double val;
        MutateSelectedLayer(l => l.AdjGaussianBlur = double.TryParse(e.Value?.ToString(),
            NumberStyles.Any, CultureInfo.InvariantCulture, out val) ? val : 0.0);
    }
    /// <summary>
    /// The distance and gaussian handlers both fall back to 0 when parsing fails.
    /// </summary>
    private void OnMotionBlurDistanceChanged(ChangeEventArgs e)
    {
        double val;
        MutateSelectedLayer(l => l.AdjMotionBlurDistance = double.TryParse(e.Value?.ToString(),
            NumberStyles.Any, CultureInfo.InvariantCulture, out val) ? val : 0.0);
    }
    private void OnMotionBlurAngleChanged(ChangeEventArgs e)
    {
        double val;
        MutateSelectedLayer(l => l.AdjMotionBlurAngle = double.TryParse(e.Value?.ToString(), out val) ? val : 0.0);
    }

    // ── Layer style updaters ─────────────────────────────────────────────────

    private async Task OnDropShadowEnabledChanged(LayerEffects fx, ChangeEventArgs e)
    {
        // The drop shadow is created on the first toggle, so later property handlers find it
        // present.
        fx.DropShadow ??= new DropShadowEffect();
        // A null event value counts as unchecked.
        fx.DropShadow.Enabled = (bool)(e.Value ?? false);

        await RenderCanvas(false);
    }

    private async Task OnDropShadowColorChanged(LayerEffects fx, ChangeEventArgs e)
    {
        // A null event value keeps the previous color.
        fx.DropShadow.Color = e.Value?.ToString() ?? fx.DropShadow.Color;

        await RenderCanvas(false);
    }

    private async Task OnDropShadowOffsetXChanged(LayerEffects fx, ChangeEventArgs e)
    {
        // Unparsable input leaves the offset unchanged and skips the redraw. The Y offset and blur
        // handlers behave the same way.
        if (double.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out var val))
        {
            fx.DropShadow.OffsetX = val;
            await RenderCanvas(false);
        }
    }

    private async Task OnDropShadowOffsetYChanged(LayerEffects fx, ChangeEventArgs e)
    {
        if (double.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out var val))
        {
            fx.DropShadow.OffsetY = val;
            await RenderCanvas(false);
        }
    }

    private async Task OnDropShadowBlurChanged(LayerEffects fx, ChangeEventArgs e)
    {
        if (double.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out var val))
        {
            fx.DropShadow.Blur = val;
            await RenderCanvas(false);
        }
    }

    private async Task OnOuterGlowEnabledChanged(LayerEffects fx, ChangeEventArgs e)
    {
        // Creates the glow lazily, as the drop-shadow toggle does.
        fx.OuterGlow ??= new OuterGlowEffect();
        fx.OuterGlow.Enabled = (bool)(e.Value ?? false);

        await RenderCanvas(false);
    }
    private async Task OnOuterGlowColorChanged(LayerEffects fx, ChangeEventArgs e)
    {
        fx.OuterGlow.Color = e.Value?.ToString() ?? fx.OuterGlow.Color;

        await RenderCanvas(false);
    }

    private async Task OnOuterGlowSizeChanged(LayerEffects fx, ChangeEventArgs e)
    {
        if (double.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out var val))
        {
            fx.OuterGlow.Size = val;
            await RenderCanvas(false);
        }
    }

    private async Task OnOuterGlowOpacityChanged(LayerEffects fx, ChangeEventArgs e)
    {
        // This handler parses with the current culture, unlike the size handler above it, which
        // uses the invariant culture.
        if (double.TryParse(e.Value?.ToString(), out var val))
        {
            // The control sends a percentage, which is stored as a fraction, for example 75
            // becomes 0.75.
            fx.OuterGlow.Opacity = val / 100.0;
            await RenderCanvas(false);
        }
    }

    private async Task OnStrokePositionChanged(LayerEffects fx, string __value)
    {
        // The stroke position string is stored unchanged, with no check.
        fx.Stroke.Position = __value;
        await RenderCanvas(false);
    }
}
