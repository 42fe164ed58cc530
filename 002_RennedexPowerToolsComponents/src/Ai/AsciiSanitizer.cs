/*
 * Two string cleaners, each of which maps null or empty input to an empty string.
 */
using System.Text;

namespace Rennedex.PowerTools.Components.Ai;

public static class AsciiSanitizer
{
    public static string CleanAscii(string? input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(input.Length);
        foreach (var ch in input)
        {
            // Keeps only printable ASCII from '!' to '~', so spaces, tabs and every non-ASCII
            // character are dropped; for example " a b\n" becomes "ab".
            if (ch >= '!' && ch <= '~')
            {
                sb.Append(ch);
            }
        }
        return sb.ToString();
    }

    public static string StripInvisibles(string? input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(input.Length);
        foreach (var ch in input)
        {
            // Drops control characters, the three no-break spaces and format-category characters
            // such as zero-width ones. It then trims surrounding whitespace; interior spaces stay.
            if (char.IsControl(ch)) { continue; }
            if (IsNbspFamily(ch)) { continue; }
            if (char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.Format) { continue; }
            sb.Append(ch);
        }
        return sb.ToString().Trim();
    }

    private static bool IsNbspFamily(char c) =>
        c == '\u00A0' || c == '\u2007' || c == '\u202F';
}
