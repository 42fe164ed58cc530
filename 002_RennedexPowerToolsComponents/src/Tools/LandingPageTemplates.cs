/*
 * Builds the starter content for the landing-page editor: ready-made templates, the sections and
 * sub-components they are made from, the palette of components a user can insert, and an upgrade
 * path for sections saved with flat fields. Template methods call the page and section factories,
 * and those call the sub-component factories at the bottom of the class. Nested layouts stay flat.
 * Grid children sit beside their grid in the section's SubComponents list and point at it through
 * ParentSubComponentId and CellIndex, so a grid has to be built before its children. The migration
 * methods change the section they are given: they move values from Fields into SubComponents and
 * delete the fields they moved.
 */
using System.Text.RegularExpressions;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Has no fields, so no call depends on an earlier one, and each method builds its result from
/// literals and the other factories here.
/// </summary>
public static class LandingPageTemplates
{
    /// <summary>
    /// Calls the eight template builders in a fixed order and returns what they build. The list
    /// order is the order in which callers receive the templates.
    /// </summary>
    public static List<LandingPageTemplate> GetAll() =>
    [
        BusinessLanding(),
        ProductShowcase(),
        Portfolio(),
        Minimal(),
        Recruitment(),
        Presentation(),
        EmptyPopup(),
        GdprPopup()
    ];

    // ── Template Pack: Company page (multi-page) ────────────────

    public static LandingPageTemplate BusinessLanding()
    {
        // The Frontpage is built first because the other three pages store its Id as their menu
        // source. Its Id has to exist before they are created.
        var frontpage = CreateBusinessFrontpage();
        var services = CreateBusinessServicesPage(frontpage.Id);
        var about = CreateBusinessAboutPage(frontpage.Id);
        var contact = CreateBusinessContactPage(frontpage.Id);

        // The menu items link by slug, so "home", "services", "about" and "contact" must stay
        // equal to the slugs these four pages set in their metadata. The consent popup comes fifth
        // and is the only page that sets no menu.
        return new LandingPageTemplate
        {
            Id = "business-landing",
            Name = "Company page",
            Description = "Multi-page company site with shared sticky top menu (hamburger on mobile). Includes Frontpage, Services, About Us, Contact, and a bundled GDPR cookie consent popup.",
            Pages =
            [
                frontpage,
                services,
                about,
                contact,
                CreateGdprConsentPopupPage()
            ]
        };
    }

    /// <summary>
    /// Shared menu config for the Company page pack. The menu lives on the
    /// Frontpage; the other pages have <see cref="LandingPageMenuConfig.MenuSourcePageId"/>
    /// pointing back at the Frontpage so navigation stays consistent across pages.
    /// </summary>
    private static LandingPageMenuConfig CreateBusinessSharedMenu() => new()
    {
        Layout = LandingPageLayout.TopMenu,
        MobileMode = MenuMobileMode.Hamburger,
        BreakpointPx = 768,
        HeightPx = 64,
        Sticky = true,
        BackgroundColor = "#ffffff",
        FontColor = "#1a1a2e",
        FontSizePx = 15,
        ActiveHighlightEnabled = true,
        ActiveFontColor = "#0d6efd",
        Items =
        [
            new LandingPageMenuItem { Label = "Home",     LinkType = MenuLinkType.Page, LinkTarget = "home",    Order = 0 },
            new LandingPageMenuItem { Label = "Services", LinkType = MenuLinkType.Page, LinkTarget = "services", Order = 1 },
            new LandingPageMenuItem { Label = "About Us", LinkType = MenuLinkType.Page, LinkTarget = "about",    Order = 2 },
            new LandingPageMenuItem { Label = "Contact",  LinkType = MenuLinkType.Page, LinkTarget = "contact",  Order = 3 },
        ]
    };

    /// <summary>
    /// This page owns the shared menu. Unlike the other Company pages, it leaves MenuSourcePageId
    /// at its default, and its slug "home" is the target of the menu's Home item.
    /// </summary>
    public static LandingPageDocument CreateBusinessFrontpage()
    {
        return new LandingPageDocument
        {
            Metadata = new LandingPageMetadata { Title = "Home", Slug = "home" },
            Menu = CreateBusinessSharedMenu(),
            Sections =
            [
                CreateHeaderSection(0),
                CreateFeaturesSection(1),
                CreateTestimonialsSection(2),
                CreateFooterSection(3)
            ]
        };
    }

    /// <summary>
    /// Takes the Id of the page whose menu this page reuses. BusinessLanding passes the Frontpage's
    /// Id, and the value is stored as given without any check.
    /// </summary>
    public static LandingPageDocument CreateBusinessServicesPage(string menuSourcePageId)
    {
        // Services page inherits the menu from Frontpage.
        var inheritedMenu = CreateBusinessSharedMenu();
        // CreateBusinessSharedMenu builds a new object on every call. Setting the source Id here
        // changes only this page's menu object and leaves the Frontpage's menu as it was.
        inheritedMenu.MenuSourcePageId = menuSourcePageId;

        // The section label "Services" names only the section. The text block inside still holds
        // the generic placeholder paragraph from CreateContentSection, and the section orders run
        // 0 to 3.
        return new LandingPageDocument
        {
            Metadata = new LandingPageMetadata { Title = "Services", Slug = "services" },
            Menu = inheritedMenu,
            Sections =
            [
                CreateContentSection(0, "Services"),
                CreateFeaturesSection(1),
                CreatePricingSection(2),
                CreateFooterSection(3)
            ]
        };
    }

    /// <summary>
    /// Same menu handling as the Services page: a new menu copy whose source points back at the Id
    /// passed in.
    /// </summary>
    public static LandingPageDocument CreateBusinessAboutPage(string menuSourcePageId)
    {
        var inheritedMenu = CreateBusinessSharedMenu();
        inheritedMenu.MenuSourcePageId = menuSourcePageId;

        // About Us pairs a labelled content section with an image-and-text block and the same
        // testimonials section the Frontpage uses, followed by the footer at order 3.
        return new LandingPageDocument
        {
            Metadata = new LandingPageMetadata { Title = "About Us", Slug = "about" },
            Menu = inheritedMenu,
            Sections =
            [
                CreateContentSection(0, "About Us"),
                CreateImageTextSection(1),
                CreateTestimonialsSection(2),
                CreateFooterSection(3)
            ]
        };
    }

    /// <summary>
    /// Same pattern as Services and About. This page has only three sections, so the footer takes
    /// order 2 here instead of 3.
    /// </summary>
    public static LandingPageDocument CreateBusinessContactPage(string menuSourcePageId)
    {
        var inheritedMenu = CreateBusinessSharedMenu();
        inheritedMenu.MenuSourcePageId = menuSourcePageId;

        return new LandingPageDocument
        {
            Metadata = new LandingPageMetadata { Title = "Contact", Slug = "contact" },
            Menu = inheritedMenu,
            Sections =
            [
                CreateContentSection(0, "Contact"),
                CreateContactSection(1),
                CreateFooterSection(2)
            ]
        };
    }

    // ── Template Pack: Product Showcase (single page + popup) ──

    public static LandingPageTemplate ProductShowcase()
    {
        // One content page plus the consent popup built by CreateGdprConsentPopupPage. This page
        // sets no menu of its own, unlike the Company pack pages.
        return new LandingPageTemplate
        {
            Id = "product-showcase",
            Name = "Product Showcase",
            Description = "Product-focused page with header, features, pricing, and footer. Bundled with a GDPR cookie consent popup.",
            Pages =
            [
                new LandingPageDocument
                {
                    // The slug is "home", the same slug the Company pack gives its Frontpage, and
                    // the title differs from the template Name only in being a page title.
                    Metadata = new LandingPageMetadata { Title = "Product Showcase", Slug = "home" },
                    Sections =
                    [
                        CreateHeaderSection(0),
                        CreateFeaturesSection(1),
                        CreatePricingSection(2),
                        CreateFooterSection(3)
                    ]
                },
                CreateGdprConsentPopupPage()
            ]
        };
    }

    // ── Template Pack: Portfolio ────────────────────────────────

    public static LandingPageTemplate Portfolio()
    {
        // Unlike the multi-page packs, this template fills Sections directly and sets neither
        // Pages nor a popup. It describes the sections of a single page, with orders 0 to 4.
        return new LandingPageTemplate
        {
            Id = "portfolio",
            Name = "Portfolio",
            Description = "Personal portfolio with hero, image gallery, content, and contact.",
            Sections =
            [
                CreateHeaderSection(0),
                CreateImageTextSection(1),
                CreateContentSection(2, "My Work"),
                CreateContactSection(3),
                CreateFooterSection(4)
            ]
        };
    }

    // ── Template Pack: Minimal ──────────────────────────────────

    public static LandingPageTemplate Minimal()
    {
        // Same single-page shape as Portfolio, with only three sections ordered 0 to 2 and a
        // content section labelled "Content".
        return new LandingPageTemplate
        {
            Id = "minimal",
            Name = "Minimal",
            Description = "Simple page with hero, content block, and footer.",
            Sections =
            [
                CreateHeaderSection(0),
                CreateContentSection(1, "Content"),
                CreateFooterSection(2)
            ]
        };
    }

    // ── Template Pack: Recruitment ───────────────────────────────

