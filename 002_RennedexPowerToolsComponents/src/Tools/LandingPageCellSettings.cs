namespace Rennedex.PowerTools.Components.Tools
{
    // Per-cell Display / JustifyContent overrides.
    // Keyed by zero-based cell index (0, 1, 2) inside LandingPageSubComponent.CellSettings.
    // Empty strings inherit from the parent's defaults.
    public class LandingPageCellSettings
    {
        /// <summary>
        /// All defaults are empty strings, so a newly created entry overrides nothing until a value
        /// is set.
        /// </summary>
        public string Display { get; set; } = "";
        public string JustifyContent { get; set; } = "";
        public string BackgroundColor { get; set; } = "";
    }
}
