using Rennedex.PowerTools.Ai.Abstractions;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Ai;

/// <summary>
/// Drop-in right-side AI chat panel for any Rennedex admin or main page. Carries the standard
/// connect-card + composer + chat-thread chrome plus a <see cref="VendorIcon"/> next to the title
/// for each capability that is wired.
///
/// <para><b>Key resolution</b> (on open, via <see cref="AiKeyResolver"/>) draws on the tab's keys
/// (<c>RennedexAppState.AiVendorKeys</c>) and the page-supplied <see cref="AiKeys"/>.</para>
/// </summary>
public class RennedexAiChatPanel : ComponentBase, IAsyncDisposable
{
    // ════════════════════════════════════════════════════════════
    //  Host-supplied parameters
    // ════════════════════════════════════════════════════════════

    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IServiceProvider Services { get; set; } = null!;

    [CascadingParameter] public RennedexRootComponentBase? RennedexAppState { get; set; }

    /// <summary>Cascaded culture state — when present, the panel's own strings honor it. Optional: the panel still
    /// resolves them via <see cref="RennedexAppState"/> localization (and falls back to English) in hosts that do
    /// not cascade an <see cref="RennedexCultureState"/>.</summary>
    [CascadingParameter] public RennedexCultureState? CultureState { get; set; }

    /// <summary>Visibility — host toggles via the composer button (typically in <see cref="ExtraComposerToolrow"/>) or the close X.</summary>
    [Parameter] public bool Visible { get; set; }
    [Parameter] public EventCallback<bool> VisibleChanged { get; set; }

    /// <summary>Demo keys (vendor name → API key) supplied by page code; handed to the key resolver
    /// alongside the tab's own keys.</summary>
    [Parameter] public RennedexAiVendorKeys? AiKeys { get; set; }

    /// <summary>The AI's system instructions for this surface — optional; pass empty string for none.</summary>
    [Parameter] public string SystemPrompt { get; set; } = "";

    /// <summary>The capabilities this surface uses. Default: text only.</summary>
    [Parameter] public AiCapabilities EnabledCapabilities { get; set; } = AiCapabilities.Text;

    /// <summary>Fires after each successful text response. Carries the text payload for the host to apply/save.</summary>
    [Parameter] public EventCallback<string> OnTextResponse { get; set; }

    /// <summary>Fires after each successful image response (image reply mode).</summary>
    [Parameter] public EventCallback<AiImage> OnImageResponse { get; set; }

    /// <summary>Optional. Returns images (bytes + MIME type) the host wants the AI to reason about. When
    /// set + <see cref="AiCapabilities.Vision"/> is flagged + a Vision client is wired, each turn routes through
    /// the vision client (one image via <c>DescribeAsync</c>, several via <c>DescribeManyAsync</c>) with the
    /// system prompt + user prompt as the text instruction. Otherwise the turn is a plain text turn with the
    /// system prompt prefixed.</summary>
    [Parameter] public Func<Task<List<(byte[] Bytes, string MimeType)>>>? VisionContextProvider { get; set; }

    /// <summary>Optional content slot rendered as a row above the prompt input. Hosts drop type selectors,
    /// templates, checkbox toggles, etc. here.</summary>
    [Parameter] public RenderFragment? ExtraComposerToolrow { get; set; }

    /// <summary>Optional rows rendered INSIDE the Configuration panel below the Text/Vision/Image model dropdowns.
    /// Hosts drop app-specific knobs — Voice/Format dropdowns, named parameters, etc. Same shape as
    /// <see cref="ExtraComposerToolrow"/> (caller wraps each row in <c>&lt;div class="rennedex-ai-chat-modelrow"&gt;</c>),
    /// so they render with the same flat label + compact dropdown chrome and collapse with the config panel.</summary>
    [Parameter] public RenderFragment? ExtraComposerConfigRows { get; set; }

    /// <summary>Optional content (e.g. copy / paste / import-as-table / import-as-bar-chart icons) rendered next to
    /// each assistant bubble's <c>Copy</c> button. Receives the assistant message text so the host can lift it
    /// onto the parent surface (graph, table, clipboard, …).</summary>
    [Parameter] public RenderFragment<string>? AiBubbleActions { get; set; }

    // ════════════════════════════════════════════════════════════
    //  Presentation parameters
    //
    //  Let a host give this panel the look of a chat sidebar it already has. A host
    //  that sets none of them gets the panel's built-in chrome. The panel still owns
    //  its resize, text/vision/image turns, composer, key resolution, and session
    //  state regardless of what is passed here.
    // ════════════════════════════════════════════════════════════

    /// <summary>Overrides the header title. Default: the <c>RennedexAiChat_PanelTitle</c> string (English:
    /// <c>"AI Chat"</c>) resolved from the cascaded culture state, so the panel translates with the rest of the app.
    /// A non-null value here always wins.</summary>
    [Parameter] public string? PanelTitle { get; set; }

    /// <summary>Placeholder text for the composer textarea. Default: the <c>RennedexAiChat_Composer_Placeholder_Default</c>
    /// string (English: <c>"Ask the AI…"</c>), honoring the cascaded culture state. A non-null value
    /// overrides.</summary>
    [Parameter] public string? ComposerPlaceholder { get; set; }

    /// <summary>Extra classes added to the panel's outer shell (e.g. an app-specific layout class). Default:
    /// empty, so the panel keeps its built-in <c>rennedex-ai-chat-shell</c> chrome unchanged.</summary>
    [Parameter] public string PanelClass { get; set; } = "";

