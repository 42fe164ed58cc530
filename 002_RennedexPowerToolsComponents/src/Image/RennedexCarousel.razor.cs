/*
 * Renders the slides that child items register through a cascading reference, in one of three
 * layouts. The marquee layout renders the item list twice in a track driven by the JS module. The
 * overlay layout stacks every slide and animates between them with JS effect transitions. The
 * track layout shifts a flex row with translateX and can append a clone of the first slide for
 * continuous looping. Navigation from arrows, dots, the wheel and a one-shot autoplay timer
 * updates SelectedIndex and _trackIndex and raises SelectedIndexChanged; in overlay mode the index
 * change waits for the module to call OnOverlayTransitionEnd. One lazily imported JS module also
 * handles GIF export and import, and imported frames replace the child items as slides until they
 * are cleared.
 */
using Rennedex.PowerTools.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Rennedex.PowerTools.Components.Image
{
    /// <summary>
    /// Implements IAsyncDisposable so that DisposeAsync can stop the timer, drop the culture
    /// subscription and unregister every JS-side part this instance set up.
    /// </summary>
    public class RennedexCarousel : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Source of the CultureChanged event and the second place L looks for localized text.
        /// </summary>
        [CascadingParameter] public Rennedex.PowerTools.Components.Common.RennedexRootComponentBase? RennedexAppState { get; set; }
        /// <summary>
        /// Checked first by L for localized text, before RennedexAppState.
        /// </summary>
        [CascadingParameter] public Rennedex.PowerTools.Components.Common.RennedexCultureState? CultureState { get; set; }

        /// <summary>
        /// Used only to import the carousel JS module; all later JS calls go through _jsModule.
        /// </summary>
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

        /// <summary>
        /// Filled by child items through AddItem and RemoveItem. Registration order is slide order,
        /// so an item's position here is its SelectedIndex outside GIF mode.
        /// </summary>
        private readonly List<RennedexCarouselItem> _items = new();
        /// <summary>
        /// The "N" Guid format gives 32 hex digits with no hyphens, so every instance gets its own
        /// DOM id. The id marks the track element and is passed to the JS init, forceReflow and
        /// dispose calls.
        /// </summary>
        private readonly string _trackId = $"rennedex-carousel-track-{Guid.NewGuid():N}";

        /// <summary>
        /// Starting at MinValue lets the first wheel event pass the 300 ms throttle in HandleWheel.
        /// </summary>
        private DateTime _lastWheelTime = DateTime.MinValue;
        /// <summary>
        /// Id of the overlay container and the prefix for every slide id from GetSlideId. The GIF
        /// import, revoke and dispose calls also key on it, even when the track layout is in use.
        /// </summary>
        private readonly string _containerId = $"rennedex-carousel-container-{Guid.NewGuid():N}";

        // GIF mode fields
        private List<GifFrame> _gifFrames = new();
        /// <summary>
        /// Id of the marquee track element, passed to every marquee JS call.
        /// </summary>
        private readonly string _marqueeTrackId = $"rennedex-carousel-marquee-{Guid.NewGuid():N}";

        /// <summary>
        /// Rendered inside a hidden div. The child items only register themselves there, and their
        /// content is shown by this component's own layout.
        /// </summary>
        [Parameter] public RenderFragment? ChildContent { get; set; }
        [Parameter] public string Width { get; set; } = "100%";
        [Parameter] public string Height { get; set; } = "300px";
        [Parameter] public bool AutoPlay { get; set; }
        /// <summary>
        /// Milliseconds. Used when a slide sets no Duration and as the export delay fallback. A
        /// value of zero or less keeps ConfigureAutoPlay from starting a timer.
        /// </summary>
        [Parameter] public int AutoPlayInterval { get; set; } = 5000;
        /// <summary>
        /// Only Continuous combined with Loop true produces the clone slide and the JS track setup.
        /// </summary>
        [Parameter] public CarouselLoopMode LoopMode { get; set; }
        /// <summary>
        /// When false, Next stops at the last slide, Previous stops at slide 0, and the matching
        /// arrow is disabled.
        /// </summary>
        [Parameter] public bool Loop { get; set; } = true;
        [Parameter] public bool ShowArrows { get; set; } = true;
        [Parameter] public bool ShowPagination { get; set; } = true;
        [Parameter] public bool PauseOnHover { get; set; }
        /// <summary>
        /// The component writes this parameter itself and raises SelectedIndexChanged, so a parent
        /// using two-way binding stays in step.
        /// </summary>
        [Parameter] public int SelectedIndex { get; set; }
        [Parameter] public EventCallback<int> SelectedIndexChanged { get; set; }
        [Parameter] public string? CssClass { get; set; } = "";
        /// <summary>
        /// Sent to JS as both exit and enter speed only on the carousel-level path of TransitionTo;
        /// otherwise each item's own TransitionSpeed is used.
        /// </summary>
        [Parameter] public double TransitionSpeed { get; set; } = 0.6;
        [Parameter] public bool Frameless { get; set; } = false;
        /// <summary>
        /// A non-empty list here or in OnExitEffects switches the carousel to overlay mode. An
        /// item's own list replaces this one for that slide.
        /// </summary>
        [Parameter] public List<RennedexEffect>? OnEnterEffects { get; set; }
        [Parameter] public List<RennedexEffect>? OnExitEffects { get; set; }
        /// <summary>
        /// The export button also needs AutoPlay or GIF mode and more than one slide before it
        /// renders.
        /// </summary>
        [Parameter] public bool ShowExportGif { get; set; }

        // GIF import parameters
        [Parameter] public bool ShowImportGif { get; set; }
        /// <summary>
        /// Watched in OnParametersSet: a new non-empty value starts an import from that source, and
        /// a change to null or empty clears imported frames.
        /// </summary>
        [Parameter] public string? GifSource { get; set; }
        /// <summary>
        /// Passed unchanged to the JS export call.
        /// </summary>
        [Parameter] public bool ExportLoop { get; set; } = true;

        // Marquee mode parameters
        [Parameter] public RennedexCarouselMode Mode { get; set; }
        /// <summary>
        /// Sent to JS when the marquee starts, and sent again by UpdateMarqueeAsync only when it
        /// changes afterwards.
        /// </summary>
        [Parameter] public double MarqueeSpeed { get; set; } = 50;
        [Parameter] public RennedexMarqueeDirection MarqueeDirection { get; set; }
        [Parameter] public bool MarqueeFadeEdges { get; set; } = true;
        /// <summary>
        /// Any CSS width. When set, every marquee item gets a fixed width through MarqueeItemStyle.
        /// </summary>
        [Parameter] public string? MarqueeItemWidth { get; set; }

        // Export callbacks
        [Parameter] public EventCallback<int> OnExportProgress { get; set; }
        /// <summary>
        /// Receives the download URL string that JS passes to NotifyExportComplete.
        /// </summary>
        [Parameter] public EventCallback<string> OnExportComplete { get; set; }

        // Import callbacks
        [Parameter] public EventCallback OnGifImported { get; set; }
        /// <summary>
        /// Raised by ClearGifImportAsync after frames are removed, whether the clear came from
        /// GifSource or from a direct call.
        /// </summary>
        [Parameter] public EventCallback OnGifCleared { get; set; }

        /// <summary>
        /// The subscription made here is removed in DisposeAsync.
        /// </summary>
        protected override void OnInitialized()
        {
            if (RennedexAppState != null)
            {
                RennedexAppState.CultureChanged += OnCultureChanged;
            }
        }

        /// <summary>
        /// The event may be raised outside the renderer's context, so the re-render is marshalled
        /// through InvokeAsync.
        /// </summary>
        private void OnCultureChanged()
        {
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// ?? falls through only on null. For example, with no CultureState and a root that returns
        /// null for the key, the call L("Carousel_NextSlide", "Next slide") yields "Next slide"; an
        /// empty string returned by either source is used as it is.
        /// </summary>
        private string L(string key, string fallback)
        {
            return CultureState?.T(key)
                ?? RennedexAppState?.T(key)
                ?? fallback;
        }

        /// <summary>
        /// Shared by the track, overlay, marquee, export and import paths. Each path imports it
        /// with ??=, so only the first one that runs performs the import.
        /// </summary>
        private IJSObjectReference? _jsModule;
        /// <summary>
        /// Handed to the JS module so it can call this component's JSInvokable methods. It is
        /// created once and disposed last in DisposeAsync.
        /// </summary>
        private DotNetObjectReference<RennedexCarousel>? _dotNetRef;
        /// <summary>
        /// Slide offset rendered as translateX(-_trackIndex*100%). It normally equals
        /// SelectedIndex. After a continuous wrap it equals ItemCount while the clone is showing:
        /// with 3 items a wrap from slide 2 sets it to 3, giving translateX(-300%) over the copy of
        /// slide 0.
        /// </summary>
        private int _trackIndex;
        /// <summary>
        /// The _prev fields hold the last seen parameter values, so OnParametersSet reacts only to
        /// changes.
        /// </summary>
        private bool _prevAutoPlay;
        private int _prevAutoPlayInterval;
        private bool _prevPauseOnHover;
        private CarouselLoopMode _prevLoopMode;
        private bool _prevLoop;
        /// <summary>
        /// Makes the track render a copy of the first slide after the last one, giving index
        /// ItemCount something to show.
        /// </summary>
        private bool _showClone;
        /// <summary>
        /// True while OnTransitionEnd jumps the track back from the clone. Navigation and the
        /// parameter sync in OnParametersSet are blocked meanwhile.
        /// </summary>
        private bool _isSnapping;
        /// <summary>
        /// Set once the track layout has been registered with JS by InitTrackJs or ExportGif.
        /// </summary>
        private bool _jsInitialized;
        /// <summary>
        /// Adds the no-transition class so that the jump from the clone to slide 0 happens without
        /// animation.
        /// </summary>
        private bool _noTransition;
        /// <summary>
        /// Set by UpdatePauseState while the pointer is over a pausing slide. While true, no
        /// autoplay timer is armed.
        /// </summary>
        private bool _isPaused;
        private bool _mouseOver;
        /// <summary>
        /// One-shot timer, created with an infinite period and rebuilt for each slide so that each
        /// slide can have its own delay.
        /// </summary>
        private System.Threading.Timer? _autoPlayTimer;

        // Overlay transition state
        private bool _isTransitioning;
        /// <summary>
        /// Set after the overlay container is registered with JS. Checked by OnAfterRenderAsync,
        /// TransitionTo and DisposeAsync.
        /// </summary>
        private bool _overlayJsInitialized;
        /// <summary>
        /// Target index kept during an overlay transition. SelectedIndex takes this value only in
        /// OnOverlayTransitionEnd.
        /// </summary>
        private int _pendingSelectedIndex;

        // Export state
        private bool _isExporting;

        // Import state
        private bool _isImporting;
        /// <summary>
        /// Starts as null, so a non-empty GifSource on the first parameter set counts as a change
        /// and starts an import.
        /// </summary>
        private string? _prevGifSource;

        // Marquee state
        private bool _marqueeInitialized;
        /// <summary>
        /// Snapshot of the marquee settings last sent to JS, set in InitMarqueeJs and in
        /// OnParametersSet.
        /// </summary>
        private double _prevMarqueeSpeed;
        private RennedexMarqueeDirection _prevMarqueeDirection;

        /// <summary>
        /// Checked before every other layout in BuildRenderTree and OnAfterRenderAsync, so marquee
        /// mode wins even when effects or GIF frames exist.
        /// </summary>
        private bool IsMarquee => Mode == RennedexCarouselMode.Marquee;

        /// <summary>
        /// Empty string when no width is given. For example, "200px" produces "width: 200px;
        /// flex-shrink: 0;".
        /// </summary>
        private string MarqueeItemStyle
        {
            get
            {
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(MarqueeItemWidth))
                {
                    parts.Add($"width: {MarqueeItemWidth}; flex-shrink: 0;");
                }
                return string.Join(" ", parts);
            }
        }

        // GIF mode properties
        private bool IsGifMode => _gifFrames.Count > 0;

        /// <summary>
        /// Imported GIF frames replace the child items as the slide set while any frames are
        /// loaded.
        /// </summary>
        private int ItemCount => IsGifMode ? _gifFrames.Count : _items.Count;

        /// <summary>
        /// True when either carousel-level effect list has at least one entry; a null or empty list
        /// counts as absent.
        /// </summary>
        private bool HasCarouselLevelEffects =>
            (OnEnterEffects is { Count: > 0 }) || (OnExitEffects is { Count: > 0 });

        /// <summary>
        /// Computed on every access, so registering an item with custom effects switches the layout
        /// at the next render. In GIF mode only carousel-level effects count.
        /// </summary>
        private bool _useOverlayMode =>
            HasCarouselLevelEffects || (!IsGifMode && _items.Any(i => i.HasCustomEffects));

        /// <summary>
        /// Gets the effective pause-on-hover for the currently selected slide.
        /// Per-slide PauseOnHover overrides the carousel default.
        /// </summary>
        private bool EffectivePauseOnHover
        {
            get
            {
                // GIF frames carry no setting of their own, and an out-of-range index has no item
                // to ask, so both cases use the carousel value.
                if (IsGifMode || SelectedIndex < 0 || SelectedIndex >= _items.Count)
                {
                    return PauseOnHover;
                }
                return _items[SelectedIndex].PauseOnHover ?? PauseOnHover;
            }
        }

        /// <summary>
        /// For example, slide 2 gets the id of the container plus "-slide-2". TransitionTo and
        /// ExportGif rely on the same scheme to find overlay slides.
        /// </summary>
        private string GetSlideId(int index) => $"{_containerId}-slide-{index}";

        /// <summary>
        /// Appends, so a new item becomes the last slide; the re-render shows it.
        /// </summary>
        internal void AddItem(RennedexCarouselItem item)
        {
            _items.Add(item);
            StateHasChanged();
        }

        /// <summary>A removed item's slide goes with it; a selection past the end moves to the last slide.</summary>
        internal void RemoveItem(RennedexCarouselItem item)
        {
            // An item that was never registered leaves everything unchanged.
            if (!_items.Remove(item)) return;
            // With 3 items and slide 2 selected, removing one leaves ItemCount 2, so SelectedIndex
            // and _trackIndex both become 1. When the last item is removed, ItemCount is 0 and the
            // selection is left as it is. The change event is not awaited.
            if (SelectedIndex >= ItemCount && ItemCount > 0)
            {
                SelectedIndex = _trackIndex = ItemCount - 1;
                _ = SelectedIndexChanged.InvokeAsync(SelectedIndex);
            }
            StateHasChanged();
        }

        /// <summary>
        /// The outer div carries the hover and wheel handlers for every layout. Sequence numbers
        /// are fixed per source position, which Blazor's diffing expects inside loops too.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "rennedex-carousel " + (Frameless ? "rennedex-carousel-frameless" : "") + " " + CssClass);
            builder.AddAttribute(2, "style", "width: " + Width + "; height: " + Height + ";");
            builder.AddAttribute(3, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, HandleMouseEnter));
            builder.AddAttribute(4, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, HandleMouseLeave));
            builder.AddAttribute(5, "onwheel", EventCallback.Factory.Create<WheelEventArgs>(this, HandleWheel));
            // Blocks page scrolling only when AutoPlay is off, which is the only case in which
            // HandleWheel uses the wheel to navigate.
            builder.AddEventPreventDefaultAttribute(6, "onwheel", !AutoPlay);

            // IsFixed means child items receive this instance once and are not re-notified. They
            // only register through AddItem, so re-notifying them would serve no purpose.
            builder.OpenComponent<CascadingValue<RennedexCarousel>>(7);
            builder.AddComponentParameter(8, "Value", this);
            builder.AddComponentParameter(9, "IsFixed", true);
            builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(childBuilder =>
            {
                childBuilder.OpenElement(11, "div");
                childBuilder.AddAttribute(12, "style", "display: none;");
                childBuilder.AddContent(13, ChildContent);
                childBuilder.CloseElement();
            }));
            builder.CloseComponent();

            // Items are rendered twice back to back. The second copy is aria-hidden so that
            // assistive technology reads each item once.
            if (IsMarquee)
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "rennedex-carousel-marquee-viewport " + (MarqueeFadeEdges ? "rennedex-carousel-marquee-fade" : ""));
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "id", _marqueeTrackId);
                builder.AddAttribute(18, "class", "rennedex-carousel-marquee-track");
                foreach (var item in _items)
                {
                    builder.OpenElement(19, "div");
                    builder.AddAttribute(20, "class", "rennedex-carousel-marquee-item");
                    builder.AddAttribute(21, "style", MarqueeItemStyle);
                    builder.AddContent(22, item.ChildContent);
                    builder.CloseElement();
                }
                foreach (var item in _items)
                {
                    builder.OpenElement(23, "div");
                    builder.AddAttribute(24, "class", "rennedex-carousel-marquee-item");
                    builder.AddAttribute(25, "style", MarqueeItemStyle);
                    builder.AddAttribute(26, "aria-hidden", "true");
                    builder.AddContent(27, item.ChildContent);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // All slides are stacked absolutely, and only the one with the active class is
                // visible through the inline styles. JS animates between slides by id.
                if (_useOverlayMode)
                {
                    builder.OpenElement(28, "div");
                    builder.AddAttribute(29, "id", _containerId);
                    builder.AddAttribute(30, "class", "rennedex-carousel-overlay-container");
                    if (IsGifMode)
                    {
                        for (int i = 0; i < _gifFrames.Count; i++)
                        {
                            var frameIndex = i;
                            builder.OpenElement(31, "div");
                            builder.AddAttribute(32, "id", GetSlideId(frameIndex));
                            builder.AddAttribute(33, "class", "rennedex-carousel-slide-overlay " + (i == SelectedIndex ? "active" : ""));
                            builder.OpenElement(34, "img");
                            builder.AddAttribute(35, "src", _gifFrames[frameIndex].ImageUrl);
                            builder.AddAttribute(36, "alt", "GIF frame");
                            builder.AddAttribute(37, "style", "width:100%;height:100%;object-fit:contain;");
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                    }
                    else
                    {
                        for (int i = 0; i < _items.Count; i++)
                        {
                            var itemIndex = i;
                            builder.OpenElement(38, "div");
                            builder.AddAttribute(39, "id", GetSlideId(itemIndex));
                            builder.AddAttribute(40, "class", "rennedex-carousel-slide-overlay " + (i == SelectedIndex ? "active" : ""));
                            builder.AddContent(41, _items[itemIndex].ChildContent);
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                }
                else
                {
                    // Track layout: slides sit side by side at full width and the track moves by
                    // whole slide widths.
                    builder.OpenElement(42, "div");
                    builder.AddAttribute(43, "id", _trackId);
                    builder.AddAttribute(44, "class", "rennedex-carousel-track " + (_noTransition ? "rennedex-no-transition" : ""));
                    // For example, _trackIndex 2 renders translateX(-200%), which brings the third
                    // slide into view.
                    builder.AddAttribute(45, "style", "transform: translateX(-" + (_trackIndex * 100).ToString() + "%);");
                    if (IsGifMode)
                    {
                        foreach (var frame in _gifFrames)
                        {
                            builder.OpenElement(46, "div");
                            builder.AddAttribute(47, "class", "rennedex-carousel-slide");
                            builder.OpenElement(48, "img");
                            builder.AddAttribute(49, "src", frame.ImageUrl);
                            builder.AddAttribute(50, "alt", "GIF frame");
                            builder.AddAttribute(51, "style", "width:100%;height:100%;object-fit:contain;");
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        // The clone repeats frame 0 at index ItemCount, so the wrap in Next can
                        // animate forward onto it.
                        if (_showClone && _gifFrames.Count > 0)
                        {
                            builder.OpenElement(52, "div");
                            builder.AddAttribute(53, "class", "rennedex-carousel-slide");
                            builder.OpenElement(54, "img");
                            builder.AddAttribute(55, "src", _gifFrames[0].ImageUrl);
                            builder.AddAttribute(56, "alt", "GIF frame");
                            builder.AddAttribute(57, "style", "width:100%;height:100%;object-fit:contain;");
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                    }
                    else
                    {
                        foreach (var item in _items)
                        {
                            builder.OpenElement(58, "div");
                            builder.AddAttribute(59, "class", "rennedex-carousel-slide");
                            builder.AddContent(60, item.ChildContent);
                            builder.CloseElement();
                        }
                        // Same clone for item slides: a copy of the first item's content after the
                        // last slide.
                        if (_showClone && _items.Count > 0)
                        {
                            builder.OpenElement(61, "div");
                            builder.AddAttribute(62, "class", "rennedex-carousel-slide");
                            builder.AddContent(63, _items[0].ChildContent);
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                }

                // With one slide or none there is nothing to move to, so no arrows are rendered.
                if (ShowArrows && ItemCount > 1)
                {
                    builder.OpenElement(64, "button");
                    builder.AddAttribute(65, "class", "rennedex-carousel-arrow rennedex-carousel-arrow-prev");
                    builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Previous));
                    // For example, with Loop false and 4 slides, Previous is disabled at index 0
                    // and Next at index 3.
                    builder.AddAttribute(67, "disabled", !Loop && SelectedIndex == 0);
                    builder.AddAttribute(68, "aria-label", L("Carousel_PreviousSlide", "Previous slide"));
                    builder.AddMarkupContent(69, "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><polyline points=\"15 18 9 12 15 6\"></polyline></svg>");
                    builder.CloseElement();
                    builder.AddMarkupContent(70, "\n        ");
                    builder.OpenElement(71, "button");
                    builder.AddAttribute(72, "class", "rennedex-carousel-arrow rennedex-carousel-arrow-next");
                    builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Next));
                    builder.AddAttribute(74, "disabled", !Loop && !(SelectedIndex < ItemCount - 1));
                    builder.AddAttribute(75, "aria-label", L("Carousel_NextSlide", "Next slide"));
                    builder.AddMarkupContent(76, "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><polyline points=\"9 6 15 12 9 18\"></polyline></svg>");
                    builder.CloseElement();
                }

                // One dot per slide, GIF frames included, with the active class on the selected
                // one.
                if (ShowPagination && ItemCount > 1)
                {
                    builder.OpenElement(77, "div");
                    builder.AddAttribute(78, "class", "rennedex-carousel-pagination");
                    for (int i = 0; i < ItemCount; i++)
                    {
                        // The for-loop variable is shared across iterations, so each click lambda
                        // captures its own copy.
                        var index = i;
                        builder.OpenElement(79, "button");
                        builder.AddAttribute(80, "class", "rennedex-carousel-dot " + (i == SelectedIndex ? "active" : ""));
                        builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoTo(index)));
                        // Slides are numbered from 1 for people: the dot for index 0 reads "Go to
                        // slide 1" with the default text.
                        builder.AddAttribute(82, "aria-label", string.Format(L("Carousel_GoToSlide", "Go to slide {0}"), index + 1));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // Export needs a timed sequence: autoplay delays or GIF frame delays.
                if (ShowExportGif)
                {
                    if (AutoPlay || IsGifMode)
                    {
                        if (ItemCount > 1)
                        {
                            builder.OpenElement(83, "button");
                            builder.AddAttribute(84, "class", "rennedex-carousel-export-btn");
                            builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportGif));
                            // Stays disabled from the click until NotifyExportComplete or an
                            // export exception clears _isExporting.
                            builder.AddAttribute(86, "disabled", _isExporting);
                            builder.AddAttribute(87, "aria-label", L("Carousel_ExportGif", "Export as GIF"));
                            if (_isExporting)
                            {
                                builder.AddMarkupContent(88, "<span class=\"rennedex-carousel-export-spinner\"></span>");
                            }
                            else
                            {
                                builder.AddMarkupContent(89, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4\"></path>\n                    <polyline points=\"7 10 12 15 17 10\"></polyline>\n                    <line x1=\"12\" y1=\"15\" x2=\"12\" y2=\"3\"></line></svg>");
                            }
                            builder.CloseElement();
                        }
                    }
                }

                // Shown regardless of mode or slide count. It stays disabled while an import is in
                // progress.
                if (ShowImportGif)
                {
                    builder.OpenElement(90, "button");
                    builder.AddAttribute(91, "class", "rennedex-carousel-import-btn");
                    builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportGifAsync));
                    builder.AddAttribute(93, "disabled", _isImporting);
                    builder.AddAttribute(94, "aria-label", L("Carousel_ImportGif", "Import GIF"));
                    if (_isImporting)
                    {
                        builder.AddMarkupContent(95, "<span class=\"rennedex-carousel-export-spinner\"></span>");
                    }
                    else
                    {
                        builder.AddMarkupContent(96, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4\"></path>\n                    <polyline points=\"17 8 12 3 7 8\"></polyline>\n                    <line x1=\"12\" y1=\"3\" x2=\"12\" y2=\"15\"></line></svg>");
                    }
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            // The style block is emitted with every carousel instance, right after the outer div.
            builder.AddMarkupContent(97, "\n\n");
            builder.AddMarkupContent(98, @"<style>
    .rennedex-carousel {
        position: relative;
        overflow: hidden;
        border-radius: var(--isa-border-radius, 0.5rem);
    }

    .rennedex-carousel.rennedex-carousel-frameless {
        border-radius: 0;
        border: none;
        padding: 0;
    }

    .rennedex-carousel-track {
        display: flex;
        height: 100%;
        transition: transform var(--isa-transition-speed, 0.4s) ease;
    }

    .rennedex-carousel-track.rennedex-no-transition {
        transition: none !important;
    }

    .rennedex-carousel-slide {
        min-width: 100%;
        height: 100%;
        flex-shrink: 0;
    }

    .rennedex-carousel-overlay-container {
        position: relative;
        width: 100%;
        height: 100%;
        overflow: hidden;
    }

    .rennedex-carousel-slide-overlay {
        position: absolute;
        top: 0;
        left: 0;
        width: 100%;
        height: 100%;
        will-change: transform, opacity, filter;
        opacity: 0;
        visibility: hidden;
    }

    .rennedex-carousel-slide-overlay.active {
        opacity: 1;
        visibility: visible;
        z-index: 1;
    }

    .rennedex-carousel-arrow {
        position: absolute;
        top: 50%;
        transform: translateY(-50%);
        background: var(--isa-color-bg, rgba(255, 255, 255, 0.85));
        color: var(--isa-color-text, #212529);
        border: 1px solid var(--isa-color-border, #dee2e6);
        border-radius: 50%;
        width: 40px;
        height: 40px;
        display: flex;
        align-items: center;
        justify-content: center;
        cursor: pointer;
        z-index: 2;
        padding: 0;
        opacity: 0.8;
        transition: opacity 0.2s, background-color 0.2s;
    }

    .rennedex-carousel-arrow:hover:not(:disabled) {
        opacity: 1;
        background: var(--isa-color-bg, #ffffff);
    }

    .rennedex-carousel-arrow:disabled {
        opacity: 0.3;
        cursor: default;
    }

    .rennedex-carousel-arrow-prev {
        left: 12px;
    }

    .rennedex-carousel-arrow-next {
        right: 12px;
    }

    .rennedex-carousel-pagination {
        position: absolute;
        bottom: 16px;
        left: 0;
        right: 0;
        display: flex;
        gap: 8px;
        justify-content: center;
        z-index: 2;
    }

    .rennedex-carousel-dot {
        width: 12px;
        height: 12px;
        border-radius: 50%;
        border: 2px solid var(--isa-color-bg, #ffffff);
        background: transparent;
        cursor: pointer;
        padding: 0;
        transition: background-color 0.2s;
    }

    .rennedex-carousel-dot.active {
        background: var(--isa-color-primary, #0d6efd);
    }

    .rennedex-carousel-dot:hover:not(.active) {
        background: rgba(255, 255, 255, 0.5);
    }

    .rennedex-carousel-export-btn {
        position: absolute;
        top: 12px;
        right: 12px;
        background: var(--isa-color-bg, rgba(255, 255, 255, 0.85));
        color: var(--isa-color-text, #212529);
        border: 1px solid var(--isa-color-border, #dee2e6);
        border-radius: 6px;
        width: 36px;
        height: 36px;
        display: flex;
        align-items: center;
        justify-content: center;
        cursor: pointer;
        z-index: 3;
        padding: 0;
        opacity: 0.8;
        transition: opacity 0.2s;
    }

    .rennedex-carousel-export-btn:hover:not(:disabled) {
        opacity: 1;
    }

    .rennedex-carousel-export-btn:disabled {
        opacity: 0.3;
        cursor: default;
    }

    .rennedex-carousel-export-spinner {
        width: 14px;
        height: 14px;
        border: 2px solid currentColor;
        border-top-color: transparent;
        border-radius: 50%;
        animation: rennedex-carousel-spin 0.8s linear infinite;
    }

    .rennedex-carousel-import-btn {
        position: absolute;
        top: 12px;
        left: 12px;
        background: var(--isa-color-bg, rgba(255, 255, 255, 0.85));
        color: var(--isa-color-text, #212529);
        border: 1px solid var(--isa-color-border, #dee2e6);
        border-radius: 6px;
        width: 36px;
        height: 36px;
        display: flex;
        align-items: center;
        justify-content: center;
        cursor: pointer;
        z-index: 3;
        padding: 0;
        opacity: 0.8;
        transition: opacity 0.2s;
    }

    .rennedex-carousel-import-btn:hover:not(:disabled) {
        opacity: 1;
    }

    .rennedex-carousel-import-btn:disabled {
        opacity: 0.3;
        cursor: default;
    }

    /* ===== Marquee mode ===== */
    .rennedex-carousel-marquee-viewport {
        overflow: hidden;
        width: 100%;
        height: 100%;
    }

    .rennedex-carousel-marquee-fade {
        mask-image: linear-gradient(to right, transparent, black 8%, black 92%, transparent);
        -webkit-mask-image: linear-gradient(to right, transparent, black 8%, black 92%, transparent);
    }

    .rennedex-carousel-marquee-track {
        display: flex;
        align-items: center;
        height: 100%;
        gap: 2rem;
        will-change: transform;
    }

    .rennedex-carousel-marquee-item {
        flex-shrink: 0;
        height: 100%;
        display: flex;
        align-items: center;
        justify-content: center;
    }

    @keyframes rennedex-carousel-spin {
        to { transform: rotate(360deg); }
    }
</style>");
        }

        /// <summary>
        /// Each block compares a parameter with its _prev snapshot, so reactions happen once per
        /// change and not on every parent render.
        /// </summary>
        protected override void OnParametersSet()
        {
            // On the first call the snapshots are false and 0, so the default interval of 5000
            // already counts as a change and ConfigureAutoPlay runs once at startup.
            if (AutoPlay != _prevAutoPlay || AutoPlayInterval != _prevAutoPlayInterval)
            {
                _prevAutoPlay = AutoPlay;
                _prevAutoPlayInterval = AutoPlayInterval;
                ConfigureAutoPlay();
            }

            // A new carousel-level default may start or stop a pause while the pointer is already
            // over the carousel.
            if (PauseOnHover != _prevPauseOnHover)
            {
                _prevPauseOnHover = PauseOnHover;
                UpdatePauseState();
            }

            // Handle GIF source change
            if (GifSource != _prevGifSource)
            {
                // The snapshot is updated before the async work starts, so a repeated render with
                // the same source does not start a second import.
                _prevGifSource = GifSource;
                if (!string.IsNullOrEmpty(GifSource))
                {
                    // Not awaited. The frames arrive later through NotifyGifImported.
                    _ = ImportGifFromSourceAsync();
                }
                else if (IsGifMode)
                {
                    // Only clears when frames are loaded; a source that goes from one empty value
                    // to another changes nothing.
                    _ = ClearGifImportAsync();
                }
            }

            // Loop settings matter only to the track layout. On the first call _prevLoop is false,
            // so the default Loop true counts as a change.
            if (!_useOverlayMode && (LoopMode != _prevLoopMode || Loop != _prevLoop))
            {
                // Continuous looping requires both settings, so turning off either one leaves
                // continuous mode.
                var wasContinuousLoop = _prevLoopMode == CarouselLoopMode.Continuous && _prevLoop;
                var isContinuousLoop = LoopMode == CarouselLoopMode.Continuous && Loop;
                _prevLoopMode = LoopMode;
                _prevLoop = Loop;

                if (isContinuousLoop)
                {
                    // The clone is shown as soon as continuous looping is on, so a wrap never has
                    // to wait for it to render.
                    _showClone = true;
                }
                else if (wasContinuousLoop)
                {
                    _showClone = false;
                    // If the track was resting on the clone when continuous looping turned off, it
                    // returns to slide 0, since the clone no longer renders.
                    if (_trackIndex >= ItemCount)
                    {
                        _trackIndex = 0;
                    }
                }
            }

            // Keeps the track in step when the parent changes SelectedIndex. It is skipped during
            // a snap and while the track is on the clone: with 3 items, a track at 3 fails 3 < 3
            // and waits for OnTransitionEnd.
            if (!_useOverlayMode && !_isSnapping && _trackIndex != SelectedIndex && _trackIndex < ItemCount)
            {
                _trackIndex = SelectedIndex;
            }

            // Marquee param changes
            if (IsMarquee && _marqueeInitialized)
            {
                // Resends only after InitMarqueeJs has run. The first values go out with the init
                // call itself.
                if (MarqueeSpeed != _prevMarqueeSpeed || MarqueeDirection != _prevMarqueeDirection)
                {
                    _prevMarqueeSpeed = MarqueeSpeed;
                    _prevMarqueeDirection = MarqueeDirection;
                    _ = UpdateMarqueeAsync();
                }
            }
        }

        /// <summary>
        /// Only one init runs per render, chosen by the current mode. A later mode switch is
        /// handled by a later render.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (IsMarquee)
            {
                // Child items register during render, so the marquee waits for a render in which
                // items exist before starting JS.
                if (!_marqueeInitialized && _items.Count > 0)
                {
                    await InitMarqueeJs();
                }
            }
            else if (_useOverlayMode && !_overlayJsInitialized)
            {
                await InitOverlayJs();
            }
            else if (!_useOverlayMode && LoopMode == CarouselLoopMode.Continuous && Loop && !_jsInitialized)
            {
                // Only continuous looping needs the track registered, because that layout relies
                // on OnTransitionEnd to snap back from the clone.
                await InitTrackJs();
            }
        }

        private async Task InitTrackJs()
        {
            // Also reached from ExportGif through its own init call, so the flag stops a second
            // registration.
            if (_jsInitialized) return;

            _jsModule ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCarousel.js");

            // The same reference serves every JS registration of this instance.
            _dotNetRef ??= DotNetObjectReference.Create(this);

            await _jsModule.InvokeVoidAsync("init", _trackId, _dotNetRef);
            _jsInitialized = true;
        }

        private async Task InitMarqueeJs()
        {
            // Runs once. Later speed or direction changes go through UpdateMarqueeAsync.
            if (_marqueeInitialized) return;

            _jsModule ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCarousel.js");

            _dotNetRef ??= DotNetObjectReference.Create(this);

            await _jsModule.InvokeVoidAsync("initMarquee", _marqueeTrackId, _dotNetRef, MarqueeSpeed, MarqueeDirection.ToString());
            _marqueeInitialized = true;
            // Recording the sent values keeps OnParametersSet from resending them right away.
            _prevMarqueeSpeed = MarqueeSpeed;
            _prevMarqueeDirection = MarqueeDirection;
        }

        private async Task UpdateMarqueeAsync()
        {
            // Does nothing before the marquee has been registered.
            if (_jsModule != null && _marqueeInitialized)
            {
                await _jsModule.InvokeVoidAsync("updateMarqueeSpeed", _marqueeTrackId, MarqueeSpeed, MarqueeDirection.ToString());
            }
        }

        private async Task InitOverlayJs()
        {
            // TransitionTo and ExportGif call this too, so the flag keeps the container from being
            // registered twice.
            if (_overlayJsInitialized) return;

            _jsModule ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCarousel.js");

            _dotNetRef ??= DotNetObjectReference.Create(this);

            await _jsModule.InvokeVoidAsync("initOverlay", _containerId, _dotNetRef);
            _overlayJsInitialized = true;
        }

        /// <summary>
        /// Always drops the old timer first. A new one starts only when autoplay is on, the
        /// interval is positive and no hover pause is active.
        /// </summary>
        private void ConfigureAutoPlay()
        {
            _autoPlayTimer?.Dispose();
            _autoPlayTimer = null;

            if (AutoPlay && AutoPlayInterval > 0 && !_isPaused)
            {
                ConfigureAutoPlayForCurrentSlide();
            }
        }

        /// <summary>
        /// Arms a timer for the current slide's own delay. Next re-arms it after each plain move,
        /// and the transition callbacks re-arm it after animated moves.
        /// </summary>
        private void ConfigureAutoPlayForCurrentSlide()
        {
            _autoPlayTimer?.Dispose();
            _autoPlayTimer = null;

            if (!AutoPlay || _isPaused) return;

            int interval;
            if (!IsGifMode)
            {
                if (SelectedIndex >= 0 && SelectedIndex < _items.Count)
                {
                    // A slide's Duration overrides the carousel interval. For example, Duration
                    // 2000 makes that slide advance after 2 seconds, while the others wait
                    // AutoPlayInterval.
                    interval = _items[SelectedIndex].Duration ?? AutoPlayInterval;
                }
                else
                {
                    interval = AutoPlayInterval;
                }
            }
            else
            {
                // GIF frames use their own DelayMs; an index outside the frames falls back to 100
                // ms.
                interval = SelectedIndex >= 0 && SelectedIndex < _gifFrames.Count
                    ? _gifFrames[SelectedIndex].DelayMs
                    : 100;
            }

            // A delay of zero or less arms no timer, so autoplay stays on that slide until
            // something re-arms it.
            if (interval > 0)
            {
                // The callback runs on a thread-pool thread, so Next and the render are marshalled
                // through InvokeAsync. Timeout.Infinite makes the timer fire once.
                _autoPlayTimer = new System.Threading.Timer(_ =>
                {
                    _ = InvokeAsync(() =>
                    {
                        Next();
                        StateHasChanged();
                    });
                }, null, interval, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Also used by the timer and the wheel. It does nothing while the track snaps back or an
        /// overlay transition runs, so fast input cannot skip ahead.
        /// </summary>
        private async void Next()
        {
            if (ItemCount == 0 || _isSnapping || _isTransitioning) return;

            int nextIndex;

            // On the last slide Next either stops, when Loop is false, or wraps to 0.
            if (SelectedIndex >= ItemCount - 1)
            {
                if (!Loop)
                {
                    return;
                }
                nextIndex = 0;

                // Continuous wrap: the track animates forward onto the clone at ItemCount while
                // SelectedIndex already reads 0. With 3 items, _trackIndex becomes 3.
                // OnTransitionEnd then snaps back and re-arms the timer, which is why this path
                // returns early.
                if (!_useOverlayMode && LoopMode == CarouselLoopMode.Continuous)
                {
                    _showClone = true;
                    _trackIndex = ItemCount;
                    SelectedIndex = 0;
                    await SelectedIndexChanged.InvokeAsync(SelectedIndex);
                    UpdatePauseState();
                    return;
                }
            }
            else
            {
                nextIndex = SelectedIndex + 1;
            }

            // In overlay mode SelectedIndex keeps its old value here. OnOverlayTransitionEnd
            // commits the pending index and re-arms autoplay.
            if (_useOverlayMode)
            {
                await TransitionTo(nextIndex);
            }
            else
            {
                // Track layout: the selection and the track move together, and the CSS transition
                // animates the shift.
                SelectedIndex = nextIndex;
                _trackIndex = SelectedIndex;
                await SelectedIndexChanged.InvokeAsync(SelectedIndex);
                UpdatePauseState();
                if (AutoPlay)
                {
                    ConfigureAutoPlayForCurrentSlide();
                }
            }
        }

        /// <summary>
        /// There is no backward clone, so wrapping from slide 0 jumps the track straight to the
        /// last slide.
        /// </summary>
        private async void Previous()
        {
            if (ItemCount == 0 || _isSnapping || _isTransitioning) return;

            var newIndex = SelectedIndex - 1;
            if (newIndex < 0)
            {
                // With 3 slides and Loop on, index 0 goes to 2. With Loop off it stays 0, which
                // matches SelectedIndex and so does nothing.
                newIndex = Loop ? ItemCount - 1 : 0;
            }

            if (newIndex != SelectedIndex)
            {
                if (_useOverlayMode)
                {
                    await TransitionTo(newIndex);
                }
                else
                {
                    SelectedIndex = newIndex;
                    _trackIndex = SelectedIndex;
                    await SelectedIndexChanged.InvokeAsync(SelectedIndex);
                    UpdatePauseState();
                    if (AutoPlay)
                    {
                        ConfigureAutoPlayForCurrentSlide();
                    }
                }
            }
        }

        /// <summary>
        /// Ignores indexes outside the slide range, the current slide, and calls made while an
        /// animation is running.
        /// </summary>
        private async Task GoTo(int index)
        {
            if (index >= 0 && index < ItemCount && index != SelectedIndex && !_isSnapping && !_isTransitioning)
            {
                if (_useOverlayMode)
                {
                    await TransitionTo(index);
                }
                else
                {
                    SelectedIndex = index;
                    _trackIndex = SelectedIndex;
                    await SelectedIndexChanged.InvokeAsync(SelectedIndex);
                    UpdatePauseState();
                    if (AutoPlay)
                    {
                        ConfigureAutoPlayForCurrentSlide();
                    }
                }
            }
        }

        /// <summary>
        /// Works out effect names and speeds for the outgoing and incoming slides, then hands the
        /// animation to JS. _isTransitioning stays true until OnOverlayTransitionEnd resets it,
        /// which blocks all other navigation.
        /// </summary>
        private async Task TransitionTo(int nextIndex)
        {
            if (_isTransitioning) return;
            _isTransitioning = true;
            _pendingSelectedIndex = nextIndex;

            string[] exitEffects;
            string[] enterEffects;
            double exitSpeed;
            double enterSpeed;

            // GIF frames and indexes past the item list have no item settings, so carousel-level
            // effects and TransitionSpeed apply.
            if (IsGifMode || SelectedIndex >= _items.Count || nextIndex >= _items.Count)
            {
                exitEffects = OnExitEffects?.Select(e => e.ToString()).ToArray() ?? Array.Empty<string>();
                enterEffects = OnEnterEffects?.Select(e => e.ToString()).ToArray() ?? Array.Empty<string>();
                exitSpeed = TransitionSpeed;
                enterSpeed = TransitionSpeed;
            }
            else
            {
                var currentItem = _items[SelectedIndex];
                var nextItem = _items[nextIndex];

                // An item's list replaces the carousel's rather than adding to it; a null item
                // list falls back to the carousel list, and if both are null an empty array is
                // sent.
                var exitEffs = currentItem.OnExitEffects ?? OnExitEffects;
                exitEffects = exitEffs?.Select(e => e.ToString()).ToArray() ?? Array.Empty<string>();

                var enterEffs = nextItem.OnEnterEffects ?? OnEnterEffects;
                enterEffects = enterEffs?.Select(e => e.ToString()).ToArray() ?? Array.Empty<string>();

                // On this path the speeds always come from the two items, even when carousel-level
                // effects are in use.
                exitSpeed = currentItem.TransitionSpeed;
                enterSpeed = nextItem.TransitionSpeed;
            }

            // Makes sure the module is loaded and the container is registered, even if this runs
            // before OnAfterRenderAsync has done so.
            await InitOverlayJs();

            await _jsModule!.InvokeVoidAsync(
                "transitionSlides",
                _containerId,
                GetSlideId(SelectedIndex),
                GetSlideId(nextIndex),
                exitEffects,
                enterEffects,
                exitSpeed,
                enterSpeed);
        }

        /// <summary>
        /// Acts only when the track rests on the clone; every other transition end is ignored.
        /// </summary>
        [JSInvokable]
        public async Task OnTransitionEnd()
        {
            if (_trackIndex != ItemCount || _isSnapping) return;
            _isSnapping = true;
            // Transition is turned off before _trackIndex returns to 0, so the jump from the clone
            // to the identical first slide cannot be seen.
            _noTransition = true;
            _trackIndex = 0;

            StateHasChanged();
            // Gives the queued render a chance to apply the no-transition class and the new offset
            // before the reflow call.
            await Task.Yield();

            await _jsModule!.InvokeVoidAsync("forceReflow", _trackId);

            // Animation is turned back on only after the reflow, so the next move animates again.
            _noTransition = false;
            _isSnapping = false;

            UpdatePauseState();
            StateHasChanged();
            if (AutoPlay)
            {
                ConfigureAutoPlayForCurrentSlide();
            }
        }

        /// <summary>
        /// Commits the index stored by TransitionTo and clears the lock, then rebuilds the pause
        /// state and the timer for the new slide.
        /// </summary>
        [JSInvokable]
        public async Task OnOverlayTransitionEnd()
        {
            _isTransitioning = false;

            SelectedIndex = _pendingSelectedIndex;
            await SelectedIndexChanged.InvokeAsync(SelectedIndex);
            UpdatePauseState();

            StateHasChanged();
            if (AutoPlay)
            {
                ConfigureAutoPlayForCurrentSlide();
            }
        }

        /// <summary>
        /// Autoplay is stopped while exporting. _isExporting is cleared by NotifyExportComplete, or
        /// in the catch block if a call throws.
        /// </summary>
        private async Task ExportGif()
        {
            if (_isExporting || ItemCount == 0) return;
            _isExporting = true;
            _autoPlayTimer?.Dispose();
            _autoPlayTimer = null;
            StateHasChanged();

            try
            {
                // The overlay layout exports slides by id, so the container must be registered
                // first.
                if (_useOverlayMode)
                {
                    await InitOverlayJs();
                }
                else
                {
                    _jsModule ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                        "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCarousel.js");
                    _dotNetRef ??= DotNetObjectReference.Create(this);

                    // The track layout needs a registration for export even when continuous
                    // looping never set one up.
                    if (!_jsInitialized && !_overlayJsInitialized)
                    {
                        await _jsModule.InvokeVoidAsync("init", _trackId, _dotNetRef);
                        _jsInitialized = true;
                    }
                }

                // Prepare frame data: element ids and frame delays
                var frames = IsGifMode
                    ? _gifFrames.Select((frame, i) => new { id = _useOverlayMode ? GetSlideId(i) : "", delayMs = frame.DelayMs }).ToArray()
                    : _items.Select((item, i) => new
                    {
                        id = _useOverlayMode ? GetSlideId(i) : "",
                        delayMs = item.Duration ?? AutoPlayInterval
                    }).ToArray();

                // The module receives the container id in overlay mode and the track id otherwise,
                // together with a flag saying which layout applies.
                var targetElementId = _useOverlayMode ? _containerId : _trackId;
                var useOverlayGeometry = _useOverlayMode;

                await _jsModule!.InvokeVoidAsync(
                    "exportGif",
                    targetElementId,
                    frames,
                    useOverlayGeometry,
                    ExportLoop);
            }
            catch (Exception ex)
            {
                // Errors are only written to the console. Clearing the flag re-enables the export
                // button.
                Console.WriteLine($"GIF export error: {ex.Message}");
                _isExporting = false;
                StateHasChanged();
            }
        }

        [JSInvokable]
        public async Task NotifyExportProgress(int percentage)
        {
            // The percentage is forwarded exactly as JS reports it, and only when a handler is
            // attached.
            if (OnExportProgress.HasDelegate) await OnExportProgress.InvokeAsync(percentage);
        }

        [JSInvokable]
        public async Task NotifyExportComplete(string downloadUrl)
        {
            // Export is done, so the button is re-enabled and autoplay, stopped in ExportGif, is
            // re-armed for the current slide.
            _isExporting = false;
            if (AutoPlay) ConfigureAutoPlayForCurrentSlide();
            StateHasChanged();
            if (OnExportComplete.HasDelegate) await OnExportComplete.InvokeAsync(downloadUrl);
        }

        // ===== GIF Import Methods =====

        public async Task ImportGifAsync()
        {
            // A second click during an import is ignored.
            if (_isImporting) return;
            _isImporting = true;
            StateHasChanged();

            try
            {
                _jsModule ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCarousel.js");
                _dotNetRef ??= DotNetObjectReference.Create(this);

                // The result comes back through NotifyGifImported or NotifyGifImportFailed.
                // _isImporting stays set until one of them runs or this call throws.
                await _jsModule.InvokeVoidAsync("triggerGifImport", _containerId, _dotNetRef);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"GIF import error: {ex.Message}");
                _isImporting = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// No StateHasChanged at the start, because this is started from OnParametersSet and a
        /// render follows anyway.
        /// </summary>
        private async Task ImportGifFromSourceAsync()
        {
            if (string.IsNullOrEmpty(GifSource)) return;
            _isImporting = true;

            try
            {
                _jsModule ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/Rennedex.PowerTools.Blazor/js/rennedexCarousel.js");
                _dotNetRef ??= DotNetObjectReference.Create(this);

                // Like the button import, the outcome arrives through NotifyGifImported or
                // NotifyGifImportFailed.
                await _jsModule.InvokeVoidAsync("importGifFromUrl", _containerId, _dotNetRef, GifSource);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"GIF import from source error: {ex.Message}");
                _isImporting = false;
                StateHasChanged();
            }
        }

        public async Task ClearGifImportAsync()
        {
            // Clearing the frames turns GIF mode off at once, so ItemCount returns to the child
            // items and the selection restarts at 0.
            _gifFrames.Clear();
            SelectedIndex = 0;
            _trackIndex = 0;

            if (_jsModule != null)
            {
                try
                {
                    // JS failures while revoking are ignored, so the clear still completes and
                    // raises OnGifCleared.
                    await _jsModule.InvokeVoidAsync("revokeGifUrls", _containerId);
                }
                catch { }
            }

            if (OnGifCleared.HasDelegate) await OnGifCleared.InvokeAsync();

            if (AutoPlay) ConfigureAutoPlayForCurrentSlide();
            StateHasChanged();
        }

        [JSInvokable]
        public async Task NotifyGifImported(string framesJson)
        {
            // Case-insensitive matching accepts any capitalisation of imageUrl and delayMs.
            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            // A JSON null deserializes to null, which becomes an empty list and so leaves GIF mode
            // off.
            _gifFrames = System.Text.Json.JsonSerializer.Deserialize<List<GifFrame>>(framesJson, options) ?? new List<GifFrame>();
            _isImporting = false;

            // Imported frames start from the first frame, with the track reset to match.
            SelectedIndex = 0;
            _trackIndex = 0;

            if (OnGifImported.HasDelegate) await OnGifImported.InvokeAsync();

            // Re-arms autoplay using the first frame's DelayMs, since GIF mode is now on.
            if (AutoPlay) ConfigureAutoPlayForCurrentSlide();
            StateHasChanged();
        }

        [JSInvokable]
        public void NotifyGifImportFailed(string error)
        {
            Console.WriteLine($"GIF import failed: {error}");
            // Only logs the error and re-enables the import button; frames already loaded are
            // kept.
            _isImporting = false;
            StateHasChanged();
        }

        private async void HandleMouseEnter()
        {
            _mouseOver = true;
            // The marquee pauses through JS using the carousel-level PauseOnHover. Other layouts
            // go through UpdatePauseState, where a per-slide setting can override it.
            if (IsMarquee && PauseOnHover && _marqueeInitialized && _jsModule != null)
            {
                try
                {
                    await _jsModule.InvokeVoidAsync("pauseMarquee", _marqueeTrackId);
                }
                catch { }
            }
            else
            {
                UpdatePauseState();
            }
        }

        private async void HandleMouseLeave()
        {
            // Mirrors HandleMouseEnter: the marquee resumes in JS, and other layouts re-evaluate
            // the pause.
            _mouseOver = false;
            if (IsMarquee && PauseOnHover && _marqueeInitialized && _jsModule != null)
            {
                try
                {
                    await _jsModule.InvokeVoidAsync("resumeMarquee", _marqueeTrackId);
                }
                catch { }
            }
            else
            {
                UpdatePauseState();
            }
        }

        private void HandleWheel(WheelEventArgs e)
        {
            // Under autoplay, or with one slide or none, the wheel does not navigate, matching the
            // preventDefault rule in BuildRenderTree.
            if (AutoPlay || ItemCount <= 1)
            {
                return;
            }

            var now = DateTime.UtcNow;
            // Throttles to one step per 300 ms: two wheel events 100 ms apart move one slide, and
            // the second is dropped.
            if ((now - _lastWheelTime).TotalMilliseconds < 300)
            {
                return;
            }
            _lastWheelTime = now;

            // Scrolling down moves forward and scrolling up moves back; a zero DeltaY, such as a
            // pure horizontal scroll, does nothing.
            if (e.DeltaY > 0)
            {
                Next();
            }
            else if (e.DeltaY < 0)
            {
                Previous();
            }
        }

        private void UpdatePauseState()
        {
            // Pause only when autoplay is on, the pointer is over the carousel and the selected
            // slide wants pausing.
            var shouldPause = _mouseOver && EffectivePauseOnHover && AutoPlay;

            // Acts only on a change of state, so repeated hover events do not rebuild the timer.
            if (shouldPause && !_isPaused)
            {
                _isPaused = true;
                _autoPlayTimer?.Dispose();
                _autoPlayTimer = null;
            }
            else if (!shouldPause && _isPaused)
            {
                _isPaused = false;
                // Resuming arms a full new interval for the current slide rather than the time
                // left over.
                ConfigureAutoPlayForCurrentSlide();
            }
        }

        /// <summary>
        /// Stops the timer and the culture subscription, then unregisters each JS-side part that
        /// was initialized. The .NET reference is disposed last, after the module calls.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _autoPlayTimer?.Dispose();

            if (RennedexAppState != null)
            {
                RennedexAppState.CultureChanged -= OnCultureChanged;
            }

            // Unregister overlay containers before module dispose
            if (_jsModule != null)
            {
                // Failures in these calls are ignored, so disposal still reaches the module and
                // the .NET reference.
                try
                {
                    if (_jsInitialized)
                    {
                        await _jsModule.InvokeVoidAsync("dispose", _trackId);
                    }
                    if (_overlayJsInitialized)
                    {
                        await _jsModule.InvokeVoidAsync("dispose", _containerId);
                    }
                    if (_marqueeInitialized)
                    {
                        await _jsModule.InvokeVoidAsync("disposeMarquee", _marqueeTrackId);
                    }
                    // Revoked without a check, because imports can happen in any layout without
                    // setting an init flag.
                    await _jsModule.InvokeVoidAsync("revokeGifUrls", _containerId);
                }
                catch { }

                try
                {
                    await _jsModule.DisposeAsync();
                }
                catch { }
            }

            _dotNetRef?.Dispose();
        }

        /// <summary>
        /// Matches the frame JSON sent to NotifyGifImported. A frame without delayMs keeps the 100
        /// ms default, and one without imageUrl keeps an empty string.
        /// </summary>
        private class GifFrame
        {
            [JsonPropertyName("imageUrl")]
            public string ImageUrl { get; set; } = "";

            [JsonPropertyName("delayMs")]
            public int DelayMs { get; set; } = 100;
        }
    }
}
