/*
 * Builds the menu part of the app framework shell. It cascades itself to the child items and
 * renders their markup once inside a hidden div, so that each item registers during
 * initialization. It then draws the registered items itself as list entries in a ul, between an
 * optional header block and an optional footer block. Registering or removing an item queues a
 * menu re-render, so the visible list catches up on the render after the items initialize. The
 * layout variant comes from the cascaded framework parent. The color and font parameters become
 * inline styles, or fallbacks that the items read.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Rennedex.PowerTools.Components.Tools
{
    /// <summary>
    /// Sidebar/menu shell. Child <see cref="RennedexAppFrameworkMenuItem"/>s are rendered once in a
    /// hidden registry element, where they register themselves, and the shell then renders them
    /// in one list.
    /// </summary>
    public class RennedexAppFrameworkMenu : ComponentBase
    {
        [Parameter] public RenderFragment?       ChildContent     { get; set; }
        [Parameter] public RenderFragment?       HeaderTemplate   { get; set; }
        [Parameter] public RenderFragment?       FooterTemplate   { get; set; }

        [Parameter] public string? BackgroundColor      { get; set; }
        [Parameter] public string? TextColor            { get; set; }
        [Parameter] public string? HoverBackgroundColor { get; set; }
        [Parameter] public string? ActiveBackgroundColor{ get; set; }
        [Parameter] public string? ActiveTextColor      { get; set; }

        [Parameter] public string? FontFamily  { get; set; }
        [Parameter] public string? FontSize    { get; set; }
        [Parameter] public string? FontWeight  { get; set; }
        [Parameter] public string? Gap         { get; set; }
        [Parameter] public string? Padding     { get; set; }

        /// <summary>
        /// Supplies the layout variant; when no framework cascades a value, the menu behaves as a
        /// sidebar.
        /// </summary>
        [CascadingParameter] public RennedexAppFramework? Parent { get; set; }

        /// <summary>
        /// Registered top-level items, kept in registration order, which is also the order they are
        /// drawn in the list.
        /// </summary>
        private readonly List<RennedexAppFrameworkMenuItem> _items = new();

        private const string StyleMarkup = """
            <style>
                .rennedex-appfw-menu {
                    list-style: none;
                    margin: 0;
                    padding: 8px;
                    display: flex;
                    flex-direction: column;
                    gap: 2px;
                }
                .rennedex-appfw-menu-li { margin: 0; padding: 0; }

                /* Top-strip variant — horizontal.
                   No overflow clipping: a clipped list container would cut off any submenu
                   that drops below the strip, and the request is for the top menu to have
                   no scrollbars in any direction. Items must therefore fit horizontally. */
                .rennedex-appfw-menu-top {
                    flex-direction: row;
                    align-items: center;
                    gap: 4px;
                    padding: 6px 8px;
                    overflow: visible;
                    flex-wrap: nowrap;
                }
                .rennedex-appfw-menu-top .rennedex-appfw-menu-li { flex: 0 0 auto; }

                /* Bottom-bar variant — equal-width icons across the full width */
                .rennedex-appfw-menu-bottom {
                    flex-direction: row;
                    gap: 0;
                    padding: 0;
                    height: 100%;
                    align-items: stretch;
                }
                .rennedex-appfw-menu-bottom .rennedex-appfw-menu-li {
                    flex: 1 1 0;
                    display: flex;
                }

                .rennedex-appfw-menu-header,
                .rennedex-appfw-menu-footer {
                    padding: 12px;
                }
                .rennedex-appfw-menu-footer {
                    border-top: 1px solid var(--isa-appfw-border, #dee2e6);
                    margin-top: auto;
                }
            </style>
            """;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The cascade is fixed because its value is always this same instance, so descendants
            // need no change notifications. Items at every depth receive it as ParentMenu.
            builder.OpenComponent<CascadingValue<RennedexAppFrameworkMenu>>(0);
            builder.AddComponentParameter(1, nameof(CascadingValue<RennedexAppFrameworkMenu>.Value), this);
            builder.AddComponentParameter(2, nameof(CascadingValue<RennedexAppFrameworkMenu>.IsFixed), true);
            builder.AddComponentParameter(3, nameof(CascadingValue<RennedexAppFrameworkMenu>.ChildContent), (RenderFragment)BuildMenuContent);
            builder.CloseComponent();

            // The stylesheet comes after the cascading value, so its sequence numbers continue
            // after those used inside BuildMenuContent.
            builder.AddMarkupContent(22, "\n\n");
            builder.AddMarkupContent(23, StyleMarkup);
        }

        private void BuildMenuContent(RenderTreeBuilder builder)
        {
            // Hidden registry: children render here once so they can register with the menu.
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "rennedex-appfw-menu-registry");
            builder.AddAttribute(6, "style", "display:none;");
            builder.AddContent(7, ChildContent);
            builder.CloseElement();

            if (HeaderTemplate is not null)
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "rennedex-appfw-menu-header");
                builder.AddContent(10, HeaderTemplate);
                builder.CloseElement();
            }

            builder.OpenElement(11, "ul");
            builder.AddAttribute(12, "class", "rennedex-appfw-menu " + VariantCssClass);
            builder.AddAttribute(13, "role", "menu");
            builder.AddAttribute(14, "style", MenuStyle);
            // Each item's visible markup is produced here by calling its Render fragment, so that
            // markup belongs to this component's render tree. An item's state change therefore
            // shows only when the menu re-renders, which is why items call RequestRender. On the
            // first render this loop draws nothing, because items register only while the hidden
            // registry above is being initialized.
            foreach (var item in _items)
            {
                builder.OpenElement(15, "li");
                builder.AddAttribute(16, "role", "none");
                builder.AddAttribute(17, "class", "rennedex-appfw-menu-li");
                builder.AddContent(18, item.Render());
                builder.CloseElement();
            }
            builder.CloseElement();

            if (FooterTemplate is not null)
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "rennedex-appfw-menu-footer");
                builder.AddContent(21, FooterTemplate);
                builder.CloseElement();
            }
        }

        /// <summary>Which side of the shell this menu is mounted on. Derived from Parent.</summary>
        public RennedexAppFrameworkMenuVariant Variant =>
            Parent?.CurrentMenuVariant ?? RennedexAppFrameworkMenuVariant.Sidebar;

        /// <summary>
        /// The default arm covers Sidebar and any other value.
        /// </summary>
        private string VariantCssClass => Variant switch
        {
            RennedexAppFrameworkMenuVariant.TopStrip  => "rennedex-appfw-menu-top",
            RennedexAppFrameworkMenuVariant.BottomBar => "rennedex-appfw-menu-bottom",
            _                                        => "rennedex-appfw-menu-side"
        };

        private string? MenuStyle
        {
            get
            {
                // Declarations are appended in a fixed order, with the values taken verbatim. For
                // example, BackgroundColor "#222" and Gap "4px" give "background:#222;gap:4px;".
                // With nothing set, the result is an empty string.
                var b = new System.Text.StringBuilder();
                if (!string.IsNullOrEmpty(BackgroundColor)) b.Append($"background:{BackgroundColor};");
                if (!string.IsNullOrEmpty(TextColor))       b.Append($"color:{TextColor};");
                if (!string.IsNullOrEmpty(FontFamily))      b.Append($"font-family:{FontFamily};");
                if (!string.IsNullOrEmpty(FontSize))        b.Append($"font-size:{FontSize};");
                if (!string.IsNullOrEmpty(FontWeight))      b.Append($"font-weight:{FontWeight};");
                if (!string.IsNullOrEmpty(Gap))             b.Append($"gap:{Gap};");
                if (!string.IsNullOrEmpty(Padding))         b.Append($"padding:{Padding};");
                return b.ToString();
            }
        }

        /// <summary>
        /// Menu-wide hover and active colors, exposed so that each item's ItemStyle can fall back
        /// to them when the item leaves its own value null.
        /// </summary>
        internal string? HoverBackgroundColorResolved => HoverBackgroundColor;
        internal string? ActiveBackgroundColorResolved => ActiveBackgroundColor;
        internal string? ActiveTextColorResolved => ActiveTextColor;

        /// <summary>Registers a child item. Called from <see cref="RennedexAppFrameworkMenuItem.OnInitialized"/>.</summary>
        internal void AddItem(RennedexAppFrameworkMenuItem item)
        {
            // The containment check keeps one entry per instance even if registration runs twice.
            // InvokeAsync routes StateHasChanged through the component's dispatcher, and the new
            // item appears in the list on that re-render.
            if (!_items.Contains(item))
            {
                _items.Add(item);
                InvokeAsync(StateHasChanged);
            }
        }

        internal void RemoveItem(RennedexAppFrameworkMenuItem item)
        {
            // A re-render is queued only when the item was actually in the list.
            if (_items.Remove(item))
                InvokeAsync(StateHasChanged);
        }

        /// <summary>Used by nested items so parent state changes trigger a re-render.</summary>
        internal void RequestRender() => InvokeAsync(StateHasChanged);
    }
}