    public static LandingPageTemplate Recruitment()
    {
        // Job-posting pack made from the recruitment-specific factories, plus the shared consent
        // popup as a second page.
        return new LandingPageTemplate
        {
            Id = "recruitment",
            Name = "Recruitment",
            Description = "Job posting layout with large header, position details, qualifications, and apply button. Bundled with a GDPR cookie consent popup.",
            Pages =
            [
                new LandingPageDocument
                {
                    // Section orders run 0 to 8 in list order. The header's Apply button links to
                    // "#apply", which is the id on the heading inside the Apply footer at order 8,
                    // so that footer has to stay on this page for the link to land.
                    Metadata = new LandingPageMetadata { Title = "Recruitment", Slug = "home" },
                    Sections =
                    [
                        CreateRecruitmentHeader(0),
                        CreateRecruitmentContentSection(1, "About the position",
                            "<p>Describe the role, the team, and what makes this opportunity attractive. Include reporting line, location, and start date.</p>"),
                        CreateRecruitmentTwoColumnSection(2, "Tasks", "Qualifications",
                            "<ul><li>Primary responsibility</li><li>Cross-functional collaboration</li><li>Reporting and follow-up</li></ul>",
                            "<ul><li>Relevant degree or experience</li><li>Strong communication skills</li><li>Fluency in required languages</li></ul>"),
                        CreateRecruitmentTwoColumnSection(3, "Personal abilities", "We offer",
                            "<ul><li>Structured and proactive</li><li>Strong interpersonal skills</li><li>Adaptable in a dynamic environment</li></ul>",
                            "<ul><li>Competitive salary and benefits</li><li>Pension and insurance</li><li>Professional development opportunities</li></ul>"),
                        CreateRecruitmentContentSection(4, "Application requirements",
                            "<p>List requirements such as CV, cover letter, references, certificates, and any background checks required.</p>"),
                        CreateRecruitmentContentSection(5, "Other information",
                            "<p>Travel requirements, language requirements, security clearance, working hours, or other relevant practical information.</p>"),
                        CreateRecruitmentCompanySection(6),
                        CreateRecruitmentContactSection(7),
                        CreateRecruitmentApplyFooter(8)
                    ]
                },
                CreateGdprConsentPopupPage()
            ]
        };
    }

    // ── Template Pack: Presentation ──────────────────────────────

    public static LandingPageTemplate Presentation()
    {
        // The player page must stay first. Its three carousel items name the slugs "slide-1" to
        // "slide-3", which CreatePresentationContentPage derives from the titles "Slide 1" to
        // "Slide 3". Renaming a slide title without changing its carousel item leaves the item
        // pointing at a slug no page has.
        return new LandingPageTemplate
        {
            Id = "presentation",
            Name = "Presentation",
            Description = "Carousel-driven presentation with playback controls. Page 1 plays back pages 2–4 as slides.",
            Pages =
            [
                CreatePresentationPlayerPage(),
                CreatePresentationContentPage("Slide 1", "First slide", "Replace this content with your opening message."),
                CreatePresentationContentPage("Slide 2", "Second slide", "Add the body of your presentation here."),
                CreatePresentationContentPage("Slide 3", "Third slide", "End with a call to action or summary.")
            ]
        };
    }

    // ── Template Pack: Empty popup page ──────────────────────────

    public static LandingPageTemplate EmptyPopup()
    {
        // Sets Popup behaviour on the template itself and leaves Sections empty, so the user
        // starts from a blank popup. No metadata, slug or document is provided here.
        return new LandingPageTemplate
        {
            Id = "empty-popup",
            Name = "Empty Popup page",
            Description = "Blank popup page. Linked from a button or menu item on another page; opens as an overlay in View mode.",
            Behavior = LandingPageBehavior.Popup,
            Sections = []
        };
    }

    // ── Template Pack: GDPR popup ────────────────────────────────

    public static LandingPageTemplate GdprPopup()
    {
        // One popup page is built and used for both Sections and Document. The template's sections
        // are therefore the ones that page holds, not a second set built separately.
        var page = CreateGdprConsentPopupPage();
        return new LandingPageTemplate
        {
            Id = "gdpr-popup",
            Name = "GDPR popup",
            Description = "GDPR / cookie consent popup with consent categories, framework badges, and optional CMP integration (OneTrust, CookieBot, etc.).",
            Behavior = LandingPageBehavior.Popup,
            Sections = page.Sections,
            Document = page
        };
    }

    /// <summary>
    /// Shared by BusinessLanding, ProductShowcase, Recruitment and GdprPopup. Each call creates a
    /// new LandingPageDocument, so these templates do not hand out one shared page object.
    /// </summary>
    public static LandingPageDocument CreateGdprConsentPopupPage()
    {
        // The slug "gdpr-consent" marks this popup among a pack's pages. IsGdpr and the Gdpr
        // settings make it the consent page: shown as a bottom banner, with GdprPopupSettings'
        // default categories and the IcoUk framework badge. PopupHideHeader is switched on.
        return new LandingPageDocument
        {
            Metadata = new LandingPageMetadata
            {
                Title = "Cookie consent",
                Slug = "gdpr-consent"
            },
            Behavior = LandingPageBehavior.Popup,
            IsGdpr = true,
            PopupHideHeader = true,
            Gdpr = new GdprPopupSettings
            {
                RenderLocation = GdprRenderLocation.BottomBanner,
                Categories = GdprPopupSettings.DefaultCategories(),
                Frameworks = GdprFrameworkBadge.IcoUk
            },
            Sections =
            [
                new LandingPageSection
                {
                    // The notice is one Content section with no Fields, only a heading and a body
                    // Text block. Editors change it like any other rich text, and the body's
                    // privacy link is a site-relative path.
                    SectionType = LandingPageSectionType.Content,
                    Label = "Cookie Notice",
                    Order = 0,
                    Fields = [],
                    SubComponents =
                    [
                        CreateTextBlock(0, "Heading", "<h3>We value your privacy</h3>", "Left", ""),
                        CreateTextBlock(1, "Body",
                            "<p>We use cookies to make this site work, analyse traffic, and — with your consent — personalise content and ads. You can accept all, reject all, or pick which categories to allow. You can change your choice at any time. See our <a href=\"/privacy\">privacy policy</a> for details.</p>",
                            "Left", "")
                    ]
                }
            ]
        };
    }

    // ── Section Factories ───────────────────────────────────────

    public static LandingPageSection CreateHeaderSection(int order)
    {
        // Fields hold the background. bgImage has only a placeholder and no value, so the colour
        // #1a1a2e is the background value set by default. The "Get Started" button links to
        // "#contact", an anchor this section does not create itself.
        return new LandingPageSection
        {
            SectionType = LandingPageSectionType.Header,
            Label = "Header",
            Order = order,
            Fields =
            [
                new LandingPageField() { Key = "bgImage", Label = "Background Image", FieldType = LandingPageFieldType.Image, Placeholder = "https://..." },
                new LandingPageField() { Key = "bgColor", Label = "Background Color", FieldType = LandingPageFieldType.Color, Value = "#1a1a2e" }
            ],
            SubComponents =
            [
                CreateTextBlock(0, "Heading", "<h1>Welcome to our site</h1>", "Center", ""),
                CreateTextBlock(1, "Subheading", "<p>Build something amazing today</p>", "Center", "rennedex-lp-hero-sub"),
                CreateButton(2, "Get Started", "#contact", "#0d6efd", "#ffffff")
            ]
        };
    }

    /// <summary>
    /// Builds three FeatureCard sub-components at orders 0 to 2. The "heading" stays a flat section
    /// field of type PlainText instead of a Text sub-component.
    /// </summary>
    public static LandingPageSection CreateFeaturesSection(int order)
    {
        return new LandingPageSection
        {
            SectionType = LandingPageSectionType.Features,
            Label = "Features",
            Order = order,
            Fields =
            [
                new LandingPageField() { Key = "heading", Label = "Section Heading", FieldType = LandingPageFieldType.PlainText, Value = "Features", Placeholder = "Section title..." }
            ],
            SubComponents =
            [
                CreateFeatureCard(0, "Fast", "Lightning-fast performance for all your needs."),
                CreateFeatureCard(1, "Secure", "Enterprise-grade security built in from day one."),
                CreateFeatureCard(2, "Scalable", "Grows with your business, from startup to enterprise.")
            ]
        };
    }

    /// <summary>
    /// The label names only the section. The text block inside always gets the label "Content" and
    /// the generic placeholder paragraph, left-aligned with no CSS class, which are
    /// CreateTextBlock's defaults.
    /// </summary>
    public static LandingPageSection CreateContentSection(int order, string label = "Content") =>
        new()
        {
            SectionType = LandingPageSectionType.Content,
            Label = label,
            Order = order,
            Fields = [],
            SubComponents =
            [
                CreateTextBlock(0, "Content", "<p>Add your content here. Use the rich text editor to format text, add images, and create engaging content.</p>")
            ]
        };