    /// <summary>
    /// When <see langword="true"/>, the panel keeps its entire render tree alive while hidden (once it has been
    /// shown), rather than unmounting it on close. This preserves the chat transcript across a show/hide toggle
    /// instead of starting a fresh session. Only the display is toggled (see the <c>rennedex-ai-chat-shell-hidden</c>
    /// class the hidden shell carries). Off by default.
    /// </summary>
    [Parameter] public bool PersistStateWhenHidden { get; set; }

    /// <summary>
    /// Inline width for the panel shell, set only once the user has dragged the resize handle.
    /// Null keeps the stylesheet width so the default experience is unchanged.
    /// </summary>
    private int? _panelWidth;
    private bool _resizing;
    private ElementReference _shellRef;
    private IJSObjectReference? _resizeModule;
    private DotNetObjectReference<RennedexAiChatPanel>? _resizeRef;
    /// <summary>
    /// Null leaves out the style attribute entirely, so the stylesheet width applies until the
    /// first drag.
    /// </summary>
    private string? ShellInlineStyle => _panelWidth is int resized ? $"width: {resized}px;" : null;

    // ════════════════════════════════════════════════════════════
    //  Local UI state
    // ════════════════════════════════════════════════════════════

    private sealed record AiChatMessage(string Role, string? Text, byte[]? ImageBytes, string? ImageMime, DateTime At);

    private string _aiChatInput = "";
    private List<AiChatMessage> _aiChatMessages = new();
    private bool _aiChatBusy;
    private string? _aiChatError;
    private ElementReference _aiChatScrollRef;

    /// <summary>Per-tab resolved clients — resolved on panel open via <see cref="RouteCapabilities"/> so
    /// config changes update the icon row + sender on the next open.</summary>
    private ITextAiClient? _aiTextClient;
    private IVisionAiClient? _aiVisionClient;
    private IImageGenAiClient? _aiImageClient;
    private string? _aiTextProviderName;
    private string? _aiVisionProviderName;
    private string? _aiImageProviderName;
    private string? _aiTextProviderSource;
    private string? _aiVisionProviderSource;
    private string? _aiImageProviderSource;

    /// <summary>Canonical vendor names (e.g. "Claude", "Gemini", "OpenAI") for each capability — drive
    /// <see cref="VendorIcon"/> rendering next to the title. Lowercased when matched to the svg switch.</summary>
    private string? _textVendorName;
    private string? _visionVendorName;
    private string? _imageVendorName;

    /// <summary>Per-capability model choice sent with each request; null lets the vendor's default apply.</summary>
    private string? _textModel;
    private string? _visionModel;
    private string? _imageModel;

    /// <summary>Model catalogs per capability, listed in the configuration dropdowns.</summary>
    private List<string> _textModels = new();
    private List<string> _visionModels = new();
    private List<string> _imageModels = new();

    /// <summary>Session-only resolved API keys, keyed by canonical vendor name.</summary>
    private readonly Dictionary<string, string> _aiResolvedKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The reply mode lives for the component's lifetime. Only RouteCapabilities forces it, back to
    /// Text or to Image when image generation is the only resolved client.
    /// </summary>
    private AiReplyMode _aiReplyMode = AiReplyMode.Text;
    private enum AiReplyMode { Text, Image }

    // True once any capability has a resolved client; until then the connect card replaces the composer.
    private bool _aiAnyProviderActive =>
        _aiTextClient != null || _aiVisionClient != null || _aiImageClient != null;

