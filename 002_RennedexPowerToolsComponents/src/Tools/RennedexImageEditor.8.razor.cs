using Rennedex.PowerTools.Blazor;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Tools.ImageEditor;
using Rennedex.PowerTools.Components.Tools.ImageEditor.Effects;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Text.Json;

namespace Rennedex.PowerTools.Components.Tools
{
    /// <summary>
    /// Rennedex Image Editor — a full raster graphics editing suite.
    /// Supports layers, filters, Photoshop-style adjustment layers, paint tools, and image manipulation.
    /// </summary>
    public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Save As offers a name choice; when that is disabled it falls back to a plain save. The
        /// callback mode always shows the in-app dialog, even where the native picker exists, and
        /// only CompleteSaveAsDownload builds and hands over the bytes.
        /// </summary>
        private async Task HandleSaveAs()
        {
            if (DisableSaveAs)
            {
                await HandleSave();
                return;
            }

            var ext = IsBannerMode ? ".isat" : ".isai";
            var mime = "application/octet-stream";
            // The suggested name keeps the loaded file's stem, so "poster.isai" is offered as
            // "poster". With nothing loaded it is "template" or "project", depending on banner
            // mode.
            var defaultStem = _loadedFileName is not null
                ? Path.GetFileNameWithoutExtension(_loadedFileName)
                : (IsBannerMode ? "template" : "project");

            if (SaveBehaviour == SaveBehaviour.ReturnAsCallbackEvent)
            {
                _saveAsFileName = defaultStem;
                _showSaveAsDialog = true;
                StateHasChanged();
                return;
            }

            // DownloadAsFile mode
            var js = await GetJsModule();

            // The native picker is used only when the browser reports file system access.
            // Otherwise this falls through to the same dialog as the callback mode.
            if (_hasFileSystemAccess)
            {
                // Use native OS save dialog
                var bytes = IsBannerMode && _bannerTemplate is not null
                    ? await BuildIsatBytes()
                    : await BuildIsaiBytes();
                var fileName = $"{defaultStem}{ext}";
                var typeDescription = IsBannerMode ? "Banner Template" : "Image Project";

                // A null result means no file was written, and the name, id and handle flag are
                // then left as they were.
                var result = await js.InvokeAsync<string?>("saveAsWithPicker",
                    bytes,
                    fileName,
                    typeDescription,
                    ext,
                    mime);

                if (result is not null)
                {
                    _loadedFileName = result;
                    // An existing id is kept, so saving to a new location still refers to the same
                    // document. A new id is created only when there is none yet.
                    _loadedFileId ??= Guid.NewGuid().ToString("N");
                    // From here on, HandleSave can write back through the picked handle instead of
                    // asking again.
                    _hasFileHandle = true;
                    StateHasChanged();
                }
            }
            else
            {
                // Fallback: custom dialog
                _saveAsFileName = defaultStem;
                _showSaveAsDialog = true;
                StateHasChanged();
            }
        }

        private async Task CompleteSaveAsDownload()
        {
            _showSaveAsDialog = false;
            var ext = IsBannerMode ? ".isat" : ".isai";
            var fileName = _saveAsFileName.Trim();
            // Each invalid file-name character becomes one underscore, so "a/b" turns into "a_b"
            // and "a//b" into "a__b".
            fileName = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
            // An empty or all-whitespace entry becomes "untitled.isai" or "untitled.isat". A name
            // made only of invalid characters is not empty here and becomes "_" plus the
            // extension.
            fileName = (fileName.Length > 0 ? fileName : "untitled") + ext;

            var bytes = IsBannerMode && _bannerTemplate is not null
                ? await BuildIsatBytes()
                : await BuildIsaiBytes();

            if (SaveBehaviour == SaveBehaviour.ReturnAsCallbackEvent)
            {
                _loadedFileName = fileName;
                // The callback path always creates a new id and reports IsNew, so the host treats
                // every Save As as a new file. The download path below keeps an existing id.
                _loadedFileId = Guid.NewGuid().ToString("N");
                await OnSave.InvokeAsync(new ImageEditorSaveResult
                {
                    Data = bytes,
                    FileName = fileName,
                    FileId = _loadedFileId,
                    IsNew = true,
                    FileExtension = ext
                });
            }
            else
            {
                _loadedFileName = fileName;
                _loadedFileId ??= Guid.NewGuid().ToString("N");
                var js = await GetJsModule();
                // A download gives no writable handle, so the handle flag is left unchanged.
                await js.InvokeVoidAsync("downloadBlob", bytes, fileName, "application/octet-stream");
            }

            StateHasChanged();
        }

        // ── ISAI serialization ─────────────────────────────────────

