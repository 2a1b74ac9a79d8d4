using System.Text;
using Aspose.Email;
using Aspose.Email.Calendar;
using Aspose.Email.Clients.Exchange.WebService;
using Aspose.Email.Mapi;
using Aspose.Email.Storage;
using Aspose.Email.Storage.Mbox;
using Aspose.Email.Storage.Pst;
using Domino;
using MimeKit;
using VelleRen.Helpers;

namespace VelleRen.Tests;

/// <summary>Issue 5: contacts, calendar entries, tasks and notes converted by NSFUtility and saved; MBOX, PST and
/// the Exchange stand-in.</summary>
public class ItemFormatTests
{
    private readonly NotesSession session = new();
    private readonly NSFUtility utility;

    public ItemFormatTests()
    {
        session.Initialize("");
        utility = new NSFUtility(session);
    }

    private NotesDocument Doc(string view, string title, string file = "mail.nsf")
    {
        var v = session.GetDatabase("", TestApp.Sample(file), false).GetView(view);
        for (var doc = v.GetFirstDocument(); doc != null; doc = v.GetNextDocument(doc))
            if ((doc.GetFirstItem("Subject") ?? doc.GetFirstItem("FullName"))?.Text == title)
                return doc;
        throw new InvalidOperationException($"No '{title}' in {view}");
    }

    private static T RoundTrip<T>(Action<Stream> save) where T : class
    {
        var stream = new MemoryStream();
        save(stream);
        return Assert.IsType<T>(MapiMessage.Load(stream).ToMapiMessageItem());
    }

    private static DateTime Utc(int y, int mo, int d, int h = 0, int mi = 0) => new(y, mo, d, h, mi, 0, DateTimeKind.Utc);

    private static List<FolderInfo> Tree(FolderInfo folder) =>
        folder.EnumerateFolders().SelectMany(f => Tree(f).Prepend(f)).ToList();

    [Fact]
    public void Contact_saves_as_vCard_and_round_trips_through_msg()
    {
        var contact = utility.ToMapiContactItem(Doc("($Contacts)", "Lena Fischer"));
        string vcf = Path.Combine(TestApp.TempDir(), "lena.vcf");
        contact.Save(vcf, ContactSaveFormat.Vcf);

        var lines = File.ReadAllText(vcf).Replace("\r\n ", "").Split("\r\n");
        Assert.Equal(["BEGIN:VCARD", "VERSION:3.0"], lines.Take(2));
        Assert.Contains("FN:Lena Fischer", lines);
        Assert.Contains("N:Fischer;Lena;;;", lines);
        Assert.Contains("ORG:Partner GmbH", lines);
        Assert.Contains("TITLE:Consultant", lines);
        Assert.Contains("TEL;TYPE=WORK,VOICE:+49 30 555 0177", lines);
        Assert.Contains("TEL;TYPE=CELL,VOICE:+49 171 555 0177", lines);
        Assert.Contains("TEL;TYPE=HOME,VOICE:+49 30 555 0178", lines);
        Assert.Contains("EMAIL;TYPE=INTERNET,PREF:lena.fischer@example.org", lines);
        Assert.Contains("BDAY:1990-04-12", lines);

        var back = RoundTrip<MapiContact>(s => contact.Save(s, ContactSaveFormat.Msg));
        Assert.Equal(("Lena Fischer", "Lena", "Fischer"), (back.NameInfo.DisplayName, back.NameInfo.GivenName, back.NameInfo.Surname));
        Assert.Equal(("Partner GmbH", "Consultant"), (back.ProfessionalInfo.CompanyName, back.ProfessionalInfo.Title));
        Assert.Equal("+49 171 555 0177", back.Telephones.MobileTelephoneNumber);
        Assert.Equal("lena.fischer@example.org", back.ElectronicAddresses.Email1.EmailAddress);
        Assert.Equal(new DateTime(1990, 4, 12), back.Events.Birthday.Date);
    }

