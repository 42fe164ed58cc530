/*
 * Holds a fixed catalogue of social-media banner specs, each naming a provider, a frame layout,
 * the ad copy fields it accepts and which fields feed a preview. BuildSpecs runs once when the
 * class is first used and fills a case-insensitive dictionary keyed by format name; both Resolve
 * overloads and All read that one dictionary. Lookups hand out the shared spec instances, so a
 * change made through a returned spec is seen by every later caller.
 */
using System;
using System.Collections.Generic;

namespace Rennedex.PowerTools.Components.Tools
{
    public static class BannerSocialProviderRegistry
    {
        /// <summary>
        /// Set by the static field initializer, so the table exists before any Resolve or All call
        /// and is never rebuilt.
        /// </summary>
        private static readonly Dictionary<string, BannerSocialSpec> _specs = BuildSpecs();

        /// <summary>
        /// Matches formatName against FormatName, ignoring case but not trimming: "facebook feed"
        /// finds the Facebook Feed spec, while " Facebook Feed" with a leading space returns null.
        /// Null, empty or whitespace-only names return null before the lookup.
        /// </summary>
        public static BannerSocialSpec Resolve(string formatName)
        {
            if (string.IsNullOrWhiteSpace(formatName)) return null;
            return _specs.TryGetValue(formatName, out var spec) ? spec : null;
        }

        /// <summary>
        /// Looks up by the banner's Name; a null banner, or a Name with no matching spec, yields
        /// null.
        /// </summary>
        public static BannerSocialSpec Resolve(BannerFormat banner) =>
            banner is null ? null : Resolve(banner.Name);

        /// <summary>
        /// Exposes the same dictionary as a read-only view, so it keeps the case-insensitive
        /// comparer and callers cannot add or remove entries through it.
        /// </summary>
        public static IReadOnlyDictionary<string, BannerSocialSpec> All => _specs;

