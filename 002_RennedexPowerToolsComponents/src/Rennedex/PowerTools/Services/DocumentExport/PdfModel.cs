using System.Globalization;
using System.Text;

namespace Rennedex.PowerTools.Services.DocumentExport.PdfModel;

/// <summary>
/// A PDF 1.4 document of text and simple graphics in the Standard-14 fonts.
/// </summary>
public class PdfDocument
{
    public string Title { get; set; } = "Document";
    public List<PdfPage> Pages { get; } = new();

    /// <summary>Keyed by the resolved base font name, which is also the font's resource name.</summary>
    public Dictionary<string, PdfFont> Fonts { get; } = new();

    public PdfFont RegisterFont(string family, bool bold = false, bool italic = false)
    {
        var name = PdfFont.ResolveBuiltInName(family, bold, italic);
        if (!Fonts.TryGetValue(name, out var font)) Fonts[name] = font = new PdfFont { BaseFontName = name };
        return font;
    }

    /// <summary>
    /// Objects: 1 catalog, 2 page tree, 3 info, then one per font, then a page and its content
    /// stream for each page. Content streams are left uncompressed.
    /// </summary>
    public byte[] ToBytes()
    {
        using var ms = new MemoryStream();
        var offsets = new List<long>();
        void Write(string s) => ms.Write(Encoding.Latin1.GetBytes(s));
        void Obj(string body)
        {
            offsets.Add(ms.Position);
            Write($"{offsets.Count} 0 obj\n{body}\nendobj\n");
        }

        var fontNames = Fonts.Keys.ToList();
        var firstPage = 4 + fontNames.Count;
        var kids = string.Join(" ", Pages.Select((_, i) => $"{firstPage + i * 2} 0 R"));
        var fontResources = string.Join(" ", fontNames.Select((n, i) => $"/{n} {4 + i} 0 R"));

        Write("%PDF-1.4\n%\u00E2\u00E3\u00CF\u00D3\n");
        Obj("<< /Type /Catalog /Pages 2 0 R >>");
        Obj($"<< /Type /Pages /Kids [{kids}] /Count {Pages.Count} >>");
        Obj($"<< /Title {PdfContentStream.TextString(Title)} /Producer (Rennedex PowerTools) >>");
        foreach (var name in fontNames)
            Obj($"<< /Type /Font /Subtype /Type1 /BaseFont /{name} /Encoding /WinAnsiEncoding >>");
        for (var i = 0; i < Pages.Count; i++)
        {
            var page = Pages[i];
            var content = Encoding.Latin1.GetBytes(page.ContentStream.ToString());
            Obj($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {PdfContentStream.Num(page.Width)} {PdfContentStream.Num(page.Height)}] " +
                $"/Resources << /Font << {fontResources} >> >> /Contents {firstPage + i * 2 + 1} 0 R >>");
            offsets.Add(ms.Position);
            Write($"{offsets.Count} 0 obj\n<< /Length {content.Length} >>\nstream\n");
            ms.Write(content);
            Write("\nendstream\nendobj\n");
        }

        var xref = ms.Position;
        var table = new StringBuilder($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) table.Append($"{offset:D10} 00000 n \n");
        Write(table.ToString());
        Write($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R /Info 3 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return ms.ToArray();
    }
}

/// <summary>An A4 page (595 × 842 points) with 1-inch margins.</summary>
public class PdfPage
{
    public float Width { get; set; } = 595f;
    public float Height { get; set; } = 842f;
    public float MarginTop { get; set; } = 72f;
    public float MarginBottom { get; set; } = 72f;
    public float MarginLeft { get; set; } = 72f;
    public float MarginRight { get; set; } = 72f;
    public float ContentWidth => Width - MarginLeft - MarginRight;
    public PdfContentStream ContentStream { get; } = new();
}

/// <summary>
/// A page's drawing operators, in PDF user space (points, y up from the bottom). Font names are
/// base font names, used as the resource names.
/// </summary>
public class PdfContentStream
{
    private readonly StringBuilder _ops = new();

    public void BeginText() => Op("BT");
    public void EndText() => Op("ET");
    public void SetFont(string name, float size) => Op($"/{name} {Num(size)} Tf");
    public void SetLeading(float leading) => Op($"{Num(leading)} TL");

    /// <summary>Inside BT…ET, where the text matrix starts at the origin, this places the next line at (x, y).</summary>
    public void MoveTextTo(float x, float y) => Op($"{Num(x)} {Num(y)} Td");
    public void ShowText(string text) => Op($"{Literal(text)} Tj");
    public void NextLineShowText(string text) => Op($"T* {Literal(text)} Tj");

    public void SetFillColor(float r, float g, float b) => Op($"{Num(r)} {Num(g)} {Num(b)} rg");
    public void SetStrokeColor(float r, float g, float b) => Op($"{Num(r)} {Num(g)} {Num(b)} RG");

    /// <summary>Takes "#rrggbb" or "#rgb"; anything else is black.</summary>
    public void SetFillColorHex(string hex)
    {
        hex = hex.TrimStart('#');
        if (hex.Length == 3) hex = string.Concat(hex.Select(c => $"{c}{c}"));
        if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)) rgb = 0;
        SetFillColor((rgb >> 16) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f);
    }

    public void SetLineWidth(float width) => Op($"{Num(width)} w");
    public void Rectangle(float x, float y, float width, float height) => Op($"{Num(x)} {Num(y)} {Num(width)} {Num(height)} re");
    public void Fill() => Op("f");
    public void Stroke() => Op("S");

    /// <summary>Draws and strokes the line in one go.</summary>
    public void Line(float x1, float y1, float x2, float y2) => Op($"{Num(x1)} {Num(y1)} m {Num(x2)} {Num(y2)} l S");

    /// <summary>The operators, one a line, as they go into the page's content stream.</summary>
    public override string ToString() => _ops.ToString();

    private void Op(string op) => _ops.Append(op).Append('\n');

    internal static string Num(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>A literal string in WinAnsi; bytes outside printable ASCII are octal escapes.</summary>
    internal static string Literal(string text)
    {
        var sb = new StringBuilder("(");
        foreach (var c in text)
        {
            var b = PdfFont.ToWinAnsi(c);
            if (b is (byte)'(' or (byte)')' or (byte)'\\') sb.Append('\\').Append((char)b);
            else if (b > 126) sb.Append('\\').Append(Convert.ToString(b, 8));
            else sb.Append((char)b);
        }
        return sb.Append(')').ToString();
    }

    /// <summary>An ASCII literal, or UTF-16BE hex with a byte-order mark for any other text.</summary>
    internal static string TextString(string text) => text.All(c => c >= 32 && c < 127)
        ? Literal(text)
        : "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(text)) + ">";
}
