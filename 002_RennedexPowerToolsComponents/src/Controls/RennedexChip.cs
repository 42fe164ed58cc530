/*
 * Renders a rennedex-chip custom element and connects three of its events to .NET: click to
 * OnClick, change to SelectedChanged and close to OnClose. BuildRenderTree turns the parameters
 * into attributes, and ColorStyle with ResolveColor turns Color into inline CSS that depends on
 * Variant. OnAfterRenderAsync imports the bridge module and registers all three listeners in one
 * attach sequence. It then pushes Selected through setProps whenever Selected differs from the
 * last value sent or received. The JSInvokable handlers ignore events while Disabled, and
 * HandleCoreChange also updates the diffing fields; turning Enabled off or disposing releases the
 * listeners through DisposeListenersAsync.
 */
using System;
using System.Drawing;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Controls
{
    /// <summary>
    /// Wrapper around the rennedex-chip element. Three element events map to OnClick,
    /// SelectedChanged and OnClose. Selected is pushed through setProps, the same way the checkbox
    /// pushes its value.
    /// </summary>
    public class RennedexChip : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Captured during BuildRenderTree and passed to every listen and setProps call, so those
        /// calls only happen after a render.
        /// </summary>
        private ElementReference _element;
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

        // Bridge handles
        private IJSObjectReference? _bridge;
        /// <summary>
        /// Listener handles for rennedex:click, rennedex:change and rennedex:close; the attach
        /// sequence sets them together and DisposeListenersAsync releases them together.
        /// </summary>
        private IJSObjectReference? _clickHandle;
        private IJSObjectReference? _changeHandle;
        private IJSObjectReference? _closeHandle;
        /// <summary>
        /// Shared by all three listeners so JavaScript can call the handler methods of this
        /// instance.
        /// </summary>
        private DotNetObjectReference<RennedexChip>? _dotNetRef;
        private bool _listening;
        /// <summary>
        /// Guards the multi-step attach against overlapping after-render passes, which would
        /// otherwise register the listeners twice.
        /// </summary>
        private bool _attaching;

        // Prop diffing: only push after initial and when Selected changes
        private bool _pushedInitial;
        /// <summary>
        /// Selected state last sent through setProps or received from the element.
        /// </summary>
        private bool _lastPushedSelected;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (Enabled)
            {
                __builder.OpenElement(0, "rennedex-chip");

                // Reactive props as native HTML attributes.
                // Present value → set, null → remove.
                __builder.AddAttribute(1, "text", Text);
                __builder.AddAttribute(2, "variant", VariantAttribute);
                __builder.AddAttribute(3, "size", SizeAttribute);
                __builder.AddAttribute(4, "selected", Selected ? "" : null);
                __builder.AddAttribute(5, "disabled", Disabled ? "" : null);
                // The element is marked clickable only when some handler would react to a click;
                // see IsClickable.
                __builder.AddAttribute(6, "clickable", IsClickable ? "" : null);
                __builder.AddAttribute(7, "closable", Closable ? "" : null);
                __builder.AddAttribute(8, "avatar-text", string.IsNullOrEmpty(AvatarText) ? null : AvatarText);
                __builder.AddAttribute(9, "icon", string.IsNullOrEmpty(Icon) ? null : Icon);
                __builder.AddAttribute(10, "color-style", string.IsNullOrEmpty(ColorStyle) ? null : ColorStyle);
                __builder.AddAttribute(11, "css-class", string.IsNullOrEmpty(CssClass) ? null : CssClass);
                // With custom ChildContent the core must not manage the text label.
                __builder.AddAttribute(12, "manage-label", ChildContent != null ? "false" : null);

                __builder.AddElementReferenceCapture(13, __value => { _element = __value; });

                // Child content goes inside the element after its attributes and reference
                // capture, because the render tree requires attributes before child frames.
                if (ChildContent != null)
                {
                    __builder.AddContent(14, ChildContent);
                }

                __builder.CloseElement();
            }
            return;
        }

        [Parameter] public bool Enabled { get; set; } = true;

        [Parameter] public string Text { get; set; } = "";

        [Parameter] public string? Icon { get; set; }

        [Parameter] public string? AvatarText { get; set; }

        [Parameter] public RenderFragment? ChildContent { get; set; }

        [Parameter] public string? Color { get; set; } = "";

        [Parameter] public string CssClass { get; set; } = "";

        [Parameter] public RennedexChipVariant Variant { get; set; } = RennedexChipVariant.Filled;

        [Parameter] public RennedexComponentSize Size { get; set; } = RennedexComponentSize.Medium;

        [Parameter] public bool Disabled { get; set; } = false;

        [Parameter] public bool Closable { get; set; } = false;

        [Parameter] public bool Selected { get; set; } = false;

        [Parameter] public EventCallback<bool> SelectedChanged { get; set; }

        [Parameter] public EventCallback OnClick { get; set; }

        [Parameter] public EventCallback OnClose { get; set; }

        private string VariantAttribute => Variant switch
        {
            RennedexChipVariant.Outlined => "outlined",
            RennedexChipVariant.Soft => "soft",
            _ => "filled",
        };

        private string SizeAttribute => Size switch
        {
            RennedexComponentSize.Small => "small",
            RennedexComponentSize.Large => "large",
            _ => "medium",
        };

        /// <summary>
        /// Requires a handler on OnClick or SelectedChanged and an enabled chip, so a chip with
        /// only OnClose wired is not clickable.
        /// </summary>
        private bool IsClickable => (OnClick.HasDelegate || SelectedChanged.HasDelegate) && !Disabled;

        private string ColorStyle
        {
            get
            {
                // A blank Color yields no style, which removes the color-style attribute.
                if (string.IsNullOrWhiteSpace(Color))
                {
                    return "";
                }
                // ResolveColor returns null for unrecognized input, and IsNullOrEmpty below treats
                // that like empty.
                string resolved = ResolveColor(Color);
                if (string.IsNullOrEmpty(resolved))
                {
                    return "";
                }

                // For example, Color "teal" with Variant Soft resolves to rgb(0,128,128) and gives
                // a background mixed 12% with --isa-color-bg (white when unset) and text in the
                // full color. Filled fills background and border and forces white text; Outlined
                // colors only the border and text.
                return Variant switch
                {
                    RennedexChipVariant.Filled =>
                        $"background-color: {resolved}; border-color: {resolved}; color: #fff;",
                    RennedexChipVariant.Outlined =>
                        $"border-color: {resolved}; color: {resolved};",
                    RennedexChipVariant.Soft =>
                        $"background-color: color-mix(in srgb, {resolved} 12%, var(--isa-color-bg, #fff)); color: {resolved};",
                    _ => "",
                };
            }
        }

        // Returns a CSS color string suitable for setting `background-color` / `border-color` /
        // `color` directly, or null if the input isn't a recognized color.
        //
        // Accepts:
        //   - Hex (`#RGB` or `#RRGGBB`)
        //   - Functional RGB (`rgb(r,g,b)`) — passed through as-is
        //   - Any System.Drawing.KnownColor name — Red, Blue, Green, Cornflowerblue, etc.
        private static string? ResolveColor(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return null;
            }
            string s = input.Trim();

            // "#ABC" becomes "#abc", then "#aabbcc"; "#12345" or "#xyz" fails the length or
            // pattern check and returns null without trying the other forms.
            if (s.StartsWith('#'))
            {
                string hex = s.ToLowerInvariant();
                if (hex.Length == 4)
                {
                    // Expand #RGB → #RRGGBB
                    hex = $"#{hex[1]}{hex[1]}{hex[2]}{hex[2]}{hex[3]}{hex[3]}";
                }
                if (hex.Length == 7 && Regex.IsMatch(hex, @"^#[0-9a-f]{6}$"))
                {
                    return hex;
                }
                return null;
            }

            // The prefix is matched case-insensitively and the rest of the string is not
            // validated.
            if (s.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase))
            {
                return s;
            }

            // Names match case-insensitively, so "cornflowerblue" and "CornflowerBlue" both
            // resolve; only R, G and B are used, so Transparent becomes rgb(255,255,255).
            if (Enum.TryParse<KnownColor>(s, ignoreCase: true, out KnownColor colorEnum))
            {
                System.Drawing.Color c = System.Drawing.Color.FromKnownColor(colorEnum);
                return $"rgb({c.R},{c.G},{c.B})";
            }

            return null;
        }

        // Props are declared as native HTML attributes in the render tree. On change the core
        // dispatches `rennedex:change` (detail { selected }), on click `rennedex:click`, on dismiss
        // `rennedex:close`; we update and push the selection back.
        protected override async System.Threading.Tasks.Task OnAfterRenderAsync(bool firstRender)
        {
            // Attaching is tried on any render while not listening, so a failed attempt or a
            // re-enabled chip tries again.
            if (Enabled && !_listening && !_attaching)
            {
                _attaching = true;
                try
                {
                    // The ??= keeps the imported module across detach and re-attach.
                    _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                    await _bridge.InvokeVoidAsync("ensureCore");
                    _dotNetRef ??= DotNetObjectReference.Create(this);
                    // All three listen calls must succeed before the chip counts as listening; an
                    // exception at any step leaves _listening false, and the sequence runs again
                    // on the next render.
                    _clickHandle = await _bridge.InvokeAsync<IJSObjectReference>("listen", _element, "rennedex:click", _dotNetRef, nameof(HandleCoreClick));
                    _changeHandle = await _bridge.InvokeAsync<IJSObjectReference>("listen", _element, "rennedex:change", _dotNetRef, nameof(HandleCoreChange));
                    _closeHandle = await _bridge.InvokeAsync<IJSObjectReference>("listen", _element, "rennedex:close", _dotNetRef, nameof(HandleCoreClose));
                    _listening = true;
                    // Forces a setProps push after every successful attach.
                    _pushedInitial = false;
                }
                catch
                {
                    // The bridge is unavailable (e.g. pre-render); Selected still paints from the
                    // render attributes and we retry next render.
                }
                finally
                {
                    _attaching = false;
                }
            }
            else if (!Enabled && _listening)
            {
                // The element is no longer rendered, so its listeners are released; the module and
                // .NET reference are kept for a later re-enable.
                await DisposeListenersAsync();
            }

            if (Enabled && _listening)
            {
                // After an attach with Selected false, {"selected":false} is sent once; later
                // renders send again only when the parent changes Selected.
                if (!_pushedInitial || _lastPushedSelected != Selected)
                {
                    try
                    {
                        string json = JsonSerializer.Serialize(new { @selected = Selected });
                        await _bridge!.InvokeVoidAsync("setProps", _element, json);
                        _lastPushedSelected = Selected;
                        // Set only after setProps succeeds, so a failed push is retried on the
                        // next render.
                        _pushedInitial = true;
                    }
                    catch (Microsoft.JSInterop.JSDisconnectedException)
                    {
                    }
                    catch (Microsoft.JSInterop.JSException)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
        }

        [JSInvokable]
        public async Task HandleCoreClick(JsonElement detail)
        {
            // A disabled chip drops click events, and so does a chip with no OnClick handler.
            if (Disabled)
            {
                return;
            }

            if (OnClick.HasDelegate)
            {
                await OnClick.InvokeAsync();
            }
        }

        [JSInvokable]
        public async Task HandleCoreChange(JsonElement detail)
        {
            if (Disabled)
            {
                return;
            }

            // A JSON boolean in detail.selected is used as given; a missing or non-boolean
            // property toggles Selected, so Selected true with detail {} gives false.
            bool newValue = detail.TryGetProperty("selected", out var selectedProperty)
                && (selectedProperty.ValueKind == JsonValueKind.True || selectedProperty.ValueKind == JsonValueKind.False)
                ? selectedProperty.GetBoolean()
                : !Selected; // bare click carries no `selected` → toggle

            Selected = newValue;
            // Recording the value as pushed keeps the next render from echoing the element's own
            // state back through setProps.
            _lastPushedSelected = newValue;
            _pushedInitial = true;
            // Only SelectedChanged is raised here; OnClick comes only from the separate click
            // event.
            await SelectedChanged.InvokeAsync(Selected);
        }

        [JSInvokable]
        public async Task HandleCoreClose(JsonElement detail)
        {
            if (Disabled)
            {
                return;
            }

            // Nothing in this component changes on close; any response is left to the OnClose
            // handler.
            if (OnClose.HasDelegate)
            {
                await OnClose.InvokeAsync();
            }
        }

        private async Task DisposeListenersAsync()
        {
            // Loops over a snapshot array of the three fields, with a separate try for each
            // handle, so one failure does not stop the others being released; null entries, such
            // as from a partial attach, are skipped.
            foreach (var handle in new[] { _clickHandle, _changeHandle, _closeHandle })
            {
                if (handle != null)
                {
                    try
                    {
                        if (_bridge != null)
                        {
                            // The bridge's dispose receives the handle before the reference to
                            // that handle is released.
                            await _bridge.InvokeVoidAsync("dispose", handle);
                        }
                        await handle.DisposeAsync();
                    }
                    catch (Microsoft.JSInterop.JSDisconnectedException)
                    {
                    }
                    catch (Microsoft.JSInterop.JSException)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
            // The fields are cleared whether or not the releases succeeded.
            _clickHandle = null;
            _changeHandle = null;
            _closeHandle = null;
            _listening = false;
        }

        async ValueTask IAsyncDisposable.DisposeAsync()
        {
            // The listeners go first because their removal calls into the bridge module, which is
            // released below.
            await DisposeListenersAsync();
            try
            {
                if (_bridge != null)
                {
                    await _bridge.DisposeAsync();
                }
            }
            catch (Microsoft.JSInterop.JSDisconnectedException)
            {
            }
            catch (Microsoft.JSInterop.JSException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            _bridge = null;
            // Released after the listeners that call back into this instance are gone.
            _dotNetRef?.Dispose();
            _dotNetRef = null;
        }
    }
}
