// STAND-IN for the AI vendors' services (Anthropic Claude, OpenAI, Google Gemini), which can't be reached from here.
// One IAiClientFactory per vendor name the library knows; AiKeyResolver makes its clients from a pasted key, which the
// stand-in accepts as it is. Each client computes its answer from the request: text from the prompt (for the landing
// page's Clone with AI, the JSON its prompts ask for, built from the page and templates they carry), a description
// from the posted image's real size and colours (decoded with SkiaSharp), and an image drawn from the prompt. Claude
// makes no images, as in AiModelCatalog.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Rennedex.PowerTools.Ai.Abstractions;
using SkiaSharp;

namespace Rennedex.Ai.StandIn;

public static class StandInAiServiceCollectionExtensions
{
    /// <summary>Registers the three stand-in vendor factories.</summary>
    public static IServiceCollection AddStandInAiVendors(this IServiceCollection services)
    {
        services.AddSingleton<IAiClientFactory>(new StandInAiClientFactory("Claude", "Claude", imageGen: false));
        services.AddSingleton<IAiClientFactory>(new StandInAiClientFactory("OpenAI", "OpenAI", imageGen: true));
        services.AddSingleton<IAiClientFactory>(new StandInAiClientFactory("Gemini", "Gemini", imageGen: true));
        return services;
    }
}

public sealed class StandInAiClientFactory(string providerName, string displayName, bool imageGen) : IAiClientFactory
{
    public string ProviderName => providerName;
    public string DisplayName => displayName + " (stand-in)";
    public bool SupportsText => true;
    public bool SupportsVision => true;
    public bool SupportsImageGen => imageGen;

    public ITextAiClient? CreateTextClient(string apiKey) => new StandInClient(providerName);
    public IVisionAiClient? CreateVisionClient(string apiKey) => new StandInClient(providerName);
    public IImageGenAiClient? CreateImageGenClient(string apiKey) => imageGen ? new StandInClient(providerName) : null;
}

internal sealed class StandInClient(string vendor) : ITextAiClient, IVisionAiClient, IImageGenAiClient
{
    private const string RequestMarker = "User request: ";

    /// <summary>The user's part of a prompt the library composed as "system prompt\n\nUser request: …".</summary>
    private static string Request(string prompt)
    {
        var at = prompt.LastIndexOf(RequestMarker, StringComparison.Ordinal);
        return (at < 0 ? prompt : prompt[(at + RequestMarker.Length)..]).Trim();
    }

    private static string[] Words(string text) =>
        text.Split([' ', '\n', '\r', '\t', ',', '.', '!', '?', ';', ':', '"', '(', ')'], StringSplitOptions.RemoveEmptyEntries);

    private string Speaker(AiCallOptions options) => $"{vendor} stand-in ({options.ModelOverride ?? "default model"})";

    private static AiResult<string> Cut(string answer, AiCallOptions options) =>
        AiResult<string>.Success(options.MaxTokens is int max && answer.Length > max * 4 ? answer[..(max * 4)] : answer);

    Task<AiResult<string>> ITextAiClient.GenerateAsync(string prompt, AiCallOptions options)
    {
        if (CloneAnswer(prompt) is { } clone)
            return Task.FromResult(Cut(clone, options));
        var request = Request(prompt);
        var words = Words(request);
        var keyWords = words.Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(w => w.Length).Take(3);
        var at = prompt.LastIndexOf(RequestMarker, StringComparison.Ordinal);
        var instructions = at > 0 ? $" Following the host's instructions ({Words(prompt[..at]).Length} words)," : "";
        return Task.FromResult(Cut(
            $"{Speaker(options)}:{instructions} you asked “{request}”. That is {words.Length} words and {request.Length} characters; " +
            $"its key words are {string.Join(", ", keyWords)}.", options));
    }

    // ── Clone with AI (landing page): its two prompts carry their data as JSON after fixed "--- …" lines ──
    private const string CatalogueMarker = "--- Templates available (catalogue):";
    private const string SchemaMarker = "--- Template schema";
    private const string SourceMarker = "--- Source page (extracted from URL):";
    private const string AnswersMarker = "--- User's answers to the clarifying questions:";
    private static readonly HashSet<string> CopyKeys = ["heading", "title", "subtitle", "text", "content", "body", "description", "quote", "caption"];

