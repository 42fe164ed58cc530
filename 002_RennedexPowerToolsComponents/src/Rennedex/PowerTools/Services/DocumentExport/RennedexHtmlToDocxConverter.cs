/*
 * Converts an HTML string into a DocxDocument model, and optionally into bytes through
 * RennedexDocxWriter, using regular expressions and string scanning rather than a DOM. Convert
 * resets the shared _doc and unordered-list state. ParseBlocks then splits the input into
 * top-level block elements, and RenderBlock sends each one to a renderer that adds paragraphs,
 * list items or tables to _doc. Headings, paragraphs, list items and table cells pass their inner
 * HTML to ParseInlineContent. That method splits the HTML into text and tag segments with
 * SplitInlineSegments and FindTagEnd, and maps each tag to one formatted run. Blockquotes and code
 * blocks instead flatten their content to plain text with StripHtml.
 */
using System.Text.RegularExpressions;
using Rennedex.PowerTools.Services.DocumentExport.DocxModel;

namespace Rennedex.PowerTools.Services.DocumentExport;

public partial class RennedexHtmlToDocxConverter
{
    /// <summary>
    /// The document being built by the current Convert call, to which every Render method appends.
    /// Each Convert replaces it, so a document already returned is no longer changed by this
    /// instance.
    /// </summary>
    private DocxDocument _doc = null!;
    /// <summary>
    /// Numbering id shared by all unordered lists in one conversion. 0 means none has been created
    /// yet, and Convert resets it so each document creates its own.
    /// </summary>
    private int _currentUnorderedListId;

    public DocxDocument Convert(string html, string title = "Document")
    {
        _doc = new DocxDocument { Title = title };
        _currentUnorderedListId = 0;

        var blocks = ParseBlocks(html);
        foreach (var block in blocks)
        {
            RenderBlock(block);
        }

        // Even when the HTML held no renderable block, such as empty or whitespace-only input, the
        // document gets one paragraph with no style, so the body is never empty.
        if (_doc.Body.Count == 0)
        {
            _doc.AddParagraph(null);
        }

        return _doc;
    }

    /// <summary>
    /// Builds the model with Convert and hands it to a new RennedexDocxWriter, returning the byte
    /// array that Write produces.
    /// </summary>
    public byte[] ConvertToBytes(string html, string title = "Document")
    {
        var doc = Convert(html, title);
        var writer = new RennedexDocxWriter();
        return writer.Write(doc);
    }

    private void RenderBlock(HtmlBlock block)
    {
        // BlockRegex matches case-insensitively and keeps the tag as written, so the tag is
        // lower-cased here and "<H2>" reaches the "h2" case. "div" and any other tag fall through
        // to the plain paragraph renderer.
        switch (block.Tag.ToLowerInvariant())
        {
            case "h1":
                RenderHeading(block, "Heading1");
                break;
            case "h2":
                RenderHeading(block, "Heading2");
                break;
            case "h3":
                RenderHeading(block, "Heading3");
                break;
            case "h4":
                RenderHeading(block, "Heading4");
                break;
            case "h5":
                RenderHeading(block, "Heading5");
                break;
            case "h6":
                RenderHeading(block, "Heading6");
                break;
            case "p":
                RenderParagraph(block);
                break;
            case "blockquote":
                RenderBlockquote(block);
                break;
            case "pre":
                RenderCodeBlock(block);
                break;
            case "ol":
                RenderList(block, ordered: true);
                break;
            case "ul":
                RenderList(block, ordered: false);
                break;
            case "table":
                RenderTable(block);
                break;
            case "hr":
                RenderHorizontalRule();
                break;
            case "img":
                RenderStandaloneImage(block);
                break;
            default:
                RenderParagraph(block);
                break;
        }
    }

    private void RenderHeading(HtmlBlock block, string styleId)
    {
        var p = _doc.AddParagraph(styleId);
        ParseInlineContent(block.InnerHtml, p);
    }

