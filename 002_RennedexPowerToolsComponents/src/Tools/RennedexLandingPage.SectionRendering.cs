/*
 * Builds the Blazor render fragments for each landing-page section type, and the CSS that scopes a
 * page theme under a selector. RenderSection dispatches on the section type. The card-grid
 * sections read fields by key through GetFieldValue and GetSubFieldValue, emit one card per
 * qualifying sub-component tagged with data-field-key, data-subcomponent-id and data-tracking-id,
 * and then append RenderSubComponents. Carousel sections get their index and play state from
 * GetCarouselIndex and GetCarouselIsPlaying keyed by section id, and report changes back through
 * OnCarouselIndexChanged and the key and wheel handlers. A carousel slide can embed another open
 * tab's page by slug, rendering its sections through RenderSection again, with
 * LinkedPageLeadsToCycle walking the shared _tabs list first.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Theming;
using Rennedex.PowerTools.Entities;
using Rennedex.PowerTools.Components.Animation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Returns CSS for a built-in theme scoped under selector. Only the exact, case-sensitive names
    /// "Dark" and "Nord" go to IsaDemoThemes; every other name, null included, gets the fixed light
    /// palette written below.
    /// </summary>
    private static string BuildBuiltInThemeCss(string selector, string themeName)
    {
        if (themeName is "Dark" or "Nord")
        {
            var tempId = "rennedex-lp-theme-tmp";
            var css = IsaDemoThemes.GetComponentScopedCss(tempId, themeName);
            // The scoped CSS is generated for a placeholder id, and each "#rennedex-lp-theme-tmp"
            // in it is then rewritten to the caller's selector. Rules that don't use that exact
            // prefix keep the placeholder and match nothing.
            return css.Replace("#" + tempId, selector);
        }

        // Light palette: one block sets the --isa-* custom properties plus background and text
        // color on the selector element, so its descendants inherit them.
        var sb = new System.Text.StringBuilder();
        sb.Append(selector).AppendLine(" {");
        sb.AppendLine("  --isa-color-primary: #0d6efd;");
        sb.AppendLine("  --isa-color-secondary: #6c757d;");
        sb.AppendLine("  --isa-color-success: #198754;");
        sb.AppendLine("  --isa-color-danger: #dc3545;");
        sb.AppendLine("  --isa-color-warning: #ffc107;");
        sb.AppendLine("  --isa-color-info: #0dcaf0;");
        sb.AppendLine("  --isa-color-text: #212529;");
        sb.AppendLine("  --isa-color-text-muted: #6c757d;");
        sb.AppendLine("  --isa-color-bg: #ffffff;");
        sb.AppendLine("  --isa-color-bg-light: #f8f9fa;");
        sb.AppendLine("  --isa-color-border: #dee2e6;");
        sb.AppendLine("  --isa-color-border-focus: #86b7fe;");
        sb.AppendLine("  --isa-color-disabled-bg: #e9ecef;");
        sb.AppendLine("  --isa-color-disabled-text: #6c757d;");
        sb.AppendLine("  --isa-color-track-bg: #dee2e6;");
        sb.AppendLine("  --isa-color-body-bg: #ffffff;");
        sb.AppendLine("  --isa-color-body: #212529;");
        sb.AppendLine("  --isa-focus-shadow: rgba(13,110,253,0.25);");
        sb.AppendLine("  --isa-color-hover-bg: #e9ecef;");
        sb.AppendLine("  --isa-color-selected-bg: #e2e6ea;");
        sb.AppendLine("  --isa-color-active-bg: #d3d7db;");
        sb.AppendLine("  --isa-color-primary-hover: #0b5ed7;");
        sb.AppendLine("  --isa-color-danger-bg: #f8d7da;");
        sb.AppendLine("  --isa-color-surface: #f8f9fa;");
        sb.AppendLine("  --isa-color-surface-alt: #f8f9fa;");
        sb.AppendLine("  --isa-color-surface-hover: #e9ecef;");
        sb.AppendLine("  --isa-color-primary-light: #e2e6ea;");
        sb.AppendLine("  background-color: #ffffff;");
        sb.AppendLine("  color: #212529;");
        sb.AppendLine("}");
        // Re-declares four variables directly on carousel arrows and dots, so these controls keep
        // the light values even if an element between them and the selector sets others.
        sb.Append(selector).AppendLine(" .rennedex-carousel-arrow,");
        sb.Append(selector).AppendLine(" .rennedex-carousel-dot {");
        sb.AppendLine("  --isa-color-bg: #ffffff;");
        sb.AppendLine("  --isa-color-text: #212529;");
        sb.AppendLine("  --isa-color-border: #dee2e6;");
        sb.AppendLine("  --isa-color-primary: #0d6efd;");
        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>
    /// Maps the user's theme onto the --isa-* variables under selector. Values are written
    /// verbatim, and a null one yields an empty declaration. Variables not set here, such as
    /// --isa-color-secondary, are left to whatever an enclosing element defines.
    /// </summary>
    private static string BuildCustomThemeCss(string selector, LandingPageContentTheme theme)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(selector).AppendLine(" {");
        sb.AppendLine($"  --isa-color-primary: {theme.Primary};");
        sb.AppendLine($"  --isa-color-text: {theme.TextColor};");
        sb.AppendLine($"  --isa-color-text-muted: {theme.TextMuted};");
        sb.AppendLine($"  --isa-color-bg: {theme.Background};");
        sb.AppendLine($"  --isa-color-bg-light: {theme.Surface};");
        sb.AppendLine($"  --isa-color-border: {theme.Border};");
        sb.AppendLine($"  --isa-color-hover-bg: {theme.HoverBg};");
        sb.AppendLine($"  --isa-color-body-bg: {theme.Background};");
        sb.AppendLine($"  --isa-color-body: {theme.TextColor};");
        sb.AppendLine($"  --isa-color-surface: {theme.Surface};");
        sb.AppendLine($"  --isa-color-surface-alt: {theme.Surface};");
        sb.AppendLine($"  --isa-color-surface-hover: {theme.HoverBg};");
        sb.AppendLine($"  background-color: {theme.Background};");
        sb.AppendLine($"  color: {theme.TextColor};");
        sb.AppendLine("}");
        // CustomCss is placed after the generated block, so its rules win over it on equal
        // specificity.
        if (!string.IsNullOrWhiteSpace(theme.CustomCss))
            sb.AppendLine(theme.CustomCss);
        return sb.ToString();
    }

    /// <summary>
    /// Returns the value of the first field whose Key equals key (ordinal, case-sensitive). A
    /// missing field or a null value gives "", so callers can test with IsNullOrWhiteSpace and need
    /// no null checks. With duplicate keys the first one wins.
    /// </summary>
    private string GetFieldValue(LandingPageSection section, string key)
        => section.Fields.FirstOrDefault(f => f.Key == key)?.Value ?? "";

    /// <summary>
    /// Same lookup as GetFieldValue, applied to a sub-component's fields.
    /// </summary>
    private string GetSubFieldValue(LandingPageSubComponent sc, string key)
        => sc.Fields.FirstOrDefault(f => f.Key == key)?.Value ?? "";

    /// <summary>
    /// Adds an inline background-color only when background_color is non-blank, and seq advances
    /// only in that case, so the caller's next sequence numbers stay consecutive. Callers invoke it
    /// before the card's first child, because Blazor accepts attributes only directly after
    /// OpenElement.
    /// </summary>
    private void AddCardBackgroundAttrs(RenderTreeBuilder builder, ref int seq, LandingPageSubComponent sc)
    {
        var bg = GetSubFieldValue(sc, "background_color");
        if (!string.IsNullOrWhiteSpace(bg))
            builder.AddAttribute(seq++, "style", $"background-color:{bg}");
    }

    private RenderFragment RenderTemplateThumbnail(LandingPageTemplate t) => builder =>
    {
        // Unknown template ids fall back to the generic thumbnail. The chosen string is inserted
        // as raw markup, not as escaped text.
        var html = t.Id switch
        {
            "business-landing" => BusinessLandingThumb,
            "product-showcase" => ProductShowcaseThumb,
            "portfolio" => PortfolioThumb,
            "minimal" => MinimalThumb,
            "recruitment" => RecruitmentThumb,
            "presentation" => PresentationThumb,
            _ => GenericThumb
        };
        builder.AddMarkupContent(0, html);
    };

    /// <summary>
    /// Custom and any unlisted section type both render through RenderCustom.
    /// </summary>
    private RenderFragment RenderSection(LandingPageSection section) => section.SectionType switch
    {
        LandingPageSectionType.Header => RenderHeader(section),
        LandingPageSectionType.Features => RenderFeatures(section),
        LandingPageSectionType.Content => RenderContent(section),
        LandingPageSectionType.ImageText => RenderImageText(section),
        LandingPageSectionType.Testimonials => RenderTestimonials(section),
        LandingPageSectionType.Pricing => RenderPricing(section),
        LandingPageSectionType.Contact => RenderContact(section),
        LandingPageSectionType.Footer => RenderFooter(section),
        LandingPageSectionType.Carousel => RenderCarousel(section),
        LandingPageSectionType.Custom => RenderCustom(section),
        _ => RenderCustom(section)
    };

    private RenderFragment RenderHeader(LandingPageSection s) => builder =>
    {
        // The hero wrapper has no fields of its own; all of its content comes from
        // RenderSubComponents.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rennedex-lp-hero-inner");
        builder.AddContent(2, RenderSubComponents(s));
        builder.CloseElement();
    };

    private RenderFragment RenderFeatures(LandingPageSection s) => builder =>
    {
        // The heading h2 is emitted even when empty, so the element carrying its data-field-key is
        // always present.
        var heading = GetFieldValue(s, "heading");
        builder.OpenElement(0, "h2");
        builder.AddAttribute(1, "data-field-key", "heading");
        builder.AddContent(2, heading);
        builder.CloseElement();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "rennedex-lp-features-grid");
        // Card sequence numbers start after the fixed ones and grow with each element and
        // attribute emitted, so they depend on how many cards pass the filters.
        var si = 5;
        foreach (var sc in s.SubComponents.OrderBy(c => c.Order))
        {
            // Editor-hidden cards never show. Cards with IsVisible false are dropped only in View
            // mode, so Edit mode still shows them.
            if (sc.IsEditorHidden || (!sc.IsVisible && Mode == LandingPageMode.View)) continue;
            var title = GetSubFieldValue(sc, "title");
            var desc = GetSubFieldValue(sc, "description");
            // A card is skipped only when title and description are both blank; either one is
            // enough to render it.
            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(desc)) continue;
            builder.OpenElement(si++, "div");
            builder.AddAttribute(si++, "class", "rennedex-lp-feature-card");
            builder.AddAttribute(si++, "data-subcomponent-id", sc.Id);
            builder.AddAttribute(si++, "data-tracking-id", sc.TrackingId);
            AddCardBackgroundAttrs(builder, ref si, sc);
            if (Mode == LandingPageMode.Edit) builder.AddMarkupContent(si++, DragHandleMarkup);
            builder.OpenElement(si++, "div");
            builder.AddAttribute(si++, "class", "rennedex-lp-text-block rennedex-lp-text-block--feature-title");
            builder.AddAttribute(si++, "data-field-key", "title");
            builder.AddContent(si++, title);
            builder.CloseElement();
            builder.OpenElement(si++, "div");
            builder.AddAttribute(si++, "class", "rennedex-lp-text-block rennedex-lp-text-block--feature-desc");
            builder.AddAttribute(si++, "data-field-key", "description");
            builder.AddContent(si++, desc);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        // After the grid closes, the RenderSubComponents output follows as a sibling and continues
        // the same sequence counter.
        builder.AddContent(si++, RenderSubComponents(s));
    };

    private RenderFragment RenderContent(LandingPageSection s) => builder =>
    {
        builder.AddContent(0, RenderSubComponents(s));
    };

    private RenderFragment RenderImageText(LandingPageSection s) => builder =>
    {
        // Any casing of "Right" flips the layout. Every other value, empty included, leaves only
        // the base class followed by a trailing space.
        var layout = GetFieldValue(s, "layout");
        var isRight = layout.Equals("Right", StringComparison.OrdinalIgnoreCase);
        // Only top-level sub-components are split here. An item counts as an image exactly when
        // its SubComponentType is "Image" (case-sensitive); everything else goes to the text
        // column.
        var topLevel = s.SubComponents.Where(sc => string.IsNullOrEmpty(sc.ParentSubComponentId)).ToList();
        var imageItems = topLevel.Where(sc => sc.SubComponentType == "Image").ToList();
        var contentItems = topLevel.Where(sc => sc.SubComponentType != "Image").ToList();
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rennedex-lp-imagetext-grid " + (isRight ? "layout-right" : ""));
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "rennedex-lp-imagetext-img-col");
        if (imageItems.Count > 0)
        {
            builder.AddContent(4, RenderSubComponentsList(s, imageItems));
        }
        else
        {
            // With no image items, the column still gets a grey 200px placeholder, so the
            // two-column grid keeps its shape.
            builder.AddMarkupContent(4, "<div class=\"rennedex-lp-imagetext-img\" style=\"background:#ddd;min-height:200px;border-radius:8px;\"></div>");
        }
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "rennedex-lp-imagetext-text-col");
        builder.AddContent(7, RenderSubComponentsList(s, contentItems));
        builder.CloseElement();
        builder.CloseElement();
    };

    private RenderFragment RenderTestimonials(LandingPageSection s) => builder =>
    {
        var heading = GetFieldValue(s, "heading");
        builder.OpenElement(0, "h2");
        builder.AddAttribute(1, "data-field-key", "heading");
        builder.AddContent(2, heading);
        builder.CloseElement();
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "rennedex-lp-testimonials-grid");
        var si = 5;
        foreach (var sc in s.SubComponents.OrderBy(c => c.Order))
        {
            // Same visibility rule as the feature cards. A testimonial needs a quote; an author
            // alone does not render a card.
            if (sc.IsEditorHidden || (!sc.IsVisible && Mode == LandingPageMode.View)) continue;
            var quote = GetSubFieldValue(sc, "quote");
            var author = GetSubFieldValue(sc, "author");
            if (string.IsNullOrWhiteSpace(quote)) continue;
            builder.OpenElement(si++, "div");
            builder.AddAttribute(si++, "class", "rennedex-lp-testimonial");
            builder.AddAttribute(si++, "data-subcomponent-id", sc.Id);
            builder.AddAttribute(si++, "data-tracking-id", sc.TrackingId);
            AddCardBackgroundAttrs(builder, ref si, sc);
            if (Mode == LandingPageMode.Edit) builder.AddMarkupContent(si++, DragHandleMarkup);
            builder.OpenElement(si++, "div");
            builder.AddAttribute(si++, "class", "rennedex-lp-text-block rennedex-lp-text-block--testimonial-quote");
            builder.AddAttribute(si++, "data-field-key", "quote");
            // The quote is wrapped in literal double quotes as text content, so Blazor escapes it
            // like any other text.
            builder.AddContent(si++, "\"" + quote + "\"");
            builder.CloseElement();
            builder.OpenElement(si++, "div");
            builder.AddAttribute(si++, "class", "rennedex-lp-text-block rennedex-lp-text-block--testimonial-author");
            builder.AddAttribute(si++, "data-field-key", "author");
            builder.AddContent(si++, author);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddContent(si++, RenderSubComponents(s));
    };

    private RenderFragment RenderPricing(LandingPageSection s) => builder =>
    {
        var heading = GetFieldValue(s, "heading");
        builder.OpenElement(0, "h2");
        builder.AddAttribute(1, "data-field-key", "heading");
        builder.AddContent(2, heading);
        builder.CloseElement();
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "rennedex-lp-pricing-grid");
        var si = 5;
        foreach (var sc in s.SubComponents.OrderBy(c => c.Order))
        {
            // Same visibility rule as the other grids. A plan without a name is skipped even if it
            // has a price or features.
            if (sc.IsEditorHidden || (!sc.IsVisible && Mode == LandingPageMode.View)) continue;
            var name = GetSubFieldValue(sc, "name");
            var price = GetSubFieldValue(sc, "price");
            var features = GetSubFieldValue(sc, "features");
            if (string.IsNullOrWhiteSpace(name)) continue;
            builder.OpenElement(si++, "div");
            builder.AddAttribute(si++, "class", "rennedex-lp-pricing-card");
            builder.AddAttribute(si++, "data-subcomponent-id", sc.Id);
            builder.AddAttribute(si++, "data-tracking-id", sc.TrackingId);
            AddCardBackgroundAttrs(builder, ref si, sc);
            if (Mode == LandingPageMode.Edit) builder.AddMarkupContent(si++, DragHandleMarkup);
            builder.OpenElement(si++, "div");
            builder.AddAttribute(si++, "class", "rennedex-lp-text-block rennedex-lp-text-block--pricing-name");
            builder.AddAttribute(si++, "data-field-key", "name");
            builder.AddContent(si++, name);
            builder.CloseElement();
            builder.OpenElement(si++, "div");
            builder.AddAttribute(si++, "class", "rennedex-lp-text-block rennedex-lp-text-block--pricing-price");
            builder.AddAttribute(si++, "data-field-key", "price");
            builder.AddContent(si++, price);
            builder.CloseElement();
            // Each non-empty line of features becomes one list item, trimmed and HTML-encoded,
            // which keeps the text from being read as markup when the list is inserted raw below.
            // For example, "Basic\n\n 5 users \r" gives <li>Basic</li><li>5 users</li>. A line of
            // only spaces survives the split and yields an empty <li></li>.
            var featureItems = features.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(f => "<li>" + System.Web.HttpUtility.HtmlEncode(f.Trim()) + "</li>");
            var featureHtml = string.Join("", featureItems);
            builder.AddMarkupContent(si++, "<ul class=\"rennedex-lp-text-block rennedex-lp-text-block--pricing-features\" data-field-key=\"features\">" + featureHtml + "</ul>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddContent(si++, RenderSubComponents(s));
    };

    private RenderFragment RenderContact(LandingPageSection s) => builder =>
    {
        builder.AddContent(0, RenderSubComponents(s));
    };

    private RenderFragment RenderFooter(LandingPageSection s) => builder =>
    {
        builder.AddContent(0, RenderSubComponents(s));
    };

    private RenderFragment RenderCarousel(LandingPageSection s) => builder =>
    {
        var heading = GetFieldValue(s, "heading");
        // Unlike the grid sections, the carousel emits its heading only when it is non-blank.
        if (!string.IsNullOrWhiteSpace(heading))
        {
            builder.OpenElement(0, "h2");
            builder.AddAttribute(1, "data-field-key", "heading");
            builder.AddContent(2, heading);
            builder.CloseElement();
        }

        // Missing settings fall back to a default-constructed LandingPageCarouselSettings.
        var cs = s.CarouselSettings ?? new LandingPageCarouselSettings();
        var sectionId = s.Id;
        // Slides follow the same visibility rule as cards, in Order. This list drives both the
        // slide count and the slides rendered.
        var visibleItems = s.SubComponents
            .OrderBy(c => c.Order)
            .Where(c => !c.IsEditorHidden && (c.IsVisible || Mode != LandingPageMode.View))
            .ToList();
        // slideCount is at least 1 so that Math.Clamp never gets max below min, which would throw.
        // With 0 slides the index clamps to 0; with 3 slides, 7 clamps to 2 and -1 clamps to 0.
        var slideCount = Math.Max(1, visibleItems.Count);
        var currentIndex = Math.Clamp(GetCarouselIndex(sectionId), 0, slideCount - 1);
        var autoPlay = GetCarouselIsPlaying(sectionId, cs);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "rennedex-lp-carousel-wrap");

        var wrapStyle = "position:relative;outline:none;";
        // Keyboard and wheel navigation are wired only when playback controls are shown outside
        // Edit mode. tabindex makes the wrapper focusable so it can receive keydown, and the
        // handlers capture this render's slideCount and Loop.
        if (cs.ShowPlaybackControls && Mode != LandingPageMode.Edit)
        {
            builder.AddAttribute(5, "tabindex", 0);
            builder.AddAttribute(50, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnCarouselKeyDown(e, sectionId, slideCount, cs.Loop)));
            builder.AddAttribute(51, "onwheel", EventCallback.Factory.Create<WheelEventArgs>(this, e => OnCarouselWheel(e, sectionId, slideCount, cs.Loop)));
            // Preventing the default wheel action stops the page from scrolling while the wheel is
            // over the carousel.
            builder.AddEventPreventDefaultAttribute(52, "onwheel", true);
        }

        builder.AddAttribute(53, "style", wrapStyle);

        builder.OpenComponent<Rennedex.PowerTools.Components.Image.RennedexCarousel>(6);
        builder.AddAttribute(7, "Width", "100%");
        builder.AddAttribute(8, "Height", cs.CarouselHeight);
        builder.AddAttribute(9, "AutoPlay", autoPlay);
        builder.AddAttribute(10, "AutoPlayInterval", cs.AutoPlayInterval);
        builder.AddAttribute(11, "Loop", cs.Loop);
        builder.AddAttribute(12, "ShowArrows", cs.ShowArrows);
        builder.AddAttribute(13, "ShowPagination", cs.ShowPagination);
        builder.AddAttribute(14, "TransitionSpeed", cs.TransitionSpeed);
        builder.AddAttribute(15, "PauseOnHover", cs.PauseOnHover);
        builder.AddAttribute(16, "Frameless", true);
        builder.AddAttribute(17, "SelectedIndex", currentIndex);
        // The carousel reports each new index to OnCarouselIndexChanged together with this
        // section's id.
        builder.AddAttribute(18, "SelectedIndexChanged", EventCallback.Factory.Create<int>(this, (int idx) => OnCarouselIndexChanged(sectionId, idx)));
        // Each visible item becomes one RennedexCarouselItem whose content RenderCarouselSlide
        // fills. The foreach variable is fresh on each iteration, so each slide lambda sees its
        // own item.
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(inner =>
        {
            var seq = 0;
            foreach (var item in visibleItems)
            {
                inner.OpenComponent<Rennedex.PowerTools.Components.Image.RennedexCarouselItem>(seq++);
                inner.AddAttribute(seq++, "ChildContent", (RenderFragment)(slide =>
                {
                    RenderCarouselSlide(slide, item);
                }));
                inner.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // Playback controls render inside the wrapper, after the carousel, under the same
        // condition as the key and wheel handlers.
        if (cs.ShowPlaybackControls && Mode != LandingPageMode.Edit)
            RenderCarouselPlaybackControls(builder, 30, sectionId, cs, slideCount, currentIndex, autoPlay);

        builder.CloseElement();

        builder.AddContent(40, RenderSubComponents(s));
    };

    /// <summary>
    /// True when following carousel page links from the given slug reaches a page already on the path.
    /// </summary>
    private bool LinkedPageLeadsToCycle(string slug, HashSet<string> path)
    {
        // Depth-first walk in which path holds the current chain, so a slug already on it means
        // the chain loops back. Example: A's carousel links B, and B's links A. Checking B from an
        // empty path adds B, follows to A and adds A, then follows to B, which is already present,
        // so the result is true. The slug is removed on the way back, so two separate routes to
        // one page (A→B and A→C→B) do not count as a cycle.
        if (!path.Add(slug)) return true;
        // Slugs compare case-insensitively, matching the comparer of the set the caller passes in.
        // A slug with no open tab ends that branch with false.
        var tab = _tabs.FirstOrDefault(t => string.Equals(t.Document.Metadata.Slug, slug, StringComparison.OrdinalIgnoreCase));
        if (tab != null)
        {
            // Only what RenderCarouselSlide and RenderCarousel render is followed: hidden sections
            // and slides never render their linked pages.
            foreach (var sec in tab.Document.Sections.Where(x => x.SectionType == LandingPageSectionType.Carousel && !x.IsEditorHidden && (x.IsVisible || Mode != LandingPageMode.View)))
            {
                foreach (var sc in sec.SubComponents.Where(c => !c.IsEditorHidden && (c.IsVisible || Mode != LandingPageMode.View)))
                {
                    var next = GetSubFieldValue(sc, "linked_page_slug");
                    if (!string.IsNullOrWhiteSpace(next) && LinkedPageLeadsToCycle(next, path)) return true;
                }
            }
        }
        path.Remove(slug);
        return false;
    }

    private void RenderCarouselSlide(RenderTreeBuilder slide, LandingPageSubComponent item)
    {
        var linkedSlug = GetSubFieldValue(item, "linked_page_slug");

        if (!string.IsNullOrWhiteSpace(linkedSlug))
        {
            // The linked page is embedded only if a tab with that slug exists and following its
            // links never loops; otherwise the item falls through to an ordinary image slide. The
            // path starts empty, so a page that links to itself is caught when its own carousel is
            // walked.
            var linkedTab = _tabs.FirstOrDefault(t => string.Equals(t.Document.Metadata.Slug, linkedSlug, StringComparison.OrdinalIgnoreCase));
            if (linkedTab != null && !LinkedPageLeadsToCycle(linkedSlug, new HashSet<string>(StringComparer.OrdinalIgnoreCase)))
            {
                slide.OpenElement(0, "div");
                slide.AddAttribute(1, "class", "rennedex-lp-carousel-linked-page");
                slide.AddAttribute(2, "data-subcomponent-id", item.Id);
                slide.AddAttribute(3, "style", "width:100%;height:100%;overflow:auto;");
                var si = 4;
                // The linked page's sections render in Order through RenderSection, under the same
                // hidden and visible rule, inside a scrollable box that fills the slide. The
                // return that follows leaves out the image and the caption.
                foreach (var sec in linkedTab.Document.Sections.OrderBy(x => x.Order))
                {
                    if (sec.IsEditorHidden || (!sec.IsVisible && Mode == LandingPageMode.View)) continue;
                    slide.AddContent(si++, RenderSection(sec));
                }
                slide.CloseElement();
                return;
            }
        }

        var imgUrl = GetSubFieldValue(item, "imageUrl");
        var alt = GetSubFieldValue(item, "altText");
        var caption = GetSubFieldValue(item, "caption");
        // Image settings are looked up under the "imageUrl" key. A null dictionary or a missing
        // entry gives null, which selects the plain image below.
        var imgSettings = item.ImageSettings?.GetValueOrDefault("imageUrl");

        // Any Effect other than "None" wraps the image in RennedexAnimationEffect, and that image
        // takes its object-fit from the settings.
        if (imgSettings is not null && imgSettings.Effect != "None")
        {
            slide.OpenComponent<RennedexAnimationEffect>(0);
            // Effect must be "None" or the exact name of an RennedexEffect member. Enum.Parse is
            // case-sensitive here and throws ArgumentException for any other string.
            slide.AddAttribute(1, "Effect", Enum.Parse<RennedexEffect>(imgSettings.Effect));
            slide.AddAttribute(2, "Color", imgSettings.EffectColor);
            slide.AddAttribute(3, "Speed", imgSettings.EffectSpeed);
            slide.AddAttribute(4, "Width", "100%");
            slide.AddAttribute(5, "Height", "100%");
            slide.AddAttribute(6, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenElement(0, "img");
                inner.AddAttribute(1, "src", imgUrl);
                inner.AddAttribute(2, "alt", alt);
                inner.AddAttribute(3, "style", $"width:100%;height:100%;object-fit:{imgSettings.ObjectFit};");
                inner.AddAttribute(4, "data-subcomponent-id", item.Id);
                inner.AddAttribute(5, "data-image-field-key", "imageUrl");
                inner.AddAttribute(6, "data-tracking-id", item.TrackingId);
                inner.CloseElement();
            }));
            slide.CloseComponent();
        }
        else
        {
            // Without an effect, the image always uses object-fit:cover.
            slide.OpenElement(0, "img");
            slide.AddAttribute(1, "src", imgUrl);
            slide.AddAttribute(2, "alt", alt);
            slide.AddAttribute(3, "style", "width:100%;height:100%;object-fit:cover;");
            slide.AddAttribute(4, "data-subcomponent-id", item.Id);
            slide.AddAttribute(5, "data-image-field-key", "imageUrl");
            slide.AddAttribute(6, "data-tracking-id", item.TrackingId);
            slide.CloseElement();
        }

        // The caption follows either image branch, only when non-blank, and uses sequence numbers
        // above those of both branches.
        if (!string.IsNullOrWhiteSpace(caption))
        {
            slide.OpenElement(10, "div");
            slide.AddAttribute(11, "class", "rennedex-lp-text-block rennedex-lp-text-block--carousel-caption rennedex-lp-carousel-caption");
            slide.AddAttribute(12, "data-field-key", "caption");
            slide.AddAttribute(13, "data-subcomponent-id", item.Id);
            slide.AddAttribute(14, "data-tracking-id", item.TrackingId);
            slide.AddContent(16, caption);
            slide.CloseElement();
        }
    }
}
