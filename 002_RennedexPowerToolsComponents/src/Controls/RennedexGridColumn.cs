using System.Linq.Expressions;

using Microsoft.AspNetCore.Components;

namespace Rennedex.PowerTools.Components.Controls;

/// <summary>
/// Declarative column definition for <see cref="RennedexGrid{T}"/>.
/// Use inside an <c>&lt;RennedexGrid&gt;</c> as a child component:
/// <code>
/// &lt;RennedexGrid Items="@StaffList"&gt;
///     &lt;RennedexGridColumn Property="@(s =&gt; s.StaffName)" Title="@RM["staff_name"]" /&gt;
///     &lt;RennedexGridColumn Property="@(s =&gt; s.StaffNo)" Title="@RM["staff_id"]" Sortable="false" /&gt;
/// &lt;/RennedexGrid&gt;
/// </code>
/// </summary>
public class RennedexGridColumn<T> : ComponentBase, IDisposable
{
    /// <summary>
    /// Filled on first use by CompiledProperty and then kept for the component's lifetime.
    /// </summary>
    private Func<T, object>? _compiledProperty;
    private string _propertyName = "";

    [CascadingParameter]
    public RennedexGrid<T>? ParentGrid { get; set; }

    /// <summary>
    /// Property selector expression, e.g. <c>@(s =&gt; s.StaffName)</c>
    /// </summary>
    [Parameter]
    public Expression<Func<T, object>>? Property { get; set; }

    /// <summary>
    /// Column header text. Defaults to property name if not set.
    /// </summary>
    [Parameter]
    public string? Title { get; set; }

    /// <summary>
    /// Whether clicking the header sorts by this column. Default true.
    /// </summary>
    [Parameter]
    public bool Sortable { get; set; } = true;

    /// <summary>
    /// Whether inline editing is allowed. Default true.
    /// </summary>
    [Parameter]
    public bool Editable { get; set; } = true;

    /// <summary>
    /// Format string for display (e.g. "N2", "yyyy/MM/dd").
    /// Applied via IFormattable.ToString(). Ignored if null.
    /// </summary>
    [Parameter]
    public string? Format { get; set; }

    /// <summary>
    /// CSS width for the column (e.g. "120px", "20%", "8rem").
    /// </summary>
    [Parameter]
    public string? Width { get; set; }

    /// <summary>
    /// CSS class applied to both header and cells in this column.
    /// </summary>
    [Parameter]
    public string CssClass { get; set; } = "";

    /// <summary>
    /// Optional template for rendering cell display content.
    /// If null, the formatted value is displayed as text.
    /// </summary>
    [Parameter]
    public RenderFragment<T>? DisplayTemplate { get; set; }

    /// <summary>
    /// Optional template for rendering cell edit content.
    /// </summary>
    [Parameter]
    public RenderFragment<T>? EditTemplate { get; set; }

    /// <summary>
    /// Optional template for rendering header content.
    /// If null, <see cref="Title"/> is displayed as text.
    /// </summary>
    [Parameter]
    public RenderFragment? HeaderTemplate { get; set; }

    /// <summary>
    /// Compiled property getter, lazily initialized on first access.
    /// </summary>
    internal Func<T, object> CompiledProperty =>
        _compiledProperty ??= Property?.Compile() ?? (_ => null!);

    /// <summary>
    /// Property name extracted from the expression (e.g. "StaffName").
    /// </summary>
    internal string PropertyName => _propertyName;

    /// <summary>
    /// Resolved header title — falls back to property name if Title not set.
    /// </summary>
    internal string ResolvedTitle => Title ?? _propertyName;

    protected override void OnInitialized()
    {
        if (Property != null)
        {
            // Computed once here. ResolvedTitle falls back to it when Title is unset.
            _propertyName = GetPropertyName(Property);
        }

        // Registers with the cascaded grid. Outside an RennedexGrid the column registers nowhere,
        // and it renders nothing itself.
        ParentGrid?.AddColumn(this);
    }

    void IDisposable.Dispose()
    {
        ParentGrid?.RemoveColumn(this);
    }

    /// <summary>
    /// Func&lt;T, object&gt; wraps value-type members in a Convert node, so that layer is stripped
    /// before the member name is read. For example, s =&gt; s.StaffNo on an int becomes
    /// Convert(s.StaffNo). Nested access such as s.Dept.Name yields "Name", and computed bodies
    /// yield "".
    /// </summary>
    private static string GetPropertyName(Expression<Func<T, object>> expression)
    {
        Expression body = expression.Body;
        if (body is UnaryExpression unary)
        {
            body = unary.Operand;
        }

        if (body is MemberExpression member)
        {
            return member.Member.Name;
        }

        return "";
    }

    /// <summary>
    /// Gets the formatted display string for the cell value.
    /// Null values return empty string. Applies Format if specified;
    /// otherwise calls ToString().
    /// </summary>
    internal string GetFormattedValue(T item)
    {
        object? value = CompiledProperty(item);
        if (value == null)
        {
            return "";
        }

        // Format applies only to IFormattable values, so a string value is shown unchanged.
        if (!string.IsNullOrEmpty(Format) && value is IFormattable formattable)
        {
            // A null provider means the current culture. For example, 1234.5 with "N2" gives
            // "1,234.50" under en-US and "1.234,50" under de-DE.
            return formattable.ToString(Format, null);
        }

        return value.ToString() ?? "";
    }

    /// <summary>
    /// Gets the CLR type of the bound property.
    /// </summary>
    internal Type GetPropertyType()
    {
        // Unbound columns are treated as text.
        if (Property == null)
        {
            return typeof(string);
        }

        Expression body = Property.Body;
        // Unwraps the boxing Convert so that an int property reports int rather than object.
        if (body is UnaryExpression unary)
        {
            return unary.Operand.Type;
        }

        return body.Type;
    }
}
