namespace Rennedex.PowerTools.Services.DocumentExport.DocxModel;

/// <summary>
/// A Word document as the HTML converter builds it and RennedexDocxWriter writes it.
/// </summary>
public class DocxDocument
{
    private readonly List<DocxImage> _images = new();
    private readonly List<bool> _numberingDefinitions = new();

    public string Title { get; set; } = "Document";
    public List<DocxBlock> Body { get; } = new();

    /// <summary>One entry per numbering definition: true for ordered. numId is the index plus one.</summary>
    public IReadOnlyList<bool> NumberingDefinitions => _numberingDefinitions;
    public IReadOnlyList<DocxImage> Images => _images;

    public DocxParagraph AddParagraph(string? styleId = null)
    {
        var p = new DocxParagraph { StyleId = styleId };
        Body.Add(p);
        return p;
    }

    public DocxTable AddTable(int cols)
    {
        var table = new DocxTable(cols);
        Body.Add(table);
        return table;
    }

    /// <summary>Returns the new definition's numId, which starts at 1.</summary>
    public int CreateNumberingDefinition(bool ordered)
    {
        _numberingDefinitions.Add(ordered);
        return _numberingDefinitions.Count;
    }

    /// <summary>Returns the relationship id the image's run points at.</summary>
    public string RegisterImage(byte[] data, string mime, long wEmu, long hEmu)
    {
        var image = new DocxImage($"rIdImg{_images.Count + 1}", data, mime, wEmu, hEmu);
        _images.Add(image);
        return image.RelationshipId;
    }
}

public record DocxImage(string RelationshipId, byte[] Data, string Mime, long WidthEmu, long HeightEmu);

/// <summary>A body element: a paragraph or a table.</summary>
public abstract class DocxBlock;

public class DocxParagraph : DocxBlock
{
    public string? StyleId { get; set; }
    /// <summary>Word's w:jc value: "center", "right" or "both".</summary>
    public string? Alignment { get; set; }
    public int? IndentLeftTwips { get; set; }
    public int? SpaceBeforeTwips { get; set; }
    public int? SpaceAfterTwips { get; set; }
    public DocxBorder? LeftBorder { get; set; }
    public DocxBorder? BottomBorder { get; set; }
    public int? NumberingId { get; set; }
    public int NumberingLevel { get; set; }
    public List<DocxRun> Runs { get; } = new();

    public DocxRun AddRun(string text)
    {
        var run = new DocxRun { Text = text };
        Runs.Add(run);
        return run;
    }

    public DocxRun AddStyledRun(string text, bool italic = false, string? color = null)
    {
        var run = AddRun(text);
        run.Italic = italic;
        run.Color = color;
        return run;
    }
}

public class DocxRun
{
    public string Text { get; set; } = "";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public bool Strikethrough { get; set; }
    public bool Superscript { get; set; }
    public bool Subscript { get; set; }
    public bool IsBreak { get; set; }
    /// <summary>Colours are hex without "#", e.g. "0563C1".</summary>
    public string? Color { get; set; }
    public string? HighlightColor { get; set; }
    public string? FontFamily { get; set; }
    public int? FontSizeHalfPoints { get; set; }
    public string? HyperlinkUrl { get; set; }
    public string? ImageRelationshipId { get; set; }
    public long ImageWidthEmu { get; set; }
    public long ImageHeightEmu { get; set; }
}

/// <summary>A single-line paragraph border: size in eighths of a point, space in points.</summary>
public class DocxBorder
{
    public string Color { get; set; } = "auto";
    public int SizePt8 { get; set; } = 4;
    public int SpacePt { get; set; }
}

public class DocxTable : DocxBlock
{
    public DocxTable(int columnCount) => ColumnCount = columnCount;

    public int ColumnCount { get; }
    public List<DocxTableRow> Rows { get; } = new();

    /// <summary>The row comes with one empty cell per column.</summary>
    public DocxTableRow AddRow()
    {
        var row = new DocxTableRow();
        for (var i = 0; i < ColumnCount; i++) row.Cells.Add(new DocxTableCell());
        Rows.Add(row);
        return row;
    }
}

public class DocxTableRow
{
    public List<DocxTableCell> Cells { get; } = new();
}

public class DocxTableCell
{
    public string? ShadingColor { get; set; }
    public List<DocxParagraph> Paragraphs { get; } = new();

    public DocxParagraph AddParagraph()
    {
        var p = new DocxParagraph();
        Paragraphs.Add(p);
        return p;
    }
}
