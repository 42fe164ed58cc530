using Rennedex.PowerTools.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Rennedex.PowerTools.Components.Common;

/// <summary>
/// Feedback display component for debugging and user feedback.
/// Renders feedback information passed via cascading parameter.
/// </summary>
public class RennedexFeedbackComponent : ComponentBase, IDisposable
{
    /// <summary>
    /// When enabled, displays the feedback window.
    /// </summary>
    [Parameter]
    public bool Enabled { get; set; }

    /// <summary>
    /// Maximum number of feedback items to display.
    /// </summary>
    [Parameter]
    public int MaxItems { get; set; } = 15;

    /// <summary>
    /// It starts empty so the render loop has something to enumerate before the cascade supplies
    /// data.
    /// </summary>
    private RennedexStack<RennedexDebugInfo> _feedbackData { get; set; } = new RennedexStack<RennedexDebugInfo>();

    /// <summary>
    /// Feedback data to display (cascading parameter from root component).
    /// </summary>
    [CascadingParameter(Name = "FeedbackData")]
    public RennedexStack<RennedexDebugInfo> FeedbackData
    {
        get { return _feedbackData; }
        set
        {
            _feedbackData = value;
            // Each cascade assignment checks the item count against MaxItems.
            EvaluateMaxItems();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The stylesheet link goes into the page head on every render, even while the window is
        // disabled.
        builder.OpenComponent<HeadContent>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(head =>
            head.AddMarkupContent(2, $"<link href=\"{RennedexWebFonts.BaseUrl}css2?family=Space+Mono:ital,wght@0,400;0,700;1,400;1,700&display=swap\" rel=\"stylesheet\">")));
        builder.CloseComponent();

        if (Enabled)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "mx-auto rennedex-feedback-window");
            builder.AddMarkupContent(5, "<div class=\"d-flex mb-2\"><div class=\"me-3\"><b>Feedback window</b></div></div>");
            builder.OpenElement(6, "div");
            // This is a class attribute with no value.
            builder.AddAttribute(7, "class");
            foreach (RennedexDebugInfo item in FeedbackData)
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "d-flex rennedex-grid-line");
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "me-3");
                builder.AddContent(12, item.Key);
                builder.AddContent(13, ":");
                builder.CloseElement();
                builder.OpenElement(14, "div");
                builder.AddContent(15, item.Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        base.OnInitialized();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        base.OnAfterRender(firstRender);
    }

    private async Task EvaluateMaxItems()
    {
        // Pops run only while Count exceeds MaxItems. They are marshalled through InvokeAsync so
        // the change and the re-render happen on the renderer's context.
        if (_feedbackData.Count > MaxItems)
        {
            await InvokeAsync(() => {
                while (_feedbackData.Count > MaxItems)
                    _feedbackData.Pop();
                StateHasChanged();
            });
        }
    }

    void IDisposable.Dispose()
    {
        // No cleanup needed
    }
}
