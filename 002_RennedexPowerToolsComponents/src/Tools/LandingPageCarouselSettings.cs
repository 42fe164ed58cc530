/*
 * Per-section carousel options: autoplay and its interval, looping, arrows, pagination, playback
 * controls, pause on hover, transition speed and a CSS height string.
 */
namespace Rennedex.PowerTools.Components.Tools
{
    public class LandingPageCarouselSettings
    {
        public bool AutoPlay { get; set; } = true;
        public int AutoPlayInterval { get; set; } = 3000;
        public bool Loop { get; set; } = true;
        public bool ShowArrows { get; set; } = true;
        public bool ShowPagination { get; set; } = true;
        public double TransitionSpeed { get; set; } = 0.6;
        public bool PauseOnHover { get; set; } = true;
        public string CarouselHeight { get; set; } = "400px";
        public bool ShowPlaybackControls { get; set; } = false;
    }
}
