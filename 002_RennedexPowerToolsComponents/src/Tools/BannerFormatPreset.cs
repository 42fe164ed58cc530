namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Predefined banner format presets for common sizes.
/// </summary>
public class BannerFormatPreset
{
    /// <summary>Name of the preset (e.g., "Facebook Feed").</summary>
    public string Name { get; set; } = "";

    /// <summary>Width in pixels.</summary>
    public int Width { get; set; }

    /// <summary>Height in pixels.</summary>
    public int Height { get; set; }

    /// <summary>Category (Social, Newspaper, Web).</summary>
    public BannerCategory Category { get; set; }

    /// <summary>Get display string like "1200×628".</summary>
    public string DisplaySize => $"{Width}×{Height}";

    /// <summary>Get a new list of all presets, ordered by category.</summary>
    public static List<BannerFormatPreset> GetPresets() => new()
    {
        // Social Media - Facebook
        new() { Name = "Facebook Feed", Width = 1200, Height = 628, Category = BannerCategory.Social },
        new() { Name = "Facebook Story", Width = 1080, Height = 1920, Category = BannerCategory.Social },
        new() { Name = "Facebook Cover", Width = 820, Height = 312, Category = BannerCategory.Social },

        // Social Media - Instagram
        new() { Name = "Instagram Post", Width = 1080, Height = 1080, Category = BannerCategory.Social },
        new() { Name = "Instagram Story", Width = 1080, Height = 1920, Category = BannerCategory.Social },
        new() { Name = "Instagram Landscape", Width = 1080, Height = 566, Category = BannerCategory.Social },

        // Social Media - Twitter/X
        new() { Name = "X/Twitter Post", Width = 1200, Height = 675, Category = BannerCategory.Social },
        new() { Name = "X/Twitter Header", Width = 1500, Height = 500, Category = BannerCategory.Social },

        // Social Media - LinkedIn
        new() { Name = "LinkedIn Post", Width = 1200, Height = 627, Category = BannerCategory.Social },
        new() { Name = "LinkedIn Cover", Width = 1584, Height = 396, Category = BannerCategory.Social },

        // Social Media - YouTube
        new() { Name = "YouTube Thumbnail", Width = 1280, Height = 720, Category = BannerCategory.Social },

        // Social Media - TikTok
        new() { Name = "TikTok Video", Width = 1080, Height = 1920, Category = BannerCategory.Social },

        // Social Media - Pinterest
        new() { Name = "Pinterest Pin", Width = 1000, Height = 1500, Category = BannerCategory.Social },

        // Social Media - Snapchat
        new() { Name = "Snapchat Ad", Width = 1080, Height = 1920, Category = BannerCategory.Social },

        // Newspaper - Broadsheet
        new() { Name = "Full Page (Broadsheet)", Width = 2480, Height = 3508, Category = BannerCategory.Newspaper },
        new() { Name = "Half Page (Broadsheet)", Width = 2480, Height = 1754, Category = BannerCategory.Newspaper },
        new() { Name = "Quarter Page", Width = 1240, Height = 1754, Category = BannerCategory.Newspaper },
        new() { Name = "Banner (Newspaper)", Width = 2480, Height = 600, Category = BannerCategory.Newspaper },

        // Newspaper - Tabloid
        new() { Name = "Tabloid Full Page", Width = 1748, Height = 2480, Category = BannerCategory.Newspaper },
        new() { Name = "Tabloid Half Page", Width = 1748, Height = 1240, Category = BannerCategory.Newspaper },

        // Newspaper - Column Ads
        new() { Name = "Column Ad (1 col)", Width = 350, Height = 1000, Category = BannerCategory.Newspaper },
        new() { Name = "Column Ad (2 col)", Width = 720, Height = 1000, Category = BannerCategory.Newspaper },

        // Web Display Banners
        new() { Name = "Leaderboard", Width = 728, Height = 90, Category = BannerCategory.Web },
        new() { Name = "Medium Rectangle", Width = 300, Height = 250, Category = BannerCategory.Web },
        new() { Name = "Wide Skyscraper", Width = 160, Height = 600, Category = BannerCategory.Web },
        new() { Name = "Large Rectangle", Width = 336, Height = 280, Category = BannerCategory.Web },
        new() { Name = "Half Page Ad", Width = 300, Height = 600, Category = BannerCategory.Web },
        new() { Name = "Billboard", Width = 970, Height = 250, Category = BannerCategory.Web },
        new() { Name = "Mobile Banner", Width = 320, Height = 50, Category = BannerCategory.Web },
        new() { Name = "Mobile Interstitial", Width = 320, Height = 480, Category = BannerCategory.Web },
        new() { Name = "Large Mobile Banner", Width = 320, Height = 100, Category = BannerCategory.Web },
    };
}
