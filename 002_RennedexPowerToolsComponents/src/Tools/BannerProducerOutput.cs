/*
 * Plain data holders that carry rendered banners out of the producer and describe image requests;
 * a rendered banner holds its size, two byte payloads, a social provider and ad copy keyed by
 * field name.
 */
using System.Collections.Generic;

namespace Rennedex.PowerTools.Components.Tools
{
    public class BannerProducerBannerOutput
    {
        public string BannerId { get; set; } = "";
        public string BannerName { get; set; } = "";
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// Both byte arrays start empty rather than null, so readers can check Length without a
        /// null test.
        /// </summary>
        public byte[] IsaiBytes { get; set; } = System.Array.Empty<byte>();
        public byte[] PngBytes { get; set; } = System.Array.Empty<byte>();
        public BannerSocialProvider SocialProvider { get; set; }
        public Dictionary<string, string> AdCopy { get; set; } = new();
    }

    public class BannerProducerOrderResult
    {
        public List<BannerProducerBannerOutput> Banners { get; set; } = new();
    }

    public class BannerProducerExportResult
    {
        public List<BannerProducerBannerOutput> Banners { get; set; } = new();
    }

    public class BannerProducerImageRequest
    {
        /// <summary>
        /// Each new request gets its own id, formatted with "N" as 32 hex digits without hyphens.
        /// </summary>
        public string RequestId { get; set; } = System.Guid.NewGuid().ToString("N");
        public string ObjectId { get; set; } = "";
        public string? PlaceholderLabel { get; set; }
        public int ExpectedWidth { get; set; }
        public int ExpectedHeight { get; set; }
    }
}
