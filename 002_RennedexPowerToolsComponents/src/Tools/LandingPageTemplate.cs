/*
 * A reusable page starting point. It holds single-page sections or a list of pages, plus an
 * optional document and a behavior. IsMultiPage is computed, and is true only when Pages is
 * non-empty.
 */
using System;
using System.Collections.Generic;

namespace Rennedex.PowerTools.Components.Tools
{
    public class LandingPageTemplate
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public string? ThumbnailUrl { get; set; }
        public List<LandingPageSection> Sections { get; set; } = new();
        public List<LandingPageDocument> Pages { get; set; } = new();
        public bool IsMultiPage => Pages.Count > 0;
        public LandingPageBehavior Behavior { get; set; }
        public LandingPageDocument? Document { get; set; }
    }
}
