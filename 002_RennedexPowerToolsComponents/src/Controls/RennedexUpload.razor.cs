/*
 * Provides a Blazor file upload control. A picked file arrives through HandleFilesSelected, either
 * from the drop zone input or from a button that clicks the input by its id. Each file is wrapped
 * in a RennedexUploadFile and checked against the size, extension and declared MIME rules. Every
 * file is kept in UploadedFiles, but only files that pass are read into memory by ProcessFile,
 * which checks the file header and builds an image preview. Labels come from L, which falls back
 * through the culture states. editingFileId and newFileName hold the state of a rename in
 * progress.
 */
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Controls;

public partial class RennedexUpload : ComponentBase, IDisposable
{
    [CascadingParameter] public RennedexRootComponentBase? RennedexAppState { get; set; }
    [CascadingParameter] public RennedexCultureState? CultureState { get; set; }

    /// <summary>
    /// Each lookup tries CultureState first, then the app state, then the literal fallback. A null
    /// from T moves on to the next source.
    /// </summary>
    private string L(string key, string fallback) =>
        CultureState?.T(key) ?? RennedexAppState?.T(key) ?? fallback;

    protected override void OnInitialized()
    {
        // Only the app state's CultureChanged is subscribed. Dispose removes the same handler, so
        // the root stops calling back into a disposed component.
        if (RennedexAppState != null)
            RennedexAppState.CultureChanged += OnCultureChanged;
    }

