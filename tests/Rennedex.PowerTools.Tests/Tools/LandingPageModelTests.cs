using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Rennedex.Ai.StandIn;
using Rennedex.PowerTools.Ai;
using Rennedex.PowerTools.Ai.Abstractions;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Controls;
using Rennedex.PowerTools.Components.Tools;
using Rennedex.PowerTools.Components.Tools.Abstractions;
using Rennedex.PowerTools.Services.Interfaces;

namespace Rennedex.PowerTools.Tests.Tools;

/// <summary>
/// The landing page designer's handlers are reached by name on the real component,
/// with the services AddBlazorPowerTools registers, the stand-in AI vendors and a stand-in browser module.
/// </summary>
public class LandingPageModelTests : BunitContext
{
    private readonly BunitJSModuleInterop _js;

    public LandingPageModelTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        // The handlers reach services through the same registrations a host gets.
        Services.AddBlazorPowerTools();
        Services.AddScoped(_ => new HttpClient()); // in place of bunit's placeholder, which AddBlazorPowerTools leaves standing
        // The view's input controls use it; a given instance is not disposed by the container (it only disposes asynchronously).
        Services.AddSingleton<IJavascriptService>(new RennedexJavascriptService(JSInterop.JSRuntime));
        // Text requests go to the provider registered as "Claude".
        Services.AddRennedexAi(o => o.UseProviderFor("Claude", AiCapability.Text).Services.AddStandInAiVendors());
        _js = JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexLandingPage.js");
    }

    // ── helpers ──
    private static object? Get(object o, string field) =>
        o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o);
    private static void Set(object o, string field, object? value) =>
        o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(o, value);
    /// <summary>
    /// Finds the method by name and parameter count, so two overloads with the same count make
    /// Single throw. The call runs on the renderer's dispatcher, and a returned Task is awaited so
    /// async handlers finish before the test goes on.
    /// </summary>
    private static Task Call(IRenderedComponent<RennedexLandingPage> cut, string method, params object?[] args) =>
        cut.InvokeAsync(async () =>
        {
            var m = typeof(RennedexLandingPage).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Single(x => x.Name == method && x.GetParameters().Length == args.Length);
            if (m.Invoke(cut.Instance, args) is Task t) await t;
        });
    private static LandingPageDocument Doc(IRenderedComponent<RennedexLandingPage> cut) => (LandingPageDocument)Get(cut.Instance, "_doc")!;
    private static LandingPageUndoRedoStack Undo(IRenderedComponent<RennedexLandingPage> cut) => (LandingPageUndoRedoStack)Get(cut.Instance, "_undoRedo")!;
    /// <summary>
    /// Hidden sections carry "(hidden)", so one string checks both order and visibility.
    /// </summary>
    private static string Labels(LandingPageDocument d) => string.Join(",", d.Sections.Select(s => s.Label + (s.IsVisible ? "" : "(hidden)")));
    /// <summary>
    /// Stands for the user confirming a dialogue.
    /// </summary>
    private static RennedexDialogueResult Yes => new() { Reason = RennedexDialogueCloseReason.Yes };

    /// <summary>
    /// Renders the private section fragment on its own and returns its markup.
    /// </summary>
    private string RenderSection(IRenderedComponent<RennedexLandingPage> cut, LandingPageSection s) =>
        Render((RenderFragment)typeof(RennedexLandingPage).GetMethod("RenderSection", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(cut.Instance, [s])!).Markup;

    // ── Job 1: templates ──
    [Fact]
    public async Task Job1_EachTemplateBuildsItsPages_AndTheCompanyPackSharesItsMenuAndGdprPopup()
    {
        LandingPageProject? project = null;
        var cut = Render<RennedexLandingPage>(p => p.Add(x => x.ValueChanged, v => project = v));
        foreach (var template in LandingPageTemplates.GetAll())
        {
            await Call(cut, "NewProject");
            Set(cut.Instance, "_newPageTemplateId", template.Id);
            await Call(cut, "CreateNewPageTab"); // the New-page popup's "Create"
            // A multi-page template makes up the whole project; any other template is added after
            // the page NewProject starts with.
            var built = template.IsMultiPage ? project!.Pages : project!.Pages.Skip(1).ToList();
            // A template with no pages still yields one page.
            Assert.Equal(Math.Max(1, template.Pages.Count), built.Count);
            Assert.Equal(template.Behavior, built[0].Behavior);
            foreach (var section in built.SelectMany(p => p.Sections)) // every section renders through the designer's renderer
            {
                var markup = RenderSection(cut, section);
                // Only top-level sub-components are checked; each one's id must appear in the
                // markup.
                Assert.All(section.SubComponents.Where(c => c.ParentSubComponentId == null), c => Assert.Contains(c.Id, markup));
            }
        }

        await Call(cut, "ApplyTemplateById", "business-landing"); // the template menu
        var pages = project!.Pages;
        Assert.Equal(["home", "services", "about", "contact", "gdpr-consent"], pages.Select(p => p.Metadata.Slug));
        // The three content pages take their menu from the home page; the GDPR page at index 4 is
        // excluded.
        Assert.All(pages.Skip(1).Take(3), p => Assert.Equal(pages[0].Id, p.Menu.MenuSourcePageId));
        Assert.Equal(["home", "services", "about", "contact"], pages[0].Menu.Items.Select(i => i.LinkTarget));
        Assert.Equal((true, LandingPageBehavior.Popup, 4), (pages[4].IsGdpr, pages[4].Behavior, pages[4].Gdpr!.Categories.Count));
        // The page ids must differ from the ones a fresh build of the template produces.
        Assert.DoesNotContain(LandingPageTemplates.BusinessLanding().Pages[0].Id, pages.Select(p => p.Id)); // fresh ids
    }

    // ── Job 2: sections and sub-components ──
    [Fact]
    public async Task Job2_SectionsAndSubComponents_AddMoveHideDeleteRename_UndoAndRedo()
    {
        var cut = Render<RennedexLandingPage>();
        foreach (var type in new[] { LandingPageSectionType.Header, LandingPageSectionType.Features, LandingPageSectionType.Content })
            await Call(cut, "AddSection", type);
        var doc = Doc(cut);
        var (header, features, content) = (doc.Sections[0], doc.Sections[1], doc.Sections[2]);
        Assert.Equal("Header,Features,Content", Labels(doc));

        Set(cut.Instance, "_selectedComponentId", content.Id);
        await Call(cut, "MoveSelectedUp");
        await Call(cut, "ToggleSectionVisibility", features);
        // The selection is set again so the button goes into the content section.
        Set(cut.Instance, "_selectedComponentId", content.Id);
        await Call(cut, "AddSubComponentFromPalette", LandingPageComponentType.Button);
        var button = content.SubComponents.Single(s => s.SubComponentType == "Button");
        Assert.Equal(1, content.SubComponents.IndexOf(button));
        // The new button is now selected, so this moves it within its section rather than moving a
        // section.
        await Call(cut, "MoveSelectedUp");
        Assert.Equal(0, content.SubComponents.IndexOf(button));
        // Deleting takes two steps: this opens the dialogue, and closing it with Yes deletes.
        await Call(cut, "ConfirmDeleteSection", header);
        await Call(cut, "OnSectionDeleteDialogueClosed", Yes);
        Assert.Equal("Content,Features(hidden)", Labels(doc));

        await Call(cut, "BeginSectionRename", content);
        Set(cut.Instance, "_renameDraft", "  Our story ");
        // The draft is trimmed before it becomes the label.
        await Call(cut, "CommitSectionRename", content);
        Assert.Equal("Our story", content.Label);

        var steps = Undo(cut).UndoCount;
        Assert.Equal(8, steps);
        // Undoing every step empties the page; redoing them all must rebuild the same state,
        // including where the button sits.
        for (var i = 0; i < steps; i++) await Call(cut, "PerformUndo");
        Assert.Empty(doc.Sections);
        for (var i = 0; i < steps; i++) await Call(cut, "PerformRedo");
        Assert.Equal("Our story,Features(hidden)", Labels(doc));
        Assert.Equal(0, doc.Sections[0].SubComponents.IndexOf(button));
    }

    [Fact]
    public async Task UndoKeepsTheLast100Steps()
    {
        var cut = Render<RennedexLandingPage>();
        for (var i = 0; i < 105; i++) await Call(cut, "AddSection", LandingPageSectionType.Content);
        // 105 steps are taken but only the newest 100 are kept.
        Assert.Equal(100, Undo(cut).UndoCount);
        while (Undo(cut).CanUndo) await Call(cut, "PerformUndo");
        // The first five additions fell off the stack, so their sections stay.
        Assert.Equal(5, Doc(cut).Sections.Count);
    }

    // ── Job 3: .isal save, load, seed, ValueChanged ──
    [Fact]
    public async Task Job3_SaveIsal_LoadsBackUnchanged_SeedsFromInitialIsalData_AndRaisesValueChanged()
    {
        byte[]? saved = null;
        LandingPageProject? changed = null;
        var bound = new LandingPageProject { Name = "Bakery", Pages = [new LandingPageDocument()] };
        var cut = Render<RennedexLandingPage>(p => p.Add(x => x.Value, bound)
            .Add(x => x.ValueChanged, v => changed = v).Add(x => x.OnSaveIsal, b => saved = b)); // SaveMode stays Auto
        await Call(cut, "ApplyTemplateById", "business-landing");
        // Applying the template raises ValueChanged with all five pages.
        Assert.Equal(5, changed!.Pages.Count);
        await Call(cut, "SaveIsal", false);
        Assert.NotNull(saved);
        // Serialising what was read back must reproduce the saved bytes, so a round trip loses
        // nothing.
        Assert.Equal(Encoding.UTF8.GetString(saved), Encoding.UTF8.GetString(IsalSerializer.Serialize(IsalSerializer.DeserializeProject(saved)!)));

        byte[]? again = null;
        var seeded = Render<RennedexLandingPage>(p => p.Add(x => x.InitialIsalData, saved).Add(x => x.OnSaveIsal, b => again = b));
        // Seeding from InitialIsalData opens one tab per page.
        Assert.Equal(5, ((System.Collections.IList)Get(seeded.Instance, "_tabs")!).Count);
        await Call(seeded, "SaveIsal", false);
        // Saving the seeded project gives back the same bytes.
        Assert.Equal(Encoding.UTF8.GetString(saved), Encoding.UTF8.GetString(again!));
    }

    [Fact]
    public async Task SaveModeAuto_WithoutASubscriber_DownloadsTheIsal()
    {
        var cut = Render<RennedexLandingPage>();
        await Call(cut, "AddSection", LandingPageSectionType.Header);
        await Call(cut, "SaveIsal", false);
        // With no OnSaveIsal subscriber, the file goes to the browser as a download.
        var download = _js.Invocations["downloadIsal"].Single();
        Assert.Equal("untitled-project.isal", download.Arguments[1]);
        // The enum is written as its number, and Header is 0.
        Assert.Contains("\"sectionType\":0", (string)download.Arguments[0]!);
    }

    // ── Job 4: export ──
    [Fact]
    public async Task Job4_ExportsThePageHtml_WithItsScripts_AndAllPagesAsZip()
    {
        // Returns fixed HTML so the export can be compared byte for byte.
        _js.Setup<string>("exportFullHtml", _ => true).SetResult("<html><body>exported</body></html>");
        var exports = new List<LandingPageExportResult>();
        var cut = Render<RennedexLandingPage>(p => p.Add(x => x.OnExport, r => exports.Add(r)));
        await Call(cut, "ApplyTemplateById", "business-landing");
        // Added after the template, so the export has to pick up later script edits.
        Doc(cut).Scripts!.HeaderScripts.Add("https://127.0.0.1/analytics.js");

        await Call(cut, "ExportHtml");
        Assert.Equal("home.html", exports[0].FileName);
        Assert.Equal("<html><body>exported</body></html>", Encoding.UTF8.GetString(exports[0].HtmlData));
        // The scripts reach the browser as an object, not as a ValueTuple's empty {}.
        var scripts = JsonSerializer.Serialize(_js.Invocations["exportFullHtml"][0].Arguments[4], new JsonSerializerOptions(JsonSerializerDefaults.Web));
        Assert.Contains("\"headerScripts\":[\"https://127.0.0.1/analytics.js\"]", scripts);
        // The scripts sent for export also carry the generated onPageLoaded function.
        Assert.Contains("function onPageLoaded", scripts);

        await Call(cut, "ExportProjectZip");
        Assert.Equal("company-page.zip", exports[1].FileName);
        using var zip = new ZipArchive(new MemoryStream(exports[1].HtmlData));
        // Four of the five pages are in the ZIP, in page order; the GDPR popup page is left out.
        Assert.Equal(["home.html", "services.html", "about.html", "contact.html"], zip.Entries.Select(e => e.FullName));
    }

    // ── Job 5: Clone with AI against a page the example serves ──
    private static async Task<WebApplication> ServeExamplePages()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir!.FullName, "example"))) dir = dir.Parent;
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port; the bound address is read back from Urls.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var wwwroot = Path.Combine(dir.FullName, "example", "Rennedex.PowerTools.Example", "wwwroot");
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(wwwroot) });
        await app.StartAsync();
        return app;
    }

    [Fact]
    public async Task Job5_CloneWithAi_FetchesAnalysesAsks_ThenReplacesThePageUndoably()
    {
        // Disposing the app stops the server when the test ends.
        await using var site = await ServeExamplePages();
        // The host's key (AiKeys) is the only one: no session key, no AI client in DI.
        var cut = Render<RennedexLandingPage>(p => p.Add(x => x.AiKeys, new RennedexAiVendorKeys { Claude = "key-from-host" }));
        await Call(cut, "ApplyTemplateById", "minimal");
        var before = Doc(cut).Sections.Select(s => s.Id).ToList();

        await Call(cut, "OpenCloneWithAi");
        // The URL is built from the address actually bound.
        Set(cut.Instance, "_cloneUrl", site.Urls.First() + "/clone-sample.html");
        await Call(cut, "OnCloneWithAiClosed", Yes); // Analyze
        Assert.Equal(CloneWithAiPhase.Review, Get(cut.Instance, "_cloneWithAiPhase"));
        var fetched = (LandingPageCloneFetchResult)Get(cut.Instance, "_cloneFetchResult")!;
        Assert.Equal(("Harbour Lane Bakery", "Sourdough, pastries and coffee baked fresh every morning on Harbour Lane."), (fetched.Title, fetched.Description));
        Assert.Equal(["Fresh bread every morning", "Our breads", "Visit the shop"], fetched.Headings);
        Assert.StartsWith("Fresh bread every morning Harbour Lane Bakery bakes", fetched.Text);
        Assert.False(fetched.Text.Contains("bakeryOpen") || fetched.Text.Contains("Enable scripts")); // script and noscript aren't visible
        var analysis = (CloneWithAiAnalysis)Get(cut.Instance, "_cloneAnalysisResult")!;
        Assert.Equal(["tone", "lead"], analysis.ClarifyingQuestions.Select(q => q.Id));

        await Call(cut, "OnCloneWithAiClosed", Yes); // Generate is held back until every question is answered
        Assert.Equal(CloneWithAiPhase.Review, Get(cut.Instance, "_cloneWithAiPhase"));
        await Call(cut, "SelectCloneAnswer", "tone", "friendly");
        await Call(cut, "SelectCloneAnswer", "lead", "heading_2");
        await Call(cut, "OnCloneWithAiClosed", Yes);

        var doc = Doc(cut);
        Assert.False((bool)Get(cut.Instance, "_showCloneWithAiDialog")!);
        Assert.Equal(analysis.SuggestedTemplateId, doc.TemplateId);
        var copy = doc.Sections.SelectMany(s => s.Fields.Concat(s.SubComponents.SelectMany(c => c.Fields))).Select(f => f.Value).ToList();
        Assert.Contains(copy, v => v.Contains("Our breads")); // the chosen lead topic comes first
        Assert.Contains(copy, v => v.Contains("Harbour Lane Bakery"));
        // Every section is replaced, and none of the earlier ids survive.
        Assert.Empty(doc.Sections.Select(s => s.Id).Intersect(before));

        await Call(cut, "PerformUndo");
        // One undo restores the earlier sections, ids and all.
        Assert.Equal(before, Doc(cut).Sections.Select(s => s.Id));
    }

    [Fact]
    public async Task CloneWithAi_WithoutAKey_ShowsTheKeyStep_AndFetchesNothing()
    {
        var fetcher = new CountingFetcher();
        // Registered before Render, because bunit's service provider cannot change once a
        // component has resolved from it.
        Services.AddScoped<ILandingPageCloneFetcher>(_ => fetcher);
        var cut = Render<RennedexLandingPage>();
        await Call(cut, "OpenCloneWithAi");
        Set(cut.Instance, "_cloneUrl", "http://127.0.0.1:1/page.html");
        await Call(cut, "OnCloneWithAiClosed", Yes);
        // Without a key the dialogue stops at NoKey before any fetch.
        Assert.Equal(CloneWithAiPhase.NoKey, Get(cut.Instance, "_cloneWithAiPhase"));
        Assert.Equal(0, fetcher.Calls);

        using var http = new HttpClient();
        // Nothing listens on loopback port 1, so the fetch reports a failure with a message
        // instead of throwing.
        var missing = await new LandingPageCloneFetcher(http).FetchAsync("http://127.0.0.1:1/page.html");
        Assert.True(!missing.Ok && missing.ErrorMessage != null);
    }

    private sealed class CountingFetcher : ILandingPageCloneFetcher
    {
        public int Calls;
        public Task<LandingPageCloneFetchResult> FetchAsync(string url) { Calls++; return Task.FromResult(new LandingPageCloneFetchResult()); }
    }

    // ── Other behaviour of the page ──
    [Fact]
    public async Task AJavaScriptButtonLink_AddsItsFunctionStubToTopJs()
    {
        var cut = Render<RennedexLandingPage>();
        await Call(cut, "AddSection", LandingPageSectionType.Content);
        await Call(cut, "AddSubComponentFromPalette", LandingPageComponentType.Button); // selects the new button
        await Call(cut, "OnButtonLinkTypeChanged", "JavaScript");
        await Call(cut, "OnButtonLinkTargetChanged", "openCalendar");
        Assert.Contains("function openCalendar(event)", Doc(cut).Scripts!.TopJs);
        await Call(cut, "OnButtonLinkTargetChanged", "openBooking");
        Assert.Contains("function openBooking(event)", Doc(cut).Scripts!.TopJs);
        // Changing the target replaces the old stub instead of adding another one.
        Assert.DoesNotContain("function openCalendar", Doc(cut).Scripts!.TopJs);
    }

    [Fact]
    public async Task UndoingABackgroundTweak_RestoresTheBackgroundBeforeIt()
    {
        var cut = Render<RennedexLandingPage>();
        await Call(cut, "OnBackgroundEnabledChanged", true);
        await Call(cut, "OnBgSpeedChangedSlider", 2.5);
        await Call(cut, "OnBgScaleChangedSlider", 3.0);
        await ServerMonitorHubTests.WaitUntil(() => Undo(cut).UndoCount > 1); // the tweaks land on the undo stack as one step after 500 ms
        // Enabling the background is one step; the two slider tweaks merge into the second.
        Assert.Equal(2, Undo(cut).UndoCount);
        await Call(cut, "PerformUndo");
        var bg = Doc(cut).Background!;
        // Undoing the merged step brings speed and scale back to 1.0, and the background stays
        // enabled.
        Assert.Equal((true, 1.0, 1.0), (bg.Enabled, bg.Speed, bg.Scale));
    }

    [Fact]
    public async Task ATemplateAuthoredAsADocument_BringsItsSections_FromTheStartPickerAndWhenOverridingThePage()
    {
        var page = new LandingPageDocument { Sections = [new LandingPageSection { SectionType = LandingPageSectionType.Content, Label = "Our story" }] };
        var cut = Render<RennedexLandingPage>(p => p.Add(x => x.Templates, [new LandingPageTemplate { Id = "story", Name = "Story", Document = page }]));
        await Call(cut, "ApplyTemplateById", "story");
        Assert.Equal("Our story", Labels(Doc(cut)));
        Set(cut.Instance, "_newPageTemplateId", "story");
        // Overriding the page also has to copy the template document's sections.
        await Call(cut, "OverrideCurrentPage"); // the New-page popup's "Override"
        Assert.Equal("Our story", Labels(Doc(cut)));
    }

    [Fact]
    public void LegacyFeatures_NumberedTenAndUp_KeepTheirOwnCards()
    {
        var section = new LandingPageSection
        {
            SectionType = LandingPageSectionType.Features,
            Fields = Enumerable.Range(1, 12).Select(n => new LandingPageField { Key = $"feature{n}Title", Value = $"Feature {n}" }).ToList()
        };
        // feature10Title to feature12Title must not fold into feature1's card: 12 fields give 12
        // cards and leave no flat fields.
        LandingPageTemplates.MigrateFlatFieldsToSubComponents(section);
        Assert.Equal(12, section.SubComponents.Count);
        Assert.Empty(section.Fields);
    }

    [Fact]
    public async Task GridCells_TakeDroppedTextAndButtons_AndRenderTheirChildren()
    {
        var cut = Render<RennedexLandingPage>();
        await Call(cut, "AddSection", LandingPageSectionType.Content);
        var section = Doc(cut).Sections[0];
        await Call(cut, "AddSubComponentFromPalette", LandingPageComponentType.Grid);
        var grid = section.SubComponents.Single(s => s.SubComponentType == "Grid");
        foreach (var (type, cell) in new[] { (LandingPageComponentType.Text, 0), (LandingPageComponentType.Button, 1), (LandingPageComponentType.Image, 1) })
        {
            // These fields stand for a palette drag in progress.
            Set(cut.Instance, "_paletteDragType", "element");
            Set(cut.Instance, "_paletteDragComponentType", type);
            await Call(cut, "OnPaletteDropOnGridCell", section, grid.Id, cell);
        }
        var children = section.SubComponents.Where(s => s.ParentSubComponentId == grid.Id).ToList();
        // The Image dropped into cell 1 is not taken; only Text and Button are.
        Assert.Equal(["Text", "Button"], children.Select(c => c.SubComponentType));

        var markup = RenderSection(cut, section);
        Assert.Contains("Enter your text here", markup);
        // Newlines are removed so .* can span elements; the button's id has to follow cell 1's
        // marker.
        Assert.Matches($"data-cell-index=\"1\"[^>]*>.*data-subcomponent-id=\"{children[1].Id}\"", markup.Replace("\n", ""));
    }
}