    private void RenderParagraph(HtmlBlock block)
    {
        var p = _doc.AddParagraph();

        var style = ExtractStyleValue(block.Attributes, "text-align");
        if (style != null)
        {
            // Only center, right and justify set an alignment, and "justify" becomes "both", the
            // WordprocessingML name for justified text. "left" or any other value, including a
            // differently cased "Center", leaves Alignment null.
            p.Alignment = style switch
            {
                "center" => "center",
                "right" => "right",
                "justify" => "both",
                _ => null
            };
        }

        ParseInlineContent(block.InnerHtml, p);
    }

    private void RenderBlockquote(HtmlBlock block)
    {
        // The indent of 480 twips is a third of an inch at 1440 twips per inch. The border size of
        // 24 eighths is 3 pt, and 120 twips before and after is 6 pt.
        var p = _doc.AddParagraph();
        p.IndentLeftTwips = 480;
        p.LeftBorder = new DocxBorder { Color = "0D6EFD", SizePt8 = 24, SpacePt = 8 };
        p.SpaceBeforeTwips = 120;
        p.SpaceAfterTwips = 120;

        // The quote's content is flattened to one italic grey run, so bold, links or nested
        // paragraphs inside it keep only their text. A <br> survives as a newline character.
        var innerText = StripHtml(block.InnerHtml);
        var run = p.AddRun(innerText);
        run.Italic = true;
        run.Color = "555555";
    }

    private void RenderCodeBlock(HtmlBlock block)
    {
        var p = _doc.AddParagraph("CodeBlock");

        // Check for <code> inside <pre>
        var codeMatch = CodeTagRegex().Match(block.InnerHtml);
        // When a <code> element is present, only the first one is used; otherwise the whole <pre>
        // content is taken. Either way tags are removed and entities decoded, so the run holds
        // literal text.
        var text = codeMatch.Success
            ? StripHtml(codeMatch.Groups[1].Value)
            : StripHtml(block.InnerHtml);

        var run = p.AddRun(text);
        run.FontFamily = "Consolas";
        // 20 half-points is 10 pt.
        run.FontSizeHalfPoints = 20;
    }

    private void RenderList(HtmlBlock block, bool ordered)
    {
        int listId;
        if (ordered)
        {
            // Each ordered list gets a definition of its own, so its numbering starts again at 1.
            listId = _doc.CreateNumberingDefinition(ordered: true);
        }
        else
        {
            // 0 means no definition exists yet; after that all unordered lists share one.
            if (_currentUnorderedListId == 0)
                _currentUnorderedListId = _doc.CreateNumberingDefinition(ordered: false);
            listId = _currentUnorderedListId;
        }

        // Each <li> becomes one ListParagraph at level 0, so nested lists are not given deeper
        // levels.
        var items = ExtractListItems(block.InnerHtml);
        foreach (var item in items)
        {
            var p = _doc.AddParagraph("ListParagraph");
            p.NumberingId = listId;
            p.NumberingLevel = 0;
            ParseInlineContent(item, p);
        }
    }

    private void RenderTable(HtmlBlock block)
    {
        var rows = ExtractTableRows(block.InnerHtml);
        if (rows.Count == 0) return;

        // Rows can have different cell counts, and the table is as wide as the longest row. For
        // rows of 2, 3 and 1 cells, maxCols is 3, and the first and last rows are padded with
        // empty cells that ParseInlineContent fills with one empty run.
        var maxCols = rows.Max(r => r.Count);
        var table = _doc.AddTable(maxCols);

        for (int i = 0; i < rows.Count; i++)
        {
            var row = table.AddRow();
            // Only the first row can be a header. It is one when "<th" appears anywhere in the
            // table's HTML, not necessarily in that row.
            bool isHeader = i == 0 && block.InnerHtml.Contains("<th", StringComparison.OrdinalIgnoreCase);

            for (int j = 0; j < maxCols; j++)
            {
                var cellContent = j < rows[i].Count ? rows[i][j] : "";
                bool cellIsHeader = isHeader;
                // Each row is indexed from 0 up to maxCols - 1, the column count the table was
                // created with.
                var cell = row.Cells[j];
                var p = cell.AddParagraph();

                if (cellIsHeader)
                {
                    cell.ShadingColor = "F0F0F0";
                    // Header cells are shaded light grey, and every run in them is made bold
                    // through boldOverride.
                    ParseInlineContent(cellContent, p, boldOverride: true);
                }
                else
                {
                    ParseInlineContent(cellContent, p);
                }
            }
        }
    }

