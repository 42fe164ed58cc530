using System.Text.Json;
using AngleSharp.Dom;
using Microsoft.Extensions.DependencyInjection;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Controls;
using Rennedex.PowerTools.Components.Tools;
using Rennedex.PowerTools.Services.Interfaces;

namespace Rennedex.PowerTools.Tests.Tools;

/// <summary>
/// The landing page designer's view: what a user clicks reaches the code-behind (same setup as LandingPageModelTests).
/// </summary>
public class LandingPageViewTests : BunitContext
{
    private readonly BunitJSModuleInterop _js;

    public LandingPageViewTests()
    {
        // Loose mode lets every JS call the test doesn't set up return a default, so only the
        // calls asserted on need a setup.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddBlazorPowerTools();
        Services.AddScoped(_ => new HttpClient());
        Services.AddSingleton<IJavascriptService>(new RennedexJavascriptService(JSInterop.JSRuntime));
        // The module handle records each call into the landing page script, so tests can assert on
        // calls such as initAnchorPicker.
        _js = JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexLandingPage.js");
    }

    /// <summary>
    /// Every test starts past the template picker the designer opens with, so the canvas already
    /// holds the chosen template's pages.
    /// </summary>
    private IRenderedComponent<RennedexLandingPage> Start(string template, Action<ComponentParameterCollectionBuilder<RennedexLandingPage>>? parameters = null)
    {
        var cut = Render<RennedexLandingPage>(parameters ?? (_ => { }));
        Card(cut, template).Click(); // the startup template picker
        return cut;
    }
    private static IElement Card(IRenderedComponent<RennedexLandingPage> cut, string name) =>
        cut.FindAll(".rennedex-lp-template-card").First(c => c.TextContent.Contains(name));
    /// <summary>
    /// An empty scope searches every button on the page; a selector such as
    /// ".rennedex-lp-sidebar-tabs" limits the match to that area when the same text appears twice.
    /// </summary>
    private static IElement Button(IRenderedComponent<RennedexLandingPage> cut, string text, string scope = "") =>
        cut.FindAll(scope + " button").First(b => b.TextContent.Trim() == text);
    /// <summary>
    /// The item's text must end with a space and then the name, so a name cannot match the tail of
    /// a longer word.
    /// </summary>
    private static void Palette(IRenderedComponent<RennedexLandingPage> cut, string name) =>
        cut.FindAll(".rennedex-lp-palette-item").First(p => p.TextContent.Trim().EndsWith(" " + name)).Click();
    private static IElement Row(IRenderedComponent<RennedexLandingPage> cut, string label) =>
        cut.FindAll(".rennedex-lp-prop-row").First(r => r.QuerySelector(".rennedex-lp-prop-label")?.TextContent.Trim() == label);
    private static List<string> Sections(IRenderedComponent<RennedexLandingPage> cut) =>
        cut.FindAll(".rennedex-lp-preview section[data-section-id]").Select(s => s.ClassList.First(c => c.StartsWith("rennedex-lp-section-"))[20..]).ToList();
    private static List<string> Tabs(IRenderedComponent<RennedexLandingPage> cut) =>
        cut.FindAll(".rennedex-lp-tab-scroll-area > .rennedex-lp-tab").Select(t => (t.ClassList.Contains("rennedex-lp-tab-active") ? "*" : "") + t.QuerySelector(".rennedex-lp-tab-label")?.TextContent).ToList();

    [Fact]
    public void Palette_AddsSectionsAndElements_ToTheCanvasAndTheTree()
    {
        var cut = Start("Minimal");
        Assert.Equal(["header", "content", "footer"], Sections(cut));
        Palette(cut, "Pricing");
        Palette(cut, "Grid"); // into the new, selected section
        Assert.Equal(["header", "content", "footer", "pricing"], Sections(cut));
        var grid = cut.Find(".rennedex-lp-preview section.rennedex-lp-section-pricing .rennedex-lp-grid-block");
        // A new grid brings two cells, and each cell points back to the grid through data-grid-id.
        Assert.Equal(2, cut.FindAll($"[data-grid-id='{grid.GetAttribute("data-subcomponent-id")}']").Count);
        Assert.Equal(grid.GetAttribute("data-subcomponent-id"), cut.Find(".rennedex-lp-dashboard-card.selected").GetAttribute("data-tree-id"));
        Button(cut, "↺ Undo").Click();
        Assert.Empty(cut.FindAll(".rennedex-lp-preview .rennedex-lp-grid-block"));
    }

