using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Controls
{
    /// <summary>
    /// Wrapper around the rennedex-color-selector element. Display options are attributes; Value and
    /// PaletteColors go through setProps as JSON.
    /// </summary>
    public class RennedexColorSelector : ComponentBase, IAsyncDisposable
    {
        private ElementReference _element;
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

        // Bridge handles
        private IJSObjectReference? _bridge;
        private IJSObjectReference? _changeHandle;
        private DotNetObjectReference<RennedexColorSelector>? _dotNetRef;
        private bool _listening;
        private bool _attaching;

        // Prop diffing: only push after initial and when Value changes
        private bool _pushedInitial;
        private string _lastPushedValue = "";
        private string? _lastPushedPaletteJson;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (Enabled)
            {
                __builder.OpenElement(0, "rennedex-color-selector");

                // Reactive props as native HTML attributes.
                // Present value → set, null → remove. Options that are on by default are
                // only emitted (as "false") when switched off.
                __builder.AddAttribute(1, "show-hue-slider", ShowHueSlider ? null : "false");
                __builder.AddAttribute(2, "show-saturation", ShowSaturation ? null : "false");
                __builder.AddAttribute(3, "show-lightness", ShowLightness ? null : "false");
                // ShowAlpha is off by default, so unlike its neighbours it is a presence
                // attribute, set to "" when on.
                __builder.AddAttribute(4, "show-alpha", ShowAlpha ? "" : null);
                __builder.AddAttribute(5, "show-hex-input", ShowHexInput ? null : "false");
                __builder.AddAttribute(6, "show-color-inputs", ShowColorInputs ? null : "false");
                __builder.AddAttribute(7, "show-eye-dropper", ShowEyeDropper ? null : "false");
                __builder.AddAttribute(8, "show-palette", ShowPalette ? null : "false");
                __builder.AddAttribute(9, "disabled", Disabled ? "" : null);
                __builder.AddAttribute(10, "css-class", string.IsNullOrEmpty(CssClass) ? null : CssClass);
                __builder.AddAttribute(11, "size", SizeAttribute);
                __builder.AddAttribute(12, "trigger-css-class", string.IsNullOrEmpty(TriggerCssClass) ? null : TriggerCssClass);

                __builder.AddElementReferenceCapture(13, __value => { _element = __value; });

                __builder.CloseElement();
            }
            return;
        }

        [Parameter] public bool Enabled { get; set; } = true;

        /// <summary>Current color as a hex string (e.g. "#ff6600"). Bound via
        /// <c>@bind-Value</c> or <c>@bind-Value:get</c> / <c>@bind-Value:set</c>.</summary>
        [Parameter] public string Value { get; set; } = "#0d6efd";

        /// <summary>Notified with the new hex string as the user picks a color.</summary>
        [Parameter] public EventCallback<string> ValueChanged { get; set; }

        /// <summary>Notified with the new hex string when the user picks a color.</summary>
        [Parameter] public EventCallback<string> OnColorSelected { get; set; }

        [Parameter] public bool ShowHueSlider { get; set; } = true;
        [Parameter] public bool ShowSaturation { get; set; } = true;
        [Parameter] public bool ShowLightness { get; set; } = true;
        [Parameter] public bool ShowAlpha { get; set; } = false;
        [Parameter] public bool ShowHexInput { get; set; } = true;
        [Parameter] public bool ShowColorInputs { get; set; } = true;
        [Parameter] public bool ShowEyeDropper { get; set; } = true;
        [Parameter] public bool ShowPalette { get; set; } = true;
        [Parameter] public string CssClass { get; set; } = "";

        /// <summary>
        /// Visual size of the color selector.
        /// </summary>
        [Parameter] public RennedexComponentSize Size { get; set; } = RennedexComponentSize.Medium;

        /// <summary>
        /// Optional classes appended to the trigger element's class list.
        /// </summary>
        [Parameter] public string TriggerCssClass { get; set; } = "";

        /// <summary>
        /// Palette chips shown in the palette region. Pushed again whenever the list changes.
        /// </summary>
        [Parameter] public IReadOnlyList<string>? PaletteColors { get; set; }

        [Parameter] public bool Disabled { get; set; } = false;

        [Parameter] public RenderFragment? ChildContent { get; set; }

        [CascadingParameter] public RennedexRootComponentBase? RennedexAppState { get; set; }

        /// <summary>
        /// Translation cascade:
        /// 1) culture state;
        /// 2) app state;
        /// 3) English fallback passed explicitly.
        /// </summary>
        [CascadingParameter] public RennedexCultureState? CultureState { get; set; }

        private string L(string key, string fallback)
            => CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

        /// <summary>
        /// Subscribed once here and removed in DisposeAsync. Without the removal the app state
        /// would keep holding this instance and re-rendering it.
        /// </summary>
        protected override void OnInitialized()
        {
            if (RennedexAppState != null)
            {
                RennedexAppState.CultureChanged += OnCultureChanged;
            }
        }

        private void OnCultureChanged()
        {
            // The event may be raised off the renderer's dispatcher; InvokeAsync moves
            // StateHasChanged onto it.
            InvokeAsync(StateHasChanged);
        }

        private string SizeAttribute => Size switch
        {
            RennedexComponentSize.Small => "small",
            RennedexComponentSize.Large => "large",
            _ => "medium",
        };

        // Display options are set as native HTML attributes in the render tree; Value and
        // PaletteColors are pushed through setProps. On change the core dispatches
        // `rennedex:change` (detail { value }); we update and push the value back.
        // PaletteColors is pushed on first paint and whenever its serialized form changes.
        protected override async System.Threading.Tasks.Task OnAfterRenderAsync(bool firstRender)
        {
            if (Enabled && !_listening && !_attaching)
            {
                _attaching = true;
                try
                {
                    _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                    await _bridge.InvokeVoidAsync("ensureCore");
                    _dotNetRef ??= DotNetObjectReference.Create(this);
                    _changeHandle = await _bridge.InvokeAsync<IJSObjectReference>("listen", _element, "rennedex:change", _dotNetRef, nameof(HandleCoreChange));
                    _listening = true;
                    _pushedInitial = false;
                    // Cleared together with _pushedInitial so that both palette and value reach
                    // the element now being listened to.
                    _lastPushedPaletteJson = null;
                }
                catch
                {
                    // The bridge is unavailable (e.g. pre-render); we retry next render.
                }
                finally
                {
                    _attaching = false;
                }
            }
            else if (!Enabled && _listening)
            {
                await DisposeChangeListenerAsync();
            }

            if (Enabled && _listening)
            {
                // One try covers both pushes. If the palette push throws, the value push is
                // skipped this render, and with the flags unchanged both retry on the next.
                try
                {
                    // Compared by serialized text, so a new list with the same entries is not sent
                    // again. A null list serializes to the text "null", which differs from the
                    // cleared field, so it is still sent once as {"paletteColors":null}.
                    string paletteJson = JsonSerializer.Serialize(PaletteColors);
                    if (_lastPushedPaletteJson != paletteJson)
                    {
                        await _bridge!.InvokeVoidAsync("setProps", _element, JsonSerializer.Serialize(new { paletteColors = PaletteColors }));
                        _lastPushedPaletteJson = paletteJson;
                    }
                    if (!_pushedInitial || _lastPushedValue != Value)
                    {
                        // A null Value is sent and recorded as "".
                        await _bridge!.InvokeVoidAsync("setProps", _element, JsonSerializer.Serialize(new { value = Value ?? "" }));
                        _lastPushedValue = Value ?? "";
                        _pushedInitial = true;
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
            }
        }

        [JSInvokable]
        public async Task HandleCoreChange(JsonElement detail)
        {
            if (Disabled)
            {
                return;
            }

            string newValue;
            // Only a string value is accepted, and its content is not checked. A missing or
            // non-string value leaves Value as is and raises no callback.
            if (detail.TryGetProperty("value", out var valueProperty) && valueProperty.ValueKind == JsonValueKind.String)
            {
                newValue = valueProperty.GetString() ?? "";
            }
            else
            {
                return; // no value → keep current value
            }

            Value = newValue;
            // Recorded so that the parent's re-render does not push the same value back.
            _lastPushedValue = newValue;
            _pushedInitial = true;
            // ValueChanged runs before OnColorSelected; both receive the new string.
            await ValueChanged.InvokeAsync(Value);
            await OnColorSelected.InvokeAsync(Value);
        }

        private async System.Threading.Tasks.Task DisposeChangeListenerAsync()
        {
            if (_changeHandle != null)
            {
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
                _changeHandle = null;
            }
            _listening = false;
        }

        async ValueTask IAsyncDisposable.DisposeAsync()
        {
            if (RennedexAppState != null)
            {
                // Unsubscribed first, so a culture change during the awaits below cannot re-render
                // this instance.
                RennedexAppState.CultureChanged -= OnCultureChanged;
            }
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
            _dotNetRef?.Dispose();
            _dotNetRef = null;
        }
    }
}
