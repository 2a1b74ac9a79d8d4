using System.Text;
using Aspose.Email;
using Aspose.Email.Mapi;
using Domino;
using MimeKit;
using VelleRen.Helpers;
using OutlookMessage = MsgReader.Outlook.Storage.Message;

namespace VelleRen.Tests;

/// <summary>Issue 4: Notes mails converted by NSFUtility.ToMapiMessage, and every save format read back.</summary>
public class MessageFormatTests
{
    /// <summary>The sample mail of that subject in that view, converted as the program converts it.</summary>
    private static MapiMessage Convert(string view, string subject)
    {
        var session = new NotesSession();
        session.Initialize("");
        var v = session.GetDatabase("", TestApp.Sample("mail.nsf"), false).GetView(view);
        for (var doc = v.GetFirstDocument(); doc != null; doc = v.GetNextDocument(doc))
            if (doc.GetFirstItem("Subject")?.Text == subject)
                return new NSFUtility(session).ToMapiMessage(doc);
        throw new InvalidOperationException($"No '{subject}' in {view}");
    }

    private static DateTime Utc(int y, int mo, int d, int h, int mi) => new(y, mo, d, h, mi, 0, DateTimeKind.Utc);

    private static byte[] Save(MapiMessage message, SaveOptions options)
    {
        using var ms = new MemoryStream();
        message.Save(ms, options);
        return ms.ToArray();
    }

    [Fact]
    public void Multipart_MIME_mails_convert_with_addresses_date_bodies_file_and_inline_image()
    {
        var site = Convert("($Inbox)", "Site visit notes");

        Assert.Equal("Site visit notes", site.Subject);
        Assert.Equal(("Jonas Klein", "jonas.klein@velle.example"), (site.SenderName, site.SenderEmailAddress));
        Assert.Equal([("max.roth@velle.example", MapiRecipientType.MAPI_TO), ("anna.berg@velle.example", MapiRecipientType.MAPI_CC)],
            site.Recipients.Select(r => (r.EmailAddress, r.RecipientType)));
        Assert.Equal(Utc(2026, 12, 8, 16, 20), site.DeliveryTime.ToUniversalTime());
        Assert.Equal("Hi Max, my notes from the site visit are attached.", site.Body.Trim());
        Assert.Contains("<i>site visit</i>", site.BodyHtml);
        var file = Assert.Single(site.Attachments); // the MIME part and the $FILE item are one file
        Assert.Equal(("site-notes.txt", false), (file.LongFileName, file.IsInline));
        Assert.StartsWith("Site visit 7 December", Encoding.UTF8.GetString(file.Content));
        Assert.True(site.Flags.HasFlag(MapiMessageFlags.MSGFLAG_HASATTACH));

        var logo = Convert("($Inbox)", "Logo draft");
        var image = Assert.Single(logo.Attachments);
        Assert.True(image.IsInline);
        Assert.Equal("logo@velle.example", image.ContentId);
        Assert.Contains("cid:logo@velle.example", logo.BodyHtml);
        Assert.False(logo.Flags.HasFlag(MapiMessageFlags.MSGFLAG_HASATTACH));
    }

    [Fact]
    public void Rich_text_mails_convert_with_Internet_addresses_runs_table_file_link_picture_and_draft_flag()
    {
        var figures = Convert("($Inbox)", "Q3 figures");

        Assert.Equal("jonas.klein@velle.example", figures.SenderEmailAddress); // CN=Jonas Klein/O=Velle → INetFrom
        Assert.Equal(["max.roth@velle.example", "anna.berg@velle.example"], figures.Recipients.Select(r => r.EmailAddress));
        Assert.Equal(Utc(2026, 9, 3, 15, 30), figures.DeliveryTime.ToUniversalTime());
        Assert.Contains("<table", figures.BodyHtml);
        Assert.Contains("<b>Revenue</b>", figures.BodyHtml);
        Assert.Contains("131,500", figures.Body);
        Assert.Equal("figures.csv", Assert.Single(figures.Attachments).LongFileName);
        Assert.True(figures.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ | MapiMessageFlags.MSGFLAG_HASATTACH));

        var portal = Convert("($Inbox)", "Portal is live");
        Assert.Contains("href=\"https://portal.velle.example/\"", portal.BodyHtml);
        var picture = Assert.Single(portal.Attachments);
        Assert.True(picture.IsInline);
        Assert.Contains("cid:" + picture.ContentId, portal.BodyHtml);

