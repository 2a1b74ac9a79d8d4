// Stands in for Aspose.Email's Aspose.Email.Mapi.MapiMessage: a plain MAPI-style mail model. It hands on to
// MsgReader to read .msg, to MimeKit (through MailMessage) for EML/EMLX/HTML/MHTML and to MsgKit to write .msg/.oft
// (the writers are in MapiMessage.Save.cs).
using System.Text.RegularExpressions;
using Aspose.Email.Mime;
using OutlookStorage = MsgReader.Outlook.Storage;

namespace Aspose.Email.Mapi;

public partial class MapiMessage : IMapiMessageItem, IDisposable
{
    public MapiMessage()
    {
    }
    // MsgReader decodes RTF/ANSI .msg content with Windows code pages.
    static MapiMessage() => System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

    public string Subject { get; set; } = "";
    public string SenderName { get; set; } = "";
    public string SenderEmailAddress { get; set; } = "";
    public string Body { get; set; }
    public string BodyHtml { get; set; }
    public string MessageClass { get; set; } = "IPM.Note";
    public string InternetMessageId { get; set; }
    public DateTime DeliveryTime { get; set; }
    public DateTime ClientSubmitTime { get; set; }
    public MapiMessageFlags Flags { get; internal set; }
    public MapiRecipientCollection Recipients { get; } = new();
    public MapiAttachmentCollection Attachments { get; } = new();
    /// <summary>Internet headers the message carries besides addresses, subject and date (e.g. X-Unsent).</summary>
    internal HeaderCollection Headers { get; } = new();

    public string DisplayTo => Display(MapiRecipientType.MAPI_TO);
    public string DisplayCc => Display(MapiRecipientType.MAPI_CC);
    public string DisplayBcc => Display(MapiRecipientType.MAPI_BCC);
    private string Display(MapiRecipientType type) => string.Join("; ", Recipients.Where(r => r.RecipientType == type).Select(r => r.Shown));

    /// <summary>Adds flags to those already set.</summary>
    public void SetMessageFlags(MapiMessageFlags flags) => Flags |= flags;

    // The contact/appointment/task/sticky note read from a .msg (Load), or null for mail.
    private IMapiMessageItem item;
    /// <summary>The item a loaded .msg holds (MapiContact, MapiCalendar, MapiTask, MapiNote), else this message.</summary>
    public IMapiMessageItem ToMapiMessageItem() => item ?? this;

    public void Dispose()
    {
    }

    public static MapiMessage FromMailMessage(MailMessage mail)
    {
        var m = new MapiMessage
        {
            Subject = mail.Subject ?? "",
            SenderEmailAddress = mail.From?.Address ?? "",
            SenderName = string.IsNullOrEmpty(mail.From?.DisplayName) ? mail.From?.Address ?? "" : mail.From.DisplayName,
            BodyHtml = mail.HtmlBody is { Length: > 0 } html ? html : mail.AlternateViews.FirstOrDefault(v => v.ContentType.MediaType == "text/html")?.Text,
            Body = mail.Body is { Length: > 0 } text ? text : mail.AlternateViews.FirstOrDefault(v => v.ContentType.MediaType == "text/plain")?.Text,
            DeliveryTime = mail.Date,
            ClientSubmitTime = mail.Date,
            InternetMessageId = mail.MessageId,
        };
        if (string.IsNullOrEmpty(m.Body) && !string.IsNullOrEmpty(m.BodyHtml))
            m.Body = HtmlToText(m.BodyHtml);
        foreach (var a in mail.To)
            m.Recipients.Add(a.Address, a.DisplayName, MapiRecipientType.MAPI_TO);
        foreach (var a in mail.CC)
            m.Recipients.Add(a.Address, a.DisplayName, MapiRecipientType.MAPI_CC);
        foreach (var a in mail.Bcc)
            m.Recipients.Add(a.Address, a.DisplayName, MapiRecipientType.MAPI_BCC);
        m.Headers.Add(mail.Headers);
        foreach (var a in mail.Attachments)
            m.Attachments.Add(new MapiAttachment(a.Name ?? "attachment", a.Data) { ContentId = a.ContentId, MimeTag = a.ContentType?.MediaType });
        int n = 0;
        foreach (var r in mail.LinkedResources.Concat(mail.AlternateViews.SelectMany(v => v.LinkedResources)))
        {
            string name = r.ContentType?.Name ?? $"image{++n}{(MimeKit.MimeTypes.TryGetExtension(r.ContentType?.MediaType ?? "", out var ext) ? ext : "")}";
            m.Attachments.Add(new MapiAttachment(name, r.Data) { ContentId = r.ContentId, MimeTag = r.ContentType?.MediaType, IsInline = true });
        }
        m.Flags = mail.Headers.IsUnsent ? MapiMessageFlags.MSGFLAG_UNSENT : MapiMessageFlags.MSGFLAG_READ;
        if (m.Attachments.Any(a => !a.IsInline))
            m.Flags |= MapiMessageFlags.MSGFLAG_HASATTACH;
        return m;
    }

