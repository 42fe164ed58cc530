using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Hosting;
using Microsoft.JSInterop;
using Rennedex.Licensing;
using Rennedex.PowerTools.Ai.Abstractions;
using Rennedex.PowerTools.Components.Theming;
using Rennedex.PowerTools.Components.Controls;

namespace Rennedex.PowerTools.Components.Common;

/// <summary>
/// Base class for Rennedex Root Components.
/// Pure business logic - no CSS, no JavaScript, no visual concerns.
/// </summary>
public abstract class RennedexRootComponentBase : ComponentBase, IAsyncDisposable
{
    [Inject] protected IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] protected LicenseState LicenseState { get; set; } = default!;
    [Inject] protected NavigationManager NavigationManager { get; set; } = default!;
    [Inject] protected IServiceProvider ServiceProvider { get; set; } = default!;
    [Inject] protected RennedexCultureState CultureState { get; set; } = default!;
    
    /// <summary>
    /// Content to be rendered within the root component
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Whether to enable error handling for the root component
    /// </summary>
    [Parameter] public bool EnableErrorHandling { get; set; } = false;

    /// <summary>
    /// Whether this is a development environment (if not set, will auto-detect)
    /// </summary>
    [Parameter] public bool? IsDevelopment { get; set; }

    /// <summary>
    /// Callback when an error occurs
    /// </summary>
    [Parameter] public EventCallback<RennedexErrorEventArgs> OnError { get; set; }

    /// <summary>
    /// Culture code supplied by the host page (e.g. "tr-TR").
    /// When set and valid it takes priority over localStorage and browser detection.
    /// </summary>
    [Parameter] public string? CultureCode { get; set; }

    /// <summary>
    /// Optional runtime AI vendor key overrides.
    /// </summary>
    [Parameter] public Rennedex.PowerTools.Ai.Abstractions.RennedexAiVendorKeys? AiVendorKeys { get; set; }

    /// <summary>
    /// Error state manager for this component
    /// </summary>
    public RennedexErrorState ErrorState { get; private set; } = default!;

    /// <summary>
    /// Current error display mode
    /// </summary>
    public RennedexErrorDisplayMode ErrorDisplayMode { get; private set; } = RennedexErrorDisplayMode.Production;

    /// <summary>
    /// Whether the current license is valid.
    /// </summary>
    public bool IsLicensed => LicenseState?.IsValid ?? false;

    /// <summary>
    /// Current preferred render mode (wasm or server)
    /// </summary>
    public string PreferredRenderMode { get; private set; } = "server";

    private bool _isInitialized = false;
    private string? _prevCultureCode;
    private Microsoft.JSInterop.DotNetObjectReference<RennedexRootComponentBase>? _dotNetRef;
    private Microsoft.JSInterop.IJSObjectReference? _cultureModule;

    /// <summary>
    /// When true, SetCurrentCulture and OnBrowserCultureChanged do nothing:
    /// the culture is not updated, not written to localStorage and not broadcast.
    /// </summary>
    public bool IsCultureLocked => CultureState.IsCultureLocked;

    /// <summary>
    /// Fired when SetSelectedDemoTheme is called.
    /// </summary>
    public event Action? DemoThemeChanged;

    /// <summary>
    /// Fires when the culture changes.
    /// Subscribe in OnInitialized and dispose in DisposeAsync.
    /// </summary>
    public event Action? CultureChanged
    {
        // Handlers are attached to the shared CultureState, not to this component, so they stay
        // attached until removed.
        add => CultureState.CultureChanged += value;
        remove => CultureState.CultureChanged -= value;
    }

    /// <summary>
    /// Generates component-level CSS variable overrides from current style settings.
    /// </summary>
    public string ComponentBaseStyleCss =>
        IsaComponentBaseStylePresets.GenerateCssVariables(ComponentBaseStyle);

    /// <summary>
    /// Current selected demo theme (Light, Dark, or Nord)
    /// </summary>
    public string SelectedDemoTheme { get; private set; } = "Light";

    /// <summary>
    /// Current component base style preset
    /// </summary>
    public IsaComponentBaseStyle ComponentBaseStyle { get; private set; } = IsaComponentBaseStyle.Default;

    // ---------- Per-application culture punch-outs ----------
    // These values live on CultureState, the one shared registry. This base class
    // exposes them as properties because derived Root components already inherit
    // from RennedexRootComponentBase, so [Inject] RennedexCultureState isn't needed
    // at each call site.

    /// <summary>
    /// Current effective culture code (e.g., "en-US", "tr-TR")
    /// </summary>
    public string CurrentCulture => CultureState.CurrentCulture;

    /// <summary>
    /// Per-application decimal separator override.
    /// </summary>
    public string DecimalSeparatorOverride
    {
        // The setter changes the shared CultureState, so every consumer of that state sees the new
        // separator.
        get => CultureState.DecimalSeparatorOverride;
        set => CultureState.DecimalSeparatorOverride = value;
    }

    public string ThousandsSeparatorOverride
    {
        get => CultureState.ThousandsSeparatorOverride;
        set => CultureState.ThousandsSeparatorOverride = value;
    }

    /// <summary>
    /// Called when the component initializes.
    /// </summary>
    protected override void OnInitialized()
    {
        if (EnableErrorHandling)
        {
            ErrorState = new RennedexErrorState(NavigationManager);
            ResolveErrorDisplayMode();
        }
    }

    /// <summary>
    /// Called when component parameters are set/updated.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Covers EnableErrorHandling switching to true after initialization. While it is false,
        // ErrorState stays null, so readers must check it.
        if (EnableErrorHandling && ErrorState == null)
            ErrorState = new RennedexErrorState(NavigationManager);

        // Runs on every parameter update whether or not error handling is on, so a changed
        // IsDevelopment takes effect immediately.
        ResolveErrorDisplayMode();

        // Pushed only when the parameter value changes, not on every parent re-render. Unlike
        // LoadCurrentCulture, the code is not checked with IsSupported here.
        if (CultureCode != _prevCultureCode)
        {
            _prevCultureCode = CultureCode;
            CultureState.SetCultureCodeOverride(CultureCode);
        }
    }

    private void ResolveErrorDisplayMode()
    {
        if (IsDevelopment.HasValue)
        {
            ErrorDisplayMode = IsDevelopment.Value
                ? RennedexErrorDisplayMode.Development
                : RennedexErrorDisplayMode.Production;
            return;
        }

        // Auto-detect from ASP.NET Core environment — works in both Server and WASM render modes
        try
        {
            // An unregistered IHostEnvironment gives null and a throwing resolution is caught.
            // Both end in Production.
            if (ServiceProvider.GetService(typeof(IHostEnvironment)) is IHostEnvironment env)
            {
                ErrorDisplayMode = env.IsDevelopment()
                    ? RennedexErrorDisplayMode.Development
                    : RennedexErrorDisplayMode.Production;
                return;
            }
        }
        catch { }

        ErrorDisplayMode = RennedexErrorDisplayMode.Production;
    }

    /// <summary>
    /// Called after component has rendered.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // JS interop is not available during prerendering. The first interactive render is the
        // earliest point where localStorage can be read.
        if (firstRender)
        {
            await InitApp();
        }
    }
    
    /// <summary>
    /// Runs all initialization steps once. Called from OnAfterRenderAsync.
    /// </summary>
    private async Task InitApp()
    {
        // The flag is set before the first await, so a second call made while initialization is
        // still awaiting returns at once. Setup runs at most once per instance.
        if (_isInitialized)
            return;
        _isInitialized = true;

        // Order matters: culture is resolved before the cross-tab subscription is made, so only
        // later changes from other tabs reach OnBrowserCultureChanged.
        await ValidateLicense();
        await LoadPreferredRenderMode();
        await LoadCurrentCulture();
        await LoadSelectedDemoTheme();
        await LoadComponentBaseStyle();
        await SubscribeToCultureChanges();
    }

    /// <summary>
    /// Subscribes to cross-tab culture changes broadcast by rennedexCulture.js.
    /// When the user changes culture in any tab, all other tabs respond immediately.
    /// </summary>
    private async Task SubscribeToCultureChanges()
    {
        try
        {
            var module = await JSRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCulture.js");
            _cultureModule = module;
            _dotNetRef = DotNetObjectReference.Create(this);
            // The reference is created only after the import succeeded. If this fails, _dotNetRef
            // may exist without a module, and DisposeAsync still releases it.
            await _cultureModule.InvokeVoidAsync("subscribe", _dotNetRef);
        }
        catch
        {
            // Cross-tab sync not available (WASM render mode or JS unavailable) — silently skip
        }
    }

    /// <summary>
    /// Called by rennedexCulture.js when another tab changes the culture.
    /// Updates this component's culture without writing back to localStorage.
    /// No-op when culture is locked.
    /// </summary>
    [JSInvokable]
    public async Task OnBrowserCultureChanged()
    {
        if (IsCultureLocked)
            return;

        try
        {
            // The new value comes from localStorage, not from the JS call. It is applied but not
            // written back or re-broadcast, so tabs do not echo each other.
            var culture = await JSRuntime.InvokeAsync<string?>("localStorage.getItem", "rennedex_current_culture");
            // Empty, unsupported or unchanged values are ignored and cause no re-render.
            if (!string.IsNullOrEmpty(culture) && RennedexCulture.IsSupported(culture) && culture != CurrentCulture)
            {
                CultureState.SetCurrentCulture(culture);
                StateHasChanged();
            }
        }
        catch { }
    }

    /// <summary>
    /// Checks the license state and writes an error to the browser console
    /// when it is missing or invalid.
    /// </summary>
    private async Task ValidateLicense()
    {
        // This only logs to the console; rendering and IsLicensed are not changed here. The
        // fallback text covers a missing state or a null ErrorMessage.
        if (LicenseState == null || !LicenseState.IsValid)
        {
            var message = LicenseState?.ErrorMessage ?? "Rennedex.PowerTools.Blazor license not configured. Call builder.Services.AddBlazorPowerTools() in Program.cs.";
            try
            {
                await JSRuntime.InvokeVoidAsync("console.error", $"[Rennedex.PowerTools.Blazor] {message}");
            }
            catch { }
        }
    }

    /// <summary>
    /// Sets the preferred render mode (wasm or server) and persists it
    /// </summary>
    /// <param name="mode">The preferred render mode: "wasm" or "server"</param>
    public async Task SetPreferredRenderMode(string mode)
    {
        // The mode is stored unvalidated. GetRoutePrefix turns anything other than "wasm" into
        // "srv_", and the next LoadPreferredRenderMode replaces such a value with "server".
        PreferredRenderMode = mode;
        try
        {
            await JSRuntime.InvokeVoidAsync("localStorage.setItem", "rennedex_preferred_render_mode", mode);
        }
        catch { }
        StateHasChanged();
    }

    /// <summary>
    /// Loads the preferred render mode from localStorage (defaults to "server" if not set)
    /// </summary>
    private async Task LoadPreferredRenderMode()
    {
        try
        {
            var mode = await JSRuntime.InvokeAsync<string?>("localStorage.getItem", "rennedex_preferred_render_mode");
            if (!string.IsNullOrEmpty(mode) && (mode == "server" || mode == "wasm"))
            {
                PreferredRenderMode = mode;
            }
            else
            {
                // Default to "server" and persist it immediately.
                PreferredRenderMode = "server";
                // A missing or unrecognised stored value is overwritten, so later loads find
                // "server".
                await JSRuntime.InvokeVoidAsync("localStorage.setItem", "rennedex_preferred_render_mode", "server");
            }
            StateHasChanged();
        }
        catch { }
    }

    /// <summary>
    /// Gets the appropriate route prefix based on the preferred render mode.
    /// Returns "wasm_" for WASM mode or "srv_" for Server mode.
    /// </summary>
    public string GetRoutePrefix()
    {
        // "wasm" gives "wasm_". "server", and any other value, gives "srv_".
        return PreferredRenderMode == "wasm" ? "wasm_" : "srv_";
    }

    /// <summary>
    /// Sets the current culture code and persists it to localStorage
    /// </summary>
    /// <param name="culture">The culture code (e.g., "en-US" or "tr-TR")</param>
    public async Task SetCurrentCulture(string culture)
    {
        if (IsCultureLocked)
            return;

        // Memory, localStorage, broadcast: the write must come before the broadcast because other
        // tabs read the new value from localStorage in OnBrowserCultureChanged. If the write
        // fails, this tab still switches culture.
        CultureState.SetCurrentCulture(culture);
        try
        {
            await JSRuntime.InvokeVoidAsync("localStorage.setItem", "rennedex_current_culture", culture);
        }
        catch { }

        // Broadcast to all other open tabs
        try
        {
            // When the module import failed during setup, _cultureModule stays null and other tabs
            // are simply not told.
            if (_cultureModule != null)
                await _cultureModule.InvokeVoidAsync("broadcast");
        }
        catch { }

        StateHasChanged();
    }

    /// <summary>
    /// Gets the CultureInfo for currently selected culture
    /// </summary>
    public System.Globalization.CultureInfo GetCultureInfo()
    {
        return CultureState.GetCultureInfo();
    }

    /// <summary>
    /// Resolves the current culture code using the following priority order:
    /// 1. CultureCode parameter
    /// 2. rennedex_culture_sync cookie
    /// 3. localStorage rennedex_current_culture (previously selected in this browser)
    /// 4. Browser language detection (navigator.language)
    /// 5. Default fallback: en-US
    /// </summary>
    private async Task LoadCurrentCulture()
    {
        // 1. Parameter is highest priority
        if (!string.IsNullOrEmpty(CultureCode) && RennedexCulture.IsSupported(CultureCode))
        {
            // This path makes no JS calls and leaves localStorage untouched, so the stored choice
            // is still there if the parameter is later removed.
            CultureState.SetCultureCodeOverride(CultureCode);
            StateHasChanged();
            return;
        }

        try
        {
            // 2. Sync cookie
            var cookieCulture = await JSRuntime.InvokeAsync<string?>("eval",
                "(function(){var m=document.cookie.match(/(?:^|;\\s*)rennedex_culture_sync=([^;]*)/);return m?decodeURIComponent(m[1]):null})()");
            // The cookie outranks localStorage. It is copied into localStorage and then expired,
            // so it applies once and later loads fall through to step 3.
            if (!string.IsNullOrEmpty(cookieCulture) && RennedexCulture.IsSupported(cookieCulture))
            {
                CultureState.SetCurrentCulture(cookieCulture);
                await JSRuntime.InvokeVoidAsync("localStorage.setItem", "rennedex_current_culture", cookieCulture);
                // One-shot bridge: remove the cookie immediately
                await JSRuntime.InvokeVoidAsync("eval", "document.cookie='rennedex_culture_sync=;path=/;max-age=0'");
                StateHasChanged();
                return;
            }

            // 3. localStorage — previously selected in browser
            var localStorageCulture = await JSRuntime.InvokeAsync<string?>("localStorage.getItem", "rennedex_current_culture");
            if (!string.IsNullOrEmpty(localStorageCulture) && RennedexCulture.IsSupported(localStorageCulture))
            {
                CultureState.SetCurrentCulture(localStorageCulture);
                StateHasChanged();
                return;
            }

            // 4. Browser language detection
            var navigatorLanguage = await JSRuntime.InvokeAsync<string?>("eval", 
                "navigator.language||(navigator.languages&&navigator.languages[0])||null");
            // An unmapped or null navigator language becomes "en-US". The result is persisted, so
            // the next load is answered by step 3.
            var detectedCulture = RennedexCulture.MapToSupported(navigatorLanguage) ?? "en-US";
            CultureState.SetCurrentCulture(detectedCulture);
            await JSRuntime.InvokeVoidAsync("localStorage.setItem", "rennedex_current_culture", detectedCulture);
            StateHasChanged();
        }
        catch
        {
            // Keep base culture if loading/detection fails
        }
    }

    /// <summary>
    /// Sets the selected demo theme and persists it to localStorage
    /// </summary>
    /// <param name="theme">The theme to select: "Light", "Dark", or "Nord"</param>
    public async Task SetSelectedDemoTheme(string theme)
    {
        SelectedDemoTheme = theme; // Set first so the event reader always has the right value
        try
        {
            await JSRuntime.InvokeVoidAsync("localStorage.setItem", "rennedex_selected_demo_theme", theme);
        }
        catch { }
        // Listeners fire after the persist attempt but before the re-render, and read the
        // already-updated SelectedDemoTheme.
        DemoThemeChanged?.Invoke();
        StateHasChanged();
    }

    /// <summary>
    /// Loads the selected demo theme from localStorage
    /// </summary>
    private async Task LoadSelectedDemoTheme()
    {
        try
        {
            var theme = await JSRuntime.InvokeAsync<string?>("localStorage.getItem", "rennedex_selected_demo_theme");
            // Only these three names are accepted. Anything else keeps the "Light" default and,
            // unlike render mode, nothing is written back.
            if (!string.IsNullOrEmpty(theme) && (theme == "Light" || theme == "Dark" || theme == "Nord"))
            {
                SelectedDemoTheme = theme;
            }
            StateHasChanged();
        }
        catch { }
    }

    /// <summary>
    /// Sets the component base style preset and persists it to localStorage.
    /// </summary>
    public async Task SetComponentBaseStyle(IsaComponentBaseStyle style)
    {
        ComponentBaseStyle = style;
        try
        {
            await JSRuntime.InvokeVoidAsync("localStorage.setItem",
                "rennedex_component_base_style", style.ToString());
        }
        catch { }
        StateHasChanged();
    }

    /// <summary>
    /// Loads the component base style from localStorage.
    /// </summary>
    private async Task LoadComponentBaseStyle()
    {
        try
        {
            var raw = await JSRuntime.InvokeAsync<string?>("localStorage.getItem", "rennedex_component_base_style");
            // Enum.TryParse matches member names case-sensitively and also accepts numeric text.
            // style.ToString() in SetComponentBaseStyle writes the name, which reads back here.
            if (!string.IsNullOrEmpty(raw) && Enum.TryParse<IsaComponentBaseStyle>(raw, out var style))
            {
                ComponentBaseStyle = style;
            }
            StateHasChanged();
        }
        catch { }
    }

    // ---------- Per-application culture punch-outs ----------
    // The lookup logic lives on CultureState — these delegate to it so
    // root components that already inherit this base class don't need an extra
    //     [Inject] RennedexCultureState CultureState
    // declaration at every call site.

    /// <summary>
    /// Resolves the translated text for <paramref name="key"/> at the global
    /// <see cref="CurrentCulture"/>.
    /// </summary>
    public string T(string key) => CultureState.T(key);

    /// <summary>
    /// Translates the specified key using the PowerTools culture registry,
    /// passing <paramref name="args"/> on for substitution.
    /// </summary>
    public string T(string key, params object[] args) => CultureState.T(key, args);

    // ---------- Cleanup ----------

    /// <summary>
    /// Disposes the component and releases resources.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            // Unsubscribe before disposing the module so JS stops calling into the .NET reference.
            // JS calls can throw once the connection is gone; the reference is still disposed
            // below.
            if (_cultureModule != null)
            {
                await _cultureModule.InvokeVoidAsync("unsubscribe");
                await _cultureModule.DisposeAsync();
            }
        }
        catch { }

        _dotNetRef?.Dispose();
    }
}
