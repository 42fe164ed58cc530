/*
 * Defines one menu entry that both registers itself and draws itself. Each item cascades itself
 * and renders its child content in a hidden div. Nested items initialize there and register with
 * the nearest parent item, while top-level items register with the menu. The visible button, icon,
 * text, badge, chevron and expanded sub-list are not part of the item's own output: they come from
 * Render(), which the menu calls for top-level items and each parent item calls for its children.
 * Because of that, any state change must also re-render the menu, which AddChild, RemoveChild and
 * HandleClickAsync request through ParentMenu.
 */
using Rennedex.PowerTools.Components.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Rennedex.PowerTools.Components.Tools
{
    /// <summary>
    /// Dispose undoes the registration made in OnInitialized, so a removed item drops out of the
    /// menu list or out of its parent's child list.
    /// </summary>
    public class RennedexAppFrameworkMenuItem : ComponentBase, IDisposable
    {
        [Inject] private NavigationManager NavigationManager { get; set; } = default!;

        [Parameter] public string                  Text            { get; set; } = "";
        [Parameter] public string?                 Icon            { get; set; }
        [Parameter] public RenderFragment?         IconRenderFragment { get; set; }
        [Parameter] public string?                 Href            { get; set; }
        [Parameter] public bool                    IsActive        { get; set; }
        [Parameter] public EventCallback<bool>     IsActiveChanged { get; set; }
        [Parameter] public EventCallback           OnClick         { get; set; }
        [Parameter] public bool                    Disabled        { get; set; }
        [Parameter] public string?                 Badge           { get; set; }
        [Parameter] public string?                 BadgeColor      { get; set; }
        [Parameter] public string?                 BadgeTextColor  { get; set; }
        [Parameter] public RenderFragment?         ChildContent    { get; set; }

        [Parameter] public string?                 BackgroundColor { get; set; }
        [Parameter] public string?                 TextColor       { get; set; }
        [Parameter] public string?                 HoverBackgroundColor { get; set; }
        [Parameter] public string?                 ActiveBackgroundColor{ get; set; }
        [Parameter] public string?                 ActiveTextColor      { get; set; }
        [Parameter] public string?                 FontFamily      { get; set; }
        [Parameter] public string?                 FontSize        { get; set; }
        [Parameter] public string?                 FontWeight      { get; set; }
        [Parameter] public string?                 BorderRadius    { get; set; }
        [Parameter] public string?                 Padding         { get; set; }
        [Parameter] public string?                 CssClass        { get; set; }

        /// <summary>Start expanded if this item has children. Ignored on leaf items.</summary>
        [Parameter] public bool DefaultExpanded { get; set; } = true;

        /// <summary>
        /// The menu cascades to every item at any depth. ParentItem is the cascade of the closest
        /// enclosing item and is null for top-level items.
        /// </summary>
        [CascadingParameter] public RennedexAppFrameworkMenu?     ParentMenu { get; set; }
        [CascadingParameter] public RennedexAppFrameworkMenuItem? ParentItem { get; set; }

        /// <summary>
        /// Registered nested items in registration order; any entry here makes this a parent item
        /// with a toggle and a sub-list.
        /// </summary>
        private readonly List<RennedexAppFrameworkMenuItem> _children = new();

        /// <summary>
        /// _expanded starts from DefaultExpanded and flips on each click of a parent item;
        /// _registered records whether Dispose has anything to undo.
        /// </summary>
        private bool _expanded;
        private bool _registered;

        private const string StyleMarkup = """
            <style>
                .rennedex-appfw-menu-item {
                    --isa-appfw-item-hover: var(--isa-appfw-menu-hover, #e9ecef);
                    /* RennedexIcon reads --isa-color-text from whatever scope themed it (the outer demo
                       theme, in our case). Redefine it here so icons inside menu items follow the
                       menu's own foreground colour instead of the outer body text colour — otherwise
                       Dark theme produces light icons on a still-light menu surface. */
                    --isa-color-text: var(--isa-appfw-menu-fg, #212529);
                    color: var(--isa-appfw-menu-fg, #212529);
                    position: relative;
                }
                .rennedex-appfw-menu-item-btn {
                    appearance: none;
                    background: transparent;
                    border: 0;
                    color: inherit;
                    text-align: left;
                    font: inherit;
                    width: 100%;
                    padding: 8px 12px;
                    display: flex;
                    align-items: center;
                    gap: 10px;
                    cursor: pointer;
                    border-radius: var(--isa-appfw-radius, 0.25rem);
                    transition: background 0.12s ease, color 0.12s ease;
                }
                .rennedex-appfw-menu-item-btn:hover:not(:disabled) {
                    background: var(--isa-appfw-item-hover);
                }
                .rennedex-appfw-menu-item-btn:focus-visible {
                    outline: 2px solid var(--isa-appfw-menu-active, #0d6efd);
                    outline-offset: 1px;
                }
                .rennedex-appfw-menu-item-active {
                    /* Active item sits on the accent fill — icons + text both go to active-fg. */
                    --isa-color-text: var(--isa-appfw-menu-active-fg, #ffffff);
                    color: var(--isa-appfw-menu-active-fg, #ffffff);
                }
                .rennedex-appfw-menu-item-active > .rennedex-appfw-menu-item-btn {
                    background: var(--isa-appfw-menu-active, #0d6efd);
                    color: var(--isa-appfw-menu-active-fg, #fff);
                    font-weight: 600;
                }
                .rennedex-appfw-menu-item-disabled > .rennedex-appfw-menu-item-btn {
                    opacity: 0.55;
                    cursor: not-allowed;
                }
                .rennedex-appfw-menu-item-icon {
                    display: inline-flex;
                    align-items: center;
                    justify-content: center;
                    flex: 0 0 auto;
                    width: 18px;
                }
                .rennedex-appfw-menu-item-text {
                    flex: 1 1 auto;
                    white-space: nowrap;
                    overflow: hidden;
                    text-overflow: ellipsis;
                }
                .rennedex-appfw-menu-item-badge {
                    flex: 0 0 auto;
                    font-size: 0.72em;
                    padding: 1px 6px;
                    border-radius: 999px;
                    font-weight: 600;
                    line-height: 1.4;
                }
                .rennedex-appfw-menu-item-chev {
                    font-size: 0.8em;
                    opacity: 0.7;
                    transition: transform 0.15s ease;
                }
                .rennedex-appfw-menu-item-chev[data-open="true"] {
                    transform: rotate(180deg);
                }

                .rennedex-appfw-menu-sub {
                    list-style: none;
                    margin: 2px 0 4px 22px;
                    padding: 0;
                    display: flex;
                    flex-direction: column;
                    gap: 2px;
                    border-left: 1px solid var(--isa-appfw-border, #dee2e6);
                    padding-left: 6px;
                }

                /* Top-strip variant */
                .rennedex-appfw-menu-item-top > .rennedex-appfw-menu-item-btn {
                    padding: 6px 12px;
                }
                .rennedex-appfw-menu-item-top.rennedex-appfw-menu-item-parent .rennedex-appfw-menu-sub {
                    position: absolute;
                    top: 100%;
                    left: 0;
                    margin: 0;
                    padding: 6px;
                    background: var(--isa-appfw-menu-bg, #f8f9fa);
                    border: 1px solid var(--isa-appfw-border, #dee2e6);
                    border-radius: var(--isa-appfw-radius, 0.25rem);
                    box-shadow: 0 6px 18px rgba(0, 0, 0, 0.12);
                    min-width: 200px;
                    z-index: 50;
                }

                /* Bottom-bar variant — column layout, icon over label.
                   Padding + margin are driven by --isa-appfw-bottom-item-* (set on the shell root),
                   so consumers can tune the strip via RennedexAppFramework's BottomItemPadding /
                   BottomItemMargin parameters without forking CSS. */
                .rennedex-appfw-menu-item-bottom {
                    width: 100%;
                    height: 100%;
                    margin: var(--isa-appfw-bottom-item-margin, 0);
                }
                .rennedex-appfw-menu-item-bottom > .rennedex-appfw-menu-item-btn {
                    flex-direction: column;
                    gap: 2px;
                    padding: var(--isa-appfw-bottom-item-padding, 6px 4px);
                    border-radius: 0;
                    height: 100%;
                    justify-content: center;
                }
                .rennedex-appfw-menu-item-bottom .rennedex-appfw-menu-item-icon {
                    width: auto;
                    font-size: 1.25em;
                }
                .rennedex-appfw-menu-item-bottom .rennedex-appfw-menu-item-text {
                    font-size: 0.72em;
                    white-space: nowrap;
                }
                .rennedex-appfw-menu-item-bottom.rennedex-appfw-menu-item-active {
                    /* Bottom-bar active uses transparent fill + accent text/icons (with a top accent bar). */
                    --isa-color-text: var(--isa-appfw-menu-active, #0d6efd);
                    color: var(--isa-appfw-menu-active, #0d6efd);
                }
                .rennedex-appfw-menu-item-bottom.rennedex-appfw-menu-item-active > .rennedex-appfw-menu-item-btn {
                    background: transparent;
                    color: var(--isa-appfw-menu-active, #0d6efd);
                }
                .rennedex-appfw-menu-item-bottom.rennedex-appfw-menu-item-active > .rennedex-appfw-menu-item-btn::after {
                    content: "";
                    position: absolute;
                    top: 0;
                    left: 25%;
                    right: 25%;
                    height: 3px;
                    background: var(--isa-appfw-menu-active, #0d6efd);
                    border-radius: 0 0 3px 3px;
                }
            </style>
            """;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Cascades this item, so items written inside its ChildContent receive it as
            // ParentItem and register as its children.
            builder.OpenComponent<CascadingValue<RennedexAppFrameworkMenuItem>>(0);
            builder.AddComponentParameter(1, nameof(CascadingValue<RennedexAppFrameworkMenuItem>.Value), this);
            builder.AddComponentParameter(2, nameof(CascadingValue<RennedexAppFrameworkMenuItem>.IsFixed), false);
            builder.AddComponentParameter(3, nameof(CascadingValue<RennedexAppFrameworkMenuItem>.ChildContent), (RenderFragment)BuildRegistryContent);
            builder.CloseComponent();

            // Sequence numbers 4 to 6 are used inside BuildRegistryContent, so the stylesheet
            // continues at 7. Every item instance emits this same style block.
            builder.AddMarkupContent(7, "\n\n\n");
            builder.AddMarkupContent(8, StyleMarkup);
        }

        private void BuildRegistryContent(RenderTreeBuilder builder)
        {
            // Hidden: child items only render here to register with this item.
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", "display:none;");
            builder.AddContent(6, ChildContent);
            builder.CloseElement();
        }

        /// <summary>
        /// Reflects registration only, so an item counts as a leaf until its nested items have
        /// initialized and called AddChild.
        /// </summary>
        private bool HasChildren => _children.Count > 0;

        /// <summary>The F/W root that's driving this item's variant. ParentMenu is set
        /// on every item (top-level included); ParentItem is set only on children.</summary>
        private RennedexAppFramework? Root => ParentMenu?.Parent;

        /// <summary>
        /// Read through the menu's framework parent; with no framework, the item lays out as a
        /// sidebar entry.
        /// </summary>
        private RennedexAppFrameworkMenuVariant Variant =>
            Root?.CurrentMenuVariant ?? RennedexAppFrameworkMenuVariant.Sidebar;

        private bool IsBottomBar => Variant == RennedexAppFrameworkMenuVariant.BottomBar;
        private bool IsTopStrip  => Variant == RennedexAppFrameworkMenuVariant.TopStrip;

        protected override void OnInitialized()
        {
            // Read only once here, so later changes to DefaultExpanded do not change the current
            // expansion state.
            _expanded = DefaultExpanded;

            // Nested items register with their parent item; top-level items with the menu.
            if (ParentItem is not null)
            {
                // ParentItem is checked first because nested items also receive ParentMenu from
                // the menu's cascade; registering with both would draw the item twice, once in the
                // menu list and once in the sub-list.
                ParentItem.AddChild(this);
                _registered = true;
            }
            else if (ParentMenu is not null)
            {
                ParentMenu.AddItem(this);
                _registered = true;
            }
        }

        public void Dispose()
        {
            // An item that found neither parent never registered, so there is nothing to remove.
            if (!_registered) return;
            // Uses the same precedence as OnInitialized, so removal reaches the list the item was
            // added to.
            if (ParentItem is not null)      ParentItem.RemoveChild(this);
            else if (ParentMenu is not null) ParentMenu.RemoveItem(this);
        }

        internal void AddChild(RennedexAppFrameworkMenuItem child)
        {
            // The menu re-render is needed because sub-lists are drawn inside the menu's tree
            // through Render(). Duplicate registrations are ignored.
            if (!_children.Contains(child))
            {
                _children.Add(child);
                ParentMenu?.RequestRender();
                InvokeAsync(StateHasChanged);
            }
        }

        internal void RemoveChild(RennedexAppFrameworkMenuItem child)
        {
            // Re-renders are requested only when the child was actually present and removed.
            if (_children.Remove(child))
            {
                ParentMenu?.RequestRender();
                InvokeAsync(StateHasChanged);
            }
        }

        private async Task HandleClickAsync()
        {
            // Disabled items ignore clicks entirely: no toggle, no callbacks and no navigation.
            if (Disabled) return;

            // Parent items toggle here. A parent with an Href still does not navigate, because the
            // navigation step below requires a leaf.
            if (HasChildren)
            {
                _expanded = !_expanded;
                // The button is drawn by the menu, so the menu re-renders.
                ParentMenu?.RequestRender();
            }

            // OnClick is awaited before the active-state change and navigation, so its work
            // finishes first.
            if (OnClick.HasDelegate)
                await OnClick.InvokeAsync();

            if (IsActiveChanged.HasDelegate)
            {
                // IsActive is set locally so the item draws as active right away, before the bound
                // owner passes the value back; the owner is then informed through IsActiveChanged.
                IsActive = true;
                ParentMenu?.RequestRender();
                await IsActiveChanged.InvokeAsync(true);
            }

            // Navigation happens only for leaves. forceLoad false keeps it within client-side
            // routing, and replace false adds a history entry.
            if (!HasChildren && !string.IsNullOrEmpty(Href))
            {
                NavigationManager.NavigateTo(Href, forceLoad: false, replace: false);
                // Tell the F/W shell that a leaf item was activated.
                Root?.NotifyMenuItemActivated();
            }
        }

        /// <summary>
        /// True when <see cref="Href"/> is set and its path component matches the
        /// current URL (case-insensitive, ignoring the query string).
        /// Auto-activates the item without the caller having to drive state — a
        /// menu item pointing at the current page should always look "chosen" on
        /// first render. Explicit <see cref="IsActive"/> still works as an additive
        /// signal for pages that want to override or drive non-URL active state.
        /// </summary>
        private bool IsAutoActive
        {
            get
            {
                if (string.IsNullOrEmpty(Href)) return false;

                try
                {
                    // Example: if BaseUri is X + "/app/", it trims to X + "/app". A current Uri of
                    // X + "/app/Home?tab=2" becomes "/Home?tab=2" and then "/Home". Href "Home" is
                    // prefixed to "/Home", so the item is active. When the current URI does not
                    // start with the base, the whole absolute URI is compared, and a
                    // slash-prefixed target cannot equal it.
                    var baseUri = NavigationManager.BaseUri.TrimEnd('/');
                    var currentUri = NavigationManager.Uri;

                    // Strip the scheme+host so the comparison is relative to the
                    // site root — Href="/Home" matches BaseUri + "/Home".
                    var currentPath = currentUri.StartsWith(baseUri, StringComparison.OrdinalIgnoreCase)
                        ? currentUri[baseUri.Length..]
                        : currentUri;

                    // Drop a trailing query string.
                    var q = currentPath.IndexOf('?');
                    if (q >= 0) currentPath = currentPath[..q];

                    // An Href without a leading slash is treated as root-relative, and the
                    // comparison ignores case. Href "/" matches only when the remaining path is
                    // exactly "/".
                    var target = Href!.StartsWith("/") ? Href! : "/" + Href;
                    return string.Equals(currentPath, target, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    // Any exception while reading or slicing the URIs is treated as not active.
                    return false;
                }
            }
        }

        private string ItemClass
        {
            get
            {
                // Explicit IsActive and URL matching are combined with OR, so either one marks the
                // item active.
                var isActive = IsActive || IsAutoActive;
                var parts = new List<string> { "rennedex-appfw-menu-item" };
                if (isActive)      parts.Add("rennedex-appfw-menu-item-active");
                if (Disabled)      parts.Add("rennedex-appfw-menu-item-disabled");
                if (IsBottomBar)   parts.Add("rennedex-appfw-menu-item-bottom");
                if (IsTopStrip)    parts.Add("rennedex-appfw-menu-item-top");
                if (HasChildren)   parts.Add("rennedex-appfw-menu-item-parent");
                if (!string.IsNullOrEmpty(CssClass)) parts.Add(CssClass);
                // Example: an active leaf in the bottom bar with CssClass "x" gives
                // "rennedex-appfw-menu-item rennedex-appfw-menu-item-active
                // rennedex-appfw-menu-item-bottom x".
                return string.Join(' ', parts);
            }
        }

        /// <summary>Per-item style falls back through item → parent menu.</summary>
        private string? ItemStyle
        {
            get
            {
                var b = new System.Text.StringBuilder();
                var isActive = IsActive || IsAutoActive;

                var bg   = BackgroundColor;
                var fg   = TextColor;
                if (isActive)
                {
                    // When the item is active, each color falls back from the item's active value,
                    // to the menu's active value, to the item's normal color. For example,
                    // BackgroundColor "#eee" with only the menu's ActiveBackgroundColor "#0d6efd"
                    // gives background:#0d6efd. An empty string stops the ?? chain, and then no
                    // declaration is written.
                    bg = ActiveBackgroundColor ?? ParentMenu?.ActiveBackgroundColorResolved ?? bg;
                    fg = ActiveTextColor       ?? ParentMenu?.ActiveTextColorResolved       ?? fg;
                }
                if (!string.IsNullOrEmpty(bg)) b.Append($"background:{bg};");
                if (!string.IsNullOrEmpty(fg)) b.Append($"color:{fg};");

                // Hover goes through a CSS variable — no JS needed.
                var hover = HoverBackgroundColor ?? ParentMenu?.HoverBackgroundColorResolved;
                // Setting the variable inline on the item's div overrides the default declared in
                // .rennedex-appfw-menu-item, and the button's :hover rule reads it from there.
                if (!string.IsNullOrEmpty(hover)) b.Append($"--isa-appfw-item-hover:{hover};");

                // Font, radius and padding go on the outer div, not on the button; the button
                // keeps its own padding from the stylesheet.
                if (!string.IsNullOrEmpty(FontFamily))   b.Append($"font-family:{FontFamily};");
                if (!string.IsNullOrEmpty(FontSize))     b.Append($"font-size:{FontSize};");
                if (!string.IsNullOrEmpty(FontWeight))   b.Append($"font-weight:{FontWeight};");
                if (!string.IsNullOrEmpty(BorderRadius)) b.Append($"border-radius:{BorderRadius};");
                if (!string.IsNullOrEmpty(Padding))       b.Append($"padding:{Padding};");

                return b.ToString();
            }
        }

        /// <summary>
        /// Returns a fragment that runs inside whichever render tree adds it: the menu's for
        /// top-level items, or the parent item's fragment for nested ones. It reads the current
        /// state each time it runs.
        /// </summary>
        internal RenderFragment Render() => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", ItemClass);
            builder.AddAttribute(2, "style", ItemStyle);

            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "class", "rennedex-appfw-menu-item-btn");
            builder.AddAttribute(6, "role", "menuitem");
            // A false value makes the renderer omit the disabled attribute, and null values leave
            // out aria-current and aria-expanded. aria-expanded therefore appears only on parent
            // items.
            builder.AddAttribute(7, "disabled", Disabled);
            builder.AddAttribute(8, "aria-current", (IsActive || IsAutoActive) ? "page" : null);
            builder.AddAttribute(9, "aria-expanded",
                HasChildren ? (_expanded ? "true" : "false") : null);
            // The callback's receiver is this item, so the item re-renders after the handler. The
            // visible button, however, belongs to the menu's tree, which HandleClickAsync
            // re-renders through RequestRender.
            builder.AddAttribute(10, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, HandleClickAsync));

            // A supplied IconRenderFragment takes precedence over the Icon name; with neither, no
            // icon span is drawn.
            if (IconRenderFragment is not null)
            {
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "rennedex-appfw-menu-item-icon");
                builder.AddContent(13, IconRenderFragment);
                builder.CloseElement();
            }
            else if (!string.IsNullOrEmpty(Icon))
            {
                builder.OpenElement(14, "span");
                builder.AddAttribute(15, "class", "rennedex-appfw-menu-item-icon");
                builder.OpenComponent<RennedexIcon>(16);
                builder.AddComponentParameter(17, nameof(RennedexIcon.Icon), Icon);
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "rennedex-appfw-menu-item-text");
            builder.AddContent(20, Text);
            builder.CloseElement();

            // When BadgeColor or BadgeTextColor is null, the fixed inline defaults are used
            // instead.
            if (!string.IsNullOrEmpty(Badge))
            {
                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "class", "rennedex-appfw-menu-item-badge");
                builder.AddAttribute(23, "style",
                    $"background:{BadgeColor ?? "#dc3545"};color:{BadgeTextColor ?? "#fff"};");
                builder.AddContent(24, Badge);
                builder.CloseElement();
            }

            // The bottom bar never shows a chevron or a sub-list, although clicking a parent there
            // still toggles _expanded.
            if (HasChildren && !IsBottomBar)
            {
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "rennedex-appfw-menu-item-chev");
                builder.AddAttribute(27, "data-open", _expanded ? "true" : "false");
                builder.AddAttribute(28, "aria-hidden", "true");
                builder.AddMarkupContent(29, "▾");
                builder.CloseElement();
            }

            builder.CloseElement(); // button

            // In the top strip, the stylesheet positions this list absolutely as a dropdown below
            // the item.
            if (HasChildren && _expanded && !IsBottomBar)
            {
                builder.OpenElement(30, "ul");
                builder.AddAttribute(31, "class", "rennedex-appfw-menu-sub");
                builder.AddAttribute(32, "role", "menu");
                // Children are drawn recursively through their own Render, so nesting can go to
                // any depth, each level inside an li of this sub-list.
                foreach (var child in _children)
                {
                    builder.OpenElement(33, "li");
                    builder.AddAttribute(34, "role", "none");
                    builder.AddAttribute(35, "class", "rennedex-appfw-menu-li");
                    builder.AddContent(36, child.Render());
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement(); // div
        };
    }
}
