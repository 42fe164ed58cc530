/*
 * Part of a landing-page editor component that builds the text of its CSS editor for whatever is
 * selected, and reads, replaces and removes rules inside the document's single GlobalCss string.
 * Rules are located either by brace matching after "selector {" or by named marker comments.
 * LoadCssEditorContent fills _cssEditorContent from stored CSS, or writes a placeholder and sets
 * _needsAsyncCssLoad; LoadElementCssFromDomAsync later rewrites the content from computed browser
 * styles using the _elementSelector and header line left behind. Each rewrite bumps
 * _cssEditorVersion. The rest handles the background editor's snapshot, live-apply, save and
 * cancel cycle, the JSInvokable selection and text callbacks, and formatting calls sent through
 * _jsModule.
 */
#pragma warning disable BL0006 // Do not use RenderTree types

using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Removes the exact prefix from each line that starts with it and leaves other lines as they
    /// are. For example, "    a\n  b" with indent "    " gives "a\n  b", because the second line
    /// has only two spaces. Lines are split on '\n' only, so a '\r' stays at the end of each line.
    /// </summary>
    private static string StripLeadingIndent(string text, string indent)
    {
        // An empty indent would match every line and remove nothing, so the text is returned as
        // is; null text is also returned unchanged.
        if (string.IsNullOrEmpty(indent) || string.IsNullOrEmpty(text))
            return text;

        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].StartsWith(indent, System.StringComparison.Ordinal))
                lines[i] = lines[i][indent.Length..];
        }
        return string.Join("\n", lines);
    }

    private void LoadCssEditorContent()
    {
        // Reset before branching, so that the page-level branch leaves no selector and the async
        // loader returns early.
        _elementSelector = "";
        var sb = new System.Text.StringBuilder();
        // True when a field is selected, or a sub-component other than the section itself;
        // selecting the section root leaves this false and falls through to the section branch.
        var isElementLevel = _selectedSection is not null && (
            _selectedFieldKey is not null ||
            (_selectedComponentId is not null && _selectedComponentId != _selectedSectionId));

        // Prefer CSS that was explicitly selected via CSS picker.
        if (!string.IsNullOrEmpty(_pickedCssSelector))
        {
            _elementSelector = _pickedCssSelector;
            // Cleared first and set again only on the fallback path, so a value left from an
            // earlier selection cannot trigger a DOM load.
            _needsAsyncCssLoad = false;
            sb.AppendLine($"/* ── Element: {_pickedCssSelector} ── */");
            // Lookup order: the marker-wrapped block saved from an earlier editor edit, then a
            // plain rule found by brace matching, then a placeholder that is filled in from the
            // DOM later.
            var marked = GetMarkedCssBlock(_pickedCssSelector);
            if (marked != null)
                sb.AppendLine(marked);
            else
            {
                var extracted = ExtractSelectorBlockFromGlobal(_pickedCssSelector);
                if (!string.IsNullOrWhiteSpace(extracted))
                    sb.AppendLine(extracted);
                else
                {
                    sb.AppendLine("/* Loading applied styles... */");
                    // The placeholder stays in the editor until LoadElementCssFromDomAsync
                    // replaces _cssEditorContent.
                    _needsAsyncCssLoad = true;
                }
            }
        }
        else if (isElementLevel)
        {
            if (_selectedComponentId is not null && _selectedSection is not null
                && _selectedComponentId != _selectedSectionId)
            {
                // If the id is not among this section's sub-components, nothing is appended, so
                // the editor shows only an empty string.
                var sub = _selectedSection.SubComponents.FirstOrDefault(s => s.Id == _selectedComponentId);
                if (sub is not null)
                {
                    // The header label falls back from Label to the type name, then to "Element".
                    var label = sub.Label ?? sub.SubComponentType ?? "Element";
                    // The same attribute selector form is used by GetSubTypeForSelector's regex,
                    // LoadElementCssFromDomAsync and the width popover, so they all find the same
                    // rule.
                    _elementSelector = $"[data-subcomponent-id=\"{sub.Id}\"]";
                    _needsAsyncCssLoad = false;
                    sb.AppendLine($"/* ── {label} ─────────────────────────── */");

                    // Tier 1: user-edited CSS with markers (persisted in GlobalCss)
                    var marked = GetMarkedCssBlock(_elementSelector);
                    if (marked != null)
                    {
                        sb.AppendLine(marked);
                    }
                    else
                    {
                        // Tier 2: extract from synthetic/auto-generated CSS in GlobalCss
                        var extracted = ExtractSelectorBlockFromGlobal(_elementSelector);
                        if (!string.IsNullOrWhiteSpace(extracted))
                        {
                            sb.AppendLine(extracted);
                        }
                        else
                        {
                            // Tier 3: lazy-load from DOM on tab switch (async)
                            sb.AppendLine("/* Loading applied styles... */");
                            _needsAsyncCssLoad = true;
                        }
                    }
                }
            }
            else if (_selectedFieldKey is not null && _selectedSection is not null)
            {
                // The field selector is a descendant selector scoped to the section, so a field
                // key used in several sections still targets only this one.
                _elementSelector = $"[data-section-id=\"{_selectedSection.Id}\"] [data-field-key=\"{_selectedFieldKey}\"]";
                sb.AppendLine($"/* ── Field: {_selectedFieldKey} ────────────────── */");
                var extracted = ExtractSelectorBlockFromGlobal(_elementSelector);
                // Fields never take the DOM path; when no rule exists, a commented-out empty rule
                // is shown as a starting point.
                sb.AppendLine(!string.IsNullOrWhiteSpace(extracted) ? extracted : $"/* {_elementSelector} {{ }} */");
            }
        }
        else if (_selectedSection is not null && _selectedComponentId == _selectedSectionId)
        {
            // Section root element is selected; include section-specific CSS plus relevant element rules.
            _elementSelector = $"[data-section-id=\"{_selectedSection.Id}\"]";
            // Only a placeholder is written here; the async loader then gathers the section's own
            // computed style plus those of its Text, Button and Image sub-components.
            sb.AppendLine($"/* ── Section: {_selectedSection.Label} ─────────── */");
            sb.AppendLine("/* Loading section + element styles... */");
            _needsAsyncCssLoad = true;
        }
        else
        {
            // Page-level CSS editing
            sb.AppendLine("/* ── Page CSS ────────────────────── */");
            // Page mode shows GlobalCss verbatim, followed by each section's classes and custom
            // CSS in Order; sections with neither are skipped.
            sb.AppendLine(_doc.GlobalCss);
            foreach (var sec in _doc.Sections.OrderBy(s => s.Order))
            {
                if (string.IsNullOrWhiteSpace(sec.CssClass) && string.IsNullOrWhiteSpace(sec.CustomCss))
                    continue;

                sb.AppendLine();
                sb.AppendLine($"/* ── Section: {sec.Label} ────────── */");
                if (!string.IsNullOrWhiteSpace(sec.CssClass))
                    sb.AppendLine($"/* Classes: {sec.CssClass} */");
                if (!string.IsNullOrWhiteSpace(sec.CustomCss))
                    sb.AppendLine(sec.CustomCss);
            }
        }
        // The version counter is bumped on every rebuild, including when the text is unchanged.
        _cssEditorContent = sb.ToString();
        _cssEditorVersion++;
    }

    /// <summary>
    /// Extracts the body of a specific selector rule from GlobalCss using brace-matching.
    /// Returns only the declarations inside the { } for the given selector.
    /// </summary>
    private string ExtractElementCssFromGlobal(string selector)
    {
        // Shared brace-matching reader. It finds the first "selector {" (exactly one space before
        // the brace), then walks from that brace, counting nesting, until the depth returns to
        // zero.
        var css = _doc.GlobalCss;
        if (string.IsNullOrWhiteSpace(css))
            return "";

        // Find the selector followed by a space then an opening brace
        var searchToken = selector + " {";
        // Ordinal search for the first occurrence only; a rule written as "selector{" with no
        // space is not found, and later duplicates are ignored.
        var ruleStart = css.IndexOf(searchToken, StringComparison.Ordinal);
        if (ruleStart < 0)
            return "";

        var openBrace = css.IndexOf('{', ruleStart);
        if (openBrace < 0)
            return "";

        // Example: for ".a { x { } }" the depth goes 1, 2, 1, 0, so end lands on the last brace
        // and nested blocks stay inside the result.
        var depth = 0;
        var end = openBrace;
        for (int i = openBrace; i < css.Length; i++)
        {
            if (css[i] == '{') depth++;
            else if (css[i] == '}') depth--;
            if (depth == 0) { end = i; break; }
        }

        // If the braces never balance, end is still openBrace and an empty string is returned
        // instead of a partial body.
        if (end == openBrace)
            return "";

        // Only the trimmed declarations between the braces are returned; the selector and the
        // outer braces are dropped.
        return css[(openBrace + 1)..end].Trim();
    }

    /// <summary>Returns the full CSS block <c>selector { declarations }</c> for display.</summary>
    private string ExtractSelectorBlockFromGlobal(string selector)
    {
        var decls = ExtractElementCssFromGlobal(selector);
        // Rewraps the declarations in the same "selector {\n…\n}" layout that
        // MergeElementCssIntoGlobalCss writes; an empty or missing rule yields "" so callers can
        // try the next fallback.
        return string.IsNullOrWhiteSpace(decls) ? "" : selector + " {\n" + decls + "\n}";
    }

    /// <summary>Merges a CSS rule into GlobalCss, replacing any existing rule for that selector.</summary>
    private static string MergeElementCssIntoGlobalCss(string selector, string rules, string existingGlobalCss)
    {
        // The new rule always uses the "selector {" form, so the same token search can find it
        // again later.
        var newBlock = selector + " {\n" + rules.Trim() + "\n}";

        var searchToken = selector + " {";
        // Only the first matching rule is replaced; any later duplicates stay in place.
        var ruleStart = existingGlobalCss.IndexOf(searchToken, StringComparison.Ordinal);
        if (ruleStart >= 0)
        {
            var depth = 0;
            var openBrace = existingGlobalCss.IndexOf('{', ruleStart);
            if (openBrace < 0)
                return existingGlobalCss + "\n" + newBlock;

            var end = openBrace;
            for (int i = openBrace; i < existingGlobalCss.Length; i++)
            {
                if (existingGlobalCss[i] == '{') depth++;
                else if (existingGlobalCss[i] == '}') depth--;
                if (depth == 0) { end = i; break; }
            }
            // Splices the new block over the old range, from the start of the selector up to and
            // including its closing brace, keeping the text on both sides as it was.
            return existingGlobalCss[..ruleStart] + newBlock + existingGlobalCss[(end + 1)..];
        }

        // When nothing matches, the rule is appended after a blank line, or becomes the entire
        // stylesheet if GlobalCss is blank.
        return string.IsNullOrWhiteSpace(existingGlobalCss)
            ? newBlock
            : existingGlobalCss.TrimEnd() + "\n\n" + newBlock;
    }

    /// <summary>Removes a selector rule from GlobalCss.</summary>
    private static string RemoveElementCssFromGlobal(string selector, string existingGlobalCss)
    {
        // Uses the same first-match and brace-depth rules as the merge; when no rule is found, the
        // input is returned unchanged.
        var searchToken = selector + " {";
        var ruleStart = existingGlobalCss.IndexOf(searchToken, StringComparison.Ordinal);
        if (ruleStart < 0) return existingGlobalCss;

        var depth = 0;
        var openBrace = existingGlobalCss.IndexOf('{', ruleStart);
        if (openBrace < 0) return existingGlobalCss;

        var end = openBrace;
        for (int i = openBrace; i < existingGlobalCss.Length; i++)
        {
            if (existingGlobalCss[i] == '{') depth++;
            else if (existingGlobalCss[i] == '}') depth--;
            if (depth == 0) { end = i; break; }
        }

        // The joined result is trimmed, so removing the first or last rule leaves no stray blank
        // lines at either end.
        return (existingGlobalCss[..ruleStart] + existingGlobalCss[(end + 1)..]).Trim();
    }

    /// <summary>
    /// Counts non-blank lines only; for example, "a\n\n b" gives 2. Blank or null input gives 0.
    /// </summary>
    private int CountCssLines(string css)
    {
        if (string.IsNullOrWhiteSpace(css)) return 0;
        return css.Split('\n').Count(l => !string.IsNullOrWhiteSpace(l));
    }

    // ── Marked CSS block helpers ──
    // Blocks are wrapped in marker comments so CSS Editor edits persist back to GlobalCss.
    // Marker comments are invisible to the browser CSSOM enumeration.

    private static string MarkerStart(string selector) => "/* ═══ rennedex-element: " + selector + " ═══ */";
    /// <summary>
    /// The start and end markers both embed the selector, so blocks for different selectors cannot
    /// close each other's ranges.
    /// </summary>
    private static string MarkerEnd(string selector) => "/* ═══ end-rennedex-element: " + selector + " ═══ */";

    /// <summary>Returns the inner CSS content of a marked block for <paramref name="selector"/>, or null if none exists.</summary>
    private string? GetMarkedCssBlock(string selector)
    {
        // Marked blocks take priority over brace-matched rules in LoadCssEditorContent, since they
        // hold what the user last saved from the editor.
        var css = _doc.GlobalCss;
        var start = css.IndexOf(MarkerStart(selector), StringComparison.Ordinal);
        if (start < 0) return null;
        var contentStart = start + MarkerStart(selector).Length;
        // The end marker is searched only after the start marker; a start with no matching end
        // counts as no block.
        var end = css.IndexOf(MarkerEnd(selector), contentStart, StringComparison.Ordinal);
        if (end < 0) return null;
        return css[contentStart..end].Trim();
    }

    /// <summary>Replaces/adds a marked block for <paramref name="selector"/> inside <paramref name="existingGlobalCss"/>.</summary>
    private static string SetMarkedCssBlock(string selector, string content, string existingGlobalCss)
    {
        // The block is laid out as start marker, trimmed content and end marker, each on its own
        // line.
        var block = $"{MarkerStart(selector)}\n{content.Trim()}\n{MarkerEnd(selector)}";
        var start = existingGlobalCss.IndexOf(MarkerStart(selector), StringComparison.Ordinal);
        if (start >= 0)
        {
            // If a start marker has no end marker, the replace branch is skipped and a second
            // block is appended at the end.
            var end = existingGlobalCss.IndexOf(MarkerEnd(selector), start, StringComparison.Ordinal);
            if (end >= 0)
            {
                // Replaces everything from the start marker through the end of the end marker,
                // then trims the whole stylesheet.
                return (existingGlobalCss[..start] + block + existingGlobalCss[(end + MarkerEnd(selector).Length)..]).Trim();
            }
        }
        // New block — append at end
        return string.IsNullOrWhiteSpace(existingGlobalCss)
            ? block
            : existingGlobalCss.TrimEnd() + "\n\n" + block;
    }

    /// <summary>Removes the marked block for <paramref name="selector"/> from <paramref name="existingGlobalCss"/>.</summary>
    private static string RemoveMarkedCssBlock(string selector, string existingGlobalCss)
    {
        // Removal needs both markers; if either is missing, the input is returned unchanged.
        var start = existingGlobalCss.IndexOf(MarkerStart(selector), StringComparison.Ordinal);
        if (start < 0) return existingGlobalCss;
        var end = existingGlobalCss.IndexOf(MarkerEnd(selector), start, StringComparison.Ordinal);
        if (end < 0) return existingGlobalCss;
        return (existingGlobalCss[..start] + existingGlobalCss[(end + MarkerEnd(selector).Length)..]).Trim();
    }

    /// <summary>
    /// Fills in the placeholder that LoadCssEditorContent left by asking the JS module for each
    /// element's style template. It keeps the earlier header line and then re-renders through
    /// InvokeAsync, because it may finish after awaits outside the render flow.
    /// </summary>
    private async Task LoadElementCssFromDomAsync()
    {
        // With no JS module, or no selector (page mode), there is nothing to query.
        if (_jsModule is null || string.IsNullOrEmpty(_elementSelector)) return;

        // Derive subType from selector
        var subType = GetSubTypeForSelector(_elementSelector) ?? "";

        var headerLine = _cssEditorContent?.Split('\n').FirstOrDefault(l => l.StartsWith("/* ──")) ?? "";
        var sb = new System.Text.StringBuilder();
        if (!string.IsNullOrEmpty(headerLine)) sb.AppendLine(headerLine);

        // For Section: load self-rule + each sub-element rule
        if (subType == "Section" && _selectedSection is not null)
        {
            sb.AppendLine("/* Computed styles — edit to override: */");
            sb.AppendLine();

            string? selfStyle;
            // A failure for the section's own style is treated as empty, so the sub-component
            // styles are still loaded.
            try { selfStyle = await _jsModule.InvokeAsync<string>("getElementStyleTemplate", _editorId, _elementSelector, "Section"); }
            catch { selfStyle = ""; }
            if (!string.IsNullOrWhiteSpace(selfStyle)) sb.AppendLine(selfStyle.Trim());

            // Sub-components are visited in Order; only Text, Button and Image types are queried,
            // and one that fails is skipped without stopping the loop.
            foreach (var sc in _selectedSection.SubComponents.OrderBy(c => c.Order))
            {
                if (sc.SubComponentType is not ("Text" or "Button" or "Image")) continue;
                var scSelector = $"[data-subcomponent-id=\"{sc.Id}\"]";
                string? scStyle;
                try { scStyle = await _jsModule.InvokeAsync<string>("getElementStyleTemplate", _editorId, scSelector, sc.SubComponentType); }
                catch { continue; }
                if (!string.IsNullOrWhiteSpace(scStyle))
                {
                    sb.AppendLine();
                    sb.AppendLine($"/* {sc.Label ?? sc.SubComponentType} */");
                    sb.AppendLine(scStyle.Trim());
                }
            }
        }
        else
        {
            string? style;
            // Here a failed call returns without touching the editor, so the "Loading…"
            // placeholder stays as it was.
            try { style = await _jsModule.InvokeAsync<string>("getElementStyleTemplate", _editorId, _elementSelector, subType); }
            catch { return; }

            if (!string.IsNullOrWhiteSpace(style))
            {
                sb.AppendLine("/* Computed styles — edit to override: */");
                sb.AppendLine();
                sb.Append(style.Trim());
            }
            else
            {
                // When no computed style comes back, an empty rule for the selector is shown so
                // the user has something to edit.
                sb.AppendLine($"{_elementSelector} {{");
                sb.AppendLine("}");
            }
        }

        _cssEditorContent = sb.ToString();
        _cssEditorVersion++;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Maps a selector to the sub-component type passed to getElementStyleTemplate. A sub-component
    /// id that matches in any section returns that sub-component's type; otherwise any selector
    /// containing data-section-id, including field selectors, counts as "Section". All other
    /// selectors give null.
    /// </summary>
    private string? GetSubTypeForSelector(string selector)
    {
        // Check for sub-component match
        var scMatch = System.Text.RegularExpressions.Regex.Match(selector, @"\[data-subcomponent-id=""([^""]+)""\]");
        if (scMatch.Success)
        {
            var scId = scMatch.Groups[1].Value;
            foreach (var sec in _doc.Sections)
            {
                var sc = sec.SubComponents.FirstOrDefault(s => s.Id == scId);
                if (sc is not null) return sc.SubComponentType;
            }
        }
        // Check for section match
        if (selector.Contains("data-section-id")) return "Section";
        return null;
    }

    /// <summary>
    /// Opens the background editor for a section and snapshots the current values, so CancelBgImage
    /// can restore them.
    /// </summary>
    private void OpenBackgroundImagePicker(LandingPageSection sec)
    {
        _rawHtmlSection = sec;
        // Missing fields fall back to "", "cover", "no-repeat" and "center" respectively.
        _bgImageUrl = sec.Fields.FirstOrDefault(f => f.Key == "bgImage")?.Value ?? "";
        var fieldColor = sec.Fields.FirstOrDefault(f => f.Key == "bgColor")?.Value ?? "";
        // A bgColor field takes precedence over the section's BackgroundColor property, which is
        // used only when the field is blank.
        _bgColor = string.IsNullOrWhiteSpace(fieldColor)
            ? sec.BackgroundColor ?? ""
            : fieldColor;
        _bgSize = sec.Fields.FirstOrDefault(f => f.Key == "bgSize")?.Value ?? "cover";
        _bgRepeat = sec.Fields.FirstOrDefault(f => f.Key == "bgRepeat")?.Value ?? "no-repeat";
        _bgPosition = sec.Fields.FirstOrDefault(f => f.Key == "bgPosition")?.Value ?? "center";
        // These originals are not changed again until the editor is reopened; Cancel writes them
        // back through ApplyBgEditsLive.
        _bgOriginalImageUrl = _bgImageUrl;
        _bgOriginalColor = _bgColor;
        _bgOriginalSize = _bgSize;
        _bgOriginalRepeat = _bgRepeat;
        _bgOriginalPosition = _bgPosition;
        _showBgImageEditor = true;
    }

    /// <summary>
    /// Upserts one field on the section being edited. A blank value deletes every field with that
    /// key instead of storing an empty string.
    /// </summary>
    private void SetBgField(string key, string label, LandingPageFieldType type, string value)
    {
        if (_rawHtmlSection == null) return;
        if (string.IsNullOrWhiteSpace(value))
        {
            _rawHtmlSection.Fields.RemoveAll(f => f.Key == key);
            return;
        }
        var existing = _rawHtmlSection.Fields.FirstOrDefault(f => f.Key == key);
        if (existing == null)
        {
            // New fields take the given label and field type; existing fields keep theirs and only
            // their value changes.
            existing = new LandingPageField { Key = key, Label = label, FieldType = type };
            _rawHtmlSection.Fields.Add(existing);
        }
        existing.Value = value;
    }

    /// <summary>
    /// Writes all five background values onto the section at once, for a live preview. It
    /// re-renders but does not raise NotifyDocumentChanged; only SaveBgImage does that.
    /// </summary>
    private void ApplyBgEditsLive()
    {
        if (_rawHtmlSection == null) return;
        SetBgField("bgImage", "Background Image", LandingPageFieldType.Image, _bgImageUrl ?? "");
        SetBgField("bgColor", "Background Color", LandingPageFieldType.Color, _bgColor ?? "");
        SetBgField("bgSize", "Background Size", LandingPageFieldType.PlainText, _bgSize ?? "");
        SetBgField("bgRepeat", "Background Repeat", LandingPageFieldType.PlainText, _bgRepeat ?? "");
        SetBgField("bgPosition", "Background Position", LandingPageFieldType.PlainText, _bgPosition ?? "");
        StateHasChanged();
    }

    /// <summary>
    /// The snapshot is restored before _rawHtmlSection is cleared, because ApplyBgEditsLive returns
    /// early when no section is set.
    /// </summary>
    private void CancelBgImage()
    {
        _bgImageUrl = _bgOriginalImageUrl;
        _bgColor = _bgOriginalColor;
        _bgSize = _bgOriginalSize;
        _bgRepeat = _bgOriginalRepeat;
        _bgPosition = _bgOriginalPosition;
        ApplyBgEditsLive();
        _showBgImageEditor = false;
        _rawHtmlSection = null;
    }

    /// <summary>
    /// Applies the final values, then notifies of the document change, before the editor is closed
    /// and the section reference cleared.
    /// </summary>
    private void SaveBgImage()
    {
        if (_rawHtmlSection == null) return;
        ApplyBgEditsLive();
        NotifyDocumentChanged();
        _showBgImageEditor = false;
        _rawHtmlSection = null;
    }

    // ── JSInvokable callbacks ──

    [JSInvokable]
    public void OnInlineTextChanged(string sectionId, string fieldKey, string newHtml, string subComponentId)
    {
        var section = _doc.Sections.FirstOrDefault(s => s.Id == sectionId);
        if (section is null) return;

        // Drag-handle markup is removed before storing, so it is never saved into the field value.
        var cleanHtml = StripDragHandles(newHtml);

        // Sub-component field
        if (!string.IsNullOrEmpty(subComponentId))
        {
            var sc = section.SubComponents.FirstOrDefault(c => c.Id == subComponentId);
            if (sc is not null)
            {
                var scField = sc.Fields.FirstOrDefault(f => f.Key == fieldKey);
                if (scField is not null)
                {
                    // The command targets the sub-component's id and not the section's; the label
                    // falls back to the key, and a null old value is stored as "".
                    _undoRedo.Execute(new LpChangeFieldValueCommand(sc.Id, fieldKey, scField.Label ?? fieldKey, scField.Value ?? "", cleanHtml), _doc);
                    NotifyDocumentChanged();
                }
            }
            return;
        }

        var field = section.Fields.FirstOrDefault(f => f.Key == fieldKey);
        if (field is not null)
        {
            _undoRedo.Execute(new LpChangeFieldValueCommand(section.Id, fieldKey, field.Label ?? fieldKey, field.Value ?? "", cleanHtml), _doc);
            NotifyDocumentChanged();
        }
    }

    /// <summary>
    /// Null or empty HTML is returned unchanged without running the regex.
    /// </summary>
    private static string StripDragHandles(string html)
        => string.IsNullOrEmpty(html) ? html : _dragHandleRegex.Replace(html, string.Empty);

    /// <summary>
    /// Called from JS when an element is clicked. It updates the selection fields, closes popovers
    /// if the selection moved, opens the right panel and refreshes whichever editor tab is showing.
    /// </summary>
    [JSInvokable]
    public void OnFieldSelected(string sectionId, string fieldKey, string subComponentId)
    {
        // Computed before the fields are overwritten, comparing the old selection with the new
        // one. A sub-component click has a null field key, so moving between two sub-components of
        // the same section does not count as a change.
        var sectionChanged = _selectedSectionId != sectionId
            || _selectedFieldKey != (string.IsNullOrEmpty(subComponentId) ? fieldKey : null);

        _selectedSectionId = sectionId;
        _selectedSection = _doc.Sections.FirstOrDefault(s => s.Id == sectionId);
        _selectedFieldKey = string.IsNullOrEmpty(subComponentId) ? fieldKey : null;
        // A plain field click selects the section itself as the component, which later sends
        // LoadCssEditorContent into its field branch.
        if (!string.IsNullOrEmpty(subComponentId))
            _selectedComponentId = subComponentId;
        else
            _selectedComponentId = sectionId;

        // Track which card sub-field was selected (for element-mode CSS loading)
        _selectedSubFieldKey = !string.IsNullOrEmpty(subComponentId) && IsCardSubField(subComponentId, fieldKey)
            ? fieldKey
            : null;

        // Close all popovers when selection actually changes
        if (sectionChanged)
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

        // Expand the right sidebar if it was collapsed
        if (_rightPanelCollapsed)
            _rightPanelCollapsed = false;

        // Auto-refresh CSS editor if currently showing
        if (_sidebarTab == "css")
            LoadCssEditorContent();

        // Auto-refresh HTML editor if it's in "Selected Element" mode
        else if (_sidebarTab == "html" && _htmlEditorMode == "selected")
            LoadHtmlEditorContent();

        // Use InvokeAsync + direct StateHasChanged to avoid StateUnhealthy from concurrent JS callbacks
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Runs the same selection update as OnFieldSelected when inline editing begins, so the panels
    /// follow the element being edited.
    /// </summary>
    [JSInvokable]
    public void OnInlineEditStarted(string sectionId, string fieldKey, string subComponentId)
    {
        var sectionChanged = _selectedSectionId != sectionId
            || _selectedFieldKey != (string.IsNullOrEmpty(subComponentId) ? fieldKey : null);

        _selectedSectionId = sectionId;
        _selectedSection = _doc.Sections.FirstOrDefault(s => s.Id == sectionId);
        _selectedFieldKey = string.IsNullOrEmpty(subComponentId) ? fieldKey : null;
        if (!string.IsNullOrEmpty(subComponentId))
            _selectedComponentId = subComponentId;
        else
            _selectedComponentId = sectionId;

        // Set only for fields of card-like sub-components, as in OnFieldSelected.
        _selectedSubFieldKey = !string.IsNullOrEmpty(subComponentId) && IsCardSubField(subComponentId, fieldKey)
            ? fieldKey
            : null;

        // Close all popovers when selection actually changes
        if (sectionChanged)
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

        // Expand the right sidebar if it was collapsed
        if (_rightPanelCollapsed)
            _rightPanelCollapsed = false;

        // Auto-refresh CSS editor if currently showing
        if (_sidebarTab == "css")
            LoadCssEditorContent();

        // Auto-refresh HTML editor if it's in "Selected Element" mode
        else if (_sidebarTab == "html" && _htmlEditorMode == "selected")
            LoadHtmlEditorContent();

        // Use InvokeAsync + direct StateHasChanged to avoid StateUnhealthy from concurrent JS callbacks
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Returns true only when a non-empty key is given and the first section containing the
    /// sub-component id gives it one of the four card or item types.
    /// </summary>
    private bool IsCardSubField(string subComponentId, string fieldKey)
    {
        // Determine if the fieldKey belongs to a card or repeated sub-component
        if (string.IsNullOrEmpty(fieldKey)) return false;
        // Check all sections for this sub-component
        foreach (var sec in _doc.Sections)
        {
            var sc = sec.SubComponents.FirstOrDefault(s => s.Id == subComponentId);
            if (sc is not null)
                return sc.SubComponentType is "FeatureCard" or "TestimonialCard" or "PricingTier" or "CarouselItem";
        }
        return false;
    }

    /// <summary>
    /// Called from JS to dismiss every popover; it returns early when none is open, which avoids a
    /// needless re-render.
    /// </summary>
    [JSInvokable]
    public void ClosePopovers()
    {
        if (!_showFontSizePopover && !_showButtonFontSizePopover && !_showTextWidthPopover &&
            !_showGridColsPopover && !_showGridRowsPopover && !_showGridGapPopover &&
            !_showGridWidthPopover && !_showImageUrlPopover &&
            !_showSpacingMarginPopover && !_showSpacingPaddingPopover &&
            !_showImageWidthPopover && !_showImageHeightPopover)
            return;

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
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Stores where the floating text toolbar should appear and whether a selection exists, then
    /// re-renders on the component's dispatcher.
    /// </summary>
    [JSInvokable]
    public void OnTextSelectionChanged(double left, double top, bool hasSelection)
    {
        _showTextToolbar = hasSelection;
        _textToolbarLeft = left;
        _textToolbarTop = top;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// A null value is sent as "" so the JS side always gets a string argument.
    /// </summary>
    private async Task FormatSelection(string command, string? value = null)
    {
        if (_jsModule is null) return;
        await _jsModule.InvokeVoidAsync("formatElementSelection", _editorId, command, value ?? "");
    }

    /// <summary>
    /// Saves the current text selection before the color picker takes focus; OnFormatColorValue
    /// then restores it and applies the color.
    /// </summary>
    private async Task SaveSelectionForColor()
    {
        if (_jsModule is null) return;
        await _jsModule.InvokeVoidAsync("saveSelection", _editorId);
    }

    private async Task OnFormatColorValue(string value)
    {
        if (_jsModule is null) return;
        // A null color is sent as "#000000".
        await _jsModule.InvokeVoidAsync("restoreAndFormat", _editorId, "foreColor", value ?? "#000000");
    }

    private async Task FormatFontSize(ChangeEventArgs e)
    {
        // The value is stored even when the JS module is missing, so the control keeps showing it;
        // a null value becomes "16".
        _inlineEditFontSize = e.Value?.ToString() ?? "16";
        if (_jsModule is null) return;
        await _jsModule.InvokeVoidAsync("restoreAndFormat", _editorId, "fontSize", _inlineEditFontSize);
    }

    // ── Font Size Popover ────────────────────────────────────────────────────
    private async Task ToggleFontSizePopover()
    {
        // Acts as a toggle: a second click only closes it. Opening closes the button font-size and
        // text-width popovers.
        if (_showFontSizePopover)
        {
            _showFontSizePopover = false;
            return;
        }

        _showButtonFontSizePopover = false;
        _showTextWidthPopover = false;

        if (_jsModule is not null)
        {
            try
            {
                var currentPx = await _jsModule.InvokeAsync<double>("getCurrentFontSizePx", _editorId);
                // Only sizes from 4 to 300 px replace the slider value; anything outside that
                // range, or a failed JS call, keeps the previous value.
                if (currentPx is >= 4 and <= 300)
                    _fontSizeSliderValue = currentPx;
            }
            catch { /* use default */ }
        }

        _showFontSizePopover = true;
    }

    private async Task OnFontSizeSliderChanged(double px)
    {
        _fontSizeSliderValue = px;
        if (_jsModule is null) return;
        // Rounded and formatted with the invariant culture, so 15.6 becomes "16px" whatever the
        // locale's decimal separator.
        var px_str = ((int)Math.Round(px)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "px";

        var subComponent = GetSelectedTextSubComponent();
        // A selected Text sub-component gets the size on the whole element; otherwise the saved
        // text selection is formatted.
        if (subComponent is not null)
        {
            // Sub-component mode: apply the size to the selected text sub-component
            await _jsModule.InvokeVoidAsync("applyFontSizeToSubComponent", _editorId, subComponent.Id, px_str);
        }
        else
        {
            // Otherwise format the current selection
            await _jsModule.InvokeVoidAsync("restoreAndFormat", _editorId, "fontSize", px_str);
        }
    }

    /// <summary>
    /// Looks for the selected component id in every section and returns it only if its type is
    /// "Text"; any other type, or no match, gives null.
    /// </summary>
    private LandingPageSubComponent? GetSelectedTextSubComponent()
    {
        if (string.IsNullOrEmpty(_selectedComponentId)) return null;
        foreach (var sec in _doc.Sections)
        {
            var sub = sec.SubComponents.FirstOrDefault(s => s.Id == _selectedComponentId);
            if (sub is not null && sub.SubComponentType == "Text") return sub;
        }
        return null;
    }

    // ── Text Width Popover ───────────────────────────────────────────────────
    private async Task ToggleTextWidthPopover()
    {
        // Same toggle pattern as the font-size popover. The current width is read only when a Text
        // sub-component is selected, and only 1–100 percent is accepted.
        if (_showTextWidthPopover) { _showTextWidthPopover = false; return; }
        _showFontSizePopover = false;
        _showButtonFontSizePopover = false;
        var subComponent = GetSelectedTextSubComponent();
        if (subComponent is not null && _jsModule is not null)
        {
            try
            {
                var scSelector = $"[data-subcomponent-id=\"{subComponent.Id}\"]";
                var currentPct = await _jsModule.InvokeAsync<double>("getElementWidthPercent", _editorId, scSelector);
                if (currentPct is >= 1 and <= 100)
                    _textWidthSliderValue = currentPct;
            }
            catch { /* use default fallback */ }
        }
        _showTextWidthPopover = true;
    }

    /// <summary>
    /// Only applies to a selected Text sub-component. For example, 33.4 is rounded to "33%";
    /// box-sizing border-box is set alongside the width.
    /// </summary>
    private Task OnTextWidthSliderChanged(double pct)
    {
        _textWidthSliderValue = pct;
        var subComponent = GetSelectedTextSubComponent();
        if (subComponent is null) return Task.CompletedTask;
        var scSelector = $"[data-subcomponent-id=\"{subComponent.Id}\"]";
        var px = ((int)Math.Round(pct)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
        ApplyElementCssProperty(scSelector, "width", px);
        ApplyElementCssProperty(scSelector, "box-sizing", "border-box");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stores the alignment as a field on the selected Text sub-component. A new field is created
    /// with only a key and value, and an unchanged value returns without notifying or re-rendering.
    /// </summary>
    private void AlignText(string alignment)
    {
        var subComponent = GetSelectedTextSubComponent();
        if (subComponent is null) return;
        var existing = subComponent.Fields.FirstOrDefault(f => f.Key == "alignment");
        if (existing is null)
            subComponent.Fields.Add(new LandingPageField { Key = "alignment", Value = alignment });
        else if (existing.Value != alignment)
            existing.Value = alignment;
        else
            return;
        NotifyDocumentChanged();
        InvokeAsync(StateHasChanged);
    }
}
