/*
 * Renders a rennedex-checkbox custom element and keeps its checked state in step with the Value
 * parameter in both directions. BuildRenderTree emits the element's attributes. OnAfterRenderAsync
 * loads a JavaScript bridge module once, subscribes to the element's change event, and pushes
 * Value through setProps whenever it differs from the last value pushed. HandleCoreChange, called
 * from JavaScript, updates Value and the diffing fields together, so the next render does not send
 * the same value back. Disposal removes the listener, then releases the module, then releases the
 * .NET reference.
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
    /// Blazor wrapper around the rennedex-checkbox element. Value reaches the element both as an
    /// attribute and through setProps. User changes come back through HandleCoreChange and are
    /// reported through ValueChanged, then OnClick.
    /// </summary>
    public class RennedexCheckBox : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Filled by the reference capture in BuildRenderTree, so it can only be used after a
        /// render with Enabled true, which is why every bridge call happens in OnAfterRenderAsync.
        /// </summary>
        private ElementReference _element;
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

        // Bridge handles
        private IJSObjectReference? _bridge;
        /// <summary>
        /// Handle returned by the bridge's listen call; it is passed back to the bridge's dispose
        /// before the reference itself is released.
        /// </summary>
        private IJSObjectReference? _changeHandle;
        /// <summary>
        /// Created once and reused across re-attaches, so JavaScript can call HandleCoreChange on
        /// this instance.
        /// </summary>
        private DotNetObjectReference<RennedexCheckBox>? _dotNetRef;
        /// <summary>
        /// True only after every bridge setup step succeeded; while it is false, each after-render
        /// pass tries to attach again.
        /// </summary>
        private bool _listening;
        /// <summary>
        /// Set while the awaits of the attach sequence are pending, so an overlapping render does
        /// not start a second attach and register a duplicate listener.
        /// </summary>
        private bool _attaching;

        // Prop diffing: only push after initial and when Checked changes
        private bool _pushedInitial;
        /// <summary>
        /// Checked state most recently sent or received; it is compared with Value to decide
        /// whether setProps is needed.
        /// </summary>
        private bool _lastPushedChecked;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // When Enabled is false no element is rendered, and OnAfterRenderAsync removes the
            // listener.
            if (this.Enabled)
            {
                __builder.OpenElement(0, "rennedex-checkbox");

                // Reactive props as native HTML attributes.
                // Present value → set, null → remove.
                __builder.AddAttribute(1, "checked", Value ? "" : null);
                __builder.AddAttribute(2, "indeterminate", Indeterminate ? "" : null);
                __builder.AddAttribute(3, "label", string.IsNullOrEmpty(Label) ? null : Label);
                __builder.AddAttribute(4, "label-placement", LabelPlacementAttribute);
                __builder.AddAttribute(5, "size", SizeAttribute);
                __builder.AddAttribute(6, "disabled", Disabled ? "" : null);
                // Empty when the box is neither checked nor indeterminate, so the custom color
                // appears only on a marked box.
                __builder.AddAttribute(7, "box-color-style", string.IsNullOrEmpty(BoxColorStyle) ? null : BoxColorStyle);
                __builder.AddAttribute(8, "css-class", string.IsNullOrEmpty(this.CssClass) ? null : this.CssClass);

                __builder.AddElementReferenceCapture(9, __value => { _element = __value; });

                __builder.CloseElement();
            }
            return;
        }

        [Parameter] public bool Enabled { get; set; } = true;

        [Parameter] public string Label { get; set; } = string.Empty;

        [Parameter] public bool Value { get; set; } = false;

        [Parameter] public EventCallback<bool> ValueChanged { get; set; }

        [Parameter] public EventCallback<bool> OnClick { get; set; }

        [Parameter] public RennedexComponentSize Size { get; set; } = RennedexComponentSize.Medium;

        [Parameter] public RennedexLabelPlacement LabelPlacement { get; set; } = RennedexLabelPlacement.Right;

        [Parameter] public string? Color { get; set; } = "";

        [Parameter] public string CssClass { get; set; } = string.Empty;

        [Parameter] public bool Disabled { get; set; } = false;

        [Parameter] public bool Indeterminate { get; set; } = false;

        private string LabelPlacementAttribute => LabelPlacement switch
        {
            RennedexLabelPlacement.Left => "left",
            RennedexLabelPlacement.Above => "above",
            RennedexLabelPlacement.Below => "below",
            _ => "right",
        };

        private string SizeAttribute => Size switch
        {
            RennedexComponentSize.Small => "small",
            RennedexComponentSize.Large => "large",
            _ => "medium",
        };

        private string BoxColorStyle
        {
            get
            {
                // && binds tighter than ||, so this returns empty when neither Value nor
                // Indeterminate is set, or when Color is blank; for example, Value false,
                // Indeterminate true and Color "red" continues.
                if (!Value && !Indeterminate || string.IsNullOrWhiteSpace(Color))
                {
                    return "";
                }
                string value = Color!.Trim();
                // For example, "#F60" lowercases to "#f60", expands to "#ff6600", matches the
                // pattern and gives "background-color: #ff6600; border-color: #ff6600"; a hex
                // string of another length or with non-hex digits falls through to the empty
                // result.
                if (value.StartsWith('#'))
                {
                    var hex = value.ToLowerInvariant();
                    if (hex.Length == 4)
                    {
                        hex = $"#{hex[1]}{hex[1]}{hex[2]}{hex[2]}{hex[3]}{hex[3]}";
                    }
                    if (hex.Length == 7 && Regex.IsMatch(hex, @"^#[0-9a-f]{6}$"))
                    {
                        return $"background-color: {hex}; border-color: {hex}";
                    }
                }
                else if (value.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase))
                {
                    // Functional rgb values are passed through unchanged and checked only by their
                    // prefix.
                    return $"background-color: {value}; border-color: {value}";
                }
                else
                {
                    // KnownColor names match case-insensitively and become an rgb() triple, so
                    // "red" becomes rgb(255,0,0); unrecognized names give an empty style.
                    if (Enum.TryParse<KnownColor>(value, true, out KnownColor knownColor))
                    {
                        System.Drawing.Color parsed = System.Drawing.Color.FromKnownColor(knownColor);
                        string rgb = $"rgb({parsed.R},{parsed.G},{parsed.B})";
                        return $"background-color: {rgb}; border-color: {rgb}";
                    }
                }
                return "";
            }
        }

        // Props are set as native HTML attributes in the render tree. On change the core
        // dispatches `rennedex:change` (detail { checked }); we update and push the value back.
        protected override async System.Threading.Tasks.Task OnAfterRenderAsync(bool firstRender)
        {
            // Attaching is tried on any render, not just the first, so a failed attach or a
            // re-enabled component gets another try.
            if (Enabled && !_listening && !_attaching)
            {
                _attaching = true;
                try
                {
                    // The ??= keeps the imported module across detach and re-attach, so the import
                    // runs once per instance.
                    _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                    await _bridge.InvokeVoidAsync("ensureCore");
                    _dotNetRef ??= DotNetObjectReference.Create(this);
                    _changeHandle = await _bridge.InvokeAsync<IJSObjectReference>("listen", _element, "rennedex:change", _dotNetRef, nameof(HandleCoreChange));
                    _listening = true;
                    // A fresh listener means the element may not have received Value yet, so the
                    // push below is forced.
                    _pushedInitial = false;
                }
                catch
                {
                    // The bridge is unavailable (e.g. pre-render); Value still paints from the
                    // render attributes and we retry next render.
                }
                finally
                {
                    _attaching = false;
                }
            }
            else if (!Enabled && _listening)
            {
                // The element was dropped from the render tree, so its listener is released here;
                // the module and .NET reference stay for a later re-enable.
                await DisposeChangeListenerAsync();
            }

            if (Enabled && _listening)
            {
                // Pushes on the first pass after attaching, then only when the parent supplies a
                // different Value; for example, last pushed false and Value now true sends
                // {"checked":true}.
                if (!_pushedInitial || _lastPushedChecked != Value)
                {
                    try
                    {
                        // The @ prefix makes the keyword usable as a name, so the JSON property is
                        // "checked".
                        string json = JsonSerializer.Serialize(new { @checked = Value });
                        await _bridge!.InvokeVoidAsync("setProps", _element, json);
                        // Recorded only after a successful call; if setProps throws, both fields
                        // keep their old values and the next render tries again.
                        _lastPushedChecked = Value;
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
        public async Task HandleCoreChange(JsonElement detail)
        {
            // Events from a disabled box are ignored, leaving Value unchanged and raising no
            // callbacks.
            if (Disabled)
            {
                return;
            }

            // A JSON true or false in detail.checked is used as given; a missing property or any
            // other kind, such as a string, toggles the current Value, so {} with Value true gives
            // false.
            bool newValue = detail.TryGetProperty("checked", out var checkedProperty)
                && (checkedProperty.ValueKind == JsonValueKind.True || checkedProperty.ValueKind == JsonValueKind.False)
                ? checkedProperty.GetBoolean()
                : !Value; // bare click carries no `checked` → toggle
            Value = newValue;
            // Marking the new value as pushed stops the next OnAfterRenderAsync from sending back
            // the state the element already shows.
            _lastPushedChecked = newValue;
            _pushedInitial = true;
            // ValueChanged is raised first so a two-way-bound parent can adopt the value; OnClick
            // then receives the same value.
            await ValueChanged.InvokeAsync(Value);
            await OnClick.InvokeAsync(Value);
        }

        private async System.Threading.Tasks.Task DisposeChangeListenerAsync()
        {
            if (_changeHandle != null)
            {
                // Failures from a lost connection or a missing element are swallowed so teardown
                // always finishes.
                try
                {
                    if (_bridge != null)
                    {
                        await _bridge.InvokeVoidAsync("dispose", _changeHandle);
                    }
                    await _changeHandle.DisposeAsync();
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
                // Cleared even when the calls above failed, so a later attach starts without a
                // stale handle.
                _changeHandle = null;
            }
            _listening = false;
        }

        async ValueTask IAsyncDisposable.DisposeAsync()
        {
            // The listener is removed first because its removal calls into the bridge module,
            // which is released next.
            await DisposeChangeListenerAsync();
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
            // Released last, after the listener that used it to call HandleCoreChange has been
            // removed.
            _dotNetRef?.Dispose();
            _dotNetRef = null;
        }
    }
}
