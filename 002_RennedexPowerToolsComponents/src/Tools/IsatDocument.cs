using System;
using System.Collections.Generic;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// ISAT (Rennedex Design Template) document model.
/// </summary>
public class IsatDocument
{
    /// <summary>ISAT version for compatibility</summary>
    public string Version { get; set; } = "1.0";
    /// <summary>
    /// Unlike Version, this has no default and stays null unless a writer fills it in.
    /// </summary>
    public string? CreatedWithVersion { get; set; }

    /// <summary>Shared assets (groups and images) - reusable elements</summary>
    public List<IsatSharedAsset> SharedAssets { get; set; } = new();

    /// <summary>Banner documents - each has independent canvas with layer references</summary>
    public List<IsatBanner> Banners { get; set; } = new();

    /// <summary>When true, editing a shared asset updates all linked instances</summary>
    public bool SyncEditing { get; set; } = true;

    /// <summary>Embedded images as data URIs keyed by asset ID</summary>
    public Dictionary<string, string> Images { get; set; } = new();

    /// <summary>Mask images as data URIs keyed by mask ID (stored separately for efficiency)</summary>
    public Dictionary<string, string> Masks { get; set; } = new();

    /// <summary>Embedded web fonts as data URIs keyed by asset ID (TTF/OTF/WOFF/WOFF2)</summary>
    public Dictionary<string, string> WebFonts { get; set; } = new();
}

/// <summary>
/// Shared asset - a group or image that can be reused across banners.
/// </summary>
public class IsatSharedAsset
{
    /// <summary>
    /// IsatLayerRef.SharedAssetId refers to this value, so changing an Id leaves any layer refs
    /// pointing at the old one unresolved.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "Asset";
    /// <summary>
    /// Starts as a new IsaiLayer, so a freshly constructed asset never has a null Layer.
    /// </summary>
    public IsaiLayer Layer { get; set; } = new();
}

/// <summary>
/// Banner - independent canvas with reference to shared assets.
/// </summary>
public class IsatBanner
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "Untitled";
    /// <summary>
    /// Whole numbers that default to 0, unlike the double sizes used by IsaiObject.
    /// </summary>
    public int Width { get; set; }
    public int Height { get; set; }
    public string Category { get; set; } = "Social";
    public string BackgroundColor { get; set; } = "#ffffff";
    public bool IsLocked { get; set; }
    
    /// <summary>Own layers (not in shared assets)</summary>
    public List<IsatLayerRef> LayerRefs { get; set; } = new();
}

/// <summary>
/// Layer reference - points to shared asset or contains own layer data.
/// </summary>
public class IsatLayerRef
{
    /// <summary>Reference to shared asset ID (empty if own layer)</summary>
    public string SharedAssetId { get; set; } = "";
    
    public int ZOrder { get; set; }
    /// <summary>
    /// Goes with DetachedLayer, which carries the layer's own data; nothing here requires
    /// DetachedLayer to be set when IsDetached is true.
    /// </summary>
    public bool IsDetached { get; set; } = false;
    
    /// <summary>Override position when linked to shared asset</summary>
    public double? OverrideX { get; set; }
    /// <summary>Override Y position when linked to shared asset</summary>
    public double? OverrideY { get; set; }
    /// <summary>Override width when linked to shared asset</summary>
    public double? OverrideWidth { get; set; }
    /// <summary>Override height when linked to shared asset</summary>
    public double? OverrideHeight { get; set; }
    /// <summary>Override opacity when linked to shared asset (0-1)</summary>
    public double? OverrideOpacity { get; set; }
    /// <summary>Override visibility when linked to shared asset</summary>
    public bool? OverrideVisible { get; set; }
    
    /// <summary>For detached layers - own layer data embedded here</summary>
    public IsaiLayer? DetachedLayer { get; set; }
}