    /// <summary>
    /// _wasVisible mirrors the last Visible value seen, for edge detection. _hasBeenShown is never
    /// reset, so a persisting panel stays mounted after its first show.
    /// </summary>
    private bool _wasVisible;
    private bool _hasBeenShown;
    private bool _aiConfigCollapsed = true;

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
        // Routing runs only on the false-to-true edge of Visible. Parameter updates that arrive
        // while the panel is already open do not re-resolve keys or reload catalogs.
        if (Visible && !_wasVisible)
        {
            _wasVisible = true;
            _hasBeenShown = true;
            _aiChatError = null;

            // Hosts that keep state while hidden also keep their resolved clients, so they only
            // route again while nothing has been resolved yet. All other hosts route on every open.
            if (!PersistStateWhenHidden || (_aiTextClient == null && _aiVisionClient == null && _aiImageClient == null))
            {
                await RouteCapabilities();
            }
        }
        else if (!Visible && _wasVisible)
        {
            _wasVisible = false;
        }
    }

    // ════════════════════════════════════════════════════════════
    //  Rendering
    // ════════════════════════════════════════════════════════════

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing renders while hidden, except when PersistStateWhenHidden is set and the panel
        // has been shown once. In that case the whole tree stays mounted and only the hidden class
        // below changes, so the transcript DOM and composer survive a hide/show.
        if (!Visible && !(PersistStateWhenHidden && _hasBeenShown)) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rennedex-ai-chat-shell " + PanelClass + " " + (Visible ? "" : "rennedex-ai-chat-shell-hidden"));
        builder.AddAttribute(2, "style", ShellInlineStyle);
        builder.AddElementReferenceCapture(3, reference => _shellRef = reference);

        // Resize handle on the left edge
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "rennedex-ai-chat-resize-handle");
        builder.AddAttribute(6, "title", L("RennedexAiChat_Resize", "Drag to resize"));
        builder.AddAttribute(7, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, StartResize));
        builder.CloseElement();

        // Header: title, capability badges, close button
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "rennedex-ai-chat-header");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "rennedex-ai-chat-title");
        builder.AddContent(12, PanelTitle ?? L("RennedexAiChat_PanelTitle", "AI Chat"));
        builder.CloseElement();
        builder.AddMarkupContent(13, " ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "rennedex-ai-chat-badges");
        RenderBadge(builder, 16, _aiTextProviderName, _aiTextProviderSource, L("RennedexAiChat_Provider_Text", "Text"), _textVendorName);
        RenderBadge(builder, 17, _aiVisionProviderName, _aiVisionProviderSource, L("RennedexAiChat_Provider_Vision", "Vision"), _visionVendorName);
        RenderBadge(builder, 18, _aiImageProviderName, _aiImageProviderSource, L("RennedexAiChat_Provider_Image", "Image"), _imageVendorName);
        builder.CloseElement();
        builder.AddMarkupContent(19, " ");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "rennedex-ai-chat-close");
        builder.AddAttribute(22, "title", L("RennedexAiChat_Close", "Close"));
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClose));
        builder.AddMarkupContent(24, "×");
        builder.CloseElement();
        builder.CloseElement();

        // Until at least one capability has a client, the connect card replaces the whole thread
        // and composer.
        if (!_aiAnyProviderActive)
        {
            builder.OpenComponent<RennedexAiConnectCard>(25);
            builder.AddComponentParameter(26, "EnabledCapabilities", EnabledCapabilities);
            builder.AddComponentParameter(27, "IsBusy", _aiChatBusy);
            builder.AddComponentParameter(28, "ErrorMessage", _aiChatError);
            builder.AddComponentParameter(29, "OnKeyActivated",
                EventCallback.Factory.Create<(string, string)>(this, OnConnectCardKeyActivated));
            builder.CloseComponent();
        }
        else
        {
            // Chat thread
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "rennedex-ai-chat-messages");
            builder.AddElementReferenceCapture(32, reference => _aiChatScrollRef = reference);
            foreach (var msg in _aiChatMessages)
            {
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", BubbleClassFor(msg));
                if (!string.IsNullOrEmpty(msg.Text))
                {
                    builder.OpenElement(35, "div");
                    builder.AddAttribute(36, "class", "rennedex-ai-chat-bubble-text");
                    builder.AddContent(37, msg.Text);
                    builder.CloseElement();
                }
                // The image is inlined as a data URI built from the stored MIME type and the
                // base64 bytes.
                if (msg.ImageBytes is { Length: > 0 })
                {
                    builder.OpenElement(38, "img");
                    builder.AddAttribute(39, "class", "rennedex-ai-chat-bubble-image");
                    builder.AddAttribute(40, "src", "data:" + msg.ImageMime + ";base64," + Convert.ToBase64String(msg.ImageBytes));
                    builder.AddAttribute(41, "alt", "AI generated image");
                    builder.CloseElement();
                }
                // Only assistant text gets Copy and host actions. Image replies carry null text,
                // and error bubbles have the "error" role.
                if (msg.Role == "assistant" && !string.IsNullOrEmpty(msg.Text))
                {
                    // The lambdas below close over this local, so each bubble's buttons act on
                    // that bubble's text.
                    var text = msg.Text;
                    builder.OpenElement(42, "div");
                    builder.AddAttribute(43, "class", "rennedex-ai-chat-bubble-actions");
                    builder.OpenElement(44, "button");
                    builder.AddAttribute(45, "class", "rennedex-ai-chat-bubble-action");
                    builder.AddAttribute(46, "title", L("RennedexAiChat_Copy", "Copy"));
                    builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyTextAsync(text)));
                    builder.AddContent(48, L("RennedexAiChat_Copy", "Copy"));
                    builder.CloseElement();
                    if (AiBubbleActions != null)
                        builder.AddContent(49, AiBubbleActions(text));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            if (_aiChatBusy)
            {
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "rennedex-ai-chat-bubble-ai");
                builder.AddAttribute(52, "style", "opacity:0.7;");
                builder.AddContent(53, L("RennedexAiChat_Working", "Thinking…"));
                builder.CloseElement();
            }
            builder.CloseElement();

            // Composer
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "rennedex-ai-chat-composer");

            // The configuration toggle appears only when a catalog has models or the host supplied
            // config rows.
            var hasModelRows = _textModels.Count > 0 || _visionModels.Count > 0 || _imageModels.Count > 0;
            if (hasModelRows || ExtraComposerConfigRows != null)
            {
                builder.OpenElement(56, "button");
                builder.AddAttribute(57, "type", "button");
                builder.AddAttribute(58, "class", "rennedex-ai-chat-config-toggle");
                builder.AddAttribute(59, "title", L("RennedexAiChat_Config_Toggle", "Show/hide configuration"));
                builder.AddAttribute(60, "aria-expanded", !_aiConfigCollapsed);
                builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _aiConfigCollapsed = !_aiConfigCollapsed));
                builder.OpenElement(62, "svg");
                builder.AddAttribute(63, "class", "rennedex-ai-chat-config-chevron " + (_aiConfigCollapsed ? "collapsed" : ""));
                builder.AddAttribute(64, "viewBox", "0 0 24 24");
                builder.AddAttribute(65, "fill", "none");
                builder.AddAttribute(66, "stroke", "currentColor");
                builder.AddAttribute(67, "stroke-width", "2");
                builder.AddAttribute(68, "width", "14");
                builder.AddAttribute(69, "height", "14");
                builder.AddAttribute(70, "aria-hidden", "true");
                builder.AddMarkupContent(71, "<polyline points=\"6 9 12 15 18 9\"></polyline>");
                builder.CloseElement();
                builder.AddMarkupContent(72, " ");
                builder.OpenElement(73, "span");
                builder.AddContent(74, L("RennedexAiChat_Config_Heading", "Configuration"));
                builder.CloseElement();
                builder.CloseElement();

                if (!_aiConfigCollapsed)
                {
                    builder.OpenElement(75, "div");
                    builder.AddAttribute(76, "class", "rennedex-ai-chat-modelrows");
                    RenderModelRow(builder, 77, L("RennedexAiChat_Provider_Text", "Text"), _textModels, _textModel, AiCapability.Text);
                    RenderModelRow(builder, 78, L("RennedexAiChat_Provider_Vision", "Vision"), _visionModels, _visionModel, AiCapability.Vision);
                    RenderModelRow(builder, 79, L("RennedexAiChat_Provider_Image", "Image"), _imageModels, _imageModel, AiCapability.ImageGen);
                    // Host rows sit inside the collapsible area, so they hide together with the
                    // model rows.
                    builder.AddContent(80, ExtraComposerConfigRows);
                    builder.CloseElement();
                }
            }

            // The Text/Image switch appears only when both capabilities are flagged and both
            // clients resolved. A single-capability setup never shows it.
            var canToggleReplyMode = EnabledCapabilities.HasFlag(AiCapabilities.Text)
                                     && EnabledCapabilities.HasFlag(AiCapabilities.ImageGen)
                                     && _aiTextClient != null && _aiImageClient != null;
            if (ExtraComposerToolrow != null || canToggleReplyMode)
            {
                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "class", "rennedex-ai-chat-toolrow");
                builder.AddContent(83, ExtraComposerToolrow);
                if (canToggleReplyMode)
                {
                    builder.OpenElement(84, "div");
                    builder.AddAttribute(85, "class", "rennedex-ai-chat-segment rennedex-ai-chat-modetoggle");
                    builder.OpenElement(86, "button");
                    builder.AddAttribute(87, "class", "rennedex-ai-chat-btn " + (_aiReplyMode == AiReplyMode.Text ? "rennedex-ai-chat-btn-primary" : ""));
                    builder.AddAttribute(88, "disabled", _aiChatBusy);
                    builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _aiReplyMode = AiReplyMode.Text));
                    builder.AddContent(90, L("RennedexAiChat_ReplyMode_Text", "Text"));
                    builder.CloseElement();
                    builder.AddMarkupContent(91, " ");
                    builder.OpenElement(92, "button");
                    builder.AddAttribute(93, "class", "rennedex-ai-chat-btn " + (_aiReplyMode == AiReplyMode.Image ? "rennedex-ai-chat-btn-primary" : ""));
                    builder.AddAttribute(94, "disabled", _aiChatBusy || _aiImageClient == null);
                    builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _aiReplyMode = AiReplyMode.Image));
                    builder.AddContent(96, L("RennedexAiChat_ReplyMode_Image", "Image"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(97, "textarea");
            builder.AddAttribute(98, "class", "rennedex-ai-chat-input");
            builder.AddAttribute(99, "rows", "2");
            builder.AddAttribute(100, "placeholder", ComposerPlaceholder ?? L("RennedexAiChat_Composer_Placeholder_Default", "Ask the AI…"));
            builder.AddAttribute(101, "disabled", _aiChatBusy);
            builder.AddAttribute(102, "value", BindConverter.FormatValue(_aiChatInput));
            builder.AddAttribute(103, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _aiChatInput = value, _aiChatInput));
            // This tells the diff that oninput already updates "value". Re-renders then do not
            // overwrite what the user is typing with a stale value.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(104, " ");

            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "rennedex-ai-chat-sendrow");
            if (IsDemoHost())
            {
                builder.OpenElement(107, "span");
                builder.AddAttribute(108, "class", "rennedex-ai-chat-demo-notice");
                builder.AddAttribute(109, "title", L("RennedexAiChat_DemoLockedTooltip", "AI sending is disabled on the public demo to prevent abuse of demo API keys. Run the component in your own app to use AI."));
                builder.AddContent(110, L("RennedexAiChat_DemoLocked", "Demo mode — AI sending disabled"));
                builder.CloseElement();
            }
            builder.OpenElement(111, "button");
            builder.AddAttribute(112, "class", "rennedex-ai-chat-btn rennedex-ai-chat-btn-primary");
            // Send is the only control gated on the demo host. Busy state and blank input also
            // disable it.
            builder.AddAttribute(113, "disabled", IsDemoHost() || _aiChatBusy || string.IsNullOrWhiteSpace(_aiChatInput));
            builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendChatMessage));
            builder.AddContent(115, L("RennedexAiChat_Send", "Send"));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>Header badge for one capability: label plus vendor glyph, with provider name and source as tooltip.
    /// Rendered only when a provider is resolved for that capability.</summary>
    private static void RenderBadge(RenderTreeBuilder builder, int sequence, string? providerName, string? providerSource, string label, string? vendor)
    {
        if (providerName == null) return;
        // The region gives this badge its own sequence space, so the fixed 0..5 numbers inside
        // cannot collide with the parent's sequence numbers when a badge is skipped.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "rennedex-ai-chat-badge");
        builder.AddAttribute(2, "title", providerName + " — " + providerSource);
        builder.AddContent(3, label);
        builder.AddMarkupContent(4, ": ");
        builder.AddContent(5, VendorIcon(vendor));
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>Label + model dropdown for one capability in the configuration panel; skipped when the
    /// capability's catalog is empty.</summary>
    private void RenderModelRow(RenderTreeBuilder builder, int sequence, string label, List<string> items, string? value, AiCapability capability)
    {
        if (items.Count == 0) return;
        // Same region reasoning as the badges. The three model rows reuse sequences 0..11 safely,
        // and an empty catalog skips the row entirely.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "rennedex-ai-chat-modelrow-label");
        builder.AddContent(2, label);
        builder.CloseElement();
        builder.AddMarkupContent(3, " ");
        builder.OpenComponent<RennedexDropdown>(4);
        builder.AddComponentParameter(5, "CssClass", "rennedex-ai-chat-modelrow-dropdown");
        builder.AddComponentParameter(6, "Items", items);
        // A null model is passed as empty, so the dropdown shows the "Use default" placeholder.
        builder.AddComponentParameter(7, "Value", value ?? "");
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, (string picked) => OnModelPicked(capability, picked)));
        builder.AddComponentParameter(9, "Placeholder", L("RennedexAiChat_Model_UseDefault", "Use default"));
        builder.AddComponentParameter(10, "Disabled", _aiChatBusy);
        builder.AddComponentParameter(11, "Width", "100%");
        builder.CloseComponent();
        builder.CloseRegion();
    }

    // ════════════════════════════════════════════════════════════
    //  Localization
    // ════════════════════════════════════════════════════════════

    /// <summary>
    /// Looks <paramref name="key"/> up through the localization chain — the cascaded culture state first (so the
    /// panel honors the app's active culture), then the root component's own <c>T</c>. Falls back to the supplied
    /// English text when no translation is found, so an app that registers nothing keeps the panel's stock EN copy.
    /// </summary>
    private string L(string key, string fallback)
    {
        // The culture state wins whenever it is present and returns non-null. The root component's
        // T is asked only when the culture state is absent or returns null.
        var translated = CultureState?.T(key) ?? RennedexAppState?.T(key);
        // A lookup that echoes the key back counts as untranslated. Example:
        // T("RennedexAiChat_Copy") returning "RennedexAiChat_Copy" yields the fallback "Copy".
        return translated is not null && translated != key ? translated : fallback;
    }

    // ════════════════════════════════════════════════════════════
    //  Chat helpers (called from template)
    // ════════════════════════════════════════════════════════════

    private async Task HandleClose()
    {
        // The panel never hides itself. Visible belongs to the host, and closing only requests
        // false through the callback.
        if (VisibleChanged.HasDelegate)
            await VisibleChanged.InvokeAsync(false);
    }

    /// <summary>
    /// Any role other than "user" or "error", meaning assistant, gets the AI bubble style.
    /// </summary>
    private static string BubbleClassFor(AiChatMessage msg) => msg.Role switch
    {
        "user"      => "rennedex-ai-chat-bubble-user",
        "error"     => "rennedex-ai-chat-bubble-error",
        _           => "rennedex-ai-chat-bubble-ai",
    };

    /// <summary>
    /// Resolves client, vendor, display name and key source separately per capability so the chrome can show
    /// <c>Text / Vision / Image</c> independently, restores the models picked earlier in this tab and loads the
    /// model catalogs for the configuration dropdowns.
    /// </summary>
    private async Task RouteCapabilities()
    {
        // ---------- Resolve vendor + key per capability ----------
        // Delegated to the shared AiKeyResolver helper.
        _textModels   = new List<string>();
        _visionModels = new List<string>();
        _imageModels  = new List<string>();

        // The resolver gets the page keys, the tab's keys and this panel's L lookup, and returns
        // client, vendor, display name and source for each capability.
        var res = await AiKeyResolver.ResolveAsync(Services, JS, AiKeys, RennedexAppState?.AiVendorKeys,
            EnabledCapabilities, L);

        _aiTextClient = res.TextClient;  _textVendorName = res.TextVendor;
        _aiTextProviderName = res.TextDisplay;  _aiTextProviderSource = res.TextSource;
        _aiVisionClient = res.VisionClient;  _visionVendorName = res.VisionVendor;
        _aiVisionProviderName = res.VisionDisplay;  _aiVisionProviderSource = res.VisionSource;
        _aiImageClient = res.ImageClient;  _imageVendorName = res.ImageVendor;
        _aiImageProviderName = res.ImageDisplay;  _aiImageProviderSource = res.ImageSource;
        // Cleared before copying, so keys resolved on an earlier open do not linger once they are
        // gone.
        _aiResolvedKeys.Clear();
        foreach (var kvp in res.ResolvedKeys) _aiResolvedKeys[kvp.Key] = kvp.Value;

        // Per-tab model persistence: a model picked in this panel sticks for the session, per vendor and
        // capability. Loaded from browser sessionStorage under "rennedex.ai.model.<vendor>.<capability>" so the
        // choice survives a page reload; sessionStorage scopes to the tab + origin.
        _textModel   = res.TextVendor   == null ? null : await ReadSessionStorageModel(res.TextVendor,   AiCapability.Text);
        _visionModel = res.VisionVendor == null ? null : await ReadSessionStorageModel(res.VisionVendor, AiCapability.Vision);
        _imageModel  = res.ImageVendor  == null ? null : await ReadSessionStorageModel(res.ImageVendor,  AiCapability.ImageGen);

        // ---------- Always populate the dropdown catalogs ----------
        // One catalog per capability whose vendor was resolved.
        if (_textVendorName is not null)
        {
            var list = await AiModelCatalog.GetModelsForAsync(Services, JS, _textVendorName,   AiCapability.Text);
            _textModels = list.ToList();
        }
        if (_visionVendorName is not null)
        {
            var list = await AiModelCatalog.GetModelsForAsync(Services, JS, _visionVendorName, AiCapability.Vision);
            _visionModels = list.ToList();
        }
        if (_imageVendorName is not null)
        {
            var list = await AiModelCatalog.GetModelsForAsync(Services, JS, _imageVendorName,  AiCapability.ImageGen);
            _imageModels = list.ToList();
        }

        // If the image client is gone after re-routing, the panel falls back to text replies so
        // Send does not hit the missing-capability error.
        if (_aiReplyMode == AiReplyMode.Image && _aiImageClient is null) _aiReplyMode = AiReplyMode.Text;
        // With image generation as the only resolved client there is no toggle, so replies switch to images.
        if (_aiTextClient is null && _aiVisionClient is null && _aiImageClient is not null) _aiReplyMode = AiReplyMode.Image;
    }

    /// <summary>
    /// Connect-card key-activation handler — re-routes against the freshly-saved keys so the connect card
    /// gives way to the chat composer.
    /// </summary>
    private async Task OnConnectCardKeyActivated((string vendor, string key) pair)
    {
        _aiChatError = null;
        // Re-routing rereads the keys from the resolver. Once any client resolves, the connect
        // card gives way to the thread and composer.
        await RouteCapabilities();
        // A key that gives no client for any capability the panel offers leaves the card up, so it says why.
        if (!_aiAnyProviderActive)
            _aiChatError = string.Format(L("RennedexAiChat_KeyGaveNoClient", "The {0} key gives no client for what this panel offers."), pair.vendor);
        StateHasChanged();
    }

    // Per-tab model persistence via browser sessionStorage: read on open, written on every dropdown change.
    private static string ModelStorageKey(string vendor, AiCapability capability) =>
        "rennedex.ai.model." + vendor.ToLowerInvariant() + "." + capability.ToString().ToLowerInvariant();

    private async Task<string?> ReadSessionStorageModel(string vendor, AiCapability capability)
    {
        // Any interop failure, such as JS not yet available, reads as null so the vendor default
        // applies.
        try { return await JS.InvokeAsync<string?>("sessionStorage.getItem", ModelStorageKey(vendor, capability)); }
        catch { return null; }
    }

    private async Task WriteSessionStorageModel(string vendor, AiCapability capability, string? model)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(model))
                await JS.InvokeVoidAsync("sessionStorage.removeItem", ModelStorageKey(vendor, capability));
            else
                await JS.InvokeVoidAsync("sessionStorage.setItem", ModelStorageKey(vendor, capability), model);
        }
        catch { /* sessionStorage unavailable — fall back to component-state-only persistence */ }
    }

    /// <summary>
    /// Persists the chosen model for the (vendor, capability) pair to browser sessionStorage: per-tab, per-origin,
    /// cleared when the user closes the tab. An empty choice removes the entry so the default applies again.
    /// </summary>
    private async Task OnModelPicked(AiCapability capability, string? value)
    {
        // A blank pick is normalized to null. Null means "use the vendor default", and the stored
        // entry is removed.
        var model = string.IsNullOrWhiteSpace(value) ? null : value;
        var vendor = capability switch
        {
            AiCapability.Text     => _textVendorName,
            AiCapability.Vision   => _visionVendorName,
            AiCapability.ImageGen => _imageVendorName,
            _ => null,
        };
        // Without a resolved vendor there is nowhere to key the choice, so neither the field nor
        // storage changes.
        if (vendor is null) return;
        switch (capability)
        {
            case AiCapability.Text:     _textModel   = model; break;
            case AiCapability.Vision:   _visionModel = model; break;
            case AiCapability.ImageGen: _imageModel  = model; break;
        }
        await WriteSessionStorageModel(vendor, capability, model);
    }

    /// <summary>Copy the assistant bubble's text to the clipboard. Best-effort: silently ignores JS errors
    /// (Clipboard API unavailable or user denied) — the user can still select-and-copy manually.</summary>
    private async Task CopyTextAsync(string text)
    {
        try { await JS.InvokeVoidAsync("navigator.clipboard.writeText", text); }
        catch { /* clipboard error (denied / unavailable) — user can select-and-copy manually */ }
    }

    private async Task SendChatMessage()
    {
        // This guards against blank input and a second turn starting while one is still in flight.
        if (string.IsNullOrWhiteSpace(_aiChatInput) || _aiChatBusy) return;
        // The input is cleared and the user bubble is added before any await. StateHasChanged
        // makes the bubble and the "Thinking…" row show while the call is in flight.
        var prompt = _aiChatInput.Trim();
        _aiChatInput = "";
        _aiChatMessages.Add(new AiChatMessage("user", prompt, null, null, DateTime.UtcNow));
        _aiChatBusy = true;
        StateHasChanged();

        try
        {
            // Image mode ignores the vision context and the text client. The prompt goes straight
            // to the image generator.
            if (_aiReplyMode == AiReplyMode.Image)
            {
                if (_aiImageClient is null) { AppendChatError(L("RennedexAiChat_NoCapability", "This provider doesn't support that mode.")); return; }
                var prompt2 = ComposeFullPrompt(prompt);
                // A null model lets the vendor's default model apply.
                var opts = new AiCallOptions(null, _imageModel);
                var img = await _aiImageClient.GenerateAsync(prompt2, opts);
                // When the result carries no message, the ErrorKind name is shown instead.
                if (!img.IsSuccess || img.Value is null) { AppendChatError(img.Message ?? img.ErrorKind.ToString()); return; }
                _aiChatMessages.Add(new AiChatMessage("assistant", null, img.Value.Bytes, img.Value.MimeType, DateTime.UtcNow));
                if (OnImageResponse.HasDelegate) await OnImageResponse.InvokeAsync(img.Value);
                return;
            }

            // Images are requested only when a provider is set, a vision client resolved and the
            // Vision flag is on. The provider is called again on every turn; in any other case the
            // turn is a text turn.
            var images = (VisionContextProvider is not null && _aiVisionClient is not null
                          && EnabledCapabilities.HasFlag(AiCapabilities.Vision))
                ? await VisionContextProvider()
                : null;

            string? text;
            // An empty image list takes the text path too, so a provider returning no images
            // behaves as if none were wired.
            if (images is null || images.Count == 0)
            {
                if (_aiTextClient is null) { AppendChatError(L("RennedexAiChat_NoCapability", "This provider doesn't support that mode.")); return; }
                var prompt2 = ComposeFullPrompt(prompt);
                var opts = new AiCallOptions(null, _textModel);
                var res = await _aiTextClient.GenerateAsync(prompt2, opts);
                if (!res.IsSuccess) { AppendChatError(res.Message ?? res.ErrorKind.ToString()); return; }
                text = res.Value;
            }
            else
            {
                // Vision-driven reply — route through IVisionAiClient with the system prompt + user
                // prompt merged into the instruction. Several images go through DescribeManyAsync;
                // a single image keeps the simpler DescribeAsync path.
                var prompt2 = ComposeFullPrompt(prompt);
                var opts = new AiCallOptions(null, _visionModel);
                if (images.Count == 1)
                {
                    var (bytes, mime) = images[0];
                    // The non-null assertion holds because images is non-null only when
                    // _aiVisionClient was non-null.
                    var res = await _aiVisionClient!.DescribeAsync(bytes, mime, prompt2, opts);
                    if (!res.IsSuccess) { AppendChatError(res.Message ?? res.ErrorKind.ToString()); return; }
                    text = res.Value;
                }
                else
                {
                    // Each byte array is wrapped as ReadOnlyMemory<byte> to match the shape
                    // DescribeManyAsync takes.
                    var list = images.Select(c => ((ReadOnlyMemory<byte>)c.Bytes, c.MimeType)).ToList();
                    var res = await _aiVisionClient!.DescribeManyAsync(list, prompt2, opts);
                    if (!res.IsSuccess) { AppendChatError(res.Message ?? res.ErrorKind.ToString()); return; }
                    text = res.Value;
                }
            }

            // Null or empty text becomes an error bubble, and OnTextResponse is not fired for it.
            if (string.IsNullOrEmpty(text)) { AppendChatError(L("RennedexAiChat_EmptyResponse", "Empty response.")); return; }
            _aiChatMessages.Add(new AiChatMessage("assistant", text, null, null, DateTime.UtcNow));
            // The host callback runs after the assistant bubble is added. An exception it throws
            // adds an error bubble after the reply.
            if (OnTextResponse.HasDelegate) await OnTextResponse.InvokeAsync(text);
        }
        catch (Exception ex)
        {
            // Exceptions from the vision context provider, the clients or the host's response
            // callbacks all end up as an error bubble instead of escaping the click handler.
            AppendChatError(ex.Message);
        }
        finally
        {
            // This also runs on every early return above, so the busy flag always resets and the
            // composer re-enables after success, error or exception.
            _aiChatBusy = false;
            StateHasChanged();
        }
    }

    private string ComposeFullPrompt(string userPrompt)
    {
        // Example: SystemPrompt "Be brief" and prompt "Hi" give "Be brief\n\nUser request: Hi". An
        // empty SystemPrompt sends the prompt as is.
        return string.IsNullOrEmpty(SystemPrompt) ? userPrompt : SystemPrompt + "\n\nUser request: " + userPrompt;
    }

    private void AppendChatError(string message) =>
        _aiChatMessages.Add(new AiChatMessage("error", message, null, null, DateTime.UtcNow));

    /// <summary>
    /// Inline SVG vendor glyph rendered next to a capability badge in the header, telling the operator
    /// "which AI brain is wired". Each glyph carries its own fixed colour; unknown vendors render nothing.
    /// </summary>
    private static RenderFragment VendorIcon(string? vendor) => __builder =>
    {
        if (string.IsNullOrEmpty(vendor)) return;
        // Matching ignores case. Vendors other than these three render no glyph.
        switch (vendor.ToLowerInvariant())
        {
            case "claude":
                __builder.AddMarkupContent(0,
                    "<svg class=\"rennedex-ai-chat-vendor-icon rennedex-ai-chat-vendor-claude\" viewBox=\"0 0 24 24\" width=\"12\" height=\"12\" aria-hidden=\"true\">" +
                    "<g fill=\"#cc7755\">" +
                        "<rect x=\"11\" y=\"3\" width=\"2\" height=\"7\" rx=\"1\"/>" +
                        "<rect x=\"11\" y=\"14\" width=\"2\" height=\"7\" rx=\"1\"/>" +
                        "<rect x=\"3\" y=\"11\" width=\"7\" height=\"2\" rx=\"1\"/>" +
                        "<rect x=\"14\" y=\"11\" width=\"7\" height=\"2\" rx=\"1\"/>" +
                        "<rect x=\"11\" y=\"3\" width=\"2\" height=\"7\" rx=\"1\" transform=\"rotate(45 12 12)\"/>" +
                        "<rect x=\"11\" y=\"14\" width=\"2\" height=\"7\" rx=\"1\" transform=\"rotate(45 12 12)\"/>" +
                        "<rect x=\"11\" y=\"3\" width=\"2\" height=\"7\" rx=\"1\" transform=\"rotate(-45 12 12)\"/>" +
                        "<rect x=\"11\" y=\"14\" width=\"2\" height=\"7\" rx=\"1\" transform=\"rotate(-45 12 12)\"/>" +
                    "</g></svg>");
                break;
            case "openai":
                __builder.AddMarkupContent(0,
                    "<svg class=\"rennedex-ai-chat-vendor-icon rennedex-ai-chat-vendor-openai\" viewBox=\"0 0 24 24\" width=\"12\" height=\"12\" aria-hidden=\"true\">" +
                    "<polygon points=\"12,3 20.2,7.5 20.2,16.5 12,21 3.8,16.5 3.8,7.5\" fill=\"none\" stroke=\"#10a37f\" stroke-width=\"2\" stroke-linejoin=\"round\"/>" +
                    "<circle cx=\"12\" cy=\"12\" r=\"2.4\" fill=\"#10a37f\"/>" +
                    "</svg>");
                break;
            case "gemini":
                __builder.AddMarkupContent(0,
                    "<svg class=\"rennedex-ai-chat-vendor-icon rennedex-ai-chat-vendor-gemini\" viewBox=\"0 0 24 24\" width=\"12\" height=\"12\" aria-hidden=\"true\">" +
                    "<path d=\"M12 2 L13.6 10.4 L22 12 L13.6 13.6 L12 22 L10.4 13.6 L2 12 L10.4 10.4 Z\" fill=\"#4285f4\"/>" +
                    "</svg>");
                break;
        }
    };

    // ════════════════════════════════════════════════════════════
    //  Panel resize — drag the left edge handle to change the width
    // ════════════════════════════════════════════════════════════

    /// <summary>
    /// Hands the gesture to the page-independent JS handler. Passing the panel's own
    /// element reference makes this work for every host with no host-specific logic.
    /// A second handle mousedown while a drag is already in flight is ignored so a
    /// botched gesture (page blur mid-drag drops the mouseup) can't pile up listeners.
    /// </summary>
    private async Task StartResize(MouseEventArgs e)
    {
        // A drag in progress blocks new ones. Only OnPanelResizeEnd, called from JS, clears this
        // flag.
        if (_resizing) return;
        _resizing = true;
        // The module is imported once and reused for later drags. DisposeAsync releases it.
        _resizeModule ??= await JS.InvokeAsync<IJSObjectReference>(
            "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexAiChatPanel.js");
        // One object reference is shared by every drag, so JS always calls back into this same
        // instance until disposal.
        _resizeRef ??= DotNetObjectReference.Create(this);
        await _resizeModule.InvokeVoidAsync(
            "startPanelResize", _shellRef, _resizeRef, e.ClientX);
    }

    // Both callbacks are invoked by the JS resize handler.

    [JSInvokable]
    public void OnPanelResized(int newWidth)
    {
        _panelWidth = newWidth;
        // Invoked from a JS interop callback outside the renderer's dispatcher, so the
        // re-render is marshalled onto the renderer through InvokeAsync.
        _ = InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public void OnPanelResizeEnd() => _resizing = false;

    /// <summary>
    /// Public demo hosts get "AI demo mode" chrome: every interactive control stays
    /// enabled, but the Send button is disabled and a notice is shown so no billable
    /// AI request goes out on the demo key.
    /// </summary>
    private bool IsDemoHost()
    {
        try
        {
            var baseUri = new Uri(NavigationManager.BaseUri);
            var host = baseUri.Host.ToLowerInvariant();
            return host.Contains("demo-staging.example") || host.Contains("componentsdemo.example");
        }
        catch
        {
            return false; // NavigationManager not yet positioned -- default open
        }
    }

    /// <summary>Releases the page-independent JS resize handler's object references so its listeners are removed.</summary>
    public async ValueTask DisposeAsync()
    {
        // The callback reference is released before the module. A module disposal failure after
        // the circuit has gone is swallowed.
        _resizeRef?.Dispose();
        if (_resizeModule != null)
        {
            try { await _resizeModule.DisposeAsync(); }
            catch { /* the circuit is already gone; the listeners die with the page */ }
        }
    }
}
