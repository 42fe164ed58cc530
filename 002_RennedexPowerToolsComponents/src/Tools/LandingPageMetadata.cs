using System;
using System.Collections.Generic;

namespace Rennedex.PowerTools.Components.Tools
{
    public class LandingPageMetadata
    {
        public string Title { get; set; } = "";
        /// <summary>
        /// Besides identifying the page, Slug supplies the {Slug} part of the auto-derived
        /// canonical URL.
        /// </summary>
        public string? Slug { get; set; }
        public string? Description { get; set; }
        public string? Author { get; set; }
        /// <summary>
        /// Nullable with no time zone attached, so a value reads back exactly as stored.
        /// </summary>
        public DateTime? Date { get; set; }
        public List<string> Tags { get; set; } = new();
        /// <summary>
        /// Optional Open Graph values for link previews, independent fields that may each be null.
        /// </summary>
        public string? OgTitle { get; set; }
        public string? OgDescription { get; set; }
        public string? OgImageUrl { get; set; }
        // Page-level <meta name="robots"> directive. Null/empty falls back to
        // "index, follow". Common values: "noindex, follow", "index, nofollow",
        // "noindex, nofollow", "noarchive", "nosnippet", "all".
        public string? MetaRobots { get; set; }
        // Page-level <link rel="canonical"> URL. Used to consolidate authority
        // when a URL is reachable via multiple paths (Twitter card, ?ref=
        // tracking, language alternates). If null and BPT's Tools_BaseUrl is
        // set, the export pipeline auto-derives the value as
        // "{BaseUrl}/{Slug}". Set this explicitly to override or for absolute
        // external canonicals.
        public string? CanonicalUrl { get; set; }
        // The page's address within the project, shown on its tab.
        public string Url { get; set; } = "";
        // Whether this page is anchored to another page (ToPage) or another page's component to
        // this page (ToComponent); AnchorTargetId is the page or component id.
        public AnchorMode AnchorMode { get; set; }
        public string? AnchorTargetId { get; set; }
    }
}
