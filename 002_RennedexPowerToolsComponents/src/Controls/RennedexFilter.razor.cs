/*
 * Code-behind for a Blazor filter control that edits a list of filter columns in a popup and shows
 * chips for the applied ones. Popup editors write straight into the column objects. A snapshot
 * taken when the popup opens lets Cancel, Escape, backdrop or close-button dismissal roll those
 * edits back. Apply turns active columns with values into applied filters, and Clear All and chip
 * removal clear columns. Each change is reported through callbacks that carry the column list. The
 * component re-renders on culture changes from the cascading app state and unsubscribes in
 * Dispose.
 */
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using IsaFilterColumn = Rennedex.PowerTools.Entities.RennedexFilterColumn;
using IsaFilterDataType = Rennedex.PowerTools.Entities.RennedexFilterDataType;
using IsaFilterEventArgs = Rennedex.PowerTools.Entities.RennedexFilterEventArgs;
using IsaFilterDateRange = Rennedex.PowerTools.Entities.RennedexFilterDateRange;

namespace Rennedex.PowerTools.Components.Controls;

public partial class RennedexFilter : IDisposable
{
    // ── Culture support ──

    [CascadingParameter] public RennedexRootComponentBase? RennedexAppState { get; set; }
    [CascadingParameter] public RennedexCultureState? CultureState { get; set; }

    /// <summary>
    /// Looks up a localized string from the culture state first, then the app state, then the
    /// fallback. A null from either lookup falls through, so with neither cascading value present,
    /// L("ClearAll", "Clear All") returns "Clear All".
    /// </summary>
    private string L(string key, string fallback)
        => CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

