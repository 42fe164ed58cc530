using System.Text;
using System.Text.Json;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Maps the editor model to and from the .isai/.isat file models, and to the layer payload that the
/// browser renderer draws. The image editor and the banner producer share it. Pixels live in the
/// browser, so the callers read image and mask bitmaps (base64) from JS and add them themselves.
/// </summary>
public static class IsatSerializer
{
    /// <summary>Version written into .isai/.isat files and into the MinVersion of the newer effect entries.</summary>
    public const string IsaiFormatVersion = "2.0";

    /// <summary>Object selection mode the renderer gets for objects that are not selected.</summary>
    private const string MoveMode = "move";

    /// <summary>The files are camelCase JSON.</summary>
    private static readonly JsonSerializerOptions CamelCase = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    // ── .isai save ─────────────────────────────────────────────────────────

    /// <summary>
    /// The .isai model of a document, without its bitmaps (Images and Masks stay empty; see
    /// <see cref="CollectImageIds"/>).
    /// </summary>
    public static IsaiDocument BuildIsaiDocument(EditorDocument doc, string? createdWithVersion, Dictionary<string, string> webFonts)
    {
        // The font map is copied so that fonts loaded after this point cannot change the
        // document being built.
        var isai = new IsaiDocument
        {
            Version = IsaiFormatVersion,
            CreatedWithVersion = createdWithVersion,
            CanvasWidth = doc.CanvasWidth,
            CanvasHeight = doc.CanvasHeight,
            BackgroundColor = doc.BackgroundColor,
            WebFonts = new Dictionary<string, string>(webFonts),
        };

        // Groups
        foreach (var g in doc.Groups)
        {
            isai.Groups.Add(new IsaiGroup
            {
                Id = g.Id.ToString("N"),
                Name = g.Name,
                IsVisible = g.IsVisible,
                IsExpanded = g.IsExpanded
            });
        }

        foreach (var layer in doc.Layers)
            isai.Layers.Add(SerializeLayerToIsai(layer));
        return isai;
    }

