using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Rennedex.PowerTools.Components.Animation;
using Rennedex.PowerTools.Components.Charts;
using Rennedex.PowerTools.Entities;

namespace Rennedex.PowerTools.Tests.Charts;

public class ChartAndAnimationTests : BunitContext
{
    private readonly BunitJSModuleInterop _bridge;

    public ChartAndAnimationTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        _bridge = JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
        // Calls to byId on the bridge get an object reference of their own instead of a default.
        _bridge.SetupModule(i => i.Identifier == "byId");
    }

    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// setProps takes the props as a JSON string in its second argument, with the chart spec under
    /// "spec".
    /// </summary>
    private JsonElement LastSpec() =>
        JsonDocument.Parse((string)_bridge.Invocations["setProps"].Last().Arguments[1]!).RootElement.GetProperty("spec");

    private record Sale(string Month, double Amount);

    [Fact]
    public async Task BarChart_ScalesToTheData_TakesTooltipsFromTheTemplate_AndHandsBackTheClickedItem()
    {
        var sales = new[] { new Sale("Jan", 20), new Sale("Feb", 50), new Sale("Mar", 35) };
        object? clicked = null;
        RenderFragment<RennedexChartElementEvent> template = e => b => b.AddMarkupContent(0, $"<b>{e.Label}</b> {((Sale)e.DataItem).Amount} k");
        var cut = Render<RennedexChartBar>(p => p
            .Add(c => c.Data, sales.Select(s => new RennedexChartBarPoint(s.Month, s.Amount, DataItem: s)).ToList())
            .Add(c => c.OnElementClick, e => clicked = e.DataItem)
            .AddChildContent<RennedexGraphItemTemplate>(t => t.Add(x => x.ChildContent, template)));

        cut.WaitForAssertion(() => Assert.NotEmpty(_bridge.Invocations["setProps"]));
        var spec = LastSpec();
        // The largest value, 50, gives a domain top of 55, compared to six decimal places.
        Assert.Equal(55, spec.GetProperty("yScale").GetProperty("domainMax").GetDouble(), 6);
        Assert.Equal(new[] { 20.0, 50, 35 }, spec.GetProperty("payload").GetProperty("values").EnumerateArray().Select(v => v.GetDouble()));
        Assert.Equal("<b>Feb</b> 50 k", spec.GetProperty("tooltips").GetProperty("1").GetString());
        // DataItem is kept out of the spec; a click is mapped back to it by elementId.
        Assert.False(spec.GetProperty("elements")[1].TryGetProperty("dataItem", out _));

        // elementId 1 must hand back the very Sale object at index 1, not an equal one.
        await cut.InvokeAsync(() => cut.Instance.HandleCoreElementClick(Json("""{"elementId":1,"seriesName":"Series 1","label":"Feb","value":50}""")));
        Assert.Same(sales[1], clicked);
    }

    [Fact]
    public void RangeBars_SpanLowToHigh_TooltipContentApplies_AndContainerFitFillsTheParent()
    {
        var cut = Render<RennedexChartBar>(p => p
            .Add(c => c.RangeBar, true)
            .Add(c => c.Fit, RennedexChartFit.Container)
            .Add(c => c.TooltipContent, e => $"{e.Label} spans {e.Value}")
            .Add(c => c.Data, [new RennedexChartBarPoint("Mon", 0, Low: 4, High: 11), new RennedexChartBarPoint("Tue", 0, Low: -2, High: 6)]));

        cut.WaitForAssertion(() => Assert.NotEmpty(_bridge.Invocations["setProps"]));
        var spec = LastSpec();
        Assert.Equal(-2, spec.GetProperty("yScale").GetProperty("domainMin").GetDouble());
        Assert.Equal(new[] { "0", "5", "10" }, spec.GetProperty("yScale").GetProperty("tickLabels").EnumerateArray().Select(t => t.GetString()));
        Assert.Equal(new[] { 4.0, -2 }, spec.GetProperty("payload").GetProperty("low").EnumerateArray().Select(v => v.GetDouble()));
        // For a range bar the value is High − Low: 11 − 4 = 7.
        Assert.Equal("Mon spans 7", spec.GetProperty("tooltips").GetProperty("0").GetString());
        // Container fit makes the chart fill its parent.
        Assert.StartsWith("width:100%; height:100%;", cut.Find("rennedex-chart").GetAttribute("style"));
    }

    [Fact]
    public void BarChart_WithOnlyNegativeValues_KeepsTheZeroBaselineInView()
    {
        var cut = Render<RennedexChartBar>(p => p.Add(c => c.Data, [new RennedexChartBarPoint("Jan", -20), new RennedexChartBarPoint("Feb", -50)]));

        cut.WaitForAssertion(() => Assert.NotEmpty(_bridge.Invocations["setProps"]));
        var yScale = LastSpec().GetProperty("yScale");
        // With only negative values the top of the domain stays above zero, at 3, so the zero
        // baseline stays in view.
        Assert.Equal((-50.0, 3.0), (yScale.GetProperty("domainMin").GetDouble(), yScale.GetProperty("domainMax").GetDouble()));
    }

    [Fact]
    public async Task AnimationEffect_FollowsNewSettings_AndReportsItsEnd()
    {
        var ended = 0;
        var cut = Render<RennedexAnimationEffect>(p => p
            .Add(a => a.Effect, RennedexEffect.ZoomIn)
            .Add(a => a.OnAnimationEnd, () => ended++)
            .AddChildContent("<p>content</p>"));
        Assert.Equal("zoom-in", cut.Find("rennedex-animation-effect").GetAttribute("effect"));

        // A true AnimationStart renders as an attribute with an empty value.
        cut.Render(p => p.Add(a => a.Effect, RennedexEffect.SlideInLeft).Add(a => a.Speed, 5.5).Add(a => a.AnimationStart, true));
        var element = cut.Find("rennedex-animation-effect");
        Assert.Equal(("slide-in-left", "5.5", ""), (element.GetAttribute("effect"), element.GetAttribute("speed"), element.GetAttribute("animation-start")));
        Assert.Equal("content", cut.Find("p").TextContent);

        await cut.InvokeAsync(() => cut.Instance.HandleCoreAnimationEnd(Json("{}")));
        Assert.Equal(1, ended);
    }

    [Fact]
    public async Task Background_MovesByDefault_AndGetsSetsAndRandomisesItsConfig()
    {
        // The second argument of call names the method, and each method gets its own JSON reply.
        _bridge.Setup<string?>("call", i => (string?)i.Arguments[1] == "getConfig").SetResult("""{"style":"waves"}""");
        _bridge.Setup<string?>("call", i => (string?)i.Arguments[1] == "generateRandom").SetResult("""{"style":"snow"}""");
        var reported = new List<string>();
        var cut = Render<RennedexBackground>(p => p
            .Add(b => b.Style, RennedexBackgroundStyle.Waves)
            .Add(b => b.Animated, true)
            .Add(b => b.OnConfigChanged, c => reported.Add(c)));
        var element = cut.Find("rennedex-background");
        Assert.Equal(("waves", "1", "1", null), (element.GetAttribute("background-style"), element.GetAttribute("speed"), element.GetAttribute("scale"), element.GetAttribute("animated")));

        Assert.Equal("""{"style":"waves"}""", await cut.InvokeAsync(() => cut.Instance.GetConfigAsync()));
        Assert.Equal("""{"style":"snow"}""", await cut.InvokeAsync(() => cut.Instance.GenerateRandomAsync()));
        await cut.InvokeAsync(() => cut.Instance.SetConfigAsync("""{"style":"noise"}"""));
        // The config is sent as a one-string array, serialised to JSON, in the third argument.
        Assert.Equal("""["{\u0022style\u0022:\u0022noise\u0022}"]""", _bridge.Invocations["call"].Last().Arguments[2]);
        // Random and set configs are reported; reading the config is not.
        Assert.Equal(new[] { """{"style":"snow"}""", """{"style":"noise"}""" }, reported);
    }

    [Fact]
    public async Task Lightning_ReportsSparksAndCompletion()
    {
        RennedexLightningSparkEventArgs? sparks = null;
        var completed = 0;
        var cut = Render<RennedexLightningEffect>(p => p
            .Add(l => l.Strikes, 3)
            .Add(l => l.OnSparksFired, s => sparks = s)
            .Add(l => l.OnComplete, () => completed++));
        Assert.Equal("3", cut.Find("rennedex-lightning-effect").GetAttribute("strikes"));

        await cut.InvokeAsync(() => cut.Instance.HandleCoreSparksFired(Json("""{"x":120.5,"y":40,"sparkCount":30}""")));
        await cut.InvokeAsync(() => cut.Instance.HandleCoreComplete(Json("{}")));
        Assert.Equal((120.5, 40.0, 30, 1), (sparks!.X, sparks.Y, sparks.SparkCount, completed));
    }
}