    private void RenderHorizontalRule()
    {
        var p = _doc.AddParagraph();
        p.SpaceBeforeTwips = 120;
        p.SpaceAfterTwips = 120;
        // The rule is the paragraph's bottom border: 6 eighths of a point is 0.75 pt. The empty run
        // gives the paragraph content. 120 twips before and after is 6 pt of space on each side.
        p.BottomBorder = new DocxBorder { Color = "CCCCCC", SizePt8 = 6, SpacePt = 1 };
        p.AddRun("");
    }

    private void RenderStandaloneImage(HtmlBlock block)
    {
        // Without a quoted src attribute, the image is skipped and no paragraph is added.
        var srcMatch = ImgSrcRegex().Match(block.Attributes ?? "");
        if (!srcMatch.Success) return;

        var p = _doc.AddParagraph();
        p.Alignment = "center";

        var src = srcMatch.Groups[1].Value;
        // Only data URLs are embedded. Any other src, such as a remote URL, becomes a grey italic
        // placeholder naming the source.
        if (src.StartsWith("data:"))
        {
            TryAddBase64Image(src, p);
        }
        else
        {
            p.AddStyledRun("[Image: " + src + "]", italic: true, color: "888888");
        }
    }

    /// <summary>
    /// Decodes a base64 data URL and appends an image run to p. When the URL does not fit the
    /// pattern nothing is appended; when decoding or registration throws, a placeholder run is
    /// appended instead.
    /// </summary>
    private void TryAddBase64Image(string dataUrl, DocxParagraph p)
    {
        // data:image/png;base64,xxxxx
        var match = Base64DataUrlRegex().Match(dataUrl);
        if (!match.Success) return;

        var mimeType = match.Groups[1].Value;
        var base64 = match.Groups[2].Value;

        try
        {
            var imageBytes = System.Convert.FromBase64String(base64);
            // Default size: 4 x 3 inches
            const int widthEmu = 914400 * 4;
            // 914400 EMU make one inch, so every image is 3,657,600 by 2,743,200 EMU whatever its
            // real pixel size.
            const int heightEmu = 914400 * 3;

            // RegisterImage sits inside the try, so a failure there also ends in the placeholder
            // text.
            var relId = _doc.RegisterImage(imageBytes, mimeType, widthEmu, heightEmu);

            // The image travels on an empty-text run that carries the relationship id and the
            // size.
            var run = p.AddRun("");
            run.ImageRelationshipId = relId;
            run.ImageWidthEmu = widthEmu;
            run.ImageHeightEmu = heightEmu;
        }
        catch
        {
            p.AddStyledRun("[Image could not be embedded]", italic: true, color: "888888");
        }
    }

    private void ParseInlineContent(string html, DocxParagraph p, bool boldOverride = false)
    {
        // Empty or whitespace-only content still gets one empty run, so the paragraph is never
        // left without runs.
        if (string.IsNullOrWhiteSpace(html))
        {
            p.AddRun("");
            return;
        }

        // Example: "a <b>x</b> c" splits into "a ", "<b>x</b>" and " c". The middle segment
        // becomes one bold run and the outer ones become plain runs.
        var segments = SplitInlineSegments(html);
        foreach (var segment in segments)
        {
            if (segment.StartsWith('<'))
            {
                ParseInlineTag(segment, p, boldOverride);
            }
            else
            {
                // Text outside tags is entity-decoded here, while text inside tags is decoded
                // within StripHtml.
                var decoded = DecodeHtmlEntities(segment);
                if (!string.IsNullOrEmpty(decoded))
                {
                    var run = p.AddRun(decoded);
                    if (boldOverride) run.Bold = true;
                }
            }
        }

        // Covers content made only of tags that add no run, such as an <img> whose src is not a
        // data URL.
        if (p.Runs.Count == 0)
        {
            p.AddRun("");
        }
    }