    [Fact]
    public void PopupTemplates_FromTheStartPicker_OpenAsPopupPages_TheGdprOneWithItsConsentSettings()
    {
        foreach (var (template, gdpr) in new[] { ("Empty Popup page", false), ("GDPR popup", true) })
        {
            LandingPageProject? project = null;
            var cut = Start(template, p => p.Add(x => x.ValueChanged, v => project = v));
            Assert.Contains("rennedex-lp-page-popup", cut.Find(".rennedex-lp-preview").ClassName);
            Assert.Equal("popup", cut.Find(".rennedex-lp-tab-active .rennedex-lp-tab-badge").TextContent);
            Assert.Equal(gdpr, project!.Pages.Single().IsGdpr);
        }
    }

    [Fact]
    public async Task APropertiesTextBox_KeepsTheSpacesTyped_AndOneBurstOfTypingIsOneUndoStep()
    {
        var cut = Start("Minimal", p => p.Add(x => x.ValueChanged, _ => { })); // bound, as a host binds it
        Palette(cut, "Pricing");
        cut.FindAll("[data-tree-id]").First(r => r.TextContent.Contains("Heading")).Click();
        var box = cut.FindComponents<RennedexTextArea>().Single(); // the heading's Content
        await box.InvokeAsync(async () => // in one go on the renderer, so the debounce's pause cannot come between the keys
        {
            var typed = "";
            foreach (var key in "ab cd ef") // the first key replaces the selected text; each later one adds to what the box shows now
            {
                typed = (typed == "" ? "" : box.Find("rennedex-text-area").GetAttribute("value")) + key;
                // The value goes in as JSON, the shape the box receives from the browser.
                await box.Instance.HandleCoreInput(JsonDocument.Parse(JsonSerializer.Serialize(new { value = typed })).RootElement);
            }
        });
        string Heading() => cut.Find(".rennedex-lp-preview section.rennedex-lp-section-header h1").TextContent;
        Assert.Equal("ab cd ef", Heading());

        Button(cut, "↺ Undo").Click();
        // The whole burst of typing undoes as one step: the heading comes back while the pricing
        // section stays, and only the next undo removes the section.
        Assert.Equal(("Welcome to our site", "pricing"), (Heading(), Sections(cut).Last()));
        Button(cut, "↺ Undo").Click();
        Assert.Equal(["header", "content", "footer"], Sections(cut));
    }

    [Fact]
    public void TreeRename_TypedAndCommittedWithEnter_RenamesSectionsAndElements()
    {
        var cut = Start("Minimal");
        foreach (var (row, name) in new[] { ("Content", "Our story"), ("Heading", "Big title") }) // a section, an element
        {
            cut.FindAll("[data-tree-id]").First(r => r.TextContent.Contains(row)).QuerySelector(".rennedex-lp-dashboard-card-title")!.DoubleClick();
            cut.Find(".rennedex-lp-tree-rename-input").Input(name);
            cut.Find(".rennedex-lp-tree-rename-input").KeyDown(new Microsoft.AspNetCore.Components.Web.KeyboardEventArgs { Key = "Enter" });
            Assert.Contains(cut.FindAll("[data-tree-id] .rennedex-lp-dashboard-card-title"), t => t.TextContent.Trim().EndsWith(" " + name));
        }
    }

    [Fact]
    public void PropertiesPanel_EditsGridColumns_ImageSize_AndButtonLink()
    {
        LandingPageProject? project = null;
        var cut = Start("Minimal", p => p.Add(x => x.ValueChanged, v => project = v));
        cut.FindAll("[data-tree-id]").First(r => r.TextContent.Contains("Content")).Click();
        Palette(cut, "Grid");
        // Four columns give four cells, each marked with data-grid-id.
        Row(cut, "Columns").QuerySelector("input")!.Change("4");
        Assert.Equal(4, cut.FindAll(".rennedex-lp-preview [data-grid-id]").Count);

        Palette(cut, "Image");
        IElement Size(int i) => Row(cut, "Size (px)").QuerySelectorAll("input[type=number]")[i];
        // 400 by 300 sets a 4:3 ratio, so a width of 200 gives a height of 150 once the size is
        // locked.
        Size(0).Change("400");
        Size(1).Change("300");
        Size(0).Change("200"); // locked: the height follows
        Assert.Equal("150", Size(1).GetAttribute("value"));

        cut.FindAll("[data-tree-id]").First(r => r.TextContent.Contains("Get Started")).Click();
        cut.Find(".rennedex-lp-prop-group select").Change("JavaScript");
        cut.FindAll(".rennedex-lp-prop-group input").First(i => i.GetAttribute("placeholder") == "functionName").Change("openCalendar");
        // Choosing a JavaScript link writes a handler stub with the typed name into the page's top
        // script.
        Assert.Contains("function openCalendar(event)", project!.Pages[0].Scripts!.TopJs);
    }