        Assert.True(Convert("($Drafts)", "Holiday rota").Flags.HasFlag(MapiMessageFlags.MSGFLAG_UNSENT));
    }

    [Fact]
    public void Eml_and_Emlx_hold_the_same_MIME_message()
    {
        var site = Convert("($Inbox)", "Site visit notes");

        var eml = MimeMessage.Load(new MemoryStream(Save(site, SaveOptions.DefaultEml)));
        Assert.Equal("Site visit notes", eml.Subject);
        Assert.Equal("jonas.klein@velle.example", eml.From.Mailboxes.Single().Address);
        Assert.Equal("anna.berg@velle.example", eml.Cc.Mailboxes.Single().Address);
        Assert.Equal(Utc(2026, 12, 8, 16, 20), eml.Date.UtcDateTime);
        Assert.Equal(site.Body.Trim(), eml.TextBody.Trim());
        Assert.Contains("<i>site visit</i>", eml.HtmlBody);
        Assert.Equal("site-notes.txt", eml.Attachments.OfType<MimePart>().Single().FileName);

        byte[] emlx = Save(site, SaveOptions.DefaultEmlx);
        int newline = Array.IndexOf(emlx, (byte)'\n');
        int count = int.Parse(Encoding.ASCII.GetString(emlx, 0, newline));
        var inner = MimeMessage.Load(new MemoryStream(emlx, newline + 1, count));
        Assert.Equal(eml.Subject, inner.Subject);
        Assert.Equal(eml.TextBody, inner.TextBody.Replace("\n", "\r\n"));
        Assert.StartsWith("<?xml", Encoding.UTF8.GetString(emlx, newline + 1 + count, emlx.Length - newline - 1 - count));
    }

    [Fact]
    public void Msg_reads_back_with_MsgReader_and_with_MapiMessage_Load()
    {
        var site = Convert("($Inbox)", "Site visit notes");
        var stream = new MemoryStream();
        site.Save(stream, SaveOptions.DefaultMsgUnicode);

        using (var msg = new OutlookMessage(new MemoryStream(stream.ToArray())))
        {
            Assert.Equal("Site visit notes", msg.Subject);
            Assert.Equal(("Jonas Klein", "jonas.klein@velle.example"), (msg.Sender.DisplayName, msg.Sender.Email));
            Assert.Equal(site.Body.Trim(), msg.BodyText.Trim());
            Assert.Equal(["max.roth@velle.example", "anna.berg@velle.example"], msg.Recipients.Select(r => r.Email));
            Assert.Equal("site-notes.txt", Assert.IsType<OutlookMessage.Attachment>(Assert.Single(msg.Attachments)).FileName);
        }

        stream.Position = stream.Length; // Load rewinds a stream left at its end
        var back = MapiMessage.Load(stream);
        Assert.Same(back, back.ToMapiMessageItem());
        Assert.Equal((site.Subject, site.SenderEmailAddress, site.DisplayCc), (back.Subject, back.SenderEmailAddress, back.DisplayCc));
        Assert.Equal(Utc(2026, 12, 8, 16, 20), back.DeliveryTime.ToUniversalTime());
        Assert.Equal(site.Flags & (MapiMessageFlags.MSGFLAG_READ | MapiMessageFlags.MSGFLAG_HASATTACH),
            back.Flags & (MapiMessageFlags.MSGFLAG_READ | MapiMessageFlags.MSGFLAG_HASATTACH));
    }

    [Fact]
    public void Html_and_Mhtml_carry_the_header_block_the_body_and_the_inline_image()
    {
        var logo = Convert("($Inbox)", "Logo draft");
        // The reading pane's "Save as" options (MailView.axaml.cs).
        var html = Encoding.UTF8.GetString(Save(logo, new HtmlSaveOptions
        {
            ResourceRenderingMode = ResourceRenderingMode.DataURI,
            HtmlFormatOptions = HtmlFormatOptions.WriteHeader | HtmlFormatOptions.WriteCompleteEmailAddress | HtmlFormatOptions.WriteCompleteToEmailAddress,
        }));
        var mhtml = MimeMessage.Load(new MemoryStream(Save(logo, new MhtSaveOptions
        {
            MhtFormatOptions = MhtFormatOptions.WriteHeader | MhtFormatOptions.WriteCompleteEmailAddress | MhtFormatOptions.DisplayAsOutlook,
            PreserveOriginalDate = true,
            SaveAttachments = true,
        })));

        Assert.Matches("From:.*Anna Berg &lt;anna.berg@velle.example&gt;", html);
        Assert.Matches("Subject:.*Logo draft", html);
        Assert.True(html.IndexOf("Subject:") < html.IndexOf("Here is the logo draft:"));
        Assert.Contains("src=\"data:image/png;base64,iVBORw0KGgo", html);
        Assert.DoesNotContain("cid:", html);

        var related = Assert.IsType<MultipartRelated>(mhtml.Body);
        var page = Assert.IsType<TextPart>(related[0]);
        Assert.True(page.IsHtml);
        Assert.Matches("Subject:.*Logo draft", page.Text);
        Assert.Contains("cid:logo@velle.example", page.Text);
        Assert.Equal("logo@velle.example", related.OfType<MimePart>().Single(p => p.ContentType.MediaType == "image").ContentId);
        Assert.Equal(Utc(2026, 12, 13, 8, 5), mhtml.Date.UtcDateTime);
    }
}
