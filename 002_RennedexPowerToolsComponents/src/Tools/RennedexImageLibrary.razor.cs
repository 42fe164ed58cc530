/*
 * Backs an image picker that keeps its own copies of view mode, thumbnail size and page size,
 * seeded from parameters and changed by the UI. Each call filters and sorts Items, then cuts out
 * the current page. Clicks update a set of selected ids and a focused item, and the confirm,
 * double-click and download handlers resolve those ids back against Items. A JS module imported on
 * first render handles single downloads, ZIP bundling and the preview splitter, so these features
 * do nothing until it loads. Culture changes from the cascading app state trigger a re-render
 * until DisposeAsync detaches the handler and releases the module.
 */
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// An interactive image library component for browsing, selecting, filtering,
/// sorting, and downloading images displayed in grid or list views.
/// Requires the JS interop module for download and preview-resize features.
/// </summary>
public partial class RennedexImageLibrary : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Stays null until the first-render import completes; every JS-backed action checks it first
    /// and returns early while it is null.
    /// </summary>
    private IJSObjectReference? _jsModule;
    private ElementReference _splitterRef;
    /// <summary>
    /// Makes the splitter attach once per period in which an item is focused; it is reset when
    /// focus clears, so the next focused item attaches again.
    /// </summary>
    private bool _splitterAttached;

    #region Parameters

    /// <summary>Raw HTML class to append.</summary>
    [Parameter] public string? CssClass { get; set; }

    /// <summary>Raw HTML style appended after dynamic styles.</summary>
    [Parameter] public string? Style { get; set; }

    /// <summary>Component width.</summary>
    [Parameter] public string Width { get; set; } = "100%";

    /// <summary>Component height.</summary>
    [Parameter] public string Height { get; set; } = "80vh";

    /// <summary>Image source list.</summary>
    [Parameter]
    public List<ImageLibraryItem> Items { get; set; } = new();

    /// <summary>Selection mode.</summary>
    [Parameter]
    public ImageLibrarySelectionMode SelectionMode { get; set; } = ImageLibrarySelectionMode.Multi;

    /// <summary>Thumbnail rendering mode.</summary>
    [Parameter]
    public ImageLibraryViewMode ViewMode { get; set; } = ImageLibraryViewMode.Grid;

    /// <summary>Thumbnail size.</summary>
    [Parameter]
    public ImageLibraryThumbnailSize ThumbnailSize { get; set; } = ImageLibraryThumbnailSize.Medium;

    /// <summary>Enable fullscreen toggle.</summary>
    [Parameter] public bool EnableFullScreen { get; set; } = true;

    /// <summary>Enable image download controls.</summary>
    [Parameter] public bool EnableDownload { get; set; } = true;

    /// <summary>Enable ZIP download of multiple selected images.</summary>
    [Parameter] public bool EnableZipDownload { get; set; } = true;

    /// <summary>Enable the side preview panel for the focused image.</summary>
    [Parameter] public bool EnablePreviewPanel { get; set; } = true;

    /// <summary>Enable text filtering.</summary>
    [Parameter] public bool EnableFiltering { get; set; } = true;

    /// <summary>Show the inner toolbar (filter, sort, view, thumbnail size).</summary>
    [Parameter] public bool ShowToolbar { get; set; } = true;

    /// <summary>When <c>false</c>, hides the scrollbar on the items display area.</summary>
    [Parameter] public bool ShowScrollbar { get; set; } = true;

    /// <summary>Show page number controls.</summary>
    [Parameter] public bool ShowPagingControls { get; set; } = true;

    /// <summary>
    /// When <c>false</c>, hides the entire footer bar including paging,
    /// item count, and confirm/cancel buttons. Default <c>true</c>.
    /// </summary>
    [Parameter] public bool ShowFooter { get; set; } = true;

    /// <summary>
    /// When <c>false</c>, hides the confirm button but keeps cancel visible.
    /// Useful when double-click selection is the primary action. Default <c>true</c>.
    /// </summary>
    [Parameter] public bool ShowConfirmButton { get; set; } = true;

    /// <summary>Page size for paginated display.</summary>
    [Parameter] public int PageSize { get; set; } = 50;

    /// <summary>Items per page options.</summary>
    [Parameter] public int[] PageSizeOptions { get; set; } = new[] { 25, 50, 100, 200 };

    /// <summary>Callback invoked when the user confirms image selection.</summary>
    [Parameter]
    public EventCallback<ImageLibrarySelection> OnImageChosen { get; set; }

    /// <summary>Callback invoked when the user cancels.</summary>
    [Parameter]
    public EventCallback OnCancel { get; set; }

    /// <summary>Override for the localized confirm button label.</summary>
    [Parameter] public string? ConfirmButtonText { get; set; }

    /// <summary>Override for the localized cancel button label.</summary>
    [Parameter] public string? CancelButtonText { get; set; }

    #endregion

    [CascadingParameter] public RennedexRootComponentBase? RennedexAppState { get; set; }
    [CascadingParameter] public RennedexCultureState? CultureState { get; set; }

    #region State

    /// <summary>
    /// Selection is held as ids, not item references, so an item stays selected while filtering or
    /// paging hides it.
    /// </summary>
    private HashSet<Guid> _selectedIds = new();
    private ImageLibraryItem? _focusedItem;
    private string _filterText = "";
    private ImageLibrarySortOrder _sortOrder = ImageLibrarySortOrder.DateNewest;
    /// <summary>
    /// Working values the toolbar can change; the _last*Param fields below record the parameter
    /// values they were last synced from.
    /// </summary>
    private ImageLibraryViewMode _viewMode;
    private ImageLibraryThumbnailSize _thumbSize;
    private int _currentPage = 1;
    private int _pageSize = 50;
    private int _totalPages = 1;
    private int _filteredCount;
    private bool _isFullScreen;
    private bool _preview1to1;
    private ImageLibraryViewMode _lastViewModeParam;
    private ImageLibraryThumbnailSize _lastThumbnailSizeParam;
    private int _lastPageSizeParam;
    /// <summary>
    /// Goes through InvokeAsync because the culture event may be raised outside the renderer's
    /// synchronization context.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);
    #endregion

    /// <summary>
    /// Lookup order is culture state, then app state, then the caller's fallback text.
    /// </summary>
    private string L(string key, string fallback) =>
        CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

    protected override void OnInitialized()
    {
        _viewMode = ViewMode;
        _thumbSize = ThumbnailSize;
        _pageSize = PageSize;
        _lastViewModeParam = ViewMode;
        _lastThumbnailSizeParam = ThumbnailSize;
        _lastPageSizeParam = PageSize;
        // Subscribes only if the cascading state exists at initialization; DisposeAsync
        // unsubscribes under the same check.
        if (RennedexAppState != null) RennedexAppState.CultureChanged += OnCultureChanged;
    }

    protected override void OnParametersSet()
    {
        // The comparison is against the last parameter value, not the working value, so a toolbar
        // choice survives parent re-renders. If the parent passes Grid, the user picks List, and
        // the parent re-renders with Grid again, the parameter is unchanged and List is kept.
        if (ViewMode != _lastViewModeParam) { _viewMode = ViewMode; _lastViewModeParam = ViewMode; }
        if (ThumbnailSize != _lastThumbnailSizeParam) { _thumbSize = ThumbnailSize; _lastThumbnailSizeParam = ThumbnailSize; }
        if (PageSize != _lastPageSizeParam) { _pageSize = PageSize; _lastPageSizeParam = PageSize; }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _jsModule = await JS.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexImageLibrary.js");
        }

        // Attach the drag-resize splitter after the preview element renders.
        if (_jsModule is not null && EnablePreviewPanel && _focusedItem != null && !_splitterAttached)
        {
            // Failures are swallowed and _splitterAttached stays false, so the attach is retried
            // on the next render.
            try
            {
                await _jsModule.InvokeVoidAsync("attachPreviewSplitter", _splitterRef);
                _splitterAttached = true;
            }
            catch { /* non-critical */ }
        }
        else if (_focusedItem == null)
        {
            // With no focused item the preview panel is absent, so the flag is cleared for the
            // next focus.
            _splitterAttached = false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (RennedexAppState != null) RennedexAppState.CultureChanged -= OnCultureChanged;
        if (_jsModule is not null)
        {
            // Exceptions from disposing the module, such as those raised after the JS connection
            // is gone, are ignored.
            try { await _jsModule.DisposeAsync(); } catch { }
        }
    }

    #region Logic

    private List<ImageLibraryItem> GetFilteredAndSortedItems()
    {
        // A null Items list is treated as empty.
        IEnumerable<ImageLibraryItem> items = Items ?? new List<ImageLibraryItem>();

        if (!string.IsNullOrWhiteSpace(_filterText))
        {
            var filter = _filterText.Trim();
            // Matches a case-insensitive substring of the name or the URL; an item with no name
            // can match only by URL.
            items = items.Where(i => (i.Name != null && i.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                                  || i.Url.Contains(filter, StringComparison.OrdinalIgnoreCase));
        }

        // Missing dates sort as DateTime.MinValue, so they come last under newest-first and first
        // under oldest-first. A missing size counts as 0, and name sorting falls back to the URL.
        // Any other value keeps the filtered order.
        items = _sortOrder switch
        {
            ImageLibrarySortOrder.NameAsc => items.OrderBy(i => i.Name ?? i.Url, StringComparer.OrdinalIgnoreCase),
            ImageLibrarySortOrder.NameDesc => items.OrderByDescending(i => i.Name ?? i.Url, StringComparer.OrdinalIgnoreCase),
            ImageLibrarySortOrder.DateNewest => items.OrderByDescending(i => i.DateAdded ?? DateTime.MinValue),
            ImageLibrarySortOrder.DateOldest => items.OrderBy(i => i.DateAdded ?? DateTime.MinValue),
            ImageLibrarySortOrder.SizeSmallest => items.OrderBy(i => i.FileSizeBytes ?? 0),
            ImageLibrarySortOrder.SizeLargest => items.OrderByDescending(i => i.FileSizeBytes ?? 0),
            _ => items
        };

        var result = items.ToList();
        _filteredCount = result.Count;
        // Division happens as double before rounding up. For example, 101 items at 50 per page
        // gives 2.02, which rounds up to 3 pages, and 0 items still yields 1 page.
        _totalPages = Math.Max(1, (int)Math.Ceiling((double)_filteredCount / _pageSize));
        // Pulls the current page back into range when a narrower filter or a larger page size
        // leaves fewer pages.
        if (_currentPage > _totalPages) _currentPage = _totalPages;
        return result;
    }

    private List<ImageLibraryItem> GetPagedItems()
    {
        var filtered = GetFilteredAndSortedItems();
        // Page numbers are 1-based. Page 3 at size 50 skips 100 items and takes at most the next
        // 50.
        return filtered.Skip((_currentPage - 1) * _pageSize).Take(_pageSize).ToList();
    }

    private void HandleItemClick(ImageLibraryItem item)
    {
        // Single mode replaces the selection, while multi mode toggles the clicked id. In either
        // case focus moves to the clicked item, even when the click deselects it, and 1:1 preview
        // turns off.
        if (SelectionMode == ImageLibrarySelectionMode.Single)
        {
            _selectedIds.Clear();
            _selectedIds.Add(item.Id);
        }
        else
        {
            if (_selectedIds.Contains(item.Id))
                _selectedIds.Remove(item.Id);
            else
                _selectedIds.Add(item.Id);
        }
        _focusedItem = item;
        _preview1to1 = false;
    }

    private async Task HandleItemDoubleClick(ImageLibraryItem item)
    {
        // A double-click always reduces the selection to this one item, whatever the selection
        // mode, and fires the callback only if a handler is bound.
        _selectedIds.Clear();
        _selectedIds.Add(item.Id);
        _focusedItem = item;
        if (OnImageChosen.HasDelegate)
        {
            await OnImageChosen.InvokeAsync(new ImageLibrarySelection
            {
                SelectedItems = new List<ImageLibraryItem> { item }
            });
        }
    }

    private async Task HandleConfirm()
    {
        // Results follow Items order, and ids whose items are no longer in Items are dropped. If
        // nothing remains, the handler returns without invoking the callback.
        var selected = Items?.Where(i => _selectedIds.Contains(i.Id)).ToList() ?? new List<ImageLibraryItem>();
        if (selected.Count == 0) return;

        await OnImageChosen.InvokeAsync(new ImageLibrarySelection { SelectedItems = selected });
    }

    private async Task DownloadSingle()
    {
        // Runs only with exactly one selected id; multiple selections go through DownloadZip.
        if (_jsModule is null || _selectedIds.Count != 1) return;
        var item = Items?.FirstOrDefault(i => _selectedIds.Contains(i.Id));
        if (item is null) return;
        // Without a name, the file is named from the id in "N" format (32 hex digits, no hyphens).
        // Any dot in the name counts as an extension already being present.
        var fileName = item.Name ?? $"image_{item.Id:N}";
        if (!fileName.Contains('.'))
        {
            // The extension is the MIME subtype, so "image/jpeg" gives "jpeg". A missing MIME type
            // gives "png".
            var ext = (item.MimeType ?? "image/png").Split('/').LastOrDefault() ?? "png";
            fileName += $".{ext}";
        }
        await _jsModule.InvokeVoidAsync("downloadImage", item.Url, fileName);
    }

    private async Task DownloadZip()
    {
        // Needs at least two selected ids. Unnamed entries are numbered 1-based by their position
        // among the selected items in Items order, so the second unnamed-capable slot becomes
        // "image_2.png" when no MIME type is set.
        if (_jsModule is null || _selectedIds.Count < 2) return;
        var entries = (Items ?? new List<ImageLibraryItem>()).Where(i => _selectedIds.Contains(i.Id))
            .Select((item, i) =>
            {
                var fileName = item.Name ?? $"image_{i + 1}";
                if (!fileName.Contains('.'))
                {
                    var ext = (item.MimeType ?? "image/png").Split('/').LastOrDefault() ?? "png";
                    fileName += $".{ext}";
                }
                return new { Url = item.Url, FileName = fileName };
            })
            .ToArray();
        // Entries go to JS as anonymous objects with Url and FileName members, together with the
        // fixed archive name.
        await _jsModule.InvokeVoidAsync("downloadAsZip", entries, "images.zip");
    }

    /// <summary>
    /// Uses 1024-based units with one decimal place, formatted in the current culture. For example,
    /// 1536 gives "1.5 KB" and 1048576 gives "1.0 MB".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }

    #endregion
}
