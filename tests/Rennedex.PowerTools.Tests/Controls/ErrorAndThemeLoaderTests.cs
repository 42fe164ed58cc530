using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Controls;
using Rennedex.PowerTools.Components.Theming;

namespace Rennedex.PowerTools.Tests.Controls;

public class ErrorAndThemeLoaderTests : BunitContext
{
    public ErrorAndThemeLoaderTests()
    {
        // Loose mode lets the boundary and the theme loader call scripts that were not set up.
        JSInterop.Mode = JSRuntimeMode.Loose;
        // The library's services must be registered before either component is rendered.
        Services.AddBlazorPowerTools();
    }

    /// <summary>A child that fails when its button is clicked.</summary>
    private sealed class Thrower : ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "id", "throw");
            // Throwing from an event handler sends the exception to the enclosing error boundary.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create(this, () => throw new InvalidOperationException("boom")));
            builder.CloseElement();
        }
    }

    /// <summary>
    /// When markHandled is true, OnError claims the error, and the boundary shows its short message
    /// instead of the template.
    /// </summary>
    private IRenderedComponent<RennedexErrorBoundary> RenderBoundary(RennedexErrorDisplayMode mode, bool markHandled = false) =>
        Render<RennedexErrorBoundary>(p => p
            .Add(b => b.ErrorState, new RennedexErrorState(Services.GetRequiredService<NavigationManager>()))
            .Add(b => b.DisplayMode, mode)
            .Add(b => b.OnError, args => args.Handled = markHandled)
            .AddChildContent<Thrower>());

    /// <summary>
    /// Only Development shows the exception message in the details block; Production shows none.
    /// </summary>
    [Theory]
    [InlineData(RennedexErrorDisplayMode.Development, 1)]
    [InlineData(RennedexErrorDisplayMode.Production, 0)]
    public void ThrowingChild_ShowsTheTemplate_WithDetailsInDevelopmentOnly_AndRecovers(RennedexErrorDisplayMode mode, int details)
    {
        var cut = RenderBoundary(mode);

        cut.Find("#throw").Click();

        Assert.Single(cut.FindAll(".rennedex-error-template"));
        Assert.Equal(details, cut.FindAll(".rennedex-error-template-details").Count(d => d.TextContent.Contains("boom")));

        // The primary button clears the error state and renders the child again.
        cut.Find(".rennedex-error-template-btn-primary").Click();
        Assert.Null(cut.Instance.ErrorState!.CurrentError);
        Assert.Single(cut.FindAll("#throw"));
    }

    [Fact]
    public void ErrorMarkedHandled_ShowsTheShortMessageInsteadOfTheTemplate()
    {
        var cut = RenderBoundary(RennedexErrorDisplayMode.Development, markHandled: true);

        cut.Find("#throw").Click();

        Assert.Empty(cut.FindAll(".rennedex-error-template"));
        Assert.Contains("Something went wrong.", cut.Markup);
    }

    [Fact]
    public async Task ThemeLoader_InjectsTheGeneratedVariablesAndWebFont_AndClearRemovesThem()
    {
        var module = JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexThemeLoader.js");
        var json = """{"themeName":"Test","colors":{"primary":"#123456"},"typography":{"fontFamily":"Nunito"}}""";
        IsaThemeConfig? loaded = null;

        var cut = Render<IsaThemeLoader>(p => p
            .Add(l => l.Data, Encoding.UTF8.GetBytes(json))
            .Add(l => l.OnThemeLoaded, config => loaded = config));

        cut.WaitForAssertion(() => Assert.Equal("Test", loaded?.ThemeName));
        // Argument 1 is the CSS text: each colour becomes a --isa-color-* variable.
        Assert.Contains("--isa-color-primary: #123456;", (string)module.Invocations["injectThemeCss"].Single().Arguments[1]!);
        // A font family in the theme makes a css2 request on the web-font base URL.
        Assert.StartsWith(RennedexWebFonts.BaseUrl + "css2?family=Nunito", (string)module.Invocations["injectFontLink"].Single().Arguments[1]!);

        // ClearThemeAsync must run on the renderer's dispatcher. It removes the injected CSS and
        // drops the current config.
        await cut.InvokeAsync(() => cut.Instance.ClearThemeAsync());
        Assert.Single(module.Invocations["removeThemeCss"]);
        Assert.Null(cut.Instance.CurrentConfig);
    }

    [Fact]
    public void ThemeLoader_LoadsAWebFontThatHasAGenericFallback()
    {
        var module = JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexThemeLoader.js");
        var json = """{"themeName":"Test","typography":{"fontFamily":"'Noto Serif', serif"}}""";

        var cut = Render<IsaThemeLoader>(p => p.Add(l => l.Data, Encoding.UTF8.GetBytes(json)));

        // The quotes are stripped and the space is sent as %20. A generic fallback after the
        // family must not stop the font from loading.
        cut.WaitForAssertion(() => Assert.StartsWith(RennedexWebFonts.BaseUrl + "css2?family=Noto%20Serif:", (string)module.Invocations["injectFontLink"].Single().Arguments[1]!));
    }
}
