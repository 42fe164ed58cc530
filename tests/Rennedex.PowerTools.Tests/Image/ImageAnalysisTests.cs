/*
 * Drives RennedexImageAnalysis under bUnit with a mocked JavaScript bridge module. The component
 * sends its state through setProps calls whose JSON argument holds an "analysis" object. The tests
 * read back the last composited RGBA buffer from those calls. Synthetic half-black images are
 * handed in through HandleImageLoaded, so the pixels where Sobel or Canny output must appear are
 * known exactly.
 */
using System.Text.Json;
using Rennedex.PowerTools.Components.Image;

namespace Rennedex.PowerTools.Tests.Image;

public class ImageAnalysisTests : BunitContext
{
    private readonly BunitJSModuleInterop _bridge;

    public ImageAnalysisTests()
    {
        // Loose mode lets JS calls that have no setup return defaults instead of failing.
        JSInterop.Mode = JSRuntimeMode.Loose;
        _bridge = JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
        // Only a call whose second argument is "renderToDataUrl" gets this fixed data URL.
        _bridge.Setup<string>("call", i => (string?)i.Arguments[1] == "renderToDataUrl").SetResult("data:image/png;base64,AA==");
    }

    private const int Size = 8;

    /// <summary>A size×size picture: black on the left half (or above the diagonal x + y = size), white on the rest.</summary>
    private static JsonElement HalfBlack(int size = Size, bool diagonal = false)
    {
        // Pixel i sits at x = i % size, y = i / size. For size 8, the half split makes columns 0–3
        // black and 4–7 white. The diagonal split makes black every pixel with x + y below 8.
        var pixels = Enumerable.Range(0, size * size).SelectMany(i => (diagonal ? i % size + i / size < size : i % size < size / 2) ? new[] { 0, 0, 0, 255 } : new[] { 255, 255, 255, 255 });
        return JsonSerializer.SerializeToElement(new { width = size, height = size, pixels });
    }

    /// <summary>
    /// Every setProps call is parsed, so a test can look for the latest push that carries a given
    /// property.
    /// </summary>
    private List<JsonElement> Pushes() => _bridge.Invocations["setProps"]
        .Select(i => JsonDocument.Parse((string)i.Arguments[1]!).RootElement.GetProperty("analysis")).ToList();

    private byte[] Composite() => Pushes().Last(p => p.TryGetProperty("composited", out _)).GetProperty("composited").GetProperty("pixels").GetBytesFromBase64();

    /// <summary>
    /// At width 8, pixel (4, 3) is bytes 112 to 115, since (3 × 8 + 4) × 4 = 112.
    /// </summary>
    private static byte[] Pixel(byte[] rgba, int x, int y, int width = Size) => rgba[((y * width + x) * 4)..((y * width + x) * 4 + 4)];

    private static readonly byte[] SobelGreen = [0x90, 0xEE, 0x90, 255];

    [Fact]
    public async Task Analysis_LoadsItsSource_DrawsSobelLinesWhereTheImageChanges_AndBlendsTheRestByTransparency()
    {
        var cut = Render<RennedexImageAnalysis>(p => p.Add(a => a.Src, "img/house.png").Add(a => a.LineDetectEnabled, true));
        Assert.Equal("img/house.png", Pushes().Single(p => p.TryGetProperty("src", out _)).GetProperty("src").GetString());

        await cut.InvokeAsync(() => cut.Instance.HandleImageLoaded(HalfBlack()));
        var pixels = Composite();
        // Column 4 is the first white column beside the black half, and that is where the Sobel
        // line is drawn.
        Assert.Equal(SobelGreen, Pixel(pixels, 4, 3));
        // Column 0 is away from the edge, so the image's own black shows through.
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, Pixel(pixels, 0, 3));

