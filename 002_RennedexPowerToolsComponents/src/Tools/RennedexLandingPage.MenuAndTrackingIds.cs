/*
 * Editor-side logic for the landing page designer's menu, anchor tracking ids, tree-node renaming
 * and tabs. Menu handlers write straight into _doc.Menu or its items and then call
 * NotifyDocumentChanged, while the style builders read EffectiveMenu to produce inline and
 * container-scoped CSS. An anchor menu item is tied to a section or sub-component through
 * LinkedComponentId plus a tracking id stored on that component. The id can be typed in or chosen
 * with a JS anchor picker that calls back into OnMenuAnchorPicked. Section and sub-component
 * renames share _renamingTreeNodeId and _renameDraft, so only one node is renamed at a time. Tab
 * switching and closing keep per-tab state through SaveTabState and RestoreTabState, and closing a
 * page drops other tabs' menu inheritance pointers to it.
 */
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Text;
using System.Text.RegularExpressions;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Inline style for a single menu item link: the menu-level item indent (plus the
    /// active indent for the active item) and, for the active item, its background,
    /// font color and font style.
    /// </summary>
    private string BuildMenuItemLinkStyle(bool isActive)
    {
        var m = EffectiveMenu();
        var sb = new StringBuilder();
        // The indent is the item indent plus, for the active item only, the extra active indent,
        // on top of a fixed base of 12. For example, ItemLeftPaddingPx 8 and ActiveLeftPaddingPx 4
        // give padding-left:24px for the active item and 20px for the others.
        var pad = m.ItemLeftPaddingPx + (isActive ? m.ActiveLeftPaddingPx : 0);
        // When the sum is zero or negative, no padding declaration is emitted at all, so whatever
        // padding the stylesheet gives the link stays in force.
        if (pad > 0) sb.Append($"padding-left:{12 + pad}px;");
        if (isActive)
        {
            // Colors are written only when set, so blank values leave the menu's normal colors.
            // The active font style text is appended last through BuildFontStyleCss.
            if (!string.IsNullOrWhiteSpace(m.ActiveBackgroundColor)) sb.Append($"background-color:{m.ActiveBackgroundColor};");
            if (!string.IsNullOrWhiteSpace(m.ActiveFontColor)) sb.Append($"color:{m.ActiveFontColor};");
            sb.Append(BuildFontStyleCss(m.ActiveFontStyle));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Turns a free-form style phrase into CSS declarations by looking for keywords as whole words.
    /// For example, "Bold Italic" becomes font-style:italic;font-weight:bold; and "600 oblique"
    /// becomes font-style:oblique;font-weight:600;. Null, blank and "normal" yield an empty string,
    /// as does a phrase with no recognized keyword.
    /// </summary>
    private static string BuildFontStyleCss(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var normalized = value.Trim().ToLowerInvariant();
        if (normalized == "normal") return "";

        var sb = new StringBuilder();
        // Italic wins over oblique when both appear. The \b anchors stop words that merely contain
        // a keyword from matching.
        if (Regex.IsMatch(normalized, @"\bitalic\b")) sb.Append("font-style:italic;");
        else if (Regex.IsMatch(normalized, @"\boblique\b")) sb.Append("font-style:oblique;");

        // A numeric weight from 100 to 900 in hundreds takes priority over the weight keywords,
        // and only its first occurrence is used. Bolder and lighter are tested before bold, though
        // the word boundaries already stop bold from matching inside bolder.
        var weightMatch = Regex.Match(normalized, @"\b([1-9]00)\b");
        if (weightMatch.Success) sb.Append($"font-weight:{weightMatch.Value};");
        else if (Regex.IsMatch(normalized, @"\bbolder\b")) sb.Append("font-weight:bolder;");
        else if (Regex.IsMatch(normalized, @"\blighter\b")) sb.Append("font-weight:lighter;");
        else if (Regex.IsMatch(normalized, @"\bbold\b")) sb.Append("font-weight:bold;");

        return sb.ToString();
    }

    /// <summary>
    /// Produces container-query rules that apply when the frame's container is at most BreakpointPx
    /// wide. Because this is an interpolated verbatim string, every CSS brace is doubled and only
    /// {bp} is substituted. Left menus collapse to a hamburger top bar or a sticky bottom bar,
    /// depending on the mobile-mode class on the viewport frame. Top menus always become a
    /// hamburger bar. In both hamburger layouts the item list stays hidden until the frame also
    /// carries rennedex-lp-menu-open.
    /// </summary>
    private string BuildMenuScopedCss()
    {
        var bp = EffectiveMenu().BreakpointPx;
        return $@"
@container (max-width: {bp}px) {{
    /* LeftMenu + Hamburger → top bar with unfoldable menu */
    .rennedex-lp-viewport-frame.rennedex-lp-menu-layout-left.rennedex-lp-menu-mobile-hamburger {{
        display: flex !important; flex-direction: column !important;
        grid-template-columns: 1fr !important; grid-template-areas: none !important;
    }}
    .rennedex-lp-viewport-frame.rennedex-lp-menu-layout-left.rennedex-lp-menu-mobile-hamburger > .rennedex-lp-page-content {{
        display: block !important; min-width: 0; width: 100%;
    }}
    .rennedex-lp-viewport-frame.rennedex-lp-menu-layout-left.rennedex-lp-menu-mobile-hamburger .rennedex-lp-menu-left {{
        width: 100% !important; min-height: 0 !important; height: 56px; flex-direction: row;
        overflow: visible; position: relative; flex-shrink: 0; grid-area: auto !important;
    }}
    .rennedex-lp-viewport-frame.rennedex-lp-menu-layout-left.rennedex-lp-menu-mobile-hamburger .rennedex-lp-menu-left .rennedex-lp-menu-hamburger {{ display: flex; }}
    .rennedex-lp-viewport-frame.rennedex-lp-menu-layout-left.rennedex-lp-menu-mobile-hamburger .rennedex-lp-menu-left .rennedex-lp-menu-items {{
        display: none; position: absolute; top: 100%; left: 0; right: 0; flex-direction: column;
        background: inherit; padding: 8px; z-index: 50; box-shadow: 0 4px 12px rgba(0,0,0,0.15);
    }}
    .rennedex-lp-viewport-frame.rennedex-lp-menu-layout-left.rennedex-lp-menu-mobile-hamburger.rennedex-lp-menu-open .rennedex-lp-menu-items {{ display: flex; }}

    /* LeftMenu + BottomBar → menu pinned to bottom (sticky in production scroll, end of frame in editor) */
    .rennedex-lp-viewport-frame.rennedex-lp-menu-layout-left.rennedex-lp-menu-mobile-bottombar {{
        display: flex !important; flex-direction: column !important;
        grid-template-columns: 1fr !important; grid-template-areas: none !important;
    }}
    .rennedex-lp-viewport-frame.rennedex-lp-menu-layout-left.rennedex-lp-menu-mobile-bottombar > .rennedex-lp-page-content {{
        display: block !important; min-width: 0; width: 100%; order: 1;
    }}
    .rennedex-lp-viewport-frame.rennedex-lp-menu-layout-left.rennedex-lp-menu-mobile-bottombar .rennedex-lp-menu-left {{
        order: 2; width: 100% !important; min-height: 0 !important; height: 64px;
        position: sticky; bottom: 0;
        flex-direction: row; border-top: 1px solid rgba(0,0,0,0.08); padding: 4px 0 !important;
        grid-area: auto !important; flex-shrink: 0; box-sizing: border-box;
    }}
    .rennedex-lp-viewport-frame.rennedex-lp-menu-layout-left.rennedex-lp-menu-mobile-bottombar .rennedex-lp-menu-left .rennedex-lp-menu-hamburger {{ display: none; }}
    .rennedex-lp-viewport-frame.rennedex-lp-menu-layout-left.rennedex-lp-menu-mobile-bottombar .rennedex-lp-menu-left .rennedex-lp-menu-items {{
        display: flex; flex-direction: row; justify-content: space-around; width: 100%; gap: 0;
    }}
    .rennedex-lp-viewport-frame.rennedex-lp-menu-layout-left.rennedex-lp-menu-mobile-bottombar .rennedex-lp-menu-left .rennedex-lp-menu-item a {{
        flex-direction: column; gap: 2px; padding: 4px 8px; text-align: center; font-size: 0.75rem;
    }}
    .rennedex-lp-viewport-frame.rennedex-lp-menu-layout-left.rennedex-lp-menu-mobile-bottombar .rennedex-lp-menu-left .rennedex-lp-menu-icon {{ font-size: 1.2rem; }}

    /* TopMenu → hamburger topbar with unfoldable menu (regardless of MobileMode since TopMenu is already horizontal) */
    .rennedex-lp-viewport-frame.rennedex-lp-menu-layout-top .rennedex-lp-menu-top {{ position: relative; }}
    .rennedex-lp-viewport-frame.rennedex-lp-menu-layout-top .rennedex-lp-menu-top .rennedex-lp-menu-hamburger {{ display: flex; }}
    .rennedex-lp-viewport-frame.rennedex-lp-menu-layout-top .rennedex-lp-menu-top .rennedex-lp-menu-items {{
        display: none; position: absolute; top: 100%; left: 0; right: 0; flex-direction: column;
        background: inherit; padding: 8px; z-index: 50; box-shadow: 0 4px 12px rgba(0,0,0,0.15);
    }}
    .rennedex-lp-viewport-frame.rennedex-lp-menu-layout-top.rennedex-lp-menu-open .rennedex-lp-menu-top .rennedex-lp-menu-items {{ display: flex; }}
}}
";
    }

    /// <summary>
    /// Layout and mobile mode arrive as the dropdown's display labels and are mapped back to enum
    /// values before storing.
    /// </summary>
    private void OnPageLayoutChanged(string label)
    {
        _doc.Menu.Layout = LabelToLayout(label);
        NotifyDocumentChanged();
    }

    private void OnMenuMobileModeChanged(string label)
    {
        _doc.Menu.MobileMode = LabelToMobileMode(label);
        NotifyDocumentChanged();
    }

    private void OnMenuBreakpointChanged(double v)
    {
        // The slider value is truncated to an int and clamped, so 200 becomes 320 and 1500 becomes
        // 1400. This is the BreakpointPx that BuildMenuScopedCss reads.
        _doc.Menu.BreakpointPx = Math.Clamp((int)v, 320, 1400);
        NotifyDocumentChanged();
    }

    /// <summary>
    /// These one-line setters store the value straight into the menu and then notify. The cast
    /// truncates doubles toward zero, so 12.9 becomes 12.
    /// </summary>
    private void OnMenuWidthChanged(double v) { _doc.Menu.WidthPx = (int)v; NotifyDocumentChanged(); }
    private void OnMenuHeightChanged(double v) { _doc.Menu.HeightPx = (int)v; NotifyDocumentChanged(); }
    private void OnMenuPaddingChanged(double v) { _doc.Menu.PaddingPx = (int)v; NotifyDocumentChanged(); }
    private void OnMenuMarginChanged(double v) { _doc.Menu.MarginPx = (int)v; NotifyDocumentChanged(); }
    private void OnMenuFontSizeChanged(double v) { _doc.Menu.FontSizePx = (int)v; NotifyDocumentChanged(); }
    private void OnMenuFontStyleChanged(string v) { _doc.Menu.FontStyle = v; NotifyDocumentChanged(); }
    private void OnMenuFontColorChanged(string? v) { _doc.Menu.FontColor = v; NotifyDocumentChanged(); }
    private void OnMenuBackgroundColorChanged(string? v) { _doc.Menu.BackgroundColor = v; NotifyDocumentChanged(); }
    private void OnMenuLinkTargetChanged(string v) { _doc.Menu.LinkTarget = v; NotifyDocumentChanged(); }
    private void OnMenuStickyChanged(bool v) { _doc.Menu.Sticky = v; NotifyDocumentChanged(); }
    private void OnMenuHeaderAboveChanged(bool v) { _doc.Menu.HeaderAboveLeftMenu = v; NotifyDocumentChanged(); }
    private void OnMenuItemLeftPaddingChanged(double v) { _doc.Menu.ItemLeftPaddingPx = (int)v; NotifyDocumentChanged(); }
    private void OnMenuActiveHighlightEnabledChanged(bool v) { _doc.Menu.ActiveHighlightEnabled = v; NotifyDocumentChanged(); }
    private void OnMenuActiveFontStyleChanged(string v) { _doc.Menu.ActiveFontStyle = v; NotifyDocumentChanged(); }
    private void OnMenuActiveFontColorChanged(string? v) { _doc.Menu.ActiveFontColor = v; NotifyDocumentChanged(); }
    private void OnMenuActiveBackgroundColorChanged(string? v) { _doc.Menu.ActiveBackgroundColor = v; NotifyDocumentChanged(); }
    private void OnMenuActiveLeftPaddingChanged(double v) { _doc.Menu.ActiveLeftPaddingPx = (int)v; NotifyDocumentChanged(); }

    /// <summary>
    /// Rebuilds the label of the current choice in the same "Inherit from: title" form that
    /// MenuSourceOptions produces, so the dropdown can show it as selected. It searches all open
    /// tabs, not only MenuSourceCandidateTabs. A blank source id, or one whose tab is not open,
    /// falls back to the self label.
    /// </summary>
    private string CurrentMenuSourceLabel()
    {
        var srcId = _doc.Menu.MenuSourcePageId;
        if (string.IsNullOrWhiteSpace(srcId)) return _menuSourceSelfLabel;
        var src = _tabs.FirstOrDefault(t => t.Document.Id == srcId);
        if (src == null) return _menuSourceSelfLabel;
        var title = src.Document.Metadata.Title;
        return "Inherit from: " + (string.IsNullOrWhiteSpace(title) ? "(untitled page)" : title);
    }

    /// <summary>
    /// Option labels are derived from page titles, not ids, and OnMenuSourceChanged reverses this
    /// mapping by title. Two candidates with the same title therefore produce identical options and
    /// resolve to the first of them.
    /// </summary>
    private List<string> MenuSourceOptions()
    {
        var opts = new List<string> { _menuSourceSelfLabel };
        foreach (var t in MenuSourceCandidateTabs())
        {
            var title = t.Document.Metadata.Title;
            opts.Add("Inherit from: " + (string.IsNullOrWhiteSpace(title) ? "(untitled page)" : title));
        }
        return opts;
    }

    private void OnMenuSourceChanged(string label)
    {
        // A blank label or the self label clears inheritance.
        if (string.IsNullOrWhiteSpace(label) || label == _menuSourceSelfLabel)
        {
            _doc.Menu.MenuSourcePageId = null;
        }
        else if (label.StartsWith("Inherit from: ", StringComparison.Ordinal))
        {
            // Strips the prefix and looks for a candidate whose display title, with the same
            // "(untitled page)" fallback, equals the rest. No match stores null, meaning no
            // inheritance. A label without the prefix leaves the current source id untouched but
            // still notifies.
            var name = label["Inherit from: ".Length..];
            var match = MenuSourceCandidateTabs().FirstOrDefault(t =>
            {
                var title = t.Document.Metadata.Title;
                return (string.IsNullOrWhiteSpace(title) ? "(untitled page)" : title) == name;
            });
            _doc.Menu.MenuSourcePageId = match?.Document.Id;
        }
        NotifyDocumentChanged();
    }

    private void AddMenuItem()
    {
        // New items go after the current highest Order rather than at Count, so gaps are
        // tolerated. For example, orders 0, 1 and 3 give Order 4 and the label "Item 5".
        var nextOrder = _doc.Menu.Items.Count == 0 ? 0 : _doc.Menu.Items.Max(i => i.Order) + 1;
        var item = new LandingPageMenuItem { Label = $"Item {nextOrder + 1}", Order = nextOrder };
        _doc.Menu.Items.Add(item);
        // Marks the new item as the one being edited.
        _editingMenuItemId = item.Id;
        NotifyDocumentChanged();
    }

    private void RemoveMenuItem(string id)
    {
        _doc.Menu.Items.RemoveAll(i => i.Id == id);
        if (_editingMenuItemId == id) _editingMenuItemId = null;
        // Re-pack orders so nothing has a gap.
        var o = 0;
        // Renumbers in current order from 0, so removing the middle of 0, 1, 2 leaves 0, 1. An id
        // that matches nothing still triggers the renumber and the notification.
        foreach (var item in _doc.Menu.Items.OrderBy(i => i.Order)) item.Order = o++;
        NotifyDocumentChanged();
    }

    /// <summary>
    /// Moves an item delta places in display order (negative means earlier) by swapping it with the
    /// item at the target slot of the sorted list. It then renumbers every item 0..n-1, which also
    /// removes any gaps. An unknown id, or a target outside the list, returns without notifying.
    /// </summary>
    private void MoveMenuItem(string id, int delta)
    {
        var ordered = _doc.Menu.Items.OrderBy(i => i.Order).ToList();
        var index = ordered.FindIndex(i => i.Id == id);
        if (index < 0) return;
        var target = index + delta;
        if (target < 0 || target >= ordered.Count) return;
        (ordered[index], ordered[target]) = (ordered[target], ordered[index]);
        for (var i = 0; i < ordered.Count; i++) ordered[i].Order = i;
        NotifyDocumentChanged();
    }

    private void OnMenuItemLabelChanged(LandingPageMenuItem item, string v) { item.Label = v; NotifyDocumentChanged(); }
    private void OnMenuItemIconChanged(LandingPageMenuItem item, string v) { item.Icon = v; NotifyDocumentChanged(); }

    private void OnMenuItemLinkTypeChanged(LandingPageMenuItem item, string label)
    {
        item.LinkType = LabelToMenuLinkType(label);
        // Switching the link kind invalidates the prior target — clear both fields so the
        // picker below is forced to produce a fresh, valid pair.
        item.LinkTarget = "";
        item.LinkedComponentId = "";
        NotifyDocumentChanged();
    }

    private void OnMenuItemLinkTargetChanged(LandingPageMenuItem item, string v)
    {
        // Other link types take the value as typed, no binding to track.
        if (item.LinkType != MenuLinkType.Anchor)
        {
            item.LinkTarget = v;
            NotifyDocumentChanged();
            return;
        }

        // Anchors are stored without surrounding spaces or leading '#', so " #Hero " becomes
        // "Hero". FindByTrackingId compares case-insensitively.
        var trimmed = (v ?? "").Trim().TrimStart('#');

        // A known tracking id binds the item to that component. An unknown id on an item
        // that is already bound renames the bound component's tracking id; otherwise the
        // value is just stored as typed.
        var match = FindByTrackingId(trimmed);
        if (match != null)
        {
            // The binding follows the component's id. LinkTarget keeps the typed casing even if
            // the component's tracking id differs only in case.
            item.LinkedComponentId = match.Value.Id;
            item.LinkTarget = trimmed;
        }
        else if (!string.IsNullOrEmpty(item.LinkedComponentId) && !string.IsNullOrEmpty(trimmed))
        {
            // Bound to a component whose id was manually edited to something new — that's a
            // deliberate rename of the tracked target, not a stale value to ignore.
            ApplyTrackingIdToComponent(item.LinkedComponentId, trimmed);
            item.LinkTarget = trimmed;
        }
        else
        {
            // Reached for unbound items with unknown text, and for any empty input. On a bound
            // item, clearing the text empties LinkTarget but keeps LinkedComponentId.
            item.LinkTarget = trimmed;
        }
        NotifyDocumentChanged();
    }

    /// <summary>
    /// Only one anchor picker is open at a time, tracked by _activeAnchorPickerMenuItemId. Toggling
    /// the item whose picker is open disposes it. Opening for another item first disposes the
    /// current picker, then initialises one for this item. Nothing happens until the JS module is
    /// loaded.
    /// </summary>
    private async Task ToggleAnchorPicker(LandingPageMenuItem item)
    {
        if (_jsModule == null) return;
        if (_activeAnchorPickerMenuItemId == item.Id)
        {
            await _jsModule.InvokeVoidAsync("disposeAnchorPicker", _editorId);
            _activeAnchorPickerMenuItemId = null;
        }
        else
        {
            if (_activeAnchorPickerMenuItemId != null)
                await _jsModule.InvokeVoidAsync("disposeAnchorPicker", _editorId);
            await _jsModule.InvokeVoidAsync("initAnchorPicker", _editorId, item.Id);
            _activeAnchorPickerMenuItemId = item.Id;
        }
    }

    /// <summary>
    /// Called from script when a target is chosen in the picker. A sub-component id takes
    /// precedence over its section id. If the target has no tracking id yet, one is generated and
    /// written onto the component, so the item and the component share the same id. Unknown menu
    /// item ids and an empty target are ignored.
    /// </summary>
    [JSInvokable]
    public void OnMenuAnchorPicked(string menuItemId, string sectionId, string subComponentId, string existingTrackingId)
    {
        var item = _doc.Menu.Items.FirstOrDefault(m => m.Id == menuItemId);
        if (item == null) return;

        var targetId = !string.IsNullOrEmpty(subComponentId) ? subComponentId : sectionId;
        if (string.IsNullOrEmpty(targetId)) return;

        var tid = (existingTrackingId ?? "").Trim();
        if (string.IsNullOrEmpty(tid))
        {
            tid = GenerateTrackingId(targetId);
            ApplyTrackingIdToComponent(targetId, tid);
        }

        item.LinkedComponentId = targetId;
        item.LinkTarget = tid;

        // Clearing the active picker id means the next toggle initialises a picker rather than
        // disposing one.
        _activeAnchorPickerMenuItemId = null;
        NotifyDocumentChanged();
        // Because this runs from a JS interop call, the re-render is queued through InvokeAsync
        // and the returned task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Builds a readable, unique id from the component's label, or from its type name when the
    /// label is blank. For example, a section labelled "Hero" gets "hero", or "hero-3" if "hero"
    /// and "hero-2" are already used. Unknown ids, and labels that slugify to nothing, use the stem
    /// "anchor".
    /// </summary>
    private string GenerateTrackingId(string componentId)
    {
        var stem = "anchor";
        var sec = _doc.Sections.FirstOrDefault(s => s.Id == componentId);
        if (sec != null) stem = SlugifyTrackingId(string.IsNullOrWhiteSpace(sec.Label) ? sec.SectionType.ToString() : sec.Label);
        else
        {
            var sub = _doc.Sections.SelectMany(s => s.SubComponents).FirstOrDefault(c => c.Id == componentId);
            if (sub != null) stem = SlugifyTrackingId(string.IsNullOrWhiteSpace(sub.Label) ? sub.SubComponentType : sub.Label);
        }
        if (string.IsNullOrWhiteSpace(stem)) stem = "anchor";

        // Uniqueness is checked case-insensitively against every section and sub-component
        // tracking id, matching how FindByTrackingId compares.
        var taken = new HashSet<string>(AllTrackingIds(), StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(stem)) return stem;
        var n = 2;
        while (taken.Contains($"{stem}-{n}")) n++;
        return $"{stem}-{n}";
    }

    /// <summary>
    /// Lower-cases the text and keeps letters and digits, including non-ASCII ones accepted by
    /// char.IsLetterOrDigit. Each run of other characters becomes one hyphen. Leading runs are
    /// dropped because the builder is still empty, and a trailing hyphen is removed. So "  Our
    /// Team! " becomes "our-team" and "!!!" becomes empty.
    /// </summary>
    private static string SlugifyTrackingId(string? s)
    {
        var sb = new StringBuilder();
        var t = (s ?? "").Trim().ToLowerInvariant();
        for (var i = 0; i < t.Length; i++)
        {
            var ch = t[i];
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
        }
        while (sb.Length > 0 && sb[sb.Length - 1] == '-') sb.Length--;
        return sb.ToString();
    }

    /// <summary>
    /// Yields lazily, each section before its sub-components, skipping blank ids. Duplicates are
    /// passed through.
    /// </summary>
    private IEnumerable<string> AllTrackingIds()
    {
        foreach (var s in _doc.Sections)
        {
            if (!string.IsNullOrWhiteSpace(s.TrackingId)) yield return s.TrackingId;
            foreach (var c in s.SubComponents)
                if (!string.IsNullOrWhiteSpace(c.TrackingId)) yield return c.TrackingId;
        }
    }

    /// <summary>
    /// Section ids are searched before sub-component ids. An id matching neither is a silent no-op.
    /// </summary>
    private void ApplyTrackingIdToComponent(string componentId, string trackingId)
    {
        var sec = _doc.Sections.FirstOrDefault(s => s.Id == componentId);
        if (sec != null) { sec.TrackingId = trackingId; return; }
        var sub = _doc.Sections.SelectMany(s => s.SubComponents).FirstOrDefault(c => c.Id == componentId);
        if (sub != null) sub.TrackingId = trackingId;
    }

    /// <summary>
    /// Resolves a tracking id, with spaces and '#' stripped, to the first section whose id matches
    /// case-insensitively, or else the first such sub-component. Kind is "section" or "element",
    /// and Label falls back to the type name. Empty input returns null.
    /// </summary>
    private (string Id, string Kind, string Label)? FindByTrackingId(string? trackingId)
    {
        var t = (trackingId ?? "").Trim().TrimStart('#');
        if (string.IsNullOrEmpty(t)) return null;
        var sec = _doc.Sections.FirstOrDefault(s => string.Equals(s.TrackingId, t, StringComparison.OrdinalIgnoreCase));
        if (sec != null) return (sec.Id, "section", string.IsNullOrWhiteSpace(sec.Label) ? sec.SectionType.ToString() : sec.Label);
        var sub = _doc.Sections.SelectMany(s => s.SubComponents).FirstOrDefault(c => string.Equals(c.TrackingId, t, StringComparison.OrdinalIgnoreCase));
        if (sub != null) return (sub.Id, "element", string.IsNullOrWhiteSpace(sub.Label) ? sub.SubComponentType : sub.Label);
        return null;
    }

    /// <summary>The actual current label/type of the section or sub-component a menu item is bound to — null if the binding is gone (deleted component).</summary>
    private string? GetBoundComponentLabel(string? componentId)
    {
        if (string.IsNullOrEmpty(componentId)) return null;
        var sec = _doc.Sections.FirstOrDefault(s => s.Id == componentId);
        if (sec != null) return string.IsNullOrWhiteSpace(sec.Label) ? sec.SectionType.ToString() : sec.Label;
        var sub = _doc.Sections.SelectMany(s => s.SubComponents).FirstOrDefault(c => c.Id == componentId);
        if (sub != null) return string.IsNullOrWhiteSpace(sub.Label) ? sub.SubComponentType : sub.Label;
        return null;
    }

    /// <summary>
    /// Enter commits the tab rename. Escape abandons it by clearing the editing id and re-rendering
    /// without touching the document. Other keys are ignored here.
    /// </summary>
    private void OnTabRenameKeyDown(KeyboardEventArgs e, LandingPageTab tab)
    {
        if (e.Key == "Enter") CommitTabRename(tab);
        else if (e.Key == "Escape") { _editingTabIdValue = null; StateHasChanged(); }
    }

    // ── Naming: sections / sub-components ────────────────────────────────────

    private void BeginSectionRename(LandingPageSection sec)
    {
        // Read-only designers never enter rename mode. The draft is a copy, so the label changes
        // only on commit. The focus flag asks for the rename input to be focused after this
        // render.
        if (ReadOnly) return;
        _renamingTreeNodeId = sec.Id;
        _renameDraft = sec.Label ?? string.Empty;
        _focusRenameInputOnNextRender = true;
        StateHasChanged();
    }

    private void CommitSectionRename(LandingPageSection sec)
    {
        // Ignores a commit for a node that is no longer being renamed, such as a second commit
        // after Enter or Escape has already ended the rename.
        if (_renamingTreeNodeId != sec.Id) return;
        var trimmed = _renameDraft.Trim();
        // A blank draft ends rename mode but keeps the previous label.
        if (!string.IsNullOrEmpty(trimmed)) sec.Label = trimmed;
        _renamingTreeNodeId = null;
        NotifyDocumentChanged();
    }

    private void OnSectionRenameKeyDown(KeyboardEventArgs e, LandingPageSection sec)
    {
        if (e.Key == "Enter") CommitSectionRename(sec);
        else if (e.Key == "Escape") { _renamingTreeNodeId = null; StateHasChanged(); }
    }

    /// <summary>
    /// Mirrors BeginSectionRename. Because sections and sub-components share _renamingTreeNodeId
    /// and _renameDraft, starting one rename replaces any other in progress.
    /// </summary>
    private void BeginSubComponentRename(LandingPageSubComponent sc)
    {
        if (ReadOnly) return;
        _renamingTreeNodeId = sc.Id;
        _renameDraft = sc.Label ?? string.Empty;
        _focusRenameInputOnNextRender = true;
        StateHasChanged();
    }

    private void CommitSubComponentRename(LandingPageSubComponent sc)
    {
        // Same guard and blank-draft rule as CommitSectionRename.
        if (_renamingTreeNodeId != sc.Id) return;
        var trimmed = _renameDraft.Trim();
        if (!string.IsNullOrEmpty(trimmed)) sc.Label = trimmed;
        _renamingTreeNodeId = null;
        NotifyDocumentChanged();
    }

    private void OnSubComponentRenameKeyDown(KeyboardEventArgs e, LandingPageSubComponent sc)
    {
        if (e.Key == "Enter") CommitSubComponentRename(sc);
        else if (e.Key == "Escape") { _renamingTreeNodeId = null; StateHasChanged(); }
    }

    private void SwitchTab(Guid tabId)
    {
        // Reselecting the active tab is a no-op, so its state is not saved and restored for
        // nothing.
        if (tabId == _activeTabId) return;
        // Save the old tab's state before switching and restore the new tab's afterwards,
        // so switching away and back doesn't forget what you'd selected.
        SaveTabState();
        _activeTabId = tabId;
        RestoreTabState();
        StateHasChanged();
    }

    private void CloseTab(Guid tabId)
    {
        // Can't close the last remaining tab — a designer always needs one.
        if (_tabs.Count <= 1) return;

        var index = _tabs.FindIndex(t => t.Id == tabId);
        // An unknown tab id does nothing.
        if (index < 0) return;

        var tab = _tabs[index];
        // Page tabs are counted separately. A non-Page tab can be closed whenever another tab
        // remains, but the last Page tab cannot, even if other tabs exist.
        if (tab.Document.Behavior == LandingPageBehavior.Page && _tabs.Count(t => t.Document.Behavior == LandingPageBehavior.Page) <= 1)
        {
            return; // can't close the last remaining page tab — the designer needs at least one to edit
        }
        // The id is captured before removal so that inheritance pointers to it can be cleared
        // below.
        var closingDocId = tab.Document.Id;
        _tabs.Remove(tab);

        // Drop any other tab's menu-inheritance pointer at the page being closed, so
        // those tabs don't silently inherit a nonexistent menu after the switch.
        foreach (var otherTab in _tabs)
        {
            if (otherTab.Document.Menu.MenuSourcePageId == closingDocId)
                otherTab.Document.Menu.MenuSourcePageId = null;
        }
        // Focus moves only when the active tab closes: to the tab that slid into its index, or to
        // the new last tab if it was last. For example, closing active B in A, B, C activates C,
        // and closing active C activates B. The new tab's state is restored without saving the
        // closed tab's, which is discarded.
        if (tabId == _activeTabId)
        {
            _activeTabId = _tabs[Math.Min(index, _tabs.Count - 1)].Id;
            RestoreTabState();
        }
        NotifyDocumentChanged();
    }
}
