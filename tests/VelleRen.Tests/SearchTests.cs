using System.Collections.ObjectModel;
using Aspose.Email.Storage.Pst;
using Avalonia.Headless.XUnit;
using VelleRen.Helpers;
using VelleRen.Helpers.Enums;
using VelleRen.Models;
using VelleRen.Services;
using VelleRen.ViewModels;

namespace VelleRen.Tests;

public class SearchTests
{
    private static readonly string[] MailFolders = { "Inbox", "Sent", "Drafts", "Trash", "Projects", "2024" };

    /// <summary>The mail tree of the sample, built as the mail view builds it.</summary>
    private static async Task<ObservableCollection<TreeNode>> OpenSample()
    {
        var mail = new MailViewModel(new NSFDataService(), new SettingsService(Path.Combine(TestApp.TempDir(), "lastfile.txt")));
        await mail.PopulateTree(TestApp.Sample("mail.nsf"));
        return mail.Nodes;
    }

    private static IEnumerable<TreeNode> Flat(IEnumerable<TreeNode> nodes) => nodes.SelectMany(n => Flat(n.Nodes).Prepend(n));

    /// <summary>Ticks the named folders only, runs the search with the given criteria and returns the subjects found.</summary>
    private static async Task<List<SearchMessageInfo>> Search(ObservableCollection<TreeNode> nodes, string[] folders, Action<SearchMailViewModel> criteria)
    {
        foreach (var node in Flat(nodes))
            node.IsChecked = folders.Contains(node.Name);
        var search = new SearchMailViewModel(nodes);
        criteria(search);
        await search.SearchCommandCommand.ExecuteAsync(null);
        Assert.Equal($"{search.FilteredMessages.Count} Messages Found.", search.ItemsCount);
        return search.FilteredMessages.ToList();
    }

    private static async Task<string[]> Subjects(ObservableCollection<TreeNode> nodes, string[] folders, Action<SearchMailViewModel> criteria) =>
        (await Search(nodes, folders, criteria)).Select(m => m.Subject).Order().ToArray();

    [AvaloniaFact]
    public async Task From_and_To_match_name_or_address_with_several_separated_by_semicolons()
    {
        var nodes = await OpenSample();

        Assert.Equal(["Velle newsletter: November", "Your parcel is on its way"],
            await Subjects(nodes, MailFolders, s => s.From = "Velle News; noreply@parcels.example"));
        Assert.Equal(["Minutes of the planning meeting", "Re: Lunch tomorrow?", "Site visit notes"],
            await Subjects(nodes, ["Inbox", "Sent"], s => s.To = "Anna Berg;lena.fischer@example.org"));
    }

    [AvaloniaFact]
    public async Task Subject_matches_part_of_it_and_Has_words_splits_on_commas()
    {
        var nodes = await OpenSample();

        Assert.Equal(["Lunch tomorrow?", "Re: Lunch tomorrow?"],
            await Subjects(nodes, ["Inbox", "Sent"], s => s.Subject = "lunch"));
        // "parcel" is in a subject, "canteen" only in a body.
        Assert.Equal(["Velle newsletter: November", "Your parcel is on its way"],
            await Subjects(nodes, MailFolders, s => s.HasWords = "parcel, canteen"));
    }

    [AvaloniaFact]
    public async Task Date_range_includes_both_bounds()
    {
        var nodes = await OpenSample();

        // The bounds are the delivery times of "Site visit notes" and "Project plan status".
        Assert.Equal(["Project plan status", "Site visit notes"],
            await Subjects(nodes, MailFolders, s =>
            {
                s.StartDate = new DateTimeOffset(2026, 12, 8, 16, 20, 0, TimeSpan.Zero);
                s.EndDate = new DateTimeOffset(2026, 12, 10, 11, 0, 0, TimeSpan.Zero);
            }));
        // A search from a day to the same day finds that day's mail.
        Assert.Equal(["Site visit notes"], await Subjects(nodes, MailFolders, s => s.StartDate = s.EndDate = new DateTimeOffset(2026, 12, 8, 0, 0, 0, TimeSpan.Zero)));
    }

