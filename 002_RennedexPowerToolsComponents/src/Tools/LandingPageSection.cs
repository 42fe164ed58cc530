using System;
using System.Collections.Generic;

namespace Rennedex.PowerTools.Components.Tools
{
    /// <summary>
    /// Commands locate a section by Id, so the Id has to stay unique within a document and
    /// unchanged after creation.
    /// </summary>
    public class LandingPageSection
    {
        /// <summary>
        /// A fresh 32-hex-character GUID per new section. Deserialized sections keep their stored
        /// Id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Label { get; set; } = "";
        public LandingPageSectionType SectionType { get; set; }
        public string? CustomTypeName { get; set; }
        public int Order { get; set; }
        public bool IsVisible { get; set; } = true;
        public string CssClass { get; set; } = "";
        public int PaddingVertical { get; set; } = 5;
        public int PaddingHorizontal { get; set; } = 5;
        public int StandardHeight { get; set; }
        public string Display { get; set; } = "";
        public string JustifyContent { get; set; } = "";
        /// <summary>
        /// Null unless set. The carousel command skips sections where it is null instead of
        /// creating settings.
        /// </summary>
        public LandingPageCarouselSettings? CarouselSettings { get; set; }
        // Keyed by Field.Key when a ColumnImage has per-field image settings
        public Dictionary<string, LandingPageImageSettings>? ImageSettings { get; set; }
        /// <summary>
        /// Starts empty, never null. ImageSettings entries are keyed by these Field.Key values.
        /// </summary>
        public List<LandingPageField> Fields { get; set; } = new();
        public string HtmlOverride { get; set; } = "";
        public string BackgroundColor { get; set; } = "";
        public string CustomCss { get; set; } = "";
        public bool IsEditorHidden { get; set; } = false;
        // Tracking ID + Observation Tracking Method are mutually exclusive observers:
        // Tracking ID → hidden observer ("observeTracking" event, silent)
        // Observation Tracking Method → code observer ("elementObserved" event, prompts)
        // At most one of these two should be populated on a given section/subcomponent.
        public string TrackingId { get; set; } = "";
        public string ObservationTracking { get; set; } = "";
        // Sub-components are independently-renderable units that live inside a parent
        // Section or Cell. They share the visibility/padding/background/tracking contract
        // of a Section but carry a SubComponentType that drives rendering:
        //   MediaText → image + markdown text side by side (3-column grid, gutter = MarginHorizontal)
        //   Image / Video / Text → single cell, fills the available area
        public List<LandingPageSubComponent> SubComponents { get; set; } = new();
    }
}
