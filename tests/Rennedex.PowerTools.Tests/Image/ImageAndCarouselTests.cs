using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Rennedex.PowerTools.Components.Image;
using Rennedex.PowerTools.Entities;

namespace Rennedex.PowerTools.Tests.Image;

public class ImageAndCarouselTests : BunitContext
{
    private const string Js = "./_content/Rennedex.PowerTools.Blazor/js/";

    /// <summary>
    /// Loose mode answers JS calls that were not set up with defaults, so each test only sets up
    /// the modules it inspects.
    /// </summary>
    public ImageAndCarouselTests() => JSInterop.Mode = JSRuntimeMode.Loose;

    /// <summary>
    /// Serializes with the web defaults (camelCase), so the payload's properties read as
    /// "elementId", "effects" and so on, whatever type the component sends.
    /// </summary>
    private static JsonElement Json(object? payload) => JsonSerializer.SerializeToElement(payload, JsonSerializerOptions.Web);

    [Fact]
    public void Image_WritesFitPositionAndLoading_SendsItsEffectsInOrderWithinRange_AndCleansUpWhenTheyGo()
    {
        var effects = JSInterop.SetupModule(Js + "rennedexImageEffects.js");
        var cut = Render<RennedexImage>(p => p.Add(i => i.Src, "a.jpg").Add(i => i.ObjectFit, RennedexObjectFit.Cover)
            .Add(i => i.ObjectPosition, RennedexObjectPosition.TopRight).Add(i => i.HueRotate, 400).Add(i => i.PixelSize, 1)
            .Add(i => i.ImageEffects, [RennedexImageEffect.Pixelate, RennedexImageEffect.HueRotate]));

        var img = cut.Find("img");
        Assert.Equal("object-fit: cover; object-position: top right", img.GetAttribute("style"));
        Assert.Equal("lazy", img.GetAttribute("loading"));
        // Effects go out in the order given, Pixelate before HueRotate, not sorted.
        var options = Json(effects.Invocations["applyEffects"].Single().Arguments[0]);
        Assert.Equal(img.Id, options.GetProperty("elementId").GetString());
        Assert.Equal(["Pixelate", "HueRotate"], options.GetProperty("effects").EnumerateArray().Select(e => e.GetString()));
        // Out-of-range values are pulled into range before sending: HueRotate 400 arrives as 360
        // and PixelSize 1 as 2.
        Assert.Equal((360, 2), (options.GetProperty("hueRotate").GetInt32(), options.GetProperty("pixelSize").GetInt32()));

        // Emptying the effects list must call cleanupEffects for the same element id.
        cut.Render(p => p.Add(i => i.ImageEffects, []));
        Assert.Equal(img.Id, effects.Invocations["cleanupEffects"].Single().Arguments[0]);
        // ObjectFit None writes no object-fit declaration at all.
        Assert.DoesNotContain("object-fit", Render<RennedexImage>(p => p.Add(i => i.ObjectFit, RennedexObjectFit.None)).Find("img").GetAttribute("style"));
    }

    [Fact]
    public void Image_FromAnotherOrigin_IsRequestedInCorsModeOnlyForItsEffects()
    {
        var cut = Render<RennedexImage>(p => p.Add(i => i.Src, "https://images.example.org/a.jpg"));
        // Without effects there is no crossorigin attribute, so the image still loads from a
        // server that sends no CORS headers.
        Assert.False(cut.Find("img").HasAttribute("crossorigin"));
        cut.Render(p => p.Add(i => i.ImageEffects, [RennedexImageEffect.Grayscale]));
        Assert.Equal("anonymous", cut.Find("img").GetAttribute("crossorigin"));
    }

