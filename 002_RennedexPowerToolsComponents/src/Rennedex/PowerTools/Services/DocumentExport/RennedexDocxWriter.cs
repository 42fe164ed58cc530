using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Rennedex.PowerTools.Services.DocumentExport.DocxModel;

namespace Rennedex.PowerTools.Services.DocumentExport;

/// <summary>
/// Writes a DocxDocument as a minimal .docx package, in the form RennedexDocxReader reads back.
/// One instance writes one document at a time.
/// </summary>
public partial class RennedexDocxWriter
{
    private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
    private const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private const string PIC = "http://schemas.openxmlformats.org/drawingml/2006/picture";
    private const string PackageRels = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
    private const string MainType = "application/vnd.openxmlformats-officedocument.wordprocessingml.";

    /// <summary>A4 with 1-inch margins leaves 9026 twips of text width.</summary>
    private const int TextWidthTwips = 9026;

    private readonly List<(string Id, string Type, string Target, bool External)> _rels = new();
    private int _drawingId;

    public byte[] Write(DocxDocument doc)
    {
        // Resetting here keeps a second Write from carrying over the first document's hyperlinks
        // and drawing ids.
        _rels.Clear();
        _drawingId = 0;
        _rels.Add(("rIdStyles", R + "/styles", "styles.xml", false));
        _rels.Add(("rIdNumbering", R + "/numbering", "numbering.xml", false));
        // Files are numbered from 1 in Images order; a PNG at index 1 becomes media/image2.png.
        // Each image keeps its own RelationshipId, which runs embed and which must differ from
        // rIdStyles, rIdNumbering and rIdLinkN.
        var media = doc.Images.Select((img, i) => (img, Path: $"media/image{i + 1}.{Extension(img.Mime)}")).ToList();
        foreach (var (img, path) in media) _rels.Add((img.RelationshipId, R + "/image", path, false));

        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the archive is disposed. Disposing the archive finishes
        // the zip, so ToArray has to run after this block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            AddXml(zip, "[Content_Types].xml", x => WriteContentTypes(x, media.Select(m => Extension(m.img.Mime))));
            AddXml(zip, "_rels/.rels", x => WriteRelationships(x, [("rId1", R + "/officeDocument", "word/document.xml", false),
                ("rId2", PackageRels + "/metadata/core-properties", "docProps/core.xml", false)]));
            AddXml(zip, "docProps/core.xml", x => WriteCore(x, doc.Title));
            // The document goes before its relationships, because writing it registers the hyperlinks.
            AddXml(zip, "word/document.xml", x => WriteDocument(x, doc));
            AddXml(zip, "word/styles.xml", WriteStyles);
            AddXml(zip, "word/numbering.xml", x => WriteNumbering(x, doc.NumberingDefinitions));
            // By this point _rels also holds the hyperlinks that WriteDocument registered.
            AddXml(zip, "word/_rels/document.xml.rels", x => WriteRelationships(x, _rels));
            foreach (var (img, path) in media)
            {
                using var entry = zip.CreateEntry("word/" + path).Open();
                entry.Write(img.Data);
            }
        }
        return ms.ToArray();
    }

    private static void AddXml(ZipArchive zip, string path, Action<XmlWriter> write)
    {
        using var stream = zip.CreateEntry(path).Open();
        // UTF-8 without a byte-order mark.
        using var x = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
        x.WriteStartDocument(true);
        write(x);
        x.WriteEndDocument();
    }

    private static void WriteContentTypes(XmlWriter x, IEnumerable<string> imageExtensions)
    {
        x.WriteStartElement("Types", ContentTypes);
        void Default(string ext, string type) { x.WriteStartElement("Default", ContentTypes); x.WriteAttributeString("Extension", ext); x.WriteAttributeString("ContentType", type); x.WriteEndElement(); }
        void Override(string part, string type) { x.WriteStartElement("Override", ContentTypes); x.WriteAttributeString("PartName", part); x.WriteAttributeString("ContentType", type); x.WriteEndElement(); }
        Default("rels", "application/vnd.openxmlformats-package.relationships+xml");
        Default("xml", "application/xml");
        // There is one Default per extension, and the content type is image/ plus that extension,
        // e.g. jpeg gives image/jpeg.
        foreach (var ext in imageExtensions.Distinct()) Default(ext, "image/" + ext);
        Override("/word/document.xml", MainType + "document.main+xml");
        Override("/word/styles.xml", MainType + "styles+xml");
        Override("/word/numbering.xml", MainType + "numbering+xml");
        Override("/docProps/core.xml", "application/vnd.openxmlformats-package.core-properties+xml");
        x.WriteEndElement();
    }

    private static void WriteRelationships(XmlWriter x, IEnumerable<(string Id, string Type, string Target, bool External)> rels)
    {
        x.WriteStartElement("Relationships", PackageRels);
        foreach (var rel in rels)
        {
            x.WriteStartElement("Relationship", PackageRels);
            x.WriteAttributeString("Id", rel.Id);
            x.WriteAttributeString("Type", rel.Type);
            x.WriteAttributeString("Target", rel.Target);
            // Only hyperlinks are external. Internal targets are relative to the part's folder,
            // hence "styles.xml" and "media/image1.png".
            if (rel.External) x.WriteAttributeString("TargetMode", "External");
            x.WriteEndElement();
        }
        x.WriteEndElement();
    }

    private static void WriteCore(XmlWriter x, string title)
    {
        const string dc = "http://purl.org/dc/elements/1.1/";
        x.WriteStartElement("cp", "coreProperties", "http://schemas.openxmlformats.org/package/2006/metadata/core-properties");
        x.WriteAttributeString("xmlns", "dc", null, dc);
        x.WriteElementString("dc", "title", dc, Clean(title));
        x.WriteEndElement();
    }

    private void WriteDocument(XmlWriter x, DocxDocument doc)
    {
        x.WriteStartElement("w", "document", W);
        x.WriteAttributeString("xmlns", "r", null, R);
        x.WriteAttributeString("xmlns", "wp", null, WP);
        x.WriteAttributeString("xmlns", "a", null, A);
        x.WriteAttributeString("xmlns", "pic", null, PIC);
        x.WriteStartElement("body", W);
        foreach (var block in doc.Body)
        {
            if (block is DocxParagraph p) WriteParagraph(x, p);
            else if (block is DocxTable t) WriteTable(x, t);
        }
        // w:sectPr must be the last child of w:body.
        x.WriteStartElement("sectPr", W);
        // A4 in twips is 11906 by 16838. Margins of 1440 are one inch each, which gives
        // TextWidthTwips 11906 - 2 × 1440 = 9026.
        El(x, "pgSz", ("w", "11906"), ("h", "16838"));
        El(x, "pgMar", ("top", "1440"), ("right", "1440"), ("bottom", "1440"), ("left", "1440"), ("header", "708"), ("footer", "708"), ("gutter", "0"));
        x.WriteEndElement();
        x.WriteEndElement();
        x.WriteEndElement();
    }

    private void WriteParagraph(XmlWriter x, DocxParagraph p)
    {
        x.WriteStartElement("p", W);
        // Children of w:pPr follow the schema's order: pStyle, numPr, pBdr, spacing, ind, jc.
        x.WriteStartElement("pPr", W);
        if (p.StyleId != null) El(x, "pStyle", ("val", p.StyleId));
        if (p.NumberingId != null)
        {
            x.WriteStartElement("numPr", W);
            // numId n points at the n-th definition in WriteNumbering, whose ids start at 1.
            El(x, "ilvl", ("val", p.NumberingLevel.ToString()));
            El(x, "numId", ("val", p.NumberingId.Value.ToString()));
            x.WriteEndElement();
        }
        if (p.LeftBorder != null || p.BottomBorder != null)
        {
            x.WriteStartElement("pBdr", W);
            if (p.LeftBorder is { } left) Border(x, "left", left);
            if (p.BottomBorder is { } bottom) Border(x, "bottom", bottom);
            x.WriteEndElement();
        }
        if (p.SpaceBeforeTwips != null || p.SpaceAfterTwips != null)
            El(x, "spacing", ("before", p.SpaceBeforeTwips?.ToString()), ("after", p.SpaceAfterTwips?.ToString()));
        if (p.IndentLeftTwips != null) El(x, "ind", ("left", p.IndentLeftTwips.Value.ToString()));
        if (p.Alignment != null) El(x, "jc", ("val", p.Alignment));
        x.WriteEndElement();

        foreach (var run in p.Runs)
        {
            if (run.HyperlinkUrl == null)
            {
                WriteRun(x, run);
                continue;
            }
            // Ids come from the list's size and grow with each link, so they stay unique. With the
            // two fixed entries and two images, the first link is rIdLink5.
            var id = $"rIdLink{_rels.Count + 1}";
            _rels.Add((id, R + "/hyperlink", Clean(run.HyperlinkUrl), true));
            x.WriteStartElement("hyperlink", W);
            // r:id is in the relationships namespace and names the entry just added to _rels.
            x.WriteAttributeString("id", R, id);
            WriteRun(x, run);
            x.WriteEndElement();
        }
        x.WriteEndElement();
    }

    private static void Border(XmlWriter x, string side, DocxBorder b)
        => El(x, side, ("val", "single"), ("sz", b.SizePt8.ToString()), ("space", b.SpacePt.ToString()), ("color", HexColor(b.Color) ?? "auto"));

    private void WriteRun(XmlWriter x, DocxRun run)
    {
        if (run.IsBreak || run.ImageRelationshipId != null)
        {
            x.WriteStartElement("r", W);
            if (run.IsBreak) El(x, "br");
            else WriteDrawing(x, run);
            x.WriteEndElement();
            return;
        }

        // The reader takes one w:t per run and a w:br as a run of its own, so each line of the text
        // becomes a run, with a break run between lines.
        var lines = Clean(run.Text).Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                x.WriteStartElement("r", W);
                El(x, "br");
                x.WriteEndElement();
            }
            x.WriteStartElement("r", W);
            WriteRunProperties(x, run);
            x.WriteStartElement("t", W);
            // Keeps leading and trailing spaces, which Word would otherwise drop.
            x.WriteAttributeString("xml", "space", null, "preserve");
            x.WriteString(lines[i]);
            x.WriteEndElement();
            x.WriteEndElement();
        }
    }

    private static void WriteRunProperties(XmlWriter x, DocxRun run)
    {
        // Children of w:rPr follow the schema's order: rFonts, b, i, strike, color, sz, szCs, u, shd, vertAlign.
        x.WriteStartElement("rPr", W);
        if (run.FontFamily != null) El(x, "rFonts", ("ascii", run.FontFamily), ("hAnsi", run.FontFamily), ("cs", run.FontFamily));
        if (run.Bold) El(x, "b");
        if (run.Italic) El(x, "i");
        if (run.Strikethrough) El(x, "strike");
        if (HexColor(run.Color) is { } color) El(x, "color", ("val", color));
        // The size is in half-points, so 24 is 12 pt. szCs repeats it for complex-script text.
        if (run.FontSizeHalfPoints is { } size)
        {
            El(x, "sz", ("val", size.ToString()));
            El(x, "szCs", ("val", size.ToString()));
        }
        if (run.Underline) El(x, "u", ("val", "single"));
        if (HexColor(run.HighlightColor) is { } fill) El(x, "shd", ("val", "clear"), ("color", "auto"), ("fill", fill));
        // When both flags are set, superscript wins.
        if (run.Superscript || run.Subscript) El(x, "vertAlign", ("val", run.Superscript ? "superscript" : "subscript"));
        x.WriteEndElement();
    }

    private void WriteDrawing(XmlWriter x, DocxRun run)
    {
        // Drawing ids count from 1 within each document. docPr and cNvPr share the id.
        var id = (++_drawingId).ToString();
        // Sizes are in EMU, 914400 per inch, so a one-inch-wide image has cx 914400.
        var cx = run.ImageWidthEmu.ToString();
        var cy = run.ImageHeightEmu.ToString();
        void Start(string prefix, string name, string ns, params (string Name, string Value)[] attrs)
        {
            x.WriteStartElement(prefix, name, ns);
            foreach (var (n, v) in attrs) x.WriteAttributeString(n, v);
        }
        void Empty(string prefix, string name, string ns, params (string Name, string Value)[] attrs)
        {
            Start(prefix, name, ns, attrs);
            x.WriteEndElement();
        }

        x.WriteStartElement("drawing", W);
        Start("wp", "inline", WP, ("distT", "0"), ("distB", "0"), ("distL", "0"), ("distR", "0"));
        Empty("wp", "extent", WP, ("cx", cx), ("cy", cy));
        Empty("wp", "docPr", WP, ("id", id), ("name", "Picture " + id));
        Start("a", "graphic", A);
        Start("a", "graphicData", A, ("uri", PIC));
        Start("pic", "pic", PIC);
        Start("pic", "nvPicPr", PIC);
        Empty("pic", "cNvPr", PIC, ("id", id), ("name", "Picture " + id));
        Empty("pic", "cNvPicPr", PIC);
        x.WriteEndElement();
        Start("pic", "blipFill", PIC);
        Start("a", "blip", A);
        // This must match an image's RelationshipId, or the picture has no data.
        x.WriteAttributeString("embed", R, run.ImageRelationshipId);
        x.WriteEndElement();
        Start("a", "stretch", A);
        Empty("a", "fillRect", A);
        x.WriteEndElement();
        x.WriteEndElement();
        Start("pic", "spPr", PIC);
        Start("a", "xfrm", A);
        Empty("a", "off", A, ("x", "0"), ("y", "0"));
        Empty("a", "ext", A, ("cx", cx), ("cy", cy));
        x.WriteEndElement();
        Start("a", "prstGeom", A, ("prst", "rect"));
        Empty("a", "avLst", A);
        x.WriteEndElement();
        x.WriteEndElement(); // spPr
        x.WriteEndElement(); // pic
        x.WriteEndElement(); // graphicData
        x.WriteEndElement(); // graphic
        x.WriteEndElement(); // inline
        x.WriteEndElement(); // drawing
    }

    private void WriteTable(XmlWriter x, DocxTable table)
    {
        // For example, 3 columns give 9026 / 3 = 3008 twips each, and integer division drops the 2
        // left over. Math.Max keeps a zero column count from dividing by zero.
        var colWidth = (TextWidthTwips / Math.Max(1, table.ColumnCount)).ToString();
        x.WriteStartElement("tbl", W);
        x.WriteStartElement("tblPr", W);
        // pct is in fiftieths of a percent, so 5000 is full width.
        El(x, "tblW", ("w", "5000"), ("type", "pct"));
        x.WriteStartElement("tblBorders", W);
        foreach (var side in new[] { "top", "left", "bottom", "right", "insideH", "insideV" })
            El(x, side, ("val", "single"), ("sz", "4"), ("space", "0"), ("color", "auto"));
        x.WriteEndElement();
        x.WriteEndElement();
        x.WriteStartElement("tblGrid", W);
        for (var i = 0; i < table.ColumnCount; i++) El(x, "gridCol", ("w", colWidth));
        x.WriteEndElement();

        foreach (var row in table.Rows)
        {
            x.WriteStartElement("tr", W);
            foreach (var cell in row.Cells)
            {
                x.WriteStartElement("tc", W);
                x.WriteStartElement("tcPr", W);
                // dxa is twips, the same width as the grid column.
                El(x, "tcW", ("w", colWidth), ("type", "dxa"));
                if (HexColor(cell.ShadingColor) is { } fill) El(x, "shd", ("val", "clear"), ("color", "auto"), ("fill", fill));
                x.WriteEndElement();
                // A cell must hold at least one paragraph.
                if (cell.Paragraphs.Count == 0) WriteParagraph(x, new DocxParagraph());
                foreach (var p in cell.Paragraphs) WriteParagraph(x, p);
                x.WriteEndElement();
            }
            x.WriteEndElement();
        }
        x.WriteEndElement();
    }

    private static void WriteStyles(XmlWriter x)
    {
        x.WriteStartElement("w", "styles", W);
        x.WriteStartElement("docDefaults", W);
        x.WriteStartElement("rPrDefault", W);
        x.WriteStartElement("rPr", W);
        El(x, "rFonts", ("ascii", "Calibri"), ("hAnsi", "Calibri"), ("cs", "Calibri"));
        // 22 half-points is 11 pt body text.
        El(x, "sz", ("val", "22"));
        El(x, "szCs", ("val", "22"));
        x.WriteEndElement();
        x.WriteEndElement();
        x.WriteStartElement("pPrDefault", W);
        x.WriteStartElement("pPr", W);
        El(x, "spacing", ("after", "160"), ("line", "259"), ("lineRule", "auto"));
        x.WriteEndElement();
        x.WriteEndElement();
        x.WriteEndElement();

        Style(x, "Normal", "Normal", isDefault: true);
        // Sizes are in half-points per level, so Heading1 is 16 pt and levels 4 to 6 stay at the
        // 11 pt body size but bold.
        int[] headingSizes = [32, 26, 24, 22, 22, 22];
        for (var level = 1; level <= 6; level++)
        {
            // Paragraphs refer to the styleId; "heading 1" is the built-in name Word matches for
            // its heading styles.
            Style(x, $"Heading{level}", $"heading {level}", pPr: () =>
            {
                El(x, "keepNext");
                El(x, "spacing", ("before", "240"), ("after", "80"));
                // Outline levels start at 0, so Heading1 gets 0.
                El(x, "outlineLvl", ("val", (level - 1).ToString()));
            }, rPr: () =>
            {
                El(x, "b");
                El(x, "sz", ("val", headingSizes[level - 1].ToString()));
            });
        }
        Style(x, "CodeBlock", "Code Block", pPr: () =>
        {
            El(x, "shd", ("val", "clear"), ("color", "auto"), ("fill", "F5F5F5"));
            // With no space after and single spacing (240), consecutive code lines read as one
            // block.
            El(x, "spacing", ("after", "0"), ("line", "240"), ("lineRule", "auto"));
        }, rPr: () =>
        {
            El(x, "rFonts", ("ascii", "Consolas"), ("hAnsi", "Consolas"), ("cs", "Consolas"));
            El(x, "sz", ("val", "20"));
        });
        Style(x, "ListParagraph", "List Paragraph", pPr: () =>
        {
            El(x, "ind", ("left", "720"));
            El(x, "contextualSpacing");
        });
        x.WriteEndElement();
    }

    private static void Style(XmlWriter x, string id, string name, bool isDefault = false, Action? pPr = null, Action? rPr = null)
    {
        x.WriteStartElement("style", W);
        x.WriteAttributeString("type", W, "paragraph");
        if (isDefault) x.WriteAttributeString("default", W, "1");
        x.WriteAttributeString("styleId", W, id);
        El(x, "name", ("val", name));
        if (!isDefault)
        {
            El(x, "basedOn", ("val", "Normal"));
            El(x, "next", ("val", "Normal"));
        }
        El(x, "qFormat");
        if (pPr != null)
        {
            x.WriteStartElement("pPr", W);
            pPr();
            x.WriteEndElement();
        }
        if (rPr != null)
        {
            x.WriteStartElement("rPr", W);
            rPr();
            x.WriteEndElement();
        }
        x.WriteEndElement();
    }

    private static void WriteNumbering(XmlWriter x, IReadOnlyList<bool> definitions)
    {
        // All w:abstractNum elements come before the w:num elements that point at them.
        x.WriteStartElement("w", "numbering", W);
        // A true definition numbers with "1.", "2.", and so on; a false one draws a bullet.
        for (var i = 0; i < definitions.Count; i++)
        {
            x.WriteStartElement("abstractNum", W);
            x.WriteAttributeString("abstractNumId", W, i.ToString());
            El(x, "multiLevelType", ("val", "singleLevel"));
            x.WriteStartElement("lvl", W);
            x.WriteAttributeString("ilvl", W, "0");
            El(x, "start", ("val", "1"));
            El(x, "numFmt", ("val", definitions[i] ? "decimal" : "bullet"));
            El(x, "lvlText", ("val", definitions[i] ? "%1." : "\u2022"));
            El(x, "lvlJc", ("val", "left"));
            x.WriteStartElement("pPr", W);
            // Text starts 720 twips (half an inch) in, with the marker hanging 360 twips to its
            // left.
            El(x, "ind", ("left", "720"), ("hanging", "360"));
            x.WriteEndElement();
            x.WriteEndElement();
            x.WriteEndElement();
        }
        for (var i = 0; i < definitions.Count; i++)
        {
            x.WriteStartElement("num", W);
            x.WriteAttributeString("numId", W, (i + 1).ToString());
            // numId i + 1 points at abstractNumId i, so definition 0 is numId 1.
            El(x, "abstractNumId", ("val", i.ToString()));
            x.WriteEndElement();
        }
        x.WriteEndElement();
    }

    /// <summary>An empty w: element with w: attributes; attributes with a null value are left out.</summary>
    private static void El(XmlWriter x, string name, params (string Name, string? Value)[] attrs)
    {
        x.WriteStartElement(name, W);
        foreach (var (n, v) in attrs)
            if (v != null) x.WriteAttributeString(n, W, v);
        x.WriteEndElement();
    }

    /// <summary>The reader maps .png and .gif back to their type and anything else to JPEG.</summary>
    private static string Extension(string mime) => mime.ToLowerInvariant() switch
    {
        "image/png" => "png",
        "image/gif" => "gif",
        "image/bmp" => "bmp",
        _ => "jpeg"
    };

    /// <summary>Word takes six hex digits; "FFF" is widened to "FFFFFF" and anything else is dropped.</summary>
    private static string? HexColor(string? color)
    {
        // Only bare hex digits are accepted, so "#FF0000" is dropped. An empty string passes the
        // digit check but has length 0, so it gives null.
        if (color == null || !color.All(Uri.IsHexDigit)) return null;
        // Each digit is doubled, so "f0a" becomes "FF00AA".
        if (color.Length == 3) return string.Concat(color.Select(c => $"{c}{c}")).ToUpperInvariant();
        return color.Length == 6 ? color.ToUpperInvariant() : null;
    }

    /// <summary>Drops the control characters XML cannot hold.</summary>
    private static string Clean(string text) => InvalidXmlChars().Replace(text, "");

    /// <summary>
    /// Tab, LF and CR are kept; the other C0 controls, U+FFFE and U+FFFF are removed.
    /// </summary>
    [GeneratedRegex(@"[\x00-\x08\x0B\x0C\x0E-\x1F\uFFFE\uFFFF]")]
    private static partial Regex InvalidXmlChars();
}
