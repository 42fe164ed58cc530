/*
 * One bar's label, value, optional range, timestamp and item.
 */
namespace Rennedex.PowerTools.Components.Charts;

public record RennedexChartBarPoint(
    string Label,
    double Value,
    double Low = 0,
    double High = 0,
    DateTime? Timestamp = null,
    object? DataItem = null);
