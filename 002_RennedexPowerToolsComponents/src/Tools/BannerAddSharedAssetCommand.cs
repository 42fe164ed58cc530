using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Undoable command that adds a SharedAsset to the template and wires a BannerLayerRef
/// into every Banner format. Undo removes the added refs and the asset.
/// </summary>
public class BannerAddSharedAssetCommand : IEditorCommand
{
    private readonly BannerTemplate _template;
    private readonly SharedAsset _asset;
    /// <summary>
    /// Only the refs this command created are recorded, so Undo leaves refs that already existed.
    /// </summary>
    private readonly List<(Guid bannerId, BannerLayerRef refObj)> _addedRefs
        = new List<(Guid, BannerLayerRef)>();

    private readonly Action<BannerFormat>? _rebuildAction;

    private bool _assetAdded;

    public string Description { get; }

    public BannerAddSharedAssetCommand(BannerTemplate template, SharedAsset asset, string description, Action<BannerFormat>? rebuildAction = null)
    {
        _template = template;
        _asset = asset;
        Description = description;
        _rebuildAction = rebuildAction;
    }

    public void Execute(EditorDocument doc)
    {
        // Add asset to template (idempotent if already there)
        _assetAdded = !_template.SharedAssets.Contains(_asset);
        if (_assetAdded)
            _template.SharedAssets.Add(_asset);

        // Add a BannerLayerRef to every format that doesn't already have one
        foreach (var banner in _template.Banners)
        {
            // Banners that already reference the asset are left alone, so no banner gets a second
            // ref.
            var alreadyRef = banner.LayerRefs.Any(r => r.SharedAssetId == _asset.Id);
            if (!alreadyRef)
            {
                var r = new BannerLayerRef
                {
                    SharedAssetId = _asset.Id,
                    ZOrder = banner.LayerRefs.Count
                };
                banner.LayerRefs.Add(r);
                _addedRefs.Add((banner.Id, r));
            }
        }

        // Rebuild the active banner
        if (_template.ActiveBanner != null)
            _rebuildAction?.Invoke(_template.ActiveBanner);
    }

    public void Undo(EditorDocument doc)
    {
        foreach (var (bannerId, refObj) in _addedRefs)
        {
            var banner = _template.Banners.FirstOrDefault(b => b.Id == bannerId);
            banner?.LayerRefs.Remove(refObj);
        }

        // The asset is removed only if Execute added it.
        if (_assetAdded)
            _template.SharedAssets.Remove(_asset);

        if (_template.ActiveBanner != null)
            _rebuildAction?.Invoke(_template.ActiveBanner);
    }
}
