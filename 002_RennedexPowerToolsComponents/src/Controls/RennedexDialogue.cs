using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Controls;

/// <summary>
/// A dialogue box over the page (with a backdrop when Modal), shown while Visible. It closes with
/// Escape, a backdrop click, its × or a Yes/No/Cancel stripe button, as far as each is enabled, and
/// reports why through OnClose.
/// </summary>
public class RennedexDialogue : ComponentBase
{
    [CascadingParameter] public RennedexRootComponentBase? RennedexAppState { get; set; }
    [CascadingParameter] public RennedexCultureState? CultureState { get; set; }

    /// <summary>
    /// Text comes from the culture state first, then the app state, then the fallback.
    /// </summary>
    private string L(string key, string fallback) => CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

    [Parameter] public string Title { get; set; } = "";
    [Parameter] public bool Visible { get; set; }
    [Parameter] public EventCallback<bool> VisibleChanged { get; set; }
    [Parameter] public bool Modal { get; set; } = true;
    [Parameter] public string? Width { get; set; }
    /// <summary>Shows the Yes, No and Cancel buttons under the content.</summary>
    [Parameter] public bool ShowButtonStripe { get; set; } = true;
    [Parameter] public bool ShowCloseButton { get; set; } = true;
    [Parameter] public bool CloseOnBackdropClick { get; set; } = true;
    [Parameter] public bool CloseOnEscape { get; set; } = true;
    [Parameter] public string CssClass { get; set; } = "";
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public EventCallback<RennedexDialogueResult> OnClose { get; set; }

    private ElementReference _box;
    private bool _focusPending;

    protected override void OnParametersSet()
    {
        // A dialogue that just opened takes the focus, so Escape reaches it.
        _focusPending = Visible;
    }

    /// <summary>
    /// This runs after any parameter update made while Visible, so each such update moves focus
    /// back to the box, not only opening it.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_focusPending) return;
        // Cleared before the await, so a render that happens meanwhile does not focus a second
        // time.
        _focusPending = false;
        // A failed focus is ignored; the dialogue still shows and still closes by its buttons.
        try { await _box.FocusAsync(); } catch (InvalidOperationException) { } catch (Microsoft.JSInterop.JSException) { }
    }

    private async Task Close(RennedexDialogueCloseReason reason)
    {
        // Visible is cleared here as well, so the dialogue hides even when the parent does not
        // bind VisibleChanged. The parent hears VisibleChanged before OnClose.
        Visible = false;
        await VisibleChanged.InvokeAsync(false);
        await OnClose.InvokeAsync(new RennedexDialogueResult { Reason = reason });
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Visible) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", Modal ? "rennedex-dialogue-backdrop" : "rennedex-dialogue-layer");
        // Only a modal dialogue closes on a backdrop click; the non-modal layer has no click
        // handler.
        if (Modal && CloseOnBackdropClick)
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close(RennedexDialogueCloseReason.Backdrop)));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", $"rennedex-dialogue {CssClass}".Trim());
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", Modal ? "true" : "false");
        builder.AddAttribute(7, "aria-label", Title);
        // Lets code focus the box so its keydown handler receives Escape, without putting the box
        // in the tab order.
        builder.AddAttribute(8, "tabindex", "-1");
        builder.AddAttribute(9, "style", string.IsNullOrEmpty(Width) ? null : $"width:{Width};");
        // Stops a click inside the box from bubbling to the backdrop, where it would close the
        // dialogue.
        builder.AddEventStopPropagationAttribute(10, "onclick", true);
        builder.AddAttribute(11, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e =>
            CloseOnEscape && e.Key == "Escape" ? Close(RennedexDialogueCloseReason.Escape) : Task.CompletedTask));
        builder.AddElementReferenceCapture(12, r => _box = r);

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "rennedex-dialogue-header");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "rennedex-dialogue-title");
        builder.AddContent(17, Title);
        builder.CloseElement();
        if (ShowCloseButton)
        {
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "type", "button");
            builder.AddAttribute(20, "class", "rennedex-dialogue-close");
            builder.AddAttribute(21, "aria-label", L("Close", "Close"));
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close(RennedexDialogueCloseReason.CloseButton)));
            builder.AddContent(23, "×");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "rennedex-dialogue-body");
        builder.AddContent(26, ChildContent);
        builder.CloseElement();

        if (ShowButtonStripe)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "rennedex-dialogue-footer");
            // Each key is both the localisation key and the CSS suffix, e.g. Cancel gives
            // rennedex-dialogue-btn-cancel. Each closure keeps its own reason.
            foreach (var (reason, key) in new[] { (RennedexDialogueCloseReason.Yes, "Yes"), (RennedexDialogueCloseReason.No, "No"), (RennedexDialogueCloseReason.Cancel, "Cancel") })
            {
                builder.OpenElement(29, "button");
                builder.AddAttribute(30, "type", "button");
                builder.AddAttribute(31, "class", $"rennedex-dialogue-btn rennedex-dialogue-btn-{key.ToLowerInvariant()}");
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close(reason)));
                builder.AddContent(33, L(key, key));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
