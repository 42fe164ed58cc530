/*
 * Plain data holders for an image library: ImageLibraryItem describes one image with a required
 * Url, a fresh Guid Id by default and optional size, type and metadata, and ImageLibrarySelection
 * carries the chosen items with an optional request id.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

public class ImageLibraryItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Url { get; set; } = "";
    public string? ThumbnailUrl { get; set; }
    public string? Name { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public long? FileSizeBytes { get; set; }
    public string? MimeType { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
    public DateTime? DateAdded { get; set; }
}

public class ImageLibrarySelection
{
    public List<ImageLibraryItem> SelectedItems { get; set; } = new();
    public string? RequestId { get; set; }
}