    [Fact]
    public async Task BodyBackground_GoesOnTheBodyWithItsOverlays_AndComesOffWithTheImage()
    {
        var backgrounds = JSInterop.SetupModule(Js + "rennedexImage.js");
        var cut = Render<RennedexImage>(p => p.Add(i => i.Mode, RennedexImageMode.BodyBackground).Add(i => i.Src, "tile.png")
            .Add(i => i.BackgroundRepeat, RennedexBackgroundRepeat.Repeat).Add(i => i.BodyBackgroundOverlaySelectors, [".navbar"]));

        // In body-background mode the component renders nothing; all styling goes through JS onto
        // the body.
        Assert.Empty(cut.Markup.Trim());
        var applied = backgrounds.Invocations["applyBackgroundToBody"].Single().Arguments;
        var styles = Assert.IsType<Dictionary<string, string>>(applied[0]);
        // BackgroundSize was not set, so "cover" is the default sent.
        Assert.Equal(("url('tile.png')", "repeat", "cover"), (styles["backgroundImage"], styles["backgroundRepeat"], styles["backgroundSize"]));
        Assert.Equal([".navbar"], (string[])applied[1]!);

        await cut.Instance.DisposeAsync();
        // Disposing removes the body styles by their keys, so backgroundImage must be among them.
        Assert.Contains("backgroundImage", (string[])backgrounds.Invocations["removeBackgroundFromBody"].Single().Arguments[0]!);
    }

    /// <summary>
    /// Builds count keyed items reading "slide i". Only the second item gets a Duration, and only
    /// when secondDuration is given.
    /// </summary>
    private static RenderFragment Slides(int count, int? secondDuration = null) => b =>
    {
        for (var i = 0; i < count; i++)
        {
            b.OpenComponent<RennedexCarouselItem>(0);
            b.SetKey(i);
            if (i == 1 && secondDuration is not null) b.AddComponentParameter(1, nameof(RennedexCarouselItem.Duration), secondDuration);
            // Computed outside the fragment because a lambda capturing the loop's i would see its
            // final value when rendered later.
            var text = $"slide {i}";
            b.AddComponentParameter(2, nameof(RennedexCarouselItem.ChildContent), (RenderFragment)(c => c.AddContent(0, text)));
            b.CloseComponent();
        }
    };

    private static string Track(IRenderedComponent<RennedexCarousel> cut) => cut.Find(".rennedex-carousel-track").GetAttribute("style")!;

    [Fact]
    public async Task Carousel_ArrowsDotsAndWheelMoveTheSlideTwoWay_RewindsOrRunsOnAtTheEnd_AndDropsRemovedSlides()
    {
        var reported = new List<int>();
        var cut = Render<RennedexCarousel>(p => p.Add(c => c.SelectedIndexChanged, i => reported.Add(i)).Add(c => c.ChildContent, Slides(3)));
        Assert.Equal(3, cut.FindAll(".rennedex-carousel-dot").Count);

        cut.Find(".rennedex-carousel-arrow-next").Click();
        cut.FindAll(".rennedex-carousel-dot")[2].Click();
        cut.Find(".rennedex-carousel-arrow-next").Click();
        cut.Find(".rennedex-carousel-arrow-prev").Click();
        cut.Find(".rennedex-carousel").TriggerEvent("onwheel", new WheelEventArgs { DeltaY = 100 });
        // Next 0→1, dot 2, next from the last rewinds to 0, prev from 0 wraps to 2, wheel down
        // moves next and rewinds to 0 again.
        Assert.Equal([1, 2, 0, 2, 0], reported);
        // The track offset is -index × 100%, so slide 0 shows as -0%.
        Assert.Contains("translateX(-0%)", Track(cut));

        // Continuous: the last slide moves on to a copy of the first, then snaps back without a transition.
        cut.Render(p => p.Add(c => c.LoopMode, CarouselLoopMode.Continuous).Add(c => c.SelectedIndex, 2));
        cut.Find(".rennedex-carousel-arrow-next").Click();
        Assert.Equal(0, reported.Last());
        // With three slides the copy of the first sits at position 3, hence -300%, while the
        // reported index is already 0.
        Assert.Contains("translateX(-300%)", Track(cut));
        await cut.InvokeAsync(() => cut.Instance.OnTransitionEnd());
        // After the transition ends the track jumps to the real first slide.
        Assert.Contains("translateX(-0%)", Track(cut));

        // Asking for index 2 with only two slides lands on the last slide, 1, and reports it.
        cut.Render(p => p.Add(c => c.SelectedIndex, 2).Add(c => c.ChildContent, Slides(2)));
        Assert.Equal(2, cut.FindAll(".rennedex-carousel-dot").Count);
        Assert.Equal(1, reported.Last());
        Assert.Contains("active", cut.FindAll(".rennedex-carousel-dot")[1].ClassName);
        // Keys let the removed third slide drop out rather than shifting content between items.
        Assert.DoesNotContain("slide 2", cut.Find(".rennedex-carousel-track").TextContent);
    }