    private void ParseInlineTag(string html, DocxParagraph p, bool boldOverride)
    {
        var tagMatch = InlineTagRegex().Match(html);
        // A segment that is not one of the listed inline tags, such as a <p> wrapping a list
        // item's text, keeps its text as a plain run. A stray close tag has none and adds nothing.
        if (!tagMatch.Success)
        {
            var text = StripHtml(html);
            if (text.Length > 0) p.AddRun(text).Bold = boldOverride;
            return;
        }

        // Group 2 holds the attributes with their leading whitespace. Group 3 holds the content up
        // to the first close tag of the same name, and is empty for <br> or a tag with no close.
        var tag = tagMatch.Groups[1].Value.ToLowerInvariant();
        var attrs = tagMatch.Groups[2].Value;
        // Nested tags are stripped here, so "<b><i>x</i></b>" yields one bold run and the italic
        // is lost. StripHtml also decodes the entities, so the text is not decoded again.
        var innerContent = StripHtml(tagMatch.Groups[3].Value);

        switch (tag)
        {
            case "strong" or "b":
                // boldOverride needs no check here, since this run is bold in any case.
                p.AddRun(innerContent).Bold = true;
                break;
            case "em" or "i":
                var emRun = p.AddRun(innerContent);
                emRun.Italic = true;
                if (boldOverride) emRun.Bold = true;
                break;
            case "u":
                var uRun = p.AddRun(innerContent);
                uRun.Underline = true;
                if (boldOverride) uRun.Bold = true;
                break;
            case "strike" or "del" or "s":
                var strikeRun = p.AddRun(innerContent);
                strikeRun.Strikethrough = true;
                if (boldOverride) strikeRun.Bold = true;
                break;
            case "sup":
                var supRun = p.AddRun(innerContent);
                supRun.Superscript = true;
                if (boldOverride) supRun.Bold = true;
                break;
            case "sub":
                var subRun = p.AddRun(innerContent);
                subRun.Subscript = true;
                if (boldOverride) subRun.Bold = true;
                break;
            case "a":
                var href = ExtractAttribute(attrs, "href");
                var linkRun = p.AddRun(innerContent);
                // Without an href the run is still coloured and underlined, but it links nowhere.
                // The attribute's "&amp;" is the URL's "&".
                if (href != null) linkRun.HyperlinkUrl = DecodeHtmlEntities(href);
                linkRun.Color = "0563C1";
                linkRun.Underline = true;
                if (boldOverride) linkRun.Bold = true;
                break;
            case "code":
                var codeRun = p.AddRun(innerContent);
                codeRun.FontFamily = "Consolas";
                codeRun.HighlightColor = "F5F5F5";
                if (boldOverride) codeRun.Bold = true;
                break;
            case "span":
                var spanRun = p.AddRun(innerContent);
                // Style colours go through NormalizeColor, so "color: #ff0000" sets Color to
                // "FF0000".
                var spanColor = ExtractStyleValue(attrs, "color");
                if (spanColor != null) spanRun.Color = NormalizeColor(spanColor);
                var bgColor = ExtractStyleValue(attrs, "background-color");
                if (bgColor != null) spanRun.HighlightColor = NormalizeColor(bgColor);
                if (boldOverride) spanRun.Bold = true;
                break;
            case "img":
                var src = ExtractAttribute(attrs, "src");
                // Inline images are embedded only from data URLs. Any other src adds nothing, not
                // even a placeholder.
                if (src != null && src.StartsWith("data:"))
                {
                    TryAddBase64Image(src, p);
                }
                break;
            case "br":
                var brRun = p.AddRun("");
                // A line break is an empty run flagged IsBreak rather than a newline in the text.
                brRun.IsBreak = true;
                break;
            default:
                // Render inner content as plain text
                if (!string.IsNullOrEmpty(innerContent))
                {
                    var run = p.AddRun(innerContent);
                    if (boldOverride) run.Bold = true;
                }
                break;
        }
    }

