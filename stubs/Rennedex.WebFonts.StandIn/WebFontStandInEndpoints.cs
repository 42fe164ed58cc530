// STAND-IN for a public web-font CSS service (the "css2?family=…" API the components link to).
// The network here reaches no such host, so the example app serves this endpoint on its own
// address and points RennedexWebFonts.BaseUrl at it. It answers each requested family and
// weight/style with an @font-face rule that maps to a font installed on the viewer's machine.
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Rennedex.WebFonts.StandIn;

public static class WebFontStandInEndpoints
{
    /// <summary>Maps GET {prefix}/css2?family=Name[:axes@tuples]… to generated @font-face CSS.</summary>
    public static IEndpointConventionBuilder MapWebFontStandIn(this IEndpointRouteBuilder app, string prefix)
        => app.MapGet(prefix.TrimEnd('/') + "/css2", (HttpRequest request) =>
            Results.Text(BuildCss(request.Query["family"].Select(f => f ?? "")), "text/css"));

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
