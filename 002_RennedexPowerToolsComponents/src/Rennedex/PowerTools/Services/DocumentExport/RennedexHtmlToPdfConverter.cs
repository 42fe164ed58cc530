using System.Text.RegularExpressions;
using Rennedex.PowerTools.Services.DocumentExport.PdfModel;

namespace Rennedex.PowerTools.Services.DocumentExport;

public partial class RennedexHtmlToPdfConverter
{
    private readonly float _defaultFontSize = 11f;
    private readonly float _lineSpacingFactor = 1.5f;

    private PdfDocument _doc = null!;
    private PdfPage _currentPage = null!;
    private float _cursorY;

    /// <summary>
    /// Each call replaces all layout state, so one instance renders one document at a time.
    /// </summary>
    public PdfDocument Convert(string html, string? title = null)
    {
        _doc = new PdfDocument { Title = title ?? "Document" };
        _doc.RegisterFont("Helvetica", bold: false, italic: false);
        _doc.RegisterFont("Helvetica", bold: true, italic: false);
        _doc.RegisterFont("Helvetica", bold: false, italic: true);
        _doc.RegisterFont("Helvetica", bold: true, italic: true);
        _doc.RegisterFont("Courier", bold: false, italic: false);
        _doc.RegisterFont("Courier", bold: true, italic: false);
        _doc.RegisterFont("Times", bold: false, italic: false);

        // A page must exist before any block runs, because every renderer reads _currentPage and
        // _cursorY.
        NewPage();

        var blocks = ParseHtmlBlocks(html);
        foreach (var block in blocks)
        {
            RenderBlock(block);
        }

        return _doc;
    }

    public byte[] ConvertToBytes(string html, string? title = null)
    {
        return Convert(html, title).ToBytes();
    }

    private void NewPage()
    {
        _currentPage = new PdfPage();
        _doc.Pages.Add(_currentPage);
        // PDF y grows upward from the bottom of the page, so the cursor starts at the top margin
        // and every block subtracts from it.
        _cursorY = _currentPage.Height - _currentPage.MarginTop;
    }

    private void EnsureSpace(float height)
    {
        // Starts at most one new page. Text is laid out line by line, each line checking its own
        // height, so wrapped text continues on the next page.
        if (_cursorY - height < _currentPage.MarginBottom)
        {
            NewPage();
        }
    }

    private float ContentLeft => _currentPage.MarginLeft;
    private float ContentWidth => _currentPage.ContentWidth;

    private void RenderBlock(HtmlBlock block)
    {
        switch (block.Tag)
        {
            case "h1": RenderHeading(block, 24f); break;
            case "h2": RenderHeading(block, 20f); break;
            case "h3": RenderHeading(block, 16f); break;
            case "h4": RenderHeading(block, 14f); break;
            case "h5": RenderHeading(block, 12f); break;
            case "h6": RenderHeading(block, 11f); break;
            case "p": RenderParagraph(block); break;
            case "blockquote": RenderBlockquote(block); break;
            case "pre": RenderCodeBlock(block); break;
            case "ol": RenderList(block, ordered: true); break;
            case "ul": RenderList(block, ordered: false); break;
            case "img": RenderImage(block); break;
            case "hr": RenderHorizontalRule(); break;
            case "table": RenderTable(block); break;
            default: RenderParagraph(block); break;
        }
    }

    private void RenderHeading(HtmlBlock block, float fontSize)
    {
        var lineHeight = fontSize * _lineSpacingFactor;
        var spaceBefore = fontSize * 0.8f;
        var spaceAfter = fontSize * 0.4f;

        // For h1 this reserves 36 + 19.2 + 9.6 = 64.8 points, so the first line stays with its
        // space. Further lines of a wrapped heading check their own space.
        EnsureSpace(lineHeight + spaceBefore + spaceAfter);
        _cursorY -= spaceBefore;

        var fontName = PdfFont.ResolveBuiltInName("Helvetica", bold: true);
        var text = StripInlineHtml(block.InnerHtml);

        RenderWrappedText(text, fontName, fontSize, ContentLeft, ContentWidth);
        _cursorY -= spaceAfter;
    }

    private void RenderParagraph(HtmlBlock block)
    {
        var fontSize = _defaultFontSize;
        var lineHeight = fontSize * _lineSpacingFactor;
        var spaceAfter = fontSize * 0.5f;

        EnsureSpace(lineHeight + spaceAfter);

        // Handle inline formatting spans
        var spans = ParseInlineSpans(block.InnerHtml);
        RenderInlineSpans(spans, fontSize, ContentLeft, ContentWidth);
        _cursorY -= spaceAfter;
    }

