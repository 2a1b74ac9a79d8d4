using System.Collections.ObjectModel;
using System.Text;
using Aspose.Email.Clients.Exchange.WebService;
using Aspose.Email.Storage.Pst;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using MimeKit;
using VelleRen.Helpers;
using VelleRen.Helpers.Enums;
using VelleRen.Models;
using VelleRen.Services;
using VelleRen.ViewModels;

namespace VelleRen.Tests;

/// <summary>The export job through ProgressWindow's own export code, on the sample mailbox (demo mode).</summary>
public class ExportTests
{
    /// <summary>The export tree of the sample mailbox as ExportWindowViewModel builds it, with the named folders ticked.</summary>
    private static Task<ObservableCollection<TreeNode>> Tree(params string[] ticked) => TreeOf(TestApp.Sample("mail.nsf"), ticked);

    private static async Task<ObservableCollection<TreeNode>> TreeOf(string path, params string[] ticked)
    {
        var service = new NSFDataService();
        var root = await NSFHelper.PopulateTreeAsync(path, await service.GetExportFoldersAsync(path));
        root.Nodes.Add(await NSFHelper.PopulateUserFoldersAsync(path, await service.GetUserFoldersAsync(path)));
        root.Nodes.Add(await NSFHelper.PopulateToDosFoldersAsync(path, await service.GetTaskFoldersAsync(path, true)));
        void Tick(TreeNode n)
        {
            n.IsChecked = ticked.Contains(n.Name);
            foreach (var c in n.Nodes)
                Tick(c);
        }
        Tick(root);
        return [root];
    }

    /// <summary>Opens the progress window on the view model, as ExportWindow does, and waits until it closes.</summary>
    internal static async Task<ProgressWindow> Run(ExportProgressViewModel viewModel, Action<ProgressWindow>? whenShown = null)
    {
        App.IsDemo = true;
        var window = new ProgressWindow { DataContext = viewModel };
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        window.Show();
        whenShown?.Invoke(window);
        await closed.Task.WaitAsync(TimeSpan.FromMinutes(2));
        return window;
    }

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task Msg_export_writes_one_outlook_message_per_mail_named_by_the_template()
    {
        string dest = TestApp.TempDir();
        var vm = new ExportProgressViewModel(await Tree("Inbox"), "msg", dest, false, null, null, "Date(YYYY-MM-DD)+Subject");

        Assert.Equal(DialogResult.Ok, (await Run(vm)).Result);

        var files = Directory.GetFiles(Path.Combine(dest, "NordeLix", "mail", "Inbox"));
        Assert.Equal(7, files.Length);
        Assert.Contains(files, f => Path.GetFileName(f) == "(2026-09-03) Q3 figures.msg");
        foreach (var file in files)
        {
            using var msg = new MsgReader.Outlook.Storage.Message(file);
            Assert.Equal($"({msg.SentOn:yyyy-MM-dd}) {msg.Subject}.msg", Path.GetFileName(file));
        }
    }

    [AvaloniaFact]
    public async Task Eml_emlx_html_and_mhtml_exports_read_back_as_the_mail()
    {
        foreach (var format in new[] { "eml", "emlx", "html", "mhtml" })
        {
            string dest = TestApp.TempDir();
            var vm = new ExportProgressViewModel(await Tree("Trash", "Inbox"), format, dest, false, null, null, "Subject");

            Assert.Equal(DialogResult.Ok, (await Run(vm)).Result);

            var file = Assert.Single(Directory.GetFiles(Path.Combine(dest, "NordeLix", "mail", "Trash")));
            Assert.Equal("Your parcel is on its way." + format, Path.GetFileName(file));
            if (format == "html")
            {
                var html = File.ReadAllText(file);
                Assert.Matches("Subject:.*Your parcel is on its way", html);
                Assert.Contains("Your parcel <b>4711</b> arrives on Friday.", html);
                continue;
            }
            var mail = Read(file, format);
            Assert.Equal(("Your parcel is on its way", "noreply@parcels.example"), (mail.Subject, mail.From.Mailboxes.Single().Address));
            Assert.Contains("Your parcel <b>4711</b> arrives on Friday.", mail.HtmlBody);
            if (format == "mhtml")
            {
                Assert.True(Assert.IsType<TextPart>(Assert.IsType<MultipartRelated>(mail.Body)[0]).IsHtml);
            }
            else
            {
                AssertFiguresAttachment(Read(Path.Combine(dest, "NordeLix", "mail", "Inbox", "Q3 figures." + format), format));
            }
        }

        static MimeMessage Read(string file, string format)
        {
            var bytes = File.ReadAllBytes(file);
            int start = 0, length = bytes.Length;
            if (format == "emlx") // a byte-count line, the message, then a property list
            {
                start = Array.IndexOf(bytes, (byte)'\n') + 1;
                length = int.Parse(Encoding.ASCII.GetString(bytes, 0, start - 1));
            }
            return MimeMessage.Load(new MemoryStream(bytes, start, length));
        }
    }