    /// <summary>The .isai model of one layer, with its adjustments, effects and objects.</summary>
    public static IsaiLayer SerializeLayerToIsai(EditorLayer layer)
    {
        // Every adjustment is written twice: as flat fields here and as effect entries
        // below. Both copies come from the same layer values, so they always agree when
        // saved.
        var il = new IsaiLayer
        {
            Name = layer.Name,
            Opacity = layer.Opacity,
            IsVisible = layer.IsVisible,
            IsLocked = layer.IsLocked,
            BlendMode = layer.BlendMode.ToString(),
            PresetType = layer.PresetType.ToString(),
            IsAnimating = layer.IsAnimating,
            PresetTime = layer.PresetTime,
            PresetOptions = layer.PresetOptions,
            GroupId = layer.GroupId?.ToString("N"),
            HasMask = layer.HasMask,
            MaskImageId = layer.MaskImageId,
            IsMaskLinked = layer.IsMaskLinked,
            MaskOffsetX = layer.MaskOffsetX,
            MaskOffsetY = layer.MaskOffsetY,
            AdjBrightness = layer.AdjBrightness,
            AdjContrast = layer.AdjContrast,
            AdjCyanRed = layer.AdjCyanRed,
            AdjMagentaGreen = layer.AdjMagentaGreen,
            AdjYellowBlue = layer.AdjYellowBlue,
            AdjHue = layer.AdjHue,
            AdjSaturation = layer.AdjSaturation,
            AdjLightness = layer.AdjLightness,
            AdjInvert = layer.AdjInvert,
            AdjGrayscale = layer.AdjGrayscale,
            AdjGrayscaleMethod = layer.AdjGrayscaleMethod,
            AdjCurvesRgb = layer.AdjCurvesRgb,
            AdjCurvesR = layer.AdjCurvesR,
            AdjCurvesG = layer.AdjCurvesG,
            AdjCurvesB = layer.AdjCurvesB,
            AdjLevelsInputBlack = layer.AdjLevelsInputBlack,
            AdjLevelsInputWhite = layer.AdjLevelsInputWhite,
            AdjLevelsGamma = layer.AdjLevelsGamma,
            AdjLevelsOutputBlack = layer.AdjLevelsOutputBlack,
            AdjLevelsOutputWhite = layer.AdjLevelsOutputWhite,
            AdjGaussianBlur = layer.AdjGaussianBlur,
            AdjMotionBlurAngle = layer.AdjMotionBlurAngle,
            AdjMotionBlurDistance = layer.AdjMotionBlurDistance,
            LayerEffects = layer.Effects,
            SmartFilters = layer.SmartFilters,
        };

        // An effect entry is written only when its values differ from neutral. Neutral
        // means 0 for the sliders, 0 to 255 for levels with gamma 1.0, and off for the
        // toggles.
        if (layer.AdjBrightness != 0 || layer.AdjContrast != 0)
            il.Effects.Add(new IsaiEffect { Name = "BrightnessContrast", MinVersion = "1.0", Parameters = new() { ["brightness"] = layer.AdjBrightness, ["contrast"] = layer.AdjContrast } });

        if (layer.AdjCyanRed != 0 || layer.AdjMagentaGreen != 0 || layer.AdjYellowBlue != 0)
            il.Effects.Add(new IsaiEffect { Name = "ColorBalance", MinVersion = "1.0", Parameters = new() { ["cyanRed"] = layer.AdjCyanRed, ["magentaGreen"] = layer.AdjMagentaGreen, ["yellowBlue"] = layer.AdjYellowBlue } });

        if (layer.AdjHue != 0 || layer.AdjSaturation != 0 || layer.AdjLightness != 0)
            il.Effects.Add(new IsaiEffect { Name = "HueSaturation", MinVersion = "1.0", Parameters = new() { ["hue"] = layer.AdjHue, ["saturation"] = layer.AdjSaturation, ["lightness"] = layer.AdjLightness } });

        if (layer.AdjInvert)
            il.Effects.Add(new IsaiEffect { Name = "Invert", MinVersion = "1.0" });

        if (layer.AdjGrayscale)
            il.Effects.Add(new IsaiEffect { Name = "Grayscale", MinVersion = "1.0", Parameters = new() { ["method"] = layer.AdjGrayscaleMethod } });

        // If any curve channel is set, all four are written, and channels that are not set
        // become empty lists.
        if (layer.AdjCurvesRgb is not null || layer.AdjCurvesR is not null || layer.AdjCurvesG is not null || layer.AdjCurvesB is not null)
            il.Effects.Add(new IsaiEffect { Name = "Curves", MinVersion = IsaiFormatVersion, Parameters = new() { ["rgb"] = layer.AdjCurvesRgb ?? new List<CurvePoint>(), ["r"] = layer.AdjCurvesR ?? new List<CurvePoint>(), ["g"] = layer.AdjCurvesG ?? new List<CurvePoint>(), ["b"] = layer.AdjCurvesB ?? new List<CurvePoint>() } });

        // The gamma check allows a tolerance of 0.001, so a gamma of 1.0004 counts as
        // neutral and writes no Levels entry.
        if (layer.AdjLevelsInputBlack != 0 || layer.AdjLevelsInputWhite != 255 || Math.Abs(layer.AdjLevelsGamma - 1.0) > 0.001 || layer.AdjLevelsOutputBlack != 0 || layer.AdjLevelsOutputWhite != 255)
            il.Effects.Add(new IsaiEffect { Name = "Levels", MinVersion = IsaiFormatVersion, Parameters = new() { ["inputBlack"] = layer.AdjLevelsInputBlack, ["inputWhite"] = layer.AdjLevelsInputWhite, ["gamma"] = layer.AdjLevelsGamma, ["outputBlack"] = layer.AdjLevelsOutputBlack, ["outputWhite"] = layer.AdjLevelsOutputWhite } });

        if (layer.AdjGaussianBlur > 0)
            il.Effects.Add(new IsaiEffect { Name = "GaussianBlur", MinVersion = IsaiFormatVersion, Parameters = new() { ["radius"] = layer.AdjGaussianBlur } });

        if (layer.AdjMotionBlurDistance > 0)
            il.Effects.Add(new IsaiEffect { Name = "MotionBlur", MinVersion = IsaiFormatVersion, Parameters = new() { ["angle"] = layer.AdjMotionBlurAngle, ["distance"] = layer.AdjMotionBlurDistance } });

        if (layer.Effects?.HasAnyEnabled == true)
            il.Effects.Add(new IsaiEffect { Name = "LayerEffects", MinVersion = IsaiFormatVersion, Parameters = new() { ["effects"] = layer.Effects } });

        if (layer.SmartFilters is { Count: > 0 })
            il.Effects.Add(new IsaiEffect { Name = "SmartFilters", MinVersion = IsaiFormatVersion, Parameters = new() { ["filters"] = layer.SmartFilters } });

        // Round-trip any unknown/future effects that were not consumed by known handlers.
        if (layer.UnknownEffects is not null)
            il.Effects.AddRange(layer.UnknownEffects);

        // Objects
        foreach (var obj in layer.Objects)
        {
            var io = new IsaiObject
            {
                Type = obj.ObjectType,
                Id = obj.Id.ToString("N"),
                X = obj.X,
                Y = obj.Y,
                Width = obj.Width,
                Height = obj.Height,
                Rotation = obj.Rotation,
                Opacity = obj.Opacity,
                SkewX = obj.SkewX,
                SkewY = obj.SkewY,
                IsLocked = obj.IsLocked,
                ZOrder = obj.ZOrder
            };

            // Each type fills only its own fields. An object of any other type keeps just
            // the common fields set above.
            switch (obj)
            {
                case ShapeObject so:
                    io.ShapeType = so.ShapeType.ToString();
                    io.FillColor = so.FillColor;
                    io.StrokeColor = so.StrokeColor;
                    io.StrokeWidth = so.StrokeWidth;
                    io.StrokeAlignment = so.StrokeAlignment;
                    io.CornerRadius = so.CornerRadius;
                    io.LineDash = so.LineDash;
                    io.ArrowStart = so.ArrowStart;
                    io.ArrowEnd = so.ArrowEnd;
                    io.FillImageId = so.FillImageId;
                    io.FillImageOffsetX = so.FillImageOffsetX;
                    io.FillImageOffsetY = so.FillImageOffsetY;
                    io.FillImageScale = so.FillImageScale;
                    io.FillImageSourceWidth = so.FillImageSourceWidth;
                    io.FillImageSourceHeight = so.FillImageSourceHeight;
                    break;

                case TextObject to:
                    io.Text = to.Text;
                    io.FontFamily = to.FontFamily;
                    io.FontSize = to.FontSize;
                    io.FontWeight = to.FontWeight;
                    io.FontStyle = to.FontStyle;
                    io.Color = to.Color;
                    io.TextAlign = to.TextAlign;
                    io.FontUrl = to.FontUrl;
                    io.AttachedPathId = to.AttachedPathId;
                    io.PathTextOffset = to.PathTextOffset;
                    io.PathTextReverse = to.PathTextReverse;
                    io.AutoFitText = to.AutoFitText;
                    break;

                case PathObject po:
                    io.StrokeColor = po.StrokeColor;
                    io.StrokeWidth = po.StrokeWidth;
                    io.Points = po.Points;
                    io.BezierNodes = po.BezierNodes;
                    io.IsClosed = po.IsClosed;
                    io.LineCap = po.LineCap;
                    io.LineJoin = po.LineJoin;
                    io.Hardness = po.Hardness;
                    io.FalloffCurve = po.FalloffCurve;
                    break;

                case ImageObject imgo:
                    io.ImageId = imgo.ImageId;
                    io.SourceWidth = imgo.SourceWidth;
                    io.SourceHeight = imgo.SourceHeight;
                    io.Crop = imgo.Crop;
                    io.Brightness = imgo.Brightness;
                    io.Contrast = imgo.Contrast;
                    io.Saturation = imgo.Saturation;
                    io.FlipH = imgo.FlipH;
                    io.FlipV = imgo.FlipV;
                    break;

                case WebComponentObject wc:
                    io.ComponentType = wc.ComponentType.ToString();
                    io.Label = wc.Label;
                    io.Placeholder = wc.Placeholder;
                    io.Value = wc.Value;
                    io.BackgroundColor = wc.BackgroundColor;
                    io.BorderColor = wc.BorderColor;
                    io.TextColor = wc.TextColor;
                    io.AccentColor = wc.AccentColor;
                    io.BorderWidth = wc.BorderWidth;
                    io.BorderRadius = wc.BorderRadius;
                    io.BorderStyle = wc.BorderStyle;
                    io.FontSize = wc.FontSize;
                    io.Progress = wc.Progress;
                    io.IsChecked = wc.IsChecked;
                    io.Options = wc.Options;
                    io.SelectedIndex = wc.SelectedIndex;
                    break;
            }

            il.Objects.Add(io);
        }

        return il;
    }

