namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Represents a single shared layer (asset) that can be placed in multiple banners.
/// </summary>
public class SharedAsset
{
    /// <summary>
    /// Unique identifier for the shared asset.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Display name for the asset (e.g., "Logo", "Headline", "Background").
    /// </summary>
    public string Name { get; set; } = "Asset";

    /// <summary>
    /// The editor layer containing all objects and properties for this asset.
    /// </summary>
    public EditorLayer Layer { get; set; } = new EditorLayer();
}

/// <summary>
/// References a shared asset in a banner's Z-order with optional overrides.
/// </summary>
public class BannerLayerRef
{
    /// <summary>
    /// ID of the SharedAsset this reference points to.
    /// </summary>
    public Guid SharedAssetId { get; set; }

    /// <summary>
    /// Z-order: 0 = background (bottom), higher numbers = foreground (top).
    /// </summary>
    public int ZOrder { get; set; }

    /// <summary>
    /// If true, this layer has been detached from the shared asset and changes are local only.
    /// </summary>
    public bool IsDetached { get; set; } = false;

    /// <summary>
    /// If IsDetached is true, this holds the banner-specific version of the layer.
    /// </summary>
    public EditorLayer? DetachedLayer { get; set; }

    // ==================== Per-Banner Overrides ====================

    /// <summary>Override X position (or null to use shared asset's position).</summary>
    public double? OverrideX { get; set; }

    /// <summary>Override Y position (or null to use shared asset's position).</summary>
    public double? OverrideY { get; set; }

    /// <summary>Override Width scale (or null to use shared asset's width).</summary>
    public double? OverrideWidth { get; set; }

    /// <summary>Override Height scale (or null to use shared asset's height).</summary>
    public double? OverrideHeight { get; set; }

    /// <summary>Override Opacity (or null to use shared asset's opacity).</summary>
    public double? OverrideOpacity { get; set; }

    /// <summary>Override Visibility (or null to use shared asset's visibility).</summary>
    public bool? OverrideVisible { get; set; }
}

/// <summary>
/// A single banner format (e.g., Facebook Feed, Instagram Story, etc.).
/// </summary>
public class BannerFormat
{
    /// <summary>
    /// Unique identifier for this banner format.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Display name (e.g., "Facebook Feed", "Instagram Story 1080x1920").
    /// </summary>
    public string Name { get; set; } = "Untitled";

    /// <summary>
    /// Width in pixels.
    /// </summary>
    public int Width { get; set; } = 1200;

    /// <summary>
    /// Height in pixels.
    /// </summary>
    public int Height { get; set; } = 628;

    /// <summary>
    /// Category (Social, Newspaper, Web) for organizing presets.
    /// </summary>
    public BannerCategory Category { get; set; } = BannerCategory.Social;

    /// <summary>
    /// Background color of the banner canvas (hex format).
    /// </summary>
    public string BackgroundColor { get; set; } = "#ffffff";

    /// <summary>
    /// Ordered list of shared layer references showing this banner's Z-order.
    /// </summary>
    public List<BannerLayerRef> LayerRefs { get; set; } = new();

    /// <summary>
    /// Base64 or URL representation of the rendered banner preview thumbnail.
    /// </summary>
    public string? ThumbnailDataUrl { get; set; }

    /// <summary>
    /// If true, the banner is locked and prevents automated scaling operations from overwriting it.
    /// </summary>
    public bool IsLocked { get; set; } = false;
}

/// <summary>
/// Multi-banner template workspace containing shared assets and multiple banner formats.
/// This is the main document for the banner creator.
/// </summary>
public class BannerTemplate
{
    /// <summary>All shared assets (logos, text, backgrounds) used across banners.</summary>
    public List<SharedAsset> SharedAssets { get; set; } = new();

    /// <summary>List of banner formats (Facebook Feed, Instagram Story, etc.).</summary>
    public List<BannerFormat> Banners { get; set; } = new();

    /// <summary>Currently selected banner index for viewing/editing.</summary>
    public int ActiveBannerIndex { get; set; } = 0;

    /// <summary>Get the currently active banner.</summary>
    public BannerFormat? ActiveBanner =>
        ActiveBannerIndex >= 0 && ActiveBannerIndex < Banners.Count
            ? Banners[ActiveBannerIndex]
            : Banners.Count > 0 ? Banners[0] : null;

