/*
 * A Blazor component, rendered in code, for building a chart palette: it starts from a built-in
 * palette or a custom one, then lets the user change the colour count, each colour and its label,
 * the name and the category, and export the result as JSON. All state lives in private fields.
 * Each input's handler changes those fields and then usually calls Emit. Emit clears any earlier
 * export and passes a fresh copy of the palette to OnPaletteChanged. Count and hex edits switch
 * the base dropdown to "Custom", while label, name and category edits leave it as it is.
 */
using Rennedex.PowerTools.Components.Charts;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

public class RennedexChartColorGenerator : ComponentBase
{
    /// <summary>
    /// Built-in palette names with "Custom" added last; choosing "Custom" has no palette behind it,
    /// so OnBaseSelected keeps the current colours.
    /// </summary>
    private static readonly List<string> _baseOptions = RennedexChartPalette.BuiltIns
        .Select(p => p.Name)
        .Append("Custom")
        .ToList();
    
    /// <summary>
    /// Enum names are shown as text and turned back into values with Enum.Parse in the category
    /// handler, so every item here parses.
    /// </summary>
    private static readonly List<string> _categoryOptions =
        Enum.GetNames<RennedexChartPaletteCategory>().ToList();

    /// <summary>
    /// Added as raw markup at the end of every render; each colour uses a CSS variable with a fixed
    /// fallback, so the component still looks right without a theme.
    /// </summary>
    private const string Styles = """
        <style>
            .rennedex-chart-color-generator {
                background: var(--isa-color-bg, #fff);
                color: var(--isa-color-text, #212529);
                border: 1px solid var(--isa-color-border, #ced4da);
                border-radius: var(--isa-border-radius, 0.5rem);
                padding: 1rem;
            }

            .rennedex-ccg-toolbar {
                display: grid;
                grid-template-columns: repeat(auto-fit, minmax(min(200px, 100%), 1fr));
                gap: 0.75rem 1rem;
                margin-bottom: 1rem;
            }

            .rennedex-ccg-field {
                display: flex;
                flex-direction: column;
                gap: 0.25rem;
            }

            .rennedex-ccg-swatches {
                display: grid;
                grid-template-columns: repeat(auto-fill, minmax(min(180px, 100%), 1fr));
                gap: 0.5rem 0.75rem;
                padding: 0.75rem;
                background: var(--isa-color-bg-light, #f8f9fa);
                border-radius: var(--isa-border-radius, 0.5rem);
            }

            .rennedex-ccg-swatch {
                display: flex;
                align-items: center;
                gap: 0.5rem;
            }

            .rennedex-ccg-export {
                margin-top: 1rem;
                display: flex;
                flex-direction: column;
                gap: 0.5rem;
            }

            .rennedex-ccg-export-actions {
                display: flex;
                align-items: center;
                gap: 0.5rem;
            }

            .rennedex-ccg-copied {
                font-size: 0.82rem;
                color: var(--isa-color-primary, #2E7D32);
            }

            .rennedex-ccg-json {
                width: 100%;
                font-family: ui-monospace, SFMono-Regular, Menlo, Consolas, monospace;
                font-size: 0.78rem;
                padding: 0.5rem 0.75rem;
                border: 1px solid var(--isa-color-border, #ced4da);
                border-radius: var(--isa-border-radius, 0.5rem);
                background: var(--isa-color-bg, #fff);
                color: var(--isa-color-text, #212529);
                resize: vertical;
            }
        </style>
        """;

    /// <summary>
    /// These starting values are replaced in OnInitialized before the first render.
    /// </summary>
    private string _selectedBase = "Default";
    private string _name = "Default";
    private RennedexChartPaletteCategory _category;
    /// <summary>
    /// Mirrors the number shown in the count input; SetCount compares against it to skip changes
    /// that do nothing.
    /// </summary>
    private int _count = 8;
    private List<RennedexChartPaletteColor> _colors = new();
    /// <summary>
    /// True for about two seconds after a clipboard write, which shows the "Copied!" note.
    /// </summary>
    private bool _copied;
    /// <summary>
    /// An empty string means nothing has been exported yet, and it hides the textarea; edits clear
    /// it so stale JSON is never shown.
    /// </summary>
    private string _exportedJson = "";

    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [CascadingParameter] public RennedexRootComponentBase? RennedexAppState { get; set; }

