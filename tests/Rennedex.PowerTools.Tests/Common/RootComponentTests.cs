using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Controls;
using Rennedex.PowerTools.Components.Theming;

namespace Rennedex.PowerTools.Tests.Common;

public class RootComponentTests : BunitContext
{
    public RootComponentTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddBlazorPowerTools();
    }

    private RennedexCultureState Culture => Services.GetRequiredService<RennedexCultureState>();

    private void StoredCulture(string? value) =>
        JSInterop.Setup<string?>("localStorage.getItem", "rennedex_current_culture").SetResult(value);

    /// <summary>
    /// The browser language is read through an eval of code that mentions navigator.language.
    /// </summary>
    private void BrowserLanguage(string? value) =>
        JSInterop.Setup<string?>("eval", i => i.Arguments[0]!.ToString()!.Contains("navigator.language")).SetResult(value);

    [Theory]
    [InlineData("tr-TR", "hr-HR", "en", "tr-TR")]   // the parameter wins and locks
    [InlineData(null, "hr-HR", "tr", "hr-HR")]      // then the choice stored in this browser
    [InlineData(null, null, "tr", "tr-TR")]         // then the browser language, mapped
    [InlineData(null, null, "xx-YY", "en-US")]      // an unsupported browser language falls back
    public void Root_ResolvesTheCultureInPriorityOrder(string? parameter, string? stored, string? browser, string expected)
    {
        StoredCulture(stored);
        BrowserLanguage(browser);

        Render<RennedexRootComponent>(p => p.Add(r => r.CultureCode, parameter));

        Assert.Equal(expected, Culture.CurrentCulture);
        // Only a CultureCode parameter locks the culture.
        Assert.Equal(parameter != null, Culture.IsCultureLocked);
    }

    [Fact]
    public void LanguagePicker_SwitchesTheShownTexts_PersistsAndTellsOtherTabs()
    {
        var cultureModule = JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexCulture.js");
        var cut = Render<RennedexRootComponent>(p => p.AddChildContent(b =>
        {
            b.OpenComponent<RennedexLanguage>(0);
            b.CloseComponent();
            b.OpenComponent<RennedexErrorTemplates>(1);
            b.CloseComponent();
        }));
        Assert.Equal("Try again", cut.Find(".rennedex-error-template-btn-primary").TextContent);

        cut.Find(".rennedex-language-selected").Click();
        cut.FindAll(".rennedex-language-option").Single(o => o.TextContent.Contains("tr-TR")).Click();

        cut.WaitForAssertion(() => Assert.Equal("Tekrar dene", cut.Find(".rennedex-error-template-btn-primary").TextContent));
        Assert.Contains(JSInterop.Invocations["localStorage.setItem"],
            i => (string?)i.Arguments[0] == "rennedex_current_culture" && (string?)i.Arguments[1] == "tr-TR");
        // Other tabs are told of the change through the culture module's broadcast.
        Assert.NotEmpty(cultureModule.Invocations["broadcast"]);
    }

    [Fact]
    public async Task AnotherTabsChoice_IsAppliedFromStorage_UnlessTheCultureIsLocked()
    {
        var cut = Render<RennedexRootComponent>();
        // Storage changes after render, as it would when another tab writes to it.
        StoredCulture("hr-HR");

        await cut.InvokeAsync(() => cut.Instance.OnBrowserCultureChanged());
        Assert.Equal("hr-HR", Culture.CurrentCulture);

        // Once the parameter locks tr-TR, another tab's stored choice is ignored.
        cut.Render(p => p.Add(r => r.CultureCode, "tr-TR"));
        await cut.InvokeAsync(() => cut.Instance.OnBrowserCultureChanged());
        Assert.Equal("tr-TR", Culture.CurrentCulture);
    }

    [Fact]
    public async Task DemoThemeAndBaseStyle_AreRestoredFromStorage_AndPersistedWhenSet()
    {
        JSInterop.Setup<string?>("localStorage.getItem", "rennedex_selected_demo_theme").SetResult("Nord");
        JSInterop.Setup<string?>("localStorage.getItem", "rennedex_component_base_style").SetResult("Compact");

        var cut = Render<RennedexRootComponent>();

        Assert.Equal("Nord", cut.Instance.SelectedDemoTheme);
        // Compact injects a style element with its variables, and Default removes it.
        Assert.Contains("--isa-padding-y: 0.25rem", cut.Find("style").TextContent);

        await cut.InvokeAsync(() => cut.Instance.SetComponentBaseStyle(IsaComponentBaseStyle.Default));
        Assert.Empty(cut.FindAll("style"));
        Assert.Contains(JSInterop.Invocations["localStorage.setItem"],
            i => (string?)i.Arguments[0] == "rennedex_component_base_style" && (string?)i.Arguments[1] == "Default");
    }

    /// <summary>
    /// Unlike the root, which falls back to en-US, MapToSupported gives null for an unsupported or
    /// missing language; a bare "hr" maps to hr-HR.
    /// </summary>
    [Theory]
    [InlineData("tr-TR", "tr-TR")]
    [InlineData("hr", "hr-HR")]
    [InlineData("de-DE", null)]
    [InlineData(null, null)]
    public void Culture_MapsBrowserLanguagesToSupportedCodes(string? browser, string? expected)
    {
        Assert.Equal(expected, RennedexCulture.MapToSupported(browser));
    }
}