    private void RenderBlockquote(HtmlBlock block)
    {
        var fontSize = _defaultFontSize;
        var lineHeight = fontSize * _lineSpacingFactor;
        var indent = 20f;
        var barWidth = 3f;
        var barPadding = 6f;
        var spaceAfter = 6f;

        // The padding is taken before the space check, so it stays on the old page when a page
        // break follows.
        _cursorY -= barPadding;

        EnsureSpace(lineHeight + spaceAfter);
        var startY = _cursorY;
        var startPage = _doc.Pages.Count - 1;

        var fontName = PdfFont.ResolveBuiltInName("Helvetica", italic: true);
        var text = StripInlineHtml(block.InnerHtml);
        RenderWrappedText(text, fontName, fontSize, ContentLeft + indent, ContentWidth - indent, "#555555");

        // The bar is drawn after the text because its height is known only once the text has moved
        // the cursor. It runs from endY up to startY, with one piece on each page a long quote
        // covers.
        var endY = _cursorY;

        // Draw blue bar on left
        for (var i = startPage; i < _doc.Pages.Count; i++)
        {
            var page = _doc.Pages[i];
            var top = i == startPage ? startY : page.Height - page.MarginTop;
            var bottom = i == _doc.Pages.Count - 1 ? endY : page.MarginBottom;
            page.ContentStream.SetFillColorHex("#0d6efd");
            page.ContentStream.Rectangle(ContentLeft, bottom, barWidth, top - bottom);
            page.ContentStream.Fill();
        }

        _cursorY -= spaceAfter;
    }

    private void RenderCodeBlock(HtmlBlock block)
    {
        var fontSize = 10f;
        var lineHeight = fontSize * _lineSpacingFactor;
        var padding = 8f;
        var spaceAfter = 6f;

        _cursorY -= spaceAfter;

        var fontName = PdfFont.ResolveBuiltInName("Courier");
        // Tags are stripped without trimming spaces, so each source line keeps its indent and
        // becomes one line; only a line too wide for the block is wrapped.
        var text = System.Web.HttpUtility.HtmlDecode(InlineTagRegex().Replace(block.InnerHtml, "")).Trim('\r', '\n');
        var lines = text.Split('\n').SelectMany(l => _doc.Fonts[fontName].MeasureText(l, fontSize) <= ContentWidth - padding * 2
            ? [l] : WrapText(l, fontName, fontSize, ContentWidth - padding * 2)).ToList();

        // The whole block is sized up front so the background can be drawn before the text. For
        // example, 3 lines give 3 × 15 + 2 × 8 = 61 points. A block taller than a page starts on a
        // new page and goes on page by page, each piece with the lines that fit on it and its own
        // background.
        var blockHeight = lines.Count * lineHeight + padding * 2;
        EnsureSpace(Math.Min(blockHeight, _currentPage.Height - _currentPage.MarginTop - _currentPage.MarginBottom - spaceAfter));

        var count = 0;
        for (var first = 0; first < lines.Count; first += count)
        {
            if (first > 0) NewPage();
            count = Math.Min(lines.Count - first, Math.Max(1, (int)((_cursorY - _currentPage.MarginBottom - padding * 2) / lineHeight)));
            blockHeight = count * lineHeight + padding * 2;

            // Draw background
            var content = _currentPage.ContentStream;
            content.SetFillColor(0.96f, 0.96f, 0.96f);
            content.Rectangle(ContentLeft, _cursorY - blockHeight, ContentWidth, blockHeight);
            content.Fill();

            // Draw text
            content.BeginText();
            content.SetFont(fontName, fontSize);
            content.SetLeading(lineHeight);
            content.SetFillColor(0.2f, 0.2f, 0.2f);
            content.MoveTextTo(ContentLeft + padding, _cursorY - padding - fontSize);

            for (var i = first; i < first + count; i++)
            {
                if (i == first)
                {
                    content.ShowText(lines[i]);
                }
                else
                {
                    content.NextLineShowText(lines[i]);
                }
            }

            content.EndText();
            _cursorY -= blockHeight;
        }

        _cursorY -= spaceAfter;
    }

