using System.Text;
using System.Xml.Linq;
using System.IO.Compression;

namespace Rennedex.PowerTools.Services.DocumentExport;

/// <summary>
/// Reads .docx files directly and converts them to clean semantic HTML.
/// </summary>
public class RennedexDocxReader
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace PIC = "http://schemas.openxmlformats.org/drawingml/2006/picture";
    private static readonly XNamespace WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
    private static readonly XNamespace REL = "http://schemas.openxmlformats.org/package/2006/relationships";

    private Dictionary<string, string> _relationships = new();
    private Dictionary<string, DocxStyleInfo> _styles = new();
    private Dictionary<int, NumberingInfo> _numbering = new();
    private ZipArchive? _archive;

    public string ReadToHtml(byte[] docxBytes)
    {
        using var stream = new MemoryStream(docxBytes);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        // The archive is disposed when this method returns. ReadEntry and AppendImageHtml use
        // _archive, so they may only run inside this call.
        _archive = archive;

        // The lookups must be loaded before the body is walked, because paragraphs and runs read
        // _relationships and _numbering.
        LoadRelationships();
        LoadStyles();
        LoadNumbering();

        var documentXml = ReadEntry("word/document.xml");
        // A missing document part or body yields an empty string rather than an exception.
        if (documentXml == null) return "";

        var doc = XDocument.Parse(documentXml);
        var body = doc.Descendants(W + "body").FirstOrDefault();
        if (body == null) return "";

        var html = new StringBuilder();
        var listState = new ListState();

        foreach (var element in body.Elements())
        {
            if (element.Name == W + "p")
            {
                ProcessParagraph(element, html, listState);
            }
            else if (element.Name == W + "tbl")
            {
                // Tables also end an open list, so list markup never wraps a table.
                CloseOpenList(html, listState);
                ProcessTable(element, html);
            }
        }

        // This closes a list that runs to the end of the body.
        CloseOpenList(html, listState);
        return html.ToString();
    }

    private void ProcessParagraph(XElement p, StringBuilder html, ListState listState)
    {
        var pPr = p.Element(W + "pPr");
        var styleId = pPr?.Element(W + "pStyle")?.Attribute(W + "val")?.Value;
        var numPr = pPr?.Element(W + "numPr");

        // --- List handling ---
        if (numPr != null)
        {
            // A missing numId or ilvl counts as 0. A non-numeric val makes int.Parse throw
            // FormatException.
            var numId = int.Parse(numPr.Element(W + "numId")?.Attribute(W + "val")?.Value ?? "0");
            var ilvl = int.Parse(numPr.Element(W + "ilvl")?.Attribute(W + "val")?.Value ?? "0");

            var info = _numbering.TryGetValue(numId, out var n) ? n : null;
            var listTag = info?.Ordered == true ? "ol" : "ul";

            // A list is reopened when none is open or its kind changes. For example, a bullet item
            // after a numbered item closes the ol and opens a ul. An unknown numId counts as ul.
            if (!listState.IsOpen || listState.Tag != listTag)
            {
                CloseOpenList(html, listState);
                html.Append($"<{listTag}>");
                listState.IsOpen = true;
                listState.Tag = listTag;
            }

            html.Append("<li>");
            AppendRunsAsHtml(p, html);
            html.Append("</li>");
            return;
        }

        // Any non-list paragraph ends the current list.
        CloseOpenList(html, listState);

        // --- Block tag from style ---
        var blockTag = ResolveBlockTag(styleId);

        // --- Alignment ---
        var jc = pPr?.Element(W + "jc")?.Attribute(W + "val")?.Value;
        var align = jc != null ? $" style=\"text-align: {MapAlignment(jc)}\"" : "";

        // --- Blockquote (paragraphs with a left border) ---
        var pBdr = pPr?.Element(W + "pBdr");
        var hasLeftBorder = pBdr?.Element(W + "left") != null;

        // This check must stay before the CodeBlock branch, and CodeBlock is excluded here, so a
        // bordered code paragraph still renders as pre. Heading tags and alignment are not applied
        // to blockquotes.
        if (hasLeftBorder && styleId != "CodeBlock")
        {
            html.Append("<blockquote>");
            AppendRunsAsHtml(p, html);
            html.Append("</blockquote>");
            return;
        }

        // --- CodeBlock ---
        if (styleId == "CodeBlock")
        {
            html.Append("<pre><code>");
            AppendRunsAsPlainText(p, html);
            html.Append("</code></pre>");
            return;
        }

        html.Append($"<{blockTag}{align}>");
        AppendRunsAsHtml(p, html);
        html.Append($"</{blockTag}>");
    }

    private void AppendRunsAsHtml(XElement p, StringBuilder html)
    {
        foreach (var child in p.Elements())
        {
            if (child.Name == W + "r")
            {
                AppendRunHtml(child, html);
            }
            else if (child.Name == W + "hyperlink")
            {
                var rId = child.Attribute(R + "id")?.Value;
                // The href falls back to "#" when the hyperlink has no r:id, the id has no
                // relationship, or the target starts with a javascript: or vbscript: scheme.
                // Whatever is used is escaped before going into the attribute.
                var url = rId != null && _relationships.TryGetValue(rId, out var u) && IsSafeUrl(u) ? u : "#";
                html.Append($"<a href=\"{EscapeHtml(url)}\">");
                foreach (var run in child.Elements(W + "r"))
                    AppendRunHtml(run, html, skipLinkStyle: true);
                html.Append("</a>");
            }
        }
    }

    private void AppendRunHtml(XElement r, StringBuilder html, bool skipLinkStyle = false)
    {
        var rPr = r.Element(W + "rPr");

        // Drawing / image
        var drawing = r.Element(W + "drawing");
        if (drawing != null)
        {
            AppendImageHtml(drawing, html);
            return;
        }

        // Break
        if (r.Element(W + "br") != null)
        {
            html.Append("<br>");
            // A run with both a break and text emits <br> and then the text. A break-only run
            // stops here.
            if (r.Element(W + "t") == null) return;
        }

        var text = r.Element(W + "t")?.Value ?? "";
        // A run with empty text emits nothing, not even its formatting tags.
        if (string.IsNullOrEmpty(text)) return;

        text = EscapeHtml(text);

        var openTags = new List<string>();

        if (rPr != null)
        {
            // Bold
            if (rPr.Element(W + "b") != null) openTags.Add("strong");
            // Italic
            if (rPr.Element(W + "i") != null) openTags.Add("em");
            // Underline
            if (rPr.Element(W + "u") != null) openTags.Add("u");
            // Strikethrough
            if (rPr.Element(W + "strike") != null) openTags.Add("s");
            // Superscript
            if (rPr.Element(W + "vertAlign")?.Attribute(W + "val")?.Value == "superscript") openTags.Add("sup");
            // Subscript
            if (rPr.Element(W + "vertAlign")?.Attribute(W + "val")?.Value == "subscript") openTags.Add("sub");

            // Code (monospace font)
            var font = rPr.Element(W + "rFonts")?.Attribute(W + "ascii")?.Value;
            // Only these exact names in the ascii attribute count as code.
            if (font == "Consolas" || font == "Courier New" || font == "Courier")
                openTags.Add("code");

            // Colors
            var color = rPr.Element(W + "color")?.Attribute(W + "val")?.Value;
            var highlight = rPr.Element(W + "shd")?.Attribute(W + "fill")?.Value;

            // Write span opening only when there's an actual color
            if (!skipLinkStyle && (color != null || highlight != null))
            {
                var styleAttrs = new List<string>();
                // The value "auto" and non-hex values are dropped, so only hex digits reach the
                // style attribute. If none survive, no span is written.
                if (color != null && color != "auto" && IsHexColor(color))
                    styleAttrs.Add($"color: #{color}");
                if (highlight != null && highlight != "auto" && IsHexColor(highlight))
                    styleAttrs.Add($"background-color: #{highlight}");
                if (styleAttrs.Count > 0)
                {
                    // The span is written before the other opening tags and closed after them, so
                    // it wraps them. For example, bold red text gives <span
                    // ...><strong>t</strong></span>.
                    html.Append($"<span style=\"{string.Join("; ", styleAttrs)}\">");
                    openTags.Add("span");
                }
            }
        }

        // Apply tags in order
        foreach (var tag in openTags.Where(t => t != "span"))
            html.Append($"<{tag}>");

        html.Append(text);

        // Close tags in reverse order
        foreach (var tag in openTags.AsEnumerable().Reverse().Where(t => t != "span"))
            html.Append($"</{tag}>");

        if (openTags.Contains("span"))
            html.Append("</span>");
    }

    private void AppendRunsAsPlainText(XElement p, StringBuilder html)
    {
        foreach (var run in p.Elements(W + "r"))
        {
            if (run.Element(W + "br") != null)
            {
                // Inside pre, breaks become newlines. Formatting and drawings are ignored.
                html.Append('\n');
                if (run.Element(W + "t") == null) continue;
            }
            var text = run.Element(W + "t")?.Value ?? "";
            html.Append(EscapeHtml(text));
        }
    }

    private void AppendImageHtml(XElement drawing, StringBuilder html)
    {
        var blip = drawing.Descendants(A + "blip").FirstOrDefault();
        var rEmbed = blip?.Attribute(R + "embed")?.Value;
        if (rEmbed == null || !_relationships.TryGetValue(rEmbed, out var target))
            return;

        // Relationship targets are relative to word/. For example, "media/image1.png" is read from
        // "word/media/image1.png".
        var entryPath = target.StartsWith("word/") ? target : "word/" + target;
        var entry = _archive!.GetEntry(entryPath);
        if (entry == null) return;

        using var stream = entry.Open();
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        var bytes = ms.ToArray();

        // Any extension other than .png or .gif is labelled image/jpeg.
        var ext = target.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" :
                  target.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) ? "image/gif" : "image/jpeg";
        var b64 = Convert.ToBase64String(bytes);
        html.Append($"<img src=\"data:{ext};base64,{b64}\">");
    }

    private void ProcessTable(XElement tbl, StringBuilder html)
    {
        html.Append("<table>");
        foreach (var tr in tbl.Elements(W + "tr"))
        {
            html.Append("<tr>");
            foreach (var tc in tr.Elements(W + "tc"))
            {
                html.Append("<td>");
                // Cell paragraphs are joined with no separator, and list, heading and alignment
                // handling does not apply inside cells.
                foreach (var tcp in tc.Elements(W + "p"))
                {
                    AppendRunsAsHtml(tcp, html);
                }
                html.Append("</td>");
            }
            html.Append("</tr>");
        }
        html.Append("</table>");
    }

    private void LoadRelationships()
    {
        // Clearing stops a second call on the same instance from keeping entries from the previous
        // document.
        _relationships.Clear();
        var xml = ReadEntry("word/_rels/document.xml.rels");
        if (xml == null) return;
        foreach (var rel in XDocument.Parse(xml).Descendants(REL + "Relationship"))
        {
            var id = rel.Attribute("Id")?.Value;
            var target = rel.Attribute("Target")?.Value;
            // A later duplicate Id overwrites an earlier one.
            if (id != null && target != null) _relationships[id] = target;
        }
    }

    private void LoadStyles()
    {
        _styles.Clear();
        var xml = ReadEntry("word/styles.xml");
        if (xml == null) return;
        foreach (var style in XDocument.Parse(xml).Descendants(W + "style"))
        {
            var id = style.Attribute(W + "styleId")?.Value;
            var name = style.Element(W + "name")?.Attribute(W + "val")?.Value;
            // A missing type defaults to "paragraph", and a missing name defaults to the id.
            if (id != null) _styles[id] = new DocxStyleInfo { StyleId = id, Name = name ?? id, Type = style.Attribute(W + "type")?.Value ?? "paragraph" };
        }
    }

    private void LoadNumbering()
    {
        _numbering.Clear();
        var xml = ReadEntry("word/numbering.xml");
        if (xml == null) return;
        var doc = XDocument.Parse(xml);

        var ordered = new Dictionary<int, bool>();
        foreach (var an in doc.Descendants(W + "abstractNum"))
        {
            var id = int.Parse(an.Attribute(W + "abstractNumId")?.Value ?? "0");
            var lvl0 = an.Elements(W + "lvl").FirstOrDefault();
            var numFmt = lvl0?.Element(W + "numFmt")?.Attribute(W + "val")?.Value;
            // Only the first level's numFmt decides the list kind. A missing numFmt counts as
            // ordered.
            ordered[id] = numFmt != "bullet";
        }

        foreach (var num in doc.Descendants(W + "num"))
        {
            var numId = int.Parse(num.Attribute(W + "numId")?.Value ?? "0");
            var absId = int.Parse(num.Element(W + "abstractNumId")?.Attribute(W + "val")?.Value ?? "0");
            // A num whose abstractNum is absent gets false, which means unordered.
            _numbering[numId] = new NumberingInfo { NumberingId = numId, Ordered = ordered.GetValueOrDefault(absId) };
        }
    }

    private string? ReadEntry(string path)
    {
        var entry = _archive!.GetEntry(path);
        if (entry == null) return null;
        using var stream = entry.Open();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private class ListState
    {
        public bool IsOpen { get; set; }
        public string Tag { get; set; } = "ul";
    }

    private class DocxStyleInfo
    {
        public string StyleId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
    }

    private class NumberingInfo
    {
        public int NumberingId { get; set; }
        public bool Ordered { get; set; }
    }

    private static string ResolveBlockTag(string? styleId) => styleId switch
    {
        "Heading1" => "h1",
        "Heading2" => "h2",
        "Heading3" => "h3",
        "Heading4" => "h4",
        "Heading5" => "h5",
        "Heading6" => "h6",
        _ => "p"
    };

    /// <summary>
    /// Unrecognised values such as "start" fall back to left.
    /// </summary>
    private static string MapAlignment(string jc) => jc switch
    {
        "center" => "center",
        "right" => "right",
        "both" => "justify",
        "distribute" => "justify",
        _ => "left"
    };

    /// <summary>
    /// The &amp; is replaced first so the entities added by the later replacements are not escaped
    /// twice.
    /// </summary>
    private static string EscapeHtml(string text)
        => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>
    /// An empty value is rejected. Only 0-9, a-f and A-F pass.
    /// </summary>
    private static bool IsHexColor(string value)
        => value.Length > 0 && value.All(Uri.IsHexDigit);

    private static bool IsSafeUrl(string url)
    {
        // Control and whitespace characters are stripped before the prefix test, so variants like
        // " javascript:" or "java\tscript:" are matched too.
        var cleaned = new string(url.Where(c => !char.IsControl(c) && !char.IsWhiteSpace(c)).ToArray());
        return !cleaned.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
            && !cleaned.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase);
    }

    private static void CloseOpenList(StringBuilder html, ListState state)
    {
        if (state.IsOpen)
        {
            html.Append($"</{state.Tag}>");
            state.IsOpen = false;
        }
    }
}
