/*
 * Renders a floating action button that opens a popover menu of caller-supplied content, but only
 * when the cascaded device class is not Desktop. A private open flag is flipped by the button, and
 * cleared by a backdrop click or by Escape on the button or the popover. The handlers are wrapped
 * in event callbacks bound to this component, so each one re-renders it. The popover stays in the
 * tree and is shown or hidden through CSS modifier classes. The device class also chooses between
 * a mobile bottom sheet and a popup beside the button, and an inline style block is emitted on
 * every render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Rennedex.PowerTools.Components.Common;

public class RennedexFloatingActionMenu : ComponentBase
{
    /// <summary>
    /// Matched by name, so only a cascading value published under this exact name reaches it;
    /// otherwise the property keeps its default enum value.
    /// </summary>
    [CascadingParameter(Name = "RennedexDeviceClass")]
    public RennedexDeviceClass DeviceClass { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string Icon { get; set; } = "bi bi-three-dots";
    [Parameter] public string Label { get; set; } = "";
    /// <summary>
    /// Unset positions keep the enum default, which PositionCss treats like any unlisted value.
    /// </summary>
    [Parameter] public RennedexFloatingActionMenuPosition Position { get; set; }
    [Parameter] public string CssClass { get; set; } = "";

    /// <summary>
    /// Only Toggle, Close and the two Escape handlers change this flag; it is never reset when
    /// parameters change.
    /// </summary>
    private bool _isOpen = false;

    /// <summary>
    /// Any value not listed falls back to bottom-right, so TopLeft gives "rennedex-fam-pos-tl" and
    /// every other unknown value gives "rennedex-fam-pos-br".
    /// </summary>
    private string PositionCss => Position switch
    {
        RennedexFloatingActionMenuPosition.BottomLeft => "rennedex-fam-pos-bl",
        RennedexFloatingActionMenuPosition.TopRight   => "rennedex-fam-pos-tr",
        RennedexFloatingActionMenuPosition.TopLeft    => "rennedex-fam-pos-tl",
        _                                            => "rennedex-fam-pos-br"
    };

    /// <summary>
    /// On mobile the root is padded by the browser's bottom safe-area inset, with 0 when the
    /// environment variable is absent.
    /// </summary>
    private string RootStyle => DeviceClass == RennedexDeviceClass.Mobile
        ? "padding-bottom: env(safe-area-inset-bottom, 0);"
        : "";

    private void Toggle() => _isOpen = !_isOpen;
    private void Close()  => _isOpen = false;

    /// <summary>
    /// Only Escape is handled; every other key leaves the menu as it is.
    /// </summary>
    private void HandleFabKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") _isOpen = false;
    }

    private void HandlePopoverKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") _isOpen = false;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The menu is only shown on non-desktop devices
        if (DeviceClass != RennedexDeviceClass.Desktop)
        {
            // The backdrop is a fixed full-viewport layer at z-index 1042, just under the root at
            // 1043, so a click anywhere outside the menu lands on it and closes the menu.
            if (_isOpen)
            {
                // Sequence numbers are literal constants, so the renderer can match each element
                // across renders even when the backdrop block appears or disappears.
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "rennedex-fam-backdrop");
                builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                builder.CloseElement();
            }

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", $"rennedex-fam-root {PositionCss} {CssClass}");
            builder.AddAttribute(5, "style", RootStyle);

            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "class", "rennedex-fam-fab " + (_isOpen ? "rennedex-fam-fab--open" : ""));
            builder.AddAttribute(8, "type", "button");
            // A null or empty Label falls back to "Open menu", so the button always has an
            // accessible name.
            builder.AddAttribute(9, "aria-label", string.IsNullOrEmpty(Label) ? "Open menu" : Label);
            // Kept in step with _isOpen so assistive technology reports the current state after
            // each toggle.
            builder.AddAttribute(10, "aria-expanded", _isOpen ? "true" : "false");
            builder.AddAttribute(11, "aria-haspopup", "true");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
            builder.AddAttribute(13, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleFabKeyDown));
            builder.OpenElement(14, "i");
            builder.AddAttribute(15, "class", Icon);
            builder.AddAttribute(16, "aria-hidden", "true");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(17, "\n\n        ");

            // Mobile gets a fixed bottom sheet that slides up from the screen edge; any other
            // non-desktop class, such as tablet, gets a popup anchored to the button.
            var popoverKind = DeviceClass == RennedexDeviceClass.Mobile
                ? "rennedex-fam-popover--sheet"
                : "rennedex-fam-popover--popup";
            builder.OpenElement(18, "div");
            // The popover is rendered even while closed. Without the open modifier it has opacity
            // 0 and pointer-events none, so child content stays mounted and keeps its state
            // between toggles.
            builder.AddAttribute(19, "class", $"rennedex-fam-popover {popoverKind} " + (_isOpen ? "rennedex-fam-popover--open" : ""));
            builder.AddAttribute(20, "role", "menu");
            builder.AddAttribute(21, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandlePopoverKeyDown));
            // A null ChildContent renders nothing, which leaves an empty popover.
            builder.AddContent(22, ChildContent);
            builder.CloseElement();

            builder.CloseElement();
        }

        // This sits outside the device check, so desktop renders receive only this style block and
        // no menu markup.
        builder.AddMarkupContent(23, StyleMarkup);
    }

    /// <summary>
    /// The popup offset of 3.25rem plus 0.75rem equals the button's 3.25rem size plus a gap. The
    /// position classes then move the popup to the left edge or below the button for the left- and
    /// top-anchored variants. Each variable carries a fallback colour or radius.
    /// </summary>
    private const string StyleMarkup = """
        <style>
            /* ── Backdrop ────────────────────────────────────────────────────────── */
            .rennedex-fam-backdrop {
                position: fixed;
                inset: 0;
                z-index: 1042;
            }

            /* ── Root anchor ─────────────────────────────────────────────────────── */
            .rennedex-fam-root {
                position: fixed;
                z-index: 1043;
            }

            .rennedex-fam-pos-br { bottom: 1.25rem; right: 1.25rem; }
            .rennedex-fam-pos-bl { bottom: 1.25rem; left: 1.25rem;  }
            .rennedex-fam-pos-tr { top: 1.25rem;    right: 1.25rem; }
            .rennedex-fam-pos-tl { top: 1.25rem;    left: 1.25rem;  }

            /* ── FAB button ──────────────────────────────────────────────────────── */
            .rennedex-fam-fab {
                width: 3.25rem;
                height: 3.25rem;
                border-radius: 50%;
                border: none;
                background-color: var(--isa-color-primary, #0d6efd);
                color: #fff;
                display: flex;
                align-items: center;
                justify-content: center;
                font-size: 1.25rem;
                cursor: pointer;
                box-shadow: 0 4px 12px rgba(0, 0, 0, 0.22);
                transition: transform 220ms ease-out, background-color 220ms ease-out;
                position: relative;
                z-index: 1;
            }

            .rennedex-fam-fab:hover {
                background-color: var(--isa-color-primary-hover, #0b5ed7);
            }

            .rennedex-fam-fab--open {
                transform: rotate(45deg);
            }

            /* ── Popover shared ──────────────────────────────────────────────────── */
            .rennedex-fam-popover {
                position: absolute;
                background-color: var(--isa-color-bg, #fff);
                border: 1px solid var(--isa-color-border, #dee2e6);
                border-radius: var(--isa-border-radius-lg, 0.75rem);
                box-shadow: 0 8px 32px rgba(0, 0, 0, 0.18);
                overflow: hidden;
                pointer-events: none;
                opacity: 0;
                transition: transform 220ms ease-out, opacity 220ms ease-out;
            }

            .rennedex-fam-popover--open {
                pointer-events: all;
                opacity: 1;
            }

            /* ── Tablet popover: slides up from the FAB ──────────────────────────── */
            .rennedex-fam-popover--popup {
                bottom: calc(3.25rem + 0.75rem);  /* above FAB */
                right: 0;
                min-width: 200px;
                max-width: 280px;
                transform: translateY(12px);
            }

            .rennedex-fam-popover--popup.rennedex-fam-popover--open {
                transform: translateY(0);
            }

            /* Position override for left-anchored FABs */
            .rennedex-fam-pos-bl .rennedex-fam-popover--popup,
            .rennedex-fam-pos-tl .rennedex-fam-popover--popup {
                right: auto;
                left: 0;
            }

            /* Position override for top-anchored FABs */
            .rennedex-fam-pos-tr .rennedex-fam-popover--popup,
            .rennedex-fam-pos-tl .rennedex-fam-popover--popup {
                bottom: auto;
                top: calc(3.25rem + 0.75rem);
                transform: translateY(-12px);
            }

            .rennedex-fam-pos-tr .rennedex-fam-popover--popup.rennedex-fam-popover--open,
            .rennedex-fam-pos-tl .rennedex-fam-popover--popup.rennedex-fam-popover--open {
                transform: translateY(0);
            }

            /* ── Mobile: bottom-sheet style popover ──────────────────────────────── */
            .rennedex-fam-popover--sheet {
                position: fixed;
                left: 0;
                right: 0;
                bottom: 0;
                max-height: 55vh;
                overflow-y: auto;
                border-radius: var(--isa-border-radius-lg, 0.75rem) var(--isa-border-radius-lg, 0.75rem) 0 0;
                transform: translateY(100%);
            }

            .rennedex-fam-popover--sheet.rennedex-fam-popover--open {
                transform: translateY(0);
            }
        </style>
        """;
}
