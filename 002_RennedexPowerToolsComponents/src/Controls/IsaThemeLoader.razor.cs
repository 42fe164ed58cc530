using System.Net.Http.Json;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Theming;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Controls;

/// <summary>
/// Loads an Rennedex theme file and applies it to the page at runtime.
/// Loading can be triggered from a URL, byte array, or base64 string.
/// Optionally renders an RennedexDropdown populated from a theme list.
///
/// Usage (single theme):
///   &lt;IsaThemeLoader Url="_content/MyApp/themes/ocean-blue.theme.json" /&gt;
///   &lt;IsaThemeLoader Data="@themeBytes" /&gt;
///   &lt;IsaThemeLoader Base64Data="@base64String" /&gt;
///
/// Usage (dropdown with multiple themes):
///   &lt;IsaThemeLoader
///       Themes="@_availableThemes"
///       @bind-SelectedTheme="_currentTheme"
///       OnThemeChanged="HandleThemeChanged" /&gt;
/// </summary>
public class IsaThemeLoader : ComponentBase, IAsyncDisposable
{
    // ─── Injected ─────────────────────────────────────────────────────────────

    [Inject] private HttpClient Http { get; set; } = default!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    // ─── Single-theme parameters ───────────────────────────────────────────────

    /// <summary>URL to fetch the theme file from (e.g. "_content/App/themes/ocean-blue.theme.json").</summary>
    [Parameter] public string? Url { get; set; }

    /// <summary>Raw theme file bytes.</summary>
    [Parameter] public byte[]? Data { get; set; }

    /// <summary>Base64-encoded theme file content.</summary>
    [Parameter] public string? Base64Data { get; set; }

    /// <summary>
    /// Optional format hint passed to the theme parser.
    /// </summary>
    [Parameter] public IsaThemeFormat? Format { get; set; }

    // ─── Dropdown parameters ───────────────────────────────────────────────────

    /// <summary>
    /// A dictionary mapping theme URLs to their display names.
    /// When provided, an RennedexDropdown is automatically rendered.
    /// Selecting an item from the dropdown loads that theme via its URL.
    /// An empty display name falls back to the file name of the URL.
    /// </summary>
    [Parameter] public Dictionary<string, string>? Themes { get; set; }

    /// <summary>
    /// The URL of the theme currently selected in the built-in dropdown.
    /// Two-way bindable via @bind-SelectedTheme.
    /// </summary>
    [Parameter] public string SelectedTheme { get; set; } = "";

    /// <summary>
    /// Callback invoked when the selected theme URL changes via the dropdown.
    /// Use @bind-SelectedTheme for standard two-way binding.
    /// </summary>
    [Parameter] public EventCallback<string> SelectedThemeChanged { get; set; }

    // ─── Shared parameters ─────────────────────────────────────────────────────

    /// <summary>Invoked after a theme has been successfully loaded and applied.</summary>
    [Parameter] public EventCallback<IsaThemeConfig> OnThemeLoaded { get; set; }

    /// <summary>Invoked after a theme has been loaded, with its source (empty when none).</summary>
    [Parameter] public EventCallback<string> OnThemeChanged { get; set; }

    /// <summary>Invoked when theme loading fails.</summary>
    [Parameter] public EventCallback<string> OnError { get; set; }

    /// <summary>
    /// Optional Google Fonts URL to load alongside the theme.
    /// When left empty, the loader auto-injects the font specified in the theme's
    /// Typography.FontFamily if it isn't a system font. Providing this URL explicitly
    /// overrides auto-detection (e.g. for multiple weights or subsets).
    /// </summary>
    [Parameter] public string? GoogleFontsUrl { get; set; }


    /// <summary>Whether the built-in dropdown has a search/filter field.</summary>
    [Parameter] public bool Filterable { get; set; }

    /// <summary>Whether the built-in dropdown is disabled. Default false.</summary>
    [Parameter] public bool Disabled { get; set; } = false;

    // ─── Dropdown appearance parameters (passed to the inner RennedexDropdown) ─