    /// <summary>Plain text from HTML: drops head/script/style and tags, turns block ends into line breaks, decodes entities.</summary>
    internal static string HtmlToText(string html)
    {
        string t = Regex.Replace(html, @"<(head|script|style)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"\s*\r?\n\s*", " ");
        t = Regex.Replace(t, @"<(br|/p|/div|/tr|/h\d|/li)\b[^>]*>", "\r\n", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, "<[^>]*>", "");
        return System.Net.WebUtility.HtmlDecode(t).Trim();
    }

    /// <param name="options">ConvertAsTnef is accepted and ignored: the mail is always plain MIME, never a TNEF part.</param>
    public MailMessage ToMailMessage(MailConversionOptions options)
    {
        var mail = new MailMessage
        {
            Subject = Subject ?? "",
            From = new MailAddress(SenderEmailAddress ?? "", SenderName),
            Date = DeliveryTime != default ? DeliveryTime : ClientSubmitTime,
            Body = Body,
            HtmlBody = BodyHtml,
            MessageId = InternetMessageId,
        };
        mail.Headers.Add(Headers);
        if (Flags.HasFlag(MapiMessageFlags.MSGFLAG_UNSENT) && mail.Headers["X-Unsent"] == null)
            mail.Headers.Add("X-Unsent", "1");
        foreach (var r in Recipients)
        {
            var list = r.RecipientType switch { MapiRecipientType.MAPI_CC => mail.CC, MapiRecipientType.MAPI_BCC => mail.Bcc, _ => mail.To };
            list.Add(new MailAddress(r.EmailAddress, r.DisplayName));
        }
        foreach (var a in Attachments)
        {
            var ct = new ContentType(a.MimeTag ?? MimeKit.MimeTypes.GetMimeType(a.LongFileName ?? ""));
            if (a.IsInline && !string.IsNullOrEmpty(a.ContentId))
                mail.LinkedResources.Add(new LinkedResource { Data = a.Content, ContentId = a.ContentId, ContentType = ct });
            else
            {
                ct.Name = a.LongFileName ?? a.DisplayName;
                mail.Attachments.Add(new Attachment { Data = a.Content, Name = ct.Name, ContentId = a.ContentId, ContentType = ct });
            }
        }
        return mail;
    }

    /// <summary>True when the bytes start with the OLE compound file signature D0 CF 11 E0 (an Outlook .msg).</summary>
    internal static bool IsOle(byte[] b) => b.Length >= 4 && b[0] == 0xD0 && b[1] == 0xCF && b[2] == 0x11 && b[3] == 0xE0;

    public static MapiMessage Load(string path)
    {
        using var fs = File.OpenRead(path);
        return Load(fs);
    }

    /// <summary>Reads an Outlook .msg (MsgReader). A stream left at its end is rewound; MIME input is accepted too.</summary>
    public static MapiMessage Load(Stream stream)
    {
        byte[] bytes = AttachmentBase.ReadAll(stream);
        if (!IsOle(bytes))
            return FromMailMessage(MailMessage.Load(new MemoryStream(bytes)));
        using var msg = new OutlookStorage.Message(new MemoryStream(bytes), FileAccess.Read, false);
        var m = FromMsg(msg);
        m.item = MapiItemReader.Read(msg);
        return m;
    }

    private static MapiMessage FromMsg(OutlookStorage.Message msg)
    {
        var m = new MapiMessage
        {
            Subject = msg.Subject ?? "",
            SenderName = msg.Sender?.DisplayName ?? "",
            SenderEmailAddress = msg.Sender?.Email ?? "",
            Body = msg.BodyText,
            BodyHtml = msg.BodyHtml,
            ClientSubmitTime = msg.SentOn?.LocalDateTime ?? default,
            DeliveryTime = (msg.ReceivedOn ?? msg.SentOn)?.LocalDateTime ?? default,
            MessageClass = msg.GetMapiProperty("001A") as string ?? "IPM.Note",
            InternetMessageId = msg.GetMapiProperty("1035") as string,
        };
        if (string.IsNullOrEmpty(m.SenderName))
            m.SenderName = m.SenderEmailAddress;
        foreach (var r in msg.Recipients)
        {
            var type = r.Type switch { MsgReader.Outlook.RecipientType.Cc => MapiRecipientType.MAPI_CC, MsgReader.Outlook.RecipientType.Bcc => MapiRecipientType.MAPI_BCC, _ => MapiRecipientType.MAPI_TO };
            m.Recipients.Add(r.Email ?? "", r.DisplayName ?? "", type);
        }
        foreach (var o in msg.Attachments)
        {
            if (o is OutlookStorage.Attachment a)
                m.Attachments.Add(new MapiAttachment(a.FileName ?? "attachment", a.Data) { ContentId = a.ContentId, MimeTag = a.MimeType, IsInline = a.IsInline && !string.IsNullOrEmpty(a.ContentId) });
            else if (o is OutlookStorage.Message inner)
            {
                using var ms = new MemoryStream();
                inner.Save(ms);
                m.Attachments.Add(new MapiAttachment((inner.Subject ?? "message") + ".msg", ms.ToArray()) { MimeTag = "application/vnd.ms-outlook" });
            }
        }
        if (!string.IsNullOrEmpty(msg.TransportMessageHeaders))
        {
            try
            {
                var headers = MimeKit.HeaderList.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(msg.TransportMessageHeaders.TrimEnd() + "\r\n\r\n")));
                foreach (var h in headers)
                    if (!MailMessage.IsStructural(h.Field))
                        m.Headers.Add(h.Field, h.Value);
            }
            catch (FormatException)
            {
            }
        }
        m.Flags = msg.GetMapiProperty("0E07") is int f ? (MapiMessageFlags)f
            : (m.Headers.IsUnsent ? MapiMessageFlags.MSGFLAG_UNSENT : MapiMessageFlags.MSGFLAG_READ)
              | (m.Attachments.Any(a => !a.IsInline) ? MapiMessageFlags.MSGFLAG_HASATTACH : 0);
        return m;
    }
}