    /// <summary>
    /// The event may be raised outside the renderer's context, so the re-render is marshalled
    /// through InvokeAsync.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        if (RennedexAppState != null)
            RennedexAppState.CultureChanged -= OnCultureChanged;
    }

    #region Parameters

    [Parameter]
    public bool Enabled { get; set; } = true;

    [Parameter]
    public bool ButtonMode { get; set; } = false;

    [Parameter]
    public string? ButtonText { get; set; }

    [Parameter]
    public string? ButtonIcon { get; set; }

    [Parameter]
    public RennedexButtonIconPosition ButtonIconPosition { get; set; }

    [Parameter]
    public RennedexComponentSize ButtonSize { get; set; } = RennedexComponentSize.Medium;

    [Parameter]
    public RennedexButtonVariant ButtonVariant { get; set; }

    [Parameter]
    public string? ButtonBaseColor { get; set; }

    [Parameter]
    public string? ButtonFontColor { get; set; }

    [Parameter]
    public bool ShowDropZone { get; set; } = true;

    [Parameter]
    public bool ShowUploadedFiles { get; set; } = true;

    [Parameter]
    public bool AllowMultiple { get; set; } = true;

    [Parameter]
    public string[] AllowedExtensions { get; set; } = Array.Empty<string>();

    [Parameter]
    public string[] AllowedMimeTypes { get; set; } = Array.Empty<string>();

    [Parameter]
    public bool AllowAllFiles { get; set; } = false;

    /// <summary>
    /// This is 10,485,760 bytes. ValidateFile uses it, and ProcessFile also passes it as the read
    /// limit to OpenReadStream.
    /// </summary>
    [Parameter]
    public long MaxFileSize { get; set; } = 10 * 1024 * 1024; // 10 MB

    [Parameter]
    public EventCallback<List<RennedexUploadFile>> OnFilesUploaded { get; set; }

    [Parameter]
    public RenderFragment<RennedexUploadFile>? ItemTemplate { get; set; }

    [Parameter]
    public string CssClass { get; set; } = string.Empty;

    [Parameter]
    public string Style { get; set; } = string.Empty;

    #endregion

    #region Private Fields

    private List<RennedexUploadFile> UploadedFiles { get; set; } = new();
    /// <summary>
    /// The id is unique per instance, so TriggerFileInput clicks this component's input even when
    /// several uploaders share a page.
    /// </summary>
    private string InputId { get; set; } = $"rennedex-upload-{Guid.NewGuid()}";
    /// <summary>
    /// Holds the file whose name is being edited. Null means no rename is open.
    /// </summary>
    private Guid? editingFileId = null;
    private string newFileName = string.Empty;

    private string EffectiveButtonText => ButtonText ?? L("Upload", "Upload");

    /// <summary>
    /// For example, { ".png", ".jpg" } becomes ".png,.jpg". MIME types are not included here.
    /// </summary>
    private string AcceptAttribute
    {
        get
        {
            if (AllowAllFiles)
                return "*";
            
            if (!AllowedExtensions.Any())
                return "*";

            return string.Join(",", AllowedExtensions);
        }
    }

    /// <summary>
    /// Returns empty when there is no extension list and AllowAllFiles is false, so no hint is
    /// shown.
    /// </summary>
    private string AllowedExtensionsText
    {
        get
        {
            if (AllowAllFiles)
                return L("Upload_AllFilesAllowed", "All files allowed");
            
            if (!AllowedExtensions.Any())
                return string.Empty;

            return string.Format(
                L("Upload_AllowedExtensions", "Allowed: {0}"),
                string.Join(", ", AllowedExtensions));
        }
    }

    #endregion

    #region JS Runtime

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    #endregion

    private async Task TriggerFileInput()
    {
        // Lets a custom button open the browser file picker by clicking the input found through
        // InputId.
        await JSRuntime.InvokeVoidAsync("eval", $"document.getElementById('{InputId}')?.click()");
    }

    private async Task HandleFilesSelected(InputFileChangeEventArgs e)
    {
        // Passing FileCount as the maximum keeps GetMultipleFiles from throwing when more files
        // are picked than its default limit. In single mode only e.File is taken.
        var files = AllowMultiple ? e.GetMultipleFiles(e.FileCount) : new[] { e.File };
        var checks = new List<Task>();

        foreach (var file in files)
        {
            var uploadFile = new RennedexUploadFile
            {
                BrowserFile = file,
                OriginalName = file.Name,
                Name = file.Name,
                Extension = Path.GetExtension(file.Name),
                ContentType = file.ContentType,
                Size = file.Size,
                Progress = 0
            };

            // Validate file
            if (AllowAllFiles || ValidateFile(uploadFile))
            {
                // Both branches add the file, so rejected files still appear in the list with
                // their ValidationError. Only accepted files are processed.
                UploadedFiles.Add(uploadFile);
                // The files are processed side by side; their progress reaches the UI through
                // StateHasChanged calls inside ProcessFile.
                checks.Add(ProcessFile(uploadFile));
            }
            else
            {
                UploadedFiles.Add(uploadFile);
            }
        }

        // OnFilesUploaded fires once verification and previews have finished. This passes the
        // component's own list, not a copy, so later additions, removals and renames show up in
        // whatever the caller holds.
        await Task.WhenAll(checks);
        await OnFilesUploaded.InvokeAsync(UploadedFiles);
        StateHasChanged();
    }

    /// <summary>
    /// Checks size, then extension, then declared MIME type. The first failure sets IsValid to
    /// false and a message, then returns. With AllowAllFiles this method is skipped, though
    /// OpenReadStream still enforces MaxFileSize.
    /// </summary>
    private bool ValidateFile(RennedexUploadFile file)
    {
        // Validate size
        if (file.Size > MaxFileSize)
        {
            file.IsValid = false;
            file.ValidationError = string.Format(
                L("Upload_FileSizeExceeded", "File size exceeds maximum of {0}"),
                FormatFileSize(MaxFileSize));
            return false;
        }

        // Validate extension
        if (AllowedExtensions.Any() && !AllowedExtensions.Contains(file.Extension, StringComparer.OrdinalIgnoreCase))
        {
            file.IsValid = false;
            file.ValidationError = string.Format(
                L("Upload_FileTypeNotAllowed", "File type '{0}' is not allowed"), file.Extension);
            return false;
        }

        // Validate declared MIME type
        if (AllowedMimeTypes.Any() && !AllowedMimeTypes.Contains(file.ContentType, StringComparer.OrdinalIgnoreCase))
        {
            file.IsValid = false;
            file.ValidationError = string.Format(
                L("Upload_MimeTypeNotAllowed", "MIME type '{0}' is not allowed"), file.ContentType);
            return false;
        }

        return true;
    }

    private async Task ProcessFile(RennedexUploadFile uploadFile)
    {
        try
        {
            // Open stream and verify file header magic bytes to get the real MIME type. The
            // browser stream cannot seek, so the file is read once into memory for the header
            // check and the preview.
            using var browserStream = uploadFile.BrowserFile!.OpenReadStream(MaxFileSize);
            using var stream = new MemoryStream();
            await browserStream.CopyToAsync(stream);
            stream.Position = 0;

            uploadFile.VerifiedContentType = await MimeTypeValidator.VerifyMimeType(
                stream, uploadFile.ContentType);

            // Re-validate against MIME type whitelist using the verified (not browser-declared) type
            if (!AllowAllFiles &&
                AllowedMimeTypes.Any() &&
                uploadFile.VerifiedContentType != null &&
                !AllowedMimeTypes.Contains(uploadFile.VerifiedContentType, StringComparer.OrdinalIgnoreCase))
            {
                uploadFile.IsValid = false;
                uploadFile.ValidationError = string.Format(
                    L("Upload_FileHeaderMimeNotAllowed",
                      "File header indicates type '{0}' which is not allowed"),
                    uploadFile.VerifiedContentType);
                // Progress is set to 100 even on rejection, so the file no longer shows as in
                // progress.
                uploadFile.Progress = 100;
                StateHasChanged();
                return;
            }

            // Use the verified type for preview decisions
            var mimeType = uploadFile.VerifiedContentType ?? uploadFile.ContentType;
            uploadFile.IsImage = MimeTypeValidator.IsImage(mimeType);

            // Generate preview for images
            if (uploadFile.IsImage && uploadFile.Size < 5 * 1024 * 1024) // < 5MB
            {
                stream.Seek(0, SeekOrigin.Begin);
                using var ms = new MemoryStream();
                var buffer = new byte[64 * 1024];
                long totalRead = 0;
                int bytesRead;

                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await ms.WriteAsync(buffer, 0, bytesRead);
                    totalRead += bytesRead;
                    // Multiplying before dividing keeps integer precision. For example, a
                    // 200,000-byte file after one 65,536-byte chunk gives 6,553,600 / 200,000 =
                    // 32. An empty stream never enters the loop, so there is no division by zero.
                    uploadFile.Progress = (int)((totalRead * 100) / uploadFile.Size);
                    StateHasChanged();
                }

                var base64 = Convert.ToBase64String(ms.ToArray());
                // The data URL uses the header-verified type when there is one.
                uploadFile.ImagePreviewUrl = $"data:{mimeType};base64,{base64}";
            }

            uploadFile.Progress = 100;
            StateHasChanged();
        }
        catch (Exception ex)
        {
            // Any failure marks the file invalid with the exception message and does not rethrow,
            // so Task.WhenAll in HandleFilesSelected still completes.
            uploadFile.IsValid = false;
            uploadFile.ValidationError = string.Format(
                L("Upload_ProcessingError", "Error processing file: {0}"), ex.Message);
            uploadFile.Progress = 100;
            StateHasChanged();
        }
    }

    private void StartRename(RennedexUploadFile file)
    {
        editingFileId = file.Id;
        // The extension is left out of the edit box. For example, "report.final.pdf" becomes
        // "report.final".
        newFileName = Path.GetFileNameWithoutExtension(file.Name);
        StateHasChanged();
    }

    private void SaveFileName(RennedexUploadFile file)
    {
        // A blank entry keeps the old name, and the id check limits the change to the file in
        // edit. The stored Extension is added back, so saving "summary" gives "summary.pdf".
        if (editingFileId == file.Id && !string.IsNullOrWhiteSpace(newFileName))
        {
            file.Name = newFileName + file.Extension;
        }

        editingFileId = null;
        StateHasChanged();
    }

    private void HandleRenameKeyUp(KeyboardEventArgs e, RennedexUploadFile file)
    {
        // Enter saves and Escape discards the edit. Other keys are ignored.
        if (e.Key == "Enter")
        {
            SaveFileName(file);
        }
        else if (e.Key == "Escape")
        {
            editingFileId = null;
            StateHasChanged();
        }
    }

    private void RemoveFile(RennedexUploadFile file)
    {
        UploadedFiles.Remove(file);
        // The callback receives the same list after removal, just as it does after a selection.
        OnFilesUploaded.InvokeAsync(UploadedFiles);
        StateHasChanged();
    }

    /// <summary>
    /// The value is divided by 1024 until it is below 1024 or reaches GB, then shown with up to two
    /// decimals. For example, 10,485,760 becomes "10 MB" and 1,536 becomes "1.5 KB".
    /// </summary>
    private string FormatFileSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB" };
        double len = bytes;
        int order = 0;

        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len = len / 1024;
        }

        return $"{len:0.##} {sizes[order]}";
    }
}
