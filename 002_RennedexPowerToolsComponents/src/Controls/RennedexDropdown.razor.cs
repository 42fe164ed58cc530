using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Text.Json;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Controls
{
    /// <summary>
    /// Blazor wrapper around the rennedex-dropdown web component. Two-way binds
    /// <see cref="Value"/> to the component's selected string; exposes
    /// <see cref="ValueChanged"/> (the standard bind hook) and the more domain-named
    /// <see cref="OnSelectionChanged"/> EventCallback alias.
    /// </summary>
    public class RennedexDropdown : ComponentBase, IAsyncDisposable
    {
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
        [CascadingParameter] public RennedexRootComponentBase? RennedexAppState { get; set; }
        [CascadingParameter] public RennedexCultureState? CultureState { get; set; }
        /// <summary>
        /// CultureState is tried first, then RennedexAppState; a null from either falls through to
        /// the fallback.
        /// </summary>
        private string L(string key, string fallback)
            => CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

        protected override void OnInitialized()
        {
            // Only the app state's culture event is subscribed; CultureState changes arrive as
            // cascading parameter updates.
            if (RennedexAppState != null)
                RennedexAppState.CultureChanged += OnCultureChanged;
        }

        /// <summary>
        /// The event may be raised off the renderer's context. The re-render picks up the new
        /// placeholder text.
        /// </summary>
        private void OnCultureChanged()
            => InvokeAsync(StateHasChanged);

        [Parameter] public bool Enabled { get; set; } = true;

        /// <summary>Currently selected string. Two-way bindable.</summary>
        [Parameter] public string Value { get; set; } = "";

        /// <summary>Eventcallback fired when the user picks an item; matches Blazor's <c>@bind-Value</c> convention.</summary>
        [Parameter] public EventCallback<string> ValueChanged { get; set; }

        /// <summary>Items shown in the dropdown popup.</summary>
        [Parameter] public List<string> Items { get; set; } = new();

        /// <summary>Alias for <see cref="ValueChanged"/>; fires whenever the user picks an item.</summary>
        [Parameter] public EventCallback<string> OnSelectionChanged { get; set; }

        [Parameter] public string? Placeholder { get; set; }
        /// <summary>
        /// An explicit Placeholder, even "", wins over the translated text.
        /// </summary>
        private string EffectivePlaceholder => Placeholder ?? L("Dropdown_Placeholder", "Select an item...");
        [Parameter] public bool Filterable { get; set; }
        [Parameter] public int MinFilterLength { get; set; } = 1;
        [Parameter] public bool Disabled { get; set; }

        /// <summary>Optional per-item template; the string is the current item's text.</summary>
        [Parameter] public RenderFragment<string>? ItemTemplate { get; set; }

        [Parameter] public string CssClass { get; set; } = "";
        /// <summary>Hide the popup list's scrollbar visuals while keeping wheel scrolling. Default true; emitted only when false.</summary>
        [Parameter] public bool HideScrollbar { get; set; } = true;
        [Parameter] public bool ForceOpen { get; set; }
        [Parameter] public string? Width { get; set; }
        /// <summary>CSS length for the opened popup list width.</summary>
        [Parameter] public string? DropdownListWidth { get; set; }
        /// <summary>Extra horizontal CSS length added to each popup item.</summary>
        [Parameter] public string? DropdownListItemWidthPadding { get; set; }
        /// <summary>Extra vertical CSS length added to each popup item.</summary>
        [Parameter] public string? DropdownListItemHeightPadding { get; set; }

        // Last JSON snapshot of the Items list pushed to the core.
        // OnAfterRenderAsync runs on every render (parent state change, etc.); without this guard we'd push to the core on each.
        private string? _lastPushedItemsJson;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (Enabled && !_listening && !_attaching)
            {
                _attaching = true;
                try
                {
                    // The module is imported once and reused when the control is re-enabled. If
                    // any step fails, _listening stays false, so the next render tries again.
                    _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>("import",
                        "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                    await _bridge.InvokeVoidAsync("ensureCore");
                    _dotNetRef ??= DotNetObjectReference.Create(this);
                    _changeHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                        "listen", _element, "rennedex:change", _dotNetRef, nameof(HandleCoreChange));
                    // After (re)subscribing, clear the push records so both items and value are
                    // sent again to the element that has just been rendered.
                    _listening = true;
                    _pushedInitial = false;
                    _lastPushedItemsJson = null;
                }
                catch
                {
                    // Bridge failed to load; component stays non-interactive.
                }
                finally
                {
                    _attaching = false;
                }
            }
            else if (!Enabled && _listening)
            {
                // With Enabled false, BuildRenderTree emits no element, so the listener is
                // removed. Re-enabling then subscribes again against the new element.
                await DisposeChangeListenerAsync();
            }

            if (Enabled && _listening)
            {
                try
                {
                    // Items first so the popup's item list is populated before Value applies its initial highlight.
                    var itemsJson = JsonSerializer.Serialize(Items ?? new List<string>());
                    // Comparing serialized JSON also catches in-place edits to the same Items
                    // list. A null Items is sent as an empty array.
                    if (_lastPushedItemsJson != itemsJson)
                    {
                        await _bridge!.InvokeVoidAsync("setProps", _element, JsonSerializer.Serialize(new
                        {
                            items = Items ?? new List<string>()
                        }));
                        _lastPushedItemsJson = itemsJson;
                    }

                    // Sent on the first pass after subscribing and whenever Value differs from the
                    // last value pushed or received. A null Value is sent as "".
                    if (!_pushedInitial || _lastPushedValue != Value)
                    {
                        // Taken before the await: a render that overlaps it compares against what was sent.
                        var value = Value ?? "";
                        await _bridge!.InvokeVoidAsync("setProps", _element, JsonSerializer.Serialize(new { value }));
                        _lastPushedValue = value;
                        _pushedInitial = true;
                    }
                }
                catch (Microsoft.JSInterop.JSDisconnectedException) {  /* circuit teardown race */ }
                catch (Microsoft.JSInterop.JSException) { }
                catch (System.InvalidOperationException) { /* SynchronizationContext null race */ }
            }
        }

        // Instance-bound JSInvokable so that multiple RennedexDropdown instances on the same page
        // each receive only their own "rennedex:change" events.
        [JSInvokable]
        public async Task HandleCoreChange(System.Text.Json.JsonElement detail)
        {
            // Disabled still renders the element with a disabled attribute, but any change it
            // reports is ignored here.
            if (Disabled) return;
            string newValue;
            // A missing or non-string "value" is dropped without raising either callback.
            if (detail.TryGetProperty("value", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String)
                newValue = v.GetString() ?? "";
            else
                return;

            // Recording the picked value as already pushed stops the next render from sending it
            // back to the element.
            Value = newValue;
            _lastPushedValue = newValue;
            _pushedInitial = true;
            // Both callbacks always fire in this order with the same value.
            await ValueChanged.InvokeAsync(Value);
            await OnSelectionChanged.InvokeAsync(Value);
        }

        private async Task DisposeChangeListenerAsync()
        {
            if (_changeHandle != null)
            {
                try
                {
                    if (_bridge != null) await _bridge.InvokeVoidAsync("dispose", _changeHandle);
                    await _changeHandle.DisposeAsync();
                }
                catch (Microsoft.JSInterop.JSDisconnectedException) {  /* circuit teardown race */ }
                catch (Microsoft.JSInterop.JSException) { }
                catch (System.InvalidOperationException) { /* SynchronizationContext null race */ }
                // Cleared even when the JS-side dispose throws, so the handle is never disposed
                // twice.
                _changeHandle = null;
            }
            _listening = false;
        }

        async ValueTask IAsyncDisposable.DisposeAsync()
        {
            if (RennedexAppState != null)
                RennedexAppState.CultureChanged -= OnCultureChanged;
            // The listener goes first because removing it calls into _bridge, which is disposed
            // next.
            await DisposeChangeListenerAsync();
            try { if (_bridge != null) await _bridge.DisposeAsync(); }
            catch (Microsoft.JSInterop.JSDisconnectedException) {  /* circuit teardown race */ }
            catch (Microsoft.JSInterop.JSException) { }
            catch (System.InvalidOperationException) { /* SynchronizationContext null race */ }
            _bridge = null;
            // Released only after the listener is gone, so JS holds no handle that can still call
            // HandleCoreChange.
            _dotNetRef?.Dispose();
            _dotNetRef = null;
        }

        private ElementReference _element;
        private IJSObjectReference? _bridge;
        private IJSObjectReference? _changeHandle;
        private DotNetObjectReference<RennedexDropdown>? _dotNetRef;
        private bool _listening;
        private bool _attaching;
        private bool _pushedInitial;
        private string _lastPushedValue = "";

        override protected void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (Enabled)
            {
                __builder.OpenElement(0, "rennedex-dropdown");
                __builder.AddAttribute(1, "placeholder", EffectivePlaceholder);
                // A null value makes Blazor omit the attribute, while "" emits it as a present
                // boolean attribute.
                __builder.AddAttribute(2, "filterable", Filterable ? "" : null);
                // Invariant culture keeps the number's format independent of the current language.
                __builder.AddAttribute(3, "min-filter-length", MinFilterLength.ToString(System.Globalization.CultureInfo.InvariantCulture));
                __builder.AddAttribute(4, "disabled", Disabled ? "" : null);
                __builder.AddAttribute(5, "css-class", string.IsNullOrEmpty(CssClass) ? null : CssClass);
                __builder.AddAttribute(6, "force-open", ForceOpen ? "" : null);
                // Omitted while true; the element receives "false" only to turn hiding off.
                __builder.AddAttribute(7, "hide-scrollbar", HideScrollbar ? null : "false");
                __builder.AddAttribute(8, "width", string.IsNullOrEmpty(Width) ? null : Width);
                __builder.AddAttribute(9, "dropdown-list-width", string.IsNullOrEmpty(DropdownListWidth) ? null : DropdownListWidth);
                __builder.AddAttribute(10, "dropdown-list-item-width-padding", string.IsNullOrEmpty(DropdownListItemWidthPadding) ? null : DropdownListItemWidthPadding);
                __builder.AddAttribute(11, "dropdown-list-item-height-padding", string.IsNullOrEmpty(DropdownListItemHeightPadding) ? null : DropdownListItemHeightPadding);
                __builder.AddElementReferenceCapture(12, (__value) => { _element = __value; });
                __builder.CloseElement();
            }
        }
    }
}
