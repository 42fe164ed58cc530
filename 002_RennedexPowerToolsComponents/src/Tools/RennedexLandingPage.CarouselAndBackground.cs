/*
 * Renders playback controls for slide carousels and moves each carousel's slide index and play
 * state, which are kept per section id in dictionaries shared with the rest of the component.
 * Button clicks, key presses and throttled wheel events all lead to CarouselStep or
 * CarouselRestart, which write the index and request a rerender. It also builds inline CSS for an
 * image page background and records background edits as undo commands: the enabled toggle is
 * recorded at once, while slider and mode edits use a 500 ms debounce that folds a burst of tweaks
 * into one command. A group of JSInvokable methods lets browser script report image selection,
 * drag moves into sections or grid cells, CSS property edits, alignment and grid column widths,
 * and most of them change _doc and call NotifyDocumentChanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Emits an absolutely positioned bar with restart, previous, play/pause and next buttons and a
    /// counter, each handler closing over this carousel's sectionId, slideCount and cs. Every path
    /// uses the same count of sequence numbers starting at seqStart, because the play/pause state
    /// only changes attribute values and markup, not the element structure, which keeps Blazor's
    /// diffing stable.
    /// </summary>
    private void RenderCarouselPlaybackControls(
        RenderTreeBuilder builder, int seqStart,
        string sectionId, LandingPageCarouselSettings cs,
        int slideCount, int currentIndex, bool isPlaying)
    {
        var seq = seqStart;

        builder.OpenElement(seq++, "div");
        builder.AddAttribute(seq++, "class", "rennedex-lp-carousel-playback");
        builder.AddAttribute(
            seq++, "style",
            "position:absolute;left:50%;bottom:16px;transform:translateX(-50%);" +
            "display:flex;gap:8px;background:rgba(0,0,0,0.55);padding:6px 10px;" +
            "border-radius:24px;z-index:10;");

        builder.OpenElement(seq++, "button");
        builder.AddAttribute(seq++, "type", "button");
        builder.AddAttribute(seq++, "class", "rennedex-lp-carousel-playback-btn");
        builder.AddAttribute(seq++, "title", "Restart");
        builder.AddAttribute(seq++, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            _ => CarouselRestart(sectionId)));
        builder.AddMarkupContent(seq++, "<i class=\"bi bi-skip-backward-fill\"></i>");
        builder.CloseElement();

        builder.OpenElement(seq++, "button");
        builder.AddAttribute(seq++, "type", "button");
        builder.AddAttribute(seq++, "class", "rennedex-lp-carousel-playback-btn");
        builder.AddAttribute(seq++, "title", "Previous");
        // Previous is disabled only when looping is off and the first slide shows; with looping
        // on, CarouselStep wraps to the last slide instead.
        builder.AddAttribute(seq++, "disabled", !cs.Loop && currentIndex == 0);
        builder.AddAttribute(seq++, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            _ => CarouselStep(sectionId, slideCount, cs.Loop, -1)));
        builder.AddMarkupContent(seq++, "<i class=\"bi bi-chevron-left\"></i>");
        builder.CloseElement();

        builder.OpenElement(seq++, "button");
        builder.AddAttribute(seq++, "type", "button");
        builder.AddAttribute(seq++, "class", "rennedex-lp-carousel-playback-btn");
        builder.AddAttribute(seq++, "title", isPlaying ? "Pause" : "Play");
        builder.AddAttribute(seq++, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            _ => CarouselTogglePlay(sectionId, cs)));
        builder.AddMarkupContent(seq++,
            isPlaying ? "<i class=\"bi bi-pause-fill\"></i>" : "<i class=\"bi bi-play-fill\"></i>");
        builder.CloseElement();

        builder.OpenElement(seq++, "button");
        builder.AddAttribute(seq++, "type", "button");
        builder.AddAttribute(seq++, "class", "rennedex-lp-carousel-playback-btn");
        builder.AddAttribute(seq++, "title", "Next");
        // Next is disabled without looping at the last slide; with zero slides, 0 >= -1 also
        // disables it.
        builder.AddAttribute(seq++, "disabled", !cs.Loop && currentIndex >= slideCount - 1);
        builder.AddAttribute(seq++, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this,
                _ => CarouselStep(sectionId, slideCount, cs.Loop, +1)));
        builder.AddMarkupContent(seq++, "<i class=\"bi bi-chevron-right\"></i>");
        builder.CloseElement();

        builder.OpenElement(seq++, "span");
        builder.AddAttribute(seq++, "class", "rennedex-lp-carousel-playback-counter");
        builder.AddAttribute(
            seq++, "style",
            "color:#fff;align-self:center;font-size:12px;padding:0 6px;");
        // The counter is one-based: index 2 of 5 slides shows "3 / 5".
        builder.AddContent(seq++, $"{currentIndex + 1} / {slideCount}");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// A section that was never navigated reads as slide 0.
    /// </summary>
    private int GetCarouselIndex(string sectionId) =>
        _carouselIndex.TryGetValue(sectionId, out var idx) ? idx : 0;

    /// <summary>
    /// Until the user toggles, the play state follows the settings' AutoPlay; after a toggle, the
    /// stored value wins.
    /// </summary>
    private bool GetCarouselIsPlaying(string sectionId, LandingPageCarouselSettings cs) =>
        _carouselPlayState.TryGetValue(sectionId, out var playing) ? playing : cs.AutoPlay;

    /// <summary>
    /// Stores the given index as is, with no range check, and rerenders.
    /// </summary>
    private void OnCarouselIndexChanged(string sectionId, int idx)
    {
        _carouselIndex[sectionId] = idx;
        StateHasChanged();
    }

    /// <summary>
    /// Moves the stored index by delta, either wrapping or clamping, and rerenders; every
    /// navigation input uses it except Home and End.
    /// </summary>
    private void CarouselStep(string sectionId, int slideCount, bool loop, int delta)
    {
        // With no slides there is nothing to step to, and the modulo below would divide by zero.
        if (slideCount <= 0) return;
        var current = GetCarouselIndex(sectionId);
        int next;
        if (loop)
        {
            // C# % keeps the sign of the left operand, so adding slideCount before the second
            // modulo keeps the result non-negative: current 0, delta -1 and 4 slides give (-1 % 4
            // + 4) % 4 = 3.
            next = ((current + delta) % slideCount + slideCount) % slideCount;
        }
        else
        {
            // Without looping the index stops at the ends: on slide 3 of 4 (index 3), +1 stays at
            // 3.
            next = Math.Clamp(current + delta, 0, slideCount - 1);
        }
        _carouselIndex[sectionId] = next;
        StateHasChanged();
    }

    private void CarouselRestart(string sectionId)
    {
        _carouselIndex[sectionId] = 0;
        StateHasChanged();
    }

    /// <summary>
    /// Reads the effective state, including the AutoPlay default, so the first click on an
    /// autoplaying carousel stores false.
    /// </summary>
    private void CarouselTogglePlay(string sectionId, LandingPageCarouselSettings cs)
    {
        var current = GetCarouselIsPlaying(sectionId, cs);
        _carouselPlayState[sectionId] = !current;
        StateHasChanged();
    }

    private void OnCarouselKeyDown(
        KeyboardEventArgs e, string sectionId, int slideCount, bool loop)
    {
        // Matches KeyboardEventArgs.Key values; " " is the space bar. Keys not listed do nothing.
        switch (e.Key)
        {
            case "ArrowRight":
            case "ArrowDown":
            case "PageDown":
            case " ":
                CarouselStep(sectionId, slideCount, loop, +1);
                break;
            case "ArrowLeft":
            case "ArrowUp":
            case "PageUp":
                CarouselStep(sectionId, slideCount, loop, -1);
                break;
            case "Home":
                CarouselRestart(sectionId);
                break;
            case "End":
                // End with no slides leaves the index unchanged.
                if (slideCount > 0)
                {
                    _carouselIndex[sectionId] = slideCount - 1;
                    StateHasChanged();
                }
                break;
        }
    }

    private void OnCarouselWheel(
        WheelEventArgs e, string sectionId, int slideCount, bool loop)
    {
        // Deltas under 1 on both axes are ignored.
        if (Math.Abs(e.DeltaY) < 1 && Math.Abs(e.DeltaX) < 1) return;
        var now = DateTime.UtcNow;
        // Per section, a wheel event within 350 ms of the last accepted one is dropped, and only
        // accepted events update the timestamp, so continuous scrolling advances at most one slide
        // per 350 ms.
        if (_carouselWheelGuard.TryGetValue(sectionId, out var last))
        {
            if ((now - last).TotalMilliseconds < 350) return;
        }
        _carouselWheelGuard[sectionId] = now;

        // The axis with the larger magnitude decides direction, with ties going to vertical:
        // DeltaY 40 and DeltaX -60 give -60, so the carousel steps back one slide.
        var dominant = Math.Abs(e.DeltaY) >= Math.Abs(e.DeltaX) ? e.DeltaY : e.DeltaX;
        int delta = dominant > 0 ? +1 : -1;
        CarouselStep(sectionId, slideCount, loop, delta);
    }

    /// <summary>
    /// Writes the section's "body" field as raw markup in a wrapper tagged with its field key, then
    /// appends the top-level sub-components.
    /// </summary>
    private RenderFragment? RenderCustom(LandingPageSection s) => builder =>
    {
        var bodyHtml = GetFieldValue(s, "body");
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "data-field-key", "body");
        builder.AddMarkupContent(2, bodyHtml);
        builder.CloseElement();
        builder.AddContent(3, RenderSubComponents(s));
    };

    /// <summary>
    /// Only sub-components with no ParentSubComponentId are passed as the top-level list.
    /// </summary>
    private RenderFragment RenderSubComponents(LandingPageSection s) =>
        RenderSubComponentsList(s,
            s.SubComponents.Where(sc => string.IsNullOrEmpty(sc.ParentSubComponentId)).ToList());

    /// <summary>
    /// Enum.TryParse without ignoreCase is case-sensitive here, so "circles" or an unknown name
    /// falls back to Circles.
    /// </summary>
    private static Animation.RennedexBackgroundStyle ParseBgStyle(string styleName)
    {
        return Enum.TryParse<Animation.RennedexBackgroundStyle>(styleName, out var s)
            ? s
            : Animation.RennedexBackgroundStyle.Circles;
    }

    /// <summary>
    /// Returns an empty string unless a background exists, is enabled and is in Image mode.
    /// Otherwise every declaration ends with a semicolon, e.g.
    /// "background-size:cover;background-position:center;...;".
    /// </summary>
    private string GetPreviewBackgroundStyle()
    {
        var bg = _doc.Background;
        if (bg == null || !bg.Enabled || bg.Mode != LandingPageBackgroundMode.Image) return "";

        var cfg = _doc.Background!;
        var parts = new List<string>();
        // The URL is placed inside url('...') as stored.
        if (!string.IsNullOrWhiteSpace(cfg.ImageUrl))
            parts.Add($"background-image:url('{cfg.ImageUrl}')");
        parts.Add($"background-size:{BgEnumToCss(cfg.BackgroundSize, "cover")}");
        parts.Add($"background-position:{BgEnumToCss(cfg.BackgroundPosition, "center")}");
        parts.Add($"background-repeat:{BgEnumToCss(cfg.BackgroundRepeat, "no-repeat")}");
        parts.Add($"background-attachment:{BgEnumToCss(cfg.BackgroundAttachment, "scroll")}");
        if (!string.IsNullOrWhiteSpace(cfg.ImageBackgroundColor))
            parts.Add($"background-color:{cfg.ImageBackgroundColor}");
        return string.Join(";", parts) + ";";
    }

    /// <summary>
    /// Maps PascalCase option names to CSS keywords, e.g. "TopLeft" to "top left"; null or blank
    /// gives the fallback.
    /// </summary>
    private static string BgEnumToCss(string? enumName, string fallback) => enumName switch
    {
        "Cover" => "cover",
        "Contain" => "contain",
        "Auto" => "auto",
        "Center" => "center",
        "Top" => "top",
        "Bottom" => "bottom",
        "Left" => "left",
        "Right" => "right",
        "TopLeft" => "top left",
        "TopRight" => "top right",
        "BottomLeft" => "bottom left",
        "BottomRight" => "bottom right",
        "NoRepeat" => "no-repeat",
        "Repeat" => "repeat",
        "RepeatX" => "repeat-x",
        "RepeatY" => "repeat-y",
        "Space" => "space",
        "Round" => "round",
        "Scroll" => "scroll",
        "Fixed" => "fixed",
        "Local" => "local",
        // The model stores raw CSS (e.g. "cover", "center center", "fixed"): it passes through.
        _ => string.IsNullOrWhiteSpace(enumName) ? fallback : enumName
    };

    /// <summary>
    /// Records the toggle as an undo command right away rather than through the debounce. Push is
    /// used instead of Execute because the change is already applied. Disabling keeps the config
    /// object, so enabling again brings back its earlier settings.
    /// </summary>
    private void OnBackgroundEnabledChanged(bool enabled)
    {
        // Cloned before the change so the command keeps the old state rather than a reference to
        // the object being mutated.
        var before = _doc.Background?.Clone();
        if (enabled)
        {
            // Enabling creates a default config when none exists yet.
            _doc.Background ??= new LandingPageBackgroundConfig();
            _doc.Background.Enabled = true;
        }
        else if (_doc.Background != null)
        {
            _doc.Background.Enabled = false;
        }
        var cmd = new LpChangeBackgroundCommand(before, _doc.Background?.Clone());
        _undoRedo.Push(cmd);
        NotifyDocumentChanged();
    }

    /// <summary>
    /// Each background setter below follows one pattern: ignore when there is no background,
    /// snapshot it once, change one property, then hand off to the debounce.
    /// </summary>
    private void SetBackgroundMode(LandingPageBackgroundMode mode)
    {
        if (_doc.Background == null) return;
        // ??= keeps the snapshot from the first edit of a burst, so later edits inside the
        // debounce window don't replace the undo target.
        _bgBeforeEdit ??= _doc.Background.Clone();
        _doc.Background.Mode = mode;
        OnBackgroundPropertyChanged();
    }

    private void OnBgAnimationStyleChanged(string style)
    {
        if (_doc.Background == null) return;
        _bgBeforeEdit ??= _doc.Background.Clone();
        _doc.Background.AnimationStyle = style;
        OnBackgroundPropertyChanged();
    }

    private void OnBgSpeedChangedSlider(double v)
    {
        if (_doc.Background == null) return;
        _bgBeforeEdit ??= _doc.Background.Clone();
        _doc.Background.Speed = v;
        OnBackgroundPropertyChanged();
    }

    private void OnBgScaleChangedSlider(double v)
    {
        if (_doc.Background == null) return;
        _bgBeforeEdit ??= _doc.Background.Clone();
        _doc.Background.Scale = v;
        OnBackgroundPropertyChanged();
    }

    private void OnBgIntensityChangedSlider(double v)
    {
        if (_doc.Background == null) return;
        _bgBeforeEdit ??= _doc.Background.Clone();
        _doc.Background.Intensity = v;
        OnBackgroundPropertyChanged();
    }

    /// <summary>
    /// Debounces background edits into one undo command. For example, three slider moves 100 ms
    /// apart push a single command 500 ms after the third, with the "before" state from the first
    /// move and the "after" state from the third.
    /// </summary>
    private void OnBackgroundPropertyChanged()
    {
        // Cancelling the previous source stops its pending command, so only the last edit before a
        // 500 ms pause pushes one.
        _bgDebounceTimer?.Cancel();
        _bgDebounceTimer = new CancellationTokenSource();
        var token = _bgDebounceTimer.Token;

        // The "after" snapshot is taken now, not when the timer fires; since any later edit
        // cancels this timer, the timer that does fire holds the latest state.
        var snapshotAfter = _doc.Background?.Clone();
        // The token passed to ContinueWith stops the continuation from running if it is cancelled
        // before it starts; the check inside covers cancellation that arrives later.
        _ = Task.Delay(500, token).ContinueWith(_ =>
        {
            if (!token.IsCancellationRequested)
            {
                // The continuation runs off the component's synchronization context, so the state
                // changes are sent back through InvokeAsync.
                _ = InvokeAsync(() =>
                {
                    // Undo restores the background as it was before the first tweak of this burst.
                    var cmd = new LpChangeBackgroundCommand(_bgBeforeEdit, snapshotAfter);
                    // Cleared so the next burst takes a fresh "before" snapshot.
                    _bgBeforeEdit = null;
                    _undoRedo.Push(cmd);
                    NotifyDocumentChanged();
                    StateHasChanged();
                });
            }
        }, token);

        // Notified at once so the preview updates without waiting for the debounce.
        NotifyDocumentChanged();
    }

    /// <summary>
    /// Adds a slide one Order above the highest existing one, or 0 when the section has none. With
    /// orders 0, 1 and 4, the new slide gets 5 and the caption "Slide 6". Execute applies the add
    /// through the undo stack.
    /// </summary>
    private void AddCarouselImageFromUrl()
    {
        if (_selectedSection == null) return;
        if (string.IsNullOrWhiteSpace(_carouselNewImageUrl)) return;

        var nextOrder = _selectedSection.SubComponents.Count > 0
            ? _selectedSection.SubComponents.Max(c => c.Order) + 1
            : 0;
        var newItem = LandingPageTemplates.CreateCarouselItem(
            nextOrder, _carouselNewImageUrl, $"Slide {nextOrder + 1}", "");
        var cmd = new LpAddSubComponentCommand(_selectedSection.Id, newItem);
        _undoRedo.Execute(cmd, _doc);
        _expandedSections.Add(_selectedSection.Id);
        // Clearing the input means a second click without new text returns early.
        _carouselNewImageUrl = "";
        NotifyDocumentChanged();
    }

    /// <summary>
    /// Called from script when an image is clicked in the canvas. It selects the section or
    /// sub-component, makes sure an ImageSettings entry exists for the field, and points the image
    /// panel at that entry.
    /// </summary>
    [JSInvokable]
    public void OnImageSelected(string sectionId, string fieldKey, string subComponentId)
    {
        var section = _doc.Sections.FirstOrDefault(s => s.Id == sectionId);
        if (section == null) return;

        // A sub-component id takes precedence over the section id when present.
        var selectId = !string.IsNullOrEmpty(subComponentId) ? subComponentId : sectionId;
        // Computed before the selection is overwritten, so the popovers close only when the
        // selection moves to another component or section.
        var changed = _selectedComponentId != selectId || _selectedSectionId != sectionId;

        _selectedSectionId = sectionId;
        _selectedSection = section;
        _selectedComponentId = selectId;
        _selectedFieldKey = string.IsNullOrEmpty(subComponentId) ? fieldKey : null;
        // A sub-component field key is kept only when IsCardSubField accepts it; otherwise it is
        // null.
        _selectedSubFieldKey = !string.IsNullOrEmpty(subComponentId) && IsCardSubField(subComponentId, fieldKey) ? fieldKey : null;
        if (changed)
        {
            _showFontSizePopover = false;
            _showButtonFontSizePopover = false;
            _showTextWidthPopover = false;
            _showGridColsPopover = false;
            _showGridRowsPopover = false;
            _showGridGapPopover = false;
            _showGridWidthPopover = false;
            _showImageUrlPopover = false;
            _showSpacingMarginPopover = false;
            _showSpacingPaddingPopover = false;
            _showImageWidthPopover = false;
            _showImageHeightPopover = false;
        }
        if (_rightPanelCollapsed) _rightPanelCollapsed = false;

        if (!string.IsNullOrEmpty(subComponentId))
        {
            var sub = section.SubComponents.FirstOrDefault(c => c.Id == subComponentId);
            if (sub != null)
            {
                // The dictionary and the entry are created on demand, so selecting an image adds
                // an empty settings entry to the model even if nothing is then edited. If the
                // sub-component is not found, the earlier image selection stays.
                sub.ImageSettings ??= new();
                if (!sub.ImageSettings.TryGetValue(fieldKey, out var imgSettings))
                {
                    imgSettings = new();
                    sub.ImageSettings[fieldKey] = imgSettings;
                }
                _selectedImageFieldKey = fieldKey;
                _selectedImageEntityId = subComponentId;
                _selectedImageSettings = imgSettings;
            }
        }
        else
        {
            section.ImageSettings ??= new();
            if (!section.ImageSettings.TryGetValue(fieldKey, out var imgSettings))
            {
                imgSettings = new();
                section.ImageSettings[fieldKey] = imgSettings;
            }
            _selectedImageFieldKey = fieldKey;
            _selectedImageEntityId = sectionId;
            _selectedImageSettings = imgSettings;
        }

        // Reloads whichever editor tab is open so it shows the new selection.
        if (_sidebarTab == "css") LoadCssEditorContent();
        else if (_sidebarTab == "html" && _htmlEditorMode == "selected") LoadHtmlEditorContent();

        // The rerender is scheduled through InvokeAsync because this runs from a JS interop call.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Finds the first sub-component with the id in any section, detaches it from any grid, and
    /// inserts it into the target section's list at the clamped index. It then renumbers Order to
    /// match list positions.
    /// </summary>
    [JSInvokable]
    public void MoveSubComponent(string subComponentId, string targetSectionId, int targetIndex)
    {
        if (ReadOnly) return;

        LandingPageSubComponent? found = null;
        LandingPageSection? sourceSection = null;
        foreach (var sec in _doc.Sections)
        {
            var found2 = sec.SubComponents.FirstOrDefault(c => c.Id == subComponentId);
            if (found2 != null)
            {
                found = found2;
                sourceSection = sec;
                break;
            }
        }
        if (found == null || sourceSection == null) return;

        var targetSection = _doc.Sections.FirstOrDefault(s => s.Id == targetSectionId);
        if (targetSection == null) return;

        // Clearing the parent makes the item top-level, so a grid child dragged out becomes a
        // normal item in the section.
        found.ParentSubComponentId = null;
        found.CellIndex = 0;

        sourceSection.SubComponents.Remove(found);
        // For a move inside one section, the remove and insert plus the renumbering below are
        // enough.
        if (sourceSection != targetSection)
        {
            for (var i = 0; i < sourceSection.SubComponents.Count; i++)
                sourceSection.SubComponents[i].Order = i;
        }

        // The index counts positions after removal: past the end appends, and negative goes first.
        // Moving the item at 1 to 3 in a list of 4 leaves 3 items, so it lands last.
        var idx = Math.Clamp(targetIndex, 0, targetSection.SubComponents.Count);
        targetSection.SubComponents.Insert(idx, found);
        // Every entry in the target, grid children included, gets its list position as Order.
        for (var i = 0; i < targetSection.SubComponents.Count; i++)
            targetSection.SubComponents[i].Order = i;

        _selectedComponentId = subComponentId;
        _selectedSectionId = targetSectionId;
        _selectedSection = targetSection;
        NotifyDocumentChanged();
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Puts a non-grid sub-component into a given cell of a grid in the target section. Grids
    /// cannot be moved into cells, and an item cannot go into itself.
    /// </summary>
    [JSInvokable]
    public void MoveSubComponentToCell(string subComponentId, string targetSectionId, string gridId, int cellIndex)
    {
        if (ReadOnly) return;

        LandingPageSubComponent? subComp = null;
        LandingPageSection? sourceSection = null;
        foreach (var sec in _doc.Sections)
        {
            var found = sec.SubComponents.FirstOrDefault(c => c.Id == subComponentId);
            if (found != null) { subComp = found; sourceSection = sec; break; }
        }
        if (subComp == null || sourceSection == null) return;
        if (subComp.Id == gridId || subComp.SubComponentType == "Grid") return;

        var targetSection = _doc.Sections.FirstOrDefault(s => s.Id == targetSectionId);
        if (targetSection == null) return;
        var grid = targetSection.SubComponents.FirstOrDefault(c => c.Id == gridId);
        if (grid == null || grid.SubComponentType != "Grid") return;

        subComp.ParentSubComponentId = gridId;
        subComp.CellIndex = cellIndex;

        // Within one section the item keeps its list position; only its parent, cell and Order
        // change.
        if (sourceSection != targetSection)
        {
            sourceSection.SubComponents.Remove(subComp);
            for (var i = 0; i < sourceSection.SubComponents.Count; i++)
                sourceSection.SubComponents[i].Order = i;
            targetSection.SubComponents.Add(subComp);
        }

        // The item goes after the last sibling in that cell: sibling orders 0 and 2 give 3, and an
        // empty cell gives 0.
        var siblings = targetSection.SubComponents
            .Where(c => c.ParentSubComponentId == gridId && c.CellIndex == cellIndex && c.Id != subComp.Id)
            .ToList();
        subComp.Order = siblings.Count > 0 ? siblings.Max(c => c.Order) + 1 : 0;

        _selectedComponentId = subComponentId;
        _selectedSectionId = targetSectionId;
        _selectedSection = targetSection;
        NotifyDocumentChanged();
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Reads the selector's declarations from the global CSS, replaces or appends the property, and
    /// merges the result back. An undo command is created only when the text actually changed,
    /// while the CSS editor reloads either way.
    /// </summary>
    [JSInvokable]
    public void ApplyElementCssProperty(string cssSelector, string cssProperty, string cssValue)
    {
        if (ReadOnly) return;
        var inner = ExtractElementCssFromGlobal(cssSelector);
        inner = UpsertInnerCssProperty(inner, cssProperty, cssValue);
        var updated = MergeElementCssIntoGlobalCss(cssSelector, inner, _doc.GlobalCss);
        if (updated != _doc.GlobalCss)
        {
            var cmd = new LpChangeGlobalCssCommand(_doc.GlobalCss, updated);
            _undoRedo.Execute(cmd, _doc);
            NotifyDocumentChanged();
        }
        LoadCssEditorContent();
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Sets the first matching sub-component's "alignment" field directly, without an undo command.
    /// If that sub-component has no such field, nothing happens and the search stops.
    /// </summary>
    [JSInvokable]
    public void UpdateSubComponentAlignment(string subComponentId, string alignment)
    {
        foreach (var sec in _doc.Sections)
        {
            var sub = sec.SubComponents.FirstOrDefault(s => s.Id == subComponentId);
            if (sub != null)
            {
                var alignField = sub.Fields.FirstOrDefault(f => f.Key == "alignment");
                if (alignField != null)
                {
                    alignField.Value = alignment;
                    NotifyDocumentChanged();
                    if (_sidebarTab == "css") LoadCssEditorContent();
                    _ = InvokeAsync(StateHasChanged);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Stores the CSV string as given, without parsing it, through an undoable field command. A
    /// blank or unchanged value does nothing.
    /// </summary>
    [JSInvokable]
    public void UpdateGridColumnWidths(string subComponentId, string csv)
    {
        if (ReadOnly || string.IsNullOrWhiteSpace(csv)) return;
        foreach (var sec in _doc.Sections)
        {
            var sub = sec.SubComponents.FirstOrDefault(s => s.Id == subComponentId);
            if (sub != null)
            {
                var widthField = sub.Fields.FirstOrDefault(f => f.Key == "column_widths");
                // return here leaves the whole method, not just the loop.
                if (widthField == null) return;
                if (widthField.Value == csv) return;
                var cmd = new LpChangeFieldValueCommand(subComponentId, "column_widths", "Column Widths", widthField.Value ?? "", csv);
                _undoRedo.Execute(cmd, _doc);
                NotifyDocumentChanged();
                _ = InvokeAsync(StateHasChanged);
                break;
            }
        }
    }

    /// <summary>
    /// Replaces every line that holds only this declaration, or appends it. With "  color: red;\n
    /// margin: 0;", color and blue, the result is "  color: blue;\n  margin: 0;". The name must be
    /// followed by optional spaces and a colon, so "color" does not match "color-scheme:". A line
    /// holding two declarations does not match, so the property is appended instead.
    /// </summary>
    private static string UpsertInnerCssProperty(string innerCss, string property, string value)
    {
        var pattern = $@"(?m)^\s*{Regex.Escape(property)}\s*:[^;\n]*;?\s*$";
        var replacement = $"  {property}: {value};";
        if (Regex.IsMatch(innerCss, pattern))
            return Regex.Replace(innerCss, pattern, replacement);
        // Appended on a new line after trimming trailing whitespace; an empty input yields just
        // the declaration.
        return !string.IsNullOrWhiteSpace(innerCss) ? innerCss.TrimEnd() + "\n" + replacement : replacement;
    }

    /// <summary>
    /// Looks for "selector {" with exactly one space and counts braces from the opening one to find
    /// its matching close, so nested braces stay inside the result: "h1 { color: red; }" gives
    /// "color: red;". Unbalanced braces take the rest of the text.
    /// </summary>
    private static string ExtractInnerCssFromEditorContent(string content, string selector)
    {
        var blockStart = content.IndexOf(selector + " {", StringComparison.Ordinal);
        if (blockStart >= 0)
        {
            var braceOpen = content.IndexOf('{', blockStart);
            if (braceOpen >= 0)
            {
                var depth = 0;
                var end = content.Length;
                for (var i = braceOpen; i < content.Length; i++)
                {
                    if (content[i] == '{') depth++;
                    else if (content[i] == '}') depth--;
                    if (depth == 0) { end = i; break; }
                }
                return content[(braceOpen + 1)..end].Trim();
            }
        }
        var lines = content.Split('\n')
            .Where(l => !l.TrimStart().StartsWith("/*") && !string.IsNullOrWhiteSpace(l))
            .Select(l => "  " + l.Trim());
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Image settings edits only notify; no undo command is created.
    /// </summary>
    private void OnImageSettingsChanged()
    {
        NotifyDocumentChanged();
    }

    /// <summary>
    /// Finds the selected image field on the selected section, or on the sub-component with that
    /// id, checking the section id before searching each section's sub-components. It then opens
    /// the library and writes the picked URL into that field.
    /// </summary>
    private void OpenSelectedImageFromLibrary()
    {
        if (_selectedImageFieldKey == null || _selectedImageEntityId == null) return;

        LandingPageField? field = null;
        LandingPageSubComponent? ownerSub = null;
        foreach (var sec in _doc.Sections)
        {
            if (sec.Id == _selectedImageEntityId)
            {
                field = sec.Fields.FirstOrDefault(f => f.Key == _selectedImageFieldKey);
                break;
            }
            var sub = sec.SubComponents.FirstOrDefault(c => c.Id == _selectedImageEntityId);
            if (sub != null)
            {
                ownerSub = sub;
                field = sub.Fields.FirstOrDefault(f => f.Key == _selectedImageFieldKey);
                break;
            }
        }
        if (field == null) return;

        // Copies hold the found field and owner for the callback, which runs later when a URL is
        // picked.
        var capturedField = field;
        var capturedSub = ownerSub;
        OpenImageLibrary("bgimage-props", (url) =>
        {
            OnFieldChanged(capturedField, url);
            // Only Image sub-components get dimension detection; section fields do not.
            if (capturedSub is { SubComponentType: "Image" })
                _ = DetectImageDimensionsAsync(capturedSub, url);
            StateHasChanged();
        });
    }

    /// <summary>
    /// The "src" field is looked up when a URL is picked, and the pick is ignored if the image has
    /// none.
    /// </summary>
    private void OpenImageFromLibrary(LandingPageSubComponent img)
    {
        OpenImageLibrary("image-src", (url) =>
        {
            var srcField = img.Fields.FirstOrDefault(f => f.Key == "src");
            if (srcField == null)
                return;
            _ = ApplyImageFromLibraryAsync(img, srcField, url);
        });
    }

    /// <summary>
    /// Asks ConfirmDiscardIsaiSourceAsync first; if it returns false, the popover closes and the
    /// field stays as it was.
    /// </summary>
    private async Task ApplyImageFromLibraryAsync(LandingPageSubComponent img, LandingPageField field, string url)
    {
        if (!await ConfirmDiscardIsaiSourceAsync(img, "src", url))
        {
            _showImageUrlPopover = false;
            StateHasChanged();
            return;
        }

        OnFieldChanged(field, url);
        _showImageUrlPopover = false;
        StateHasChanged();
        // Dimensions are detected after the rerender, so the new URL shows before detection
        // finishes.
        await DetectImageDimensionsAsync(img, url);
    }

    private void ToggleImageUrlPopover()
    {
        _showImageUrlPopover = !_showImageUrlPopover;
        StateHasChanged();
    }
}
