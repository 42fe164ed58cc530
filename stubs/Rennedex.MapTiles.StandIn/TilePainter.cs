using System.IO.Compression;

namespace Rennedex.MapTiles.StandIn;

/// <summary>Draws a 256×256 tile: a colour from its position, a darker border and its "z/x/y" label.</summary>
public static class TilePainter
{
    private const int Size = 256;

    // 3×5 digits and the slash, one row per string, '#' for a set pixel.
    private static readonly Dictionary<char, string[]> Glyphs = new()
    {
        ['0'] = ["###", "#.#", "#.#", "#.#", "###"], ['1'] = [".#.", "##.", ".#.", ".#.", "###"],
        ['2'] = ["###", "..#", "###", "#..", "###"], ['3'] = ["###", "..#", "###", "..#", "###"],
        ['4'] = ["#.#", "#.#", "###", "..#", "..#"], ['5'] = ["###", "#..", "###", "..#", "###"],
        ['6'] = ["###", "#..", "###", "#.#", "###"], ['7'] = ["###", "..#", ".#.", ".#.", ".#."],
        ['8'] = ["###", "#.#", "###", "#.#", "###"], ['9'] = ["###", "#.#", "###", "..#", "###"],
        ['/'] = ["..#", "..#", ".#.", "#..", "#.."]
    };

    public static byte[] Draw(int z, int x, int y)
    {
        var pixels = new byte[Size * Size * 3];
        // Neighbouring tiles get different shades of a hue that changes with the zoom level.
        var hue = (z * 47) % 360;
        var light = 0.78 + 0.1 * ((x + y) % 2);
        var (r, g, b) = FromHsl(hue, 0.35, light);
        var (br, bg, bb) = FromHsl(hue, 0.35, 0.45);
        for (int py = 0; py < Size; py++)
            for (int px = 0; px < Size; px++)
            {
                var border = px < 2 || py < 2 || px >= Size - 2 || py >= Size - 2;
                Set(pixels, px, py, border ? (br, bg, bb) : (r, g, b));
            }

        var text = $"{z}/{x}/{y}";
        const int scale = 4;
        var left = (Size - text.Length * 4 * scale) / 2;
        var top = (Size - 5 * scale) / 2;
        for (int i = 0; i < text.Length; i++)
        {
            if (!Glyphs.TryGetValue(text[i], out var glyph)) continue;
            for (int gy = 0; gy < 5; gy++)
                for (int gx = 0; gx < 3; gx++)
                    if (glyph[gy][gx] == '#')
                        for (int sy = 0; sy < scale; sy++)
                            for (int sx = 0; sx < scale; sx++)
                                Set(pixels, left + (i * 4 + gx) * scale + sx, top + gy * scale + sy, (30, 30, 30));
        }
        return EncodePng(pixels);
    }

    private static void Set(byte[] pixels, int x, int y, (byte R, byte G, byte B) c)
    {
        if (x < 0 || y < 0 || x >= Size || y >= Size) return;
        var i = (y * Size + x) * 3;
        (pixels[i], pixels[i + 1], pixels[i + 2]) = c;
    }

    private static (byte, byte, byte) FromHsl(double h, double s, double l)
    {
        var c = (1 - Math.Abs(2 * l - 1)) * s;
        var hp = h / 60;
        var x = c * (1 - Math.Abs(hp % 2 - 1));
        var (r, g, b) = hp switch { < 1 => (c, x, 0.0), < 2 => (x, c, 0.0), < 3 => (0.0, c, x), < 4 => (0.0, x, c), < 5 => (x, 0.0, c), _ => (c, 0.0, x) };
        var m = l - c / 2;
        return ((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }

    private static byte[] EncodePng(byte[] rgb)
    {
        using var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
            for (int y = 0; y < Size; y++)
            {
                z.WriteByte(0); // no filter
                z.Write(rgb, y * Size * 3, Size * 3);
            }

        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        WriteInt(header, 0, Size);
        WriteInt(header, 4, Size);
        header[8] = 8;  // bit depth
        header[9] = 2;  // truecolour
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var length = new byte[4];
        WriteInt(length, 0, data.Length);
        png.Write(length);
        var typed = new byte[4 + data.Length];
        System.Text.Encoding.ASCII.GetBytes(type, typed);
        data.CopyTo(typed, 4);
        png.Write(typed);
        var crc = new byte[4];
        WriteInt(crc, 0, (int)Crc32(typed));
        png.Write(crc);
    }

    private static void WriteInt(byte[] buffer, int offset, int value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }

    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
