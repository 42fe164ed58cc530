/*
 * Renders a tab strip as a custom rennedex-tab element with one child div per registered tab item,
 * and keeps the selected index in step with a script-side core. RennedexTabItem children get this
 * instance through a cascading value and join through AddTab or leave through RemoveTab, so
 * registration order decides each tab's index. After each render, OnAfterRenderAsync imports a
 * bridge module, attaches a rennedex:change listener that calls HandleCoreChange, and pushes the
 * current index with setProps whenever it differs from the last pushed one. HandleCoreChange
 * checks the index coming from script, stores it, raises OnTabChanged and rerenders. Disposal
 * detaches the listener, then releases the bridge and the .NET object reference.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Controls
{
    public class RennedexTab : ComponentBase, IAsyncDisposable
    {
        [Parameter] public bool Enabled { get; set; } = true;
        [Parameter] public RennedexTabMode Mode { get; set; }
        [Parameter] public RennedexTabAlignment Alignment { get; set; }
        [Parameter] public RennedexTabPosition Position { get; set; }
        [Parameter] public string BackgroundColor { get; set; } = string.Empty;
        [Parameter] public string BorderColor { get; set; } = string.Empty;
        [Parameter] public string BorderWidth { get; set; } = string.Empty;
        /// <summary>
        /// Read only on the first parameter set; later values from the parent are ignored because
        /// _activeIndex then owns the selection.
        /// </summary>
        [Parameter] public int ActiveIndex { get; set; }
        [Parameter] public EventCallback<RennedexTabChangedEventArgs> OnTabChanged { get; set; }
        [Parameter] public RenderFragment? ChildContent { get; set; }
        [Parameter] public string CssClass { get; set; } = string.Empty;
        [Parameter] public string Style { get; set; } = string.Empty;

        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

        private ElementReference _element;
        private IJSObjectReference? _bridge;
        private IJSObjectReference? _changeHandle;
        private DotNetObjectReference<RennedexTab>? _dotNetRef;
        private bool _listening;
        /// <summary>
        /// Stops a second attach from starting while the awaits of an earlier one are still
        /// pending, since OnAfterRenderAsync can run again before they finish.
        /// </summary>
        private bool _attaching;
        private int _activeIndex;
        private bool _initialized;
        private List<RennedexTabItem> _tabs = new();
        /// <summary>
        /// The value -1 means nothing has been pushed yet, which forces a setProps call once a
        /// listener is attached.
        /// </summary>
        private int _lastPushedIndex = -1;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (Enabled)
            {
                // IsFixed hands this instance to the items once, without change tracking. The
                // hidden div lets item components exist and register while keeping their own
                // output out of view.
                __builder.OpenComponent<CascadingValue<RennedexTab>>(0);
                __builder.AddAttribute(1, "Value", this);
                __builder.AddAttribute(2, "IsFixed", true);
                __builder.AddAttribute(3, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenElement(4, "div");
                    __builder2.AddAttribute(5, "style", "display:none;");
                    __builder2.AddContent(6, ChildContent);
                    __builder2.CloseElement();
                }));
                __builder.CloseComponent();

                __builder.OpenElement(7, "rennedex-tab");
                __builder.AddAttribute(8, "mode", ModeAttr);
                __builder.AddAttribute(9, "alignment", AlignmentAttr);
                __builder.AddAttribute(10, "position", PositionAttr);
                __builder.AddAttribute(11, "background-color", BackgroundColor);
                __builder.AddAttribute(12, "border-color", BorderColor);
                __builder.AddAttribute(13, "border-width", BorderWidth);
                __builder.AddAttribute(14, "css-class", CssClass);
                __builder.AddAttribute(15, "style-attr", Style);
                // The captured reference is passed to listen and setProps, so it is only usable
                // after the first render.
                __builder.AddElementReferenceCapture(16, value => _element = value);
                for (var i = 0; i < _tabs.Count; i++)
                {
                    var tab = _tabs[i];
                    __builder.OpenElement(17, "div");
                    __builder.AddAttribute(18, "data-tab-text", tab.Text);
                    // The attribute states disabled, so it is the inverse of Enabled.
                    __builder.AddAttribute(19, "data-tab-disabled", tab.Enabled ? "false" : "true");
                    __builder.AddAttribute(20, "data-tab-visible", tab.Visible ? "true" : "false");
                    __builder.AddAttribute(21, "data-tab-css-class", tab.CssClass);
                    // Keying by the item instance lets diffing keep each tab's div intact when a
                    // tab in the middle is added or removed.
                    __builder.SetKey(tab);
                    if (tab.Icon != null)
                    {
                        __builder.OpenElement(22, "span");
                        __builder.AddAttribute(23, "data-tab-icon-content");
                        __builder.AddAttribute(24, "hidden");
                        __builder.AddContent(25, tab.Icon);
                        __builder.CloseElement();
                    }
                    __builder.AddContent(26, tab.ChildContent);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
        }

        protected override void OnParametersSet()
        {
            if (!_initialized)
            {
                _activeIndex = ActiveIndex;
                _initialized = true;
            }
        }

        internal void AddTab(RennedexTabItem tab)
        {
            // A repeated registration of the same item is ignored. The rerender adds its div to
            // the strip.
            if (!_tabs.Contains(tab))
            {
                _tabs.Add(tab);
                StateHasChanged();
            }
        }

        internal void RemoveTab(RennedexTabItem tab)
        {
            var idx = _tabs.IndexOf(tab);
            if (idx >= 0)
            {
                _tabs.RemoveAt(idx);
                // Keeps the same tab selected after earlier tabs are removed. Example: tabs A, B,
                // C with active index 2; removing A shifts the index to 1, so C stays selected.
                // Removing C itself gives 2 >= count 2, so the index becomes 1. Removing the only
                // tab yields Math.Max(0, -1) = 0.
                if (idx < _activeIndex)
                {
                    _activeIndex--;
                }
                if (_activeIndex >= _tabs.Count)
                {
                    _activeIndex = Math.Max(0, _tabs.Count - 1);
                }
                StateHasChanged();
            }
        }

        /// <summary>
        /// Any non-default Mode maps to bar; only the default maps to contained.
        /// </summary>
        private string ModeAttr => Mode != default ? "bar" : "contained";
        private string AlignmentAttr => Alignment switch { RennedexTabAlignment.End => "end", RennedexTabAlignment.Center => "center", RennedexTabAlignment.Justify => "justify", RennedexTabAlignment.Stretched => "stretched", _ => "start" };
        private string PositionAttr => Position switch { RennedexTabPosition.Bottom => "bottom", RennedexTabPosition.Left => "left", RennedexTabPosition.Right => "right", _ => "top" };

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (Enabled && !_listening && !_attaching)
            {
                _attaching = true;
                try
                {
                    // The module is imported once and reused across later re-attaches.
                    _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                        "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                    await _bridge.InvokeVoidAsync("ensureCore");
                    _dotNetRef ??= DotNetObjectReference.Create(this);
                    _changeHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                        "listen",
                        _element,
                        "rennedex:change",
                        _dotNetRef,
                        nameof(HandleCoreChange));
                    _listening = true;
                    // Resetting forces the current index to be pushed to the newly attached
                    // listener in the block below.
                    _lastPushedIndex = -1;
                }
                catch
                {
                    // non-blocking — listener attach failed, tab will still render
                }
                finally
                {
                    _attaching = false;
                }
            }
            else if (!Enabled && _listening)
            {
                // The element is not rendered while disabled, so the listener is removed. The
                // bridge is kept for a later re-enable.
                await DisposeChangeListenerAsync();
            }

            // If setProps throws, _lastPushedIndex stays unchanged, so the next render tries
            // again.
            if (Enabled && _listening && _lastPushedIndex != _activeIndex)
            {
                try
                {
                    // The props travel as a JSON string, for example {"value":2}.
                    await _bridge!.InvokeVoidAsync("setProps", _element, JsonSerializer.Serialize(new { value = _activeIndex }));
                    _lastPushedIndex = _activeIndex;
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

        [JSInvokable]
        public async Task HandleCoreChange(JsonElement detail)
        {
            // A missing or non-integer value from script is ignored.
            if (!detail.TryGetProperty("value", out var v) || !v.TryGetInt32(out var newIndex))
            {
                return;
            }

            // Out-of-range, disabled or unchanged indexes are dropped without raising
            // OnTabChanged.
            if (newIndex < 0 || newIndex >= _tabs.Count)
            {
                return;
            }

            if (!_tabs[newIndex].Enabled)
            {
                return;
            }

            if (newIndex == _activeIndex)
            {
                return;
            }

            _activeIndex = newIndex;
            // Core already applied this value, so skip our setProps echo.
            _lastPushedIndex = newIndex;

            // The event carries the newly active tab's index and text and is awaited before the
            // rerender.
            await OnTabChanged.InvokeAsync(new RennedexTabChangedEventArgs
            {
                TabIndex = _activeIndex,
                Text = _tabs[_activeIndex].Text
            });
            StateHasChanged();
        }

        /// <summary>
        /// The handle is first released through the bridge's dispose and then as a JS object
        /// reference. Failures from a lost connection are swallowed, and the handle and _listening
        /// are cleared regardless, so a later render can attach again.
        /// </summary>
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
                _changeHandle = null;
            }

            _listening = false;
        }

        /// <summary>
        /// The listener is detached before the bridge is released because detaching calls into the
        /// bridge. The .NET reference is disposed last, after which script can no longer reach
        /// HandleCoreChange.
        /// </summary>
        async ValueTask IAsyncDisposable.DisposeAsync()
        {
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
            _dotNetRef?.Dispose();
            _dotNetRef = null;
        }
    }
}
