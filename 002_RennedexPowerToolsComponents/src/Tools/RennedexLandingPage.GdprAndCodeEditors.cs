using System.ComponentModel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Components.Common;


namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
{
    // ─── GDPR panel helpers ──────────────────────────────────────────────────

    /// <summary>
    /// Returns the appropriate label for the <see cref="LandingPageDocument.RemoteGdprUrl"/> input,
    /// depending on which external CMP provider is selected.
    /// <para>
    /// <b>For developers:</b> add new provider labels here when new CMP types are supported.
    /// </para>
    /// </summary>
    private string ProviderConfigLabel(GdprExternalProvider p) => p switch
    {
        GdprExternalProvider.OneTrust => L("LandingPage_GdprProvOneTrust", "OneTrust data-domain-script ID"),
        GdprExternalProvider.CookieBot => L("LandingPage_GdprProvCookieBot", "CookieBot CBID"),
        GdprExternalProvider.CookieInformation => L("LandingPage_GdprProvCookieInformation", "Cookie Information ID"),
        GdprExternalProvider.Ecomply => L("LandingPage_GdprProvEcomply", "Ecomply.io site ID"),
        GdprExternalProvider.TrustArc => L("LandingPage_GdprProvTrustArc", "TrustArc domain ID"),
        GdprExternalProvider.HubSpot => L("LandingPage_GdprProvHubSpot", "HubSpot Hub ID"),
        _ => L("LandingPage_GdprProvDefault", "Provider Config ID"),
    };

    /// <summary>
    /// Placeholder text for the <see cref="LandingPageDocument.RemoteGdprUrl"/> input,
    /// updated when the external provider changes.
    /// </summary>
    private static string ProviderConfigPlaceholder(GdprExternalProvider p) => p switch
    {
        GdprExternalProvider.OneTrust => "00000000-0000-0000-0000-000000000000",
        GdprExternalProvider.CookieBot => "00000000-0000-0000-0000-000000000000",  // replace with your CBID
        GdprExternalProvider.CookieInformation => "your-site-id",
        GdprExternalProvider.Ecomply => "your-site-id",
        GdprExternalProvider.TrustArc => "your-domain-id",
        GdprExternalProvider.HubSpot => "12345678",
        _ => "",
    };

    private void OnIsGdprChanged(bool val)
    {
        // Turning GDPR off keeps the existing Gdpr settings, so switching it back on restores
        // them.
        _doc.IsGdpr = val;
        // Create Gdpr config on first activation
        if (val && _doc.Gdpr is null)
        {
            _doc.Gdpr = new GdprPopupSettings
            {
                Categories = GdprPopupSettings.DefaultCategories()
            };
        }
        NotifyDocumentChanged();
    }

    private void OnGdprRenderLocationChanged(string? val)
    {
        if (_doc.Gdpr is null) return;
        // Enum names are tried first; Enum.TryParse is case-sensitive here and also accepts
        // numeric strings. Anything else goes through ParseRenderLocationLabel.
        _doc.Gdpr.RenderLocation = Enum.TryParse<GdprRenderLocation>(val, out var loc) ? loc : ParseRenderLocationLabel(val);
        NotifyDocumentChanged();
    }

    private void OnGdprProviderChanged(string? val)
    {
        if (_doc.Gdpr is null) return;
        // Same name-then-label fallback as the render location.
        _doc.Gdpr.ExternalProvider = Enum.TryParse<GdprExternalProvider>(val, out var p) ? p : ParseProviderLabel(val);
        NotifyDocumentChanged();
    }

    private void OnGdprProviderConfigIdChanged(string? val)
    {
        if (_doc.Gdpr is null) return;
        // Unlike the URL fields, the id is stored untrimmed. Null becomes "".
        _doc.Gdpr.ProviderConfigId = val ?? "";
        NotifyDocumentChanged();
    }

    private void OnGdprProviderRegionChanged(string? val)
    {
        if (_doc.Gdpr is null) return;
        // A blank region is stored as null, not "".
        _doc.Gdpr.ProviderRegion = string.IsNullOrWhiteSpace(val) ? null : val;
        NotifyDocumentChanged();
    }

    private void OnRemoteGdprUrlChanged(string? val)
    {
        // This is stored on the document itself, so it works without a Gdpr object. A blank value
        // becomes null.
        _doc.RemoteGdprUrl = string.IsNullOrWhiteSpace(val) ? null : val.Trim();
        NotifyDocumentChanged();
    }

    private void OnGdprCategoryToggled(GdprConsentCategory cat, bool on)
    {
        if (_doc.Gdpr is null) return;
        // Necessary is ignored in both directions, so it can be neither added nor removed here.
        if (cat == GdprConsentCategory.Necessary) return; // can't remove Necessary
        // Only the bit for cat changes, and all other enabled categories keep their state.
        if (on) _doc.Gdpr.EnabledCategories |= cat;
        else _doc.Gdpr.EnabledCategories &= ~cat;
        NotifyDocumentChanged();
    }

    private void OnGdprFrameworkToggled(GdprFrameworkBadge fw, bool on)
    {
        if (_doc.Gdpr is null) return;
        if (on) _doc.Gdpr.Frameworks |= fw;
        else _doc.Gdpr.Frameworks &= ~fw;
        NotifyDocumentChanged();
    }

    private void OnGdprFrameworkUrlChanged(string fwKey, string? val)
    {
        if (_doc.Gdpr is null) return;
        // A blank URL removes the key instead of storing "", so the dictionary holds only
        // non-blank, trimmed values.
        if (string.IsNullOrWhiteSpace(val))
            _doc.Gdpr.FrameworkPolicyUrls.Remove(fwKey);
        else
            _doc.Gdpr.FrameworkPolicyUrls[fwKey] = val.Trim();
        NotifyDocumentChanged();
    }

    private void OnGdprShowRevisitChanged(bool val)
    {
        if (_doc.Gdpr is null) return;
        _doc.Gdpr.ShowRevisitButton = val;
        NotifyDocumentChanged();
    }

    private void OnGdprAcceptAllLabelChanged(string? val)
    {
        if (_doc.Gdpr is null) return;
        // Labels may be empty. Null becomes "" and whitespace is kept.
        _doc.Gdpr.AcceptAllLabel = val ?? "";
        NotifyDocumentChanged();
    }

    private void OnGdprRejectAllLabelChanged(string? val)
    {
        if (_doc.Gdpr is null) return;
        _doc.Gdpr.RejectAllLabel = val ?? "";
        NotifyDocumentChanged();
    }

    private void OnGdprCustomizeLabelChanged(string? val)
    {
        if (_doc.Gdpr is null) return;
        _doc.Gdpr.CustomizeLabel = val ?? "";
        NotifyDocumentChanged();
    }

    private void OnGdprSavePreferencesLabelChanged(string? val)
    {
        if (_doc.Gdpr is null) return;
        _doc.Gdpr.SavePreferencesLabel = val ?? "";
        NotifyDocumentChanged();
    }

    private void OnGdprStorageKeyChanged(string? val)
    {
        if (_doc.Gdpr is null) return;
        // Blank input restores the default key instead of storing "".
        _doc.Gdpr.StorageKey = string.IsNullOrWhiteSpace(val) ? "rennedex-consent-v1" : val.Trim();
        NotifyDocumentChanged();
    }

    private void OnGdprConsentEventNameChanged(string? val)
    {
        if (_doc.Gdpr is null) return;
        // Blank input restores the default event name.
        _doc.Gdpr.ConsentEventName = string.IsNullOrWhiteSpace(val) ? "rennedex-consent-changed" : val.Trim();
        NotifyDocumentChanged();
    }

    // ─── JS Editor ───────────────────────────────────────────────────────────

    /// <summary>
    /// Opens the JS editor panel, ensuring the <see cref="LandingPageDocument.Scripts"/> config exists.
    /// </summary>
    private void OpenJsEditor()
    {
        _doc.Scripts ??= new LandingPageScriptConfig();
        // Each opening starts with an empty input and no previous validation result.
        _jsEditorNewScriptUrl = "";
        _jsEditorValidationResult = null;
        _showJsEditor = true;
    }

    /// <summary>
    /// Adds the URL in <see cref="_jsEditorNewScriptUrl"/> to the header scripts
    /// and clears the input field.
    /// </summary>
    private void AddHeaderScript()
    {
        if (string.IsNullOrWhiteSpace(_jsEditorNewScriptUrl)) return;
        _doc.Scripts ??= new LandingPageScriptConfig();
        // The entry is stored trimmed but otherwise as typed. It is not validated and duplicates
        // are kept.
        _doc.Scripts.HeaderScripts.Add(_jsEditorNewScriptUrl.Trim());
        _jsEditorNewScriptUrl = "";
        NotifyDocumentChanged();
    }

    /// <summary>
    /// Validates a script entry by extracting the URL, checking its format and,
    /// when the JS module is loaded, asking it whether the URL is reachable.
    /// Sets <see cref="_jsEditorValidationResult"/> to a short success/failure message.
    /// </summary>
    private async Task ValidateScriptUrl(string entry)
    {
        _jsEditorValidating = true;
        _jsEditorValidationResult = null;
        // Rendering here shows the busy state before the awaited JS call. The finally block always
        // clears it.
        StateHasChanged();
        try
        {
            var url = LandingPageScriptConfig.ExtractScriptUrl(entry);
            if (string.IsNullOrWhiteSpace(url))
            {
                _jsEditorValidationResult = "✗ " + L("LandingPage_JsValidateNoUrl", "No URL found — paste a <script> tag with src or a plain URL");
                return;
            }
            // Ensure the URL is well-formed before dispatching a fetch probe
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "https" && uri.Scheme != "http"))
            {
                // Relative URLs and non-http(s) schemes such as file: or data: stop here, before
                // any probe.
                _jsEditorValidationResult = "✗ " + string.Format(L("LandingPage_JsValidateInvalidUrl", "Invalid URL: {0} — must be an absolute http(s) URL"), url);
                return;
            }
            // JS module is required for the round-trip check; if not available, show format-only result
            if (_jsModule is not null)
            {
                var ok = await _jsModule.InvokeAsync<bool>("validateScriptUrl", url);
                _jsEditorValidationResult = ok
                        ? "✓ " + string.Format(L("LandingPage_JsValidateReachable", "{0} — reachable"), url)
                        : "✗ " + string.Format(L("LandingPage_JsValidateNotReachable", "{0} — not reachable (check URL or CORS)"), url);
            }
            else
            {
                _jsEditorValidationResult = "✓ " + string.Format(L("LandingPage_JsValidateFormatOk", "{0} — URL format valid"), url);
            }
        }
        catch
        {
            // Any failure, including a JS interop error, ends in this generic message instead of
            // propagating.
            _jsEditorValidationResult = "✗ " + L("LandingPage_JsValidateFailed", "validation failed");
        }
        finally
        {
            _jsEditorValidating = false;
            StateHasChanged();
        }
    }

    // ─── CSS Editor ──────────────────────────────────────────────────────────

    private void OnGlobalCssChanged(string newCss)
    {
        var old = _doc.GlobalCss;
        // Identical text returns early so no empty undo entry is pushed.
        if (old == newCss) return;
        var cmd = new LpChangeGlobalCssCommand(old, newCss);
        _undoRedo.Execute(cmd, _doc);
        NotifyDocumentChanged();
    }

    private async Task ToggleCssPicker()
    {
        // The flag flips even without the JS module, in which case no picker is attached or
        // removed.
        _cssPickerActive = !_cssPickerActive;
        if (_jsModule is not null)
        {
            if (_cssPickerActive)
                await _jsModule.InvokeVoidAsync("initCssPicker", _editorId);
            else
                await _jsModule.InvokeVoidAsync("disposeCssPicker", _editorId);
        }
    }

    /// <summary>
    /// This is called from JS, so the final render goes through InvokeAsync(StateHasChanged).
    /// </summary>
    [JSInvokable]
    public async void OnCssElementPicked(string selector, string? sectionId = null)
    {
        _pickedCssSelector = selector;
        _cssPickerActive = false;

        // If the element belongs to a section, switch to it
        if (!string.IsNullOrEmpty(sectionId))
        {
            // An id that matches no section leaves the selection unchanged.
            var targetSection = _doc.Sections.FirstOrDefault(s => s.Id == sectionId);
            if (targetSection is not null)
                _selectedSectionId = sectionId;
        }

        // Ensure CSS editor has all content loaded
        LoadCssEditorContent();

        // Scroll CSS editor to element block if it exists
        var blockMarker = $"/* ── Element: {selector}";
        // This must match the element header written into the CSS editor. With no match, or no JS
        // module, the editor is not scrolled.
        var offset = _cssEditorContent.IndexOf(blockMarker, StringComparison.Ordinal);
        if (offset >= 0 && _jsModule is not null)
            await _jsModule.InvokeVoidAsync("scrollEditorToOffset", _editorId, "rennedex-lp-css-textarea", offset);

        _sidebarTab = "css";
        if (_rightPanelCollapsed) _rightPanelCollapsed = false;
        await InvokeAsync(StateHasChanged);
    }

    private void ClearPickedElement()
    {
        _pickedCssSelector = "";
    }

    private void LoadHtmlEditorContent()
    {
        if (_htmlEditorMode == "selected" && _selectedSection != null)
        {
            // Content is cleared and the version bumped before the async load, so the editor drops
            // the old text at once. The load bumps the version again when it finishes. Its task is
            // discarded, so exceptions from it are not observed here.
            _htmlEditorContent = "";
            _htmlEditorVersion++;
            _ = LoadSectionHtmlAsync();
        }
        else
        {
            _htmlEditorContent = "";
            _htmlEditorVersion++;
            _ = LoadPageHtmlAsync();
        }
    }

    private async Task LoadSectionHtmlAsync()
    {
        if (_jsModule is null || _selectedSection is null) return;

        string raw;
        if (!string.IsNullOrWhiteSpace(_selectedSection.HtmlOverride))
        {
            raw = _selectedSection.HtmlOverride!;
        }
        else
        {
            var selector = $"[data-section-id=\"{_selectedSectionId}\"]";
            raw = await _jsModule.InvokeAsync<string?>("getElementInnerHtml", _editorId, selector) ?? "";
        }

        _htmlEditorContent = PrettyPrintHtml(raw);
        _htmlEditorVersion++;
        await InvokeAsync(StateHasChanged);
    }

    private async Task LoadPageHtmlAsync()
    {
        // Without the JS module nothing is loaded and the editor stays empty.
        if (_jsModule is null) return;

        // The title is HTML-encoded before going into <title>, and a null title falls back to
        // "Page".
        var title = System.Net.WebUtility.HtmlEncode(_doc.Metadata.Title ?? "Page");
        var sectionBlocks = new List<string>();

        // Sections are emitted in Order so the editor text follows page order. A non-blank
        // HtmlOverride is used instead of the rendered DOM.
        foreach (var sec in _doc.Sections.OrderBy(s => s.Order))
        {
            string raw;
            if (!string.IsNullOrWhiteSpace(sec.HtmlOverride))
            {
                raw = sec.HtmlOverride!;
            }
            else
            {
                var selector = $"[data-section-id=\"{sec.Id}\"]";
                raw = await _jsModule.InvokeAsync<string?>("getElementInnerHtml", _editorId, selector) ?? "";
            }

            var pretty = PrettyPrintHtml(raw);
            // SaveFullPageHtml and OnHtmlEditorClick both parse this exact marker format. Changing
            // it breaks both.
            sectionBlocks.Add($"<!-- ══ Section: {sec.Label} ({sec.Id}) ══ -->\n{pretty}");
        }

        var body = string.Join("\n\n", sectionBlocks);
        // Don't trim — preserve internal indentation; indent each line by two spaces
        var indented = string.Join("\n", body.Split('\n').Select(line => line.Length > 0 ? "  " + line : ""));

        _htmlEditorContent = $"<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n" +
            $"  <meta charset=\"UTF-8\">\n" +
            $"  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n" +
            $"  <title>{title}</title>\n" +
            $"</head>\n<body>\n{indented}\n</body>\n</html>";
        _htmlEditorVersion++;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Pretty-prints an HTML fragment using a lightweight regex/block approach.
    /// Indents the content of elements that contain child elements by two spaces per nesting level.
    /// </summary>
    private static string PrettyPrintHtml(string html)
    {
        // Null, empty or whitespace-only input comes back unchanged.
        if (string.IsNullOrWhiteSpace(html)) return html;

        // Void elements — never get a matching closing tag
        var voidTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "area","base","br","col","embed","hr","img","input",
              "link","meta","param","source","track","wbr" };

        // Tokenise the html into typed tokens
        var tokens = new List<(string Type, string TagName, string Raw)>();
        int pos = 0;
        int len = html.Length;

        while (pos < len)
        {
            if (html[pos] == '<')
            {
                // DOCTYPE / comment block
                if (pos + 3 < len && html[pos + 1] == '!' && html[pos + 2] == '-' && html[pos + 3] == '-')
                {
                    // HTML comment — keep whole block as one token
                    int end = html.IndexOf("-->", pos + 4, StringComparison.Ordinal);
                    // An unterminated comment takes the rest of the input as one token.
                    if (end < 0) { tokens.Add(("comment", "", html[pos..])); break; }
                    tokens.Add(("comment", "", html[pos..(end + 3)]));
                    pos = end + 3;
                    continue;
                }

                int close = html.IndexOf('>', pos);
                // A '<' with no later '>' ends tokenising, and the remainder is kept verbatim as
                // text.
                if (close < 0) { tokens.Add(("text", "", html[pos..])); break; }

                var tag = html[pos..(close + 1)];

                // DOCTYPE / <! ... >
                if (tag.StartsWith("<!", StringComparison.Ordinal))
                {
                    tokens.Add(("doctype", "", tag));
                    pos = close + 1;
                    continue;
                }

                bool isClosing = tag.StartsWith("</", StringComparison.Ordinal);
                bool isSelfClose = tag.EndsWith("/>", StringComparison.Ordinal);
                // The tag name starts after "<" or "</" and runs over letters, digits, '-' and
                // ':'. For example, "<my-el:x a=1>" yields "my-el:x".
                int tagNameStart = isClosing ? 2 : 1;
                int tagNameEnd = tagNameStart;
                while (tagNameEnd < tag.Length && (char.IsLetterOrDigit(tag[tagNameEnd]) || tag[tagNameEnd] == '-' || tag[tagNameEnd] == ':'))
                    tagNameEnd++;
                var tagName = tag[tagNameStart..tagNameEnd];

                bool isVoid = voidTags.Contains(tagName);

                // A tag ending in "/>" is treated as void whatever its name. It never pushes a
                // level or waits for a close tag.
                if (isClosing)
                    tokens.Add(("close", tagName, tag));
                else if (isSelfClose)
                    tokens.Add(("void", tagName, tag));
                else if (isVoid)
                    tokens.Add(("void", tagName, tag));
                else
                    tokens.Add(("open", tagName, tag));

                pos = close + 1;
            }
            else
            {
                // Text node — accumulate until next tag
                int start = pos;
                while (pos < len && html[pos] != '<') pos++;
                // Runs of whitespace, including newlines, collapse to one space, and
                // whitespace-only text between tags is dropped. The output layout therefore comes
                // only from the indentation rules below.
                var text = System.Text.RegularExpressions.Regex.Replace(html[start..pos], @"\s+", " ").Trim();
                if (text.Length > 0)
                    tokens.Add(("text", "", text));
            }
        }

        // Pre-pass: identify open tokens that have no child elements directly inside them.
        // Those are kept inline: their text and closing tag stay on the opening tag's line.
        var inlineOpen = new bool[tokens.Count]; // true => the open element has no nested element, void tag or comment
        // For each open tag, decide whether it stays on one line. It does when nothing at its own
        // depth is an open tag, void tag or comment, so "<p>Hi</p>" stays inline but "<p>Hi
        // <b>x</b></p>" breaks. Only open and close tags change depth, so a missing close tag lets
        // the scan run to the end of the list.
        for (int i = 0; i < tokens.Count; i++)
        {
            if (tokens[i].Type != "open") continue;
            int depth = 1;
            bool hasNewline = false;
            for (int j = i + 1; j < tokens.Count && depth > 0; j++)
            {
                var tok = tokens[j];
                if (depth == 1) // only consider content within the element we started
                {
                    if (tok.Type == "open" || tok.Type == "void" || tok.Type == "comment")
                        hasNewline = true; // nested element present
                }
                if (tok.Type == "open") depth++;
                else if (tok.Type == "close") depth--;
            }
            inlineOpen[i] = !hasNewline;
        }

        var sb = new System.Text.StringBuilder(html.Length + 256);
        int indentLevel = 0;

        void AppendIndent()
        {
            // The first token gets no leading newline. Every later block-level token starts a new
            // line at the current depth.
            if (sb.Length > 0) sb.Append('\n');
            for (int d = 0; d < indentLevel; d++) sb.Append("  ");
        }

        var inlineStack = new Stack<bool>(); // tracks whether the currently open element is inline

        // Worked example: "<div><p>Hi</p><br></div>" becomes four lines: "<div>", "  <p>Hi</p>", "
        // <br>", "</div>".
        for (int i = 0; i < tokens.Count; i++)
        {
            var (type, _, raw) = tokens[i];

            switch (type)
            {
                case "open":
                    bool inline = inlineOpen[i];
                    AppendIndent();
                    sb.Append(raw);
                    // Inline elements do not raise the indent, so their text and close tag follow
                    // on the same line.
                    if (!inline) indentLevel++;
                    inlineStack.Push(inline);
                    break;

                case "close":
                    // A close tag with nothing on the stack counts as inline. It is appended to
                    // the current line and the indentation is not reduced.
                    bool wasInline = inlineStack.Count > 0 ? inlineStack.Pop() : true;
                    // Clamping at zero keeps an unbalanced close tag from producing negative
                    // indentation.
                    if (!wasInline) { indentLevel = Math.Max(0, indentLevel - 1); AppendIndent(); }
                    sb.Append(raw);
                    break;

                case "void":
                case "comment":
                case "doctype":
                    AppendIndent();
                    sb.Append(raw);
                    break;

                case "text":
                    // Text at the root, with an empty stack, is treated as inline and appended to
                    // the previous token's line.
                    bool parentInline = inlineStack.Count == 0 || inlineStack.Peek();
                    if (!parentInline) AppendIndent();
                    sb.Append(raw);
                    break;
            }
        }

        return sb.ToString().TrimStart('\n');
    }

    // ─── Token rendering (code editor syntax highlight) ──────────────────────

    /// <summary>
    /// Renders a list of HTML or CSS tokens as a <see cref="RenderFragment"/>.
    /// Tag names, attributes, values, strings, punctuation, and comments each get
    /// a distinct CSS class so the SCSS can colour them independently.
    /// </summary>
    private RenderFragment RenderHtmlTokens(string html) => builder =>
    {
        var tokens = RennedexLandingPageTokenizers.TokenizeHtml(html);
        int seq = 0;
        foreach (var tok in tokens)
        {
            if (tok.TokenType == "text")
            {
                // Plain text — no wrapping span needed
                builder.AddContent(seq++, tok.Text);
                continue;
            }
            builder.OpenElement(seq++, "span");
            builder.AddAttribute(seq++, "class", "rennedex-lp-tok-" + tok.TokenType);
            builder.AddContent(seq++, tok.Text);
            builder.CloseElement();
        }
        // Trailing newline for textarea scroll sync
        builder.AddContent(seq++, "\n");
    };

    private void OnHtmlEditorInput(ChangeEventArgs e)
    {
        _htmlEditorContent = e.Value?.ToString() ?? "";
        _htmlAutoSaveTimer?.Dispose();
        // This is a one-shot debounce. Each keystroke disposes the pending timer, so a save runs
        // only after 500 ms without input. The callback runs on a thread-pool thread, which is why
        // InvokeAsync is needed to get back onto the renderer.
        _htmlAutoSaveTimer = new System.Threading.Timer(_ =>
        {
            _ = InvokeAsync(() =>
            {
                SaveHtmlEditorContent();
                StateHasChanged();
            });
        }, null, 500, System.Threading.Timeout.Infinite);
    }

    /// <summary>
    /// Called when the user clicks inside the HTML editor textarea.
    /// In page mode, detects which section the cursor is inside and switches Selected Element accordingly.
    /// </summary>
    private async Task OnHtmlEditorClick()
    {
        if (_htmlEditorMode != "page" || _jsModule is null) return;

        int offset = await _jsModule.InvokeAsync<int>("getEditorCursorOffset", _editorId, "rennedex-lp-html-textarea");
        // The offset from JS is clamped to the content length so an offset past the end cannot
        // throw.
        var textBefore = _htmlEditorContent[..Math.Min(offset, _htmlEditorContent.Length)];

        // Walk backward from cursor to find the most recent section marker
        var marker = "<!-- ══ Section: ";
        // The nearest marker before the cursor names the section the cursor is in. A click above
        // the first marker changes nothing.
        var lastMarkerIdx = textBefore.LastIndexOf(marker, StringComparison.Ordinal);
        if (lastMarkerIdx < 0) return;

        var insideMarkerText = _htmlEditorContent[(lastMarkerIdx + marker.Length)..];
        var markerCloseIdx = insideMarkerText.IndexOf(" ══ -->", StringComparison.Ordinal);
        if (markerCloseIdx < 0) return;
        insideMarkerText = insideMarkerText[..markerCloseIdx];
        var parenOpen = insideMarkerText.LastIndexOf('(');
        var parenClose = insideMarkerText.LastIndexOf(')');
        if (parenOpen < 0 || parenClose <= parenOpen) return;

        var sectionId = insideMarkerText[(parenOpen + 1)..parenClose].Trim();
        if (sectionId == _selectedSectionId) return;

        _selectedSectionId = sectionId;
        // _selectedSection becomes null when the id matches no section, while _selectedSectionId
        // and _selectedComponentId are still set to that id.
        _selectedSection = _doc.Sections.FirstOrDefault(s => s.Id == sectionId);
        _selectedComponentId = sectionId;
        ScrollToSection(sectionId);
        StateHasChanged();
    }

    /// <summary>
    /// Renders CSS tokens, applying visual focus based on the currently active element <see cref="_elementSelector"/>
    /// and maintaining a pixel-perfect scroll-sync match with the code textarea.
    /// </summary>
    private RenderFragment RenderCssTokens(string css) => builder =>
    {
        var tokens = RennedexLandingPageTokenizers.TokenizeCss(css);
        int seq = 0;
        var currentSectionLabel = _selectedSection != null ? "Section: " + _selectedSection.Label : null;
        var pickedElementLabel = !string.IsNullOrEmpty(_pickedCssSelector) ? "Element: " + _pickedCssSelector : null;
        bool isLayerActive = true; // default to active blocks like base code or comments

        foreach (var tok in tokens)
        {
            // A scope label sets the active state for every token up to the next label. Tokens
            // before any label stay active.
            if (tok.TokenType == "scope-label")
            {
                // Evaluate if this scope block belongs to the currently Selected layer
                if (tok.Text.Contains("Page CSS"))
                {
                    // Page CSS is highlighted only when no section is selected and no element is
                    // picked.
                    isLayerActive = (currentSectionLabel == null) && (pickedElementLabel == null);
                }
                else if (currentSectionLabel != null && tok.Text.Contains(currentSectionLabel))
                {
                    isLayerActive = true;
                }
                else if (pickedElementLabel != null && tok.Text.Contains(pickedElementLabel))
                {
                    isLayerActive = true;
                }
                else
                {
                    isLayerActive = false;
                }
            }

            string tokenClass = tok.TokenType == "text" ? "" : "rennedex-lp-tok-" + tok.TokenType;
            // If the layer is not active, dim its tokens
            if (!isLayerActive && tok.TokenType != "scope-label" && string.IsNullOrEmpty(_elementSelector))
            {
                tokenClass += " rennedex-lp-tok-dimmed";
            }

            if (string.IsNullOrEmpty(tokenClass))
            {
                builder.AddContent(seq++, tok.Text);
                continue;
            }
            builder.OpenElement(seq++, "span");
            builder.AddAttribute(seq++, "class", tokenClass.Trim());
            builder.AddContent(seq++, tok.Text);
            builder.CloseElement();
        }
        // Same trailing newline as in RenderHtmlTokens, keeping the overlay height in step with
        // the textarea.
        builder.AddContent(seq++, "\n");
    };

    private void OnCssEditorInput(ChangeEventArgs e)
    {
        _cssEditorContent = e.Value?.ToString() ?? "";
        _cssAutoApplyTimer?.Dispose();
        // Same 500 ms debounce as the HTML editor, so only the last edit in a burst is applied.
        _cssAutoApplyTimer = new System.Threading.Timer(_ =>
        {
            _ = InvokeAsync(() =>
            {
                SaveCssEditorContent();
                StateHasChanged();
            });
        }, null, 500, System.Threading.Timeout.Infinite);
    }

    private void SaveCssEditorContent()
    {
        // If we are in element-focused mode, the editor only displays a single selector's CSS.
        // Modify only that selector's constraint blocks and keep all other layer rules completely intact.
        if (!string.IsNullOrEmpty(_elementSelector))
        {
            // Leading comment and blank lines, such as the element header, are dropped so only the
            // rule text is stored.
            var snippetLines = _cssEditorContent.Split('\n').SkipWhile(l => l.TrimStart().StartsWith("/*") || string.IsNullOrWhiteSpace(l)).ToArray();
            var contentSnippet = string.Join('\n', snippetLines).Trim();

            // Text with no '{', such as a cleared editor, removes the element's rule instead of
            // setting it.
            bool isBracesBlock = contentSnippet.Contains('{') && !contentSnippet.StartsWith("/*");

            // 1. Remove any previous element-specific occurrences of the selector scattered in the unified styles.
            var strippedCss = RemoveElementCssFromGlobal(_elementSelector, _doc.GlobalCss);
            string updatedGlobalCss;

            if (isBracesBlock)
            {
                // Update or insert the marked block at the correct layer in the cascade.
                updatedGlobalCss = SetMarkedCssBlock(_elementSelector, contentSnippet, strippedCss);
            }
            else
            {
                // No explicit braces present -> clear the dedicated marked block to restore any base default or global cascade properties.
                updatedGlobalCss = RemoveMarkedCssBlock(_elementSelector, strippedCss);
            }

            // Push undo entry for global css changes
            if (updatedGlobalCss != _doc.GlobalCss)
            {
                var cmd = new LpChangeGlobalCssCommand(_doc.GlobalCss, updatedGlobalCss);
                _undoRedo.Execute(cmd, _doc);
                NotifyDocumentChanged();
            }
            return;
        }

        // Default sequential parsing for Page CSS and individual section CSS combined views.
        var lines = _cssEditorContent.Split('\n');
        var newGlobalList = new List<string>();
        string? currentSectionId = null;
        var perSectionCss = new Dictionary<string, List<string>>();
        bool inPageCss = false;

        // Each marker line switches where the following lines go: Page CSS to GlobalCss, Section
        // to that section's CustomCss, Element to nowhere. Lines before the first marker are
        // dropped.
        foreach (var line in lines)
        {
            if (line.Contains($"/* ── Page CSS"))
            {
                inPageCss = true;
                currentSectionId = null;
                continue;
            }
            if (line.Contains($"/* ── Section:"))
            {
                inPageCss = false;
                var startIdx = line.IndexOf("Section: ", StringComparison.Ordinal) + 9;
                var endIdx = line.IndexOf(" ──", startIdx, StringComparison.Ordinal);
                if (endIdx > startIdx)
                {
                    var label = line[startIdx..endIdx].Trim();
                    // Sections are matched by Label, so with duplicate labels the first one gets
                    // the CSS. An unknown label discards the lines under it.
                    var sec = _doc.Sections.FirstOrDefault(s => s.Label == label);
                    currentSectionId = sec?.Id;
                }
                continue;
            }
            if (line.Contains($"/* ── Element:"))
            {
                inPageCss = false;
                currentSectionId = null;
                continue;
            }
            if (line.TrimStart().StartsWith("/* Classes:"))
                continue;

            if (inPageCss)
            {
                newGlobalList.Add(line);
            }
            else if (currentSectionId != null)
            {
                if (!perSectionCss.ContainsKey(currentSectionId)) perSectionCss[currentSectionId] = new List<string>();
                perSectionCss[currentSectionId].Add(line);
            }
        }

        // Update Global CSS
        var newGlobalCss = string.Join('\n', newGlobalList).Trim();
        // If the editor holds no Page CSS marker, the list is empty and GlobalCss becomes "".
        if (newGlobalCss != _doc.GlobalCss)
        {
            var cmd = new LpChangeGlobalCssCommand(_doc.GlobalCss, newGlobalCss);
            _undoRedo.Execute(cmd, _doc);
        }

        // Update per-section CustomCss
        foreach (var (secId, secLines) in perSectionCss)
        {
            var sec = _doc.Sections.FirstOrDefault(s => s.Id == secId);
            if (sec is not null)
            {
                var newSecCss = string.Join('\n', secLines).Trim();
                if (newSecCss != sec.CustomCss)
                {
                    // Old and new CssClass are the same, so the command changes only CustomCss.
                    var cmd = new LpChangeSectionCssCommand(sec.Id, sec.CssClass, sec.CssClass, sec.CustomCss, newSecCss);
                    _undoRedo.Execute(cmd, _doc);
                }
            }
        }

        // This runs even when no command was executed.
        NotifyDocumentChanged();
    }

    private bool HasAnyHtmlOverride()
    {
        // The answer depends on the mode: one section in "selected" mode, any section otherwise.
        if (_htmlEditorMode == "selected")
            return _selectedSection != null && !string.IsNullOrWhiteSpace(_selectedSection.HtmlOverride);
        return _doc.Sections.Any(s => !string.IsNullOrWhiteSpace(s.HtmlOverride));
    }

    private void ResetHtmlOverride()
    {
        // Read-only mode never clears overrides.
        if (ReadOnly) return;
        var changed = false;
        if (_htmlEditorMode == "selected")
        {
            if (_selectedSection != null && !string.IsNullOrWhiteSpace(_selectedSection.HtmlOverride))
            {
                _selectedSection.HtmlOverride = "";
                changed = true;
            }
        }
        else
        {
            foreach (var sec in _doc.Sections)
            {
                if (!string.IsNullOrWhiteSpace(sec.HtmlOverride))
                {
                    sec.HtmlOverride = "";
                    changed = true;
                }
            }
        }

        // The editor is reloaded only when something was cleared, and then comes from the live
        // HTML.
        if (changed)
        {
            NotifyDocumentChanged();
            LoadHtmlEditorContent();
        }
    }

    private void SaveHtmlEditorContent()
    {
        // In "selected" mode with no section selected, nothing is saved. The else-if keeps that
        // case from being treated as page mode.
        if (_htmlEditorMode == "selected" && _selectedSection != null)
        {
            if (_selectedSection.HtmlOverride != _htmlEditorContent)
            {
                _selectedSection.HtmlOverride = _htmlEditorContent;
                NotifyDocumentChanged();
            }
        }
        else if (_htmlEditorMode == "page")
        {
            SaveFullPageHtml(_htmlEditorContent);
        }
    }

    /// <summary>
    /// Restores per-section HTML overrides from the full-page editor content by detecting
    /// the <c>&lt;!-- ══ Section: Label (id) ══ --&gt;</c> markers and extracting each section's
    /// inner HTML into its <see cref="LandingPageSection.HtmlOverride"/>.
    /// </summary>
    private void SaveFullPageHtml(string fullHtml)
    {
        var marker = "<!-- ══ Section: ";
        // Text before the first marker (doctype, head, body open) lands in parts[0] and is
        // skipped. Each later part starts right after a marker, e.g. "Hero (s1) ══ -->\n
        // <h1>...".
        var parts = fullHtml.Split(new[] { marker }, StringSplitOptions.None);
        bool changed = false;

        for (int i = 1; i < parts.Length; i++)
        {
            var part = parts[i];
            var closeMarkerIdx = part.IndexOf(" ══ -->", StringComparison.Ordinal);
            if (closeMarkerIdx < 0) continue;

            var infoStr = part[..closeMarkerIdx];
            // Using the last pair of parentheses lets a label contain "(" and ")" while the id is
            // still read from the final pair, as LoadPageHtmlAsync writes it.
            var parenOpen = infoStr.LastIndexOf('(');
            var parenClose = infoStr.LastIndexOf(')');
            if (parenOpen < 0 || parenClose <= parenOpen) continue;

            var sectionId = infoStr[(parenOpen + 1)..parenClose].Trim();

            // 7 is the length of " ══ -->", so the slice starts right after the marker.
            var afterMarker = part[(closeMarkerIdx + 7)..];
            // Only the last section runs into "</body>". Cutting there keeps the closing page tags
            // out of its override.
            var bodyEndIdx = afterMarker.IndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            if (bodyEndIdx >= 0) afterMarker = afterMarker[..bodyEndIdx];
            afterMarker = afterMarker.Trim();

            // Strip 2-space indent level that was applied by the page mode builder
            afterMarker = StripLeadingIndent(afterMarker, "  ");

            var sec = _doc.Sections.FirstOrDefault(s => s.Id == sectionId);
            // A section whose content came from the live page has no override yet, so its first
            // save here stores the extracted HTML as a new override. If the same id appears twice,
            // the later block wins. Sections whose marker was deleted keep their current override.
            if (sec is not null && sec.HtmlOverride != afterMarker)
            {
                sec.HtmlOverride = afterMarker;
                changed = true;
            }
        }

        if (changed) NotifyDocumentChanged();
    }
}
