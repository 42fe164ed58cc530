/*
 * Exercises the upload control, the MIME validator, the e-mail composer, the text area and the tab
 * strip under bUnit. Input reaches the controls through bUnit's InputFile upload, through element
 * events, and through direct calls to their HandleCore* methods with JSON payloads. Assertions
 * read the markup, the recorded eval and module calls, and the models handed to host callbacks.
 * The fakes below make file reads arrive late and record which element the font tools receive.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Rennedex.PowerTools.Components.Controls;
using Rennedex.PowerTools.Entities;
using Rennedex.PowerTools.Services.Interfaces;

namespace Rennedex.PowerTools.Tests.Controls;

public class FormControlsTests : BunitContext
{
    /// <summary>
    /// Bytes the tests expect the validator to verify as image/png and the upload to preview.
    /// </summary>
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");
    /// <summary>
    /// A PDF header with text after it: uploaded as fake.png, its content must be named
    /// application/pdf.
    /// </summary>
    private static readonly byte[] Pdf = "%PDF-1.4 not an image"u8.ToArray();

    public FormControlsTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
    }

    /// <summary>
    /// Wraps a JSON string into the root element that the HandleCore* methods take.
    /// </summary>
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void Upload_ChecksExtensionAndRealType_PreviewsImages_TakesManyFiles_AndRenamesAcceptsRemoves()
    {
        List<RennedexUploadFile>? reported = null;
        var cut = Render<RennedexUpload>(p => p
            .Add(u => u.AllowedExtensions, new[] { ".png", ".txt" })
            .Add(u => u.AllowedMimeTypes, new[] { "image/png", "text/plain" })
            .Add(u => u.OnFilesUploaded, f => reported = f));

        // Allowed are .png and .txt with image/png and text/plain: red.png passes both checks,
        // fake.png passes the extension but fails on its content, and tool.exe fails the
        // extension.
        var files = new List<InputFileContent>
        {
            InputFileContent.CreateFromBinary(Png, "red.png", contentType: "image/png"),
            InputFileContent.CreateFromBinary(Pdf, "fake.png", contentType: "image/png"),
            InputFileContent.CreateFromBinary([0x4D, 0x5A], "tool.exe", contentType: "application/octet-stream")
        };
        // Nine text notes bring the pick to twelve files.
        files.AddRange(Enumerable.Range(1, 9).Select(i => InputFileContent.CreateFromText($"note {i}", $"n{i}.txt", contentType: "text/plain")));
        cut.FindComponent<InputFile>().UploadFiles([.. files]);

        // Invalid files are still listed, so all twelve appear as items.
        cut.WaitForAssertion(() => Assert.Equal(12, cut.FindAll(".rennedex-upload-file-item").Count));
        cut.WaitForAssertion(() => Assert.StartsWith("data:image/png;base64,", cut.Find(".rennedex-upload-preview img").GetAttribute("src")));
        cut.WaitForAssertion(() => Assert.Equal(new[] { "fake.png", "tool.exe" }, reported!.Where(f => !f.IsValid).Select(f => f.Name)));
        Assert.Contains("application/pdf", reported!.Single(f => f.Name == "fake.png").ValidationError);
        Assert.Equal("image/png", reported!.Single(f => f.Name == "red.png").VerifiedContentType);

        // Item 3 is the first note, n1.txt, coming after the three files above.
        var notes = cut.FindAll(".rennedex-upload-file-item")[3];
        notes.QuerySelector(".rennedex-upload-rename-btn")!.Click();
        cut.Find(".rennedex-upload-rename-input").Change("renamed");
        cut.Find(".rennedex-upload-rename-input").KeyUp("Enter");
        cut.FindAll(".rennedex-upload-file-item")[0].QuerySelector("input[type=checkbox]")!.Change(true);
        cut.FindAll(".rennedex-upload-file-item")[2].QuerySelector(".rennedex-upload-remove-btn")!.Click();
        // Renaming keeps the extension, so "renamed" becomes "renamed.txt"; removing item 2,
        // tool.exe, moves that note from index 3 to 2 and leaves 11 files.
        Assert.Equal("renamed.txt", reported![2].Name);
        Assert.True(reported[0].IsAccepted);
        Assert.Equal(11, reported.Count);
    }

    [Fact]
    public async Task Upload_TellsTheHostOnceThePickedFilesAreChecked()
    {
        // The invalid names are copied when the callback runs, so the assertion sees what the host
        // was told at that moment, not the list's later state.
        string[]? invalidWhenReported = null;
        var cut = Render<RennedexUpload>(p => p
            .Add(u => u.AllowedMimeTypes, new[] { "image/png" })
            .Add(u => u.OnFilesUploaded, f => invalidWhenReported = [.. f.Where(x => !x.IsValid).Select(x => x.Name)]));

        // The browser's file streams answer later, as these do.
        await cut.InvokeAsync(() => cut.FindComponent<InputFile>().Instance.OnChange.InvokeAsync(
            new InputFileChangeEventArgs([new LateFile(Png, "red.png"), new LateFile(Pdf, "fake.png")])));
        // fake.png must already be marked invalid when the host is told, although its content
        // arrives only through the late stream.
        cut.WaitForAssertion(() => Assert.Equal(new[] { "fake.png" }, invalidWhenReported));
    }

    private sealed class LateFile(byte[] bytes, string name) : IBrowserFile
    {
        public string Name => name;
        public DateTimeOffset LastModified => default;
        public long Size => bytes.Length;
        /// <summary>
        /// Both files claim image/png, so only their bytes tell fake.png apart.
        /// </summary>
        public string ContentType => "image/png";
        public Stream OpenReadStream(long maxAllowedSize = 512000, CancellationToken cancellationToken = default) => new LateStream(bytes);
    }

    private sealed class LateStream(byte[] bytes) : MemoryStream(bytes)
    {
        /// <summary>
        /// Each ReadAsync call on a Memory buffer yields before reading, so reading the content
        /// finishes asynchronously.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await Task.Yield();
            return await base.ReadAsync(buffer, cancellationToken);
        }
    }

    [Theory]
    [InlineData("image/png", "image/png")]
    [InlineData("application/vnd.openxmlformats-officedocument.wordprocessingml.document", "application/vnd.openxmlformats-officedocument.wordprocessingml.document")]
    [InlineData("text/plain", null)]
    public async Task MimeTypeValidator_TellsTheTypeFromTheFirstBytes(string declared, string? expected)
    {
        // A Word document is a zip container, so zip bytes declared as that type keep the declared
        // type, while plain text gives null.
        byte[] bytes = declared switch
        {
            "image/png" => Png,
            "text/plain" => "just text"u8.ToArray(),
            _ => Zip()
        };
        Assert.Equal(expected, await MimeTypeValidator.VerifyMimeType(new MemoryStream(bytes), declared));
        // A zip that claims to be an image is a zip.
        Assert.Equal("application/zip", await MimeTypeValidator.VerifyMimeType(new MemoryStream(Zip()), "image/png"));

        static byte[] Zip()
        {
            var ms = new MemoryStream();
            // Disposing the archive writes its bytes into ms before ToArray; leaveOpen true keeps
            // ms from being closed by it.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true)) zip.CreateEntry("a.txt");
            return ms.ToArray();
        }
    }

    [Fact]
    public void Email_RefusesToSendWithoutRecipients_AndHandsTheHostTheSentOrReplyModel()
    {
        RennedexEmailModel? sent = null, replied = null;
        var original = new RennedexEmailModel { From = "bob@x.test", To = ["me@x.test"], Subject = "Lunch?", Body = "Noon?" };
        var empty = Render<RennedexEmail>(p => p.Add(e => e.OnSend, m => sent = m));
        var sendButton = empty.FindAll("button").First(b => b.TextContent.Contains("Send"));
        // With no recipients the Send button is disabled, and a click on it still sends nothing.
        Assert.True(sendButton.HasAttribute("disabled"));
        sendButton.Click();
        Assert.Null(sent);

        var cut = Render<RennedexEmail>(p => p
            .Add(e => e.From, "me@x.test")
            .Add(e => e.To, ["ann@x.test"])
            .Add(e => e.Cc, ["cem@x.test"])
            .Add(e => e.Subject, "Report")
            .Add(e => e.Body, "Attached.")
            .Add(e => e.OriginalEmail, original)
            .Add(e => e.OnSend, m => sent = m)
            .Add(e => e.OnReply, m => replied = m));
        cut.FindAll("button").First(b => b.TextContent.Contains("Send")).Click();
        // The sent model carries the given fields unchanged, with IsReply false.
        Assert.Equal(("me@x.test", "ann@x.test", "cem@x.test", "Report", "Attached.", false),
            (sent!.From, sent.To.Single(), sent.Cc.Single(), sent.Subject, sent.Body, sent.IsReply));

        cut.FindAll("button").First(b => b.TextContent.Contains("Reply")).Click();
        // A reply goes to the original sender, prefixes the subject with "Re: ", sets IsReply and
        // carries the original model; the original body is kept in the reply's body.
        Assert.Equal(("bob@x.test", "Re: Lunch?", true, original), (replied!.To.Single(), replied.Subject, replied.IsReply, replied.OriginalEmail));
        Assert.Contains("Noon?", replied.Body);
    }

    /// <summary>
    /// Records each element the font tools are given and answers with fixed sizes: 40 when scaling
    /// up, 12 when scaling down, and a 1280 by 800 window.
    /// </summary>
    private sealed class RecordingJavascriptService : IJavascriptService
    {
        public List<ElementReference> Elements { get; } = [];
        public Task<int> TextAutoScaleUp(ElementReference element, string? key, int maxFontSize, bool fill) { Elements.Add(element); return Task.FromResult(40); }
        public Task<int> TextAutoScaleDown(ElementReference element, string? key, int minFontSize, bool fill) { Elements.Add(element); return Task.FromResult(12); }
        public Task<BrowserDimensions> GetBrowserDimensions() => Task.FromResult(new BrowserDimensions(1280, 800));
    }

    [Fact]
    public async Task TextArea_CountsAgainstItsLimit_GrowsAndScalesItsInnerTextarea_AndTabsReportTheirChange()
    {
        var fonts = new RecordingJavascriptService();
        Services.AddSingleton<IJavascriptService>(fonts);
        string? text = null;
        var area = Render<RennedexTextArea>(p => p
            .Add(t => t.MaxLength, 5)
            .Add(t => t.AutoScale, TextAreaAutoScale.Vertical)
            .Add(t => t.ShowFontScaleButtons, true)
            .Add(t => t.ValueChanged, v => text = v));

        // The control reports the typed text through ValueChanged, and re-rendering with it plays
        // the host's two-way binding; six characters against a limit of five give "6 / 5" and the
        // over-limit class.
        await area.InvokeAsync(() => area.Instance.HandleCoreInput(Json("""{"value":"abcdef"}""")));
        area.Render(p => p.Add(t => t.Value, text!));
        Assert.Equal("6 / 5", area.Find(".rennedex-textarea-counter").TextContent);
        Assert.Contains("over-limit", area.Find(".rennedex-textarea-counter").ClassName);
        // The last eval that reads scrollHeight is the auto-grow script; it must look for an inner
        // textarea before falling back to the element itself.
        var grow = JSInterop.Invocations["eval"].Select(i => i.Arguments[0] as string).Last(s => s!.Contains("scrollHeight"));
        Assert.Contains("textarea') || document.querySelector(", grow);

        area.FindAll(".rennedex-textarea-font-btn").First().Click();
        // The font tools get the captured custom element, not an empty reference.
        Assert.False(string.IsNullOrEmpty(fonts.Elements.Single().Id));
        // The first font button scales up, and the 40 the fake returns is shown as the current
        // size.
        Assert.Equal("40px", area.Find(".rennedex-textarea-font-info").TextContent);

        var changes = new List<RennedexTabChangedEventArgs>();
        var tabs = Render<RennedexTab>(p => p
            .Add(t => t.OnTabChanged, e => changes.Add(e))
            .AddChildContent<RennedexTabItem>(i => i.Add(x => x.Text, "Overview"))
            .AddChildContent<RennedexTabItem>(i => i.Add(x => x.Text, "Details"))
            .AddChildContent<RennedexTabItem>(i => i.Add(x => x.Text, "Locked").Add(x => x.Enabled, false)));
        Assert.Equal(new[] { "Overview", "Details", "Locked" }, tabs.FindAll("rennedex-tab > div").Select(d => d.GetAttribute("data-tab-text")));
        // Index 1 is reported with its text; index 2 is the disabled "Locked" tab, so that change
        // is not reported and one event remains.
        await tabs.InvokeAsync(() => tabs.Instance.HandleCoreChange(Json("""{"value":1}""")));
        await tabs.InvokeAsync(() => tabs.Instance.HandleCoreChange(Json("""{"value":2}""")));
        Assert.Equal((1, "Details"), (changes.Single().TabIndex, changes.Single().Text));
    }

    [Fact]
    public void TextArea_DivEnabledLater_ShowsItsValue()
    {
        Services.AddSingleton<IJavascriptService>(new RecordingJavascriptService());
        var area = Render<RennedexTextArea>(p => p
            .Add(t => t.RenderMode, TextAreaRenderMode.Div)
            .Add(t => t.Enabled, false)
            .Add(t => t.Value, "Hello"));
        area.Render(p => p.Add(t => t.Enabled, true));
        // The value is written into the div that is now shown.
        var id = area.Find("div[role=textbox]").GetAttribute("blazor:elementReference");
        // bUnit renders the element reference as a blazor:elementReference attribute; the script
        // finds the div by the matching _bl_ attribute and sets its text.
        Assert.Contains(JSInterop.Invocations["eval"], i => (i.Arguments[0] as string)!.Contains($"[_bl_{id}]'); if(el) el.textContent = 'Hello'"));
    }

    [Fact]
    public void Tab_RemovingATabBeforeTheSelectedOne_KeepsThatTabSelected()
    {
        var bridge = JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
        // Each tab keeps a fixed sequence number (0, 2, 4, 6) whether or not A is present, so the
        // render diff keeps the B, C and D components and drops only A.
        RenderFragment Items(bool withFirst) => b =>
        {
            foreach (var (seq, text) in new[] { (0, "A"), (2, "B"), (4, "C"), (6, "D") }.Skip(withFirst ? 0 : 1))
            {
                b.OpenComponent<RennedexTabItem>(seq);
                b.AddAttribute(seq + 1, nameof(RennedexTabItem.Text), text);
                b.CloseComponent();
            }
        };
        var tabs = Render<RennedexTab>(p => p.Add(t => t.ActiveIndex, 2).Add(t => t.ChildContent, Items(true)));
        // ActiveIndex 2 selects C, and the last setProps call on the bridge carries that index as
        // JSON.
        tabs.WaitForAssertion(() => Assert.Equal("""{"value":2}""", bridge.Invocations["setProps"].Last().Arguments[1]));

        tabs.Render(p => p.Add(t => t.ChildContent, Items(false)));
        // "C" moved from index 2 to 1, and stays the selected tab.
        tabs.WaitForAssertion(() => Assert.Equal("""{"value":1}""", bridge.Invocations["setProps"].Last().Arguments[1]));
    }
}
