/*
 * Exports checked folders of a Notes database to mbox, either as one file per folder nested
 * through ".sbd" directories or appended into one shared writer, and also exports the messages
 * held in the view model's search result one at a time. Each folder pass walks the view's
 * documents, converts each on a worker thread to a MAPI message, applies the optional inclusive
 * date filter, writes it as a mail message and pushes progress to the view model on the UI thread.
 * Per-folder counts of exported, skipped and failed items are appended to LogFilePath.
 * Cancellation ends the export, while other per-message errors are logged and the loop moves on.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Mbox;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using VelleRen.Models;
using VelleRen.ViewModels;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Domino;
using Aspose.Email.Storage.Pst;
using VelleRen.Helpers;

namespace VelleRen
{
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Recursively writes a checked folder to "&lt;Name&gt;.mbox" in parentFolder, then passes
        /// the folder's "&lt;Name&gt;.sbd" directory to its children as their parentFolder, so the
        /// directory tree mirrors the folder tree.
        /// </summary>
        private async Task ExportFolderToMbox(TreeNode node, NSFUtility nSFUtility,NotesDatabase nsfDatabase, string parentFolder, ExportProgressViewModel viewModel, CancellationToken token)
        {
            // These counters are local to one call, so each folder's log line reports only its own
            // messages and not those of its subfolders.
            int msgCount = 0;
            int skipped = 0;
            int failed = 0;

            // A node that is unchecked or has a blank entry id writes no mbox of its own, but its
            // children are still considered below.
            if (node.IsChecked && !string.IsNullOrWhiteSpace(node.EntryIdString))
            {
                // Get Folder
                var folder = nsfDatabase.GetView(node.EntryIdString);

                // Show Progress
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressValue = 0;
                    // When App.IsDemo is set the bar is capped to match the loop limit: a view
                    // with 35 entries gives a maximum of 20, and one with 12 gives 12.
                    viewModel.ProgressMaximum = App.IsDemo && folder.EntryCount >= 20 ? 20 : folder.EntryCount;
                }, DispatcherPriority.Background);

                // Create mbox file path
                string value = Path.Combine(parentFolder, $"{node.Name}.mbox");
                // The writer is disposed at the end of this block, which closes the mbox file
                // before the summary line is logged.
                using (MboxrdStorageWriter personalStorageWriter = new MboxrdStorageWriter(value, false))
                {
                    for (var Message = folder.GetFirstDocument(); Message != null; Message = folder.GetNextDocument(Message))
                    {
                        // msgCount grows only for written messages, so skipped or failed documents
                        // do not count toward the demo limit of 20.
                        if (App.IsDemo && msgCount >= 20)
                            break;

                        try
                        {
                            // The conversion runs on the thread pool, and the MAPI message is
                            // disposed when this loop iteration ends.
                            using var msg = await Task.Run(() => nSFUtility.ToMapiMessage(Message), token);

                            // With the filter on, both dates must be set, or every message is
                            // skipped. Only the date parts are compared, inclusively: with a range
                            // of 1 to 3 March, a message delivered at 23:59 on 3 March is written.
                            if (!viewModel.IsDateFilterChecked ||
                                (viewModel.StartDate.HasValue &&
                                viewModel.EndDate.HasValue &&
                                msg.DeliveryTime.Date >= viewModel.StartDate.Value.Date &&
                                msg.DeliveryTime.Date <= viewModel.EndDate.Value.Date))
                            {
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    // Shows the folder and the current subject so the user can see
                                    // which message is being written.
                                    viewModel.CurrentFolderName = (node.Name + "/") +msg.Subject;
                                }, DispatcherPriority.Background);

                                ((MboxStorageWriter)personalStorageWriter).WriteMessage(msg.ToMailMessage(new MailConversionOptions
                                {
                                    ConvertAsTnef = false
                                }));
                                msgCount++;
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    viewModel.ProgressValue++;
                                }, DispatcherPriority.Background);


                            }
                            else
                            {
                                skipped++;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Rethrows only when this token was cancelled. Any other cancellation
                            // exception is swallowed and the document is counted neither as failed
                            // nor as skipped.
                            token.ThrowIfCancellationRequested();
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            // The log is reopened in append mode for each failure, so the error is
                            // on disk even if the export stops later.
                            using var sws = new StreamWriter(LogFilePath, true);
                            sws.WriteLine(DateTime.Now.ToString() + "::  Message: " + ex.Message);
                        }
                    }
                }

                //Append to Log File
                using var logging = new StreamWriter(LogFilePath,true);
                logging.WriteLine(DateTime.Now.ToString()+"::  Folder : " + node.Name + ", Items: " + "Exported Successfuly = " + msgCount + ", Skipped = " + skipped + ", Failed = " + failed);
            }

            // The ".sbd" directory is created only when IsNodeChecked holds for at least one
            // child, but then every child is visited and each one applies its own IsChecked test.
            if (node.Nodes.Any(IsNodeChecked))
            {
                // Define the folder path for subfolders
                var sbdFolder = Path.Combine(parentFolder, $"{node.Name}.sbd");
                Directory.CreateDirectory(sbdFolder);

                foreach (var childNode in node.Nodes)
                {
                    await ExportFolderToMbox(childNode, nSFUtility, nsfDatabase, Path.Combine(parentFolder, sbdFolder), viewModel, token);
                }
            }
        }

        /// <summary>
        /// Writes one folder and then its checked subfolders into a writer owned by the caller. The
        /// writer is not disposed here, so all folders end up in one mbox stream, each subfolder's
        /// messages after its parent's.
        /// </summary>
        private async Task AppendFolderToSingleMbox(TreeNode node, NSFUtility nSFUtility, NotesDatabase nsfDatabase, MboxrdStorageWriter writer, ExportProgressViewModel viewModel, CancellationToken token)
        {
            int msgCount = 0;
            int skipped = 0;
            int failed = 0;

            if (node.IsChecked && !string.IsNullOrWhiteSpace(node.EntryIdString))
            {
                // Get Folder
                var srcFolder = nsfDatabase.GetView(node.EntryIdString);

                // Show Progress
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressValue = 0;
                    // Progress is reset for each folder, so the bar starts over as the recursion
                    // enters each folder.
                    viewModel.ProgressMaximum = App.IsDemo && srcFolder.EntryCount >= 20 ? 20 : srcFolder.EntryCount;
                }, DispatcherPriority.Background);


                for (var Message = srcFolder.GetFirstDocument(); Message != null; Message = srcFolder.GetNextDocument(Message))
                {
                    // The demo limit of 20 applies per folder, because msgCount is local to this
                    // call.
                    if (App.IsDemo && msgCount >= 20)
                        break;

                    try
                    {
                        using var msg = await Task.Run(() => nSFUtility.ToMapiMessage(Message), token);

                        if (!viewModel.IsDateFilterChecked ||
                            (viewModel.StartDate.HasValue &&
                            viewModel.EndDate.HasValue &&
                            msg.DeliveryTime.Date >= viewModel.StartDate.Value.Date &&
                            msg.DeliveryTime.Date <= viewModel.EndDate.Value.Date))
                        {
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.CurrentFolderName = (node.Name + "/") + msg.Subject;
                            }, DispatcherPriority.Background);

                            ((MboxStorageWriter)writer).WriteMessage(msg.ToMailMessage(new MailConversionOptions
                            {
                                ConvertAsTnef = false
                            }));
                            msgCount++;
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.ProgressValue++;
                            }, DispatcherPriority.Background);

                        }
                        else
                        {
                            skipped++;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // As in the per-folder export, a cancellation exception is rethrown only
                        // if this token was cancelled.
                        token.ThrowIfCancellationRequested();
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        using var sws = new StreamWriter(LogFilePath, true);
                        sws.WriteLine(DateTime.Now.ToString() + "::  Message: " + ex.Message);
                    }
                }


                //Append to Log File
                using var logging = new StreamWriter(LogFilePath, true);
                logging.WriteLine(DateTime.Now.ToString() + "::  Folder : " + node.Name + ", Items: " + "Exported Successfuly = " + msgCount + ", Skipped = " + skipped + ", Failed = " + failed);
            }

            foreach (var subNode in node.Nodes)
            {
                // Unlike ExportFolderToMbox, children are filtered here before the recursive call.
                if (!IsNodeChecked(subNode)) continue;
                await AppendFolderToSingleMbox(subNode, nSFUtility, nsfDatabase, writer, viewModel, token);
            }
        }

        /// <summary>
        /// Exports each message in viewModel.Messages through ExportMessage into exportFolder,
        /// using the chosen export format and naming convention, and logs a single "Search Result"
        /// summary.
        /// </summary>
        private async Task MergeMessagesInSingleMboxAsync(ExportProgressViewModel viewModel, string exportFolder, CancellationToken token)
        {
            int msgCount = 0;
            int failed = 0;

            using (var logging = new StreamWriter(LogFilePath, true))
            {
                logging.WriteLine(DateTime.Now.ToString() + ":: [ Starting Export into:Search Result ...]");
            }

            // Show total progress
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The maximum and the value are cleared before the new maximum is set, so the bar
                // starts from zero for this pass.
                viewModel.ProgressMaximum = 0;
                viewModel.ProgressValue = 0;
                // One progress step per message in the search result.
                viewModel.ProgressMaximum = viewModel.Messages.Count;
            }, DispatcherPriority.Background);

            // The try wraps each result, so a failing message is counted and logged and the
            // export goes on with the remaining results.
            foreach (var message in viewModel.Messages)
            {
                try
                {
                    // The token is checked before each message and is not passed to ExportMessage,
                    // so a cancellation takes effect between messages.
                    token.ThrowIfCancellationRequested();
                    await ExportMessage(message, exportFolder, viewModel.ExportFormat, viewModel.NamingConvention);
                    msgCount++;
                    // Show total progress
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue++;
                    }, DispatcherPriority.Background);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so that a cancellation ends the whole export instead of being
                    // counted as a failed message.
                    throw;
                }
                catch (Exception ex)
                {
                    failed++;
                    using var sws = new StreamWriter(LogFilePath, true);
                    // This entry names no file, only the error text.
                    sws.WriteLine(DateTime.Now.ToString() + "::  File : " + ", Error : " + ex.Message);
                }
            }
            using var log = new StreamWriter(LogFilePath, true);
            // There is no skipped count here because this path applies no date filter.
            log.WriteLine(DateTime.Now.ToString() + "::  Folder : "+ "Search Result" + ", Items: " + "Exported Successfuly = " + msgCount + ", Failed = " + failed);
        }

    }
}