    /// <summary>
    /// Adds the ids of the bitmaps a layer needs: object images and shape fill images to
    /// <paramref name="images"/>, the mask of a layer whose mask flag is set to <paramref name="masks"/>.
    /// </summary>
    public static void CollectImageIds(EditorLayer layer, HashSet<string> images, HashSet<string> masks)
    {
        foreach (var obj in layer.Objects)
        {
            if (obj is ImageObject io && !string.IsNullOrEmpty(io.ImageId))
                images.Add(io.ImageId);
            if (obj is ShapeObject so && !string.IsNullOrEmpty(so.FillImageId))
                images.Add(so.FillImageId);
        }
        // Masks are stored in their own map, keyed by mask id, apart from object images.
        if (layer.HasMask && !string.IsNullOrEmpty(layer.MaskImageId))
            masks.Add(layer.MaskImageId);
    }

    /// <summary>UTF-8 camelCase JSON of an .isai document, as the editor saves it.</summary>
    public static byte[] SerializeIsaiToBytes(IsaiDocument isai)
    {
        // The camelCase naming here must match the options used in DeserializeIsai and
        // DeserializeIsat. If they differ, the properties will not map on load.
        var json = JsonSerializer.Serialize(isai, new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });

        return System.Text.Encoding.UTF8.GetBytes(json);
    }

    // ── .isai load ─────────────────────────────────────────────────────────

    /// <summary>The .isai document in UTF-8 camelCase JSON, or null when the data is not one.</summary>
    public static IsaiDocument? DeserializeIsai(byte[] data)
    {
        try { return JsonSerializer.Deserialize<IsaiDocument>(Encoding.UTF8.GetString(data), CamelCase); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The editor document of an .isai file (bitmaps aside, which the caller uploads to the browser).
    /// </summary>
    public static EditorDocument BuildEditorDocument(IsaiDocument isai)
    {
        var newDoc = new EditorDocument
        {
            CanvasWidth = isai.CanvasWidth,
            CanvasHeight = isai.CanvasHeight,
            BackgroundColor = isai.BackgroundColor
        };

        // Clear default layer from EditorDocument constructor before adding file layers
        newDoc.Layers.Clear();

        // Restore groups
        foreach (var isaiGroup in isai.Groups)
        {
            // A group id that does not parse gets a fresh Guid. Layers that referenced the
            // original string then match no group.
            newDoc.Groups.Add(new EditorLayerGroup
            {
                Id = Guid.TryParse(isaiGroup.Id, out var gid) ? gid : Guid.NewGuid(),
                Name = isaiGroup.Name,
                IsVisible = isaiGroup.IsVisible,
                IsExpanded = isaiGroup.IsExpanded,
            });
        }

        foreach (var isaiLayer in isai.Layers)
            newDoc.Layers.Add(DeserializeIsaiLayer(isaiLayer));

        // A file with no layers still yields one empty layer, so ActiveLayerIndex 0 is always
        // valid.
        if (newDoc.Layers.Count == 0)
            newDoc.Layers.Add(new EditorLayer { Name = "Layer 1" });

        newDoc.ActiveLayerIndex = 0;
        return newDoc;
    }

    /// <summary>The editor layer of an .isai layer, with its objects; unknown object types are dropped.</summary>
    public static EditorLayer DeserializeIsaiLayer(IsaiLayer isaiLayer)
    {
        // A missing or unparseable GroupId leaves the layer ungrouped (null). An unrecognised
        // blend mode or preset type falls back to Normal or None.
        var layer = new EditorLayer
        {
            Name = isaiLayer.Name,
            Opacity = isaiLayer.Opacity,
            IsVisible = isaiLayer.IsVisible,
            IsLocked = isaiLayer.IsLocked,
            BlendMode = Enum.TryParse<BlendMode>(isaiLayer.BlendMode, out var bm) ? bm : BlendMode.Normal,
            PresetType = Enum.TryParse<PresetLayerType>(isaiLayer.PresetType, out var pt) ? pt : PresetLayerType.None,
            IsAnimating = isaiLayer.IsAnimating,
            PresetTime = isaiLayer.PresetTime,
            PresetOptions = isaiLayer.PresetOptions,
            GroupId = (!string.IsNullOrEmpty(isaiLayer.GroupId) && Guid.TryParse(isaiLayer.GroupId, out var lgid)) ? lgid : null,
            // Mask fields
            HasMask = isaiLayer.HasMask,
            IsMaskActive = false,  // Always restore in pixel mode
            IsMaskVisible = true,  // Always restore non-isolated
            IsMaskLinked = isaiLayer.IsMaskLinked,
            MaskImageId = isaiLayer.MaskImageId,
            MaskOffsetX = isaiLayer.MaskOffsetX,
            MaskOffsetY = isaiLayer.MaskOffsetY,
            // Layer-level adjustments
            AdjBrightness = isaiLayer.AdjBrightness,
            AdjContrast = isaiLayer.AdjContrast,
            AdjCyanRed = isaiLayer.AdjCyanRed,
            AdjMagentaGreen = isaiLayer.AdjMagentaGreen,
            AdjYellowBlue = isaiLayer.AdjYellowBlue,
            AdjHue = isaiLayer.AdjHue,
            AdjSaturation = isaiLayer.AdjSaturation,
            AdjLightness = isaiLayer.AdjLightness,
            AdjInvert = isaiLayer.AdjInvert,
            AdjGrayscale = isaiLayer.AdjGrayscale,
            AdjGrayscaleMethod = isaiLayer.AdjGrayscaleMethod,
            AdjCurvesRgb = isaiLayer.AdjCurvesRgb,
            AdjCurvesR = isaiLayer.AdjCurvesR,
            AdjCurvesG = isaiLayer.AdjCurvesG,
            AdjCurvesB = isaiLayer.AdjCurvesB,
            AdjLevelsInputBlack = isaiLayer.AdjLevelsInputBlack,
            AdjLevelsInputWhite = isaiLayer.AdjLevelsInputWhite,
            AdjLevelsGamma = isaiLayer.AdjLevelsGamma,
            AdjLevelsOutputBlack = isaiLayer.AdjLevelsOutputBlack,
            AdjLevelsOutputWhite = isaiLayer.AdjLevelsOutputWhite,
            AdjGaussianBlur = isaiLayer.AdjGaussianBlur,
            AdjMotionBlurAngle = isaiLayer.AdjMotionBlurAngle,
            AdjMotionBlurDistance = isaiLayer.AdjMotionBlurDistance,
            Effects = isaiLayer.LayerEffects,
            SmartFilters = isaiLayer.SmartFilters,
        };

        // Preserve unknown effects from newer versions
        var knownEffects = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "BrightnessContrast", "ColorBalance", "HueSaturation", "Invert",
            "Grayscale", "Curves", "Levels", "GaussianBlur", "MotionBlur", "LayerEffects", "SmartFilters"
        };
        // Effect names are compared case-insensitively. Anything not in the set is kept on the
        // layer so it survives a save. When every effect is known, UnknownEffects is left
        // unset rather than set to an empty list.
        var unknown = isaiLayer.Effects.Where(e => !knownEffects.Contains(e.Name)).ToList();
        if (unknown.Count > 0)
            layer.UnknownEffects = unknown;

        foreach (var isaiObj in isaiLayer.Objects)
        {
            // Type strings match exactly and case-sensitively. Unrecognised types give null
            // and the object is dropped. Missing per-type fields take the defaults written
            // here.
            EditorObject? obj = isaiObj.Type switch
            {
                "shape" => new ShapeObject
                {
                    ShapeType = Enum.TryParse<ShapeType>(isaiObj.ShapeType, out var st) ? st : ShapeType.Rectangle,
                    FillColor = isaiObj.FillColor,
                    StrokeColor = isaiObj.StrokeColor ?? "#000",
                    StrokeWidth = isaiObj.StrokeWidth ?? 2.0,
                    StrokeAlignment = isaiObj.StrokeAlignment ?? "center",
                    CornerRadius = isaiObj.CornerRadius ?? 0.0,
                    LineDash = isaiObj.LineDash ?? "solid",
                    ArrowStart = isaiObj.ArrowStart ?? "none",
                    ArrowEnd = isaiObj.ArrowEnd ?? "arrow",
                    FillImageId = isaiObj.FillImageId,
                    FillImageOffsetX = isaiObj.FillImageOffsetX ?? 0,
                    FillImageOffsetY = isaiObj.FillImageOffsetY ?? 0,
                    FillImageScale = isaiObj.FillImageScale ?? 1,
                    FillImageSourceWidth = isaiObj.FillImageSourceWidth ?? 0,
                    FillImageSourceHeight = isaiObj.FillImageSourceHeight ?? 0,
                },
                "text" => new TextObject
                {
                    Text = isaiObj.Text ?? "Text",
                    FontFamily = isaiObj.FontFamily ?? "sans-serif",
                    FontSize = isaiObj.FontSize ?? 24,
                    FontWeight = isaiObj.FontWeight ?? "normal",
                    FontStyle = isaiObj.FontStyle ?? "normal",
                    Color = isaiObj.Color ?? "#000000",
                    TextAlign = isaiObj.TextAlign ?? "left",
                    FontUrl = isaiObj.FontUrl,
                    AttachedPathId = isaiObj.AttachedPathId,
                    PathTextOffset = isaiObj.PathTextOffset ?? 0,
                    PathTextReverse = isaiObj.PathTextReverse ?? false,
                AutoFitText = isaiObj.AutoFitText ?? false,
                },
                "path" => new PathObject
                {
                    StrokeColor = isaiObj.StrokeColor ?? "#000",
                    StrokeWidth = isaiObj.StrokeWidth ?? 2.0,
                    Points = isaiObj.Points ?? new List<PathPoint>(),
                    BezierNodes = isaiObj.BezierNodes,
                    IsClosed = isaiObj.IsClosed ?? false,
                    LineCap = isaiObj.LineCap ?? "round",
                    LineJoin = isaiObj.LineJoin ?? "round",
                    Hardness = isaiObj.Hardness ?? 100,
                    FalloffCurve = isaiObj.FalloffCurve ?? "linear",
                },
                "image" => new ImageObject
                {
                    ImageId = isaiObj.ImageId ?? "",
                    SourceWidth = isaiObj.SourceWidth ?? 0,
                    SourceHeight = isaiObj.SourceHeight ?? 0,
                    Crop = isaiObj.Crop,
                    // Adjustments
                    Brightness = isaiObj.Brightness ?? 0,
                    Contrast = isaiObj.Contrast ?? 0,
                    Saturation = isaiObj.Saturation ?? 0,
                    FlipH = isaiObj.FlipH ?? false,
                    FlipV = isaiObj.FlipV ?? false,
                },
                "webcomponent" => new WebComponentObject
                {
                    ComponentType = Enum.TryParse<WebComponentType>(isaiObj.ComponentType, out var wct) ? wct : WebComponentType.TextField,
                    Label = isaiObj.Label ?? "",
                    Placeholder = isaiObj.Placeholder ?? "",
                    Value = isaiObj.Value ?? "",
                    BackgroundColor = isaiObj.BackgroundColor ?? "#ffffff",
                    BorderColor = isaiObj.BorderColor ?? "#cccccc",
                    TextColor = isaiObj.TextColor ?? "#333333",
                    AccentColor = isaiObj.AccentColor ?? "#3b82f6",
                    BorderWidth = isaiObj.BorderWidth ?? 1.0,
                    BorderRadius = isaiObj.BorderRadius ?? 4.0,
                    BorderStyle = isaiObj.BorderStyle ?? "solid",
                    FontSize = isaiObj.FontSize ?? 14.0,
                    Progress = isaiObj.Progress ?? 50.0,
                    IsChecked = isaiObj.IsChecked ?? false,
                    Options = isaiObj.Options ?? new List<string>(),
                    SelectedIndex = isaiObj.SelectedIndex ?? 0,
                },
                _ => null
            };

            // Id, geometry, opacity, lock and z-order are shared by every object type, so they are
            // applied after the type-specific construction.
            if (obj != null)
            {
                if (Guid.TryParse(isaiObj.Id, out var objId)) obj.Id = objId;
                obj.X = isaiObj.X;
                obj.Y = isaiObj.Y;
                obj.Width = isaiObj.Width;
                obj.Height = isaiObj.Height;
                obj.Rotation = isaiObj.Rotation;
                obj.SkewX = isaiObj.SkewX;
                obj.SkewY = isaiObj.SkewY;
                obj.Opacity = isaiObj.Opacity;
                obj.IsLocked = isaiObj.IsLocked;
                obj.ZOrder = isaiObj.ZOrder;
                layer.Objects.Add(obj);
            }
        }

        return layer;
    }

    // ── .isat ──────────────────────────────────────────────────────────────

    /// <summary>The .isat template in UTF-8 camelCase JSON, or null when the data is not one.</summary>
    public static IsatDocument? DeserializeIsat(byte[] data)
    {
        try { return JsonSerializer.Deserialize<IsatDocument>(Encoding.UTF8.GetString(data), CamelCase); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The banner template of an .isat file: its shared assets and its banners with their layer refs.
    /// </summary>
    public static BannerTemplate BuildBannerTemplate(IsatDocument isat)
    {
        var template = new BannerTemplate { SyncEditing = isat.SyncEditing };

        foreach (var isatAsset in isat.SharedAssets)
        {
            var layer = DeserializeIsaiLayer(isatAsset.Layer);
            var asset = new SharedAsset
            {
                Id = Guid.TryParse(isatAsset.Id, out var aid) ? aid : Guid.NewGuid(),
                Name = isatAsset.Name,
                Layer = layer,
            };
            template.SharedAssets.Add(asset);
        }

        foreach (var isatBanner in isat.Banners)
        {
            var banner = new BannerFormat
            {
                Id = Guid.TryParse(isatBanner.Id, out var bid) ? bid : Guid.NewGuid(),
                Name = isatBanner.Name,
                Width = isatBanner.Width,
                Height = isatBanner.Height,
                Category = Enum.TryParse<BannerCategory>(isatBanner.Category, out var cat) ? cat : BannerCategory.Custom,
                BackgroundColor = isatBanner.BackgroundColor,
                IsLocked = isatBanner.IsLocked,
            };

            foreach (var isatRef in isatBanner.LayerRefs)
            {
                var layerRef = new BannerLayerRef
                {
                    SharedAssetId = Guid.TryParse(isatRef.SharedAssetId, out var aid) ? aid : Guid.Empty,
                    ZOrder = isatRef.ZOrder,
                    IsDetached = isatRef.IsDetached,
                    OverrideX = isatRef.OverrideX,
                    OverrideY = isatRef.OverrideY,
                    OverrideWidth = isatRef.OverrideWidth,
                    OverrideHeight = isatRef.OverrideHeight,
                    OverrideOpacity = isatRef.OverrideOpacity,
                    OverrideVisible = isatRef.OverrideVisible,
                    DetachedLayer = isatRef.DetachedLayer != null
                        ? DeserializeIsaiLayer(isatRef.DetachedLayer)
                        : null,
                };
                banner.LayerRefs.Add(layerRef);
            }

            template.Banners.Add(banner);
        }

        return template;
    }

    /// <summary>
    /// A deep copy of a layer made through the .isai mapping, so it equals what saving and loading
    /// the layer gives; it keeps the layer id and the object ids.
    /// </summary>
    public static EditorLayer CopyLayer(EditorLayer layer)
    {
        var isaiLayer = JsonSerializer.Deserialize<IsaiLayer>(JsonSerializer.SerializeToUtf8Bytes(SerializeLayerToIsai(layer), CamelCase), CamelCase)!;
        var copy = DeserializeIsaiLayer(isaiLayer);
        copy.Id = layer.Id;
        return copy;
    }

    // ── Render payload (rennedexImageEditor.js renderBatch, the producer renderer) ──

    /// <summary>
    /// The layers of a document as the browser renderer takes them: preset layers left out, objects
    /// in ascending ZOrder, nothing drawn selected.
    /// </summary>
    public static object[] SerializeLayersForJs(EditorDocument doc) =>
        doc.Layers.Where(l => !l.IsPreset)
            .Select(l => SerializeLayerForJs(l, l.Objects.OrderBy(o => o.ZOrder).Select(o => SerializeObjectForJs(doc, o)).ToList()))
            .ToArray();

    /// <summary>One layer of the render payload, around its already serialised objects.</summary>
    internal static object SerializeLayerForJs(EditorLayer layer, List<object> objects)
    {
        return new
        {
            visible = layer.IsVisible,
            opacity = layer.Opacity,
            composite = BlendModeToComposite(layer.BlendMode),
            objects,
            hasMask = layer.HasMask && layer.IsMaskVisible,
            maskImageId = layer.MaskImageId,
            maskOffsetX = layer.MaskOffsetX,
            maskOffsetY = layer.MaskOffsetY,
            adjustments = layer.AdjustmentsEnabled && layer.HasAdjustments ? SerializeAdjustments(layer) : null,
            effects = layer.AdjustmentsEnabled && (layer.Effects?.HasAnyEnabled ?? false) ? SerializeLayerEffects(layer.Effects!) : null,
            smartFilters = layer.AdjustmentsEnabled
                ? layer.SmartFilters?
                    .Where(f => f.Enabled)
                    .Select(f => new { type = f.Type, parameters = f.Parameters, opacity = f.Opacity, blendMode = f.BlendMode })
                    .ToArray()
                : null
        };
    }

    private static object SerializeAdjustments(EditorLayer layer)
    {
        // A null curve list stays null, so the script can tell an unset curve from an empty one.
        static object? SerializeCurve(List<CurvePoint>? points)
            => points?.Select(p => new { x = p.X, y = p.Y }).ToArray();

        return new
        {
            brightness = layer.AdjBrightness,
            contrast = layer.AdjContrast,
            cyanRed = layer.AdjCyanRed,
            magentaGreen = layer.AdjMagentaGreen,
            yellowBlue = layer.AdjYellowBlue,
            hue = layer.AdjHue,
            saturation = layer.AdjSaturation,
            lightness = layer.AdjLightness,
            invert = layer.AdjInvert,
            grayscale = layer.AdjGrayscale,
            grayscaleMethod = layer.AdjGrayscaleMethod,
            curvesRgb = SerializeCurve(layer.AdjCurvesRgb),
            curvesR = SerializeCurve(layer.AdjCurvesR),
            curvesG = SerializeCurve(layer.AdjCurvesG),
            curvesB = SerializeCurve(layer.AdjCurvesB),
            levelsInputBlack = layer.AdjLevelsInputBlack,
            levelsInputWhite = layer.AdjLevelsInputWhite,
            levelsGamma = layer.AdjLevelsGamma,
            levelsOutputBlack = layer.AdjLevelsOutputBlack,
            levelsOutputWhite = layer.AdjLevelsOutputWhite,
            gaussianBlur = layer.AdjGaussianBlur,
            motionBlurAngle = layer.AdjMotionBlurAngle,
            motionBlurDistance = layer.AdjMotionBlurDistance
        };
    }

    private static object SerializeLayerEffects(LayerEffects fx)
    {
        var shadow = fx.DropShadow;
        var outerGlow = fx.OuterGlow;
        var innerGlow = fx.InnerGlow;
        var stroke = fx.Stroke;
        var bevel = fx.Bevel;

        return new
        {
            dropShadow = shadow != null && shadow.Enabled
                ? new { color = shadow.Color, offsetX = shadow.OffsetX, offsetY = shadow.OffsetY, blur = shadow.Blur, spread = shadow.Spread }
                : null,
            outerGlow = outerGlow != null && outerGlow.Enabled
                ? new { color = outerGlow.Color, size = outerGlow.Size, opacity = outerGlow.Opacity }
                : null,
            innerGlow = innerGlow != null && innerGlow.Enabled
                ? new { color = innerGlow.Color, size = innerGlow.Size, opacity = innerGlow.Opacity }
                : null,
            stroke = stroke != null && stroke.Enabled
                ? new { color = stroke.Color, width = stroke.Width, position = stroke.Position }
                : null,
            bevel = bevel != null && bevel.Enabled
                ? new { depth = bevel.Depth, angle = bevel.Angle, softness = bevel.Softness, highlightColor = bevel.HighlightColor, shadowColor = bevel.ShadowColor }
                : null
        };
    }

    /// <summary>
    /// Every object kind reports selected = false while hideExtras is on. Unselected objects
    /// always report the move selection mode regardless of the current one.
    /// </summary>
    internal static object SerializeObjectForJs(EditorDocument doc, EditorObject obj, bool hideExtras = false, string selectionMode = MoveMode, bool fastMode = false)
    {
        switch (obj)
        {
            case ImageObject img:
                return new
                {
                    type = "image",
                    id = img.Id.ToString("N"),
                    x = img.X,
                    y = img.Y,
                    width = img.Width,
                    height = img.Height,
                    rotation = img.Rotation,
                    opacity = img.Opacity,
                    skewX = img.SkewX,
                    skewY = img.SkewY,
                    selected = img.IsSelected && !hideExtras,
                    selectionMode = img.IsSelected ? selectionMode : MoveMode,
                    imageId = img.ImageId,
                    brightness = img.Brightness,
                    contrast = img.Contrast,
                    saturation = img.Saturation,
                    flipH = img.FlipH,
                    flipV = img.FlipV,
                    crop = img.Crop != null
                        ? new { x = img.Crop.X, y = img.Crop.Y, width = img.Crop.Width, height = img.Crop.Height }
                        : null
                };

            case ShapeObject shape:
                return new
                {
                    type = "shape",
                    id = shape.Id.ToString("N"),
                    x = shape.X,
                    y = shape.Y,
                    width = shape.Width,
                    height = shape.Height,
                    rotation = shape.Rotation,
                    opacity = shape.Opacity,
                    skewX = shape.SkewX,
                    skewY = shape.SkewY,
                    selected = shape.IsSelected && !hideExtras,
                    selectionMode = shape.IsSelected ? selectionMode : MoveMode,
                    shapeType = shape.ShapeType.ToString().ToLowerInvariant(),
                    fillColor = shape.FillColor,
                    strokeColor = shape.StrokeColor,
                    strokeWidth = shape.StrokeWidth,
                    strokeAlignment = shape.StrokeAlignment,
                    cornerRadius = shape.CornerRadius,
                    lineDash = shape.LineDash,
                    arrowStart = shape.ArrowStart,
                    arrowEnd = shape.ArrowEnd,
                    fillImageId = shape.FillImageId,
                    fillImageOffsetX = shape.FillImageOffsetX,
                    fillImageOffsetY = shape.FillImageOffsetY,
                    fillImageScale = shape.FillImageScale
                };

            case TextObject text:
                return new
                {
                    type = "text",
                    id = text.Id.ToString("N"),
                    x = text.X,
                    y = text.Y,
                    width = text.Width,
                    height = text.Height,
                    rotation = text.Rotation,
                    opacity = text.Opacity,
                    skewX = text.SkewX,
                    skewY = text.SkewY,
                    selected = text.IsSelected && !hideExtras,
                    selectionMode = text.IsSelected ? selectionMode : MoveMode,
                    text = text.Text,
                    fontFamily = text.FontFamily,
                    fontSize = text.FontSize,
                    fontWeight = text.FontWeight,
                    fontStyle = text.FontStyle,
                    color = text.Color,
                    textAlign = text.TextAlign,
                    attachedPathId = text.AttachedPathId,
                    pathTextOffset = text.PathTextOffset,
                    pathTextReverse = text.PathTextReverse,
                    attachedPath = GetAttachedPathData(doc, text),
                    autoFitText = text.AutoFitText
                };

            case PathObject path:
                return new
                {
                    type = "path",
                    id = path.Id.ToString("N"),
                    x = path.X,
                    y = path.Y,
                    width = path.Width,
                    height = path.Height,
                    rotation = path.Rotation,
                    opacity = path.Opacity,
                    skewX = path.SkewX,
                    skewY = path.SkewY,
                    selected = path.IsSelected && !hideExtras,
                    selectionMode = path.IsSelected ? selectionMode : MoveMode,
                    points = fastMode
                        ? null
                        : path.Points.Select(p => new { x = p.X, y = p.Y }).ToArray(),
                    bezierNodes = fastMode
                        ? null
                        : path.BezierNodes?
                            .Select(n => new { x = n.X, y = n.Y, cp1x = n.Cp1X, cp1y = n.Cp1Y, cp2x = n.Cp2X, cp2y = n.Cp2Y, isSmooth = n.IsSmooth })
                            .ToArray(),
                    strokeColor = path.StrokeColor,
                    strokeWidth = path.StrokeWidth,
                    isClosed = path.IsClosed,
                    lineCap = path.LineCap,
                    lineJoin = path.LineJoin,
                    hardness = path.Hardness,
                    falloffCurve = path.FalloffCurve
                };

            case WebComponentObject web:
                return new
                {
                    type = "webcomponent",
                    x = web.X,
                    y = web.Y,
                    width = web.Width,
                    height = web.Height,
                    rotation = web.Rotation,
                    opacity = web.Opacity,
                    skewX = web.SkewX,
                    skewY = web.SkewY,
                    selected = web.IsSelected && !hideExtras,
                    selectionMode = web.IsSelected ? selectionMode : MoveMode,
                    componentType = web.ComponentType.ToString(),
                    label = web.Label,
                    placeholder = web.Placeholder,
                    value = web.Value,
                    backgroundColor = web.BackgroundColor,
                    borderColor = web.BorderColor,
                    textColor = web.TextColor,
                    accentColor = web.AccentColor,
                    borderWidth = web.BorderWidth,
                    borderRadius = web.BorderRadius,
                    borderStyle = web.BorderStyle,
                    fontSize = web.FontSize,
                    progress = web.Progress,
                    isChecked = web.IsChecked,
                    options = web.Options?.ToArray(),
                    selectedIndex = web.SelectedIndex
                };

            // Unrecognised object kinds still keep their place in the layer's object list. They
            // carry only basic geometry, with no id or skew.
            default:
                return new
                {
                    type = "unknown",
                    x = obj.X,
                    y = obj.Y,
                    width = obj.Width,
                    height = obj.Height,
                    rotation = obj.Rotation,
                    opacity = obj.Opacity,
                    selected = obj.IsSelected && !hideExtras
                };
        }
    }

    private static object? GetAttachedPathData(EditorDocument doc, TextObject text)
    {
        if (string.IsNullOrEmpty(text.AttachedPathId)) return null;
        foreach (var layer in doc.Layers)
        {
            // AttachedPathId must hold the path Id in "N" form, which is 32 hex digits without
            // hyphens. The first match in layer order is used.
            var pathObj = layer.Objects.OfType<PathObject>().FirstOrDefault(o => o.Id.ToString("N") == text.AttachedPathId);
            if (pathObj != null)
            {
                // Bezier nodes take precedence. Plain points are used only when there are none.
                if (pathObj.BezierNodes?.Count > 0)
                    return new
                    {
                        bezierNodes = pathObj.BezierNodes.Select(n => new { x = n.X, y = n.Y, cp1X = n.Cp1X, cp1Y = n.Cp1Y, cp2X = n.Cp2X, cp2Y = n.Cp2Y }).ToArray(),
                        isClosed = pathObj.IsClosed
                    };
                return new { points = pathObj.Points.Select(p => new { x = p.X, y = p.Y }).ToArray(), isClosed = pathObj.IsClosed };
            }
        }
        return null;
    }

    /// <summary>
    /// The returned strings are canvas composite-operation names. Any mode not listed falls back to
    /// normal "source-over" drawing.
    /// </summary>
    private static string BlendModeToComposite(BlendMode mode) => mode switch
    {
        BlendMode.Multiply => "multiply",
        BlendMode.Screen => "screen",
        BlendMode.Overlay => "overlay",
        BlendMode.Darken => "darken",
        BlendMode.Lighten => "lighten",
        BlendMode.ColorDodge => "color-dodge",
        BlendMode.ColorBurn => "color-burn",
        BlendMode.SoftLight => "soft-light",
        BlendMode.HardLight => "hard-light",
        BlendMode.Difference => "difference",
        BlendMode.Exclusion => "exclusion",
        _ => "source-over"
    };
}