    /// <summary>The analysis object or the generated sections for a clone prompt; null for any other prompt.</summary>
    private static string? CloneAnswer(string prompt)
    {
        if (!prompt.Contains(SourceMarker, StringComparison.Ordinal)) return null;
        var source = JsonNode.Parse(Block(prompt, SourceMarker))!;
        string Str(string name) => source[name]?.GetValue<string>() ?? "";
        var headings = source["Headings"]?.AsArray().Select(h => h!.GetValue<string>()).ToList() ?? [];
        var sourceWords = Words($"{Str("Title")} {Str("Description")} {string.Join(" ", headings)} {Str("Text")}")
            .Select(w => w.ToLowerInvariant()).ToHashSet();

        if (prompt.Contains(CatalogueMarker, StringComparison.Ordinal))
        {
            // Of the templates with sections to fill, the one sharing the most words with the page; one question on
            // tone, one on the lead topic.
            var best = JsonNode.Parse(Block(prompt, CatalogueMarker))!.AsArray()
                .Where(t => t!["SectionLabels"]!.AsArray().Count > 0)
                .Select(t => (Id: t!["Id"]!.GetValue<string>(), Name: t["Name"]!.GetValue<string>(),
                    Shared: Words($"{t["Name"]} {t["Description"]} {string.Join(" ", t["SectionLabels"]!.AsArray())}")
                        .Select(w => w.ToLowerInvariant()).Distinct().Count(sourceWords.Contains)))
                .OrderByDescending(t => t.Shared).First();
            var questions = new JsonArray(Question("tone", "Which tone should the page have?", [("formal", "Formal"), ("friendly", "Friendly")]));
            if (headings.Count >= 2)
                questions.Add(Question("lead", "Which topic should lead the page?",
                    headings.Take(4).Select((h, i) => ($"heading_{i + 1}", h)).ToList()));
            return new JsonObject
            {
                ["suggestedTemplateId"] = best.Id,
                ["rationale"] = $"The page “{Str("Title")}” shares {best.Shared} words with the template “{best.Name}”.",
                ["clarifyingQuestions"] = questions,
            }.ToJsonString();
        }
        if (!prompt.Contains(SchemaMarker, StringComparison.Ordinal)) return null;

        // The template's sections with every copy field filled, in order, from the page: the chosen lead topic
        // first, then title, description, headings and the text's sentences.
        var lead = JsonNode.Parse(Block(prompt, AnswersMarker))!.AsArray()
            .FirstOrDefault(a => a!["questionId"]?.GetValue<string>() == "lead")?["answer"]?.GetValue<string>();
        var pieces = new[] { lead ?? "", Str("Title"), Str("Description") }.Concat(headings)
            .Concat(Str("Text").Split(". ", StringSplitOptions.TrimEntries))
            .Where(p => p.Length > 0).Distinct().ToList();
        var sections = JsonNode.Parse(Block(prompt, SchemaMarker))!;
        var next = 0;
        foreach (var field in Descendants(sections).Where(n => n["Key"] is not null && n["Value"] is not null))
        {
            var value = field["Value"]!.GetValue<string>();
            if (!CopyKeys.Contains(field["Key"]!.GetValue<string>()) || value.Length == 0 || pieces.Count == 0) continue;
            var piece = pieces[next++ % pieces.Count];
            // Markup keeps its first element: "<h2>Old</h2>" becomes "<h2>New</h2>".
            field["Value"] = value.StartsWith('<') ? Regex.Replace(value, ">[^<]*<", ">" + piece + "<", RegexOptions.None, TimeSpan.FromSeconds(1)) : piece;
        }
        return sections.ToJsonString();
    }

    /// <summary>The text after the marker's line, up to the next "--- " line.</summary>
    private static string Block(string prompt, string marker)
    {
        var start = prompt.IndexOf('\n', prompt.IndexOf(marker, StringComparison.Ordinal)) + 1;
        var end = prompt.IndexOf("\n--- ", start, StringComparison.Ordinal);
        return prompt[start..(end < 0 ? prompt.Length : end)].Trim();
    }

    private static JsonObject Question(string id, string text, List<(string Id, string Text)> options) => new()
    {
        ["id"] = id,
        ["text"] = text,
        ["options"] = new JsonArray(options.Select(o => (JsonNode)new JsonObject { ["id"] = o.Id, ["text"] = o.Text }).ToArray()),
    };

    private static IEnumerable<JsonObject> Descendants(JsonNode? node) => node switch
    {
        JsonObject o => o.SelectMany(p => Descendants(p.Value)).Prepend(o),
        JsonArray a => a.SelectMany(Descendants),
        _ => [],
    };

