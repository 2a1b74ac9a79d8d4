using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using VelleRen.Models;
using VelleRen.ViewModels;
using VelleRen.Views;

namespace VelleRen.Tests;

/// <summary>The Contacts, Calendar, Tasks and Notes tabs on the sample mailbox.</summary>
public class ViewTests
{
    private static readonly string Mail = TestApp.Sample("mail.nsf");

    private static IEnumerable<TreeNode> Flat(IEnumerable<TreeNode> nodes) => nodes.SelectMany(n => Flat(n.Nodes).Prepend(n));

    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 500 && !done(); i++)
            await Task.Delay(20);
        Assert.True(done(), "timed out");
    }

    [AvaloniaFact]
    public async Task Contact_folders_of_the_mailbox_and_of_names_nsf_load_sorted_contacts()
    {
        var vm = new ContactViewModel();
        var view = new ContactView();
        var window = new Window { Content = view, DataContext = vm };
        window.Show();
        var tree = view.FindControl<TreeView>("ContactsFolderTree")!;
        // The sample mailbox beside a names.nsf whose Contacts view also holds Eva Brandt, whose
        // two attachments of one name cannot be written to a contact.
        var dir = TestApp.TempDir();
        File.Copy(Mail, Path.Combine(dir, "mail.nsf"));
        const string contacts = "<view name=\"Contacts\" created=\"2024-03-01T09:00:00\">";
        File.WriteAllText(Path.Combine(dir, "names.nsf"), File.ReadAllText(TestApp.Sample("names.nsf")).Replace(contacts, contacts +
            "<document form=\"Person\"><item name=\"Form\"><text>Person</text></item><item name=\"FullName\"><text>Eva Brandt</text></item>" +
            "<item name=\"$FILE\"><object><file name=\"card.txt\"><filedata>RnJvbnQ=</filedata></file></object></item>" +
            "<item name=\"$FILE\"><object><file name=\"card.txt\"><filedata>QmFjaw==</filedata></file></object></item></document>"));

        async Task<object[]> Load(string file, string viewName)
        {
            tree.SelectedItem = Flat(vm.Nodes).Single(n => n.EntryIdString == viewName && n.File == Path.Combine(dir, file));
            await Until(() => !vm.IsLoading);
            return vm.FilteredContacts.Select(c => (object)(c.FullName, c.Company, c.Title, c.Email, c.Business, c.Mobile, c.Home)).ToArray();
        }

        await vm.PopulateTree(Path.Combine(dir, "mail.nsf"));
        // names.nsf's Groups view holds no contacts and is not offered.
        Assert.Equal(["Contacts", "Contacts\\Suppliers"], Flat(vm.Nodes).Where(n => n.File == Path.Combine(dir, "names.nsf") && n.EntryIdString != "").Select(n => n.EntryIdString));

        object[] mailContacts =
        {
            ("Anna Berg", "Velle", "Design lead", "anna.berg@velle.example", "+49 40 555 0102", "+49 170 555 0102", (string?)null),
            ("Lena Fischer", "Partner GmbH", "Consultant", "lena.fischer@example.org", "+49 30 555 0177", "+49 171 555 0177", "+49 30 555 0178"),
        };
        Assert.Equal(mailContacts, await Load("mail.nsf", "($Contacts)"));
        // A folder chosen while another still loads shows its own contacts only.
        tree.SelectedItem = Flat(vm.Nodes).Single(n => n.EntryIdString == "Contacts");
        Assert.Equal(mailContacts, await Load("mail.nsf", "($Contacts)"));
        // Eva Brandt cannot be converted; the others still load.
        Assert.Equal(new object[]
        {
            ("Anna Berg", "Velle", "Design lead", "anna.berg@velle.example", "+49 40 555 0102", "+49 170 555 0102", (string?)null),
            ("Jonas Klein", "Velle", "Site engineer", "jonas.klein@velle.example", "+49 40 555 0140", "+49 172 555 0140", (string?)null),
            ("Lena Fischer", "Partner GmbH", "Consultant", "lena.fischer@example.org", "+49 30 555 0177", "+49 171 555 0177", (string?)null),
        }, await Load("names.nsf", "Contacts"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Calendar_day_puts_overlapping_appointments_side_by_side_and_the_all_day_event_apart()
    {
        // The sample mailbox with an appointment that has no dates, and so cannot be converted,
        // first in its calendar view.
        var file = Path.Combine(TestApp.TempDir(), "mail.nsf");
        const string calendar = "<view name=\"($Calendar)\" created=\"2024-03-01T09:00:00\">";
        File.WriteAllText(file, File.ReadAllText(Mail).Replace(calendar, calendar +
            "<document form=\"Appointment\"><item name=\"Form\"><text>Appointment</text></item><item name=\"Subject\"><text>Undated</text></item></document>"));
        var vm = new CalendarViewModel();
        await vm.PopulateTree(file);
        vm.SelectedDate = new DateTime(2026, 12, 15);
        await Until(() => !vm.IsLoading);

        Assert.Equal(new object[]
        {
            ("Design review", new DateTime(2026, 12, 15, 9, 0, 0), new DateTime(2026, 12, 15, 10, 30, 0), 0.0, 0.5),
            ("Dentist", new DateTime(2026, 12, 15, 10, 0, 0), new DateTime(2026, 12, 15, 11, 0, 0), 0.5, 0.5),
        }, vm.Appointments.Select(a => (object)(a.Subject, a.StartDate, a.EndDate, a.XOffset, a.Width)).ToArray());
        Assert.Equal(["Company offsite"], vm.Events.Select(e => e.Subject));
    }

    [AvaloniaFact]
    public async Task To_dos_view_lists_its_tasks_with_their_dates()
    {
        var vm = new TaskViewModel();
        await vm.PopulateTree(Mail);
        vm.SelectedNode = Flat(vm.Nodes).Single(n => n.EntryIdString == "($To do's)");
        await Until(() => !vm.IsLoading);

        Assert.Equal(new object[]
        {
            ("Book train tickets", new DateTime(2026, 12, 1), new DateTime(2026, 12, 5)),
            ("Submit expense report", new DateTime(2026, 12, 10), new DateTime(2026, 12, 18)),
            ("Renew passport", new DateTime(2026, 12, 13), new DateTime(2027, 1, 15)),
        }, vm.Tasks.Select(t => (object)(t.Subject, t.StartDate.Date, t.DueDate.Date)).ToArray());
    }

    [AvaloniaFact]
    public async Task Notebook_view_lists_its_notes_with_their_dates()
    {
        var vm = new NoteViewModel();
        await vm.PopulateTree(Mail);
        var byDate = Flat(vm.Nodes).Single(n => n.EntryIdString == "By Date");
        Assert.Equal(TestApp.Sample("notebook.nsf"), byDate.File);
        vm.SelectedNode = byDate;
        await Until(() => !vm.IsLoading);

        Assert.Equal(new object[]
        {
            ("Wi-Fi at the office", new DateTime(2026, 10, 2, 8, 30, 0)),
            ("Ideas for the offsite", new DateTime(2026, 12, 1, 17, 0, 0)),
            ("Book list", new DateTime(2026, 12, 12, 21, 15, 0)),
        }, vm.Notes.Select(n => (object)(n.Subject, n.CreationDate)).ToArray());
    }
}