    [AvaloniaFact]
    public async Task Read_Unread_and_Has_attachment_filter_and_Read_with_Unread_finds_nothing()
    {
        var nodes = await OpenSample();

        Assert.Equal(["Your parcel is on its way"], await Subjects(nodes, ["Drafts", "Trash"], s => s.IsReadChecked = true));
        Assert.Equal(["Holiday rota"], await Subjects(nodes, ["Drafts", "Trash"], s => s.IsUnreadChecked = true));
        Assert.Empty(await Subjects(nodes, MailFolders, s =>
        {
            s.IsReadChecked = true;
            s.IsUnreadChecked = true;
        }));
        // Inline images count too: the filter takes any attachment of the converted message.
        Assert.Equal(["Logo draft", "Portal is live", "Q3 figures", "Site visit notes"],
            await Subjects(nodes, ["Inbox", "Sent"], s => s.IsHasAttachmentChecked = true));
    }

    [AvaloniaFact]
    public async Task A_search_in_a_mailbox_gone_since_it_was_opened_ends_and_says_why()
    {
        var file = Path.Combine(TestApp.TempDir(), "mail.nsf");
        File.Copy(TestApp.Sample("mail.nsf"), file);
        var nodes = new ObservableCollection<TreeNode> { await NSFHelper.PopulateTreeAsync(file, await new NSFDataService().GetEmailFoldersAsync(file)) };
        File.Delete(file);
        var search = new SearchMailViewModel(nodes);

        await search.SearchCommandCommand.ExecuteAsync(null);

        Assert.False(search.IsLoading);
        Assert.True(search.IsCountVisible);
        Assert.StartsWith("0 Messages Found. ", search.ItemsCount);
        Assert.Contains("mail.nsf", search.ItemsCount);
    }

    [AvaloniaFact]
    public async Task Exporting_two_ticked_results_writes_exactly_those_messages_to_eml_and_pst()
    {
        var nodes = await OpenSample();
        var found = await Search(nodes, ["Inbox"], _ => { });
        string[] picked = ["Site visit notes", "Welcome to the team"];
        foreach (var result in found)
            result.IsChecked = picked.Contains(result.Subject);
        var chosen = found.Where(m => m.IsChecked).ToList();

        foreach (var format in new[] { "eml", "pst" })
        {
            var destination = TestApp.TempDir();
            var progress = new ExportProgressViewModel(chosen.Select(m => m.Message).ToList(), format, destination, "Subject")
            {
                AllEntriesFlat = chosen.Select(m => m.ToEntry()).ToList()
            };
            Assert.Equal(DialogResult.Ok, (await ExportTests.Run(progress)).Result);

            var nordeLix = Path.Combine(destination, "NordeLix");
            string[] written = format == "eml"
                ? Directory.GetFiles(Path.Combine(nordeLix, "Search Result"), "*.eml")
                    .Select(f => MimeKit.MimeMessage.Load(f).Subject ?? "").ToArray()
                : Messages(PersonalStorage.FromFile(Directory.GetFiles(nordeLix, "Search Result_*.pst").Single()));
            Assert.Equal(picked, written.Order());
        }
    }

    [AvaloniaFact]
    public async Task Exporting_results_to_one_mbox_goes_on_past_a_malformed_message()
    {
        var nodes = await OpenSample();
        var found = (await Search(nodes, ["Inbox"], _ => { })).Where(m => m.Subject is "Site visit notes" or "Welcome to the team").ToList();
        var malformed = new Aspose.Email.Mapi.MapiMessage { Subject = "Attachment lost" };
        malformed.Attachments.Add(new Aspose.Email.Mapi.MapiAttachment("report.pdf", []) { Content = null });
        var destination = TestApp.TempDir();
        var progress = new ExportProgressViewModel(found.Select(m => m.Message).Prepend(malformed).ToList(), "SingleMBOX", destination, "Subject");
        await ExportTests.Run(progress);

        var nordeLix = Path.Combine(destination, "NordeLix");
        using var stream = File.OpenRead(Directory.GetFiles(nordeLix, "Search Result_*.mbox").Single());
        var parser = new MimeKit.MimeParser(stream, MimeKit.MimeFormat.Mbox);
        var subjects = new List<string>();
        while (!parser.IsEndOfStream)
            subjects.Add(parser.ParseMessage().Subject);
        Assert.Equal(["Site visit notes", "Welcome to the team"], subjects.Order());
        Assert.Contains(File.ReadAllLines(Directory.GetFiles(nordeLix, "*.log").Single()), l => l.EndsWith("Exported Successfuly = 2, Failed = 1"));
    }

    private static string[] Messages(PersonalStorage pst)
    {
        using (pst)
            return All(pst.RootFolder).Select(m => m.Subject).ToArray();

        static IEnumerable<Aspose.Email.Mapi.MapiMessage> All(FolderInfo folder) =>
            folder.EnumerateMapiMessages().Concat(folder.EnumerateFolders().SelectMany(All)).ToList();
    }
}