    /// <summary>
    /// The "layout" dropdown holds the image side, "Left" or "Right". The image block starts with
    /// no src, while the two text blocks carry sample copy at orders 1 and 2.
    /// </summary>
    public static LandingPageSection CreateImageTextSection(int order)
    {
        return new LandingPageSection
        {
            SectionType = LandingPageSectionType.ImageText,
            Label = "Image & Text",
            Order = order,
            Fields =
            [
                new LandingPageField()
                {
                    // "Left" is the starting value and must be one of the two DropdownOptions
                    // listed with it.
                    Key = "layout",
                    Label = "Image Position",
                    FieldType = LandingPageFieldType.Dropdown,
                    Value = "Left",
                    DropdownOptions = ["Left", "Right"]
                }
            ],
            SubComponents =
            [
                CreateImageBlock(0),
                CreateTextBlock(1, "Heading", "<h3>About This</h3>", "Left", ""),
                CreateTextBlock(2, "Subheading", "<p>Describe your story, product, or service alongside an image.</p>", "Left", "")
            ]
        };
    }

    /// <summary>
    /// CreateTestimonialCard sets each card's Label to the author string, so "Jane Doe, CEO" is
    /// both the Label and the "author" field of the first card.
    /// </summary>
    public static LandingPageSection CreateTestimonialsSection(int order)
    {
        return new LandingPageSection
        {
            SectionType = LandingPageSectionType.Testimonials,
            Label = "Testimonials",
            Order = order,
            Fields =
            [
                new LandingPageField() { Key = "heading", Label = "Section Heading", FieldType = LandingPageFieldType.PlainText, Value = "What People Say" }
            ],
            SubComponents =
            [
                CreateTestimonialCard(0, "This product changed everything for us.", "Jane Doe, CEO"),
                CreateTestimonialCard(1, "Incredible quality and support.", "John Smith, CTO"),
                CreateTestimonialCard(2, "Best investment we made this year.", "Alice Johnson, VP Engineering")
            ]
        };
    }

    /// <summary>
    /// Each tier's features are one string with lines separated by "\n". For example, Starter gets
    /// the three lines "5 projects", "1 GB storage" and "Email support". Prices are plain text, so
    /// "Custom" is as valid as "$29/mo".
    /// </summary>
    public static LandingPageSection CreatePricingSection(int order)
    {
        return new LandingPageSection
        {
            SectionType = LandingPageSectionType.Pricing,
            Label = "Pricing",
            Order = order,
            Fields =
            [
                new LandingPageField() { Key = "heading", Label = "Section Heading", FieldType = LandingPageFieldType.PlainText, Value = "Pricing" }
            ],
            SubComponents =
            [
                CreatePricingTier(0, "Starter", "$9/mo", "5 projects\n1 GB storage\nEmail support"),
                CreatePricingTier(1, "Pro", "$29/mo", "Unlimited projects\n50 GB storage\nPriority support\nAPI access"),
                CreatePricingTier(2, "Enterprise", "Custom", "Everything in Pro\nDedicated support\nCustom integrations\nSLA")
            ]
        };
    }

    /// <summary>
    /// "rennedex-lp-contact-email" is also the class the contact migration gives its Email block.
    /// </summary>
    public static LandingPageSection CreateContactSection(int order) =>
        new()
        {
            SectionType = LandingPageSectionType.Contact,
            Label = "Contact",
            Order = order,
            Fields = [],
            SubComponents =
            [
                CreateTextBlock(0, "Heading", "<h2>Get in Touch</h2>", "Center", ""),
                CreateTextBlock(1, "Description", "<p>We'd love to hear from you. Send us a message and we'll respond as soon as possible.</p>", "Center", ""),
                CreateTextBlock(2, "Email", "<p><a href=\"mailto:hello@example.com\">hello@example.com</a></p>", "Center", "rennedex-lp-contact-email")
            ]
        };

    public static LandingPageSection CreateFooterSection(int order) =>
        new()
        {
            SectionType = LandingPageSectionType.Footer,
            Label = "Footer",
            Order = order,
            Fields = [],
            SubComponents =
            [
                CreateTextBlock(0, "Footer Links", "<a href=\"#\">Privacy</a> · <a href=\"#\">Terms</a> · <a href=\"#\">Contact</a>", "Center", "rennedex-lp-footer-links"),
                CreateTextBlock(1, "Copyright", $"<p>© {DateTime.Now.Year} Your Company. All rights reserved.</p>", "Center", "rennedex-lp-footer-copyright")
            ]
        };

    /// <summary>
    /// CreateSectionFromType falls back to this for any type without its own factory. It sets no
    /// SubComponents and keeps its content in the flat rich-text "body" field.
    /// MigrateFlatFieldsToSubComponents leaves that field alone because its switches have no Custom
    /// case.
    /// </summary>
    public static LandingPageSection CreateCustomSection(int order) =>
        new()
        {
            SectionType = LandingPageSectionType.Custom,
            Label = "Custom Section",
            Order = order,
            Fields =
            [
                new LandingPageField() { Key = "body", Label = "Content", FieldType = LandingPageFieldType.RichText, Value = "", Placeholder = "Add custom content..." }
            ]
        };

    /// <summary>
    /// Carousel settings take LandingPageCarouselSettings' defaults, unlike the presentation
    /// player, which sets them. The three slides differ only in background colour and caption.
    /// Their placeholders are 800 by 400, so the caption is drawn at font size 66 (400 / 6, integer
    /// division).
    /// </summary>
    public static LandingPageSection CreateCarouselSection(int order) =>
        new()
        {
            SectionType = LandingPageSectionType.Carousel,
            Label = "Carousel",
            Order = order,
            CarouselSettings = new LandingPageCarouselSettings(),
            Fields =
            [
                new LandingPageField { Key = "heading", Label = "Section Heading", FieldType = LandingPageFieldType.PlainText, Value = "Gallery", Placeholder = "Section title..." }
            ],
            SubComponents =
            [
                CreateCarouselItem(0, Placeholder(800, 400, "1a1a2e", "e0e0e0", "Slide 1"), "Slide 1"),
                CreateCarouselItem(1, Placeholder(800, 400, "2d2d44", "e0e0e0", "Slide 2"), "Slide 2"),
                CreateCarouselItem(2, Placeholder(800, 400, "3d3d5c", "e0e0e0", "Slide 3"), "Slide 3")
            ]
        };

    // ── Specialized Headers ─────────────────────────────────────

    /// <summary>
    /// Recruitment header: the 30% left cell shows the logo; the 70% right cell
    /// holds company name, title, lead and the "Apply for this position" button
    /// that anchors down to the Apply footer.
    /// </summary>
    public static LandingPageSection CreateRecruitmentHeader(int order)
    {
        // StandardHeight, PaddingVertical and PaddingHorizontal override this section's spacing.
        // The section starts without sub-components, and the statements below add them one by one
        // so each child can take the Id of the grid added before it.
        var section = new LandingPageSection
        {
            SectionType = LandingPageSectionType.Header,
            Label = "Header",
            Order = order,
            StandardHeight = 480,
            PaddingVertical = 6,
            PaddingHorizontal = 8,
            Fields =
            [
                new LandingPageField() { Key = "bgImage", Label = "Background Image", FieldType = LandingPageFieldType.Image, Placeholder = "https://..." },
                new LandingPageField() { Key = "bgColor", Label = "Background Color", FieldType = LandingPageFieldType.Color, Value = "#0b3d91" }
            ]
        };

        // Top-level grid sub-component: 2 columns at 30/70
        var grid = CreateGridBlock(0, "Header Layout", columns: 2, rows: 1, columnWidths: "30,70", cssClass: "rennedex-lp-recruit-header-grid");
        // The grid goes in first at order 0. Every child below copies grid.Id into
        // ParentSubComponentId, so the grid has to exist before any of them points at it.
        section.SubComponents.Add(grid);

        // Company logo image — 30%
        var logo = CreateImageBlock(1, Placeholder(220, 120, "ffffff", "0b3d91", "Logo"), "Customer logo", "rennedex-lp-recruit-logo");
        // CellIndex is zero-based and follows the order of columnWidths "30,70": 0 is the 30% cell
        // and 1 the 70% cell. The logo placeholder is 220 by 120, so its text is drawn at font
        // size 20 (120 / 6).
        logo.ParentSubComponentId = grid.Id;
        logo.CellIndex = 0;
        section.SubComponents.Add(logo);

        // Company name (70%)
        var company = CreateTextBlock(2, "Company", "<p class=\"rennedex-lp-recruit-company\">Customer Name</p>", "Left", "rennedex-lp-recruit-company-name");
        // Company name, title, lead and button all go into cell 1. They take Order 2 to 5 in the
        // order they are added to the flat list.
        company.ParentSubComponentId = grid.Id;
        company.CellIndex = 1;
        section.SubComponents.Add(company);

        // Position title (70%)
        var title = CreateTextBlock(3, "Position Title", "<h1>Position Title</h1>", "Left", "rennedex-lp-recruit-title");
        // The title uses an h1, the only h1 on the recruitment page, while later section headings
        // use h2.
        title.ParentSubComponentId = grid.Id;
        title.CellIndex = 1;
        section.SubComponents.Add(title);

        // Lead / location / deadline (70%)
        var lead = CreateTextBlock(4, "Lead", "<p>Short summary of the position — location, employment type, deadline.</p>", "Left", "rennedex-lp-recruit-lead");
        // The lead is a sample sentence for location, employment type and deadline, and sits under
        // the title in the same cell.
        lead.ParentSubComponentId = grid.Id;
        lead.CellIndex = 1;
        section.SubComponents.Add(lead);

        // Apply for this position button (70%), anchors to Apply footer
        var button = CreateButton(5, "Apply for this position", "#apply", "#ffffff", "#0b3d91");
        // The button shares cell 1 with the text blocks, so all four right-hand children point at
        // the same grid Id.
        button.ParentSubComponentId = grid.Id;
        button.CellIndex = 1;
        // CreateButton already defaults "variant" to "Filled", so of these two calls only the
        // "size" change to "Large" alters the button. SetSubFieldValue skips a key it cannot find,
        // so renaming a field in CreateButton would quietly undo these settings.
        SetSubFieldValue(button, "variant", "Filled");
        SetSubFieldValue(button, "size", "Large");
        section.SubComponents.Add(button);

        // The section is returned with six sub-components: the grid and its five children.
        return section;
    }

