using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Rennedex.PowerTools.Services.DocumentExport;

/// <summary>How far a translation has got, reported after each chunk.</summary>
public sealed class LlmTranslationProgress
{
    public int TotalChunks { get; init; }
    public int CompletedChunks { get; init; }
    public float PercentComplete => TotalChunks > 0 ? CompletedChunks * 100f / TotalChunks : 0f;
}

/// <summary>
/// Translates HTML through an LLM endpoint the caller names, one chunk of whole blocks at a time. The endpoint takes
/// a chat-completion request (<c>model</c>, <c>messages</c>; the key as a bearer token) and answers with
/// <c>choices[0].message.content</c>. There is no default endpoint.
/// </summary>
public partial class RennedexLlmTranslator
{
    private const int MaxChunkChars = 4000;

    private const string DefaultSystemPrompt =
        "Translate the HTML the user sends. Keep every tag and attribute as it is and translate only the text. " +
        "Reply with the HTML only.";

    private static readonly HttpClient Http = new();

    public async Task<string> TranslateHtmlAsync(string html, string targetLanguage, string? apiKey, string? endpointUrl,
        string? modelName, string? systemPrompt, IProgress<LlmTranslationProgress> progress)
    {
        if (string.IsNullOrWhiteSpace(endpointUrl))
            throw new InvalidOperationException("No LLM endpoint is set (RteLlmConfig.EndpointUrl).");

        var chunks = Chunk(html);
        var instructions = (string.IsNullOrWhiteSpace(systemPrompt) ? DefaultSystemPrompt : systemPrompt) +
                           $"\n\nTarget language: {targetLanguage}";
        progress.Report(new LlmTranslationProgress { TotalChunks = chunks.Count });

        var translated = new List<string>();
        foreach (var chunk in chunks)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpointUrl)
            {
                Content = JsonContent.Create(new
                {
                    model = modelName,
                    messages = new[] { new { role = "system", content = instructions }, new { role = "user", content = chunk } }
                })
            };
            if (!string.IsNullOrEmpty(apiKey))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            translated.Add(answer.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "");
            progress.Report(new LlmTranslationProgress { TotalChunks = chunks.Count, CompletedChunks = translated.Count });
        }
        return string.Concat(translated);
    }

    /// <summary>Splits after top-level block ends and packs the pieces into chunks of at most MaxChunkChars (a longer block stays whole).</summary>
    private static List<string> Chunk(string html)
    {
        var chunks = new List<string>();
        var current = "";
        foreach (var block in BlockEnd().Split(html).Where(b => b.Length > 0))
        {
            if (current.Length > 0 && current.Length + block.Length > MaxChunkChars)
            {
                chunks.Add(current);
                current = "";
            }
            current += block;
        }
        if (current.Length > 0 || chunks.Count == 0) chunks.Add(current);
        return chunks;
    }

    [GeneratedRegex(@"(?<=</(?:p|h[1-6]|ol|ul|blockquote|pre|table|div)>)", RegexOptions.IgnoreCase)]
    private static partial Regex BlockEnd();
}
