/*
 * Saves and loads editor projects. Save As writes either an .isat banner template or an .isai
 * project, and it goes one of three ways. In callback mode it opens a naming dialog and then
 * raises OnSave. Where the browser exposes file-system access it uses the native save picker.
 * Otherwise it opens the same dialog and then downloads a blob. BuildIsaiBytes turns the document
 * into a serializer model and fills it with base64 images and masks pulled from the JS module.
 * Loading clicks a hidden file input through JS, reads the chosen file into memory up to
 * MaxProjectFileSize, and rebuilds the document. The methods share _loadedFileName, _loadedFileId,
 * _hasFileHandle, _saveAsFileName and _showSaveAsDialog.
 */
using Rennedex.PowerTools.Blazor;
using Rennedex.PowerTools.Components.Common;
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
        /// A save writes an .isat template only in banner mode with a template loaded, and an .isai
        /// project otherwise: the bytes, the extension and the suggested name all follow this.
        /// </summary>
        private bool SavesBannerTemplate => IsBannerMode && _bannerTemplate is not null;

        private async Task HandleSaveAs()
        {
            if (DisableSaveAs)
            {
                // With Save As disabled, the request becomes a plain save, and none of the naming
                // or picker logic below runs.
                await HandleSave();
                return;
            }

            var ext = SavesBannerTemplate ? ".isat" : ".isai";
            var mime = "application/octet-stream";
            // The suggested name keeps the loaded file's stem, so "poster.isai" is offered as
            // "poster". With nothing loaded it is "template" or "project", depending on whether a
            // banner template is saved.
            var defaultStem = _loadedFileName is not null
                ? Path.GetFileNameWithoutExtension(_loadedFileName)
                : (SavesBannerTemplate ? "template" : "project");

            // In callback mode no bytes are built here; CompleteSaveAsDownload builds them once
            // the dialog is confirmed.
            if (SaveBehaviour == SaveBehaviour.ReturnAsCallbackEvent)
            {
                _saveAsFileName = defaultStem;
                _showSaveAsDialog = true;
                StateHasChanged();
                return;
            }

            // DownloadAsFile mode
            var js = await GetJsModule();

            if (_hasFileSystemAccess)
            {
                // Use native OS save dialog
                var bytes = SavesBannerTemplate
                    ? await BuildIsatBytes()
                    : await BuildIsaiBytes();
                var fileName = $"{defaultStem}{ext}";
                var typeDescription = SavesBannerTemplate ? "Banner Template" : "Image Project";

                var result = await js.InvokeAsync<string?>("saveAsWithPicker",
                    bytes,
                    fileName,
                    typeDescription,
                    ext,
                    mime);

                // A null result changes nothing. Otherwise the returned name becomes the loaded
                // name, an id is created only if none existed, and _hasFileHandle is set.
                if (result is not null)
                {
                    _loadedFileName = result;
                    _loadedFileId ??= Guid.NewGuid().ToString("N");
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
            // This runs once the Save As dialog is confirmed, and it reads the name typed into it.
            _showSaveAsDialog = false;
            var ext = SavesBannerTemplate ? ".isat" : ".isai";
            var fileName = _saveAsFileName.Trim();
            // Each invalid file-name character is replaced by an underscore, so "a/b" becomes
            // "a_b". A name that is blank after trimming becomes "untitled", which gives
            // "untitled.isai" for a project.
            fileName = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
            fileName = (fileName.Length > 0 ? fileName : "untitled") + ext;

            var bytes = SavesBannerTemplate
                ? await BuildIsatBytes()
                : await BuildIsaiBytes();

            // Callback mode always issues a new id and reports IsNew as true. The download branch
            // keeps any existing id and creates one only when none is set.
            if (SaveBehaviour == SaveBehaviour.ReturnAsCallbackEvent)
            {
                _loadedFileName = fileName;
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
                await js.InvokeVoidAsync("downloadBlob", bytes, fileName, "application/octet-stream");
            }

            StateHasChanged();
        }

        // ── ISAI serialization ─────────────────────────────────────

        /// <summary>Serializes the current document state to a UTF-8 encoded ISAI JSON byte array.</summary>
        private async Task<byte[]> BuildIsaiBytes()
        {
            var isai = IsatSerializer.BuildIsaiDocument(_doc, _rennedexVersion, _loadedWebFonts);

            var js = await GetJsModule();

            // Sets ensure that an image or mask referenced from several layers is fetched from JS
            // and stored only once.
            var imageIds = new HashSet<string>();
            var maskIds = new HashSet<string>();
            foreach (var layer in _doc.Layers)
                IsatSerializer.CollectImageIds(layer, imageIds, maskIds);

            foreach (var imageId in imageIds)
            {
                var base64 = await js.InvokeAsync<string?>("getImageAsBase64", imageId);
                // An id for which JS returns null is left out of the map rather than stored as an
                // empty entry.
                if (base64 is not null)
                    isai.Images[imageId] = base64;
            }

            // Masks are stored in their own map, keyed by mask id, apart from object images.
            foreach (var maskId in maskIds)
            {
                var base64 = await js.InvokeAsync<string?>("getImageAsBase64", maskId);
                if (base64 is not null)
                    isai.Masks[maskId] = base64;
            }

            // Both maps must be filled before this point, because the serializer encodes the model
            // as it stands.
            return IsatSerializer.SerializeIsaiToBytes(isai);
        }

        private async Task TriggerLoadIsai()
        {
            // If the hidden input has not rendered yet, the request is ignored silently.
            if (_isaiFileInput?.Element is not null)
            {
                var js = await GetJsModule();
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
            // The file name and a new id are recorded, and the file-handle flag cleared, before
            // any bytes are read.
            _loadedFileName = e.File.Name;
            _loadedFileId = Guid.NewGuid().ToString("N");
            _hasFileHandle = false;
            _documentReady = true;

            if (e.File is null) return;
            // OpenReadStream throws when the file is larger than MaxProjectFileSize, so an
            // oversized file never reaches the loader.
            await using var stream = e.File.OpenReadStream(MaxProjectFileSize);
            using var ms = new MemoryStream();
            // The stream is buffered in memory because the loader takes a whole byte array.
            await stream.CopyToAsync(ms);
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
            var isai = IsatSerializer.DeserializeIsai(ms.ToArray());
            // If deserialization yields null, the method returns without loading. The name and id
            // set above stay in place.
            if (isai is null) return;
            await LoadIsaiDocument(isai);
        }

        /// <summary>Deserializes an ISAI JSON file and rebuilds the full document state including layers, objects, and images.</summary>
        private async Task LoadIsaiFromBytes(byte[] data)
        {
            // Any exception from parsing or loading is caught and discarded, so a caller gets no
            // signal that the load failed.
            try
            {
                var isai = IsatSerializer.DeserializeIsai(data);
                if (isai is not null)
                    await LoadIsaiDocument(isai);
            }
            catch { }
        }
    }
}
