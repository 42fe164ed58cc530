/*
 * Turns a data source into one page of rows and shows it either as a table or as a grid of tiles,
 * with header-click sorting, filters, paging, single or multi selection and inline editing with
 * per-row undo and redo. Every parameter set, sort click, filter event, page change or page-size
 * change runs RefreshDisplayItems, which rebuilds _displayItems and _totalCount from Queryable
 * when it is set and from Items otherwise; BuildRenderTree then only reads that state. Columns are
 * child components that reach the grid through a cascading value and join through AddColumn, and
 * their order drives headers, cells, tiles and filters. Edit state lives in three collections
 * keyed by item reference, filled when edit mode starts or at a row's first edit and emptied by
 * ExitEditMode after save or cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Controls;

/// <summary>
/// Data grid component with inline-editable rows, column headers with sort toggle,
/// filtering, paging and an optional tiles layout.
/// Supports both in-memory collections and IQueryable sources.
/// </summary>
[CascadingTypeParameter(nameof(T))]
public class RennedexGrid<T> : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Used here only to import the grid's script module on the first render.
    /// </summary>
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    /// <summary>
    /// Supplies the CultureChanged event that triggers re-renders, the second text lookup in L, and
    /// the PagingInfo text in the paging bar.
    /// </summary>
    [CascadingParameter] public RennedexRootComponentBase? RennedexAppState { get; set; }
    /// <summary>
    /// Asked first for every localized text in L, ahead of RennedexAppState.
    /// </summary>
    [CascadingParameter] public RennedexCultureState? CultureState { get; set; }

    /// <summary>
    /// Falls through CultureState, then RennedexAppState, then the given fallback, whenever a
    /// source is missing or returns null for the key. With neither cascaded, L("Save", "Save")
    /// yields "Save".
    /// </summary>
    private string L(string key, string fallback)
        => CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

    /// <summary>
    /// Runs once per component instance; the matching unsubscribe is in DisposeAsync.
    /// </summary>
    protected override void OnInitialized()
    {
        // Without a cascaded app state there is no culture event to follow, and texts come from
        // CultureState or the fallbacks only.
        if (RennedexAppState != null)
        {
            RennedexAppState.CultureChanged += OnCultureChanged;
        }
    }

    /// <summary>
    /// Handles the culture switch by re-rendering, so every L lookup runs again with the new
    /// culture.
    /// </summary>
    private void OnCultureChanged()
    {
        // InvokeAsync moves the render onto the component's dispatcher, since the event can be
        // raised outside it; the returned task is discarded because the handler returns void.
        _ = InvokeAsync(StateHasChanged);
    }

    // ── Data Source ──────────────────────────────────────────────────

    /// <summary>The data collection to display (in-memory mode).</summary>
    [Parameter] public IEnumerable<T>? Items { get; set; }

    /// <summary>
    /// Queryable data source. When set, sorting and paging are applied at the
    /// queryable level. Takes precedence over Items.
    /// </summary>
    [Parameter] public IQueryable<T>? Queryable { get; set; }

    /// <summary>Total count of items when using Queryable. When null, the query is counted.</summary>
    [Parameter] public int? TotalCount { get; set; }

    // ── Grid Content ─────────────────────────────────────────────────

    /// <summary>
    /// Child content that should contain <see cref="RennedexGridColumn{T}"/> components.
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Optional toolbar content rendered above the grid (e.g., Add New button).
    /// </summary>
    [Parameter] public RenderFragment? ToolbarContent { get; set; }

    /// <summary>
    /// Custom filter UI fragment. When set, replaces the default filter column list
    /// with user-provided markup that uses the grid's filter system.
    /// </summary>
    [Parameter] public RenderFragment? FilterContent { get; set; }

    /// <summary>Called when filters are applied (from default or custom filter UI).</summary>
    [Parameter] public EventCallback<RennedexFilterEventArgs> OnFilterApplied { get; set; }

    /// <summary>Called when filters are cleared.</summary>
    [Parameter] public EventCallback<RennedexFilterEventArgs> OnFilterCleared { get; set; }

    /// <summary>Whether to show the toolbar. Default true.</summary>
    [Parameter] public bool ShowToolbar { get; set; } = true;

    /// <summary>
    /// Whether to show the default filter button. Set false when using custom FilterContent.
    /// </summary>
    [Parameter] public bool ShowFilterButton { get; set; } = true;

    /// <summary>
    /// Available filter columns for the default filter UI.
    /// </summary>
    [Parameter] public List<RennedexFilterColumn> FilterColumns { get; set; } = [];

    /// <summary>Whether to show the column header row. Default true.</summary>
    [Parameter] public bool ShowColumnHeaders { get; set; } = true;

    /// <summary>CSS class for the grid container (Tailwind).</summary>
    [Parameter] public string CssClass { get; set; } = "";

    // ── Paging ───────────────────────────────────────────────────────

    /// <summary>Enable paging. Default true.</summary>
    [Parameter] public bool EnablePaging { get; set; } = true;

    /// <summary>Show the paging bar at the bottom. Default true.</summary>
    [Parameter] public bool ShowPagingBar { get; set; } = true;

    /// <summary>Items per page. Default 10.</summary>
    [Parameter] public int PageSize { get; set; } = 10;

    /// <summary>Allowed page-size options in the dropdown.</summary>
    [Parameter] public int[] PageSizeOptions { get; set; } = [5, 10, 25, 50];

    /// <summary>Current page number (1-based).</summary>
    [Parameter] public int CurrentPage { get; set; } = 1;

    /// <summary>Called when the page changes.</summary>
    [Parameter] public EventCallback<int> CurrentPageChanged { get; set; }

    // ── Sorting ──────────────────────────────────────────────────────

    /// <summary>Called when sort changes.</summary>
    [Parameter] public EventCallback<RennedexGridSortEventArgs> OnSortChanged { get; set; }

    // ── Editing ──────────────────────────────────────────────────────

    /// <summary>
    /// Allow inline row editing. When true, an Edit button appears in the toolbar.
    /// In edit mode, all editable columns become inputs.
    /// </summary>
    [Parameter] public bool IsEditable { get; set; }

    /// <summary>Current edit mode state. Controlled externally.</summary>
    [Parameter] public bool EditMode { get; set; }

    /// <summary>Called when edit mode changes.</summary>
    [Parameter] public EventCallback<bool> EditModeChanged { get; set; }

    /// <summary>Called when the user saves. Provides changed items.</summary>
    [Parameter] public EventCallback<RennedexGridSaveEventArgs<T>> OnSave { get; set; }

    /// <summary>Called when the user cancels. Fired after rows are restored.</summary>
    [Parameter] public EventCallback OnCancel { get; set; }

    // ── Selection ────────────────────────────────────────────────────

    /// <summary>Row selection mode. Default None.</summary>
    [Parameter] public RennedexGridSelectionMode SelectionMode { get; set; }

    /// <summary>The selected item (single selection mode).</summary>
    [Parameter] public T? SelectedItem { get; set; }

    /// <summary>Called when single-select item changes.</summary>
    [Parameter] public EventCallback<T?> SelectedItemChanged { get; set; }

    /// <summary>The selected items (multi selection mode).</summary>
    [Parameter] public List<T> SelectedItems { get; set; } = [];

    /// <summary>Called when multi-select items change.</summary>
    [Parameter] public EventCallback<List<T>> SelectedItemsChanged { get; set; }

    // ── Visual Options ───────────────────────────────────────────────

    /// <summary>Alternate row background colors.</summary>
    [Parameter] public bool ShowRowStripes { get; set; }

    /// <summary>Highlight row on hover. Default true.</summary>
    [Parameter] public bool ShowHoverHighlight { get; set; } = true;

    /// <summary>CSS color for stripe backgrounds. Null or empty = theme default.</summary>
    [Parameter] public string? StripeColor { get; set; }

    /// <summary>Show cell borders. Default false.</summary>
    [Parameter] public bool ShowCellBorders { get; set; }

    /// <summary>Fixed height with internal scroll. Null = auto-grow.</summary>
    [Parameter] public string? Height { get; set; }

    // ── Render Mode ──────────────────────────────────────────────────

    /// <summary>How rows are arranged.</summary>
    [Parameter] public RennedexGridRenderMode RenderMode { get; set; }

    /// <summary>Optional custom render fragment for a tile in Tiles render mode.</summary>
    [Parameter] public RenderFragment<T>? TileTemplate { get; set; }

    /// <summary>
    /// Tile size preset for the tiles render mode. Default is Medium. Changes
    /// the minimum tile width used by the auto-fill grid; combine with
    /// <see cref="TileAspectRatio"/> for full control over tile shape.
    /// </summary>
    [Parameter] public RennedexGridTileSize TileSize { get; set; } = RennedexGridTileSize.Medium;

    /// <summary>
    /// Whether to show the small/medium/big tile-size selector in the toolbar.
    /// Only applies when <see cref="RenderMode"/> is <see cref="RennedexGridRenderMode.Tiles"/>.
    /// </summary>
    [Parameter] public bool ShowTileSizeSelector { get; set; } = true;

    /// <summary>
    /// Overrides the preset's minimum tile width (e.g., "150px"). Leave null to use
    /// <see cref="TileSize"/> preset.
    /// </summary>
    [Parameter] public string? TileMinWidth { get; set; }

    /// <summary>
    /// CSS aspect-ratio value applied to tiles in Tiles render mode. Default "1"
    /// produces square tiles; set to e.g. "2/1" for landscape, "3/4" for portrait,
    /// or leave null to disable the aspect ratio entirely.
    /// </summary>
    [Parameter] public string? TileAspectRatio { get; set; } = "1";

    /// <summary>Called when the user picks a different tile size in the Tiles toolbar.</summary>
    [Parameter] public EventCallback<RennedexGridTileSize> TileSizeChanged { get; set; }

    // ── Loading & Empty States ───────────────────────────────────────

    /// <summary>When true, shows a loading overlay with spinner.</summary>
    [Parameter] public bool IsLoading { get; set; }

    /// <summary>Content to render when the grid has no rows. Overrides the default "No records" message.</summary>
    [Parameter] public RenderFragment? EmptyTemplate { get; set; }

    // ── Row Click (external hook) ────────────────────────────────────

    /// <summary>Called when a row is clicked.</summary>
    [Parameter] public EventCallback<T?> OnRowClick { get; set; }

    // ── Internal State ───────────────────────────────────────────────

    private List<RennedexGridColumn<T>> _columns = [];
    /// <summary>
    /// Rows of the current page after filtering, sorting and paging. Rendering, select-all and the
    /// index-based UndoRow and RedoRow all read this list, so a rowIndex is a position on the
    /// current page, not in the source.
    /// </summary>
    private List<T> _displayItems = [];
    /// <summary>
    /// Row count before paging: TotalCount or the query's count in queryable mode, the filtered
    /// list's count in memory mode. TotalPages, the paging bar and the info text all derive from
    /// it.
    /// </summary>
    private int _totalCount;
    /// <summary>
    /// Stays null when the import failed or has not run yet; disposed in DisposeAsync when set.
    /// </summary>
    private IJSObjectReference? _jsModule;

    // Filter state
    private List<RennedexFilterColumn> _appliedFilters = [];

    // Sort state (for header click toggle)
    private RennedexGridColumn<T>? _sortColumn;
    /// <summary>
    /// None always goes together with a null _sortColumn after a header click, and both together
    /// mean the source order is kept.
    /// </summary>
    private RennedexGridSortDirection _sortDirection = RennedexGridSortDirection.None;

    // Edit state — snapshot of original values for undo/cancel, and redo buffer
    private Dictionary<object, T> _originalSnapshots = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The snapshot, redo and changed collections are all keyed by the item itself (by reference),
    /// so sorting, paging and refreshes in edit mode keep each row's state with its row. Each row
    /// holds at most one redo state.
    /// </summary>
    private Dictionary<object, T> _redoBuffer = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Rows whose column values differ from their snapshot. It drives the changed-row highlight,
    /// the undo button and the item set handed to OnSave.
    /// </summary>
    private HashSet<object> _changedRows = new(ReferenceEqualityComparer.Instance);

    // Selection state — select-all header checkbox
    private bool _allSelected;

    // ── Computed Properties ──────────────────────────────────────────

    private string GridContainerStyle =>
        !string.IsNullOrEmpty(StripeColor) ? $"--isa-grid-row-stripe-bg:{StripeColor};" : "";

    /// <summary>
    /// Height is used verbatim as a CSS length, so "400px" yields
    /// "max-height:400px;overflow-y:auto;" and the table scrolls inside the wrapper.
    /// </summary>
    private string TableWrapperStyle =>
        Height is not null ? $"max-height:{Height};overflow-y:auto;" : "";

    /// <summary>
    /// Feeds the tiles container the minimum tile width and the aspect ratio as CSS custom
    /// properties.
    /// </summary>
    private string TilesGridStyle
    {
        // Example: TileSize Small, no TileMinWidth and TileAspectRatio "2/1" give
        // "--isa-grid-tile-min:80px;--isa-grid-tile-aspect:2/1;".
        get
        {
            // Passed as CSS custom properties that .rennedex-grid-tiles and .rennedex-grid-tile
            // read.
            var minWidth = EffectiveTileMinWidth;
            // A null TileAspectRatio is interpolated as nothing, leaving the aspect property with
            // an empty value.
            var aspect = TileAspectRatio;
            return $"--isa-grid-tile-min:{minWidth};--isa-grid-tile-aspect:{aspect};";
        }
    }

    /// <summary>
    /// An explicit TileMinWidth always wins, so the S/M/L presets have no effect while it is set.
    /// Medium and any other enum value fall to 140px.
    /// </summary>
    private string EffectiveTileMinWidth =>
        TileMinWidth ?? TileSize switch
        {
            RennedexGridTileSize.Small => "80px",
            RennedexGridTileSize.Big => "220px",
            _ => "140px"
        };

    /// <summary>
    /// Borders are added by CSS class rather than inline style, so the bordered rule covers both
    /// header and body cells.
    /// </summary>
    private string TableCssClasses =>
        ShowCellBorders ? "rennedex-grid-table-bordered" : "";

    /// <summary>
    /// Rounds up so a partial last page counts: 23 rows at 10 per page give 3 pages. Zero rows
    /// still give 1 page, and a PageSize of zero or less also gives 1, which keeps the division
    /// safe.
    /// </summary>
    private int TotalPages => PageSize > 0 ? Math.Max(1, (int)Math.Ceiling((double)_totalCount / PageSize)) : 1;
    /// <summary>
    /// Zero-based index of the page's first row: page 3 at 10 per page starts at 20. With paging
    /// off it is 0.
    /// </summary>
    private int _pagingStart => EnablePaging ? (CurrentPage - 1) * PageSize : 0;
    /// <summary>
    /// Exclusive end of the page, clamped to the total: page 3 of 23 rows at 10 per page ends at
    /// min(30, 23) = 23. With paging off it is the total.
    /// </summary>
    private int _pagingEnd => EnablePaging ? Math.Min(_pagingStart + PageSize, _totalCount) : _totalCount;

    /// <summary>Total columns including selection and edit columns for colspan calculations.</summary>
    private int TotalColumnCount =>
        _columns.Count + (SelectionMode == RennedexGridSelectionMode.Multi ? 1 : 0) + (EditMode ? 1 : 0);

    // ── Column Management ────────────────────────────────────────────

    internal void AddColumn(RennedexGridColumn<T> column)
    {
        // A column that registers twice is ignored. List order is registration order, which
        // becomes the column order in headers, cells and the tile layout.
        if (!_columns.Contains(column))
        {
            _columns.Add(column);
            // Re-renders so headers and cells include the new column.
            StateHasChanged();
        }
    }

    internal void RemoveColumn(RennedexGridColumn<T> column)
    {
        // Remove returns false for a column that never registered, so no render happens in that
        // case.
        if (_columns.Remove(column))
        {
            StateHasChanged();
        }
    }

    // ── Lifecycle ────────────────────────────────────────────────────

    // The size picked in the pager stays until the host passes a different PageSize.
    private int _hostPageSize, _pickedPageSize;

    /// <summary>
    /// Reconciles the host's PageSize with the size picked in the pager, then rebuilds the visible
    /// rows for the new parameters.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Trace: the first call sees 10 against the default 0 and stores 10 in both fields. The
        // user picks 25, so _pickedPageSize becomes 25. A parent re-render that passes 10 again
        // matches _hostPageSize, so PageSize goes back to 25. Only a new host value such as 50
        // resets both fields.
        if (PageSize != _hostPageSize) _hostPageSize = _pickedPageSize = PageSize;
        else PageSize = _pickedPageSize;
        // Runs on every parameter set, so each parent re-render counts and lists the Queryable
        // again, or copies and reprocesses Items.
        RefreshDisplayItems();
    }

    /// <summary>
    /// The import waits for the first render because JS interop is not available before the
    /// component has rendered, and it runs only once per instance.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Any import failure is swallowed and leaves _jsModule null; nothing else in the grid
            // reads the module.
            try
            {
                // Load the grid's JS module from the library's static assets.
                _jsModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexGrid.js");
            }
            catch { /* JS module optional — grid works fine without it */ }
        }
    }

    /// <summary>
    /// Builds the current page in one of two modes. A queryable source is sorted, counted and paged
    /// inside the query provider; an in-memory source is copied, filtered, sorted, counted and
    /// sliced as a list. With neither source the grid is empty.
    /// </summary>
    private void RefreshDisplayItems()
    {
        // Holds the page before it is copied into _displayItems at the end.
        IEnumerable<T> items;
        // Queryable wins when both sources are set, and Items is then ignored.
        if (Queryable is not null)
        {
            // Kept as a local so sorting and paging compose onto a new query without touching the
            // parameter.
            var query = Queryable;

            // Filters are not applied to queryable sources; the grid passes them through.

            // Server-side sort
            if (_sortColumn is not null && _sortDirection != RennedexGridSortDirection.None)
            {
                // Sorting comes before Skip and Take so the page is cut from the sorted order, not
                // from the provider's default order.
                query = ApplyQueryableSort(query, _sortColumn);
            }

            // A given TotalCount replaces the count query and is used as is for page math, so it
            // should describe the same rows the query returns.
            _totalCount = TotalCount ?? query.Count();

            // Server-side paging
            if (EnablePaging)
            {
                // Example: page 2 at 10 per page becomes Skip(10).Take(10).
                query = query.Skip(_pagingStart).Take(PageSize);
            }

            // ToList runs the query here, once per refresh.
            items = query.ToList();
        }
        else if (Items is not null)
        {
            // Copies Items into a new list, so filtering and sorting never change the caller's
            // collection.
            var list = Items.ToList();

            // Apply filters in-memory
            if (_appliedFilters.Count > 0)
            {
                // Filters run before the sort and before the count, so _totalCount and the pager
                // reflect matching rows only.
                list = ApplyInMemoryFilters(list);
            }

            // Apply sort in-memory
            if (_sortColumn is not null && _sortDirection != RennedexGridSortDirection.None)
            {
                // The column's compiled accessor is the sort key; with Ascending the list is
                // ordered up, with any other direction down.
                var keySelector = _sortColumn.CompiledProperty;
                // Both branches build a new list, so the filtered list is not reordered in place.
                list = _sortDirection == RennedexGridSortDirection.Ascending
                    ? list.OrderBy(keySelector).ToList()
                    : list.OrderByDescending(keySelector).ToList();
            }

            // Counted after filtering and before paging, so 100 items of which 30 match give 3
            // pages at 10 per page.
            _totalCount = list.Count;

            // In-memory paging
            if (EnablePaging)
            {
                // A page past the end yields an empty slice, which renders the empty state.
                items = list.Skip(_pagingStart).Take(PageSize).ToList();
            }
            else
            {
                // With paging off the whole filtered, sorted list is shown.
                items = list;
            }
        }
        else
        {
            // No source at all: zero rows and the empty-state message.
            _totalCount = 0;
            // Enumerable.Empty keeps the final ToList uniform across the three branches.
            items = Enumerable.Empty<T>();
        }

        // Copied into a new list, so _displayItems never aliases the Items list built above.
        _displayItems = items.ToList();
        // The select-all checkbox reflects only the visible page, so it is recomputed whenever
        // that page changes.
        UpdateSelectAllState();
    }

    /// <summary>
    /// Translates the column's lambda into a typed OrderBy or OrderByDescending call, so a query
    /// provider can sort at the source.
    /// </summary>
    private IQueryable<T> ApplyQueryableSort(IQueryable<T> query, RennedexGridColumn<T> col)
    {
        // A column without a property expression cannot be sorted here, and the query comes back
        // unchanged.
        if (col.Property is null) return query;

        // Column lambdas return object, so for a value type such as s => (object)s.Age the body is
        // a conversion around the member access.
        Expression body = col.Property.Body;

        // Strip UnaryExpression (value-type boxing: (object)x.Age)
        if (body is UnaryExpression unary)
        {
            // Stripping the conversion leaves s.Age, whose static type is the real key type.
            body = unary.Operand;
        }

        if (body is MemberExpression member)
        {
            // For s.Age this is int, and it becomes TKey of the generic sort method.
            var propertyType = member.Type;
            // The key lambda is rebuilt with the member's own type, so OrderBy<T, TKey> gets a
            // typed key instead of a boxed object. The whole member access is reused on the
            // column's own parameter, so a nested path such as s.Dept.Name sorts too.
            var lambda = Expression.Lambda(member, col.Property.Parameters);

            // Only Ascending maps to OrderBy; Descending, the other state reachable with a sort
            // column set, maps to OrderByDescending.
            var methodName = _sortDirection == RennedexGridSortDirection.Ascending
                ? "OrderBy"
                : "OrderByDescending";

            // Queryable exposes OrderBy and OrderByDescending both with and without a comparer
            // argument; the two-parameter filter picks the overload that takes only the source and
            // the key selector, and MakeGenericMethod binds it to T and the key type.
            var queryableMethod = typeof(Queryable)
                .GetMethods()
                .First(m => m.Name == methodName && m.GetParameters().Length == 2)
                .MakeGenericMethod(typeof(T), propertyType);

            // Invoked as a static method, the call returns a new ordered query that wraps the old
            // one.
            return (IQueryable<T>)queryableMethod.Invoke(null, [query, lambda])!;
        }

        // Reached for non-member bodies such as method calls.
        return query;
    }

    /// <summary>
    /// Narrows the list once per applied filter, so several filters combine with AND.
    /// </summary>
    private List<T> ApplyInMemoryFilters(List<T> items)
    {
        // Order of filters does not change the result, since each one only removes rows.
        foreach (var filter in _appliedFilters)
        {
            // A filter is matched to a column whose PropertyName equals the filter's Id; a filter
            // with no matching column is skipped.
            var col = _columns.FirstOrDefault(c => c.PropertyName == filter.Id);
            // Unmatched filters are dropped silently, without an error or a message.
            if (col is null) continue;

            // The same compiled accessor that sorting uses, so filters see the same values that
            // cells show before formatting.
            var accessor = col.CompiledProperty;

            // Each case also needs its value to be present; a filter of a known type with no value
            // falls to the last arm and keeps the list. String matches a case-insensitive
            // substring of the value's text; Integer and Decimal compare as decimal, so an int 5
            // matches 5.0; Date compares the date part only; Dropdown needs a whole,
            // case-insensitive match; MultiSelect treats a null value as the empty string.
            items = filter.DataType switch
            {
                RennedexFilterDataType.String when filter.StringValue != null =>
                    items.Where(i => accessor(i)?.ToString()?.Contains(filter.StringValue, StringComparison.OrdinalIgnoreCase) == true).ToList(),
                RennedexFilterDataType.Integer or RennedexFilterDataType.Decimal when filter.NumericValue.HasValue =>
                    items.Where(i => { var val = accessor(i); if (val == null) return false; try { return Convert.ToDecimal(val) == filter.NumericValue.Value; } catch { return false; } }).ToList(),
                RennedexFilterDataType.Date when filter.DateValue.HasValue =>
                    items.Where(i => { var val = accessor(i); return val switch { DateTime d => d.Date == filter.DateValue.Value.Date, DateOnly d => d == DateOnly.FromDateTime(filter.DateValue.Value), DateTimeOffset d => d.Date == filter.DateValue.Value.Date, _ => false }; }).ToList(),
                RennedexFilterDataType.DateRange when filter.DateRangeValue is not null =>
                    items.Where(i =>
                    {
                        // Rows whose value is not a DateTime, DateOnly or DateTimeOffset drop out
                        // of a date range filter.
                        var val = accessor(i);
                        // DateOnly becomes midnight of that day, and DateTimeOffset keeps its
                        // clock time with the offset dropped.
                        var dt = val switch { DateTime d => (DateTime?)d, DateOnly d => d.ToDateTime(default(TimeOnly)), DateTimeOffset d => d.DateTime, _ => null };
                        // A null or non-date value never matches a range.
                        if (dt == null) return false;
                        // Both bounds are inclusive and optional; a range with neither bound keeps
                        // every row that has a date.
                        if (filter.DateRangeValue.StartDate.HasValue && dt < filter.DateRangeValue.StartDate) return false;
                        // The comparison includes the time of day, so if EndDate holds midnight, a
                        // value at 14:00 on that day is above it and excluded.
                        if (filter.DateRangeValue.EndDate.HasValue && dt > filter.DateRangeValue.EndDate) return false;
                        return true;
                    }).ToList(),
                RennedexFilterDataType.Boolean when filter.BooleanValue.HasValue =>
                    items.Where(i => { var val = accessor(i); return val is bool b && b == filter.BooleanValue.Value; }).ToList(),
                RennedexFilterDataType.Dropdown when filter.StringValue != null =>
                    items.Where(i => string.Equals(accessor(i)?.ToString(), filter.StringValue, StringComparison.OrdinalIgnoreCase)).ToList(),
                RennedexFilterDataType.MultiSelect when filter.MultiSelectValue?.Count > 0 =>
                    items.Where(i => filter.MultiSelectValue.Contains(accessor(i)?.ToString() ?? "", StringComparer.OrdinalIgnoreCase)).ToList(),
                _ => items
            };
        }

        // Returns the narrowed list, or the input list itself when no filter applied.
        return items;
    }

    // ── Sorting ──────────────────────────────────────────────────────

    private async Task HandleHeaderClick(RennedexGridColumn<T> col)
    {
        // Every header is wired to this handler, and a click on an unsortable column ends here
        // with no change and no event.
        if (!col.Sortable) return;

        // Compared by reference, so only a second click on the same column instance advances its
        // direction.
        if (_sortColumn == col)
        {
            // Cycles Ascending to Descending to None on repeated clicks.
            _sortDirection = _sortDirection switch
            {
                RennedexGridSortDirection.None => RennedexGridSortDirection.Ascending,
                RennedexGridSortDirection.Ascending => RennedexGridSortDirection.Descending,
                _ => RennedexGridSortDirection.None
            };

            // Reaching None turns sorting off entirely.
            if (_sortDirection == RennedexGridSortDirection.None)
            {
                // Clearing the column also sends the next click on it through the else branch, so
                // the cycle restarts at Ascending.
                _sortColumn = null;
            }
        }
        else
        {
            // Switching columns discards the previous column's direction; there is a single sort
            // key.
            _sortColumn = col;
            // A newly clicked column always starts ascending.
            _sortDirection = RennedexGridSortDirection.Ascending;
        }

        // Back to page 1 so the top of the new order is shown. CurrentPage is set locally and
        // CurrentPageChanged is not raised here, so a parent that binds the page sees the old
        // number until another page event.
        CurrentPage = 1;
        // Rebuilds the rows before the event, so a parent handler already sees the new order.
        RefreshDisplayItems();

        // A parent without a handler skips the event entirely.
        if (OnSortChanged.HasDelegate)
        {
            // Direction is None when the click turned sorting off; PropertyName still names the
            // clicked column.
            await OnSortChanged.InvokeAsync(new RennedexGridSortEventArgs
            {
                PropertyName = col.PropertyName,
                Direction = _sortDirection
            });
        }
    }

    // ── Paging ───────────────────────────────────────────────────────

    private async Task GoToPage(int page)
    {
        // Out-of-range pages and the current page are ignored, so Prev on page 1 or a click on the
        // active page does nothing and raises no event.
        if (page < 1 || page > TotalPages || page == CurrentPage) return;

        // Set locally before the refresh, since _pagingStart reads it.
        CurrentPage = page;
        // The page is rebuilt before the parent hears of it.
        RefreshDisplayItems();

        // CurrentPage is a parameter, so a parent that passes it without updating it from this
        // event resets it on its next render.
        if (CurrentPageChanged.HasDelegate)
        {
            await CurrentPageChanged.InvokeAsync(CurrentPage);
        }
    }

    /// <summary>
    /// Switches the tile size preset from the toolbar buttons.
    /// </summary>
    private async Task HandleTileSizeChange(RennedexGridTileSize newSize)
    {
        // Clicking the active size neither raises an event nor re-renders.
        if (TileSize == newSize) return;

        // Assigned locally; as with other parameters, a parent passing a fixed TileSize without
        // binding it resets it on the next parameter set.
        TileSize = newSize;

        // The parent is told before the re-render.
        if (TileSizeChanged.HasDelegate)
        {
            await TileSizeChanged.InvokeAsync(newSize);
        }

        // No row rebuild is needed: only TilesGridStyle changes through EffectiveTileMinWidth.
        StateHasChanged();
    }

    /// <summary>
    /// Handles the pager's page-size dropdown.
    /// </summary>
    private async Task HandlePageSizeChange(ChangeEventArgs e)
    {
        // A value that does not parse as int is ignored.
        if (int.TryParse(e.Value?.ToString(), out var newSize))
        {
            // Setting both fields makes OnParametersSet keep this choice while the host keeps
            // passing its original PageSize.
            PageSize = _pickedPageSize = newSize;
            // The old page number may not exist at the new size: page 5 at 5 per page covers rows
            // 21 to 25, but 25 rows at 50 per page have only one page.
            CurrentPage = 1;
            // Rebuilt with the new size and page before the parent is told.
            RefreshDisplayItems();

            // Raised even when the page was already 1, since the rows on it changed.
            if (CurrentPageChanged.HasDelegate)
            {
                // Only the page number is reported; the new page size is not.
                await CurrentPageChanged.InvokeAsync(CurrentPage);
            }
        }
    }

    /// <summary>
    /// Builds the pager's button list, with -1 marking an ellipsis.
    /// </summary>
    private List<int> GetPageNumbers()
    {
        // Always begins with page 1 and ends with the last page.
        var pages = new List<int>();
        var total = TotalPages;
        var current = CurrentPage;

        // Up to 7 pages are all listed, with no ellipsis.
        if (total <= 7)
        {
            // Example: 5 pages give [1, 2, 3, 4, 5].
            for (var i = 1; i <= total; i++) pages.Add(i);
        }
        else
        {
            // Beyond 7 pages the first and last pages stay, with a window of the current page and
            // its neighbours between them.
            pages.Add(1);
            // The ellipsis appears only when page 2 is outside the window; for page 3 the window
            // already starts at 2.
            if (current > 3) pages.Add(-1); // ellipsis
            // Clamped to 2 so the window never repeats page 1.
            var start = Math.Max(2, current - 1);
            // Clamped to total - 1 so the window never repeats the last page.
            var end = Math.Min(total - 1, current + 1);
            // Example: 10 pages, current 5 give [1, -1, 4, 5, 6, -1, 10]; current 1 gives [1, 2,
            // -1, 10]; current 10 gives [1, -1, 9, 10].
            for (var i = start; i <= end; i++) pages.Add(i);
            // The trailing ellipsis appears only when the window stops before total - 1.
            if (current < total - 2) pages.Add(-1); // ellipsis
            pages.Add(total);
        }

        // Rendered by the paging bar, where each -1 becomes an ellipsis span and every other entry
        // a page button.
        return pages;
    }

    // ── Filter Handling ──────────────────────────────────────────────

    private async Task HandleFilterApplied(RennedexFilterEventArgs args)
    {
        // The built-in filter hands over its complete list, which replaces the previous one rather
        // than merging with it.
        _appliedFilters = args.AppliedFilters;
        // Back to page 1, since the filtered set may have fewer pages than the current page
        // number.
        CurrentPage = 1;
        // In queryable mode the filters are stored, but the rows do not change.
        RefreshDisplayItems();

        // Raised after the refresh, so the parent sees the filtered rows.
        if (OnFilterApplied.HasDelegate)
        {
            await OnFilterApplied.InvokeAsync(args);
        }
    }

    private async Task HandleFilterCleared(RennedexFilterEventArgs args)
    {
        // An empty list makes RefreshDisplayItems skip the in-memory filter step.
        _appliedFilters = [];
        // Back to page 1, since clearing can change the page count.
        CurrentPage = 1;
        RefreshDisplayItems();

        // The cleared event goes to the parent with the filter's own arguments.
        if (OnFilterCleared.HasDelegate)
        {
            await OnFilterCleared.InvokeAsync(args);
        }
    }

    /// <summary>
    /// The filter follows a removal with OnFilterApplied, which refreshes the rows and tells the
    /// parent; raising it here as well would report the removal twice.
    /// </summary>
    private Task HandleFilterRemoved(RennedexFilterEventArgs args)
    {
        // Only the stored list changes here; the rows stay until the next refresh.
        _appliedFilters = args.AppliedFilters;
        return Task.CompletedTask;
    }

    // ── Selection ────────────────────────────────────────────────────

    private bool IsRowSelected(T item) => SelectionMode switch
    {
        RennedexGridSelectionMode.Single => SelectedItem is not null && EqualityComparer<T>.Default.Equals(item, SelectedItem),
        RennedexGridSelectionMode.Multi => SelectedItems.Contains(item),
        _ => false
    };

    /// <summary>
    /// Handles clicks on a table row or a tile; the host's OnRowClick runs first, whatever the
    /// selection mode.
    /// </summary>
    private async Task HandleRowClick(T item, int rowIndex)
    {
        if (OnRowClick.HasDelegate)
        {
            await OnRowClick.InvokeAsync(item);
        }

        // Only single mode changes selection on a row click; multi mode uses the checkboxes.
        if (SelectionMode == RennedexGridSelectionMode.Single)
        {
            // Clicking the selected item again clears the selection to default, otherwise the
            // clicked item is selected. Equality here uses EqualityComparer<T>.Default, unlike the
            // edit collections, which match by reference.
            var selected = EqualityComparer<T>.Default.Equals(item, SelectedItem) ? default : item;
            // Set locally so the highlight follows at once, even without a bound parent.
            SelectedItem = selected;

            if (SelectedItemChanged.HasDelegate)
            {
                // Receives default when the click cleared the selection.
                await SelectedItemChanged.InvokeAsync(selected);
            }
        }
    }

    /// <summary>
    /// Toggles one row from its checkbox in multi mode.
    /// </summary>
    private async Task ToggleRowSelection(T item)
    {
        // Single and None modes ignore checkbox toggles.
        if (SelectionMode != RennedexGridSelectionMode.Multi) return;

        // A new list, so the parent's list instance is not changed and the parent receives a new
        // reference.
        var selected = new List<T>(SelectedItems);
        // Contains and Remove use List<T> equality, so an equal item counts as selected even when
        // it is a different instance.
        if (selected.Contains(item))
        {
            selected.Remove(item);
        }
        else
        {
            selected.Add(item);
        }

        // Set locally so the checkboxes follow even without a bound parent.
        SelectedItems = selected;
        // The header checkbox is recomputed after each single toggle.
        UpdateSelectAllState();

        // The parent gets the whole new list, not only the toggled item.
        if (SelectedItemsChanged.HasDelegate)
        {
            await SelectedItemsChanged.InvokeAsync(SelectedItems);
        }
    }

    /// <summary>
    /// Handles the header checkbox; the current _allSelected decides the direction, not the
    /// checkbox's posted value.
    /// </summary>
    private async Task ToggleSelectAll(ChangeEventArgs e)
    {
        // Without multi mode there is no header checkbox, but the guard keeps the handler a no-op.
        if (SelectionMode != RennedexGridSelectionMode.Multi) return;

        // Copied, so rows selected on other pages stay selected in either direction.
        var selected = new List<T>(SelectedItems);
        // When every visible row is already selected the click clears them; otherwise it fills in
        // the missing ones.
        if (_allSelected)
        {
            // Deselect all visible items
            foreach (var item in _displayItems)
            {
                // Remove drops the first equal entry for each visible row.
                selected.Remove(item);
            }
        }
        else
        {
            // Select all visible items
            foreach (var item in _displayItems)
            {
                // The Contains check keeps a row already selected from being added twice.
                if (!selected.Contains(item)) selected.Add(item);
            }
        }

        // Assigned before the recount, since UpdateSelectAllState reads SelectedItems.
        SelectedItems = selected;
        // After this, _allSelected is true exactly when the select branch ran on a non-empty page.
        UpdateSelectAllState();

        if (SelectedItemsChanged.HasDelegate)
        {
            // Receives the new list instance.
            await SelectedItemsChanged.InvokeAsync(SelectedItems);
        }
    }

    /// <summary>
    /// Sets _allSelected from the current page and SelectedItems.
    /// </summary>
    private void UpdateSelectAllState()
    {
        // An empty page gives false, so the header box is unchecked when no rows are shown.
        _allSelected = _displayItems.Count > 0 && _displayItems.All(i => SelectedItems.Contains(i));
    }

    // ── Edit Mode ────────────────────────────────────────────────────

    private async Task EnterEditMode()
    {
        // Set locally first so the render after the click shows the editors even without a bound
        // parent.
        EditMode = true;
        // Any state from an earlier session is dropped before the new snapshots are taken.
        _originalSnapshots.Clear();
        _redoBuffer.Clear();
        _changedRows.Clear();

        // Snapshot all displayed items
        for (var i = 0; i < _displayItems.Count; i++)
        {
            // Only rows on the current page are snapshotted here; rows met on other pages get
            // their snapshot at their first edit inside SetPropertyValue. The key is the item
            // itself, compared by reference.
            _originalSnapshots[_displayItems[i]!] = CloneItem(_displayItems[i]);
        }

        if (EditModeChanged.HasDelegate)
        {
            // The parent hears of edit mode after the snapshots exist.
            await EditModeChanged.InvokeAsync(true);
        }
    }

    /// <summary>
    /// Reports the edited rows and leaves edit mode. The arguments are built first because
    /// ExitEditMode empties the collections they are read from.
    /// </summary>
    private async Task HandleSave()
    {
        // Without an OnSave handler the edits stay in the items and edit mode still ends.
        if (OnSave.HasDelegate)
        {
            // Each change pairs the live item, its snapshot and the names of the columns whose
            // values differ. Original falls back to the item itself when no snapshot exists, and
            // GetChangedProperties then returns an empty list.
            var args = new RennedexGridSaveEventArgs<T>
            {
                ChangedItems = _changedRows.Select(k => (T)k).ToList(),
                Changes = _changedRows.Select(k => new RennedexGridRowChange<T>
                {
                    Item = (T)k,
                    Original = _originalSnapshots.GetValueOrDefault(k) ?? (T)k,
                    ChangedProperties = GetChangedProperties((T)k, _originalSnapshots.GetValueOrDefault(k))
                }).ToList()
            };

            // Awaited, so the parent's save work finishes before edit mode is torn down.
            await OnSave.InvokeAsync(args);
        }

        // The items keep their edited values; only snapshots, redo entries and change marks are
        // dropped.
        ExitEditMode();

        if (EditModeChanged.HasDelegate)
        {
            // Raised last, after the grid has left edit mode.
            await EditModeChanged.InvokeAsync(false);
        }
    }

    /// <summary>
    /// Restores every snapshotted row, then leaves edit mode.
    /// </summary>
    private async Task HandleCancel()
    {
        // Restore all rows to original snapshot values
        foreach (var kvp in _originalSnapshots)
        {
            // Snapshots belong to their items, so rows edited on another page are restored too.
            CopyProperties((T)kvp.Key, kvp.Value);
        }

        // Must follow the restore loop, since it clears the snapshots the loop reads.
        ExitEditMode();

        if (OnCancel.HasDelegate)
        {
            // OnCancel runs after the rows are restored, so a handler sees the original values.
            await OnCancel.InvokeAsync();
        }

        if (EditModeChanged.HasDelegate)
        {
            // EditModeChanged comes after OnCancel, matching the order in HandleSave.
            await EditModeChanged.InvokeAsync(false);
        }
    }

    /// <summary>
    /// Shared end of save and cancel; values already written to the items are not touched.
    /// </summary>
    private void ExitEditMode()
    {
        // Set locally so the next render drops the editors and the actions column.
        EditMode = false;
        // The three collections are cleared together, so a new session starts empty.
        _originalSnapshots.Clear();
        _redoBuffer.Clear();
        _changedRows.Clear();
    }

    /// <summary>
    /// Puts one row back to its snapshot and keeps its current state for redo.
    /// </summary>
    private void UndoRow(int rowIndex)
    {
        // Ignored for an index past the current page and for a row that has no snapshot.
        if (rowIndex >= _displayItems.Count || !_originalSnapshots.ContainsKey(_displayItems[rowIndex]!)) return;

        // The row index is turned back into the item, which is the key in all three collections.
        var item = _displayItems[rowIndex]!;
        // Overwrites any earlier redo entry, so each row keeps at most one redo step.
        _redoBuffer[item] = CloneItem(_displayItems[rowIndex]);
        // CopyProperties writes a fresh copy of the snapshot, so the snapshot stays intact for
        // later undos.
        CopyProperties(_displayItems[rowIndex], _originalSnapshots[item]);
        // After undo the row matches its snapshot, so the undo button disappears and the redo
        // button shows.
        _changedRows.Remove(item);
    }

    /// <summary>
    /// Re-applies the state saved by the last undo of this row.
    /// </summary>
    private void RedoRow(int rowIndex)
    {
        // Ignored for an index past the page and for a row without a redo entry.
        if (rowIndex >= _displayItems.Count || !_redoBuffer.ContainsKey(_displayItems[rowIndex]!)) return;

        var item = _displayItems[rowIndex]!;
        // Copies the saved state back onto the live item.
        CopyProperties(_displayItems[rowIndex], _redoBuffer[item]);
        // Redo is single-use; a second redo of the same row needs another undo first.
        _redoBuffer.Remove(item);
        // Marked changed without comparing values, since the redo state came from a state that
        // differed.
        _changedRows.Add(item);
    }

    /// <summary>
    /// Sets a mutable T instance's property via reflection.
    /// Only works when T is a mutable class or struct (not readonly/init-only).
    /// </summary>
    private void SetPropertyValue(T item, RennedexGridColumn<T> col, object? value, int rowIndex)
    {
        // The item is the key of the snapshot, redo and changed sets; rowIndex is its position on
        // the current page.
        if (col.Property is null) return;

        // The same unwrap as in ApplyQueryableSort: a boxing conversion around the member access
        // is removed.
        Expression body = col.Property.Body;
        if (body is UnaryExpression unary)
        {
            // Leaves the member access, such as s.Age, for the reflection step below.
            body = unary.Operand;
        }

        // Only a property member can be written; a field or any other body leaves the item
        // unchanged.
        if (body is MemberExpression member && (member.Member as PropertyInfo) is { } propInfo)
        {
            try
            {
                // Nullable types are converted through their underlying type, so an int? column
                // parses as int.
                var targetType = Nullable.GetUnderlyingType(propInfo.PropertyType) ?? propInfo.PropertyType;
                object? converted;
                // An empty text box counts the same as null.
                if (value is null || (value is string s && string.IsNullOrEmpty(s)))
                {
                    // Example: clearing an int column stores 0, clearing an int? or string column
                    // stores null.
                    converted = propInfo.PropertyType.IsValueType && Nullable.GetUnderlyingType(propInfo.PropertyType) is null
                        ? Activator.CreateInstance(propInfo.PropertyType)
                        : null;
                }
                else if (targetType == typeof(bool))
                {
                    // The checkbox posts a bool; text such as "true" or "False" goes through
                    // bool.Parse.
                    converted = value is bool b ? b : bool.Parse(value.ToString()!);
                }
                else if (targetType == typeof(DateTime))
                {
                    // Text that does not parse throws, and the catch leaves the property
                    // unchanged.
                    converted = DateTime.Parse(value.ToString()!);
                }
                else if (targetType == typeof(DateOnly))
                {
                    // Same parse-or-throw rule for DateOnly.
                    converted = DateOnly.Parse(value.ToString()!);
                }
                else if (targetType == typeof(DateTimeOffset))
                {
                    // Same parse-or-throw rule for DateTimeOffset.
                    converted = DateTimeOffset.Parse(value.ToString()!);
                }
                else
                {
                    // The number input posts invariant text ("12.5" whatever the culture), which
                    // is converted here with the invariant culture. A mismatch such as "12.5" for
                    // an int property throws, the catch below swallows it, and the property keeps
                    // its old value.
                    converted = Convert.ChangeType(value, targetType, System.Globalization.CultureInfo.InvariantCulture);
                }

                // A row first shown after edit mode began (another page) is snapshotted before its
                // first edit.
                _originalSnapshots.TryAdd(item!, CloneItem(item));

                // Runs after the snapshot, so the snapshot holds the values from before this edit.
                propInfo.SetValue(item, converted);

                // Track change — clear redo buffer since we've made a new edit
                _redoBuffer.Remove(item!);
                // After the TryAdd above, the item has a snapshot here unless cloning threw.
                if (_originalSnapshots.ContainsKey(item!))
                {
                    // The snapshot is read, never written, by this comparison.
                    var original = _originalSnapshots[item!];
                    // Reads the same property from the snapshot for a direct comparison.
                    var originalValue = propInfo.GetValue(original);
                    // Compares the boxed values with Equals, so 31 against 30 marks the row
                    // changed.
                    if (!Equals(converted, originalValue))
                    {
                        // A HashSet, so repeated edits of one row leave one entry.
                        _changedRows.Add(item!);
                    }
                    else
                    {
                        // A matching edited column alone does not clear the mark; another column
                        // may still differ.
                        var anyDiff = false;
                        // Only registered columns are compared, so a difference in a property
                        // without a column is not counted.
                        foreach (var c in _columns)
                        {
                            var cv = c.CompiledProperty(item);
                            var cvo = c.CompiledProperty(original);
                            // Stops at the first differing column.
                            if (!Equals(cv, cvo)) { anyDiff = true; break; }
                        }
                        // Example: Age edited from 30 to 31 and back to 30 with no other column
                        // changed clears the mark and hides the undo button.
                        if (!anyDiff) _changedRows.Remove(item!);
                    }
                }
            }
            catch { /* conversion error — leave value as is */ }
        }
    }

    /// <summary>
    /// Deep copy through a JSON round trip; the copy holds what System.Text.Json serializes and
    /// restores, so T must be deserializable by it.
    /// </summary>
    private T CloneItem(T item)
    {
        // Serialized with the runtime type parameter T, with default serializer options.
        var json = System.Text.Json.JsonSerializer.Serialize(item);
        // The result is a separate instance, which keeps snapshot and redo states apart from the
        // live item.
        return System.Text.Json.JsonSerializer.Deserialize<T>(json)!;
    }

    /// <summary>
    /// Writes source's values onto target in place, so the item keeps its identity as the key of
    /// the edit collections and stays the object the host holds.
    /// </summary>
    private void CopyProperties(T target, T source)
    {
        // Copies the source first, so target never shares nested reference values such as lists
        // with the snapshot or redo state, and later edits to the row cannot change them.
        var clonedSource = System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(source))!;
        // Covers every public instance property of T, not only the registered columns.
        foreach (var prop in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Read-only properties are skipped and keep the live item's value.
            if (prop.CanWrite)
            {
                // Values come from the fresh copy made above.
                prop.SetValue(target, prop.GetValue(clonedSource));
            }
        }
    }

    /// <summary>
    /// Lists the PropertyName of each registered column whose value differs between the row and its
    /// snapshot.
    /// </summary>
    private List<string> GetChangedProperties(T current, T? original)
    {
        // No snapshot gives an empty list.
        if (original is null) return [];
        var changed = new List<string>();
        foreach (var col in _columns)
        {
            // Read through the compiled accessor, the same as filtering and display.
            var curVal = col.CompiledProperty(current);
            var origVal = col.CompiledProperty(original);
            // Equals on boxed values, in column order.
            if (!Equals(curVal, origVal)) changed.Add(col.PropertyName);
        }
        return changed;
    }

    // ── Auto-editor helper ───────────────────────────────────────────

    private RenderFragment RenderAutoEditor(T item, RennedexGridColumn<T> col, int rowIndex) => builder =>
    {
        // The column's property type picks the editor; with no match the text box is used.
        var type = col.GetPropertyType();
        // The current value fills the input, so the editor shows live edits, not the snapshot.
        var value = col.CompiledProperty(item);

        // Both bool and bool? get a checkbox; a null bool? shows unchecked.
        if (type == typeof(bool) || type == typeof(bool?))
        {
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "type", "checkbox");
            builder.AddAttribute(2, "checked", value is true);
            // Every editor posts on change, not on each keystroke, and writes through
            // SetPropertyValue.
            builder.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, bx => SetPropertyValue(item, col, bx.Value, rowIndex)));
            builder.CloseElement();
        }
        else if (type == typeof(DateTime) || type == typeof(DateTime?) ||
                 type == typeof(DateTimeOffset) || type == typeof(DateTimeOffset?) ||
                 type == typeof(DateOnly) || type == typeof(DateOnly?))
        {
            // HTML date inputs take yyyy-MM-dd, so time and offset are left out of the shown
            // value; a null date shows an empty box.
            var dateStr = value switch
            {
                DateTime d => d.ToString("yyyy-MM-dd"),
                DateTimeOffset d => d.ToString("yyyy-MM-dd"),
                DateOnly d => d.ToString("yyyy-MM-dd"),
                _ => ""
            };
            // Each branch builds its own element, so reusing sequence numbers 0 to 3 across
            // branches does not clash.
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "type", "date");
            builder.AddAttribute(2, "value", dateStr);
            // The posted yyyy-MM-dd text is parsed by the date branch of SetPropertyValue.
            builder.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, by => SetPropertyValue(item, col, by.Value, rowIndex)));
            builder.CloseElement();
        }
        else if (IsNumericType(type))
        {
            // Numeric columns get a number input.
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "type", "number");
            // The number input reads and posts invariant text, so the value is written that way.
            builder.AddAttribute(2, "value", Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            // The posted text goes through Convert.ChangeType in SetPropertyValue.
            builder.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, cb => SetPropertyValue(item, col, cb.Value, rowIndex)));
            builder.CloseElement();
        }
        else
        {
            // Every other type, such as string or an enum, gets a plain text box.
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "type", "text");
            // Null shows an empty box.
            builder.AddAttribute(2, "value", value?.ToString());
            builder.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ch => SetPropertyValue(item, col, ch.Value, rowIndex)));
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Decides which types get a number input in the auto editor.
    /// </summary>
    private static bool IsNumericType(Type type)
    {
        // Nullable numerics count as numeric, so an int? column gets the same number input.
        var t = Nullable.GetUnderlyingType(type) ?? type;
        // Types not listed here get a text box.
        return t == typeof(int) || t == typeof(long) || t == typeof(short)
            || t == typeof(byte) || t == typeof(float) || t == typeof(double)
            || t == typeof(decimal) || t == typeof(uint) || t == typeof(ulong)
            || t == typeof(ushort);
    }

    // ── Render ───────────────────────────────────────────────────────

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // ── Grid container ──
        builder.OpenElement(0, "div");
        // CssClass is appended after the base class, so host styles can build on rennedex-grid.
        builder.AddAttribute(1, "class", "rennedex-grid " + CssClass);
        // Carries the stripe color variable when StripeColor is set.
        builder.AddAttribute(2, "style", GridContainerStyle);

        // ── Toolbar (filter + edit + custom) ──
        if (ShowToolbar)
        {
            // The toolbar holds edit controls and host content on the left, and the tile-size
            // group and filter on the right.
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "rennedex-grid-toolbar");
            {
                // The left group.
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "rennedex-grid-toolbar-left");
                {
                    // ── Edit button ──
                    if (IsEditable && !EditMode)
                    {
                        // The edit button shows only while editable and not editing; in edit mode
                        // Save and Cancel take its place.
                        builder.OpenElement(7, "button");
                        builder.AddAttribute(8, "class", "rennedex-grid-toolbar-btn");
                        builder.AddAttribute(9, "title", L("Edit", "Edit"));
                        // Factory.Create with this binds the callback to the grid, so the grid
                        // re-renders after EnterEditMode.
                        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EnterEditMode));
                        // A pencil glyph with the localized Edit text as its tooltip.
                        builder.AddMarkupContent(11, "<span class=\"rennedex-grid-edit-icon\">&#9998;</span>");
                        builder.CloseElement();
                    }

                    // ── Custom toolbar content (e.g., Add New button) ──
                    builder.AddContent(12, ToolbarContent);

                    // ── Save/Cancel buttons (edit mode) ──
                    if (EditMode)
                    {
                        // Save comes before Cancel.
                        builder.OpenElement(13, "button");
                        builder.AddAttribute(14, "class", "rennedex-grid-toolbar-btn rennedex-grid-toolbar-btn-save");
                        // HandleSave raises OnSave with the changed rows and ends edit mode.
                        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSave));
                        builder.AddContent(16, L("Save", "Save"));
                        builder.CloseElement();

                        builder.AddMarkupContent(17, "\n                    ");

                        builder.OpenElement(18, "button");
                        builder.AddAttribute(19, "class", "rennedex-grid-toolbar-btn rennedex-grid-toolbar-btn-cancel");
                        // HandleCancel restores snapshots before raising OnCancel.
                        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCancel));
                        builder.AddContent(21, L("Cancel", "Cancel"));
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();

                builder.AddMarkupContent(22, "\n            ");
                // The right group.
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "rennedex-grid-toolbar-right");
                {
                    // Hidden while TileMinWidth is set, since EffectiveTileMinWidth then ignores
                    // the presets and the buttons would have no visible effect.
                    if (RenderMode == RennedexGridRenderMode.Tiles && ShowTileSizeSelector && TileMinWidth is null)
                    {
                        builder.OpenElement(25, "div");
                        // Grouped with an accessible label for the three size buttons.
                        builder.AddAttribute(26, "class", "rennedex-grid-tile-size-group");
                        builder.AddAttribute(27, "role", "group");
                        builder.AddAttribute(28, "aria-label", L("Grid_TileSize", "Tile size"));
                        {
                            builder.OpenElement(29, "button");
                            builder.AddAttribute(30, "type", "button");
                            // The button of the current size gets the active class.
                            builder.AddAttribute(31, "class", $"rennedex-grid-toolbar-btn {(TileSize == RennedexGridTileSize.Small ? "rennedex-grid-toolbar-btn-active" : "")}");
                            builder.AddAttribute(32, "title", L("Grid_TileSize_Small", "Small tiles"));
                            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleTileSizeChange(RennedexGridTileSize.Small)));
                            // The small preset is labelled "S".
                            builder.AddContent(34, "S");
                            builder.CloseElement();

                            builder.AddMarkupContent(35, "\n                        ");

                            builder.OpenElement(36, "button");
                            builder.AddAttribute(37, "type", "button");
                            builder.AddAttribute(38, "class", $"rennedex-grid-toolbar-btn {(TileSize == RennedexGridTileSize.Medium ? "rennedex-grid-toolbar-btn-active" : "")}");
                            builder.AddAttribute(39, "title", L("Grid_TileSize_Medium", "Medium tiles"));
                            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleTileSizeChange(RennedexGridTileSize.Medium)));
                            // The medium preset is labelled "M".
                            builder.AddContent(41, "M");
                            builder.CloseElement();

                            builder.AddMarkupContent(42, "\n                        ");

                            builder.OpenElement(43, "button");
                            builder.AddAttribute(44, "type", "button");
                            builder.AddAttribute(45, "class", $"rennedex-grid-toolbar-btn {(TileSize == RennedexGridTileSize.Big ? "rennedex-grid-toolbar-btn-active" : "")}");
                            builder.AddAttribute(46, "title", L("Grid_TileSize_Big", "Big tiles"));
                            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleTileSizeChange(RennedexGridTileSize.Big)));
                            // The Big preset is labelled "L".
                            builder.AddContent(48, "L");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }

                    // Host FilterContent takes the place of the built-in filter whenever it is
                    // set, regardless of ShowFilterButton or FilterColumns.
                    if (FilterContent is not null)
                    {
                        // Host markup rendered in the right group.
                        builder.AddContent(49, FilterContent);
                    }
                    else if (ShowFilterButton && FilterColumns.Count > 0)
                    {
                        // The built-in filter shows only with the button enabled and at least one
                        // filter column.
                        builder.OpenComponent<RennedexFilter>(50);
                        // FilterColumns is passed straight through; each column's Id is later
                        // matched against grid column PropertyName values.
                        builder.AddComponentParameter(51, "Columns", FilterColumns);
                        // Apply and clear go to the grid handlers that refresh the rows and tell
                        // the parent.
                        builder.AddComponentParameter(52, "OnFilterApplied", EventCallback.Factory.Create<RennedexFilterEventArgs>(this, HandleFilterApplied));
                        builder.AddComponentParameter(53, "OnFilterCleared", EventCallback.Factory.Create<RennedexFilterEventArgs>(this, HandleFilterCleared));
                        // Removal only updates the stored list; see HandleFilterRemoved.
                        builder.AddComponentParameter(54, "OnFilterRemoved", EventCallback.Factory.Create<RennedexFilterEventArgs>(this, HandleFilterRemoved));
                        builder.CloseComponent();
                    }
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // ── Loading overlay + table wrapper ──
        builder.OpenElement(55, "div");
        // Positioned relative so the loading overlay can cover it.
        builder.AddAttribute(56, "class", "rennedex-grid-table-wrapper");
        // Adds max-height and scrolling when Height is set.
        builder.AddAttribute(57, "style", TableWrapperStyle);
        {
            // The overlay sits over whatever rows exist; the empty-state message is suppressed
            // while loading.
            if (IsLoading)
            {
                builder.AddMarkupContent(58, "<div class=\"rennedex-grid-loading-overlay\"><div class=\"rennedex-grid-spinner\"></div></div>");
            }

            // Tiles mode replaces the table with a CSS grid of cards.
            if (RenderMode == RennedexGridRenderMode.Tiles)
            {
                // ── Tiles render mode ──
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "rennedex-grid-tiles");
                // TilesGridStyle passes the minimum width and aspect ratio to the grid rules.
                builder.AddAttribute(61, "style", TilesGridStyle);
                {
                    // With rows, one tile per row; otherwise the empty state.
                    if (_displayItems is not null && _displayItems.Any())
                    {
                        var ti = 0;
                        foreach (var item in _displayItems)
                        {
                            // Copied into a local so each tile's click closure keeps its own index
                            // rather than the loop counter's final value.
                            var rowIndex = ti;
                            // Selection is computed once per tile for both the class and the
                            // checkbox.
                            var selected = IsRowSelected(item);
                            builder.OpenElement(62, "div");
                            // The hover class only when ShowHoverHighlight, the selected class
                            // only for selected rows.
                            builder.AddAttribute(63, "class", $"rennedex-grid-tile {(ShowHoverHighlight ? "rennedex-grid-tile-hover" : "")} {(selected ? "rennedex-grid-tile-selected" : "")}");
                            // Clicking a tile raises OnRowClick and, in single mode, toggles
                            // selection.
                            builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleRowClick(item, rowIndex)));
                            {
                                // ── Checkbox (top-right, multi-select) ──
                                if (SelectionMode == RennedexGridSelectionMode.Multi)
                                {
                                    // Multi mode places the checkbox at the tile's top right.
                                    builder.OpenElement(65, "span");
                                    builder.AddAttribute(66, "class", "rennedex-grid-tile-check");
                                    builder.OpenElement(67, "input");
                                    builder.AddAttribute(68, "type", "checkbox");
                                    builder.AddAttribute(69, "checked", selected);
                                    // Stops the click from reaching the tile, so ticking the box
                                    // does not also raise OnRowClick.
                                    builder.AddEventStopPropagationAttribute(70, "onclick", true);
                                    // The change event toggles the item in SelectedItems.
                                    builder.AddAttribute(71, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleRowSelection(item)));
                                    builder.CloseElement();
                                    builder.CloseElement();
                                }

                                // ── User template or default key:value layout ──
                                if (TileTemplate is not null)
                                {
                                    // A TileTemplate replaces the whole default label-and-value
                                    // layout.
                                    builder.AddContent(72, TileTemplate(item));
                                }
                                else
                                {
                                    builder.OpenElement(73, "div");
                                    // The default layout lists every registered column as a
                                    // label-and-value line.
                                    builder.AddAttribute(74, "class", "rennedex-grid-tile-default");
                                    foreach (var col in _columns)
                                    {
                                        builder.OpenElement(75, "div");
                                        builder.AddAttribute(76, "class", "rennedex-grid-tile-row");
                                        builder.OpenElement(77, "span");
                                        builder.AddAttribute(78, "class", "rennedex-grid-tile-label");
                                        // The label uses the column's resolved title.
                                        builder.AddContent(79, col.ResolvedTitle);
                                        builder.AddContent(80, ":");
                                        builder.CloseElement();
                                        builder.AddMarkupContent(81, "\n                                            ");
                                        builder.OpenElement(82, "span");
                                        builder.AddAttribute(83, "class", "rennedex-grid-tile-value");
                                        // Tiles show display values even in edit mode; inline
                                        // editors appear only in the table.
                                        if (col.DisplayTemplate is not null)
                                        {
                                            builder.AddContent(84, col.DisplayTemplate(item));
                                        }
                                        else
                                        {
                                            // Without a display template the column formats the
                                            // value itself.
                                            builder.AddContent(85, col.GetFormattedValue(item));
                                        }
                                        builder.CloseElement();
                                        builder.CloseElement();
                                    }
                                    builder.CloseElement();
                                }
                            }
                            builder.CloseElement();

                            // Advances the index for the next tile.
                            ti++;
                        }
                    }
                    else if (!IsLoading)
                    {
                        // Spans the whole tile grid through the tiles-empty CSS rule.
                        builder.OpenElement(86, "div");
                        builder.AddAttribute(87, "class", "rennedex-grid-tiles-empty");
                        if (EmptyTemplate is not null)
                        {
                            // A host EmptyTemplate replaces the default message.
                            builder.AddContent(88, EmptyTemplate);
                        }
                        else
                        {
                            builder.OpenElement(89, "p");
                            builder.AddContent(90, L("NoDataAvailable", "No data available"));
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }
            else
            {
            // ── Table ──

            builder.OpenElement(91, "table");
            // Adds the bordered class when ShowCellBorders is set.
            builder.AddAttribute(92, "class", "rennedex-grid-table " + TableCssClasses);
            {
                // ── Header ──
                if (ShowColumnHeaders)
                {
                    // The header row renders only with ShowColumnHeaders; the body does not depend
                    // on it.
                    builder.OpenElement(93, "thead");
                    builder.AddAttribute(94, "class", "rennedex-grid-header");
                    {
                        builder.OpenElement(95, "tr");
                        {
                            // ── Selection checkbox column (header) ──
                            if (SelectionMode == RennedexGridSelectionMode.Multi)
                            {
                                // Multi mode adds a fixed-width checkbox column before the data
                                // columns.
                                builder.OpenElement(96, "th");
                                builder.AddAttribute(97, "class", "rennedex-grid-header-cell rennedex-grid-cell-checkbox");
                                builder.AddAttribute(98, "style", "width: 40px;");
                                {
                                    builder.OpenElement(99, "input");
                                    builder.AddAttribute(100, "type", "checkbox");
                                    // Checked only when every visible row is selected.
                                    builder.AddAttribute(101, "checked", _allSelected);
                                    // ToggleSelectAll selects or clears the visible rows only.
                                    builder.AddAttribute(102, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleSelectAll));
                                    builder.CloseElement();
                                }
                                builder.CloseElement();
                            }

                            // ── Data columns (header) ──
                            foreach (var col in _columns)
                            {
                                // Reference comparison against the single sort column.
                                var isActive = _sortColumn == col;
                                builder.OpenElement(103, "th");
                                // Sortable and sorted classes drive the pointer cursor and the
                                // highlighted color.
                                builder.AddAttribute(104, "class", $"rennedex-grid-header-cell {(col.Sortable ? "rennedex-grid-header-cell-sortable" : "")} {(isActive ? "rennedex-grid-header-cell-sorted" : "")} {col.CssClass}");
                                // Width is used verbatim as a CSS length.
                                builder.AddAttribute(105, "style", col.Width is not null ? $"width:{col.Width}" : "");
                                // Every header gets a click handler; unsortable columns return
                                // early in HandleHeaderClick.
                                builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleHeaderClick(col)));
                                {
                                    // A HeaderTemplate replaces the title text, and the sort arrow
                                    // still follows it.
                                    if (col.HeaderTemplate is not null)
                                    {
                                        builder.AddContent(107, col.HeaderTemplate);
                                    }
                                    else
                                    {
                                        builder.OpenElement(108, "span");
                                        // The default header is the resolved title.
                                        builder.AddContent(109, col.ResolvedTitle);
                                        builder.CloseElement();
                                    }

                                    // Sort indicator
                                    if (isActive && _sortDirection != RennedexGridSortDirection.None)
                                    {
                                        builder.OpenElement(110, "span");
                                        builder.AddAttribute(111, "class", "rennedex-grid-sort-icon");
                                        // Up arrow for Ascending and down arrow for Descending.
                                        builder.AddContent(112, _sortDirection == RennedexGridSortDirection.Ascending ? "▲" : "▼");
                                        builder.CloseElement();
                                    }
                                }
                                builder.CloseElement();
                            }

                            // ── Edit column header ──
                            if (EditMode)
                            {
                                // An empty header cell keeps the header aligned with the actions
                                // cell each body row gets in edit mode.
                                builder.AddMarkupContent(113, "<th class=\"rennedex-grid-header-cell\" style=\"width: 60px;\"></th>");
                            }
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // ── Body ──
                builder.OpenElement(114, "tbody");
                // Body rows follow column registration order.
                builder.AddAttribute(115, "class", "rennedex-grid-body");
                {
                    if (_displayItems is not null && _displayItems.Any())
                    {
                        // Counts rows on this page only, so stripes and row indexes restart at 0
                        // on each page.
                        var rowCounter = 0;
                        foreach (var item in _displayItems)
                        {
                            // Copied into a local so the row, undo and redo closures keep this
                            // row's index.
                            var rowIndex = rowCounter;
                            // Selection is computed once per row for the row class and the
                            // checkbox.
                            var selected = IsRowSelected(item);
                            // Looked up by reference in the changed-rows set.
                            var isChanged = _changedRows.Contains(item!);

                            builder.OpenElement(116, "tr");
                            // Odd indexes get the stripe, so the 2nd, 4th and later rows of each
                            // page are striped.
                            builder.AddAttribute(117, "class", $"rennedex-grid-row {(ShowRowStripes && rowIndex % 2 == 1 ? "rennedex-grid-row-striped" : "")} {(ShowHoverHighlight ? "rennedex-grid-row-hover" : "")} {(selected ? "rennedex-grid-row-selected" : "")} {(isChanged ? "rennedex-grid-row-changed" : "")}");
                            // Row clicks raise OnRowClick and, in single mode, toggle selection.
                            builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleRowClick(item, rowIndex)));
                            {
                                // ── Checkbox column ──
                                if (SelectionMode == RennedexGridSelectionMode.Multi)
                                {
                                    // Matches the header checkbox column.
                                    builder.OpenElement(119, "td");
                                    builder.AddAttribute(120, "class", "rennedex-grid-cell rennedex-grid-cell-checkbox");
                                    {
                                        builder.OpenElement(121, "input");
                                        builder.AddAttribute(122, "type", "checkbox");
                                        builder.AddAttribute(123, "checked", selected);
                                        // Stops the click from reaching the row, so ticking the
                                        // box does not raise OnRowClick or single-select.
                                        builder.AddEventStopPropagationAttribute(124, "onclick", true);
                                        builder.AddAttribute(125, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleRowSelection(item)));
                                        builder.CloseElement();
                                    }
                                    builder.CloseElement();
                                }

                                // ── Data columns ──
                                foreach (var col in _columns)
                                {
                                    // Each registered column renders one cell.
                                    builder.OpenElement(126, "td");
                                    // The edit class only where an editor is shown.
                                    builder.AddAttribute(127, "class", $"rennedex-grid-cell {(EditMode && col.Editable ? "rennedex-grid-cell-edit" : "")} {col.CssClass}");
                                    // Editors appear only in edit mode and only in columns marked
                                    // Editable; other columns keep display output.
                                    if (EditMode && col.Editable)
                                    {
                                        // An EditTemplate takes full control of the cell, so its
                                        // edits bypass SetPropertyValue and are not tracked by the
                                        // grid.
                                        if (col.EditTemplate is not null)
                                        {
                                            builder.AddContent(128, col.EditTemplate(item));
                                        }
                                        else
                                        {
                                            // The auto editor writes through SetPropertyValue,
                                            // which takes snapshots and tracks changes.
                                            builder.AddContent(129, RenderAutoEditor(item, col, rowIndex));
                                        }
                                    }
                                    else if (col.DisplayTemplate is not null)
                                    {
                                        // Display template for non-edit cells.
                                        builder.AddContent(130, col.DisplayTemplate(item));
                                    }
                                    else
                                    {
                                        // Formatted value when no template is given.
                                        builder.AddContent(131, col.GetFormattedValue(item));
                                    }
                                    builder.CloseElement();
                                }

                                // ── Edit actions column ──
                                if (EditMode)
                                {
                                    // The actions cell in edit mode holds undo and redo buttons.
                                    builder.OpenElement(132, "td");
                                    builder.AddAttribute(133, "class", "rennedex-grid-cell rennedex-grid-cell-actions");
                                    {
                                        // Undo shows only for changed rows. After an undo the row
                                        // is unchanged, so only redo shows until the next edit.
                                        if (isChanged)
                                        {
                                            builder.OpenElement(134, "button");
                                            builder.AddAttribute(135, "class", "rennedex-grid-row-action-btn");
                                            builder.AddAttribute(136, "title", L("Undo", "Undo"));
                                            // Undo passes the page index, which UndoRow resolves
                                            // back to the item.
                                            builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UndoRow(rowIndex)));
                                            // Keeps the click from reaching the row and raising
                                            // OnRowClick.
                                            builder.AddEventStopPropagationAttribute(138, "onclick", true);
                                            builder.AddContent(139, "↶");
                                            builder.CloseElement();
                                        }

                                        // Redo shows whenever the row has a saved redo state; any
                                        // new edit of the row removes it.
                                        if (_redoBuffer.ContainsKey(item!))
                                        {
                                            builder.OpenElement(140, "button");
                                            builder.AddAttribute(141, "class", "rennedex-grid-row-action-btn");
                                            builder.AddAttribute(142, "title", L("Redo", "Redo"));
                                            builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RedoRow(rowIndex)));
                                            // Also keeps the click from reaching the row.
                                            builder.AddEventStopPropagationAttribute(144, "onclick", true);
                                            builder.AddContent(145, "↷");
                                            builder.CloseElement();
                                        }
                                    }
                                    builder.CloseElement();
                                }
                            }
                            builder.CloseElement();

                            rowCounter++;
                        }
                    }
                    else if (!IsLoading)
                    {
                        // A single row stands in for the data when the page has no rows.
                        builder.OpenElement(146, "tr");
                        {
                            builder.OpenElement(147, "td");
                            // Spans the whole table: with 4 columns, multi-select and edit mode,
                            // the span is 4 + 1 + 1 = 6.
                            builder.AddAttribute(148, "colspan", TotalColumnCount);
                            builder.AddAttribute(149, "class", "rennedex-grid-empty");
                            {
                                if (EmptyTemplate is not null)
                                {
                                    // A host EmptyTemplate replaces the default message.
                                    builder.AddContent(150, EmptyTemplate);
                                }
                                else
                                {
                                    builder.OpenElement(151, "p");
                                    builder.AddContent(152, L("NoDataAvailable", "No data available"));
                                    builder.CloseElement();
                                }
                            }
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }
            builder.CloseElement(); // end table
            }
        }

        builder.CloseElement(); // end table-wrapper

        // ── Paging bar ──
        if (EnablePaging && ShowPagingBar && _totalCount > 0)
        {
            // The bar shows only with paging on, ShowPagingBar set and at least one row.
            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "class", "rennedex-grid-paging");
            {
                // Page navigation
                builder.OpenElement(155, "div");
                builder.AddAttribute(156, "class", "rennedex-grid-paging-nav");
                {
                    builder.OpenElement(157, "button");
                    builder.AddAttribute(158, "class", "rennedex-grid-paging-btn");
                    // Prev is disabled on page 1; GoToPage also rejects out-of-range pages.
                    builder.AddAttribute(159, "disabled", CurrentPage <= 1);
                    // Moves back one page through the guarded GoToPage.
                    builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(CurrentPage - 1)));
                    builder.AddContent(161, L("Grid_PreviousPage", "< Prev"));
                    builder.CloseElement();

                    // GetPageNumbers supplies the window, with -1 entries for ellipses.
                    foreach (var p in GetPageNumbers())
                    {
                        if (p == -1)
                        {
                            // An ellipsis is plain text and cannot be clicked.
                            builder.AddMarkupContent(162, "<span class=\"rennedex-grid-paging-ellipsis\">&hellip;</span>");
                        }
                        else
                        {
                            var pageNum = p;
                            builder.OpenElement(163, "button");
                            // The current page gets the active class.
                            builder.AddAttribute(164, "class", $"rennedex-grid-paging-btn {(p == CurrentPage ? "rennedex-grid-paging-btn-active" : "")}");
                            // Clicking the active page is a no-op inside GoToPage.
                            builder.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(pageNum)));
                            builder.AddContent(166, p);
                            builder.CloseElement();
                        }
                    }

                    builder.OpenElement(167, "button");
                    builder.AddAttribute(168, "class", "rennedex-grid-paging-btn");
                    // Next is disabled on the last page.
                    builder.AddAttribute(169, "disabled", CurrentPage >= TotalPages);
                    builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(CurrentPage + 1)));
                    builder.AddContent(171, L("Grid_NextPage", "Next >"));
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.AddMarkupContent(172, "\n            ");

                // Page size selector
                builder.OpenElement(173, "div");
                // The page-size selector sits between navigation and info.
                builder.AddAttribute(174, "class", "rennedex-grid-paging-size");
                {
                    builder.OpenElement(175, "span");
                    builder.AddContent(176, L("ItemsPerPage", "Items per page:"));
                    builder.CloseElement();

                    builder.AddMarkupContent(177, "\n                ");

                    builder.OpenElement(178, "select");
                    // HandlePageSizeChange parses the option value and restarts at page 1.
                    builder.AddAttribute(179, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandlePageSizeChange));
                    // Only the sizes in PageSizeOptions are offered.
                    foreach (var size in PageSizeOptions)
                    {
                        builder.OpenElement(180, "option");
                        builder.AddAttribute(181, "value", size);
                        // Marks the option equal to the effective PageSize, which may be the
                        // user's pick rather than the host's value.
                        builder.AddAttribute(182, "selected", size == PageSize);
                        builder.AddContent(183, size);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.AddMarkupContent(184, "\n            ");

                // Info
                builder.OpenElement(185, "div");
                // The info text shows the 1-based range of the current page.
                builder.AddAttribute(186, "class", "rennedex-grid-paging-info");
                // Adds 1 to _pagingStart so the first row reads as 1. Only RennedexAppState is
                // asked for the text here, not CultureState. With paging off, the range covers
                // every row.
                builder.AddContent(187, RennedexAppState?.T("PagingInfo", _pagingStart + 1, _pagingEnd, _totalCount)
                    ?? $"Showing {_pagingStart + 1}–{_pagingEnd} of {_totalCount}");
                builder.CloseElement();
            }
            builder.CloseElement(); // end paging
        }

        // Cascade this instance so RennedexGridColumn children discover us
        builder.OpenComponent<CascadingValue<RennedexGrid<T>>>(188);
        // Cascades the grid instance to descendants such as the column components.
        builder.AddComponentParameter(189, "Value", this);
        // IsFixed tells Blazor the cascaded value never changes, so children do not subscribe for
        // updates.
        builder.AddComponentParameter(190, "IsFixed", true);
        builder.AddComponentParameter(191, "ChildContent", (RenderFragment)(builder2 =>
        {
            // Hidden child content to auto-register columns during initial render
            builder2.OpenElement(192, "div");
            // ChildContent sits in a hidden div, so whatever the column components render stays
            // out of view, while the visible cells come from the registered columns.
            builder2.AddAttribute(193, "style", "display:none;");
            builder2.AddContent(194, ChildContent);
            builder2.CloseElement();
        }));
        builder.CloseComponent();

        // Closes the root div; the style block follows outside it.
        builder.CloseElement(); // end grid container

        // ── CSS ──
        builder.AddMarkupContent(211, @"<style>
    /* ── Base ──────────────────────────── */
    .rennedex-grid {
        font-size: var(--isa-grid-font-size, var(--isa-font-size, 0.875rem));
        background: var(--isa-grid-bg, var(--isa-color-bg, #fff));
        border: 1px solid var(--isa-grid-border-color, var(--isa-color-border, #dee2e6));
        border-radius: var(--isa-border-radius, 0.375rem);
        overflow: hidden;
    }

    /* ── Toolbar ──────────────────────── */
    .rennedex-grid-toolbar {
        display: flex;
        align-items: center;
        justify-content: space-between;
        padding: 0.5rem 0.75rem;
        background: var(--isa-grid-toolbar-bg, var(--isa-color-surface, #f8f9fa));
        border-bottom: 1px solid var(--isa-grid-border-color, var(--isa-color-border, #dee2e6));
        gap: 0.5rem;
    }
    .rennedex-grid-toolbar-left,
    .rennedex-grid-toolbar-right {
        display: flex;
        align-items: center;
        gap: 0.375rem;
    }
    .rennedex-grid-tile-size-group {
        display: inline-flex;
        align-items: center;
        gap: 0.125rem;
    }
    .rennedex-grid-tile-size-group .rennedex-grid-toolbar-btn {
        min-width: 1.75rem;
        padding: 0.25rem 0.5rem;
        font-weight: 600;
    }
    .rennedex-grid-toolbar-btn {
        display: inline-flex;
        align-items: center;
        justify-content: center;
        padding: 0.3rem 0.6rem;
        border: 1px solid var(--isa-grid-border-color, var(--isa-color-border, #dee2e6));
        border-radius: var(--isa-border-radius, 0.25rem);
        background: transparent;
        cursor: pointer;
        font-size: inherit;
        color: var(--isa-grid-header-color, var(--isa-color-text, #212529));
        transition: background-color 0.15s ease, border-color 0.15s ease;
    }
    .rennedex-grid-toolbar-btn:hover {
        background: rgba(0, 0, 0, 0.05);
    }
    .rennedex-grid-toolbar-btn-active {
        background: rgba(0, 0, 0, 0.08);
        border-color: var(--isa-color-primary, #0d6efd);
        color: var(--isa-color-primary, #0d6efd);
    }
    .rennedex-grid-toolbar-btn-save {
        background: var(--isa-color-primary, #0d6efd);
        color: #fff;
        border-color: var(--isa-color-primary, #0d6efd);
    }
    .rennedex-grid-toolbar-btn-save:hover {
        filter: brightness(1.1);
    }
    .rennedex-grid-toolbar-btn-cancel {
        color: var(--isa-color-danger, #dc3545);
        border-color: var(--isa-color-danger, #dc3545);
    }
    .rennedex-grid-toolbar-btn-cancel:hover {
        background: rgba(220, 53, 69, 0.08);
    }

    /* ── Table wrapper ────────────────── */
    .rennedex-grid-table-wrapper {
        position: relative;
        overflow: auto;
    }

    /* ── Loading overlay ──────────────── */
    .rennedex-grid-loading-overlay {
        position: absolute;
        inset: 0;
        background: rgba(255, 255, 255, 0.7);
        display: flex;
        align-items: center;
        justify-content: center;
        z-index: 10;
    }
    .rennedex-grid-spinner {
        width: 2rem;
        height: 2rem;
        border: 3px solid var(--isa-grid-border-color, #dee2e6);
        border-top-color: var(--isa-color-primary, #0d6efd);
        border-radius: 50%;
        animation: rennedex-grid-spin 0.6s linear infinite;
    }
    @keyframes rennedex-grid-spin {
        to { transform: rotate(360deg); }
    }

    /* ── Table ────────────────────────── */
    .rennedex-grid-table {
        width: 100%;
        border-collapse: collapse;
        table-layout: auto;
    }
    .rennedex-grid-table-bordered .rennedex-grid-cell,
    .rennedex-grid-table-bordered .rennedex-grid-header-cell {
        border: 1px solid var(--isa-grid-cell-border-color, var(--isa-color-border, #dee2e6));
    }

    /* ── Header ───────────────────────── */
    .rennedex-grid-header {
        background: var(--isa-grid-header-bg, var(--isa-color-surface, #f8f9fa));
    }
    .rennedex-grid-header-cell {
        padding: 0.6rem 0.75rem;
        text-align: left;
        font-weight: 600;
        color: var(--isa-grid-header-color, var(--isa-color-text, #212529));
        border-bottom: 2px solid var(--isa-grid-border-color, var(--isa-color-border, #dee2e6));
        white-space: nowrap;
        user-select: none;
    }
    .rennedex-grid-header-cell-sortable {
        cursor: pointer;
    }
    .rennedex-grid-header-cell-sortable:hover {
        background: rgba(0, 0, 0, 0.03);
    }
    .rennedex-grid-header-cell-sorted {
        color: var(--isa-color-primary, #0d6efd);
    }
    .rennedex-grid-sort-icon {
        margin-left: 0.35rem;
        font-size: 0.7em;
        opacity: 0.8;
    }

    /* ── Body rows ────────────────────── */
    .rennedex-grid-row {
        border-bottom: 1px solid var(--isa-grid-border-color, var(--isa-color-border, #dee2e6));
    }
    .rennedex-grid-row:last-child {
        border-bottom: none;
    }
    .rennedex-grid-row-hover:hover {
        background: var(--isa-grid-row-hover-bg, rgba(0, 0, 0, 0.02));
    }
    .rennedex-grid-row-striped {
        background: var(--isa-grid-row-stripe-bg, rgba(0, 0, 0, 0.02));
    }
    .rennedex-grid-row-selected {
        background: var(--isa-grid-row-selected-bg, var(--isa-color-primary-light, #e7f1ff)) !important;
    }
    .rennedex-grid-row-changed {
        background: var(--isa-grid-row-changed-bg, #fff9e6) !important;
    }

    /* ── Cells ────────────────────────── */
    .rennedex-grid-cell {
        padding: 0.5rem 0.75rem;
        color: var(--isa-color-text, #212529);
        vertical-align: middle;
    }
    .rennedex-grid-cell-checkbox {
        width: 40px;
        text-align: center;
    }
    .rennedex-grid-cell-edit input[type=""text""],
    .rennedex-grid-cell-edit input[type=""number""],
    .rennedex-grid-cell-edit input[type=""date""] {
        width: 100%;
        padding: 0.25rem 0.4rem;
        border: 1px solid var(--isa-grid-border-color, #dee2e6);
        border-radius: var(--isa-border-radius, 0.25rem);
        font-size: inherit;
        background: var(--isa-grid-bg, #fff);
        color: var(--isa-color-text, #212529);
    }
    .rennedex-grid-cell-edit input:focus {
        outline: none;
        border-color: var(--isa-color-primary, #0d6efd);
        box-shadow: 0 0 0 2px rgba(13, 110, 253, 0.15);
    }
    .rennedex-grid-cell-actions {
        text-align: center;
        white-space: nowrap;
    }
    .rennedex-grid-row-action-btn {
        background: none;
        border: none;
        cursor: pointer;
        font-size: 1.1rem;
        padding: 0.1rem 0.3rem;
        opacity: 0.6;
        transition: opacity 0.15s;
    }
    .rennedex-grid-row-action-btn:hover {
        opacity: 1;
    }

    /* ── Empty state ──────────────────── */
    .rennedex-grid-empty {
        text-align: center;
        padding: 2rem;
        color: var(--isa-color-text-muted, #6c757d);
    }

    /* ── Paging ───────────────────────── */
    .rennedex-grid-paging {
        display: flex;
        align-items: center;
        justify-content: space-between;
        flex-wrap: wrap;
        gap: 0.75rem;
        padding: 0.5rem 0.75rem;
        background: var(--isa-grid-paging-bg, var(--isa-color-surface, #f8f9fa));
        border-top: 1px solid var(--isa-grid-border-color, var(--isa-color-border, #dee2e6));
        font-size: 0.85em;
    }
    .rennedex-grid-paging-nav {
        display: flex;
        align-items: center;
        gap: 0.25rem;
    }
    .rennedex-grid-paging-btn {
        padding: 0.25rem 0.5rem;
        border: 1px solid var(--isa-grid-border-color, #dee2e6);
        border-radius: var(--isa-border-radius, 0.25rem);
        background: transparent;
        cursor: pointer;
        color: var(--isa-color-text, #212529);
        transition: background-color 0.15s;
    }
    .rennedex-grid-paging-btn:hover:not(:disabled) {
        background: rgba(0, 0, 0, 0.05);
    }
    .rennedex-grid-paging-btn:disabled {
        opacity: 0.4;
        cursor: default;
    }
    .rennedex-grid-paging-btn-active {
        background: var(--isa-color-primary, #0d6efd);
        color: #fff;
        border-color: var(--isa-color-primary, #0d6efd);
    }
    .rennedex-grid-paging-ellipsis {
        padding: 0.25rem 0.35rem;
    }
    .rennedex-grid-paging-size {
        display: flex;
        align-items: center;
        gap: 0.35rem;
    }
    .rennedex-grid-paging-size select {
        padding: 0.2rem 0.4rem;
        border: 1px solid var(--isa-grid-border-color, var(--isa-color-border, #dee2e6));
        border-radius: var(--isa-border-radius, 0.25rem);
        font-size: inherit;
        background: var(--isa-grid-bg, var(--isa-color-bg, #fff));
        color: var(--isa-color-text, #212529);
    }
    .rennedex-grid-paging-info {
        color: var(--isa-color-text-muted, #6c757d);
    }

    /* ── Tiles render mode ─────────────── */
    .rennedex-grid-tiles {
        display: grid;
        grid-template-columns: repeat(auto-fill, minmax(var(--isa-grid-tile-min, 140px), 1fr));
        gap: 0.5rem;
        padding: 0.5rem;
    }
    .rennedex-grid-tile {
        position: relative;
        aspect-ratio: var(--isa-grid-tile-aspect, 1);
        border: 1px solid var(--isa-grid-border-color, var(--isa-color-border, #dee2e6));
        border-radius: var(--isa-border-radius, 0.375rem);
        background: var(--isa-grid-bg, var(--isa-color-bg, #fff));
        padding: 0.5rem;
        cursor: pointer;
        transition: background-color 0.15s ease, border-color 0.15s ease;
        overflow: hidden;
        display: flex;
        flex-direction: column;
    }
    .rennedex-grid-tile-hover:hover {
        background: color-mix(in srgb, var(--isa-color-primary, #0d6efd) 6%, var(--isa-grid-bg, #fff));
    }
    .rennedex-grid-tile-selected {
        border-color: var(--isa-color-primary, #0d6efd);
        background: color-mix(in srgb, var(--isa-color-primary, #0d6efd) 10%, var(--isa-grid-bg, #fff));
    }
    .rennedex-grid-tile-check {
        position: absolute;
        top: 6px;
        right: 6px;
    }
    .rennedex-grid-tile-default {
        display: flex;
        flex-direction: column;
        gap: 0.15rem;
        font-size: 0.85em;
        min-height: 0;
        overflow: hidden;
    }
    .rennedex-grid-tile-row {
        display: flex;
        gap: 0.4rem;
        align-items: baseline;
        min-width: 0;
    }
    .rennedex-grid-tile-label {
        font-weight: 500;
        color: var(--isa-color-text-muted, #6c757d);
        flex: 0 0 auto;
    }
    .rennedex-grid-tile-value {
        color: var(--isa-color-text, #212529);
        overflow: hidden;
        text-overflow: ellipsis;
        white-space: nowrap;
        min-width: 0;
    }
    .rennedex-grid-tiles-empty {
        grid-column: 1 / -1;
        text-align: center;
        padding: 1rem;
        color: var(--isa-color-text-muted, #6c757d);
    }
</style>");
    }

    /// <summary>
    /// Unhooks the culture event and releases the script module.
    /// </summary>
    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        // Removing the handler stops the app state from calling into a disposed grid.
        if (RennedexAppState is not null)
        {
            // Mirrors the subscription made in OnInitialized.
            RennedexAppState.CultureChanged -= OnCultureChanged;
        }

        // Skipped when the import never succeeded.
        if (_jsModule is not null)
        {
            try
            {
                // Any error while releasing the module is swallowed, so disposal always completes.
                await _jsModule.DisposeAsync();
            }
            catch { }
        }
    }
}
