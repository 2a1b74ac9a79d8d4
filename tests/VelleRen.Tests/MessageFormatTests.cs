using System.Text;
using Aspose.Email.Mapi;
using Domino;
using VelleRen.Helpers;

namespace VelleRen.Tests;

/// <summary>Notes mails converted by NSFUtility.ToMapiMessage.</summary>
public class MessageFormatTests
{
    /// <summary>The sample mail of that subject in that view, converted as the program converts it.</summary>
    private static MapiMessage Convert(string view, string subject, string? file = null)
    {
        var session = new NotesSession();
        session.Initialize("");
        var v = session.GetDatabase("", file ?? TestApp.Sample("mail.nsf"), false).GetView(view);
        for (var doc = v.GetFirstDocument(); doc != null; doc = v.GetNextDocument(doc))
            if (doc.GetFirstItem("Subject")?.Text == subject)
                return new NSFUtility(session).ToMapiMessage(doc);
        throw new InvalidOperationException($"No '{subject}' in {view}");
    }

    /// <summary>A mail whose Body is that MIME text, in a database of its own, converted as the program converts it.</summary>
    private static MapiMessage ConvertMime(string mime)
    {
        var file = Path.Combine(TestApp.TempDir(), "mime.nsf");
        File.WriteAllText(file, "<database xmlns='http://www.lotus.com/dxl'><view name='($Inbox)'><document form='Memo'>" +
            "<item name='Subject'><text>MIME</text></item><item name='Body'><rawitemdata type='25'>" +
            System.Convert.ToBase64String(Encoding.UTF8.GetBytes(mime.ReplaceLineEndings("\r\n"))) + "</rawitemdata></item></document></view></database>");
        return Convert("($Inbox)", "MIME", file);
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

    [Fact]
    public void MIME_mail_with_quoted_charsets_keeps_its_parts_and_quoted_printable_Latin_1_text()
    {
        var mail = ConvertMime("""
            MIME-Version: 1.0
            Subject: MIME
            Content-Type: multipart/alternative; charset="utf-8"; boundary="alt"

            --alt
            Content-Type: text/plain; charset="iso-8859-1"
            Content-Transfer-Encoding: quoted-printable

            Caf=E9 at noon?
            --alt
            Content-Type: text/html; charset="utf-8"

            <p>Café at noon?</p>
            --alt--
            """);

        Assert.Equal("Café at noon?", mail.Body.Trim());
        Assert.Equal("<p>Café at noon?</p>", mail.BodyHtml.Trim());
    }

    [Fact]
    public void MIME_mail_whose_related_part_ends_in_a_binary_part_converts_each_part_once()
    {
        var mail = ConvertMime("""
            MIME-Version: 1.0
            Subject: MIME
            Content-Type: multipart/mixed; boundary="mix"

            --mix
            Content-Type: multipart/related; boundary="rel"

            This is a multi-part message in MIME format.
            --rel
            Content-Type: text/html; charset=utf-8

            <p>Plan attached: <img src="cid:dot@x.example"></p>
            --rel
            Content-Type: image/png
            Content-ID: <dot@x.example>
            Content-Transfer-Encoding: base64

            iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGOQ96sEAAF2AOe2j1NWAAAAAElFTkSuQmCC
            --rel
            Content-Type: text/plain; name="plan.txt"
            Content-Disposition: attachment; filename="plan.txt"
            Content-Transfer-Encoding: binary

            Plan
            --rel--
            --mix--
            """);

        Assert.Equal("<p>Plan attached: <img src=\"cid:dot@x.example\"></p>", mail.BodyHtml.Trim());
        Assert.Equal("dot@x.example", Assert.Single(mail.Attachments).ContentId);
    }
}
