/*
 * Renders a responsive application shell that puts caller-supplied header, menu, main and footer
 * fragments into a CSS grid, and the root div's data-layout attribute picks which grid arrangement
 * applies. The device class comes either from DeviceMode or, in AutoByWidth, from the viewport
 * width. That width starts at 0 (treated as Desktop), is measured once after the first render, and
 * is updated whenever OnViewportResize is invoked. ResolveActiveLayout turns the device and the
 * per-device layout choice into three things: the attribute string, a set of private rendering
 * flags, and CurrentMenuVariant. BuildShell reads those on every render. The component cascades
 * itself so a nested menu can read CurrentMenuVariant and call NotifyMenuItemActivated. The
 * drawer's open state lives only in _drawerOpen and is changed by the hamburger button, the
 * overlay, the menu and script calls.
 */
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Entities;
using Rennedex.PowerTools.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Text;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Shell component that owns layout state and renders its own markup and stylesheet in code, with
/// no Razor template. It implements IAsyncDisposable so the imported script module and the .NET
/// object reference handed to it are released when the component leaves the tree.
/// </summary>
public class RennedexAppFramework : ComponentBase, IAsyncDisposable
{
    #region Injections

    /// <summary>
    /// Used only to read the browser's dimensions on first render in AutoByWidth mode. It is
    /// checked for null before use; if it is missing, the width stays 0 and the device resolves as
    /// Desktop.
    /// </summary>
    [Inject]
    IJavascriptService JavaScriptService { get; set; }

    /// <summary>
    /// Used to import the shell's script module on first render; the module reference is kept in
    /// _jsModule for the calls made later in DisposeAsync.
    /// </summary>
    [Inject]
    IJSRuntime JS { get; set; }

    #endregion

    #region Parameters

    /// <summary>Content placed in the header area.</summary>
    [Parameter]
    public RenderFragment Header { get; set; }

    /// <summary>Content placed in the navigation / menu area. Typically RennedexAppFrameworkMenu.</summary>
    [Parameter]
    public RenderFragment Menu { get; set; }

    /// <summary>Content placed in the footer area.</summary>
    [Parameter]
    public RenderFragment Footer { get; set; }

    /// <summary>Main page content.</summary>
    [Parameter]
    public RenderFragment ChildContent { get; set; }

    /// <summary>
    /// Force a specific device variant instead of following the viewport size.
    /// AutoByWidth (default) → switches based on viewport width.
    /// Use Desktop / Tablet / Mobile to preview a specific form factor.
    /// </summary>
    [Parameter]
    public RennedexAppFrameworkDeviceMode DeviceMode { get; set; } = RennedexAppFrameworkDeviceMode.AutoByWidth;

    /// <summary>
    /// Layout to use when the device is resolved as Desktop.
    /// Available options: left menu, top menu, header with left menu below, header with top menu, no menu.
    /// </summary>
    [Parameter]
    public RennedexAppFrameworkDesktopLayout DesktopLayout { get; set; } = RennedexAppFrameworkDesktopLayout.LeftMenu;

    /// <summary>Layout to use when the device is resolved as Tablet. Defaults to Hamburger.</summary>
    [Parameter]
    public RennedexAppFrameworkTabletLayout TabletLayout { get; set; } = RennedexAppFrameworkTabletLayout.Hamburger;

    /// <summary>Layout to use when the device is resolved as Mobile.</summary>
    [Parameter]
    public RennedexAppFrameworkMobileLayout MobileLayout { get; set; } = RennedexAppFrameworkMobileLayout.Hamburger;

    /// <summary>Viewport width (px) at or below which the device is treated as Mobile.</summary>
    [Parameter]
    public int MobileBreakpoint { get; set; } = 768;

    /// <summary>Viewport width (px) below which the device is treated as Tablet (at or above this is Desktop).</summary>
    [Parameter]
    public int TabletBreakpoint { get; set; } = 1024;

    /// <summary>
    /// When true (default) the shell sizes itself to 100dvh so it owns the whole page.
    /// Set to false to embed the shell inside a fixed-size wrapper (e.g. device frame for preview).
    /// </summary>
    [Parameter]
    public bool FullViewport { get; set; } = true;

    /// <summary>Hide the header area entirely regardless of whether Header content is supplied.</summary>
    [Parameter]
    public bool NoHeader { get; set; } = false;

    /// <summary>CSS custom property for the main background color.</summary>
    [Parameter]
    public string BackgroundColor { get; set; }

    /// <summary>CSS custom property for the main foreground (text) color.</summary>
    [Parameter]
    public string TextColor { get; set; }

    /// <summary>CSS custom property for the header background.</summary>
    [Parameter]
    public string HeaderBackgroundColor { get; set; }

    /// <summary>CSS custom property for the header text color.</summary>
    [Parameter]
    public string HeaderTextColor { get; set; }

    /// <summary>CSS custom property for the menu background.</summary>
    [Parameter]
    public string MenuBackgroundColor { get; set; }

    /// <summary>CSS custom property for the menu text color.</summary>
    [Parameter]
    public string MenuTextColor { get; set; }

    /// <summary>CSS custom property for the border color used between sections.</summary>
    [Parameter]
    public string BorderColor { get; set; }

    /// <summary>Side-menu width in CSS length units. Default: 260px.</summary>
    [Parameter]
    public string MenuWidth { get; set; } = "260px";

    /// <summary>Header height in CSS length units. Default: 56px.</summary>
    [Parameter]
    public string HeaderHeight { get; set; } = "56px";

    /// <summary>Bottom icon bar height in CSS length units. Default: 60px.</summary>
    [Parameter]
    public string BottomBarHeight { get; set; } = "60px";

    /// <summary>
    /// CSS padding applied to each bottom-bar icon. Default: "6px 4px".
    /// Increase the horizontal value (e.g. "6px 10px") to spread icons further apart
    /// without changing individual button sizes.
    /// </summary>
    [Parameter]
    public string BottomItemPadding { get; set; } = "6px 4px";

    /// <summary>
    /// CSS margin (gap) applied around each bottom-bar icon. Default: "0".
    /// Works alongside BottomItemPadding as an additional spacing control.
    /// Example: "0 6px" adds 6 px of horizontal space on each side of every icon.
    /// </summary>
    [Parameter]
    public string BottomItemMargin { get; set; } = "0";

