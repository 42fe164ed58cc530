using System.Text.Json;
using Rennedex.Ai.StandIn;
using Rennedex.PowerTools.Ai;
using Rennedex.PowerTools.Ai.Abstractions;
using Rennedex.PowerTools.Components.Tools;

namespace Rennedex.PowerTools.Tests.Tools;

/// <summary>The banner producer through its view; the browser module is a bUnit stand-in.</summary>
public class BannerProducerViewTests : BunitContext
{
    /// <summary>
    /// Fixed for the whole test class, so the helpers can find these objects by id in whatever the
    /// module received.
    /// </summary>
    private static readonly Guid HeadlineId = Guid.NewGuid(), BackgroundId = Guid.NewGuid();
    private readonly BunitJSModuleInterop _js;
    private readonly List<BannerProducerOrderResult> _orders = [];

    public BannerProducerViewTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        // Every sessionStorage lookup returns null, so no state from an earlier session is picked
        // up.
        JSInterop.Setup<string?>("sessionStorage.getItem", _ => true).SetResult(null);
        Services.AddRennedexAi(o => o.UseProviderFor("Claude", AiCapability.Text).Services.AddStandInAiVendors());
        _js = JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexBannerProducer.js");
        // Every thumbnail renders to the same name, so the first test can check all thumbnails at
        // once.
        _js.Setup<string>("renderBannerThumbnail", _ => true).SetResult("thumb.png");
        // The order test compares these exact bytes against every banner's PNG.
        _js.Setup<byte[]>("exportBannerAsPng", _ => true).SetResult([137, 80, 78, 71]);
    }

    // Three banners sharing one layer: a background shape and a headline.
    private static byte[] Isat()
    {
        // The background fills the Facebook size; the headline's ZOrder of 1 puts it above the
        // shape.
        var layer = new EditorLayer { Name = "Shared", Objects = {
            new ShapeObject { Id = BackgroundId, Width = 1200, Height = 628, FillColor = "#1e3a8a" },
            new TextObject { Id = HeadlineId, X = 40, Y = 30, Width = 400, Height = 60, Text = "Sale", FontSize = 40, Color = "#ffffff", ZOrder = 1 } } };
        var isat = new IsatDocument { SharedAssets = [new() { Id = Guid.NewGuid().ToString("N"), Name = "Shared", Layer = IsatSerializer.SerializeLayerToIsai(layer) }] };
        // The first two names resolve to social formats; the leaderboard resolves to none.
        foreach (var (name, w, h) in new[] { ("Facebook Feed", 1200, 628), ("Instagram Story", 1080, 1920), ("Leaderboard", 728, 90) })
            isat.Banners.Add(new() { Id = Guid.NewGuid().ToString("N"), Name = name, Width = w, Height = h, LayerRefs = [new() { SharedAssetId = isat.SharedAssets[0].Id }] });
        return JsonSerializer.SerializeToUtf8Bytes(isat, JsonSerializerOptions.Web);
    }

    // The template goes in as a parameter, as a host passes it.
    private IRenderedComponent<RennedexBannerProducer> Producer()
    {
        // The order button, confirmation text and OnOrder make the order flow reachable. The
        // Claude key lets the AI panel send.
        var cut = Render<RennedexBannerProducer>(p => p.Add(c => c.TemplateData, Isat()).Add(c => c.ShowOrderButton, true)
            .Add(c => c.OrderConfirmationText, "Send them?").Add(c => c.OnOrder, r => _orders.Add(r))
            .Add(c => c.AiKeys, new RennedexAiVendorKeys { Claude = "key" }));
        // The template loads after the first render, so the test waits until all three banners are
        // listed.
        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll(".rennedex-bp-item").Count));
        return cut;
    }

    // An object of the banner last drawn on the main canvas, as the browser module got it.
    private JsonElement Drawn(Guid id) => JsonSerializer.SerializeToElement(_js.Invocations["renderProducerCanvas"][^1].Arguments[1])
        .EnumerateArray().SelectMany(l => l.GetProperty("objects").EnumerateArray()).Single(o => o.GetProperty("id").GetString() == id.ToString("N"));

    private static string? Text(JsonElement o) => o.GetProperty("text").GetString();

    // What a click on the canvas reports.
    private static Task Select(IRenderedComponent<RennedexBannerProducer> cut, Guid id, string type) =>
        cut.InvokeAsync(() => cut.Instance.OnObjectSelected(id.ToString("N"), type));

    // ── Job 1 ──
    [Fact]
    public void ATemplateParameter_IsLoadedOnFirstRender_AndAThumbnailClickSwitchesTheBanner()
    {
        var cut = Producer();
        Assert.All(cut.FindAll(".rennedex-bp-thumb"), t => Assert.Equal("thumb.png", t.GetAttribute("src")));
        Assert.Contains("Facebook Feed", cut.Find(".rennedex-bp-item-active").TextContent);
        // The resize arguments after the first two are the banner's width and height.
        Assert.Equal([1200, 628], _js.Invocations["resize"][^1].Arguments.Skip(2).Cast<int>());

        cut.FindAll(".rennedex-bp-item")[1].Click();
        Assert.Contains("Instagram Story", cut.Find(".rennedex-bp-item-active").TextContent);
        Assert.Equal([1080, 1920], _js.Invocations["resize"][^1].Arguments.Skip(2).Cast<int>());
    }

    // ── Job 2 ──
    [Fact]
    public async Task TextSizeAndColourEdits_ReachTheActiveBannersDocumentOnly()
    {
        var cut = Producer();
        await Select(cut, HeadlineId, "text");
        cut.Find(".rennedex-bp-text").Change("Big sale");
        // One step up takes the 40 px headline to 42 px.
        cut.Find(".rennedex-bp-font-up").Click();
        Assert.Equal(42, Drawn(HeadlineId).GetProperty("fontSize").GetDouble());
        cut.Find(".rennedex-bp-font-size").Change("500"); // clamped to 200
        cut.Find(".rennedex-bp-text-color").Change("#ff0000");
        // Selecting the shape switches the properties panel to the fill controls.
        await Select(cut, BackgroundId, "shape");
        cut.Find(".rennedex-bp-fill-color").Change("#00ff00");

        var text = Drawn(HeadlineId);
        Assert.Equal(("Big sale", 200.0, "#ff0000"), (Text(text), text.GetProperty("fontSize").GetDouble(), text.GetProperty("color").GetString()));
        Assert.Equal("#00ff00", Drawn(BackgroundId).GetProperty("fillColor").GetString());

        // The second banner still shows the template values, so the edits stayed in the first
        // banner's document.
        cut.FindAll(".rennedex-bp-item")[1].Click();
        Assert.Equal(("Sale", "#1e3a8a"), (Text(Drawn(HeadlineId)), Drawn(BackgroundId).GetProperty("fillColor").GetString()));
    }

    // ── Job 3 ──
    [Fact]
    public void AdCopyFields_CarryTheFormatsLimits_AndTheFeedMockUpCutsTheBodyAtTheRecommendedLength()
    {
        var cut = Producer();
        // The limit is read from the registry, so the test follows any change to it.
        var field = BannerSocialProviderRegistry.Resolve("Facebook Feed")!.Fields.Single(f => f.Name == "primary_text");
        var body = cut.Find("#bp-ad-primary_text");
        Assert.Equal(("TEXTAREA", field.MaxLength.ToString()), (body.TagName, body.GetAttribute("maxlength")));

        cut.Find(".rennedex-bp-btn-frame").Click();
        // 100 a's, a space and 99 b's make 200 characters. The mock-up keeps 100 + 1 + 24 = 125
        // and adds "… See more".
        cut.Find("#bp-ad-primary_text").Change(new string('a', 100) + " " + new string('b', 99));
        Assert.Equal(new string('a', 100) + " " + new string('b', 24) + "… See more", cut.Find(".rennedex-bp-frame-body").TextContent);
        Assert.Contains("rennedex-bp-counter-over", cut.Find("[data-field=primary_text] .rennedex-bp-counter").ClassName);

        cut.FindAll(".rennedex-bp-item")[2].Click(); // the leaderboard is no social format
        Assert.Empty(cut.FindAll(".rennedex-bp-adcopy, .rennedex-bp-btn-frame, .rennedex-bp-framed"));
    }

    // ── Job 4 ──
    [Fact]
    public void SeveralBannersDownloadAsAZipOfPngs_AndAConfirmedOrderHandsTheSelectedOnesToOnOrder()
    {
        var cut = Producer();
        // This copy belongs only to the active Facebook banner.
        cut.Find("#bp-ad-headline").Change("Summer");
        // With Instagram deselected, both the download and the order cover the other two banners.
        cut.FindAll(".rennedex-bp-item-select")[1].Change(false);

        cut.Find(".rennedex-bp-btn-download").Click();
        // One zip call carries every selected banner.
        var zip = JsonSerializer.SerializeToElement(_js.Invocations["downloadBannersAsZip"].Single().Arguments[0], JsonSerializerOptions.Web);
        Assert.Equal(["Facebook Feed.png", "Leaderboard.png"], zip.EnumerateArray().Select(e => e.GetProperty("name").GetString()));

        cut.Find(".rennedex-bp-btn-order").Click();
        Assert.Equal(2, cut.FindAll(".rennedex-bp-order li").Count);
        Assert.Contains("Send them?", cut.Find(".rennedex-bp-order").TextContent);
        cut.Find(".rennedex-bp-order-confirm").Click();

        var order = Assert.Single(_orders).Banners;
        // The leaderboard has no provider and no ad copy, so its headline is null.
        Assert.Equal([("Facebook Feed", BannerSocialProvider.Facebook, "Summer"), ("Leaderboard", BannerSocialProvider.None, null)],
            order.Select(b => (b.BannerName, b.SocialProvider, b.AdCopy.GetValueOrDefault("headline"))));
        Assert.All(order, b => Assert.Equal([137, 80, 78, 71], b.PngBytes));
        // The saved document keeps the banner's own 628 px height.
        Assert.Equal(628, IsatSerializer.DeserializeIsai(order[0].IsaiBytes)!.CanvasHeight);
        Assert.Empty(cut.FindAll(".rennedex-bp-order"));
    }

    // ── Job 5 ──
    [Fact]
    public async Task Reset_RebuildsTheActiveBannerFromTheTemplate_AndClearsItsAdCopy()
    {
        var cut = Producer();
        await Select(cut, HeadlineId, "text");
        cut.Find(".rennedex-bp-text").Change("Edited");
        cut.Find("#bp-ad-headline").Change("Summer");

        // Reset rebuilds the text, clears the ad copy and drops the selection, so the properties
        // panel closes.
        cut.Find(".rennedex-bp-btn-reset").Click();
        Assert.Equal("Sale", Text(Drawn(HeadlineId)));
        Assert.Equal("", cut.Find("#bp-ad-headline").GetAttribute("value") ?? "");
        Assert.Empty(cut.FindAll(".rennedex-bp-props"));
    }

    [Fact]
    public void AiText_ForAllSelectedBanners_ComesThroughThePanel_AndOneUndoRestoresThemAll()
    {
        var cut = Producer();
        // With the leaderboard deselected, the "All selected banners" scope reaches only the first
        // two.
        cut.FindAll(".rennedex-bp-item-select")[2].Change(false);
        cut.Find(".rennedex-bp-btn-ai").Click();
        // The target and scope selects appear only once the config panel is open.
        cut.WaitForElement(".rennedex-ai-chat-config-toggle").Click();
        cut.Find(".rennedex-bp-ai-target").Change("Banner text");
        cut.Find(".rennedex-bp-ai-scope").Change("All selected banners");
        cut.Find(".rennedex-ai-chat-input").Input("A headline");
        cut.Find(".rennedex-ai-chat-sendrow button").Click();
        // The undo button appears only after the reply has been applied.
        cut.WaitForElement(".rennedex-bp-btn-ai-undo");

        // Clicking a banner redraws it on the canvas, so Drawn reads that banner.
        string? Headline(int banner) { cut.FindAll(".rennedex-bp-item")[banner].Click(); return Text(Drawn(HeadlineId)); }
        Assert.StartsWith("Claude stand-in", Headline(0));
        Assert.StartsWith("Claude stand-in", Headline(1));
        Assert.Equal("Sale", Headline(2));

        cut.Find(".rennedex-bp-btn-ai-undo").Click();
        // One undo restores both banners.
        Assert.Equal(["Sale", "Sale"], new[] { Headline(0), Headline(1) });
        Assert.Empty(cut.FindAll(".rennedex-bp-btn-ai-undo"));
    }
}
