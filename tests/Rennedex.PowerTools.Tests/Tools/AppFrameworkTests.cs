using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Rennedex.PowerTools.Components.Charts;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Tools;
using Rennedex.PowerTools.Services.Interfaces;

namespace Rennedex.PowerTools.Tests.Tools;

/// <summary>
/// Drives the app shell, its menu and the palette builder through bUnit; the browser side is
/// answered by bUnit's JS interop.
/// </summary>
public class AppFrameworkTests : BunitContext
{
    public AppFrameworkTests()
    {
        // Loose mode lets JS calls with no setup return defaults instead of throwing, so only the
        // calls a test reads need answers.
        JSInterop.Mode = JSRuntimeMode.Loose;
        JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
        // The browser first reports 600 px, so the shell starts in its mobile layout until a
        // resize says otherwise.
        JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexJavascriptService.js")
            .Setup<BrowserDimensions>("getBrowserDimensions").SetResult(new BrowserDimensions(600, 800));
        Services.AddSingleton<IJavascriptService>(new RennedexJavascriptService(JSInterop.JSRuntime));
    }

    private RenderFragment Menu(List<string> clicks) => b =>
    {
        b.OpenComponent<RennedexAppFrameworkMenu>(0);
        b.AddComponentParameter(1, nameof(RennedexAppFrameworkMenu.ChildContent), (RenderFragment)(m =>
        {
            // Each item takes sequence numbers seq to seq+6, so items spaced ten apart never share
            // one.
            void Item(int seq, string text, string? href, bool disabled = false, string? badge = null, RenderFragment? children = null)
            {
                m.OpenComponent<RennedexAppFrameworkMenuItem>(seq);
                m.AddComponentParameter(seq + 1, "Text", text);
                m.AddComponentParameter(seq + 2, "Href", href);
                m.AddComponentParameter(seq + 3, "Disabled", disabled);
                m.AddComponentParameter(seq + 4, "Badge", badge);
                // Records the item's text on every click that reaches OnClick. The Sales child is
                // built without this helper, so it never records.
                m.AddComponentParameter(seq + 5, "OnClick", EventCallback.Factory.Create(this, () => clicks.Add(text)));
                if (children is not null) m.AddComponentParameter(seq + 6, "ChildContent", children);
                m.CloseComponent();
            }
            Item(10, "Overview", "app");
            // Reports has no Href and one child, so it is a parent. Sales is a leaf with a link
            // and the badge "3".
            Item(20, "Reports", null, children: r =>
            {
                r.OpenComponent<RennedexAppFrameworkMenuItem>(0);
                r.AddComponentParameter(1, "Text", "Sales");
                r.AddComponentParameter(2, "Href", "app/sales");
                r.AddComponentParameter(3, "Badge", "3");
                r.CloseComponent();
            });
            // A disabled item must not reach its OnClick, so "Settings" never appears in the
            // recorded clicks.
            Item(30, "Settings", null, disabled: true);
        }));
        b.CloseComponent();
    };

    private IRenderedComponent<RennedexAppFramework> Shell(List<string> clicks, Action<ComponentParameterCollectionBuilder<RennedexAppFramework>>? more = null) =>
        Render<RennedexAppFramework>(p =>
        {
            p.Add(s => s.Header, b => b.AddContent(0, "Header")).Add(s => s.Menu, Menu(clicks)).Add(s => s.Footer, b => b.AddContent(0, "Footer"));
            more?.Invoke(p);
        });

    private static string Layout(IRenderedComponent<RennedexAppFramework> cut) => cut.Find(".rennedex-appfw").GetAttribute("data-layout")!;

    [Fact]
    public async Task Shell_LaysOutPerDeviceAndLayout_FollowsTheViewportAcrossBreakpoints_AndOpensAndClosesTheDrawer()
    {
        var cut = Shell([]);
        // The width arrives from JS after the first render, so the layout is awaited, not read at
        // once.
        cut.WaitForAssertion(() => Assert.Equal("mobile-hamburger", Layout(cut))); // 600 px measured at start
        // Called as the browser's resize would call it; 1280 px switches the shell to the desktop
        // layout.
        await cut.InvokeAsync(() => cut.Instance.OnViewportResize(1280, 800));
        Assert.Equal("desktop-left", Layout(cut));

        // Select is lazy: each layout is rendered only when Assert.Equal enumerates the list, in
        // the enum's declared order.
        var layouts = Enum.GetValues<RennedexAppFrameworkDesktopLayout>().Select(l =>
        {
            cut.Render(p => p.Add(s => s.DesktopLayout, l));
            return Layout(cut) + (cut.FindAll(".rennedex-appfw-header").Count > 0 ? "+header" : "");
        });
        Assert.Equal(["desktop-left", "desktop-top", "desktop-header-left+header", "desktop-header-top+header", "desktop-none+header"], layouts);

        // Forcing Mobile overrides the measured 1280 px width.
        cut.Render(p => p.Add(s => s.DeviceMode, RennedexAppFrameworkDeviceMode.Mobile).Add(s => s.MobileLayout, RennedexAppFrameworkMobileLayout.BottomIcons));
        Assert.Equal("mobile-bottom", Layout(cut));
        cut.Render(p => p.Add(s => s.MobileLayout, RennedexAppFrameworkMobileLayout.Hamburger));
        cut.Find(".rennedex-appfw-hamburger").Click();
        Assert.Equal("true", cut.Find(".rennedex-appfw").GetAttribute("data-drawer-open"));
        await cut.InvokeAsync(() => cut.Instance.OnRequestCloseDrawer());
        Assert.Equal("false", cut.Find(".rennedex-appfw").GetAttribute("data-drawer-open"));
    }