    /// <summary>
    /// The label serves twice, as the section Label and as the text of an h2 heading. The body goes
    /// into the text block as given, so callers pass ready HTML, as Recruitment does.
    /// </summary>
    public static LandingPageSection CreateRecruitmentContentSection(int order, string label, string body)
    {
        var section = new LandingPageSection
        {
            SectionType = LandingPageSectionType.Content,
            Label = label,
            Order = order,
            Fields = []
        };

        // Heading at order 0 and body at order 1. The two CSS classes are shared with the other
        // recruitment sections that use the same heading and body classes.
        section.SubComponents.Add(CreateTextBlock(0, "Heading", $"<h2>{label}</h2>", "Left", "rennedex-lp-recruit-heading"));
        section.SubComponents.Add(CreateTextBlock(1, "Body", body, "Left", "rennedex-lp-recruit-body"));

        return section;
    }

    /// <summary>
    /// The section Label joins both labels: "Tasks" and "Qualifications" give "Tasks /
    /// Qualifications". The grid splits the width 50,50. The left heading and body go into cell 0,
    /// the right ones into cell 1, with orders 1 to 4 after the grid's 0.
    /// </summary>
    public static LandingPageSection CreateRecruitmentTwoColumnSection(int order, string leftLabel, string rightLabel, string leftBody, string rightBody)
    {
        var section = new LandingPageSection
        {
            SectionType = LandingPageSectionType.Content,
            Label = $"{leftLabel} / {rightLabel}",
            Order = order,
            Fields = []
        };

        // columns 2 and the two entries in "50,50" agree. Changing one without the other leaves
        // the grid's fields inconsistent.
        var grid = CreateGridBlock(0, "Two Columns", columns: 2, rows: 1, columnWidths: "50,50", cssClass: "rennedex-lp-recruit-two-col");
        section.SubComponents.Add(grid);

        // Each column's heading is added before its body and gets the lower Order, and both point
        // at the same grid Id.
        var leftHeading = CreateTextBlock(1, $"{leftLabel} Heading", $"<h3>{leftLabel}</h3>", "Left", "rennedex-lp-recruit-col-heading");
        leftHeading.ParentSubComponentId = grid.Id;
        leftHeading.CellIndex = 0;
        section.SubComponents.Add(leftHeading);

        var leftBodySc = CreateTextBlock(2, $"{leftLabel} Body", leftBody, "Left", "rennedex-lp-recruit-col-body");
        leftBodySc.ParentSubComponentId = grid.Id;
        leftBodySc.CellIndex = 0;
        section.SubComponents.Add(leftBodySc);

        // The right column repeats the left column's pattern with CellIndex 1, and its labels get
        // " Heading" and " Body" appended so each block has a distinct label.
        var rightHeading = CreateTextBlock(3, $"{rightLabel} Heading", $"<h3>{rightLabel}</h3>", "Left", "rennedex-lp-recruit-col-heading");
        rightHeading.ParentSubComponentId = grid.Id;
        rightHeading.CellIndex = 1;
        section.SubComponents.Add(rightHeading);

        var rightBodySc = CreateTextBlock(4, $"{rightLabel} Body", rightBody, "Left", "rennedex-lp-recruit-col-body");
        rightBodySc.ParentSubComponentId = grid.Id;
        rightBodySc.CellIndex = 1;
        section.SubComponents.Add(rightBodySc);

        return section;
    }

    /// <summary>
    /// Same 30/70 grid shape as the recruitment header: the logo sits in cell 0, and the heading
    /// and body sit in cell 1.
    /// </summary>
    public static LandingPageSection CreateRecruitmentCompanySection(int order)
    {
        var section = new LandingPageSection
        {
            SectionType = LandingPageSectionType.Content,
            Label = "About the recruiting company",
            Order = order,
            Fields = []
        };

        var grid = CreateGridBlock(0, "Company Layout", columns: 2, rows: 1, columnWidths: "30,70", cssClass: "rennedex-lp-recruit-company-grid");
        section.SubComponents.Add(grid);

        // A grey 220 by 120 inline placeholder, distinct from the header logo's colours. Its alt
        // text names the recruiting company's logo.
        var logo = CreateImageBlock(1, Placeholder(220, 120, "eeeeee", "333333", "Logo"), "Recruiting company logo", "rennedex-lp-recruit-company-logo");
        logo.ParentSubComponentId = grid.Id;
        logo.CellIndex = 0;
        section.SubComponents.Add(logo);

        // The heading repeats the section label inside an h2 and uses the shared recruitment
        // heading class.
        var heading = CreateTextBlock(2, "Heading", "<h2>About the recruiting company</h2>", "Left", "rennedex-lp-recruit-heading");
        heading.ParentSubComponentId = grid.Id;
        heading.CellIndex = 1;
        section.SubComponents.Add(heading);

        var body = CreateTextBlock(3, "Body", "<p>Describe the recruiting company — what they do, their values, and what makes them a great place to work.</p>", "Left", "rennedex-lp-recruit-body");
        body.ParentSubComponentId = grid.Id;
        body.CellIndex = 1;
        section.SubComponents.Add(body);

        return section;
    }

    /// <summary>
    /// A plain list of four Text blocks with no grid. The name, phone and email are sample values
    /// for the user to replace.
    /// </summary>
    public static LandingPageSection CreateRecruitmentContactSection(int order)
    {
        return new LandingPageSection
        {
            SectionType = LandingPageSectionType.Contact,
            Label = "Questions about the position",
            Order = order,
            Fields = [],
            SubComponents =
            [
                CreateTextBlock(0, "Heading", "<h2>Questions about the position</h2>", "Left", "rennedex-lp-recruit-heading"),
                CreateTextBlock(1, "Contact Name", "<p><strong>Contact Name</strong> — Hiring Manager</p>", "Left", "rennedex-lp-recruit-contact-name"),
                CreateTextBlock(2, "Phone", "<p>Phone: +47 000 00 000</p>", "Left", "rennedex-lp-recruit-contact-detail"),
                CreateTextBlock(3, "Email", "<p>Email: <a href=\"mailto:hiring@example.com\">hiring@example.com</a></p>", "Left", "rennedex-lp-recruit-contact-detail")
            ]
        };
    }

    /// <summary>
    /// Recruitment Apply footer with a centered, large "Apply for this position"
    /// button anchored at #apply.
    /// </summary>
    public static LandingPageSection CreateRecruitmentApplyFooter(int order)
    {
        // SubComponents is filled with a collection initializer without new. That adds the heading
        // to the list the section already holds instead of assigning a new list. The heading's id
        // "apply" is the target of the header button's "#apply" link.
        var section = new LandingPageSection
        {
            SectionType = LandingPageSectionType.Footer,
            Label = "Apply",
            Order = order,
            CssClass = "rennedex-lp-recruit-apply",
            Fields = [],
            SubComponents =
            {
                CreateTextBlock(0, "Heading", "<h2 id=\"apply\">Ready to apply?</h2>", "Center", "rennedex-lp-recruit-heading")
            }
        };

        // The colours are the inverse of the header button's: a blue base with white text here, a
        // white base with blue text there. The link is "#".
        var button = CreateButton(1, "Apply for this position", "#", "#0b3d91", "#ffffff");
        // Three overrides through SetSubFieldValue. "alignment" moves from CreateButton's default
        // "Left" to "Center", and each value is one of that field's dropdown options.
        SetSubFieldValue(button, "variant", "Filled");
        SetSubFieldValue(button, "size", "Large");
        SetSubFieldValue(button, "alignment", "Center");
        // Added after the heading, so the button has Order 1 and sits below "Ready to apply?".
        section.SubComponents.Add(button);

        return section;
    }

    // ── Specialized Pages ───────────────────────────────────────

    public static LandingPageDocument CreatePresentationPlayerPage()
    {
        // Starts with only metadata. The player section is built next and added, so the page holds
        // exactly one section.
        var page = new LandingPageDocument
        {
            Metadata = new LandingPageMetadata { Title = "Presentation", Slug = "presentation" }
        };

        // Page 1: carousel that plays back pages 2-4
        var player = new LandingPageSection
        {
            SectionType = LandingPageSectionType.Carousel,
            Label = "Player",
            Order = 0,
            CarouselSettings = new LandingPageCarouselSettings
            {
                AutoPlay = false,
                Loop = false,
                ShowArrows = false,
                ShowPagination = true,
                ShowPlaybackControls = true,
                CarouselHeight = "70vh"
            },
            Fields = [],
            SubComponents =
            [
                CreateCarouselItem(0, "", "Slide 1", "slide-1"),
                CreateCarouselItem(1, "", "Slide 2", "slide-2"),
                CreateCarouselItem(2, "", "Slide 3", "slide-3")
            ]
        };

        // The player's settings turn autoplay, looping and arrows off, turn pagination and
        // playback controls on, and set the height to 70vh. Its items carry no image URL: the
        // fourth argument to CreateCarouselItem is the linked page slug, which ties each slide to
        // a content page.
        page.Sections.Add(player);

        return page;
    }

