/*
 * A Blazor error boundary that shows errors from two sources in one place: render failures caught
 * by the base ErrorBoundary, and errors reported through a shared error state. Caught exceptions
 * are passed to the error state. The state then asks this boundary, through its OnErrorOccurred
 * hook, whether the caller's OnError callback handled the error. That answer is kept in a flag
 * that decides whether the error template is drawn. Changes to the error state, navigation and
 * culture all trigger re-renders, and navigation or the template's buttons clear both the state
 * and the base boundary. Dispose removes every subscription made in OnInitialized.
 */
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Controls
{
    /// <summary>
    /// Enhanced error boundary with Rennedex branding.
    /// Place inside <see cref="RennedexRouter"/> or around specific components.
    /// </summary>
    public class RennedexErrorBoundary : ErrorBoundary, IDisposable
    {
        // ── Display Mode ─────────────────────────────────────────────

        [Parameter] public RennedexErrorDisplayMode DisplayMode { get; set; } = RennedexErrorDisplayMode.Production;

        // ── Services ─────────────────────────────────────────────────

        [CascadingParameter]
        public RennedexRootComponentBase? RennedexAppState { get; set; }

        [Inject] private NavigationManager NavigationManager { get; set; } = default!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

        // ── Tracking ─────────────────────────────────────────────────

        /// <summary>Tracks if the current error has been handled by the user callback.</summary>
        private bool _handled;

        /// <summary>
        /// Picks one of three outputs: the error template, the child content, or a minimal
        /// fallback. The fallback appears when the base boundary holds an exception but the error
        /// state has no visible error.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // A handled error falls through to the other branches. With no base exception, the
            // child content renders as normal even though the state still holds the error.
            if (ErrorState?.CurrentError != null && !_handled)
            {
                __builder.OpenComponent<RennedexErrorTemplates>(0);
                __builder.AddComponentParameter(1, "ErrorContext", ErrorState.CurrentError);
                __builder.AddComponentParameter(2, "DisplayMode", DisplayMode);
                // Both callbacks clear the error state and reset the base boundary. Go back also
                // steps browser history back.
                __builder.AddComponentParameter(3, "OnRecover", EventCallback.Factory.Create(this, HandleRecover));
                __builder.AddComponentParameter(4, "OnGoBack", EventCallback.Factory.Create(this, HandleGoBack));
                __builder.CloseComponent();
            }
            else if (CurrentException == null)
            {
                __builder.AddContent(5, ChildContent);
            }
            else
            {
                // Reached when a render exception was caught but no template applies. For example,
                // ErrorState was not supplied, so OnErrorAsync had nowhere to forward the
                // exception.
                __builder.OpenElement(6, "div");
                __builder.AddAttribute(7, "style", "padding:2rem;text-align:center;color:#6c757d;");
                __builder.OpenElement(8, "p");
                __builder.AddContent(9, L("Error_SomethingWentWrong", "Something went wrong."));
                __builder.AddContent(10, " ");
                __builder.OpenElement(11, "button");
                __builder.AddAttribute(12, "style", "cursor:pointer;text-decoration:underline;border:none;background:none;color:#667eea;");
                // The click runs HandleRecover, which resets the base boundary so ChildContent is
                // rendered again.
                __builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, HandleRecover));
                __builder.AddContent(14, L("Error_TryAgain", "Try again"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }

        [CascadingParameter]
        public RennedexCultureState? CultureState { get; set; }

        // ── Parameters ───────────────────────────────────────────────

        /// <summary>
        /// The error state manager whose current error is rendered by this boundary.
        /// </summary>
        [Parameter] public RennedexErrorState? ErrorState { get; set; }

        /// <summary>
        /// Custom error handling callback. Set Handled to true to indicate you handled it.
        /// </summary>
        [Parameter] public EventCallback<RennedexErrorEventArgs> OnError { get; set; }

        // ── Localization ─────────────────────────────────────────────

        private string L(string key, string fallback) => CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

        // ── Lifecycle ────────────────────────────────────────────────

        protected override void OnInitialized()
        {
            // Subscribe to culture changes for localization
            if (RennedexAppState is not null)
                RennedexAppState.CultureChanged += OnCultureChanged;

            // Subscribe to error state
            if (ErrorState is not null)
            {
                // The state-changed event is added with +=, but OnErrorOccurred is a single
                // assignment. It replaces any handler another boundary set on the same state, and
                // Dispose sets it back to null.
                ErrorState.OnErrorStateChanged += HandleErrorStateChanged;
                ErrorState.OnErrorOccurred = HandleErrorOccurred;
            }

            // Subscribe to navigation for auto-recovery
            NavigationManager.LocationChanged += HandleLocationChanged;
        }

        /// <summary>Triggers a re-render when the app culture changes.</summary>
        private void OnCultureChanged()
        {
            // InvokeAsync is used because the event may be raised off the renderer's
            // synchronization context.
            InvokeAsync(StateHasChanged);
        }

        // ── Error Handling ───────────────────────────────────────────

        protected override Task OnErrorAsync(Exception exception)
        {
            // Delegate to ErrorState for framework errors (component render failures, etc.)
            ErrorState?.ShowException(exception);
            // If ErrorState is null, only the base boundary's CurrentException is set, and the
            // fallback branch renders.
            return Task.CompletedTask;
        }

        /// <summary>
        /// The result goes back to the error state and is stored in _handled so BuildRenderTree can
        /// skip the template. With no OnError delegate the answer is always false, so the template
        /// shows.
        /// </summary>
        private async Task<bool> HandleErrorOccurred(RennedexErrorContext context)
        {
            if (OnError.HasDelegate)
            {
                var args = new RennedexErrorEventArgs(context);
                await OnError.InvokeAsync(args);
                _handled = args.Handled;
                return args.Handled;
            }

            _handled = false;
            return false; // Let error template render
        }

        private void HandleErrorStateChanged()
        {
            // When error is cleared (recover), reset boundary
            if (ErrorState?.CurrentError is null)
            {
                // The flag is cleared and the base boundary reset only when the error is gone. A
                // newly set error keeps the current flag, which HandleErrorOccurred sets.
                _handled = false;
                Recover();
            }

            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Does nothing unless an error is present. Otherwise every navigation clears both the
        /// error state and the base boundary, so the new page starts without the old error.
        /// </summary>
        private void HandleLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs args)
        {
            // Auto-recover from errors on navigation
            if (CurrentException is not null || ErrorState?.CurrentError is not null)
            {
                _handled = false;
                ErrorState?.Recover();
                Recover();
                InvokeAsync(StateHasChanged);
            }
        }

        // ── Actions ──────────────────────────────────────────────────

        private void HandleRecover()
        {
            _handled = false;
            ErrorState?.Recover();
            Recover();
        }

        /// <summary>
        /// The error is cleared before going back, so the previous page is not hidden behind the
        /// template. Any failure from the JS call is swallowed.
        /// </summary>
        private async Task HandleGoBack()
        {
            HandleRecover();
            try
            {
                await JSRuntime.InvokeVoidAsync("history.back");
            }
            catch
            {
                // JS not available
            }
        }

        /// <summary>
        /// Unsubscribing stops the error state, culture source and NavigationManager from calling
        /// into this boundary after it is disposed.
        /// </summary>
        public void Dispose()
        {
            if (RennedexAppState is not null)
                RennedexAppState.CultureChanged -= OnCultureChanged;

            NavigationManager.LocationChanged -= HandleLocationChanged;
            if (ErrorState is not null)
            {
                ErrorState.OnErrorStateChanged -= HandleErrorStateChanged;
                ErrorState.OnErrorOccurred = null;
            }
        }
    }
}
