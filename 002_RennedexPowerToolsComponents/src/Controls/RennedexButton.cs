using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Rennedex.PowerTools.Components.Controls;

/// <summary>
/// A button with text and/or child content and an optional icon class; as a link when Mode is
/// HttpLink. ButtonBaseColor and ButtonFontColor override the variant's colours.
/// </summary>
public class RennedexButton : ComponentBase
{
    [Parameter] public string? Text { get; set; }
    /// <summary>Icon CSS classes, e.g. "bi bi-upload".</summary>
    [Parameter] public string? Icon { get; set; }
    [Parameter] public RennedexButtonIconPosition IconPosition { get; set; }
    [Parameter] public RennedexButtonVariant Variant { get; set; }
    [Parameter] public RennedexComponentSize Size { get; set; } = RennedexComponentSize.Medium;
    [Parameter] public RennedexButtonMode Mode { get; set; }
    [Parameter] public RennedexButtonTextStyle TextStyle { get; set; }
    /// <summary>Adds the animated-border classes for AnimationMode.</summary>
    [Parameter] public bool AnimatedBorder { get; set; }
    [Parameter] public RennedexButtonAnimationMode AnimationMode { get; set; }
    [Parameter] public string? Href { get; set; }
    [Parameter] public bool OpenInNewTab { get; set; }
    [Parameter] public string? ButtonBaseColor { get; set; }
    [Parameter] public string? ButtonFontColor { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string CssClass { get; set; } = "";
    [Parameter] public EventCallback OnClick { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    private string CssClasses
    {
        get
        {
            // TextOnly wins over Variant: a TextOnly button gets the text-only look whatever its
            // Variant is.
            var look = Mode == RennedexButtonMode.TextOnly ? "rennedex-button-textonly"
                : Variant == RennedexButtonVariant.Outlined ? "rennedex-button-outlined" : "rennedex-button-filled";
            // Any size other than Small or Large, including the Medium default, falls to the
            // medium class.
            var size = Size switch { RennedexComponentSize.Small => "rennedex-button-sm", RennedexComponentSize.Large => "rennedex-button-lg", _ => "rennedex-button-md" };
            var link = Mode == RennedexButtonMode.HttpLink ? " rennedex-button-link" : "";
            // The enum member's name, lower-cased, becomes the class suffix, so renaming a member
            // changes the CSS class the stylesheet must define.
            var animated = AnimatedBorder ? $" rennedex-button-animated rennedex-button-anim-{AnimationMode.ToString().ToLowerInvariant()}" : "";
            // Trim drops the trailing space when CssClass is empty.
            return $"rennedex-button {look} {size}{link}{animated} {CssClass}".Trim();
        }
    }

    /// <summary>An outlined button takes the base colour as its border and text; a filled one as its background.</summary>
    private string? ColorStyle
    {
        get
        {
            var style = "";
            if (!string.IsNullOrEmpty(ButtonBaseColor))
                style += Variant == RennedexButtonVariant.Outlined || Mode == RennedexButtonMode.TextOnly
                    ? $"border-color:{ButtonBaseColor};color:{ButtonBaseColor};"
                    : $"background-color:{ButtonBaseColor};border-color:{ButtonBaseColor};";
            // This is appended after the base colour, so for an outlined or text-only button this
            // color wins over the base colour.
            if (!string.IsNullOrEmpty(ButtonFontColor))
                style += $"color:{ButtonFontColor};";
            // Null rather than an empty string, so Blazor leaves the style attribute out.
            return style.Length > 0 ? style : null;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A disabled HttpLink renders as a button, so it drops its href and can carry the disabled
        // attribute.
        var isLink = Mode == RennedexButtonMode.HttpLink && !Disabled;
        builder.OpenElement(0, isLink ? "a" : "button");
        builder.AddAttribute(1, "class", CssClasses);
        builder.AddAttribute(2, "style", ColorStyle);
        if (isLink)
        {
            builder.AddAttribute(3, "href", Href);
            if (OpenInNewTab)
            {
                builder.AddAttribute(4, "target", "_blank");
                // Keeps the opened page from reaching this one through window.opener.
                builder.AddAttribute(5, "rel", "noopener noreferrer");
            }
        }
        else
        {
            builder.AddAttribute(6, "type", "button");
            // Blazor writes a boolean attribute only when it is true.
            builder.AddAttribute(7, "disabled", Disabled);
        }
        // OnClick is never raised while Disabled, whichever element was rendered.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => Disabled ? Task.CompletedTask : OnClick.InvokeAsync()));

        if (!string.IsNullOrEmpty(Icon) && IconPosition == RennedexButtonIconPosition.Left)
            AddIcon(builder, 9);
        if (!string.IsNullOrEmpty(Text))
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "rennedex-button-text");
            // Any other style gives null, so the span carries no style attribute.
            builder.AddAttribute(13, "style", TextStyle switch
            {
                RennedexButtonTextStyle.Bold => "font-weight:bold",
                RennedexButtonTextStyle.Italic => "font-style:italic",
                RennedexButtonTextStyle.BoldAndItalic => "font-weight:bold;font-style:italic",
                _ => null,
            });
            builder.AddContent(14, Text);
            builder.CloseElement();
        }
        builder.AddContent(15, ChildContent);
        if (!string.IsNullOrEmpty(Icon) && IconPosition == RennedexButtonIconPosition.Right)
            AddIcon(builder, 16);
        builder.CloseElement();
    }

    /// <summary>
    /// This uses sequence and sequence + 1. The callers pass 9 and 16 so neither overlaps the text
    /// span's 11 to 14 or the child content's 15.
    /// </summary>
    private void AddIcon(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenElement(sequence, "i");
        builder.AddAttribute(sequence + 1, "class", $"rennedex-button-icon {Icon}");
        builder.CloseElement();
    }
}
