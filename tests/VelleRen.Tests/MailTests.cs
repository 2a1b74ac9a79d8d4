using System.ComponentModel;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using VelleRen.Helpers;
using VelleRen.Models;
using VelleRen.Services;
using VelleRen.ViewModels;
using VelleRen.Views;

namespace VelleRen.Tests;

/// <summary>The mail list, its filters, the demo gate on Save message, the PDF of a mail and its dark theme.</summary>
public class MailTests
{
    private static readonly string[] InboxNewestFirst =
        ["Portal is live", "Logo draft", "Lunch tomorrow?", "Site visit notes", "Velle newsletter: November", "Q3 figures", "Welcome to the team"];

    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 500 && !done(); i++)
            await Task.Delay(20);
        Assert.True(done(), "timed out");
    }

    /// <summary>Opens the sample in the view as the app does: PopulateTree selects Inbox and the view loads its first page.</summary>
    private static async Task<MailViewModel> OpenInbox(MailView view, string? file = null)
    {
        var vm = new MailViewModel(new NSFDataService(), new SettingsService(Path.Combine(TestApp.TempDir(), "lastfile.txt")));
        view.DataContext = vm;
        await vm.PopulateTree(file ?? TestApp.Sample("mail.nsf"));
        await Until(() => vm.HasMessages && !vm.IsLoading);
        return vm;
    }

    /// <summary>Runs a change that reloads the list (possibly later, as the text filter does) and waits for the load to end.</summary>
    private static async Task Reload(MailViewModel vm, Action change)
    {
        var started = false;
        PropertyChangedEventHandler loading = (_, e) => started |= e.PropertyName == nameof(vm.IsLoading) && vm.IsLoading;
        vm.PropertyChanged += loading;
        change();
        await Until(() => started && !vm.IsLoading);
        vm.PropertyChanged -= loading;
    }

    private static List<MessageInfo> Rows(MailViewModel vm) => vm.FilteredMessages.OfType<MessageInfo>().ToList();

    private static string[] Subjects(MailViewModel vm) => Rows(vm).Select(m => m.Subject).ToArray();

    /// <summary>The list as shown: "# title" for a date header, the subject for a mail.</summary>
    private static string[] Shown(MailViewModel vm) =>
        vm.FilteredMessages.Select(o => o is GroupHeaderItem h ? "# " + h.Title : ((MessageInfo)o).Subject).ToArray();

    /// <summary>Each mail sits under exactly one date header: the list starts with a header, every header is followed
    /// by a mail, and no header title repeats (the mails being in date order, so are the headers).</summary>
    private static void AssertGrouped(MailViewModel vm)
    {
        var items = vm.FilteredMessages.ToList();
        var headers = Enumerable.Range(0, items.Count).Where(i => items[i] is GroupHeaderItem).ToList();
        Assert.True(items.Count == 0 || items[0] is GroupHeaderItem);
        Assert.All(headers, i => Assert.IsType<MessageInfo>(items.ElementAtOrDefault(i + 1)));
        var titles = headers.Select(i => ((GroupHeaderItem)items[i]).Title).ToList();
        Assert.Equal(titles.Distinct(), titles);
    }

    [AvaloniaFact]
    public async Task Inbox_lists_its_mails_newest_first_under_date_headers_and_the_sort_button_reverses_them()
    {
        var view = new MailView();
        var window = new Window { Content = view };
        window.Show();
        var vm = await OpenInbox(view);

        Assert.Equal(InboxNewestFirst, Subjects(vm));
        AssertGrouped(vm);
        Assert.Equal("# June 2025", Shown(vm)[^2]);
        Assert.Same(Rows(vm)[0], vm.SelectedMessage);

        await vm.ToggleSortCommand.ExecuteAsync(null);

        Assert.Equal(InboxNewestFirst.Reverse(), Subjects(vm));
        AssertGrouped(vm);
        Assert.Equal("# June 2025", Shown(vm)[0]);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Scrolling_to_the_end_of_a_21_mail_folder_lists_every_mail_once_in_either_order()
    {
        var memos = string.Concat(Enumerable.Range(1, 21).Select(i =>
            $"<document form='Memo'><item name='Subject'><text>Mail {i:00}</text></item>" +
            $"<item name='DeliveredDate'><datetime>202601{i:00}T090000,00+00</datetime></item></document>"));
        var file = Path.Combine(TestApp.TempDir(), "paging.nsf");
        File.WriteAllText(file, $"<database xmlns='http://www.lotus.com/dxl'><view name='($Inbox)'>{memos}</view></database>");
        var view = new MailView();
        var window = new Window { Content = view };
        window.Show();
        var vm = await OpenInbox(view, file);
        var oldestFirst = Enumerable.Range(1, 21).Select(i => $"Mail {i:00}").ToArray();

        for (int i = 0; i < 3; i++)
            await vm.LoadMoreCommandCommand.ExecuteAsync(null);
        Assert.Equal(oldestFirst.Reverse(), Subjects(vm));

        await vm.ToggleSortCommand.ExecuteAsync(null);
        for (int i = 0; i < 3; i++)
            await vm.LoadMoreCommandCommand.ExecuteAsync(null);
        Assert.Equal(oldestFirst, Subjects(vm));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Text_and_quick_filters_narrow_the_list_and_clearing_them_restores_it()
    {
        var view = new MailView();
        var window = new Window { Content = view };
        window.Show();
        var vm = await OpenInbox(view);
        var all = Shown(vm);
        // The quick filters' Clear button, in the flyout of the filter icon.
        var flyout = (Flyout)view.GetLogicalDescendants().OfType<Border>().Select(FlyoutBase.GetAttachedFlyout).Single(f => f != null)!;
        var clear = ((StackPanel)flyout.Content!).Children.OfType<Button>().Single(b => "Clear".Equals(b.Content));
        void ClickClear() => clear.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // Every Inbox mail is read; two have (non-inline) attachments.
        foreach (var (tick, expected) in new (Action, string[])[]
                 {
                     (() => vm.IsReadChecked = true, InboxNewestFirst),
                     (() => vm.IsUnreadChecked = true, []),
                     (() => vm.IsHasAttachmentsChecked = true, ["Site visit notes", "Q3 figures"]),
                 })
        {
            tick();
            await vm.FilterMessagesCommand.ExecuteAsync(null);
            Assert.Equal(expected, Subjects(vm));
            AssertGrouped(vm);
            Assert.Equal(expected.Length > 0, vm.HasMessages);

            await Reload(vm, ClickClear);
            Assert.Equal(all, Shown(vm));
            Assert.True(vm.HasMessages);
        }

        // The text matches the sender's name or address and the To and Cc lines as well as the subject.
        await Reload(vm, () => vm.FilterText = "anna");
        string[] anna = ["Portal is live", "Logo draft", "Site visit notes", "Q3 figures", "Welcome to the team"];
        Assert.Equal(anna, Subjects(vm));
        AssertGrouped(vm);
        var annaShown = Shown(vm);

        // A quick filter narrows within the text filter, and its Clear leaves the text filter on.
        vm.IsHasAttachmentsChecked = true;
        await vm.FilterMessagesCommand.ExecuteAsync(null);
        Assert.Equal(["Site visit notes", "Q3 figures"], Subjects(vm));
        await Reload(vm, ClickClear);
        Assert.Equal(annaShown, Shown(vm));

        await Reload(vm, () => vm.FilterText = "");
        Assert.Equal(all, Shown(vm));

        // Clear filters clears the quick filters too and lists the folder from its start again, also after a page read
        // oldest first.
        await vm.ToggleSortCommand.ExecuteAsync(null);
        vm.IsHasAttachmentsChecked = true;
        await vm.FilterMessagesCommand.ExecuteAsync(null);
        await vm.ClearFiltersCommandCommand.ExecuteAsync(null);
        Assert.Equal(InboxNewestFirst.Reverse(), Subjects(vm));
        AssertGrouped(vm);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Save_message_in_demo_mode_asks_for_a_licence_and_goes_no_further()
    {
        // No main view model: the mail view gets one with a temporary settings file, so the user's are not read.
        var window = new MainWindow();
        window.Show();
        var view = window.GetVisualDescendants().OfType<MailView>().Single();
        var vm = await OpenInbox(view);
        var save = view.GetVisualDescendants().OfType<MenuItem>().Single(m => "Save message…".Equals(m.Header));
        Assert.True(App.IsDemo);
        Assert.Same(vm.SelectedMessage, save.CommandParameter);

        save.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Until(() => window.OwnedWindows.Count > 0);

        var box = Assert.IsType<MessageBox>(Assert.Single(window.OwnedWindows));
        Assert.Equal("Please purchase a suitable license to use this feature.", box.FindControl<SelectableTextBlock>("MessageText")!.Text);
        box.FindControl<Button>("OkButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => window.OwnedWindows.Count == 0);
        // The handler ends at the box: no save dialog or other window follows.
        await Task.Delay(300);
        Assert.Empty(window.OwnedWindows);
        window.Close();
    }

    [Fact]
    public async Task Pdf_of_a_mail_holds_its_subject()
    {
        var message = await NSFHelper.FetchMessageAsync(TestApp.Sample("mail.nsf"), "($Inbox)", 4);
        var pdf = Path.Combine(TestApp.TempDir(), "mail.pdf");

        await PdfHelper.SaveAsPdfAsync(message, pdf, true, true);

        using var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", [pdf, "-"]) { RedirectStandardOutput = true })!;
        var text = await pdftotext.StandardOutput.ReadToEndAsync(TestContext.Current.CancellationToken);
        await pdftotext.WaitForExitAsync(TestContext.Current.CancellationToken);
        Assert.Equal("Site visit notes", message.Subject);
        Assert.Contains("Site visit notes", text);
    }

    [Fact]
    public void Dark_theme_keeps_background_colours_as_backgrounds()
    {
        var html = ThemeHelper.ConvertToDarkTheme(
            "<p style=\"background-color: #333333; color: #000000\">Hi</p><div style=\"background-color: #ffffff\">x</div>", "#222222", "#e0e0e0");

        Assert.Contains("<p style=\"background-color: #333333; color: #e0e0e0\">Hi</p>", html);
        Assert.Contains("<div style=\"background-color: #222222\">x</div>", html);
    }
}
