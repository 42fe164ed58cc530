/*
 * A named set of landing page documents sharing one base URL. FromDocument wraps the given
 * document instance itself, not a copy, as a one-page project named after its title.
 */
using System;
using System.Collections.Generic;

namespace Rennedex.PowerTools.Components.Tools
{
    public class LandingPageProject
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Untitled Project";
        public List<LandingPageDocument> Pages { get; set; } = new();
        public string BaseUrl { get; set; } = "";
        public static LandingPageProject FromDocument(LandingPageDocument doc) => new()
        {
            Name = doc.Metadata.Title,
            Pages = [doc]
        };
    }
}
