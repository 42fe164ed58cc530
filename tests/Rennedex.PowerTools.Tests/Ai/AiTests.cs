using Microsoft.Extensions.DependencyInjection;
using Rennedex.Ai.StandIn;
using Rennedex.PowerTools.Ai;
using Rennedex.PowerTools.Ai.Abstractions;
using Rennedex.PowerTools.Components.Ai;

namespace Rennedex.PowerTools.Tests.Ai;

public class AiTests : BunitContext
{
    public AiTests()
    {
        // Loose mode gives a default result to any JS call that has no setup, so the panel's other
        // interop calls need none.
        JSInterop.Mode = JSRuntimeMode.Loose;
        // No vendor has a key in the session until a test adds one with SessionKey.
        JSInterop.Setup<string?>("sessionStorage.getItem", _ => true).SetResult(null);
        Services.AddRennedexAi(o => o.UseProviderFor("Claude", AiCapability.Text).Services.AddStandInAiVendors());
    }

    /// <summary>A key the session holds for a vendor, as the connect card stores it.</summary>
    private void SessionKey(string vendor, string key) =>
        JSInterop.Setup<string?>("sessionStorage.getItem", $"rennedex.ai.byok.{vendor}").SetResult(key);

    /// <summary>
    /// Always returns the fallback, so assertions match fallback texts such as "via host".
    /// </summary>
    private static string L(string key, string fallback) => fallback;

    [Fact]
    public async Task Resolver_TakesEachVendorsKeyFromTheInstanceThenTheHostThenTheSession_AndFillsSlotsInVendorOrder()
    {
        Services.AddStandInAiVendors(); // a second registration per vendor name must not break resolution
        SessionKey("gemini", "from-session");
        // The instance key for Claude is only a space; the assertions show the host key is used
        // instead.
        var resolved = await AiKeyResolver.ResolveAsync(Services, JSInterop.JSRuntime,
            new RennedexAiVendorKeys { Claude = " " }, new RennedexAiVendorKeys { Claude = "from-host", Gemini = "host-gemini" }, AiCapabilities.All, L);

        Assert.Equal(("Claude", "via host"), (resolved.TextVendor, resolved.TextSource));
        Assert.Equal("Claude", resolved.VisionVendor);
        Assert.Equal(("Gemini", "via host"), (resolved.ImageVendor, resolved.ImageSource)); // Claude makes no images
        Assert.Equal("host-gemini", resolved.ResolvedKeys["Gemini"]);

        // With no instance or host keys, only the session's Gemini key remains, so Gemini takes
        // text although Claude comes first in vendor order.
        var fromSession = await AiKeyResolver.ResolveAsync(Services, JSInterop.JSRuntime, null, null, AiCapabilities.Text, L);
        Assert.Equal(("Gemini", "via you"), (fromSession.TextVendor, fromSession.TextSource));
    }

    [Fact]
    public void AddRennedexAi_ReportsMappedCapabilitiesOnly_AndALaterCallReplacesTheMap()
    {
        // The constructor mapped only Text, so Vision reports no provider.
        var availability = Services.GetRequiredService<IAiAvailability>();
        Assert.Equal("Claude", availability.GetProviderFor(AiCapability.Text));
        Assert.Null(availability.GetProviderFor(AiCapability.Vision));

        // The second call replaces the first map rather than adding to it, so Text goes back to
        // null.
        var services = new ServiceCollection().AddRennedexAi(o => o.UseProviderFor("Claude", AiCapability.Text))
            .AddRennedexAi(o => o.UseProviderFor("OpenAI", AiCapability.ImageGen)).BuildServiceProvider();
        var replaced = services.GetRequiredService<IAiAvailability>();
        Assert.Equal((null, "OpenAI"), (replaced.GetProviderFor(AiCapability.Text), replaced.GetProviderFor(AiCapability.ImageGen)));
    }

    [Fact]
    public void ConnectCard_StoresTheCleanedKeyForTheSession_AndRefusesAKeyWithNoAsciiInIt()
    {
        (string Vendor, string Key)? activated = null;
        var cut = Render<RennedexAiConnectCard>(p => p.Add(c => c.OnKeyActivated, k => activated = k));
        // Activate stays disabled until a key is typed.
        Assert.True(cut.Find(".rennedex-ai-connect-activate").HasAttribute("disabled"));

        // A key with no ASCII characters in it is refused and never reaches OnKeyActivated.
        cut.Find(".rennedex-ai-connect-paste input").Input("ключ");
        cut.Find(".rennedex-ai-connect-activate").Click();
        Assert.Contains("printable ASCII", cut.Find(".rennedex-ai-connect-error").TextContent);
        Assert.Null(activated);

        cut.Find(".rennedex-ai-connect-paste select").Change("OpenAI");
        // The outer spaces, the inner space and the newline are all removed: " sk-open ai\n"
        // becomes "sk-openai", stored under the lower-cased vendor name.
        cut.Find(".rennedex-ai-connect-paste input").Input(" sk-open ai\n");
        cut.Find(".rennedex-ai-connect-activate").Click();
        Assert.Equal(("OpenAI", "sk-openai"), activated);
        // Single also shows that the refused key was never written.
        Assert.Equal(["rennedex.ai.byok.openai", "sk-openai"], JSInterop.Invocations["sessionStorage.setItem"].Single().Arguments);
    }

