using Avalonia.Headless.XUnit;
using Domino;
using VelleRen.Helpers;
using VelleRen.Models;
using VelleRen.Services;
using VelleRen.ViewModels;

namespace VelleRen.Tests;

/// <summary>Issue 3: opening the sample mailbox, and the Notes stand-in's rules the jobs rest on.</summary>
public class NotesTests
{
    private static NotesSession Session()
    {
        var session = new NotesSession();
        session.Initialize("");
        return session;
    }

    private static NotesView View(NotesSession session, string name, string file = "mail.nsf") =>
        session.GetDatabase("", TestApp.Sample(file), false).GetView(name);

    private static NotesDocument Doc(NotesView view, string subject)
    {
        for (var doc = view.GetFirstDocument(); doc != null; doc = view.GetNextDocument(doc))
            if (doc.GetFirstItem("Subject")?.Text == subject)
                return doc;
        throw new InvalidOperationException($"No '{subject}' in {view.Name}");
    }

    [AvaloniaFact]
    public async Task Opening_the_sample_mailbox_fills_the_mail_tree_selects_Inbox_and_lists_all_its_mails()
    {
        var vm = new MailViewModel(new NSFDataService(), new SettingsService(Path.Combine(TestApp.TempDir(), "lastfile.txt")));

        await vm.PopulateTree(TestApp.Sample("mail.nsf"));

        var root = Assert.Single(vm.Nodes);
        Assert.Equal("mail", root.Name);
        Assert.Equal([("Inbox", 7), ("Sent", 2), ("Drafts", 1), ("Trash", 1), ("Folders", 0)],
            root.Nodes.Select(n => (n.Name, n.Count)));
        var projects = Assert.Single(root.Nodes[^1].Nodes);
        Assert.Equal(("Projects", 1, "Projects"), (projects.Name, projects.Count, projects.EntryIdString));
        var year = Assert.Single(projects.Nodes);
        Assert.Equal(("2024", 1, @"Projects\2024"), (year.Name, year.Count, year.EntryIdString));
        Assert.Empty(year.Nodes);

        Assert.Same(root.Nodes[0], vm.SelectedNode);
        Assert.Equal("($Inbox)", vm.SelectedNode.EntryIdString);
        await vm.FilterMessages();
        Assert.Equal(7, vm.FilteredMessages.OfType<MessageInfo>().Count());
    }

    [Fact]
    public void View_walking_is_one_based_both_ways_and_gives_null_past_either_end()
    {
        var inbox = View(Session(), "($Inbox)");

        var forward = new List<NotesDocument>();
        for (var d = inbox.GetFirstDocument(); d != null; d = inbox.GetNextDocument(d)) forward.Add(d);
        var backward = new List<NotesDocument>();
        for (var d = inbox.GetNthDocument(inbox.AllEntries.Count); d != null; d = inbox.GetPrevDocument(d)) backward.Add(d);

        Assert.Equal(7, inbox.EntryCount);
        Assert.Equal(7, forward.Count);
        Assert.Equal(forward.AsEnumerable().Reverse(), backward);
        Assert.Same(forward[0], inbox.GetNthDocument(1));
        Assert.Same(forward[2], inbox.GetNthDocument(3));
        Assert.Null(inbox.GetNthDocument(0));
        Assert.Null(inbox.GetNthDocument(8));
        Assert.All(forward, d => Assert.Same(inbox, d.ParentView));
        Assert.Null(View(Session(), "Inbox")); // names are exact: the system view is "($Inbox)"
    }

    [Fact]
    public void Item_values_give_empty_for_missing_items_dates_as_DateTime_and_text_lists_as_several_strings()
    {
        var session = Session();
        var mail = Doc(View(session, "($Inbox)"), "Q3 figures");
        var meeting = Doc(View(session, "($Calendar)"), "Design review");
        var allDay = Doc(View(session, "($Calendar)"), "Company offsite");

        Assert.Equal(new object[] { "" }, (object[])mail.GetItemValue("CopyTo"));
        Assert.Null(mail.GetFirstItem("CopyTo"));
        Assert.Equal("Q3 figures", mail.GetItemValue("subject")[0]); // names ignore case

        Assert.Equal(["CN=Max Roth/O=Velle", "CN=Anna Berg/O=Velle"], (string[])mail.GetItemValue("SendTo"));
        Assert.Equal("Design; Project", meeting.GetFirstItem("Categories").Text);

        var posted = Assert.IsType<DateTime>(mail.GetItemValue("PostedDate")[0]);
        Assert.Equal(new DateTime(2026, 9, 3, 15, 30, 0, DateTimeKind.Utc), posted.ToUniversalTime());
        Assert.Equal(posted, Convert.ToDateTime(mail.GetFirstItem("PostedDate").Text)); // how the program reads dates
        Assert.Equal(new DateTime(2026, 12, 15), (DateTime)allDay.GetItemValue("StartDateTime")[0]); // date only: local midnight

        Assert.Equal(-15.0, meeting.GetItemValue("$AlarmOffset")[0]);
    }

    [Fact]
    public void File_attachments_are_extracted_with_their_names_and_bytes()
    {
        var session = Session();
        var inbox = View(session, "($Inbox)");
        var utility = new NSFUtility(session);

        var attachment = Assert.Single(utility.GetAttachments(Doc(inbox, "Q3 figures")));

        Assert.Equal("figures.csv", attachment.Name);
        using var reader = new StreamReader(attachment.ContentStream);
        Assert.Equal("quarter,revenue\r\nQ2,118000\r\nQ3,131500\r\n", reader.ReadToEnd());
        Assert.Empty(utility.GetAttachments(Doc(inbox, "Welcome to the team")));
    }

    [Fact]
    public void A_single_part_quoted_printable_MIME_mail_converts_with_its_decoded_text()
    {
        var session = Session();
        var lunch = Doc(View(session, "($Inbox)"), "Lunch tomorrow?");

        var message = new NSFUtility(session).ToMapiMessage(lunch);

        Assert.Equal("Lunch tomorrow?", message.Subject);
        Assert.Equal(("Lena Fischer", "lena.fischer@example.org"), (message.SenderName, message.SenderEmailAddress));
        Assert.Equal("max.roth@velle.example", Assert.Single(message.Recipients).EmailAddress);
        Assert.Equal(new DateTime(2026, 12, 12, 11, 42, 0, DateTimeKind.Utc), message.DeliveryTime.ToUniversalTime());
        Assert.Contains("shall we try the new café at the corner tomorrow?", message.Body);
        Assert.True(string.IsNullOrEmpty(message.BodyHtml));
        Assert.Empty(message.Attachments);
    }
}