    /// <summary>
    /// The title sets the section label, the page title and the slug. The heading is wrapped in an
    /// h1 and the body in a paragraph, both centred.
    /// </summary>
    public static LandingPageDocument CreatePresentationContentPage(string title, string heading, string body)
    {
        // The slug is the lower-cased title with each space turned into a hyphen: "Slide 2"
        // becomes "slide-2". Other characters are kept, so a title with punctuation gives a slug
        // with the same punctuation.
        var slug = title.ToLowerInvariant().Replace(' ', '-');
        var page = new LandingPageDocument
        {
            Metadata = new LandingPageMetadata { Title = title, Slug = slug }
        };

        var section = new LandingPageSection
        {
            SectionType = LandingPageSectionType.Content,
            Label = title,
            Order = 0,
            Fields = [],
            SubComponents =
            [
                CreateTextBlock(0, "Heading", $"<h1>{heading}</h1>", "Center", ""),
                CreateTextBlock(1, "Body", $"<p>{body}</p>", "Center", "")
            ]
        };

        // The page holds one section at order 0, so each slide page is a single centred content
        // block.
        page.Sections.Add(section);
        return page;
    }

    // ── Sub-Component Factories ────────────────────────────────

    /// <summary>Sets a SubComponent field value by key. If the key does not exist, nothing is changed.</summary>
    private static void SetSubFieldValue(LandingPageSubComponent sc, string key, string value)
    {
        // The key match uses string ==, which is ordinal and case-sensitive. If several fields
        // share a key, only the first one found is changed.
        var field = sc.Fields.FirstOrDefault(x => x.Key == key);
        if (field is not null)
            field.Value = value;
    }

    /// <summary>
    /// The title is written into both the Label and the "title" field. "background_color" starts as
    /// an empty string, so no colour is set on a new card.
    /// </summary>
    public static LandingPageSubComponent CreateFeatureCard(int order, string title = "Feature", string description = "Description of this feature.") =>
        new()
        {
            SubComponentType = "FeatureCard",
            Label = title,
            Order = order,
            Fields =
            [
                new LandingPageField { Key = "title", Label = "Title", FieldType = LandingPageFieldType.PlainText, Value = title },
                new LandingPageField { Key = "description", Label = "Description", FieldType = LandingPageFieldType.PlainText, Value = description },
                new LandingPageField { Key = "background_color", Label = "Background", FieldType = LandingPageFieldType.Color, Value = "" }
            ]
        };

    /// <summary>
    /// The author fills both the Label and the "author" field. The quote goes only into the "quote"
    /// field.
    /// </summary>
    public static LandingPageSubComponent CreateTestimonialCard(int order, string quote = "Great product!", string author = "Author Name") =>
        new()
        {
            SubComponentType = "TestimonialCard",
            Label = author,
            Order = order,
            Fields =
            [
                new LandingPageField { Key = "quote", Label = "Quote", FieldType = LandingPageFieldType.PlainText, Value = quote },
                new LandingPageField { Key = "author", Label = "Author", FieldType = LandingPageFieldType.PlainText, Value = author },
                new LandingPageField { Key = "background_color", Label = "Background", FieldType = LandingPageFieldType.Color, Value = "" }
            ]
        };

    /// <summary>
    /// "features" is a TextArea holding one feature per line, as CreatePricingSection passes them.
    /// The default is empty, so a tier added from the palette lists no features.
    /// </summary>
    public static LandingPageSubComponent CreatePricingTier(int order, string name = "Plan", string price = "$0/mo", string features = "") =>
        new()
        {
            SubComponentType = "PricingTier",
            Label = name,
            Order = order,
            Fields =
            [
                new LandingPageField { Key = "name", Label = "Name", FieldType = LandingPageFieldType.PlainText, Value = name },
                new LandingPageField { Key = "price", Label = "Price", FieldType = LandingPageFieldType.PlainText, Value = price },
                new LandingPageField { Key = "features", Label = "Features", FieldType = LandingPageFieldType.TextArea, Value = features },
                new LandingPageField { Key = "background_color", Label = "Background", FieldType = LandingPageFieldType.Color, Value = "" }
            ]
        };

    /// <summary>
    /// The caption fills the Label, the alt text and the caption field alike. linkedPageSlug goes
    /// into "linked_page_slug", which the presentation player sets to a slide page's slug. An empty
    /// imageUrl leaves the slide without a picture.
    /// </summary>
    public static LandingPageSubComponent CreateCarouselItem(int order, string imageUrl = "", string caption = "Slide", string linkedPageSlug = "") =>
        new()
        {
            SubComponentType = "CarouselItem",
            Label = caption,
            Order = order,
            Fields =
            [
                new LandingPageField { Key = "imageUrl", Label = "Image URL", FieldType = LandingPageFieldType.Image, Value = imageUrl, Placeholder = "https://..." },
                new LandingPageField { Key = "altText", Label = "Alt Text", FieldType = LandingPageFieldType.PlainText, Value = caption, Placeholder = "Image description..." },
                new LandingPageField { Key = "caption", Label = "Caption", FieldType = LandingPageFieldType.PlainText, Value = caption, Placeholder = "Slide caption..." },
                new LandingPageField { Key = "linked_page_slug", Label = "Linked Page", FieldType = LandingPageFieldType.PlainText, Value = linkedPageSlug, Placeholder = "Page slug..." },
                new LandingPageField { Key = "background_color", Label = "Background", FieldType = LandingPageFieldType.Color, Value = "" }
            ]
        };

    /// <summary>
    /// Every option is a string field, with yes/no values stored as "False" or "True". "link_type"
    /// defaults to "External", so linkUrl lands in "link_url" and "link_page_slug" starts empty.
    /// The templates that pass "#contact" or "#apply" still use the External type.
    /// </summary>
    public static LandingPageSubComponent CreateButton(int order, string text = "Click Here", string linkUrl = "",
        string baseColor = "", string fontColor = "")
    =>
        new()
        {
            SubComponentType = "Button",
            Label = text,
            Order = order,
            Fields =
            [
                new LandingPageField { Key = "text", Label = "Label", FieldType = LandingPageFieldType.PlainText, Value = text },
                new LandingPageField { Key = "icon", Label = "Icon Class", FieldType = LandingPageFieldType.PlainText, Value = "" },
                new LandingPageField
                {
                    Key = "icon_position",
                    Label = "Icon Position",
                    FieldType = LandingPageFieldType.Dropdown,
                    Value = "Left",
                    DropdownOptions = ["Left", "Right"]
                },
                new LandingPageField
                {
                    Key = "variant",
                    Label = "Variant",
                    FieldType = LandingPageFieldType.Dropdown,
                    Value = "Filled",
                    DropdownOptions = ["Filled", "Outlined", "Soft"]
                },
                new LandingPageField
                {
                    Key = "text_style",
                    Label = "Text Style",
                    FieldType = LandingPageFieldType.Dropdown,
                    Value = "Normal",
                    DropdownOptions = ["Normal", "Bold", "Italic", "BoldAndItalic"]
                },
                new LandingPageField
                {
                    Key = "size",
                    Label = "Size",
                    FieldType = LandingPageFieldType.Dropdown,
                    Value = "Medium",
                    DropdownOptions = ["Small", "Medium", "Large"]
                },
                new LandingPageField { Key = "base_color", Label = "Base Color", FieldType = LandingPageFieldType.Color, Value = baseColor },
                new LandingPageField { Key = "font_color", Label = "Font Color", FieldType = LandingPageFieldType.Color, Value = fontColor },
                new LandingPageField
                {
                    Key = "alignment",
                    Label = "Alignment",
                    FieldType = LandingPageFieldType.Dropdown,
                    Value = "Left",
                    DropdownOptions = ["Left", "Center", "Right"]
                },
                new LandingPageField
                {
                    Key = "animated_border",
                    Label = "Animated Border",
                    FieldType = LandingPageFieldType.Dropdown,
                    Value = "False",
                    DropdownOptions = ["False", "True"]
                },
                new LandingPageField
                {
                    Key = "animation_mode",
                    Label = "Animation Mode",
                    FieldType = LandingPageFieldType.Dropdown,
                    Value = "Circle",
                    DropdownOptions = ["Circle", "DiagonalSwipe", "CircleOnHover", "DiagonalSwipeOnHover"]
                },
                new LandingPageField { Key = "css_class", Label = "CSS Class", FieldType = LandingPageFieldType.PlainText, Value = "" },

                // Link configuration
                new LandingPageField
                {
                    Key = "link_type",
                    Label = "Link Type",
                    FieldType = LandingPageFieldType.Dropdown,
                    Value = "External",
                    DropdownOptions = ["External", "Page", "Anchor", "JavaScript", "ClosePopup"]
                },
                new LandingPageField { Key = "link_page_slug", Label = "Page", FieldType = LandingPageFieldType.PlainText, Value = "" },
                new LandingPageField { Key = "link_url", Label = "URL", FieldType = LandingPageFieldType.PlainText, Value = linkUrl },
                new LandingPageField
                {
                    Key = "open_in_new_tab",
                    Label = "Open in New Tab",
                    FieldType = LandingPageFieldType.Dropdown,
                    Value = "False",
                    DropdownOptions = ["False", "True"]
                }
            ]
        };

