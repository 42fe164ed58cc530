using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System;
using System.Drawing;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;

namespace Rennedex.PowerTools.Components.Controls
{
    /// <summary>
    /// A star-rating display/picker for the PowerToolsBlazor Controls
    /// catalogue. Renders <c>&lt;rennedex-rating&gt;</c>; the element
    /// emits an <c>rennedex:change</c> event whose detail.value is the
    /// new value.
    /// </summary>
    /// <remarks>
    /// No runtime license gate — the component paints unconditionally.
    ///
    /// JSInterop occurs ONLY in <c>OnAfterRenderAsync</c>
    /// (first-presence Import + EnsureCore + Listen, plus the value
    /// push), because the <c>rennedex-rating</c> element lives in the
    /// shared <c>rennedexCoreBridge.js</c> package module. The listener
    /// is detached in DisposeAsync; a stale
    /// <c>JSDisconnectedException</c> on dispose is swallowed.
    ///
    /// The <c>rennedex:change</c> listener carries the new value back:
    /// Value is updated, then ValueChanged and OnRatingChanged fire.
    /// </remarks>
    public class RennedexRating : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Resolved by Blazor injection, so it is set before any lifecycle method that uses it.
        /// </summary>
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

        private ElementReference _element;
        private IJSObjectReference? _bridge;
        /// <summary>
        /// This is the handle returned by "listen". It is handed back to the bridge's "dispose" to
        /// detach the listener.
        /// </summary>
        private IJSObjectReference? _changeHandle;
        private DotNetObjectReference<RennedexRating>? _dotNetRef;
        /// <summary>
        /// True only while a listener is attached to the current element. It gates both
        /// re-listening and the value push.
        /// </summary>
        private bool _listening;
        private bool _attaching;
        private bool _pushedInitial;
        /// <summary>
        /// The value last sent through setProps or received from the element. It keeps the
        /// element's own change from being pushed back to it.
        /// </summary>
        private double _lastPushedValue;

        /// <summary>Current rating value; default 0 (unrated).</summary>
        [Parameter] public double Value { get; set; } = 0;

        /// <summary>Maximum rating value (default 5).</summary>
        [Parameter] public int MaxValue { get; set; } = 5;

        /// <summary>Precision — Full (per star) or Half (per half-star)</summary>
        [Parameter] public RennedexRatingPrecision Precision { get; set; }

        /// <summary>Whether the rating is disabled (no hover/click). Default false.</summary>
        [Parameter] public bool Disabled { get; set; } = false;

        /// <summary>Whether the rating is read-only (shows stars but no hover/click).
        /// Default false.</summary>
        [Parameter] public bool ReadOnly { get; set; } = false;

        /// <summary>Whether to show the value label (default true)</summary>
        [Parameter] public bool ShowLabel { get; set; } = true;

        /// <summary>Label text (represents value); default empty (uses value formatting).</summary>
        [Parameter] public string Label { get; set; } = string.Empty;

        /// <summary>Color for filled stars — as KnownColor (default gold/yellow).</summary>
        [Parameter] public KnownColor? Color { get; set; }

        /// <summary>Size of each star (Small, Medium, Large)</summary>
        [Parameter] public RennedexComponentSize Size { get; set; } = RennedexComponentSize.Medium;

        /// <summary>When false nothing is rendered.</summary>
        [Parameter] public bool Enabled { get; set; } = true;

        /// <summary>
        /// Additional CSS classes.
        /// </summary>
        [Parameter] public string CssClass { get; set; } = string.Empty;

        /// <summary>
        /// Callback fired when the user changes the rating.
        /// </summary>
        [Parameter] public EventCallback<double> OnRatingChanged { get; set; }

        /// <summary>Two-way bound current value — the ValueChanged
        /// EventCallback idiom.</summary>
        [Parameter] public EventCallback<double> ValueChanged { get; set; }

        /// <summary>Full (per-star) or Half (per-half-star) precision
        /// forwarded to the shell's precision attribute.</summary>
        private string PrecisionAttribute =>
            Precision == RennedexRatingPrecision.Half ? "half" : "full";

        /// <summary>Shell size attribute value.</summary>
        private string SizeAttribute => Size switch
        {
            RennedexComponentSize.Small => "small",
            RennedexComponentSize.Large => "large",
            _ => "medium"
        };

        /// <summary>Parsed filled-star color as css rgb() string,
        /// fallback gold (#ffc107) — set as the color-style attribute.</summary>
        private string FilledColorStyle
        {
            get
            {
                if (Color.HasValue)
                {
                    var c = System.Drawing.Color.FromKnownColor(Color.Value);
                    return $"rgb({c.R},{c.G},{c.B})";
                }

                return "#ffc107";
            }
        }