        /// <summary>
        /// Builds fourteen specs, one per format name, and indexes them by FormatName.
        /// </summary>
        private static Dictionary<string, BannerSocialSpec> BuildSpecs()
        {
            // The local factories return a fresh AdCopyFieldDef on every call, so no two specs
            // share a field object. Headline defaults to a recommended 27 and a maximum of 255
            // characters; LinkedIn Post passes 70 and 70 to use its own limits.
            static AdCopyFieldDef Headline(int rec = 27, int max = 255) => new AdCopyFieldDef
            {
                Name = "headline",
                Label = "Headline",
                Placeholder = "Short, punchy headline",
                MaxLength = max,
                RecommendedLength = rec
            };

            // Same pattern as Headline, with a 200-character default maximum; LinkedIn Post calls
            // it with 200 and 200, making the recommended length equal to the maximum.
            static AdCopyFieldDef Description(int rec = 27, int max = 200) => new AdCopyFieldDef
            {
                Name = "description",
                Label = "Description",
                Placeholder = "Supporting line below the headline",
                MaxLength = max,
                RecommendedLength = rec
            };

            // Primary is the only factory that marks its field multiline; only Facebook Feed uses
            // it, and that spec's PreviewBodyField points at its primary_text name.
            static AdCopyFieldDef Primary() => new AdCopyFieldDef
            {
                Name = "primary_text",
                Label = "Primary text",
                Placeholder = "Write what people should see first…",
                MaxLength = 63206,
                RecommendedLength = 125,
                Multiline = true
            };

            // The display link has a 100-character cap and no recommended length; only Facebook
            // Feed and LinkedIn Post include it.
            static AdCopyFieldDef DisplayLink() => new AdCopyFieldDef
            {
                Name = "display_link",
                Label = "Display link",
                Placeholder = "example.com",
                MaxLength = 100
            };

            // Nine of the fourteen specs add a Cta field, each call building its own 20-character
            // field.
            static AdCopyFieldDef Cta() => new AdCopyFieldDef
            {
                Name = "cta",
                Label = "Call to action",
                Placeholder = "Shop Now / Learn More / Sign Up",
                MaxLength = 20
            };

            // Fields = { ... } inside each spec is a collection initializer with no new, so it
            // calls Add on the Fields collection the spec already holds; the spec type must create
            // that collection itself.
            var list = new[]
            {
                new BannerSocialSpec
                {
                    // PreviewBodyField and PreviewHeadlineField hold the Name of a field in the
                    // same spec's Fields list, so renaming a field such as primary_text needs the
                    // matching preview name changed too. Specs that set neither leave both at
                    // their defaults.
                    Provider = BannerSocialProvider.Facebook,
                    Layout = BannerFrameLayout.Feed,
                    FormatName = "Facebook Feed",
                    PreviewBodyField = "primary_text",
                    PreviewHeadlineField = "headline",
                    Fields =
                    {
                        Primary(),
                        Headline(),
                        Description(),
                        DisplayLink(),
                        Cta()
                    }
                },
                new BannerSocialSpec
                {
                    Provider = BannerSocialProvider.Facebook,
                    Layout = BannerFrameLayout.Story,
                    FormatName = "Facebook Story",
                    Fields =
                    {
                        new AdCopyFieldDef { Name = "headline", Label = "Headline", MaxLength = 40, RecommendedLength = 40 },
                        Cta()
                    }
                },
                new BannerSocialSpec
                {
                    Provider = BannerSocialProvider.Facebook,
                    Layout = BannerFrameLayout.Cover,
                    FormatName = "Facebook Cover",
                    Fields =
                    {
                        new AdCopyFieldDef { Name = "page_name", Label = "Page name", MaxLength = 75 }
                    }
                },
                new BannerSocialSpec
                {
                    Provider = BannerSocialProvider.Instagram,
                    Layout = BannerFrameLayout.Feed,
                    FormatName = "Instagram Post",
                    PreviewBodyField = "caption",
                    Fields =
                    {
                        new AdCopyFieldDef { Name = "caption", Label = "Caption", Placeholder = "Write a caption…", MaxLength = 2200, RecommendedLength = 125, Multiline = true },
                        new AdCopyFieldDef { Name = "hashtags", Label = "Hashtags", Placeholder = "#brand #launch (max 30)", MaxLength = 500 },
                        Cta()
                    }
                },
                new BannerSocialSpec
                {
                    Provider = BannerSocialProvider.Instagram,
                    Layout = BannerFrameLayout.Story,
                    FormatName = "Instagram Story",
                    Fields =
                    {
                        new AdCopyFieldDef { Name = "sticker_text", Label = "Sticker text", MaxLength = 40 },
                        Cta()
                    }
                },
                new BannerSocialSpec
                {
                    Provider = BannerSocialProvider.Instagram,
                    Layout = BannerFrameLayout.Feed,
                    FormatName = "Instagram Landscape",
                    PreviewBodyField = "caption",
                    Fields =
                    {
                        new AdCopyFieldDef { Name = "caption", Label = "Caption", MaxLength = 2200, RecommendedLength = 125, Multiline = true },
                        Cta()
                    }
                },
                new BannerSocialSpec
                {
                    Provider = BannerSocialProvider.Twitter,
                    Layout = BannerFrameLayout.Feed,
                    FormatName = "X/Twitter Post",
                    PreviewBodyField = "body",
                    Fields =
                    {
                        new AdCopyFieldDef { Name = "body", Label = "Post text", Placeholder = "What's happening?", MaxLength = 280, RecommendedLength = 280, Multiline = true, Required = true },
                        Cta()
                    }
                },
                new BannerSocialSpec
                {
                    Provider = BannerSocialProvider.Twitter,
                    Layout = BannerFrameLayout.Cover,
                    FormatName = "X/Twitter Header",
                    Fields =
                    {
                        new AdCopyFieldDef { Name = "bio", Label = "Profile bio", MaxLength = 160, Multiline = true }
                    }
                },
                new BannerSocialSpec
                {
                    Provider = BannerSocialProvider.LinkedIn,
                    Layout = BannerFrameLayout.Feed,
                    FormatName = "LinkedIn Post",
                    PreviewBodyField = "intro_text",
                    PreviewHeadlineField = "headline",
                    Fields =
                    {
                        new AdCopyFieldDef { Name = "intro_text", Label = "Intro text", Placeholder = "Write the intro that appears above the creative…", MaxLength = 3000, RecommendedLength = 150, Multiline = true },
                        Headline(70, 70),
                        Description(200, 200),
                        DisplayLink(),
                        Cta()
                    }
                },
                new BannerSocialSpec
                {
                    Provider = BannerSocialProvider.LinkedIn,
                    Layout = BannerFrameLayout.Cover,
                    FormatName = "LinkedIn Cover",
                    Fields =
                    {
                        new AdCopyFieldDef { Name = "tagline", Label = "Tagline", MaxLength = 120 }
                    }
                },
                new BannerSocialSpec
                {
                    Provider = BannerSocialProvider.YouTube,
                    Layout = BannerFrameLayout.Thumbnail,
                    FormatName = "YouTube Thumbnail",
                    PreviewHeadlineField = "title",
                    Fields =
                    {
                        new AdCopyFieldDef { Name = "title", Label = "Video title", Placeholder = "Short, click-worthy title", MaxLength = 100, RecommendedLength = 60, Required = true },
                        new AdCopyFieldDef { Name = "channel", Label = "Channel name", MaxLength = 50 }
                    }
                },
                new BannerSocialSpec
                {
                    Provider = BannerSocialProvider.TikTok,
                    Layout = BannerFrameLayout.Story,
                    FormatName = "TikTok Video",
                    PreviewBodyField = "caption",
                    Fields =
                    {
                        new AdCopyFieldDef { Name = "caption", Label = "Caption", MaxLength = 2200, RecommendedLength = 100, Multiline = true },
                        new AdCopyFieldDef { Name = "display_name", Label = "Display name", MaxLength = 30 },
                        Cta()
                    }
                },
                new BannerSocialSpec
                {
                    Provider = BannerSocialProvider.Pinterest,
                    Layout = BannerFrameLayout.Pin,
                    FormatName = "Pinterest Pin",
                    PreviewHeadlineField = "title",
                    PreviewBodyField = "description",
                    Fields =
                    {
                        new AdCopyFieldDef { Name = "title", Label = "Title", MaxLength = 100, Required = true },
                        new AdCopyFieldDef { Name = "description", Label = "Description", MaxLength = 500, RecommendedLength = 160, Multiline = true },
                        new AdCopyFieldDef { Name = "destination_url", Label = "Destination URL", MaxLength = 2048 }
                    }
                },
                new BannerSocialSpec
                {
                    Provider = BannerSocialProvider.Snapchat,
                    Layout = BannerFrameLayout.Story,
                    FormatName = "Snapchat Ad",
                    Fields =
                    {
                        new AdCopyFieldDef { Name = "brand_name", Label = "Brand name", MaxLength = 25, Required = true },
                        new AdCopyFieldDef { Name = "headline", Label = "Headline", MaxLength = 34, Required = true },
                        Cta()
                    }
                }
            };

            // OrdinalIgnoreCase is what makes Resolve case-insensitive; it compares character
            // codes without culture rules.
            var dict = new Dictionary<string, BannerSocialSpec>(StringComparer.OrdinalIgnoreCase);
            // The indexer, unlike Add, does not throw on a duplicate FormatName: a later spec with
            // an existing name, in any casing, replaces the earlier one.
            foreach (var spec in list)
                dict[spec.FormatName] = spec;
            // Outside code reaches this dictionary only through Resolve and All.
            return dict;
        }
    }
}
