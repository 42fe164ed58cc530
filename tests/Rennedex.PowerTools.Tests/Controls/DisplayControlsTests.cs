/*
 * Renders the icon, progress and loader controls under bUnit and checks what they draw and which
 * JavaScript module calls they make as their parameters change. Tests re-render with new
 * parameters and wait for module invocations to appear. The loader tests share a private static
 * WebGL flag, read and written through reflection, and one test swaps bUnit's runtime for a
 * hand-written one whose bridge fails.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Components.Controls;

namespace Rennedex.PowerTools.Tests.Controls;

public class DisplayControlsTests : BunitContext
{
    public DisplayControlsTests()
    {
        // Loose mode answers JavaScript calls that have no setup with default values instead of
        // failing the render, so only the calls under test need handlers.
        JSInterop.Mode = JSRuntimeMode.Loose;
        JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
    }

    [Fact]
    public async Task Icon_LoadsTheFontOfItsLibrary_AlsoWhenSetAfterAnEmptyStart_AndReportsClicks()
    {
        var fonts = JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexIcon.js");
        var clicks = 0;
        var cut = Render<RennedexIcon>(p => p.Add(i => i.Icon, "").Add(i => i.OnClick, () => clicks++));
        // With an empty icon the library check must not run at all.
        Assert.Empty(fonts.Invocations["checkIconLibrary"]);

        cut.Render(p => p.Add(i => i.Icon, "fa-solid fa-heart"));
        // Setting the icon on a later render still runs the check, with the full class string as
        // its first argument; each new value runs it again.
        cut.WaitForAssertion(() => Assert.Equal("fa-solid fa-heart", fonts.Invocations["checkIconLibrary"].Single().Arguments[0]));
        cut.Render(p => p.Add(i => i.Icon, "bi bi-star-fill"));
        cut.WaitForAssertion(() => Assert.Equal(2, fonts.Invocations["checkIconLibrary"].Count));
        Assert.Equal("bi bi-star-fill", cut.Find("rennedex-icon").GetAttribute("icon"));

        await cut.InvokeAsync(() => cut.Instance.HandleCoreClick(JsonDocument.Parse("{}").RootElement));
        Assert.Equal(1, clicks);
    }

    [Fact]
    public void ProgressBarAndCircle_ShowThePercentOfTheirRange_AndIgnoreAColourThatIsNoHex()
    {
        // The bar's percent is taken within its range: (30 - 20) / (70 - 20) = 0.2, shown as "20".
        // The invalid hex colour must not stop the bar rendering.
        var bar = Render<RennedexProgressBar>(p => p.Add(b => b.Value, 30).Add(b => b.Min, 20).Add(b => b.Max, 70).Add(b => b.ColorHex, "#zzzzzz"));
        Assert.Equal("20", bar.Find("rennedex-progress-bar").GetAttribute("percent"));

        var circle = Render<RennedexProgressCircle>(p => p.Add(c => c.Value, 40).Add(c => c.ColorHex, "#12g456").Add(c => c.GradientColorHex, "#xyz"));
        // With no Min or Max given, a Value of 40 comes out as "0.4", a fraction rather than the
        // bar's whole number.
        Assert.Equal("0.4", circle.Find("rennedex-progress-circle").GetAttribute("percent"));
    }

    [Fact]
    public void Loader_ShowsOnlyWhileLoading_AndReportsTheEndOfALoadOnce()
    {
        var ended = 0;
        var cut = Render<RennedexLoader>(p => p.Add(l => l.IsLoading, false).Add(l => l.OnLoaderEnded, () => ended++));
        Assert.Equal(0, ended);
        Assert.Empty(cut.FindAll("rennedex-loader"));

        cut.Render(p => p.Add(l => l.IsLoading, true));
        Assert.Single(cut.FindAll("rennedex-loader"));
        cut.Render(p => p.Add(l => l.IsLoading, false));
        // Only the change from loading to not loading counts: a second render that stays false
        // adds no call.
        cut.Render(p => p.Add(l => l.IsLoading, false));
        Assert.Equal(1, ended);
        Assert.Empty(cut.FindAll("rennedex-loader"));
    }

    [Fact]
    public async Task Loader_InitialisesEachCanvasItShows_AlsoWhenAnotherLoaderFoundWebGLMeanwhile()
    {
        const string path = "./_content/Rennedex.PowerTools.Blazor/js/rennedexLoader.js";
        // The WebGL result sits in a static field shared by every loader and test; clearing it
        // here and in the finally block keeps one test's value from reaching another.
        var supported = typeof(RennedexLoader).GetField("_webGLSupported", BindingFlags.NonPublic | BindingFlags.Static)!;
        var js = JSInterop.SetupModule(path);
        // The check's answer stays pending until SetResult below, so both loaders first render
        // without knowing about WebGL.
        var check = js.Setup<bool>("checkWebGLSupport");
        var module = await JSInterop.JSRuntime.InvokeAsync<IJSObjectReference>("import", path);
        supported.SetValue(null, null);
        try
        {
            Render<RennedexLoader>();
            // Matches only "import" calls for the loader module and answers them when its
            // SetResult is called.
            var import = new LateImport(path);
            JSInterop.AddInvocationHandler(import);
            var cut = Render<RennedexLoader>(p => p.Add(l => l.IsLoading, false));
            cut.Render(p => p.Add(l => l.IsLoading, true));
            // The first loader finds WebGL while the second still draws the CSS element.
            check.SetResult(true);
            import.SetResult(module);
            cut.WaitForAssertion(() => Assert.Single(js.Invocations["init"], i => Equals(i.Arguments[0], cut.Find("canvas").Id)));

            var shown = cut.Find("canvas").Id;
            cut.Render(p => p.Add(l => l.IsLoading, false));
            cut.Render(p => p.Add(l => l.IsLoading, true));
            // Showing the loader again draws a canvas with the same id, so that id now has two
            // init calls, and hiding it disposed the first one exactly once.
            cut.WaitForAssertion(() => Assert.Equal(2, js.Invocations["init"].Count(i => Equals(i.Arguments[0], cut.Find("canvas").Id))));
            Assert.Single(js.Invocations["dispose"], i => Equals(i.Arguments[0], shown));
        }
        finally { supported.SetValue(null, null); }
    }

    [Fact]
    public async Task Loader_TriesAFailingBridgeOncePerRender_NotInAnEndlessRenderLoop()
    {
        var js = new FailingBridge();
        Services.AddSingleton<IJSRuntime>(js);
        var cut = Render<RennedexLoader>();
        await Task.Delay(300);
        // One or two ensureCore attempts over 300 ms show that a failing bridge does not set off a
        // render loop that keeps retrying; the custom element is still drawn.
        Assert.InRange(js.EnsureCalls, 1, 2);
        Assert.Single(cut.FindAll("rennedex-loader"));
    }

    private sealed class LateImport(string path) : JSRuntimeInvocationHandler<IJSObjectReference>(i => i.Identifier == "import" && Equals(i.Arguments[0], path), false);

    /// <summary>Answers every call a moment later; ensureCore fails and WebGL is absent.</summary>
    private sealed class FailingBridge : IJSRuntime, IJSObjectReference
    {
        public int EnsureCalls;
        public async ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args)
        {
            await Task.Yield();
            if (identifier == "ensureCore") { EnsureCalls++; throw new JSException("bridge failed"); }
            // Import hands back this same object, so module calls such as the WebGL check come
            // back here and get default, false for a bool.
            return identifier == "import" ? (TValue)(object)this : default!;
        }
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => InvokeAsync<TValue>(identifier, args);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
