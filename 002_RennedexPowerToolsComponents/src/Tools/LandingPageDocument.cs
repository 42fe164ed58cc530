using System;
using System.Collections.Generic;
using System.Linq;

namespace Rennedex.PowerTools.Components.Tools
{
    /// <summary>
    /// One page. Background, Scripts, Gdpr and ContentThemeId are nullable, and null means "not
    /// set". Metadata and Menu are always created.
    /// </summary>
    public class LandingPageDocument
    {
        /// <summary>
        /// MenuSourcePageId stores this Id, so changing it breaks the menu's link to this page.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public LandingPageMetadata Metadata { get; set; } = new LandingPageMetadata();
        public List<LandingPageSection> Sections { get; set; } = new();
        public string GlobalCss { get; set; } = "";
        public string? TemplateId { get; set; }
        // EffectConfig parsed form  rendered by BackgroundAnimationHtml at preview + export.
        // Mode=None disables it; existing docs without this property fall back to None at
        // every read site so behavior is unchanged.
        public LandingPageBackgroundConfig? Background { get; set; }
        // CSS applied globally to all pages when a specific Content Theme is active.
        // Cleared automatically by LandingPage.razor when the theme changes.
        public string ContentThemeCss { get; set; } = "";
        // Per-page content theme override. Null = use the project-level theme selection
        // (LandingPageStudio._contentThemeId). Set when the user runs "Apply All" with
        // include themes checked -- lets multi-page projects keep distinct palettes per page.
        public string? ContentThemeId { get; set; }
        // JS loading + page-function definitions for exported / previewed pages.
        // Scripts.TopJs / BottomJs are injected as inline <script defer> blocks;
        // Scripts.TopJs default contains starter onPageLoaded / onTimeSpentInPage /
        // onPercentageOfPageViewed / onElementObserved callback bodies which fire
        // unconditionally from PublishWijitRuntime.
        public LandingPageScriptConfig? Scripts { get; set; }
        /// <summary>
        /// Never null on a new document, unlike Background, Scripts and Gdpr, which need a null
        /// check.
        /// </summary>
        public LandingPageMenuConfig Menu { get; set; } = new LandingPageMenuConfig();
        // Popup document settings  only meaningful when Behavior == Popup.
        public LandingPageBehavior Behavior { get; set; }
        // Serialized as "px" or "%"  controls which unit PopupWidth/Height use
        public string PopupSizeUnit { get; set; } = "px";
        /// <summary>
        /// With the default "px" unit this is 600 CSS pixels. With PopupWidthAuto on, width follows
        /// the page instead: a 1200px page gives about 720, a 400px page is raised to 300, and a
        /// 2000px page is capped at 1024.
        /// </summary>
        public double PopupWidth { get; set; } = 600;
        public double PopupHeight { get; set; } = 400;
        public bool PopupHeightAuto { get; set; } = true;
        // Auto-size width to ~60% of page, min 300, max 1024  enforced in generator
        public bool PopupWidthAuto { get; set; } = false;
        public int PopupBorderWidth { get; set; } = 1;
        public string PopupBorderColor { get; set; } = "#dee2e6";
        public int PopupBorderRadius { get; set; } = 8;
        public bool PopupHideHeader { get; set; } = false;
        public bool PopupIsModal { get; set; } = true;
        // GDPR popup document flag. When true, target page is non exported GDPR popup
        public bool IsGdpr { get; set; }
        // Project setting StandardGdprSettings. Is initialized when Project is created
        // Otherwise can be created if null to store all users GDPR settings while using Standard GDPR popup
        public GdprPopupSettings? Gdpr { get; set; }
        public string? RemoteGdprUrl { get; set; }
    }

    /// <summary>
    /// One row of the consent dialog. Locked marks a category the visitor cannot switch off, and
    /// DefaultEnabled is its initial state.
    /// </summary>
    public class GdprCategoryConfig
    {
        public GdprConsentCategory Category { get; set; }
        public string Label { get; set; } = "";
        public string Description { get; set; } = "";
        public bool DefaultEnabled { get; set; }
        public bool Locked { get; set; }
    }

    public class GdprPopupSettings
    {
        /// <summary>
        /// A flags value combined with |, so all four categories are on by default. Clear one with
        /// &amp;= ~flag rather than assignment.
        /// </summary>
        public GdprConsentCategory EnabledCategories { get; set; } =
            GdprConsentCategory.Necessary |
            GdprConsentCategory.Functional |
            GdprConsentCategory.Analytics |
            GdprConsentCategory.Marketing;

        /// <summary>
        /// Starts empty. DefaultCategories() is never applied automatically here, so the caller
        /// must seed the list.
        /// </summary>
        public List<GdprCategoryConfig> Categories { get; set; } = new();

        // Per-framework privacy/policy link URL. Keyed by GdprFrameworkBadge's serialized name
        // (e.g. "Gdpr"), value is the URL Preview/Export wrap that heading's text in when present.
        public Dictionary<string, string> FrameworkPolicyUrls { get; set; } = new();

        public GdprRenderLocation RenderLocation { get; set; }
        public GdprFrameworkBadge Frameworks { get; set; }
        public GdprExternalProvider ExternalProvider { get; set; }
        public string? ProviderRegion { get; set; }
        public string ProviderConfigId { get; set; } = "";
        public string StorageKey { get; set; } = "rennedex-consent-v1";
        public string ConsentEventName { get; set; } = "rennedex-consent-changed";
        /// <summary>
        /// Defaults to true, so a new settings object shows the revisit button unless it is turned
        /// off.
        /// </summary>
        public bool ShowRevisitButton { get; set; } = true;

        /// <summary>
        /// English default button texts, stored per settings object and shown as-is.
        /// </summary>
        public string AcceptAllLabel { get; set; } = "Accept all";
        public string RejectAllLabel { get; set; } = "Reject all";
        public string SavePreferencesLabel { get; set; } = "Save preferences";
        public string CustomizeLabel { get; set; } = "Customize";

        /// <summary>
        /// Builds a new list on every call, so callers can edit the result without affecting any
        /// other settings object.
        /// </summary>
        public static List<GdprCategoryConfig> DefaultCategories() => new()
        {
            new GdprCategoryConfig
            {
                // Necessary is the only category that is both DefaultEnabled and Locked.
                Category = GdprConsentCategory.Necessary,
                Label = "Strictly necessary",
                Description = "Required for the site to function. Cannot be disabled.",
                DefaultEnabled = true,
                Locked = true,
            },
            new GdprCategoryConfig
            {
                Category = GdprConsentCategory.Functional,
                Label = "Functional",
                Description = "Remember preferences such as language, region and UI state.",
                DefaultEnabled = false,
                Locked = false,
            },
            new GdprCategoryConfig
            {
                Category = GdprConsentCategory.Analytics,
                Label = "Analytics",
                Description = "Help us understand how visitors interact with the site so we can improve it.",
                DefaultEnabled = false,
                Locked = false,
            },
            new GdprCategoryConfig
            {
                Category = GdprConsentCategory.Marketing,
                Label = "Marketing",
                Description = "Used to deliver relevant ads and measure the effectiveness of advertising campaigns.",
                DefaultEnabled = false,
                Locked = false,
            },
        };
    }
}