    /// <summary>Extra CSS class names appended to the root container.</summary>
    [Parameter]
    public string CssClass { get; set; }

    /// <summary>Inline CSS style applied to the root container.</summary>
    [Parameter]
    public string Style { get; set; }

    /// <summary>
    /// Fires whenever the resolved <c>data-layout</c> attribute value changes, e.g.
    /// "desktop-left", "mobile-hamburger". Use it for app-level concerns — sizing
    /// sub-content per device, switching theme, etc.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnActiveLayoutChanged { get; set; }

    #endregion

    #region Cascades & helpers

    /// <summary>
    /// Cascaded app state used only by L as the second source of translations; it may be absent,
    /// and L then relies on CultureState or the fallback.
    /// </summary>
    [CascadingParameter]
    public RennedexRootComponentBase RennedexAppState { get; set; }

    /// <summary>
    /// Cascaded culture state and the first place L looks for a translation. When absent, the
    /// null-conditional call makes the lookup fall through to RennedexAppState.
    /// </summary>
    [CascadingParameter]
    public RennedexCultureState CultureState { get; set; }

    /// <summary>
    /// A translation is looked up in CultureState first and RennedexAppState second, and either may
    /// be absent. A result equal to the key counts as untranslated: if T("AppFramework_Menu")
    /// returns "AppFramework_Menu", the fallback "Menu" is used.
    /// </summary>
    private string L(string key, string fallback)
    {
        // The ?? only falls through when CultureState is null or its T returns null. If
        // CultureState returns the key itself, RennedexAppState is not consulted and the next line
        // picks the fallback.
        var trans = CultureState?.T(key) ?? RennedexAppState?.T(key);
        return trans is not null && trans != key ? trans : fallback;
    }

    #endregion

    #region State

    /// <summary>
    /// Filled by the element reference capture in BuildShell, so it is valid only after the first
    /// render. That is why init and dispose, which both pass it to script, run in
    /// OnAfterRenderAsync and DisposeAsync.
    /// </summary>
    private ElementReference _rootEl;
    /// <summary>
    /// Null until the import in OnAfterRenderAsync succeeds. DisposeAsync skips all script calls
    /// while it is null.
    /// </summary>
    private IJSObjectReference _jsModule;
    /// <summary>
    /// Created just before init so script can call the [JSInvokable] methods on this instance. It
    /// is released at the end of DisposeAsync, after the module's dispose call.
    /// </summary>
    private DotNetObjectReference<RennedexAppFramework> _selfRef;

    /// <summary>
    /// Starts empty, while _layoutAttr is never empty, so the first ResolveActiveLayout always
    /// raises OnActiveLayoutChanged once.
    /// </summary>
    private string _activeLayout = "";          // last layout reported through OnActiveLayoutChanged
    /// <summary>
    /// Written only by the Apply*Layout methods. The initial value matches the default
    /// DesktopLayout, so the first render already gets a grid template before any resolution has
    /// run.
    /// </summary>
    private string _layoutAttr = "desktop-left"; // actual data-layout value

    /// <summary>
    /// Zero means "not measured yet". ResolveDevice treats any width of 0 or less as Desktop, so
    /// AutoByWidth shells render as desktop until real dimensions arrive.
    /// </summary>
    private int _viewportWidth;
    private int _viewportHeight;
    /// <summary>
    /// Drives data-drawer-open on the root, data-open on the overlay and drawer, and the ARIA
    /// attributes. Its value is kept across layout changes.
    /// </summary>
    private bool _drawerOpen;
    /// <summary>
    /// Cleared only by the desktop LeftMenu and TopMenu layouts, whose grid templates have no
    /// header area. ResetFlags sets it back to true on every resolution.
    /// </summary>
    private bool _renderHeader = true;
    /// <summary>
    /// The six flags below are reset together by ResetFlags and then set by one Apply*Layout case.
    /// At most one of the four menu-area flags is true at a time, so BuildShell renders the Menu
    /// fragment in at most one place.
    /// </summary>
    private bool _isMobileHamburger;
    private bool _isHeaderWithTopMenu;
    private bool _isMenuRenderedAsAside;
    private bool _isMenuRenderedAsTopStrip;
    private bool _isMenuRenderedAsDrawer;
    private bool _isMenuRenderedAsBottom;

    /// <summary>Menu variant resolved from the active layout; the nested menu reads it through the cascading value.</summary>
    public RennedexAppFrameworkMenuVariant CurrentMenuVariant { get; private set; } = RennedexAppFrameworkMenuVariant.Sidebar;

    /// <summary>
    /// NoHeader and the layout's _renderHeader both veto the header. Otherwise it appears when
    /// there is Header content, a hamburger button to host, or a top menu to host. For example,
    /// mobile-hamburger with Header null still renders a header holding only the button, but the
    /// same layout with NoHeader true renders no header at all.
    /// </summary>
    private bool HasHeaderArea => _renderHeader && !NoHeader && (Header is not null || _isMobileHamburger || _isHeaderWithTopMenu);