    /// <summary>Placeholder text shown in the dropdown when nothing is selected.</summary>
    [Parameter] public string Placeholder { get; set; } = "Select a theme...";

    /// <summary>Additional CSS class(es) applied to the dropdown's root element.</summary>
    [Parameter] public string CssClass { get; set; } = "";

    /// <summary>Whether the inner RennedexDropdown is interactive. Default true.</summary>
    [Parameter] public bool Enabled { get; set; } = true;

    /// <summary>
    /// If true (default), the loader fetches and applies the supplied theme
    /// automatically on first render and whenever the source changes.
    /// </summary>
    [Parameter] public bool AutoLoad { get; set; } = true;

    /// <summary>
    /// Optional default ComponentBase style to apply.
    /// If the theme doesn't specify a ComponentBaseStyle, this will be used.
    /// </summary>
    [Parameter] public IsaComponentBaseStyle? ComponentBaseStyle { get; set; }



    // ─── State ────────────────────────────────────────────────────────────────

    private readonly string _instanceId = Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Imported once on first use and reused for every later load, clear and dispose.
    /// </summary>
    private IJSObjectReference? _jsModule;
    private IsaThemeConfig? _currentConfig;
    private bool _isLoading;
    /// <summary>
    /// JS interop is only available after the first render, so parameter-driven loads wait for this
    /// flag and the first load happens in OnAfterRenderAsync.
    /// </summary>
    private bool _firstRenderDone;

    // Dropdown state
    private List<string> _themeDisplayNames = [];
    /// <summary>
    /// Duplicate display names are not rejected. The list shows every one, but the later URL
    /// overwrites the earlier here, so both entries load the same theme.
    /// </summary>
    private Dictionary<string, string> _displayNameToKey = [];
    private string _selectedDisplayName = "";

    /// <summary>
    /// An empty Themes dictionary counts as no dropdown and switches the loader to the
    /// Url/Data/Base64Data path.
    /// </summary>
    private bool _hasDropdown => Themes != null && Themes.Count > 0;

    // ─── Rendering ────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without a dropdown the component renders no markup; its effect is only the CSS and font
        // link it injects through JS.
        if (!_hasDropdown)
        {
            return;
        }

