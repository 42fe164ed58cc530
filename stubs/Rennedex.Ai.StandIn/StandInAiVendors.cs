// STAND-IN for the AI vendors' services (Anthropic Claude, OpenAI, Google Gemini), which can't be reached from here.
// One IAiClientFactory per vendor name the library knows; AiKeyResolver makes its clients from a pasted key, which the
// stand-in accepts as it is. Each client computes its answer from the request: text from the prompt, a description
// from the posted image's real size and colours (decoded with SkiaSharp), and an image drawn from the prompt. Claude
// makes no images, as in AiModelCatalog.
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
        text.Split((char[])[' ', '\n', '\r', '\t', ',', '.', '!', '?', ';', ':', '"', '(', ')'], StringSplitOptions.RemoveEmptyEntries);

    private string Speaker(AiCallOptions options) => $"{vendor} stand-in ({options.ModelOverride ?? "default model"})";

    private static AiResult<string> Cut(string answer, AiCallOptions options) =>
        AiResult<string>.Success(options.MaxTokens is int max && answer.Length > max * 4 ? answer[..(max * 4)] : answer);

    Task<AiResult<string>> ITextAiClient.GenerateAsync(string prompt, AiCallOptions options)
    {
        var request = Request(prompt);
        var words = Words(request);
        var keyWords = words.Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(w => w.Length).Take(3);
        var at = prompt.LastIndexOf(RequestMarker, StringComparison.Ordinal);
        var instructions = at > 0 ? $" Following the host's instructions ({Words(prompt[..at]).Length} words)," : "";
        return Task.FromResult(Cut(
            $"{Speaker(options)}:{instructions} you asked “{request}”. That is {words.Length} words and {request.Length} characters; " +
            $"its key words are {string.Join(", ", keyWords)}.", options));
    }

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
