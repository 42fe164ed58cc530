/*
 * Event handlers for a layer's stroke, bevel and smart-filter controls write each incoming form
 * value into the layer's effect or filter model and then call RenderCanvas(false) so the canvas
 * shows the change. The enable handlers create the Stroke or Bevel object on first use; the width,
 * depth, angle, softness and colour handlers then write into that object. Numeric handlers parse
 * with the invariant culture, and unparseable input is ignored without a redraw.
 */
using Microsoft.AspNetCore.Components;
using Rennedex.PowerTools.Components.Common;
using System.Text.Json;

namespace Rennedex.PowerTools.Components.Tools
{
    /// <summary>
    /// RennedexImageEditor Blazor Razor Component
    /// </summary>
    public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Creating the StrokeEffect here when it is null is what lets the colour and width
        /// handlers below reach fx.Stroke, so the checkbox has to be toggled before those edits. A
        /// null value counts as false; a non-bool value makes the cast throw.
        /// </summary>
        private async Task OnStrokeEnabledChanged(LayerEffects fx, ChangeEventArgs e)
        {
            fx.Stroke ??= new StrokeEffect();
            fx.Stroke.Enabled = (bool)(e.Value ?? false);
            await RenderCanvas(false);
        }

        private async Task OnStrokeColorChanged(LayerEffects fx, ChangeEventArgs e)
        {
            // A null value leaves the current colour unchanged rather than clearing it, and the
            // canvas is still redrawn.
            fx.Stroke.Color = e.Value?.ToString() ?? fx.Stroke.Color;
            await RenderCanvas(false);
        }

        private async Task OnStrokeWidthChanged(LayerEffects fx, ChangeEventArgs e)
        {
            // Invariant culture means "2.5" parses as 2.5 whatever the user's locale. Empty or
            // null input fails TryParse, so the width keeps its old value and no render happens.
            if (double.TryParse(e.Value?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out double width))
            {
                fx.Stroke.Width = width;
                await RenderCanvas(false);
            }
        }
        private async Task OnBevelEnabledChanged(LayerEffects fx, ChangeEventArgs e)
        {
            // Like the stroke toggle, this creates the BevelEffect that the depth, angle and
            // softness handlers write into.
            fx.Bevel ??= new BevelEffect();
            fx.Bevel.Enabled = (bool)(e.Value ?? false);
            await RenderCanvas(false);
        }

        private async Task OnBevelDepthChanged(LayerEffects fx, ChangeEventArgs e)
        {
            if (double.TryParse(e.Value?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out double depth))
            {
                fx.Bevel.Depth = depth;
                await RenderCanvas(false);
            }
        }

        private async Task OnBevelAngleChanged(LayerEffects fx, ChangeEventArgs e)
        {
            if (double.TryParse(e.Value?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out double angle))
            {
                fx.Bevel.Angle = angle;
                await RenderCanvas(false);
            }
        }

        private async Task OnBevelSoftnessChanged(LayerEffects fx, ChangeEventArgs e)
        {
            if (double.TryParse(e.Value?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out double soft))
            {
                fx.Bevel.Softness = soft;
                await RenderCanvas(false);
            }
        }
        private async Task ToggleSmartFilter(SmartFilter filter, ChangeEventArgs e)
        {
            // Only the filter's flag changes, so a disabled filter stays in the list with its
            // parameters.
            filter.Enabled = (bool)(e.Value ?? false);
            await RenderCanvas(false);
        }

        private async Task RemoveSmartFilter(EditorLayer sfLayer, int sfIdx)
        {
            // RemoveAt shifts every later filter down one index. An index outside the list throws
            // before any redraw.
            sfLayer.SmartFilters.RemoveAt(sfIdx);
            await RenderCanvas(false);
        }

        private async Task OnBlurFilterChanged(SmartFilter filter, ChangeEventArgs e)
        {
            if (double.TryParse(e.Value?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out double radius))
            {
                // Each filter kind stores its value under its own key, the one AddSmartFilter's
                // defaults use: "radius" here, "strength" for vignette, "intensity" for sepia and fog.
                filter.Parameters["radius"] = radius;
                await RenderCanvas(false);
            }
        }

        private async Task OnVignetteFilterChanged(SmartFilter filter, ChangeEventArgs e)
        {
            // The vignette value is stored under "strength" even though the handler calls it an
            // amount. A renderer reading another key would not see it.
            if (double.TryParse(e.Value?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out double amount))
            {
                filter.Parameters["strength"] = amount;
                await RenderCanvas(false);
            }
        }

        private async Task OnSepiaFilterChanged(SmartFilter filter, ChangeEventArgs e)
        {
            if (double.TryParse(e.Value?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out double amount))
            {
                filter.Parameters["intensity"] = amount;
                await RenderCanvas(false);
            }
        }

        private async Task OnFogFilterChanged(SmartFilter filter, ChangeEventArgs e)
        {
            // Fog writes the same "intensity" key as sepia, so the two filters are told apart only
            // by their own SmartFilter instance.
            if (double.TryParse(e.Value?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out double intensity))
            {
                filter.Parameters["intensity"] = intensity;
                await RenderCanvas(false);
            }
        }
    }
}
