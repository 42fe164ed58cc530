using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging;
using Rennedex.Llm.StandIn;
using Rennedex.PowerTools.Components.Controls;
using Rennedex.PowerTools.Components.Tools;

namespace Rennedex.PowerTools.Tests.Tools;

public class RichTextEditorTests : BunitContext
{
    private readonly BunitJSModuleInterop _js;

    public RichTextEditorTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        // The bridge module is set up but not tracked; the tests assert only on calls into the
        // editor's own module.
        JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
        _js = JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexRichTextEditor.js");
    }

    private const string Document =
        "<h1>Report</h1><p>Sales <strong>grew</strong>, see <a href=\"https://example.com/r\">the report</a>.</p><ul><li>North</li></ul>" +
        "<table><tbody><tr><td>Region</td><td>Growth</td></tr></tbody></table><p><img src=\"data:image/png;base64,iVBORw0KGgo=\"></p>";

    private static string Id(IRenderedComponent<RennedexRichTextEditor> cut) => cut.Find(".rennedex-rte-editor").Id;

    private static void Pick(IRenderedComponent<RennedexRichTextEditor> cut, int dropdown, string item)
    {
        var component = cut.FindComponents<RennedexDropdown>()[dropdown].Instance;
        // The selection goes straight to the dropdown's callback on the renderer; Wait keeps each
        // pick in order before the next one.
        cut.InvokeAsync(() => component.ValueChanged.InvokeAsync(item)).Wait();
    }

    private static int DropdownWith(IRenderedComponent<RennedexRichTextEditor> cut, string item) =>
        cut.FindComponents<RennedexDropdown>().ToList().FindIndex(d => d.Instance.Items?.Contains(item) == true);

    [Fact]
    public async Task Editor_StartsWithDefaultParameters_UnderItsOwnId_AndPassesToolbarCommandsAndContentBothWays()
    {
        string? value = null;
        var cut = Render<RennedexRichTextEditor>(p => p.Add(e => e.ValueChanged, v => value = v));
        var id = Id(cut);
        Assert.StartsWith("rennedex-rte-", id);
        Assert.Equal(id, _js.Invocations["init"].Single().Arguments[0]);

        cut.Find("button[title='Bold']").Click();
        Assert.Equal([id, "bold"], _js.Invocations["toggleFormat"].Single().Arguments);
        // The JS side reports the formats at the caret, and the toolbar marks the matching buttons
        // as active.
        await cut.InvokeAsync(() => cut.Instance.OnJsSelectionChanged("""{"bold":true,"header":2}"""));
        Assert.Contains("active", cut.Find("button[title='Bold']").ClassName);

        cut.Find("button[title='Insert Link']").Click();
        cut.FindAll(".rennedex-rte-dialog-input")[0].Change("https://example.com");
        cut.FindAll(".rennedex-rte-dialog-input")[1].Change("Example");
        cut.Find(".rennedex-rte-dialog-btn-primary").Click();
        Assert.Equal([id, "https://example.com", "Example"], _js.Invocations["insertLink"].Single().Arguments);

        await cut.InvokeAsync(() => cut.Instance.OnJsContentChanged("<p>typed</p>"));
        Assert.Equal("<p>typed</p>", value);

        cut.Render(p => p.Add(e => e.ReadOnly, true));
        // Turning on ReadOnly is passed to the JS side and removes the toolbar.
        Assert.Equal([id, true], _js.Invocations["setReadOnly"].Last().Arguments);
        Assert.Empty(cut.FindAll("button[title='Bold']"));
    }

    [Fact]
    public void Export_GivesHtmlAPageDocxAndPdf_AndImportTakesDocxAndHtml()
    {
        _js.Setup<string>("getHtml", _ => true).SetResult(Document);
        _js.Setup<string>("getFullHtmlPage", _ => true).SetResult("<!DOCTYPE html><html><body>" + Document + "</body></html>");
        _js.Setup<byte[]>("exportDocxClient", _ => true).SetResult([0x50, 0x4B]);
        var results = new List<RteExportResult>();
        var cut = Render<RennedexRichTextEditor>(p => p.Add(e => e.EnableImport, true).Add(e => e.OnExport, r => results.Add(r))
            .Add(e => e.AllowedExportFormats, [RteExportFormat.HtmlBlob, RteExportFormat.HtmlPage, RteExportFormat.Docx, RteExportFormat.Pdf]));

        var export = DropdownWith(cut, "PDF");
        foreach (var item in new[] { "HTML", "HTML Page", "DOCX", "PDF" })
            Pick(cut, export, item);
        Assert.Equal(["text/html", "text/html", "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "application/pdf"],
            results.Select(r => r.MimeType));
        Assert.Equal(Document, Encoding.UTF8.GetString(results[0].Data));
        Assert.StartsWith("<!DOCTYPE html>", Encoding.UTF8.GetString(results[1].Data));
        Assert.Equal(new byte[] { 0x50, 0x4B }, results[2].Data);
        // No JS result is set up for PDF, yet the bytes start with "%PDF-", so the PDF is built on
        // the .NET side.
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(results[3].Data));
        // Latin1 maps every byte to one character, so searching for the text cannot fail on bytes
        // that are not valid UTF-8.
        Assert.Contains("Report", Encoding.Latin1.GetString(results[3].Data));

        var file = cut.FindComponent<InputFile>();
        file.UploadFiles(InputFileContent.CreateFromText("<p>imported</p>", "notes.html"));
        Assert.Equal([Id(cut), "<p>imported</p>"], _js.Invocations["setContent"].Last().Arguments);
        file.UploadFiles(InputFileContent.CreateFromBinary([1, 2, 3], "letter.docx"));
        // The docx bytes reach the JS side as base64.
        Assert.Equal([Id(cut), "AQID"], _js.Invocations["importDocx"].Single().Arguments);
    }

    private static async Task<WebApplication> StartHost()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 takes a free port, which host.Urls then reports; the one-second shutdown keeps
        // disposal short.
        builder.WebHost.UseUrls("http://127.0.0.1:0").UseShutdownTimeout(TimeSpan.FromSeconds(1));
        builder.Logging.ClearProviders();
        builder.Services.AddSignalR();
        var app = builder.Build();
        app.MapLlmStandIn("/stub-llm");
        app.MapRennedexRichTextEditorHub();
        await app.StartAsync();
        return app;
    }

    [Fact]
    public async Task Hub_ExportsPdfAndDocx_ReadsTheDocxBack_AndTranslatesWithProgress()
    {
        await using var host = await StartHost();
        var url = host.Urls.First();
        await using var client = new HubConnectionBuilder().WithUrl(url + "/rennedex-rtehub").Build();
        var progress = new List<int>();
        var done = new TaskCompletionSource<string>();
        // Hub handlers run off the test thread, so the list is locked both here and where it is
        // read.
        client.On<JsonElement>("TranslationProgress", p => { lock (progress) progress.Add(p.GetProperty("completedChunks").GetInt32()); });
        client.On<string>("TranslationComplete", h => done.TrySetResult(h));
        await client.StartAsync();

        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(await client.InvokeAsync<byte[]>("ExportPdf", Document, "Report")));
        var docx = await client.InvokeAsync<byte[]>("ExportDocx", Document, "Report");
        var back = await client.InvokeAsync<string>("ImportDocx", docx);
        Assert.Contains("<h1>Report</h1>", back);
        Assert.Contains("href=\"https://example.com/r\"", back);
        Assert.Contains("<td>Region</td>", back.Replace("<p>", "").Replace("</p>", ""));

        await client.InvokeAsync("TranslateContent", "<p>Hi</p>", "fr", "", url + "/stub-llm/v1/chat/completions", null, null);
        Assert.Equal("<p>[fr] Hi</p>", await done.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await ServerMonitorHubTests.WaitUntil(() => { lock (progress) return progress.Contains(1); }, TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task ExampleApp_HubTakesMessagesOverSignalRsDefault32KB()
    {
        await using var example = new WebApplicationFactory<Program>();
        var server = example.Server;
        await using var client = new HubConnectionBuilder().WithUrl(new Uri(server.BaseAddress, "rennedex-rtehub"), o =>
        {
            // The test server has no real sockets, so the client uses long polling through the
            // server's own handler.
            o.Transports = HttpTransportType.LongPolling;
            o.HttpMessageHandlerFactory = _ => server.CreateHandler();
        }).Build();
        await client.StartAsync();
        // 1500 copies of a 38-character paragraph make 57,000 characters, more than SignalR's
        // default 32 KB message limit.
        var longDocument = string.Concat(Enumerable.Repeat("<p>A paragraph of a long document.</p>", 1500));
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(await client.InvokeAsync<byte[]>("ExportPdf", longDocument, "Long")));
    }

    [Fact]
    public async Task Languages_KeepATextEach_AndTranslateThroughTheEndpointWithProgress()
    {
        await using var llm = await StartHost();

        var html = "<p>Hello</p>";
        _js.Setup<string>("getHtml", _ => true).SetResult(html);
        var progress = new List<string>();
        Dictionary<string, string>? stored = null;
        var cut = Render<RennedexRichTextEditor>(p => p.Add(e => e.LanguageMode, RteLanguageMode.Multilingual)
            .Add(e => e.AvailableLanguages, ["en", "de"]).Add(e => e.LanguageContentChanged, c => stored = c)
            .Add(e => e.LlmConfig, new RteLlmConfig { EndpointUrl = llm.Urls.First() + "/stub-llm/v1/chat/completions" })
            .Add(e => e.OnTranslationProgress, p => progress.Add($"{p.TargetLanguage} {p.CompletedChunks}/{p.TotalChunks}")));

        Pick(cut, DropdownWith(cut, "English"), "Deutsch");
        // Switching to a language with no text yet clears the editor, and the English text is kept
        // under "en".
        Assert.Equal([Id(cut), ""], _js.Invocations["setContent"].Last().Arguments);
        Assert.Equal("<p>Hello</p>", stored!["en"]);
        Pick(cut, DropdownWith(cut, "English"), "English");
        Assert.Equal([Id(cut), "<p>Hello</p>"], _js.Invocations["setContent"].Last().Arguments);

        // The translate dropdown lists only the languages other than the current one, here just
        // "Deutsch".
        var translate = cut.FindComponents<RennedexDropdown>().ToList().FindIndex(d => d.Instance.Items?.SequenceEqual(["Deutsch"]) == true);
        Pick(cut, translate, "Deutsch");
        cut.WaitForAssertion(() =>
        {
            Assert.Equal("<p>[de] Hello</p>", stored!.GetValueOrDefault("de"));
            // A one-chunk text reports progress twice, at 0 of 1 and at 1 of 1.
            Assert.Equal(["de 0/1", "de 1/1"], progress);
        }, TimeSpan.FromSeconds(10));
    }
}