    [Fact]
    public void Calendar_entries_save_as_iCalendar_and_round_trip_through_msg()
    {
        var meeting = utility.ToMapiCalendarItem(Doc("($Calendar)", "Design review"));
        var allDay = utility.ToMapiCalendarItem(Doc("($Calendar)", "Company offsite"));
        string dir = TestApp.TempDir();
        meeting.Save(Path.Combine(dir, "meeting.ics"), AppointmentSaveFormat.Ics);
        allDay.Save(Path.Combine(dir, "allday.ics"), AppointmentSaveFormat.Ics);

        var ev = Ical.Net.Calendar.Load(File.ReadAllText(Path.Combine(dir, "meeting.ics"))).Events.Single();
        Assert.Equal(("Design review", "Room 2.14", "1C67665285FB6A7D761414E12578E574"), (ev.Summary, ev.Location, ev.Uid));
        Assert.Equal(Utc(2026, 12, 15, 9), ev.DtStart.AsUtc);
        Assert.Equal(Utc(2026, 12, 15, 10, 30), ev.DtEnd.AsUtc);
        Assert.Equal(["Design", "Project"], ev.Categories);
        Assert.Equal(["mailto:max.roth@velle.example:REQ-PARTICIPANT", "mailto:jonas.klein@velle.example:REQ-PARTICIPANT", "mailto:lena.fischer@example.org:OPT-PARTICIPANT"],
            ev.Attendees.Select(a => a.Value + ":" + a.Role));
        var day = Ical.Net.Calendar.Load(File.ReadAllText(Path.Combine(dir, "allday.ics"))).Events.Single();
        Assert.False(day.DtStart.HasTime);
        Assert.Equal((new DateTime(2026, 12, 15), new DateTime(2026, 12, 16)), (day.DtStart.Value, day.DtEnd.Value));

        var back = RoundTrip<MapiCalendar>(s => meeting.Save(s, AppointmentSaveFormat.Msg));
        Assert.Equal(("Design review", "Room 2.14", meeting.Uid), (back.Subject, back.Location, back.Uid));
        Assert.Equal((Utc(2026, 12, 15, 9), Utc(2026, 12, 15, 10, 30)), (back.StartDate.ToUniversalTime(), back.EndDate.ToUniversalTime()));
        Assert.Equal(["Design", "Project"], back.Categories);
        Assert.Equal(3, back.Attendees.Count);
        Assert.True(RoundTrip<MapiCalendar>(s => allDay.Save(s, AppointmentSaveFormat.Msg)).IsAllDay);
    }

    [Fact]
    public void Task_and_note_round_trip_through_msg()
    {
        var task = utility.ToMapiTaskItem(Doc("($To do's)", "Submit expense report"));
        var done = utility.ToMapiTaskItem(Doc("($To do's)", "Book train tickets"));
        var note = utility.ToMapiNoteItem(Doc("By Date", "Ideas for the offsite", "notebook.nsf"));

        var t = RoundTrip<MapiTask>(s => task.Save(s, TaskSaveFormat.Msg));
        Assert.Equal(("Submit expense report", MapiTaskStatus.InProgress, "Receipts for the site visit."), (t.Subject, t.Status, t.Body));
        Assert.Equal(["Work"], t.Categories);
        Assert.Equal((task.StartDate.ToUniversalTime(), task.DueDate.ToUniversalTime()), (t.StartDate.ToUniversalTime(), t.DueDate.ToUniversalTime()));
        Assert.Equal(new DateTime(2026, 12, 18), task.DueDate.ToLocalTime());
        Assert.Equal(Utc(2026, 12, 4, 18, 20), RoundTrip<MapiTask>(s => done.Save(s, TaskSaveFormat.Msg)).DateCompleted.ToUniversalTime());

        var n = RoundTrip<MapiNote>(s => note.Save(s, NoteSaveFormat.Msg));
        Assert.Equal(("Ideas for the offsite", "Boat tour\r\nWorkshop on the portal"), (n.Subject, n.Body));
        Assert.Equal(Utc(2026, 12, 1, 17), n.CreationDate.ToUniversalTime());
        Assert.Contains("Work", n.Categories);
    }

    [Fact]
    public void Mbox_of_two_messages_parses_back_as_two_with_From_lines_quoted()
    {
        var lunch = utility.ToMapiMessage(Doc("($Inbox)", "Lunch tomorrow?")).ToMailMessage(new MailConversionOptions { ConvertAsTnef = false });
        lunch.Body = "See you.\r\nFrom the corner cafe, Lena\r\n>From an old mail\r\n";
        var site = utility.ToMapiMessage(Doc("($Inbox)", "Site visit notes")).ToMailMessage(new MailConversionOptions { ConvertAsTnef = false });
        string path = Path.Combine(TestApp.TempDir(), "inbox.mbox");

        using (var writer = new MboxrdStorageWriter(path, false))
        {
            writer.WriteMessage(lunch);
            writer.WriteMessage(site);
        }

        var lines = File.ReadAllLines(path);
        Assert.Equal(2, lines.Count(l => l.StartsWith("From ")));
        Assert.StartsWith("From lena.fischer@example.org Sat Dec 12 11:42:00 2026", lines[0]);
        Assert.Contains(">From the corner cafe, Lena", lines);
        Assert.Contains(">>From an old mail", lines);
        var parser = new MimeParser(File.OpenRead(path), MimeFormat.Mbox);
        var subjects = new List<string>();
        while (!parser.IsEndOfStream) subjects.Add(parser.ParseMessage().Subject);
        Assert.Equal(["Lunch tomorrow?", "Site visit notes"], subjects);
    }