    /// <summary>
    /// When images is null, image replies are dropped instead of collected.
    /// </summary>
    private IRenderedComponent<RennedexAiChatPanel> Panel(AiCapabilities capabilities, List<string> texts, List<AiImage>? images = null,
        Func<Task<List<(byte[], string)>>>? vision = null) =>
        Render<RennedexAiChatPanel>(p => p.Add(c => c.Visible, true).Add(c => c.EnabledCapabilities, capabilities)
            .Add(c => c.SystemPrompt, "Be brief.").Add(c => c.OnTextResponse, t => texts.Add(t))
            .Add(c => c.OnImageResponse, i => images?.Add(i)).Add(c => c.VisionContextProvider, vision));

    private static void Send(IRenderedComponent<RennedexAiChatPanel> cut, string prompt)
    {
        cut.Find(".rennedex-ai-chat-input").Input(prompt);
        cut.Find(".rennedex-ai-chat-sendrow .rennedex-ai-chat-btn-primary").Click();
    }

    [Fact]
    public void ChatPanel_AnswersText_WithThePickedModel_DescribesTheVisionContext_MakesImages_AndCopiesAReply()
    {
        SessionKey("openai", "sk-openai");
        var texts = new List<string>();
        var images = new List<AiImage>();
        var attach = false;
        // The path climbs five levels up from the test output folder; the 480×320 asserted below
        // depends on this file.
        var picture = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "../../../../../example/Rennedex.PowerTools.Example/wwwroot/img/house.png"));
        var cut = Panel(AiCapabilities.All, texts, images, () => Task.FromResult(attach ? [(picture, "image/png")] : new List<(byte[], string)>()));
        // One badge for each capability in All.
        Assert.Equal(3, cut.FindAll(".rennedex-ai-chat-badge").Count);

        Send(cut, "Where is the map page?");
        Assert.Contains("you asked “Where is the map page?”", texts.Single());
        // The system prompt "Be brief." counts as two words.
        Assert.Contains("host's instructions (2 words)", texts.Single());

        cut.Find(".rennedex-ai-chat-config-toggle").Click();
        // The first dropdown in the open config is taken to be the text-model picker.
        var textModels = cut.FindComponents<Rennedex.PowerTools.Components.Controls.RennedexDropdown>()[0].Instance;
        cut.InvokeAsync(() => textModels.ValueChanged.InvokeAsync("gpt-4o-mini")).Wait();
        // The picked model is kept in the session under the vendor and the capability.
        Assert.Equal(["rennedex.ai.model.openai.text", "gpt-4o-mini"], JSInterop.Invocations["sessionStorage.setItem"].Last().Arguments);
        Send(cut, "Again");
        Assert.Contains("(gpt-4o-mini)", texts.Last());

        attach = true;
        Send(cut, "What is shown?");
        Assert.Contains("A 480×320 landscape image/png picture", texts.Last());

        // The second toggle button switches the panel to image mode.
        cut.FindAll(".rennedex-ai-chat-modetoggle button")[1].Click();
        Send(cut, "a red house");
        Assert.Equal((512, "image/png"), (images.Single().Width, images.Single().MimeType));
        Assert.StartsWith("data:image/png;base64,", cut.Find(".rennedex-ai-chat-bubble-image").GetAttribute("src"));

        // The first reply's copy action writes the first text to the clipboard.
        cut.FindAll(".rennedex-ai-chat-bubble-action")[0].Click();
        Assert.Equal(texts[0], JSInterop.Invocations["navigator.clipboard.writeText"].Single().Arguments[0]);
    }

    [Fact]
    public void ChatPanel_WithOnlyImageGeneration_RepliesWithAnImage()
    {
        SessionKey("openai", "sk-openai");
        var images = new List<AiImage>();
        var cut = Panel(AiCapabilities.ImageGen, [], images);

        Send(cut, "a red house");

        // With a single capability there is nothing to switch between, so no mode toggle renders.
        Assert.Empty(cut.FindAll(".rennedex-ai-chat-modetoggle"));
        Assert.Equal("image/png", images.Single().MimeType);
    }

    [Fact]
    public async Task ChatPanel_SaysWhenAPastedKeyGivesNoClient_AndFollowsTheResizeHandle()
    {
        var cut = Panel(AiCapabilities.ImageGen, []);
        // The session holds the key before activation, as the card would store it.
        SessionKey("claude", "sk-claude");
        cut.Find(".rennedex-ai-connect-paste input").Input("sk-claude");
        cut.Find(".rennedex-ai-connect-activate").Click();
        Assert.Contains("The Claude key gives no client", cut.Find(".rennedex-ai-connect-error").TextContent); // Claude makes no images

        SessionKey("openai", "sk-openai");
        cut.Find(".rennedex-ai-connect-paste select").Change("OpenAI");
        cut.Find(".rennedex-ai-connect-paste input").Input("sk-openai");
        cut.Find(".rennedex-ai-connect-activate").Click();
        // Once a key gives a client, the connect card goes away.
        Assert.Empty(cut.FindAll(".rennedex-ai-connect"));

        cut.Find(".rennedex-ai-chat-resize-handle").MouseDown(new Microsoft.AspNetCore.Components.Web.MouseEventArgs { ClientX = 900 });
        // The third argument is the pointer's ClientX from the mousedown.
        Assert.Equal(900.0, JSInterop.Invocations["startPanelResize"].Single().Arguments[2]);
        await cut.InvokeAsync(() => cut.Instance.OnPanelResized(520));
        Assert.Equal("width: 520px;", cut.Find(".rennedex-ai-chat-shell").GetAttribute("style"));
    }
}