    /// <summary>
    /// The content is rich text. The alignment has to be "Left", "Center" or "Right" to match the
    /// dropdown, and nothing here checks it. The shadow numbers are strings within the stated
    /// ranges: for example, "shadow_y" starts at "2" within -40 to 40 and "shadow_blur" at "4"
    /// within 0 to 40.
    /// </summary>
    public static LandingPageSubComponent CreateTextBlock(int order, string label = "Text Block",
        string content = "<p>Enter your text here...</p>", string alignment = "Left", string cssClass = "")
    =>
        new()
        {
            SubComponentType = "Text",
            Label = label,
            Order = order,
            Fields =
            [
                new LandingPageField { Key = "content", Label = "Content", FieldType = LandingPageFieldType.RichText, Value = content, Placeholder = "Click in preview to edit" },
                new LandingPageField
                {
                    Key = "text_bold",
                    Label = "Bold",
                    FieldType = LandingPageFieldType.Dropdown,
                    Value = "False",
                    DropdownOptions = ["False", "True"]
                },
                new LandingPageField
                {
                    Key = "text_italic",
                    Label = "Italic",
                    FieldType = LandingPageFieldType.Dropdown,
                    Value = "False",
                    DropdownOptions = ["False", "True"]
                },
                new LandingPageField
                {
                    Key = "text_underline",
                    Label = "Underline",
                    FieldType = LandingPageFieldType.Dropdown,
                    Value = "False",
                    DropdownOptions = ["False", "True"]
                },
                new LandingPageField
                {
                    Key = "alignment",
                    Label = "Alignment",
                    FieldType = LandingPageFieldType.Dropdown,
                    Value = alignment,
                    DropdownOptions = ["Left", "Center", "Right"]
                },
                new LandingPageField
                {
                    Key = "shadow_enabled",
                    Label = "Drop Shadow",
                    FieldType = LandingPageFieldType.Dropdown,
                    Value = "False",
                    DropdownOptions = ["False", "True"]
                },
                new LandingPageField { Key = "shadow_x", Label = "Shadow X", FieldType = LandingPageFieldType.Number, Value = "0", Min = -40, Max = 40, Step = 1 },
                new LandingPageField { Key = "shadow_y", Label = "Shadow Y", FieldType = LandingPageFieldType.Number, Value = "2", Min = -40, Max = 40, Step = 1 },
                new LandingPageField { Key = "shadow_blur", Label = "Shadow Blur", FieldType = LandingPageFieldType.Number, Value = "4", Min = 0, Max = 40, Step = 1 },
                new LandingPageField { Key = "shadow_color", Label = "Shadow Color", FieldType = LandingPageFieldType.Color, Value = "#000000" },
                new LandingPageField { Key = "css_class", Label = "CSS Class", FieldType = LandingPageFieldType.PlainText, Value = cssClass }
            ]
        };

    /// <summary>
    /// columns and rows are stored with ToString, and the Min and Max of 1 to 12 are not enforced
    /// here. "column_widths" is a comma-separated list of percentages, one per column: "30,70" for
    /// two columns. The default "50,50" matches the default of two columns.
    /// </summary>
    public static LandingPageSubComponent CreateGridBlock(int order, string label = "Grid", int columns = 2,
        int rows = 1, string columnWidths = "50,50", string cssClass = "")
    =>
        new()
        {
            SubComponentType = "Grid",
            Label = label,
            Order = order,
            Fields =
            [
                new LandingPageField { Key = "columns", Label = "Columns", FieldType = LandingPageFieldType.Number, Value = columns.ToString(), Min = 1, Max = 12, Step = 1 },
                new LandingPageField { Key = "rows", Label = "Rows", FieldType = LandingPageFieldType.Number, Value = rows.ToString(), Min = 1, Max = 12, Step = 1 },
                new LandingPageField { Key = "column_widths", Label = "Column Widths %", FieldType = LandingPageFieldType.PlainText, Value = columnWidths, Placeholder = "e.g. 33,33,34" },
                new LandingPageField { Key = "gap", Label = "Gap (rem)", FieldType = LandingPageFieldType.Number, Value = "1", Min = 0, Max = 10, Step = 1 },
                new LandingPageField { Key = "width", Label = "Width %", FieldType = LandingPageFieldType.Number, Value = "100", Min = 10, Max = 100, Step = 1 },
                new LandingPageField
                {
                    Key = "alignment",
                    Label = "Alignment",
                    FieldType = LandingPageFieldType.Dropdown,
                    Value = "Center",
                    DropdownOptions = ["Left", "Center", "Right"]
                },
                new LandingPageField
                {
                    Key = "show_borders",
                    Label = "Show Borders",
                    FieldType = LandingPageFieldType.Dropdown,
                    Value = "True",
                    DropdownOptions = ["False", "True"]
                },
                new LandingPageField { Key = "css_class", Label = "CSS Class", FieldType = LandingPageFieldType.PlainText, Value = cssClass }
            ]
        };

    /// <summary>
    /// The Label is always "Image". "object_fit" offers the CSS object-fit keywords and defaults to
    /// "contain", which keeps the whole picture inside its box. A palette insert starts with an
    /// empty src and alt.
    /// </summary>
    public static LandingPageSubComponent CreateImageBlock(int order, string src = "", string alt = "", string cssClass = "") =>
        new()
        {
            SubComponentType = "Image",
            Label = "Image",
            Order = order,
            Fields =
            [
                new LandingPageField { Key = "src", Label = "Image", FieldType = LandingPageFieldType.Image, Value = src, Placeholder = "https://..." },
                new LandingPageField { Key = "alt", Label = "Alt Text", FieldType = LandingPageFieldType.PlainText, Value = alt },
                new LandingPageField
                {
                    Key = "object_fit",
                    Label = "Content fit",
                    FieldType = LandingPageFieldType.Dropdown,
                    Value = "contain",
                    DropdownOptions = ["contain", "cover", "fill", "none", "scale-down"]
                },
                new LandingPageField { Key = "css_class", Label = "CSS Class", FieldType = LandingPageFieldType.PlainText, Value = cssClass }
            ]
        };

    // ── Component Palette ───────────────────────────────────────

    /// <summary>A placeholder picture drawn as an inline SVG, so templates load nothing from the internet.</summary>
    private static string Placeholder(int width, int height, string background, string foreground, string text) =>
        $"data:image/svg+xml,%3Csvg xmlns='http://www.w3.org/2000/svg' width='{width}' height='{height}'%3E%3Crect width='100%25' height='100%25' fill='%23{background}'/%3E" +
        $"%3Ctext x='50%25' y='50%25' fill='%23{foreground}' font-family='sans-serif' font-size='{height / 6}' text-anchor='middle' dominant-baseline='middle'%3E{Uri.EscapeDataString(text)}%3C/text%3E%3C/svg%3E";

    /// <summary>
    /// Ten section entries come first, then eight sub-component entries marked IsSubComponent. Four
    /// of those name a ValidParentType that ties them to one section type, while Button, Text,
    /// Image and Grid set none. Each section entry reaches a factory through CreateSectionFromType,
    /// with Custom going through its default arm, and each sub-component entry has a case in
    /// CreateSubComponentFromType.
    /// </summary>
    public static List<LandingPageComponentDescriptor> GetComponentPalette() =>
    [
        new() { ComponentType = LandingPageComponentType.Header, Label = "Header", Icon = "bi-star" },
        new() { ComponentType = LandingPageComponentType.Features, Label = "Features", Icon = "bi-grid-3x3-gap" },
        new() { ComponentType = LandingPageComponentType.Content, Label = "Content", Icon = "bi-file-text" },
        new() { ComponentType = LandingPageComponentType.ImageText, Label = "Image & Text", Icon = "bi-image" },
        new() { ComponentType = LandingPageComponentType.Testimonials, Label = "Testimonials", Icon = "bi-chat-quote" },
        new() { ComponentType = LandingPageComponentType.Pricing, Label = "Pricing", Icon = "bi-currency-dollar" },
        new() { ComponentType = LandingPageComponentType.Contact, Label = "Contact", Icon = "bi-envelope" },
        new() { ComponentType = LandingPageComponentType.Footer, Label = "Footer", Icon = "bi-layout-text-window-reverse" },
        new() { ComponentType = LandingPageComponentType.Custom, Label = "Custom", Icon = "bi-puzzle" },
        new() { ComponentType = LandingPageComponentType.Carousel, Label = "Carousel", Icon = "bi-film" },
        new() { ComponentType = LandingPageComponentType.FeatureCard, Label = "Feature Card", Icon = "bi-card-text", IsSubComponent = true, ValidParentType = LandingPageSectionType.Features },
        new() { ComponentType = LandingPageComponentType.TestimonialCard, Label = "Testimonial Card", Icon = "bi-chat-left-quote", IsSubComponent = true, ValidParentType = LandingPageSectionType.Testimonials },
        new() { ComponentType = LandingPageComponentType.PricingTier, Label = "Pricing Tier", Icon = "bi-tag", IsSubComponent = true, ValidParentType = LandingPageSectionType.Pricing },
        new() { ComponentType = LandingPageComponentType.CarouselItem, Label = "Carousel Item", Icon = "bi-card-image", IsSubComponent = true, ValidParentType = LandingPageSectionType.Carousel },
        new() { ComponentType = LandingPageComponentType.Button, Label = "Button", Icon = "bi-link-45deg", IsSubComponent = true },
        new() { ComponentType = LandingPageComponentType.Text, Label = "Text", Icon = "bi-type", IsSubComponent = true },
        new() { ComponentType = LandingPageComponentType.Image, Label = "Image", Icon = "bi-image", IsSubComponent = true },
        new() { ComponentType = LandingPageComponentType.Grid, Label = "Grid", Icon = "bi-grid-3x2", IsSubComponent = true },
    ];

