// Stands in for Aspose.Email's MailMessage and its header collection: a plain model that hands on to MimeKit
// (MimeMessage) for parsing and writing MIME, and to MsgReader (through MapiMessage) for Outlook .msg input.
using System.Collections.Specialized;
using Aspose.Email.Mapi;
using MimeKit;

namespace Aspose.Email;

/// <summary>Extra headers; Add appends, the indexer gives the values comma-joined.</summary>
public class HeaderCollection : NameValueCollection
{
    public HeaderCollection() : base(StringComparer.OrdinalIgnoreCase)
    {
    }
    /// <summary>The last "X-Unsent" value is 1 (the program adds one after loading, so the last one counts).</summary>
    internal bool IsUnsent => GetValues("X-Unsent")?.LastOrDefault()?.Trim() == "1";
}

public class MailMessage : IDisposable
{
    public MailMessage()
    {
    }

    public string Subject { get; set; } = "";
    public MailAddress From { get; set; }
    public MailAddressCollection To { get; } = new();
    public MailAddressCollection CC { get; } = new();
    public MailAddressCollection Bcc { get; } = new();
    public MailAddressCollection ReplyToList { get; } = new();
    public DateTime Date { get; set; }
    /// <summary>"" when the message has no plain (HTML) body, never null, as Aspose answers: the program's callers
    /// (NSFUtility.FinalizeHtmlBody) use the value without a null check.</summary>
    public string Body { get => body ?? ""; set => body = value; }
    public string HtmlBody { get => htmlBody ?? ""; set => htmlBody = value; }
    private string body, htmlBody;
    public string MessageId { get; set; }
    public HeaderCollection Headers { get; } = new();
    public AttachmentCollection Attachments { get; } = new();
    public LinkedResourceCollection LinkedResources { get; } = new();
    public AlternateViewCollection AlternateViews { get; } = new();

    /// <summary>Reads MIME text, or an Outlook .msg (OLE signature D0 CF 11 E0). A stream left at its end is rewound.</summary>
    public static MailMessage Load(Stream stream)
    {
        byte[] bytes = AttachmentBase.ReadAll(stream);
        if (MapiMessage.IsOle(bytes))
            return MapiMessage.Load(new MemoryStream(bytes)).ToMailMessage(new MailConversionOptions());
        return FromMimeMessage(MimeMessage.Load(new MemoryStream(bytes)));
    }
    public static MailMessage Load(string path)
    {
        using var fs = File.OpenRead(path);
        return Load(fs);
    }

    /// <summary>Writes the message as MIME (EML).</summary>
    public void Save(Stream stream) => ToMimeMessage().WriteTo(stream);
    public void Save(string path)
    {
        using var fs = File.Create(path);
        Save(fs);
    }

    public void Dispose()
    {
        foreach (var a in Attachments)
            a.Dispose();
        foreach (var r in LinkedResources)
            r.Dispose();
    }

    // Headers that the model holds in its own properties or that MimeKit writes itself.
    private static readonly HashSet<string> Structural = new(StringComparer.OrdinalIgnoreCase)
    { "From", "To", "Cc", "Bcc", "Subject", "Date", "Reply-To", "Message-ID", "MIME-Version", "Content-Type", "Content-Transfer-Encoding", "Content-Disposition", "Content-ID" };

    internal static bool IsStructural(string field) => Structural.Contains(field);