    /// <summary>
    /// Builds the inline custom properties on the root element. Inline values take precedence over
    /// the defaults declared for .rennedex-appfw in ShellStyles. With MenuWidth "300px" and no
    /// colours set, the result is
    /// "--isa-appfw-menu-width:300px;--isa-appfw-header-height:56px;--isa-appfw-bottom-height:60px;--isa-appfw-bottom-item-padding:6px
    /// 4px;--isa-appfw-bottom-item-margin:0;".
    /// </summary>
    private string RootStyle
    {
        // The string is rebuilt on every render, so parameter changes reach the inline style on
        // the next render without extra bookkeeping.
        get
        {
            var sb = new StringBuilder();
            // These five sizing properties are always written, so the inline value replaces the
            // stylesheet default even when it is identical to it.
            sb.Append($"--isa-appfw-menu-width:{MenuWidth};");
            sb.Append($"--isa-appfw-header-height:{HeaderHeight};");
            sb.Append($"--isa-appfw-bottom-height:{BottomBarHeight};");
            sb.Append($"--isa-appfw-bottom-item-padding:{BottomItemPadding};");
            sb.Append($"--isa-appfw-bottom-item-margin:{BottomItemMargin};");
            // Colour properties are written only when non-empty. Otherwise the defaults declared
            // on .rennedex-appfw in ShellStyles stay in effect, and so does any value inherited
            // from an outer rule.
            if (!string.IsNullOrEmpty(BackgroundColor)) sb.Append($"--isa-appfw-bg:{BackgroundColor};");
            if (!string.IsNullOrEmpty(TextColor)) sb.Append($"--isa-appfw-fg:{TextColor};");
            if (!string.IsNullOrEmpty(HeaderBackgroundColor)) sb.Append($"--isa-appfw-header-bg:{HeaderBackgroundColor};");
            if (!string.IsNullOrEmpty(HeaderTextColor)) sb.Append($"--isa-appfw-header-fg:{HeaderTextColor};");
            if (!string.IsNullOrEmpty(MenuBackgroundColor)) sb.Append($"--isa-appfw-menu-bg:{MenuBackgroundColor};");
            if (!string.IsNullOrEmpty(MenuTextColor)) sb.Append($"--isa-appfw-menu-fg:{MenuTextColor};");
            if (!string.IsNullOrEmpty(BorderColor)) sb.Append($"--isa-appfw-border:{BorderColor};");
            // Style is appended raw after the custom properties. Within one inline declaration
            // block the later declaration of a property wins, so Style can override any of the
            // values above.
            if (!string.IsNullOrEmpty(Style)) sb.Append(Style);
            return sb.ToString();
        }
    }

    #endregion

    #region Rendering

