using Rennedex.PowerTools.Components.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Rennedex.PowerTools.Components.Common;

/// <summary>
/// Root container component for Rennedex PowerTools applications.
/// Provides the culture state, itself and, when error handling is enabled, the error state as
/// cascading values and wraps the content in an error boundary.
/// Component CSS is emitted inline for cross-project compatibility.
/// </summary>
public class RennedexRootComponent : RennedexRootComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The style element is emitted only when there is CSS to inline.
        if (!string.IsNullOrEmpty(ComponentBaseStyleCss))
        {
            builder.OpenElement(0, "style");
            builder.AddContent(1, (MarkupString)ComponentBaseStyleCss);
            builder.CloseElement();
        }

        // The culture state is cascaded by type for every component that takes it.
        builder.OpenComponent<CascadingValue<RennedexCultureState>>(16);
        builder.AddComponentParameter(17, "Value", CultureState);
        builder.AddComponentParameter(18, "ChildContent", (RenderFragment)(culture =>
        {
            // The root cascades itself by type, with no name.
            culture.OpenComponent<CascadingValue<RennedexRootComponent>>(2);
            culture.AddComponentParameter(3, "Value", this);
            culture.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
            {
                // The boundary and the named error cascade exist only when handling is enabled and an
                // ErrorState is present. Otherwise the content renders bare.
                if (EnableErrorHandling && ErrorState != null)
                {
                    content.OpenComponent<CascadingValue<RennedexErrorState>>(5);
                    content.AddComponentParameter(6, "Value", ErrorState);
                    content.AddComponentParameter(7, "Name", "RennedexErrorState");
                    content.AddComponentParameter(8, "ChildContent", (RenderFragment)(inner =>
                    {
                        inner.OpenComponent<RennedexErrorBoundary>(9);
                        inner.AddComponentParameter(10, "ErrorState", ErrorState);
                        inner.AddComponentParameter(11, "DisplayMode", ErrorDisplayMode);
                        inner.AddComponentParameter(12, "OnError", EventCallback.Factory.Create<RennedexErrorEventArgs>(this, OnError));
                        inner.AddComponentParameter(13, "ChildContent", (RenderFragment)(body => body.AddContent(14, ChildContent)));
                        inner.CloseComponent();
                    }));
                    content.CloseComponent();
                    // Returning here keeps ChildContent from also being rendered by the plain path.
                    return;
                }

                content.AddContent(15, ChildContent);
            }));
            culture.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
