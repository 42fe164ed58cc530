/*
 * Exposes the editor's PDF and DOCX export, DOCX import and LLM translation to clients over
 * SignalR, with an extension that maps the hub at a route. Each hub method builds a fresh
 * converter, reader or translator for every call. The conversions return their result as the
 * invocation's reply, while translation pushes progress and the finished HTML to the caller as
 * messages.
 */
using System;
using System.Threading.Tasks;
using Rennedex.PowerTools.Services.DocumentExport;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR;

namespace Rennedex.PowerTools.Components.Tools;

public static class RennedexRichTextEditorEndpointExtensions
{
    public static IEndpointConventionBuilder MapRennedexRichTextEditorHub(this IEndpointRouteBuilder endpoints, string pattern = "/rennedex-rtehub")
    {
        return endpoints.MapHub<RennedexRichTextEditorHub>(pattern);
    }
}

public class RennedexRichTextEditorHub : Hub
{
    public async Task<byte[]> ExportPdf(string html, string title)
    {
        // Task.Run moves the synchronous conversion onto the thread pool, and the awaited bytes
        // become the client's invocation result.
        return await Task.Run(() =>
        {
            var converter = new RennedexHtmlToPdfConverter();
            return converter.ConvertToBytes(html, title);
        });
    }

    public async Task<byte[]> ExportDocx(string html, string title)
    {
        return await Task.Run(() =>
        {
            var converter = new RennedexHtmlToDocxConverter();
            return converter.ConvertToBytes(html, title);
        });
    }

    public async Task<string> ImportDocx(byte[] docxBytes)
    {
        return await Task.Run(() =>
        {
            var reader = new RennedexDocxReader();
            return reader.ReadToHtml(docxBytes);
        });
    }

    public async Task TranslateContent(string html, string targetLanguage, string apiKey, string? endpointUrl, string? modelName, string? systemPrompt)
    {
        var translator = new RennedexLlmTranslator();
        // Progress runs on the thread pool, possibly after this call ends and the hub is disposed, so the caller is
        // taken now.
        var caller = Clients.Caller;
        var progressReporter = new Progress<LlmTranslationProgress>(p =>
        {
            caller.SendAsync("TranslationProgress", p);
        });

        // The method returns no value: the translated HTML reaches the client only through the
        // TranslationComplete message. Progress messages are queued to the thread pool, so their
        // arrival order relative to that message is not fixed.
        var translated = await translator.TranslateHtmlAsync(
            html, targetLanguage, apiKey, endpointUrl, modelName, systemPrompt, progressReporter);

        await Clients.Caller.SendAsync("TranslationComplete", translated);
    }
}
