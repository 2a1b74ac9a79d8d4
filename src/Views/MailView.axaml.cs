/*
 * Handles user actions in the mail view: the folder tree, the message list, the attachment and
 * message menus, and the toolbar buttons. On load it copies the host window's demo flag into the
 * view model and reopens either the last saved file or an .nsf path given as the first
 * command-line argument. Opening a file adds its path to the main window's shared NsfFilePaths
 * list, then clears and rebuilds the mail, calendar, contact, task and note trees from the whole
 * list. Selecting a folder cancels any running load, waits on the view model's semaphore, resets
 * the filters and loads the first page. Save, open and print actions stop with a message while
 * IsDemo is true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Aspose.Email;
using Aspose.Email.Mapi;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VelleRen.Helpers;
using VelleRen.Helpers.Enums;
using VelleRen.Models;
using VelleRen.ViewModels;
using System.Linq;

namespace VelleRen.Views;

public partial class MailView : UserControl
{
    /// <summary>
    /// Looked up from the visual tree on every use, so it is null until the control is attached;
    /// that is why the constructor puts its work in the Loaded handler.
    /// </summary>
    private Window? HostWindow => TopLevel.GetTopLevel(this) as Window;
    /// <summary>
    /// Starts true, so the feature gates stay closed until Loaded copies the real value from
    /// MainWindow; under any other host it stays true.
    /// </summary>
    public bool IsDemo = true;

    public MailView()
    {
        InitializeComponent();
        // The handler only acts when the host is a MainWindow and the DataContext is a
        // MailViewModel; otherwise nothing is opened at startup.
        Loaded += async (_, _) =>
        {
            if (HostWindow is MainWindow MainWindow)
            {
                IsDemo = MainWindow.IsDemo;

                if (DataContext is MailViewModel viewModel)
                {
                    viewModel.IsDemo = IsDemo;

                    // The saved path is read first so that a command-line file can replace it.
                    var LastFilePath = await viewModel._settingsService.GetLastOpenedFilePathAsync();

                    // Check if an argument is passed for file opening
                    string[] args = Environment.GetCommandLineArgs();
                    // args[0] is the program itself, so only args[1] is checked, and ToLower makes
                    // the extension test case-insensitive: "D:\Mail\Box.NSF" matches, while a
                    // second file in args[2] is ignored.
                    if (args.Length > 1 && args[1].ToLower().EndsWith(".nsf"))
                    {
                        LastFilePath = args[1];
                    }

                    // A missing file is skipped here without a message; reaching OpenFile with
                    // such a path would clear the saved setting instead.
                    if (!string.IsNullOrEmpty(LastFilePath) && File.Exists(LastFilePath))
                        await OpenFile(LastFilePath);
                }
            }
        };
    }

    /// <summary>
    /// Several files may be picked, and each is opened in turn; each OpenFile call rebuilds every
    /// tree from the full path list, so picking three new files rebuilds the trees three times.
    /// </summary>
    private async void OpenFileButton_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(App.TopLevel);

        if (topLevel != null)
        {
            var storageProvider = topLevel.StorageProvider;
            var result = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Open NSF File",
                FileTypeFilter = new List<FilePickerFileType>
                {
                    new FilePickerFileType("NSF File")
                    {
                        // Both letter cases are listed, so .nsf and .NSF files both pass the
                        // filter.
                        Patterns = new[] { "*.nsf", "*.NSF" },
                        MimeTypes = new[] { "application/octet-stream" }
                    }
                },
                AllowMultiple = true
            });

            if (result.Count > 0)
            {
                foreach (var file in result)
                    await OpenFile(file.Path.LocalPath);
            }
        }
    }

    /// <summary>
    /// Shows a prompt instead of the export dialog while no file has been opened; any exception in
    /// this handler, including from the dialog, becomes an error message.
    /// </summary>
    private async void ExportButton_Click(object? sender, RoutedEventArgs e)
    {
        var mainWindow = HostWindow as MainWindow;
        try
        {
            if (mainWindow.DataContext is MainWindowViewModel mainWindowViewModel)
            {
                if (mainWindowViewModel.NsfFilePaths.Count <= 0)
                {
                    await MessageBox.ShowAsync(mainWindow, "Please click on open button to select the folder!", "Message");
                    return;
                }

                // The export dialog gets every opened path and the mail view model's
                // _nsfDataService; the direct cast throws if the DataContext is another type, and
                // the catch below reports that.
                var viewModel = new ExportWindowViewModel(mainWindowViewModel.NsfFilePaths, ((MailViewModel)DataContext)._nsfDataService);
                await new ExportWindow { DataContext = viewModel }.ShowDialog(mainWindow);
            }
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(mainWindow, ex.Message, "Error");
        }
    }

    /// <summary>
    /// Passes a fixed web address to FileHelper.OpenUrl.
    /// </summary>
    private async void BuyButton_Click(object? sender, RoutedEventArgs e)
    {
        await FileHelper.OpenUrl("https://www.nordelix.com/nsf-to-pst-converter/purchase.php");
    }

    private async void ActivateButton_Click(object? sender, RoutedEventArgs e)
    {
        if (HostWindow is MainWindow mainWindow)
        {
            // The activation dialog receives mainWindow.tlli; on DialogResult.Ok the Exit flag is
            // set before Close, so the main window closes right after a successful activation.
            ActivateWindow activate = new ActivateWindow(mainWindow.tlli);
            await activate.ShowDialog(mainWindow);
            if (activate.Result == DialogResult.Ok)
            {
                mainWindow.Exit = true;
                mainWindow.Close();
            }
        }
    }

    private async void AboutButton_Click(object? sender, RoutedEventArgs e)
    {
        if(HostWindow is MainWindow mainWindow)
        {
            AboutWindow aboutWindow = new ();
            await aboutWindow.ShowDialog(mainWindow);
        }
    }

    /// <summary>
    /// Shell execution opens the address in the default browser, and any failure is ignored, so the
    /// click then does nothing.
    /// </summary>
    private void SoftwareGuideButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Launch the URL in the default browser
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.nordelix.com/nsf-to-pst-converter/how-it-works.php",
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
        }
    }

    private async void OfflineActivationButton_Click(object? sender, RoutedEventArgs e)
    {
        if (HostWindow is MainWindow mainWindow)
        {
            // Unlike ActivateButton_Click, an Ok result here only sets Exit and leaves the main
            // window open.
            OfflineLicenseWindow activate = new OfflineLicenseWindow(mainWindow.tlli);
            await activate.ShowDialog(mainWindow);
            if (activate.Result == DialogResult.Ok)
                mainWindow.Exit = true;
        }
    }

    private async void TreeView_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var vm = DataContext;
        if (vm is MailViewModel viewModel)
        {
            // Cancelling before waiting lets a load started by an earlier selection stop early and
            // release the semaphore, instead of running to its end while this call waits.
            viewModel.cancellationTokenSource?.Cancel();

            await viewModel._loadSemaphore.WaitAsync();

            try
            {
                // The old token source is disposed only after the semaphore is held, once the load
                // that used it has finished; each load gets a fresh token source.
                viewModel.cancellationTokenSource?.Dispose();
                viewModel.cancellationTokenSource = new CancellationTokenSource();

                // LoadIndex goes back to 1 and both lists are emptied, so paging starts over for
                // the new folder rather than appending to the old one.
                viewModel.LoadIndex = 1;
                viewModel.Messages.Clear();
                viewModel.FilteredMessages.Clear();

                // All quick filters and the search text are reset, so a newly chosen folder always
                // opens unfiltered.
                viewModel.IsReadChecked = false;
                viewModel.IsUnreadChecked = false;
                viewModel.IsHasAttachmentsChecked = false;
                viewModel.FilterText = "";

                viewModel.SelectedNode = FolderTree.SelectedItem as TreeNode;

                // When the selection is cleared (SelectedItem not a TreeNode), nothing loads, the
                // lists stay empty and HasMessages keeps its old value.
                if (viewModel.SelectedNode != null)
                {
                    await viewModel.LoadMoreCommandInternal();
                    // The first loaded message is selected automatically, or null when the folder
                    // is empty.
                    viewModel.SelectedMessage = viewModel.FilteredMessages.OfType<MessageInfo>().FirstOrDefault();
                    viewModel.HasMessages = viewModel.FilteredMessages.Count > 0;
                }

            }
            finally
            {
                // The release is in finally, so a load that throws cannot block later folder
                // selections.
                viewModel._loadSemaphore.Release();
            }
        }
    }

    private async void ListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            // A group header cannot be selected: moving the index down one selects the item below
            // it and raises this handler again for that item.
            if (ListView.SelectedItem is GroupHeaderItem)
            {
                ListView.SelectedIndex++; // Reset selection
            }

            var vm = DataContext;
            if (vm is MailViewModel viewModel)
            {
                // Attachments are cleared first, so the panel is empty for messages that have none
                // or when the fetch fails.
                viewModel.Attachments.Clear();
                // Any exception here, including a failed cast or fetch, is swallowed, so the
                // attachment list just stays as far as it got.
                var selectedMessage = (MessageInfo)ListView.SelectedItem;

                if (selectedMessage != null)
                {
                    viewModel.SelectedMessage = selectedMessage;
                    if (selectedMessage.HasAttachment)
                    {
                        // Attachments are looked up by the folder's file, its EntryIdString and
                        // the message's Index within that folder.
                        var attachments = await NSFHelper.FetchAttachmentsAsync(viewModel.SelectedNode?.File, viewModel.SelectedNode.EntryIdString, selectedMessage.Index);

                        foreach (var attachment in attachments)
                        {
                            viewModel.Attachments.Add(attachment);
                        }
                    }
                }
            }
        }
        catch (Exception) { }
    }

    private void SearchBorder_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control control)
        {
            // Opens the flyout attached to the clicked control.
            FlyoutBase.ShowAttachedFlyout(control);
        }
    }

    private async void OpenAttachment_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (IsDemo)
            {
                await MessageBox.ShowAsync(HostWindow, "Please purchase a suitable license to use this feature.", "Message");
                return;
            }

            // The menu item's CommandParameter carries the attachment; FileHelper saves and opens
            // it, and failures are silently ignored.
            if (((MenuItem)sender).CommandParameter is Aspose.Email.Attachment attachment)
            {
                await FileHelper.SaveAndOpenAttachment(attachment);
            }
        }
        catch (Exception)
        { }
    }

    private async void SaveAttachment_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (IsDemo)
            {
                await MessageBox.ShowAsync(HostWindow, "Please purchase a suitable license to use this feature.", "Message");
                return;
            }

            var topLevel = TopLevel.GetTopLevel(App.TopLevel);

            var commandParameter = ((MenuItem)sender).CommandParameter;
            if (commandParameter is Aspose.Email.Attachment attachment)
            {
                string fileName = attachment.Name;
                // The extension comes from the attachment name: "report.PDF" gives ".PDF", the
                // filter label "PDF File" and pattern "*.PDF"; a name with no extension gives "",
                // the label " File" and pattern "*".
                string fileExt = System.IO.Path.GetExtension(fileName);
                var storageProvider = topLevel.StorageProvider;
                var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Save Attachment",
                    SuggestedFileName = fileName,
                    DefaultExtension = fileExt,
                    ShowOverwritePrompt = true,
                    FileTypeChoices = new List<FilePickerFileType>
            {
                new FilePickerFileType($"{fileExt.TrimStart('.').ToUpper()} File")
                {
                    // The MIME type is taken from the attachment's own content type.
                    Patterns = new[] { $"*{fileExt}" },
                    MimeTypes = new[] { attachment.ContentType.MediaType }
                }
            }
                });

                // The picker returns null when the user cancels, and then nothing is written.
                if (file != null)
                {
                    // The attachment is written straight into the picked file's stream, which is
                    // disposed asynchronously when the block ends.
                    await using (var stream = await file.OpenWriteAsync())
                    {
                        attachment.Save(stream);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(HostWindow, ex.Message, "Error");
        }
    }

    private async void SaveMessage_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (IsDemo)
            {
                await MessageBox.ShowAsync(HostWindow, "Please purchase a suitable license to use this feature.", "Message");
                return;
            }

            var topLevel = TopLevel.GetTopLevel(App.TopLevel);

            var commandParameter = ((MenuItem)sender).CommandParameter;
            if (commandParameter is MessageInfo messageInfo)
            {
                string subject = messageInfo.Subject;

                // A null or empty subject becomes "(no subject)", which skips the character
                // cleanup.
                if (subject == "" || subject == null)
                {
                    subject = "(no subject)";
                }
                else
                {
                    // Splitting on every invalid file-name character and joining with "_" replaces
                    // each one; on Windows "Re: Q1/Q2" becomes "Re_ Q1_Q2".
                    subject = String.Join("_", subject.Split(System.IO.Path.GetInvalidFileNameChars()));
                }

                // Names are cut to 25 characters: a 40-character subject keeps its first 25, and
                // "(no subject)" at 12 is kept whole.
                string fileName = subject.Length > 25 ? subject.Substring(0, 25) : subject;
                string fileExt = ".eml";

                var storageProvider = topLevel.StorageProvider;
                // Seven format choices are offered; the first label is built from ".eml" as "EML
                // Format".
                var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Save Message",
                    SuggestedFileName = fileName,
                    DefaultExtension = fileExt,
                    ShowOverwritePrompt = true,
                    FileTypeChoices = new List<FilePickerFileType>
                    {
                        new FilePickerFileType($"{fileExt.TrimStart('.').ToUpper()} Format")
                        {
                            Patterns = new[] { $"*{fileExt}" },
                        },
                        new FilePickerFileType("EMLX Format")
                        {
                            Patterns = new[] { "*.emlx" },
                        },
                        new FilePickerFileType("PDF Format")
                        {
                            Patterns = new[] { "*.pdf" },
                        },
                        new FilePickerFileType("MSG Format")
                        {
                            Patterns = new[] { "*.msg" },
                        },
                        new FilePickerFileType("HTML Format")
                        {
                            Patterns = new[] { "*.html" },
                        },
                        new FilePickerFileType("MHTML Format")
                        {
                            Patterns = new[] { "*.mhtml" },
                        },
                        new FilePickerFileType("Outlook Template Format")
                        {
                            Patterns = new[] { "*.oft" },
                        }
                    }
                });

                if (file != null)
                {
                    if (this.DataContext is MailViewModel mainViewModel)
                    {
                        // The full message is fetched only after the user confirms a file, using
                        // the same file, EntryIdString and Index lookup as the attachment fetch.
                        MapiMessage message = await NSFHelper.FetchMessageAsync(mainViewModel.SelectedNode.File, mainViewModel.SelectedNode.EntryIdString, messageInfo.Index);

                        await using (var stream = await file.OpenWriteAsync())
                        {
                            // The save format comes from the extension in the name the user
                            // picked, in any case, not from the chosen filter; an extension not
                            // listed below, or none, saves as EML.
                            var ext = System.IO.Path.GetExtension(file.Name).TrimStart('.').ToLowerInvariant();
                            switch (ext)
                            {
                                case "pdf":
                                    {
                                        // The PDF is first rendered to a temporary file whose name
                                        // holds a GUID in "N" form (32 hex digits, no hyphens), so
                                        // concurrent saves cannot collide, and is then copied into
                                        // the picked stream.
                                        string tempPdf = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"md_pdf_{Guid.NewGuid():N}.pdf");
                                        try
                                        {
                                            await PdfHelper.SaveAsPdfAsync(message, tempPdf, true, true).ConfigureAwait(false);
                                            await using (var pdfStream = new FileStream(tempPdf, FileMode.Open, FileAccess.Read, FileShare.Read))
                                            {
                                                await pdfStream.CopyToAsync(stream).ConfigureAwait(false);
                                                await stream.FlushAsync().ConfigureAwait(false);
                                            }
                                        }
                                        finally
                                        {
                                            // The temporary file is deleted in finally whether or
                                            // not the copy succeeded, and any error from the
                                            // deletion is ignored so it cannot replace the outcome
                                            // of the save.
                                            try
                                            {
                                                if (File.Exists(tempPdf))
                                                    File.Delete(tempPdf);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                    break;
                                case "emlx":
                                    {
                                        // Uses the library's default EMLX save options.
                                        message.Save(stream, Aspose.Email.SaveOptions.DefaultEmlx);
                                    }
                                    break;
                                case "msg":
                                    {
                                        // MSG is written in its Unicode variant.
                                        message.Save(stream, Aspose.Email.SaveOptions.DefaultMsgUnicode);
                                    }
                                    break;
                                case "html":
                                    {
                                        // Images and other resources are embedded as data URIs so
                                        // the HTML file stands alone; the header, full sender and
                                        // recipient addresses, and any calendar event are
                                        // rendered.
                                        HtmlSaveOptions options = new()
                                        {
                                            ResourceRenderingMode = ResourceRenderingMode.DataURI,
                                            HtmlFormatOptions = HtmlFormatOptions.WriteHeader | HtmlFormatOptions.WriteCompleteEmailAddress | HtmlFormatOptions.WriteCompleteToEmailAddress | HtmlFormatOptions.WriteCompleteCcEmailAddress | HtmlFormatOptions.WriteCompleteBccEmailAddress | HtmlFormatOptions.RenderCalendarEvent,
                                        };
                                        message.Save(stream, options);
                                    }
                                    break;
                                case "mhtml":
                                    {
                                        // MHTML keeps the header and full addresses, uses the
                                        // Outlook-style layout, keeps the message's original date
                                        // and includes the attachments.
                                        MhtSaveOptions options = new()
                                        {
                                            MhtFormatOptions = MhtFormatOptions.WriteHeader | MhtFormatOptions.WriteCompleteEmailAddress | MhtFormatOptions.WriteCompleteToEmailAddress | MhtFormatOptions.WriteCompleteCcEmailAddress | MhtFormatOptions.WriteCompleteBccEmailAddress | MhtFormatOptions.DisplayAsOutlook,
                                            PreserveOriginalDate = true,
                                            SaveAttachments = true,
                                        };
                                        message.Save(stream, options);
                                    }
                                    break;
                                case "oft":
                                    {
                                        // Saves as an Outlook template.
                                        message.Save(stream, Aspose.Email.SaveOptions.DefaultOft);
                                    }
                                    break;
                                default:
                                    // Any other extension, or none, falls back to EML.
                                    message.Save(stream, Aspose.Email.SaveOptions.DefaultEml);
                                    break;
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(HostWindow, ex.Message, "Error");
        }
    }

    private async void PrintMessage_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if(IsDemo)
            {
                await MessageBox.ShowAsync(HostWindow, "Please purchase a suitable license to use this feature.", "Message");
                return;
            }

            var dataContext = DataContext;
            if (dataContext is MailViewModel viewModel)
            {
                // Invoke with an async lambda returns that lambda's Task, which is awaited here;
                // ShowPrintUI runs on the UI thread, and any failure is swallowed.
                await Dispatcher.UIThread.Invoke(async () =>
                {
                    viewModel.MailViewer.ShowPrintUI();
                });
            }
        }
        catch (Exception) { }
    }

    private async void ClearQuickFiltersButton_Click(object? sender, RoutedEventArgs e)
    {
        var dataContext = DataContext;
        if (dataContext is MailViewModel viewModel)
        {
            // Only the three quick filters are reset; FilterText is kept, and FilterMessages then
            // reapplies the remaining filter to the loaded messages.
            viewModel.IsReadChecked = false;
            viewModel.IsUnreadChecked = false;
            viewModel.IsHasAttachmentsChecked = false;

            await viewModel.FilterMessages();
        }
    }

    private async Task OpenFile(string nsfFilePath)
    {
        var mainWindow = HostWindow as MainWindow;
        try
        {
            if (mainWindow.DataContext is MainWindowViewModel mainViewModel)
            {
                if (DataContext is MailViewModel viewModel)
                {
                    // A path that is empty or no longer exists clears the saved last-opened path,
                    // so the next start does not try it again.
                    if (!string.IsNullOrEmpty(nsfFilePath) && File.Exists(nsfFilePath))
                    {
                        // A path already in the list is skipped, so opening the same file twice
                        // loads it once.
                        if (!mainViewModel.NsfFilePaths.Contains(nsfFilePath))
                        {
                            try
                            {
                                // The path is added before the rebuild because RefreshTree walks
                                // the whole list; if loading fails it is removed again and the
                                // error is shown.
                                mainViewModel.NsfFilePaths.Add(nsfFilePath);
                                // Every tree is cleared and rebuilt from scratch: with A open,
                                // opening B repopulates A and then B.
                                await ClearTree(mainViewModel);
                                await RefreshTree(mainViewModel);
                            }
                            catch (Exception ex)
                            {
                                mainViewModel.NsfFilePaths.Remove(nsfFilePath);
                                await MessageBox.ShowAsync(HostWindow, "Failed to load NSF file: " + ex.Message, "Error");
                            }
                        }
                    }
                    else
                    {
                        await viewModel._settingsService.SaveLastOpenedFilePathAsync(null);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(mainWindow, ex.Message, "Error");
        }
    }

    private async Task RefreshTree(MainWindowViewModel mainViewModel)
    {
        // For each path in list order, the mail tree is filled first, then any calendar, contact,
        // task and note view models that exist; absent ones are skipped.
        foreach (var nsfDatabase in mainViewModel.NsfFilePaths)
        {
            // Populate mail tree
            if (DataContext is MailViewModel mailViewModel)
            {
                await mailViewModel.PopulateTree(nsfDatabase);
                // The setting is overwritten on every pass, so after the loop it holds the last
                // path in the list: [A, B] leaves B.
                await mailViewModel._settingsService.SaveLastOpenedFilePathAsync(nsfDatabase);
            }

            // Populate calendar tree
            var calendarViewModel = mainViewModel.CalendarView;
            if (calendarViewModel != null)
            {
                await calendarViewModel.PopulateTree(nsfDatabase);
                // The calendar display is refreshed after every file, not only after the last one.
                await calendarViewModel.UpdateCalendar();
            }

            // Populate contact tree
            var contactViewModel = mainViewModel.ContactView;
            if (contactViewModel != null)
                await contactViewModel.PopulateTree(nsfDatabase);

            // Populate task tree
            var taskViewModel = mainViewModel.TaskView;
            if (taskViewModel != null)
                await taskViewModel.PopulateTree(nsfDatabase);

            // Populate note tree
            var noteViewModel = mainViewModel.NoteView;
            if (noteViewModel != null)
                await noteViewModel.PopulateTree(nsfDatabase);
        }

        // Expand the first node
        if (FolderTree.ItemCount > 0)
        {
            // ContainerFromItem gives null when no container exists yet for the first item, and
            // then nothing is expanded.
            var firstNodeContainer = FolderTree.ContainerFromItem(FolderTree.Items[0]) as TreeViewItem;
            if (firstNodeContainer != null)
            {
                firstNodeContainer.IsExpanded = true;
            }
        }
    }

    private async Task ClearTree(MainWindowViewModel mainViewModel)
    {
        // Clear mail tree
        if (DataContext is MailViewModel mailViewModel)
        {
            mailViewModel.Nodes.Clear();
            // The saved path is cleared here and written again by RefreshTree as each mail tree is
            // filled, so it stays null only if the rebuild fails before the first file.
            await mailViewModel._settingsService.SaveLastOpenedFilePathAsync(null);
            // Clear mail list
            mailViewModel.FilteredMessages.Clear();
        }

        // Clear calendar tree
        var calendarViewModel = mainViewModel.CalendarView;
        // The other modules' trees are cleared only when their view models exist.
        if (calendarViewModel != null)
            calendarViewModel.Nodes.Clear();

        // Clear contact tree
        var contactViewModel = mainViewModel.ContactView;
        if (contactViewModel != null)
            contactViewModel.Nodes.Clear();

        // Clear task tree
        var taskViewModel = mainViewModel.TaskView;
        if (taskViewModel != null)
            taskViewModel.Nodes.Clear();

        // Clear note tree
        var noteViewModel = mainViewModel.NoteView;
        if (noteViewModel != null)
            noteViewModel.Nodes.Clear();
    }

    private async void SearchButton_Click(object? sender, RoutedEventArgs e)
    {
        var dataContext = DataContext;
        if (dataContext is MailViewModel mainViewModel)
        {
            // Search needs at least one mail folder node; without one the user is prompted to open
            // a file first.
            if (mainViewModel.Nodes.Count <= 0)
            {
                await MessageBox.ShowAsync(HostWindow, "Please click on open button to select the folder!", "Message");
                return;
            }
            var searchMailWindow = new SearchMailWindow();
            // The search window works on the current mail node collection and opens as a modal
            // dialog over the host window.
            var searchMailViewModel = new SearchMailViewModel(mainViewModel.Nodes);
            searchMailWindow.DataContext = searchMailViewModel;
            await searchMailWindow.ShowDialog(HostWindow);
        }
    }
}
