/*
 * Holds one banner's producer state: its format, a selection flag that starts on, the resolved
 * document, an optional thumbnail, ad copy by field name and an optional social spec.
 */
using System.Collections.Generic;

namespace Rennedex.PowerTools.Components.Tools
{
    internal class ProducerBannerState
    {
        public BannerFormat Banner { get; set; } = new();
        public bool IsSelected { get; set; } = true;
        public EditorDocument ResolvedDocument { get; set; } = new();
        public string? ThumbnailDataUrl { get; set; }
        public Dictionary<string, string> AdCopy { get; set; } = new();
        public BannerSocialSpec? SocialSpec { get; set; }
    }
}