    /// <summary>The CRLF text file attached to "Q3 figures" comes back byte for byte.</summary>
    private static void AssertFiguresAttachment(MimeMessage mail)
    {
        var part = Assert.IsAssignableFrom<MimePart>(Assert.Single(mail.Attachments));
        using var content = new MemoryStream();
        part.Content.DecodeTo(content);
        Assert.Equal(("figures.csv", "quarter,revenue\r\nQ2,118000\r\nQ3,131500\r\n"), (part.FileName, Encoding.UTF8.GetString(content.ToArray())));
    }

    [AvaloniaFact]
    public async Task Split_single_pst_leaves_parts_under_the_limit_holding_every_item()
    {
        string dest = TestApp.TempDir();
        var vm = new ExportProgressViewModel(await Tree("Inbox", "Sent", "2024"), "pst", dest, false, null, null, "Subject")
        { IsSeparatePst = false, IsSplitPSTChecked = true, FileSize = 1, SizeUnit = "MB" };

        Assert.Equal(DialogResult.Ok, (await Run(vm)).Result);

        string nordeLix = Path.Combine(dest, "NordeLix");
        Assert.Empty(Directory.GetFiles(nordeLix, "*.pst"));
        var parts = Directory.GetFiles(Directory.GetDirectories(nordeLix, "Single_PST_Split_*").Single(), "*.pst");
        Assert.NotEmpty(parts);
        Assert.All(parts, p => Assert.True(new FileInfo(p).Length <= 1024 * 1024));
        int items = 0;
        foreach (var part in parts)
        {
            using var pst = PersonalStorage.FromFile(part);
            var mail = pst.RootFolder.GetSubFolders().Single(f => f.DisplayName == "mail");
            items += Count(mail);
        }
        Assert.Equal(7 + 2 + 1, items);

        static int Count(FolderInfo f) => f.ContentCount + f.GetSubFolders().Sum(Count);
    }

    [AvaloniaFact]
    public async Task Separate_pst_puts_a_Notes_folder_in_the_notes_folder_as_notes()
    {
        string dest = TestApp.TempDir();
        string file = Path.Combine(TestApp.TempDir(), "mail.nsf");
        File.WriteAllText(file, File.ReadAllText(TestApp.Sample("mail.nsf")).Replace("</database>",
            "<folder name=\"Notes\"><document form=\"Document\"><item name=\"Form\"><text>Document</text></item><item name=\"Subject\"><text>Parking</text></item></document></folder></database>"));
        var vm = new ExportProgressViewModel(await TreeOf(file, "Notes"), "pst", dest, false, null, null, "Subject") { IsSeparatePst = true };

        Assert.Equal(DialogResult.Ok, (await Run(vm)).Result);

        using var pst = PersonalStorage.FromFile(Directory.GetFiles(Path.Combine(dest, "NordeLix"), "*.pst").Single());
        var notes = pst.GetPredefinedFolder(StandardIpmFolder.Notes);
        Assert.NotNull(notes);
        var note = Assert.Single(notes.EnumerateMapiMessages());
        Assert.Equal(("Parking", "IPM.StickyNote"), (note.Subject, note.MessageClass));
    }

    [AvaloniaFact]
    public async Task Single_mbox_holds_every_mail_of_the_ticked_folders()
    {
        string dest = TestApp.TempDir();
        var vm = new ExportProgressViewModel(await Tree("Inbox", "Sent", "Projects"), "SingleMBOX", dest, false, null, null, "Subject");

        Assert.Equal(DialogResult.Ok, (await Run(vm)).Result);

        using var stream = File.OpenRead(Path.Combine(dest, "NordeLix", "mail_MBOX_Export", "mail.mbox"));
        var parser = new MimeParser(stream, MimeFormat.Mbox);
        var subjects = new List<string>();
        while (!parser.IsEndOfStream)
        {
            var mail = parser.ParseMessage();
            subjects.Add(mail.Subject);
            if (mail.Subject == "Q3 figures")
            {
                AssertFiguresAttachment(mail);
            }
        }
        Assert.Equal(7 + 2 + 1, subjects.Count);
        Assert.Contains("Q3 figures", subjects);
        Assert.Contains("Re: Lunch tomorrow?", subjects);
        Assert.Contains("Project plan status", subjects);
    }