        /// <summary>Serializes the current document state to a UTF-8 encoded ISAI JSON byte array.</summary>
        private async Task<byte[]> BuildIsaiBytes()
        {
            // The font map is copied so that fonts loaded after this point cannot change the
            // document being built.
            var isai = new IsaiDocument
            {
                Version = IsaiFormatVersion,
                CreatedWithVersion = _rennedexVersion,
                CanvasWidth = _doc.CanvasWidth,
                CanvasHeight = _doc.CanvasHeight,
                BackgroundColor = _doc.BackgroundColor,
                WebFonts = new Dictionary<string, string>(_loadedWebFonts),
            };

            var js = await GetJsModule();

            // Groups
            foreach (var g in _doc.Groups)
            {
                isai.Groups.Add(new IsaiGroup
                {
                    Id = g.Id.ToString("N"),
                    Name = g.Name,
                    IsVisible = g.IsVisible,
                    IsExpanded = g.IsExpanded
                });
            }

            // Collect image IDs
            var imageIds = new HashSet<string>();
            foreach (var layer in _doc.Layers)
            {
                foreach (var obj in layer.Objects)
                {
                    if (obj is ImageObject io && !string.IsNullOrEmpty(io.ImageId))
                        imageIds.Add(io.ImageId);
                    if (obj is ShapeObject so && !string.IsNullOrEmpty(so.FillImageId))
                        imageIds.Add(so.FillImageId);
                }
            }

            foreach (var imageId in imageIds)
            {
                var base64 = await js.InvokeAsync<string?>("getImageAsBase64", imageId);
                // An image the page cannot return is left out. An object can therefore still refer
                // to an id that has no entry in Images.
                if (base64 is not null)
                    isai.Images[imageId] = base64;
            }

            // Masks
            foreach (var layer in _doc.Layers)
            {
                // Masks are stored in their own map, keyed by mask id, apart from object images.
                // This is done only for layers whose mask flag is set.
                if (layer.HasMask && !string.IsNullOrEmpty(layer.MaskImageId))
                {
                    var base64 = await js.InvokeAsync<string?>("getImageAsBase64", layer.MaskImageId);
                    if (base64 is not null)
                        isai.Masks[layer.MaskImageId] = base64;
                }
            }

            // Layers
            foreach (var layer in _doc.Layers)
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

                isai.Layers.Add(il);
            }

            // The camelCase naming here must match the options used in OnLoadIsai and
            // LoadIsaiFromBytes. If the two differ, the properties will not map on load.
            var json = JsonSerializer.Serialize(isai, new JsonSerializerOptions
            {
                WriteIndented = false,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            return System.Text.Encoding.UTF8.GetBytes(json);
        }

        private async Task TriggerLoadIsai()
        {
            if (_isaiFileInput?.Element is not null)
            {
                var js = await GetJsModule();
                // This opens the hidden file input. Nothing happens if the input has not been
                // rendered yet.
                await js.InvokeVoidAsync("clickElement", _isaiFileInput.Element);
            }
        }

        private async Task TriggerLoadIsat()
        {
            if (_isatFileInput?.Element is not null)
            {
                var js = await GetJsModule();
                await js.InvokeVoidAsync("clickElement", _isatFileInput.Element);
            }
        }

        private async Task OnLoadIsat(InputFileChangeEventArgs e)
        {
            _loadedFileName = e.File.Name;
            // Every load gets a new id, so a loaded file is never tied to the id of the previous
            // document.
            _loadedFileId = Guid.NewGuid().ToString("N");
            // A file chosen through the input carries no writable handle, so a later Save cannot
            // write back to it in place.
            _hasFileHandle = false;
            _documentReady = true;

            if (e.File is null) return;
            // OpenReadStream throws if the file is larger than MaxProjectFileSize.
            await using var stream = e.File.OpenReadStream(MaxProjectFileSize);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            // The whole file is buffered because LoadIsatFromBytes takes a complete byte array.
            await LoadIsatFromBytes(ms.ToArray());
        }

        private async Task OnLoadIsai(InputFileChangeEventArgs e)
        {
            _loadedFileName = e.File.Name;
            _loadedFileId = Guid.NewGuid().ToString("N");
            _hasFileHandle = false;
            _documentReady = true;

            if (e.File is null) return;
            await using var stream = e.File.OpenReadStream(MaxProjectFileSize);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            var json = System.Text.Encoding.UTF8.GetString(ms.ToArray());

            IsaiDocument? isai;
            try
            {
                isai = System.Text.Json.JsonSerializer.Deserialize<IsaiDocument>(json, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });
            }
            catch { return; }

            if (isai is null) return;
            await LoadIsaiDocument(isai);
        }

        /// <summary>Deserializes an ISAI JSON file and rebuilds the full document state including layers, objects, and images.</summary>
        private async Task LoadIsaiFromBytes(byte[] data)
        {
            try
            {
                var json = System.Text.Encoding.UTF8.GetString(data);
                var isai = System.Text.Json.JsonSerializer.Deserialize<IsaiDocument>(json, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });
                if (isai is not null)
                    await LoadIsaiDocument(isai);
            }
            catch { }
        }
    }
}
