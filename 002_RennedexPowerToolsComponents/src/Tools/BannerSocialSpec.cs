namespace Rennedex.PowerTools.Components.Tools;

/// <summary>Social network a banner format is made for; None (0) when it is for none.</summary>
public enum BannerSocialProvider { None, Facebook, Instagram, Twitter, LinkedIn, YouTube, TikTok, Pinterest, Snapchat }

/// <summary>Which mock-up chrome the producer draws around the banner.</summary>
public enum BannerFrameLayout { None, Feed, Story, Cover, Thumbnail, Pin }

/// <summary>How the producer lays out its banner list.</summary>
public enum BannerListOrientation { Vertical, Horizontal }

/// <summary>
/// Ad-copy profile of one banner format, looked up by <see cref="BannerSocialProviderRegistry"/>.
/// </summary>
public class BannerSocialSpec
{
    public BannerSocialProvider Provider { get; set; }
    public BannerFrameLayout Layout { get; set; }
    /// <summary>The banner format name this spec belongs to (matched without regard to case).</summary>
    public string FormatName { get; set; } = "";
    /// <summary>Field whose text the mock-up shows as the post body, if any.</summary>
    public string? PreviewBodyField { get; set; }
    /// <summary>Field whose text the mock-up shows as the headline, if any.</summary>
    public string? PreviewHeadlineField { get; set; }
    public List<AdCopyFieldDef> Fields { get; set; } = new();
}

/// <summary>One ad-copy input of a social format.</summary>
public class AdCopyFieldDef
{
    /// <summary>Key in the banner's ad-copy dictionary.</summary>
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public string? Placeholder { get; set; }
    /// <summary>Hard limit of the input.</summary>
    public int MaxLength { get; set; }
    /// <summary>Length past which the mock-up cuts the text; null for no cut.</summary>
    public int? RecommendedLength { get; set; }
    public bool Multiline { get; set; }
    public bool Required { get; set; }
}
