/*
 * Moves editor content between the editor and two JSON document formats, and creates preset
 * layers. LoadIsaiDocument replaces the single document from an IsaiDocument. BuildIsatBytes
 * writes the banner template, with images and masks fetched from the JS module, as UTF-8 JSON.
 * LoadIsatFromBytes and LoadIsatDocument read that format back, either into the banner template or
 * into one tab per banner. Both loaders only park web fonts in _pendingWebFonts, which
 * LoadPendingFonts or SkipPendingFonts later consumes. The file also simplifies point paths and
 * adds preset layers with per-type default options.
 */
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using System.Text;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
{
    #region Rennedex File Drop

    /// <summary>
    /// Old preset layers are destroyed while _doc still lists them, and images and masks are
    /// uploaded before the new document is rendered. The selection and undo history are then reset,
    /// and presets are re-created only after the canvas has the new size.
    /// </summary>
    private async Task LoadIsaiDocument(IsaiDocument isai)
    {
        var js = await GetJsModule();

        // Destroy existing preset layers before clearing documents
        foreach (var presetLayer in _doc.Layers.Where(l => l.IsPreset))
        {
            // Preset IDs reach JS as 32 hex digits without hyphens ("N" format), the same form
            // used when they are created.
            await js.InvokeVoidAsync("destroyPresetLayer", presetLayer.Id.ToString("N"));
        }

        // Store pending web fonts so they can be loaded later
        if (isai.WebFonts.Count > 0)
            _pendingWebFonts = new Dictionary<string, string>(isai.WebFonts);

        // Upload embedded images to JS imageStore
        foreach (var (imageId, base64Data) in isai.Images)
        {
            // The returned int array is discarded; only the upload under the document's image ID
            // matters.
            await js.InvokeAsync<int[]>("uploadImageFromBase64", imageId, base64Data);
        }

        // Upload embedded masks to JS imageStore
        foreach (var (imageId, base64Data) in isai.Masks)
        {
            await js.InvokeAsync<int[]>("uploadImageFromBase64", imageId, base64Data);
        }

        // Build new document (groups, layers, objects)
        var newDoc = IsatSerializer.BuildEditorDocument(isai);

        _doc = newDoc;
        _selectedObject = null;
        // A fresh stack keeps undo from replaying commands recorded against the replaced document.
        _undoRedo = new UndoRedoStack();

        // Resize canvas
        await js.InvokeVoidAsync("resize", _canvasRef, _overlayCanvasRef,
            (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);

        // Re-initialize preset layers
        foreach (var presetLayer in _doc.Layers.Where(l => l.IsPreset))
        {
            // This runs after _doc is replaced and the canvas resized, so the presets of the new
            // document are the ones handled.
            await ReInitPresetIfNeeded(presetLayer);
        }

        // Check for unknown effects from newer versions
        var unknownEffectNames = _doc.Layers
            .Where(l => l.UnknownEffects is { Count: > 0 })
            .SelectMany(l => l.UnknownEffects!)
            .Select(e => $"{e.Name} (requires v{e.MinVersion})")
            .Distinct()
            .ToList();

        // Distinct merges repeats: two layers that both carry an effect "Glow" with MinVersion
        // "3.2" give one entry, "Glow (requires v3.2)".
        if (unknownEffectNames.Count > 0)
        {
            _unknownEffectsWarning = $"This file uses effects not supported by the current version ({_rennedexVersion}): {string.Join(", ", unknownEffectNames)}. These effects will be preserved but not rendered.";
        }
        else
        {
            // Cleared so a warning from a previously loaded file does not stay visible.
            _unknownEffectsWarning = null;
        }

        await RenderCanvas();
        StateHasChanged();
    }

    /// <summary>
    /// Returns an empty array when there is no banner template. Each shared asset is serialized
    /// once, and banners point to assets by ID; only detached references embed their own layer
    /// copy.
    /// </summary>
    private async Task<byte[]> BuildIsatBytes()
    {
        if (_bannerTemplate == null) return Array.Empty<byte>();

        var js = await GetJsModule();
        var isatDoc = new IsatDocument
        {
            Version = IsaiFormatVersion,
            CreatedWithVersion = _rennedexVersion,
            SyncEditing = _bannerTemplate.SyncEditing,
            WebFonts = new Dictionary<string, string>(_loadedWebFonts),
        };

        // Sets remove duplicates, so an image used by several layers or banners is exported only
        // once.
        var imageIds = new HashSet<string>();
        var allMaskIds = new HashSet<string>();

        // Serialize shared assets
        foreach (var asset in _bannerTemplate.SharedAssets)
        {
            var isaiLyr = IsatSerializer.SerializeLayerToIsai(asset.Layer);
            isatDoc.SharedAssets.Add(new IsatSharedAsset
            {
                Id = asset.Id.ToString("N"),
                Name = asset.Name,
                Layer = isaiLyr
            });
            IsatSerializer.CollectImageIds(asset.Layer, imageIds, allMaskIds);
        }

        // Serialize banners
        foreach (var banner in _bannerTemplate.Banners)
        {
            var isatBanner = new IsatBanner
            {
                Id = banner.Id.ToString("N"),
                Name = banner.Name,
                Width = banner.Width,
                Height = banner.Height,
                Category = banner.Category.ToString(),
                BackgroundColor = banner.BackgroundColor,
                IsLocked = banner.IsLocked,
            };

            foreach (var layerRef in banner.LayerRefs)
            {
                var isatRef = new IsatLayerRef
                {
                    SharedAssetId = layerRef.SharedAssetId.ToString("N"),
                    ZOrder = layerRef.ZOrder,
                    IsDetached = layerRef.IsDetached,
                    OverrideX = layerRef.OverrideX,
                    OverrideY = layerRef.OverrideY,
                    OverrideWidth = layerRef.OverrideWidth,
                    OverrideHeight = layerRef.OverrideHeight,
                    OverrideOpacity = layerRef.OverrideOpacity,
                    OverrideVisible = layerRef.OverrideVisible,
                };

                // A detached reference whose DetachedLayer is null is still written, but only with
                // its ID, z-order and override fields.
                if (layerRef.IsDetached && layerRef.DetachedLayer != null)
                {
                    isatRef.DetachedLayer = IsatSerializer.SerializeLayerToIsai(layerRef.DetachedLayer);
                    IsatSerializer.CollectImageIds(layerRef.DetachedLayer, imageIds, allMaskIds);
                }

                isatBanner.LayerRefs.Add(isatRef);
            }

            isatDoc.Banners.Add(isatBanner);
        }

        // Export images via JS
        foreach (var imageId in imageIds)
        {
            // A failed or null export leaves that ID out of Images, and the file is still produced
            // without it.
            try
            {
                var base64 = await js.InvokeAsync<string?>("exportImageAsBase64", imageId);
                if (base64 != null)
                    isatDoc.Images[imageId] = base64;
            }
            catch { /* Individual image export failure should not block serialization */ }
        }

        // Export masks
        foreach (var maskId in allMaskIds)
        {
            try
            {
                var base64 = await js.InvokeAsync<string?>("exportImageAsBase64", maskId);
                if (base64 != null)
                    isatDoc.Masks[maskId] = base64;
            }
            catch { /* Individual mask export failure should not block serialization */ }
        }

        // Property names are camelCase and null properties are omitted: a reference with OverrideX
        // null has no overrideX key at all.
        var jsonString = JsonSerializer.Serialize(isatDoc, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false,
        });

        return Encoding.UTF8.GetBytes(jsonString);
    }

    /// <summary>
    /// A null result leaves the editor unchanged. Any exception, from deserializing or from
    /// loading, is swallowed, so the caller gets no error.
    /// </summary>
    private async Task LoadIsatFromBytes(byte[] data)
    {
        try
        {
            var isatDoc = IsatSerializer.DeserializeIsat(data);
            if (isatDoc != null) await LoadIsatDocument(isatDoc);
        }
        catch { /* Malformed data is silently ignored */ }
    }

    /// <summary>
    /// In banner mode the file becomes _bannerTemplate and its first banner is shown. Otherwise
    /// each banner becomes a tab whose layers are resolved from shared assets or detached copies.
    /// </summary>
    private async Task LoadIsatDocument(IsatDocument isat)
    {
        var js = await GetJsModule();

        // Store pending web fonts
        if (isat.WebFonts.Count > 0)
            _pendingWebFonts = new Dictionary<string, string>(isat.WebFonts);

        // Upload images and masks
        foreach (var (id, b64) in isat.Images)
            await js.InvokeVoidAsync("loadImageFromBase64", id, b64);
        // Unlike the Isai loader, this path uses the JS function loadImageFromBase64 and expects
        // no result.
        foreach (var (id, b64) in isat.Masks)
            await js.InvokeVoidAsync("loadImageFromBase64", id, b64);

        if (IsBannerMode)
        {
            // The whole template is replaced; shared assets and layer references are rebuilt by
            // IsatSerializer.
            _bannerTemplate = IsatSerializer.BuildBannerTemplate(isat);

            // The first banner becomes active; ActiveBanner can be null, for example when the file
            // holds no banners, and then no document is rebuilt.
            _bannerTemplate.ActiveBannerIndex = 0;
            if (_bannerTemplate.ActiveBanner != null)
                RebuildBannerDocument(_bannerTemplate.ActiveBanner);
        }
        else
        {
            // Destroy existing preset layers before the tabs and _doc are replaced
            foreach (var presetLayer in _doc.Layers.Where(l => l.IsPreset))
            {
                await js.InvokeVoidAsync("destroyPresetLayer", presetLayer.Id.ToString("N"));
            }

            // All existing tabs are discarded, and their undo stacks with them.
            _tabs.Clear();

            foreach (var isatBanner in isat.Banners)
            {
                var doc = new EditorDocument
                {
                    CanvasWidth = isatBanner.Width,
                    CanvasHeight = isatBanner.Height,
                    BackgroundColor = isatBanner.BackgroundColor,
                };

                // Ascending ZOrder sets the add order: references with ZOrder 2, 0 and 1 are added
                // as 0, 1, 2.
                foreach (var isatRef in isatBanner.LayerRefs.OrderBy(r => r.ZOrder))
                {
                    EditorLayer layer;

                    if (isatRef.IsDetached && isatRef.DetachedLayer != null)
                    {
                        layer = IsatSerializer.DeserializeIsaiLayer(isatRef.DetachedLayer);
                    }
                    else
                    {
                        // Shared assets are matched by the "N"-formatted ID string. A non-detached
                        // reference whose asset is missing is skipped, not an error.
                        var asset = isat.SharedAssets.FirstOrDefault(a => a.Id == isatRef.SharedAssetId);
                        if (asset == null) continue;
                        layer = IsatSerializer.DeserializeIsaiLayer(asset.Layer);
                    }

                    doc.Layers.Add(layer);
                }

                // Ensures every tab document has at least one layer, even when all its references
                // were skipped.
                if (doc.Layers.Count == 0)
                    doc.Layers.Add(new EditorLayer { Name = "Layer 1" });

                var tab = new EditorTab { Name = isatBanner.Name, Document = doc, UndoRedo = new UndoRedoStack() };
                _tabs.Add(tab);
            }

            // With no banners in the file, _tabs stays empty and _doc, _activeTabId and _undoRedo
            // keep their previous values.
            if (_tabs.Count > 0)
            {
                _activeTabId = _tabs[0].Id;
                _doc = _tabs[0].Document;
                _undoRedo = _tabs[0].UndoRedo;
            }
        }

        _selectedObject = null;
        // Resizes to whichever _doc is current after either branch.
        await js.InvokeVoidAsync("resize", _canvasRef, _overlayCanvasRef,
            (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);

        // Re-initialize preset layers of the loaded document
        if (!IsBannerMode)
        {
            // Runs only in tab mode, after _doc points at the first tab.
            foreach (var presetLayer in _doc.Layers.Where(l => l.IsPreset))
                await ReInitPresetIfNeeded(presetLayer);
        }

        await RenderCanvas();
        StateHasChanged();
    }

    private async Task LoadPendingFonts()
    {
        // Without pending fonts there is nothing to do, not even a re-render.
        if (_pendingWebFonts == null) return;

        var js = await GetJsModule();
        // Cleared first so the list holds only failures from this run.
        _failedFontLoads.Clear();
        foreach (var (name, url) in _pendingWebFonts)
        {
            if (await js.InvokeAsync<bool>("loadWebFont", name, url))
            {
                // Fonts recorded here are what BuildIsatBytes later writes into the file's
                // WebFonts map.
                _loadedWebFonts[name] = url;
            }
            else
            {
                _failedFontLoads.Add(name);
            }
        }
        // Emptied so a second call does nothing until another file is loaded.
        _pendingWebFonts = null;

        if (_failedFontLoads.Count > 0)
        {
            _showFontLoadFailToast = true;
        }

        // Re-render so text rendering uses the loaded fonts
        await RenderCanvas();
    }

    /// <summary>
    /// Skipped fonts never reach _loadedWebFonts, so they are not written back when the template is
    /// saved.
    /// </summary>
    private void SkipPendingFonts()
    {
        // User chose to keep substitutes — discard pending fonts
        _pendingWebFonts = null;
    }
    #endregion
    /// <summary>
    /// Ramer–Douglas–Peucker: keep the point farthest from the first–last chord when it is farther
    /// than epsilon, and recurse on both halves. For (0,0),(1,0.1),(2,0), epsilon 0.5 gives
    /// (0,0),(2,0), while epsilon 0.05 keeps all three. A new list is always returned.
    /// </summary>
    private static List<PathPoint> SimplifyPath(List<PathPoint> points, double epsilon)
    {
        // Paths of two or fewer points cannot be reduced and are copied unchanged.
        if (points.Count <= 2) return new List<PathPoint>(points);

        double maxDist = 0;
        int maxIndex = 0;
        var first = points[0];
        var last = points[^1];

        for (int i = 1; i < points.Count - 1; i++)
        {
            double dist = PerpendicularDistance(points[i], first, last);
            if (dist > maxDist) { maxDist = dist; maxIndex = i; }
        }

        if (maxDist > epsilon)
        {
            var left = SimplifyPath(points.GetRange(0, maxIndex + 1), epsilon);
            var right = SimplifyPath(points.GetRange(maxIndex, points.Count - maxIndex), epsilon);
            // The split point ends the left half and starts the right half, so one copy is removed
            // to avoid a duplicate.
            left.RemoveAt(left.Count - 1);
            left.AddRange(right);
            return left;
        }
        return new List<PathPoint> { first, last };
    }

    /// <summary>
    /// Distance from p to the infinite line through a and b, not to the segment. For p=(1,0.1),
    /// a=(0,0), b=(2,0): lenSq=4, numerator |−2·0.1|=0.2, result 0.2/2=0.1.
    /// </summary>
    private static double PerpendicularDistance(PathPoint p, PathPoint a, PathPoint b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double lenSq = dx * dx + dy * dy;
        // When a and b nearly coincide (squared length under 0.0001), the plain distance from p to
        // a is returned instead of dividing by almost zero.
        if (lenSq < 0.0001) return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
        return Math.Abs(dy * p.X - dx * p.Y + b.X * a.Y - b.Y * a.X) / Math.Sqrt(lenSq);
    }

    /// <summary>
    /// Returns a stable element ID for a preset layer's DOM container.
    /// This ID is derived from the layer's GUID so it survives Blazor re-renders.
    /// </summary>
    private string GetPresetElementId(EditorLayer layer) => $"rennedex-ie-preset-{layer.Id:N}";

    /// <summary>
    /// Closes the menu and stores the component type before switching to the web component tool.
    /// </summary>
    private async Task SelectWebComponentType(WebComponentType type)
    {
        _showWebComponentMenu = false;
        _webComponentType = type;
        _activeTool = EditorTool.WebComponent;
        await SetTool(EditorTool.WebComponent);
    }

    /// <summary>
    /// Adds the layer through the undo stack so it can be undone. After yielding for the render, it
    /// creates the JS preset on the layer's DOM container.
    /// </summary>
    private async Task AddPresetLayer(PresetLayerType presetType)
    {
        _showPresetMenu = false;

        // Background layers can only have one per document
        if (presetType == PresetLayerType.Background)
        {
            var hasBackground = _doc.Layers.Any(l => l.IsBackground);
            // Only one layer may have IsBackground true, so a second Background request returns
            // before anything is added.
            if (hasBackground) return; // Silently ignore, menu should prevent this
        }

        var layerName = presetType switch
        {
            PresetLayerType.Background => "Background",
            PresetLayerType.WaterRipple => "Water Ripple",
            PresetLayerType.SeaWater => "Sea Water",
            PresetLayerType.Rain => "Rain",
            _ => "Preset"
        };

        // WaterRipple is flagged as animating, but below it gets neither a start time nor a play
        // call.
        var isAnimating = presetType is PresetLayerType.WaterRipple or PresetLayerType.SeaWater or PresetLayerType.Rain;

        var layer = new EditorLayer
        {
            Name = layerName,
            PresetType = presetType,
            IsAnimating = isAnimating,
            PresetTime = 0,
            PresetOptions = GetDefaultPresetOptions(presetType)
        };

        var cmd = new AddLayerCommand(layer);
        _undoRedo.Execute(cmd, _doc);
        StateHasChanged();

        // Wait for Blazor to render the DOM element
        await Task.Yield();

        var js = await GetJsModule();
        var elementId = GetPresetElementId(layer);
        var presetOptions = BuildPresetJsOptions(layer);
        await js.InvokeVoidAsync("initPresetLayer", layer.Id.ToString("N"), presetType.ToString(), elementId, presetOptions);
        // The speed is stored per layer ID, 1.0 when the option is missing, so it can be restored
        // for that preset later.
        _presetSavedSpeeds[layer.Id] = GetPresetOptionNum(layer, "speed", 1.0);

        // Background starts stopped at time 0; sea water and rain start playing
        if (presetType == PresetLayerType.Background)
        {
            await js.InvokeVoidAsync("setPresetLayerTime", layer.Id.ToString("N"), 0.0);
        }
        else if (presetType is PresetLayerType.SeaWater or PresetLayerType.Rain)
        {
            var speed = GetPresetOptionNum(layer, "speed", 1.0);
            await js.InvokeVoidAsync("playPresetLayer", layer.Id.ToString("N"), speed);
        }

        await RenderCanvas();


        // Select first non-preset layer instead of the newly created preset layer
        var firstNonPresetIndex = _doc.Layers.FindIndex(l => !l.IsPreset);
        if (firstNonPresetIndex >= 0)
            _doc.ActiveLayerIndex = firstNonPresetIndex;
    }

    /// <summary>
    /// Each call builds a new dictionary, so layers never share one. Numbers are stored as double,
    /// including the Background seed; Random.Shared.Next(1, 10000) gives 1 to 9999. Types without
    /// an entry get an empty dictionary.
    /// </summary>
    private Dictionary<string, object> GetDefaultPresetOptions(PresetLayerType type) => type switch
    {
        PresetLayerType.Background => new Dictionary<string, object>
        {
            ["style"] = "waves",
            ["speed"] = 1.0d,
            ["scale"] = 1.0d,
            ["intensity"] = 1.0d,
            ["seed"] = (double)Random.Shared.Next(1, 10000),
            ["backgroundColor"] = "#1a1a2e",
            ["color1"] = "rgba(100, 150, 255, 0.6)",
            ["color2"] = "rgba(200, 80, 180, 0.5)",
            ["color3"] = "rgba(80, 220, 200, 0.5)",
            ["colorCount"] = 3.0d
        },
        PresetLayerType.WaterRipple => new Dictionary<string, object>
        {
            ["speed"] = 2.0d,
            ["spread"] = 300.0d,
            ["color"] = "rgba(74, 144, 217, 0.3)",
            ["collision"] = true
        },
        PresetLayerType.SeaWater => new Dictionary<string, object>
        {
            ["speed"] = 2.0d,
            ["spread"] = 300.0d,
            ["waterLine"] = 33.0d,
            ["color"] = "rgba(26, 107, 138, 0.3)"
        },
        PresetLayerType.Rain => new Dictionary<string, object>
        {
            ["speed"] = 3.0d,
            ["spread"] = 200.0d,
            ["rainAngle"] = 0.0d,
            ["color"] = "rgba(200, 210, 220, 0.6)"
        },
        _ => new Dictionary<string, object>()
    };
}
