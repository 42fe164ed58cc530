namespace Rennedex.PowerTools.Components.Tools
{
    // Catalog entry for one LandingPageComponentType. Drives the Sub Component
    // dropdown in the UI and gates which sections can host which descriptor via
    // ValidParentType. Today every entry is pure data  no per-type rendering or
    // form-schema methods are wired through the descriptor. The catalog rules the
    // UI, not the section's contents.
    public class LandingPageComponentDescriptor
    {
        public LandingPageComponentType ComponentType { get; set; }
        /// <summary>
        /// Separates sub-component entries from section-level entries in the same catalog.
        /// </summary>
        public bool IsSubComponent { get; set; }
        /// <summary>
        /// Nullable: an entry with no ValidParentType names no section type to gate on.
        /// </summary>
        public LandingPageSectionType? ValidParentType { get; set; }
        // "Media + Text", "Image", "Video", "Text"  what the dropdown shows
        public string Label { get; set; } = "";
        public string Icon { get; set; } = "";
    }
}