    /// <summary>
    /// Creates a section for a given component type.
    /// Types without a matching section factory produce a custom section.
    /// </summary>
    public static LandingPageSection CreateSectionFromType(LandingPageComponentType type, int order) => type switch
    {
        LandingPageComponentType.Header => CreateHeaderSection(order),
        LandingPageComponentType.Features => CreateFeaturesSection(order),
        LandingPageComponentType.Content => CreateContentSection(order, "Content"),
        LandingPageComponentType.ImageText => CreateImageTextSection(order),
        LandingPageComponentType.Testimonials => CreateTestimonialsSection(order),
        LandingPageComponentType.Pricing => CreatePricingSection(order),
        LandingPageComponentType.Contact => CreateContactSection(order),
        LandingPageComponentType.Footer => CreateFooterSection(order),
        LandingPageComponentType.Carousel => CreateCarouselSection(order),
        _ => CreateCustomSection(order)
    };

    /// <summary>
    /// Returns a sub-component for a given component type.
    /// </summary>
    public static LandingPageSubComponent CreateSubComponentFromType(LandingPageComponentType type, int order) => type switch
    {
        LandingPageComponentType.FeatureCard => CreateFeatureCard(order),
        LandingPageComponentType.TestimonialCard => CreateTestimonialCard(order),
        LandingPageComponentType.PricingTier => CreatePricingTier(order),
        LandingPageComponentType.CarouselItem => CreateCarouselItem(order),
        LandingPageComponentType.Button => CreateButton(order),
        LandingPageComponentType.Text => CreateTextBlock(order),
        LandingPageComponentType.Image => CreateImageBlock(order),
        LandingPageComponentType.Grid => CreateGridBlock(order),
        _ => throw new ArgumentException($"Not a sub-component type: {type}")
    };

    /// <summary>
    /// Migrates flat fields to SubComponents for backward-compatible sections.
    /// </summary>
    public static void MigrateFlatFieldsToSubComponents(LandingPageSection sec)
    {
        // Works in two passes. The first switch converts section-specific flat fields, and the
        // second converts numbered fields in list sections. Section types with no case in either
        // switch, such as Custom, pass through unchanged.
        switch (sec.SectionType)
        {
            // Header sections are converted whether or not they already have sub-components. The
            // helper appends after any that exist.
            case LandingPageSectionType.Header:
                MigrateHeaderToSubComponents(sec);
                break;
            // The new Text block goes in at index 0 with Order 0, but the other sub-components
            // keep their Order values. Only the ImageText image path below rewrites orders.
            case LandingPageSectionType.Content:
                // Migrate flat "body" to a Text sub-component
                if (sec.Fields.Any(f => f.Key == "body") &&
                    !sec.SubComponents.Any(sc => sc.SubComponentType == "Text"))
                {
                    // The Any check above guarantees a match, so bodyField is found here. Only the
                    // first "body" field moves, and any further ones stay in Fields.
                    var bodyField = sec.Fields.FirstOrDefault(f => f.Key == "body");
                    if (bodyField is not null)
                    {
                        // CreateTextBlock's defaults give the moved body Left alignment and no CSS
                        // class, and the stored value becomes the block's HTML content unchanged.
                        sec.SubComponents.Insert(0, CreateTextBlock(0, "Content", bodyField.Value));
                        sec.Fields.Remove(bodyField);
                    }
                }
                break;
            case LandingPageSectionType.Carousel:
                // Carousel sections need no migration
                break;
            // Either a flat body or a flat image is converted, never both in one call.
            case LandingPageSectionType.ImageText:
                // Migrate flat "body" to a Text sub-component
                if (sec.Fields.Any(f => f.Key == "body") &&
                    !sec.SubComponents.Any(sc => sc.SubComponentType == "Text"))
                {
                    var bodyField = sec.Fields.FirstOrDefault(f => f.Key == "body");
                    if (bodyField is not null)
                    {
                        sec.SubComponents.Insert(0, CreateTextBlock(0, "Content", bodyField.Value));
                        sec.Fields.Remove(bodyField);
                    }
                    // This break ends the call after moving only the body. If the section also has
                    // a flat image, that image moves on the next call, once the body field is gone
                    // and the first check fails.
                    break;
                }
                // Migrate flat "image"/"imageAlt" to an Image sub-component
                if (sec.Fields.Any(f => f.Key == "image") &&
                    !sec.SubComponents.Any(sc => sc.SubComponentType == "Image"))
                {
                    // A missing "image" or "imageAlt" field becomes an empty string. RemoveAll
                    // then deletes every "image" and "imageAlt" field, not just the first of each.
                    var imgValue = sec.Fields.FirstOrDefault(f => f.Key == "image")?.Value ?? "";
                    var altValue = sec.Fields.FirstOrDefault(f => f.Key == "imageAlt")?.Value ?? "";
                    // The image is inserted at the front so it comes before any text. The loop
                    // below then rewrites every Order to the list index, so a Text block at Order
                    // 0 moves to 1.
                    sec.SubComponents.Insert(0, CreateImageBlock(0, imgValue, altValue));
                    sec.Fields.RemoveAll(f => f.Key is "image" or "imageAlt");
                    // Renumber orders
                    for (int i = 0; i < sec.SubComponents.Count; i++)
                        sec.SubComponents[i].Order = i;
                }
                break;
            // Contact and Footer are converted only when the section has no sub-components at all.
            // A section with even one sub-component keeps its flat fields.
            case LandingPageSectionType.Contact:
                if (!sec.SubComponents.Any())
                {
                    MigrateContactToSubComponents(sec);
                }
                break;
            // Same all-or-nothing rule as Contact, handled by MigrateFooterToSubComponents.
            case LandingPageSectionType.Footer:
                if (!sec.SubComponents.Any())
                {
                    MigrateFooterToSubComponents(sec);
                }
                break;
        }

        // If already has sub-components, skip numbered-field migrations
        if (sec.SubComponents.Count > 0 &&
            sec.SectionType is LandingPageSectionType.Features or LandingPageSectionType.Testimonials or LandingPageSectionType.Pricing)
            return;

        // For the three list types, this point is reached only when they have no sub-components.
        // MigrateNumbered therefore appends to an empty list, and the new Order values match the
        // positions.
        switch (sec.SectionType)
        {
            case LandingPageSectionType.Features:
                // With the prefix "feature", matching uses the part of the key after the number,
                // and the key arguments are not used for matching: "feature2Desc" lands in group 2
                // under "Desc". The dictionary lookups below are case-sensitive, so a field
                // spelled "feature2desc" is removed but its value falls back to the default.
                MigrateNumbered(sec, "feature", "Title", "Desc",
                    (order, fields) =>
                    {
                        var t = fields.GetValueOrDefault("Title") ?? "Feature";
                        var d = fields.GetValueOrDefault("Desc") ?? "";
                        return CreateFeatureCard(order, t, d);
                    });
                break;
            case LandingPageSectionType.Testimonials:
                // An empty prefix switches MigrateNumbered to exact key-plus-number matching.
                // "Quote3" matches "quote" case-insensitively and is stored under the lower-case
                // "quote", so the lookups here find it.
                MigrateNumbered(sec, "", "quote", "author",
                    (order, fields) =>
                    {
                        var q = fields.GetValueOrDefault("quote") ?? "";
                        var a = fields.GetValueOrDefault("author") ?? "";
                        return CreateTestimonialCard(order, q, a);
                    });
                break;
            case LandingPageSectionType.Pricing:
                // The prefix path accepts any suffix, so "tier1Features" is collected even though
                // only "Name" and "Price" are passed as keys, and the factory reads it under
                // "Features".
                MigrateNumbered(sec, "tier", "Name", "Price",
                    (order, fields) =>
                    {
                        var n = fields.GetValueOrDefault("Name") ?? "Plan";
                        var p = fields.GetValueOrDefault("Price") ?? "";
                        var f = fields.GetValueOrDefault("Features") ?? "";
                        return CreatePricingTier(order, n, p, f);
                    });
                break;
        }
    }

