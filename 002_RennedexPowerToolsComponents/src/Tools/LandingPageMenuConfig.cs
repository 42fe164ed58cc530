using System.Collections.Generic;

namespace Rennedex.PowerTools.Components.Tools
{
    /// <summary>
    /// One per LandingPageDocument, always present. The pixel values are whole CSS pixels, and the
    /// initializers below are what a new document starts with.
    /// </summary>
    public class LandingPageMenuConfig
    {
        public LandingPageLayout Layout { get; set; }
        public MenuMobileMode MobileMode { get; set; }
        // 0 = flush; >0 = theme-colored margin visible around the menu.
        // For header layout this wraps the whole header block (menu + header zone) as a single
        // theme-background target so the header row reads as one cohesive area on transparent pages.
        // For left / right layout each panel gets its own margin so the panel reads as
        // "a window" while the page background shows through on all four sides.
        public int MarginPx { get; set; } = 0;
        // Header layout only: render the user-entered header above the menu bar
        // (and outside the margin wrapper). When false, the header zone is rendered
        // inside the margin band following the menu bar.
        public bool HeaderAboveLeftMenu { get; set; } = false;

        // Default sticky setting for all menu items.
        // Individual items can override via their own Sticky property.
        // Applies regardless of layout: header, left, or right.
        public bool Sticky { get; set; } = false;
        /// <summary>
        /// Plain ints with no range checks here, so a zero or negative value reaches rendering
        /// unchanged.
        /// </summary>
        public int BreakpointPx { get; set; } = 768;
        public int WidthPx { get; set; } = 220;
        public int HeightPx { get; set; } = 56;
        public int PaddingPx { get; set; } = 12;
        public int FontSizePx { get; set; } = 14;
        public string FontStyle { get; set; } = "normal";
        public string FontColor { get; set; } = "#212529";
        public string BackgroundColor { get; set; } = "#f8f9fa";
        /// <summary>
        /// An HTML anchor target: "_self" opens links in the same tab, "_blank" in a new one.
        /// </summary>
        public string LinkTarget { get; set; } = "_self";
        // Default page in the project used as the source for auto-built menu items.
        // Stored as doc.Id; empty falls back to the first page in the project.
        public string? MenuSourcePageId { get; set; }

        // Per-nesting indentation (px) applied to each non-root sub-menu item.
        // Stacks with ItemLeftPaddingPx.
        public int ItemLeftPaddingPx { get; set; } = 0;

        // Extra left-padding (px) applied only to the *active* sub-menu item
        // (when its linked page is the currently-loaded page). Lets you "push"
        // the active item inward so the user sees where they currently are in
        // the tree. Stacks with ItemLeftPaddingPx + per-indent padding.
        public int ActiveLeftPaddingPx { get; set; } = 0;

        // Sub-menu item active/hover highlight. When enabled, items whose linked documentId
        // matches the currently-rendered page get a distinct bold/accent treatment.
        public bool ActiveHighlightEnabled { get; set; } = true;
        /// <summary>
        /// Like ActiveFontColor and ActiveBackgroundColor, this only takes effect while
        /// ActiveHighlightEnabled is true.
        /// </summary>
        public string ActiveFontStyle { get; set; } = "bold";           // "normal" | "bold" | "italic"
        public string ActiveFontColor { get; set; } = "";                // empty = inherit menu FontColor
        public string ActiveBackgroundColor { get; set; } = "rgba(13,110,253,0.12)"; // faint accent; "" / "transparent" = none

        /// <summary>
        /// Starts as an empty list rather than null, so a new config renders no items without a
        /// null check.
        /// </summary>
        public List<LandingPageMenuItem> Items { get; set; } = new();
    }
}