    private void RenderList(HtmlBlock block, bool ordered)
    {
        var fontSize = _defaultFontSize;
        var lineHeight = fontSize * _lineSpacingFactor;
        var indentPerLevel = 24f;
        var bulletWidth = 16f;

        var items = ExtractListItems(block.InnerHtml);

        for (var i = 0; i < items.Count; i++)
        {
            EnsureSpace(lineHeight);
            var content = _currentPage.ContentStream;
            var fontName = PdfFont.ResolveBuiltInName("Helvetica");
            // Numbering restarts at 1 for each list and counts items in document order.
            var prefix = ordered ? $"{i + 1}." : "•";

            // Draw bullet
            content.BeginText();
            content.SetFont(fontName, fontSize);
            content.SetFillColor(0f, 0f, 0f);
            // The marker sits bulletWidth left of the item text, at 24 − 16 = 8 points in from the
            // margin.
            content.MoveTextTo(ContentLeft + indentPerLevel - bulletWidth, _cursorY - fontSize);
            content.ShowText(prefix);
            content.EndText();

            // Draw item text
            var text = StripInlineHtml(items[i]);
            RenderWrappedText(text, fontName, fontSize, ContentLeft + indentPerLevel, ContentWidth - indentPerLevel, "#000000");
            // 0.2 × 11 = 2.2 points between items, and 4.4 points after the list.
            _cursorY -= fontSize * 0.2f; // small gap between items
        }

        _cursorY -= fontSize * 0.4f;
    }

    private void RenderImage(HtmlBlock block)
    {
        // Images are shown as a labelled placeholder box. The whole box and its gap are reserved,
        // so the label never lands below the bottom margin.
        EnsureSpace(66);

        var content = _currentPage.ContentStream;
        content.SetStrokeColor(0.8f, 0.8f, 0.8f);
        content.SetLineWidth(1f);
        content.Rectangle(ContentLeft, _cursorY - 60, ContentWidth * 0.5f, 60);
        content.Stroke();

        content.BeginText();
        content.SetFont("Helvetica", 9f);
        content.SetFillColor(0.6f, 0.6f, 0.6f);
        content.MoveTextTo(ContentLeft + 10, _cursorY - 35);
        content.ShowText("[Image]");
        content.EndText();

        // 66 is the 60-point box plus a 6-point gap.
        _cursorY -= 66;
    }

    private void RenderHorizontalRule()
    {
        // Reserves the 10 points above the rule and the 10 below it.
        EnsureSpace(20);
        _cursorY -= 10;

        var content = _currentPage.ContentStream;
        content.SetStrokeColor(0.8f, 0.8f, 0.8f);
        content.SetLineWidth(0.5f);
        content.Line(ContentLeft, _cursorY, ContentLeft + ContentWidth, _cursorY);

        _cursorY -= 10;
    }

    private void RenderTable(HtmlBlock block)
    {
        var rows = ExtractTableRows(block.InnerHtml);
        if (rows.Count == 0) return;

        var fontSize = _defaultFontSize;
        var lineHeight = fontSize * _lineSpacingFactor;
        var cellPadding = 4f;
        // With the defaults this is 16.5 + 8 = 24.5 points.
        var rowHeight = lineHeight + cellPadding * 2;

        // All columns share the width of the widest row. A shorter row leaves its trailing columns
        // without borders.
        var columnCount = rows.Max(r => r.Count);
        if (columnCount == 0) return;

        var columnWidth = ContentWidth / columnCount;

        foreach (var row in rows)
        {
            // Space is checked per row, so a table can break between rows but never inside one.
            EnsureSpace(rowHeight);

            var content = _currentPage.ContentStream;

            // Draw cell borders and text
            for (var c = 0; c < row.Count && c < columnCount; c++)
            {
                var cellX = ContentLeft + c * columnWidth;
                var cellY = _cursorY - rowHeight;

                // Cell border
                content.SetStrokeColor(0.8f, 0.8f, 0.8f);
                content.SetLineWidth(0.5f);
                content.Rectangle(cellX, cellY, columnWidth, rowHeight);
                content.Stroke();

                // Cell text
                var text = StripInlineHtml(row[c]);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    content.BeginText();
                    content.SetFont("Helvetica", fontSize);
                    content.SetFillColor(0f, 0f, 0f);
                    content.MoveTextTo(cellX + cellPadding, _cursorY - cellPadding - fontSize);
                    // Cell text is a single truncated line. Cells never wrap or grow the row.
                    content.ShowText(TruncateText(text, columnWidth - cellPadding * 2, "Helvetica", fontSize));
                    content.EndText();
                }
            }

            _cursorY -= rowHeight;
        }

