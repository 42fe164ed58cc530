/*
 * Provides the image editor's deep-copy routines for layers and objects, and uses them for banner
 * shared assets, for the Select menu's copy and paste, and for detaching banner layers from shared
 * assets. Also contains banner format preset filtering, expand or contract of the freehand
 * selection polygon, content-aware fill, and the AI chat wiring that turns text or image replies
 * into canvas changes. Most edits run through `_undoRedo.Execute` against `_doc` as commands and
 * are then followed by `RenderCanvas` and `StateHasChanged`. Canvas work is done through the JS
 * module from `GetJsModule`, which is passed `_canvasRef` and plain `{x, y}` point arrays.
 * Clipboard state lives in the `_clipboard*` fields: copy fills exactly one kind, and paste checks
 * objects first, then a layer, then an image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
{
    // ------------------------------------------------------------------
    // Banner shared-asset deep-clone helpers
    // ------------------------------------------------------------------

    private EditorLayer CloneLayer(EditorLayer source)
    {
        // Builds a new layer by copying each setting and adjustment value, and deep-copies the
        // objects through CloneObject so that editing the copy's object list or objects leaves the
        // source's untouched. `MaskImageId` is copied as an id, so both layers point at the same
        // mask image.
        return new EditorLayer
        {
            Name          = source.Name,
            Opacity       = source.Opacity,
            IsVisible     = source.IsVisible,
            IsLocked      = source.IsLocked,
            BlendMode     = source.BlendMode,
            HasMask       = source.HasMask,
            MaskImageId   = source.MaskImageId,
            IsMaskLinked  = source.IsMaskLinked,
            PresetType    = source.PresetType,
            AdjBrightness      = source.AdjBrightness,
            AdjContrast        = source.AdjContrast,
            AdjCyanRed         = source.AdjCyanRed,
            AdjMagentaGreen    = source.AdjMagentaGreen,
            AdjYellowBlue      = source.AdjYellowBlue,
            AdjHue             = source.AdjHue,
            AdjSaturation      = source.AdjSaturation,
            AdjLightness       = source.AdjLightness,
            AdjInvert          = source.AdjInvert,
            AdjGrayscale       = source.AdjGrayscale,
            AdjGrayscaleMethod = source.AdjGrayscaleMethod,
            Objects       = source.Objects.Select(CloneObject).ToList(),
        };
    }

    /// <summary>
    /// Copies an object by matching its runtime subtype. `Points` and `Options` become new lists,
    /// so adding or removing entries in one copy does not change the other. Any other subtype
    /// throws `InvalidOperationException`, so a new `EditorObject` subclass needs its own case here
    /// before copy, paste or banner detach will work with it.
    /// </summary>
    private EditorObject CloneObject(EditorObject source)
    {
        // The `switch` creates only the subtype-specific part; the placement values shared by
        // every object are copied afterwards.
        EditorObject copy = source switch
        {
            ImageObject img => new ImageObject
            {
                ImageId      = img.ImageId,
                SourceWidth  = img.SourceWidth,
                SourceHeight = img.SourceHeight,
                Crop         = img.Crop,
                Brightness   = img.Brightness,
                Contrast     = img.Contrast,
                Saturation   = img.Saturation,
                FlipH        = img.FlipH,
                FlipV        = img.FlipV,
            },
            ShapeObject shp => new ShapeObject
            {
                ShapeType            = shp.ShapeType,
                FillColor            = shp.FillColor,
                StrokeColor          = shp.StrokeColor,
                StrokeWidth          = shp.StrokeWidth,
                StrokeAlignment      = shp.StrokeAlignment,
                CornerRadius         = shp.CornerRadius,
                LineDash             = shp.LineDash,
                ArrowStart           = shp.ArrowStart,
                ArrowEnd             = shp.ArrowEnd,
                FillImageId          = shp.FillImageId,
                FillImageOffsetX     = shp.FillImageOffsetX,
                FillImageOffsetY     = shp.FillImageOffsetY,
                FillImageScale       = shp.FillImageScale,
                FillImageSourceWidth = shp.FillImageSourceWidth,
                FillImageSourceHeight = shp.FillImageSourceHeight,
            },
            TextObject txt => new TextObject
            {
                Text          = txt.Text,
                FontFamily    = txt.FontFamily,
                FontSize      = txt.FontSize,
                FontWeight    = txt.FontWeight,
                FontStyle     = txt.FontStyle,
                Color         = txt.Color,
                TextAlign     = txt.TextAlign,
                FontUrl       = txt.FontUrl,
                AttachedPathId = txt.AttachedPathId,
                PathTextOffset = txt.PathTextOffset,
                PathTextReverse = txt.PathTextReverse,
            },
            PathObject pth => new PathObject
            {
                Points         = pth.Points.ToList(),
                StrokeColor    = pth.StrokeColor,
                StrokeWidth    = pth.StrokeWidth,
                IsClosed       = pth.IsClosed,
                LineCap        = pth.LineCap,
                LineJoin       = pth.LineJoin,
                Hardness       = pth.Hardness,
                FalloffCurve   = pth.FalloffCurve,
            },
            WebComponentObject web => new WebComponentObject
            {
                ComponentType   = web.ComponentType,
                Label           = web.Label,
                Placeholder     = web.Placeholder,
                Value           = web.Value,
                BackgroundColor = web.BackgroundColor,
                BorderColor     = web.BorderColor,
                TextColor       = web.TextColor,
                AccentColor     = web.AccentColor,
                BorderWidth     = web.BorderWidth,
                BorderRadius    = web.BorderRadius,
                BorderStyle     = web.BorderStyle,
                FontSize        = web.FontSize,
                Progress        = web.Progress,
                IsChecked       = web.IsChecked,
                Options         = web.Options.ToList(),
                SelectedIndex   = web.SelectedIndex,
            },
            _ => throw new InvalidOperationException($"Unknown EditorObject type: {source.GetType().Name}"),
        };

        // Shared geometry and state are copied here for every subtype. `IsSelected` is not copied,
        // so a clone's selection state is whatever the new object starts with.
        copy.X        = source.X;
        copy.Y        = source.Y;
        copy.Width    = source.Width;
        copy.Height   = source.Height;
        copy.Rotation = source.Rotation;
        copy.Opacity  = source.Opacity;
        copy.IsLocked = source.IsLocked;
        copy.ZOrder   = source.ZOrder;

        return copy;
    }

    /// <summary>
    /// Returns at once unless a banner template exists with `SyncEditing` turned on.
    /// </summary>
    private void SyncSharedAssetChange(EditorLayer editedLayer)
    {
        if (_bannerTemplate is null || !_bannerTemplate.SyncEditing) return;
        _ = _bannerTemplate.SharedAssets
            .FirstOrDefault(a => a.Layer.Id == editedLayer.Id);
    }

    /// <summary>
    /// Wraps only the given object in a fresh layer header. The asset is added through a
    /// `BannerAddSharedAssetCommand`, so the addition can be undone, and `RebuildBannerDocument` is
    /// passed along as the rebuild step.
    /// </summary>
    private async Task AddObjectAsBannerSharedAsset(EditorObject obj, string name)
    {
        if (_bannerTemplate is null) return;

        // Wrap only the provided object (e.g. the active selection) in a
        // shared layer header — not the entire active layer.
        EditorLayer layerHeader = new EditorLayer { Name = name };
        // This changes the caller's object: its `ZOrder` is reset to 0 because it becomes the only
        // object in the new header layer.
        obj.ZOrder = 0;
        layerHeader.Objects.Add(obj);

        SharedAsset asset = new SharedAsset
        {
            Name  = name,
            Layer = layerHeader,
        };

        BannerAddSharedAssetCommand cmd = new BannerAddSharedAssetCommand(
            _bannerTemplate,
            asset,
            $"Add {name}",
            RebuildBannerDocument);

        _undoRedo.Execute(cmd, _doc);
    }

    /// <summary>
    /// Turns a banner layer reference into a private copy of its shared asset. Later edits to the
    /// copy do not reach the shared layer or other banners. An out-of-range index, a missing active
    /// banner, an already-detached reference or an unknown `SharedAssetId` all leave the reference
    /// unchanged.
    /// </summary>
    private void DetachLayerFromShared(int layerIndex)
    {
        if (_bannerTemplate is null) return;
        BannerFormat? banner = _bannerTemplate.ActiveBanner;
        if (banner is null || layerIndex < 0 || layerIndex >= banner.LayerRefs.Count) return;

        BannerLayerRef layerRef = banner.LayerRefs[layerIndex];
        if (layerRef.IsDetached) return; // Already detached

        SharedAsset? sharedAsset = _bannerTemplate.SharedAssets
            .FirstOrDefault(a => a.Id == layerRef.SharedAssetId);
        if (sharedAsset is null) return;

        layerRef.IsDetached     = true;
        // A deep clone is needed here; assigning `sharedAsset.Layer` directly would make the
        // "detached" layer still edit the shared one.
        layerRef.DetachedLayer  = CloneLayer(sharedAsset.Layer);
        
        StateHasChanged();
    }

    /// <summary>
    /// Drops the detached copy and any edits made to it, so the reference shows the shared asset
    /// again. An index outside `0..Count-1`, or a reference that is not detached, does nothing.
    /// </summary>
    private void ReattachLayerToShared(int layerIndex)
    {
        if (_bannerTemplate is null) return;
        BannerFormat? banner = _bannerTemplate.ActiveBanner;
        if (banner is null || layerIndex < 0 || layerIndex >= banner.LayerRefs.Count) return;

        BannerLayerRef layerRef = banner.LayerRefs[layerIndex];
        if (!layerRef.IsDetached) return; // Already attached

        layerRef.IsDetached    = false;
        layerRef.DetachedLayer = null;
        
        StateHasChanged();
    }

    /// <summary>
    /// Creates an empty shared asset and registers it on the template even when there is no active
    /// banner. A layer reference to it is added only to the active banner.
    /// </summary>
    private async Task AddSharedAsset(string name = "New Layer")
    {
        if (_bannerTemplate is null) return;

        SharedAsset asset = new SharedAsset
        {
            Name  = name,
            Layer = new EditorLayer { Name = name },
        };
        _bannerTemplate.SharedAssets.Add(asset);

        BannerFormat? banner = _bannerTemplate.ActiveBanner;
        if (banner is not null)
        {
            // `ZOrder` is the reference count before the add. For example, with 3 existing refs
            // the new one gets 3 and stacks above them.
            banner.LayerRefs.Add(new BannerLayerRef
            {
                SharedAssetId = asset.Id,
                ZOrder        = banner.LayerRefs.Count,
            });
            // The rebuild comes before the resize call, so the resize reads `_doc`'s canvas size
            // after the rebuild. The `(int)` casts truncate fractional sizes.
            RebuildBannerDocument(banner);
            
            // Resize canvas if needed and re-render
            if (_jsInitialized)
            {
                // JS resizing and rendering are skipped until `_jsInitialized` is set;
                // `StateHasChanged` below still runs.
                IJSObjectReference js = await GetJsModule();
                await js.InvokeVoidAsync("resize", _canvasRef, _overlayCanvasRef,
                    (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);
                await RenderCanvas();
            }
        }

        StateHasChanged();
    }
    // ------------------------------------------------------------------
    // Banner format preset helpers
    // ------------------------------------------------------------------

    private List<BannerFormatPreset> GetFilteredPresets()
    {
        // Applies the active-banner dropdown's category filter first, then its name search, to the
        // combined preset list.
        List<BannerFormatPreset> list = GetAllBannerPresets();

        // Category filter
        if (_bannerCategoryFilter != "All")
        {
            // `Enum.Parse` throws if the filter value is neither "All" nor a `BannerCategory`
            // member name.
            BannerCategory cat = Enum.Parse<BannerCategory>(_bannerCategoryFilter);
            list = list.Where(p => p.Category == cat).ToList();
        }

        // Text search filter
        if (!string.IsNullOrWhiteSpace(_bannerPresetSearch))
        {
            string search = _bannerPresetSearch.Trim();
            // Matches a case-insensitive substring of the trimmed search text. For example, "
            // insta " finds any name containing "INSTA".
            list = list.Where(p => p.Name.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        return list;
    }

    /// <summary>
    /// Returns the combined preset list, applying <see cref="BannerTemplateFormatsMode"/>.
    /// Single source of truth for both the active-banner dropdown and the
    /// new-banner picker.
    /// </summary>
    private List<BannerFormatPreset> GetAllBannerPresets()
    {
        // With `ReplaceDefaults` and a non-empty custom list, only the custom formats are used. In
        // that case the parameter's own list instance is returned, so a caller that adds to the
        // result changes the parameter. A null or empty custom list falls back to the defaults
        // even in `ReplaceDefaults` mode.
        if (BannerTemplateFormatsMode == BannerFormatsMode.ReplaceDefaults
            && BannerTemplateFormats is { Count: > 0 })
        {
            return BannerTemplateFormats;
        }

        List<BannerFormatPreset> presets = BannerFormatPreset.GetPresets();
        if (BannerTemplateFormats is { Count: > 0 })
        {
            // In any other mode, custom formats are added after the built-in presets.
            presets.AddRange(BannerTemplateFormats);
        }
        return presets;
    }

    /// <summary>
    /// Same filtering as GetFilteredPresets, but driven by the new-banner picker's own category and
    /// search fields, so the two pickers filter independently.
    /// </summary>
    private List<BannerFormatPreset> GetFilteredNewBannerPresets()
    {
        List<BannerFormatPreset> list = GetAllBannerPresets();

        // Category filter
        if (_bannerNewCategoryFilter != "All")
        {
            BannerCategory cat = Enum.Parse<BannerCategory>(_bannerNewCategoryFilter);
            list = list.Where(p => p.Category == cat).ToList();
        }

        // Text search filter
        if (!string.IsNullOrWhiteSpace(_bannerNewSearch))
        {
            string search = _bannerNewSearch.Trim();
            list = list.Where(p => p.Name.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        return list;
    }

    private void ToggleBannerPresetSelection(string key)
    {
        // `Remove` returns false when the key was absent, so a single call flips membership: a
        // present key is removed, and an absent one is added.
        if (!_selectedBannerPresets.Remove(key))
        {
            _selectedBannerPresets.Add(key);
        }
    }

    // ------------------------------------------------------------------
    // Expand / Contract selection
    // ------------------------------------------------------------------

    /// <summary>
    /// Scales the active selection polygon outward (expand) or inward (contract)
    /// by <see cref="_expandContractPx"/> pixels using a centroid-based
    /// polygon offset approximation.
    /// </summary>
    private async Task ApplyExpandContract()
    {
        // The dialog closes first, so it closes even when there is no usable polygon.
        _showExpandContractDialog = false;

        // A polygon with fewer than three points encloses no area, so nothing changes and no undo
        // entry is added.
        if (_activeSelectionPolygon is null || _activeSelectionPolygon.Count < 3)
        {
            return;
        }

        List<PathPoint> oldPoly = _activeSelectionPolygon;
        // The amount is clamped to at least 1 px, so a zero or negative setting still moves the
        // outline by one pixel.
        int delta = Math.Max(1, _expandContractPx);
        double sign = _expandContractMode == _ecExpand ? 1.0 : -1.0;

        // Compute centroid
        double cx = 0, cy = 0;
        // The centroid is the plain mean of the vertices, not an area-weighted centroid, so a
        // cluster of points on one side pulls it toward them.
        foreach (PathPoint p in oldPoly) { cx += p.X; cy += p.Y; }
        cx /= oldPoly.Count;
        cy /= oldPoly.Count;

        // Offset each vertex outward/inward along its radial direction
        List<PathPoint> newPoly = new List<PathPoint>();
        foreach (PathPoint p in oldPoly)
        {
            double dx = p.X - cx;
            double dy = p.Y - cy;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // A vertex sitting on the centroid has no radial direction and would divide by zero,
            // so it is kept as is.
            if (dist < 0.001)
            {
                newPoly.Add(p);
                continue;
            }
            // Moves the vertex along its ray from the centroid by `delta`. With the centroid at
            // (0,0), a vertex at (10,0) and delta 5, expand gives scale 1.5 and moves the vertex
            // to (15,0). Contract gives 0.5 and moves it to (5,0).
            double scale = (dist + sign * delta) / dist;
            // Over-contracting, for example delta 20 on that vertex, gives scale (10-20)/10 = -1.
            // This is clamped to 0, so the vertex lands on the centroid instead of flipping to the
            // other side.
            if (scale < 0) scale = 0; // Collapse to center on over-contract
            newPoly.Add(new PathPoint(cx + dx * scale, cy + dy * scale));
        }

        // Push an undoable SelectionChangeCommand
        SelectionChangeCommand cmd = new SelectionChangeCommand(
            $"{(_expandContractMode == _ecExpand ? "Expand" : "Contract")} selection {delta}px",
            oldPoly,
            newPoly);
        // The command gets both polygons so the change can be undone. `_activeSelectionPolygon` is
        // also assigned directly on the next line.
        _undoRedo.Execute(cmd, _doc);

        // Restart marching-ants shader for the new polygon
        _activeSelectionPolygon = newPoly;
        // The marching-ants animation is restarted only while extras are shown; the polygon is
        // updated either way.
        if (!_hideExtras)
        {
            IJSObjectReference? js = await GetJsModule();
            await js.InvokeVoidAsync("startMarchingAnts", _canvasRef,
                newPoly.Select(p => new { x = p.X, y = p.Y }).ToArray());
        }

        StateHasChanged();
    }

    // ------------------------------------------------------------------
    // Select menu — Copy / Paste
    // ------------------------------------------------------------------

    private async Task CopySelection()
    {
        // Copies exactly one kind of content, and clears the other clipboard fields so
        // PasteSelection's precedence picks what was just copied.
        _showImageMenu = false;

        // Priority 1: if there is an active freehand/polygon selection, rasterize
        //             and copy the pixels it covers as an ImageObject clipboard entry.
        if (_activeSelectionPolygon is not null && _activeSelectionPolygon.Count >= 3)
        {
            // Object and layer clipboards are cleared before the JS call, because PasteSelection
            // checks them ahead of the image id.
            _clipboardObjects = null;
            _clipboardLayer   = null;
            IJSObjectReference js = await GetJsModule();
            var polyPts = _activeSelectionPolygon.Select(p => new { x = p.X, y = p.Y }).ToArray();
            // JS returns the selected region as an uploaded image, with its id, size and position.
            // A null result leaves the image fields as they were.
            ClipboardResult? result = await js.InvokeAsync<ClipboardResult?>(
                "copyRegionToImage", _canvasRef, polyPts,
                (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);

            if (result is not null)
            {
                _clipboardImageId = result.ImageId;
                _clipboardWidth   = result.Width;
                _clipboardHeight  = result.Height;
                _clipboardX       = result.X;
                _clipboardY       = result.Y;
            }
            return;
        }

        // Priority 2: if one or more objects are selected on the canvas, clone them.
        List<EditorObject> selectedObjects = _doc.AllSelectedObjects();
        if (selectedObjects.Count > 0)
        {
            _clipboardImageId = null;
            _clipboardLayer   = null;
            // The clones are taken now, so later edits to the originals do not change what gets
            // pasted.
            _clipboardObjects = selectedObjects.Select(CloneObject).ToList();
            return;
        }

        // Fall back: copy the whole active layer (useful when nothing is selected)
        if (_doc.ActiveLayer.Objects.Count > 0)
        {
            _clipboardImageId = null;
            _clipboardObjects = null;
            // When the active layer has no objects, nothing is copied and the clipboard keeps its
            // previous contents.
            _clipboardLayer   = CloneLayer(_doc.ActiveLayer);
        }
    }

    /// <summary>
    /// Pastes whichever clipboard kind is filled, checking objects, then a layer, then a rasterized
    /// image. Each kind goes onto a new layer added through `AddLayerCommand`, so one undo removes
    /// it. The last layer then becomes active and the pasted content is selected.
    /// </summary>
    private async Task PasteSelection()
    {
        _showImageMenu = false;

        // Object clipboard takes precedence — restore the cloned objects as a new layer
        if (_clipboardObjects is not null && _clipboardObjects.Count > 0)
        {
            // Clones again on every paste, so repeated pastes make independent objects and leave
            // the clipboard copies untouched.
            List<EditorObject> pastedClones = _clipboardObjects.Select(CloneObject).ToList();
            // Offset slightly so pasted objects are visible above the originals
            foreach (EditorObject clone in pastedClones)
            {
                // Because the clipboard copies are not moved, every paste lands at the same
                // offset. For example, an object copied at (100,50) pastes at (110,60) each time.
                clone.X += 10;
                clone.Y += 10;
            }
            EditorLayer pasteLayer = new EditorLayer { Name = "Pasted" };
            pasteLayer.Objects.AddRange(pastedClones);
            AddLayerCommand layerCmd = new AddLayerCommand(pasteLayer);
            _undoRedo.Execute(layerCmd, _doc);
            _doc.ActiveLayerIndex = _doc.Layers.Count - 1;

            // Clear the marquee and select the newly pasted object(s)
            _doc.ClearSelection();
            _isSelectionInverted = false;
            foreach (EditorObject obj in pastedClones) obj.IsSelected = true;
            // The last pasted clone becomes the primary selection, and the tool switches to move
            // mode so the paste can be dragged at once.
            _selectedObject = pastedClones[pastedClones.Count - 1];
            _selectionMode  = _smMove;

            await RenderCanvas();
            StateHasChanged();
            return;
        }

        // Layer clipboard — restore the cloned layer
        if (_clipboardLayer is not null)
        {
            EditorLayer pasteLayer = CloneLayer(_clipboardLayer);
            // For example, a copied layer "Background" pastes as "Background (copy)".
            pasteLayer.Name = _clipboardLayer.Name + " (copy)";
            AddLayerCommand cmd = new AddLayerCommand(pasteLayer);
            _undoRedo.Execute(cmd, _doc);
            _doc.ActiveLayerIndex = _doc.Layers.Count - 1;

            // Clear the marquee and select the newly pasted layer's last object
            _doc.ClearSelection();
            _isSelectionInverted = false;
            // An empty layer leaves `_selectedObject` null, and nothing is marked selected.
            _selectedObject = pasteLayer.Objects.LastOrDefault();
            if (_selectedObject is not null) _selectedObject.IsSelected = true;

            await RenderCanvas();
            StateHasChanged();
            return;
        }

        // With nothing of any kind on the clipboard, paste does nothing.
        if (_clipboardImageId is null)
        {
            return;
        }

        // Otherwise paste as an ImageObject (selection copy path)
        ImageObject pasted = new ImageObject
        {
            X            = _clipboardX,
            Y            = _clipboardY,
            Width        = _clipboardWidth,
            Height       = _clipboardHeight,
            ImageId      = _clipboardImageId,
            SourceWidth  = _clipboardWidth,
            SourceHeight = _clipboardHeight,
        };

        // The image is placed at the copied region's position and size, and its source size equals
        // its display size, so it shows at 1:1.
        AddLayerCommand imgCmd = new AddLayerCommand(new EditorLayer { Name = "Pasted", Objects = { pasted } });
        _undoRedo.Execute(imgCmd, _doc);
        _doc.ActiveLayerIndex = _doc.Layers.Count - 1;

        // Clear the marquee and select the newly pasted image
        _doc.ClearSelection();
        _isSelectionInverted = false;
        pasted.IsSelected = true;
        _selectedObject   = pasted;
        _selectionMode    = _smMove;

        await RenderCanvas();
        StateHasChanged();
    }

    // ------------------------------------------------------------------
    // Content-Aware Fill
    // ------------------------------------------------------------------

    private async Task ContentAwareFill()
    {
        // Needs a polygon of at least three points and at least one object on the active layer;
        // otherwise it returns before any JS call.
        if (_activeSelectionPolygon is null || _activeSelectionPolygon.Count < 3)
        {
            return;
        }

        if (_doc.ActiveLayer.Objects.Count == 0)
        {
            return;
        }

        IJSObjectReference js = await GetJsModule();

        // Serialise all objects (ordered by ZOrder ascending) for the JS fill pass
        object[] objects = _doc.ActiveLayer.Objects
            .OrderBy(o => o.ZOrder)
            .Select(SerializeObject)
            .ToArray();

        // The polygon is sent as `{x, y}` objects, the same shape used for the marching-ants and
        // copy calls.
        var polyPoints = _activeSelectionPolygon
            .Select(p => new { x = p.X, y = p.Y })
            .ToArray();

        // JS renders, fills the polygon region, and uploads the result.
        string resultImageId = Guid.NewGuid().ToString("N");
        bool ok = await js.InvokeAsync<bool>(
            "contentAwareFill",
            _canvasRef,
            objects,
            polyPoints,
            (int)_doc.CanvasWidth,
            (int)_doc.CanvasHeight,
            resultImageId);

        // On failure nothing changes: the layer, the selection and the polygon stay as they were.
        if (!ok)
        {
            return;
        }

        // Replace the active layer with a single ImageObject.
        var newImage = new ImageObject
        {
            ImageId      = resultImageId,
            X            = 0,
            Y            = 0,
            Width        = _doc.CanvasWidth,
            Height       = _doc.CanvasHeight,
            ZOrder       = 0,
        };

        // Every object on the active layer is replaced by one full-canvas image. Removes and the
        // add go in one `CompositeCommand`, so a single undo brings back the original objects.
        // `ToList` snapshots the objects so the enumeration does not depend on the live list.
        EditorLayer activeLayer = _doc.ActiveLayer;
        List<IEditorCommand> subCmds = new List<IEditorCommand>();
        foreach (EditorObject obj in activeLayer.Objects.ToList())
        {
            subCmds.Add(new RemoveObjectCommand(obj, activeLayer.Id));
        }
        subCmds.Add(new AddObjectCommand(newImage, activeLayer.Id));

        var cmd = new CompositeCommand("Content-Aware Fill", subCmds);
        _undoRedo.Execute(cmd, _doc);
        
        _doc.ClearSelection();
        _selectedObject = newImage;
        newImage.IsSelected = true;
        // The polygon is cleared and the marching-ants animation stopped, since the filled region
        // no longer needs a selection.
        _activeSelectionPolygon = null;

        await js.InvokeVoidAsync("stopMarchingAnts");
        await RenderCanvas();
        StateHasChanged();
    }

    // ------------------------------------------------------------------
    // Image AI Analysis
    // ------------------------------------------------------------------

    private void OpenImageAnalysisDialog()
    {
        _showImageMenu = false;
        _showImageAnalysisDialog = true;
    }

    // ------------------------------------------------------------------
    // Rennedex AI chat
    // ------------------------------------------------------------------

    /// <summary>Vendor credentials used by the Rennedex AI Chat dock.</summary>
    [Parameter]
    public Rennedex.PowerTools.Ai.Abstractions.RennedexAiVendorKeys? AiKeys { get; set; }

    /// <summary>
    /// A null `DeviceClass` becomes the enum's default value. Only Mobile opens the mobile chat;
    /// every other class opens the tablet chat.
    /// </summary>
    private void OpenMobileAiChat()
    {
        if (DeviceClass.GetValueOrDefault() == RennedexDeviceClass.Mobile)
        {
            _mobileAiChat = true;
            // Pause canvas rendering while the AI chat is visible
            _canvasPaused = true;
        }
        else
        {
            _tabletAiChat = true;
        }
    }

    /// <summary>
    /// The tools shown in the mobile sub-toolbar, at most 8.
    /// </summary>
    private IEnumerable<ToolDef> _mobileToolEntries => _availableTools
        .Where(t => t.Tool is EditorTool.Pan
                             or EditorTool.Select
                             or EditorTool.Crop
                             or EditorTool.Pencil
                             or EditorTool.Eraser
                             or EditorTool.EyeDropper
                             or EditorTool.Text
                             or EditorTool.Rectangle)
        .Take(8);

    /// <summary>
    /// The option lists are rebuilt with `L` on every read. The Parse methods below compare against
    /// the same `L` calls, so a display string maps back to its mode under the current
    /// localization.
    /// </summary>
    private List<string> _aiLayerContextOptions => new()
    {
        L("ImageEditor_AiChat_LayerContext_All", "All layers"),
        L("ImageEditor_AiChat_LayerContext_Selected", "Selected layer only"),
        L("ImageEditor_AiChat_LayerContext_Each", "Each layer separately"),
    };

    private List<string> _aiResultTargetOptions => new()
    {
        L("ImageEditor_AiChat_ResultTarget_NewLayer", "New layer"),
        L("ImageEditor_AiChat_ResultTarget_Merge",    "Merge into selected"),
    };

    private string AiLayerContextDisplay(AiLayerContextMode m) => m switch
    {
        AiLayerContextMode.SelectedOnly   => L("ImageEditor_AiChat_LayerContext_Selected", "Selected layer only"),
        AiLayerContextMode.EachSeparately => L("ImageEditor_AiChat_LayerContext_Each",     "Each layer separately"),
        _                                 => L("ImageEditor_AiChat_LayerContext_All",      "All layers"),
    };

    /// <summary>
    /// Any string that matches neither localized label, including an empty one, is read as `All`.
    /// </summary>
    private AiLayerContextMode ParseAiLayerContext(string display) =>
        display == L("ImageEditor_AiChat_LayerContext_Selected", "Selected layer only") ? AiLayerContextMode.SelectedOnly
            : display == L("ImageEditor_AiChat_LayerContext_Each", "Each layer separately") ? AiLayerContextMode.EachSeparately
            : AiLayerContextMode.All;

    private string AiResultTargetDisplay(AiResultTargetMode m) => m switch
    {
        AiResultTargetMode.MergeIntoSelected => L("ImageEditor_AiChat_ResultTarget_Merge", "Merge into selected"),
        _                                     => L("ImageEditor_AiChat_ResultTarget_NewLayer", "New layer"),
    };

    /// <summary>
    /// Any string other than the merge label is read as `NewLayer`.
    /// </summary>
    private AiResultTargetMode ParseAiResultTarget(string display) =>
        display == L("ImageEditor_AiChat_ResultTarget_Merge", "Merge into selected")
            ? AiResultTargetMode.MergeIntoSelected
            : AiResultTargetMode.NewLayer;

    // ------------------------------------------------------------------
    // AI result handlers
    // ------------------------------------------------------------------

    private async Task HandleAiTextResponse(string text)
    {
        // Merging needs merge mode and a selected text object. In merge mode with no selection, or
        // with a non-text selection, the reply is placed on a new layer.
        if (_aiResultTarget == AiResultTargetMode.MergeIntoSelected
            && _selectedObject is TextObject tx)
        {
            await MergeTextIntoSelectedLayer(tx, text);
        }
        else
        {
            await PlaceTextResultAsLayer(text);
        }
    }

    private async Task HandleAiImageResponse(Rennedex.PowerTools.Ai.Abstractions.AiImage image)
    {
        // Same rule as for text: merge only applies when the selected object is an image,
        // otherwise a new layer is created.
        if (_aiResultTarget == AiResultTargetMode.MergeIntoSelected
            && _selectedObject is ImageObject)
        {
            await MergeImageIntoSelectedLayer(image);
        }
        else
        {
            await PlaceImageResultAsLayer(image);
        }
    }

    /// <summary>
    /// Collects PNG bytes to send as AI context according to `_aiLayerContextMode`. `All` exports
    /// the canvas as it is now. `SelectedOnly` renders the active layer alone. `EachSeparately`
    /// gives one image per visible layer, in layer-list order. Null or empty exports are skipped,
    /// so the list can be empty.
    /// </summary>
    private async Task<List<(byte[] Bytes, string MimeType)>> BuildLayerContext()
    {
        IJSObjectReference js = await GetJsModule();
        var result = new List<(byte[] Bytes, string MimeType)>();

        switch (_aiLayerContextMode)
        {
            case AiLayerContextMode.All:
            {
                byte[]? bytes = await js.InvokeAsync<byte[]?>(
                    "exportCanvas", _canvasRef, "png", 0.92d);
                if (bytes is { Length: > 0 })
                {
                    result.Add((bytes, "image/png"));
                }
                break;
            }
            case AiLayerContextMode.SelectedOnly:
                if (_doc.ActiveLayer is not null)
                {
                    byte[]? bytes = await RasterizeLayerWithTempHide(_doc.ActiveLayer.Id);
                    if (bytes is { Length: > 0 })
                    {
                        result.Add((bytes, "image/png"));
                    }
                }
                break;
            case AiLayerContextMode.EachSeparately:
                // `ToList` snapshots the visible layers before RasterizeLayerWithTempHide starts
                // toggling `IsVisible`, which would otherwise change what this filter yields. Each
                // layer costs two full renders.
                foreach (EditorLayer layer in _doc.Layers.Where(l => l.IsVisible).ToList())
                {
                    byte[]? bytes = await RasterizeLayerWithTempHide(layer.Id);
                    if (bytes is { Length: > 0 })
                    {
                        result.Add((bytes, "image/png"));
                    }
                }
                break;
        }

        return result;
    }

    /// <summary>
    /// Renders the canvas with only the given layer visible and exports it as PNG. The target layer
    /// is shown even if it was hidden. If the id matches no layer, every layer is hidden for the
    /// export.
    /// </summary>
    private async Task<byte[]?> RasterizeLayerWithTempHide(Guid layerId)
    {
        // Each layer's visibility is saved first so the `finally` block can restore it exactly.
        List<(EditorLayer Layer, bool WasVisible)> saved = _doc.Layers
            .Select(l => (Layer: l, WasVisible: l.IsVisible))
            .ToList();

        try
        {
            foreach ((EditorLayer Layer, bool WasVisible) in saved)
            {
                Layer.IsVisible = (Layer.Id == layerId);
            }

            await RenderCanvas();

            IJSObjectReference js = await GetJsModule();
            return await js.InvokeAsync<byte[]?>(
                "exportCanvas", _canvasRef, "png", 0.92d);
        }
        finally
        {
            // Restoring and re-rendering in `finally` keeps the user's layer visibility and
            // on-screen image even when the export throws.
            foreach ((EditorLayer Layer, bool WasVisible) in saved)
            {
                Layer.IsVisible = WasVisible;
            }

            await RenderCanvas();
        }
    }

    private async Task PlaceTextResultAsLayer(string text)
    {
        double w = _doc.CanvasWidth;
        double h = _doc.CanvasHeight;

        // Places the text at 10% in from the top-left, spanning 80% of the canvas width. For
        // example, on a 1000x500 canvas it sits at (100,50) and is 800 wide and 80 high, in the
        // current foreground color.
        var textObj = new TextObject
        {
            X      = w * 0.1,
            Y      = h * 0.1,
            Width  = w * 0.8,
            Height = 80d,
            Text   = text,
            FontSize = 24d,
            Color  = _foregroundColor,
            ZOrder = 0,
        };

        // The object and its new layer are created in one composite command, so one undo removes
        // both.
        CompositeCommand cmd = CreateObjectOnNewLayer(textObj, "AI Text");
        _undoRedo.Execute(cmd, _doc);
        await RenderCanvas();
    }

    private async Task PlaceImageResultAsLayer(Rennedex.PowerTools.Ai.Abstractions.AiImage image)
    {
        IJSObjectReference js = await GetJsModule();

        // Upload bytes as the source of an ImageObject
        string imageId = Guid.NewGuid().ToString("N");
        // JS stores the bytes under the new id and returns the decoded size, read here as width in
        // `[0]` and height in `[1]`.
        int[] dims = await js.InvokeAsync<int[]>("uploadImage", imageId, image.Bytes);

        var imgObj = new ImageObject
        {
            ImageId      = imageId,
            SourceWidth  = dims[0],
            SourceHeight = dims[1],
            Width        = dims[0],
            Height       = dims[1],
            ZOrder       = 0,
        };

        // Fit within canvas if larger
        if (imgObj.Width > _doc.CanvasWidth || imgObj.Height > _doc.CanvasHeight)
        {
            // Images larger than the canvas are scaled down by the smaller ratio so the aspect
            // ratio is kept; smaller images are never enlarged. For example, a 1600x900 image on
            // an 800x600 canvas gets fit = min(0.5, 0.667) = 0.5 and becomes 800x450.
            double fit = Math.Min(_doc.CanvasWidth / imgObj.Width, _doc.CanvasHeight / imgObj.Height);
            imgObj.Width *= fit;
            imgObj.Height *= fit;
        }
        // Centers the image. In the example it goes to X 0, Y (600-450)/2 = 75.
        imgObj.X = (_doc.CanvasWidth - imgObj.Width) / 2;
        imgObj.Y = (_doc.CanvasHeight - imgObj.Height) / 2;

        CompositeCommand cmd = CreateObjectOnNewLayer(imgObj, "AI Image");
        _undoRedo.Execute(cmd, _doc);
        await RenderCanvas();
    }

    private async Task MergeTextIntoSelectedLayer(TextObject target, string text)
    {
        string oldText = target.Text;
        // Stores the old and new text, with a setter that applies a value, so undo and redo can
        // swap the `Text` property. The setter does nothing for any object that is not a
        // `TextObject`.
        ModifyPropertyCommand<string> cmd = new ModifyPropertyCommand<string>(
            target.Id,
            "Text",
            oldText,
            text,
            (obj, value) =>
            {
                if (obj is TextObject tx) tx.Text = value;
            });
        _undoRedo.Execute(cmd, _doc);
        await RenderCanvas();
    }
}
