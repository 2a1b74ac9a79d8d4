using System.Text;
using Aspose.Email.Mapi;
using Domino;
using VelleRen.Helpers;

namespace VelleRen.Tests;

/// <summary>Notes mails converted by NSFUtility.ToMapiMessage.</summary>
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
        Assert.Matches("<img [^>]*width=\"16px\" height=\"16px\"", portal.BodyHtml);

        Assert.True(Convert("($Drafts)", "Holiday rota").Flags.HasFlag(MapiMessageFlags.MSGFLAG_UNSENT));
    }
}