    /// <summary>
    /// Groups numbered fields by their number, removes them from Fields and appends one
    /// sub-component per number in ascending order. With a prefix, a field matches when it starts
    /// with the prefix and number, ignoring case, and no further digit follows. Without a prefix,
    /// the whole key must equal key1 or key2 plus the number. Numbers outside 1 to 20 never match,
    /// and those fields stay.
    /// </summary>
    private static void MigrateNumbered(LandingPageSection sec, string prefix, string key1, string? key2,
        Func<int, Dictionary<string, string>, LandingPageSubComponent> factory)
    {
        // Matches are collected and removed only after the scan, because removing from sec.Fields
        // while the foreach walks it would break the enumeration.
        var fieldsToRemove = new List<LandingPageField>();
        // Keyed by number, so fields can arrive in any order. A later field with the same number
        // and sub-key overwrites the earlier value, and both fields are removed.
        var groups = new Dictionary<int, Dictionary<string, string>>();

        foreach (var field in sec.Fields)
        {
            // Match patterns like "feature1Title", "quote1", "Title1"
            bool matched = false;
            // Numbers are tried from 1 upward. The digit check stops "feature12" from matching n =
            // 1, because the character after "feature1" is "2". The loop goes on until n = 12,
            // where the key ends.
            for (int n = 1; n <= 20; n++)
            {
                var num = n.ToString();
                string? subKey = null;

                // Try prefix+num+suffix pattern (e.g. "feature1Title")
                if (!string.IsNullOrEmpty(prefix))
                {
                    if (field.Key.StartsWith(prefix + num, StringComparison.OrdinalIgnoreCase) &&
                        (field.Key.Length == prefix.Length + num.Length || !char.IsDigit(field.Key[prefix.Length + num.Length])))
                    {
                        // The sub-key keeps the field's own casing, so "FEATURE1TITLE" gives
                        // "TITLE". A key that is exactly "feature1" gives an empty sub-key, which
                        // no factory here reads.
                        subKey = field.Key[(prefix.Length + num.Length)..];
                        matched = true;
                    }
                }
                // Try key+num pattern (e.g. "Title1", "quote1")
                else
                {
                    foreach (var k in new[] { key1, key2 })
                    {
                        if (field.Key.Equals(k + num, StringComparison.OrdinalIgnoreCase))
                        {
                            // Here the sub-key is the key1 or key2 argument itself, not the
                            // field's spelling, so later lookups use the caller's casing.
                            subKey = k;
                            matched = true;
                            break;
                        }
                    }
                }

                if (matched && subKey is not null)
                {
                    if (!groups.ContainsKey(n)) groups[n] = new Dictionary<string, string>();
                    groups[n][subKey] = field.Value;
                    fieldsToRemove.Add(field);
                    // Once a field is grouped, this break stops the number search for it, so a
                    // field is counted under at most one number.
                    break;
                }
            }
        }

        // Remove migrated fields
        foreach (var f in fieldsToRemove)
            sec.Fields.Remove(f);

        // Create sub-components in order
        int order = 0;
        // Orders restart at 0 and skip gaps: groups 1, 3 and 7 become sub-components with Order 0,
        // 1 and 2.
        foreach (var group in groups.OrderBy(x => x.Key))
        {
            sec.SubComponents.Add(factory(order++, group.Value));
        }
    }

    /// <summary>
    /// The helper appends after any existing sub-components and continues Order from the current
    /// count, so two existing blocks make the migrated heading Order 2.
    /// </summary>
    private static void MigrateHeaderToSubComponents(LandingPageSection sec)
    {
        // Check if there are legacy CTA/text fields to migrate
        if (!sec.Fields.Any(f => f.Key is "heading" or "subheading" or "ctaLabel")) return;

        var heading = sec.Fields.FirstOrDefault(f => f.Key == "heading");
        var subheading = sec.Fields.FirstOrDefault(f => f.Key == "subheading");
        var ctaLabel = sec.Fields.FirstOrDefault(f => f.Key == "ctaLabel");
        var ctaLink = sec.Fields.FirstOrDefault(f => f.Key == "ctaLink");
        var ctaBgColor = sec.Fields.FirstOrDefault(f => f.Key == "ctaBgColor");
        var ctaTextColor = sec.Fields.FirstOrDefault(f => f.Key == "ctaTextColor");
        // subIndex grows only when a block is added, so a missing heading lets the subheading take
        // its place in the numbering.
        var subIndex = sec.SubComponents.Count;

        if (heading is not null)
        {
            // The heading value becomes the block content as it stands, with no wrapping, while
            // the subheading below is HTML-encoded and wrapped in a paragraph.
            sec.SubComponents.Add(CreateTextBlock(subIndex++, "Heading", heading.Value, "Center"));
            sec.Fields.Remove(heading);
        }

        // Remove legacy headingColor
        var headingColor = sec.Fields.FirstOrDefault(f => f.Key == "headingColor");
        // headingColor is dropped and not carried into the new block. The same happens to
        // subheadingColor below.
        if (headingColor is not null) sec.Fields.Remove(headingColor);

        if (subheading is not null)
        {
            // "rennedex-lp-hero-sub" is the same class CreateHeaderSection gives its subheading, so
            // migrated and newly created headers share styling.
            sec.SubComponents.Add(CreateTextBlock(subIndex++, "Subheading", $"<p>{System.Web.HttpUtility.HtmlEncode(subheading.Value)}</p>", "Center", "rennedex-lp-hero-sub"));
            sec.Fields.Remove(subheading);
        }

        // Remove legacy subheadingColor
        var subheadingColor = sec.Fields.FirstOrDefault(f => f.Key == "subheadingColor");
        if (subheadingColor is not null) sec.Fields.Remove(subheadingColor);

        // A blank CTA label creates no button and leaves ctaLabel, ctaLink and the colour fields
        // in place. The colour defaults apply only when a field is missing: a present but empty
        // ctaBgColor is passed through as empty.
        if (ctaLabel is not null && !string.IsNullOrWhiteSpace(ctaLabel.Value))
        {
            var btn = CreateButton(subIndex++, ctaLabel.Value,
                ctaLink?.Value ?? "",
                ctaBgColor?.Value ?? "#0d6efd",
                ctaTextColor?.Value ?? "#ffffff");
            sec.SubComponents.Add(btn);
            // ctaBorderRadius and ctaScale are deleted without their values reaching the button,
            // which keeps CreateButton's defaults for its other options.
            foreach (var key in new[] { "ctaLabel", "ctaLink", "ctaBgColor", "ctaTextColor", "ctaBorderRadius", "ctaScale" })
            {
                var field = sec.Fields.FirstOrDefault(x => x.Key == key);
                if (field is not null) sec.Fields.Remove(field);
            }
        }
    }


    /// <summary>
    /// Called only when the section has no sub-components, so numbering from 0 keeps positions and
    /// orders in step. Fields other than these three stay in Fields.
    /// </summary>
    private static void MigrateContactToSubComponents(LandingPageSection sec)
    {
        var heading = sec.Fields.FirstOrDefault(f => f.Key == "heading");
        var description = sec.Fields.FirstOrDefault(f => f.Key == "description");
        var email = sec.Fields.FirstOrDefault(f => f.Key == "email");
        var idx = 0;
        if (heading is not null)
        {
            // The heading and description are HTML-encoded before wrapping, so stored text shows
            // literally: "A & B" becomes "A &amp; B". An empty heading or description still
            // produces a block, and only the email is skipped when blank.
            sec.SubComponents.Add(CreateTextBlock(idx++, "Heading", $"<h2>{System.Web.HttpUtility.HtmlEncode(heading.Value)}</h2>", "Center"));
            sec.Fields.Remove(heading);
        }
        if (description is not null)
        {
            sec.SubComponents.Add(CreateTextBlock(idx++, "Description", $"<p>{System.Web.HttpUtility.HtmlEncode(description.Value)}</p>", "Center"));
            sec.Fields.Remove(description);
        }
        if (email is not null && !string.IsNullOrWhiteSpace(email.Value))
        {
            // The address is attribute-encoded for the mailto href and HTML-encoded separately for
            // the visible link text.
            var encoded = System.Web.HttpUtility.HtmlAttributeEncode(email.Value);
            var displayed = System.Web.HttpUtility.HtmlEncode(email.Value);
            sec.SubComponents.Add(CreateTextBlock(idx++, "Email", $"<p><a href=\"mailto:{encoded}\">{displayed}</a></p>", "Center", "rennedex-lp-contact-email"));
            sec.Fields.Remove(email);
        }
    }

    private static void MigrateFooterToSubComponents(LandingPageSection sec)
    {
        var links = sec.Fields.FirstOrDefault(f => f.Key == "links");
        var copyright = sec.Fields.FirstOrDefault(f => f.Key == "copyright");
        var idx = 0;
        if (links is not null)
        {
            sec.SubComponents.Add(CreateTextBlock(idx++, "Footer Links", links.Value, "Center", "rennedex-lp-footer-links"));
            sec.Fields.Remove(links);
        }
        if (copyright is not null)
        {
            sec.SubComponents.Add(CreateTextBlock(idx++, "Copyright", $"<p>{System.Web.HttpUtility.HtmlEncode(copyright.Value)}</p>", "Center", "rennedex-lp-footer-copyright"));
            sec.Fields.Remove(copyright);
        }
    }
}