        builder.OpenComponent<RennedexDropdown>(0);
        builder.AddComponentParameter(1, "Items", _themeDisplayNames);
        builder.AddComponentParameter(2, "Value", _selectedDisplayName);
        builder.AddComponentParameter(3, "OnSelectionChanged",
            EventCallback.Factory.Create<string>(this, OnDropdownSelectionChanged));
        builder.AddComponentParameter(4, "Placeholder", Placeholder);
        builder.AddComponentParameter(5, "Filterable", Filterable);
        // Keeps the picker disabled while a URL fetch runs, which avoids overlapping selections.
        builder.AddComponentParameter(6, "Disabled", Disabled || _isLoading);
        builder.AddComponentParameter(7, "CssClass", CssClass);
        builder.AddComponentParameter(8, "Enabled", Enabled);
        builder.CloseComponent();
    }

    // ─── Lifecycle ────────────────────────────────────────────────────────────

    protected override async Task OnParametersSetAsync()
    {
        // Rebuilt on every parameter set so changes to Themes or SelectedTheme show up in the
        // picker.
        if (_hasDropdown)
        {
            BuildDropdownLists();
        }

        // Before the first render, OnAfterRenderAsync handles the initial load.
        if (!AutoLoad || !_firstRenderDone)
        {
            return;
        }

        // In dropdown mode, parameter changes never load a theme, including a changed
        // SelectedTheme. Only a user selection does.
        if (!_hasDropdown)
        {
            // If the Url, Data, or Base64Data properties have changed, load the new theme.
            if (Url != _prevUrl && !string.IsNullOrEmpty(Url))
            {
                // Only one source loads per pass, in the order Url, then Data, then Base64Data.
                // Data is compared by reference, so editing the same array in place does not
                // trigger a reload.
                _prevUrl = Url;
                await LoadThemeFromUrlAsync(Url);
            }
            else if (Data != _prevData && Data != null)
            {
                _prevData = Data;
                await LoadThemeFromBytesAsync(Data);
            }
            else if (Base64Data != _prevBase64Data && !string.IsNullOrEmpty(Base64Data))
            {
                _prevBase64Data = Base64Data;
                // Malformed base64 throws FormatException here, outside the OnError handling
                // inside the load methods.
                var bytes = Convert.FromBase64String(Base64Data);
                await LoadThemeFromBytesAsync(bytes);
            }
        }
    }

    // Keep track of what we've previously loaded to detect changes
    private string? _prevUrl;
    private byte[]? _prevData;
    private string? _prevBase64Data;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _firstRenderDone = true;
            if (AutoLoad && !_hasDropdown)
            {
                if (!string.IsNullOrEmpty(Url))
                {
                    _prevUrl = Url;
                    await LoadThemeFromUrlAsync(Url);
                    // OnAfterRenderAsync does not re-render by itself. This refreshes the
                    // dropdown's Disabled state and anything bound to the loaded theme.
                    StateHasChanged();
                }
                else if (Data != null)
                {
                    _prevData = Data;
                    await LoadThemeFromBytesAsync(Data);
                    StateHasChanged();
                }
                else if (!string.IsNullOrEmpty(Base64Data))
                {
                    _prevBase64Data = Base64Data;
                    var bytes = Convert.FromBase64String(Base64Data);
                    await LoadThemeFromBytesAsync(bytes);
                    StateHasChanged();
                }
            }
            else if (AutoLoad && _hasDropdown && !string.IsNullOrEmpty(SelectedTheme))
            {
                // For dropdown, SelectedTheme is the URL. Let's load it.
                await LoadThemeFromUrlAsync(SelectedTheme);
                StateHasChanged();
            }
        }
    }

    // ─── Dropdown handling ────────────────────────────────────────────────────

    private void BuildDropdownLists()
    {
        _themeDisplayNames.Clear();
        _displayNameToKey.Clear();

        // Falls back to the URL's file name when no display name is given, e.g.
        // "_content/App/themes/ocean-blue.theme.json" gives "ocean-blue.theme".
        foreach ((string url, string variable) in Themes!)
        {
            var displayName = !string.IsNullOrWhiteSpace(variable)
                ? variable
                : ExtractFilename(url);

            _themeDisplayNames.Add(displayName);
            _displayNameToKey[displayName] = url;
        }

        // Set selected display name from SelectedTheme URL
        if (!string.IsNullOrEmpty(SelectedTheme))
        {
            // If SelectedTheme is empty or not in Themes, the previous display name stays
            // selected.
            if (Themes.TryGetValue(SelectedTheme, out var variable))
            {
                _selectedDisplayName = !string.IsNullOrWhiteSpace(variable)
                    ? variable
                    : ExtractFilename(SelectedTheme);
            }
        }
    }

    private async Task OnDropdownSelectionChanged(string displayName)
    {
        // Text that matches no known display name, such as partial filter input, is ignored.
        if (!_displayNameToKey.TryGetValue(displayName, out var themeKey))
        {
            return;
        }

        _selectedDisplayName = displayName;
        SelectedTheme = themeKey;
        // The parent is notified before the fetch, so the binding updates even if loading then
        // fails.
        await SelectedThemeChanged.InvokeAsync(themeKey);

        await LoadThemeFromUrlAsync(themeKey);
    }


    // ─── Core loading ─────────────────────────────────────────────────────────

    private async Task LoadThemeFromUrlAsync(string url)
    {
        _isLoading = true;
        try
        {
            var response = await Http.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                // An HTTP failure status is reported through OnError and leaves the current theme
                // applied.
                await OnError.InvokeAsync($"Failed to fetch theme from {url}: {response.StatusCode}");
                return;
            }

            var bytes = await response.Content.ReadAsByteArrayAsync();
            // The URL goes along as the parser's source hint and as the OnThemeChanged argument.
            await LoadThemeFromBytesAsync(bytes, url);
        }
        catch (Exception ex)
        {
            await OnError.InvokeAsync($"Error loading theme: {ex.Message}");
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Sources other than URLs pass no hint, so OnThemeChanged receives "".
    /// </summary>
    private async Task LoadThemeFromBytesAsync(byte[] data, string? sourceHint = null)
    {
        try
        {
            var config = ParseThemeData(data, sourceHint);
            if (config == null)
            {
                // A null parse result ends the load quietly, with no OnError, OnThemeLoaded or
                // OnThemeChanged.
                return;
            }

            await ApplyThemeAsync(config);
            await OnThemeLoaded.InvokeAsync(config);
            await OnThemeChanged.InvokeAsync(sourceHint ?? "");
        }
        catch (Exception ex)
        {
            await OnError.InvokeAsync($"Error parsing theme: {ex.Message}");
        }
    }

    private IsaThemeConfig? ParseThemeData(byte[] data, string? sourceHint)
    {
        return IsaThemeParser.Parse(data, sourceHint, Format);
    }

    private async Task ApplyThemeAsync(IsaThemeConfig config)
    {
        // Apply ComponentBaseStyle if specified and theme doesn't have one
        if (ComponentBaseStyle.HasValue && config.ComponentBaseStyle == IsaComponentBaseStyle.Default)
        {
            // Only override if the ComponentBaseStyle parameter is set
            if (ComponentBaseStyle.Value != IsaComponentBaseStyle.Default)
            {
                config.ComponentBaseStyle = ComponentBaseStyle.Value;
                config.Metrics = IsaComponentBaseStylePresets.GetMetrics(ComponentBaseStyle.Value);
                config.Typography = IsaComponentBaseStylePresets.GetTypography(ComponentBaseStyle.Value);
            }
        }

        // Set before the JS calls, so CurrentConfig reflects this theme even if injection then
        // throws.
        _currentConfig = config;

        // All tokens are emitted at :root scope
        var css = IsaThemeCssGenerator.GenerateCss(config, ":root", false);

        // The inject and remove calls below all pass _instanceId, so each loader addresses only
        // the CSS and font link it injected itself.
        var js = await GetJsModule();

        // Inject theme CSS
        await js.InvokeVoidAsync("injectThemeCss", _instanceId, css);

        // Inject Google Font link if applicable
        await ApplyFontAsync(config, js);
    }

    private async Task ApplyFontAsync(IsaThemeConfig config, IJSObjectReference js)
    {
        var fontFamily = config.Typography.FontFamily;

        // Priority: explicit GoogleFontsUrl parameter > auto-detect from FontFamily
        if (!string.IsNullOrEmpty(GoogleFontsUrl))
        {
            // An explicit URL wins even when the theme's font is a system font or "inherit".
            await js.InvokeVoidAsync("injectFontLink", _instanceId, GoogleFontsUrl);
            return;
        }

        // Auto-detect: if FontFamily looks like a webfont (not a system font), inject Google Fonts
        // Take the first font family from the list (before the first comma)
        var primaryFont = string.IsNullOrEmpty(fontFamily) ? "" : fontFamily.Split(',')[0].Trim().Trim('"').Trim('\'');
        if (!string.IsNullOrEmpty(primaryFont) &&
            !primaryFont.Equals("inherit", StringComparison.OrdinalIgnoreCase) &&
            !IsSystemFont(primaryFont))
        {
            var autoUrl = $"{RennedexWebFonts.BaseUrl}css2?family={Uri.EscapeDataString(primaryFont)}:wght@300;400;500;600;700&display=swap";
            await js.InvokeVoidAsync("injectFontLink", _instanceId, autoUrl);
            return;
        }

        // Removes the previous theme's web font link so it does not persist under a system-font
        // theme.
        await js.InvokeVoidAsync("removeFontLink", _instanceId);
    }

    private static bool IsSystemFont(string fontFamily)
    {
        // Generic "serif" must match exactly, so names such as "Noto Serif" still count as web
        // fonts.
        var lower = fontFamily.ToLowerInvariant();
        return lower.Contains("system-ui") || lower.Contains("sans-serif") ||
               lower.Contains("apple-system") || lower.Contains("blinkmacsystemfont") ||
               lower == "serif" || lower == "ui-serif" || lower.Contains("monospace") ||
               lower.Contains("cursive") || lower.Contains("fantasy") ||
               lower.Contains("segoe ui") || lower.Contains("arial") ||
               lower.Contains("helvetica") || lower.Contains("times new roman") ||
               lower.Contains("courier") || lower.Contains("verdana") ||
               lower.Contains("georgia") || lower.Contains("tahoma");
    }

    /// <summary>
    /// For absolute URLs the name comes from the path, so a query string does not end up in it.
    /// Only the last extension is removed: "ocean-blue.theme.json" becomes "ocean-blue.theme".
    /// </summary>
    private static string ExtractFilename(string pathOrUrl)
    {
        try
        {
            if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var uri))
            {
                var name = Path.GetFileNameWithoutExtension(uri.LocalPath);
                if (!string.IsNullOrEmpty(name))
                {
                    return name;
                }
            }
        }
        catch
        {
            // Fall back to treating the value as a plain path
        }

        return Path.GetFileNameWithoutExtension(pathOrUrl);
    }

    private async Task<IJSObjectReference> GetJsModule() =>
        _jsModule ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
            "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexThemeLoader.js");

    // ─── Public API ───────────────────────────────────────────────────────────

    /// <summary>Programmatically load a theme from a URL.</summary>
    public async Task LoadFromUrlAsync(string url)
    {
        await LoadThemeFromUrlAsync(url);
        StateHasChanged();
    }

    /// <summary>Programmatically load a theme from raw bytes.</summary>
    public async Task LoadFromBytesAsync(byte[] data, string? filenameHint = null)
    {
        await LoadThemeFromBytesAsync(data, filenameHint);
        StateHasChanged();
    }

    /// <summary>Programmatically load a theme from a Base64-encoded string.</summary>
    public async Task LoadFromBase64Async(string base64, string? filenameHint = null)
    {
        // Malformed input throws to the caller before any OnError path.
        var bytes = Convert.FromBase64String(base64);
        await LoadThemeFromBytesAsync(bytes, filenameHint);
        StateHasChanged();
    }

    /// <summary>Apply a pre-parsed theme config directly.</summary>
    public async Task ApplyConfigAsync(IsaThemeConfig config)
    {
        await ApplyThemeAsync(config);
        // Exceptions from ApplyThemeAsync reach the caller here, and OnThemeChanged is not raised.
        await OnThemeLoaded.InvokeAsync(config);
        StateHasChanged();
    }

    /// <summary>Remove the currently injected theme CSS.</summary>
    public async Task ClearThemeAsync()
    {
        // Imports the module if nothing was loaded yet, so clearing always reaches JS.
        var js = await GetJsModule();
        await js.InvokeVoidAsync("removeThemeCss", _instanceId);
        await js.InvokeVoidAsync("removeFontLink", _instanceId);
        _currentConfig = null;
    }

    /// <summary>The currently applied theme configuration, or null if nothing has been loaded.</summary>
    public IsaThemeConfig? CurrentConfig => _currentConfig;

    /// <summary>True while a theme is being fetched and parsed.</summary>
    public bool IsLoading => _isLoading;

    // ─── Dispose ──────────────────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        // No module means nothing was ever injected or cleared, so there is nothing to remove.
        if (_jsModule != null)
        {
            try
            {
                await _jsModule.InvokeVoidAsync("removeThemeCss", _instanceId);
                await _jsModule.InvokeVoidAsync("removeFontLink", _instanceId);
                await _jsModule.DisposeAsync();
            }
            catch
            {
                // Expected during Circuit Disposal
            }
        }
    }
}
