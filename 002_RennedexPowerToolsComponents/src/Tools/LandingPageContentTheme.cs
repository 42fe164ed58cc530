using System;
using System.Linq;

namespace Rennedex.PowerTools.Components.Tools
{
    // A named color palette selectable per-page (content theme, distinct from the
    // site-wide light/dark mode toggle). Mirrors the relevant subset of the BPT
    // Theme duplicated standalone here so BPT LandingPage doesn't depend on BPT internals.
    // Applied by injecting CSS custom-property overrides as the outermost
    // :root/[data-bs-theme] blocks so they win the cascade over all other theme CSS.
    public class LandingPageContentTheme
    {
        /// <summary>
        /// Each new theme gets a fresh GUID, so two themes with the same Name are still distinct.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        /// <summary>
        /// The defaults match Bootstrap's light palette, e.g. #0d6efd primary and #212529 body
        /// text.
        /// </summary>
        public string Primary { get; set; } = "#0d6efd";
        public string Background { get; set; } = "#ffffff";
        public string TextColor { get; set; } = "#212529";
        public string TextMuted { get; set; } = "#6c757d";
        public string Surface { get; set; } = "#f8f9fa";
        public string Border { get; set; } = "#dee2e6";
        public string HoverBg { get; set; } = "#e9ecef";
        /// <summary>
        /// Nullable, unlike the color properties. Null means the theme adds no extra CSS.
        /// </summary>
        public string? CustomCss { get; set; }
    }
}
