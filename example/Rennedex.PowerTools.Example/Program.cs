using Rennedex.Ai.StandIn;
using Rennedex.PowerTools.Ai;
using Rennedex.PowerTools.Ai.Abstractions;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Tools;
using Rennedex.PowerTools.Example.Components;
using Rennedex.Llm.StandIn;
using Rennedex.WebFonts.StandIn;

var builder = WebApplication.CreateBuilder(args);

// RennedexImageAnalysis sends a loaded picture's pixels to the server as one message (about 2.3 MB for 480×320).
builder.Services.AddRazorComponents().AddInteractiveServerComponents()
    .AddHubOptions(o => o.MaximumReceiveMessageSize = 8 * 1024 * 1024);
// The rich-text hub takes whole documents in one message (ImportDocx of a DOCX with pictures, ExportPdf of a long text).
builder.Services.AddSignalR().AddHubOptions<RennedexRichTextEditorHub>(o => o.MaximumReceiveMessageSize = 8 * 1024 * 1024);
builder.Services.AddBlazorPowerTools();
// AI: the stand-in vendors (stubs/Rennedex.Ai.StandIn) make clients from a key pasted in the connect card; the map of
// capabilities to providers is what IAiAvailability reports (vision is left unmapped).
builder.Services.AddRennedexAi(o => o.UseProviderFor("Claude", AiCapability.Text).UseProviderFor("OpenAI", AiCapability.ImageGen)
    .Services.AddStandInAiVendors());

// Web-font stylesheets come from the stand-in served below, not from a public host.
RennedexWebFonts.BaseUrl = builder.Configuration["PowerTools:WebFontsBaseUrl"] ?? RennedexWebFonts.BaseUrl;

var app = builder.Build();

if (!app.Environment.IsDevelopment())
    app.UseExceptionHandler("/Error", createScopeForErrors: true);

app.UseAntiforgery();
app.MapStaticAssets();
app.MapWebFontStandIn("/stub-fonts");
// The rich-text editor's translations go to this stand-in LLM endpoint (setting RichText:LlmEndpointUrl).
app.MapLlmStandIn("/stub-llm");
app.MapRazorComponents<HostPage>().AddInteractiveServerRenderMode();
app.MapRennedexServerMonitorHub();
app.MapRennedexRichTextEditorHub();
// The terminal hub hands out a shell on this machine: it answers on the loopback address only.
app.MapRennedexTerminalHub().RequireHost("127.0.0.1:*", "localhost:*");

// The monitor tails the app's own log, the first of ServerMonitor:LogFiles; the app writes its start there.
var ownLog = app.Configuration.GetSection("ServerMonitor:LogFiles").Get<string[]>()?.FirstOrDefault();
if (ownLog is not null)
{
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ownLog))!);
    File.AppendAllText(ownLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} INFO Example app started{Environment.NewLine}");
}

app.Run();