    /// <summary>
    /// Falls back to the given English text when there is no cascading app state or T returns null.
    /// </summary>
    private string L(string key, string fallback) => RennedexAppState?.T(key) ?? fallback;

    [Parameter] public RennedexChartPalette? InitialPalette { get; set; }
    /// <summary>
    /// Gets a copy built by CurrentPalette, not the component's own list, so changes made by the
    /// parent do not reach _colors.
    /// </summary>
    [Parameter] public EventCallback<RennedexChartPalette> OnPaletteChanged { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match elements across renders; the
    /// swatch loop reuses 43–52 on every pass, which Blazor allows because they mark source
    /// position, not item identity.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rennedex-chart-color-generator");

        // Toolbar
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "rennedex-ccg-toolbar");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "rennedex-ccg-field");
        builder.OpenElement(6, "label");
        builder.AddAttribute(7, "class", "form-label");
        builder.AddContent(8, L("ChartColorGenerator_BasePalette", "Base palette"));
        builder.CloseElement();
        builder.OpenComponent<RennedexDropdown>(9);
        builder.AddComponentParameter(10, "Items", _baseOptions);
        builder.AddComponentParameter(11, "Value", _selectedBase);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, OnBaseSelected));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "rennedex-ccg-field");
        builder.OpenElement(15, "label");
        builder.AddAttribute(16, "class", "form-label");
        builder.AddContent(17, L("ChartColorGenerator_Count", "Color count"));
        builder.CloseElement();
        builder.OpenComponent<RennedexNumericInput>(18);
        builder.AddComponentParameter(19, "Value", (decimal)_count);
        // The decimal is cut to an int, so 3.7 becomes 3, before SetCount limits it to the 1–64
        // range.
        builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => SetCount((int)v)));
        builder.AddComponentParameter(21, "Validation", NumericValidation.Integer);
        builder.AddComponentParameter(22, "Step", (decimal?)1m);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "rennedex-ccg-field");
        builder.OpenElement(25, "label");
        builder.AddAttribute(26, "class", "form-label");
        builder.AddContent(27, L("ChartColorGenerator_PaletteName", "Palette name"));
        builder.CloseElement();
        builder.OpenComponent<RennedexTextInput>(28);
        builder.AddComponentParameter(29, "Placeholder", "My Palette");
        builder.AddComponentParameter(30, "Value", _name);
        // Renaming drops the old export but does not call Emit, so the parent sees the new name
        // only with the next change that does.
        builder.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _name = v; _exportedJson = ""; _copied = false; }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "rennedex-ccg-field");
        builder.OpenElement(34, "label");
        builder.AddAttribute(35, "class", "form-label");
        builder.AddContent(36, L("ChartColorGenerator_Category", "Category"));
        builder.CloseElement();
        builder.OpenComponent<RennedexDropdown>(37);
        builder.AddComponentParameter(38, "Items", _categoryOptions);
        builder.AddComponentParameter(39, "Value", _category.ToString());
        builder.AddComponentParameter(40, "ValueChanged",
            EventCallback.Factory.Create<string>(this, v => { _category = Enum.Parse<RennedexChartPaletteCategory>(v); Emit(); }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        // Swatches
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "rennedex-ccg-swatches");
        // Each pass draws one swatch: a colour selector and a label input for _colors[i].
        for (int i = 0; i < _colors.Count; i++)
        {
            // Each lambda gets its own copy of i; without it, every handler would see the loop's
            // final value, _colors.Count, and UpdateColor's bounds check would ignore every edit.
            var index = i;
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "rennedex-ccg-swatch");
            builder.OpenComponent<RennedexColorSelector>(45);
            builder.AddComponentParameter(46, "Value", _colors[index].Hex);
            builder.AddComponentParameter(47, "ValueChanged", EventCallback.Factory.Create<string>(this, v => UpdateColor(index, v)));
            builder.AddComponentParameter(48, "Size", RennedexComponentSize.Small);
            builder.CloseComponent();
            builder.OpenComponent<RennedexTextInput>(49);
            // A null label is shown as an empty box; UpdateLabel turns blank input back into null.
            builder.AddComponentParameter(50, "Value", _colors[index].Label ?? "");
            builder.AddComponentParameter(51, "ValueChanged", EventCallback.Factory.Create<string>(this, v => UpdateLabel(index, v)));
            builder.AddComponentParameter(52, "Placeholder", L("ChartColorGenerator_LabelPlaceholder", "Label"));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Export
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "rennedex-ccg-export");
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "rennedex-ccg-export-actions");
        builder.OpenComponent<RennedexButton>(57);
        builder.AddComponentParameter(58, "Text", L("ChartColorGenerator_Export", "Export JSON"));
        builder.AddComponentParameter(59, "Size", RennedexComponentSize.Small);
        builder.AddComponentParameter(60, "Variant", RennedexButtonVariant.Filled);
        // Wrapping in Action or Func<Task> picks the matching EventCallback.Factory.Create
        // overload, so the async copy handler is awaited.
        builder.AddComponentParameter(61, "OnClick", EventCallback.Factory.Create(this, new Action(ExportJson)));
        builder.CloseComponent();
        builder.OpenComponent<RennedexButton>(62);
        builder.AddComponentParameter(63, "Text", L("ChartColorGenerator_Copy", "Copy"));
        builder.AddComponentParameter(64, "Size", RennedexComponentSize.Small);
        builder.AddComponentParameter(65, "Variant", RennedexButtonVariant.Outlined);
        builder.AddComponentParameter(66, "OnClick", EventCallback.Factory.Create(this, new Func<Task>(CopyJson)));
        builder.CloseComponent();
        if (_copied)
        {
            builder.OpenElement(67, "span");
            builder.AddAttribute(68, "class", "rennedex-ccg-copied");
            builder.AddContent(69, L("ChartColorGenerator_Copied", "Copied!"));
            builder.CloseElement();
        }
        builder.CloseElement();
        // The read-only textarea appears only after an export, so the user can still copy by hand
        // if the clipboard call fails.
        if (!string.IsNullOrEmpty(_exportedJson))
        {
            builder.OpenElement(70, "textarea");
            builder.AddAttribute(71, "class", "rennedex-ccg-json");
            builder.AddAttribute(72, "rows", "10");
            builder.AddAttribute(73, "readonly", true);
            builder.AddContent(74, _exportedJson);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(75, Styles);
    }

    /// <summary>
    /// Runs once, so later changes to InitialPalette are ignored. The colours are copied, so edits
    /// never change the seed palette. A seed whose name matches no built-in shows as "Custom".
    /// </summary>
    protected override void OnInitialized()
    {
        var seed = InitialPalette ?? RennedexChartPalette.Default;
        _selectedBase = RennedexChartPalette.BuiltIns.Any(p => p.Name == seed.Name) ? seed.Name : "Custom";
        _name         = seed.Name;
        _category     = seed.Category;
        _colors       = seed.Colors.Select(c => new RennedexChartPaletteColor(c.Hex, c.Label)).ToList();
        // Kept at least 1 so the count input never shows zero, even for a seed with no colours.
        _count        = Math.Max(1, _colors.Count);
    }

    /// <summary>
    /// Picking a built-in copies its name, category and colours and then emits. Picking "Custom",
    /// or a name with no matching built-in, only updates the dropdown value and keeps the current
    /// palette.
    /// </summary>
    private void OnBaseSelected(string name)
    {
        _selectedBase = name;
        if (name == "Custom")
        {
                    return;
        }

        var builtIn = RennedexChartPalette.BuiltIns.FirstOrDefault(p => p.Name == name);

        if (builtIn is null)
        {
                    return;
        }

        _name     = builtIn.Name;
        _category = builtIn.Category;
        _colors   = builtIn.Colors.Select(c => new RennedexChartPaletteColor(c.Hex, c.Label)).ToList();
        _count    = _colors.Count;
        Emit();
    }

    private void SetCount(int count)
    {
        // Limits the count to 1–64: for example, 100 becomes 64 and 0 or a negative number becomes
        // 1.
        count = Math.Max(1, Math.Min(64, count));
        if (count == _count)
        {
                    return;
        }

        _count = count;
        if (_colors.Count > count)
        {
                    // Shrinking keeps the first colours and drops the rest.
                    _colors = _colors.Take(count).ToList();
        }

        else
        {
            // Growing cycles through a snapshot of the current colours, taken because _colors
            // changes inside the loop. For example, growing 3 colours to 5 adds copies of src[0]
            // and src[1]. An empty list draws from the default palette instead.
            var src = _colors.Count > 0 ? _colors.ToList() : RennedexChartPalette.Default.Colors;
            while (_colors.Count < count)
            {
                var alt = src[_colors.Count % src.Count];
                _colors.Add(new RennedexChartPaletteColor(alt.Hex, alt.Label));
            }
        }

        // Changing the count means the palette no longer matches a built-in.
        _selectedBase = "Custom";
        Emit();
    }

    private void UpdateColor(int index, string hex)
    {
        // Ignores an index from a handler made before the list shrank.
        if (index < 0 || index >= _colors.Count)
        {
                    return;
        }

        // Puts a new colour object in the slot, keeping the label, rather than changing the old
        // one.
        _colors[index] = new RennedexChartPaletteColor(hex, _colors[index].Label);
        _selectedBase  = "Custom";
        Emit();
    }

    private void UpdateLabel(int index, string label)
    {
        if (index < 0 || index >= _colors.Count)
        {
                    return;
        }

        // A whitespace-only label is stored as null, so it counts as no label.
        _colors[index] = new RennedexChartPaletteColor(
            _colors[index].Hex,
            string.IsNullOrWhiteSpace(label) ? null : label);
        Emit();
    }

    /// <summary>
    /// Copies each colour, so the palette given to the parent or used for export shares no colour
    /// objects with _colors.
    /// </summary>
    private RennedexChartPalette CurrentPalette() => new()
    {
        Name     = _name,
        Category = _category,
        Colors   = _colors.Select(c => new RennedexChartPaletteColor(c.Hex, c.Label)).ToList(),
    };

    /// <summary>
    /// Called after each change that emits. It clears the export and the copied flag so they match
    /// the new palette, then notifies the parent. The InvokeAsync task is not awaited.
    /// </summary>
    private void Emit()
    {
        _exportedJson = "";
        _copied       = false;
        if (OnPaletteChanged.HasDelegate)
        {
            OnPaletteChanged.InvokeAsync(CurrentPalette());
        }
    }

    private void ExportJson()
    {
        // Taken from a fresh snapshot, so the JSON reflects the palette at the moment of the
        // click.
        _exportedJson = CurrentPalette().ToJson();
        _copied       = false;
    }

    /// <summary>
    /// If nothing has been exported yet, this exports first, then writes the JSON through the
    /// browser clipboard API. It shows "Copied!" and rerenders twice around a two-second pause. Any
    /// failure is caught, and _copied stays false.
    /// </summary>
    private async Task CopyJson()
    {
        if (string.IsNullOrEmpty(_exportedJson))
        {
            ExportJson();
        }

        try
        {
            await JSRuntime.InvokeVoidAsync("navigator.clipboard.writeText", _exportedJson);
            _copied = true;
            StateHasChanged();
            // Both StateHasChanged calls are needed, because a render after the handler returns
            // happens only after this delay.
            await Task.Delay(2000);
            _copied = false;
            StateHasChanged();
        }
        catch
        {
                    // clipboard unavailable; the textarea below still lets the user copy manually
        }
    }
}
