/*
 * Builds a bar chart's render spec for the base chart from a list of bar points. The y scale
 * always reaches zero and gets 10% headroom, and the x scale counts bars by index. Each bar
 * becomes element metadata, and a JSON payload carries labels, values and, in range mode, the low
 * and high bounds. When RangeBar is set, a bar spans Low to High instead of zero to Value. The
 * same data is also written out as an accessible table.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Rennedex.PowerTools.Components.Charts;

public class RennedexChartBar : RennedexChartBase
{
    [Parameter]
    public IReadOnlyList<RennedexChartBarPoint> Data { get; set; } = Array.Empty<RennedexChartBarPoint>();

    [Parameter]
    public string SeriesName { get; set; } = "Series 1";

    [Parameter]
    public bool RangeBar { get; set; }

    protected override string ChartType => "bar";

    protected override string RootElementType => ChartType;

    protected override IReadOnlyList<DateTime?>? GetTimestamps()
    {
        // With no points this returns null rather than an empty list.
        return Data.Count > 0
            ? [.. Data.Select(p => p.Timestamp)]
            : null;
    }

    protected override RennedexChartRenderSpec BuildRenderSpec()
    {
        var spec = new RennedexChartRenderSpec();
        var (yMin, yMax) = ComputeYDomain();
        var rawRange = yMax - yMin;
        // For example, values 2 to 10 give a pad of 1 and a scale of 0 to 11. The 1e-6 floor keeps
        // the domain from collapsing when every value is zero.
        var pad = Math.Max(1e-6, rawRange * 0.1);
        var yScale = new RennedexChartLinearScale(
            Math.Min(0.0, yMin), Math.Max(0.0, yMax) + pad, 0.0, 1.0, 6, "G");
        spec.YScale = RennedexChartLinearScaleSpec.From(yScale);

        // The upper bound is at least 1, so an empty chart keeps a nonzero width; the tick count
        // is capped at 12.
        var xScale = new RennedexChartLinearScale(
            0.0, Math.Max(1, Data.Count), 0.0, 1.0,
            Math.Min(Data.Count, 12), "G");
        spec.XScale = RennedexChartLinearScaleSpec.From(xScale);

        var elements = new List<RennedexChartElementMeta>(Data.Count);
        for (var i = 0; i < Data.Count; i++)
        {
            var dp = Data[i];
            // Id is the bar's index in Data, which matches its position in the payload arrays. A
            // range bar's Value is its span, so Low 3 and High 8 give 5.
            elements.Add(new RennedexChartElementMeta
            {
                Id = i,
                SeriesName = SeriesName,
                Label = dp.Label,
                Value = RangeBar ? dp.High - dp.Low : dp.Value,
                DataItem = dp.DataItem
            });
        }
        // Tooltips are left to the base, which applies ItemTemplate, TooltipContent or the label
        // and value in DataLabelFormat.
        spec.Elements = elements;

        // The low and high arrays are null unless RangeBar is set. Timestamps are sent as ticks
        // only if some point has one, and points without one get null.
        var anonymousData = new
        {
            labels = Data.Select(p => p.Label).ToArray(),
            values = Data.Select(p => p.Value).ToArray(),
            low = RangeBar ? Data.Select(p => p.Low).ToArray() : null,
            high = RangeBar ? Data.Select(p => p.High).ToArray() : null,
            rangeBar = RangeBar,
            timestamps = Data.Any(p => p.Timestamp != null) ? Data.Select(p => p.Timestamp?.Ticks).ToArray() : null
        };
        spec.Payload = JsonSerializer.SerializeToElement(anonymousData);

        return spec;
    }

    private (double Min, double Max) ComputeYDomain()
    {
        // An empty list gets a default domain of 0 to 1.
        if (Data.Count == 0)
        {
            return (0.0, 1.0);
        }

        if (RangeBar)
        {
            // This minimum may be negative; BuildRenderSpec still clamps the scale so it includes
            // zero.
            return (Data.Min(p => p.Low), Data.Max(p => p.High));
        }

        var values = Data.Select(p => p.Value).ToList();
        return (Math.Min(0.0, values.Min()), values.Max());
    }

    /// <summary>
    /// Columns are Category and Value, or Category, Low and High in range mode. Numbers use
    /// invariant "G" formatting, so the output does not depend on the user's culture.
    /// </summary>
    protected override void BuildAccessibleRows(RenderTreeBuilder builder, ref int seq)
    {
        builder.OpenElement(seq++, "thead");
        builder.OpenElement(seq++, "tr");
        builder.OpenElement(seq++, "th");
        builder.AddContent(seq++, "Category");
        builder.CloseElement();
        builder.OpenElement(seq++, "th");
        builder.AddContent(seq++, RangeBar ? "Low" : "Value");
        builder.CloseElement();
        if (RangeBar)
        {
            builder.OpenElement(seq++, "th");
            builder.AddContent(seq++, "High");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(seq++, "tbody");
        foreach (var dp in Data)
        {
            builder.OpenElement(seq++, "tr");
            builder.OpenElement(seq++, "td");
            builder.AddContent(seq++, dp.Label);
            builder.CloseElement();
            builder.OpenElement(seq++, "td");
            builder.AddContent(seq++, (RangeBar ? dp.Low : dp.Value).ToString("G", System.Globalization.CultureInfo.InvariantCulture));
            builder.CloseElement();
            if (RangeBar)
            {
                builder.OpenElement(seq++, "td");
                builder.AddContent(seq++, dp.High.ToString("G", System.Globalization.CultureInfo.InvariantCulture));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
