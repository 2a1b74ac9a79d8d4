using Avalonia.Headless.XUnit;
using Domino;
using VelleRen.Helpers;
using VelleRen.Models;
using VelleRen.Services;
using VelleRen.ViewModels;

namespace VelleRen.Tests;

/// <summary>Opening the sample mailbox, and a Notes MIME mail converted by NSFUtility.</summary>
public class NotesTests
{
    private static NotesSession Session()
    {
        var session = new NotesSession();
        session.Initialize("");
        return session;
    }

    private static NotesView View(NotesSession session, string name) =>
        session.GetDatabase("", TestApp.Sample("mail.nsf"), false).GetView(name)!;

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
