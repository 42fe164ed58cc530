/*
 * A Blazor e-mail composer that copies its incoming parameters into private fields on the first
 * parameter set only, so later re-renders from the parent do not overwrite what the user has
 * typed. Send, reply and cancel all work on these private fields: send and reply package them into
 * a model for the parent's callbacks, and confirmed cancel resets them. The lists are copied in
 * both directions, so neither the parent's lists nor the model it receives changes with later
 * edits. Selected files are read fully into memory as attachments. Labels are localized through
 * cascading culture state, and the component subscribes to culture changes on init and
 * unsubscribes on Dispose.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Rennedex.PowerTools.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace Rennedex.PowerTools.Components.Controls;

public partial class RennedexEmail : ComponentBase, IDisposable
{
    [CascadingParameter] public Common.RennedexRootComponentBase? RennedexAppState { get; set; }
    [CascadingParameter] public Common.RennedexCultureState? CultureState { get; set; }

    /// <summary>
    /// Tries the culture state first, then the app state, then the fallback; a null result at any
    /// step falls through to the next.
    /// </summary>
    private string L(string key, string fallback) => CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

    [Parameter] public bool Enabled { get; set; } = true;
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string CssClass { get; set; } = "";
    [Parameter] public bool Popup { get; set; }
    [Parameter] public string Width { get; set; } = "";

    /// <summary>When true, popup backdrop click does not trigger cancel.</summary>
    [Parameter] public bool ForceOpen { get; set; }

    // Form data
    [Parameter] public string From { get; set; } = "";
    [Parameter] public List<string> To { get; set; } = new();
    [Parameter] public List<string> Cc { get; set; } = new();
    [Parameter] public List<string> Bcc { get; set; } = new();
    [Parameter] public bool EnableCc { get; set; }
    [Parameter] public bool EnableBcc { get; set; }
    [Parameter] public bool EnableFileUpload { get; set; }

    // Suggestion sources for the multi-select fields
    [Parameter] public List<string> ToSuggestions { get; set; } = new();
    [Parameter] public List<string> CcSuggestions { get; set; } = new();
    [Parameter] public List<string> BccSuggestions { get; set; } = new();

    [Parameter] public string Subject { get; set; } = "";
    [Parameter] public string Body { get; set; } = "";
    [Parameter] public bool EnableFromEdit { get; set; }
    [Parameter] public int Rows { get; set; } = 8;
    [Parameter] public string? BodyPlaceholder { get; set; }

    /// <summary>
    /// A non-null BodyPlaceholder wins, even an empty one; only null falls back to the localized
    /// default.
    /// </summary>
    string? EffectiveBodyPlaceholder => BodyPlaceholder ?? L("Email_BodyPlaceholder", "Write your message...");

    // Send date
    [Parameter] public bool ShowSendDateTime { get; set; }

    // Reply
    [Parameter] public RennedexEmailModel? OriginalEmail { get; set; }

    // Callbacks
    [Parameter] public EventCallback<RennedexEmailModel> OnSend { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }
    [Parameter] public EventCallback<RennedexEmailModel> OnReply { get; set; }

    // Internal state
    private DateTime? _sendDateTime;
    private string _from = "";
    private List<string> _to = new();
    private List<string> _cc = new();
    private List<string> _bcc = new();
    private string _subject = "";
    private string _body = "";
    private bool _showCc;
    private bool _showBcc;
    private bool _initialized;
    private List<RennedexEmailAttachment> _attachments = new();
    private bool _showCancelConfirm;

    /// <summary>
    /// For example, Width "600px" gives "width: 600px;", and an empty Width adds no style.
    /// </summary>
    string WidthStyle => string.IsNullOrEmpty(Width) ? "" : $"width: {Width};";

    protected override void OnInitialized()
    {
        if (RennedexAppState != null) RennedexAppState.CultureChanged += OnCultureChanged;
    }

    private void OnCultureChanged()
    {
        // The culture event can fire outside the renderer's context, so the re-render is
        // marshalled through InvokeAsync; the returned task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        if (RennedexAppState != null) RennedexAppState.CultureChanged -= OnCultureChanged;
    }

    protected override void OnParametersSet()
    {
        // The flag makes the copy happen once, so parameter values passed by the parent after the
        // first render are ignored.
        if (!_initialized)
        {
            _from = From;
            _to = new List<string>(To);
            _cc = new List<string>(Cc);
            _bcc = new List<string>(Bcc);
            _subject = Subject;
            _body = Body;
            // The Cc and Bcc sections start expanded only when the parent supplied addresses for
            // them.
            _showCc = _cc.Count > 0;
            _showBcc = _bcc.Count > 0;
            _initialized = true;
        }
    }

    // ---- Body ----

    private void HandleBodyInput(ChangeEventArgs e)
    {
        _body = e.Value?.ToString() ?? "";
    }

    // ---- Build model ----

    private RennedexEmailModel BuildModel(bool isReply = false)
    {
        return new RennedexEmailModel
        {
            From = _from,
            To = new List<string>(_to),
            Cc = new List<string>(_cc),
            Bcc = new List<string>(_bcc),
            Subject = _subject,
            Body = _body,
            SendDateTime = _sendDateTime,
            IsReply = isReply,
            OriginalEmail = isReply ? OriginalEmail : null,
            Attachments = new List<RennedexEmailAttachment>(_attachments)
        };
    }

    // ---- Actions ----

    private async Task HandleSend()
    {
        // An e-mail needs at least one recipient.
        if (Disabled || _to.Count == 0) return;
        // BuildModel with the default isReply false, so the model's OriginalEmail is null.
        var model = BuildModel();
        await OnSend.InvokeAsync(model);
    }

    private void HandleCancel()
    {
        // Cancel only opens the confirmation; the form is cleared in ConfirmCancel, before
        // OnCancel runs.
        _showCancelConfirm = true;
    }

    private async Task ConfirmCancel()
    {
        _showCancelConfirm = false;
        ClearForm();
        await OnCancel.InvokeAsync();
    }

    private void DismissCancel()
    {
        _showCancelConfirm = false;
    }

    private void ClearForm()
    {
        // From is reset to the parameter value rather than emptied, while every other field is
        // blanked.
        _from = From;
        _to = new List<string>();
        _cc = new List<string>();
        _bcc = new List<string>();
        _subject = "";
        _body = "";
        _sendDateTime = null;
        _showCc = false;
        _showBcc = false;
        _attachments.Clear();
    }

    private async Task HandleReply()
    {
        if (Disabled || OriginalEmail == null) return;

        // Pre-fill the reply form
        _from = OriginalEmail.To.Count > 0 ? OriginalEmail.To[0] : "";
        // Sender and recipient swap: the reply goes to the original sender, and the From set above
        // is the original's first recipient, or empty if it had none.
        _to = new List<string> { OriginalEmail.From };
        _cc = new List<string>();
        _bcc = new List<string>();

        // Subject with Re: prefix if not already present
        _subject = OriginalEmail.Subject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase)
            ? OriginalEmail.Subject
            : $"Re: {OriginalEmail.Subject}";

        // Body with quoted original
        _body = $"\n\n--- Original Message ---\nFrom: {OriginalEmail.From}\nSubject: {OriginalEmail.Subject}\n\n{OriginalEmail.Body}";
        _showCc = false;
        _showBcc = false;
        _attachments.Clear();

        // The parent receives a model with IsReply true and the original attached; the re-render
        // then shows the prefilled fields.
        await OnReply.InvokeAsync(BuildModel(isReply: true));
        StateHasChanged();
    }

    private void HandleBackdropClick()
    {
        // A backdrop click goes through the same confirmation as the cancel action.
        if (!ForceOpen) HandleCancel();
    }

    // ---- Attachments ----

    private async Task HandleFilesSelected(InputFileChangeEventArgs e)
    {
        // OpenReadStream throws for a file over this limit. Every selected file is taken.
        const long maxFileSize = 10 * 1024 * 1024; // 10 MB

        // Files are appended to the existing attachments, and each one is buffered whole in memory
        // as a byte array.
        foreach (var file in e.GetMultipleFiles(e.FileCount))
        {
            using var stream = file.OpenReadStream(maxFileSize);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);

            _attachments.Add(new RennedexEmailAttachment
            {
                FileName = file.Name,
                Size = file.Size,
                ContentType = file.ContentType,
                Data = ms.ToArray()
            });
        }

        StateHasChanged();
    }

    private void RemoveAttachment(RennedexEmailAttachment att)
    {
        _attachments.Remove(att);
    }

    private static bool IsImageType(string contentType) =>
        contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    private static string GetImageDataUrl(RennedexEmailAttachment att)
    {
        // The whole file is base64-encoded into a data URL, which is about a third larger than the
        // raw bytes.
        var base64 = Convert.ToBase64String(att.Data);
        return $"data:{att.ContentType};base64,{base64}";
    }

    private static string GetFileIcon(string fileName)
    {
        // Lowercasing lets ".PDF" match; a name without an extension yields an empty string and
        // gets the default icon.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext switch
        {
            ".pdf" => "📑",
            ".doc" or ".docx" => "📝",
            ".xls" or ".xlsx" => "📊",
            ".ppt" or ".pptx" => "📊",
            ".zip" or ".rar" or ".7z" => "📦",
            ".txt" or ".csv" => "📄",
            ".mp3" or ".wav" or ".ogg" => "🎵",
            ".mp4" or ".mov" or ".avi" => "🎬",
            _ => "📎"
        };
    }

    private static string FormatFileSize(long bytes)
    {
        // Divides by 1024 until the value is below 1024 or the last unit is reached, then prints
        // up to two decimals: 1536 bytes gives "1.5 KB", 1023 gives "1023 B", and 5 TB shows as
        // "5120 GB".
        string[] sizes = { "B", "KB", "MB", "GB" };
        double len = bytes;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }
}
