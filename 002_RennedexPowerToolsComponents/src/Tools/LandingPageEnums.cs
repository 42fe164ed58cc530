namespace Rennedex.PowerTools.Components.Tools;

public enum LandingPageSectionType { Header, Features, Content, ImageText, Testimonials, Pricing, Contact, Footer, Custom, Carousel }

/// <summary>Section and sub-component kinds; parsed by name from palette entries.</summary>
public enum LandingPageComponentType
{
    Header, Features, Content, ImageText, Testimonials, Pricing, Contact, Footer, Custom, Carousel,
    FeatureCard, TestimonialCard, PricingTier, CarouselItem, Button, Text, Image, Grid
}

public enum LandingPageFieldType { PlainText, RichText, TextArea, Image, Link, Color, Number, Dropdown }

public enum LandingPageMode { Edit, Preview, View, ViewLive }

/// <summary>Page is a normal page; Popup a modal opened from a menu item; Menu a tab holding the shared menu.</summary>
public enum LandingPageBehavior { Page, Popup, Menu }

public enum LandingPageSaveMode { Auto, Callback, Download, Both }

public enum LandingPageLayout { None, LeftMenu, TopMenu, SidePanel, BottomBar }

/// <summary>Hamburger is the default; StaySidebar keeps the left menu on small screens.</summary>
public enum MenuMobileMode { Hamburger, BottomBar, StaySidebar }

public enum MenuLinkType { Anchor, External, JavaScript, Page }

public enum LandingPageBackgroundMode { None, Animation, Image }

[Flags]
public enum GdprConsentCategory { Necessary = 1, Functional = 2, Analytics = 4, Marketing = 8 }

[Flags]
public enum GdprFrameworkBadge { DataPrivacyFramework = 1, IsoIec27701 = 2, IabTcf = 4, IcoUk = 8 }

public enum GdprRenderLocation { BottomBanner, TopBanner, CenterModal, BottomLeftCorner, BottomRightCorner }

public enum GdprExternalProvider { None, OneTrust, CookieBot, CookieInformation, Ecomply, TrustArc, HubSpot }

/// <summary>ToPage anchors this page to another page; ToComponent anchors another page's component to this page.</summary>
public enum AnchorMode { None, ToPage, ToComponent }

public enum CloneWithAiPhase { Input, NoKey, Fetching, Analyzing, Review, Generating, Error }
