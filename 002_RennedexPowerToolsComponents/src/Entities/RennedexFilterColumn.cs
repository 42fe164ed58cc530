using System.Globalization;
using Rennedex.PowerTools.Components.Controls;

namespace Rennedex.PowerTools.Entities;

public enum RennedexFilterDataType { String, Integer, Decimal, Date, DateRange, Boolean, Dropdown, MultiSelect }

public class RennedexFilterDateRange
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

/// <summary>
/// One filterable column of RennedexFilter: its input type, its current value (in the property of
/// its data type) and whether it is switched on (IsActive) and applied (IsApplied). Id is the
/// property name of the grid column it filters.
/// </summary>
public class RennedexFilterColumn
{
    public string Id { get; set; } = "";
    public string HeaderName { get; set; } = "";
    public string? Placeholder { get; set; }
    public RennedexFilterDataType DataType { get; set; }
    public bool IsActive { get; set; }
    public bool IsApplied { get; set; }

    public string? StringValue { get; set; }
    public decimal? NumericValue { get; set; }
    public DateTime? DateValue { get; set; }
    public bool? BooleanValue { get; set; }
    public List<string>? MultiSelectValue { get; set; }
    public RennedexFilterDateRange? DateRangeValue { get; set; }

    public NumericValidation NumericFormat { get; set; }
    /// <summary>Bounds of numeric (decimal) and date (DateTime) columns; a value outside them is no value.</summary>
    public object? MinValue { get; set; }
    public object? MaxValue { get; set; }
    public decimal? Step { get; set; }
    public int? Decimals { get; set; }
    public CultureInfo? Culture { get; set; }
    public List<string> Items { get; set; } = [];

    /// <summary>The value in the property that belongs to DataType.</summary>
    public object? FilterValue
    {
        get => DataType switch
        {
            RennedexFilterDataType.Integer or RennedexFilterDataType.Decimal => NumericValue,
            RennedexFilterDataType.Date => DateValue,
            RennedexFilterDataType.DateRange => DateRangeValue,
            RennedexFilterDataType.Boolean => BooleanValue,
            RennedexFilterDataType.MultiSelect => MultiSelectValue,
            _ => StringValue
        };
        set
        {
            switch (DataType)
            {
                case RennedexFilterDataType.Integer or RennedexFilterDataType.Decimal:
                    NumericValue = value is null ? null : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                    break;
                case RennedexFilterDataType.Date: DateValue = (DateTime?)value; break;
                case RennedexFilterDataType.DateRange: DateRangeValue = (RennedexFilterDateRange?)value; break;
                case RennedexFilterDataType.Boolean: BooleanValue = (bool?)value; break;
                case RennedexFilterDataType.MultiSelect: MultiSelectValue = (List<string>?)value; break;
                default: StringValue = (string?)value; break;
            }
        }
    }

    /// <summary>
    /// Whether the column holds a value that can filter: not empty, within MinValue/MaxValue, a
    /// whole number for Integer, a range whose start is not after its end.
    /// </summary>
    public bool HasValue() => DataType switch
    {
        RennedexFilterDataType.Integer or RennedexFilterDataType.Decimal => NumericValue is decimal n
            && (DataType != RennedexFilterDataType.Integer || n == decimal.Truncate(n))
            && (MinValue is not decimal min || n >= min)
            && (MaxValue is not decimal max || n <= max),
        RennedexFilterDataType.Date => DateValue is DateTime d
            && (MinValue is not DateTime min || d >= min)
            && (MaxValue is not DateTime max || d <= max),
        RennedexFilterDataType.DateRange => DateRangeValue is { } r
            && (r.StartDate.HasValue || r.EndDate.HasValue)
            && !(r.StartDate > r.EndDate),
        RennedexFilterDataType.Boolean => BooleanValue.HasValue,
        RennedexFilterDataType.MultiSelect => MultiSelectValue is { Count: > 0 },
        _ => !string.IsNullOrWhiteSpace(StringValue)
    };

    /// <summary>The value as a chip shows it, in the column's culture (else the current one).</summary>
    public string GetDisplayValue()
    {
        var culture = Culture ?? CultureInfo.CurrentCulture;
        return DataType switch
        {
            RennedexFilterDataType.Integer or RennedexFilterDataType.Decimal =>
                NumericValue?.ToString(Decimals is int places ? "N" + places : "G", culture) ?? "",
            RennedexFilterDataType.Date => DateValue?.ToString("d", culture) ?? "",
            RennedexFilterDataType.DateRange =>
                $"{DateRangeValue?.StartDate?.ToString("d", culture)} – {DateRangeValue?.EndDate?.ToString("d", culture)}",
            RennedexFilterDataType.Boolean => BooleanValue is null ? "" : BooleanValue.Value ? "✓" : "✗",
            RennedexFilterDataType.MultiSelect => string.Join(", ", MultiSelectValue ?? []),
            _ => StringValue ?? ""
        };
    }

    /// <summary>Empties the value and switches the column off.</summary>
    public void Clear()
    {
        StringValue = null;
        NumericValue = null;
        DateValue = null;
        BooleanValue = null;
        MultiSelectValue = null;
        DateRangeValue = null;
        IsActive = false;
        IsApplied = false;
    }
}

/// <summary>What the filter reports: all its columns, the one that triggered the event, and the applied filters.</summary>
public class RennedexFilterEventArgs
{
    public List<RennedexFilterColumn> Columns { get; set; } = [];
    public RennedexFilterColumn? TriggeringColumn { get; set; }

    /// <summary>The applied columns that hold a value; the grid filters its rows by these.</summary>
    public List<RennedexFilterColumn> AppliedFilters => Columns.Where(c => c.IsApplied && c.HasValue()).ToList();
}