    [Fact]
    public async Task Carousel_EffectsRunThroughTheOverlay_SlideEffectsWin_AndTheSlideChangesWhenTheyEnd()
    {
        var module = JSInterop.SetupModule(Js + "rennedexCarousel.js");
        var reported = new List<int>();
        RenderFragment slides = b =>
        {
            b.OpenComponent<RennedexCarouselItem>(0);
            b.CloseComponent();
            b.OpenComponent<RennedexCarouselItem>(1);
            // Only the second slide has its own enter effects.
            b.AddComponentParameter(2, nameof(RennedexCarouselItem.OnEnterEffects), new List<RennedexEffect> { RennedexEffect.SlideInTop });
            b.CloseComponent();
        };
        var cut = Render<RennedexCarousel>(p => p.Add(c => c.OnEnterEffects, [RennedexEffect.ZoomIn]).Add(c => c.OnExitEffects, [RennedexEffect.SlideOutLeft])
            .Add(c => c.SelectedIndexChanged, i => reported.Add(i)).Add(c => c.ChildContent, slides));

        cut.Find(".rennedex-carousel-arrow-next").Click();
        var args = module.Invocations["transitionSlides"].Single().Arguments;
        // Argument 3 carries the exit effects and argument 4 the enter effects. The carousel's
        // exit effect applies because no slide overrides it.
        Assert.Equal(["SlideOutLeft"], (string[])args[3]!);
        Assert.Equal(["SlideInTop"], (string[])args[4]!);
        // The new index is reported only after the overlay transition ends.
        Assert.Empty(reported);
        await cut.InvokeAsync(() => cut.Instance.OnOverlayTransitionEnd());
        Assert.Equal([1], reported);

        cut.Find(".rennedex-carousel-arrow-next").Click();
        // Moving on wraps to slide 0, which has no effects of its own, so the carousel's ZoomIn is
        // used.
        Assert.Equal(["ZoomIn"], (string[])module.Invocations["transitionSlides"][1].Arguments[4]!);
    }

    [Fact]
    public async Task Carousel_ExportsItsSlidesWithTheirDurations_ImportsGifFramesAsSlides_AndClearsThem()
    {
        var module = JSInterop.SetupModule(Js + "rennedexCarousel.js");
        var events = new List<string>();
        // A slide without its own Duration is exported with AutoPlayInterval, 60000 ms here.
        var cut = Render<RennedexCarousel>(p => p.Add(c => c.ShowExportGif, true).Add(c => c.AutoPlay, true).Add(c => c.AutoPlayInterval, 60000)
            .Add(c => c.GifSource, "img/frames.gif").Add(c => c.ChildContent, Slides(3, secondDuration: 4000))
            .Add(c => c.OnExportComplete, url => events.Add("exported " + url)).Add(c => c.OnGifImported, () => events.Add("imported")));
        // The import from GifSource starts after the first render, so the call is awaited.
        // Argument 2 is the source URL.
        cut.WaitForAssertion(() => Assert.Equal("img/frames.gif", module.Invocations["importGifFromUrl"].Single().Arguments[2]));

        cut.Find(".rennedex-carousel-export-btn").Click();
        var export = module.Invocations["exportGif"].Single().Arguments;
        // Per-frame delays: 60000 from the interval, 4000 from the second slide's Duration, 60000
        // again.
        Assert.Equal([60000, 4000, 60000], Json(export[1]).EnumerateArray().Select(f => f.GetProperty("delayMs").GetInt32()));
        Assert.Equal(true, export[3]);
        await cut.InvokeAsync(() => cut.Instance.NotifyExportComplete("blob:gif"));

        await cut.InvokeAsync(() => cut.Instance.NotifyGifImported("""[{"imageUrl":"blob:a","delayMs":600},{"imageUrl":"blob:b","delayMs":600}]"""));
        // Imported GIF frames replace the three slides with two.
        Assert.Equal(2, cut.FindAll(".rennedex-carousel-dot").Count);
        Assert.Equal(["exported blob:gif", "imported"], events);
        await cut.InvokeAsync(() => cut.Instance.ClearGifImportAsync());
        // Clearing brings the original three slides back and revokes the frame URLs with a single
        // call.
        Assert.Equal(3, cut.FindAll(".rennedex-carousel-dot").Count);
        Assert.Single(module.Invocations["revokeGifUrls"]);
    }
}
