/*
 * Renders a multi-line text input in one of two modes and keeps the parent's Value in step with
 * what the user types. In TextArea mode it renders a custom element, lazily imports a JS bridge
 * module after render, and listens for its input, focus and blur events, which call back into the
 * JSInvokable handlers. In Div mode it renders a contenteditable div and uses Blazor DOM events,
 * reading the text through script eval. In both modes a typed change sets Value, then raises
 * ValueChanged and OnTextChanged, then optionally resizes the box. An optional toolbar freezes the
 * element's box and asks IJavascriptService to grow or shrink the font, tracking original and
 * current sizes in fields; disposal releases the culture subscription, listener handles, bridge
 * module and .NET reference.
 */
using System.Globalization;
using System.Text.Json;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Controls
{
    public class RennedexTextArea : ComponentBase, IAsyncDisposable
    {
        [CascadingParameter] public RennedexRootComponentBase? RennedexAppState { get; set; }
        [CascadingParameter] public RennedexCultureState? CultureState { get; set; }

        /// <summary>
        /// Tries CultureState first, then the app state, then the given fallback; a null result
        /// from either T call also falls through to the next source.
        /// </summary>
        private string L(string key, string fallback)
            => CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

        /// <summary>
        /// Subscribes only if the cascading app state is present at initialization; DisposeAsync
        /// removes the same handler.
        /// </summary>
        protected override void OnInitialized()
        {
            if (RennedexAppState != null)
                RennedexAppState.CultureChanged += OnCultureChanged;
        }

        /// <summary>
        /// InvokeAsync moves the re-render onto the renderer's context, since the culture event may
        /// be raised from elsewhere; the returned task is not awaited.
        /// </summary>
        private void OnCultureChanged() => InvokeAsync(StateHasChanged);

        /// <summary>
        /// When false, BuildRenderTree renders nothing and OnAfterRenderAsync detaches any bridge
        /// listeners.
        /// </summary>
        [Parameter] public bool Enabled { get; set; } = true;
        [Parameter] public string Value { get; set; } = string.Empty;
        [Parameter] public EventCallback<string> ValueChanged { get; set; }
        [Parameter] public string Placeholder { get; set; } = string.Empty;
        [Parameter] public string CssClass { get; set; } = string.Empty;
        [Parameter] public string Style { get; set; } = string.Empty;
        [Parameter] public int Rows { get; set; } = 3;
        /// <summary>
        /// Unlike Enabled, Disabled still renders the control but marks it disabled, turns off
        /// contenteditable and hides the font toolbar.
        /// </summary>
        [Parameter] public bool Disabled { get; set; }
        [Parameter] public TextAreaRenderMode RenderMode { get; set; } = TextAreaRenderMode.TextArea;
        [Parameter] public TextAreaAutoScale AutoScale { get; set; } = TextAreaAutoScale.None;
        /// <summary>
        /// Sent as an attribute in TextArea mode; in Div mode it is enforced by truncating in
        /// HandleDivInput. Either way it turns on the counter.
        /// </summary>
        [Parameter] public int? MaxLength { get; set; }
        [Parameter] public bool ShowFontScaleButtons { get; set; }
        /// <summary>
        /// Zero or less means the measured original font size is used as the shrink floor (see
        /// EffectiveMinFontSize).
        /// </summary>
        [Parameter] public int MinFontSize { get; set; } = 0;
        [Parameter] public int MaxFontSize { get; set; } = 120;
        [Parameter] public bool Transparent { get; set; }
        [Parameter] public EventCallback<string> OnTextChanged { get; set; }
        [Parameter] public EventCallback OnFocusIn { get; set; }
        [Parameter] public EventCallback OnFocusOut { get; set; }

        [Inject] private IJavascriptService JavaScriptService { get; set; } = default!;

        /// <summary>
        /// Counts UTF-16 chars; a null Value counts as 0.
        /// </summary>
        private int CurrentLength => Value?.Length ?? 0;
        /// <summary>
        /// True only when strictly over: with MaxLength 10, a 10-char Value is not over and an
        /// 11-char Value is.
        /// </summary>
        private bool IsOverLimit => MaxLength.HasValue && CurrentLength > MaxLength.Value;

        private ElementReference _elementRef;
        private string? _writtenDivId;

        // Autoscale toggle state
        private bool _fontScaleAutoActive;
        /// <summary>
        /// Set by the maximize button and cleared by reset; it picks the ceiling used when
        /// Backspace/Delete scales the font back up.
        /// </summary>
        private bool _maximizeFontWasUsed;
        /// <summary>
        /// Stays 0 until the first freeze measures the element; the px readout shows only when it
        /// is above 0.
        /// </summary>
        private int _currentFontSize;
        /// <summary>
        /// Holds the default of 16 until replaced by the computed font size on the first freeze;
        /// reset restores this value.
        /// </summary>
        private int _originalFontSize = 16;
        /// <summary>
        /// Makes the original size be captured only on the first freeze, so later freezes, after
        /// the font has been scaled, do not overwrite it.
        /// </summary>
        private bool _elementInitialized;

        /// <summary>
        /// Example: MinFontSize 0 with a measured 16px gives a floor of 16, so autoscale never
        /// shrinks below the start size; MinFontSize 10 gives 10.
        /// </summary>
        private int EffectiveMinFontSize => MinFontSize <= 0 ? _originalFontSize : MinFontSize;

        /// <summary>
        /// Example: before maximize, scale-up on delete stops at the original 16px; after maximize
        /// it may reach MaxFontSize, 120 by default.
        /// </summary>
        private int AutoscaleUpMaxFontSize => _maximizeFontWasUsed ? this.MaxFontSize : _originalFontSize;

        private string TransparentCssClass => Transparent ? "rennedex-textarea-transparent" : "";

        /// <summary>
        /// None and any other value map to an empty class, which CombinedCssClass drops.
        /// </summary>
        private string AutoScaleCssClass => AutoScale switch
        {
            TextAreaAutoScale.Vertical => "auto-scale-vertical",
            TextAreaAutoScale.Horizontal => "auto-scale-horizontal",
            TextAreaAutoScale.Both => "auto-scale-both",
            _ => ""
        };

        /// <summary>
        /// Empty parts are dropped, and null is returned when nothing remains so the attribute is
        /// left out. Vertical autoscale with Transparent and no CssClass gives "auto-scale-vertical
        /// rennedex-textarea-transparent".
        /// </summary>
        private string CombinedCssClass => string.Join(' ', new[] { AutoScaleCssClass, TransparentCssClass, CssClass }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim() is { Length: > 0 } css ? css : null!;
        /// <summary>
        /// Rows 3 gives "min-height: calc(1.5em * 3 + 1rem)"; Style is appended after it, so a
        /// later min-height in Style takes precedence in CSS.
        /// </summary>
        private string DivStyle => $"min-height: calc(1.5em * {Rows} + 1rem)" + (string.IsNullOrEmpty(Style) ? "" : "; " + Style);

        // ============================================================
        // Markup
        // ============================================================

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Nothing is emitted, so the element references keep their old ids until the element
            // is rendered again.
            if (!Enabled) return;

            // Each branch uses its own fixed sequence numbers so the diff treats the two modes as
            // different elements.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "rennedex-textarea-wrapper");

            if (RenderMode == TextAreaRenderMode.TextArea)
            {
                // Attributes given a null value are left out of the DOM, which is how unset Style,
                // MaxLength and Placeholder are omitted.
                builder.OpenElement(2, "rennedex-text-area");
                builder.AddAttribute(3, "css-class", CombinedCssClass);
                builder.AddAttribute(4, "input-style", string.IsNullOrEmpty(Style) ? null : Style);
                builder.AddAttribute(5, "rows", Rows);
                builder.AddAttribute(6, "max-length", MaxLength?.ToString(CultureInfo.InvariantCulture));
                builder.AddAttribute(7, "placeholder", string.IsNullOrEmpty(Placeholder) ? null : Placeholder);
                builder.AddAttribute(8, "value", Value);
                // disabled is a presence attribute: an empty string adds it, null omits it.
                builder.AddAttribute(9, "disabled", Disabled ? "" : null);
                // Captured into _element, which the bridge listen and setProps calls target.
                builder.AddElementReferenceCapture(10, reference => _element = reference);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(11, "div");
                // Unlike CombinedCssClass, empty parts are kept here, so the class value can hold
                // extra spaces.
                builder.AddAttribute(12, "class", "rennedex-textarea rennedex-textarea-div " + AutoScaleCssClass + " " + TransparentCssClass + " " + CssClass);
                builder.AddAttribute(13, "style", DivStyle);
                builder.AddAttribute(14, "contenteditable", !Disabled);
                builder.AddAttribute(15, "data-placeholder", Placeholder);
                builder.AddAttribute(16, "role", "textbox");
                builder.AddAttribute(17, "aria-multiline", "true");
                // ToString gives "True"/"False"; lowering yields the "true"/"false" values ARIA
                // expects.
                builder.AddAttribute(18, "aria-disabled", Disabled.ToString().ToLowerInvariant());
                builder.AddAttribute(19, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleDivInput));
                builder.AddAttribute(20, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleDivKeyDown));
                builder.AddAttribute(21, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, HandleFocusIn));
                builder.AddAttribute(22, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, HandleFocusOut));
                // Captured into _elementRef; its Id drives the _bl_ selectors in scripts and the
                // new-element check after render.
                builder.AddElementReferenceCapture(23, reference => _elementRef = reference);
                builder.CloseElement();
            }

            // The toolbar appears only when requested and the control is not disabled.
            if (ShowFontScaleButtons && !Disabled)
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "rennedex-textarea-font-toolbar");

                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "type", "button");
                builder.AddAttribute(28, "class", "rennedex-textarea-font-btn");
                builder.AddAttribute(29, "title", L("TextArea_MaximizeFontTooltip", "Scale font up to fill the container boundaries"));
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleMaximizeFont));
                // Stops the click from bubbling to ancestor handlers.
                builder.AddEventStopPropagationAttribute(31, "onclick", true);
                builder.AddContent(32, L("TextArea_MaximizeFont", "Maximize font"));
                builder.CloseElement();
                builder.AddMarkupContent(33, "\n            ");

                builder.OpenElement(34, "button");
                builder.AddAttribute(35, "type", "button");
                // The "active" class reflects the autoscale toggle state.
                builder.AddAttribute(36, "class", "rennedex-textarea-font-btn " + (_fontScaleAutoActive ? "active" : ""));
                builder.AddAttribute(37, "title", L("TextArea_AutoscaleTooltip", "Automatically scale font down when text exceeds boundaries"));
                builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleToggleAutoscale));
                builder.AddEventStopPropagationAttribute(39, "onclick", true);
                builder.AddContent(40, L("TextArea_Autoscale", "Autoscale"));
                builder.AddContent(41, " ");
                builder.AddContent(42, _fontScaleAutoActive ? L("TextArea_On", "ON") : L("TextArea_Off", "OFF"));
                builder.CloseElement();
                builder.AddMarkupContent(43, "\n            ");

                builder.OpenElement(44, "button");
                builder.AddAttribute(45, "type", "button");
                builder.AddAttribute(46, "class", "rennedex-textarea-font-btn");
                builder.AddAttribute(47, "title", L("TextArea_ResetFontTooltip", "Reset font size to original"));
                builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleResetFont));
                builder.AddEventStopPropagationAttribute(49, "onclick", true);
                builder.AddContent(50, L("TextArea_ResetFont", "Reset font"));
                builder.CloseElement();

                // The size readout waits until a freeze has measured a font size.
                if (_currentFontSize > 0)
                {
                    builder.OpenElement(51, "span");
                    builder.AddAttribute(52, "class", "rennedex-textarea-font-info");
                    builder.AddContent(53, _currentFontSize);
                    builder.AddContent(54, "px");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            // The counter shows current / max and adds "over-limit" when IsOverLimit holds.
            if (MaxLength.HasValue)
            {
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "rennedex-textarea-counter " + (IsOverLimit ? "over-limit" : ""));
                builder.AddContent(57, CurrentLength);
                builder.AddContent(58, " / ");
                builder.AddContent(59, MaxLength.Value);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The div has no rendered child content, so Value is written into the DOM once each
            // time the div is rendered anew (a new element gets a new reference id), for example
            // on first render or when Enabled turns true. Later Value changes are not written here.
            var divIsNew = RenderMode == TextAreaRenderMode.Div && _elementRef.Id != _writtenDivId;
            // Recording the id makes later renders of the same div skip the initial text write.
            if (divIsNew) _writtenDivId = _elementRef.Id;
            // An empty Value skips the write, leaving the placeholder visible.
            if (divIsNew && !string.IsNullOrEmpty(Value))
            {
                // Defensive first-paint: set nested textContent only (no outer innerText,
                // which would wipe line-break-only markup via auto-stripping).
                await JSRuntime.InvokeVoidAsync("eval", new object[]{$"(function(){{ var el = document.querySelector('[_bl_{_elementRef.Id}]'); if(el) el.textContent = {EscapeJsString(Value)}; }})()"});
            }

            // Everything below applies only to TextArea mode.
            if (RenderMode != TextAreaRenderMode.TextArea) return;

            // Lazy-wire the core input + focus + blur listeners. Separate from
            // the rich-text div's DOM-mutation observer — textareas already have
            // native input/focus/blur so rennedex-core's bridge just translates
            // them into our component's parameters.
            if (Enabled && !_listening && !_attaching)
            {
                // Guards against a second attach starting while this one is still awaiting across
                // a re-render.
                _attaching = true;
                try
                {
                    // The module is imported once and reused for all later calls and for listener
                    // disposal.
                    _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                        "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                    await _bridge.InvokeVoidAsync("ensureCore");

                    // One .NET reference serves all three listeners; DisposeAsync releases it.
                    _dotNetRef ??= DotNetObjectReference.Create(this);
                    // Each listen returns a handle that DisposeListenersAsync later passes to the
                    // bridge's dispose.
                    _inputHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                        "listen", _element, "rennedex:input", _dotNetRef, "HandleCoreInput");
                    _focusHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                        "listen", _element, "rennedex:focus", _dotNetRef, "HandleCoreFocus");
                    _blurHandle = await _bridge.InvokeAsync<IJSObjectReference>(
                        "listen", _element, "rennedex:blur", _dotNetRef, "HandleCoreBlur");

                    // Clearing _pushedInitial forces the current Value to be sent right after
                    // attaching.
                    _listening = true;
                    _pushedInitial = false;
                }
                catch { /* server renderer / no DOM — event forwarding disabled */ }
                finally
                {
                    // Clearing the flag in finally lets a later render retry after a failed
                    // attach.
                    _attaching = false;
                }
            }
            else if (!Enabled && _listening)
            {
                // Only the listeners are detached; the module and .NET reference are kept for
                // reattachment when Enabled turns true again.
                await DisposeListenersAsync();
            }

            // Pushes when nothing has been pushed yet or the parent changed Value: last pushed
            // "ab" and Value "abc" sends "abc"; equal values send nothing.
            if (Enabled && _listening && (!_pushedInitial || _lastPushedValue != Value))
            {
                try
                {
                    // Sent as a JSON object such as {"value":"abc"}.
                    var valueJson = JsonSerializer.Serialize(new { value = Value });
                    await _bridge!.InvokeVoidAsync("setProps", _element, valueJson);
                    _lastPushedValue = Value;
                    _pushedInitial = true;
                }
                catch (JSDisconnectedException) { }
                catch (JSException) { }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Called from the bridge on each input event with the event detail.
        /// </summary>
        [JSInvokable]
        public async Task HandleCoreInput(JsonElement detail)
        {
            // RennedexTextArea strictly uses textarea.value (no contenteditable
            // auto-strip concerns) so the raw detail.value is always faithful.
            var text = detail.TryGetProperty("value", out var val) && val.ValueKind == JsonValueKind.String
                ? val.GetString() ?? string.Empty
                : string.Empty;

            // Assigned locally so the component renders the typed text before the parent
            // round-trips it through ValueChanged.
            Value = text;
            _lastPushedValue = text; // comparison guard — skip no-op pushes
            _pushedInitial = true;
            // ValueChanged runs before OnTextChanged, so a two-way binding is updated before the
            // extra listener sees the text.
            await ValueChanged.InvokeAsync(Value);
            await OnTextChanged.InvokeAsync(Value);
            if (AutoScale != TextAreaAutoScale.None) await ApplyAutoScale();
        }

        [JSInvokable]
        public async Task HandleCoreFocus(JsonElement detail)
        {
            // Forwards the bridge focus event; the detail is not read.
            await OnFocusIn.InvokeAsync();
        }

        [JSInvokable]
        public async Task HandleCoreBlur(JsonElement detail)
        {
            // Forwards the bridge blur event; the detail is not read.
            await OnFocusOut.InvokeAsync();
        }

        /// <summary>
        /// The script pins font size, width and height as px inline styles (only where no px value
        /// is set), locks min/max height and max width, hides overflow and turns off resizing, so
        /// scaling changes the text size and not the box. It returns [fontSize, width, height], or
        /// [0,0,0] when no element matches.
        /// </summary>
        private async Task EnsureElementFixedForFontScaling()
        {
            var selector = FontScaleSelector;

            // Freeze element dimensions for autoscaling
            var initResult = await JSRuntime.InvokeAsync<int[]?>("eval", $@"(function(){{
                var el = {selector};
                if(!el) return [0,0,0];
                var cs = window.getComputedStyle(el);
                var fs = parseInt(cs.fontSize) || 16;
                var w = Math.round(parseFloat(cs.width)) || el.clientWidth;
                var h = Math.round(parseFloat(cs.height)) || el.clientHeight;
                if(!el.style.fontSize || el.style.fontSize.indexOf('px') === -1)
                    el.style.fontSize = fs + 'px';
                if(!el.style.width || el.style.width.indexOf('px') === -1)
                    el.style.width = w + 'px';
                if(!el.style.height || el.style.height.indexOf('px') === -1)
                    el.style.height = h + 'px';
                el.style.minHeight = h + 'px';
                el.style.maxHeight = h + 'px';
                el.style.maxWidth = w + 'px';
                el.style.overflow = 'hidden';
                el.style.resize = 'none';
                return [fs, w, h];
            }})()");

            // Only the first call records sizes; a 0 result, including the no-element case, falls
            // back to 16.
            if (initResult is { Length: >= 1 } && !_elementInitialized)
            {
                _originalFontSize = initResult[0] > 0 ? initResult[0] : 16;
                _currentFontSize = _originalFontSize;
            }

            // Set even when the script returned null, so no later call records sizes.
            _elementInitialized = true;
        }

        /// <summary>
        /// The element the font tools scale: the div in div mode, else the custom element, whose
        /// inner textarea the script scales.
        /// </summary>
        private ElementReference ScaleTarget => RenderMode == TextAreaRenderMode.Div ? _elementRef : _element;

        /// <summary>
        /// Builds a JS expression, not an element; in TextArea mode it prefers the inner textarea
        /// and falls back to the custom element itself.
        /// </summary>
        private string FontScaleSelector => RenderMode == TextAreaRenderMode.Div
            ? $"document.querySelector('[_bl_{_elementRef.Id}]')"
            : $"(document.querySelector('[_bl_{_element.Id}] textarea') || document.querySelector('[_bl_{_element.Id}]'))";

        // ============================================================
        // Event Handlers
        // ============================================================

        private async Task HandleDivInput(EventArgs e)
        {
            // innerText keeps the line breaks the user sees; a missing element yields an empty
            // string.
            var text = await JSRuntime.InvokeAsync<string>("eval", $"document.querySelector('[_bl_{_elementRef.Id}]')?.innerText ?? ''");

            // Enforce MaxLength (count-only, no browser attribute)
            if (MaxLength.HasValue && text.Length > MaxLength.Value)
            {
                // Example: MaxLength 5 with "abcdefg" keeps "abcde", writes it back and moves the
                // caret to the end with a collapsed range.
                text = text[..MaxLength.Value];
                await JSRuntime.InvokeVoidAsync("eval", $"(function(){{ var el = document.querySelector('[_bl_{_elementRef.Id}]'); if(el){{ el.innerText = {EscapeJsString(text)}; var r = document.createRange(); r.selectNodeContents(el); r.collapse(false); var s = window.getSelection(); s.removeAllRanges(); s.addRange(r); }} }})()");
            }

            // Value is set after truncation, so the parent never receives text over the limit.
            Value = text;
            await ValueChanged.InvokeAsync(Value);
            await OnTextChanged.InvokeAsync(Value);

            if (AutoScale != TextAreaAutoScale.None) await ApplyAutoScale();
        }

        /// <summary>
        /// Runs only when the autoscale toggle is on; the order is freeze, then scale, then strip
        /// child sizes.
        /// </summary>
        private async Task HandleDivKeyDown(KeyboardEventArgs e)
        {
            // Whenever autoscale is active, ensure element is frozen and child suppression is active BEFORE any scaling
            if (_fontScaleAutoActive && JavaScriptService != null)
            {
                await EnsureElementFixedForFontScaling();
                await AutoscaleOnKeyDown(e.Key);
                await StripChildFontSizes();
            }
        }

        private async Task AutoscaleOnKeyDown(string? key)
        {
            if (JavaScriptService == null) return;

            // Deleting can free space, so the font grows; any other key may add text, so the font
            // shrinks.
            if (key is "Backspace" or "Delete")
            {
                // Deleting — try to scale back up to the appropriate max
                var newSize = await JavaScriptService.TextAutoScaleUp(ScaleTarget, null, AutoscaleUpMaxFontSize, true);
                if (newSize > 0)
                {
                    // The result is clamped to the current ceiling and the clamped size is written
                    // inline on the div.
                    if (newSize > AutoscaleUpMaxFontSize)
                    {
                        newSize = AutoscaleUpMaxFontSize;
                        await JSRuntime.InvokeVoidAsync("eval", $"(function(){{ var el = document.querySelector('[_bl_{_elementRef.Id}]'); if(el) el.style.fontSize = '{newSize}px'; }})()");
                    }
                    _currentFontSize = newSize;
                }
            }
            else
            {
                // The key is passed so the service can account for the pending keystroke; a 0
                // result leaves the recorded size unchanged.
                var newSize = await JavaScriptService.TextAutoScaleDown(ScaleTarget, key, EffectiveMinFontSize, false);
                if (newSize > 0) _currentFontSize = newSize;
            }
        }

        private async Task HandleFocusIn()
        {
            await OnFocusIn.InvokeAsync();
        }

        private async Task HandleFocusOut()
        {
            await OnFocusOut.InvokeAsync();
        }

        /// <summary>
        /// The flag is set before scaling so later scale-ups on delete may also reach MaxFontSize.
        /// </summary>
        private async Task HandleMaximizeFont()
        {
            if (JavaScriptService == null) return;
            _maximizeFontWasUsed = true;
            await EnsureElementFixedForFontScaling();
            await StripChildFontSizes();
            var currentSize = await JavaScriptService.TextAutoScaleUp(ScaleTarget, null, MaxFontSize, true);
            if (currentSize > 0)
            {
                _currentFontSize = currentSize;
                await StripChildFontSizes(); // Suppress innerHTML outlier font-sizes after growth
            }
        }

        private async Task HandleToggleAutoscale()
        {
            // Turning the toggle off only flips the flag and leaves the current font size in
            // place.
            _fontScaleAutoActive = !_fontScaleAutoActive;
            if (_fontScaleAutoActive && JavaScriptService != null)
            {
                // Immediately shrink to fit current content
                await EnsureElementFixedForFontScaling();
                await StripChildFontSizes(); // Strip any outlier font-sizes from innerHTML nesting
                // Shrinks at once to fit the text already present, stopping at
                // EffectiveMinFontSize.
                var shrunk = await JavaScriptService.TextAutoScaleDown(ScaleTarget, null, EffectiveMinFontSize, false);
                if (shrunk > 0)
                {
                    _currentFontSize = shrunk;
                    await StripChildFontSizes(); // Clean up again after shrink
                }
            }
        }

        /// <summary>
        /// Clears both flags, so the delete ceiling returns to the original size and keystrokes
        /// stop scaling.
        /// </summary>
        private async Task HandleResetFont()
        {
            _fontScaleAutoActive = false;
            _maximizeFontWasUsed = false;
            _currentFontSize = _originalFontSize;

            // Writes the original size inline through the same selector the scaling uses.
            await JSRuntime.InvokeVoidAsync("eval", $"(function(){{ var el = {FontScaleSelector}; if(el) el.style.fontSize = '{_originalFontSize}px'; }})()");

            // Suppress child outlier font-sizes so container resumes inheriting
            await StripChildFontSizes();
        }

        // ============================================================
        // Auto Scale
        // ============================================================

        private async Task ApplyAutoScale()
        {
            // Setting the size to auto first lets scrollHeight/scrollWidth measure the content,
            // which then becomes the new size; width never drops below the visible clientWidth.
            // None yields an empty script, which is skipped.
            var selector = FontScaleSelector;
            var script = AutoScale switch
            {
                TextAreaAutoScale.Vertical =>
                    $"(function(){{ var el = {selector}; if(el){{ el.style.height = 'auto'; el.style.height = el.scrollHeight + 'px'; }} }})()",
                TextAreaAutoScale.Horizontal =>
                    $"(function(){{ var el = {selector}; if(el){{ el.style.width = 'auto'; el.style.width = Math.max(el.scrollWidth, el.clientWidth) + 'px'; }} }})()",
                TextAreaAutoScale.Both =>
                    $"(function(){{ var el = {selector}; if(el){{ el.style.height = 'auto'; el.style.height = el.scrollHeight + 'px'; el.style.width = 'auto'; el.style.width = Math.max(el.scrollWidth, el.clientWidth) + 'px'; }} }})()",
                _ => ""
            };

            if (!string.IsNullOrEmpty(script))
                await JSRuntime.InvokeVoidAsync("eval", script);
        }

        private async Task StripChildFontSizes()
        {
            // Only the contenteditable div can hold child elements with their own font sizes.
            if (RenderMode != TextAreaRenderMode.Div) return;
            // Removes inline font-size from every descendant so they inherit the container's
            // scaled size.
            await JSRuntime.InvokeVoidAsync("eval", $@"(function(){{
                var el = document.querySelector('[_bl_{_elementRef.Id}]');
                if(!el) return;
                var children = el.querySelectorAll('*');
                for(var i = 0; i < children.length; i++){{
                    children[i].style.removeProperty('font-size');
                }}
            }})()");
        }

        /// <summary>
        /// Backslashes are escaped first so the backslashes added for quotes and control characters
        /// are not doubled; "it's" becomes 'it\'s'.
        /// </summary>
        private static string EscapeJsString(string value) =>
            "'" + value.Replace("\\", "\\\\").Replace("'", "\\'")
                .Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t") + "'";

        // ============================================================
        // Core bridge infrastructure
        // ============================================================

        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

        /// <summary>
        /// The custom element in TextArea mode, used by the bridge; _elementRef is the div in Div
        /// mode.
        /// </summary>
        private ElementReference _element;
        private IJSObjectReference? _bridge;
        private IJSObjectReference? _inputHandle;
        private IJSObjectReference? _focusHandle;
        private IJSObjectReference? _blurHandle;
        private DotNetObjectReference<RennedexTextArea>? _dotNetRef;
        /// <summary>
        /// True while the three bridge listeners are attached.
        /// </summary>
        private bool _listening;
        private bool _attaching;
        /// <summary>
        /// Together with _lastPushedValue, decides whether OnAfterRenderAsync sends Value to the
        /// element.
        /// </summary>
        private bool _pushedInitial;
        private string _lastPushedValue = string.Empty;

        /// <summary>
        /// Each handle is released through the bridge and then disposed itself; errors are
        /// swallowed per handle so the rest are still processed, and the fields are cleared in
        /// every case.
        /// </summary>
        private async Task DisposeListenersAsync()
        {
            foreach (var handle in new[] { _inputHandle, _focusHandle, _blurHandle })
            {
                if (handle is null) continue;
                try
                {
                    if (_bridge is not null)
                        await _bridge.InvokeVoidAsync("dispose", handle);
                    await handle.DisposeAsync();
                }
                catch (JSDisconnectedException) { }
                catch (JSException) { }
                catch (InvalidOperationException) { }
            }
            _inputHandle = null;
            _focusHandle = null;
            _blurHandle = null;
            _listening = false;
        }

        /// <summary>
        /// The culture handler is removed first, then the listeners and the module; the .NET
        /// reference is released last, after the listeners that hold it.
        /// </summary>
        async ValueTask IAsyncDisposable.DisposeAsync()
        {
            if (RennedexAppState != null)
                RennedexAppState.CultureChanged -= OnCultureChanged;

            await DisposeListenersAsync();
            try
            {
                if (_bridge is not null)
                    await _bridge.DisposeAsync();
            }
            catch (JSDisconnectedException) { }
            catch (JSException) { }
            catch (InvalidOperationException) { }
            _bridge = null;

            _dotNetRef?.Dispose();
            _dotNetRef = null;
        }
    }
}
