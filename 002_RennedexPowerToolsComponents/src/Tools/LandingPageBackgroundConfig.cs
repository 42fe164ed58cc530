using System.Collections.Generic;
using System.Linq;

namespace Rennedex.PowerTools.Components.Tools
{
    /// <summary>
    /// Only Colors is a reference type that can be shared; everything else is a value or an
    /// immutable string.
    /// </summary>
    public class LandingPageBackgroundConfig
    {
        public bool Enabled { get; set; } = false;
        public LandingPageBackgroundMode Mode { get; set; } = LandingPageBackgroundMode.Animation;
        // Canonical animation style values (see BackgroundAnimationCatalog.AnimationStyles):
        //   dots, dashes, bubbles, bokeh, sparkles, confetti, snow, embers,
        //   waves, aurora, hexgrid, circuit, terminalrain, scanlines, noise,
        //   constellation, particles, vignette, aurora_simple.
        // Mode=None ignores this and falls through to the bare background color.
        public string AnimationStyle { get; set; } = "";
        // The cell-grid bubble animations (dots, dashes, bubbles) share this; other
        // dedicated animations ignore it. Kept as a separate toggle for backwards
        // compatibility with projects authored before the catalog dropdown existed.
        public bool Animated { get; set; } = false;
        public double Speed { get; set; } = 1.0;
        public double Scale { get; set; } = 1.0;
        public double Intensity { get; set; } = 0.6;
        public int Seed { get; set; } = 0;
        public string BackgroundColor { get; set; } = "#000000";
        public List<string> Colors { get; set; } = new();
        public string ImageUrl { get; set; } = "";
        /// <summary>
        /// These are passed as raw CSS background-size, -position, -repeat and -attachment values,
        /// e.g. "cover" or "center center".
        /// </summary>
        public string BackgroundSize { get; set; } = "cover";
        public string BackgroundPosition { get; set; } = "center center";
        public string BackgroundRepeat { get; set; } = "no-repeat";
        public string BackgroundAttachment { get; set; } = "fixed";
        // Color sitting under the raster (VisualArr) ImageUrl (and its vapor shader).
        // Empty = inherit the page's effective theme background.
        public string ImageBackgroundColor { get; set; } = "";

        /// <summary>
        /// Deep copy: Colors gets a new list, so editing the clone's palette leaves the original
        /// untouched. A property added to the class must also be added here, or the clone keeps its
        /// default.
        /// </summary>
        public LandingPageBackgroundConfig Clone() => new()
        {
            Enabled = Enabled,
            Mode = Mode,
            AnimationStyle = AnimationStyle,
            Animated = Animated,
            Speed = Speed,
            Scale = Scale,
            Intensity = Intensity,
            Seed = Seed,
            BackgroundColor = BackgroundColor,
            Colors = Colors.ToList(),
            ImageUrl = ImageUrl,
            BackgroundSize = BackgroundSize,
            BackgroundPosition = BackgroundPosition,
            BackgroundRepeat = BackgroundRepeat,
            BackgroundAttachment = BackgroundAttachment,
            ImageBackgroundColor = ImageBackgroundColor
        };
    }
}
