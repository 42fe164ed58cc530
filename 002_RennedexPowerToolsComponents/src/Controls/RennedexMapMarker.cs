using Microsoft.AspNetCore.Components;

namespace Rennedex.PowerTools.Components.Controls;

/// <summary>
/// A marker on its parent <see cref="RennedexMap"/>, with an optional popup (PopupHtml) and icon.
/// A dragged marker keeps its new position (EffectivePosition) and reports it through
/// PositionChanged and OnMarkerReleased; a new Position from the parent moves it back.
/// </summary>
public class RennedexMapMarker : ComponentBase, IDisposable
{
    [CascadingParameter] public RennedexMap? ParentMap { get; set; }

    [Parameter] public string MarkerId { get; set; } = Guid.NewGuid().ToString("N");
    [Parameter] public RennedexLatLng Position { get; set; }
    [Parameter] public EventCallback<RennedexLatLng> PositionChanged { get; set; }
    [Parameter] public EventCallback<RennedexLatLng> OnClick { get; set; }
    [Parameter] public EventCallback<RennedexLatLng> OnMarkerReleased { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public bool Draggable { get; set; }
    [Parameter] public string? IconUrl { get; set; }
    [Parameter] public int? IconSize { get; set; }
    [Parameter] public string? IconCssClass { get; set; }
    [Parameter] public string? IconColor { get; set; }
    [Parameter] public string? IconFontSize { get; set; }
    [Parameter] public string? PopupHtml { get; set; }
    [Parameter] public string? PopupBackgroundColor { get; set; }
    [Parameter] public string? PopupBorderColor { get; set; }
    [Parameter] public string? PopupBorderRadius { get; set; }
    [Parameter] public string? PopupBorderWidth { get; set; }
    [Parameter] public string? PopupMaxWidth { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    private RennedexLatLng? _dragPosition;
    private RennedexLatLng _lastPosition;
    private bool _registered;

    /// <summary>Where the marker is: its last drag position, else Position.</summary>
    public RennedexLatLng EffectivePosition => _dragPosition ?? Position;

    internal void SetDragPosition(RennedexLatLng position) => _dragPosition = position;

    protected override void OnParametersSet()
    {
        if (Position != _lastPosition)
        {
            _lastPosition = Position;
            _dragPosition = null;
        }
        if (!_registered)
        {
            _registered = true;
            ParentMap?.AddMarker(this);
        }
        else
        {
            ParentMap?.UpdateMarker(this);
        }
    }

    public void Dispose() => ParentMap?.RemoveMarker(this);
}
