// STAND-IN for an LLM chat-completion service (the endpoint RennedexLlmTranslator posts to through
// RteLlmConfig.EndpointUrl). No such service can be reached from here, so the example app serves this
// endpoint on its own address. It "translates" by marking every text run of the HTML it is sent with the
// target language named in the system message ("Target language: de"), leaving tags and attributes as
// they are, so chunking, progress and the language switch can be followed.
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Rennedex.Llm.StandIn;

public static partial class LlmStandInEndpoints
{
    /// <summary>Maps POST {prefix}/v1/chat/completions.</summary>
    public static IEndpointConventionBuilder MapLlmStandIn(this IEndpointRouteBuilder app, string prefix)
        => app.MapPost(prefix.TrimEnd('/') + "/v1/chat/completions", async (HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            var messages = body.RootElement.GetProperty("messages").EnumerateArray().ToList();
            var system = messages.Where(m => m.GetProperty("role").GetString() == "system").Select(m => m.GetProperty("content").GetString()).FirstOrDefault() ?? "";
            var user = messages.Last(m => m.GetProperty("role").GetString() == "user").GetProperty("content").GetString() ?? "";
            var language = TargetLanguage().Match(system) is { Success: true } m ? m.Groups[1].Value : "?";
            return Results.Json(new { choices = new[] { new { message = new { role = "assistant", content = Mark(user, language) } } } });
        });

    /// <summary>"[lang] " before each text run that holds more than white space: "&lt;p&gt;Hi&lt;/p&gt;" → "&lt;p&gt;[de] Hi&lt;/p&gt;".</summary>
    public static string Mark(string html, string language) =>
        TextRun().Replace(html, t => string.IsNullOrWhiteSpace(t.Value) ? t.Value : $"[{language}] {t.Value}");

    [GeneratedRegex(@"Target language:\s*(\S+)")]
    private static partial Regex TargetLanguage();

    [GeneratedRegex(@"(?<=^|>)[^<]+")]
    private static partial Regex TextRun();
}
