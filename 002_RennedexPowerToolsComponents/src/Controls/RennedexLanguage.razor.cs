/*
 * Shows a language dropdown whose value is tied to a cascaded RennedexCultureState, a cascaded
 * RennedexRootComponentBase, or both. OnInitialized takes the starting culture from one of them
 * and pushes the separator overrides into it. The first OnAfterRenderAsync can then restore a
 * saved culture from localStorage, and OnParametersSet keeps SelectedCulture in step with the
 * cascaded values. A user choice goes through SelectCulture, which updates the states, saves or
 * delegates persistence, broadcasts through a JS module and raises OnCultureChanged. Clicks on the
 * trigger toggle _isOpen, and losing focus clears it after a short delay.
 */
using Rennedex.PowerTools.Components.Common;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Controls;

/// <summary>
/// Language picker rendered as a styled dropdown with flag icons.
/// Supports a full and a compact (flag-only) display mode.
/// </summary>
public class RennedexLanguage : ComponentBase
{
    /// <summary>
    /// Used for the localStorage reads and writes and for importing the rennedexCulture.js module.
    /// </summary>
    [Inject]
    private IJSRuntime JSRuntime { get; set; } = null!;
    
    private RennedexCultureState? EffectiveState => CultureState;

    private bool IsCompact => DisplayMode == RennedexLanguageDisplayMode.Compact;

    /// <summary>
    /// A cascaded state that is missing counts as unlocked. The result drives the button's disabled
    /// attribute and the trigger's CSS class, and it blocks ToggleDropdown.
    /// </summary>
    private bool IsEffectivelyDisabled =>
        Disabled ||
        (CultureState?.IsCultureLocked ?? false) ||
        (RennedexAppState?.IsCultureLocked ?? false);

    /// <summary>
    /// Compact mode never shows the open state. For example, full mode, enabled and open gives
    /// "rennedex-language-selected  open".
    /// </summary>
    private string TriggerCssClass
    {
        get
        {
            var disabled = IsEffectivelyDisabled ? "disabled" : "";
            // The class parts are joined with spaces even when they are empty. An enabled compact
            // trigger gives "rennedex-language-selected--compact " with a trailing space.
            if (IsCompact)
            {
                return $"rennedex-language-selected--compact {disabled}";
            }

            var open = _isOpen ? "open" : "";
            return $"rennedex-language-selected {disabled} {open}";
        }
    }

    /// <summary>
    /// When false, BuildRenderTree emits only the shared style block. The lifecycle methods still
    /// run, so separator overrides are still written to the cascaded states.
    /// </summary>
    [Parameter]
    public bool Enabled { get; set; } = true;



    /// <summary>
    /// Unlike Enabled, this keeps the picker visible but locks it, just as a locked culture does.
    /// </summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// Compact hides the name, the code and the arrow, and switches the wrapper, trigger and
    /// dropdown to their compact class variants.
    /// </summary>
    [Parameter]
    public RennedexLanguageDisplayMode DisplayMode { get; set; }


    /// <summary>
    /// Receives the chosen code after the cascaded states have been updated and the broadcast has
    /// been attempted. It is raised even when the JS steps failed.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnCultureChanged { get; set; }

    /// <summary>
    /// Override decimal separator for numeric inputs (e.g. "." or ",").
    /// </summary>
    [Parameter]
    public string? DecimalSeparator { get; set; }

    /// <summary>
    /// Override thousands separator for numeric inputs (e.g. "," or ".").
    /// </summary>
    [Parameter]
    public string? ThousandsSeparator { get; set; }

    /// <summary>
    /// Appended to the wrapper's class list after the built-in classes.
    /// </summary>
    [Parameter]
    public string CssClass { get; set; } = string.Empty;

    /// <summary>
    /// Written as the wrapper div's inline style attribute.
    /// </summary>
    [Parameter]
    public string Style { get; set; } = string.Empty;

    [CascadingParameter]
    public RennedexRootComponentBase? RennedexAppState { get; set; }