    /// <summary>
    /// The whole shell is wrapped in a CascadingValue of this instance, and the stylesheet is
    /// emitted as a sibling after it. Each shell instance therefore carries its own copy of the
    /// style block.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<RennedexAppFramework>>(0);
        builder.AddAttribute(1, "Value", this);
        // With IsFixed true, descendants receive the instance once and are not notified when its
        // properties change. A nested menu sees a new CurrentMenuVariant only when it renders
        // again, for example when this shell re-renders the Menu fragment.
        builder.AddAttribute(2, "IsFixed", true);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildShell);
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");
        builder.AddMarkupContent(5, ShellStyles);
    }

    /// <summary>
    /// Sequence numbers are hard-coded and increase through the method, including inside
    /// conditional branches. Blazor's diff matches frames by these numbers, so each branch keeps
    /// its own range and must not reuse another branch's numbers.
    /// </summary>
    private void BuildShell(RenderTreeBuilder builder)
    {
        // Computed once so every attribute that mirrors the drawer state uses the same
        // "true"/"false" text within one render.
        var drawerOpenText = _drawerOpen ? "true" : "false";

        builder.OpenElement(0, "div");
        // A null CssClass concatenates as an empty string, so the class list may contain extra
        // spaces but no "null" text. The rennedex-appfw-fullviewport class is what switches the
        // height to 100dvh.
        builder.AddAttribute(1, "class", "rennedex-appfw " + (FullViewport ? "rennedex-appfw-fullviewport" : "") + " " + CssClass);
        builder.AddAttribute(2, "data-layout", _layoutAttr);
        builder.AddAttribute(3, "data-drawer-open", drawerOpenText);
        builder.AddAttribute(4, "data-no-header", NoHeader ? "true" : "false");
        builder.AddAttribute(5, "style", RootStyle);
        // Captures the root div so script can be given the element in init and again in dispose.
        builder.AddElementReferenceCapture(6, element => _rootEl = element);

        if (HasHeaderArea)
        {
            builder.OpenElement(7, "header");
            builder.AddAttribute(8, "class", "rennedex-appfw-header");
            builder.AddAttribute(9, "role", "banner");

            // Only drawer layouts (mobile Hamburger and tablet Hamburger) set _isMobileHamburger,
            // so only they get a toggle button.
            if (_isMobileHamburger)
            {
                builder.OpenElement(10, "button");
                builder.AddAttribute(11, "type", "button");
                builder.AddAttribute(12, "class", "rennedex-appfw-hamburger");
                // The label flips with the state, so assistive technology announces the action the
                // button will perform next, not the current state.
                builder.AddAttribute(13, "aria-label", _drawerOpen ? L("AppFramework_CloseMenu", "Close menu") : L("AppFramework_OpenMenu", "Open menu"));
                builder.AddAttribute(14, "aria-expanded", drawerOpenText);
                // The callback is created with this component as receiver. Blazor re-renders the
                // shell after the handler returns, which is why ToggleDrawer does not call
                // StateHasChanged itself.
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDrawer));
                builder.AddMarkupContent(16, "<span class=\"rennedex-appfw-hamburger-bar\"></span>\n                        <span class=\"rennedex-appfw-hamburger-bar\"></span>\n                        <span class=\"rennedex-appfw-hamburger-bar\"></span>");
                builder.CloseElement();
            }

            // The content wrapper is rendered even when Header is null, because adding null
            // content renders nothing. It takes the free flex space, which pushes a header menu to
            // the right.
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "rennedex-appfw-header-content");
            builder.AddContent(19, Header);
            builder.CloseElement();

            // In the header-with-top-menu layouts none of the menu-area flags are set, so the
            // header is the only place the Menu fragment appears. If NoHeader hides the header,
            // the menu is not rendered at all.
            if (_isHeaderWithTopMenu)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "rennedex-appfw-header-menu");
                builder.AddContent(22, Menu);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // The else-if chain mirrors the rule that Apply*Layout sets at most one of these flags.
        // The NoMenu layouts set none of them, and then the Menu fragment is skipped entirely.
        if (_isMenuRenderedAsAside)
        {
            builder.OpenElement(23, "aside");
            builder.AddAttribute(24, "class", "rennedex-appfw-menu-area");
            builder.AddAttribute(25, "role", "navigation");
            builder.AddAttribute(26, "aria-label", L("AppFramework_Menu", "Menu"));
            builder.AddContent(27, Menu);
            builder.CloseElement();
        }
        else if (_isMenuRenderedAsTopStrip)
        {
            // Uses the same menu-area class as the aside plus a -top modifier. The stylesheet
            // gives that modifier visible overflow and a z-index so dropdowns can extend over the
            // content row.
            builder.OpenElement(28, "nav");
            builder.AddAttribute(29, "class", "rennedex-appfw-menu-area rennedex-appfw-menu-area-top");
            builder.AddAttribute(30, "role", "navigation");
            builder.AddAttribute(31, "aria-label", L("AppFramework_Menu", "Menu"));
            builder.AddContent(32, Menu);
            builder.CloseElement();
        }
        else if (_isMenuRenderedAsDrawer)
        {
            // Overlay and drawer are both present whenever the drawer layout is active, and only
            // their data-open value changes. This lets the CSS transitions animate opening and
            // closing instead of elements appearing and vanishing. The overlay's z-index of 1050
            // sits just below the drawer's 1051.
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "rennedex-appfw-drawer-overlay");
            builder.AddAttribute(35, "data-open", drawerOpenText);
            // Clicking the dimmed overlay closes the drawer. While closed, the overlay has
            // pointer-events none in CSS, so it does not swallow clicks on the content beneath.
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDrawer));
            builder.CloseElement();
            builder.AddMarkupContent(37, "\n            ");
            builder.OpenElement(38, "aside");
            builder.AddAttribute(39, "class", "rennedex-appfw-menu-area rennedex-appfw-menu-area-drawer");
            builder.AddAttribute(40, "data-open", drawerOpenText);
            builder.AddAttribute(41, "role", "navigation");
            builder.AddAttribute(42, "aria-label", L("AppFramework_Menu", "Menu"));
            // Hides the off-screen drawer from assistive technology while it is translated out of
            // view, and exposes it again when opened.
            builder.AddAttribute(43, "aria-hidden", _drawerOpen ? "false" : "true");
            builder.AddContent(44, Menu);
            builder.CloseElement();
        }
        else if (_isMenuRenderedAsBottom)
        {
            // Placed in the grid's bottom area, which only the mobile-bottom template defines; its
            // height comes from --isa-appfw-bottom-height.
            builder.OpenElement(45, "nav");
            builder.AddAttribute(46, "class", "rennedex-appfw-menu-area rennedex-appfw-menu-area-bottom");
            builder.AddAttribute(47, "role", "navigation");
            builder.AddAttribute(48, "aria-label", L("AppFramework_Menu", "Menu"));
            builder.AddContent(49, Menu);
            builder.CloseElement();
        }

        // The main area is rendered in every layout. It owns the scrolling (overflow auto in CSS),
        // so header, menu and bottom bar stay put while content scrolls.
        builder.OpenElement(50, "main");
        builder.AddAttribute(51, "class", "rennedex-appfw-content");
        builder.AddAttribute(52, "role", "main");
        builder.AddContent(53, ChildContent);
        builder.CloseElement();

        // Every grid template ends with an auto-sized footer row, which collapses to nothing when
        // no footer element is rendered.
        if (Footer is not null)
        {
            builder.OpenElement(54, "footer");
            builder.AddAttribute(55, "class", "rennedex-appfw-footer");
            builder.AddAttribute(56, "role", "contentinfo");
            builder.AddContent(57, Footer);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Default palette and sizes are declared as custom properties on the root class and can be
    /// overridden inline by RootStyle. Each data-layout value has a grid template that names the
    /// areas the header, menu, content, bottom and footer elements claim. Tablet layouts reuse the
    /// desktop and mobile attribute values, so no tablet selectors exist.
    /// </summary>
    private const string ShellStyles =
        "<style>\n" +
        "    .rennedex-appfw {\n" +
        "        --isa-appfw-bg: #ffffff;\n" +
        "        --isa-appfw-fg: #212529;\n" +
        "        --isa-appfw-header-bg: #212529;\n" +
        "        --isa-appfw-header-fg: #ffffff;\n" +
        "        --isa-appfw-menu-bg: #f8f9fa;\n" +
        "        --isa-appfw-menu-fg: #212529;\n" +
        "        --isa-appfw-menu-hover: #e9ecef;\n" +
        "        --isa-appfw-menu-active: #0d6efd;\n" +
        "        --isa-appfw-menu-active-fg: #ffffff;\n" +
        "        --isa-appfw-border: #dee2e6;\n" +
        "        --isa-appfw-radius: 0.25rem;\n" +
        "        --isa-appfw-menu-width: 260px;\n" +
        "        --isa-appfw-header-height: 56px;\n" +
        "        --isa-appfw-bottom-height: 60px;\n" +
        "        --isa-appfw-bottom-item-padding: 6px 4px;\n" +
        "        --isa-appfw-bottom-item-margin: 0;\n" +
        "\n" +
        "        position: relative;\n" +
        "        width: 100%;\n" +
        "        height: 100%;\n" +
        "        max-height: 100%;\n" +
        "        background: var(--isa-appfw-bg);\n" +
        "        color: var(--isa-appfw-fg);\n" +
        "        /* Keep --isa-color-text in sync with --isa-appfw-fg inside the shell so descendant\n" +
        "           components that read the standard text variable (e.g. RennedexIcon) follow the\n" +
        "           AppFramework palette instead of the outer page theme. */\n" +
        "        --isa-color-text: var(--isa-appfw-fg);\n" +
        "        overflow: hidden;\n" +
        "        display: grid;\n" +
        "        font-family: inherit;\n" +
        "    }\n" +
        "    /* Default sizing for top-level (MainLayout) usage. The demo overrides via FullViewport=false\n" +
        "       so the shell fills its 700-px preview wrapper instead of overflowing to viewport height. */\n" +
        "    .rennedex-appfw-fullviewport {\n" +
        "        height: 100dvh;\n" +
        "        max-height: 100dvh;\n" +
        "    }\n" +
        "\n" +
        "    /* Common pieces */\n" +
        "    .rennedex-appfw-header {\n" +
        "        grid-area: header;\n" +
        "        display: flex;\n" +
        "        align-items: center;\n" +
        "        gap: 12px;\n" +
        "        padding: 0 16px;\n" +
        "        background: var(--isa-appfw-header-bg);\n" +
        "        color: var(--isa-appfw-header-fg);\n" +
        "        --isa-color-text: var(--isa-appfw-header-fg);\n" +
        "        border-bottom: 1px solid var(--isa-appfw-border);\n" +
        "        min-height: var(--isa-appfw-header-height);\n" +
        "        box-sizing: border-box;\n" +
        "        /* Lift the header above the content row so a top-menu submenu nested inside\n" +
        "           it (HeaderWithTopMenu layout) drops down over content instead of being\n" +
        "           painted under it by document order. */\n" +
        "        position: relative;\n" +
        "        z-index: 5;\n" +
        "    }\n" +
        "    .rennedex-appfw-header-content {\n" +
        "        flex: 1 1 auto;\n" +
        "        display: flex;\n" +
        "        align-items: center;\n" +
        "        min-width: 0;\n" +
        "    }\n" +
        "    .rennedex-appfw-header-menu {\n" +
        "        flex: 0 0 auto;\n" +
        "        display: flex;\n" +
        "        align-items: center;\n" +
        "        /* Carry the header palette down so descendants that follow currentColor look right. */\n" +
        "        color: var(--isa-appfw-header-fg);\n" +
        "    }\n" +
        "    /* When the menu is rendered inside the header (HeaderWithTopMenu / Tablet TopMenu),\n" +
        "       top-level items must follow the HEADER palette (header-fg on header-bg). Without\n" +
        "       this override they inherit --isa-appfw-menu-fg from the .rennedex-appfw-menu-item rule,\n" +
        "       which is the dark menu-surface foreground — dark-on-dark in a default header.\n" +
        "       We use a direct-descendant chain so submenu items deeper in the tree keep the\n" +
        "       regular menu palette (dropdowns appear on a light surface and must read correctly). */\n" +
        "    .rennedex-appfw-header-menu > .rennedex-appfw-menu {\n" +
        "        padding: 0;\n" +
        "        gap: 4px;\n" +
        "    }\n" +
        "    .rennedex-appfw-header-menu > .rennedex-appfw-menu > .rennedex-appfw-menu-li > .rennedex-appfw-menu-item {\n" +
        "        --isa-color-text: var(--isa-appfw-header-fg, #ffffff);\n" +
        "        color: var(--isa-appfw-header-fg, #ffffff);\n" +
        "    }\n" +
        "    .rennedex-appfw-header-menu > .rennedex-appfw-menu > .rennedex-appfw-menu-li > .rennedex-appfw-menu-item > .rennedex-appfw-menu-item-btn {\n" +
        "        padding: 6px 14px;\n" +
        "        font-size: 0.92em;\n" +
        "        border-radius: 999px;\n" +
        "        gap: 6px;\n" +
        "    }\n" +
        "    .rennedex-appfw-header-menu > .rennedex-appfw-menu > .rennedex-appfw-menu-li > .rennedex-appfw-menu-item > .rennedex-appfw-menu-item-btn:hover:not(:disabled) {\n" +
        "        /* color-mix derives a translucent hover from currentColor, so it looks right on\n" +
        "           both dark (white text → white overlay) and light (dark text → dark overlay)\n" +
        "           header backgrounds without hard-coding either side. */\n" +
        "        background: color-mix(in srgb, currentColor 14%, transparent);\n" +
        "    }\n" +
        "    .rennedex-appfw-header-menu > .rennedex-appfw-menu > .rennedex-appfw-menu-li > .rennedex-appfw-menu-item-active {\n" +
        "        --isa-color-text: var(--isa-appfw-menu-active-fg, #ffffff);\n" +
        "        color: var(--isa-appfw-menu-active-fg, #ffffff);\n" +
        "    }\n" +
        "    .rennedex-appfw-header-menu > .rennedex-appfw-menu > .rennedex-appfw-menu-li > .rennedex-appfw-menu-item-active > .rennedex-appfw-menu-item-btn {\n" +
        "        background: var(--isa-appfw-menu-active, #0d6efd);\n" +
        "        color: var(--isa-appfw-menu-active-fg, #ffffff);\n" +
        "        border-radius: 999px;\n" +
        "    }\n" +
        "    .rennedex-appfw-hamburger {\n" +
        "        appearance: none;\n" +
        "        background: transparent;\n" +
        "        border: 0;\n" +
        "        padding: 6px;\n" +
        "        cursor: pointer;\n" +
        "        display: inline-flex;\n" +
        "        flex-direction: column;\n" +
        "        gap: 4px;\n" +
        "        color: inherit;\n" +
        "    }\n" +
        "    .rennedex-appfw-hamburger-bar {\n" +
        "        width: 22px;\n" +
        "        height: 2px;\n" +
        "        background: currentColor;\n" +
        "        border-radius: 1px;\n" +
        "    }\n" +
        "\n" +
        "    .rennedex-appfw-menu-area {\n" +
        "        grid-area: menu;\n" +
        "        background: var(--isa-appfw-menu-bg);\n" +
        "        color: var(--isa-appfw-menu-fg);\n" +
        "        --isa-color-text: var(--isa-appfw-menu-fg);\n" +
        "        border-right: 1px solid var(--isa-appfw-border);\n" +
        "        overflow-y: auto;\n" +
        "        overflow-x: hidden;\n" +
        "    }\n" +
        "    .rennedex-appfw-menu-area-top {\n" +
        "        border-right: 0;\n" +
        "        border-bottom: 1px solid var(--isa-appfw-border);\n" +
        "        /* No scrollbars on the top strip — submenus must be free to escape downward\n" +
        "           over the content area below, so any overflow clipping (auto/hidden/scroll)\n" +
        "           would also clip the dropdown. position+z-index ensures the strip and its\n" +
        "           absolutely-positioned dropdowns stack above the content row. */\n" +
        "        overflow: visible;\n" +
        "        position: relative;\n" +
        "        z-index: 5;\n" +
        "    }\n" +
        "    .rennedex-appfw-menu-area-bottom {\n" +
        "        grid-area: bottom;\n" +
        "        align-self: end;\n" +
        "        border-right: 0;\n" +
        "        border-top: 1px solid var(--isa-appfw-border);\n" +
        "        height: var(--isa-appfw-bottom-height);\n" +
        "        overflow: hidden;\n" +
        "        position: relative;\n" +
        "        /* The bottom-bar grid row is fixed-height by grid-template-rows, so the bar\n" +
        "           never moves when content scrolls (.rennedex-appfw-content owns its own scroll).\n" +
        "           background ensures content can't bleed through if a transparent theme is used. */\n" +
        "        background: var(--isa-appfw-menu-bg);\n" +
        "    }\n" +
        "    .rennedex-appfw-menu-area-drawer {\n" +
        "        /* Absolute (not fixed) so the drawer is contained by .rennedex-appfw — when the\n" +
        "           shell is embedded inside a device frame in the demo, the drawer stays inside\n" +
        "           the frame instead of covering the whole browser. In MainLayout usage the\n" +
        "           shell fills the viewport, so absolute === fixed visually. */\n" +
        "        position: absolute;\n" +
        "        top: 0;\n" +
        "        left: 0;\n" +
        "        bottom: 0;\n" +
        "        width: var(--isa-appfw-menu-width);\n" +
        "        max-width: 86%;\n" +
        "        z-index: 1051;\n" +
        "        transform: translateX(-100%);\n" +
        "        transition: transform 0.22s ease;\n" +
        "        box-shadow: 2px 0 16px rgba(0, 0, 0, 0.18);\n" +
        "        border-right: 1px solid var(--isa-appfw-border);\n" +
        "    }\n" +
        "    .rennedex-appfw-menu-area-drawer[data-open=\"true\"] {\n" +
        "        transform: translateX(0);\n" +
        "    }\n" +
        "    .rennedex-appfw-drawer-overlay {\n" +
        "        position: absolute;\n" +
        "        inset: 0;\n" +
        "        background: rgba(0, 0, 0, 0.42);\n" +
        "        opacity: 0;\n" +
        "        pointer-events: none;\n" +
        "        transition: opacity 0.22s ease;\n" +
        "        z-index: 1050;\n" +
        "    }\n" +
        "    .rennedex-appfw-drawer-overlay[data-open=\"true\"] {\n" +
        "        opacity: 1;\n" +
        "        pointer-events: auto;\n" +
        "    }\n" +
        "\n" +
        "    .rennedex-appfw-content {\n" +
        "        grid-area: content;\n" +
        "        overflow: auto;\n" +
        "        min-width: 0;\n" +
        "        min-height: 0;\n" +
        "        background: var(--isa-appfw-bg);\n" +
        "        color: var(--isa-appfw-fg);\n" +
        "    }\n" +
        "\n" +
        "    .rennedex-appfw-footer {\n" +
        "        grid-area: footer;\n" +
        "        padding: 8px 16px;\n" +
        "        border-top: 1px solid var(--isa-appfw-border);\n" +
        "        background: var(--isa-appfw-menu-bg);\n" +
        "        color: var(--isa-appfw-menu-fg);\n" +
        "        font-size: 0.85em;\n" +
        "    }\n" +
        "\n" +
        "    /* ─── Layout: desktop, left menu ─── */\n" +
        "    .rennedex-appfw[data-layout=\"desktop-left\"] {\n" +
        "        grid-template-columns: var(--isa-appfw-menu-width) 1fr;\n" +
        "        grid-template-rows: 1fr auto;\n" +
        "        grid-template-areas: \"menu content\" \"footer footer\";\n" +
        "    }\n" +
        "    /* ─── Layout: desktop, top menu ─── */\n" +
        "    .rennedex-appfw[data-layout=\"desktop-top\"] {\n" +
        "        grid-template-columns: 1fr;\n" +
        "        grid-template-rows: auto 1fr auto;\n" +
        "        grid-template-areas: \"menu\" \"content\" \"footer\";\n" +
        "    }\n" +
        "    /* ─── Layout: desktop, header + left menu below ─── */\n" +
        "    .rennedex-appfw[data-layout=\"desktop-header-left\"] {\n" +
        "        grid-template-columns: var(--isa-appfw-menu-width) 1fr;\n" +
        "        grid-template-rows: var(--isa-appfw-header-height) 1fr auto;\n" +
        "        grid-template-areas: \"header header\" \"menu content\" \"footer footer\";\n" +
        "    }\n" +
        "    /* ─── Layout: desktop, header with top menu inside it ─── */\n" +
        "    .rennedex-appfw[data-layout=\"desktop-header-top\"] {\n" +
        "        grid-template-columns: 1fr;\n" +
        "        grid-template-rows: var(--isa-appfw-header-height) 1fr auto;\n" +
        "        grid-template-areas: \"header\" \"content\" \"footer\";\n" +
        "    }\n" +
        "    /* ─── Layout: desktop, no menu ─── */\n" +
        "    .rennedex-appfw[data-layout=\"desktop-none\"] {\n" +
        "        grid-template-columns: 1fr;\n" +
        "        grid-template-rows: var(--isa-appfw-header-height) 1fr auto;\n" +
        "        grid-template-areas: \"header\" \"content\" \"footer\";\n" +
        "    }\n" +
        "    /* When NoHeader is true the header row is hidden entirely. */\n" +
        "    .rennedex-appfw[data-layout=\"desktop-none\"][data-no-header=\"true\"] {\n" +
        "        grid-template-rows: 1fr auto;\n" +
        "        grid-template-areas: \"content\" \"footer\";\n" +
        "    }\n" +
        "\n" +
        "    /* ─── Layout: mobile hamburger ─── */\n" +
        "    .rennedex-appfw[data-layout=\"mobile-hamburger\"] {\n" +
        "        grid-template-columns: 1fr;\n" +
        "        grid-template-rows: var(--isa-appfw-header-height) 1fr auto;\n" +
        "        grid-template-areas: \"header\" \"content\" \"footer\";\n" +
        "    }\n" +
        "\n" +
        "    /* ─── Layout: mobile bottom-icons ─── */\n" +
        "    .rennedex-appfw[data-layout=\"mobile-bottom\"] {\n" +
        "        grid-template-columns: 1fr;\n" +
        "        grid-template-rows: var(--isa-appfw-header-height) 1fr var(--isa-appfw-bottom-height) auto;\n" +
        "        grid-template-areas: \"header\" \"content\" \"bottom\" \"footer\";\n" +
        "    }\n" +
        "    .rennedex-appfw[data-layout=\"mobile-bottom\"][data-no-header=\"true\"] {\n" +
        "        grid-template-rows: 1fr var(--isa-appfw-bottom-height) auto;\n" +
        "        grid-template-areas: \"content\" \"bottom\" \"footer\";\n" +
        "    }\n" +
        "\n" +
        "    /* ─── Layout: mobile no menu ─── */\n" +
        "    .rennedex-appfw[data-layout=\"mobile-none\"] {\n" +
        "        grid-template-columns: 1fr;\n" +
        "        grid-template-rows: var(--isa-appfw-header-height) 1fr auto;\n" +
        "        grid-template-areas: \"header\" \"content\" \"footer\";\n" +
        "    }\n" +
        "    .rennedex-appfw[data-layout=\"mobile-none\"][data-no-header=\"true\"] {\n" +
        "        grid-template-rows: 1fr auto;\n" +
        "        grid-template-areas: \"content\" \"footer\";\n" +
        "    }\n" +
        "\n" +
        "    /* Tablet inherits the desktop / mobile classes via the resolver — no separate rules needed. */\n" +
        "\n" +
        "    /* In hamburger / drawer mode the menu floats over content, so the grid only manages header/content/footer. */\n" +
        "    .rennedex-appfw[data-layout=\"mobile-hamburger\"] .rennedex-appfw-menu-area-drawer { display: block; }\n" +
        "</style>";

    #endregion

    #region Lifecycle

    /// <summary>
    /// Runs before every render caused by new parameters, so the flags BuildShell reads already
    /// reflect the current DeviceMode, layout choices and breakpoints. On the very first call the
    /// width is still 0, so AutoByWidth resolves Desktop until OnAfterRenderAsync measures it.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Parameters changed: re-resolve so component prop changes flow into the live UI.
        ResolveActiveLayout();
    }

    /// <summary>
    /// Everything here runs only once, after the first render, because the root element reference
    /// and script interop are unavailable earlier. The sequence is: measure the viewport, import
    /// the module and register this instance, re-resolve the layout, then request a second render
    /// showing the real layout.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Forced device modes ignore the width, so the dimension lookup is skipped for them.
            if (DeviceMode == RennedexAppFrameworkDeviceMode.AutoByWidth && JavaScriptService is not null)
            {
                // A failed lookup leaves the width at 0, so the shell stays on the desktop layout
                // instead of failing its first render.
                try
                {
                    var dims = await JavaScriptService.GetBrowserDimensions();
                    _viewportWidth = dims.Width;
                    _viewportHeight = dims.Height;
                }
                catch { }
            }

            try
            {
                // If the import or init fails, _jsModule may be null or no resize notifications
                // arrive. The layout then stays as resolved from the initial measurement until
                // parameters change.
                _jsModule = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexAppFramework.js");
                // Created after a successful import and before init. If init throws, the reference
                // still exists and is released in DisposeAsync.
                _selfRef = DotNetObjectReference.Create(this);
                await _jsModule.InvokeVoidAsync("init", _rootEl, _selfRef);
            }
            catch { }

            // Re-resolving with the measured width may change _layoutAttr and raise
            // OnActiveLayoutChanged. For example, a 600 px viewport moves from the provisional
            // desktop-left to mobile-hamburger under default settings.
            ResolveActiveLayout();
            // OnAfterRenderAsync does not trigger a render by itself, so this call is what makes
            // the resolved layout visible.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Called from script with the new viewport size. It re-resolves immediately, then marshals the
    /// render onto the component's dispatcher with InvokeAsync, because interop calls are not
    /// guaranteed to arrive on it. For example, shrinking from 1200 to 700 with default breakpoints
    /// yields Mobile, then mobile-hamburger.
    /// </summary>
    [JSInvokable]
    public Task OnViewportResize(int width, int height)
    {
        _viewportWidth = width;
        _viewportHeight = height;
        ResolveActiveLayout();
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Lets script ask for the drawer to close. When it is already closed, nothing is rendered and
    /// a completed task is returned.
    /// </summary>
    [JSInvokable]
    public Task OnRequestCloseDrawer()
    {
        if (_drawerOpen)
        {
            _drawerOpen = false;
            return InvokeAsync(StateHasChanged);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Both handlers only flip state. The EventCallback that invokes them makes Blazor re-render
    /// this component afterwards.
    /// </summary>
    private void ToggleDrawer() => _drawerOpen = !_drawerOpen;
    private void CloseDrawer() => _drawerOpen = false;

    #endregion

    #region Layout resolution

    /// <summary>
    /// Called from OnParametersSet, after the first render and on each resize. The device is
    /// resolved first, then one Apply*Layout rewrites flags, attribute and variant, and the change
    /// check runs last so it compares the fully updated _layoutAttr.
    /// </summary>
    private void ResolveActiveLayout()
    {
        var device = ResolveDevice();

        switch (device)
        {
            case RennedexAppFrameworkDeviceMode.Mobile: ApplyMobileLayout(MobileLayout); break;
            case RennedexAppFrameworkDeviceMode.Tablet: ApplyTabletLayout(TabletLayout); break;
            default: ApplyDesktopLayout(DesktopLayout); break;
        }

        // The callback fires only when the attribute string actually differs from the last
        // reported one. Repeated resolutions that land on the same layout, such as successive
        // resizes within one breakpoint band, stay silent.
        if (_activeLayout != _layoutAttr)
        {
            _activeLayout = _layoutAttr;
            OnActiveLayoutChanged.InvokeAsync(_layoutAttr);
        }
    }

    /// <summary>
    /// Mobile's upper bound is inclusive and Tablet's is exclusive. With defaults, 768 is Mobile,
    /// 769 to 1023 is Tablet, and 1024 or more is Desktop. If MobileBreakpoint is at least
    /// TabletBreakpoint, the Tablet branch can never be reached.
    /// </summary>
    private RennedexAppFrameworkDeviceMode ResolveDevice()
    {
        if (DeviceMode != RennedexAppFrameworkDeviceMode.AutoByWidth) return DeviceMode;

        // Covers the unmeasured state and a failed dimension lookup, both of which leave the width
        // at 0.
        if (_viewportWidth <= 0) return RennedexAppFrameworkDeviceMode.Desktop;
        if (_viewportWidth <= MobileBreakpoint) return RennedexAppFrameworkDeviceMode.Mobile;
        if (_viewportWidth < TabletBreakpoint) return RennedexAppFrameworkDeviceMode.Tablet;
        return RennedexAppFrameworkDeviceMode.Desktop;
    }

    /// <summary>
    /// Each Apply*Layout starts here so flags from a previous layout cannot survive a switch.
    /// CurrentMenuVariant and _layoutAttr are not reset, so an enum value with no matching case
    /// keeps their previous values while all flags end up cleared.
    /// </summary>
    private void ResetFlags()
    {
        _isMobileHamburger = false;
        _isHeaderWithTopMenu = false;
        _isMenuRenderedAsAside = false;
        _isMenuRenderedAsTopStrip = false;
        _isMenuRenderedAsDrawer = false;
        _isMenuRenderedAsBottom = false;
        _renderHeader = true;
    }

    /// <summary>
    /// The two layouts without "Header" in their names turn the header off, matching grid templates
    /// that have no header area. HeaderWithTopMenu sets no menu-area flag because its menu lives
    /// inside the header. NoMenu leaves every menu flag false.
    /// </summary>
    private void ApplyDesktopLayout(RennedexAppFrameworkDesktopLayout layout)
    {
        ResetFlags();
        switch (layout)
        {
            case RennedexAppFrameworkDesktopLayout.LeftMenu:
                _layoutAttr = "desktop-left";
                _isMenuRenderedAsAside = true;
                CurrentMenuVariant = RennedexAppFrameworkMenuVariant.Sidebar;
                _renderHeader = false;
                break;
            case RennedexAppFrameworkDesktopLayout.TopMenu:
                _layoutAttr = "desktop-top";
                _isMenuRenderedAsTopStrip = true;
                CurrentMenuVariant = RennedexAppFrameworkMenuVariant.TopStrip;
                _renderHeader = false;
                break;
            case RennedexAppFrameworkDesktopLayout.HeaderWithLeftMenuBelow:
                _layoutAttr = "desktop-header-left";
                _isMenuRenderedAsAside = true;
                CurrentMenuVariant = RennedexAppFrameworkMenuVariant.Sidebar;
                break;
            case RennedexAppFrameworkDesktopLayout.HeaderWithTopMenu:
                _layoutAttr = "desktop-header-top";
                _isHeaderWithTopMenu = true;
                CurrentMenuVariant = RennedexAppFrameworkMenuVariant.TopStrip;
                break;
            case RennedexAppFrameworkDesktopLayout.NoMenu:
                _layoutAttr = "desktop-none";
                CurrentMenuVariant = RennedexAppFrameworkMenuVariant.None;
                break;
        }
    }

    /// <summary>
    /// Tablet choices map onto desktop and mobile attribute values, so CSS needs no tablet rules.
    /// Tablet LeftMenu uses the header-plus-sidebar grid, not desktop-left, and keeps the header.
    /// OnActiveLayoutChanged therefore reports the same strings for tablet and for the matching
    /// desktop or mobile layouts.
    /// </summary>
    private void ApplyTabletLayout(RennedexAppFrameworkTabletLayout layout)
    {
        ResetFlags();
        switch (layout)
        {
            case RennedexAppFrameworkTabletLayout.LeftMenu:
                _layoutAttr = "desktop-header-left";
                _isMenuRenderedAsAside = true;
                CurrentMenuVariant = RennedexAppFrameworkMenuVariant.Sidebar;
                break;
            case RennedexAppFrameworkTabletLayout.TopMenu:
                _layoutAttr = "desktop-header-top";
                _isHeaderWithTopMenu = true;
                CurrentMenuVariant = RennedexAppFrameworkMenuVariant.TopStrip;
                break;
            case RennedexAppFrameworkTabletLayout.Hamburger:
                _layoutAttr = "mobile-hamburger";
                _isMobileHamburger = true;
                _isMenuRenderedAsDrawer = true;
                CurrentMenuVariant = RennedexAppFrameworkMenuVariant.Drawer;
                break;
            case RennedexAppFrameworkTabletLayout.NoMenu:
                _layoutAttr = "mobile-none";
                CurrentMenuVariant = RennedexAppFrameworkMenuVariant.None;
                break;
        }
    }

    /// <summary>
    /// Only Hamburger turns on the header button and the drawer. BottomIcons moves the menu into
    /// the bottom grid row, and NoMenu renders no menu at all.
    /// </summary>
    private void ApplyMobileLayout(RennedexAppFrameworkMobileLayout layout)
    {
        ResetFlags();
        switch (layout)
        {
            case RennedexAppFrameworkMobileLayout.Hamburger:
                _layoutAttr = "mobile-hamburger";
                _isMobileHamburger = true;
                _isMenuRenderedAsDrawer = true;
                CurrentMenuVariant = RennedexAppFrameworkMenuVariant.Drawer;
                break;
            case RennedexAppFrameworkMobileLayout.BottomIcons:
                _layoutAttr = "mobile-bottom";
                _isMenuRenderedAsBottom = true;
                CurrentMenuVariant = RennedexAppFrameworkMenuVariant.BottomBar;
                break;
            case RennedexAppFrameworkMobileLayout.NoMenu:
                _layoutAttr = "mobile-none";
                CurrentMenuVariant = RennedexAppFrameworkMenuVariant.None;
                break;
        }
    }

    /// <summary>Allow the nested menu to close the drawer when a leaf option is activated (drawer/hamburger only).</summary>
    internal void NotifyMenuItemActivated()
    {
        // Called by the nested menu after a leaf is activated. The menu's own event only
        // re-renders the menu, so the shell must request its own render for data-drawer-open and
        // the overlay to update. InvokeAsync routes that request through the dispatcher.
        if (_drawerOpen)
        {
            _drawerOpen = false;
            InvokeAsync(StateHasChanged);
        }
    }

    #endregion

    #region Disposal

    /// <summary>
    /// The module's dispose call runs first, while _selfRef is still valid, then the module
    /// reference is released. Any exception from these script calls, such as a lost connection, is
    /// swallowed so that _selfRef is still disposed afterwards.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_jsModule is not null)
            {
                await _jsModule.InvokeVoidAsync("dispose", _rootEl);
                await _jsModule.DisposeAsync();
            }
        }
        catch { }

        // Null when the module was never imported; the null-conditional call makes disposal a
        // no-op in that case.
        _selfRef?.Dispose();
    }

    #endregion
}
