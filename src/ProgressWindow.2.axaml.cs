/*
 * Exports selected Notes folders from NSF files, either into one local PST or into an Exchange
 * mailbox through the Aspose client. ExportSinglePstFile opens a Notes session per checked file
 * and hands each checked folder to CopyNodeToSinglePST, which recurses through child nodes and
 * then optionally splits the result. ExportToLiveServer picks a primary-mailbox or archive-mailbox
 * target, creates or reuses the remote folders, and hands each checked folder to
 * ExportToOffice365, which converts each document by folder type and appends it. All paths share
 * the view model's progress fields, the Dispatcher for UI updates and append-mode writes to
 * LogFilePath.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using VelleRen.Helpers;
using VelleRen.Models;
using VelleRen.ViewModels;
using System;
using System.Runtime;
using System.Text;
using System.Threading.Tasks;
using Domino;
using System.IO;
using System.Runtime.InteropServices;
using Aspose.Email;
using System.Threading;

namespace VelleRen
{
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Writes every checked file into one new PST in the chosen directory, one root folder per
        /// source file. When splitting is on, it then splits that PST into parts and, once the split
        /// has succeeded, removes the combined file. Cancellation is passed on to the caller, while
        /// any other per-file error is logged and the next file is tried.
        /// </summary>
        private async Task ExportSinglePstFile(string NordeLixDir, ExportProgressViewModel viewModel, CancellationToken token)
        {
            // --- Step 1: Create output stream ---
            string timestamp = DateTime.Now.ToString("yyMMdd_HHmmss");
            // The timestamp is two-digit year, month, day, an underscore and 24-hour time to the
            // second, so two runs in the same second produce the same name, and FileMode.Create
            // below would overwrite the earlier file.
            string exportFilePath = Path.Combine(NordeLixDir, $"Single_pst_export_{timestamp}.pst");

            // FileShare.None keeps the file locked while it is being written, so it can only be
            // deleted after both using blocks have closed it.
            using (var dstStream = new FileStream(exportFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            using (var dstPST = PersonalStorage.Create(dstStream, FileFormatVersion.Unicode))
            {
                // Every source file's folders hang below this one store, so the display name
                // covers the whole combined archive.
                dstPST.Store.ChangeDisplayName("Combined PST");

                // --- Step 2: Export all selected nodes into this single PST ---
                foreach (var node in viewModel.Nodes)
                {
                    // Unchecked top-level file nodes contribute nothing; IsNodeChecked also
                    // decides for partly ticked nodes.
                    if (!IsNodeChecked(node)) continue;

                    // A fresh Notes session and NSFUtility are made for each source file, and the
                    // database is opened from the path in node.File; both are passed down to every
                    // recursive copy for that file.
                    Domino.NotesSession nSFSession = new Domino.NotesSession();
                    nSFSession.Initialize("");
                    NSFUtility nSFUtility = new NSFUtility(nSFSession);
                    Domino.NotesDatabase nsfDatabase = nSFSession.GetDatabase("", node.File, false);

                    // Create root folder in PST for this file
                    var rootFolder = dstPST.RootFolder.AddSubFolder(Path.GetFileNameWithoutExtension(node.File));
                    // Status is set through the UI dispatcher because this method may resume off
                    // the UI thread after earlier awaits.
                    await Dispatcher.UIThread.InvokeAsync(() => { OperationStatus = "Step 3 : Running : Exporting Folders..."; }, DispatcherPriority.Background);

                    // Each log write opens LogFilePath in append mode and closes it again, so the
                    // log holds no open handle between entries.
                    using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                    {
                        sw.WriteLine(DateTime.Now.ToString() + ":: [ Export Format:" + viewModel.ExportFormat + " ]");
                    }
                    using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                    {
                        sw.WriteLine(DateTime.Now.ToString() + ":: [ Starting Export For:" + Path.GetFileName(node.File) + " ]");
                    }

                    // The try wraps one source file only, so an error in one NSF is logged and the
                    // foreach moves on to the next file.
                    try
                    {
                        foreach (var item in node.Nodes)
                        {
                            // Cancellation is checked between top-level folders; the deeper check
                            // per document happens inside CopyNodeToSinglePST.
                            if (token.IsCancellationRequested)
                            {
                                token.ThrowIfCancellationRequested();
                            }
                            if (IsNodeChecked(item))
                            {
                                // Folders are copied one after another, since each awaited call
                                // finishes its items and subfolders before the next folder starts.
                                await CopyNodeToSinglePST(item, dstPST, rootFolder, nSFUtility, nsfDatabase, NordeLixDir, viewModel, token);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // This rethrows only when this method's own token is cancelled; an
                        // OperationCanceledException raised while the token is not cancelled ends
                        // this file's export and the loop goes on to the next file.
                        token.ThrowIfCancellationRequested();
                    }
                    catch (Exception ex)
                    {
                         // Only the message is logged, so folders after the failing one in the
                         // same file are not exported.
                         using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                         {
                             sw.WriteLine(DateTime.Now.ToString() + "::  File : " + node.File + ", Error : " + ex.Message);
                         }
                    }
                }

                // --- Step 3: Optionally split the final PST ---
                if (viewModel.IsSplitPSTChecked)
                {
                    // The split runs while dstPST is still open inside the using block, because
                    // Split is called on the open storage.
                    try
                    {
                        // Calculate size in bytes
                        long sizeInBytes = ConvertFileSizeToBytes(viewModel.FileSize, viewModel.SizeUnit);

                        // Get total file size to estimate number of parts
                        var fileInfo = new FileInfo(exportFilePath);
                        // For example, a 2.5 GB combined file with a 1 GB limit gives Ceiling(2.5)
                        // = 3 expected parts.
                        long totalParts = (long)Math.Ceiling((double)fileInfo.Length / sizeInBytes);
                        // The status text repeats the user's value and unit as entered, for
                        // example "1.5 GB".
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            OperationStatus = "Step : Splitting Exported Archive into Size : " + viewModel.FileSize + " " + viewModel.SizeUnit + "...";
                        }, DispatcherPriority.Background);


                        // Attach event handler
                        dstPST.StorageProcessed += OnStorageProcessed;

                        // The split folder gets its own timestamp, taken after the export, so it
                        // can differ from the combined file's name.
                        string splitFolderTimestamp = $"Single_PST_Split_{DateTime.Now:yyMMdd_HHmmss}";
                        string splitOutputDir = Path.Combine(NordeLixDir, splitFolderTimestamp);
                        // Directory.CreateDirectory does nothing if the folder already exists, so
                        // a repeated name does not fail here.
                        Directory.CreateDirectory(splitOutputDir);

                        await Task.Run(() =>
                        {
                            // Split runs on a thread-pool thread so the UI stays responsive while
                            // the parts are written into splitOutputDir.
                            dstPST.Split(splitOutputDir, sizeInBytes);
                        });
                    }
                    catch (Exception ex)
                    {
                        // A failed split is logged and the combined PST is kept, so no export is
                        // lost.
                        using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                        {
                            sw.WriteLine($"{DateTime.Now} :: Error splitting final PST -> {ex.Message}");
                        }
                        // Returning here, rather than falling through, is what keeps the delete
                        // step below from running.
                        return;
                    }
                }
            }

            // --- Optional: delete full PST if split ---
            try
            {
                // This runs after the using blocks have disposed the storage and stream, so the
                // file is no longer locked; any delete failure is swallowed and simply leaves the
                // combined PST in place.
                if (viewModel.IsSplitPSTChecked) System.IO.File.Delete(exportFilePath);
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Copies one folder node into dstFolder and recurses into its checked children, nesting
        /// each child below the PST folder made for its parent. All work runs inside Task.Run, and
        /// UI state is reached through the Dispatcher.
        /// </summary>
        private async Task CopyNodeToSinglePST(TreeNode node,PersonalStorage dstPST, FolderInfo dstFolder, NSFUtility nSFUtility, NotesDatabase nsfDatabase, string nordeLixDir, ExportProgressViewModel viewModel, CancellationToken token)
        {
            // count covers every document handled without an exception, skipped counts
            // date-filtered documents, and failed counts conversion or add errors; all three are
            // written to the log when the folder finishes.
            int count = 0, skipped = 0, failed = 0;
            string folderName = node.Name;


            // A node that IsNodeChecked rejects is ignored along with its whole subtree.
            if (IsNodeChecked(node))
            {
                // Notes reads and PST writes run on a thread-pool thread; only the progress and
                // status updates are sent back to the UI thread.
                await Task.Run(async () =>
                {
                    try
                    {
                        // The PST folder is created even when the node has no view, so the
                        // hierarchy for checked subfolders still exists.
                        var folder = dstFolder.AddSubFolder(folderName);
                        // EntryIdString identifies the Notes view for this folder; the
                        // null-conditional uses below cover a grouping node that has no view.
                        NotesView viewToExport = nsfDatabase.GetView(node.EntryIdString);
                        // This update is queued to the UI thread and is not awaited, so the copy
                        // loop can start before the progress bar is reset.
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // In demo mode the maximum is capped at 20: a view with 35 entries
                            // shows 20, one with 12 shows 12, and a node with no view shows 0.
                            viewModel.ProgressMaximum = (App.IsDemo) && viewToExport?.EntryCount > 20 ? 20 : viewToExport?.EntryCount ?? 0;
                            viewModel.ProgressValue = 0;
                            viewModel.ExportCompleted = "[ Exporting Items Inside : " + folderName + " ]";
                        });
                        using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                        {
                           await sw.WriteLineAsync(DateTime.Now.ToString() + ":: [ Scanning Folder Items : " + folderName + " ] : " + "Ex : " + viewToExport?.EntryCount);
                        }
                        // Only a ticked folder's own items are copied; a grouping node (no view) or a
                        // parent that is only on the way to ticked subfolders adds just its folder.
                        NotesDocument Message = node.IsChecked ? viewToExport?.GetFirstDocument() : null;
                        // Documents are walked in view order with GetFirstDocument and
                        // GetNextDocument until the view returns null.
                        while (Message != null)
                        {
                            try
                            {
                                // Cancellation is tested before each document, using the token
                                // held in tokenStore.
                                tokenStore.CancellationToken.ThrowIfCancellationRequested();
                                // In demo mode the loop stops once 20 documents have been handled,
                                // filtered ones included, since count rises for those too.
                                if ((App.IsDemo) && (count >= 20))
                                {
                                    break;
                                }
                                // Each Notes document is converted to a MAPI message before it is
                                // added; a conversion error is caught below and counted as failed.
                                MapiMessage MapiMessage = nSFUtility.ToMapiMessage(Message);
                                if (viewModel.IsDateFilterChecked)
                                {
                                    // The range is inclusive at both ends on the date part only:
                                    // with start 1 March and end 31 March, a message delivered on
                                    // 31 March at 23:59 has date 31 March and is added.
                                    if ((MapiMessage.DeliveryTime.Date >= viewModel.StartDate.Value) && (MapiMessage.DeliveryTime.Date <= viewModel.EndDate.Value))
                                    {
                                        // The status update is awaited, so each in-range message
                                        // waits for the UI thread before it is written to the PST.
                                        await Dispatcher.UIThread.InvokeAsync(() => { OperationStatus = "Step 3 : Running : Exporting Folder : " + folderName + " : Message :" + MapiMessage.Subject + " ..."; }, DispatcherPriority.Background);
                                        dstPST.AddMessage(folder, MapiMessage);
                                    }
                                    else
                                    {
                                        skipped++;
                                    }
                                }
                                else
                                {
                                    // With no date filter every converted message is added, and no
                                    // status text is posted per message.
                                    dstPST.AddMessage(folder, MapiMessage);
                                }


                                // count rises for both added and date-skipped messages, so in a
                                // filtered run the logged success figure includes the skipped
                                // ones.
                                count++;
                            }
                            catch (OperationCanceledException)
                            {
                                throw; // let the outer foreach see cancellation
                            }
                            catch (Exception ex)
                            {
                                // A failed document is counted and logged with its position, and
                                // the loop goes on to the next document.
                                failed++;
                                using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                                {
                                    await sw.WriteLineAsync(DateTime.Now.ToString() + "::  Node : " + node.Name + ", File : " + node.File + " Index : " + count.ToString() + ", Error : " + ex.Message);
                                }
                            }
                            finally
                            {
                                // Advancing in finally means a failed document never stalls the
                                // loop; it also runs when cancellation is rethrown. viewToExport
                                // cannot be null here, because Message only becomes non-null when
                                // it came from that view.
                                Message = viewToExport.GetNextDocument(Message);
                            }
                        }
                        // The per-folder summary is written once the view is exhausted, the demo
                        // cap is reached or the loop stops, but not when cancellation is thrown.
                        using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                        {
                            await sw.WriteLineAsync(DateTime.Now.ToString() + "::  Folder : " + folderName + ", File : " + node.File + ", Exported Successfully: " + count.ToString() + ", Failed: " + failed.ToString() + ", Skipped: " + skipped.ToString());
                        }

                        // The bar is reset after each folder, because every folder sets its own
                        // maximum.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressValue = 0;
                        });

                        // Children are handled after the parent's own items, each nested under the
                        // folder just created, and unchecked children are skipped.
                        if (node.Nodes.Count > 0)
                        {
                            foreach (var item in node.Nodes)
                            {
                                if (IsNodeChecked(item))
                                {
                                    await CopyNodeToSinglePST(item, dstPST, folder, nSFUtility, nsfDatabase, nordeLixDir, viewModel, token);
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrowing makes the Task.Run task end with cancellation, so the
                        // awaiting caller sees OperationCanceledException.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other error, such as a failed AddSubFolder or GetView, is logged
                        // without a stack trace and ends this node, including its children.
                        using (StreamWriter streamWriter = new StreamWriter(LogFilePath, true))
                        {
                            await streamWriter.WriteLineAsync(DateTime.Now.ToString() + " :: " + ex.Message);
                        }
                    }
                });

            }
        }



        /// <summary>
        /// Converts the user's split size into bytes with binary multiples: 1.5 "GB" gives
        /// 1,610,612,736 and 500 "MB" gives 524,288,000.
        /// </summary>
        private long ConvertFileSizeToBytes(double SplitSize, string SplitUnit)
        {
            // ToLower makes the unit match regardless of case, so "MB", "Mb" and "mb" all take the
            // megabyte branch.
            switch (SplitUnit.ToLower())
            {
                case "gb":
                    return (long)(SplitSize * 1024 * 1024 * 1024);
                case "mb":
                    return (long)(SplitSize * 1024 * 1024);
                // Any unit other than gb or mb is treated as gigabytes.
                default:
                    return (long)(SplitSize * 1024 * 1024 * 1024);
            }
        }

        /// <summary>
        /// Chooses the Exchange target from two settings: IsPrimaryChecked picks the primary
        /// mailbox or the archive mailbox, and an empty or non-empty ArchiveName picks whether a
        /// named top folder is placed above per-file folders. Each checked folder node then gets
        /// its own Notes session and is exported.
        /// </summary>
        private async Task ExportToLiveServer(ExportProgressViewModel viewModel)
        {
            if (viewModel.IsPrimaryChecked)
            {
                // With no archive name, primary-mailbox folders go straight under the mailbox root
                // and no folder is created for each source file.
                if (string.IsNullOrEmpty(viewModel.ArchiveName))
                {
                    foreach (var node in viewModel.Nodes)
                    {
                        if (IsNodeChecked(node))
                        {
                            foreach (var item in node.Nodes)
                            {
                                if (IsNodeChecked(item))
                                {
                                    // A new Notes session is opened for each checked folder node,
                                    // and that folder (with its checked children) is exported.
                                    Domino.NotesSession nSFSession = new Domino.NotesSession();
                                    nSFSession.Initialize("");
                                    NSFUtility nSFUtility = new NSFUtility(nSFSession);
                                    Domino.NotesDatabase nsfDatabase = nSFSession.GetDatabase("", node.File, false);
                                    // The root folder info is fetched again for every checked
                                    // folder, and this branch uses ExportToOffice365Primary
                                    // instead of ExportToOffice365.
                                    await ExportToOffice365Primary(nSFUtility, nsfDatabase, item, viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.RootUri));
                                }
                            }
                        }
                    }
                }
                else
                {
                    try
                    {
                        Aspose.Email.Clients.Exchange.ExchangeFolderInfo parentFolder = new Aspose.Email.Clients.Exchange.ExchangeFolderInfo();
                        Aspose.Email.Clients.Exchange.ExchangeFolderInfo PSTFolder = new Aspose.Email.Clients.Exchange.ExchangeFolderInfo();
                        // FolderExists then CreateFolder reuses a folder left by an earlier run
                        // instead of failing or making a duplicate.
                        if (!viewModel.Client.FolderExists(viewModel.Client.MailboxInfo.RootUri, viewModel.ArchiveName, out parentFolder))
                        {
                            parentFolder = viewModel.Client.CreateFolder(viewModel.Client.MailboxInfo.RootUri, viewModel.ArchiveName);
                        }
                        foreach (var node in viewModel.Nodes)
                        {
                            if (IsNodeChecked(node))
                            {
                                // Each checked source file gets a subfolder named after its node,
                                // so folders from different files stay apart under the archive
                                // folder.
                                if (!viewModel.Client.FolderExists(parentFolder.Uri, node.Name, out PSTFolder))
                                {
                                    PSTFolder = viewModel.Client.CreateFolder(parentFolder.Uri, node.Name);
                                }
                                foreach (var item in node.Nodes)
                                {
                                    if (IsNodeChecked(item))
                                    {
                                        Domino.NotesSession nSFSession = new Domino.NotesSession();
                                        nSFSession.Initialize("");
                                        NSFUtility nSFUtility = new NSFUtility(nSFSession);
                                        Domino.NotesDatabase nsfDatabase = nSFSession.GetDatabase("", node.File, false);
                                        await ExportToOffice365(nSFUtility, nsfDatabase, item, PSTFolder);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // One error ends this whole branch, so later files and folders are not
                        // exported; the failure is only logged.
                        using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                        {
                            sw.WriteLine(DateTime.Now.ToString() + " :: " + ex.Message);
                        }
                    }
                }
            }
            else
            {
                if (string.IsNullOrEmpty(viewModel.ArchiveName))
                {
                    try
                    {
                        // This is the Exchange well-known name for the archive mailbox's root
                        // folder.
                        Aspose.Email.Clients.Exchange.ExchangeFolderInfo parentFolder = viewModel.Client.GetFolderInfo("archivemsgfolderroot");
                        Aspose.Email.Clients.Exchange.ExchangeFolderInfo PSTFolder = new Aspose.Email.Clients.Exchange.ExchangeFolderInfo();
                        // A null result is taken to mean no archive mailbox is available, and the
                        // code falls through to the InPA dialog.
                        if (parentFolder != null)
                        {
                            foreach (var node in viewModel.Nodes)
                            {
                                if (IsNodeChecked(node))
                                {
                                    foreach (var item in node.Nodes)
                                    {
                                        if (IsNodeChecked(item))
                                        {
                                            Domino.NotesSession nSFSession = new Domino.NotesSession();
                                            nSFSession.Initialize("");
                                            NSFUtility nSFUtility = new NSFUtility(nSFSession);
                                            Domino.NotesDatabase nsfDatabase = nSFSession.GetDatabase("", node.File, false);
                                            await ExportToOffice365(nSFUtility, nsfDatabase, item, parentFolder);
                                        }
                                    }
                                }
                            }
                            // The return skips the dialog below once the export into the archive
                            // has run.
                            return;
                        }
                        // Reached only when the archive root folder came back null.
                        await InPA.ShowDialog(this);
                    }
                    catch (Exception ex)
                    {
                        using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                        {
                            sw.WriteLine(DateTime.Now.ToString() + " :: " + ex.Message);
                        }
                    }

                }
                else
                {
                    try
                    {
                        Aspose.Email.Clients.Exchange.ExchangeFolderInfo parentFolder = viewModel.Client.GetFolderInfo("archivemsgfolderroot");
                        Aspose.Email.Clients.Exchange.ExchangeFolderInfo afolder = new Aspose.Email.Clients.Exchange.ExchangeFolderInfo();
                        Aspose.Email.Clients.Exchange.ExchangeFolderInfo PSTFolder = new Aspose.Email.Clients.Exchange.ExchangeFolderInfo();
                        if (parentFolder != null)
                        {
                            // The named archive folder is created under the archive root when it
                            // does not already exist, and every source file's folder goes below
                            // it.
                            if (!viewModel.Client.FolderExists(parentFolder.Uri, viewModel.ArchiveName, out afolder))
                            {
                                afolder = viewModel.Client.CreateFolder(parentFolder.Uri, viewModel.ArchiveName);
                            }

                            foreach (var node in viewModel.Nodes)
                            {
                                if (IsNodeChecked(node))
                                {
                                    if (!viewModel.Client.FolderExists(afolder.Uri, node.Name, out PSTFolder))
                                    {
                                        PSTFolder = viewModel.Client.CreateFolder(afolder.Uri, node.Name);
                                    }
                                    foreach (var item in node.Nodes)
                                    {
                                        if (IsNodeChecked(item))
                                        {
                                            Domino.NotesSession nSFSession = new Domino.NotesSession();
                                            nSFSession.Initialize("");
                                            NSFUtility nSFUtility = new NSFUtility(nSFSession);
                                            Domino.NotesDatabase nsfDatabase = nSFSession.GetDatabase("", node.File, false);
                                            await ExportToOffice365(nSFUtility, nsfDatabase, item, PSTFolder);
                                        }
                                    }
                                }
                            }
                            // As in the branch without a name, the return skips the dialog after a
                            // successful walk.
                            return;
                        }
                        await InPA.ShowDialog(this);
                    }
                    catch (Exception)
                    {
                        // In this branch any exception, not only a missing archive, opens the InPA
                        // dialog, and nothing is logged.
                        await InPA.ShowDialog(this);
                    }
                }
            }
        }

        /// <summary>
        /// Exports one folder node to Exchange: it ensures a matching remote folder, converts each
        /// document by the node's folder type to a MailMessage, filters it by date and appends it,
        /// then recurses into children. It does nothing when DataContext is not an
        /// ExportProgressViewModel.
        /// </summary>
        private async Task ExportToOffice365(NSFUtility nSFUtility, Domino.NotesDatabase nsfDatabase, TreeNode Node, Aspose.Email.Clients.Exchange.ExchangeFolderInfo parentFolder)
        {
            var viewModel = DataContext as ExportProgressViewModel;
            if (viewModel != null)
            {
                string folderName = Node.Name;
                Aspose.Email.Clients.Exchange.ExchangeFolderInfo folder = new Aspose.Email.Clients.Exchange.ExchangeFolderInfo();
                // The remote folder is created or reused even for a node whose own items are not
                // copied, so checked children have a place to go.
                if (!viewModel.Client.FolderExists(parentFolder.Uri, folderName, out folder))
                {
                    folder = viewModel.Client.CreateFolder(parentFolder.Uri, folderName);
                }

                // Items are copied only for a ticked node that has a Notes view ID; other nodes go
                // to the else branch, which only walks their children.
                if (Node.IsChecked && !string.IsNullOrWhiteSpace(Node.EntryIdString))
                {
                    try
                    {
                        int count = 0, failed = 0;
                        NotesView Folder = nsfDatabase.GetView(Node.EntryIdString);
                        // UI updates via Dispatcher
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // Same demo cap as the PST path: a folder with 35 entries shows a
                            // maximum of 20.
                            viewModel.ProgressMaximum = (App.IsDemo) && Folder.EntryCount > 20 ? 20 : Folder.EntryCount;
                            viewModel.ProgressValue = 0;
                            viewModel.ExportCompleted = "[ Exporting Items Inside : " + folderName + " ]";
                        });

                        // Msg is created before the loop so the error log below can read
                        // Msg.Subject; after a failed conversion it still holds the previous
                        // document's message.
                        Aspose.Email.MailMessage Msg = new Aspose.Email.MailMessage();

                        NotesDocument Message = Folder.GetFirstDocument();
                        while (Message != null)
                        {
                            try
                            {
                                if ((App.IsDemo) && (count >= 20))
                                {
                                    break;
                                }
                                try
                                {
                                    // ----- Calendar -----
                                    MapiCalendar MapiCalendar = new MapiCalendar();
                                    if (Node.Type == FolderType.Calendar)
                                    {
                                        // Each conversion runs on the thread pool, keeping Notes
                                        // work off the thread that updates the UI.
                                        MapiCalendar = await Task.Run(() => nSFUtility.ToMapiCalendarItem(Message));
                                        MemoryStream memoryStreamIn = new MemoryStream();
                                        // Appointments, contacts and notes go through MSG, because
                                        // AppendMessage takes a MailMessage.
                                        MapiCalendar.Save(memoryStreamIn, Aspose.Email.Calendar.AppointmentSaveFormat.Msg);
                                        // The stream must be rewound after Save, or
                                        // MailMessage.Load would start reading at its end.
                                        memoryStreamIn.Position = 0;
                                        Msg = Aspose.Email.MailMessage.Load(memoryStreamIn);
                                    }
                                    // ----- Contact -------
                                    else if (Node.Type == FolderType.Contact)
                                    {
                                        MapiContact MapiContact = await Task.Run(() => nSFUtility.ToMapiContactItem(Message));
                                        MemoryStream memoryStreamIn = new MemoryStream();
                                        MapiContact.Save(memoryStreamIn, ContactSaveFormat.Msg);
                                        memoryStreamIn.Position = 0;
                                        Msg = Aspose.Email.MailMessage.Load(memoryStreamIn);
                                    }
                                    // ----- Note ---------
                                    else if (Node.Type == FolderType.Note)
                                    {
                                        MapiNote MapiNote = await Task.Run(() => nSFUtility.ToMapiNoteItem(Message));
                                        MemoryStream memoryStreamIn = new MemoryStream();
                                        MapiNote.Save(memoryStreamIn, NoteSaveFormat.Msg);
                                        memoryStreamIn.Position = 0;
                                        Msg = Aspose.Email.MailMessage.Load(memoryStreamIn);
                                    }
                                    // ----- Task ----------
                                    else if (Node.Type == FolderType.Task)
                                    {
                                        MapiMessage msg = await Task.Run(() => nSFUtility.ToMapiTask(Message));
                                        Aspose.Email.Mapi.MailConversionOptions options = new Aspose.Email.Mapi.MailConversionOptions();
                                        // TNEF conversion keeps MAPI-specific properties of tasks
                                        // and messages when they are turned into a MailMessage.
                                        options.ConvertAsTnef = true;
                                        Msg = msg.ToMailMessage(options);
                                    }
                                    // ---- Message --------
                                    else
                                    {
                                        MapiMessage MapiMessage = await Task.Run(() => nSFUtility.ToMapiMessage(Message));
                                        Aspose.Email.Mapi.MailConversionOptions options = new Aspose.Email.Mapi.MailConversionOptions();
                                        options.ConvertAsTnef = true;
                                        Msg = MapiMessage.ToMailMessage(options);
                                    }

                                    // Calendar items are filtered by the appointment's end date,
                                    // while every other type uses the MailMessage date.
                                    if (Node.Type == FolderType.Calendar)
                                    {
                                        if (viewModel.IsDateFilterChecked)
                                        {
                                            // Both bounds are inclusive and compare the date part
                                            // only; if StartDate or EndDate has no value the
                                            // lifted comparison is false, and the item is not
                                            // appended.
                                            if (((DateTimeOffset)MapiCalendar.EndDate.Date) >= viewModel.StartDate)
                                            {
                                                if (((DateTimeOffset)MapiCalendar.EndDate.Date) <= viewModel.EndDate)
                                                {
                                                    viewModel.Client.AppendMessage(folder.Uri, Msg);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            viewModel.Client.AppendMessage(folder.Uri, Msg);
                                        }
                                    }
                                    else
                                    {
                                        if (viewModel.IsDateFilterChecked)
                                        {
                                            if (((DateTimeOffset)Msg.Date.Date) >= viewModel.StartDate)
                                            {
                                                if (((DateTimeOffset)Msg.Date.Date) <= viewModel.EndDate)
                                                {
                                                    viewModel.Client.AppendMessage(folder.Uri, Msg);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            viewModel.Client.AppendMessage(folder.Uri, Msg);
                                        }

                                        // The current item's subject is shown only for
                                        // non-calendar folders.
                                        await Dispatcher.UIThread.InvokeAsync(() =>
                                        {
                                            viewModel.CurrentFolderName = "[ Exporting : " + folderName + " / " + Msg.Subject + " ]";
                                        }, DispatcherPriority.Background);
                                    }



                                    // count and the progress value rise for filtered-out items as
                                    // well, since they come after the filter without being tied to
                                    // it.
                                    count++;
                                    viewModel.ProgressValue++;
                                }
                                catch (Exception ex)
                                {
                                    // Per-item failures are counted and logged, and the walk
                                    // continues; the failed count appears only in the summary
                                    // line.
                                    failed++;
                                    using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                                    {
                                        sw.WriteLine(DateTime.Now.ToString() + "::  Folder : " + folderName + ", Message Subject: " + Msg.Subject + ", Message Index : " + count.ToString() + ", Error : " + ex.Message);
                                    }
                                }
                            }
                            finally
                            {
                                // Advancing in finally keeps the walk going after a failed or
                                // filtered item, and after the demo break it reads one more
                                // document before the loop ends.
                                Message = Folder.GetNextDocument(Message);
                            }
                        }
                        using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                        {
                            sw.WriteLine(DateTime.Now.ToString() + "::  Folder : " + folderName + ", Exported Successfully: " + count.ToString() + ", Failed: " + failed.ToString());
                        }
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressValue = 0;// Reset per-folder after each folder
                        });

                        // Checked children go under the folder made for this node, after this
                        // node's own items.
                        if (Node.Nodes.Count > 0)
                        {
                            foreach (var item in Node.Nodes)
                            {
                                if (IsNodeChecked(item))
                                {
                                    await ExportToOffice365(nSFUtility, nsfDatabase, item, folder);
                                }
                            }
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error outside the per-item handling, such as GetView failing, ends
                        // this node and its children and is only logged.
                        using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                        {
                            sw.WriteLine(DateTime.Now.ToString() + " :: " + ex.Message);
                        }
                    }
                }
                else
                {
                    // For a node without its own items, every child is visited and given
                    // parentFolder, the same parent this node's folder was placed in; each child
                    // then decides by its own IsChecked and EntryIdString whether to copy items.
                    if (Node.Nodes.Count > 0)
                    {
                        foreach (var item in Node.Nodes)
                        {
                            await ExportToOffice365(nSFUtility, nsfDatabase, item, parentFolder);
                        }
                        return;
                    }
                }
            }

        }
    }
}