    [CascadingParameter]
    public RennedexCultureState? CultureState { get; set; }

    /// <summary>
    /// Stays "en-US" when neither state is cascaded, until the user picks a culture. A code that is
    /// missing from AvailableCultures renders no flag or name on the trigger.
    /// </summary>
    private string SelectedCulture { get; set; } = "en-US";

    /// <summary>
    /// The order of this list is the order of the options in the dropdown.
    /// </summary>
    private List<RennedexCulture> AvailableCultures { get; set; } = new();

    /// <summary>
    /// CultureState takes precedence, and RennedexAppState is read only when no CultureState is
    /// cascaded. OnParametersSet then writes the separator overrides to both.
    /// </summary>
    protected override void OnInitialized()
    {
        // Loaded once; later parameter changes do not refresh the list.
        AvailableCultures = RennedexCulture.GetSupportedCultures();

        // ✅ PARALLEL WIRING: prefer CultureState; fallback to RennedexAppState
        if (CultureState != null)
        {
            SelectedCulture = CultureState.CurrentCulture;
            CultureState.DecimalSeparatorOverride = DecimalSeparator;
            CultureState.ThousandsSeparatorOverride = ThousandsSeparator;
        }
        else if (RennedexAppState != null)
        {
            SelectedCulture = RennedexAppState.CurrentCulture;
            RennedexAppState.DecimalSeparatorOverride = DecimalSeparator;
            RennedexAppState.ThousandsSeparatorOverride = ThousandsSeparator;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs once per component instance. _hydrated guards a second pass even if firstRender
        // were true again.
        if (!firstRender || _hydrated)
        {
            return;
        }

        // Set before any await, so the guard holds while the localStorage call is pending.
        _hydrated = true;

        // ❌ DO NOT restore culture without CultureState or when locked
        if (CultureState is null || CultureState.IsCultureLocked)
        {
            // A locked culture is never overwritten from storage. Setups that cascade only
            // RennedexAppState skip this restore entirely.
            return;
        }

        // ✅ Restore persisted culture ONLY when unlocked
        try
        {
            // Reads the same key that SelectCulture writes when no RennedexAppState is cascaded.
            var stored =
                await JSRuntime.InvokeAsync<string?>(
                    "localStorage.getItem",
                    "rennedex_current_culture");

            // The stored value is applied only when it is non-empty, a supported culture and
            // different from the current one. A stored "fr-FR" while CultureState already holds
            // "fr-FR" therefore causes no extra render.
            if (!string.IsNullOrEmpty(stored) &&
                RennedexCulture.IsSupported(stored) &&
                stored != CultureState.CurrentCulture)
            {
                // Only CultureState is updated here; a cascaded RennedexAppState keeps its current
                // culture.
                CultureState.SetCurrentCulture(stored);
                SelectedCulture = stored;
                // Needed because a change made inside OnAfterRenderAsync does not schedule a
                // render by itself.
                StateHasChanged();
            }
        }
        catch
        {
            // ignore JS-specific failures
        }
    }


    /// <summary>
    /// Runs on every parameter update from the parent, including cascaded value changes. The
    /// separator overrides are therefore rewritten each time.
    /// </summary>
    protected override void OnParametersSet()
    {
        // If cascaded culture changes, reflect it
        var newCulture = CultureState?.CurrentCulture ?? RennedexAppState?.CurrentCulture;
        // CultureState wins over RennedexAppState here too.
        if (newCulture != null && SelectedCulture != newCulture)
        {
            // A null from both states leaves SelectedCulture untouched.
            SelectedCulture = newCulture;
            StateHasChanged();
        }

        // Keep separator overrides in sync with parameters
        if (CultureState != null)
        {
            CultureState.DecimalSeparatorOverride = DecimalSeparator;
            CultureState.ThousandsSeparatorOverride = ThousandsSeparator;
        }
        if (RennedexAppState != null)
        {
            RennedexAppState.DecimalSeparatorOverride = DecimalSeparator;
            RennedexAppState.ThousandsSeparatorOverride = ThousandsSeparator;
        }
    }

    /// <summary>
    /// Ignored while effectively disabled, so a locked picker cannot be opened from code paths that
    /// bypass the disabled button.
    /// </summary>
    private void ToggleDropdown()
    {
        if (!IsEffectivelyDisabled)
        {
            _isOpen = !_isOpen;
        }
    }

    /// <summary>
    /// The 150 ms delay gives a click on an option time to reach SelectCulture before the dropdown
    /// and its buttons disappear.
    /// </summary>
    private async Task HandleFocusOut()
    {
        await Task.Delay(150);
        // Clears _isOpen whether or not an option was chosen. The EventCallback then re-renders
        // the component.
        _isOpen = false;
    }

    /// <summary>
    /// Updates both cascaded states when present and persists the code. It then broadcasts through
    /// rennedexCulture.js and raises OnCultureChanged last.
    /// </summary>
    private async Task SelectCulture(string cultureCode)
    {
        // Both fields are set before the first await, so any render during the awaits already
        // shows the new selection with the dropdown closed.
        SelectedCulture = cultureCode;
        _isOpen = false;

        // ✅ PARALLEL WIRING: update CultureState and RennedexAppState
        if (CultureState != null)
        {
            CultureState.DecimalSeparatorOverride = DecimalSeparator;
            CultureState.ThousandsSeparatorOverride = ThousandsSeparator;
            // The overrides are written before the culture switch, so they are already in place
            // when the new culture is applied.
            CultureState.SetCurrentCulture(cultureCode);
        }

        if (RennedexAppState != null)
        {
            // With a RennedexAppState present, nothing is written to localStorage here;
            // persistence is left to its SetCurrentCulture.
            await RennedexAppState.SetCurrentCulture(cultureCode);
        }
        else
        {
            // Fallback: persist only
            try
            {
                // Without a RennedexAppState, this write is what the next first render restores,
                // provided CultureState is cascaded and unlocked.
                await JSRuntime.InvokeVoidAsync("localStorage.setItem", "rennedex_current_culture", cultureCode);
            }
            catch
            {
                /* ignore */
            }
        }

        try
        {
            // The module is imported for each selection and disposed right after the broadcast.
            // Any failure in import, broadcast or dispose is swallowed, so OnCultureChanged still
            // fires.
            var module = await JSRuntime.InvokeAsync<IJSObjectReference>(
                "import",
                "./_content/Rennedex.PowerTools.Blazor/js/rennedexCulture.js");

            await module.InvokeVoidAsync("broadcast");

            await module.DisposeAsync();
        }
        catch { /* ignore */ }

        // Runs last, after the states, persistence and broadcast have been handled.
        await OnCultureChanged.InvokeAsync(cultureCode);
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // Every element below is skipped when disabled. The style block after this branch is
        // emitted in both cases.
        if (Enabled)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", $"rennedex-language-wrapper {(IsCompact ? "rennedex-language-wrapper--compact" : "")} {CssClass}");
            builder.AddAttribute(2, "style", Style);
            // Attached to the wrapper, so focus leaving the trigger or any option button also
            // reaches HandleFocusOut.
            builder.AddAttribute(3, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, HandleFocusOut));

            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", TriggerCssClass);
            builder.AddAttribute(7, "disabled", IsEffectivelyDisabled);
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDropdown));
            // Keeps the trigger's click from reaching onclick handlers on ancestor elements.
            builder.AddEventStopPropagationAttribute(9, "onclick", true);

            // Selected value display
            var selectedCulture = AvailableCultures.FirstOrDefault(c => c.Code == SelectedCulture);
            // When no culture matches, full mode shows only the arrow and compact mode shows an
            // empty button.
            if (selectedCulture != null)
            {
                // Flag icon
                builder.OpenElement(10, "span");
                builder.AddAttribute(11, "class", "rennedex-language-flag");
                // Cast to MarkupString, so the SVG text is inserted as raw markup rather than
                // HTML-encoded text.
                builder.AddContent(12, (MarkupString)selectedCulture.FlagSvg);
                builder.CloseElement();

                // Name and code (hidden in compact mode)
                if (!IsCompact)
                {
                    builder.OpenElement(13, "span");
                    builder.AddAttribute(14, "class", "rennedex-language-name");
                    builder.AddContent(15, selectedCulture.Name);
                    builder.CloseElement();

                    // Adds whitespace between the name and code spans, matching the spacing inside
                    // each option.
                    builder.AddMarkupContent(16, "\n                ");
                    builder.OpenElement(17, "span");
                    builder.AddAttribute(18, "class", "rennedex-language-code");
                    builder.AddContent(19, selectedCulture.Code);
                    builder.CloseElement();
                }
            }

            // Dropdown arrow (hidden in compact mode)
            if (!IsCompact)
            {
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "rennedex-language-arrow");
                // The arrow points up while open and down while closed.
                builder.AddContent(22, _isOpen ? "▲" : "▼");
                builder.CloseElement();
            }

            builder.CloseElement(); // trigger button

            // Dropdown Options (only rendered when open)
            if (_isOpen)
            {
                // Present in the tree only while _isOpen is true; closing the dropdown removes
                // every option button.
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", $"rennedex-language-dropdown {(IsCompact ? "rennedex-language-dropdown--compact" : "")}");

                foreach (var culture in AvailableCultures)
                {
                    builder.OpenElement(25, "button");
                    builder.AddAttribute(26, "type", "button");
                    builder.AddAttribute(27, "class", $"rennedex-language-option {(culture.Code == SelectedCulture ? "selected" : "")}");
                    // Each foreach iteration has its own culture variable, so every option's
                    // lambda selects its own code.
                    builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCulture(culture.Code)));
                    // Keeps an option click from also reaching ancestor onclick handlers.
                    builder.AddEventStopPropagationAttribute(29, "onclick", true);

                    builder.OpenElement(30, "span");
                    builder.AddAttribute(31, "class", "rennedex-language-flag");
                    builder.AddContent(32, (MarkupString)culture.FlagSvg);
                    builder.CloseElement();

                    builder.AddMarkupContent(33, "\n                    ");
                    builder.OpenElement(34, "span");
                    builder.AddAttribute(35, "class", "rennedex-language-name");
                    builder.AddContent(36, culture.Name);
                    builder.CloseElement();

                    builder.AddMarkupContent(37, "\n                    ");
                    builder.OpenElement(38, "span");
                    builder.AddAttribute(39, "class", "rennedex-language-code");
                    builder.AddContent(40, culture.Code);
                    builder.CloseElement();

                    builder.CloseElement(); // option button
                }

                builder.CloseElement(); // dropdown div
            }

            builder.CloseElement(); // wrapper div
        }

        // Common styling
        builder.AddMarkupContent(41,
            @"<style>
    .rennedex-language-wrapper {
        display: inline-block;
        width: 100%;
        position: relative;
    }

    .rennedex-language-wrapper--compact {
        width: auto;
    }

    .rennedex-language-selected {
        display: flex;
        align-items: center;
        gap: 0.5rem;
        width: 100%;
        padding: var(--isa-padding-y, 0.5rem) var(--isa-padding-x, 0.75rem);
        font-size: var(--isa-font-size-md, 1rem);
        line-height: 1.5;
        color: var(--isa-color-text, #212529);
        border: 1px solid var(--isa-color-border, #ced4da);
        border-radius: var(--isa-border-radius, 0.25rem);
        background-color: var(--isa-color-bg, #fff);
        cursor: pointer;
        transition: border-color var(--isa-transition-speed, 0.15s) ease-in-out, box-shadow var(--isa-transition-speed, 0.15s) ease-in-out;
        text-align: left;
    }

    .rennedex-language-selected:focus {
        outline: 0;
        border-color: var(--isa-color-border-focus, #80bdff);
        box-shadow: 0 0 0 0.2rem var(--isa-focus-shadow, rgba(0, 123, 255, 0.25));
    }

    .rennedex-language-selected.open {
        border-color: var(--isa-color-border-focus, #80bdff);
        border-bottom-left-radius: 0;
        border-bottom-right-radius: 0;
    }

    .rennedex-language-selected.disabled {
        background-color: var(--isa-color-disabled-bg, #e9ecef);
        opacity: 0.6;
        cursor: not-allowed;
    }

    .rennedex-language-selected--compact {
        padding: 0.25rem 0.4rem;
        border: none;
        background: transparent;
        width: auto;
        cursor: pointer;
        display: inline-flex;
        align-items: center;
    }

    .rennedex-language-selected--compact:hover {
        background-color: rgba(255, 255, 255, 0.15);
        border-radius: var(--isa-border-radius, 0.25rem);
    }

    .rennedex-language-selected--compact:focus {
        outline: 0;
        box-shadow: none;
    }

    .rennedex-language-flag {
        display: inline-flex;
        align-items: center;
        flex-shrink: 0;
    }

    .rennedex-language-flag svg {
        width: 24px;
        height: 16px;
        border-radius: 2px;
        box-shadow: 0 0 0 1px rgba(0, 0, 0, 0.1);
    }

    .rennedex-language-name {
        flex: 1;
    }

    .rennedex-language-code {
        color: var(--isa-color-text-muted, #6c757d);
        font-size: 0.85rem;
    }

    .rennedex-language-arrow {
        color: var(--isa-color-text-muted, #6c757d);
        font-size: 0.7rem;
        margin-left: auto;
    }

    .rennedex-language-dropdown {
        position: absolute;
        top: 100%;
        left: 0;
        right: 0;
        z-index: 1000;
        background-color: var(--isa-color-bg, #fff);
        border: 1px solid var(--isa-color-border-focus, #80bdff);
        border-top: none;
        border-bottom-left-radius: var(--isa-border-radius, 0.25rem);
        border-bottom-right-radius: var(--isa-border-radius, 0.25rem);
        box-shadow: var(--isa-shadow-popup, 0 4px 8px rgba(0, 0, 0, 0.1));
    }

    .rennedex-language-dropdown--compact {
        right: auto;
        left: auto;
        min-width: 200px;
        border: 1px solid var(--isa-color-border, #ced4da);
        border-radius: var(--isa-border-radius, 0.25rem);
        margin-top: 0.25rem;
    }

    .rennedex-language-option {
        display: flex;
        align-items: center;
        gap: 0.5rem;
        width: 100%;
        padding: var(--isa-padding-y, 0.5rem) var(--isa-padding-x, 0.75rem);
        font-size: var(--isa-font-size-md, 1rem);
        color: var(--isa-color-text, #212529);
        border: none;
        background: none;
        cursor: pointer;
        text-align: left;
        transition: background-color 0.1s;
    }

    .rennedex-language-option:hover {
        background-color: var(--isa-color-selected-bg, #f0f4ff);
    }

    .rennedex-language-option.selected {
        background-color: var(--isa-color-selected-bg, #e8f0fe);
        font-weight: 500;
    }

    .rennedex-language-option:last-child {
        border-bottom-left-radius: var(--isa-border-radius, 0.25rem);
        border-bottom-right-radius: var(--isa-border-radius, 0.25rem);
    }
</style>");
    }

    /// <summary>
    /// Opened and closed by ToggleDropdown, closed by HandleFocusOut and SelectCulture. It is read
    /// by TriggerCssClass and BuildRenderTree.
    /// </summary>
    private bool _isOpen;
    /// <summary>
    /// Marks the one-time localStorage restore as done, even when it returned early or failed.
    /// </summary>
    private bool _hydrated;
}
