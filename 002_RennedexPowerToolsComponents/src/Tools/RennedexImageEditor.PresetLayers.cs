/*
 * Partial of the image editor that keeps preset layers (background, water ripple, sea water, rain)
 * in step between the document model and a JavaScript module. Each layer's PresetOptions
 * dictionary is read through typed getters with defaults and turned into one options object by
 * BuildPresetJsOptions, which every sync path pushes to JS by layer id. Slider edits come in
 * pairs: a snapshot or preview step changes the layer and JS live, and a commit step records one
 * undoable command. Visibility toggles destroy and recreate the JS instance. DisposeAsync tears
 * down the JS side with every call guarded separately.
 */
using Rennedex.PowerTools.Ai.Abstractions;
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Rennedex.PowerTools.Components.Tools
{
    public partial class RennedexImageEditor : RennedexResponsiveComponentBase, IAsyncDisposable
    {
        [Inject] private IServiceProvider AiServices { get; set; } = default!;
        /// <summary>
        /// Used by IsDemoHost to read the app's base URI.
        /// </summary>
        [Inject] private NavigationManager NavigationManager { get; set; } = default!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

        // -- Preset option helpers -------------------------
        private object BuildPresetJsOptions(EditorLayer layer)
        {
            // Background layers are checked before PresetType, so a background layer always gets
            // this shape whatever its preset type.
            if (layer.IsBackground)
            {
                // The count is stored as a double and truncated by the cast, so 3.7 gives 3; a
                // missing key gives 3.
                var colorCount = (int)GetPresetOptionNum(layer, "colorCount", 3);
                var colors = new List<string>();
                // Reads color1 through colorN; a missing entry falls back to the default at the
                // same index, clamped so the last default repeats if N is longer than the default
                // list.
                for (int i = 1; i <= colorCount; i++)
                    colors.Add(GetPresetOption(layer, $"color{i}", _defaultBgColors[Math.Min(i - 1, _defaultBgColors.Length - 1)]));
                return new
                {
                    style = GetPresetOption(layer, "style", "waves"),
                    animating = layer.IsAnimating,
                    speed = GetPresetOptionNum(layer, "speed", 1.0),
                    scale = GetPresetOptionNum(layer, "scale", 1.0),
                    intensity = GetPresetOptionNum(layer, "intensity", 1.0),
                    seed = (int)GetPresetOptionNum(layer, "seed", 0),
                    backgroundColor = GetPresetOption(layer, "backgroundColor", "#1a1a2e"),
                    colors,
                    followMouse = "self",
                };
            }

            // Each effect type reads only its own keys with its own defaults; any other type sends
            // an empty object.
            return layer.PresetType switch
            {
                PresetLayerType.WaterRipple => new
                {
                    speed = GetPresetOptionNum(layer, "speed", 2.0),
                    spread = GetPresetOptionNum(layer, "spread", 300),
                    color = GetPresetOption(layer, "color", "rgba(74, 144, 217, 0.3)"),
                    followMouse = true,
                },
                PresetLayerType.SeaWater => new
                {
                    speed = GetPresetOptionNum(layer, "speed", 2.0),
                    spread = GetPresetOptionNum(layer, "spread", 300),
                    waterLine = GetPresetOptionNum(layer, "waterLine", 33),
                    color = GetPresetOption(layer, "color", "rgba(26, 107, 138, 0.3)"),
                },
                PresetLayerType.Rain => new
                {
                    speed = GetPresetOptionNum(layer, "speed", 3.0),
                    spread = GetPresetOptionNum(layer, "spread", 200),
                    rainAngle = GetPresetOptionNum(layer, "rainAngle", 0),
                    color = GetPresetOption(layer, "color", "rgba(200, 210, 220, 0.6)"),
                },
                _ => new { }
            };
        }

        /// <summary>
        /// Pushes the layer's full state to an existing JS instance in a fixed order: visibility,
        /// opacity, options, then play, freeze or a single time frame.
        /// </summary>
        private async Task SyncPresetLayerToJs(EditorLayer layer)
        {
            var js = await GetJsModule();
            // The "N" format gives 32 hex digits with no hyphens; every JS call in this file uses
            // this form as the layer key.
            var layerId = layer.Id.ToString("N");

            // Apply the layer's visibility and opacity
            await js.InvokeVoidAsync("setPresetLayerVisibility", layerId, layer.IsVisible);
            await js.InvokeVoidAsync("setPresetLayerOpacity", layerId, layer.Opacity);

            // Only push options to already-created instances — never re-init idle
            // animation effects, since that would start their rAF loops with
            // hardcoded defaults, causing jarring visual jumps at save/load.
            // ReInitPresetIfNeeded (called from TogglePresetLayerVisibility) handles
            // the special case where a layer was hidden and then shown again.
            var opts = BuildPresetJsOptions(layer);
            await js.InvokeVoidAsync("updatePresetLayer", layerId, opts);

            if (layer.IsAnimationEffect)
            {
                if (layer.IsAnimating)
                {
                    // A speed saved during a slider preview takes priority over the stored "speed"
                    // option. The option value is still computed as the fallback argument.
                    var speed = _presetSavedSpeeds.GetValueOrDefault(layer.Id, GetPresetOptionNum(layer, "speed", 1.0));
                    await js.InvokeVoidAsync("playPresetLayer", layerId, speed);
                }
                else
                {
                    await js.InvokeVoidAsync("freezePresetLayer", layerId);
                }
            }
            else if (layer.IsTimeBased)
            {
                // Only force the one-shot frame for time-based types — animation
                // effects already have their canvas from the updatePresetLayer call.
                await js.InvokeVoidAsync("setPresetLayerTime", layerId, layer.PresetTime);
            }
        }

        /// <summary>
        /// Syncs preset layers one after another in document order, awaiting each before the next.
        /// </summary>
        private async Task SyncAllPresetLayersToJs()
        {
            foreach (var layer in _doc.Layers.Where(l => l.IsPreset))
                await SyncPresetLayerToJs(layer);
        }

        /// <summary>
        /// A present key holding null also yields the default; any other value is turned into a
        /// string, so a stored double 2 returns "2".
        /// </summary>
        private string GetPresetOption(EditorLayer layer, string key, string defaultValue)
        {
            if (layer.PresetOptions.TryGetValue(key, out var val))
                return val?.ToString() ?? defaultValue;
            return defaultValue;
        }

        /// <summary>
        /// Accepts doubles, ints, floats and invariant-culture numeric strings, so "2.5" parses but
        /// "2,5" does not. Any other stored type, such as a boxed long, returns the default.
        /// </summary>
        private double GetPresetOptionNum(EditorLayer layer, string key, double defaultValue)
        {
            if (!layer.PresetOptions.TryGetValue(key, out var val)) return defaultValue;
            return val switch
            {
                double d => d,
                int i => i,
                float f => f,
                string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) => p,
                _ => defaultValue,
            };
        }

        /// <summary>Parse a CSS color string to #RRGGBB hex.</summary>
        private static string CssColorToHex(string color)
        {
            // "#aabbccdd" is cut to "#aabbcc", dropping alpha; the three-digit form "#abc" is
            // doubled to "#aabbcc".
            if (color.StartsWith('#') && color.Length >= 7)
                return color.Substring(0, 7);
            if (color.StartsWith('#') && color.Length == 4)
                return $"#{color[1]}{color[1]}{color[2]}{color[2]}{color[3]}{color[3]}";
            // rgb(r,g,b) or rgba(r,g,b,a)
            var parts = color.Replace("rgba(", "").Replace("rgb(", "").Replace(")", "").Trim().Split(',');
            // After the prefix and ")" are stripped, "rgba(74, 144, 217, 0.3)" splits to four
            // parts and gives "#4A90D9"; a fourth alpha part is ignored.
            if (parts.Length >= 3 && int.TryParse(parts[0].Trim(), out var r)
                && int.TryParse(parts[1].Trim(), out var g) && int.TryParse(parts[2].Trim(), out var b))
                return $"#{r:X2}{g:X2}{b:X2}";
            // Any input that matches none of the forms, such as a named color, falls back to this
            // grey.
            return "#888888";
        }

        /// <summary>
        /// Adds a background gradient color, up to five. The change is recorded as one undo step
        /// and then pushed to JS.
        /// </summary>
        private async Task AddBgColor(EditorLayer layer)
        {
            var colorCount = (int)GetPresetOptionNum(layer, "colorCount", 3);
            if (colorCount >= 5) return;

            // Copy the options before mutating so the undo command has an independent "before"
            // state.
            var before = new Dictionary<string, object?>(layer.PresetOptions);
            colorCount++;
            // Stored as a double so GetPresetOptionNum reads it back through its double branch.
            layer.PresetOptions["colorCount"] = (double)colorCount;
            // Example: going from 3 to 4 colors sets color4 to the default at index 3, or the last
            // default if the list is shorter.
            layer.PresetOptions[$"color{colorCount}"] = _defaultBgColors[Math.Min(colorCount - 1, _defaultBgColors.Length - 1)];

            // The "after" dictionary is also a copy, so later edits to the live options do not
            // change this command.
            var cmd = new PresetOptionCommand(layer.Id, $"Add {layer.Name} color",
                before, new Dictionary<string, object?>(layer.PresetOptions));
            _undoRedo.Execute(cmd, _doc);

            var js = await GetJsModule();
            await js.InvokeVoidAsync("updatePresetLayer", layer.Id.ToString("N"), BuildPresetJsOptions(layer));
            // Time-based layers need an explicit frame at their current time so the new color
            // appears at once.
            if (layer.IsTimeBased)
                await js.InvokeVoidAsync("setPresetLayerTime", layer.Id.ToString("N"), layer.PresetTime);
        }

        /// <summary>
        /// Removes a background color down to a minimum of one, as a single undo step.
        /// </summary>
        private async Task RemoveBgColor(EditorLayer layer)
        {
            var colorCount = (int)GetPresetOptionNum(layer, "colorCount", 3);
            if (colorCount <= 1) return;

            var before = new Dictionary<string, object?>(layer.PresetOptions);
            // Only the highest-numbered key is removed, so the remaining keys stay contiguous from
            // color1. Going from 3 to 2 deletes color3.
            layer.PresetOptions.Remove($"color{colorCount}");
            colorCount--;
            layer.PresetOptions["colorCount"] = (double)colorCount;

            var cmd = new PresetOptionCommand(layer.Id, $"Remove {layer.Name} color",
                before, new Dictionary<string, object?>(layer.PresetOptions));
            _undoRedo.Execute(cmd, _doc);

            var js = await GetJsModule();
            await js.InvokeVoidAsync("updatePresetLayer", layer.Id.ToString("N"), BuildPresetJsOptions(layer));
            if (layer.IsTimeBased)
                await js.InvokeVoidAsync("setPresetLayerTime", layer.Id.ToString("N"), layer.PresetTime);
        }

        /// <summary>
        /// Sets one numeric option immediately with its own undo command, without the
        /// snapshot/commit pairing used by sliders.
        /// </summary>
        private async Task SetPresetOptionDirect(EditorLayer layer, string key, double value)
        {
            var before = new Dictionary<string, object?>(layer.PresetOptions);
            layer.PresetOptions[key] = value;
            var cmd = new PresetOptionCommand(layer.Id, $"Change {layer.Name} {key}",
                before, new Dictionary<string, object?>(layer.PresetOptions));
            _undoRedo.Execute(cmd, _doc);

            var js = await GetJsModule();
            await js.InvokeVoidAsync("updatePresetLayer", layer.Id.ToString("N"), BuildPresetJsOptions(layer));
            if (layer.IsTimeBased)
                await js.InvokeVoidAsync("setPresetLayerTime", layer.Id.ToString("N"), layer.PresetTime);
        }

        /// <summary>
        /// Taken at the start of a slider drag; CommitPresetOptionNum uses it as the undo "before"
        /// state and then clears it.
        /// </summary>
        private void SnapshotPresetOptions(EditorLayer layer) => _presetOptionsBefore = new Dictionary<string, object?>(layer.PresetOptions);

        /// <summary>
        /// Stores the opacity before a drag for use by CommitPresetLayerOpacity.
        /// </summary>
        private void SnapshotPresetOpacity(EditorLayer layer) => _presetOpacityBefore = layer.Opacity;

        /// <summary>
        /// A null value exits before any change, so no undo entry or JS update happens.
        /// </summary>
        private async Task SetPresetOption(EditorLayer layer, string key, string value)
        {
            if (value == null)
                return;
            var before = new Dictionary<string, object?>(layer.PresetOptions);
            layer.PresetOptions[key] = value;
            var cmd = new PresetOptionCommand(layer.Id, $"Change {layer.Name} {key}",
                before, layer.PresetOptions);
            _undoRedo.Execute(cmd, _doc);

            var js = await GetJsModule();
            await js.InvokeVoidAsync("updatePresetLayer", layer.Id.ToString("N"), BuildPresetJsOptions(layer));
            if (layer.IsTimeBased)
                await js.InvokeVoidAsync("setPresetLayerTime", layer.Id.ToString("N"), layer.PresetTime);
        }

        /// <summary>
        /// Live slider preview: changes the option and the JS instance but records no undo step. An
        /// unparsable value is ignored.
        /// </summary>
        private async Task PreviewPresetOptionNum(EditorLayer layer, string key, ChangeEventArgs e)
        {
            if (!double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return;
            layer.PresetOptions[key] = value;
            // Every preview stores a saved speed for the layer. Keys other than "speed" keep the
            // existing saved speed, or the stored "speed" option (default 1.0) if none was saved,
            // and that value takes priority over the "speed" option when play is resumed.
            _presetSavedSpeeds[layer.Id] = key == "speed" ? value : _presetSavedSpeeds.GetValueOrDefault(layer.Id, GetPresetOptionNum(layer, "speed", 1.0));
            // Push the updated options to the running animation — no pause/resume,
            // no freeze/restart.  updatePresetLayer merges options into the live
            // effect instance without resetting its rAF loop.
            var js = await GetJsModule();
            await js.InvokeVoidAsync("updatePresetLayer", layer.Id.ToString("N"), BuildPresetJsOptions(layer));
            if (layer.IsTimeBased)
                await js.InvokeVoidAsync("setPresetLayerTime", layer.Id.ToString("N"), layer.PresetTime);
        }

        /// <summary>
        /// Records the whole drag as one undo step, from the snapshot to the final value. Without a
        /// prior snapshot the method returns without applying the value.
        /// </summary>
        private void CommitPresetOptionNum(EditorLayer layer, string key, ChangeEventArgs e)
        {
            if (_presetOptionsBefore is null) return;
            if (!double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return;
            layer.PresetOptions[key] = value;
            var cmd = new PresetOptionCommand(layer.Id, $"Change {layer.Name} {key}",
                _presetOptionsBefore, new Dictionary<string, object?>(layer.PresetOptions));
            _undoRedo.Execute(cmd, _doc);
            // Clearing the snapshot means a second commit with no new snapshot is ignored.
            _presetOptionsBefore = null;
        }

        /// <summary>
        /// Live opacity preview, clamped so 1.4 becomes 1 and -0.2 becomes 0, with no undo entry.
        /// </summary>
        private async Task PreviewPresetLayerOpacity(EditorLayer layer, ChangeEventArgs e)
        {
            if (!double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return;
            layer.Opacity = Math.Clamp(v, 0, 1);
            var js = await GetJsModule();
            await js.InvokeVoidAsync("setPresetLayerOpacity", layer.Id.ToString("N"), layer.Opacity);
        }

        /// <summary>
        /// Commits the drag as one undoable opacity change from the value stored by
        /// SnapshotPresetOpacity. No JS call is needed here because the preview already applied the
        /// value.
        /// </summary>
        private void CommitPresetLayerOpacity(EditorLayer layer, ChangeEventArgs e)
        {
            if (!double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return;
            var newVal = Math.Clamp(v, 0, 1);
            layer.Opacity = newVal;
            var cmd = new PresetPropertyCommand(layer.Id, $"Change {layer.Name} opacity",
                "Opacity", _presetOpacityBefore, newVal,
                (l, val) => l.Opacity = (double)val!);
            _undoRedo.Execute(cmd, _doc);
        }

        // -- Time-based preset scrubbing ---------------------
        private void SnapshotPresetTime(EditorLayer layer) => _presetTimeBefore = layer.PresetTime;

        /// <summary>
        /// Scrubbing renders the chosen time in JS without recording undo; the value is not clamped
        /// here.
        /// </summary>
        private async Task PreviewPresetTime(EditorLayer layer, ChangeEventArgs e)
        {
            if (!double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return;
            layer.PresetTime = v;
            var js = await GetJsModule();
            await js.InvokeVoidAsync("setPresetLayerTime", layer.Id.ToString("N"), v);
        }

        /// <summary>
        /// The label rounds to one decimal, so a time of 12.34 reads "Scrub … to 12.3s".
        /// </summary>
        private void CommitPresetTime(EditorLayer layer, ChangeEventArgs e)
        {
            if (!double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return;
            layer.PresetTime = v;
            var cmd = new PresetPropertyCommand(layer.Id, $"Scrub {layer.Name} to {v:F1}s",
                "PresetTime", _presetTimeBefore, v,
                (l, val) => l.PresetTime = (double)val!);
            _undoRedo.Execute(cmd, _doc);
        }

        /// <summary>
        /// Setting _editingTimeLayerId marks this layer as being in manual time entry, and the
        /// current time is saved as the undo "before" value.
        /// </summary>
        private async Task StartTimeEdit(EditorLayer layer)
        {
            _editingTimeLayerId = layer.Id;
            _presetTimeBefore = layer.PresetTime;
            // Yields so the component can render before focus is requested; a failed focus is
            // swallowed so entry mode stays active.
            await Task.Yield();
            await InvokeAsync(async () =>
            {
                try { await _timeManualInput.FocusAsync(); } catch { }
            });
        }

        /// <summary>
        /// Commas are turned into dots first, so "2,5" parses as 2.5. Input that still fails to
        /// parse leaves edit mode without any change.
        /// </summary>
        private async Task CommitManualTime(EditorLayer layer, ChangeEventArgs e)
        {
            if (!double.TryParse(e.Value?.ToString()?.Replace(',', '.') ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            {
                _editingTimeLayerId = null;
                return;
            }
            // Clamped to the range 0 to 60, so 75 becomes 60.
            v = Math.Clamp(v, 0, 60);
            layer.PresetTime = v;
            var cmd = new PresetPropertyCommand(layer.Id, $"Set {layer.Name} to {v:F1}s",
                "PresetTime", _presetTimeBefore, v,
                (l, val) => l.PresetTime = (double)val!);
            _undoRedo.Execute(cmd, _doc);
            _editingTimeLayerId = null;
            var js = await GetJsModule();
            // JS is updated only after the undo command is recorded and edit mode has ended.
            await js.InvokeVoidAsync("setPresetLayerTime", layer.Id.ToString("N"), v);
        }

        // -- Animate toggle (panel button) ------------------
        private async Task TogglePresetAnimation(EditorLayer layer)
        {
            // Pausing is labelled "Capture" and resuming "Resume"; the undo command records only
            // the IsAnimating flip.
            var wasCaptured = layer.IsAnimating;
            layer.IsAnimating = !layer.IsAnimating;

            var cmd = new PresetPropertyCommand(layer.Id,
                (layer.IsAnimating ? "Resume" : "Capture") + " " + layer.Name,
                "IsAnimating", wasCaptured, layer.IsAnimating,
                (l, val) => l.IsAnimating = (bool)val!);
            _undoRedo.Execute(cmd, _doc);

            // When pausing, read the actual canvas-derived time so the scrub slider is accurate
            if (layer.IsTimeBased && !layer.IsAnimating)
            {
                var js = await GetJsModule();
                // The time read back from JS replaces PresetTime after the command is recorded, so
                // this read time is not part of the undo step.
                var autoTime = await js.InvokeAsync<double>("getPresetAutoPlayTime", layer.Id.ToString("N"));
                layer.PresetTime = autoTime;
            }

            // A full sync then freezes or plays the instance to match the new flag.
            await SyncPresetLayerToJs(layer);
        }


        // -- Visibility (drives preset instance lifecycle) --
        private async Task TogglePresetLayerVisibility(EditorLayer layer)
        {
            // The visibility flip is recorded for undo before any JS work.
            var wasVisible = layer.IsVisible;
            layer.IsVisible = !layer.IsVisible;
            var cmd = new PresetPropertyCommand(layer.Id,
                (layer.IsVisible ? "Show" : "Hide") + " " + layer.Name,
                "IsVisible", wasVisible, layer.IsVisible,
                (l, val) => l.IsVisible = (bool)val!);
            _undoRedo.Execute(cmd, _doc);

            var js = await GetJsModule();
            var layerId = layer.Id.ToString("N");
            // Always toggle canvas visibility — hides the instance without destroying it.
            await js.InvokeVoidAsync("setPresetLayerVisibility", layerId, layer.IsVisible);
            // When becoming visible, re-init the JS instance.
            if (layer.IsVisible)
                await ReInitPresetIfNeeded(layer);

            // Re-composite and re-render the live canvas
            await RenderCanvas(false);
        }

        // Re-init a JS preset instance from scratch for the layer's preset element.
        private async Task ReInitPresetIfNeeded(EditorLayer layer)
        {
            // This always destroys and recreates the instance, whatever its current state, then
            // restores play, freeze or time.
            var js = await GetJsModule();
            var layerId = layer.Id.ToString("N");
            var elementId = GetPresetElementId(layer);

            // Destroy first to clear any stale instance
            await js.InvokeVoidAsync("destroyPresetLayer", layerId);

            // Yields between destroy and init so the JS teardown settles before a new instance is
            // created on the same element.
            await Task.Yield();

            var opts = BuildPresetJsOptions(layer);
            await js.InvokeVoidAsync("initPresetLayer",
                layerId, layer.PresetType.ToString(), elementId, opts);
            if (layer.IsAnimationEffect)
            {
                if (layer.IsAnimating)
                {
                    var speed = _presetSavedSpeeds.GetValueOrDefault(layer.Id, GetPresetOptionNum(layer, "speed", 1.0));
                    await js.InvokeVoidAsync("playPresetLayer", layerId, speed);
                }
                else
                {
                    // For a paused time-based effect, the time is set before freezing so the
                    // frozen frame shows PresetTime.
                    if (layer.IsTimeBased)
                        await js.InvokeVoidAsync("setPresetLayerTime", layerId, layer.PresetTime);
                    await js.InvokeVoidAsync("freezePresetLayer", layerId);
                }
            }
            else if (layer.IsTimeBased)
            {
                await js.InvokeVoidAsync("setPresetLayerTime", layerId, layer.PresetTime);
            }
        }

        // Re-init every visible preset layer.
        private async Task ReSyncAllPresetLayers()
        {
            // Hidden preset layers are skipped, so no JS instance is recreated for them until they
            // are shown.
            foreach (var layer in _doc.Layers.Where(l => l.IsPreset && l.IsVisible))
                await ReInitPresetIfNeeded(layer);
        }

        // -- Cleanup ----------------------------------------
        private bool IsDemoHost()
        {
            // Compares the lower-cased host of the base URI by substring, so subdomains also
            // match; an unparsable URI returns false.
            try
            {
                var host = new Uri(NavigationManager.BaseUri).Host.ToLowerInvariant();
                return host.Contains("demo.sample-host.example") ||
                       host.Contains("product-site.example");
            }
            catch
            {
                return false;
            }
        }

        [Inject] private IAiAvailability AiAvailability { get; set; } = default!;

        /// <summary>
        /// Teardown is ordered: unsubscribe, close the font picker, dispose the preset layers and
        /// canvas, remove the image, then release the module and .NET references.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            // Unsubscribing keeps the app state from calling back into this disposed component.
            if (RennedexAppState is not null)
                RennedexAppState.CultureChanged -= OnCultureChanged;

            if (_jsModule is not null)
            {
                // Each JS call has its own catch so one failure, such as a disconnected circuit,
                // does not skip the later cleanup steps.
                try { await _jsModule.InvokeVoidAsync("hideFontPicker"); } catch { /* ignore */ }
            }
            // The picker is hidden first and its .NET reference disposed after, so JS stops using
            // the reference before it is released.
            _fontPickerDotNetRef?.Dispose();

            if (_jsModule is not null)
            {
                // Preset layers are disposed before the canvas.
                try { await _jsModule.InvokeVoidAsync("disposeAllPresetLayers"); } catch { /* ignore */ }
                try { await _jsModule.InvokeVoidAsync("dispose", _canvasRef); } catch { /* ignore */ }

                // Only an image that was actually registered is removed.
                if (!string.IsNullOrEmpty(_imageId))
                {
                    try { await _jsModule.InvokeVoidAsync("removeImage", _imageId); } catch { /* ignore */ }
                }

                // The module itself is disposed last, after all calls through it.
                try { await _jsModule.DisposeAsync(); } catch { /* ignore */ }
            }
            _dotNetRef?.Dispose();
            // Set to null after disposal so a repeated DisposeAsync does not dispose it again.
            _dotNetRef = null;
            // Cancelled before disposal so any pending banner auto-save sees the cancellation.
            _bannerAutoSaveCts?.Cancel();
            _bannerAutoSaveCts?.Dispose();
        }
    }
}
