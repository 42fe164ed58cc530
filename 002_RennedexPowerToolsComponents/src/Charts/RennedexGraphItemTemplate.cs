using Microsoft.AspNetCore.Components;

namespace Rennedex.PowerTools.Components.Charts;

/// <summary>
/// Placed inside a chart, gives the HTML of each element's tooltip: the chart renders
/// ChildContent once per element with its <see cref="RennedexChartElementEvent"/>.
/// </summary>
public class RennedexGraphItemTemplate : ComponentBase
{
    [CascadingParameter] public RennedexChartBase Chart { get; set; }

    [Parameter] public RenderFragment<RennedexChartElementEvent> ChildContent { get; set; }

    protected override void OnInitialized() => Chart?.RegisterItemTemplate(this);
}

/// <summary>Renders a fragment on its own, so a chart can turn a template into HTML.</summary>
public class RennedexFragmentHost : ComponentBase
{
    [Parameter] public RenderFragment Body { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder) =>
        builder.AddContent(0, Body);
}
