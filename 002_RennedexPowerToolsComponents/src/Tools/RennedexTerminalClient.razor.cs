using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text;
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

public class RennedexTerminalClient : RennedexResponsiveComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Used as the wrapper's CSS height only in the docked desktop layout; floating and
    /// Tablet/Mobile layouts drop the inline size and let their CSS classes and the floating helper
    /// decide.
    /// </summary>
    [Parameter] public string Height { get; set; } = "400px";
    /// <summary>
    /// Used with Height in the docked layout, with 100% when null, and also passed to initFloating
    /// as the floating window's width argument.
    /// </summary>
    [Parameter] public string? Width { get; set; }
    /// <summary>
    /// Turned into an absolute URI by InitHubConnection; only read when not under the Server
    /// renderer and not in sandbox mode.
    /// </summary>
    [Parameter] public string HubUrl { get; set; } = "/rennedex-terminalhub";
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public string? Style { get; set; }
    /// <summary>
    /// While false no part of the terminal is rendered. A false-to-true change sets _reinitPending,
    /// so the terminals are rebuilt in the new DOM on the next render.
    /// </summary>
    [Parameter] public bool Enabled { get; set; } = true;
    /// <summary>
    /// Receives the new session's Id once its terminal and backend have been started. It is also
    /// raised when no JS module existed and nothing was started.
    /// </summary>
    [Parameter] public EventCallback<string> OnSessionCreated { get; set; }
    /// <summary>
    /// Receives the Id of each session removed through a tab, panel or context menu, and of every
    /// session when the collapsed terminal is closed after confirmation.
    /// </summary>
    [Parameter] public EventCallback<string> OnSessionClosed { get; set; }

    /// <summary>
    /// Default shell to spawn for new sessions. In Client/SignalR mode it is passed to the hub.
    /// </summary>
    [Parameter] public string Shell { get; set; } = OperatingSystem.IsWindows() ? "powershell.exe" : "/bin/bash";

    /// <summary>
    /// Terminal color scheme. Determines xterm.js colors, font, and cursor style per terminal emulation.
    /// </summary>
    [Parameter] public RennedexTerminalTheme Theme { get; set; } = RennedexTerminalTheme.MateDesktop;

    /// <summary>
    /// Called whenever a command is successfully executed in the terminal.
    /// Useful for recording commands for end-to-end tests.
    /// </summary>
    [Parameter] public EventCallback<string> OnCommandExecuted { get; set; }

    /// <summary>
    /// Optional list of commands that are blocked in this terminal instance.
    /// Used by the demo pages to restrict certain commands (e.g. web proxy).
    /// </summary>
    [Parameter] public string[]? BlockedCommands { get; set; }

    /// <summary>
    /// Run this terminal in sandbox mode: a local mock shell that accepts a fixed set of
    /// harmless commands. Never touches the real OS shell or SignalR backend. Useful for
    /// demo hosts and for safely showcasing the terminal. Can be pinned per-instance, and is
    /// auto-enabled when the request host is one of the known production hostnames.
    /// </summary>
    [Parameter] public bool Sandbox { get; set; }

    /// <summary>
    /// When <c>true</c>, the terminal renders as a floating window that can be dragged,
    /// resized, and snapped to quadrant positions. Two-way bindable via <see cref="FloatingChanged"/>.
    /// </summary>
    [Parameter] public bool Floating { get; set; }

    /// <summary>
    /// Two-way binding event for <see cref="Floating"/>, fired when the user docks the
    /// floating terminal via the minimize button.
    /// </summary>
    [Parameter] public EventCallback<bool> FloatingChanged { get; set; }

    /// <summary>
    /// When <c>true</c>, the terminal shows as a small icon button until clicked, then
    /// extends into the floating terminal. A close (×) button in the floating terminal
    /// hides it back to the icon. Useful for chrome-less full-screen page layouts where
    /// the terminal is summoned on demand.
    /// </summary>
    [Parameter] public bool CollapsedMode { get; set; }

    /// <summary>
    /// The stylesheet at the end hides the desktop tab bar under the rennedex-tc--tablet and
    /// rennedex-tc--mobile classes, which pair with this prefix.
    /// </summary>
    protected override string ResponsiveModifierPrefix => "rennedex-tc";

    /// <summary>
    /// Optional second source for L and the source of the CultureChanged event, subscribed in
    /// OnInitialized and removed in DisposeAsync.
    /// </summary>
    [CascadingParameter] public RennedexRootComponentBase? RennedexAppState { get; set; }
    /// <summary>
    /// Consulted first by L; a null result falls through to the app state and then to the built-in
    /// English text.
    /// </summary>
    [CascadingParameter] public RennedexCultureState? CultureState { get; set; }

    /// <summary>
    /// Supplies the base URI for the sandbox host check and for building the absolute hub URL.
    /// </summary>
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    /// <summary>
    /// Ordered tab list. A list position is the tab index used by _activeIndex, the render loops
    /// and the index-capturing click handlers, so any removal must be followed by an _activeIndex
    /// adjustment as CloseSession does.
    /// </summary>
    private List<TerminalSession> _sessions = [];
    /// <summary>
    /// Index into _sessions of the shown terminal; every other container renders with display:none.
    /// It stays 0 while the list is empty, which is why readers test Count &gt; _activeIndex before
    /// indexing.
    /// </summary>
    private int _activeIndex;
    /// <summary>
    /// Only grows until ConfirmCloseTerminal resets it, so closing tab 2 of three and opening
    /// another yields the title Terminal 4, not a reused number.
    /// </summary>
    private int _sessionCounter;
    /// <summary>
    /// Imported once, on the first initialization pass, and kept for the component's lifetime.
    /// Every JS call checks it for null because input, output and disposal can run before it
    /// exists.
    /// </summary>
    private IJSObjectReference? _jsModule;
    /// <summary>
    /// Created once in OnInitialized and passed to every createTerminal call so JavaScript can call
    /// back into OnTerminalInput and OnTerminalResize; it is disposed last in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<RennedexTerminalClient>? _dotNetRef;
    /// <summary>
    /// Set at the end of the first initialization pass. Until then OnParametersSetAsync ignores
    /// theme, collapse and floating changes, because there are no terminals to update.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Last theme pushed to xterm.js. It is compared with Theme in OnParametersSetAsync and with
    /// the newly active session's theme in SwitchToSession.
    /// </summary>
    private RennedexTerminalTheme _prevTheme;
    /// <summary>
    /// Unique per instance, so several terminals on one page get distinct DOM ids for the floating
    /// helpers and for the tab scroll area, which is this id plus -tabscroll.
    /// </summary>
    private readonly string _wrapperId = $"rennedex-termwrap-{Guid.NewGuid():N}";
    /// <summary>
    /// Keeps loadHistory to a single call per instance, so a re-initialization after collapse or an
    /// Enabled toggle does not overwrite history gathered in memory since.
    /// </summary>
    private bool _historyLoaded;
    /// <summary>
    /// Shared by all tabs of this instance, oldest first, capped at 50 by AddToHistory. The Windows
    /// line editor's Up and Down keys and each new sandbox read it.
    /// </summary>
    private List<string> _commandHistory = [];

    // SignalR state (Client mode)
    private HubConnection? _hubConnection;

    // Floating-window state
    private bool _floatingActive;            // panel is currently in floating mode (layout shifted)
    private bool _floatingPending;           // need to move wrapper to document.body on next render
    private bool _unfloatingPending;         // need to restore wrapper to container on next render
    /// <summary>
    /// Enabled as seen on the previous parameter pass. It starts equal to Enabled, so the first
    /// pass reports no transition.
    /// </summary>
    private bool _prevEnabled;
    /// <summary>
    /// CollapsedMode as of the previous parameter pass, used to detect collapse being switched on
    /// or off.
    /// </summary>
    private bool _prevCollapsedMode;
    private bool _reinitPending;             // need to re-init terminals on next render

    // Collapsed-mode UI state
    private bool _collapsedVisible;          // floating terminal is currently shown (vs. small icon)
    private bool _collapsedMinimized;        // minimized to bottom taskbar view
    private bool _showCloseConfirm;          // confirm dialog visible
    private bool _contextMenuVisible;        // tab right-click context menu state
    /// <summary>
    /// Viewport coordinates of the right-click. Together with _contextMenuY they are written into
    /// the menu's fixed left/top using the invariant culture, so a comma decimal separator never
    /// ends up in the CSS.
    /// </summary>
    private double _contextMenuX;
    private double _contextMenuY;
    /// <summary>
    /// Tab index captured when the menu opened; ContextMenuClose closes that tab, which need not be
    /// the active one.
    /// </summary>
    private int _contextMenuIndex;

    // Mobile/Tablet responsive state
    private bool _hamburgerOpen;             // summonable panel: sessions list
    private bool _kebabOpen;                 // summonable panel: more-options menu
    private bool _longPressMenuOpen;         // summonable panel: long-press copy/paste

    // Virtual-keyboard tracking (Mobile only)
    private int _keyboardOffsetPx;
    /// <summary>
    /// Separate JS module loaded only on Mobile devices. It and _keyboardToken are kept so
    /// DisposeAsync can unsubscribe before the .NET reference is disposed.
    /// </summary>
    private IJSObjectReference? _keyboardModule;
    /// <summary>
    /// Opaque value returned by the module's subscribe call and handed back unchanged to
    /// unsubscribe.
    /// </summary>
    private object? _keyboardToken;
    /// <summary>
    /// Separate from _dotNetRef so the keyboard subscription can be released on its own.
    /// </summary>
    private DotNetObjectReference<RennedexTerminalClient>? _keyboardDotNetRef;

    // Long-press detection
    private DateTime _touchStartTime;
    /// <summary>
    /// With _touchStartTime and _touchStartY this records where a touch on the terminal body began.
    /// OnPaneTouchMove compares later positions with it, so a drag is never taken for a long press.
    /// </summary>
    private double _touchStartX;
    private double _touchStartY;
    /// <summary>
    /// Reset by each touch start and set once the finger has moved more than 10 px from the start
    /// point.
    /// </summary>
    private bool _touchMoved;
    /// <summary>
    /// Reported by the hub. It stays false when the hub lacks the method or was never reached, and
    /// Client-mode sessions then count as non-Windows and take the direct input path.
    /// </summary>
    private bool _serverIsWindows;
    /// <summary>
    /// When true in Client mode, new sessions start ShellReady and all input is forwarded to the
    /// hub rather than passing through the local Windows line editor.
    /// </summary>
    private bool _serverHasConPty;
    /// <summary>
    /// Null until InitHubConnection receives a non-empty list from the hub;
    /// GetEffectiveShellOptions then prefers it over the local list.
    /// </summary>
    private IReadOnlyList<(string Value, string Label)>? _serverShellOptions;

    /// <summary>
    /// Exposes the server-provided shell options (if known) for UI consumers like
    /// the demo page that shows a "current session type" indicator.
    /// Falls back to <see cref="GetShellOptions"/> when not yet connected.
    /// </summary>
    public IReadOnlyList<(string Value, string Label)> GetEffectiveShellOptions() =>
        _serverShellOptions ?? GetShellOptions();

    /// <summary>
    /// Hostnames for which the terminal automatically runs in sandbox mode regardless of
    /// the <see cref="Sandbox"/> parameter. The live demo host is the primary intended
    /// caller — anonymous visitors should never be able to run real shell commands.
    /// </summary>
    private static readonly string[] _productionHostnames =
    {
        "www.terminal-demo.example",
        "terminal-demo.example"
    };

    /// <summary>
    /// True only under the Server renderer, where shell processes are started in this very process.
    /// Under any other renderer name, sessions use the SignalR hub unless sandboxed.
    /// </summary>
    private bool IsServerMode => RendererInfo.Name == "Server";

    /// <summary>
    /// True when the request host matches one of <see cref="_productionHostnames"/>.
    /// Computed live from <see cref="NavigationManager"/> so prerender + client-side
    /// hydration always agree.
    /// </summary>
    private bool IsProductionHost =>
        _productionHostnames.Contains(new Uri(NavigationManager.BaseUri).Host, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Either the parameter or a matching host name forces sandbox mode; passing Sandbox=false
    /// cannot switch off a host match.
    /// </summary>
    private bool EffectiveSandbox => Sandbox || IsProductionHost;

    /// <summary>
    /// Lookup order is culture state, then app state, then the fallback. A translator that returns
    /// null, but not one that returns an empty string, passes the key on to the next source.
    /// </summary>
    private string L(string key, string fallback) =>
        CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

    /// <summary>
    /// The event may be raised outside the renderer's context, so the re-render goes through
    /// InvokeAsync and is not awaited.
    /// </summary>
    private void OnCultureChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Renders, in order, the collapsed-mode icon, then either the minimized taskbar or the full
    /// wrapper, then the context menu, the close-confirm dialog and an inline style block. Sequence
    /// numbers are fixed literals shared with the Render helpers, and each helper keeps its own
    /// range (toolbar 16–88, tab bar 89–156, body 157–167, strip 168–185, long-press panel 186–214)
    /// so the diffing stays stable.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var responsiveClass = ResponsiveClass;
        var isMobile = IsMobile;
        var isCompact = IsTabletOrMobile;
        // An expanded collapsed-mode terminal always uses the floating layout, even when Floating
        // is false.
        var isFloatingLayout = Floating || (CollapsedMode && _collapsedVisible);

        // Collapsed-mode icon button
        if (CollapsedMode && !_collapsedVisible)
        {
            // While collapsed and not summoned only this icon is rendered. Clicking it sets
            // _collapsedVisible and schedules initialization for the next render.
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", "rennedex-terminal-collapsed-icon " + CssClass);
            builder.AddAttribute(2, "style", Style);
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowCollapsedTerminal));
            builder.AddAttribute(4, "title", L("Terminal_Open", "Open terminal"));
            builder.AddMarkupContent(5, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><polyline points=\"4 17 10 11 4 5\"></polyline><line x1=\"12\" y1=\"19\" x2=\"20\" y2=\"19\"></line></svg>");
            builder.CloseElement();
        }

        // Outside this condition the session containers leave the DOM. For that reason
        // OnParametersSetAsync and MinimizeFloating destroy the xterm.js instances before such a
        // render, while the sessions and their backends stay in _sessions.
        if (Enabled && (!CollapsedMode || _collapsedVisible))
        {
            // Minimized collapsed mode replaces the terminal with one button per session. Their
            // views were destroyed in MinimizeFloating, and RestoreFromTaskbar schedules a
            // rebuild.
            if (CollapsedMode && _collapsedMinimized)
            {
                // Minimized taskbar
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "rennedex-terminal-taskbar " + RennedexTerminalThemeHelper.GetThemeClass(Theme));
                for (var i = 0; i < _sessions.Count; i++)
                {
                    // Copied so each click lambda captures this iteration's index and not the loop
                    // variable's final value.
                    var index = i;
                    var session = _sessions[i];
                    builder.OpenElement(8, "button");
                    builder.AddAttribute(9, "class", "rennedex-terminal-taskbar-tab " + (index == _activeIndex ? "rennedex-terminal-taskbar-tab-active" : ""));
                    builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RestoreFromTaskbar(index)));
                    builder.AddContent(11, session.Title);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "id", _wrapperId);
                builder.AddAttribute(14, "class", "rennedex-terminal-wrapper " + RennedexTerminalThemeHelper.GetThemeClass(Theme)
                    + " " + (isFloatingLayout ? "rennedex-terminal-floating" : "")
                    + " " + (RennedexTerminalThemeHelper.IsPixelFont(Theme) ? "rennedex-terminal-pixel-font" : "")
                    + " " + responsiveClass
                    + " " + (isCompact ? "rennedex-tc-fullscreen" : "")
                    + " " + CssClass);
                // Example: Height 400px and Width null in the docked desktop layout give height:
                // 400px; width: 100%;. A floating or compact layout gets no size here, so its
                // fixed-position CSS applies.
                var sizeStyle = !(isFloatingLayout | isCompact) ? $"height: {Height}; width: {Width ?? "100%"};" : "";
                builder.AddAttribute(15, "style", sizeStyle + " " + Style);

                // Tablet and Mobile use the toolbar above and the bottom strip below the body
                // instead of the desktop tab bar.
                if (isCompact)
                {
                    RenderMobileToolbar(builder);
                }

                if (!isCompact)
                {
                    RenderTabBar(builder, isFloatingLayout);
                }

                // Terminal body
                builder.OpenElement(157, "div");
                // The body carries the touch handlers for long-press detection. On Mobile its
                // bottom padding equals the keyboard height reported by JS, so the prompt stays
                // above the on-screen keyboard.
                builder.AddAttribute(158, "class", "rennedex-terminal-body");
                builder.AddAttribute(159, "style", isMobile && _keyboardOffsetPx > 0 ? $"padding-bottom:{_keyboardOffsetPx}px;" : "");
                builder.AddAttribute(160, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, OnPaneTouchStart));
                builder.AddAttribute(161, "ontouchend", EventCallback.Factory.Create<TouchEventArgs>(this, OnPaneTouchEnd));
                builder.AddAttribute(162, "ontouchmove", EventCallback.Factory.Create<TouchEventArgs>(this, OnPaneTouchMove));
                // Every session keeps its container in the DOM and only the active one is visible,
                // so inactive xterm.js instances and their scrollback survive tab switches. Keying
                // on the session Id keeps each div tied to its terminal when a tab in the middle
                // is removed.
                for (var i = 0; i < _sessions.Count; i++)
                {
                    var session = _sessions[i];
                    var hidden = i != _activeIndex;
                    builder.OpenElement(163, "div");
                    builder.AddAttribute(164, "id", session.ContainerId);
                    builder.AddAttribute(165, "class", "rennedex-terminal-container");
                    builder.AddAttribute(166, "style", hidden ? "display:none;" : "");
                    builder.SetKey(session.Id);
                    builder.CloseElement();
                }

                if (isFloatingLayout)
                {
                    // The resize handle and edge strips are only positioned by the floating CSS;
                    // no handler in this class listens to them.
                    builder.AddMarkupContent(167, "<div class=\"rennedex-terminal-resize-handle\"></div><div class=\"rennedex-terminal-edge-top\"></div><div class=\"rennedex-terminal-edge-bottom\"></div><div class=\"rennedex-terminal-edge-left\"></div><div class=\"rennedex-terminal-edge-right\"></div>");
                }
                builder.CloseElement();

                if (isCompact)
                {
                    RenderBottomStrip(builder);
                }
                builder.CloseElement();

                if (isCompact)
                {
                    RenderLongPressMenu(builder);
                }
            }
        }

        // Tab right-click context menu
        if (_contextMenuVisible)
        {
            // A full-viewport backdrop under the menu catches any outside click and hides the
            // menu.
            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "rennedex-terminal-ctx-backdrop");
            builder.AddAttribute(217, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideTabContextMenu));
            builder.CloseElement();

            builder.OpenElement(219, "div");
            builder.AddAttribute(220, "class", "rennedex-terminal-ctx-menu " + RennedexTerminalThemeHelper.GetThemeClass(Theme));
            builder.AddAttribute(221, "style", "left: " + _contextMenuX.ToString(CultureInfo.InvariantCulture) + "px; top: " + _contextMenuY.ToString(CultureInfo.InvariantCulture) + "px;");
            builder.OpenElement(222, "button");
            builder.AddAttribute(223, "class", "rennedex-terminal-ctx-item");
            builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ContextMenuClose));
            // Disabled for the last remaining tab, in line with CloseSession, which never drops
            // below one session.
            builder.AddAttribute(225, "disabled", _sessions.Count <= 1);
            builder.AddContent(226, L("Close", "Close"));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Close confirmation dialog
        if (_showCloseConfirm)
        {
            // Clicking the dimmed overlay cancels. The dialog stops click propagation so that
            // clicks inside it, including on its own buttons, do not also reach the overlay.
            builder.OpenElement(227, "div");
            builder.AddAttribute(228, "class", "rennedex-terminal-overlay");
            builder.AddAttribute(229, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelCloseConfirm));
            builder.OpenElement(230, "div");
            builder.AddAttribute(231, "class", "rennedex-terminal-confirm " + RennedexTerminalThemeHelper.GetThemeClass(Theme));
            builder.AddEventStopPropagationAttribute(232, "onclick", true);
            builder.OpenElement(233, "p");
            builder.AddContent(234, L("Terminal_CloseAll", "Close all terminal sessions?"));
            builder.CloseElement();
            builder.OpenElement(236, "p");
            builder.AddAttribute(237, "class", "rennedex-terminal-confirm-sub");
            builder.AddContent(238, L("Terminal_AllProcessesTerminated", "All running processes will be terminated."));
            builder.CloseElement();
            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "rennedex-terminal-confirm-actions");
            builder.OpenElement(242, "button");
            builder.AddAttribute(243, "class", "rennedex-terminal-confirm-btn rennedex-terminal-confirm-cancel");
            builder.AddAttribute(244, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelCloseConfirm));
            builder.AddContent(245, L("Cancel", "Cancel"));
            builder.CloseElement();
            builder.OpenElement(247, "button");
            builder.AddAttribute(248, "class", "rennedex-terminal-confirm-btn rennedex-terminal-confirm-ok");
            builder.AddAttribute(249, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmCloseTerminal));
            builder.AddContent(250, L("Close", "Close"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Rendered on every pass. The markup opens a CSS comment and adds the fullscreen class
        // name or nothing; TerminalStyles then closes that comment and holds all the rules.
        builder.OpenElement(251, "style");
        builder.AddMarkupContent(252, "\n    /* ── Implicit fullscreen on Tablet/Mobile ──\n       Applied via the ");
        builder.AddContent(253, isCompact ? "rennedex-tc-fullscreen" : "");
        builder.AddMarkupContent(254, TerminalStyles);
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the compact-layout top bar plus two summonable panels: the sessions list (switch,
    /// close, new, close current) and more options (copy all output, paste). Each panel action
    /// first completes its work and then clears the panel's open flag, so the panel closes
    /// afterwards.
    /// </summary>
    private void RenderMobileToolbar(RenderTreeBuilder builder)
    {
        // Top toolbar: hamburger · title · kebab
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "rennedex-terminal-mobile-toolbar");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "rennedex-terminal-mobile-hamburger");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "title", L("Terminal_Menu", "Menu"));
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _hamburgerOpen = !_hamburgerOpen));
        builder.AddMarkupContent(23, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><line x1=\"3\" y1=\"6\" x2=\"21\" y2=\"6\"></line><line x1=\"3\" y1=\"12\" x2=\"21\" y2=\"12\"></line><line x1=\"3\" y1=\"18\" x2=\"21\" y2=\"18\"></line></svg>");
        builder.CloseElement();
        builder.OpenElement(25, "span");
        builder.AddAttribute(26, "class", "rennedex-terminal-mobile-title");
        // Guards against an empty list, which exists after ConfirmCloseTerminal and before the
        // next initialization.
        builder.AddContent(27, _sessions.Count > _activeIndex ? _sessions[_activeIndex].Title : "Terminal");
        builder.CloseElement();
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "class", "rennedex-terminal-mobile-kebab");
        builder.AddAttribute(31, "type", "button");
        builder.AddAttribute(32, "title", L("Terminal_MoreOptions", "More options"));
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _kebabOpen = !_kebabOpen));
        builder.AddMarkupContent(34, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><circle cx=\"12\" cy=\"5\" r=\"1\"></circle><circle cx=\"12\" cy=\"12\" r=\"1\"></circle><circle cx=\"12\" cy=\"19\" r=\"1\"></circle></svg>");
        builder.CloseElement();
        builder.CloseElement();

        // Sessions panel
        builder.OpenComponent<RennedexSummonablePanel>(35);
        // Open state is two-way: the panel reports a user dismissal through IsOpenChanged, which
        // writes the flag back.
        builder.AddComponentParameter(36, "Title", L("Terminal_Sessions", "Sessions"));
        builder.AddComponentParameter(37, "ShowCloseButton", true);
        builder.AddComponentParameter(38, "ZIndex", 1041);
        builder.AddComponentParameter(39, "TabletDrawerWidthPx", 300);
        builder.AddComponentParameter(40, "MobileSheetHeight", "70vh");
        builder.AddComponentParameter(41, "IsOpen", _hamburgerOpen);
        builder.AddComponentParameter(42, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, value => _hamburgerOpen = value));
        builder.AddAttribute(43, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenElement(44, "div");
            panel.AddAttribute(45, "class", "rennedex-terminal-panel-body");
            for (var i = 0; i < _sessions.Count; i++)
            {
                // Captured per iteration so each handler switches to or closes its own row.
                var idx = i;
                var session = _sessions[i];
                panel.OpenElement(46, "button");
                panel.AddAttribute(47, "class", "rennedex-terminal-panel-item " + (idx == _activeIndex ? "rennedex-terminal-panel-item-active" : ""));
                panel.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                {
                    await SwitchToSession(idx);
                    _hamburgerOpen = false;
                }));
                panel.OpenElement(49, "span");
                panel.AddContent(50, session.Title);
                panel.CloseElement();
                // A per-row close is offered only while more than one session exists. Stopping
                // propagation keeps the × click from also running the row's switch handler.
                if (_sessions.Count > 1)
                {
                    panel.OpenElement(51, "span");
                    panel.AddAttribute(52, "class", "rennedex-terminal-panel-close");
                    panel.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                    {
                        await CloseSession(idx);
                        _hamburgerOpen = false;
                    }));
                    panel.AddEventStopPropagationAttribute(54, "onclick", true);
                    panel.AddContent(55, "×");
                    panel.CloseElement();
                }
                panel.CloseElement();
            }

            panel.AddMarkupContent(56, "<hr class=\"rennedex-terminal-panel-divider\">");
            panel.OpenElement(57, "button");
            panel.AddAttribute(58, "class", "rennedex-terminal-panel-action");
            panel.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
                await CreateNewSession();
                _hamburgerOpen = false;
            }));
            panel.AddMarkupContent(60, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><line x1=\"12\" y1=\"5\" x2=\"12\" y2=\"19\"></line><line x1=\"5\" y1=\"12\" x2=\"19\" y2=\"12\"></line></svg>\n");
            panel.AddContent(61, L("Terminal_NewSession", "New session"));
            panel.CloseElement();

            if (_sessions.Count > 1)
            {
                panel.OpenElement(62, "button");
                panel.AddAttribute(63, "class", "rennedex-terminal-panel-action rennedex-terminal-panel-action-danger");
                panel.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                {
                    // The count is checked again at click time because the panel's contents were
                    // rendered before any later closes.
                    if (_sessions.Count > 1)
                    {
                        await CloseSession(_activeIndex);
                    }
                    _hamburgerOpen = false;
                }));
                panel.AddMarkupContent(65, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><polyline points=\"3 6 5 6 21 6\"></polyline><path d=\"M19 6v14a2 2 0 01-2 2H7a2 2 0 01-2-2V6m3 0V4a1 1 0 011-1h4a1 1 0 011 1v2\"></path></svg>\n");
                panel.AddContent(66, L("Terminal_CloseCurrentSession", "Close current session"));
                panel.CloseElement();
            }
            panel.CloseElement();
        }));
        builder.CloseComponent();

        // More-options panel
        builder.OpenComponent<RennedexSummonablePanel>(67);
        builder.AddComponentParameter(68, "Title", L("Terminal_MoreOptions", "More options"));
        builder.AddComponentParameter(69, "ShowCloseButton", true);
        builder.AddComponentParameter(70, "ZIndex", 1041);
        builder.AddComponentParameter(71, "TabletDrawerWidthPx", 240);
        builder.AddComponentParameter(72, "MobileSheetHeight", "40vh");
        builder.AddComponentParameter(73, "IsOpen", _kebabOpen);
        builder.AddComponentParameter(74, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, value => _kebabOpen = value));
        builder.AddAttribute(75, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenElement(76, "div");
            panel.AddAttribute(77, "class", "rennedex-terminal-panel-body");
            panel.OpenElement(78, "button");
            panel.AddAttribute(79, "class", "rennedex-terminal-panel-action");
            panel.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
                await CopyAllOutput();
                _kebabOpen = false;
            }));
            panel.AddMarkupContent(81, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><rect x=\"9\" y=\"9\" width=\"13\" height=\"13\" rx=\"2\" ry=\"2\"></rect><path d=\"M5 15H4a2 2 0 01-2-2V4a2 2 0 012-2h9a2 2 0 012 2v1\"></path></svg>\n");
            panel.AddContent(82, L("Terminal_CopyAllOutput", "Copy all output"));
            panel.CloseElement();
            panel.OpenElement(84, "button");
            panel.AddAttribute(85, "class", "rennedex-terminal-panel-action");
            panel.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
                await PasteFromClipboard();
                _kebabOpen = false;
            }));
            panel.AddMarkupContent(87, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M16 4h2a2 2 0 012 2v14a2 2 0 01-2 2H6a2 2 0 01-2-2V6a2 2 0 012-2h2\"></path><rect x=\"8\" y=\"2\" width=\"8\" height=\"4\" rx=\"1\" ry=\"1\"></rect></svg>\n");
            panel.AddContent(88, L("Terminal_PasteFromClipboard", "Paste from clipboard"));
            panel.CloseElement();
            panel.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Desktop tab bar: scroll buttons around a scroll area holding the tabs and the new-tab
    /// button. In floating layout it adds the quadrant snap grid and a minimize button, and in an
    /// expanded collapsed terminal a close button that asks for confirmation.
    /// </summary>
    private void RenderTabBar(RenderTreeBuilder builder, bool isFloatingLayout)
    {
        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "rennedex-terminal-tabbar");
        builder.OpenElement(91, "button");
        builder.AddAttribute(92, "class", "rennedex-terminal-tab-scroll-left");
        builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ScrollTabsLeft));
        builder.AddAttribute(94, "title", L("Terminal_ScrollLeft", "Scroll tabs left"));
        builder.AddContent(95, "◀");
        builder.CloseElement();

        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "rennedex-terminal-tab-scroll-area");
        builder.AddAttribute(99, "id", _wrapperId + "-tabscroll");
        for (var i = 0; i < _sessions.Count; i++)
        {
            var index = i;
            var session = _sessions[i];
            builder.OpenElement(100, "button");
            builder.AddAttribute(101, "class", "rennedex-terminal-tab " + (index == _activeIndex ? "rennedex-terminal-tab-active" : ""));
            builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchToSession(index)));
            // Right-click opens the custom menu at the pointer and suppresses the browser's own
            // menu. Double-click maximizes, but only while floating is active, since
            // MaximizeFloating checks that.
            builder.AddAttribute(103, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => ShowTabContextMenu(e, index)));
            builder.AddEventPreventDefaultAttribute(104, "oncontextmenu", true);
            builder.AddAttribute(105, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, MaximizeFloating));
            // Keyed by session Id so tab elements follow their sessions when one is removed.
            builder.SetKey(session.Id);
            builder.OpenElement(106, "span");
            builder.AddAttribute(107, "class", "rennedex-terminal-tab-title");
            builder.AddContent(108, session.Title);
            builder.CloseElement();
            if (_sessions.Count > 1)
            {
                builder.OpenElement(109, "span");
                builder.AddAttribute(110, "class", "rennedex-terminal-tab-close");
                builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseSession(index)));
                builder.AddEventStopPropagationAttribute(112, "onclick", true);
                builder.AddContent(113, "×");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(114, "button");
        builder.AddAttribute(115, "class", "rennedex-terminal-tab rennedex-terminal-tab-new");
        builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewSession));
        builder.AddAttribute(117, "title", L("Terminal_NewTerminal", "New Terminal"));
        builder.AddContent(118, "+");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(120, "button");
        builder.AddAttribute(121, "class", "rennedex-terminal-tab-scroll-right");
        builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ScrollTabsRight));
        builder.AddAttribute(123, "title", L("Terminal_ScrollRight", "Scroll tabs right"));
        builder.AddContent(124, "▶");
        builder.CloseElement();

        if (isFloatingLayout)
        {
            // Snap-to-corner 2x2 grid
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "rennedex-terminal-snap-grid");
            builder.OpenElement(127, "button");
            builder.AddAttribute(128, "class", "rennedex-terminal-snap-cell");
            builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SnapTo("top-left")));
            builder.AddAttribute(130, "title", L("Terminal_SnapTopLeft", "Snap top-left"));
            builder.CloseElement();
            builder.OpenElement(132, "button");
            builder.AddAttribute(133, "class", "rennedex-terminal-snap-cell");
            builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SnapTo("top-right")));
            builder.AddAttribute(135, "title", L("Terminal_SnapTopRight", "Snap top-right"));
            builder.CloseElement();
            builder.OpenElement(137, "button");
            builder.AddAttribute(138, "class", "rennedex-terminal-snap-cell");
            builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SnapTo("bottom-left")));
            builder.AddAttribute(140, "title", L("Terminal_SnapBottomLeft", "Snap bottom-left"));
            builder.CloseElement();
            builder.OpenElement(142, "button");
            builder.AddAttribute(143, "class", "rennedex-terminal-snap-cell");
            builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SnapTo("bottom-right")));
            builder.AddAttribute(145, "title", L("Terminal_SnapBottomRight", "Snap bottom-right"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(147, "button");
            builder.AddAttribute(148, "class", "rennedex-terminal-minimize");
            builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MinimizeFloating));
            // The same button minimizes to the taskbar in CollapsedMode and docks otherwise;
            // MinimizeFloating branches on the same flag.
            builder.AddAttribute(150, "title", CollapsedMode ? L("Terminal_Minimize", "Minimize to taskbar") : L("Terminal_Dock", "Dock terminal"));
            builder.AddContent(151, "▁");
            builder.CloseElement();
        }

        if (CollapsedMode && _collapsedVisible)
        {
            builder.OpenElement(152, "button");
            builder.AddAttribute(153, "class", "rennedex-terminal-close-btn");
            builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCollapsedTerminal));
            builder.AddAttribute(155, "title", L("Terminal_CloseTerminal", "Close terminal"));
            builder.AddContent(156, "×");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Compact-layout tab strip below the body: one button per session, with a close × when more
    /// than one exists, and a new-session button.
    /// </summary>
    private void RenderBottomStrip(RenderTreeBuilder builder)
    {
        builder.OpenElement(168, "div");
        builder.AddAttribute(169, "class", "rennedex-terminal-bottom-strip");
        for (var i = 0; i < _sessions.Count; i++)
        {
            var idx = i;
            var session = _sessions[i];
            builder.OpenElement(170, "button");
            builder.AddAttribute(171, "class", "rennedex-terminal-strip-tab " + (idx == _activeIndex ? "rennedex-terminal-strip-tab-active" : ""));
            builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchToSession(idx)));
            builder.OpenElement(173, "span");
            builder.AddAttribute(174, "class", "rennedex-terminal-strip-tab-title");
            builder.AddContent(175, session.Title);
            builder.CloseElement();
            if (_sessions.Count > 1)
            {
                builder.OpenElement(176, "span");
                builder.AddAttribute(177, "class", "rennedex-terminal-strip-tab-close");
                builder.AddAttribute(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                {
                    await CloseSession(idx);
                }));
                builder.AddEventStopPropagationAttribute(179, "onclick", true);
                builder.AddContent(180, "×");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(181, "button");
        builder.AddAttribute(182, "class", "rennedex-terminal-strip-new");
        builder.AddAttribute(183, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewSession));
        builder.AddAttribute(184, "title", L("Terminal_NewSession", "New session"));
        builder.AddContent(185, "+");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Copy, paste and select-all panel opened by a long press on the terminal body in
    /// OnPaneTouchEnd. Its z-index of 1051 is above the 1041 of the other two panels.
    /// </summary>
    private void RenderLongPressMenu(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RennedexSummonablePanel>(186);
        builder.AddComponentParameter(187, "Title", "");
        builder.AddComponentParameter(188, "ShowCloseButton", false);
        builder.AddComponentParameter(189, "ZIndex", 1051);
        builder.AddComponentParameter(190, "DesktopWidthPx", 200);
        builder.AddComponentParameter(191, "TabletDrawerWidthPx", 220);
        builder.AddComponentParameter(192, "MobileSheetHeight", "25vh");
        builder.AddComponentParameter(193, "IsOpen", _longPressMenuOpen);
        builder.AddComponentParameter(194, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, value => _longPressMenuOpen = value));
        builder.AddAttribute(195, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenElement(196, "div");
            panel.AddAttribute(197, "class", "rennedex-terminal-panel-body");
            panel.OpenElement(198, "button");
            panel.AddAttribute(199, "class", "rennedex-terminal-panel-action");
            panel.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
                await CopySelection();
                _longPressMenuOpen = false;
            }));
            panel.AddMarkupContent(201, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><rect x=\"9\" y=\"9\" width=\"13\" height=\"13\" rx=\"2\" ry=\"2\"></rect><path d=\"M5 15H4a2 2 0 01-2-2V4a2 2 0 012-2h9a2 2 0 012 2v1\"></path></svg>\n");
            panel.AddContent(202, L("Terminal_Copy", "Copy"));
            panel.CloseElement();
            panel.OpenElement(204, "button");
            panel.AddAttribute(205, "class", "rennedex-terminal-panel-action");
            panel.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
                await PasteFromClipboard();
                _longPressMenuOpen = false;
            }));
            panel.AddMarkupContent(207, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M16 4h2a2 2 0 012 2v14a2 2 0 01-2 2H6a2 2 0 01-2-2V6a2 2 0 012-2h2\"></path><rect x=\"8\" y=\"2\" width=\"8\" height=\"4\" rx=\"1\" ry=\"1\"></rect></svg>\n");
            panel.AddContent(208, L("Terminal_Paste", "Paste"));
            panel.CloseElement();
            panel.OpenElement(210, "button");
            panel.AddAttribute(211, "class", "rennedex-terminal-panel-action");
            panel.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
                await SelectAll();
                _longPressMenuOpen = false;
            }));
            panel.AddMarkupContent(213, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><polyline points=\"9 11 12 14 22 4\"></polyline><path d=\"M21 12v7a2 2 0 01-2 2H5a2 2 0 01-2-2V5a2 2 0 012-2h11\"></path></svg>\n");
            panel.AddContent(214, L("Terminal_SelectAll", "Select All"));
            panel.CloseElement();
            panel.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Seeds the tracking fields with the starting parameter values, so the first
    /// OnParametersSetAsync sees no transitions. It also creates the single .NET reference shared
    /// by every terminal.
    /// </summary>
    protected override void OnInitialized()
    {
        if (RennedexAppState != null)
        {
            RennedexAppState.CultureChanged += OnCultureChanged;
        }

        _dotNetRef = DotNetObjectReference.Create(this);
        _prevTheme = Theme;
        _prevEnabled = Enabled;
        _prevCollapsedMode = CollapsedMode;
    }

    /// <summary>
    /// Compares each tracked parameter with its previous value and turns changes into JS teardown
    /// calls or pending flags. Creating terminals or floating windows waits for OnAfterRenderAsync,
    /// when the DOM reflects the new state. Each tracking field is updated after its own checks, so
    /// one transition is acted on once.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Track Enabled transitions: false→true triggers (re-)initialization, also when the
        // terminal was disabled at its first render and so never initialized.
        if (Enabled && !_prevEnabled)
        {
            _reinitPending = true;
        }

        // Disabling destroys the xterm.js views before their containers leave the render. Sessions
        // and backend processes are kept, so enabling again rebuilds views for the same sessions,
        // passing false here where closing a session passes true.
        if (!Enabled && _prevEnabled && _initialized)
        {
            // Hide terminals so they don't bleed onto collapsed page sections
            if (_jsModule != null)
            {
                foreach (var session in _sessions)
                {
                    try { await _jsModule.InvokeVoidAsync("destroyTerminal", session.ContainerId, false); }
                    catch { /* JS module may already be torn down */ }
                }
            }
        }

        _prevEnabled = Enabled;

        // When theme changes, re-apply to active session and update terminal if initialized
        if (_initialized
            && Theme != _prevTheme)
        {
            // Only the active session's terminal is restyled and records the new theme. Other
            // sessions keep their own Theme, which SwitchToSession applies when they become
            // active.
            _prevTheme = Theme;

            if (_jsModule != null && _sessions.Count > 0 && _activeIndex < _sessions.Count)
            {
                var session = _sessions[_activeIndex];
                session.Theme = Theme;
                var xtermTheme = RennedexTerminalThemeHelper.GetXtermTheme(Theme);
                var cursorStyle = RennedexTerminalThemeHelper.GetCursorStyle(Theme);
                var fontFamily = RennedexTerminalThemeHelper.GetFontFamily(Theme);
                var fontSize = RennedexTerminalThemeHelper.GetFontSize(Theme);
                await _jsModule.InvokeVoidAsync("updateTheme", session.ContainerId,
                    xtermTheme, cursorStyle, fontFamily, fontSize);
            }
        }

        // CollapsedMode toggled on while terminal is open: cleanup before hiding so
        // xterm.js doesn't keep an off-screen render loop running.
        if (CollapsedMode && !_prevCollapsedMode && !_collapsedVisible && _initialized)
        {
            // Collapsing while the terminal is on screen: the next render shows only the icon, so
            // every view and the floating window are torn down first.
            if (_jsModule != null)
            {
                foreach (var session in _sessions)
                {
                    try { await _jsModule.InvokeVoidAsync("destroyTerminal", session.ContainerId, false); }
                    catch { /* JS module may already be torn down */ }
                }
            }
            if (_floatingActive && _jsModule != null)
            {
                _floatingActive = false;
                try { await _jsModule.InvokeVoidAsync("destroyFloating", _wrapperId); }
                catch { /* JS module may already be torn down */ }
            }
        }

        // CollapsedMode toggled off: force (re-)init so xterm.js renders to the live DOM.
        if (!CollapsedMode && _prevCollapsedMode && !_collapsedVisible)
        {
            // Turning collapse off while only the icon showed means the wrapper renders again, so
            // a full initialization is scheduled.
            _reinitPending = true;
        }

        // CollapsedMode toggled off while terminal is expanded: restore default layout.
        if (!CollapsedMode && _collapsedVisible && _initialized)
        {
            // Leaving collapse with the terminal expanded removes the floating window and resets
            // both collapsed flags. Re-initialization then attaches the terminals to the docked
            // wrapper.
            if (_floatingActive && _jsModule != null)
            {
                _floatingActive = false;
                try { await _jsModule.InvokeVoidAsync("destroyFloating", _wrapperId); }
                catch { /* JS module may already be torn down */ }
            }
            _collapsedVisible = false;
            _collapsedMinimized = false;
            _reinitPending = true;
        }

        _prevCollapsedMode = CollapsedMode;

        // Re-apply floating state when parameters change after init
        if (_initialized)
        {
            // Floating changes only set flags; OnAfterRenderAsync calls initFloating or
            // destroyFloating once the wrapper has rendered with or without the floating class.
            if (Floating && !_floatingActive)
            {
                _floatingPending = true;
            }
            else if (!Floating && _floatingActive)
            {
                // Don't destroy floating while CollapsedMode is expanded — the floating
                // wrapper must persist until the user minimises or closes it.
                if (!CollapsedMode || !_collapsedVisible)
                {
                    _unfloatingPending = true;
                }
            }
        }
    }

    /// <summary>
    /// Runs full initialization on the first render when enabled and not collapsed, or whenever a
    /// state change set _reinitPending, and afterwards applies any pending floating switch. The
    /// initialization order matters: module, xterm loader, resize handler, history, hub connection,
    /// terminals, keyboard, floating, because sessions need the hub's Windows and ConPTY answers
    /// and floating needs the terminals in place.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Re-init needed when Enabled transitions false→true after the component was built,
        // or when collapsed/minimized terminals are shown again. In CollapsedMode only the icon is
        // rendered at first, so the first session waits until the icon is clicked.
        if (firstRender && Enabled && !CollapsedMode || _reinitPending)
        {
            // The condition reads as (firstRender && Enabled && !CollapsedMode) || _reinitPending.
            // The flag is cleared before any await, so a render triggered during this pass, such
            // as the one in CreateNewSession, does not start a second initialization.
            _reinitPending = false;

            // The null-coalescing assignment keeps one imported module across re-initializations.
            _jsModule ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexTerminalClient.js");

            await _jsModule.InvokeVoidAsync("loadXterm");
            await _jsModule.InvokeVoidAsync("initResizeHandler");

            // Load command history (once per component instance)
            if (!_historyLoaded)
            {
                try
                {
                    var history = await _jsModule.InvokeAsync<string[]>("loadHistory");
                    if (history != null)
                    {
                        _commandHistory = history.ToList();
                    }
                }
                catch { /* history is best-effort */ }
                // Set even when loading failed, so history is tried once per instance and
                // otherwise starts empty.
                _historyLoaded = true;
            }

            // Client mode: connect to the SignalR hub before creating sessions.
            if (!IsServerMode && !EffectiveSandbox && _hubConnection == null)
            {
                // Only Client mode outside sandbox uses the hub, and only one connection is kept.
                // If starting fails the field is null again, and CreateNewSession tries once more.
                await InitHubConnection();
            }

            // Create the initial terminal only if there are no existing sessions.
            // When re-initializing after collapsed mode, recreate all existing sessions so every tab has its terminal.
            if (_sessions.Count > 0)
            {
                // On re-initialization after a collapse, minimize or disable, sessions and their
                // backends still exist, so only their views are rebuilt, one after another with a
                // 50 ms wait each.
                foreach (var session in _sessions)
                {
                    await RecreateTerminal(session);
                }

                // Restore visibility: only show active session
                for (var i = 0; i < _sessions.Count; i++)
                {
                    // Only the active session's terminal is shown after the rebuild; the others
                    // are hidden again.
                    await _jsModule.InvokeVoidAsync("setTerminalVisible", _sessions[i].ContainerId, i == _activeIndex);
                }
            }
            else
            {
                // The first initialization has no sessions, so one is created and becomes active.
                await CreateNewSession();
            }

            // Set only after terminals exist, which enables the change handling in
            // OnParametersSetAsync.
            _initialized = true;

            // Subscribe to virtual-keyboard events (Mobile only — Tablet doesn't
            // typically have a keyboard, and the JS module imports cleanly even
            // when VirtualKeyboard isn't supported).
            if (DeviceClass == RennedexDeviceClass.Mobile && _keyboardModule == null)
            {
                // Only on Mobile and only once per instance: the keyboard module reports the
                // on-screen keyboard height to OnKeyboardOffsetChanged. A failure leaves the
                // offset at 0.
                try
                {
                    _keyboardModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
                        "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexTerminalKeyboard.js");
                    _keyboardDotNetRef = DotNetObjectReference.Create(this);
                    var token = await _keyboardModule.InvokeAsync<object>("subscribe", _keyboardDotNetRef);
                    _keyboardToken = token;
                }
                catch { /* keyboard module is best-effort */ }
            }

            // Activate floating mode after terminals are created (if Floating was set)
            if (Floating || (CollapsedMode && _collapsedVisible))
            {
                // Floating has to be applied here too, because the pending flags only cover
                // changes made after _initialized is set.
                _floatingActive = true;
                await _jsModule.InvokeVoidAsync("initFloating", _wrapperId, Width);
            }
        }

        // If both flags are set, floating is applied and the unfloat flag stays set until a later
        // render.
        if (_floatingPending && _jsModule != null)
        {
            _floatingPending = false;
            _floatingActive = true;
            await _jsModule.InvokeVoidAsync("initFloating", _wrapperId, Width);
        }
        else if (_unfloatingPending && _jsModule != null)
        {
            _unfloatingPending = false;
            _floatingActive = false;
            await _jsModule.InvokeVoidAsync("destroyFloating", _wrapperId);
        }
    }

    /// <summary>
    /// Adds a session and makes it active, renders so its container exists, creates the xterm.js
    /// terminal, hides the others, starts the backend for the current mode, focuses the new
    /// terminal and raises OnSessionCreated. It is called from initialization, the new-tab buttons
    /// and the sessions panel.
    /// </summary>
    private async Task CreateNewSession()
    {
        _sessionCounter++;
        // In Server mode IsWindows is this process's OS; in Client mode it is the hub's answer,
        // false until InitHubConnection succeeds. ShellReady starts true only for a Client-mode
        // session on a ConPTY server, whose input is forwarded without a settle window.
        var session = new TerminalSession
        {
            Title = $"Terminal {_sessionCounter}",
            Shell = Shell,
            IsWindows = IsServerMode ? OperatingSystem.IsWindows() : _serverIsWindows,
            Theme = Theme,
            ShellReady = !IsServerMode && _serverHasConPty
        };

        // Appended last and made active, so the hiding loop below can treat every earlier entry as
        // an old tab.
        _sessions.Add(session);
        _activeIndex = _sessions.Count - 1;

        // Force a render so the div container exists in the DOM
        StateHasChanged();

        // Wait a tick for the container div to be laid out by the browser
        await Task.Delay(50);

        // Without a module or .NET reference the session stays listed without a terminal or
        // backend, and OnSessionCreated still fires.
        if (_jsModule != null && _dotNetRef != null)
        {
            // Create terminal with theme-specific settings
            var buffer = 1000;
            // Theme settings come from the component's current Theme, which the session also
            // stores for later rebuilds.
            var xtermTheme = RennedexTerminalThemeHelper.GetXtermTheme(Theme);
            var cursorStyle = RennedexTerminalThemeHelper.GetCursorStyle(Theme);
            var fontFamily = RennedexTerminalThemeHelper.GetFontFamily(Theme);
            var fontSize = RennedexTerminalThemeHelper.GetFontSize(Theme);

            // createTerminal returns the terminal's size in character cells, which is used to size
            // the process or hub shell below.
            var size = await _jsModule.InvokeAsync<TerminalSize>(
                "createTerminal", session.ContainerId, _dotNetRef, buffer,
                xtermTheme, cursorStyle, fontFamily, fontSize);

            // Hide previous active terminal
            for (var i = 0; i < _sessions.Count - 1; i++)
            {
                // Every session except the newly appended last one is hidden, leaving the new
                // terminal as the only visible one.
                await _jsModule.InvokeVoidAsync("setTerminalVisible", _sessions[i].ContainerId, false);
            }

            // A sandbox session gets its own evaluator, seeded with the shared history, and is
            // ready at once; no process or hub call is made.
            if (EffectiveSandbox)
            {
                session.SandboxInstance = new RennedexTerminalSandbox();
                session.ShellReady = true;
                if (_commandHistory.Count > 0)
                {
                    session.SandboxInstance.SetHistory(_commandHistory);
                }

                await _jsModule.InvokeVoidAsync("writeOutput", session.ContainerId,
                    session.SandboxInstance.GetWelcomeMessage());
            }
            else if (IsServerMode)
            {
                // Server mode starts the shell here at the terminal's size. For Windows,
                // ShellReady is set either by the ConPTY start or later by the pipe reader's
                // settle timer.
                StartServerProcess(session, size.Cols, size.Rows);
                // On Linux/macOS the /usr/bin/script wrapper resolves instantly — mark ready immediately.
                if (!session.IsWindows)
                {
                    session.ShellReady = true;
                }
            }
            else
            {
                // A session can be created before initialization connected the hub. It then
                // connects here and copies the Windows and ConPTY answers that the session
                // initializer had to guess.
                if (_hubConnection == null)
                {
                    // First Client-mode session activated before _serverIsWindows was known (e.g. hydration race)
                    await InitHubConnection();
                    session.IsWindows = _serverIsWindows;
                    session.ShellReady = _serverHasConPty;
                }

                // On Linux the SignalR session also uses /usr/bin/script — resolves instantly.
                if (!session.IsWindows)
                {
                    // Non-Windows hub shells take direct input, so there is no settle window to
                    // wait for.
                    session.ShellReady = true;
                }

                // Sent before the resize call below, so the hub creates the shell under this Id
                // and then receives the size reported by createTerminal.
                await StartHubSession(session);
                // The hub starts the shell at a default size; give it the terminal's real one.
                await OnTerminalResize(session.ContainerId, size.Cols, size.Rows);
            }

            // Focus goes to the new terminal so typing can start without a click.
            await _jsModule.InvokeVoidAsync("focusTerminal", session.ContainerId);
        }

        // Outside sandbox mode, derive the tab title from the host's user@hostname on a
        // background task so it doesn't block shell startup.
        if (!EffectiveSandbox)
        {
            // Not awaited. ResolveTabTitleAsync swallows its own failures and updates the title
            // through the dispatcher.
            _ = ResolveTabTitleAsync(session);
        }

        // Raised after the backend start has been requested, whichever branch ran.
        await OnSessionCreated.InvokeAsync(session.Id);
    }

    /// <summary>
    /// Re-creates the JS terminal for a session after terminal props change.
    /// </summary>
    private async Task RecreateTerminal(TerminalSession session)
    {
        // Rebuilds one session's view without touching its backend: destroy, create with the
        // session's own theme, replay the saved output or a grey notice, then prompt the backend
        // for a fresh prompt line. Without a module or .NET reference it does nothing.
        if (_jsModule == null || _dotNetRef == null)
        {
            return;
        }

        // Gives the just-rendered container time to lay out, as in CreateNewSession.
        await Task.Delay(50);

        try { await _jsModule.InvokeVoidAsync("destroyTerminal", session.ContainerId, false); }
        catch { /* JS module may already be torn down */ }

        var xtermTheme = RennedexTerminalThemeHelper.GetXtermTheme(session.Theme);
        var cursorStyle = RennedexTerminalThemeHelper.GetCursorStyle(session.Theme);
        var fontFamily = RennedexTerminalThemeHelper.GetFontFamily(session.Theme);
        var fontSize = RennedexTerminalThemeHelper.GetFontSize(session.Theme);
        var buffer = 1000;

        // The returned size is not used; the backend keeps its last size until OnTerminalResize
        // reports a change.
        await _jsModule.InvokeAsync<TerminalSize>(
            "createTerminal", session.ContainerId, _dotNetRef, buffer,
            xtermTheme, cursorStyle, fontFamily, fontSize);

        // Restore output buffer so visible terminal content is preserved across terminal prop changes.
        var savedOutput = await _jsModule.InvokeAsync<string>("loadOutputBuffer", session.ContainerId);
        // An empty or null saved buffer leads to the grey re-attached notice instead.
        if (!string.IsNullOrEmpty(savedOutput))
        {
            await _jsModule.InvokeVoidAsync("writeOutput", session.ContainerId, savedOutput);
        }
        else
        {
            // Nothing to restore — print a subtle reconnection notice so the user sees activity.
            await _jsModule.InvokeVoidAsync("writeOutput", session.ContainerId, "\x1b[90m[terminal re-attached]\x1b[0m\r\n");
        }

        // Re-show the prompt so the user can type again
        if (session.SandboxInstance != null)
        {
            // A sandbox has no process of its own, so its prompt text is written directly.
            await _jsModule.InvokeVoidAsync("writeOutput", session.ContainerId, session.SandboxInstance.GetPrompt());
        }
        else if (IsServerMode)
        {
            // Don't re-write the welcome message — the real shell's own prompt text is already
            // inside the saved output buffer we just restored. Send a bare Enter so the shell emits
            // a fresh prompt (the command produces no output, just a new prompt line).
            if (session.Process?.HasExited == false)
            {
                // Only a pipe-mode process gets this Enter; a ConPTY session has no Process and
                // gets nothing here.
                try
                {
                    await session.Process.StandardInput.WriteAsync("\n");
                    await session.Process.StandardInput.FlushAsync();
                }
                catch { /* Process input may be closed — best effort, no new prompt visible until next command */ }
            }
        }
        else if (_hubConnection != null)
        {
            // In Client mode the bare newline goes through the hub to obtain a fresh prompt.
            // Sandbox sessions never reach this branch.
            try { await _hubConnection.SendAsync("SendInput", session.Id, "\n"); }
            catch { /* Hub connection may be torn down — best effort */ }
        }
    }

    /// <summary>
    /// Resolves the host's <c>user@hostname</c> and updates the session tab title.
    /// Used outside sandbox mode only. On any failure, the "Terminal N" fallback remains.
    /// </summary>
    private async Task ResolveTabTitleAsync(TerminalSession session)
    {
        // The names are those of the process running this component, which in Client mode is not
        // the hub's host.
        try
        {
            string? user;
            string? host;
            if (OperatingSystem.IsWindows())
            {
                user = Environment.UserName;
                host = Environment.MachineName;
            }
            else
            {
                // Linux/macOS: USER env var is the login name; MachineName is the hostname
                user = Environment.GetEnvironmentVariable("USER") ?? Environment.UserName;
                host = Environment.MachineName;
            }

            // Both parts must be non-empty, otherwise the Terminal N title stays. Example: user
            // dev on host BUILD01 gives dev@build01.
            if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(host))
            {
                // Title change and re-render go through the dispatcher, so the tab bar, strip and
                // toolbar show the new title.
                await InvokeAsync(() =>
                {
                    session.Title = $"{user}@{host.ToLowerInvariant()}";
                    StateHasChanged();
                });
            }
        }
        catch { /* fallback title remains */ }
    }

    private async Task SwitchToSession(int index)
    {
        // Switching to the current tab, or before the module exists, does nothing. Otherwise the
        // old container is hidden, the new one is shown, and the new session's own theme becomes
        // the component's Theme.
        if (index == _activeIndex || _jsModule == null)
        {
            return;
        }

        // Read before _activeIndex changes, so this is the tab being left.
        var oldSession = _sessions[_activeIndex];
        _activeIndex = index;
        var session = _sessions[_activeIndex];

        await _jsModule.InvokeVoidAsync("setTerminalVisible", oldSession.ContainerId, false);
        await _jsModule.InvokeVoidAsync("setTerminalVisible", session.ContainerId, true);

        // Apply theme change from the newly active session.
        // In floating mode, call setCssVariables directly (like minimize does) —
        // going through Blazor's _prevTheme/Theme sync doesn't reliably fire in
        // floating mode, leaving the visual frame stuck on the old theme.
        var sessionTheme = session.Theme;
        // Updating _prevTheme together with Theme keeps OnParametersSetAsync from seeing a change.
        // A later parent render passing a different Theme still counts as one and restyles the
        // active tab.
        if (sessionTheme != _prevTheme)
        {
            _prevTheme = sessionTheme;
            Theme = sessionTheme;

            // Floating mode applies the CSS variables directly; docked mode re-renders, so the
            // wrapper's theme class changes.
            if (_floatingActive)
            {
                await _jsModule.InvokeVoidAsync("setCssVariables", _wrapperId,
                    RennedexTerminalThemeHelper.GetCssVariables(sessionTheme));
            }
            else
            {
                StateHasChanged();
            }
        }
    }

    /// <summary>Scrolls the tab area left by one step.</summary>
    private async Task ScrollTabsLeft()
    {
        // A fixed step of 120 in the JS scroll helper, negative for left.
        if (_jsModule != null)
        {
            await _jsModule.InvokeVoidAsync("scrollTabArea", _wrapperId + "-tabscroll", -120);
        }
    }

    /// <summary>Scrolls the tab area right by one step.</summary>
    private async Task ScrollTabsRight()
    {
        if (_jsModule != null)
        {
            // The same step as ScrollTabsLeft, positive for right.
            await _jsModule.InvokeVoidAsync("scrollTabArea", _wrapperId + "-tabscroll", 120);
        }
    }

    /// <summary>
    /// Moves the floating wrapper to a quadrant position via the 2x2 grid.
    /// </summary>
    private async Task SnapTo(string position)
    {
        // Ignored unless floating is active. The position strings are the four literals used by
        // the snap grid buttons.
        if (_jsModule != null && _floatingActive)
        {
            await _jsModule.InvokeVoidAsync("snapFloating", _wrapperId, position);
        }
    }

    /// <summary>
    /// Maximizes the floating terminal (double-click on a tab).
    /// </summary>
    private async Task MaximizeFloating()
    {
        // Ignored unless floating is active, so a double-click on a docked tab does nothing.
        if (_jsModule != null && _floatingActive)
        {
            await _jsModule.InvokeVoidAsync("maximizeFloating", _wrapperId);
        }
    }

    private void ShowTabContextMenu(MouseEventArgs e, int index)
    {
        // Records where and for which tab the menu was opened; rendering reads these fields on the
        // next pass.
        _contextMenuX = e.ClientX;
        _contextMenuY = e.ClientY;
        _contextMenuIndex = index;
        _contextMenuVisible = true;
    }

    private void HideTabContextMenu() => _contextMenuVisible = false;

    private async Task ContextMenuClose()
    {
        // The menu is hidden first. The count is checked again because the disabled state of the
        // Close item was rendered earlier.
        _contextMenuVisible = false;
        if (_sessions.Count > 1)
        {
            await CloseSession(_contextMenuIndex);
        }
    }

    /// <summary>
    /// In CollapsedMode it destroys every view and the floating window and shows the taskbar, while
    /// sessions and backends keep running for RestoreFromTaskbar. Otherwise it docks:
    /// destroyFloating is scheduled and Floating=false is reported to a bound parent, or set
    /// locally when nobody is bound.
    /// </summary>
    private async Task MinimizeFloating()
    {
        if (CollapsedMode)
        {
            // In CollapsedMode, minimize transitions to the taskbar view.
            if (_jsModule != null)
            {
                foreach (var session in _sessions)
                {
                    try { await _jsModule.InvokeVoidAsync("destroyTerminal", session.ContainerId, false); }
                    catch { /* JS module may already be torn down */ }
                }
            }
            if (_floatingActive && _jsModule != null)
            {
                _floatingActive = false;
                await _jsModule.InvokeVoidAsync("destroyFloating", _wrapperId);
            }
            _collapsedMinimized = true;
            StateHasChanged();
            return;
        }
        // Non-collapsed floating: restore to the full container
        if (_floatingActive)
        {
            // Consumed by OnAfterRenderAsync after the render that follows the parent's update or
            // the local StateHasChanged.
            _unfloatingPending = true;
        }
        if (FloatingChanged.HasDelegate)
        {
            await FloatingChanged.InvokeAsync(false);
        }
        else
        {
            // With no bound parent the parameter is written locally; a parent that later passes
            // Floating=true again floats the terminal once more.
            Floating = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Both branches schedule a full initialization. With no sessions it creates the first one;
    /// with sessions it rebuilds their views in the wrapper that this render brings back.
    /// </summary>
    private async Task ShowCollapsedTerminal()
    {
        _collapsedVisible = true;
        _collapsedMinimized = false;
        if (_sessions.Count == 0)
        {
            _reinitPending = true; // re-init xterm.js and create the first session
        }
        else
        {
            _reinitPending = true; // re-init xterm.js on visible container
        }
        StateHasChanged();
    }

    /// <summary>
    /// The chosen tab becomes active before the rebuild, so the visibility pass in
    /// OnAfterRenderAsync shows it.
    /// </summary>
    private async Task RestoreFromTaskbar(int index)
    {
        _collapsedMinimized = false;
        _activeIndex = index;
        _reinitPending = true;
        StateHasChanged();
    }

    /// <summary>
    /// Only asks; ConfirmCloseTerminal does the actual teardown.
    /// </summary>
    private void CloseCollapsedTerminal()
    {
        _showCloseConfirm = true;
    }

    private void CancelCloseConfirm()
    {
        _showCloseConfirm = false;
    }

    /// <summary>
    /// Tears everything down: the floating window, then every session from last to first (stop
    /// backend, destroy view, raise OnSessionClosed), then the list and counters, and returns to
    /// the icon. Unlike CloseSession it also removes the last session, and the next
    /// ShowCollapsedTerminal starts again with Terminal 1.
    /// </summary>
    private async Task ConfirmCloseTerminal()
    {
        _showCloseConfirm = false;

        if (_floatingActive && _jsModule != null)
        {
            _floatingActive = false;
            try { await _jsModule.InvokeVoidAsync("destroyFloating", _wrapperId); }
            catch { /* JS module may already be torn down */ }
        }

        // Destroy all sessions
        for (var i = _sessions.Count - 1; i >= 0; i--)
        {
            // Walking backwards means the sessions are reported in reverse tab order; the list
            // itself is only cleared after the loop.
            var session = _sessions[i];
            // Sandbox sessions have no process or hub session to stop.
            if (session.SandboxInstance == null)
            {
                if (IsServerMode)
                {
                    StopServerProcess(session);
                }
                else
                {
                    await DestroyHubSession(session);
                }
            }

            if (_jsModule != null)
            {
                try { await _jsModule.InvokeVoidAsync("destroyTerminal", session.ContainerId, true); }
                catch { /* JS module may already be torn down */ }
            }

            await OnSessionClosed.InvokeAsync(session.Id);
        }

        // Counters are reset together with the list, so no index points into an empty list beyond
        // 0.
        _sessions.Clear();
        _activeIndex = 0;
        _sessionCounter = 0;
        _collapsedVisible = false;
        _collapsedMinimized = false;
        StateHasChanged();
    }

    /// <summary>
    /// Closes one tab but never the last. Order: stop backend, destroy view, remove from list, fix
    /// _activeIndex, show the active terminal, re-render, raise OnSessionClosed.
    /// </summary>
    private async Task CloseSession(int index)
    {
        if (_sessions.Count <= 1)
        {
            return; // Always keep at least one terminal
        }

        var session = _sessions[index];
        if (session.SandboxInstance == null)
        {
            if (IsServerMode)
            {
                StopServerProcess(session);
            }
            else
            {
                await DestroyHubSession(session);
            }
        }

        if (_jsModule != null)
        {
            await _jsModule.InvokeVoidAsync("destroyTerminal", session.ContainerId, true);
        }

        _sessions.RemoveAt(index);

        // Example: tabs A, B, C with C active (2). Closing C leaves two tabs and clamps the index
        // to 1 (B). Closing A instead moves the index from 2 to 1, still C. Closing the active tab
        // in the middle keeps the index, which then points at the following tab.
        if (_activeIndex >= _sessions.Count)
        {
            _activeIndex = _sessions.Count - 1;
        }
        else if (_activeIndex > index)
        {
            _activeIndex--;
        }

        // Re-show the now-active and ensure its terminal is visible
        if (_jsModule != null && _sessions.Count > 0)
        {
            // The now-active container may have been hidden if the closed tab was active, so it is
            // shown explicitly.
            await _jsModule.InvokeVoidAsync("setTerminalVisible", _sessions[_activeIndex].ContainerId, true);
        }

        StateHasChanged();
        // The removed session object is still at hand, so its Id is reported after removal.
        await OnSessionClosed.InvokeAsync(session.Id);
    }

    /// <summary>
    /// Starts the shell for a Server-mode session. The token source is stored on the session first
    /// so StopServerProcess can end the read loops of either launch path. On Windows with ConPTY
    /// support it tries a pseudo console and, on any exception, falls back to redirected pipes
    /// after reporting the reason in yellow.
    /// </summary>
    private void StartServerProcess(TerminalSession session, int cols, int rows)
    {
        var cts = new CancellationTokenSource();
        session.OutputCts = cts;

        // Try ConPTY on Windows — real PTY gives full cmd/powershell behavior
        if (OperatingSystem.IsWindows() && ConPtyProcess.IsSupported)
        {
            try
            {
                StartServerProcessConPty(session, cols, rows, cts);
                return;
            }
            catch (Exception ex)
            {
                // The warning is queued through the dispatcher without awaiting, so the pipe
                // fallback starts at once.
                _ = InvokeAsync(async () =>
                {
                    if (_jsModule != null)
                    {
                        await _jsModule.InvokeVoidAsync("writeOutput", session.ContainerId,
                            $"\x1b[33mConPTY unavailable, falling back to pipe mode: {ex.Message}\x1b[0m\r\n");
                    }
                });
                // A partly started ConPTY is disposed and cleared so the session's UseConPty is
                // false on the pipe path.
                session.ConPty?.Dispose();
                session.ConPty = null;
                // Fall through to pipe mode
            }
        }

        StartServerProcessPipes(session, cols, rows, cts);
    }

    /// <summary>
    /// Launches the shell in a ConPTY at the given size and starts a background loop that forwards
    /// output to the session's terminal until cancellation or end of stream. A shell name
    /// containing powershell or pwsh, in any case, gets -NoLogo -NoExit; any other is treated as
    /// cmd style, and its code page is switched with /K chcp 65001. Example: C:\Tools\pwsh.exe
    /// becomes "C:\Tools\pwsh.exe" -NoLogo -NoExit.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private void StartServerProcessConPty(TerminalSession session, int cols, int rows, CancellationTokenSource cts)
    {
        var conPty = new ConPtyProcess();

        // Build command line: cmd.exe /K chcp 65001 >nul  or  powershell -NoLogo -NoExit
        var cmdLower = session.Shell.ToLowerInvariant();
        string commandLine;
        if (cmdLower.Contains("powershell") || cmdLower.Contains("pwsh"))
        {
            commandLine = $"\"{session.Shell}\" -NoLogo -NoExit";
        }
        else
        {
            commandLine = $"\"{session.Shell}\" /K chcp 65001 >nul";
        }

        // May throw; StartServerProcess catches that and falls back to pipes. The session only
        // receives the ConPTY after a successful start.
        conPty.Start(commandLine, cols, rows);
        session.ConPty = conPty;
        session.ShellReady = true; // ConPTY prompt appears instantly, no echo/buffer issues

        var ct = cts.Token;
        var containerId = session.ContainerId;

        // The loop runs on a pool thread, so each write goes through InvokeAsync. It ends on a
        // null read, on cancellation or on any exception.
        _ = Task.Run(async () =>
        {
            var buffer = new byte[4096];
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Output is written as read, without the startup-noise or echo stripping done
                    // in pipe mode.
                    var output = await conPty.ReadOutputAsync(buffer, ct);
                    if (output == null)
                    {
                        break; // Pipe closed
                    }

                    await InvokeAsync(async () =>
                    {
                        if (_jsModule != null)
                        {
                            await _jsModule.InvokeVoidAsync("writeOutput", containerId, output);
                        }
                    });
                }
            }
            catch (OperationCanceledException) { /* session closed */ }
            catch { /* pipe read failure — session may have been closed */ }
        }, ct);
    }

    /// <summary>
    /// Pipe-mode launch. On Windows the shell runs with redirected UTF-8 streams; elsewhere
    /// /usr/bin/script wraps it in a pseudo terminal. Two background loops stream stdout and stderr
    /// into the terminal, and the stdout loop also drives the ShellReady settle timer and removes
    /// the Windows command echo.
    /// </summary>
    private void StartServerProcessPipes(TerminalSession session, int cols, int rows, CancellationTokenSource cts)
    {
        var psi = new ProcessStartInfo
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };

        if (OperatingSystem.IsWindows())
        {
            var shellLower = session.Shell.ToLowerInvariant();
            if (shellLower.Contains("powershell") || shellLower.Contains("pwsh"))
            {
                // Unlike the ConPTY command line, this one also passes -NoProfile.
                psi.FileName = session.Shell;
                psi.Arguments = "-NoLogo -NoProfile -NoExit";
            }
            else
            {
                psi.FileName = session.Shell;
                psi.Arguments = "/K chcp 65001 >nul"; // /K keeps interactive prompt, echoes commands
            }

            // UTF-8 without BOM for stdin, UTF-8 for output
            psi.StandardInputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            // Output decoding is UTF-8, matching the 65001 code page that cmd is switched to.
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            // The size is also passed as COLUMNS and LINES, so programs that read those variables
            // start at the terminal's size.
            psi.Environment["COLUMNS"] = cols.ToString();
            psi.Environment["LINES"] = rows.ToString();
        }
        else
        {
            // Use `script` to allocate a real PTY — gives the shell proper terminal
            // behavior (readline backspace, canonical echo, line buffering). Without
            // a PTY, bash runs in non-interactive mode and returns exit code 127.
            psi.FileName = "/usr/bin/script";
            // BSD script on macOS takes the output file followed by the command. Linux script
            // takes the command as one -c string, with -q for quiet and -f for flushing. Example
            // on Linux with /bin/bash: -qfc "/bin/bash -il" /dev/null, which starts an interactive
            // login shell and discards the typescript.
            if (OperatingSystem.IsMacOS())
            {
                psi.Arguments = $"-q /dev/null {session.Shell} -il";
            }
            else
            {
                psi.Arguments = $"-qfc \"{session.Shell} -il\" /dev/null";
            }

            // TERM and COLORTERM tell programs in the shell that colour and cursor sequences are
            // understood.
            psi.Environment["TERM"] = "xterm-256color";
            psi.Environment["COLORTERM"] = "truecolor";
            psi.Environment["COLUMNS"] = cols.ToString();
            psi.Environment["LINES"] = rows.ToString();
        }

        try
        {
            // Process.Start returns null when no new process is started; the session is then left
            // without a backend and no message is written.
            var process = Process.Start(psi);
            if (process == null)
            {
                return;
            }

            session.Process = process;
            var ct = cts.Token;
            var containerId = session.ContainerId;
            // `script` gets no window size of its own; give its PTY the terminal's.
            if (OperatingSystem.IsLinux())
            {
                // On macOS the only size information is the COLUMNS and LINES variables.
                RennedexTerminalHub.SetPtySize(process, cols, rows);
            }

            // Stream stdout to xterm.js
            _ = Task.Run(async () =>
            {
                var buffer = new byte[4096];
                var stream = process.StandardOutput.BaseStream;
                // True until a chunk arrives while ShellReady is already set. Until then every
                // chunk is passed through StripStartupNoise.
                var isFirstRead = true;

                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, ct);
                        // A zero-byte read means the process closed stdout, which ends the loop.
                        if (bytesRead == 0)
                        {
                            break;
                        }

                        var text = Encoding.UTF8.GetString(buffer, 0, bytesRead);

                        // Strip startup noise: null bytes, BOM, replacement chars
                        // that consoles emit on first pipe write.
                        if (isFirstRead)
                        {
                            text = StripStartupNoise(text);
                            if (string.IsNullOrEmpty(text))
                            {
                                continue;
                            }
                        }

                        // Each chunk that arrives before readiness starts its own 800 ms timer;
                        // the first to finish clears InputBuffer and sets ShellReady, and
                        // OnTerminalInput drops keystrokes until then. The delay uses the session
                        // token, so closing the session cancels pending timers.
                        if (!session.ShellReady)
                        {
                            // Give the shell a short settle window, then mark it ready and
                            // drop anything typed during startup.
                            _ = Task.Run(async () =>
                            {
                                await Task.Delay(800, ct);
                                session.InputBuffer = string.Empty;
                                session.ShellReady = true;
                            }, ct);
                        }
                        else
                        {
                            isFirstRead = false;
                        }

                        // Windows: strip the shell's echo of the submitted command line.
                        if (session.IsWindows && session.PendingEcho != null)
                        {
                            // PendingEcho is set by the line editor on Enter and cleared once it
                            // is matched or found missing, so stripping stops after one command's
                            // echo.
                            text = StripCommandEcho(text, session);
                            if (string.IsNullOrEmpty(text))
                            {
                                continue;
                            }
                        }

                        // The loop awaits each write before its next read, so stdout chunks reach
                        // the terminal in order.
                        await InvokeAsync(async () =>
                        {
                            if (_jsModule != null)
                            {
                                await _jsModule.InvokeVoidAsync("writeOutput", containerId, text);
                            }
                        });
                    }
                }
                catch (OperationCanceledException) { /* session closed */ }
                catch (ObjectDisposedException) { /* process disposed */ }
                catch { /* pipe read failure — session may have been closed */ }
            }, ct);

            // Stream stderr to xterm.js, stripping startup noise until the shell is ready.
            _ = Task.Run(async () =>
            {
                var buffer = new byte[4096];
                var stream = process.StandardError.BaseStream;
                // Stderr is cleaned of startup noise until the first non-empty chunk that arrives
                // after ShellReady; later chunks pass unchanged. Stdout and stderr are written by
                // separate loops, so their relative order on screen is not fixed.
                var suppressBanner = true;

                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, ct);
                        if (bytesRead == 0)
                        {
                            break;
                        }

                        var text = Encoding.UTF8.GetString(buffer, 0, bytesRead);

                        if (suppressBanner)
                        {
                            text = StripStartupNoise(text);
                            if (string.IsNullOrEmpty(text))
                            {
                                continue;
                            }

                            if (session.ShellReady)
                            {
                                suppressBanner = false;
                            }
                        }

                        await InvokeAsync(async () =>
                        {
                            if (_jsModule != null)
                            {
                                await _jsModule.InvokeVoidAsync("writeOutput", containerId, text);
                            }
                        });
                    }
                }
                catch (OperationCanceledException) { /* session closed */ }
                catch (ObjectDisposedException) { /* process disposed */ }
                catch { /* pipe read failure — session may have been closed */ }
            }, ct);
        }
        catch (Exception ex)
        {
            // A launch failure, such as a missing shell file, is shown in red in the terminal; the
            // session stays open without a backend.
            _ = InvokeAsync(async () =>
            {
                if (_jsModule != null)
                {
                    await _jsModule.InvokeVoidAsync("writeOutput", session.ContainerId,
                        $"\x1b[31mFailed to start shell: {ex.Message}\x1b[0m\r\n");
                }
            });
        }
    }

    /// <summary>
    /// Teardown for a Server-mode session: cancel and dispose the read token, kill and dispose any
    /// ConPTY, kill the pipe process tree if it is still running, then dispose it. Each step checks
    /// for null, so repeated calls, and the calls DisposeAsync makes for sandbox and hub sessions,
    /// have no effect.
    /// </summary>
    private void StopServerProcess(TerminalSession session)
    {
        // Cancelling first stops the read loops and settle timers before the streams they use are
        // disposed.
        session.OutputCts?.Cancel();
        session.OutputCts?.Dispose();
        session.OutputCts = null;

        if (session.ConPty != null)
        {
            try { session.ConPty.Kill(); }
            catch { /* ConPTY kill best-effort */ }
            session.ConPty.Dispose();
            session.ConPty = null;
        }

        if (session.Process != null && !session.Process.HasExited)
        {
            // Killing the entire tree also ends children, such as the shell started under
            // /usr/bin/script and the commands it runs.
            try { session.Process.Kill(entireProcessTree: true); }
            catch { /* Process kill failure — it may have already exited */ }
        }

        session.Process?.Dispose();
        session.Process = null;
    }

    /// <summary>
    /// Builds and starts the single hub connection. The output and reconnect handlers are
    /// registered before starting, and afterwards the server's platform, ConPTY support and shell
    /// list are queried. A failed start disposes the connection and resets the field to null; a
    /// failed query keeps its earlier value.
    /// </summary>
    private async Task InitHubConnection()
    {
        _hubConnection = new HubConnectionBuilder()
            .WithUrl(NavigationManager.ToAbsoluteUri(HubUrl))
            .WithAutomaticReconnect()
            .Build();

        _hubConnection.On<string, string>("ReceiveOutput", async (sessionId, data) =>
        {
            // Output is routed by session Id; output for a session no longer listed, such as a
            // closed tab, is dropped.
            var session = _sessions.FirstOrDefault(s => s.Id == sessionId);
            if (session == null || _jsModule == null)
            {
                return;
            }

            if (!session.ShellReady && session.IsWindows && !_serverHasConPty)
            {
                // Windows pipe-mode shell: give it a short settle window after its first
                // output, then mark ready and clear any words typed during startup.
                _ = Task.Run(async () => {
                    await Task.Delay(800);
                    session.InputBuffer = string.Empty;
                    session.ShellReady = true;
                });
            }

            // Written through InvokeAsync, since the handler is called by the connection rather
            // than by a UI event.
            await InvokeAsync(async () =>
            {
                if (_jsModule != null)
                {
                    await _jsModule.InvokeVoidAsync("writeOutput", session.ContainerId, data);
                }
            });
        });

        // The hub killed this connection's shells when it dropped; after a reconnect every open
        // tab gets a new shell under its old session id.
        _hubConnection.Reconnected += _ => InvokeAsync(async () =>
        {
            // Sandbox sessions are skipped. Each other tab gets CreateSession with its stored
            // shell, so its view and scrollback stay as they were.
            foreach (var session in _sessions.Where(s => s.SandboxInstance == null))
            {
                await StartHubSession(session);
            }
        });

        // An unreachable hub leaves no connection behind, so the next new tab tries again.
        try { await _hubConnection.StartAsync(); }
        catch { await _hubConnection.DisposeAsync(); _hubConnection = null; return; }

        // Read right after StartAsync and before this method returns, so callers that await it,
        // OnAfterRenderAsync and CreateNewSession, see the answers when they create sessions.
        try { _serverIsWindows = await _hubConnection.InvokeAsync<bool>("GetServerIsWindows"); }
        catch { /* server may not support this method — shell options remain client default */ }

        try { _serverHasConPty = await _hubConnection.InvokeAsync<bool>("GetServerHasConPty"); }
        catch { /* server may not support this method — ConPTY auto-detection remains default */ }

        try
        {
            var remote = await _hubConnection.InvokeAsync<ShellOptionDto[]?>("GetServerShellOptions");
            if (remote is { Length: > 0 })
            {
                // The hub's order is kept; its first entry can become the default shell below.
                _serverShellOptions = remote.Select(o => (o.Value, o.Label)).ToList();

                // If the client defaulted to bash but the server runs Windows,
                // switch to the server's first shell type.
                if (Shell == "/bin/bash" && _serverIsWindows)
                {
                    // Replaces only the untouched Unix default; any other Shell value is kept.
                    // Example: a Windows hub listing powershell.exe first turns /bin/bash into
                    // powershell.exe. Sessions created later use it, while existing ones keep
                    // their own Shell.
                    Shell = _serverShellOptions[0].Value;
                }
            }
        }
        catch { /* server may not support this method — shell options remain client default */ }
    }

    /// <summary>
    /// Asks the hub to start a shell under the session Id. SendAsync does not wait for the hub
    /// method, so its errors are not seen here. Without a connection nothing is sent and the tab
    /// has no backend.
    /// </summary>
    private async Task StartHubSession(TerminalSession session)
    {
        if (_hubConnection != null)
        {
            await _hubConnection.SendAsync("CreateSession", session.Id, session.Shell);
        }
    }

    /// <summary>
    /// Send failures are swallowed, because this also runs while the connection is closing.
    /// </summary>
    private async Task DestroyHubSession(TerminalSession session)
    {
        if (_hubConnection != null)
        {
            try
            {
                await _hubConnection.SendAsync("DestroySession", session.Id);
            }
            catch { /* shutdown — hub connection may already be closed */ }
        }
    }

    /// <summary>
    /// Receives keystrokes and pasted text from JavaScript, and from PasteFromClipboard. Sandbox
    /// sessions go to the evaluator. Input goes directly to the backend when the shell has a real
    /// terminal: a ConPTY, any non-Windows shell, or a Client-mode session on a ConPTY server.
    /// Anything else, once the shell is ready, goes through the local Windows line editor.
    /// </summary>
    [JSInvokable]
    public async Task OnTerminalInput(string containerId, string data)
    {
        // Input for an unknown container, for example one closed while keys were in flight, is
        // ignored.
        var session = _sessions.FirstOrDefault(s => s.ContainerId == containerId);
        if (session == null)
        {
            return;
        }

        if (session.SandboxInstance != null)
        {
            // The sandbox returns the whole text to write, echo included. A command it ran is
            // exposed through LastExecutedCommand, which is reset here so it is reported once.
            var response = session.SandboxInstance.ProcessInput(data);
            if (!string.IsNullOrEmpty(response) && _jsModule != null)
            {
                await _jsModule.InvokeVoidAsync("writeOutput", containerId, response);
            }

            // Fire OnCommandExecuted for sandbox commands
            var lastCmd = session.SandboxInstance.LastExecutedCommand;
            if (lastCmd != null)
            {
                session.SandboxInstance.LastExecutedCommand = null;
                await AddToHistory(lastCmd);
                await OnCommandExecuted.InvokeAsync(lastCmd);
            }

            return;
        }

        // ConPTY/PTY mode: forward all input directly — the PTY handles the shell's
        // own line editing, history (Up/Down arrow), and tab completion natively.
        if (session.UseConPty || !session.IsWindows
            || (!IsServerMode && _serverHasConPty))
        {
            await ForwardInputDirect(session, containerId, data);
            return;
        }

        if (!session.ShellReady)
        {
            return; // Ignore keystrokes until the server-spawned shell has settled
        }

        await HandleWindowsLineInput(session, containerId, data);
    }

    /// <summary>
    /// Forwards input directly to ConPTY/PTY without any server-side line buffering or echo.
    /// The ConPTY/PTY handles its own line editing, history, and tab completion.
    /// </summary>
    private async Task ForwardInputDirect(TerminalSession session, string containerId, string data)
    {
        // Tab, arrows and other control keys let the shell edit the line (history, completion),
        // after which the typed keys no longer are the line. The screen line is asked for before
        // these keys go out, so it still shows the prompt followed by the typed keys.
        if (session.LineBeforeEdit == null && _jsModule != null
            && data.Any(c => c < ' ' && c is not ('\r' or '\n' or '\x08' or '\x03')))
        {
            // The screen read is started but not awaited; it is awaited only when the line is
            // submitted. Only the first control key of a line records it, and Ctrl+C or submission
            // clears it. Example: typing gi at the prompt $ and then Tab records the pending line
            // read and the typed gi.
            session.LineBeforeEdit = (_jsModule.InvokeAsync<string?>("getCursorLine", containerId).AsTask(), session.InputBuffer.TrimEnd());
        }

        // Track the command for history and blocked-command checks
        var completedCommand = TrackInputBuffer(session, data);
        // Set when the submitted line no longer starts with the recorded prompt; it widens the
        // blocked-command test to any word.
        var lineTakenWhole = false;

        if (completedCommand != null && session.LineBeforeEdit is (var before, var typed) && _jsModule != null)
        {
            // The shell edited this line: the command is what the screen shows after the prompt.
            // A line shown without that prompt (reverse search shows its own) is taken whole, and
            // a blocked command counts anywhere in it as a word.
            session.LineBeforeEdit = null;
            var prompt = await before ?? "";
            // Cutting the typed keys off the recorded line leaves the prompt. Example: recorded $
            // gi with typed gi gives the prompt $ and a space; if the line now reads $ git status,
            // the command is git status.
            prompt = prompt.EndsWith(typed, StringComparison.Ordinal) ? prompt[..^typed.Length] : prompt;
            var line = await _jsModule.InvokeAsync<string?>("getCursorLine", containerId) ?? "";
            lineTakenWhole = !line.StartsWith(prompt, StringComparison.Ordinal);
            // Text that is empty after trimming gives null, so nothing is recorded or checked.
            completedCommand = (lineTakenWhole ? line : line[prompt.Length..]).Trim() is { Length: > 0 } shown ? shown : null;
        }

        if (completedCommand != null)
        {
            // Check against BlockedCommands before tracking
            if (BlockedCommands is { Length: > 0 })
            {
                // Case-insensitive match on the whole command or on its first word, and for a
                // whole-line read also on any space-separated word. Example: blocked curl matches
                // curl and CURL -I x, but not curlx.
                var blocked = BlockedCommands.FirstOrDefault(b =>
                    completedCommand.Equals(b, StringComparison.OrdinalIgnoreCase)
                    || completedCommand.StartsWith(b + " ", StringComparison.OrdinalIgnoreCase)
                    || (lineTakenWhole && $" {completedCommand} ".Contains($" {b} ", StringComparison.OrdinalIgnoreCase)));
                if (blocked != null)
                {
                    // Cancel partial input in ConPTY by sending Ctrl+C
                    await ForwardInput(session, containerId, "\x03");
                    if (_jsModule != null)
                    {
                        await _jsModule.InvokeVoidAsync("writeOutput", containerId,
                            $"\r\n\x1b[33m[blocked] '{blocked}' is not supported in demo mode due to security reasons.\x1b[0m\r\n");
                    }
                    return; // Don't forward the blocked command
                }
            }

            // Recorded before forwarding, so the command is kept in history and reported whatever
            // the shell later does with it.
            await AddToHistory(completedCommand);
            await OnCommandExecuted.InvokeAsync(completedCommand);
        }

        // Unblocked input, with or without an Enter, is sent unchanged.
        await ForwardInput(session, containerId, data);
    }

    // ──────────────────────────────────────────────────────────────
    // Windows pipe mode — line buffering, history and tab completion
    // are done here.
    // ──────────────────────────────────────────────────────────────

    private async Task HandleWindowsLineInput(TerminalSession session, string containerId, string data)
    {
        // Local line editor for Windows pipe-mode shells, which receive nothing until Enter. It
        // keeps the line in InputBuffer, echoes typed text to xterm.js itself and sends the whole
        // line on Enter. Screen output for a chunk is gathered and written once at the end, except
        // that Tab flushes it first so the completion output follows it.
        var output = new StringBuilder();
        string? completedCommand = null;

        foreach (var ch in data)
        {
            // ── Escape sequence handling ──────────────────────────
            if (session.InEscape)
            {
                // Escape state lives on the session, so a sequence split across two input chunks
                // still parses. Example: ESC, then [ (not a final character), then A (final) gives
                // EscBuffer [A and history Up.
                session.EscBuffer += ch;
                // A complete ANSI sequence ends with a letter or tilde
                if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || ch == '~')
                {
                    session.InEscape = false;
                    if (session.EscBuffer == "[A")
                    {
                        output.Append(HandleSessionHistoryUp(session));
                    }
                    else if (session.EscBuffer == "[B")
                    {
                        output.Append(HandleSessionHistoryDown(session));
                    }
                    // Left/Right, Home, End, Delete etc. fall through and are ignored

                    session.EscBuffer = "";
                }
                continue;
            }

            if (ch == '\x1b')
            {
                // The ESC itself is not stored; the buffer collects only what follows it.
                session.InEscape = true;
                session.EscBuffer = "";
                continue;
            }

            // ── Submit command ────────────────────────────────────
            if (ch == '\r' || ch == '\n')
            {
                // Any key except Tab ends a completion cycle.
                session.TabPrefix = null;

                output.Append("\r\n");
                // The line is trimmed, so surrounding spaces are not sent, and PendingEcho holds
                // the trimmed text the shell is expected to echo.
                var cmd = session.InputBuffer.Trim();
                session.InputBuffer = string.Empty;
                session.HistoryIndex = -1;

                // A blocked command never reaches the shell, only its line break (it is reported below).
                var isBlocked = BlockedCommands?.Any(b => cmd.Equals(b, StringComparison.OrdinalIgnoreCase)
                    || cmd.StartsWith(b + " ", StringComparison.OrdinalIgnoreCase)) == true;
                // Example: with curl blocked, the line curl -I x sends only CR LF and sets no echo
                // to strip; it is still reported as completedCommand and later gets the blocked
                // notice.
                if (!string.IsNullOrEmpty(cmd) && !isBlocked)
                {
                    session.PendingEcho = cmd;
                }
                // Sent with CR LF; ForwardInput normalizes line endings again on Windows.
                await ForwardInput(session, containerId, isBlocked ? "\r\n" : cmd + "\r\n");

                // When one chunk holds several lines, as in a paste, only the last non-empty one
                // is reported after the loop.
                if (!string.IsNullOrEmpty(cmd))
                {
                    completedCommand = cmd;
                }
                continue;
            }

            // ── Backspace / DEL ───────────────────────────────────
            if (ch == '\x7f' || ch == '\x08')
            {
                session.TabPrefix = null;

                // Backspace, space, backspace moves left, blanks the cell and moves back. On an
                // empty line nothing is echoed, so the prompt is not erased.
                if (session.InputBuffer.Length > 0)
                {
                    session.InputBuffer = session.InputBuffer[..^1];
                    output.Append("\x08 \x08"); // erase last char on screen
                }
                continue;
            }

            // ── Ctrl+C — cancel current input ─────────────────────
            if (ch == '\x03')
            {
                // Clears the local line and history position, echoes ^C and also sends Ctrl+C to
                // the shell.
                session.InputBuffer = string.Empty;
                session.HistoryIndex = -1;
                output.Append("^C\r\n");
                await ForwardInput(session, containerId, "\x03");
                continue;
            }

            // ── Ctrl+L — clear screen, keep buffer ────────────────
            if (ch == '\x0c')
            {
                // ESC [2J clears the screen and ESC [H homes the cursor. The buffered line is kept
                // but not redrawn.
                output.Append("\x1b[2J\x1b[H");
                continue;
            }

            // ── Tab — tab completion ──────────────────────────────
            if (ch == '\t')
            {
                // Flush any accumulated output text before writing tab completion result
                if (output.Length > 0 && _jsModule != null)
                {
                    await _jsModule.InvokeVoidAsync("writeOutput", containerId, output.ToString());
                    output.Clear();
                }

                // Completion writes its own erase-and-replace output and updates InputBuffer
                // directly.
                var result = await HandleTabCompletionAsync(session);
                if (!string.IsNullOrEmpty(result) && _jsModule != null)
                {
                    await _jsModule.InvokeVoidAsync("writeOutput", containerId, result);
                }
                continue;
            }

            // ── Printable character ───────────────────────────────
            if (ch >= ' ')
            {
                // Reaching here means a printable character; control characters that matched no
                // case above, such as Ctrl+A, are dropped.
                session.TabPrefix = null;

                session.InputBuffer += ch;
                output.Append(ch);
            }
        }

        // Send everything accumulated in one JS call
        if (output.Length > 0 && _jsModule != null)
        {
            // One write for the whole chunk keeps the number of JS calls low during fast typing or
            // pastes.
            await _jsModule.InvokeVoidAsync("writeOutput", containerId, output.ToString());
        }

        // Track command for history
        if (completedCommand != null)
        {
            // Check against BlockedCommands before tracking
            if (BlockedCommands is { Length: > 0 })
            {
                // A blocked command never reached the shell, as the Enter branch sent only a line
                // break. Here it is only reported, and it is kept out of history and
                // OnCommandExecuted.
                var blocked = BlockedCommands.FirstOrDefault(b =>
                    completedCommand.Equals(b, StringComparison.OrdinalIgnoreCase)
                    || completedCommand.StartsWith(b + " ", StringComparison.OrdinalIgnoreCase));
                if (blocked != null && _jsModule != null)
                {
                    await _jsModule.InvokeVoidAsync("writeOutput", containerId,
                        $"\x1b[33m[blocked] '{blocked}' is not supported in demo mode due to security reasons.\x1b[0m\r\n");
                    return; // Don't track the blocked command
                }
            }

            await AddToHistory(completedCommand);
            await OnCommandExecuted.InvokeAsync(completedCommand);
            // Updated right after the command is sent, without waiting for the shell's result.
            TrackWorkingDirectory(session, completedCommand);
        }
    }

    /// <summary>
    /// Derives the shell's new working directory from a submitted cd-style command so tab
    /// completion searches the right folder. It updates WorkingDirectory only when the resolved
    /// path exists on the file system of the process running this code; anything it cannot parse
    /// leaves the directory unchanged.
    /// </summary>
    private static void TrackWorkingDirectory(TerminalSession session, string command)
    {
        var trimmed = command.Trim();

        // Cheap heuristic only — don't try to emulate a full shell parser.
        // Strip quotes, handle simple "cd <path>" and "cd .." style navigation.
        string? newPath = null;

        var commandLower = trimmed.ToLowerInvariant();
        // Aliases are tried in order with a case-insensitive prefix test, and the character after
        // the alias decides the form. Example: Set-Location -Path C:\Temp matches set-location,
        // and its tail yields C:\Temp.
        foreach (var cdAlias in new[] { "cd", "chdir", "pushd", "set-location", "sl" })
        {
            if (!commandLower.StartsWith(cdAlias))
            {
                continue;
            }

            var tail = trimmed[cdAlias.Length..];
            // A bare alias changes nothing, except plain cd in a shell whose name contains neither
            // powershell nor pwsh, which is taken as the user profile folder.
            if (tail.Length == 0)
            {
                // "cd" with no args → home dir (not for PowerShell)
                if (cdAlias == "cd" && !session.Shell.ToLowerInvariant().Contains("powershell")
                    && !session.Shell.ToLowerInvariant().Contains("pwsh"))
                {
                    var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    if (!string.IsNullOrEmpty(home))
                    {
                        newPath = home;
                    }
                }
                break;
            }

            // A tail that starts with a separator right after the alias is used as the path
            // itself, separator included.
            if (tail[0] == '\\' || tail[0] == '/')
            {
                // "cd/foo" (no space) — unusual but handle it
                newPath = tail;
                break;
            }

            if (char.IsWhiteSpace(tail[0]))
            {
                // An alias followed by any other character, such as cdx, is not a directory
                // change, and the loop moves to the next alias.
                var arg = tail.TrimStart();
                // PowerShell Set-Location supports named parameters. We don't need a
                // full parser here; just checking for the two used in normal
                // navigation. -Path is the default parameter so it can appear first
                // without a flag, -LiteralPath is the non-wildcard variant.
                if (arg.StartsWith("-Path ", StringComparison.OrdinalIgnoreCase))
                {
                    // -Path and a space are 6 characters, and -LiteralPath and a space are 13,
                    // which are the lengths sliced off.
                    arg = arg[6..].TrimStart();
                }
                else if (arg.StartsWith("-LiteralPath ", StringComparison.OrdinalIgnoreCase))
                {
                    arg = arg[13..].TrimStart();
                }
                newPath = arg;
                break;
            }
        }

        if (string.IsNullOrWhiteSpace(newPath))
        {
            return;
        }

        // Strip surrounding quotes
        newPath = newPath.Trim('"', '\'');
        // A path that was only quotes is ignored.
        if (string.IsNullOrWhiteSpace(newPath))
        {
            return;
        }

        // Handle ~ and $HOME / ~/ mappings
        if (newPath == "~" || newPath == "$HOME" || newPath == "%USERPROFILE%")
        {
            // ~, $HOME and %USERPROFILE% on their own map to the profile folder, while ~/x or ~\x
            // is joined onto it. Example: ~/src becomes the profile folder combined with src.
            newPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        else if (newPath.StartsWith("~\\") || newPath.StartsWith("~/"))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            newPath = Path.Combine(home, newPath[2..]);
        }

        // Handle "-" (previous directory) — we don't track history, so skip
        if (newPath == "-")
        {
            // A dash means the previous directory, which is not tracked, so nothing changes.
            return;
        }

        string resolved;
        // Relative paths resolve against the tracked directory, and GetFullPath folds dot
        // segments. Example: C:\work with cd ..\logs gives C:\logs.
        if (Path.IsPathRooted(newPath))
        {
            resolved = Path.GetFullPath(newPath);
        }
        else
        {
            resolved = Path.GetFullPath(Path.Combine(session.WorkingDirectory, newPath));
        }

        // A target that does not exist leaves the tracked directory as it was.
        if (Directory.Exists(resolved))
        {
            session.WorkingDirectory = resolved;
        }
    }

    /// <summary>
    /// Handles a Tab keypress for file path completion.
    /// Returns display output string if matches found; empty string if none.
    /// </summary>
    private async Task<string> HandleTabCompletionAsync(TerminalSession session)
    {
        // Extract the partial word being typed
        var input = session.InputBuffer;
        // The word being completed runs from just after the last space to the end of the line.
        // Example: type notes\rea gives wordStart 5 and partial notes\rea.
        var wordStart = input.Length;
        while (wordStart > 0 && input[wordStart - 1] != ' ')
        {
            wordStart--;
        }

        var partial = input[wordStart..];

        // Repeated Tab on the same word — cycle through the stored matches
        if (session.TabPrefix != null && session.TabPrefix == $"{partial.Length}:{input[..wordStart]}"
            && session.TabMatches is { Count: > 0 })
        {
            // A repeat Tab is recognized by TabPrefix, the length of the last inserted match, a
            // colon and the text before the word; only this method sets it and every other key
            // clears it. Example: after cd Do completes to Documents\, TabPrefix is 10:cd, and
            // another Tab cycles to the next match, wrapping after the last.
            session.TabIndex = (session.TabIndex + 1) % session.TabMatches.Count;
            var completed = session.TabMatches[session.TabIndex];

            // Replace the partial word with the completed match
            var currentPartial = input[wordStart..];
            // The on-screen word is erased with backspaces, spaces and backspaces of its length
            // before the next match is printed.
            var sb = new StringBuilder();

            // Erase the current partial word (backspaces + spaces + backspaces)
            sb.Append(new string('\x08', currentPartial.Length));
            sb.Append(new string(' ', currentPartial.Length));
            sb.Append(new string('\x08', currentPartial.Length));

            // Append the new match
            sb.Append(completed);

            // The buffer now holds the line prefix plus the new match, matching what is on screen.
            session.InputBuffer = input[..wordStart] + completed;
            session.TabPrefix = $"{completed.Length}:{input[..wordStart]}";
            return sb.ToString();
        }

        // First Tab — look up matches
        try
        {
            List<string> matches;

            // Server mode searches this process's file system from the tracked directory; Client
            // mode asks the hub's TabComplete with the session Id and the partial word. Any
            // exception from either source yields no completion.
            if (IsServerMode)
            {
                matches = GetFileSystemMatches(partial, session.WorkingDirectory);
            }
            else
            {
                // Client/SignalR mode — request completions from the server
                if (_hubConnection == null)
                {
                    return "";
                }

                var completions = await _hubConnection.InvokeAsync<string[]>(
                    "TabComplete", session.Id, partial);
                // A null answer from the hub counts as no matches.
                matches = completions?.ToList() ?? [];
            }

            if (matches.Count == 0)
            {
                return "";
            }

            // Store matches for cycling and display
            session.TabMatches = matches;
            session.TabIndex = 0;
            // Index 0 is the match shown now, and TabPrefix ties the cycle to this match's length
            // and to the unchanged text before the word.
            session.TabPrefix = $"{matches[0].Length}:{input[..wordStart]}";

            // Display the first match
            var firstMatch = matches[0];
            var sb2 = new StringBuilder();

            // Erase current partial word
            if (partial.Length > 0)
            {
                // With an empty partial, as after a trailing space, nothing is erased and the
                // first match is simply appended.
                sb2.Append(new string('\x08', partial.Length));
                sb2.Append(new string(' ', partial.Length));
                sb2.Append(new string('\x08', partial.Length));
            }

            // Show the first match
            sb2.Append(firstMatch);
            session.InputBuffer = input[..wordStart] + firstMatch;

            return sb2.ToString();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Returns file system completions matching the partial input.
    /// Handles both simple prefixes and paths with directory separators.
    /// </summary>
    internal static List<string> GetFileSystemMatches(string partial, string cwd)
    {
        // Collects directories (each ending in a separator) and files whose names start with the
        // typed fragment, ignoring case, and sorts them together ignoring case, so the two kinds
        // mix. Example: with a folder Docs and a file doc.txt, the partial do gives doc.txt before
        // Docs plus separator, because the period sorts before s.
        string searchDir;
        string prefix;

        if (partial.Contains(Path.DirectorySeparatorChar) || partial.Contains(Path.AltDirectorySeparatorChar))
        {
            // Path mode: split into directory + filename fragment
            var dir = Path.GetDirectoryName(partial) ?? ".";
            // Path mode splits at the last separator: src/Ap searches the folder src under cwd for
            // names starting with Ap, while a rooted directory part is searched as it is.
            prefix = Path.GetFileName(partial);
            searchDir = Path.IsPathRooted(dir) ? dir : Path.Combine(cwd, dir);
        }
        else
        {
            // Simple prefix mode: search cwd
            searchDir = cwd;
            prefix = partial;
        }

        // A missing search folder gives an empty list instead of an exception from enumeration.
        if (!Directory.Exists(searchDir))
        {
            return [];
        }

        var results = new List<string>();
        // In path mode each result repeats the typed directory part, because the caller replaces
        // the whole word.
        var useFullPath = partial.Contains(Path.DirectorySeparatorChar)
                          || partial.Contains(Path.AltDirectorySeparatorChar);

        // Directories with trailing /
        foreach (var dir in Directory.EnumerateDirectories(searchDir))
        {
            var dirName = Path.GetFileName(dir);
            if (dirName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                var completed = useFullPath
                    ? Path.GetDirectoryName(partial) + Path.DirectorySeparatorChar + dirName + Path.DirectorySeparatorChar
                    : dirName + Path.DirectorySeparatorChar;
                results.Add(completed);
            }
        }

        // Files
        foreach (var file in Directory.EnumerateFiles(searchDir))
        {
            var fileName = Path.GetFileName(file);
            if (fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                var completed = useFullPath
                    ? Path.GetDirectoryName(partial) + Path.DirectorySeparatorChar + fileName
                    : fileName;
                results.Add(completed);
            }
        }

        // Sorted so the first Tab shows the alphabetically first name and later Tabs follow in
        // that order.
        results.Sort(StringComparer.OrdinalIgnoreCase);
        return results;
    }

    /// <summary>
    /// Up walks from the newest to the oldest entry of the shared history. The first press saves
    /// the half-typed line in SavedInput and shows the newest entry; later presses step back and
    /// stop at the oldest. Example: history ls, dir, cls gives cls, dir, ls, then nothing more.
    /// </summary>
    private string HandleSessionHistoryUp(TerminalSession session)
    {
        if (_commandHistory.Count == 0)
        {
            return "";
        }

        if (session.HistoryIndex == -1)
        {
            // first Up press — save current input and go to newest history entry
            session.SavedInput = session.InputBuffer;
            session.HistoryIndex = _commandHistory.Count - 1;
        }
        else if (session.HistoryIndex > 0)
        {
            session.HistoryIndex--;
        }
        else
        {
            return ""; // already at the oldest entry
        }

        return ReplaceSessionInputLine(session, _commandHistory[session.HistoryIndex]);
    }

    /// <summary>
    /// Down steps toward newer entries. Past the newest it brings back the saved line and resets
    /// HistoryIndex to -1; when already at -1 it does nothing. Example, continuing from ls: dir,
    /// cls, then the saved line.
    /// </summary>
    private string HandleSessionHistoryDown(TerminalSession session)
    {
        if (session.HistoryIndex == -1)
        {
            return "";
        }

        if (session.HistoryIndex < _commandHistory.Count - 1)
        {
            session.HistoryIndex++;
            return ReplaceSessionInputLine(session, _commandHistory[session.HistoryIndex]);
        }

        // past the newest entry — restore what the user was typing
        session.HistoryIndex = -1;
        return ReplaceSessionInputLine(session, session.SavedInput);
    }

    /// <summary>
    /// Erases the on-screen line with runs of backspaces, spaces and backspaces as long as the
    /// current buffer, then prints the new text and makes it the buffer. Example: buffer dir
    /// replaced by cls emits three backspaces, three spaces, three backspaces, then cls.
    /// </summary>
    private static string ReplaceSessionInputLine(TerminalSession session, string newText)
    {
        var sb = new StringBuilder();
        if (session.InputBuffer.Length > 0)
        {
            sb.Append(new string('\x08', session.InputBuffer.Length));
            sb.Append(new string(' ', session.InputBuffer.Length));
            sb.Append(new string('\x08', session.InputBuffer.Length));
        }

        sb.Append(newText);
        session.InputBuffer = newText;
        return sb.ToString();
    }

    /// <summary>
    /// Updates the per-session input buffer for PTY mode — tracks backspace, DEL and
    /// Ctrl+C. Returns the completed command when Enter is pressed,
    /// or null if no command was submitted.
    /// </summary>
    private static string? TrackInputBuffer(TerminalSession session, string data)
    {
        // Mirrors typed keys for PTY mode without echoing anything. The buffer matches the line
        // only until a control key lets the shell edit it; ForwardInputDirect then reads the
        // screen instead. With several Enters in one chunk, the last submitted line that counts is
        // returned.
        string? completedCommand = null;

        foreach (var ch in data)
        {
            if (ch == '\r' || ch == '\n')
            {
                // Command submitted
                var command = session.InputBuffer.Trim();
                session.InputBuffer = string.Empty;
                // A line the shell edited is submitted even with no typed keys (read back by the caller).
                if (!string.IsNullOrEmpty(command) || session.LineBeforeEdit != null)
                {
                    // An empty typed line still counts while LineBeforeEdit is set, giving an
                    // empty string so the caller reads the real command from the screen. Example:
                    // Up arrow followed by Enter.
                    completedCommand = command;
                }
                continue;
            }

            // Backspace / DEL — remove last char from buffer
            if (ch == '\x7f' || ch == '\x08')
            {
                if (session.InputBuffer.Length > 0)
                {
                    session.InputBuffer = session.InputBuffer[..^1];
                }
                continue;
            }

            // Ctrl+C — clear buffer (shell handles the actual cancel)
            if (ch == '\x03')
            {
                session.InputBuffer = string.Empty;
                // Ctrl+C also drops any recorded screen read, since the shell discards the edited
                // line.
                session.LineBeforeEdit = null;
                continue;
            }

            // Printable — append to buffer
            if (ch >= ' ')
            {
                session.InputBuffer += ch;
            }
        }

        return completedCommand;
    }

    /// <summary>
    /// Appends to the in-memory history shared by all tabs, skipping blank commands and repeats of
    /// the last entry and dropping the oldest entry past 50, then sends the entry to the JS store.
    /// Example: a history ending in ls stays unchanged when ls is added again, while pwd is
    /// appended.
    /// </summary>
    private async Task AddToHistory(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return;
        }

        // skip if this is an exact duplicate of the last entry
        if (_commandHistory.Count > 0 && _commandHistory[^1] == command)
        {
            return;
        }

        _commandHistory.Add(command);
        // Removing index 0 keeps the list oldest-first at 50 entries.
        if (_commandHistory.Count > 50)
        {
            _commandHistory.RemoveAt(0);
        }

        if (_jsModule != null)
        {
            try { await _jsModule.InvokeVoidAsync("addHistoryEntry", command); }
            catch { /* history save is best-effort */ }
        }
    }

    /// <summary>
    /// Strips leading invisible bytes (BOM, replacement chars, NUL) that
    /// consoles sometimes write when launched via pipes.
    /// </summary>
    private static string StripStartupNoise(string text)
    {
        // Skip over null bytes, BOM, and replacement characters at the start
        var i = 0;
        // Skips leading BOM, U+FFFD and NUL characters and any other control characters, stopping
        // at the first printable character, ESC, CR or LF, and then removes every U+FFFD left in
        // the text. Example: a BOM and a NUL followed by C:\> give C:\>.
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '\uFEFF' || c == '�' || c == '\0')
            {
                i++;
                continue;
            }

            if (c >= ' ' || c == '\x1b' || c == '\r' || c == '\n')
            {
                break;
            }

            i++;
        }
        var clean = i > 0 ? text[i..] : text;

        // Strip any embedded replacement characters
        if (clean.Contains('�'))
        {
            clean = clean.Replace("�", "");
        }

        return clean;
    }

    /// <summary>
    /// Strips the echo of the submitted command that the Windows shell writes back
    /// on its output pipe. Called only for Windows sessions where PendingEcho is non-null.
    /// </summary>
    private static string StripCommandEcho(string text, TerminalSession session)
    {
        // Tries, in order: the echo at the start followed by CR LF, by CR, or alone (then dropping
        // one following CR LF or CR); the echo anywhere in the chunk; and a chunk ending in a
        // leading part of the echo, whose remainder is kept for the next read. If none matches,
        // PendingEcho is cleared and the text passes unchanged.
        var echo = session.PendingEcho;
        if (echo == null)
        {
            return text;
        }

        var withCrLf = echo + "\r\n";
        var withCr = echo + "\r";

        if (text.StartsWith(withCrLf, StringComparison.Ordinal))
        {
            session.PendingEcho = null;
            text = text[withCrLf.Length..];
            return text;
        }

        if (text.StartsWith(withCr, StringComparison.Ordinal))
        {
            session.PendingEcho = null;
            text = text[withCr.Length..];
            return text;
        }

        if (text.StartsWith(echo, StringComparison.Ordinal))
        {
            session.PendingEcho = null;
            text = text[echo.Length..];
            if (text.StartsWith("\r\n"))
            {
                text = text[2..];
            }
            else if (text.StartsWith("\r"))
            {
                text = text[1..];
            }
            return text;
        }

        // Echo may appear anywhere within the first read (warnings printed alongside it)
        var idx = text.IndexOf(echo, StringComparison.Ordinal);
        // Removes the echo and one following CR and/or LF, keeping the text on both sides.
        if (idx >= 0)
        {
            session.PendingEcho = null;
            var end = idx + echo.Length;
            if (end < text.Length && text[end] == '\r')
            {
                end++;
            }

            if (end < text.Length && text[end] == '\n')
            {
                end++;
            }

            text = text[..idx] + text[end..];
            return text;
        }

        // Echo may be split across consecutive reads. Check if this chunk ends with a
        // partial prefix of the echo and carry the remainder forward.
        for (var len = Math.Min(echo.Length - 1, text.Length); len > 0; len--)
        {
            // The longest part is tried first, up to one character short of the full echo.
            // Example: for the echo dir /b, a chunk ending in dir loses that dir and keeps the
            // rest pending; a next chunk starting with the rest and CR LF then loses it as well.
            if (text.EndsWith(echo[..len], StringComparison.Ordinal))
            {
                session.PendingEcho = echo[len..];
                var remaining = text[..^len];
                text = remaining;
                return text;
            }
        }

        // No echo found — clear stale pending echo to prevent consuming later output
        session.PendingEcho = null;
        return text;
    }

    /// <summary>
    /// Delivers raw input to the session's backend: the ConPTY, the pipe process's stdin, or the
    /// hub. Writes to an exited ConPTY or process are skipped and write errors are swallowed, while
    /// a failed hub send propagates to the caller.
    /// </summary>
    private async Task ForwardInput(TerminalSession session, string containerId, string data)
    {
        if (IsServerMode)
        {
            // Server-side process stdin
            if (session.ConPty != null)
            {
                if (!session.ConPty.HasExited)
                {
                    try { session.ConPty.WriteInput(data); }
                    catch { /* ConPTY input write failure — session may have been closed */ }
                }
            }
            else if (session.Process is { HasExited: false })
            {
                try
                {
                    // On Windows, convert DEL (0x7f) to the ^H backspace the shell expects.
                    if (session.IsWindows)
                    {
                        // Example: dir plus CR becomes dir plus CR LF, and a, CR LF, b stays as it
                        // is, because CR LF is first folded to CR and then every CR is expanded
                        // again.
                        data = data.Replace('\x7f', '\x08');
                        // Normalize line endings: \r and \r\n both become \r\n
                        data = data.Replace("\r\n", "\r").Replace("\r", "\r\n");
                    }

                    // Flushed after each write, so the shell sees keystrokes and lines
                    // immediately.
                    await session.Process.StandardInput.WriteAsync(data);
                    await session.Process.StandardInput.FlushAsync();
                }
                catch { /* process stdin write failure — process may have exited */ }
            }
        }
        else
        {
            // SignalR: forward input to server
            if (_hubConnection != null)
            {
                await _hubConnection.SendAsync("SendInput", session.Id, data);
            }
        }
    }

    /// <summary>
    /// Invoked from JavaScript when the terminal's cell size changes, and by CreateNewSession after
    /// starting a hub session. Sandbox sessions ignore it. Server mode resizes the ConPTY, or on
    /// Linux the pipe process's PTY, and Client mode forwards the size to the hub. A pipe-mode
    /// process on any other OS is not resized.
    /// </summary>
    [JSInvokable]
    public async Task OnTerminalResize(string containerId, int cols, int rows)
    {
        var session = _sessions.FirstOrDefault(s => s.ContainerId == containerId);
        if (session == null)
        {
            return;
        }

        if (session.SandboxInstance != null)
        {
            return; // No-op in sandbox mode
        }

        if (IsServerMode)
        {
            if (session.ConPty != null)
            {
                session.ConPty.Resize(cols, rows);
            }
            else if (session.Process != null && OperatingSystem.IsLinux())
            {
                RennedexTerminalHub.SetPtySize(session.Process, cols, rows);
            }
        }
        else
        {
            if (_hubConnection != null)
            {
                await _hubConnection.SendAsync("ResizeSession", session.Id, cols, rows);
            }
        }
    }

    /// <summary>
    /// Receives the keyboard offset from the JS helper (Mobile only).
    /// The component reads <see cref="_keyboardOffsetPx"/> to apply
    /// <c>padding-bottom</c> on the terminal viewport.
    /// </summary>
    [JSInvokable]
    public async Task OnKeyboardOffsetChanged(int offsetPx)
    {
        // An unchanged value skips the re-render. A new one is stored and rendered through
        // InvokeAsync, because the call comes from JavaScript rather than from a UI event.
        if (_keyboardOffsetPx == offsetPx)
        {
            return;
        }

        _keyboardOffsetPx = offsetPx;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only the first touch point is used; multi-touch gestures are measured by that finger alone.
    /// </summary>
    private void OnPaneTouchStart(TouchEventArgs e)
    {
        if (e.Touches.Length == 0)
        {
            return;
        }

        _touchStartTime = DateTime.UtcNow;
        _touchStartX = e.Touches[0].ClientX;
        _touchStartY = e.Touches[0].ClientY;
        _touchMoved = false;
    }

    private void OnPaneTouchMove(TouchEventArgs e)
    {
        if (e.Touches.Length == 0)
        {
            return;
        }

        // Straight-line distance from the start point. Example: 6 px right and 9 px down is about
        // 10.8 px, enough to cancel the long press.
        var dx = e.Touches[0].ClientX - _touchStartX;
        var dy = e.Touches[0].ClientY - _touchStartY;
        if (Math.Sqrt(dx * dx + dy * dy) > 10)
        {
            _touchMoved = true;
        }
    }

    /// <summary>
    /// A touch held 500 ms or longer without moving more than 10 px opens the long-press menu.
    /// Touch end does not reset _touchMoved; the next touch start does.
    /// </summary>
    private void OnPaneTouchEnd(TouchEventArgs e)
    {
        if (_touchMoved)
        {
            return;
        }

        var duration = DateTime.UtcNow - _touchStartTime;
        if (duration.TotalMilliseconds >= 500)
        {
            _longPressMenuOpen = true;
            StateHasChanged();
        }
    }

    private async Task CopySelection()
    {
        // Acts on the active session only, and does nothing while the list is empty.
        if (_jsModule != null && _sessions.Count > _activeIndex)
        {
            try { await _jsModule.InvokeVoidAsync("copySelection", _sessions[_activeIndex].ContainerId); }
            catch { /* clipboard write is best-effort — browser may block it */ }
        }
    }

    private async Task CopyAllOutput()
    {
        // Acts on the active session only; clipboard errors are ignored.
        if (_jsModule != null && _sessions.Count > _activeIndex)
        {
            try { await _jsModule.InvokeVoidAsync("copyAllOutput", _sessions[_activeIndex].ContainerId); }
            catch { /* clipboard write is best-effort — browser may block it */ }
        }
    }

    private async Task PasteFromClipboard()
    {
        // Calls the global navigator.clipboard.readText and feeds the text through OnTerminalInput
        // as if it had been typed, so it gets the same routing, echo and blocked-command checks. A
        // pasted line that ends in a newline is submitted.
        try
        {
            var text = await JSRuntime.InvokeAsync<string?>("navigator.clipboard.readText");
            if (!string.IsNullOrEmpty(text) && _sessions.Count > _activeIndex)
            {
                var session = _sessions[_activeIndex];
                await OnTerminalInput(session.ContainerId, text);
            }
        }
        catch { /* clipboard read is best-effort — browser may deny permission */ }
    }

    private async Task SelectAll()
    {
        // Selection is made in the active session's terminal, ready for Copy in the same
        // long-press menu.
        if (_jsModule != null && _sessions.Count > _activeIndex)
        {
            try { await _jsModule.InvokeVoidAsync("selectAll", _sessions[_activeIndex].ContainerId); }
            catch { /* JS module may already be torn down */ }
        }
    }

    /// <summary>
    /// Teardown order: detach the culture and keyboard callbacks first so nothing arrives
    /// mid-teardown, stop every Server-mode process, dispose the hub connection, remove the
    /// floating window, resize handler and terminals, dispose the module, and finally dispose the
    /// .NET reference used for callbacks. JS failures are swallowed, since interop calls can throw
    /// once the circuit or page is gone.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (RennedexAppState != null)
        {
            RennedexAppState.CultureChanged -= OnCultureChanged;
        }

        // Unsubscribe from virtual-keyboard events first so the JS helper
        // stops invoking the .NET reference during teardown.
        if (_keyboardModule != null)
        {
            try
            {
                await _keyboardModule.InvokeVoidAsync("unsubscribe", _keyboardToken);
                await _keyboardModule.DisposeAsync();
            }
            catch { /* JS module disposal is best-effort */ }
            _keyboardDotNetRef?.Dispose();
        }

        foreach (var session in _sessions)
        {
            // Runs for every session; StopServerProcess does nothing for sessions without a
            // process, ConPTY or token.
            StopServerProcess(session);
        }

        if (_hubConnection != null)
        {
            try { await _hubConnection.DisposeAsync(); }
            catch { /* hub disposal — connection may already be closed */ }
        }

        if (_jsModule != null)
        {
            try
            {
                // Keyed to the Floating parameter rather than to _floatingActive; destroyAll
                // follows in either case.
                if (Floating)
                {
                    await _jsModule.InvokeVoidAsync("destroyFloating", _wrapperId);
                }

                await _jsModule.InvokeVoidAsync("removeResizeHandler");
                await _jsModule.InvokeVoidAsync("destroyAll");
                await _jsModule.DisposeAsync();
            }
            catch { /* JS module disposal is best-effort */ }
        }

        _dotNetRef?.Dispose();
    }

    #region Shell options

    /// <summary>
    /// Returns the appropriate shell commands for the current OS.
    /// </summary>
    public static IReadOnlyList<(string Value, string Label)> GetShellOptions()
    {
        // Chosen by the OS of the process running this code. In Client mode the hub's list takes
        // its place once known, through GetEffectiveShellOptions. Windows lists PowerShell first,
        // macOS zsh first, and other systems bash first.
        if (OperatingSystem.IsWindows())
        {
            return
            [
                ("powershell.exe", "PowerShell"),
                ("cmd.exe", "Command Prompt")
            ];
        }

        if (OperatingSystem.IsMacOS())
        {
            return
            [
                ("/bin/zsh", "/bin/zsh"),
                ("/bin/bash", "/bin/bash")
            ];
        }

        return
        [
            ("/bin/bash", "/bin/bash"),
            ("/bin/sh", "/bin/sh"),
            ("/bin/zsh", "/bin/zsh")
        ];
    }

    #endregion

    #region Session data

    /// <summary>
    /// Per-tab state: identity and DOM id, the backend handles for whichever mode runs the tab
    /// (sandbox, process, ConPTY, or hub through the Id), and the line-editing, history-navigation,
    /// completion and echo state used by the input paths.
    /// </summary>
    private class TerminalSession
    {
        /// <summary>
        /// 32 hex digits without dashes. It serves as the hub session id, the render key and,
        /// through ContainerId, part of the DOM id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Replaced with Terminal N at creation and possibly later with user@host.
        /// </summary>
        public string Title { get; set; } = "Terminal";
        /// <summary>
        /// The JS helpers, OnTerminalInput and OnTerminalResize find sessions by this value.
        /// </summary>
        public string ContainerId => $"rennedex-term-{Id}";
        public Process? Process { get; set; }
        /// <summary>
        /// Set only by StartServerProcess. Cancelling it ends the read loops and the pending settle
        /// timers of pipe mode.
        /// </summary>
        public CancellationTokenSource? OutputCts { get; set; }
        /// <summary>
        /// The line as typed: echoed and sent on Enter in Windows pipe mode, only mirrored in PTY
        /// mode, and cleared when a settling shell becomes ready.
        /// </summary>
        public string InputBuffer { get; set; } = string.Empty;

        // PTY mode: once a key let the shell edit the line, the screen line read just before it
        // and the keys typed until then; null while the typed keys are the line.
        public (Task<string?> Line, string Typed)? LineBeforeEdit { get; set; }

        /// <summary>
        /// Non-null when the session is running in sandbox mode — input is routed
        /// to the sandbox evaluator instead of spawning an OS process.
        /// </summary>
        public RennedexTerminalSandbox? SandboxInstance { get; set; }

        // Per-session tab completion state
        public List<string>? TabMatches { get; set; }
        /// <summary>
        /// Position in TabMatches of the match on screen; -1 until the first completion.
        /// </summary>
        public int TabIndex { get; set; } = -1;
        /// <summary>
        /// Null outside a completion cycle; any key other than Tab in the line editor resets it.
        /// </summary>
        public string? TabPrefix { get; set; }

        // Windows line editing state
        public bool IsWindows { get; set; }
        /// <summary>
        /// Fixed when the session is created, so a later change to the component's Shell does not
        /// affect open tabs.
        /// </summary>
        public string Shell { get; set; } = "";
        /// <summary>
        /// The theme this tab was created with or last received while active; SwitchToSession makes
        /// it the component's theme.
        /// </summary>
        public RennedexTerminalTheme Theme { get; set; } = RennedexTerminalTheme.MateDesktop;
        /// <summary>
        /// -1 means the user is not browsing history; otherwise it is an index into the shared
        /// history list.
        /// </summary>
        public int HistoryIndex { get; set; } = -1;
        public string SavedInput { get; set; } = "";
        /// <summary>
        /// True between an ESC and the final character of its sequence, possibly across several
        /// input chunks.
        /// </summary>
        public bool InEscape { get; set; }
        public string EscBuffer { get; set; } = "";

        // True once the server-spawned process has settled and the first prompt was seen.
        // Keystrokes are swallowed until this becomes true to prevent cmd.exe seeing early input.
        public bool ShellReady { get; set; }

        // Echo of the last submitted command, still to be stripped from Windows shell output.
        public string? PendingEcho { get; set; }

        // Starts in the process's current directory; used for tab completion and cd tracking.
        public string WorkingDirectory { get; set; } = Environment.CurrentDirectory;

        // Windows ConPTY for real PTY on cmd.exe / powershell.exe
        public ConPtyProcess? ConPty { get; set; }
        /// <summary>
        /// Decides in OnTerminalInput whether input goes straight to the backend.
        /// </summary>
        public bool UseConPty => ConPty != null;
    }

    /// <summary>
    /// Size of the terminal viewport in character cells, as returned by createTerminal.
    /// </summary>
    private record TerminalSize(int Cols, int Rows);

    /// <summary>
    /// DTO matching the shell options returned by the SignalR hub's
    /// <c>GetServerShellOptions</c> method. Used for JSON deserialization only.
    /// </summary>
    private class ShellOptionDto
    {
        /// <summary>
        /// Default empty strings stand in for fields missing from the hub's JSON.
        /// </summary>
        public string Value { get; set; } = "";
        public string Label { get; set; } = "";
    }

    #endregion

    #region Styles

    /// <summary>
    /// Continues the CSS comment opened in BuildRenderTree's style element and then holds all
    /// rules. Colours come from per-theme custom properties set by the theme classes. The compact
    /// fullscreen class sits at z-index 9999, above the floating window and taskbar at 9990, with
    /// the context menu and confirm overlay at 10000 to 10001.
    /// </summary>
    private const string TerminalStyles = """
 class on
       the .rennedex-terminal-wrapper. Mirrors the .rennedex-lp-fullscreen / .rennedex-ie-fullscreen /
       .rennedex-bp-fullscreen / .rennedex-tb-fullscreen rules on the other Tools components
       so the surrounding demo-page chrome doesn't overlay the terminal on
       small viewports. z-index sits above any open RennedexSummonablePanel (1041-1061). */
    .rennedex-tc-fullscreen {
        position: fixed;
        inset: 0;
        width: 100vw !important;
        height: 100vh !important;
        z-index: 9999;
        border-radius: 0;
    }

    /* ── Theme Classes ── */
    .rennedex-terminal-theme-mate {
        --isa-term-bg: #2e3436;
        --isa-term-border: #555753;
        --isa-term-tabbar-bg: #1c1f20;
        --isa-term-accent: #8ae234;
        --isa-term-tab-text: #888a85;
        --isa-term-tab-hover-bg: #3c3f41;
        --isa-term-tab-hover-text: #d3d7cf;
        --isa-term-tab-close-hover: #ef2929;
        --isa-term-tab-new-hover: #8ae234;
    }

    .rennedex-terminal-theme-amiga13 {
        --isa-term-bg: #0055aa;
        --isa-term-border: #003d7a;
        --isa-term-tabbar-bg: #003d7a;
        --isa-term-accent: #ff8800;
        --isa-term-tab-text: #aaccff;
        --isa-term-tab-hover-bg: #004488;
        --isa-term-tab-hover-text: #ffffff;
        --isa-term-tab-close-hover: #ff4444;
        --isa-term-tab-new-hover: #ff8800;
        --isa-term-pixel-font: 1;
    }

    .rennedex-terminal-theme-amiga31 {
        --isa-term-bg: #aaaaaa;
        --isa-term-border: #888888;
        --isa-term-tabbar-bg: #999999;
        --isa-term-accent: #6688bb;
        --isa-term-tab-text: #333333;
        --isa-term-tab-hover-bg: #bbbbbb;
        --isa-term-tab-hover-text: #000000;
        --isa-term-tab-close-hover: #cc3333;
        --isa-term-tab-new-hover: #6688bb;
    }

    .rennedex-terminal-theme-msdos {
        --isa-term-bg: #000000;
        --isa-term-border: #333333;
        --isa-term-tabbar-bg: #0000aa;
        --isa-term-accent: #aaaaaa;
        --isa-term-tab-text: #666666;
        --isa-term-tab-hover-bg: #000088;
        --isa-term-tab-hover-text: #aaaaaa;
        --isa-term-tab-close-hover: #ff4444;
        --isa-term-tab-new-hover: #aaaaaa;
    }

    .rennedex-terminal-theme-c64 {
        --isa-term-bg: #4040e0;
        --isa-term-border: #7878ff;
        --isa-term-tabbar-bg: #3030b0;
        --isa-term-accent: #7878ff;
        --isa-term-tab-text: #7878ff;
        --isa-term-tab-hover-bg: #5050c0;
        --isa-term-tab-hover-text: #ffffff;
        --isa-term-tab-close-hover: #ff7777;
        --isa-term-tab-new-hover: #7878ff;
        --isa-term-pixel-font: 1;
    }

    .rennedex-terminal-theme-dark {
        --isa-term-bg: #1e1e2e;
        --isa-term-border: #313244;
        --isa-term-tabbar-bg: #181825;
        --isa-term-accent: #a6e3a1;
        --isa-term-tab-text: #a6adc8;
        --isa-term-tab-hover-bg: #313244;
        --isa-term-tab-hover-text: #cdd6f4;
        --isa-term-tab-close-hover: #f38ba8;
        --isa-term-tab-new-hover: #a6e3a1;
    }

    .rennedex-terminal-theme-light {
        --isa-term-bg: #ffffff;
        --isa-term-border: #dee2e6;
        --isa-term-tabbar-bg: #f1f3f5;
        --isa-term-accent: #198754;
        --isa-term-tab-text: #6c757d;
        --isa-term-tab-hover-bg: #e9ecef;
        --isa-term-tab-hover-text: #212529;
        --isa-term-tab-close-hover: #dc3545;
        --isa-term-tab-new-hover: #198754;
    }

    .rennedex-terminal-theme-nord {
        --isa-term-bg: #2e3440;
        --isa-term-border: #3b4252;
        --isa-term-tabbar-bg: #272c36;
        --isa-term-accent: #88c0d0;
        --isa-term-tab-text: #d8dee9;
        --isa-term-tab-hover-bg: #3b4252;
        --isa-term-tab-hover-text: #eceff4;
        --isa-term-tab-close-hover: #bf616a;
        --isa-term-tab-new-hover: #88c0d0;
    }

    .rennedex-terminal-theme-dracula {
        --isa-term-bg: #282a36;
        --isa-term-border: #44475a;
        --isa-term-tabbar-bg: #21222c;
        --isa-term-accent: #bd93f9;
        --isa-term-tab-text: #bfc7d5;
        --isa-term-tab-hover-bg: #44475a;
        --isa-term-tab-hover-text: #f8f8f2;
        --isa-term-tab-close-hover: #ff5555;
        --isa-term-tab-new-hover: #bd93f9;
    }

    .rennedex-terminal-wrapper {
        display: flex;
        flex-direction: column;
        background-color: var(--isa-term-bg);
        border: 1px solid var(--isa-term-border);
        border-radius: var(--isa-border-radius, 6px);
        overflow: hidden;
        font-family: "Ubuntu Mono", "Fira Code", "Cascadia Code", "Courier New", monospace;
    }

    .rennedex-terminal-tabbar {
        display: flex;
        flex-wrap: nowrap;
        background-color: var(--isa-term-tabbar-bg);
        border-bottom: 1px solid var(--isa-term-border);
        min-height: 34px;
        align-items: stretch;
        overflow: hidden;
    }

    .rennedex-terminal-tab-scroll-area {
        display: flex;
        flex-wrap: nowrap;
        flex: 1;
        overflow: hidden;
        align-items: stretch;
    }

    .rennedex-terminal-tab-scroll-left,
    .rennedex-terminal-tab-scroll-right {
        display: flex;
        align-items: center;
        justify-content: center;
        background: var(--isa-term-tabbar-bg, #1a1a2e);
        border: none;
        color: var(--isa-term-tab-text, #888);
        font-size: 8px;
        width: 18px;
        min-width: 18px;
        cursor: pointer;
        padding: 0;
        opacity: 0.6;
        transition: opacity 0.15s, color 0.15s;
    }

    .rennedex-terminal-tab-scroll-left:hover,
    .rennedex-terminal-tab-scroll-right:hover {
        opacity: 1;
        color: var(--isa-term-accent, #33ff33);
    }

    .rennedex-terminal-tab-scroll-left {
        border-right: 1px solid var(--isa-term-border, #333);
    }

    .rennedex-terminal-tab-scroll-right {
        border-left: 1px solid var(--isa-term-border, #333);
    }

    .rennedex-terminal-tab {
        display: flex;
        align-items: center;
        gap: 6px;
        padding: 4px 12px;
        background: transparent;
        border: none;
        border-right: 1px solid var(--isa-term-border);
        color: var(--isa-term-tab-text);
        font-family: inherit;
        font-size: 12px;
        cursor: pointer;
        white-space: nowrap;
        transition: background-color 0.15s, color 0.15s;
    }

    .rennedex-terminal-tab:hover {
        background-color: var(--isa-term-tab-hover-bg);
        color: var(--isa-term-tab-hover-text);
    }

    .rennedex-terminal-tab-active {
        background-color: var(--isa-term-bg);
        color: var(--isa-term-accent);
        border-bottom: 2px solid var(--isa-term-accent);
    }

    .rennedex-terminal-tab-active:hover {
        background-color: var(--isa-term-bg);
        color: var(--isa-term-accent);
    }

    .rennedex-terminal-tab-close {
        font-size: 16px;
        line-height: 1;
        color: #666;
        cursor: pointer;
        padding: 0 2px;
        border-radius: 3px;
    }

    .rennedex-terminal-tab-close:hover {
        color: var(--isa-term-tab-close-hover);
        background-color: rgba(255, 68, 68, 0.15);
    }

    .rennedex-terminal-tab-new {
        font-size: 18px;
        color: #666;
        border-right: none;
        padding: 4px 14px;
    }

    .rennedex-terminal-tab-new:hover {
        color: var(--isa-term-tab-new-hover);
        background-color: var(--isa-term-tab-hover-bg);
    }

    .rennedex-terminal-minimize {
        background: none;
        border: none;
        font-size: 16px;
        color: var(--isa-term-tab-text, #888);
        cursor: pointer;
        padding: 4px 10px;
        line-height: 1;
        border-radius: 3px;
    }

    .rennedex-terminal-minimize:hover {
        color: var(--isa-term-accent, #33ff33);
        background-color: var(--isa-term-tab-hover-bg, rgba(255, 255, 255, 0.1));
    }

    /* Snap-to-corner 2x2 grid — each cell is directly clickable */
    .rennedex-terminal-snap-grid {
        display: grid;
        grid-template-columns: 1fr 1fr;
        gap: 2px;
        padding: 5px 8px;
        margin-left: auto;
        align-self: center;
    }

    .rennedex-terminal-snap-cell {
        width: 8px;
        height: 8px;
        border: 1px solid var(--isa-term-tab-text, #888);
        border-radius: 1px;
        background: transparent;
        padding: 0;
        cursor: pointer;
        transition: background-color 0.12s, border-color 0.12s;
    }

    .rennedex-terminal-snap-cell:hover {
        background-color: var(--isa-term-accent, #33ff33);
        border-color: var(--isa-term-accent, #33ff33);
    }

    .rennedex-terminal-close-btn {
        background: none;
        border: none;
        font-size: 18px;
        color: var(--isa-term-tab-text, #888);
        cursor: pointer;
        padding: 4px 10px;
        line-height: 1;
        border-radius: 3px;
    }

    .rennedex-terminal-close-btn:hover {
        color: #ff4444;
        background-color: rgba(255, 68, 68, 0.15);
    }

    /* Tab right-click context menu */
    .rennedex-terminal-ctx-backdrop {
        position: fixed;
        inset: 0;
        z-index: 10000;
    }

    .rennedex-terminal-ctx-menu {
        position: fixed;
        z-index: 10001;
        background: var(--isa-term-tabbar-bg, #1c1f20);
        border: 1px solid var(--isa-term-border, #555);
        border-radius: 4px;
        padding: 4px 0;
        min-width: 120px;
        box-shadow: 0 4px 12px rgba(0, 0, 0, 0.4);
    }

    .rennedex-terminal-ctx-item {
        display: block;
        width: 100%;
        padding: 5px 16px;
        background: none;
        border: none;
        color: var(--isa-term-tab-text, #888);
        font-family: inherit;
        font-size: 12px;
        text-align: left;
        cursor: pointer;
    }

    .rennedex-terminal-ctx-item:hover:not(:disabled) {
        background-color: var(--isa-term-tab-hover-bg, rgba(255, 255, 255, 0.1));
        color: var(--isa-term-tab-hover-text, #fff);
    }

    .rennedex-terminal-ctx-item:disabled {
        opacity: 0.4;
        cursor: default;
    }

    .rennedex-terminal-pixel-font,
    .rennedex-terminal-pixel-font * {
        /* Disable font smoothing for pixel/retro fonts to avoid sub-pixel
           artifacts. Pin Sixtyfour variable axes to 0 for crisp rendering. */
        -webkit-font-smoothing: none;
        -moz-osx-font-smoothing: grayscale;
        text-rendering: optimizeSpeed;
        font-variation-settings: "BLED" 0, "SCAN" 0;
    }

    .rennedex-terminal-body {
        flex: 1;
        overflow: hidden;
        position: relative;
    }

    .rennedex-terminal-container {
        width: 100%;
        height: 100%;
        position: absolute;
        top: 0;
        left: 0;
    }

    /* Theme-aware scrollbar */
    .rennedex-terminal-wrapper .xterm-viewport {
        scrollbar-color: var(--isa-term-accent, #33ff33) var(--isa-term-bg, #0d0d0d);
        scrollbar-width: thin;
    }
    .rennedex-terminal-wrapper .xterm-viewport::-webkit-scrollbar {
        width: 8px;
    }
    .rennedex-terminal-wrapper .xterm-viewport::-webkit-scrollbar-track {
        background: var(--isa-term-bg, #0d0d0d);
    }
    .rennedex-terminal-wrapper .xterm-viewport::-webkit-scrollbar-thumb {
        background: var(--isa-term-accent, #33ff33);
        border-radius: 4px;
    }
    .rennedex-terminal-wrapper .xterm-viewport::-webkit-scrollbar-thumb:hover {
        background: var(--isa-term-tab-hover-text, #cccccc);
    }

    /* Floating window mode */
    .rennedex-terminal-floating {
        position: fixed;
        z-index: 9990;
        width: 600px;
        height: 400px;
        box-shadow: 0 8px 32px rgba(0, 0, 0, 0.5);
    }

    .rennedex-terminal-floating .rennedex-terminal-tabbar {
        cursor: move;
        user-select: none;
    }

    .rennedex-terminal-resize-handle {
        position: absolute;
        right: 0;
        bottom: 0;
        width: 16px;
        height: 16px;
        cursor: nwse-resize;
        z-index: 10;
        background: linear-gradient(135deg, transparent 50%, var(--isa-term-accent, #33ff33) 50%);
        opacity: 0.5;
        border-radius: 0 0 6px 0;
    }

    .rennedex-terminal-resize-handle:hover {
        opacity: 0.8;
    }

    /* Edge resize handles for floating mode */
    .rennedex-terminal-edge-top,
    .rennedex-terminal-edge-bottom,
    .rennedex-terminal-edge-left,
    .rennedex-terminal-edge-right {
        position: absolute;
        z-index: 9;
    }

    .rennedex-terminal-edge-top {
        top: -3px; left: 6px; right: 6px; height: 6px;
        cursor: ns-resize;
    }

    .rennedex-terminal-edge-bottom {
        bottom: -3px; left: 6px; right: 6px; height: 6px;
        cursor: ns-resize;
    }

    .rennedex-terminal-edge-left {
        left: -3px; top: 6px; bottom: 6px; width: 6px;
        cursor: ew-resize;
    }

    .rennedex-terminal-edge-right {
        right: -3px; top: 6px; bottom: 6px; width: 6px;
        cursor: ew-resize;
    }

    /* Collapsed-mode icon button */
    .rennedex-terminal-collapsed-icon {
        display: inline-flex;
        align-items: center;
        justify-content: center;
        width: 34px;
        height: 34px;
        border-radius: 4px;
        border: 1px solid #444;
        background: #1a1a2e;
        color: #33ff33;
        cursor: pointer;
        transition: background-color 0.15s, color 0.15s, box-shadow 0.15s;
        box-shadow: 0 2px 6px rgba(0, 0, 0, 0.3);
    }

    .rennedex-terminal-collapsed-icon:hover {
        background: #2a2a3e;
        color: #66ff66;
        box-shadow: 0 4px 16px rgba(51, 255, 51, 0.2);
    }

    /* Bottom taskbar (collapsed-mode minimized state) */
    .rennedex-terminal-taskbar {
        position: fixed;
        bottom: 0;
        left: 0;
        right: 0;
        z-index: 9990;
        display: flex;
        gap: 2px;
        padding: 4px 8px;
        background-color: var(--isa-term-tabbar-bg, #1a1a2e);
        border-top: 1px solid var(--isa-term-border, #333);
        box-shadow: 0 -2px 12px rgba(0, 0, 0, 0.4);
        font-family: "Ubuntu Mono", "Fira Code", "Cascadia Code", "Courier New", monospace;
    }

    .rennedex-terminal-taskbar-tab {
        padding: 4px 14px;
        border: 1px solid var(--isa-term-border, #333);
        border-radius: 4px;
        background: var(--isa-term-bg, #0d0d0d);
        color: var(--isa-term-tab-text, #888);
        font-size: 12px;
        font-family: inherit;
        cursor: pointer;
        transition: background-color 0.15s, color 0.15s;
    }

    .rennedex-terminal-taskbar-tab:hover {
        background: var(--isa-term-tab-hover-bg, #2a2a3e);
        color: var(--isa-term-tab-hover-text, #ccc);
    }

    .rennedex-terminal-taskbar-tab-active {
        color: var(--isa-term-accent, #33ff33);
        border-color: var(--isa-term-accent, #33ff33);
    }

    /* ── Mobile / Tablet responsive additions ── */

    /* Top toolbar (hamburger · title · kebab) */
    .rennedex-terminal-mobile-toolbar {
        display: flex;
        align-items: center;
        background-color: var(--isa-term-tabbar-bg);
        border-bottom: 1px solid var(--isa-term-border);
        min-height: 44px;
        padding: 0 4px;
    }

    .rennedex-terminal-mobile-hamburger,
    .rennedex-terminal-mobile-kebab {
        display: flex;
        align-items: center;
        justify-content: center;
        background: none;
        border: none;
        color: var(--isa-term-tab-text);
        cursor: pointer;
        padding: 8px 10px;
        border-radius: 4px;
        flex-shrink: 0;
        min-width: 44px;
        min-height: 44px;
    }

    .rennedex-terminal-mobile-hamburger:hover,
    .rennedex-terminal-mobile-kebab:hover {
        color: var(--isa-term-accent);
        background-color: var(--isa-term-tab-hover-bg);
    }

    .rennedex-terminal-mobile-title {
        flex: 1;
        text-align: center;
        font-size: 13px;
        font-family: inherit;
        color: var(--isa-term-tab-hover-text, #ccc);
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
        padding: 0 4px;
    }

    /* Bottom session tab strip */
    .rennedex-terminal-bottom-strip {
        display: flex;
        align-items: stretch;
        overflow-x: auto;
        overflow-y: hidden;
        background-color: var(--isa-term-tabbar-bg);
        border-top: 1px solid var(--isa-term-border);
        min-height: 44px;
        flex-shrink: 0;
        /* hide scrollbar visually but keep it functional */
        scrollbar-width: none;
        -ms-overflow-style: none;
    }

    .rennedex-terminal-bottom-strip::-webkit-scrollbar {
        display: none;
    }

    .rennedex-terminal-strip-tab {
        display: flex;
        align-items: center;
        gap: 6px;
        padding: 4px 14px;
        background: transparent;
        border: none;
        border-right: 1px solid var(--isa-term-border);
        color: var(--isa-term-tab-text);
        font-family: inherit;
        font-size: 13px;
        cursor: pointer;
        white-space: nowrap;
        min-height: 44px;
        transition: background-color 0.15s, color 0.15s;
    }

    .rennedex-terminal-strip-tab:hover {
        background-color: var(--isa-term-tab-hover-bg);
        color: var(--isa-term-tab-hover-text);
    }

    .rennedex-terminal-strip-tab-active {
        color: var(--isa-term-accent);
        border-bottom: 2px solid var(--isa-term-accent);
    }

    .rennedex-terminal-strip-tab-title {
        max-width: 100px;
        overflow: hidden;
        text-overflow: ellipsis;
    }

    .rennedex-terminal-strip-tab-close {
        font-size: 16px;
        line-height: 1;
        color: #666;
        padding: 0 2px;
        border-radius: 3px;
    }

    .rennedex-terminal-strip-tab-close:hover {
        color: var(--isa-term-tab-close-hover);
        background-color: rgba(255, 68, 68, 0.15);
    }

    .rennedex-terminal-strip-new {
        display: flex;
        align-items: center;
        justify-content: center;
        font-size: 20px;
        color: #666;
        background: none;
        border: none;
        padding: 4px 16px;
        cursor: pointer;
        min-width: 44px;
        min-height: 44px;
        flex-shrink: 0;
        margin-left: auto;
    }

    .rennedex-terminal-strip-new:hover {
        color: var(--isa-term-tab-new-hover);
        background-color: var(--isa-term-tab-hover-bg);
    }

    /* Hamburger / kebab summonable panel body */
    .rennedex-terminal-panel-body {
        padding: 8px 0;
        font-family: "Ubuntu Mono", "Fira Code", "Cascadia Code", "Courier New", monospace;
    }

    .rennedex-terminal-panel-item {
        display: flex;
        align-items: center;
        justify-content: space-between;
        width: 100%;
        padding: 10px 16px;
        background: none;
        border: none;
        font-family: inherit;
        font-size: 13px;
        color: var(--isa-color-text, #212529);
        cursor: pointer;
        text-align: left;
        min-height: 44px;
    }

    .rennedex-terminal-panel-item:hover {
        background-color: var(--isa-color-hover-bg, #f0f0f0);
    }

    .rennedex-terminal-panel-item-active {
        font-weight: 600;
        color: var(--isa-color-primary, #0d6efd);
    }

    .rennedex-terminal-panel-close {
        font-size: 18px;
        line-height: 1;
        color: #999;
        padding: 2px 6px;
        border-radius: 3px;
    }

    .rennedex-terminal-panel-close:hover {
        color: #cc3333;
        background-color: rgba(255, 68, 68, 0.12);
    }

    .rennedex-terminal-panel-divider {
        margin: 6px 0;
        border-color: var(--isa-color-border, #dee2e6);
    }

    .rennedex-terminal-panel-action {
        display: flex;
        align-items: center;
        gap: 10px;
        width: 100%;
        padding: 10px 16px;
        background: none;
        border: none;
        font-family: inherit;
        font-size: 13px;
        color: var(--isa-color-text, #212529);
        cursor: pointer;
        text-align: left;
        min-height: 44px;
    }

    .rennedex-terminal-panel-action:hover {
        background-color: var(--isa-color-hover-bg, #f0f0f0);
    }

    .rennedex-terminal-panel-action-danger {
        color: #cc3333;
    }

    .rennedex-terminal-panel-action-danger:hover {
        background-color: rgba(255, 68, 68, 0.08);
    }

    /* Modifier class for Tablet viewport */
    .rennedex-tc--tablet .rennedex-terminal-tabbar {
        display: none;
    }

    /* Modifier class for Mobile viewport */
    .rennedex-tc--mobile .rennedex-terminal-tabbar {
        display: none;
    }

    /* Close confirmation overlay and dialog */
    .rennedex-terminal-overlay {
        position: fixed;
        inset: 0;
        z-index: 10000;
        background: rgba(0, 0, 0, 0.55);
        display: flex;
        align-items: center;
        justify-content: center;
    }

    .rennedex-terminal-confirm {
        background: var(--isa-term-tabbar-bg, #1a1a2e);
        border: 1px solid var(--isa-term-border, #333);
        border-radius: 8px;
        padding: 24px 32px;
        color: var(--isa-term-tab-hover-text, #ccc);
        font-family: "Ubuntu Mono", "Fira Code", "Cascadia Code", "Courier New", monospace;
        text-align: center;
        box-shadow: 0 8px 32px rgba(0, 0, 0, 0.5);
        min-width: 320px;
    }

    .rennedex-terminal-confirm p {
        margin: 0 0 8px;
        font-size: 15px;
    }

    .rennedex-terminal-confirm-sub {
        font-size: 12px;
        color: var(--isa-term-tab-text, #888);
    }

    .rennedex-terminal-confirm-actions {
        display: flex;
        gap: 12px;
        justify-content: center;
        margin-top: 18px;
    }

    .rennedex-terminal-confirm-btn {
        padding: 6px 20px;
        border-radius: 4px;
        border: 1px solid var(--isa-term-border, #333);
        font-family: inherit;
        font-size: 13px;
        cursor: pointer;
        transition: background-color 0.15s, color 0.15s;
    }

    .rennedex-terminal-confirm-cancel {
        background: transparent;
        color: var(--isa-term-tab-hover-text, #ccc);
    }

    .rennedex-terminal-confirm-cancel:hover {
        background: var(--isa-term-tab-hover-bg, #2a2a3e);
    }

    .rennedex-terminal-confirm-ok {
        background: #cc3333;
        color: #fff;
        border-color: #cc3333;
    }

    .rennedex-terminal-confirm-ok:hover {
        background: #ee4444;
    }
""";

    #endregion
}
