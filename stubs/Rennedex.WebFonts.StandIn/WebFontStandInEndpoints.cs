// STAND-IN for a public web-font CSS service (the "css2?family=…" API the components link to).
// The network here reaches no such host, so the example app serves this endpoint on its own
// address and points RennedexWebFonts.BaseUrl at it. It answers each requested family and
// weight/style with an @font-face rule that maps to a font installed on the viewer's machine.
// {prefix}/webfonts stands in for the font-list API: it lists the fonts installed on this machine.
using System.Diagnostics;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Rennedex.WebFonts.StandIn;

public static class WebFontStandInEndpoints
{
    /// <summary>
    /// Maps GET {prefix}/css2?family=Name[:axes@tuples]… to generated @font-face CSS, and GET
    /// {prefix}/webfonts to {"items":[{family, category, variants}]} for the installed fonts.
    /// </summary>
    public static IEndpointConventionBuilder MapWebFontStandIn(this IEndpointRouteBuilder app, string prefix)
    {
        app.MapGet(prefix.TrimEnd('/') + "/webfonts", () => Results.Json(new { items = InstalledFonts.Value }));
        return app.MapGet(prefix.TrimEnd('/') + "/css2", (HttpRequest request) =>
            Results.Text(BuildCss(request.Query["family"].Select(f => f ?? "")), "text/css"));
    }

    private static readonly Lazy<object[]> InstalledFonts = new(() => ListFonts(FamilyStyles()));

    /// <summary>
    /// One entry per family, sorted by name. Variants use the font-list names: "regular", "italic",
    /// "700", "700italic"; the category is guessed from the family name.
    /// </summary>
    private static object[] ListFonts(IEnumerable<(string Family, string Style)> faces)
        => faces.GroupBy(f => f.Family)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => (object)new
            {
                family = g.Key,
                category = g.Key.Contains("Mono") ? "monospace"
                    : g.Key.Contains("Serif") && !g.Key.Contains("Sans") ? "serif"
                    : g.Key.Contains("Sans") || g.Key.Contains("Gothic") ? "sans-serif" : "display",
                variants = g.Select(f => Variant(f.Style)).Distinct().OrderBy(Weight).ThenBy(v => v.EndsWith("italic")).ToArray()
            })
            .ToArray();

    private static int Weight(string variant)
        => int.TryParse(new string(variant.TakeWhile(char.IsDigit).ToArray()), out var weight) ? weight : 400;

    private static string Variant(string style)
    {
        var s = style.ToLowerInvariant().Replace(" ", "").Replace("-", "");
        var weight = s.Contains("extralight") || s.Contains("ultralight") ? "200"
            : s.Contains("thin") ? "100"
            : s.Contains("semibold") || s.Contains("demi") ? "600"
            : s.Contains("extrabold") || s.Contains("heavy") ? "800"
            : s.Contains("black") ? "900"
            : s.Contains("bold") ? "700"
            : s.Contains("medium") ? "500"
            : s.Contains("light") ? "300" : "400";
        var italic = s.Contains("italic") || s.Contains("oblique");
        return weight == "400" ? (italic ? "italic" : "regular") : weight + (italic ? "italic" : "");
    }

    /// <summary>
    /// (family, style) of each installed face: from "fc-list : family style" (first name of each
    /// list), or from the file names under /usr/share/fonts ("DejaVuSans-Bold.ttf") without fc-list.
    /// </summary>
    private static IEnumerable<(string Family, string Style)> FamilyStyles()
    {
        try
        {
            using var fc = Process.Start(new ProcessStartInfo("fc-list", ": family style") { RedirectStandardOutput = true });
            var lines = fc!.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            fc.WaitForExit();
            return lines.Select(line => line.Split(":style=", 2))
                .Select(p => (p[0].Split(',')[0].Trim(), p.Length > 1 ? p[1].Split(',')[0].Trim() : "Regular"))
                .Where(f => f.Item1.Length > 0)
                .ToList();
        }
        catch (Exception)
        {
            if (!Directory.Exists("/usr/share/fonts")) return [];
            return Directory.EnumerateFiles("/usr/share/fonts", "*.*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                .Select(f => Path.GetFileNameWithoutExtension(f).Split('-', 2))
                .Select(p => (p[0], p.Length > 1 ? p[1] : "Regular"))
                .ToList();
        }
    }

    /// <summary>
    /// One rule per family and (style, weight) pair. "Space Mono:ital,wght@0,400;1,700" gives a
    /// normal 400 and an italic 700 face; a family without axes gives a normal 400 face.
    /// </summary>
    public static string BuildCss(IEnumerable<string> families)
    {
        var css = new StringBuilder();
        foreach (var spec in families.Where(f => f.Length > 0))
        {
            var parts = spec.Split(':', 2);
            var name = parts[0].Trim();
            foreach (var (italic, weight) in Faces(parts.Length > 1 ? parts[1] : ""))
            {
                css.Append("@font-face {\n")
                   .Append($"  font-family: '{name}';\n")
                   .Append($"  font-style: {(italic ? "italic" : "normal")};\n")
                   .Append($"  font-weight: {weight};\n")
                   .Append($"  src: local('{name}'), local('{name.Replace(" ", "")}');\n")
                   .Append("}\n");
            }
        }
        return css.ToString();
    }

    private static IEnumerable<(bool Italic, string Weight)> Faces(string axisSpec)
    {
        var at = axisSpec.Split('@', 2);
        if (at.Length < 2)
            return [(false, "400")];

        var axes = at[0].Split(',');
        var italicIndex = Array.IndexOf(axes, "ital");
        var weightIndex = Array.IndexOf(axes, "wght");
        return at[1].Split(';').Select(tuple =>
        {
            var values = tuple.Split(',');
            var italic = italicIndex >= 0 && italicIndex < values.Length && values[italicIndex] == "1";
            var weight = weightIndex >= 0 && weightIndex < values.Length ? values[weightIndex] : "400";
            return (italic, weight);
        }).ToList();
    }
}
