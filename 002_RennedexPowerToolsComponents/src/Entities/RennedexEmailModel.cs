namespace Rennedex.PowerTools.Entities;

/// <summary>An e-mail as RennedexEmail hands it to the host on Send or Reply; nothing is sent by the library.</summary>
public class RennedexEmailModel
{
    public string From { get; set; } = "";
    public List<string> To { get; set; } = [];
    public List<string> Cc { get; set; } = [];
    public List<string> Bcc { get; set; } = [];
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>When to send it; null means at once.</summary>
    public DateTime? SendDateTime { get; set; }
    public bool IsReply { get; set; }
    public RennedexEmailModel? OriginalEmail { get; set; }
    public List<RennedexEmailAttachment> Attachments { get; set; } = [];
}

public class RennedexEmailAttachment
{
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public string ContentType { get; set; } = "";
    public byte[] Data { get; set; } = [];
}