    [Fact]
    public void Menu_ParentsExpandAndCollapse_ALeafNavigatesAndClosesTheDrawer_TheCurrentUrlIsActive_AndDisabledItemsDontReact()
    {
        var clicks = new List<string>();
        var cut = Shell(clicks, p => p.Add(s => s.DeviceMode, RennedexAppFrameworkDeviceMode.Mobile));
        Assert.Equal("3", cut.Find(".rennedex-appfw-menu-item-badge").TextContent.Trim());
        // Re-rendering replaces the DOM nodes, so the button is looked up again before each click.
        var reports = () => cut.FindAll(".rennedex-appfw-menu-item-btn").Single(b => b.TextContent.Contains("Reports"));

        // The first click collapses the parent and the second opens it again.
        reports().Click();
        Assert.Empty(cut.FindAll(".rennedex-appfw-menu-sub"));
        reports().Click();
        Assert.Single(cut.FindAll(".rennedex-appfw-menu-sub"));

        // The drawer is opened first, so the test can show that a leaf click closes it.
        cut.Find(".rennedex-appfw-hamburger").Click();
        cut.FindAll(".rennedex-appfw-menu-item-btn").Single(b => b.TextContent.Contains("Sales")).Click();
        Assert.EndsWith("/app/sales", Services.GetRequiredService<BunitNavigationManager>().Uri);
        Assert.Equal("false", cut.Find(".rennedex-appfw").GetAttribute("data-drawer-open"));
        // A fresh render lets the active class follow the URL the click navigated to.
        cut.Render();
        Assert.Contains("Sales", cut.Find(".rennedex-appfw-menu-item-active").TextContent);

        cut.FindAll(".rennedex-appfw-menu-item-btn").Single(b => b.TextContent.Contains("Settings")).Click();
        // Only the two parent clicks are recorded: Sales has no OnClick and Settings is disabled.
        Assert.Equal(["Reports", "Reports"], clicks);
    }

    [Fact]
    public async Task PaletteBuilder_CyclesItsColoursToTheCount_TakesHexAndLabelEdits_AndExportsAndCopiesTheJson()
    {
        RennedexChartPalette? reported = null;
        var cut = Render<RennedexChartColorGenerator>(p => p.Add(g => g.OnPaletteChanged, v => reported = v));
        var basePalette = RennedexChartPalette.Default.Colors;

        var count = cut.FindComponents<Rennedex.PowerTools.Components.Controls.RennedexNumericInput>().Single().Instance;
        // Two more than the default count. Colours cycle, so the last index, Count+1, wraps to
        // (Count+1) mod Count = 1.
        await cut.InvokeAsync(() => count.ValueChanged.InvokeAsync(basePalette.Count + 2));
        Assert.Equal(basePalette.Count + 2, reported!.Colors.Count);
        Assert.Equal(basePalette[1].Hex, reported.Colors[^1].Hex);

        var hex = cut.FindComponents<Rennedex.PowerTools.Components.Controls.RennedexColorSelector>()[0].Instance;
        await cut.InvokeAsync(() => hex.ValueChanged.InvokeAsync("#112233"));
        var label = cut.FindComponents<Rennedex.PowerTools.Components.Controls.RennedexTextInput>()[1].Instance;
        await cut.InvokeAsync(() => label.ValueChanged.InvokeAsync("Revenue"));
        Assert.Equal(new RennedexChartPaletteColor("#112233", "Revenue"), reported.Colors[0]);

        cut.FindAll("button").Single(b => b.TextContent.Contains("Export JSON")).Click();
        // The JSON is indented ("hex": with a space), and the textarea's text may sit in its value
        // attribute or its content, so both are read.
        Assert.Contains("\"hex\": \"#112233\"", cut.Find("textarea").GetAttribute("value") ?? cut.Find("textarea").TextContent);
        cut.FindAll("button").Single(b => b.TextContent.Trim() == "Copy").Click();
        // Loose mode still records the clipboard call, so its argument can be read without a
        // setup.
        Assert.Contains("Revenue", (string)JSInterop.Invocations["navigator.clipboard.writeText"].Single().Arguments[0]!);
    }
}
