using Rennedex.PowerTools.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Rennedex.PowerTools.Components.Image;

/// <summary>
/// Renders no markup of its own. Its only job is to register itself with a cascading
/// RennedexCarousel and carry per-slide settings.
/// </summary>
public class RennedexCarouselItem : ComponentBase, IDisposable
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
    }

    #region Parameters / Injects

    [CascadingParameter]
    public RennedexCarousel? Parent { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public List<RennedexEffect>? OnEnterEffects { get; set; }

    [Parameter]
    public List<RennedexEffect>? OnExitEffects { get; set; }

    [Parameter]
    public int? Duration { get; set; }

    [Parameter]
    public bool? PauseOnHover { get; set; }

    [Parameter]
    public double TransitionSpeed { get; set; } = 0.6;

    #endregion

    #region Computed Properties / Queries

    /// <summary>
    /// Null and empty lists count the same, and either list being non-empty is enough.
    /// </summary>
    internal bool HasCustomEffects =>
        (OnEnterEffects != null && OnEnterEffects.Count > 0) ||
        (OnExitEffects != null && OnExitEffects.Count > 0);

    #endregion

    #region Commands / Procedures

    protected override void OnInitialized()
    {
        // Registration happens once, at initialization, and is undone on disposal. Without a
        // cascading parent the item is silently not registered.
        Parent?.AddItem(this);
    }

    public void Dispose() => Parent?.RemoveItem(this);

    #endregion
}