    /// <summary>The message as a MimeKit message: text and HTML alternatives, linked resources in multipart/related, attachments.</summary>
    internal MimeMessage ToMimeMessage()
    {
        var m = new MimeMessage();
        foreach (string name in Headers.AllKeys)
            if (name != null && !Structural.Contains(name))
                foreach (var v in (Headers.GetValues(name) ?? Array.Empty<string>()).TakeLast(name.Equals("X-Unsent", StringComparison.OrdinalIgnoreCase) ? 1 : int.MaxValue))
                    m.Headers.Add(name, v ?? "");
        if (From != null && !string.IsNullOrEmpty(From.Address))
            m.From.Add(From.ToMimeKit());
        foreach (var a in To)
            m.To.Add(a.ToMimeKit());
        foreach (var a in CC)
            m.Cc.Add(a.ToMimeKit());
        foreach (var a in Bcc)
            m.Bcc.Add(a.ToMimeKit());
        foreach (var a in ReplyToList)
            m.ReplyTo.Add(a.ToMimeKit());
        m.Subject = Subject ?? "";
        if (Date != default)
            m.Date = new DateTimeOffset(Date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(Date, DateTimeKind.Local) : Date);
        if (!string.IsNullOrEmpty(MessageId))
            m.MessageId = MessageId.Trim('<', '>');

        var bb = new BodyBuilder { TextBody = body is "" ? null : body, HtmlBody = htmlBody is "" ? null : htmlBody };
        var resources = new List<LinkedResource>(LinkedResources);
        foreach (var view in AlternateViews)
        {
            if (view.ContentType.MediaType == "text/html")
                bb.HtmlBody ??= view.Text;
            else if (view.ContentType.MediaType == "text/plain")
                bb.TextBody ??= view.Text;
            resources.AddRange(view.LinkedResources);
        }
        int n = 0;
        foreach (var r in resources)
        {
            var part = (MimePart)bb.LinkedResources.Add(r.ContentType.Name ?? $"image{++n}{(MimeTypes.TryGetExtension(r.ContentType.MediaType, out var ext) ? ext : "")}", r.Data, r.ContentType.ToMimeKit());
            part.ContentId = string.IsNullOrEmpty(r.ContentId) ? MimeKit.Utils.MimeUtils.GenerateMessageId() : r.ContentId.Trim('<', '>');
        }
        foreach (var a in Attachments)
        {
            if (bb.Attachments.Add(string.IsNullOrEmpty(a.Name) ? "attachment" : a.Name, a.Data, a.ContentType.ToMimeKit()) is MimePart part)
                part.ContentTransferEncoding = Enum.TryParse(a.TransferEncoding.ToString(), out ContentEncoding encoding) ? encoding : ContentEncoding.Default;
        }
        m.Body = bb.ToMessageBody();
        return m;
    }

    /// <summary>Builds the model from a MimeKit message: bodies, addresses, headers; parts referenced by cid from the HTML
    /// become LinkedResources, every other non-body part an Attachment.</summary>
    internal static MailMessage FromMimeMessage(MimeMessage m)
    {
        var mail = new MailMessage
        {
            Subject = m.Subject ?? "",
            Date = m.Headers.Contains(HeaderId.Date) ? m.Date.LocalDateTime : default,
            MessageId = m.MessageId,
            HtmlBody = m.HtmlBody,
            Body = m.TextBody,
        };
        var from = m.From.Mailboxes.FirstOrDefault() ?? m.Sender;
        if (from != null)
            mail.From = MailAddress.FromMimeKit(from);
        foreach (var a in m.To.Mailboxes)
            mail.To.Add(MailAddress.FromMimeKit(a));
        foreach (var a in m.Cc.Mailboxes)
            mail.CC.Add(MailAddress.FromMimeKit(a));
        foreach (var a in m.Bcc.Mailboxes)
            mail.Bcc.Add(MailAddress.FromMimeKit(a));
        foreach (var a in m.ReplyTo.Mailboxes)
            mail.ReplyToList.Add(MailAddress.FromMimeKit(a));
        foreach (var h in m.Headers)
            if (!Structural.Contains(h.Field))
                mail.Headers.Add(h.Field, h.Value);

        string html = mail.HtmlBody ?? "";
        bool bodyTextSeen = false, bodyHtmlSeen = false;
        foreach (var entity in m.BodyParts)
        {
            if (entity is TextPart tp && !tp.IsAttachment && (tp.IsPlain && !bodyTextSeen || tp.IsHtml && !bodyHtmlSeen))
            {
                if (tp.IsPlain)
                    bodyTextSeen = true;
                else
                    bodyHtmlSeen = true;
                continue;
            }
            byte[] data;
            string name;
            if (entity is MimePart part)
            {
                using var ms = new MemoryStream();
                part.Content?.DecodeTo(ms);
                data = ms.ToArray();
                name = part.FileName;
            }
            else if (entity is MessagePart mp)
            {
                using var ms = new MemoryStream();
                mp.Message?.WriteTo(ms);
                data = ms.ToArray();
                name = entity.ContentDisposition?.FileName ?? entity.ContentType.Name ?? (mp.Message?.Subject ?? "message") + ".eml";
            }
            else
                continue;
            var ct = Mime.ContentType.FromMimeKit(entity.ContentType);
            string cid = entity.ContentId;
            if (!string.IsNullOrEmpty(cid) && html.Contains("cid:" + cid, StringComparison.OrdinalIgnoreCase))
                mail.LinkedResources.Add(new LinkedResource { Data = data, ContentType = ct, ContentId = cid });
            else
                mail.Attachments.Add(new Attachment { Data = data, Name = name ?? "attachment", ContentType = ct, ContentId = cid });
        }
        return mail;
    }
}