    /// <summary>
    /// Parse HTML into block-level elements with their inner content.
    /// </summary>
    private List<HtmlBlock> ParseBlocks(string html)
    {
        var blocks = new List<HtmlBlock>();

        // Regex to find block-level HTML elements
        var blockRegex = BlockRegex();

        // Matches do not overlap and the scan resumes after each one, so only outermost listed
        // elements become blocks. When any block matches, text between blocks that sits outside a
        // listed element is not kept.
        foreach (Match match in blockRegex.Matches(html))
        {
            var tag = match.Groups[1].Value;
            var attrs = match.Groups[2].Value;

            // Group 4 succeeds only for an hr or img written without a close tag. An hr or img
            // with a close tag takes the group 3 branch instead.
            if (match.Groups[4].Success)
            {
                // Self-closing tag
                blocks.Add(new HtmlBlock(tag, attrs, ""));
            }
            else
            {
                var content = match.Groups[3].Value;
                blocks.Add(new HtmlBlock(tag, attrs, content));
            }
        }

        // If no blocks found, treat entire content as a paragraph
        if (blocks.Count == 0 && !string.IsNullOrWhiteSpace(html))
        {
            // Example: the plain text "Hello" with no tags becomes one "p" block holding "Hello".
            blocks.Add(new HtmlBlock("p", "", html));
        }

        return blocks;
    }

    /// <summary>
    /// Text between tags becomes its own segment. Each tag segment runs from its "&lt;" to the end
    /// returned by FindTagEnd, so it covers the whole element including nested content.
    /// </summary>
    private static List<string> SplitInlineSegments(string html)
    {
        var segments = new List<string>();
        int i = 0;
        while (i < html.Length)
        {
            int tagStart = html.IndexOf('<', i);
            if (tagStart < 0)
            {
                segments.Add(html.Substring(i));
                break;
            }

            if (tagStart > i)
            {
                segments.Add(html.Substring(i, tagStart - i));
            }

            // Find matching close tag or self-closing
            int tagEnd = FindTagEnd(html, tagStart);
            if (tagEnd < 0)
            {
                segments.Add(html.Substring(i));
                break;
            }

            segments.Add(html.Substring(tagStart, tagEnd - tagStart));
            i = tagEnd;
        }
        return segments;
    }