    Task<AiResult<string>> IVisionAiClient.DescribeAsync(byte[] image, string mimeType, string prompt, AiCallOptions options)
    {
        var description = Describe(image, mimeType);
        return Task.FromResult(description is null
            ? AiResult<string>.Failure(AiErrorKind.Refused, $"The {mimeType} image could not be decoded.")
            : Cut($"{Speaker(options)}: {description} You asked “{Request(prompt)}”.", options));
    }

    Task<AiResult<string>> IVisionAiClient.DescribeManyAsync(List<(ReadOnlyMemory<byte> Bytes, string MimeType)> images, string prompt, AiCallOptions options)
    {
        var lines = images.Select((img, i) => $"Image {i + 1}: {Describe(img.Bytes.ToArray(), img.MimeType) ?? "could not be decoded."}");
        return Task.FromResult(Cut($"{Speaker(options)}: {string.Join(" ", lines)} You asked “{Request(prompt)}”.", options));
    }

    /// <summary>Size, average colour and brightest quarter of a decoded image; null when it can't be decoded.</summary>
    private static string? Describe(byte[] bytes, string mimeType)
    {
        using var bitmap = SKBitmap.Decode(bytes);
        if (bitmap is null) return null;
        long r = 0, g = 0, b = 0;
        var quarters = new double[4];
        for (var y = 0; y < bitmap.Height; y++)
            for (var x = 0; x < bitmap.Width; x++)
            {
                var c = bitmap.GetPixel(x, y);
                r += c.Red; g += c.Green; b += c.Blue;
                quarters[(y * 2 / bitmap.Height) * 2 + x * 2 / bitmap.Width] += c.Red + c.Green + c.Blue;
            }
        var n = (double)bitmap.Width * bitmap.Height;
        var (ar, ag, ab) = ((int)(r / n), (int)(g / n), (int)(b / n));
        var light = (ar + ag + ab) / 3 >= 128 ? "light" : "dark";
        var hue = Math.Max(ar, Math.Max(ag, ab)) - Math.Min(ar, Math.Min(ag, ab)) < 24 ? "neutral grey"
            : ar >= ag && ar >= ab ? "reddish" : ag >= ab ? "greenish" : "bluish";
        string[] names = ["top left", "top right", "bottom left", "bottom right"];
        var brightest = names[Array.IndexOf(quarters, quarters.Max())];
        var shape = bitmap.Width > bitmap.Height ? "landscape" : bitmap.Width < bitmap.Height ? "portrait" : "square";
        return $"A {bitmap.Width}×{bitmap.Height} {shape} {mimeType} picture, {light} and {hue} on average (#{ar:x2}{ag:x2}{ab:x2}); " +
               $"its {brightest} quarter is the brightest.";
    }

    Task<AiResult<AiImage>> IImageGenAiClient.GenerateAsync(string prompt, AiCallOptions options)
    {
        const int size = 512;
        var request = Request(prompt);
        var words = Words(request);
        using var surface = SKSurface.Create(new SKImageInfo(size, size));
        var canvas = surface.Canvas;
        canvas.Clear(Colour(request, 60));
        // One disc per word, placed and coloured from the word.
        using var paint = new SKPaint { IsAntialias = true };
        foreach (var word in words.Take(24))
        {
            var h = Hash(word);
            paint.Color = Colour(word, 200).WithAlpha(190);
            canvas.DrawCircle(h % size, (h / size) % (size - 120), 12 + word.Length * 6, paint);
        }
        paint.Color = SKColors.White;
        using var font = new SKFont(SKTypeface.Default, 22);
        var line = request.Length > 40 ? request[..40] + "…" : request;
        canvas.DrawRect(0, size - 64, size, 64, new SKPaint { Color = new SKColor(0, 0, 0, 150) });
        canvas.DrawText(line, 16, size - 24, SKTextAlign.Left, font, paint);
        using var png = surface.Snapshot().Encode(SKEncodedImageFormat.Png, 100);
        return Task.FromResult(AiResult<AiImage>.Success(new AiImage(png.ToArray(), "image/png", size, size)));
    }

    private static uint Hash(string text)
    {
        var h = 2166136261u;
        foreach (var ch in text.ToLowerInvariant()) h = (h ^ ch) * 16777619u;
        return h;
    }

    private static SKColor Colour(string text, byte lightness) =>
        SKColor.FromHsl(Hash(text) % 360, 60, lightness * 100f / 255f);
}