    [Fact]
    public void Tabs_AddRenameDuplicateSwitchAndClose()
    {
        var cut = Start("Minimal");
        var light = cut.Find(".rennedex-lp-designer > style").TextContent;
        Button(cut, "＋ Page").Click();
        Card(cut, "Portfolio").Click();
        // The new page takes a different theme from the first page, so the later check can see the
        // designer's style change.
        cut.Find(".rennedex-lp-template-modal select").Change("Dark");
        Button(cut, "Create page").Click();
        Assert.Equal(["Minimal", "*Portfolio"], Tabs(cut));
        Assert.NotEqual(light, cut.Find(".rennedex-lp-designer > style").TextContent); // the new page shows its theme

        cut.Find(".rennedex-lp-tab-scroll-area > .rennedex-lp-tab-active").DoubleClick();
        cut.Find(".rennedex-lp-tab-input").Input("Our work");
        cut.Find(".rennedex-lp-tab-input").KeyDown(new Microsoft.AspNetCore.Components.Web.KeyboardEventArgs { Key = "Enter" });
        cut.Find(".rennedex-lp-tab-active button[title=Duplicate]").Click();
        Assert.Equal(["Minimal", "Our work", "*Our work (Copy)"], Tabs(cut));
        // The badge shows a slug made from the tab name: "Our work (Copy)" gives "our-work-copy".
        Assert.Equal("our-work-copy", cut.Find(".rennedex-lp-tab-active .rennedex-lp-tab-badge").TextContent);

        cut.FindAll(".rennedex-lp-tab-scroll-area > .rennedex-lp-tab")[0].Click();
        Assert.Equal(["header", "content", "footer"], Sections(cut));
        // This closes "Our work", a tab that is not active, so "Minimal" stays selected.
        cut.FindAll(".rennedex-lp-tab-scroll-area > .rennedex-lp-tab")[1].QuerySelector("button[title=Close]")!.Click();
        Assert.Equal(["*Minimal", "Our work (Copy)"], Tabs(cut));
    }

    [Fact]
    public void MenuTab_LayoutAndItemsOfEachLinkKind_ReachTheCanvasMenu()
    {
        var cut = Start("Company page");
        Button(cut, "Menu", ".rennedex-lp-sidebar-tabs").Click();
        Row(cut, "Page Layout").QuerySelector("select")!.Change("Left menu");
        Assert.Contains("rennedex-lp-menu-left", cut.Find("nav.rennedex-lp-menu").ClassName);

        for (var i = 0; i < 3; i++) Button(cut, "＋ Add item").Click();
        // The Company page menu already has four items (home, services, about, contact), so the
        // added items start at index 4.
        IElement Item(int i) => cut.FindAll(".rennedex-lp-menu-item-editor")[4 + i];
        Item(0).QuerySelector("select")!.Change("Anchor");
        Item(0).QuerySelectorAll("input")[1].Change("#pricing");
        Item(1).QuerySelector("select")!.Change("Page");
        Item(1).QuerySelectorAll("select")[1].Change("about");
        Item(2).QuerySelector("select")!.Change("External URL");
        Item(2).QuerySelectorAll("input")[1].Change("https://example.org/shop");
        // A Page link and a built-in item both end in ".html", so the new "about" item and the
        // existing one give the same href.
        Assert.Equal(["home.html", "services.html", "about.html", "contact.html", "#pricing", "about.html", "https://example.org/shop"],
            cut.FindAll("nav.rennedex-lp-menu a").Select(a => a.GetAttribute("href")));

        Item(0).QuerySelectorAll("button").First(b => b.TextContent == "Pick").Click(); // the browser side reports the picked element
        Assert.Single(_js.Invocations["initAnchorPicker"]);
        Assert.Contains(Item(0).QuerySelectorAll("button"), b => b.TextContent == "Cancel");
    }