        _cursorY -= 6;
    }

    private void RenderWrappedText(string text, string fontName, float fontSize, float x, float maxWidth, string colorHex = "#000000")
    {
        var lines = WrapText(text, fontName, fontSize, maxWidth);
        RenderLines(lines, fontName, fontSize, x, colorHex);
    }

    private void RenderLines(List<string> lines, string fontName, float fontSize, float x, string colorHex)
    {
        var lineHeight = fontSize * _lineSpacingFactor;

        foreach (var line in lines)
        {
            // Each line checks its own space, so a line that would cross the bottom margin starts a
            // new page.
            EnsureSpace(lineHeight);
            var content = _currentPage.ContentStream;
            content.BeginText();
            content.SetFont(fontName, fontSize);
            content.SetFillColorHex(colorHex);
            // Places the baseline one font size below the cursor, so text hangs from the cursor
            // rather than sitting on it.
            content.MoveTextTo(x, _cursorY - fontSize);
            content.ShowText(line);
            content.EndText();
            _cursorY -= lineHeight;
        }
    }

    private void RenderInlineSpans(List<InlineSpan> spans, float fontSize, float x, float maxWidth)
    {
        // For simplicity, concatenate plain text from spans with font styling from first span
        var fullText = string.Join("", spans.Select(s => s.Text));
        var lines = WrapText(fullText, "Helvetica", fontSize, maxWidth);

        // An empty paragraph draws nothing and uses only its trailing spacing.
        if (lines.Count == 0) return;

        // Use the first span's formatting for the whole block
        // (simplified — true inline styling with mixed fonts requires more complex layout)
        var fontName = "Helvetica";
        var colorHex = "#000000";

        if (spans.Count > 0)
        {
            fontName = PdfFont.ResolveBuiltInName("Helvetica",
                bold: spans[0].Bold,
                italic: spans[0].Italic);
            // A span with no colour falls back to black.
            colorHex = spans[0].Color ?? "#000000";
        }

        RenderLines(lines, fontName, fontSize, x, colorHex);
    }

    /// <summary>
    /// Breaks only on white space (spaces, tabs and line breaks) and never inside a word, so a word
    /// wider than maxWidth stays on its own line and runs past the edge. A run of white space
    /// collapses to one space.
    /// </summary>
    private List<string> WrapText(string text, string fontName, float fontSize, float maxWidth)
    {
        // A font name that was never registered still gets a PdfFont built from that name, so
        // measuring never fails for lack of registration.
        var font = _doc.Fonts.GetValueOrDefault(fontName) ?? new PdfFont { BaseFontName = fontName };
        var lines = new List<string>();
        var words = text.Split([' ', '\t', '\n', '\r', '\f'], StringSplitOptions.RemoveEmptyEntries);
        var currentLine = "";

        foreach (var word in words)
        {
            var testLine = string.IsNullOrEmpty(currentLine) ? word : currentLine + " " + word;
            var width = font.MeasureText(testLine, fontSize);

            if (width > maxWidth && !string.IsNullOrEmpty(currentLine))
            {
                lines.Add(currentLine);
                currentLine = word;
            }
            else
            {
                currentLine = testLine;
            }
        }

        if (!string.IsNullOrEmpty(currentLine))
        {
            lines.Add(currentLine);
        }

        if (lines.Count == 0 && !string.IsNullOrWhiteSpace(text))
        {
            // Single word too long — emit as-is
            lines.Add(text.Trim());
        }

        return lines;
    }

    /// <summary>
    /// Always keeps at least one character before the ellipsis. If even that will not fit, only
    /// "..." is returned, and it may itself be wider than maxWidth.
    /// </summary>
    private string TruncateText(string text, float maxWidth, string fontName, float fontSize)
    {
        var font = _doc.Fonts.GetValueOrDefault(fontName) ?? new PdfFont { BaseFontName = fontName };
        if (font.MeasureText(text, fontSize) <= maxWidth) return text;

        // Truncate with ellipsis
        for (var i = text.Length - 1; i > 0; i--)
        {
            var candidate = text[..i] + "...";
            if (font.MeasureText(candidate, fontSize) <= maxWidth)
            {
                return candidate;
            }
        }

        return "...";
    }

    // ==================== HTML Parsing (simple regex-based) ====================

    private static List<HtmlBlock> ParseHtmlBlocks(string html)
    {
        var blocks = new List<HtmlBlock>();
        if (string.IsNullOrWhiteSpace(html)) return blocks;

        // Match block-level tags
        var blockRegex = BlockTagRegex();
        var matches = blockRegex.Matches(html);

        var lastEnd = 0;
        foreach (Match match in matches)
        {
            // Add text before this block as paragraph
            if (match.Index > lastEnd)
            {
                // Loose text between block tags becomes its own paragraph, so it is not lost.
                var textBefore = html[lastEnd..match.Index].Trim();
                if (!string.IsNullOrEmpty(textBefore))
                {
                    blocks.Add(new HtmlBlock { Tag = "p", InnerHtml = textBefore });
                }
            }

            blocks.Add(new HtmlBlock
            {
                Tag = match.Groups[1].Value.ToLowerInvariant(),
                Attributes = match.Groups[2].Value,
                InnerHtml = match.Groups[3].Value
            });

            lastEnd = match.Index + match.Length;
        }

        // Trailing text as paragraph
        if (lastEnd < html.Length)
        {
            var trailing = html[lastEnd..].Trim();
            if (!string.IsNullOrEmpty(trailing))
            {
                blocks.Add(new HtmlBlock { Tag = "p", InnerHtml = trailing });
            }
        }

        return blocks;
    }

    private static string StripInlineHtml(string html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        // Strip all HTML tags, decode entities
        var stripped = InlineTagRegex().Replace(html, "");
        return System.Web.HttpUtility.HtmlDecode(stripped).Trim();
    }

    /// <summary>
    /// Returns at most one span. Bold and italic are flags for the whole block: one &lt;strong&gt;
    /// or &lt;b&gt; anywhere makes every word bold.
    /// </summary>
    private static List<InlineSpan> ParseInlineSpans(string html)
    {
        var spans = new List<InlineSpan>();
        if (string.IsNullOrWhiteSpace(html)) return spans;

        // Simple approach: strip all inline tags for width measurement, track bold/italic via nesting detection
        var plainText = StripInlineHtml(html);
        if (!string.IsNullOrEmpty(plainText))
        {
            var bold = html.Contains("<strong", StringComparison.OrdinalIgnoreCase) ||
                       html.Contains("<b>", StringComparison.OrdinalIgnoreCase);
            var italic = html.Contains("<em", StringComparison.OrdinalIgnoreCase) ||
                         html.Contains("<i>", StringComparison.OrdinalIgnoreCase);

            spans.Add(new InlineSpan { Text = plainText, Bold = bold, Italic = italic });
        }

        return spans;
    }

    private static List<string> ExtractListItems(string html)
    {
        var items = new List<string>();
        var matches = ListItemRegex().Matches(html);

        foreach (Match match in matches)
        {
            items.Add(match.Groups[1].Value);
        }

        return items;
    }

    private static List<List<string>> ExtractTableRows(string html)
    {
        var rows = new List<List<string>>();
        var rowMatches = TableRowRegex().Matches(html);

        foreach (Match rowMatch in rowMatches)
        {
            var cells = new List<string>();
            var cellMatches = TableCellRegex().Matches(rowMatch.Groups[1].Value);

            foreach (Match cellMatch in cellMatches)
            {
                cells.Add(cellMatch.Groups[1].Value);
            }

            // Rows with no cells are dropped, so rows.Max in RenderTable only sees rows with at
            // least one cell.
            if (cells.Count > 0)
            {
                rows.Add(cells);
            }
        }

        return rows;
    }

    // ==================== HTML Tag Regexes ====================

    [GeneratedRegex(@"<(h[1-6]|p|div|blockquote|pre|ol|ul|table|hr|img)(\s[^>]*)?>(?:([\s\S]*?)</\1>|)", RegexOptions.IgnoreCase)]
    private static partial Regex BlockTagRegex();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex InlineTagRegex();

    [GeneratedRegex(@"<li[^>]*>([\s\S]*?)</li>", RegexOptions.IgnoreCase)]
    private static partial Regex ListItemRegex();

    [GeneratedRegex(@"<tr[^>]*>([\s\S]*?)</tr>", RegexOptions.IgnoreCase)]
    private static partial Regex TableRowRegex();

    /// <summary>
    /// th and td are handled the same way, and either closing tag ends a cell.
    /// </summary>
    [GeneratedRegex(@"<t[dh][^>]*>([\s\S]*?)</t[dh]>", RegexOptions.IgnoreCase)]
    private static partial Regex TableCellRegex();
}

// Minimal supporting types for HTML parsing
internal class HtmlBlock
{
    public string Tag { get; set; } = "p";
    public string Attributes { get; set; } = "";
    public string InnerHtml { get; set; } = "";
}

/// <summary>
/// The parser fills only Text, Bold and Italic, and RenderInlineSpans reads Color as well.
/// </summary>
internal class InlineSpan
{
    public string Text { get; set; } = "";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public bool Strikethrough { get; set; }
    public string? Color { get; set; }
    public string? BackgroundColor { get; set; }
    public string? FontFamily { get; set; }
    public float? FontSize { get; set; }
}