        /// <summary>First-presence activation: Import + EnsureCore +
        /// Listen, then a value push whenever Value has drifted from the
        /// last pushed value.</summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // A re-enabled component renders a new element. _listening was cleared on disable, so
            // the listener is attached to that element and the value is pushed again.
            if (Enabled && !_listening && !_attaching)
            {
                _attaching = true;
                try
                {
                    _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                        "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                    await _bridge.InvokeVoidAsync("ensureCore");
                    // One reference serves every listen call and is released only in DisposeAsync.
                    _dotNetRef ??= DotNetObjectReference.Create(this);
                    _changeHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                        "listen", _element, "rennedex:change", _dotNetRef, "HandleCoreChange");
                    _listening = true;
                    // Forces a value push to the newly listened element even if Value equals the
                    // last pushed value.
                    _pushedInitial = false;
                }
                catch
                {
                    // A failed package load keeps the element inert.
                }
                finally
                {
                    _attaching = false;
                }
            }
            else if (!Enabled && _listening)
            {
                // The element is already removed by the disabled render, so only the listener
                // handle needs releasing.
                await DisposeChangeListenerAsync();
            }

            // Props push on first presence AND whenever Value has
            // changed since the last push (a host callback that
            // re-assigns Value, or an external parameter change).
            if (Enabled && _listening
                    && (!_pushedInitial || _lastPushedValue != Value))
            {
                try
                {
                    // For example, Value 3.5 is sent as {"value":3.5}.
                    var props = JsonSerializer.Serialize(new { value = Value });
                    // _bridge is non-null here because _listening becomes true only after the
                    // import succeeds.
                    await _bridge!.InvokeVoidAsync("setProps", _element, props);
                    // These are recorded only after a successful call, so a failed push is retried
                    // on the next render.
                    _lastPushedValue = Value;
                    _pushedInitial = true;
                }
                catch (JSDisconnectedException)
                {
                }
                catch (JSException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        /// <summary>
        /// rennedex:change — flow back: update Value, then fire
        /// ValueChanged and OnRatingChanged. Ignored while disabled or
        /// read-only.
        /// </summary>
        [JSInvokable]
        public async Task HandleCoreChange(JsonElement detail)
        {
            // Defense in depth: mirror the disabled/readonly guard on
            // this path too.
            if (Disabled || ReadOnly)
            {
                // Disabled or read-only ratings ignore the change and fire no callbacks.
                return;
            }

            double newValue;
            if (detail.TryGetProperty("value", out var v)
                && v.TryGetDouble(out var d))
            {
                newValue = d;
            }
            else
            {
                // A detail without a numeric "value" is ignored, and no callbacks fire.
                return;
            }

            // Value is set before the callbacks, so a parent that re-renders during ValueChanged
            // passes back the value already held.
            Value = newValue;
            // Recording the value as pushed stops the next render from sending the element its own
            // value back.
            _lastPushedValue = newValue;
            _pushedInitial = true;
            await ValueChanged.InvokeAsync(Value);
            await OnRatingChanged.InvokeAsync(Value);
        }

        /// <summary>Detach the rennedex:change listener: bridge
        /// dispose("dispose", handle) then the handle's own
        /// DisposeAsync; stale disconnect swallowed.</summary>
        private async Task DisposeChangeListenerAsync()
        {
            if (_changeHandle is not null)
            {
                try
                {
                    if (_bridge is not null)
                    {
                        await _bridge.InvokeVoidAsync("dispose", _changeHandle);
                    }

                    // The bridge detaches the listener first, then the handle itself is released.
                    await _changeHandle.DisposeAsync();
                }
                catch (JSDisconnectedException)
                {
                }
                catch (JSException)
                {
                }
                catch (InvalidOperationException)
                {
                }

                // Cleared even when disposal threw, so a handle is never released twice.
                _changeHandle = null;
            }

            // Reset even without a handle, so the next enabled render attaches a fresh listener.
            _listening = false;
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (!Enabled)
            {
                return;
            }

            __builder.OpenElement(0, "rennedex-rating");
            // Live props: every parameter is forwarded as an attribute;
            // the push above is the first-presence / Value-drift mirror.
            __builder.AddAttribute(1, "value", Value.ToString(
                CultureInfo.InvariantCulture));
            // Numbers use invariant culture so the element always reads '.' as the decimal point.
            __builder.AddAttribute(2, "max", MaxValue.ToString(
                CultureInfo.InvariantCulture));
            __builder.AddAttribute(3, "precision", PrecisionAttribute);
            __builder.AddAttribute(4, "disabled",
                Disabled ? (string?)"" : null);
            __builder.AddAttribute(5, "readonly",
                ReadOnly ? (string?)"" : null);
            // A null value omits the attribute. The label is shown by default and hidden only by
            // an explicit "false".
            __builder.AddAttribute(6, "show-label",
                ShowLabel ? null : "false");
            __builder.AddAttribute(7, "label",
                string.IsNullOrEmpty(Label) ? null : Label);
            __builder.AddAttribute(8, "size", SizeAttribute);
            __builder.AddAttribute(9, "color-style", FilledColorStyle);
            __builder.AddAttribute(10, "css-class",
                string.IsNullOrEmpty(CssClass) ? null : CssClass);
            // The capture is added after all attributes, because Blazor accepts attributes only
            // directly after OpenElement or other attributes.
            __builder.AddElementReferenceCapture(11, __value => _element = __value);
            __builder.CloseElement();
        }

        /// <summary>
        /// Disposes the rennedexCoreBridge.js module, the rennedex:change
        /// handle, and the DotNetObjectReference; swallows
        /// <c>JSDisconnectedException</c> / <c>JSException</c> /
        /// <c>InvalidOperationException</c> (a torn-down host page may
        /// already be gone).
        /// </summary>
        async ValueTask IAsyncDisposable.DisposeAsync()
        {
            // The listener is detached first because detaching calls through _bridge, which is
            // disposed next.
            await DisposeChangeListenerAsync();

            try
            {
                if (_bridge is not null)
                {
                    await _bridge.DisposeAsync();
                }
            }
            catch (JSDisconnectedException)
            {
            }
            catch (JSException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            _bridge = null;
            // Released last, after the listener is gone, so no element event targets a released
            // reference.
            _dotNetRef?.Dispose();
            _dotNetRef = null;
        }
    }
}