    /// <summary>
    /// Only the app state's CultureChanged event is subscribed, and Dispose removes this same
    /// handler.
    /// </summary>
    protected override void OnInitialized()
    {
        if (RennedexAppState != null)
            RennedexAppState.CultureChanged += OnCultureChanged;
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, because the event may be
    /// raised from outside the component's render context.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing matters because the app state's event otherwise keeps a reference to this
    /// component after it leaves the page.
    /// </summary>
    public void Dispose()
    {
        if (RennedexAppState != null)
            RennedexAppState.CultureChanged -= OnCultureChanged;
    }

    // ── General parameters ──

    [Parameter] public bool Enabled { get; set; } = true;
    /// <summary>
    /// OpenPopup checks this flag and returns early, so neither the trigger nor a chip click can
    /// open the editor or take a snapshot.
    /// </summary>
    [Parameter] public bool Disabled { get; set; }

    // ── Styling ──

    /// <summary>
    /// CSS color for the filter badge. If null or empty, the badge uses the theme's primary color.
    /// </summary>
    [Parameter] public string? Color { get; set; }

    // ── Filter columns ──

    [Parameter] public List<IsaFilterColumn> Columns { get; set; } = new();

    // ── Popup and Styling ──

    [Parameter] public RennedexComponentSize Size { get; set; } = RennedexComponentSize.Medium;
    [Parameter] public string CssClass { get; set; } = "";
    [Parameter] public string PopupWidth { get; set; } = "450px";
    [Parameter] public RennedexChipVariant ChipVariant { get; set; } = RennedexChipVariant.Soft;
    [Parameter] public RenderFragment? Icon { get; set; }
    [Parameter] public string? PopupTitle { get; set; }
    [Parameter] public string? ApplyButtonText { get; set; }
    [Parameter] public string? CancelButtonText { get; set; }
    [Parameter] public string? ClearAllButtonText { get; set; }
    [Parameter] public bool CloseFilterOnApply { get; set; } = false;

    /// <summary>
    /// An explicit parameter always wins over the localized text, and only null falls back to
    /// localization, so an empty string shows as empty.
    /// </summary>
    private string EffectivePopupTitle => PopupTitle ?? L("Filters", "Filters");
    private string EffectiveApplyText => ApplyButtonText ?? L("Apply", "Apply");
    private string EffectiveCancelText => CancelButtonText ?? L("Cancel", "Cancel");
    private string EffectiveClearAllText => ClearAllButtonText ?? L("ClearAll", "Clear All");

    // ── Event callbacks ──

    [Parameter] public EventCallback<IsaFilterEventArgs> OnFilterApplied { get; set; }
    [Parameter] public EventCallback<IsaFilterEventArgs> OnFilterChanged { get; set; }
    [Parameter] public EventCallback<IsaFilterEventArgs> OnFilterCleared { get; set; }
    [Parameter] public EventCallback<IsaFilterEventArgs> OnFilterRemoved { get; set; }

    // ── Computed ──

    private IEnumerable<IsaFilterColumn> AppliedColumns =>
        Columns.Where(c => c.IsApplied && c.HasValue());

    /// <summary>
    /// Re-runs the AppliedColumns filter on every read, so it always reflects the columns' current
    /// flags.
    /// </summary>
    private int AppliedCount => AppliedColumns.Count();

    /// <summary>
    /// Medium and any other value map to the md class.
    /// </summary>
    private string SizeCssClass => Size switch
    {
        RennedexComponentSize.Small => "rennedex-filter-sm",
        RennedexComponentSize.Large => "rennedex-filter-lg",
        _ => "rennedex-filter-md"
    };

    /// <summary>
    /// Chips render one size step smaller than the control: Large gives Medium chips, and Small or
    /// Medium give Small.
    /// </summary>
    RennedexComponentSize ChipSize => Size == RennedexComponentSize.Large
        ? RennedexComponentSize.Medium
        : RennedexComponentSize.Small;

    /// <summary>
    /// CSS inline style for the badge. Uses Color parameter if specified; otherwise the stylesheet's primary color applies.
    /// </summary>
    private string BadgeColorStyle
        => string.IsNullOrEmpty(Color) ? "" : $"background: {Color};";

    // ── Internal state ──

    private bool _isPopupOpen;
    /// <summary>
    /// Holds the Id of the column whose chip opened the popup. It is null when the popup was opened
    /// without a column.
    /// </summary>
    private string? _focusColumnId;

    // Snapshot for cancel (restore previous state)
    private Dictionary<string, (object? Value, bool Active)> _snapshot = new();

    // ── Methods ──

    void OpenPopup(string? focusColumnId = null)
    {
        if (Disabled) return;
        // The snapshot is taken before opening, so Cancel returns to the state as it was when the
        // popup appeared.
        TakeSnapshot();
        _focusColumnId = focusColumnId;
        _isPopupOpen = true;
    }

    async Task HandleApply()
    {
        // Mark columns with values as applied
        foreach (var col in Columns)
        {
            // A column that is switched off or has been emptied loses its applied status here. Its
            // chip then disappears, because AppliedColumns needs both IsApplied and HasValue.
            col.IsApplied = col.IsActive && col.HasValue();
        }

        if (CloseFilterOnApply)
        {
            _isPopupOpen = false;
        }
        else
        {
            // Take new snapshot for the current state
            TakeSnapshot();
        }

        if (OnFilterApplied.HasDelegate)
        {
            // No triggering column is set, because Apply affects all columns at once.
            await OnFilterApplied.InvokeAsync(CreateEventArgs());
        }
    }

    void HandleCancel()
    {
        RestoreSnapshot();
        // The popup closes only after columns are restored, so it never shows unsaved edits on
        // reopening.
        _isPopupOpen = false;
    }

    async Task HandleClearAll()
    {
        foreach (var col in Columns)
        {
            col.Clear();
        }
        // The popup closes without restoring the snapshot, so the cleared state stays.
        _isPopupOpen = false;

        if (OnFilterCleared.HasDelegate)
        {
            await OnFilterCleared.InvokeAsync(CreateEventArgs());
        }
    }

    /// <summary>
    /// Only Escape, backdrop and close-button dismissals roll edits back. Any other close reason
    /// leaves the edited values in place.
    /// </summary>
    void HandleDialogueClose(RennedexDialogueResult result)
    {
        // Called when dialogue closes (e.g. via Escape / backdrop)
        if (result.Reason == RennedexDialogueCloseReason.Escape
            || result.Reason == RennedexDialogueCloseReason.Backdrop
            || result.Reason == RennedexDialogueCloseReason.CloseButton)
        {
            RestoreSnapshot();
        }
    }

    void HandleChipClick(IsaFilterColumn column)
    {
        OpenPopup(column.Id);
    }

    async Task HandleChipClose(IsaFilterColumn column)
    {
        // Clears a single column outside the popup. It reports OnFilterRemoved with that column,
        // then OnFilterApplied with no triggering column.
        column.Clear();

        if (OnFilterRemoved.HasDelegate)
        {
            await OnFilterRemoved.InvokeAsync(CreateEventArgs(column));
        }

        if (OnFilterApplied.HasDelegate)
            await OnFilterApplied.InvokeAsync(CreateEventArgs());
    }

    void HandleSwitchToggle(IsaFilterColumn column, bool value)
    {
        column.IsActive = value;
    }

    /// <summary>
    /// Flips IsActive only when a value crosses between empty and non-empty. For example, typing
    /// "a" into an empty box switches the column on, and deleting the last character switches it
    /// off. Going from "ab" to "abc" keeps whatever the user set with the switch.
    /// </summary>
    void SyncActiveOnBoundary(IsaFilterColumn col, bool hadValueBefore)
    {
        bool hasValueNow = col.HasValue();
        if (hadValueBefore == hasValueNow) return;
        col.IsActive = hasValueNow;
    }

    async Task HandleStringChanged(IsaFilterColumn col, string? value)
    {
        // HasValue is read before the assignment so SyncActiveOnBoundary can compare the old and
        // new states.
        bool hadValue = col.HasValue();
        col.StringValue = value;
        SyncActiveOnBoundary(col, hadValue);
        await NotifyChanged(col);
    }

    /// <summary>Null when the box was emptied.</summary>
    async Task HandleNumericChanged(IsaFilterColumn col, decimal? value)
    {
        bool hadValue = col.HasValue();
        col.NumericValue = value;
        SyncActiveOnBoundary(col, hadValue);
        await NotifyChanged(col);
    }

    async Task HandleDateChanged(IsaFilterColumn col, DateTime? value)
    {
        bool hadValue = col.HasValue();
        col.DateValue = value;
        SyncActiveOnBoundary(col, hadValue);
        await NotifyChanged(col);
    }

    async Task HandleBoolChanged(IsaFilterColumn col, bool value)
    {
        bool hadValue = col.HasValue();
        col.BooleanValue = value;
        SyncActiveOnBoundary(col, hadValue);
        await NotifyChanged(col);
    }

    async Task HandleDropdownChanged(IsaFilterColumn col, string? value)
    {
        bool hadValue = col.HasValue();
        col.StringValue = value;
        SyncActiveOnBoundary(col, hadValue);
        await NotifyChanged(col);
    }

    async Task HandleMultiSelectChanged(IsaFilterColumn col, List<string> value)
    {
        bool hadValue = col.HasValue();
        col.MultiSelectValue = value;
        SyncActiveOnBoundary(col, hadValue);
        await NotifyChanged(col);
    }

    async Task HandleDateRangeStartChanged(IsaFilterColumn col, DateTime? value)
    {
        bool hadValue = col.HasValue();
        // The range object is created on first use, so setting only one end works even when no
        // range existed.
        col.DateRangeValue ??= new IsaFilterDateRange();
        col.DateRangeValue.StartDate = value;
        SyncActiveOnBoundary(col, hadValue);
        await NotifyChanged(col);
    }

    async Task HandleDateRangeEndChanged(IsaFilterColumn col, DateTime? value)
    {
        bool hadValue = col.HasValue();
        col.DateRangeValue ??= new IsaFilterDateRange();
        col.DateRangeValue.EndDate = value;
        SyncActiveOnBoundary(col, hadValue);
        await NotifyChanged(col);
    }

    async Task NotifyChanged(IsaFilterColumn col)
    {
        if (OnFilterChanged.HasDelegate)
        {
            // Per-field changes pass the edited column as the triggering column, unlike Apply and
            // Clear All.
            await OnFilterChanged.InvokeAsync(CreateEventArgs(col));
        }
    }

    /// <summary>
    /// Lists and date ranges are copied, because editors change them in place, for example by
    /// setting StartDate on the same range object. Without a copy, those edits would also change
    /// the snapshot. Other values are stored as FilterValue returns them, and a repeated Id
    /// overwrites the earlier entry.
    /// </summary>
    void TakeSnapshot()
    {
        _snapshot.Clear();
        foreach (var col in Columns)
        {
            object? snapValue = col.DataType switch
            {
                IsaFilterDataType.DateRange when col.DateRangeValue != null =>
                    new IsaFilterDateRange { StartDate = col.DateRangeValue.StartDate, EndDate = col.DateRangeValue.EndDate },
                IsaFilterDataType.MultiSelect when col.MultiSelectValue != null =>
                    new List<string>(col.MultiSelectValue),
                _ => col.FilterValue
            };
            _snapshot[col.Id] = (snapValue, col.IsActive);
        }
    }

    /// <summary>
    /// Copies the stored list or range again, so the snapshot stays untouched and can be restored
    /// repeatedly. Columns with no snapshot entry, such as those added after the snapshot, keep
    /// their current values.
    /// </summary>
    void RestoreSnapshot()
    {
        foreach (var col in Columns)
        {
            if (_snapshot.TryGetValue(col.Id, out var snap))
            {
                // Deep copy lists/ranges to prevent shared mutation
                col.FilterValue = snap.Value switch
                {
                    List<string> list => new List<string>(list),
                    IsaFilterDateRange range => new IsaFilterDateRange { StartDate = range.StartDate, EndDate = range.EndDate },
                    _ => snap.Value
                };
                col.IsActive = snap.Active;
            }
        }
    }

    /// <summary>
    /// A null triggering column means the event concerns the whole column list rather than one
    /// field.
    /// </summary>
    IsaFilterEventArgs CreateEventArgs(IsaFilterColumn? triggering = null)
    {
        return new IsaFilterEventArgs
        {
            Columns = Columns,
            TriggeringColumn = triggering
        };
    }
}