    [Fact]
    public void Pst_with_nested_folders_splits_into_parts_under_the_limit_that_together_hold_every_item()
    {
        string dir = TestApp.TempDir(), path = Path.Combine(dir, "mail.pst");
        var parts = new List<StorageProcessedEventArgs>();
        var expected = new List<string>();
        long limit;
        using (var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
        using (var pst = PersonalStorage.Create(stream, FileFormatVersion.Unicode))
        {
            pst.Store.ChangeDisplayName("mail");
            var inbox = pst.CreatePredefinedFolder("Inbox", StandardIpmFolder.Inbox);
            var year = pst.RootFolder.AddSubFolder("Folders").AddSubFolder("Projects", ContainerClass.IPFNote).AddSubFolder("2024");
            var contacts = pst.RootFolder.AddSubFolder("Contacts", ContainerClass.IPFContact);
            var view = session.GetDatabase("", TestApp.Sample("mail.nsf"), false).GetView("($Inbox)");
            for (var doc = view.GetFirstDocument(); doc != null; doc = view.GetNextDocument(doc))
                pst.AddMessage(inbox, utility.ToMapiMessage(doc));
            year.AddMessage(utility.ToMapiMessage(Doc(@"Projects\2024", "Venue options for the 2024 summit")));
            contacts.AddMapiMessageItem(utility.ToMapiContactItem(Doc("($Contacts)", "Anna Berg")));
            pst.Save();
            limit = stream.Length / 3;
            pst.StorageProcessed += (_, e) => parts.Add(e);

            pst.SplitByPartMaxSize(Path.Combine(dir, "split"), "mail", limit);

            expected = Tree(pst.RootFolder).SelectMany(f => f.EnumerateMapiMessages().Select(m => f.DisplayName + "/" + m.Subject)).ToList();
        }

        Assert.True(parts.Count >= 3, $"{parts.Count} parts");
        Assert.Equal(Enumerable.Range(1, parts.Count).Select(i => (long)i), parts.Select(p => p.PartIndex));
        Assert.All(parts, p => Assert.InRange(new FileInfo(p.FileName).Length, 1, limit));
        var found = new List<string>();
        foreach (var part in parts)
        {
            using var pst = PersonalStorage.FromFile(part.FileName);
            var folders = Tree(pst.RootFolder);
            Assert.Contains(folders, f => f.DisplayName == "2024" && !f.HasSubFolders);
            Assert.Equal(ContainerClass.IPFContact, folders.Single(f => f.DisplayName == "Contacts").ContainerClass);
            found.AddRange(folders.SelectMany(f => f.EnumerateMapiMessages().Select(m => f.DisplayName + "/" + m.Subject)));
        }
        Assert.Equal(9, expected.Count);
        Assert.Contains("2024/Venue options for the 2024 summit", expected);
        Assert.Equal(expected.Order(), found.Order());
    }

    [Fact]
    public void Exchange_stand_in_creates_finds_and_fills_folders_in_its_directory()
    {
        string root = TestApp.TempDir();
        Environment.SetEnvironmentVariable(EWSClient.RootVariable, root);
        using var client = EWSClient.GetEWSClient("https://mail.velle.example/ews/exchange.asmx", "max.roth", "secret");
        Environment.SetEnvironmentVariable(EWSClient.RootVariable, null);
        Assert.Equal(root, client.MailboxInfo.RootUri);

        Assert.Null(client.GetFolderInfo("archivemsgfolderroot"));
        Assert.False(client.FolderExists(client.MailboxInfo.RootUri, "Notes export", out _));
        var export = client.CreateFolder(client.MailboxInfo.RootUri, "Notes export");
        Assert.True(client.FolderExists(client.MailboxInfo.RootUri, "Notes export", out var found));
        Assert.Equal(export.Uri, found.Uri);
        var inbox = client.CreateFolder(export.Uri, "Inbox");
        Assert.Equal(["Inbox"], client.ListSubFolders(export.Uri).Select(f => f.DisplayName));

        var mail = utility.ToMapiMessage(Doc("($Inbox)", "Lunch tomorrow?")).ToMailMessage(new MailConversionOptions());
        string file = client.AppendMessage(inbox.Uri, mail);

        Assert.Equal(inbox.Uri, Path.GetDirectoryName(file));
        var saved = MimeMessage.Load(file);
        Assert.Equal("Lunch tomorrow?", saved.Subject);
        Assert.Contains("café", saved.TextBody);
        Directory.CreateDirectory(Path.Combine(root, "Archive"));
        Assert.NotNull(client.GetFolderInfo("archivemsgfolderroot"));
    }
}