    /// <summary>
    /// Whether to sync changes to shared assets automatically or on save.
    /// </summary>
    public bool SyncEditing { get; set; } = true;

    /// <summary>
    /// Builds an EditorDocument for rendering a specific banner,
    /// combining shared asset layers and detached banner-specific layers. With copyShared (the
    /// banner producer) each shared layer is a copy with the ref's overrides applied.
    /// </summary>
    public EditorDocument BuildDocumentForBanner(BannerFormat banner, bool copyShared = false)
    {
        // Size and background come from the banner, not the assets, so each banner renders its
        // shared assets on its own canvas. The default format gives 1200×628 pixels.
        var document = new EditorDocument
        {
            CanvasWidth = banner.Width,
            CanvasHeight = banner.Height,
            BackgroundColor = banner.BackgroundColor
        };

        // Add layers in Z-order (ZOrder 0 = bottom)
        foreach (var layerRef in banner.LayerRefs.OrderBy(r => r.ZOrder))
        {
            // Refs with equal ZOrder keep their order in LayerRefs, because OrderBy is a stable
            // sort.
            EditorLayer layer;

            // A ref marked detached but holding no DetachedLayer falls back to the shared asset's
            // layer.
            if (layerRef.IsDetached && layerRef.DetachedLayer != null)
            {
                // Use the detached (banner-specific) layer as-is
                layer = layerRef.DetachedLayer;
            }
            else
            {
                // Use the shared asset's layer
                var sharedAsset = SharedAssets.FirstOrDefault(a => a.Id == layerRef.SharedAssetId);
                // A ref whose SharedAssetId matches no asset is skipped rather than raising an
                // error, so stale refs just drop out of the render.
                if (sharedAsset == null)
                    continue;

                // The shared layer instance itself is used, not a copy, so changes made through
                // this document reach the asset and every banner that references it. With
                // copyShared each banner gets its own deep copy, with this ref's overrides applied,
                // so edits made through this document leave the asset, the template and the other
                // banners unchanged, and rebuilding restores the template's state.
                layer = copyShared ? IsatSerializer.CopyLayer(sharedAsset.Layer) : sharedAsset.Layer;
                if (copyShared) ApplyOverrides(layer, layerRef);
            }

            // Without copyShared, two refs to the same asset put the same layer instance into the
            // list more than once.
            document.Layers.Add(layer);
        }

        // If no layers were created, add a default one
        if (document.Layers.Count == 0)
        {
            // This happens when the banner has no refs or none of them resolve.
            // EditorDocument.ActiveLayer needs Layers[0] to exist.
            document.Layers.Add(new EditorLayer { Name = "Layer 1" });
        }

        // ActiveLayerIndex stays 0, so the bottom layer starts out active.
        return document;
    }

    /// <summary>
    /// Applies a ref's overrides to its copy of the shared layer. Position and size act on the
    /// layer's content box (the bounds of its objects): OverrideX/Y move its top-left corner there,
    /// OverrideWidth/Height scale it to that size.
    /// </summary>
    private static void ApplyOverrides(EditorLayer layer, BannerLayerRef layerRef)
    {
        if (layerRef.OverrideOpacity is double opacity) layer.Opacity = opacity;
        if (layerRef.OverrideVisible is bool visible) layer.IsVisible = visible;
        if (layer.Objects.Count == 0) return;

        double left = layer.Objects.Min(o => o.X), top = layer.Objects.Min(o => o.Y);
        double width = layer.Objects.Max(o => o.X + o.Width) - left;
        double height = layer.Objects.Max(o => o.Y + o.Height) - top;
        double scaleX = layerRef.OverrideWidth is double w && width > 0 ? w / width : 1;
        double scaleY = layerRef.OverrideHeight is double h && height > 0 ? h / height : 1;
        double newLeft = layerRef.OverrideX ?? left, newTop = layerRef.OverrideY ?? top;
        foreach (var obj in layer.Objects)
        {
            obj.X = newLeft + (obj.X - left) * scaleX;
            obj.Y = newTop + (obj.Y - top) * scaleY;
            obj.Width *= scaleX;
            obj.Height *= scaleY;
        }
    }
}
