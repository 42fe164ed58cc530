using System.Text.Json;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Entities;

namespace Rennedex.PowerTools.Tests.Common;

public class ResponsiveTests : BunitContext
{
    public ResponsiveTests() => JSInterop.Mode = JSRuntimeMode.Loose;

    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public async Task Layout_ClassifiesTheWidth_AndTheActionMenuShowsOffDesktopOnly()
    {
        var bridge = JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
        // Every bridge call reports an 800-pixel viewport at start.
        bridge.Setup<JsonElement>("call", _ => true).SetResult(Json("""{"width":800}"""));

        var cut = Render<RennedexResponsiveLayout>(p => p.AddChildContent<RennedexFloatingActionMenu>());
        // 800 wide gives the popup popover, 480 gives the sheet, and 1025 gives no floating button
        // at all.
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".rennedex-fam-popover--popup")));

        await cut.InvokeAsync(() => cut.Instance.OnViewportResize(Json("""{"width":480}""")));
        Assert.Single(cut.FindAll(".rennedex-fam-popover--sheet"));

        await cut.InvokeAsync(() => cut.Instance.OnViewportResize(Json("""{"width":1025}""")));
        Assert.Empty(cut.FindAll(".rennedex-fam-fab"));

        // The override wins over the measured 1025 width and brings the button back.
        cut.Render(p => p.Add(l => l.Override, RennedexDeviceClass.Tablet));
        Assert.Single(cut.FindAll(".rennedex-fam-fab"));
    }

    [Fact]
    public async Task Panel_IsInlineOnDesktop_ADrawerOrSheetElsewhere_AndTheElementCanCloseIt()
    {
        var desktop = Render<RennedexSummonablePanel>(p => p.Add(x => x.IsOpen, false).AddChildContent("<p>body</p>"));
        // On desktop a closed panel stays in the markup, hidden.
        Assert.True(desktop.Find(".rennedex-sp-desktop").HasAttribute("hidden"));

        var mobile = Render<RennedexSummonablePanel>(p => p.Add(x => x.ForcedDeviceClass, RennedexDeviceClass.Mobile));
        Assert.Equal("bottom", mobile.Find("rennedex-summonable-panel").GetAttribute("side"));

        bool? reported = null;
        var tablet = Render<RennedexSummonablePanel>(p => p
            .Add(x => x.ForcedDeviceClass, RennedexDeviceClass.Tablet)
            .Add(x => x.IsOpenChanged, open => reported = open));
        var drawer = tablet.Find("rennedex-summonable-panel");
        Assert.Equal(("right", "360px"), (drawer.GetAttribute("side"), drawer.GetAttribute("size")));

        await tablet.InvokeAsync(() => tablet.Instance.HandleCoreChange(Json("""{"open":false}""")));
        Assert.False(reported);
        // A close reported by the element sends false and removes the drawer.
        Assert.Empty(tablet.FindAll("rennedex-summonable-panel"));
    }

    [Fact]
    public void DebugWindow_ListsTheNewestCascadedItems_UpToMaxItems()
    {
        var items = new RennedexStack<RennedexDebugInfo>();
        for (var i = 1; i <= 7; i++)
            items.Push(new RennedexDebugInfo { Key = $"k{i}", Value = $"v{i}" });

        var cut = Render<RennedexFeedbackComponent>(p => p
            .Add(f => f.Enabled, true)
            .Add(f => f.MaxItems, 5)
            .AddCascadingValue("FeedbackData", items));

        // Seven items with MaxItems 5 show only the newest five, newest first.
        cut.WaitForAssertion(() => Assert.Equal(
            new[] { "k7:", "k6:", "k5:", "k4:", "k3:" },
            cut.FindAll(".rennedex-grid-line .me-3").Select(e => e.TextContent)));
    }
}
