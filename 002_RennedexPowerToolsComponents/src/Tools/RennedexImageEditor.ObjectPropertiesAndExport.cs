/*
 * Handles property edits on the selected object in the image editor, plus export and save. Most
 * setters check the runtime type of _selectedObject, write a parsed or defaulted value, and call
 * RenderCanvas to redraw. The toolbar setters also store the value in editor fields first. The
 * font picker runs in JavaScript: OpenFontPicker hands it a DotNetObjectReference, and the picker
 * calls back into the JSInvokable handlers, which share the _loadedWebFonts cache of family-to-URL
 * entries. SVG export is built from the document model in C#, while raster export reads the canvas
 * after ClearSelectionsForRasterExport has run. HandleSave builds the project bytes and then sends
 * them to the host, a save callback, a browser file handle or a download.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Moves the mask of the layer that holds obj by the same delta as the object, but only when
    /// that layer has a mask that is linked. Layers without a mask, or with an unlinked mask, keep
    /// their mask offset.
    /// </summary>
    private void UpdateLinkedMaskOffset(EditorObject obj, double dx, double dy)
    {
        // The change is dropped only when both axes move less than 0.01. For example, dx = 0.005
        // and dy = 0.02 still shift the mask, because dy passes the threshold.
        if (Math.Abs(dx) < 0.01 && Math.Abs(dy) < 0.01) return;
        // If obj sits in no layer, FirstOrDefault gives null, and the property pattern below
        // fails, so nothing changes.
        var layer = _doc.Layers.FirstOrDefault(l => l.Objects.Contains(obj));
        if (layer is { HasMask: true, IsMaskLinked: true })
        {
            layer.MaskOffsetX += dx;
            layer.MaskOffsetY += dy;
        }
    }

    /// <summary>
    /// Live update while the colour input changes. _colorBeforeEdit is left alone so
    /// RevertShapeFill can still restore the earlier colour. A null value sets FillColor to null,
    /// with no fallback colour.
    /// </summary>
    private async Task SetShapeFill(ChangeEventArgs e)
    {
        if (_selectedObject is ShapeObject shape)
        {
            shape.FillColor = e.Value?.ToString();
            await RenderCanvas();
        }
    }

    /// <summary>
    /// Commit variant: it clears _colorBeforeEdit, so a later RevertShapeFill does nothing.
    /// </summary>
    private async Task SetShapeFillCommit(ChangeEventArgs e)
    {
        if (_selectedObject is ShapeObject shape)
        {
            shape.FillColor = e.Value?.ToString();
            _colorBeforeEdit = null;
            await RenderCanvas();
        }
    }

    /// <summary>
    /// Restores the stored colour onto the shape that is passed in, not onto _selectedObject.
    /// _colorBeforeEdit is one field shared by the fill and stroke paths. When it is null, nothing
    /// is redrawn.
    /// </summary>
    private async Task RevertShapeFill(ShapeObject shape)
    {
        if (_colorBeforeEdit != null)
        {
            shape.FillColor = _colorBeforeEdit;
            _colorBeforeEdit = null;
            await RenderCanvas();
        }
    }

    /// <summary>
    /// Unlike fill, a null stroke value falls back to "#000" and never becomes null.
    /// </summary>
    private async Task SetShapeStroke(ChangeEventArgs e)
    {
        if (_selectedObject is ShapeObject shape)
        {
            shape.StrokeColor = e.Value?.ToString() ?? "#000";
            await RenderCanvas();
        }
    }

    private async Task SetShapeStrokeCommit(ChangeEventArgs e)
    {
        if (_selectedObject is ShapeObject shape)
        {
            shape.StrokeColor = e.Value?.ToString() ?? "#000";
            _colorBeforeEdit = null;
            await RenderCanvas();
        }
    }

    /// <summary>
    /// Same as RevertShapeFill, but for StrokeColor, and it uses the same shared _colorBeforeEdit
    /// slot.
    /// </summary>
    private async Task RevertShapeStroke(ShapeObject shape)
    {
        if (_colorBeforeEdit != null)
        {
            shape.StrokeColor = _colorBeforeEdit;
            _colorBeforeEdit = null;
            await RenderCanvas();
        }
    }

    private async Task SetShapeStrokeWidth(ChangeEventArgs e)
    {
        // NumberStyles.Float with the invariant culture accepts "1.5" and "2e1" but rejects "1,5".
        // Unparsable input leaves the shape unchanged and skips the redraw.
        if (_selectedObject is ShapeObject shape && double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
        {
            // Negative widths are clamped: -3 is stored as 0.
            shape.StrokeWidth = Math.Max(0, v);
            await RenderCanvas();
        }
    }

    private async Task SetShapeCornerRadius(ChangeEventArgs e)
    {
        if (_selectedObject is ShapeObject shape && double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
        {
            // Not clamped, so a negative radius parsed from the input is stored as is.
            shape.CornerRadius = v;
            await RenderCanvas();
        }
    }

    private async Task SetShapeLineDash(ChangeEventArgs e)
    {
        if (_selectedObject is ShapeObject shape)
        {
            // A null value falls back to the _bsSolid dash style.
            shape.LineDash = e.Value?.ToString() ?? _bsSolid;
            await RenderCanvas();
        }
    }

    private async Task SetShapeStrokeAlignment(ChangeEventArgs e)
    {
        if (_selectedObject is ShapeObject shape)
        {
            // A null value falls back to "center".
            shape.StrokeAlignment = e.Value?.ToString() ?? "center";
            await RenderCanvas();
        }
    }

    /// <summary>
    /// The toolbar setters first store the choice in an editor field, which changes even with
    /// nothing selected. They then apply it to a selected shape and redraw.
    /// </summary>
    private async Task SetToolbarStrokeWidth(double val)
    {
        _strokeWidth = val;
        // Clears _openThicknessDropdown whether or not a shape is selected.
        _openThicknessDropdown = null;
        if (_selectedObject is ShapeObject shape)
        {
            shape.StrokeWidth = val;
            await RenderCanvas();
        }
    }

    private async Task SetToolbarStrokeColor(string? val)
    {
        // A null value keeps the previous _strokeColor, so the selected shape receives the current
        // field value.
        _strokeColor = val ?? _strokeColor;
        if (_selectedObject is ShapeObject shape)
        {
            shape.StrokeColor = _strokeColor;
            await RenderCanvas();
        }
    }

    private async Task SetToolbarShapeFill(string? val)
    {
        // The chosen fill updates both _foregroundColor and _drawColor. A null value reuses the
        // current _foregroundColor.
        var fillColor = val ?? _foregroundColor;
        _foregroundColor = fillColor;
        _drawColor = fillColor;
        if (_selectedObject is ShapeObject shape)
        {
            shape.FillColor = fillColor;
            await RenderCanvas();
        }
    }

    private async Task SetToolbarLineDash(string? val)
    {
        _lineBrushType = val ?? _bsSolid;
        if (_selectedObject is ShapeObject shape)
        {
            shape.LineDash = _lineBrushType;
            await RenderCanvas();
        }
    }

    private async Task SetToolbarStrokeAlignment(string? val)
    {
        _strokeAlignment = val ?? "center";
        if (_selectedObject is ShapeObject shape)
        {
            shape.StrokeAlignment = _strokeAlignment;
            await RenderCanvas();
        }
    }

    private async Task SetToolbarArrowStyle(bool isStart, string? val)
    {
        // The toolbar defaults are always updated: the start falls back to _asNone and the end to
        // _asArrow.
        if (isStart)
            _arrowStartStyle = val ?? _asNone;
        else
            _arrowEndStyle = val ?? (_asArrow);

        // Only shapes of type Arrow get the style. Any other selected shape is left alone and not
        // redrawn.
        if (_selectedObject is ShapeObject shape && shape.ShapeType == ShapeType.Arrow)
        {
            if (isStart)
                shape.ArrowStart = val ?? _asNone;
            else
                shape.ArrowEnd = val ?? _asArrow;
            await RenderCanvas();
        }
    }

    private async Task OnShapeFillImageImport(InputFileChangeEventArgs e)
    {
        // Without a selected shape, the import is ignored before the file is read.
        if (_selectedObject is not ShapeObject shape) return;

        var file = e.File;
        // Only files whose content type starts with "image/" are used.
        if (file == null || !file.ContentType.StartsWith("image/")) return;

        // MaxImageFileSize caps the read. The Blazor browser-file stream throws if the file is
        // larger.
        await using var stream = file.OpenReadStream(MaxImageFileSize);
        using var ms = new System.IO.MemoryStream();
        await stream.CopyToAsync(ms);

        var imageDataBytes = ms.ToArray();
        var js = await GetJsModule();
        var imageId = Guid.NewGuid().ToString("N");
        // The bytes are registered in JS under a fresh GUID id, and the call returns the decoded
        // size as [width, height].
        var dims = await js.InvokeAsync<int[]>("uploadImage", imageId, imageDataBytes);

        shape.FillImageId = imageId;
        shape.FillImageSourceWidth = dims[0];
        shape.FillImageSourceHeight = dims[1];

        // Default scale to "fill" (cover)
        var scaleX = shape.Width / dims[0];
        var scaleY = shape.Height / dims[1];
        shape.FillImageScale = Math.Max(scaleX, scaleY);
        
        // Center the image precisely after scaling
        shape.FillImageOffsetX = (shape.Width - dims[0] * shape.FillImageScale) / 2.0;
        shape.FillImageOffsetY = (shape.Height - dims[1] * shape.FillImageScale) / 2.0;

        // Requests a UI re-render and yields, so the renderer gets a chance to run before the
        // canvas is redrawn and the component is marked changed again.
        await InvokeAsync(StateHasChanged);
        await Task.Yield();

        await RenderCanvas();
        StateHasChanged();
    }

    private async Task SetShapeFillImageScale(ChangeEventArgs e)
    {
        // Requires an attached fill image. The scale is clamped to at least 0.01, and the offsets
        // are not recomputed, so the image is not re-centred.
        if (_selectedObject is ShapeObject shape && !string.IsNullOrEmpty(shape.FillImageId) &&
            double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
        {
            shape.FillImageScale = Math.Max(0.01, v);
            await RenderCanvas();
        }
    }

    /// <summary>
    /// Recomputes the same cover-and-centre fit as the import, using the stored source dimensions
    /// instead of a fresh JS call.
    /// </summary>
    private async Task FitShapeFillImage()
    {
        if (_selectedObject is ShapeObject shape && !string.IsNullOrEmpty(shape.FillImageId))
        {
            var scaleX = shape.Width / shape.FillImageSourceWidth;
            var scaleY = shape.Height / shape.FillImageSourceHeight;
            shape.FillImageScale = Math.Max(scaleX, scaleY);
            shape.FillImageOffsetX = (shape.Width - shape.FillImageSourceWidth * shape.FillImageScale) / 2.0;
            shape.FillImageOffsetY = (shape.Height - shape.FillImageSourceHeight * shape.FillImageScale) / 2.0;
            await RenderCanvas();
        }
    }

    /// <summary>
    /// Clears the image id and resets offset and scale. FillImageSourceWidth and
    /// FillImageSourceHeight keep their old values.
    /// </summary>
    private async Task RemoveShapeFillImage()
    {
        if (_selectedObject is ShapeObject shape)
        {
            shape.FillImageId = null;
            shape.FillImageOffsetX = 0;
            shape.FillImageOffsetY = 0;
            shape.FillImageScale = 1;
            await RenderCanvas();
        }
    }

    private async Task SetTextContent(ChangeEventArgs e)
    {
        if (_selectedObject is TextObject text)
        {
            // A null value becomes the empty string.
            text.Text = e.Value?.ToString() ?? "";
            await RenderCanvas();
        }
    }

    private async Task OpenFontPicker()
    {
        // Opens nothing unless a text object is selected.
        if (_selectedObject is not TextObject text) return;

        var js = await GetJsModule();

        // Measure the trigger button position — passed to JS for anchor + above/below decision
        var rectData = await js.InvokeAsync<double[]>("getElementScreenRect", _fontPickerAnchor);
        var anchorRect = new
        {
            left = rectData[0],
            top = rectData[1],
            bottom = rectData[1] + rectData[3],
            right = rectData[0] + rectData[2]
        };

        // The previous reference is disposed before a new one is created, so only the latest one
        // is kept in _fontPickerDotNetRef for the picker to call back on.
        _fontPickerDotNetRef?.Dispose();
        _fontPickerDotNetRef = DotNetObjectReference.Create(this);

        await js.InvokeVoidAsync(
            "showFontPicker",
            anchorRect,                    // anchor edges in screen coordinates
            text.FontFamily,               // current family (emphasized in list)
            _fontPickerDotNetRef,          // JS calls back into OnFontPicker*
            GoogleFontsApiKey,             // Google Fonts API key
            _containerRef);                // editor container
    }

    private async Task OnFontTriggerKeyDown(KeyboardEventArgs e)
    {
        // Arrow keys, Enter and Space open the picker. Other keys are ignored.
        if (e.Key == "ArrowDown" || e.Key == "ArrowUp" || e.Key == "Enter" || e.Key == " ")
            await OpenFontPicker();
    }

    // ── Font Picker JSInvokable callbacks ────────────────────────────────────

    /// <summary>
    /// Called by JS when the highlighted list item changes.
    /// Applies the highlighted font live to the selected text object and re-renders.
    /// </summary>
    [JSInvokable]
    public async Task OnFontPickerPreview(string family, bool isGeneric)
    {
        // Preview events arriving with no selected text object are dropped.
        if (_selectedObject is not TextObject text) return;

        text.FontFamily = family;

        // Generic families need no web font, so any stored URL is cleared.
        if (isGeneric)
        {
            text.FontUrl = null;
        }
        else if (_loadedWebFonts.TryGetValue(family, out var cachedUrl))
        {
            text.FontUrl = cachedUrl;
        }
        else
        {
            // Not yet loaded — fetch on demand for preview
            var weight = text.FontWeight == "bold" ? "700" : "400";
            var js = await GetJsModule();
            var result = await js.InvokeAsync<FontLoadResult>("loadGoogleFont", family, weight);
            // If loading fails, FontFamily is still changed but FontUrl keeps whatever URL the
            // object had before.
            if (result.Success && !string.IsNullOrEmpty(result.Url))
            {
                // Successful loads are cached so later previews and selections of the same family
                // skip the JS call.
                _loadedWebFonts[family] = result.Url;
                text.FontUrl = result.Url;
            }
        }

        await RenderCanvas();
        StateHasChanged();
    }

    /// <summary>
    /// Called by JS when the user commits a font selection.
    /// Stores the Font URL for this object.
    /// </summary>
    [JSInvokable]
    public async Task OnFontPickerSelect(string family, bool isGeneric)
    {
        if (_selectedObject is not TextObject text) return;

        text.FontFamily = family;

        if (isGeneric)
        {
            text.FontUrl = null;
        }
        else
        {
            // Ensure the URL is ready on the Blazor side
            if (!_loadedWebFonts.ContainsKey(family))
            {
                // Same weight mapping as the preview: only "bold" asks for 700.
                var weight = text.FontWeight == "bold" ? "700" : "400";
                var js = await GetJsModule();
                var result = await js.InvokeAsync<FontLoadResult>("loadGoogleFont", family, weight);
                if (result.Success && !string.IsNullOrEmpty(result.Url))
                    _loadedWebFonts[family] = result.Url;
            }

            // Unlike the preview, a failed load leaves FontUrl null instead of keeping the old
            // URL.
            text.FontUrl = _loadedWebFonts.TryGetValue(family, out var url) ? url : null;
        }

        await RenderCanvas();
        StateHasChanged();
    }

    /// <summary>
    /// Called by JS when the user loads a custom font.
    /// Registers its URL and applies it to the selected text object immediately.
    /// </summary>
    [JSInvokable]
    public async Task OnFontPickerManualLoad(string name, string url)
    {
        // The font is registered even when no text object is selected. An entry with the same name
        // is overwritten.
        _loadedWebFonts[name] = url;

        if (_selectedObject is TextObject text)
        {
            text.FontFamily = name;
            text.FontUrl = url;
            await RenderCanvas();
        }
        StateHasChanged();
    }

    private async Task SetTextSize(ChangeEventArgs e)
    {
        if (_selectedObject is TextObject text && double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
        {
            // Sizes below 8 are raised to 8. For example, an input of 4 is stored as 8.
            text.FontSize = Math.Max(8, v);
            await RenderCanvas();
        }
    }

    private async Task SetTextColor(ChangeEventArgs e)
    {
        if (_selectedObject is TextObject text)
        {
            // A null value falls back to "#000".
            text.Color = e.Value?.ToString() ?? "#000";
            await RenderCanvas();
        }
    }

    private async Task SetTextWeight(ChangeEventArgs e)
    {
        if (_selectedObject is TextObject text)
        {
            // A null value falls back to "normal". The font-loading handlers above compare this
            // value with "bold".
            text.FontWeight = e.Value?.ToString() ?? "normal";
            await RenderCanvas();
        }
    }

    private async Task SetPathStroke(ChangeEventArgs e)
    {
        if (_selectedObject is PathObject path)
        {
            // A null value falls back to "#000".
            path.StrokeColor = e.Value?.ToString() ?? "#000";
            await RenderCanvas();
        }
    }

    private async Task SetPathStrokeWidth(ChangeEventArgs e)
    {
        if (_selectedObject is PathObject path && double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
        {
            // Not clamped, unlike SetShapeStrokeWidth, so negative parsed values are stored.
            path.StrokeWidth = v;
            await RenderCanvas();
        }
    }

    private async Task SetImageBrightness(ChangeEventArgs e)
    {
        if (_selectedObject is ImageObject img && double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
        {
            // Brightness, contrast and saturation are stored exactly as parsed, with no range
            // check here.
            img.Brightness = v;
            await RenderCanvas();
        }
    }

    private async Task SetImageContrast(ChangeEventArgs e)
    {
        if (_selectedObject is ImageObject img && double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
        {
            img.Contrast = v;
            await RenderCanvas();
        }
    }

    private async Task SetImageSaturation(ChangeEventArgs e)
    {
        if (_selectedObject is ImageObject img && double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
        {
            img.Saturation = v;
            await RenderCanvas();
        }
    }

    private async Task FlipImage(bool horizontal)
    {
        if (_selectedObject is ImageObject img)
        {
            // Each call toggles one axis, so calling it twice restores the original orientation.
            if (horizontal)
                img.FlipH = !img.FlipH;
            else
                img.FlipV = !img.FlipV;

            await RenderCanvas();
        }
    }

    private async Task ExportAs(ExportFormat format)
    {
        // Both menus close before either export path runs.
        _showExportMenu = false;
        _showFileMenu = false;

        if (format == ExportFormat.Svg)
        {
            // SVG is produced from the document model, so selection state is not cleared for this
            // path.
            var svgBytes = ExportSvg();
            var svgResult = new ImageEditorExportResult(
                svgBytes,
                "image/svg+xml",
                format,
                (int)_doc.CanvasWidth,
                (int)_doc.CanvasHeight,
                FileName: $"export.svg");

            // The OnExport callback receives the result first, and the browser download follows.
            await OnExport.InvokeAsync(svgResult);
            var js = await GetJsModule();
            await js.InvokeVoidAsync("downloadBlob", svgBytes, svgResult.FileName, svgResult.MimeType);
            return;
        }

        // Any format that is not Jpeg or WebP falls through to PNG, here and in the MIME and
        // extension switches below.
        var formatStr = format switch
        {
            ExportFormat.Jpeg => "jpeg",
            ExportFormat.WebP => "webp",
            _ => "png"
        };

        // exportCanvas reads what is currently drawn on _canvasRef, so the selection is cleared
        // and the canvas redrawn before it is read.
        await ClearSelectionsForRasterExport();

        var js2 = await GetJsModule();
        var data = await js2.InvokeAsync<byte[]>("exportCanvas", _canvasRef, formatStr, 0.92);

        var mimeType = format switch
        {
            ExportFormat.Jpeg => "image/jpeg",
            ExportFormat.WebP => "image/webp",
            _ => "image/png"
        };

        var extension = format switch
        {
            ExportFormat.Jpeg => "jpg",
            ExportFormat.WebP => "webp",
            _ => "png"
        };
        
        // The canvas size is cast to int, which truncates: a width of 799.6 is reported as 799.
        var exportResult = new ImageEditorExportResult(
            data, 
            mimeType, 
            format, 
            (int)_doc.CanvasWidth, 
            (int)_doc.CanvasHeight, 
            FileName: $"export.{extension}");

        await OnExport.InvokeAsync(exportResult);
        await js2.InvokeVoidAsync("downloadBlob", data, exportResult.FileName, mimeType);
    }

    private async Task DownloadAllBannersAsZip()
    {
        // Returns early without a banner template or before JS initialization.
        if (_bannerTemplate == null || !_jsInitialized) return;

        var js = await GetJsModule();
        using var ms = new System.IO.MemoryStream();

        using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var banner in _bannerTemplate.Banners)
            {
                // Each banner gets its own document from the template. It is serialized layer by
                // layer, with visibility, opacity, a lower-cased blend mode name, and objects
                // sorted by ZOrder.
                var banDoc = _bannerTemplate.BuildDocumentForBanner(banner);

                var layerData = banDoc.Layers.Select(l => new
                {
                    isVisible = l.IsVisible,
                    opacity = l.Opacity,
                    blendMode = l.BlendMode.ToString().ToLowerInvariant(),
                    objects = l.Objects.OrderBy(o => o.ZOrder).Select(o => SerializeObject(o)).ToArray()
                }).ToArray();

                // Each banner is rendered in JS at its own width, height and background colour,
                // and the result comes back as PNG bytes.
                var pngBytes = await js.InvokeAsync<byte[]>(
                    "exportBannerAsPng",
                    _canvasRef,
                    layerData,
                    banner.Width,
                    banner.Height,
                    banner.BackgroundColor);

                // Splitting on invalid file-name characters and joining with "_" replaces each
                // one. For example, "A/B" becomes "A_B" and gives the entry "A_B_300x250.png" for
                // a 300x250 banner.
                var safeName = string.Join("_", banner.Name.Split(System.IO.Path.GetInvalidFileNameChars()));
                var entryName = $"{safeName}_{banner.Width}x{banner.Height}.png";
                var entry = zip.CreateEntry(entryName, System.IO.Compression.CompressionLevel.Fastest);
                using var entryStream = entry.Open();
                await entryStream.WriteAsync(pngBytes);
            }
        } // ZipArchive dispose() completes and flushes the ZIP Central Directory here!

        // leaveOpen: true on the archive keeps ms usable here after the archive has been disposed.
        var zipBytes = ms.ToArray();
        await js.InvokeVoidAsync("downloadBlob", zipBytes, "banners.zip", "application/zip");
    }

    /// <summary>
    /// Writes an SVG at the document size: a background rect, then one group per visible layer that
    /// carries the layer's opacity. Each group holds its objects in ZOrder. Objects that match no
    /// case in the switch add no element.
    /// </summary>
    private byte[] ExportSvg()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"<svg xmlns='http://www.w3.org/2000/svg' width='{(int)_doc.CanvasWidth}' height='{(int)_doc.CanvasHeight}'>");
        sb.AppendLine($"  <rect width='100%' height='100%' fill='{System.Security.SecurityElement.Escape(_doc.BackgroundColor)}'/>");

        foreach (var layer in _doc.Layers.Where(l => l.IsVisible))
        {
            sb.AppendLine($"  <g opacity='{layer.Opacity.ToString(System.Globalization.CultureInfo.InvariantCulture)}'>");
            foreach (var obj in layer.Objects.OrderBy(o => o.ZOrder))
            {
                // Rotation is about the object's centre. For example, X=10, Y=20, Width=100,
                // Height=50 and Rotation=30 give rotate(30 60 45). A rotation of zero adds no
                // attribute.
                var transform = obj.Rotation == 0 ? "" :
                    $" transform='rotate({obj.Rotation.ToString(System.Globalization.CultureInfo.InvariantCulture)} {(obj.X + obj.Width / 2).ToString(System.Globalization.CultureInfo.InvariantCulture)} {(obj.Y + obj.Height / 2).ToString(System.Globalization.CultureInfo.InvariantCulture)})'";

                // An opacity attribute is added only below 1, so fully opaque objects omit it.
                var opacity = obj.Opacity < 1 ? $" opacity='{obj.Opacity.ToString(System.Globalization.CultureInfo.InvariantCulture)}'" : "";

                switch (obj)
                {
                    case ShapeObject { ShapeType: ShapeType.Rectangle } shape:
                        // A null FillColor is written as _asNone. Colours are XML-escaped so
                        // quotes or angle brackets cannot break the attribute.
                        sb.AppendLine($"    <rect x='{S(shape.X)}' y='{S(shape.Y)}' width='{S(shape.Width)}' height='{S(shape.Height)}' rx='{S(shape.CornerRadius)}' fill='{System.Security.SecurityElement.Escape(shape.FillColor ?? _asNone)}' stroke='{System.Security.SecurityElement.Escape(shape.StrokeColor)}' stroke-width='{S(shape.StrokeWidth)}'{transform}{opacity}/>");
                        break;
                    case ShapeObject { ShapeType: ShapeType.Ellipse } shape:
                        sb.AppendLine($"    <ellipse cx='{S(shape.X + shape.Width / 2)}' cy='{S(shape.Y + shape.Height / 2)}' rx='{S(shape.Width / 2)}' ry='{S(shape.Height / 2)}' fill='{System.Security.SecurityElement.Escape(shape.FillColor ?? _asNone)}' stroke='{System.Security.SecurityElement.Escape(shape.StrokeColor)}' stroke-width='{S(shape.StrokeWidth)}'{transform}{opacity}/>");
                        break;
                    case ShapeObject { ShapeType: ShapeType.Line or ShapeType.Arrow } shape:
                        // Lines and arrows are both written as a straight line from (X, Y) to
                        // (X+Width, Y+Height), so a negative width or height points the line back
                        // up or left.
                        sb.AppendLine($"    <line x1='{S(shape.X)}' y1='{S(shape.Y)}' x2='{S(shape.X + shape.Width)}' y2='{S(shape.Y + shape.Height)}' stroke='{System.Security.SecurityElement.Escape(shape.StrokeColor)}' stroke-width='{S(shape.StrokeWidth)}'{transform}{opacity}/>");
                        break;
                    case TextObject text:
                        // SVG text y is the baseline, so FontSize is added to place the top of the
                        // text at Y. The text content and the font and colour attributes are XML-escaped.
                        sb.AppendLine($"    <text x='{S(text.X)}' y='{S(text.Y + text.FontSize)}' font-family='{System.Security.SecurityElement.Escape(text.FontFamily)}' font-size='{S(text.FontSize)}' font-weight='{System.Security.SecurityElement.Escape(text.FontWeight)}' fill='{System.Security.SecurityElement.Escape(text.Color)}'{transform}{opacity}>{System.Security.SecurityElement.Escape(text.Text)}</text>");
                        break;
                    // Paths need at least two points. Shorter paths match no case and are skipped.
                    case PathObject path when path.Points.Count >= 2:
                        // Points (0,0) and (10,5) give "M0,0 L10,5", and a closed path then ends
                        // with " Z".
                        var pathData = $"M{S(path.Points[0].X)},{S(path.Points[0].Y)}";
                        for (int i = 1; i < path.Points.Count; i++)
                        {
                            pathData += $" L{S(path.Points[i].X)},{S(path.Points[i].Y)}";
                        }
                        if (path.IsClosed) pathData += " Z";
                        sb.AppendLine($"    <path d='{pathData}' fill='none' stroke='{System.Security.SecurityElement.Escape(path.StrokeColor)}' stroke-width='{S(path.StrokeWidth)}' stroke-linecap='{System.Security.SecurityElement.Escape(path.LineCap)}' stroke-linejoin='{System.Security.SecurityElement.Escape(path.LineJoin)}'{transform}{opacity}/>");
                        break;
                }
            }
            sb.AppendLine($"  </g>");
        }

        sb.AppendLine("</svg>");
        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// The invariant culture keeps '.' as the decimal separator, so 1.5 is written as "1.5"
    /// whatever the current culture.
    /// </summary>
    private static string S(double v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private async Task ClearSelectionsForRasterExport()
    {
        // Either an object selection or an active selection polygon is enough to trigger the
        // clear.
        var hadObject = _doc.AllSelectedObjects().Any();
        var hadPath = _activeSelectionPolygon != null;
        // With nothing selected, it skips both the JS call and the redraw.
        if (!hadObject && !hadPath) return;

        _doc.ClearSelection();
        _selectedObject = null;
        _activeSelectionPolygon = null;

        var js = await GetJsModule();
        // After the selection state is cleared, the JS marching-ants animation is stopped and the
        // canvas is redrawn.
        await js.InvokeVoidAsync("stopMarchingAnts");
        await RenderCanvas();
    }

    private async Task HandleSave()
    {
        // Banner templates are saved as .isat bytes and other projects as .isai bytes. The
        // variable holds whichever was built.
        var isatBytes = SavesBannerTemplate
            ? await BuildIsatBytes()
            : await BuildIsaiBytes();

        var ext = SavesBannerTemplate ? ".isat" : ".isai";
        var mime = "application/octet-stream";

        // Embedded host mode wins when the host has a handler. A PNG at quality 1.0 is also
        // captured after the selection is cleared.
        if (HostMode == EditorHostMode.EmbeddedHost &&
            OnHostSave.HasDelegate)
        {
            await ClearSelectionsForRasterExport();
            var pngBytes = await (await GetJsModule()).InvokeAsync<byte[]>("exportCanvas", _canvasRef, "png", 1.0);
            await OnHostSave.InvokeAsync(new ImageEditorHostSaveResult(
                isatBytes,
                pngBytes,
                "image/png",
                (int)_doc.CanvasWidth,
                (int)_doc.CanvasHeight,
                _loadedFileName,
                _loadedFileId ?? Guid.NewGuid().ToString("N")));
        }
        else if (SaveBehaviour == SaveBehaviour.ReturnAsCallbackEvent)
        {
            await OnSave.InvokeAsync(new ImageEditorSaveResult
            {
                Data             = isatBytes,
                FileName         = _loadedFileName ?? (SavesBannerTemplate ? "template.isat" : "project.isai"),
                FileId           = _loadedFileId ?? Guid.NewGuid().ToString("N"),
                IsNew            = false,
                FileExtension    = ext
            });
        }
        else
        {
            var js = await GetJsModule();
            // The browser file handle is tried first. If saveToFileHandle returns false, the flag
            // is cleared so later saves go straight to the download path.
            if (_hasFileHandle)
            {
                var saved = await js.InvokeAsync<bool>("saveToFileHandle", isatBytes);
                if (saved) return;
                _hasFileHandle = false;
            }
            // Without a loaded file name, the download is named "template.isat" or "project.isai"
            // to match the format.
            var firstName = _loadedFileName ?? (SavesBannerTemplate ? "template.isat" : "project.isai");
            await js.InvokeVoidAsync("downloadBlob", isatBytes, firstName, mime);
        }
    }
}
