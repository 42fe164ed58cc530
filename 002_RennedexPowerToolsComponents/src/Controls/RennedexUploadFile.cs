using Microsoft.AspNetCore.Components.Forms;

namespace Rennedex.PowerTools.Components.Controls;

/// <summary>A file picked in RennedexUpload, with its checks, preview and the user's rename and accept choices.</summary>
public class RennedexUploadFile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public IBrowserFile? BrowserFile { get; set; }
    public string OriginalName { get; set; } = "";
    public string Name { get; set; } = "";
    public string Extension { get; set; } = "";
    /// <summary>The type the browser declares, from the file name.</summary>
    public string ContentType { get; set; } = "";
    public long Size { get; set; }
    public int Progress { get; set; }
    public bool IsValid { get; set; } = true;
    public string? ValidationError { get; set; }
    /// <summary>The type the file's first bytes show; null when they match no known signature.</summary>
    public string? VerifiedContentType { get; set; }
    public bool IsImage { get; set; }
    public string? ImagePreviewUrl { get; set; }
    public bool IsAccepted { get; set; }
}

/// <summary>Tells a file's real type from its first bytes (its magic number), whatever its name says.</summary>
public static class MimeTypeValidator
{
    private static readonly (string Mime, int Offset, byte[] Magic)[] Signatures =
    [
        ("image/png", 0, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]),
        ("image/jpeg", 0, [0xFF, 0xD8, 0xFF]),
        ("image/gif", 0, "GIF8"u8.ToArray()),
        ("image/webp", 8, "WEBP"u8.ToArray()),
        ("image/bmp", 0, "BM"u8.ToArray()),
        ("image/x-icon", 0, [0x00, 0x00, 0x01, 0x00]),
        ("application/pdf", 0, "%PDF"u8.ToArray()),
        ("application/zip", 0, [0x50, 0x4B, 0x03, 0x04]),
        ("application/gzip", 0, [0x1F, 0x8B]),
        ("audio/mpeg", 0, "ID3"u8.ToArray()),
        ("video/mp4", 4, "ftyp"u8.ToArray())
    ];

    /// <summary>
    /// The type the stream's first bytes show. Office documents are ZIP files, so a ZIP under an
    /// Office or other zip-based declared type keeps that type; an SVG is recognised as text
    /// starting with markup. Null when no signature matches.
    /// </summary>
    public static async Task<string?> VerifyMimeType(Stream stream, string declared)
    {
        var header = new byte[16];
        var read = 0;
        int n;
        while (read < header.Length && (n = await stream.ReadAsync(header.AsMemory(read))) > 0)
            read += n;

        foreach (var (mime, offset, magic) in Signatures)
        {
            if (read >= offset + magic.Length && header.AsSpan(offset, magic.Length).SequenceEqual(magic))
            {
                if (mime == "application/zip" && (declared.Contains("officedocument") || declared.Contains("opendocument") || declared.EndsWith("+zip")))
                    return declared;
                // RIFF....WEBP: the first four bytes must say RIFF as well.
                if (mime == "image/webp" && !header.AsSpan(0, 4).SequenceEqual("RIFF"u8))
                    continue;
                return mime;
            }
        }

        var text = System.Text.Encoding.UTF8.GetString(header, 0, read).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (declared == "image/svg+xml" && text.StartsWith('<'))
            return declared;
        return null;
    }

    public static bool IsImage(string mimeType) => mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
}
