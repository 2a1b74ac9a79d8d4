/*
 * Runs an export of Notes databases described by an ExportProgressViewModel once the window opens,
 * choosing one exporter by the view model's ExportFormat string and reporting progress through
 * ProgressValue, ProgressMaximum and CurrentFolderName. The exporters shown here walk the view
 * model's Nodes (one per database file) and their child folder nodes, open each database through a
 * COM-created NotesSession, convert every document of a folder view with NSFUtility and save the
 * results under a NordeLix folder in the destination. They share one CancellationTokenSource and
 * one log file path, and ExportDataAsync creates both before it calls any exporter. The close
 * button cancels that token; the OperationCanceledException then climbs back to ExportDataAsync,
 * which records Result and Error and closes the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VelleRen.Helpers;
using VelleRen.Helpers.Enums;
using VelleRen.Models;
using VelleRen.ViewModels;
using VelleRen.Views;
using Domino;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace VelleRen
{
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Full path of the run's append-only log, set in ExportDataAsync; every logging step
        /// reopens it for each write, so it must be set before any exporter runs.
        /// </summary>
        string LogFilePath;
        /// <summary>
        /// Shared by the close button, which cancels it, and by every exporter, which receives its
        /// Token; replaced with a new source at the start of each ExportDataAsync run.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Outcome of the run (Ok, Cancel or Error), set in ExportDataAsync just before the window
        /// closes.
        /// </summary>
        public DialogResult Result { get; set; }
        /// <summary>
        /// Why the run did not finish: the exception text on failure, or the fixed cancel text set
        /// by the close button.
        /// </summary>
        public string Error { get; set; }
        /// <summary>
        /// For a Window this resolves to the window itself; it is used as the owner of the abort
        /// confirmation box.
        /// </summary>
        private Avalonia.Controls.Window? HostWindow => TopLevel.GetTopLevel(this) as Window;
        InPlaceArchiveWindow InPA = new InPlaceArchiveWindow();
        public ProgressWindow()
        {
            // Only loads the layout; the token source and log path are created later by
            // ExportDataAsync.
            InitializeComponent();
        }

        /// <summary>
        /// Asks for confirmation before aborting; only an Ok answer cancels the shared token, so
        /// dismissing the box leaves the export running. Exporters notice the cancel at their next
        /// token check, so the current item still finishes first.
        /// </summary>
        private async void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            if ((await MessageBox.ShowAsync(HostWindow,"Are you sure you want to abort the migration?",
                            "Message",
                            true,
                            "Yes")) ==
                    MessageBox.MessageBoxResult.Ok)
            {
                // Signals every exporter through the token it was given; the run then ends through
                // the OperationCanceledException path in ExportDataAsync, which sets Result to
                // Cancel.
                cts.Cancel();

                var vm = this.DataContext as ExportProgressViewModel;
                
                // If DataContext is not the export view model, the token is still cancelled, but
                // no abort text or flag is shown.
                if (vm != null)
                {
                    Error = "Cancelled by the User!";
                    vm.ExportCompleted = "Aborting...";
                    vm.IsCancelled = true;
                }
            }
        }

        /// <summary>
        /// Lets the user drag the window by this border, since a press there starts a window move.
        /// </summary>
        private void Border_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        /// <summary>
        /// A non-empty Messages list sends the run to ExportSelectedDataAsync; otherwise
        /// ExportDataAsync exports from the node tree. With any other DataContext nothing runs and
        /// the window stays open.
        /// </summary>
        private async void Window_Opened(object? sender, EventArgs e)
        {
            // Assuming DataContext is set to ExportProgressViewModel
            var viewModel = this.DataContext as ExportProgressViewModel;

            if (viewModel != null)
            {
                if (viewModel.Messages.Count > 0)
                {
                    await ExportSelectedDataAsync(viewModel);
                }
                else
                    await ExportDataAsync(viewModel);
            }
        }

        /// <summary>
        /// Creates a fresh token source and log file for every run, sends the work to one exporter
        /// by ExportFormat, then records the outcome in Result: Ok, Cancel for a cancelled run, or
        /// Error with its message in Error. IsRunning is reset and the window closed after each.
        /// </summary>
        private async Task ExportDataAsync(ExportProgressViewModel viewModel)
        {
            try
            {
                // A new source for every run, so a token cancelled in an earlier run cannot stop
                // this one; the close button cancels this instance.
                cts = new CancellationTokenSource();
                // Progress is reset on the UI thread before any work, giving a 0 of 100 bar until
                // an exporter sets its own maximum.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressMaximum = 100;
                    viewModel.ProgressValue = 0;
                    viewModel.CurrentFolderName = $"Starting Export ...";
                });

                if (viewModel.ExportFormat == "LiveServer")
                {
                    // LiveServer has no destination chosen by the user, so the Desktop is used so
                    // the NordeLix folder and its log still have a place to go.
                    viewModel.DestinationPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop, Environment.SpecialFolderOption.Create);
                }

                // Every format writes under this NordeLix subfolder; CreateDirectory does nothing
                // if the folder already exists.
                var NordeLixDir = Path.Combine(viewModel.DestinationPath, "NordeLix");

                Directory.CreateDirectory(NordeLixDir);
                // Colons and slashes are removed from the long time string so it can sit in a file
                // name; a time shown as 14:05:09 gives "logs (140509 ).log". Runs that produce the
                // same time string share one log, since every writer appends.
                LogFilePath = NordeLixDir + "/logs (" + DateTime.Now.ToLongTimeString().Replace(":", "").Replace("/", "") + " ).log";

                // Set only after the folder and log path exist, and reset below whether the run
                // succeeds, is cancelled or fails.
                viewModel.IsRunning = true;

                // Exactly one exporter runs, picked by a case-sensitive match on ExportFormat; any
                // value not listed here (for example msg, eml or pdf) falls through to
                // ExportMessages, whose folder loop switches on the same string.
                if (viewModel.ExportFormat == "SingleMBOX" || viewModel.ExportFormat == "SeparateMBOX")
                    await ExportToMbox(NordeLixDir, viewModel, cts.Token);
                else if (viewModel.ExportFormat == "LiveServer")
                    await ExportToLiveServer(viewModel);
                else if (viewModel.ExportFormat == "pst")
                {
                    // IsSeparatePst picks ExportSeparatePstFile, which writes a PST for each
                    // checked database; otherwise ExportSinglePstFile runs.
                    if (viewModel.IsSeparatePst)
                        await ExportSeparatePstFile(NordeLixDir, viewModel, cts.Token);
                    else
                        await ExportSinglePstFile(NordeLixDir, viewModel, cts.Token);
                }
                else if (viewModel.ExportFormat == "vcf")
                    await ExportContactsOnly(NordeLixDir, viewModel, cts.Token);
                else if (viewModel.ExportFormat == "ics")
                    await ExportCalenderOnly(NordeLixDir, viewModel, cts.Token);
                else
                    await ExportMessages(NordeLixDir, viewModel, cts.Token);

                // Reached when the exporter returns without throwing, so documents or folders it
                // logged as failed still leave Result at Ok.
                using (var writer = new StreamWriter(LogFilePath, true))
                {
                    writer.WriteLine($@"{DateTime.Now}:: [ Export Completed! ]");
                }

                Result = DialogResult.Ok;
            }
            catch (OperationCanceledException)
            {
                // Any exporter that rethrows cancellation lands here; LogFilePath is already set
                // by the time a token can be cancelled mid-run, so the line can be appended.
                using (var writer = new StreamWriter(LogFilePath, true))
                {
                    writer.WriteLine($@"{DateTime.Now}:: [ Cancelled By User! ]");
                }
                // The cancel button has already set Error to "Cancelled by the User!".
                Result = DialogResult.Cancel;
            }
            catch (Exception ex)
            {
                // Any other failure, including one while creating the NordeLix folder, ends as
                // Error with the exception message; this path writes nothing to the log.
                Error = ex.Message;
                Result = DialogResult.Error;
            }

            // Runs after every outcome, since each catch above handles its exception instead of
            // rethrowing.
            viewModel.IsRunning = false;

            // Return the result and close the window
            Close();
        }

        /// <summary>
        /// Exports each database in Nodes into its own subfolder named after the file, one output
        /// file per message in the format named by ExportFormat. A new NotesSession is created and
        /// initialized for every database, and the token is checked before each folder node.
        /// </summary>
        private async Task ExportMessages(string NordeLixDir, ExportProgressViewModel viewModel, CancellationToken token)
        {
            using (var writer = new StreamWriter(LogFilePath, true))
            {
                writer.WriteLine($@"{DateTime.Now}:: [ Export Format:{viewModel.ExportFormat} ]");
            }

            foreach (var node in viewModel.Nodes)
            {
                using (var writer = new StreamWriter(LogFilePath, true))
                {
                    writer.WriteLine($@"{DateTime.Now}:: [ Starting Export For:{Path.GetFileName(node.File)} ]");
                }
                viewModel.ExportCompleted = $"Exporting file: {Path.GetFileName(node.File)}";

                // For "mail.nsf" this is NordeLix/mail, so two databases with the same base name
                // share one folder.
                string exportPath = Path.Combine(NordeLixDir, $"{Path.GetFileNameWithoutExtension(node.File)}");
                Directory.CreateDirectory(exportPath);

                // Creates the session through COM from the type registered for the fixed CLSID,
                // falling back to the NotesSession type when the lookup gives null; Initialize
                // runs before any database is opened.
                NotesSession session = (NotesSession)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("29131539-2EED-1069-BF5D-00DD011186B7")) ?? typeof(NotesSession));
                session.Initialize("");

                var nSFUtility = new NSFUtility(session);

                // An empty server string opens the file locally, and false asks the call not to
                // create the database when it cannot be opened.
                NotesDatabase nsfDatabase = session.GetDatabase("", node.File, false);
                foreach (var subNode in node.Nodes)
                {
                    // Checked before every folder, so cancelling stops the database loop at the
                    // next folder boundary.
                    if (token.IsCancellationRequested)
                    {
                        token.ThrowIfCancellationRequested();
                    }

                    if (IsNodeChecked(node))
                        await ExportMessagesFromFolder(subNode, nSFUtility, nsfDatabase, exportPath, viewModel, token, count: 0);
                }
            }
        }

        /// <summary>
        /// Converts every document of one folder view to a MAPI message on a worker thread and
        /// saves it under exportPath/&lt;folder name&gt; in the ExportFormat, updating the bar for
        /// each item and appending a per-folder summary to the log. Failures of single documents
        /// are logged and counted, so one bad document does not stop the folder; only cancellation
        /// leaves the loop by exception.
        /// </summary>
        private async Task ExportMessagesFromFolder(TreeNode node, NSFUtility nSFUtility, NotesDatabase nsfDatabase, string exportPath, ExportProgressViewModel viewModel, CancellationToken token)
        {
            // count holds successful saves and also drives the demo limit; failed holds documents
            // whose conversion or save threw.
            int count = 0;
            int failed = 0;
            // An unchecked node is skipped entirely: no folder is created and no summary is
            // logged.
            if (IsNodeChecked(node))
                await Task.Run(async () =>
                {
                    // Characters not allowed in file names on this platform, used below to clean
                    // each subject before it becomes a file name.
                    var dateFolder = Path.GetInvalidFileNameChars();

                    viewModel.CurrentFolderName = node.Name;
                    // Built from the raw node name, which is used as given without cleaning.
                    string folderPath = Path.Combine(exportPath, node.Name);

                    // The view is looked up by the node's EntryIdString; when it yields null the
                    // loop is skipped and the summary below reports 0 exported and 0 failed.
                    NotesView folder = nsfDatabase.GetView(node.EntryIdString);

                    if (folder != null)
                    {

                        NotesDocument Message = folder.GetFirstDocument();

                        // Resets the bar for this folder on the UI thread. In demo mode the
                        // maximum is capped at 10, so a folder of 25 entries shows 10 and one of 4
                        // shows 4.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressValue = 0;
                            viewModel.ProgressMaximum = App.IsDemo ? (folder.EntryCount >= 10 ? 10 : folder.EntryCount) : folder.EntryCount;
                        }, DispatcherPriority.Background);


                        // Created only once the view exists, so no folder is made for a view that
                        // was not found.
                        Directory.CreateDirectory(folderPath);

                        // Documents are walked from the first entry through GetNextDocument until
                        // it returns null.
                        while (Message != null)
                        {
                            try
                            {
                                // Checked before each document, so a cancel takes effect between
                                // documents, not in the middle of one.
                                if (token.IsCancellationRequested)
                                {
                                    token.ThrowIfCancellationRequested();
                                }

                                // The demo limit counts successes only: the loop ends after 10
                                // saved messages, while failed documents do not count toward it.
                                if (App.IsDemo)
                                    if (count >= 10)
                                        break;

                                // Conversion receives the folder name and the view model's
                                // IsArchive flag; any exception from it is caught below as a
                                // failure of this document.
                                Aspose.Email.Mapi.MapiMessage message = await nSFUtility.ToMapiMessageItemArgs(Message, node.Name, viewModel.IsArchive);
                                // Blank subjects become "Unknown"; a 39-character subject such as
                                // "Quarterly planning meeting notes for Q3" is cut to its first 30
                                // characters, "Quarterly planning meeting not", plus "...".
                                string subject = string.IsNullOrWhiteSpace(message.Subject) ? "Unknown" : message.Subject;
                                if (subject.Length > 30)
                                {
                                    subject = subject.Substring(0, 30) + "...";
                                }

                                // Each invalid file name character becomes a space, so a subject
                                // containing '/' cannot open a subfolder; this runs after
                                // truncation, so the "..." suffix is kept.
                                foreach (char c in dateFolder)
                                {
                                    subject = subject.Replace(c, ' ');
                                }

                                // The status text shows the cleaned, truncated subject after the
                                // folder name.
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    viewModel.CurrentFolderName = node.Name + "/" + subject;
                                }, DispatcherPriority.Background);

                                // Each case builds folderPath/<subject>.<ext> and writes to the
                                // path AppendFileNumberIfExists returns for it and that extension.
                                // A format with no case here saves nothing but is still counted as
                                // exported and moves the bar.
                                switch (viewModel.ExportFormat)
                                {
                                    case "msg":
                                        message.Save(AppendFileNumberIfExists(Path.Combine(folderPath, $"{subject}.msg"), ".msg"), Aspose.Email.SaveOptions.DefaultMsgUnicode);
                                        break;
                                    case "eml":
                                        message.Save(AppendFileNumberIfExists(Path.Combine(folderPath, $"{subject}.eml"), ".eml"), Aspose.Email.SaveOptions.DefaultEml);
                                        break;
                                    case "html":
                                        message.Save(AppendFileNumberIfExists(Path.Combine(folderPath, $"{subject}.html"), ".html"), new Aspose.Email.HtmlSaveOptions());
                                        break;
                                    case "txt":
                                        // txt keeps only the message body text, written straight
                                        // to the file.
                                        File.WriteAllText(AppendFileNumberIfExists(Path.Combine(folderPath, $"{subject}.txt"), ".txt"), message.Body);
                                        break;
                                    case "pdf":
                                        // pdf goes through PdfHelper and is the only case here
                                        // that awaits its save; the two flags are passed as given.
                                        await PdfHelper.SaveAsPdfAsync(message, AppendFileNumberIfExists(Path.Combine(folderPath, $"{subject}.pdf"), ".pdf"), true, false);
                                        break;
                                    case "docx":
                                        message.Save(AppendFileNumberIfExists(Path.Combine(folderPath, $"{subject}.docx"), ".docx"), Aspose.Email.SaveOptions.DefaultMsgUnicode);
                                        break;
                                    case "doc":
                                        message.Save(AppendFileNumberIfExists(Path.Combine(folderPath, $"{subject}.doc"), ".doc"), Aspose.Email.SaveOptions.DefaultMsgUnicode);
                                        break;
                                    case "mbox":
                                        // Each message goes into its own .mbox file, and the
                                        // writer is disposed right after that single message is
                                        // written.
                                        using (var mbox = new Aspose.Email.Storage.Mbox.MboxrdStorageWriter(AppendFileNumberIfExists(Path.Combine(folderPath, $"{subject}.mbox"), ".mbox"), false))
                                            mbox.WriteMessage(message.ToMailMessage(new Aspose.Email.Mapi.MailConversionOptions()));
                                        break;
                                    case "tiff":
                                        message.Save(AppendFileNumberIfExists(Path.Combine(folderPath, $"{subject}.tiff"), ".tiff"), Aspose.Email.SaveOptions.DefaultMsgUnicode);
                                        break;
                                }
                                // The progress step is queued without awaiting, so the loop goes
                                // on to the next document while the UI thread catches up.
                                _ = Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    viewModel.ProgressValue++;
                                }, DispatcherPriority.Background);

                                count++;
                            }
                            catch (OperationCanceledException ex)
                            {
                                // Rethrows only when this run's token is cancelled; an
                                // OperationCanceledException while the token is not cancelled is
                                // swallowed, and the loop moves on without counting the document
                                // as exported or failed.
                                token.ThrowIfCancellationRequested();
                            }
                            catch (Exception ex)
                            {
                                // A failed document is logged with its folder and exception
                                // message, and the loop continues.
                                failed++;
                                using (var writer = new StreamWriter(LogFilePath, true))
                                {
                                    writer.WriteLine($@"{DateTime.Now}:: Folder: {node.Name} Message: " + ex.Message.ToString());
                                }
                            }
                            finally
                            {
                                // Advancing in finally fetches the next document after a success,
                                // a failure and a cancel alike, so an error never repeats on the
                                // same document.
                                Message = folder.GetNextDocument(Message);
                            }
                        }
                    }

                    // Written after the loop for every checked node, even when the view was not
                    // found.
                    using (var writer = new StreamWriter(LogFilePath, true))
                    {
                        writer.WriteLine($@"{DateTime.Now}::  Folder : {node.Name}, Exported Successfully: {count}, Failed: {failed}");
                    }
                });
        }

        /// <summary>
        /// Exports calendar folders as .ics files: for each database it creates
        /// NordeLix/&lt;database name&gt;, opens the database in a new session and passes each
        /// checked calendar folder with a non-blank EntryIdString to ExportCalendar. A folder that
        /// throws is logged by name and the next folder runs; cancellation is rethrown to end the
        /// run.
        /// </summary>
        private async Task ExportCalenderOnly(string NordeLixDir, ExportProgressViewModel viewModel, CancellationToken token)
        {
            using (var writer = new StreamWriter(LogFilePath, true))
            {
                writer.WriteLine($@"{DateTime.Now}:: [ Export Format:{viewModel.ExportFormat} ]");
            }

            foreach (var node in viewModel.Nodes)
            {
                using (var writer = new StreamWriter(LogFilePath, true))
                {
                    writer.WriteLine($@"{DateTime.Now}:: [ Starting Export For:{Path.GetFileName(node.File)} ]");
                }
                viewModel.ExportCompleted = $"Exporting file: {Path.GetFileName(node.File)}";

                string filePath = Path.Combine(NordeLixDir, $"{Path.GetFileNameWithoutExtension(node.File)}");
                Directory.CreateDirectory(filePath);

                NotesSession session = (NotesSession)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("29131539-2EED-1069-BF5D-00DD011186B7")) ?? typeof(NotesSession));
                session.Initialize("");

                var nSFUtility = new NSFUtility(session);

                NotesDatabase nsfDatabase = session.GetDatabase("", node.File, false);
                foreach (var subNode in node.Nodes)
                {
                    // Folders with a blank EntryIdString are skipped before any view lookup, so
                    // GetView is never called with an empty id.
                    if(IsNodeChecked(subNode) && !string.IsNullOrWhiteSpace(subNode.EntryIdString))
                    {
                        try
                        {
                            NotesView folder = nsfDatabase.GetView(subNode.EntryIdString);

                            // Only Calendar folders are exported; a checked folder of another type
                            // has its view looked up and is then skipped without a log line.
                            if (subNode.Type == FolderType.Calendar && viewModel.ExportFormat == "ics" && subNode.IsChecked)
                            {
                                if (token.IsCancellationRequested)
                                {
                                    token.ThrowIfCancellationRequested();
                                }

                                await ExportCalendar(subNode, nSFUtility, folder, filePath, viewModel, token);

                            }
                        }
                        catch (OperationCanceledException ex)
                        {
                            // Rethrows only for a cancelled token, so the run ends instead of
                            // logging the cancel as a folder error.
                            token.ThrowIfCancellationRequested();
                        }
                        catch (Exception ex)
                        {
                            // Errors from the view lookup, or ones that escape ExportCalendar, are
                            // logged with the folder name, and the database loop keeps going.
                            using (var writer = new StreamWriter(LogFilePath, true))
                            {
                                writer.WriteLine($@"{DateTime.Now}:: Folder: " + subNode.Name + " Message: " + ex.Message.ToString());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves each document of one calendar view as an .ics file under path/&lt;folder name&gt;,
        /// converting on a worker thread through NSFUtility.ToMapiCalendarItem. Errors for single
        /// items are logged and counted, and the summary line is written even when folder is null.
        /// </summary>
        private async Task ExportCalendar(TreeNode node, NSFUtility nSFUtility, Domino.NotesView folder, string path, ExportProgressViewModel viewModel, CancellationToken token)
        {
            int count = 0;
            int failed = 0;

            // The folder directory is created before the null check, so a missing view still
            // leaves an empty folder.
            path = Path.Combine(path, $"{node.Name}");
            Directory.CreateDirectory(path);

            if (folder != null)
            {
                // Demo mode caps calendars at 20 items rather than the 10 used for messages: a
                // view of 35 entries shows a maximum of 20.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressValue = 0;
                    viewModel.ProgressMaximum = App.IsDemo ? (folder.EntryCount >= 20 ? 20 : folder.EntryCount) : folder.EntryCount;
                }, DispatcherPriority.Background);

                NotesDocument Message = folder.GetFirstDocument();

                while (Message != null)
                {
                    try
                    {
                        if (token.IsCancellationRequested)
                        {
                            token.ThrowIfCancellationRequested();
                        }

                        // Ends the loop after 20 successful saves; failures do not count toward
                        // the cap.
                        if (App.IsDemo)
                            if (count >= 20)
                                break;

                        // Only the conversion runs on a worker thread; the save and the loop
                        // itself stay on the calling context.
                        Aspose.Email.Mapi.MapiCalendar calendarType = await Task.Run(() =>
                        {
                            return nSFUtility.ToMapiCalendarItem(Message);
                        });

                        // The subject is cleaned and limited with SanitizeFileName and a limit of
                        // 30 before it is used as the file name and in the status text.
                        string subject = SanitizeFileName(calendarType.Subject, 30);

                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.CurrentFolderName = node.Name + "/" + subject;
                        }, DispatcherPriority.Background);

                        // Written in ICS format to the path AppendFileNumberIfExists returns, as
                        // in the message formats.
                        calendarType.Save(AppendFileNumberIfExists(Path.Combine(path, $"{subject}.ics"), ".ics"), Aspose.Email.Calendar.AppointmentSaveFormat.Ics);

                        // Unlike the message loop, this progress update is awaited, so each item
                        // waits for the UI update before the next document.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressValue++;
                        }, DispatcherPriority.Background);

                        count++;
                    }
                    catch (OperationCanceledException ex)
                    {
                        // As in the message loop, only a cancelled token makes this rethrow;
                        // finally still advances to the next document first.
                        token.ThrowIfCancellationRequested();
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        using (var writer = new StreamWriter(LogFilePath, true))
                        {
                            writer.WriteLine($@"{DateTime.Now}:: Folder: " + node.Name + " Message: " + ex.Message.ToString());
                        }
                    }
                    finally
                    {
                        // Fetched in finally so a failing document is passed over instead of
                        // retried.
                        Message = folder.GetNextDocument(Message);
                    }
                }
            }
            // Logged once per folder after the loop, whether or not the view existed.
            using (var writer = new StreamWriter(LogFilePath, true))
            {
                writer.WriteLine($@"{DateTime.Now}::  Folder : {node.Name}, Exported Successfully: {count}, Failed: {failed}");
            }
        }

        /// <summary>
        /// Follows the calendar path for contacts: each checked Contact folder with a non-blank
        /// EntryIdString is passed to ExportContacts and written as .vcf files under
        /// NordeLix/&lt;database name&gt;. Unlike the calendar path, the token is also checked once
        /// per database right after it is opened.
        /// </summary>
        private async Task ExportContactsOnly(string NordeLixDir, ExportProgressViewModel viewModel, CancellationToken token)
        {
            using (var writer = new StreamWriter(LogFilePath, true))
            {
                writer.WriteLine($@"{DateTime.Now}:: [ Export Format:{viewModel.ExportFormat} ]");
            }

            foreach (var node in viewModel.Nodes)
            {
                using (var writer = new StreamWriter(LogFilePath, true))
                {
                    writer.WriteLine($@"{DateTime.Now}:: [ Starting Export For:{Path.GetFileName(node.File)} ]");
                }
                viewModel.ExportCompleted = $"Exporting file: {Path.GetFileName(node.File)}";

                string filePath = Path.Combine(NordeLixDir, $"{Path.GetFileNameWithoutExtension(node.File)}");
                Directory.CreateDirectory(filePath);

                NotesSession session = (NotesSession)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("29131539-2EED-1069-BF5D-00DD011186B7")) ?? typeof(NotesSession));
                session.Initialize("");

                var nSFUtility = new NSFUtility(session);

                NotesDatabase nsfDatabase = session.GetDatabase("", node.File, false);

                // Stops before any folder of this database when a cancel has already arrived,
                // after the session and database have been opened.
                if (token.IsCancellationRequested)
                {
                    token.ThrowIfCancellationRequested();
                }

                foreach (var subNode in node.Nodes)
                {
                    if (IsNodeChecked(subNode) && !string.IsNullOrWhiteSpace(subNode.EntryIdString))
                    {
                        try
                        {
                            NotesView folder = nsfDatabase.GetView(subNode.EntryIdString);

                            // Only Contact folders go on; other checked folders are skipped
                            // without a log line.
                            if (subNode.Type == FolderType.Contact && viewModel.ExportFormat == "vcf" && subNode.IsChecked)
                            {
                                if (token.IsCancellationRequested)
                                {
                                    token.ThrowIfCancellationRequested();
                                }

                                await ExportContacts(subNode, nSFUtility, folder, filePath, viewModel, token);

                            }
                        }
                        catch (OperationCanceledException ex)
                        {
                            // Rethrows only for a cancelled token, ending the run instead of
                            // logging the cancel as a folder error.
                            token.ThrowIfCancellationRequested();
                        }
                        catch (Exception ex)
                        {
                            // Logged with the folder name; the next folder still runs.
                            using (var writer = new StreamWriter(LogFilePath, true))
                            {
                                writer.WriteLine($@"{DateTime.Now}:: Folder: " + subNode.Name + " Message: " + ex.Message.ToString());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves each contact in one view as a .vcf file under path/&lt;folder name&gt;, converting
        /// with NSFUtility.ToMapiContactItem on a worker thread. Demo mode caps the run at 20 saved
        /// contacts, and the per-folder summary is logged only when the view exists.
        /// </summary>
        private async Task ExportContacts(TreeNode node, NSFUtility nSFUtility, Domino.NotesView folder, string path, ExportProgressViewModel viewModel, CancellationToken token)
        {
            int count = 0;
            int failed = 0;

            path = Path.Combine(path, $"{node.Name}");
            // Created before the null check, so an empty folder exists even when the view is
            // missing.
            Directory.CreateDirectory(path);

            if (folder != null)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressValue = 0;
                    // The demo cap matches the calendar one: a view of 8 entries shows 8, one of
                    // 50 shows 20.
                    viewModel.ProgressMaximum = App.IsDemo ? (folder.EntryCount >= 20 ? 20 : folder.EntryCount) : folder.EntryCount;
                }, DispatcherPriority.Background);

                NotesDocument Message = folder.GetFirstDocument();

                while (Message != null)
                {
                    try
                    {
                        if (token.IsCancellationRequested)
                        {
                            token.ThrowIfCancellationRequested();
                        }

                        // Ends the loop after 20 successful saves; failed contacts do not count
                        // toward the cap.
                        if (App.IsDemo)
                            if (count >= 20)
                                break;

                        Aspose.Email.Mapi.MapiContact mapiContact = await Task.Run(() =>
                        {
                            return nSFUtility.ToMapiContactItem(Message);
                        });

                        // A blank display name becomes "Unknown" before SanitizeFileName limits it
                        // to 30, so every contact gets a name to build its file from.
                        string displayName = SanitizeFileName(string.IsNullOrWhiteSpace(mapiContact.NameInfo.DisplayName) ? "Unknown" : mapiContact.NameInfo.DisplayName, 30);

                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // The status line shows the raw display name, not the cleaned file
                            // name, so it may be blank or longer than 30 characters.
                            viewModel.CurrentFolderName = node.Name + "/" + mapiContact.NameInfo.DisplayName;
                        }, DispatcherPriority.Background);

                        // Saved in VCF format to the path AppendFileNumberIfExists returns.
                        mapiContact.Save(AppendFileNumberIfExists(Path.Combine(path, $"{displayName}.vcf"), ".vcf"), Aspose.Email.Mapi.ContactSaveFormat.Vcf);

                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressValue++;
                        }, DispatcherPriority.Background);

                        count++;
                    }
                    catch (OperationCanceledException ex)
                    {
                        // Rethrows only for a cancelled token; finally still runs first and
                        // fetches the next document.
                        token.ThrowIfCancellationRequested();
                    }
                    catch (Exception ex)
                    {
                        // A contact that fails to convert or save is counted and logged, and the
                        // loop moves to the next one.
                        failed++;
                        using (var writer = new StreamWriter(LogFilePath, true))
                        {
                            writer.WriteLine($@"{DateTime.Now}:: Folder: " + node.Name + " Message: " + ex.Message.ToString());
                        }
                    }
                    finally
                    {
                        Message = folder.GetNextDocument(Message);
                    }
                }
                // Inside the null check, so unlike ExportCalendar nothing is logged for a missing
                // view.
                using (var writer = new StreamWriter(LogFilePath, true))
                {
                    writer.WriteLine($@"{DateTime.Now}::  Folder : {node.Name}, Exported Successfully: {count}, Failed: {failed}");
                }
            }
        }

        /// <summary>
        /// For each checked database, STEP 1 builds a single Unicode PST named
        /// "&lt;database&gt;_&lt;yyMMdd_HHmmss&gt;.pst". When splitting is on, STEP 2 writes
        /// size-limited parts from that PST into their own folder and then deletes the full PST,
        /// which a failed split keeps. Errors are logged for each database and the remaining
        /// databases still run.
        /// </summary>
        private async Task ExportSeparatePstFile(string NordeLixDir, ExportProgressViewModel viewModel, CancellationToken token)
        {
            // Databases are handled one after another; a failure in one is logged and the loop
            // continues, while a cancel is rethrown and stops the rest.
            foreach (var node in viewModel.Nodes)
            {
                if (IsNodeChecked(node))
                {
                    // The database name goes into CurrentFolderName here, not ExportCompleted as
                    // in the other exporters.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.CurrentFolderName = $"Exporting file: {Path.GetFileName(node.File)}";
                    }, DispatcherPriority.Background);

                    // The format line is written once per checked database, so a run over three
                    // databases logs it three times.
                    using (var writer = new StreamWriter(LogFilePath, true))
                    {
                        writer.WriteLine($@"{DateTime.Now}:: [ Export Format:{viewModel.ExportFormat} ]");
                    }
                    using (var writer = new StreamWriter(LogFilePath, true))
                    {
                        writer.WriteLine($@"{DateTime.Now}:: [ Starting Export For:{Path.GetFileName(node.File)} ]");
                    }
                    try
                    {
                        // A new COM session is created and initialized for each database, as in
                        // the other exporters.
                        NotesSession session = (NotesSession)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("29131539-2EED-1069-BF5D-00DD011186B7")) ?? typeof(NotesSession));
                        session.Initialize("");

                        var nSFUtility = new NSFUtility(session);
                        NotesDatabase nsfDatabase = session.GetDatabase("", node.File, false);

                        // STEP 1: Export to a FULL PST
                        string timestamp = DateTime.Now.ToString("yyMMdd_HHmmss");
                        // Runs in different seconds get different names; within the same second
                        // FileMode.Create replaces the earlier file.
                        string exportFilePath = Path.Combine(NordeLixDir, Path.GetFileNameWithoutExtension(node.File) + "_" + timestamp + ".pst");

                        // The stream is opened with FileShare.None, so no other handle can open
                        // the PST while it is written or split.
                        using (var dstStream = new FileStream(exportFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                        using (var dstPST = Aspose.Email.Storage.Pst.PersonalStorage.Create(dstStream, Aspose.Email.Storage.Pst.FileFormatVersion.Unicode))
                        {
                            // The store's display name is the database file name without its
                            // extension.
                            dstPST.Store.ChangeDisplayName(Path.GetFileNameWithoutExtension(node.File));

                            foreach (var subNode in node.Nodes)
                            {
                                // Checked between top-level folders; cancelling rethrows through
                                // the using blocks, which dispose the PST and leave the partly
                                // written file on disk.
                                if (token.IsCancellationRequested)
                                {
                                    token.ThrowIfCancellationRequested();
                                }

                                // Each checked folder node is passed to CopyNodeToSeparatePST with
                                // the PST's root folder as the target.
                                if (IsNodeChecked(subNode))
                                    await CopyNodeToSeparatePST(subNode, dstPST, dstPST.RootFolder, nSFUtility, nsfDatabase, NordeLixDir, viewModel, token);
                            }

                            // STEP 2: Check if we need to split the generated PST
                            if (viewModel.IsSplitPSTChecked)
                            {
                                // Splitting has its own try, so a split error gets its own log
                                // line and only skips the delete for this database, not the outer
                                // error path.
                                try
                                {
                                    // Convert user input (e.g., 15 GB) to bytes
                                    var sizeInBytes = ConvertFileSizeToBytes(viewModel.FileSize, viewModel.SizeUnit);

                                    // Calculate how many parts we expect
                                    // If FileSize < InputSize, totalParts = 1
                                    var srcFileInfo = new FileInfo(node.File);
                                    // The part count is estimated from the source database's size,
                                    // not the PST's: a 40 GB source with a limit that converts to
                                    // 15 GB gives ceil(2.67) = 3 as the bar maximum.
                                    long totalParts = (long)Math.Ceiling((double)srcFileInfo.Length / sizeInBytes);

                                    // Initialize progress UI
                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        viewModel.CurrentFolderName = $"Splitting PST: {Path.GetFileName(node.File)}";
                                        viewModel.ProgressValue = 0;
                                        viewModel.ProgressMaximum = totalParts;
                                    }, DispatcherPriority.Background);

                                    // Subscribe to track progress for each split
                                    dstPST.StorageProcessed += (s, e) =>
                                    {
                                        // Only LastItemsCommitted events move the bar, setting it
                                        // to the event's PartIndex; the handler does not wait for
                                        // the UI update.
                                        if (e.Type == Aspose.Email.Storage.StorageProcessedType.LastItemsCommitted)
                                        {
                                            // Update progress safely on UI thread
                                            _ = Dispatcher.UIThread.InvokeAsync(() =>
                                            {
                                                viewModel.ProgressValue = e.PartIndex;
                                            }, DispatcherPriority.Background);
                                        }
                                    };

                                    // Prepare output folder
                                    string splitFolderName = $"{Path.GetFileNameWithoutExtension(node.File)}_Split_{DateTime.Now:yyMMdd_HHmmss}";
                                    // Parts go into a new folder next to the full PST, named after
                                    // the database with a _Split_ timestamp.
                                    string splitOutputDir = Path.Combine(NordeLixDir, splitFolderName);
                                    Directory.CreateDirectory(splitOutputDir);

                                    // CALL SplitByPartMaxSize, even if only 1 part
                                    await Task.Run(() =>
                                    {
                                        // The split runs on a worker thread while the PST is still
                                        // open inside the using block; parts use the database name
                                        // as their base name and sizeInBytes as the limit.
                                        dstPST.SplitByPartMaxSize(splitOutputDir, Path.GetFileNameWithoutExtension(node.File), sizeInBytes);
                                    });
                                }
                                catch (Exception splitEx)
                                {
                                    // Log any splitting errors and keep the full PST
                                    using (var writer = new StreamWriter(LogFilePath, true))
                                    {
                                        writer.WriteLine($"{DateTime.Now} :: Error splitting {node.File} -> {splitEx.Message}");
                                    }
                                    continue;
                                }
                            }
                        }
                        // The full PST can only be deleted after the using blocks have disposed
                        // it, because the stream was opened with FileShare.None. A failed split
                        // has gone on to the next database above, so its PST is kept. If the
                        // delete fails, the error is skipped and the next database is processed.
                        if (viewModel.IsSplitPSTChecked)
                        {
                            try
                            {
                                File.Delete(exportFilePath);
                            }
                            catch (Exception ex)
                            {
                                continue;
                            }
                        }
                    }
                    catch (OperationCanceledException ex)
                    {
                        // Rethrows only when the run's token is cancelled, carrying the cancel
                        // past the remaining databases to ExportDataAsync.
                        token.ThrowIfCancellationRequested();
                    }
                    catch (Exception ex)
                    {
                        using (var writer = new StreamWriter(LogFilePath, true))
                        {
                            // Logged with the database path; the next database is then processed.
                            writer.WriteLine($@"{DateTime.Now}::  File : {node.File}, Error : " + ex.Message.ToString());
                        }
                    }
                }
            }
        }
    }
}