    [Fact]
    public void PageTab_ThemeAndBackground_ChangeTheCanvas()
    {
        string? theme = null;
        var cut = Start("Minimal", p => p.Add(x => x.ContentThemeChanged, t => theme = t));
        Button(cut, "Page", ".rennedex-lp-sidebar-tabs").Click();
        var light = cut.Find(".rennedex-lp-designer > style").TextContent;
        cut.FindAll(".rennedex-lp-prop-group").First(g => g.TextContent.Contains("Content theme")).QuerySelector("select")!.Change("Dark");
        Assert.Equal("Dark", theme);
        var dark = cut.Find(".rennedex-lp-designer > style").TextContent;
        Assert.NotEqual(light, dark);
        // The theme's CSS is scoped under the designer's own id, so two designers on one page
        // cannot restyle each other.
        Assert.Contains($"#{cut.Find(".rennedex-lp-designer").Id} .rennedex-lp-preview", dark);

        cut.FindAll(".rennedex-lp-prop-group").First(g => g.TextContent.Contains("Page background")).QuerySelector("input[type=checkbox]")!.Change(true);
        Assert.Single(cut.FindAll(".rennedex-lp-page-background"));
        Row(cut, "Mode").QuerySelector("select")!.Change("Image");
        Row(cut, "Image URL").QuerySelector("input")!.Change("img/house.png");
        Assert.Contains("background-image:url('img/house.png')", cut.Find(".rennedex-lp-preview").GetAttribute("style"));
    }

    [Fact]
    public void JsEditor_ChecksAScriptUrl_WithTheBrowserProbe()
    {
        // Only this exact URL gets a true result; in loose mode any other URL gets the default,
        // false.
        _js.Setup<bool>("validateScriptUrl", c => (string)c.Arguments[0]! == "http://127.0.0.1/ok.js").SetResult(true);
        var cut = Start("Minimal");
        Button(cut, "JavaScript…").Click();
        var url = cut.Find(".rennedex-lp-js-editor input");
        // A whole script tag is pasted; only its src is checked and shown back.
        url.Input("<script src=\"http://127.0.0.1/ok.js\"></script>");
        cut.FindAll(".rennedex-lp-js-editor button").First(b => b.TextContent == "Check").Click();
        cut.WaitForAssertion(() => Assert.Equal("✓ http://127.0.0.1/ok.js — reachable", cut.Find(".rennedex-lp-js-validation").TextContent));
        cut.Find(".rennedex-lp-js-editor input").Input("/relative.js");
        cut.FindAll(".rennedex-lp-js-editor button").First(b => b.TextContent == "Check").Click();
        cut.WaitForAssertion(() => Assert.StartsWith("✗ Invalid URL: /relative.js", cut.Find(".rennedex-lp-js-validation").TextContent));
    }

    [Fact]
    public void GdprPanel_SettingsReachTheConsentModuleExport()
    {
        _js.Setup<string>("capturePopupContent", _ => true).SetResult("<p>cookies</p>");
        _js.Setup<string>("buildGdprModule", _ => true).SetResult("// module");
        var exports = new List<LandingPageExportResult>();
        var cut = Start("Company page", p => p.Add(x => x.OnExport, r => exports.Add(r)));
        cut.FindAll(".rennedex-lp-tab-scroll-area > .rennedex-lp-tab").Last().Click(); // Cookie consent
        Button(cut, "Page", ".rennedex-lp-sidebar-tabs").Click();
        Row(cut, "Show as").QuerySelector("select")!.Change("CenterModal");
        cut.FindAll(".rennedex-lp-gdpr-panel label").First(l => l.TextContent.Contains("Marketing")).QuerySelector("input")!.Change(false);
        Row(cut, "Consent provider").QuerySelector("select")!.Change("CookieBot");
        Row(cut, "CookieBot CBID").QuerySelector("input")!.Change("cb-123");
        Row(cut, "Accept all").QuerySelector("input")!.Change("Accept every cookie");
        Button(cut, "Export consent module (.js)").Click();

        cut.WaitForAssertion(() => Assert.Equal("gdpr-consent.js", exports.Single().FileName), TimeSpan.FromSeconds(5));
        // Web defaults give camelCase names, the names the string checks below look for.
        var snapshot = JsonSerializer.Serialize(_js.Invocations["buildGdprModule"].Single().Arguments[0], new JsonSerializerOptions(JsonSerializerDefaults.Web));
        Assert.Contains("\"renderLocation\":\"CenterModal\"", snapshot);
        Assert.Contains("\"externalProvider\":\"CookieBot\",\"providerConfigId\":\"cb-123\"", snapshot);
        Assert.Contains("\"acceptAllLabel\":\"Accept every cookie\"", snapshot);
        // With Marketing unchecked, that category is left out of the module's settings.
        Assert.DoesNotContain("\"key\":\"marketing\"", snapshot);
    }

