/*
 * Renders a text field as a custom `rennedex-text-input` element, with an optional show/hide
 * toggle, a password-confirmation field and a validation message below. After each render it
 * imports a JS module once and registers three custom-event listeners on the element that call
 * back into the `[JSInvokable]` handlers. It also pushes `Value` to the element through `setProps`
 * whenever a new attach happened or the parent changed the value. The input and blur callbacks
 * update `Value`, notify the parent, run `ValidateInput` and re-render by hand. Listeners are torn
 * down when `Enabled` turns false; disposal also releases the module and the .NET object
 * reference. A culture-change subscription re-renders the component so localized messages follow
 * the current culture.
 */
using Rennedex.PowerTools.Components;
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Rennedex.PowerTools.Components.Controls
{
    public class RennedexTextInput : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Captured during rendering, so it is only usable after a render; listener attach
        /// therefore happens in `OnAfterRenderAsync`.
        /// </summary>
        private ElementReference _element;

        /// <summary>
        /// The imported module, reused across re-attaches; the three handles below are what
        /// `listen` returned and are passed back to the module's `dispose`.
        /// </summary>
        private IJSObjectReference? _bridge;
        private IJSObjectReference? _inputHandle;
        private IJSObjectReference? _focusHandle;
        private IJSObjectReference? _blurHandle;
        /// <summary>
        /// Created lazily and reused by every re-attach, so all JS callbacks target this instance;
        /// it is released only in `DisposeAsync`.
        /// </summary>
        private DotNetObjectReference<RennedexTextInput>? _dotNetRef;
        private bool _listening;
        /// <summary>
        /// Guards against a second `OnAfterRenderAsync` starting an attach while the first is still
        /// awaiting JS calls.
        /// </summary>
        private bool _attaching;
        /// <summary>
        /// Reset on each new attach so the current `Value` is pushed even if it equals
        /// `_lastPushedValue`.
        /// </summary>
        private bool _pushedInitial;

        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

        [CascadingParameter] public RennedexRootComponentBase? RennedexAppState { get; set; }
        [CascadingParameter] public RennedexCultureState? CultureState { get; set; }

        /// <summary>
        /// False renders nothing and removes the listeners, unlike `Disabled`, which still renders
        /// the field with a disabled attribute.
        /// </summary>
        [Parameter] public bool Enabled { get; set; } = true;
        [Parameter] public EventCallback<string> ValueChanged { get; set; }
        [Parameter] public string Value { get; set; } = string.Empty;
        [Parameter] public string Placeholder { get; set; } = string.Empty;
        [Parameter] public string CssClass { get; set; } = string.Empty;
        [Parameter] public string Style { get; set; } = string.Empty;
        [Parameter] public bool Disabled { get; set; }
        [Parameter] public TextValidation Validation { get; set; }
        [Parameter] public string ConfirmPlaceholder { get; set; } = "Confirm password...";
        [Parameter] public EventCallback<string> OnCharacterEntered { get; set; }
        [Parameter] public EventCallback OnFocusIn { get; set; }
        [Parameter] public EventCallback OnFocusOut { get; set; }
        [Parameter] public EventCallback<bool> OnInputValidated { get; set; }
        [Parameter] public bool IsPassword { get; set; }
        /// <summary>
        /// Length limits are checked only for a non-empty `Value`; `MaxLength` is also sent to the
        /// element as `max-length`.
        /// </summary>
        [Parameter] public int? MinLength { get; set; }
        [Parameter] public int? MaxLength { get; set; }

        private bool IsValid { get; set; } = true;
        private string ValidationMessage { get; set; } = string.Empty;
        private bool ShowPassword { get; set; }
        private bool ShowConfirmPassword { get; set; }
        private string ConfirmPassword { get; set; } = string.Empty;
        /// <summary>
        /// Last value exchanged with the element, whether sent by `setProps` or received in
        /// `HandleCoreInput`; comparing it with `Value` avoids redundant pushes.
        /// </summary>
        private string _lastPushedValue = string.Empty;

        private bool HasPasswordToggle => IsPassword || Validation == TextValidation.PasswordValidation;
        private string InputType => (IsPassword || Validation == TextValidation.PasswordValidation) && !ShowPassword ? "password" : "text";
        private string ConfirmInputType => ShowConfirmPassword ? "text" : "password";

        private static readonly Regex EmailRegex = new(
            @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Shown on a toggle while its field's text is visible; `EyeIcon` is shown while it is
        /// masked.
        /// </summary>
        private const string EyeOffIcon = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M17.94 17.94A10.07 10.07 0 0 1 12 20c-7 0-11-8-11-8a18.45 18.45 0 0 1 5.06-5.94M9.9 4.24A9.12 9.12 0 0 1 12 4c7 0 11 8 11 8a18.5 18.5 0 0 1-2.16 3.19m-6.72-1.07a3 3 0 1 1-4.24-4.24\"></path>\n                        <line x1=\"1\" y1=\"1\" x2=\"23\" y2=\"23\"></line></svg>";
        private const string EyeIcon = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M1 12s4-8 11-8 11 8 11 8-4 8-11 8-11-8-11-8z\"></path>\n                        <circle cx=\"12\" cy=\"12\" r=\"3\"></circle></svg>";

        /// <summary>
        /// Sequence numbers are fixed literals so the renderer can diff reliably; the two icon
        /// branches use distinct numbers (20/21, 40/41).
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!Enabled)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "rennedex-text-input-wrapper");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "rennedex-text-input-container");

            builder.OpenElement(4, "rennedex-text-input");
            builder.AddAttribute(5, "type", InputType);
            // Blazor omits an attribute whose value is null, while an empty string emits it with
            // no value, so this acts as a presence flag.
            builder.AddAttribute(6, "with-icon", HasPasswordToggle ? "" : null);
            builder.AddAttribute(7, "valid", IsValid ? "true" : "false");
            builder.AddAttribute(8, "css-class", string.IsNullOrEmpty(CssClass) ? null : CssClass);
            builder.AddAttribute(9, "input-style", string.IsNullOrEmpty(Style) ? null : Style);
            // Sets the value on each render; the current value is additionally pushed through
            // `setProps` once listeners are attached.
            builder.AddAttribute(10, "value", Value);
            builder.AddAttribute(11, "placeholder", string.IsNullOrEmpty(Placeholder) ? null : Placeholder);
            builder.AddAttribute(12, "disabled", Disabled ? "" : null);
            builder.AddAttribute(13, "max-length", MaxLength?.ToString(CultureInfo.InvariantCulture));
            builder.AddElementReferenceCapture(14, reference => _element = reference);
            builder.CloseElement();

            if (HasPasswordToggle)
            {
                builder.OpenElement(15, "button");
                builder.AddAttribute(16, "type", "button");
                builder.AddAttribute(17, "class", "rennedex-password-toggle");
                builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePasswordVisibility));
                // Keeps the toggle button out of keyboard tab order.
                builder.AddAttribute(19, "tabindex", "-1");
                if (ShowPassword)
                {
                    builder.AddMarkupContent(20, EyeOffIcon);
                }
                else
                {
                    builder.AddMarkupContent(21, EyeIcon);
                }
                builder.CloseElement();
            }

            builder.CloseElement();

            // The confirm field is a plain `input` wired with Blazor event handlers rather than
            // the JS bridge, and its styling follows the same `IsValid` as the main field.
            if (Validation == TextValidation.PasswordValidation)
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "rennedex-text-input-container mt-2");

                builder.OpenElement(24, "input");
                builder.AddAttribute(25, "type", ConfirmInputType);
                builder.AddAttribute(26, "class", "rennedex-text-input with-icon " + (IsValid ? "valid" : "invalid") + " " + CssClass);
                builder.AddAttribute(27, "style", Style);
                builder.AddAttribute(28, "value", ConfirmPassword);
                builder.AddAttribute(29, "placeholder", ConfirmPlaceholder);
                // A false bool makes Blazor omit the attribute, so the field is disabled only when
                // `Disabled` is true.
                builder.AddAttribute(30, "disabled", Disabled);
                builder.AddAttribute(31, "maxlength", MaxLength);
                builder.AddAttribute(32, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleConfirmInput));
                builder.AddAttribute(33, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, HandleConfirmBlur));
                builder.CloseElement();

                builder.AddMarkupContent(34, "\n\n            ");

                builder.OpenElement(35, "button");
                builder.AddAttribute(36, "type", "button");
                builder.AddAttribute(37, "class", "rennedex-password-toggle");
                builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleConfirmPasswordVisibility));
                builder.AddAttribute(39, "tabindex", "-1");
                if (ShowConfirmPassword)
                {
                    builder.AddMarkupContent(40, EyeOffIcon);
                }
                else
                {
                    builder.AddMarkupContent(41, EyeIcon);
                }
                builder.CloseElement();

                builder.CloseElement();
            }

            // The message appears only when validation failed and produced text.
            if (!IsValid && !string.IsNullOrEmpty(ValidationMessage))
            {
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "rennedex-text-input-validation-message");
                builder.AddContent(44, ValidationMessage);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Tries `CultureState`, then the app state, then the fallback; a null result from either
        /// `T` falls through to the next.
        /// </summary>
        private string L(string key, string fallback)
        {
            return CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;
        }

        /// <summary>
        /// Paired with the unsubscription in `DisposeAsync`.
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
            // The event may be raised outside the renderer's context, so the render is marshalled
            // through `InvokeAsync`.
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Runs after every render, not only the first, so the flag checks let the component
        /// re-attach after being disabled and re-enabled.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (Enabled && !_listening && !_attaching)
            {
                _attaching = true;
                try
                {
                    // `??=` imports the module only once; later attaches reuse it.
                    _bridge ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                        "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
                    await _bridge.InvokeVoidAsync("ensureCore");

                    _dotNetRef ??= DotNetObjectReference.Create(this);

                    // Each `listen` call subscribes `_element` to one custom event and names the
                    // .NET method to call; the returned handle is used later to unsubscribe.
                    _inputHandle = await _bridge.InvokeAsync<IJSObjectReference>("listen", _element, "rennedex:input", _dotNetRef, "HandleCoreInput");
                    _focusHandle = await _bridge.InvokeAsync<IJSObjectReference>("listen", _element, "rennedex:focus", _dotNetRef, "HandleCoreFocus");
                    _blurHandle = await _bridge.InvokeAsync<IJSObjectReference>("listen", _element, "rennedex:blur", _dotNetRef, "HandleCoreBlur");

                    // Set only after all three registrations succeed; on an exception the catch
                    // swallows it, `_listening` stays false, and the next render attempts the
                    // attach again.
                    _listening = true;
                    _pushedInitial = false;
                }
                catch
                {
                }
                finally
                {
                    // Cleared even on failure so a later render can retry.
                    _attaching = false;
                }
            }
            else if (!Enabled && _listening)
            {
                // Only the listener handles are released here; the module and `_dotNetRef` stay
                // for a later re-enable.
                await DisposeListenersAsync();
            }

            // Example: if the parent sets `Value` to "abc" while `_lastPushedValue` is "ab", the
            // new value is pushed; an echo of typed input is not pushed, because `HandleCoreInput`
            // already synced the field.
            if (Enabled && _listening && (!_pushedInitial || _lastPushedValue != Value))
            {
                try
                {
                    // The element receives its props as a JSON string such as {"value":"abc"}.
                    string props = JsonSerializer.Serialize(new { value = Value });
                    await _bridge!.InvokeVoidAsync("setProps", _element, props);
                    // Recorded only on success; if the call throws, the condition still holds and
                    // the push is retried after the next render.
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

        [JSInvokable]
        public async Task HandleCoreInput(JsonElement detail)
        {
            // Expects an object with a string `value`; a missing or non-string property yields an
            // empty string.
            string value = detail.TryGetProperty("value", out JsonElement property) && property.ValueKind == JsonValueKind.String
                ? property.GetString() ?? string.Empty
                : string.Empty;

            Value = value;
            // Syncing these prevents the next render from sending the just-typed value back to the
            // element.
            _lastPushedValue = value;
            _pushedInitial = true;

            // The parent gets the new value first, then the per-character callback, and validation
            // runs last.
            await ValueChanged.InvokeAsync(Value);
            await OnCharacterEntered.InvokeAsync(Value);
            await ValidateInput();
            // The parent's re-render ran before validation, so the message needs a render of its own.
            StateHasChanged();
        }

        [JSInvokable]
        public async Task HandleCoreFocus(JsonElement detail)
        {
            await OnFocusIn.InvokeAsync();
        }

        /// <summary>
        /// Validation runs, and may raise `OnInputValidated`, before the parent hears of the focus
        /// loss; `StateHasChanged` is explicit because this call comes from JS, not a Blazor event.
        /// </summary>
        [JSInvokable]
        public async Task HandleCoreBlur(JsonElement detail)
        {
            await ValidateInput();
            StateHasChanged();
            await OnFocusOut.InvokeAsync();
        }

        /// <summary>
        /// As a Blazor event handler, a render follows automatically, so no explicit
        /// `StateHasChanged` is needed here.
        /// </summary>
        private async Task HandleConfirmInput(ChangeEventArgs e)
        {
            ConfirmPassword = e.Value?.ToString() ?? string.Empty;
            await ValidateInput();
        }

        private async Task HandleConfirmBlur()
        {
            await ValidateInput();
        }

        /// <summary>
        /// The flag changes the main field's type and icon on the render that follows the click.
        /// </summary>
        private void TogglePasswordVisibility()
        {
            ShowPassword = !ShowPassword;
        }

        private void ToggleConfirmPasswordVisibility()
        {
            ShowConfirmPassword = !ShowConfirmPassword;
        }

        /// <summary>
        /// Length limits run first and return early without raising `OnInputValidated`. Example:
        /// with `MinLength` 8 and `Value` "abc", the result is invalid with "Minimum 8 characters
        /// required.", and no callback is raised.
        /// </summary>
        private async Task ValidateInput()
        {
            if (!string.IsNullOrEmpty(Value))
            {
                if (MinLength.HasValue && Value.Length < MinLength.Value)
                {
                    IsValid = false;
                    ValidationMessage = string.Format(L("TextInput_MinLength", "Minimum {0} characters required."), MinLength.Value);
                    return;
                }

                if (MaxLength.HasValue && Value.Length > MaxLength.Value)
                {
                    IsValid = false;
                    ValidationMessage = string.Format(L("TextInput_MaxLength", "Maximum {0} characters allowed."), MaxLength.Value);
                    return;
                }
            }

            // An empty or whitespace-only value, or `Validation` left at the enum's default,
            // counts as valid; for example "   " with `MinLength` 2 passes the length check and
            // then lands here.
            if (Validation == default || string.IsNullOrWhiteSpace(Value))
            {
                IsValid = true;
                ValidationMessage = string.Empty;
                return;
            }

            switch (Validation)
            {
                case TextValidation.EmailValidation:
                    IsValid = EmailRegex.IsMatch(Value);
                    ValidationMessage = IsValid ? string.Empty : L("TextInput_InvalidEmail", "Please enter a valid email address.");
                    await OnInputValidated.InvokeAsync(IsValid);
                    break;

                case TextValidation.PasswordValidation:
                    // Valid only when both fields match exactly; typing "abc" before filling the
                    // confirm field gives a mismatch until it also reads "abc".
                    IsValid = !string.IsNullOrEmpty(Value) && Value == ConfirmPassword;
                    ValidationMessage = IsValid ? string.Empty : L("TextInput_PasswordMismatch", "Passwords do not match.");
                    await OnInputValidated.InvokeAsync(IsValid);
                    break;

                // Any other validation mode accepts the input.
                default:
                    IsValid = true;
                    ValidationMessage = string.Empty;
                    break;
            }
        }

        private async Task DisposeListenersAsync()
        {
            // Each handle is unregistered through the module and then released; errors are caught
            // per handle so one failure does not stop the rest, for example after the circuit
            // disconnects.
            foreach (IJSObjectReference? handle in new[] { _inputHandle, _focusHandle, _blurHandle })
            {
                if (handle == null)
                {
                    continue;
                }

                try
                {
                    if (_bridge != null)
                    {
                        await _bridge.InvokeVoidAsync("dispose", handle);
                    }
                    await handle.DisposeAsync();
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

            // Cleared regardless of errors so the next enabled render attaches fresh listeners.
            _inputHandle = null;
            _focusHandle = null;
            _blurHandle = null;
            _listening = false;
        }

        /// <summary>
        /// Order matters: listeners are removed before the module is disposed, because
        /// `DisposeListenersAsync` calls the module's `dispose`.
        /// </summary>
        async ValueTask IAsyncDisposable.DisposeAsync()
        {
            if (RennedexAppState != null)
            {
                RennedexAppState.CultureChanged -= OnCultureChanged;
            }

            await DisposeListenersAsync();

            try
            {
                if (_bridge != null)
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
            // Released only after the JS listeners have been unregistered.
            _dotNetRef?.Dispose();
            _dotNetRef = null;
        }
    }
}