    /// <summary>
    /// Returns the index just past the element that starts at tagStart. That is past "&gt;" for
    /// void, closing or "/&gt;" tags and past the matching close tag for others. It returns -1 when
    /// no "&gt;" follows, and html.Length when the close tag never appears.
    /// </summary>
    private static int FindTagEnd(string html, int tagStart)
    {
        // Extract tag name
        int nameStart = tagStart + 1;
        if (nameStart >= html.Length) return -1;

        // Handle closing tags
        if (html[nameStart] == '/')
        {
            nameStart++;
        }

        int nameEnd = nameStart;
        // The name stops at a space, ">" or "/", so "<a href=...>" gives "a" and "<br/>" gives
        // "br".
        while (nameEnd < html.Length && html[nameEnd] != ' ' && html[nameEnd] != '>' && html[nameEnd] != '/')
            nameEnd++;

        var tagName = html.Substring(nameStart, nameEnd - nameStart).TrimStart('/').ToLowerInvariant();

        // Self-closing tags
        if (tagName is "br" or "hr" or "img" or "input")
        {
            int selfClose = html.IndexOf('>', tagStart);
            return selfClose >= 0 ? selfClose + 1 : -1;
        }

        // Check if it's a closing tag
        if (html[tagStart + 1] == '/')
        {
            // Find the > of the closing tag
            int cEnd = html.IndexOf('>', tagStart);
            return cEnd >= 0 ? cEnd + 1 : -1;
        }

        // Opening tag - find matching close tag
        int openEnd = html.IndexOf('>', tagStart);
        if (openEnd < 0) return -1;

        // Check for self-closing
        if (html[openEnd - 1] == '/') return openEnd + 1;

        var closeTag = $"</{tagName}>";
        // The name must end at ">", whitespace or "/", so "<br" is no opening of "b" and "<span"
        // none of "s".
        var openTag = new Regex($@"<{Regex.Escape(tagName)}[\s/>]", RegexOptions.IgnoreCase);
        // depth counts open elements of the same name, so "<span><span>x</span></span>" ends after
        // the second "</span>", not the first.
        int depth = 1;
        int searchPos = openEnd + 1;

        while (depth > 0 && searchPos < html.Length)
        {
            var openMatch = openTag.Match(html, searchPos);
            int nextOpen = openMatch.Success ? openMatch.Index : -1;
            int nextClose = html.IndexOf(closeTag, searchPos, StringComparison.OrdinalIgnoreCase);

            if (nextClose < 0) return html.Length;

            if (nextOpen >= 0 && nextOpen < nextClose)
            {
                depth++;
                // Moves past "<" and the name so the same opening tag is not found again.
                searchPos = nextOpen + tagName.Length + 1;
            }
            else
            {
                depth--;
                if (depth == 0) return nextClose + closeTag.Length;
                searchPos = nextClose + closeTag.Length;
            }
        }

        return html.Length;
    }