    [Fact]
    public async Task Images_ComeFromTheLibrary_AndFromTheImageEditorsSave()
    {
        // The image editor is stubbed, so its save callback can be called directly with a ready
        // result.
        ComponentFactories.AddStub<RennedexImageEditor>();
        var cut = Start("Minimal", p => p.Add(x => x.ImageLibraryItems, [new ImageLibraryItem { Url = "img/house.png", Name = "house.png" }]));
        cut.FindAll("[data-tree-id]").First(r => r.TextContent.Contains("Content")).Click();
        Palette(cut, "Image");
        Button(cut, "From library…").Click();
        cut.Find(".rennedex-il-item").Click();
        cut.Find(".rennedex-il-btn-primary").Click();
        Assert.Equal("img/house.png", cut.Find(".rennedex-lp-preview .rennedex-lp-image-block img").GetAttribute("src"));

        Button(cut, "Image editor…").Click();
        var editor = cut.FindComponent<Bunit.TestDoubles.Stub<RennedexImageEditor>>().Instance.Parameters;
        Assert.Equal(EditorHostMode.EmbeddedHost, editor.Get(x => x.HostMode));
        // The width of 64 in the save result is the value the Size row must show afterwards.
        await cut.InvokeAsync(() => editor.Get(x => x.OnHostSave).InvokeAsync(new ImageEditorHostSaveResult([1, 2, 3], [137, 80, 78, 71], "image/png", 64, 48, "a.isai", "f1")));
        Assert.Empty(cut.FindAll(".rennedex-lp-image-editor-modal"));
        Assert.Equal("data:image/png;base64,iVBORw==", cut.Find(".rennedex-lp-preview .rennedex-lp-image-block img").GetAttribute("src"));
        Assert.Equal("64", Row(cut, "Size (px)").QuerySelector("input")!.GetAttribute("value"));
    }

    [Fact]
    public void Modes_PreviewAndViewDropTheEditorChrome_AndDevicePreviewNarrowsThePage()
    {
        var modes = new List<LandingPageMode>();
        var cut = Start("Company page", p => p.Add(x => x.ModeChanged, m => modes.Add(m)));
        Assert.NotEmpty(cut.FindAll(".rennedex-lp-preview .rennedex-lp-drag-handle"));

        Button(cut, "Preview", ".rennedex-lp-menubar").Click();
        // Preview drops both side panels and the drag handles but keeps the tab bar; View then
        // drops the tab bar as well.
        Assert.Empty(cut.FindAll(".rennedex-lp-left-panel, .rennedex-lp-push-panel-right, .rennedex-lp-preview .rennedex-lp-drag-handle"));
        Assert.Single(cut.FindAll(".rennedex-lp-tab-bar"));
        Button(cut, "View", ".rennedex-lp-menubar").Click();
        Assert.Empty(cut.FindAll(".rennedex-lp-tab-bar"));
        cut.Find("select[title='Device preview']").Change("mobile");
        Assert.Contains("max-width:375px", cut.Find(".rennedex-lp-device-frame").GetAttribute("style"));
        Button(cut, "Edit", ".rennedex-lp-menubar").Click();
        Assert.Equal([LandingPageMode.Preview, LandingPageMode.View, LandingPageMode.Edit], modes);
        // Back in Edit, both side panels come back.
        Assert.Equal(2, cut.FindAll(".rennedex-lp-left-panel, .rennedex-lp-push-panel-right").Count);
    }

    [Fact]
    public async Task AnInlineTextEdit_IsOneUndoStep_AndButtonsKeepTheirRealLinkWhileEditing()
    {
        var cut = Start("Minimal");
        Palette(cut, "Pricing");
        string Heading() => cut.Find(".rennedex-lp-preview section.rennedex-lp-section-pricing [data-field-key='heading']").InnerHtml;
        var sectionId = cut.Find(".rennedex-lp-preview section.rennedex-lp-section-pricing").GetAttribute("data-section-id")!;
        var before = Heading();
        await cut.InvokeAsync(() => cut.Instance.OnInlineTextChanged(sectionId, "heading", "Edited", ""));
        Assert.Equal("Edited", Heading());
        // An inline edit is undone in one step, the same as an edit made in the properties panel.
        await cut.InvokeAsync(() => cut.Instance.OnKeyDown("z", true, false));
        Assert.Equal(before, Heading());

        // While editing, buttons in the preview keep their real href instead of a javascript:void
        // link.
        Assert.DoesNotContain(cut.FindAll(".rennedex-lp-preview a[href]"), a => a.GetAttribute("href")!.StartsWith("javascript:void"));
    }
}
