using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Rennedex.PowerTools.Components.Controls;

/// <summary>
/// The error card a <see cref="RennedexErrorBoundary"/> shows: a message, the exception details in
/// Development mode, and Try again / Go back actions.
/// </summary>
public class RennedexErrorTemplates : ComponentBase
{
    [Parameter] public RennedexErrorContext? ErrorContext { get; set; }
    [Parameter] public RennedexErrorDisplayMode DisplayMode { get; set; }
    [Parameter] public EventCallback OnRecover { get; set; }
    [Parameter] public EventCallback OnGoBack { get; set; }

    [CascadingParameter] public RennedexRootComponentBase? RennedexAppState { get; set; }
    [CascadingParameter] public RennedexCultureState? CultureState { get; set; }

    /// <summary>
    /// Text comes from the culture state first, then the app state, then the fallback.
    /// </summary>
    private string L(string key, string fallback) => CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rennedex-error-template");
        // role="alert" makes screen readers announce the card when it appears.
        builder.AddAttribute(2, "role", "alert");

        builder.OpenElement(3, "h2");
        builder.AddAttribute(4, "class", "rennedex-error-template-title");
        builder.AddContent(5, L("Error_SomethingWentWrong", "Something went wrong."));
        builder.CloseElement();

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "rennedex-error-template-message");
        builder.AddContent(8, L("Error_Message", "An unexpected error occurred. You can try again or go back to the previous page."));
        builder.CloseElement();

        // Exception details never reach a production page.
        if (DisplayMode == RennedexErrorDisplayMode.Development && ErrorContext != null)
        {
            builder.OpenElement(9, "details");
            builder.AddAttribute(10, "class", "rennedex-error-template-details");
            // Renders the details already expanded.
            builder.AddAttribute(11, "open", true);
            builder.OpenElement(12, "summary");
            builder.AddContent(13, L("Error_Details", "Error details"));
            builder.CloseElement();
            builder.OpenElement(14, "pre");
            // Exception.ToString carries the type, message, stack trace and inner exceptions.
            builder.AddContent(15, ErrorContext.Exception.ToString());
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "rennedex-error-template-actions");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "rennedex-error-template-btn rennedex-error-template-btn-primary");
        // The callbacks are passed through as they are, so one the parent leaves unset makes its
        // button do nothing.
        builder.AddAttribute(21, "onclick", OnRecover);
        builder.AddContent(22, L("Error_TryAgain", "Try again"));
        builder.CloseElement();
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "type", "button");
        builder.AddAttribute(25, "class", "rennedex-error-template-btn");
        builder.AddAttribute(26, "onclick", OnGoBack);
        builder.AddContent(27, L("Error_GoBack", "Go back"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