    private static List<string> ExtractListItems(string html)
    {
        var items = new List<string>();
        // The lazy match stops at the first "</li>". Items come back in document order, with their
        // inner HTML untouched.
        var liRegex = new Regex(@"<li[^>]*>(.*?)</li>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        foreach (Match m in liRegex.Matches(html))
        {
            items.Add(m.Groups[1].Value);
        }
        return items;
    }

    private static List<List<string>> ExtractTableRows(string html)
    {
        var rows = new List<List<string>>();
        var trRegex = new Regex(@"<tr[^>]*>(.*?)</tr>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        // th and td share one pattern, so a row's header and data cells keep their order, and a
        // cell may close with either tag.
        var tdRegex = new Regex(@"<t[hd][^>]*>(.*?)</t[hd]>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

        foreach (Match trMatch in trRegex.Matches(html))
        {
            var cells = new List<string>();
            foreach (Match tdMatch in tdRegex.Matches(trMatch.Groups[1].Value))
            {
                cells.Add(tdMatch.Groups[1].Value);
            }
            // A <tr> without cells still adds an empty row, which RenderTable pads to the table
            // width.
            rows.Add(cells);
        }
        return rows;
    }

    /// <summary>
    /// Removes every tag and returns the decoded text. It turns &lt;br&gt; into newline characters
    /// first, so line breaks inside flattened content survive.
    /// </summary>
    private static string StripHtml(string html)
    {
        // Replace <br> with newline marker
        var text = Regex.Replace(html, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        // Strip all tags
        text = Regex.Replace(text, @"<[^>]+>", "");
        // Decoding after the tag strip means "&lt;b&gt;" survives as the literal text "<b>"
        // instead of being removed as a tag.
        return DecodeHtmlEntities(text);
    }

    private static string DecodeHtmlEntities(string text)
    {
        // Only these six named entities are decoded. Numeric ones such as "&#169;" stay as
        // written. "&amp;" comes last, so a typed "&lt;" (written "&amp;lt;") stays "&lt;".
        return text
            .Replace("&lt;", "<")
            .Replace("&gt;", ">")
            .Replace("&quot;", "\"")
            .Replace("&#39;", "'")
            .Replace("&nbsp;", " ")
            .Replace("&amp;", "&");
    }

    /// <summary>
    /// Returns the value of the first quoted attribute whose name matches case-insensitively, and
    /// the value cannot contain either quote character. Example: href='/x?a=1&amp;amp;b=2' returns
    /// "/x?a=1&amp;amp;b=2", still encoded.
    /// </summary>
    private static string? ExtractAttribute(string attrs, string name)
    {
        if (attrs == null) return null;
        var match = Regex.Match(attrs, $"{name}\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Finds the quoted style attribute and returns one property's trimmed value. It returns null
    /// when there is no style attribute or no such property.
    /// </summary>
    private static string? ExtractStyleValue(string attrs, string property)
    {
        if (attrs == null) return null;
        var styleMatch = Regex.Match(attrs, @"style\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase);
        if (!styleMatch.Success) return null;

        // The name starts a declaration, so "color" is not found inside "background-color". The
        // value stops at ";" or a quote, so 'text-align: center; color: red' gives "center" for
        // text-align.
        var propMatch = Regex.Match(styleMatch.Groups[1].Value, $@"(?:^|;)\s*{property}\s*:\s*([^;""']+)", RegexOptions.IgnoreCase);
        return propMatch.Success ? propMatch.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// Returns an upper-case hex value without "#". For example, "#ff0000" gives "FF0000", and
    /// "rgb(255, 128, 0)" gives "FF8000" (255 is FF, 128 is 80, 0 is 00). A name such as "red" is
    /// only upper-cased, to "RED".
    /// </summary>
    private static string NormalizeColor(string color)
    {
        color = color.Trim();
        if (color.StartsWith('#'))
        {
            return color.Substring(1).ToUpperInvariant();
        }
        // Convert rgb to hex
        var rgb = Regex.Match(color, @"rgb\s*\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*\)");
        if (rgb.Success)
        {
            int r = int.Parse(rgb.Groups[1].Value);
            int g = int.Parse(rgb.Groups[2].Value);
            int b = int.Parse(rgb.Groups[3].Value);
            return $"{r:X2}{g:X2}{b:X2}";
        }
        return color.ToUpperInvariant();
    }

    /// <summary>
    /// Tag keeps the case it was written in. Attributes holds the raw attribute text, empty when
    /// there is none, and InnerHtml the unparsed content between the tags.
    /// </summary>
    private record HtmlBlock(string Tag, string Attributes, string InnerHtml);

    // Generated regexes
    /// <summary>
    /// hr and img, which have no close tag, end at their own "&gt;" or "/&gt;" (group 4).
    /// </summary>
    [GeneratedRegex(@"<(h[1-6]|p|div|blockquote|pre|ol|ul|table|hr|img)(\s[^>]*)?(?:>([\s\S]*?)</\1>|(?<=<(?:hr|img)[^>]*)(/?>))", RegexOptions.IgnoreCase)]
    private static partial Regex BlockRegex();

    /// <summary>
    /// The close-tag part is optional so that void tags such as &lt;br&gt; and &lt;img&gt; match.
    /// The content runs lazily to the first close tag with the same name, compared
    /// case-insensitively.
    /// </summary>
    [GeneratedRegex(@"<(strong|b|em|i|u|s|del|strike|sup|sub|a|code|span|img|br)(\s[^>]*)?>(?:([\s\S]*?)</\1>)?", RegexOptions.IgnoreCase)]
    private static partial Regex InlineTagRegex();

    /// <summary>
    /// Finds the first &lt;code&gt; element, with any attributes, and captures its content across
    /// lines.
    /// </summary>
    [GeneratedRegex(@"<code[^>]*>([\s\S]*?)</code>", RegexOptions.IgnoreCase)]
    private static partial Regex CodeTagRegex();

    /// <summary>
    /// Captures the first quoted src value in the attribute text.
    /// </summary>
    [GeneratedRegex(@"src\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase)]
    private static partial Regex ImgSrcRegex();

    /// <summary>
    /// Group 1 is the MIME type and group 2 the payload. Singleline lets the payload span line
    /// breaks, which Convert.FromBase64String skips as whitespace.
    /// </summary>
    [GeneratedRegex(@"^data:([^;]+);base64,(.+)$", RegexOptions.Singleline)]
    private static partial Regex Base64DataUrlRegex();
}
