/*
 * Result holders for saving a document and for exporting HTML bytes with a file name. Defaults are
 * non-null.
 */
namespace Rennedex.PowerTools.Components.Tools
{
    public class LandingPageSaveResult
    {
        public LandingPageDocument Document { get; set; } = new LandingPageDocument();
    }

    public class LandingPageExportResult
    {
        public byte[] HtmlData { get; set; } = [];
        public string FileName { get; set; } = "";
    }
}
