/*
 * Reverses the latest AI edit by popping one saved batch of JSON snapshots and writing the stored
 * text and image values back into each banner's resolved document. Each snapshot is keyed by
 * banner index. Objects are matched to saved entries by their formatted Id, so objects with no
 * entry keep their current values. The active banner is then re-rendered, then every thumbnail,
 * then the component refreshes.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Rennedex.Licensing;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools
{
    public partial class RennedexBannerProducer : RennedexResponsiveComponentBase, IAsyncDisposable
    {
        #region Parameters and Enums

        public enum AiBannerScope
        {
            ActiveBanner,
            AllSelected
        }

        public enum AiBannerTarget
        {
            Text,
            Image,
            Both
        }

        #endregion

        private async Task UndoAiChanges()
        {
            // An empty stack means there is nothing to undo, so the method returns without
            // re-rendering.
            if (_aiUndoStack.Count == 0) return;

            var savedSnapshots = _aiUndoStack.Pop();

            foreach (var (index, json) in savedSnapshots)
            {
                // A snapshot whose index no longer fits _bannerStates is skipped instead of
                // failing the whole undo. For example, index 3 is skipped when only 2 banners
                // remain.
                if (index < 0 || index >= _bannerStates.Count) continue;

                using var doc = JsonDocument.Parse(json);

                var textValues = new Dictionary<string, string>();
                // GetProperty throws if "texts" or "images" is missing, so every snapshot must
                // hold both arrays, even when they are empty.
                foreach (var entry in doc.RootElement.GetProperty("texts").EnumerateArray())
                {
                    // A null id becomes the empty key, and a repeated id keeps the last entry's
                    // value.
                    textValues[entry.GetProperty("id").GetString() ?? ""] =
                        entry.GetProperty("text").GetString() ?? "";
                }

                var imageValues = new Dictionary<string, (string, int, int)>();
                foreach (var entry in doc.RootElement.GetProperty("images").EnumerateArray())
                {
                    imageValues[entry.GetProperty("id").GetString() ?? ""] = (
                        entry.GetProperty("imageId").GetString() ?? "",
                        entry.GetProperty("srcW").GetInt32(),
                        entry.GetProperty("srcH").GetInt32()
                    );
                }

                var document = _bannerStates[index].ResolvedDocument;

                foreach (var text in document.Layers.SelectMany(l => l.Objects).OfType<TextObject>())
                {
                    // Saved ids must use the same "N" format as Id.ToString("N"), or no object
                    // will match.
                    if (textValues.TryGetValue(text.Id.ToString("N"), out var savedText))
                        text.Text = savedText;
                }

                foreach (var image in document.Layers.SelectMany(l => l.Objects).OfType<ImageObject>())
                {
                    if (imageValues.TryGetValue(image.Id.ToString("N"), out var imgState))
                    {
                        image.ImageId = imgState.Item1;
                        image.SourceWidth = imgState.Item2;
                        image.SourceHeight = imgState.Item3;
                    }
                }
            }

            await RenderActiveBanner();
            await GenerateAllThumbnails();
            StateHasChanged();
        }
    }
}