        cut.Render(p => p.Add(a => a.Src, "img/house.png").Add(a => a.LineDetectEnabled, true).Add(a => a.Transparency, 40));
        pixels = Composite();
        // Transparency 40 leaves 60% opacity: 255 × 60 / 100 = 153.
        Assert.Equal(153, Pixel(pixels, 0, 3)[3]);
        // The line pixels stay fully opaque green.
        Assert.Equal(SobelGreen, Pixel(pixels, 4, 3));
    }

    [Fact]
    public async Task Lasso_LimitsTheLinesToTheSelection_AndClearingItDrawsThemEverywhereAgain()
    {
        var cut = Render<RennedexImageAnalysis>(p => p.Add(a => a.Src, "img/house.png").Add(a => a.LineDetectEnabled, true));
        await cut.InvokeAsync(() => cut.Instance.HandleImageLoaded(HalfBlack()));
        cut.Find(".rennedex-ia-btn-lasso").Click();
        Assert.True(cut.Find("rennedex-image-analysis").HasAttribute("lasso"));

        // The square spans rows 0–3 across the whole width.
        var square = JsonSerializer.SerializeToElement(new { points = new[] { new { x = 0, y = 0 }, new { x = 7, y = 0 }, new { x = 7, y = 3 }, new { x = 0, y = 3 } } });
        await cut.InvokeAsync(() => cut.Instance.HandleLassoComplete(square));
        Assert.Equal(4, Pushes().Last(p => p.TryGetProperty("selection", out _)).GetProperty("selection").GetArrayLength());
        var pixels = Composite();
        // (4, 1) lies inside the selection and keeps its line, while (4, 6) lies below it and
        // loses it.
        Assert.Equal(SobelGreen, Pixel(pixels, 4, 1));
        Assert.NotEqual(SobelGreen, Pixel(pixels, 4, 6));

        cut.Find(".rennedex-ia-btn-lasso-clear").Click();
        // Clearing the lasso brings the line back at (4, 6).
        Assert.Equal(SobelGreen, Pixel(Composite(), 4, 6));
    }

    [Fact]
    public async Task Pattern_IsSaved_LoadsBack_AndHoldsThroughAParentRenderThatChangesNothing_UntilTheParentChangesASetting()
    {
        var snapshots = new List<string>();
        var cut = Render<RennedexImageAnalysis>(p => p.Add(a => a.Src, "img/house.png").Add(a => a.LineDetectEnabled, true)
            .Add(a => a.OnPatternSnapshot, s => snapshots.Add(s.Name)));
        await cut.InvokeAsync(() => cut.Instance.HandleImageLoaded(HalfBlack()));
        cut.Find(".rennedex-ia-btn-save").Click();
        Assert.Equal(["Pattern 1"], snapshots);

        cut.Render(p => p.Add(a => a.LineDetectEnabled, false).Add(a => a.CannyEdgeDetectEnabled, true));
        // With Sobel off and Canny on, the green line at (4, 3) is gone.
        Assert.NotEqual(SobelGreen, Pixel(Composite(), 4, 3));
        cut.Find(".rennedex-ia-pattern-btn").Click(); // saved as the active one: this turns it off
        cut.Find(".rennedex-ia-pattern-btn").Click(); // and this loads it
        Assert.Equal(SobelGreen, Pixel(Composite(), 4, 3));

        cut.Render(p => p.Add(a => a.Src, "img/house.png").Add(a => a.LineDetectEnabled, false).Add(a => a.CannyEdgeDetectEnabled, true));
        // A parent render with the same settings leaves the loaded pattern in place.
        Assert.Equal(SobelGreen, Pixel(Composite(), 4, 3));
        cut.Render(p => p.Add(a => a.LineDetectEnabled, false).Add(a => a.CannyEdgeDetectEnabled, true).Add(a => a.Transparency, 10));
        // Changing Transparency is a real change, so the parent's settings replace the pattern.
        Assert.NotEqual(SobelGreen, Pixel(Composite(), 4, 3));
    }

    [Fact]
    public async Task Lasso_SelectionIsRebuiltForALargerPictureLoadedAfterIt()
    {
        var cut = Render<RennedexImageAnalysis>(p => p.Add(a => a.Src, "img/house.png").Add(a => a.LineDetectEnabled, true));
        await cut.InvokeAsync(() => cut.Instance.HandleImageLoaded(HalfBlack()));
        // The band reaches x = 15 although the image is only 8 wide.
        var band = JsonSerializer.SerializeToElement(new { points = new[] { new { x = 0, y = 0 }, new { x = 15, y = 0 }, new { x = 15, y = 3 }, new { x = 0, y = 3 } } });
        await cut.InvokeAsync(() => cut.Instance.HandleLassoComplete(band));

        await cut.InvokeAsync(() => cut.Instance.HandleImageLoaded(HalfBlack(16)));
        var pixels = Composite();
        // In the 16×16 image the edge column is 8 and the band still covers rows 0–3, so the
        // selection was rebuilt at the new size.
        Assert.Equal(SobelGreen, Pixel(pixels, 8, 1, 16));
        Assert.NotEqual(SobelGreen, Pixel(pixels, 8, 10, 16));
    }

    [Fact]
    public async Task Canny_KeepsADiagonalEdgeThinAlongTheDiagonal()
    {
        var cut = Render<RennedexImageAnalysis>(p => p.Add(a => a.Src, "img/house.png").Add(a => a.CannyEdgeDetectEnabled, true));
        await cut.InvokeAsync(() => cut.Instance.HandleImageLoaded(HalfBlack(diagonal: true)));
        var pixels = Composite();
        // x + y of every Canny pixel: the edge runs between x + y = 7 (black) and x + y = 8 (white).
        var sums = Enumerable.Range(0, Size * Size).Where(i => Pixel(pixels, i % Size, i / Size).SequenceEqual(new byte[] { 0, 206, 209, 255 }))
            .Select(i => i % Size + i / Size).ToList();
        // Of the 15 pixels with x + y of 7 or 8 (8 on the first diagonal, 7 on the second), 11 are
        // Canny pixels.
        Assert.Equal(11, sums.Count);
        // None lies off those two diagonals, so the edge stays one step wide.
        Assert.All(sums, s => Assert.InRange(s, Size - 1, Size));
    }
}
