/*
 * Handles canvas geometry and content entry for the image editor. It snaps dragged and resized
 * objects to the canvas and to other objects, handles grid, zoom, full-screen and the layers-panel
 * divider, runs the new-canvas, banner and resize dialogs, imports images and project files, fills
 * images from the image library, and manages layers. Every method works on the shared _doc,
 * _undoRedo, _selectedObject and tab state. Most edits either go through _undoRedo or reset it,
 * then call RenderCanvas. Startup flows call EnsureJsInitialized before using the JS module, and
 * the JS canvases are resized before the redraw.
 */
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Text.Json;

namespace Rennedex.PowerTools.Components.Tools
{
    public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
    {
        // Snap to edges — check proximity to 0, center, and full-size across all layers
        private (double x, double y) SnapToEdges(double objX, double objY, double objW, double objH, Guid excludeId)
        {
            // Both results start at the unsnapped position, so when nothing lies within
            // _snapThreshold the position comes back unchanged. The X and Y axes are snapped
            // independently, each keeping its own best distance.
            double snapX = objX, snapY = objY;
            double bestDx = double.MaxValue, bestDy = double.MaxValue;

            // Three reference lines per axis: the leading edge, the center and the trailing edge.
            // Whichever one matches a target, the whole object is shifted by the same amount, so
            // its size never changes here.
            double[] objEdgesX = { objX, objX + objW / 2, objX + objW };
            double[] objEdgesY = { objY, objY + objH / 2, objY + objH };
            double[] canvasEdgesX = { 0, _doc.CanvasWidth / 2, _doc.CanvasWidth };
            double[] canvasEdgesY = { 0, _doc.CanvasHeight / 2, _doc.CanvasHeight };

            // Snap to canvas edges and center
            foreach (double ox in objEdgesX)
            foreach (double cx in canvasEdgesX)
            {
                double d = Math.Abs(ox - cx);
                // The match must be strictly closer than _snapThreshold, and a later target wins
                // only if it is strictly closer. Example: objX=347, objW=100 gives a center of
                // 397. Against a canvas center of 400, d=3. If the threshold is above 3,
                // snapX=347+3=350, which centers the object.
                if (d < _snapThreshold && d < bestDx) { bestDx = d; snapX = objX + (cx - ox); }
            }
            foreach (double oy in objEdgesY)
            foreach (double cy in canvasEdgesY)
            {
                double d = Math.Abs(oy - cy);
                if (d < _snapThreshold && d < bestDy) { bestDy = d; snapY = objY + (cy - oy); }
            }

            // Snap to other objects (non-rotated only for axis-aligned snap)
            foreach (var layer in _doc.Layers)
            {
                // Hidden layers give no snap targets. Objects with a rotation of 0.5 or less in
                // magnitude count as unrotated.
                if (!layer.IsVisible) continue;
                foreach (var obj in layer.Objects)
                {
                    // Keeps the dragged object from snapping to its own edges.
                    if (obj.Id == excludeId) continue;
                    if (Math.Abs(obj.Rotation) > 0.5) continue; // skip rotated objects

                    double[] tx = { obj.X, obj.X + obj.Width / 2, obj.X + obj.Width };
                    double[] ty = { obj.Y, obj.Y + obj.Height / 2, obj.Y + obj.Height };

                    foreach (double ox in objEdgesX)
                    foreach (double td in tx)
                    {
                        double d = Math.Abs(ox - td);
                        // bestDx is shared with the canvas loop, so the single closest target
                        // across the canvas and all objects decides the X snap.
                        if (d < _snapThreshold && d < bestDx) { bestDx = d; snapX = objX + (td - ox); }
                    }
                    foreach (double oy in objEdgesY)
                    foreach (double td in ty)
                    {
                        double d = Math.Abs(oy - td);
                        if (d < _snapThreshold && d < bestDy) { bestDy = d; snapY = objY + (td - oy); }
                    }
                }
            }

            return (snapX, snapY);
        }

        // Snap individual edges for handle resize
        private (double x, double y, double w, double h) SnapResizeEdges(
            double newX, double newY, double newW, double newH,
            bool snapLeft, bool snapTop, bool snapRight, bool snapBottom, Guid excludeId)
        {
            // Targets are gathered once into flat lists: canvas edges and center, then the edges
            // and centers of each visible, unrotated object except the excluded one. List order
            // matters for the center checks below, where the first target in range wins.
            var targetsX = new List<double> { 0, _doc.CanvasWidth / 2, _doc.CanvasWidth };
            var targetsY = new List<double> { 0, _doc.CanvasHeight / 2, _doc.CanvasHeight };

            foreach (var layer in _doc.Layers)
            {
                if (!layer.IsVisible) continue;
                foreach (var obj in layer.Objects)
                {
                    if (obj.Id == excludeId) continue;
                    if (Math.Abs(obj.Rotation) > 0.5) continue;
                    targetsX.Add(obj.X); targetsX.Add(obj.X + obj.Width / 2); targetsX.Add(obj.X + obj.Width);
                    targetsY.Add(obj.Y); targetsY.Add(obj.Y + obj.Height / 2); targetsY.Add(obj.Y + obj.Height);
                }
            }

            // Right and bottom edges are taken before any snapping. Left or top snapping keeps
            // these edges fixed, so the values stay valid.
            double edgeRight = newX + newW;
            double edgeBottom = newY + newH;

            // Snap only the active edges
            if (snapLeft)
            {
                double best = double.MaxValue;
                foreach (double target in targetsX)
                {
                    double d = Math.Abs(newX - target);
                    // Moving the left edge to the target changes the width by the same amount, so
                    // the right edge stays put. Example: newX=103, newW=200, target=100 gives
                    // newW=203 and newX=100, and the right edge stays at 303.
                    if (d < _snapThreshold && d < best) { best = d; newW = newW + (newX - target); newX = target; }
                }
            }

            if (snapRight)
            {
                double best = double.MaxValue;
                foreach (double target in targetsX)
                {
                    double d = Math.Abs(edgeRight - target);
                    // Only the width changes, measured from the current (possibly left-snapped)
                    // newX, so the left edge is not moved.
                    if (d < _snapThreshold && d < best) { best = d; newW = target - newX; edgeRight = target; }
                }
            }

            if (snapTop)
            {
                double best = double.MaxValue;
                foreach (double target in targetsY)
                {
                    double d = Math.Abs(newY - target);
                    // Same rule as the left edge: newY moves to the target and newH absorbs the
                    // difference, so the bottom edge stays fixed.
                    if (d < _snapThreshold && d < best) { best = d; newH = newH + (newY - target); newY = target; }
                }
            }

            if (snapBottom)
            {
                double best = double.MaxValue;
                foreach (double target in targetsY)
                {
                    double d = Math.Abs(edgeBottom - target);
                    // Width-style rule on the vertical axis: newH is recomputed from the current
                    // newY.
                    if (d < _snapThreshold && d < best) { best = d; newH = target - newY; edgeBottom = target; }
                }
            }

            // Recompute center edges from current (possibly snapped) shape before center checks.
            // Only snap if the center is actually close to a target.
            if (snapLeft && snapRight)
            {
                // Runs only when both opposite edges are active. It shifts the box to center it on
                // a target without changing the width, so it can move edges that were just
                // snapped. The first target in range is used, not the nearest.
                double cx = newX + newW / 2;
                foreach (double target in targetsX)
                {
                    if (Math.Abs(cx - target) < _snapThreshold)
                    {
                        double shift = target - cx;
                        newX = newX + shift;
                        break;
                    }
                }
            }

            if (snapTop && snapBottom)
            {
                // Vertical counterpart of the center shift: newY moves so the middle lands on the
                // first target within range, and the height is kept.
                double cy = newY + newH / 2;
                foreach (double target in targetsY)
                {
                    if (Math.Abs(cy - target) < _snapThreshold)
                    {
                        double shift = target - cy;
                        newY = newY + shift;
                        break;
                    }
                }
            }

            // The returned box may keep any edge that found no target in range exactly as passed
            // in.
            return (newX, newY, newW, newH);
        }
        // --- Grid commands ---
        private async Task ToggleGrid()
        {
            // Flips the grid flag and redraws immediately so the overlay appears or disappears.
            _showGrid = !_showGrid;
            await RenderCanvas();
        }

        private async Task OnGridSizeChanged(ChangeEventArgs e)
        {
            // Input that is not numeric is ignored and the current grid size is kept. Parsed
            // values are clamped to 5..500, so typing 2 gives 5.
            if (int.TryParse(e.Value?.ToString(), out int val))
            {
                _gridSize = Math.Clamp(val, 5, 500);
                await RenderCanvas();
            }
        }

        // Layers panel divider drag
        private async Task OnDividerPointerDown(PointerEventArgs e)
        {
            // Saves the pointer Y and panel height at drag start; OnDividerDrag measures every
            // move against these. JS receives a reference to this component so it can call
            // OnDividerDrag and OnDividerDragEnd.
            _isDividerDragging = true;
            _dividerStartY = e.ClientY;
            _dividerStartHeight = _layersHeight;
            var js = await GetJsModule();
            await js.InvokeVoidAsync("startDividerDrag", _dividerRef, DotNetObjectReference.Create(this));
        }

        [JSInvokable]
        public void OnDividerDrag(double clientY)
        {
            // Ignores callbacks that arrive after the drag has ended.
            if (!_isDividerDragging) return;
            // Moving the pointer up shrinks clientY and enlarges the panel. Example: start Y 400,
            // start height 200, clientY 350 gives 250. The result is clamped to 60..500.
            double delta = _dividerStartY - clientY;
            _layersHeight = Math.Clamp(_dividerStartHeight + delta, 60, 500);
            // The call comes from JS interop, so the re-render goes through InvokeAsync onto the
            // component's dispatcher.
            InvokeAsync(StateHasChanged);
        }

        [JSInvokable]
        public void OnDividerDragEnd()
        {
            // Clears the flag so any late OnDividerDrag calls are ignored, then re-renders through
            // the dispatcher.
            _isDividerDragging = false;
            InvokeAsync(StateHasChanged);
        }

        // New image dialog
        private void OpenNewImageDialog()
        {
            // Each opening resets the dialog to 800x600 with an opaque white background and an
            // empty name.
            _newWidth = 800;
            _newHeight = 600;
            _newImageName = "";
            _newBgColor = "#ffffff";
            _newBgTransparent = false;
            _showNewCanvasDialog = true;
        }

        private async Task ApplyNewCanvas()
        {
            // The dialog closes and the document is marked ready before JS initialization. Banner
            // mode then takes a separate path.
            _showNewCanvasDialog = false;
            _documentReady = true;
            await EnsureJsInitialized();

            if (IsBannerMode)
            {
                await ApplyNewBannerTemplate();
                return;
            }

            // If current image has content, create a new tab instead of replacing
            if ((_doc.Layers.Count > 1 || _doc.Layers.Any(l => l.Objects.Count > 0)) && _tabs.Count >= 1)
            {
                await CreateNewTab();
                return;
            }

            // Canvas size is clamped to 1..8192 on each axis.
            _doc.CanvasWidth = Math.Clamp(_newWidth, 1, 8192);
            _doc.CanvasHeight = Math.Clamp(_newHeight, 1, 8192);
            // The literal "transparent" stands for no background fill.
            _doc.BackgroundColor = _newBgTransparent ? "transparent" : _newBgColor;
            var currentTab = _tabs.FirstOrDefault(t => t.Id == _activeTabId);
            // The active tab is renamed only when a non-blank name was entered, trimmed. The name
            // field is cleared afterwards either way.
            if (currentTab != null && !string.IsNullOrWhiteSpace(_newImageName))
                currentTab.Name = _newImageName.Trim();
            _newImageName = "";

            if (_jsInitialized)
            {
                var js = await GetJsModule();
                // Preset layers have JS-side state keyed by the layer Id in "N" format, which is
                // torn down before the layer list is cleared. This is skipped when JS is not
                // initialized.
                foreach (var layer in _doc.Layers.Where(l => l.IsPreset))
                    await js.InvokeVoidAsync("destroyPresetLayer", layer.Id.ToString("N"));
            }

            // The reset leaves exactly one empty layer, clears the selection and starts a fresh
            // undo stack, so commands recorded against the old canvas can't be replayed on this
            // one.
            _doc.Layers.Clear();
            _doc.Layers.Add(new EditorLayer { Name = "Layer 1" });
            _doc.ActiveLayerIndex = 0;
            _selectedObject = null;
            _undoRedo = new UndoRedoStack();
            _activeTool = EditorTool.Select;

            if (_jsInitialized)
            {
                var js = await GetJsModule();
                // The visible and overlay canvases are resized to the integer canvas size before
                // the redraw.
                await js.InvokeVoidAsync("resize", _canvasRef, _overlayCanvasRef,
                    (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);
                await RenderCanvas();
            }
        }

        // Banner template creation
        private async Task ApplyNewBannerTemplate()
        {
            // With no presets chosen nothing is built. The caller has still closed the dialog and
            // set _documentReady.
            if (_selectedBannerPresets.Count == 0) return;

            var presets = BannerFormatPreset.GetPresets();

            _bannerTemplate = new BannerTemplate();
            // Every banner made below references this single Background asset at ZOrder 0, so they
            // share one background layer.
            var sharedAsset = new SharedAsset { Name = "Background", Layer = new EditorLayer { Name = "Background" } };
            _bannerTemplate.SharedAssets.Add(sharedAsset);

            string bgColor = _newBgTransparent ? "transparent" : _newBgColor;

            foreach (string key in _selectedBannerPresets)
            {
                string name;
                int w, h;
                // Keys have the form "name|width|height", for example "X|300|250". Keys without
                // exactly three parts, or with non-integer sizes, are skipped.
                string[] parts = key.Split('|');
                if (parts.Length != 3) continue;
                name = parts[0];
                if (!int.TryParse(parts[1], out w) || !int.TryParse(parts[2], out h)) continue;
                // The matching built-in preset only supplies the category. An unmatched size falls
                // back to BannerCategory.Custom.
                var preset = presets.FirstOrDefault(p => p.Name == name && p.Width == w && p.Height == h);
                var banner = new BannerFormat
                {
                    Name = name, Width = w, Height = h,
                    Category = preset?.Category ?? BannerCategory.Custom,
                    BackgroundColor = bgColor
                };
                banner.LayerRefs.Add(new BannerLayerRef { SharedAssetId = sharedAsset.Id, ZOrder = 0 });
                _bannerTemplate.Banners.Add(banner);
            }

            // Index 0 is set even when no key was valid. In that case ActiveBanner is null, the
            // check below catches it and the document is not rebuilt.
            _bannerTemplate.ActiveBannerIndex = 0;
            _selectedBannerPresets.Clear();

            var firstBanner = _bannerTemplate.ActiveBanner;
            // The first banner is handed to RebuildBannerDocument to rebuild the editor document
            // for it.
            if (firstBanner != null)
                RebuildBannerDocument(firstBanner);

            _selectedObject = null;
            // A fresh undo stack and the Select tool keep editing from starting with history or a
            // tool left from the previous document.
            _undoRedo = new UndoRedoStack();
            _activeTool = EditorTool.Select;

            if (_jsInitialized)
            {
                var js = await GetJsModule();
                await js.InvokeVoidAsync("resize", _canvasRef, _overlayCanvasRef,
                    (int)_doc.CanvasWidth, (int)_doc.CanvasHeight);
                await RenderCanvas();
            }

            StateHasChanged();
        }

        // Resize dialog with 3x3 grid anchor policy
        private void OpenResizeDialog()
        {
            // The dialog is prefilled with the current size and the center anchor (row 1, column
            // 1).
            _resizeWidth = (int)_doc.CanvasWidth;
            _resizeHeight = (int)_doc.CanvasHeight;
            _resizeAnchorRow = 1;
            _resizeAnchorCol = 1;
            _showResizeDialog = true;
        }

        private static string GetAnchorLabel(int row, int col)
        {
            // Rows and columns run 0..2. Any value other than 0 or 1 reads as Bottom or Right,
            // matching the switch defaults in ApplyResize.
            string r = row == 0 ? "Top" : row == 1 ? "Middle" : "Bottom";
            string c = col == 0 ? "Left" : col == 1 ? "Center" : "Right";
            return $"{r} {c}";
        }

        private async Task ApplyResize()
        {
            _showResizeDialog = false;
            int oldW = (int)_doc.CanvasWidth, oldH = (int)_doc.CanvasHeight;
            // Both requested dimensions are clamped to 1..8192, like a new canvas.
            int newW = Math.Clamp(_resizeWidth, 1, 8192), newH = Math.Clamp(_resizeHeight, 1, 8192);

            // Calculate offset based on anchor position
            double offsetX = _resizeAnchorCol switch { 0 => 0, 2 => newW - oldW, _ => (newW - oldW) / 2.0 };
            // Column 0 keeps content on the left, column 2 keeps it on the right, and anything
            // else centers it. Rows work the same way vertically. Example: 800 to 1000 wide gives
            // offsetX=100 for the center anchor, 200 for the right anchor and 0 for the left.
            // Shrinking gives negative offsets.
            double offsetY = _resizeAnchorRow switch { 0 => 0, 2 => newH - oldH, _ => (newH - oldH) / 2.0 };

            _doc.CanvasWidth = newW;
            _doc.CanvasHeight = newH;

            // Shift all objects based on anchor
            if (Math.Abs(offsetX) > 0.001 || Math.Abs(offsetY) > 0.001)
                ShiftAllObjects(_doc, offsetX, offsetY);

            // Resize JS canvases
            var js = await GetJsModule();
            // The JS canvases must match the new size before masks are shifted and the canvas is
            // redrawn.
            await js.InvokeVoidAsync("resize", _canvasRef, _overlayCanvasRef, newW, newH);

            // Shift and resize masks
            if (Math.Abs(offsetX) > 0.001 || Math.Abs(offsetY) > 0.001)
            {
                // Only layers with a mask and a mask image id are shifted. The offsets are
                // truncated to int, so a centered offset of 100.5 moves the mask 100 while the
                // objects move 100.5.
                foreach (var layer in _doc.Layers.Where(l => l.HasMask && !string.IsNullOrEmpty(l.MaskImageId)))
                    await js.InvokeVoidAsync("shiftMask", layer.MaskImageId,
                        (int)offsetX, (int)offsetY, oldW, oldH, newW, newH);
            }

            await RenderCanvas();
        }

        // Startup dialog file import
        private async Task TriggerImportFile()
        {
            // Opens the file picker by clicking the input element through JS. Does nothing if the
            // input isn't rendered.
            if (_importFileInput?.Element is not null)
            {
                var js = await GetJsModule();
                await js.InvokeVoidAsync("clickElement", _importFileInput.Element);
            }
        }

        private async Task OnStartupImportImage(InputFileChangeEventArgs e)
        {
            var file = e.File;
            // A missing file or a content type that is not "image/" is ignored silently.
            if (file == null || !file.ContentType.StartsWith("image/"))
                return;

            // OpenReadStream throws when the file exceeds MaxImageFileSize. The whole file is
            // buffered in memory before it goes to JS.
            await using var stream = file.OpenReadStream(MaxImageFileSize);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            byte[] bytes = ms.ToArray();

            // The dialog closes and JS initializes only after the file has been read in full.
            _showNewCanvasDialog = false;
            _documentReady = true;
            await EnsureJsInitialized();

            var js = await GetJsModule();
            string imageId = Guid.NewGuid().ToString("N");
            // JS stores the bytes under the new id and returns [width, height]. The canvas takes
            // exactly that size.
            int[] dims = await js.InvokeAsync<int[]>("uploadImage", imageId, bytes);

            // Size canvas to image
            _doc.CanvasWidth = dims[0];
            _doc.CanvasHeight = dims[1];
            await js.InvokeVoidAsync("resize", _canvasRef, _overlayCanvasRef, dims[0], dims[1]);

            // Background image at native size
            var imgObj = new ImageObject
            {
                ImageId = imageId,
                SourceWidth = dims[0], SourceHeight = dims[1],
                Width = dims[0], Height = dims[1],
                ZOrder = 0
            };
            // The image goes into the active layer at native size at the origin, through
            // AddObjectCommand so it can be undone. The layer and the active tab are named after
            // the file.
            var layer = _doc.ActiveLayer;
            layer.Name = string.IsNullOrEmpty(file.Name) ? "Image" : Path.GetFileNameWithoutExtension(file.Name);
            var cmd = new AddObjectCommand(imgObj, layer.Id);
            _undoRedo.Execute(cmd, _doc);
            var tab = _tabs.FirstOrDefault(t => t.Id == _activeTabId);
            if (tab != null) tab.Name = layer.Name;
            await RenderCanvas();
            StateHasChanged();
        }

        private async Task OnStartupLoadIsat(InputFileChangeEventArgs e)
        {
            // Records the loaded file name and a fresh id and clears _hasFileHandle, then buffers
            // up to MaxProjectFileSize and passes the bytes to LoadIsatFromBytes after JS init.
            _loadedFileName = e.File.Name;
            _loadedFileId = Guid.NewGuid().ToString("N");
            _hasFileHandle = false;
            var file = e.File;
            if (file == null) return;
            await using var stream = file.OpenReadStream(MaxProjectFileSize);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            byte[] data = ms.ToArray();

            _showNewCanvasDialog = false;
            _documentReady = true;
            await EnsureJsInitialized();
            await LoadIsatFromBytes(data);
        }

        private async Task OnStartupLoadIsai(InputFileChangeEventArgs e)
        {
            // Same flow as the .isat loader, but the bytes go to LoadIsaiFromBytes.
            _loadedFileName = e.File.Name;
            _loadedFileId = Guid.NewGuid().ToString("N");
            _hasFileHandle = false;
            var file = e.File;
            if (file == null) return;
            await using var stream = file.OpenReadStream(MaxProjectFileSize);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            byte[] data = ms.ToArray();

            _showNewCanvasDialog = false;
            _documentReady = true;
            await EnsureJsInitialized();
            await LoadIsaiFromBytes(data);
        }

        // Import file
        private async Task OnImportFile(InputFileChangeEventArgs e)
        {
            var file = e.File;
            if (file == null || !file.ContentType.StartsWith("image/"))
                return;

            await using var stream = file.OpenReadStream(MaxImageFileSize);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            byte[] bytes = ms.ToArray();

            // Unlike the startup import, this keeps the current canvas size and adds the image on
            // top.
            var jsModule = await GetJsModule();
            string imageId = Guid.NewGuid().ToString("N");
            int[] dims = await jsModule.InvokeAsync<int[]>("uploadImage", imageId, bytes);

            var imgObj = new ImageObject
            {
                ImageId = imageId,
                SourceWidth = dims[0],
                SourceHeight = dims[1],
                Width = dims[0],
                Height = dims[1],
                ZOrder = _doc.ActiveLayer.Objects.Count
            };
            // Images larger than the canvas are scaled down to fit while keeping aspect ratio.
            // Smaller ones keep native size. Example: 1600x900 on 800x600 gives scale min(0.5,
            // 0.667)=0.5, so 800x450 at X=0, Y=75.
            if (imgObj.Width > _doc.CanvasWidth || imgObj.Height > _doc.CanvasHeight)
            {
                double scale = Math.Min(_doc.CanvasWidth / imgObj.Width, _doc.CanvasHeight / imgObj.Height);
                imgObj.Width *= scale;
                imgObj.Height *= scale;
            }
            imgObj.X = (_doc.CanvasWidth - imgObj.Width) / 2;
            imgObj.Y = (_doc.CanvasHeight - imgObj.Height) / 2;

            // Use filename for new layer name
            string fileName = file.Name;
            // A file without a name gives a layer called "Image N", where N is one more than the
            // current layer count.
            string layerName = string.IsNullOrEmpty(fileName)
                ? $"Image {_doc.Layers.Count + 1}"
                : Path.GetFileNameWithoutExtension(fileName);

            // With banner sync editing on, the image becomes a shared banner asset. Otherwise a
            // new layer and the object are added as one composite command, so a single undo
            // removes both.
            if (IsBannerMode && _bannerTemplate?.SyncEditing == true)
            {
                await AddObjectAsBannerSharedAsset(imgObj, layerName);
            }
            else
            {
                var newLayer = new EditorLayer { Name = layerName };
                var addLayerCmd = new AddLayerCommand(newLayer);
                var addObjCmd = new AddObjectCommand(imgObj, newLayer.Id);
                var compositeCmd = new CompositeCommand("Import image", new List<IEditorCommand> { addLayerCmd, addObjCmd });
                _undoRedo.Execute(compositeCmd, _doc);
            }

            // Only the imported object is selected afterwards, whichever path added it.
            _doc.ClearSelection();
            imgObj.IsSelected = true;
            _selectedObject = imgObj;
            await RenderCanvas();
            StateHasChanged();
        }

        // Zoom handling
        private void ZoomIn() => _zoom = Math.Min(_zoom + 0.25, 5.0);
        private void ZoomOut() => _zoom = Math.Max(_zoom - 0.25, 0.1);
        /// <summary>
        /// ZoomFit resets to 100% and clears the pan. It does not measure the viewport.
        /// </summary>
        private void ZoomFit() { _zoom = 1.0; _panX = 0; _panY = 0; }
        private void ToggleFullScreen() => _isFullScreen = !_isFullScreen;

        // Library — object-mode swap vs bulk add
        private void OpenImageLibrary()
        {
            // Swap mode is chosen when the library opens: it is on only if an image object is
            // selected at that moment.
            _libraryForSelectedObject = _selectedObject is ImageObject;
            _showImageLibrary = true;
        }

        private void CloseImageLibrary() => _showImageLibrary = false;

        private async Task OnEditorLibraryImageChosen(ImageLibrarySelection selection)
        {
            _showImageLibrary = false;
            // Nothing happens without a loaded editor module or with an empty selection.
            if (_jsModule is null || selection.SelectedItems.Count == 0)
                return;

            // The library's JS module is imported on each call and disposed in finally, even if a
            // fetch or upload throws.
            var ilModule = await JSRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexImageLibrary.js");
            try
            {
                // Swap mode: replace selected image object's source image instead of adding new objects
                if (_libraryForSelectedObject && _selectedObject is ImageObject imgObj)
                {
                    // Swap mode uses only the first chosen item. The object keeps its X, Y, Width
                    // and Height, so the new image is drawn into the old box. No undo command is
                    // recorded.
                    var item = selection.SelectedItems[0];
                    byte[] imgBytes = await ilModule.InvokeAsync<byte[]>("fetchImageAsBytes", item.Url);
                    string newImageId = Guid.NewGuid().ToString("N");
                    int[] dims = await _jsModule.InvokeAsync<int[]>("uploadImage", newImageId, imgBytes);
                    imgObj.ImageId = newImageId;
                    if (dims is not null && dims.Length >= 2) { imgObj.SourceWidth = dims[0]; imgObj.SourceHeight = dims[1]; }
                    await RenderCanvas();
                    StateHasChanged();
                    return;
                }

                // Bulk add mode: add each item as an ImageObject
                foreach (var item in selection.SelectedItems)
                {
                    byte[] imgBytes = await ilModule.InvokeAsync<byte[]>("fetchImageAsBytes", item.Url);
                    string imageId = Guid.NewGuid().ToString("N");
                    int[] dims = await _jsModule.InvokeAsync<int[]>("uploadImage", imageId, imgBytes);

                    // When JS returns no usable dimensions, 400x300 is assumed.
                    int width = dims is not null && dims.Length >= 2 ? dims[0] : 400;
                    int height = dims is not null && dims.Length >= 2 ? dims[1] : 300;

                    // Images are fitted to 80% of the canvas and never enlarged. Example:
                    // 2000x1000 on 800x600 gives min(1, 0.32, 0.48)=0.32, so 640x320 centered at
                    // (80, 140).
                    double scale = Math.Min(1.0, Math.Min(_doc.CanvasWidth * 0.8 / width, _doc.CanvasHeight * 0.8 / height));
                    double drawWidth = width * scale;
                    double drawHeight = height * scale;

                    var newImgObj = new ImageObject
                    {
                        ImageId = imageId,
                        SourceWidth = width,
                        SourceHeight = height,
                        X = (_doc.CanvasWidth - drawWidth) / 2,
                        Y = (_doc.CanvasHeight - drawHeight) / 2,
                        Width = drawWidth,
                        Height = drawHeight
                    };

                    // The object is added directly, and Push then records the command without
                    // running it again. The add must come first or the object would be missing.
                    _doc.ActiveLayer.Objects.Add(newImgObj);
                    _undoRedo.Push(new AddObjectCommand(newImgObj, _doc.ActiveLayer.Id));
                }

                await RenderCanvas();
                StateHasChanged();
            }
            finally
            {
                await ilModule.DisposeAsync();
            }
        }

        // Layer management through command system
        private async Task AddNewLayer()
        {
            // The name counts existing layers, so after deletions it can repeat an existing name.
            var layer = new EditorLayer { Name = $"Layer {_doc.Layers.Count + 1}" };
            var cmd = new AddLayerCommand(layer);
            _undoRedo.Execute(cmd, _doc);
            await RenderCanvas();
        }

        private async Task OnLayerClick(int index, MouseEventArgs e)
        {
            // Clear hide/lock when switching to a different layer
            if (_hideExtras && index != _doc.ActiveLayerIndex)
                ClearHideExtrasIfNeeded(null);

            // Shift-click selects every layer index between the active layer and the clicked one.
            // The active layer itself does not change.
            if (e.ShiftKey && _selectedLayerIndices.Count > 0)
            {
                // Range select
                int anchor = _doc.ActiveLayerIndex;
                int start = Math.Min(anchor, index), end = Math.Max(anchor, index);
                _selectedLayerIndices.Clear();
                for (int i = start; i <= end; i++) _selectedLayerIndices.Add(i);
            }
            else if (e.CtrlKey && !_doc.Layers[index].IsPreset)
            {
                // Single select — clear others, select this one
                _doc.ActiveLayerIndex = index;
                // Ctrl-click makes this the only selected layer and selects all of its objects,
                // with the last one as the primary selection. Preset layers fall through to a
                // normal click.
                _selectedLayerIndices.Clear();
                _selectedLayerIndices.Add(index);
                _doc.ClearSelection();
                foreach (var obj in _doc.ActiveLayer.Objects) obj.IsSelected = true;
                _selectedObject = _doc.ActiveLayer.Objects.LastOrDefault();
            }
            else
            {
                // Normal click — select only this layer
                _doc.ActiveLayerIndex = index;
                _selectedLayerIndices.Clear();
                _selectedLayerIndices.Add(index);
                // A normal click changes only the active layer and the layer selection. Object
                // selection is cleared only for preset layers.
                if (_doc.ActiveLayer.IsPreset)
                    _selectedObject = null; // auto-background has no selectable objects
            }
            await RenderCanvas();
        }

        private void SelectLayer(int index)
        {
            // Unlike OnLayerClick, this leaves the multi-layer selection alone and does not
            // redraw.
            _doc.ActiveLayerIndex = index;
            if (_doc.ActiveLayer.IsPreset)
                _selectedObject = null; // auto-background has no selectable objects
        }

        private async Task RemoveActiveLayer()
        {
            // The last remaining layer can't be removed.
            if (_doc.Layers.Count <= 1)
                return;

            var cmd = new RemoveLayerCommand(_doc.ActiveLayer.Id);
            _undoRedo.Execute(cmd, _doc);
            await RenderCanvas();
        }

        private async Task MoveLayerUp()
        {
            // Up means a higher index. The top layer can't move further, and preset layers are
            // re-synced after the redraw.
            if (_doc.ActiveLayerIndex >= _doc.Layers.Count - 1)
                return;

            var cmd = new ReorderLayerCommand(_doc.ActiveLayerIndex, _doc.ActiveLayerIndex + 1);
            _undoRedo.Execute(cmd, _doc);
            await RenderCanvas();
            await ReSyncAllPresetLayers();
        }

        private async Task MoveLayerDown()
        {
            // The bottom layer (index 0) can't move down. Otherwise it swaps downward through an
            // undoable command, followed by the same redraw and preset re-sync.
            if (_doc.ActiveLayerIndex <= 0)
                return;

            var cmd = new ReorderLayerCommand(_doc.ActiveLayerIndex, _doc.ActiveLayerIndex - 1);
            _undoRedo.Execute(cmd, _doc);
            await RenderCanvas();
            await ReSyncAllPresetLayers();
        }
    }
}
