using System.Text.RegularExpressions;
using AngleSharp.Html.Parser;

namespace Rennedex.PowerTools.Components.Tools.Abstractions;

/// <summary>Reads the page that Clone with AI copies.</summary>
public interface ILandingPageCloneFetcher
{
    Task<LandingPageCloneFetchResult> FetchAsync(string url);
}

/// <summary>A fetched page reduced to what the AI prompt needs; Ok is false with ErrorMessage set on failure.</summary>
public class LandingPageCloneFetchResult
{
    public bool Ok { get; set; }
    public string? ErrorMessage { get; set; }
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Headings { get; set; } = new();
    public string Text { get; set; } = "";
}

/// <summary>
/// Fetches the page with HttpClient and extracts its title, meta description, headings and visible
/// text. The text is cut at <see cref="MaxTextChars"/> so the prompts stay under their size cap.
/// </summary>
public class LandingPageCloneFetcher(HttpClient http) : ILandingPageCloneFetcher
{
    public const int MaxTextChars = 20_000;

    public async Task<LandingPageCloneFetchResult> FetchAsync(string url)
    {
        string html;
        try
        {
            using var response = await http.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                return new() { Url = url, ErrorMessage = $"The page answered {(int)response.StatusCode} {response.ReasonPhrase}." };
            }
            html = await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return new() { Url = url, ErrorMessage = ex.Message };
        }

        var doc = new HtmlParser().ParseDocument(html);
        foreach (var hidden in doc.QuerySelectorAll("script, style, noscript, template").ToList())
        {
            hidden.Remove();
        }
        var text = Collapse(doc.Body?.TextContent ?? "");
        return new()
        {
            Ok = true,
            Url = url,
            Title = Collapse(doc.Title ?? ""),
            Description = Collapse(doc.QuerySelector("meta[name=description]")?.GetAttribute("content") ?? ""),
            Headings = doc.QuerySelectorAll("h1, h2, h3, h4, h5, h6").Select(h => Collapse(h.TextContent)).Where(h => h.Length > 0).ToList(),
            Text = text.Length > MaxTextChars ? text[..MaxTextChars] : text,
        };
    }

    private static string Collapse(string s) => Regex.Replace(s, @"\s+", " ").Trim();
}
