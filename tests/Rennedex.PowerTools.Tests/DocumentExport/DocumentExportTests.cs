/*
 * Checks the DOCX and PDF exporters from the outside. DOCX output is read back to HTML through
 * RennedexDocxReader, opened as a zip to inspect its XML parts, or inspected as the converter's
 * in-memory model. PDF output is checked through its page models and its raw bytes. The PDF tests
 * share two helpers: LongDocument builds HTML whose words are all distinct, and TextLines recovers
 * each text line's baseline from a page's content stream. Together they make a lost or misplaced
 * word show up as a set difference or an out-of-range baseline.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Rennedex.PowerTools.Services.DocumentExport;
using Rennedex.PowerTools.Services.DocumentExport.DocxModel;
using Rennedex.PowerTools.Services.DocumentExport.PdfModel;

namespace Rennedex.PowerTools.Tests.DocumentExport;

public class DocumentExportTests
{
    /// <summary>A 1×1 PNG.</summary>
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

    /// <summary>
    /// Holds at least one of each construct the round-trip and package tests look for: a link whose
    /// query string has a raw ampersand, a code block with an embedded newline, header cells, a
    /// rule and a data-URL image.
    /// </summary>
    private const string RichHtml =
        "<h1>Title</h1><h2>Sub</h2>" +
        "<p><strong>bold</strong> <em>italic</em> <u>under</u> <a href=\"https://example.com/x?a=1&b=2\">link</a></p>" +
        "<ol><li>one</li><li>two</li></ol><ul><li>apple</li><li>pear</li></ul>" +
        "<blockquote>quoted words</blockquote><pre><code>line one\nline two</code></pre>" +
        "<table><tr><th>Name</th><th>Age</th></tr><tr><td>Ann</td><td>30</td></tr></table>" +
        "<hr><img src=\"data:image/png;base64," + Png + "\">";

    [Fact]
    public void Docx_RoundTripThroughTheReader_BringsBackTheSameStructure()
    {
        var bytes = new RennedexHtmlToDocxConverter().ConvertToBytes(RichHtml, "Round trip");

        var html = new RennedexDocxReader().ReadToHtml(bytes);

        // The read-back differs from the input in known ways. The ampersand comes back escaped and
        // link text gains an underline. The blockquote returns as grey italic text, and header
        // cells become bold ordinary cells. The rule returns as an empty paragraph, and the image
        // as a centred paragraph of its own.
        Assert.Equal(
            "<h1>Title</h1><h2>Sub</h2>" +
            "<p><strong>bold</strong> <em>italic</em> <u>under</u> <a href=\"https://example.com/x?a=1&amp;b=2\"><u>link</u></a></p>" +
            "<ol><li>one</li><li>two</li></ol><ul><li>apple</li><li>pear</li></ul>" +
            "<blockquote><span style=\"color: #555555\"><em>quoted words</em></span></blockquote>" +
            "<pre><code>line one\nline two</code></pre>" +
            "<table><tr><td><strong>Name</strong></td><td><strong>Age</strong></td></tr><tr><td>Ann</td><td>30</td></tr></table>" +
            "<p></p>" +
            "<p style=\"text-align: center\"><img src=\"data:image/png;base64," + Png + "\"></p>",
            html);
    }

    [Fact]
    public void Docx_Package_IsWellFormed_WithTitleExternalLinkMediaAndTheRuleAsABottomBorder()
    {
        var bytes = new RennedexHtmlToDocxConverter().ConvertToBytes(RichHtml, "Round trip");

        using var zip = new ZipArchive(new MemoryStream(bytes));
        // Loading every .xml and .rels entry into an XDocument is what proves well-formedness,
        // since a malformed part throws here.
        var parts = zip.Entries.Where(e => e.FullName.EndsWith(".xml") || e.FullName.EndsWith(".rels"))
            .ToDictionary(e => e.FullName, e => XDocument.Load(e.Open()).ToString());
        // Ordinal order puts "[Content_Types].xml" first because '[' sorts before '_' and before
        // the lower-case letters.
        Assert.Equal(["[Content_Types].xml", "_rels/.rels", "docProps/core.xml", "word/_rels/document.xml.rels", "word/document.xml",
            "word/numbering.xml", "word/styles.xml"], parts.Keys.Order(StringComparer.Ordinal));
        // ReadBytes asks for up to 1000 bytes, more than the image holds, so the comparison covers
        // the whole entry.
        Assert.Equal(Convert.FromBase64String(Png), new BinaryReader(zip.GetEntry("word/media/image1.png")!.Open()).ReadBytes(1000));
        Assert.Contains("<dc:title>Round trip</dc:title>", parts["docProps/core.xml"]);
        // The ampersand appears as &amp; because the target is an XML attribute value.
        Assert.Matches("Target=\"https://example.com/x\\?a=1&amp;b=2\" TargetMode=\"External\"", parts["word/_rels/document.xml.rels"]);
        // \s* lets the indentation written by XDocument.ToString sit between the border element
        // and its bottom edge.
        Assert.Matches("<w:pBdr>\\s*<w:bottom w:val=\"single\"", parts["word/document.xml"]);
    }

    [Fact]
    public void Docx_ABreakFollowedByTextInOneRun_KeepsTheText_InParagraphsAndCodeBlocks()
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed. The archive must
        // be disposed first so that its directory is written before ToArray runs.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            w.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" +
                "<w:p><w:r><w:t>one</w:t></w:r><w:r><w:br/><w:t>two</w:t></w:r></w:p>" +
                "<w:p><w:pPr><w:pStyle w:val=\"CodeBlock\"/></w:pPr><w:r><w:t>a</w:t></w:r><w:r><w:br/><w:t>b</w:t></w:r></w:p>" +
                "</w:body></w:document>");

        // In both paragraphs the second run starts with a break before its text. A plain paragraph
        // turns that break into <br>, while the CodeBlock style turns it into a newline inside the
        // code.
        Assert.Equal("<p>one<br>two</p><pre><code>a\nb</code></pre>", new RennedexDocxReader().ReadToHtml(ms.ToArray()));
    }

    [Fact]
    public void Docx_Conversion_KeepsTextAfterNestedTags_WrappedText_TypedEntities_TheSpansOwnColour_AndRestartsEachOrderedList()
    {
        // The inputs cover text after a nested break and after a nested span, a span's own
        // colours, paragraphs wrapped inside list items and table cells, two separate ordered
        // lists, and entities that are escaped twice.
        var doc = new RennedexHtmlToDocxConverter().Convert(
            "<p><b>one<br>two</b> after <s><span>x</span></s> end</p>" +
            "<p><span style=\"background-color: #ffff00; color: #ff0000\">red</span></p>" +
            "<ul><li><p>item</p></li></ul><table><tr><td><p>cell</p></td></tr></table>" +
            "<ol><li>a</li></ol><ol><li>b</li></ol>" +
            "<p>&amp;lt; <b>&amp;amp;</b> <a href=\"https://example.com/?a=1&amp;b=2\">link</a></p>");
        // The table is a DocxTable, not a DocxParagraph, so the indices run: 0 the first
        // paragraph, 1 the coloured span, 2 the list item, 3 and 4 the two ordered items, 5 the
        // entities.
        var paragraphs = doc.Body.OfType<DocxParagraph>().ToList();
        static string Text(DocxParagraph p) => string.Concat(p.Runs.Select(r => r.Text));

        // The <br> inside the bold element becomes a newline in the run text.
        Assert.Equal("one\ntwo after x end", Text(paragraphs[0]));
        // Colours come out as upper-case hex without the leading #.
        Assert.Equal(("FF0000", "FFFF00"), (paragraphs[1].Runs[0].Color, paragraphs[1].Runs[0].HighlightColor));
        Assert.Equal("item", Text(paragraphs[2]));
        Assert.Equal("cell", Text(doc.Body.OfType<DocxTable>().Single().Rows[0].Cells[0].Paragraphs[0]));
        // A definition of its own is a w:abstractNum of its own, whose count starts at 1.
        Assert.NotEqual(paragraphs[3].NumberingId, paragraphs[4].NumberingId);
        // Entities are decoded once only, so "&amp;lt;" becomes the literal text "&lt;".
        Assert.Equal("&lt; &amp; link", Text(paragraphs[5]));
        // The &amp; in the href is decoded, giving a plain & in the URL carried by the last run.
        Assert.Equal("https://example.com/?a=1&b=2", paragraphs[5].Runs[^1].HyperlinkUrl);
    }

    /// <summary>A heading, 40 paragraphs, one paragraph of 600 words and a 30-item list: words w0, w1, … each once.</summary>
    private static (string Html, List<string> Words) LongDocument()
    {
        var words = new List<string>();
        // Each call appends fresh names w0, w1, … to words in document order, because the
        // interpolations run in the same order the HTML is built.
        string Words(int n) => string.Join(" ", Enumerable.Range(0, n).Select(_ => { words.Add("w" + words.Count); return words[^1]; }));
        var html = new StringBuilder($"<h1>{Words(3)}</h1>");
        for (var i = 0; i < 40; i++) html.Append($"<p>{Words(25)}</p>");
        html.Append($"<p>{Words(600)}</p><ul>");
        // Items 0, 5, 10, 15, 20 and 25 get 40 words and the other 24 get 4, so the list holds 336
        // words. The whole document has 3 + 1000 + 600 + 336 + 2 + 10 = 1951.
        for (var i = 0; i < 30; i++) html.Append($"<li>{Words(i % 5 == 0 ? 40 : 4)}</li>");
        html.Append($"</ul><h2>{Words(2)}</h2><p>{Words(10)}</p>");
        return (html.ToString(), words);
    }

    /// <summary>Each Tj's baseline and text, following BT, Td, TL and T* as the converter writes them.</summary>
    private static List<(float Y, string Text)> TextLines(PdfPage page)
    {
        var lines = new List<(float, string)>();
        // y and leading carry over from one operator to the next, as the text state does within
        // the stream.
        float y = 0, leading = 0;
        foreach (var op in page.ContentStream.ToString().Split('\n'))
        {
            var parts = op.Split(' ');
            // TL's first operand sets the leading that each later T* steps down by. Td's second
            // operand is taken as the new baseline.
            if (op.EndsWith(" TL")) leading = float.Parse(parts[0], CultureInfo.InvariantCulture);
            else if (op.EndsWith(" Td")) y = float.Parse(parts[1], CultureInfo.InvariantCulture);
            else if (op.EndsWith(" Tj"))
            {
                // A line that begins with T* moves down by the leading before its Tj draws, so y
                // is lowered first.
                if (op.StartsWith("T* ")) y -= leading;
                // The captured text keeps any backslash escapes the converter wrote.
                lines.Add((y, Regex.Match(op, @"\((.*)\) Tj$").Groups[1].Value));
            }
        }
        return lines;
    }

    [Fact]
    public void Pdf_LongDocument_FlowsOverSeveralPages_WithEveryWordOnAPageAndNoLineOutsideTheMargins()
    {
        var (html, words) = LongDocument();

        var doc = new RennedexHtmlToPdfConverter().Convert(html, "Long");

        // At least four pages shows that the 1951 words actually flowed across pages.
        Assert.True(doc.Pages.Count >= 4, $"{doc.Pages.Count} pages");
        var found = new HashSet<string>();
        foreach (var page in doc.Pages)
        {
            foreach (var (y, text) in TextLines(page))
            {
                // Every baseline must sit between the bottom margin and the page height less the
                // top margin.
                Assert.InRange(y, page.MarginBottom, page.Height - page.MarginTop);
                found.UnionWith(text.Split(' '));
            }
        }
        // Every generated word must turn up in some Tj, so nothing was dropped at a page or line
        // break.
        Assert.Empty(words.Except(found));
        Assert.Contains("(\\225) Tj", doc.Pages.Last().ContentStream.ToString());
    }

    [Fact]
    public void Pdf_TextBrokenByTabsAndNewlinesWraps_AndAPreKeepsEachLineAndIndent_OverAsManyPagesAsItNeeds()
    {
        var words = Enumerable.Range(0, 60).Select(i => "word" + i).ToList();
        var code = Enumerable.Range(0, 100).Select(i => "  line " + i).ToList();

        // Tab-plus-newline separators must act as ordinary spaces in the paragraph, while each of
        // the pre's 100 indented lines must stay one line.
        var doc = new RennedexHtmlToPdfConverter().Convert($"<p>{string.Join("\t\n", words)}</p><pre>\n{string.Join("\n", code)}\n</pre>", "Code");

        var lines = doc.Pages.SelectMany(p => TextLines(p).Select(l => (p, l.Y, l.Text))).ToList();
        Assert.All(lines, l => Assert.InRange(l.Y, l.p.MarginBottom, l.p.Height - l.p.MarginTop));
        // Paragraph lines can be told apart from code lines because code lines begin with two
        // spaces.
        var paragraph = lines.Where(l => l.Text.StartsWith("word")).Select(l => l.Text).ToList();
        // More than one paragraph line proves the words wrapped.
        Assert.True(paragraph.Count > 1, string.Join(" | ", paragraph));
        // Splitting the wrapped lines on single spaces gives back the 60 words in order, so each
        // tab and newline collapsed to one space.
        Assert.Equal(words, paragraph.SelectMany(t => t.Split(' ')));
        // Each code line comes back whole, leading spaces included, and in order across however
        // many pages the block spans.
        Assert.Equal(code, lines.Where(l => l.Text.Contains("line")).Select(l => l.Text));
    }

    [Fact]
    public void Pdf_Bytes_StartWithTheHeader_EndWithEof_AndEveryXrefOffsetPointsAtItsObject()
    {
        var (html, _) = LongDocument();

        // Latin-1 maps each byte to one char, so string indices equal the byte offsets the xref
        // table records.
        var pdf = Encoding.Latin1.GetString(new RennedexHtmlToPdfConverter().ConvertToBytes(html, "Long (report)"));

        Assert.StartsWith("%PDF-1.4", pdf);
        Assert.EndsWith("%%EOF", pdf.TrimEnd());
        // Parentheses in the title are backslash-escaped inside the PDF string.
        Assert.Contains("/Title (Long \\(report\\))", pdf);
        // The number after startxref is the byte offset of the xref table.
        var xref = int.Parse(Regex.Match(pdf, @"startxref\n(\d+)\n%%EOF").Groups[1].Value);
        Assert.StartsWith("xref\n0 ", pdf[xref..]);
        // An in-use entry is a 10-digit offset, generation 00000 and n. The free entry for object
        // 0 does not match this pattern.
        var entries = Regex.Matches(pdf[xref..], @"(\d{10}) 00000 n \n");
        // /Size counts object 0 as well, so there is one fewer in-use entry.
        Assert.Equal(int.Parse(Regex.Match(pdf, @"/Size (\d+)").Groups[1].Value) - 1, entries.Count);
        for (var i = 0; i < entries.Count; i++)
            Assert.StartsWith($"{i + 1} 0 obj", pdf[int.Parse(entries[i].Groups[1].Value)..]);
        // The trailing space keeps /Type /Pages out of the count.
        Assert.True(Regex.Matches(pdf, @"/Type /Page ").Count >= 4);
        Assert.Contains("/BaseFont /Helvetica-BoldOblique /Encoding /WinAnsiEncoding", pdf);
    }
}