    [AvaloniaFact]
    public async Task Contacts_only_writes_a_vcard_per_contact()
    {
        string dest = TestApp.TempDir();
        var vm = new ExportProgressViewModel(await Tree("Contacts"), "vcf", dest, false, null, null, "Subject");

        Assert.Equal(DialogResult.Ok, (await Run(vm)).Result);

        string folder = Path.Combine(dest, "NordeLix", "mail", "Contacts");
        Assert.Equal(["Anna Berg.vcf", "Lena Fischer.vcf"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        var lines = File.ReadAllLines(Path.Combine(folder, "Anna Berg.vcf"));
        Assert.Equal("BEGIN:VCARD", lines.First());
        Assert.Equal("END:VCARD", lines.Last());
        Assert.Contains("VERSION:3.0", lines);
        Assert.Contains("N:Berg;Anna;;;", lines);
        Assert.Contains("FN:Anna Berg", lines);
        Assert.Contains("EMAIL;TYPE=INTERNET,PREF:anna.berg@velle.example", lines);
    }

    [AvaloniaFact]
    public async Task Calendar_only_writes_an_icalendar_file_per_entry_with_its_reminder_and_series_instance()
    {
        string dest = TestApp.TempDir();
        var vm = new ExportProgressViewModel(await Tree("Calendar"), "ics", dest, false, null, null, "Subject");

        Assert.Equal(DialogResult.Ok, (await Run(vm)).Result);

        var files = Directory.GetFiles(Path.Combine(dest, "NordeLix", "mail", "Calendar"), "*.ics");
        Assert.Equal(6, files.Length);
        var dentist = Ical.Net.Calendar.Load(File.ReadAllText(files.Single(f => Path.GetFileName(f) == "Dentist.ics")));
        var entry = Assert.Single(dentist.Events);
        Assert.Equal("Dentist", entry.Summary);
        Assert.Equal(new DateTime(2026, 12, 15, 10, 0, 0, DateTimeKind.Utc), entry.DtStart!.AsUtc);
        Assert.Equal(new DateTime(2026, 12, 15, 11, 0, 0, DateTimeKind.Utc), entry.DtEnd!.AsUtc);
        Assert.Empty(entry.Alarms);
        var review = Ical.Net.Calendar.Load(File.ReadAllText(files.Single(f => Path.GetFileName(f) == "Design review.ics"))).Events.Single();
        Assert.Equal(Ical.Net.DataTypes.Duration.FromMinutes(-15), Assert.Single(review.Alarms).Trigger!.Duration);
        var standUps = files.Where(f => Path.GetFileName(f).StartsWith("Team stand-up"))
            .Select(f => Ical.Net.Calendar.Load(File.ReadAllText(f)).Events.Single())
            .Select(e => (e.DtStart!.AsUtc, e.DtEnd!.AsUtc))
            .Order();
        Assert.Equal([7, 14, 21], standUps.Select(s => s.Item1.Day));
        Assert.All(standUps, s => Assert.Equal((new TimeSpan(9, 30, 0), new TimeSpan(9, 45, 0)), (s.Item1.TimeOfDay, s.Item2.TimeOfDay)));
    }

    [AvaloniaFact]
    public async Task Date_filter_exports_only_the_mails_of_the_range_both_days_included()
    {
        string dest = TestApp.TempDir();
        var vm = new ExportProgressViewModel(await Tree("Inbox"), "eml", dest, true,
            new DateTimeOffset(2026, 12, 12, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2026, 12, 13, 0, 0, 0, TimeSpan.Zero), "Subject");

        Assert.Equal(DialogResult.Ok, (await Run(vm)).Result);

        var names = Directory.GetFiles(Path.Combine(dest, "NordeLix", "mail", "Inbox")).Select(Path.GetFileName).Order();
        Assert.Equal(["Logo draft.eml", "Lunch tomorrow?.eml", "Portal is live.eml"], names);
    }

    [AvaloniaFact]
    public async Task Ticking_only_the_database_root_exports_the_mails_of_its_folders()
    {
        string dest = TestApp.TempDir();
        var tree = await Tree();
        tree[0].IsChecked = true;
        var vm = new ExportProgressViewModel(tree, "eml", dest, false, null, null, "Subject");

        Assert.Equal(DialogResult.Ok, (await Run(vm)).Result);

        string mail = Path.Combine(dest, "NordeLix", "mail");
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(mail, "Inbox"), "*.eml"));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(mail, "Sent"), "*.eml"));
    }

    [AvaloniaFact]
    public async Task Exchange_upload_under_an_archive_name_writes_each_ticked_folder_with_its_mails_appointments_and_contacts()
    {
        string mailbox = TestApp.TempDir();
        Environment.SetEnvironmentVariable(EWSClient.RootVariable, mailbox);
        var vm = new ExportProgressViewModel(await Tree("Inbox", "Calendar", "Contacts"), "LiveServer", TestApp.TempDir(), false, null, null, "Subject")
        {
            IsPrimaryChecked = true,
            ArchiveName = "From Notes",
            Client = EWSClient.GetEWSClient("https://mail.velle.example/EWS/Exchange.asmx", "anna.berg@velle.example", "secret"),
        };

        Assert.Equal(DialogResult.Ok, (await Run(vm)).Result);

        string mail = Path.Combine(mailbox, "From Notes", "mail");
        string[] Subjects(string folder) => Directory.GetFiles(Path.Combine(mail, folder)).Select(f => MimeMessage.Load(f).Subject).Order().ToArray();
        Assert.Equal(7, Subjects("Inbox").Length);
        Assert.Contains("Dentist", Subjects("Calendar"));
        Assert.Equal(["Anna Berg", "Lena Fischer"], Subjects("Contacts"));
    }

    [AvaloniaFact]
    public async Task Abort_confirmed_at_once_stops_the_export_with_the_cancel_result()
    {
        string dest = TestApp.TempDir();
        var vm = new ExportProgressViewModel(await Tree("Inbox", "Sent", "Drafts", "Trash"), "eml", dest, false, null, null, "Subject");

        var window = await Run(vm, w =>
        {
            Click(w.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Abort")));
            var confirm = w.OwnedWindows.OfType<Views.MessageBox>().Single();
            Click(confirm.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "OkButton"));
        });

        Assert.Equal(DialogResult.Cancel, window.Result);
        Assert.Equal("Cancelled by the User!", window.Error);
        string nordeLix = Path.Combine(dest, "NordeLix");
        Assert.EndsWith("[ Cancelled By User! ]", File.ReadAllLines(Directory.GetFiles(nordeLix, "*.log").Single()).Last());
        Assert.Empty(Directory.GetFiles(nordeLix, "*.eml", SearchOption.AllDirectories));
    }

    [AvaloniaFact]
    public async Task Abort_while_a_folder_goes_to_mbox_stops_at_the_next_message()
    {
        string dest = TestApp.TempDir();
        var vm = new ExportProgressViewModel(await Tree("Inbox"), "SeparateMBOX", dest, false, null, null, "Subject");
        bool aborted = false;

        var window = await Run(vm, w => vm.PropertyChanged += (_, e) =>
        {
            if (aborted || e.PropertyName != nameof(vm.CurrentFolderName) || !vm.CurrentFolderName.StartsWith("Inbox/"))
                return;
            aborted = true;
            Click(w.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Abort")));
            var confirm = w.OwnedWindows.OfType<Views.MessageBox>().Single();
            Click(confirm.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "OkButton"));
        });

        Assert.Equal(DialogResult.Cancel, window.Result);
        var lines = File.ReadLines(Path.Combine(dest, "NordeLix", "mail_MBOX_Export", "Inbox.mbox"));
        Assert.InRange(lines.Count(l => l.StartsWith("From ")), 1, 2);
    }

    [AvaloniaFact]
    public async Task Separate_mbox_reaches_a_ticked_folder_under_unticked_ones()
    {
        string dest = TestApp.TempDir();
        var vm = new ExportProgressViewModel(await Tree("2024"), "SeparateMBOX", dest, false, null, null, "Subject");

        Assert.Equal(DialogResult.Ok, (await Run(vm)).Result);

        var file = Assert.Single(Directory.GetFiles(Path.Combine(dest, "NordeLix", "mail_MBOX_Export"), "*.mbox", SearchOption.AllDirectories));
        Assert.EndsWith(Path.Combine("Projects.sbd", "2024.mbox"), file);
    }

    [AvaloniaFact]
    public async Task A_database_that_fails_to_open_ends_the_export_with_its_error()
    {
        string dest = TestApp.TempDir();
        var tree = await Tree("Inbox");
        tree[0].File = Path.Combine(TestApp.TempDir(), "moved.nsf");
        var vm = new ExportProgressViewModel(tree, "eml", dest, false, null, null, "Subject");

        var window = await Run(vm);

        Assert.Equal(DialogResult.Error, window.Result);
        Assert.Contains("moved.nsf", window.Error);
        Assert.False(vm.IsRunning);
    }
}
