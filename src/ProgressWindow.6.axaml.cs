/*
 * Copies one tree node of a Notes database into a PST, then moves on to that node's children. The
 * destination subfolder is reused by display name, or created with a container class picked from
 * the node's name and type. That class then decides which NSFUtility conversion each document goes
 * through. Progress goes to the shared ExportProgressViewModel on the UI thread, and per-item
 * errors and per-folder totals are appended to LogFilePath. App.IsDemo caps each folder at 20
 * items, and each child is handled by CopyNodeToSinglePST with the folder found or created here as
 * its parent.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Domino;
using VelleRen.Helpers;
using VelleRen.Models;
using VelleRen.ViewModels;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Mapi;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace VelleRen;

public partial class ProgressWindow : Window
{
    private async Task CopyAllItemsAsync(
                TreeNode node,
                FolderInfo dstFolder,
                PersonalStorage dstPST,
                NSFUtility nSFUtility,
                NotesDatabase nsfDatabase,
                string nordeLixDir,
                ExportProgressViewModel viewModel,
                CancellationToken token)
    {
        // Check if folder exists, if not create it
        var folderName = node.Name;
        // count holds items written, skipped holds items left out by the date filter plus entries
        // never reached (added after the loop), and failed holds items whose conversion or write
        // threw.
        var count = 0;
        var skipped = 0;
        var failed = 0;
        // Matching is by exact display name, so an existing folder is reused with its own
        // container class, and that class then drives the conversion below.
        var folderInfo = dstFolder.EnumerateFolders().FirstOrDefault(f => f.DisplayName == folderName);
        if (folderInfo == null)
        {
            // The special classes need both the name and the folder type to match, so a
            // Calendar-typed folder with another name falls to the default branch.
            if (folderName=="Calendar" && node.Type==FolderType.Calendar)
            {
                folderInfo = dstFolder.AddSubFolder(folderName, "IPF.Appointment");

            }
            else if (folderName == "Contacts" && node.Type == FolderType.Contact)
            {
                folderInfo = dstFolder.AddSubFolder(folderName,"IPF.Contact");

            }
            else if (node.Type == FolderType.Note)
            {
                folderInfo = dstFolder.AddSubFolder(folderName,"IPF.StickyNote");
            }
            else if (folderName=="Alarms" && node.Type == FolderType.Task ||
                folderName == "To Do's" && node.Type == FolderType.Task)
            {
                folderInfo = dstFolder.AddSubFolder(folderName, "IPF.Task");
            }
            else
            {
                // The default takes the parent's container class, or IPF.Note when the parent has
                // none, so subfolders of a task or contact folder keep that class.
                folderInfo = dstFolder.AddSubFolder(folderName, string.IsNullOrEmpty(dstFolder.ContainerClass) ? "IPF.Note" : dstFolder.ContainerClass);
            }

        }

        // Only export messages if this node is checked and has entries
        if (node.IsChecked && !string.IsNullOrWhiteSpace(node.EntryIdString))
        {
            var srcFolder = nsfDatabase.GetView(node.EntryIdString);

            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                viewModel.ProgressValue = 0;
                // In demo mode the maximum is clamped to 20 to match the loop's cutoff, so 150
                // entries show as a bar out of 20.
                viewModel.ProgressMaximum = App.IsDemo && srcFolder.EntryCount>=20 ? 20:srcFolder.EntryCount;
            }, DispatcherPriority.Background);

               
               

            Domino.NotesDocument Message = srcFolder.GetFirstDocument();
            while (Message != null)
            {
                // Cancellation check
                token.ThrowIfCancellationRequested();

                //when isDemo true only 20 messgaes are export
                if (App.IsDemo && count >= 20)
                    break;

                // Each document gets its own try, so a bad one is logged and counted as failed
                // without stopping the rest of the folder.
                try
                {
                    var subject = "no subject";
                    if (folderInfo.ContainerClass == "IPF.Appointment")
                    {
                        // Conversion runs through Task.Run so the heavy work happens off the
                        // calling thread.
                        var calendarItem = await Task.Run(() => nSFUtility.ToMapiCalendarItem(Message));
                        //validation for corupt recurrance pattern on pst higration
                        if(calendarItem.Recurrence!=null && calendarItem.Recurrence.RecurrencePattern==null)
                        {
                            // A recurrence with no pattern is dropped, so the item is stored as a
                            // single occurrence.
                            calendarItem.Recurrence = null;
                        }
                        folderInfo.AddMapiMessageItem(calendarItem);
                        subject = calendarItem.Subject;
                        count++;
                    }
                    else if (folderInfo.ContainerClass == "IPF.Contact")
                    {
                        var contactItem = await Task.Run(() => nSFUtility.ToMapiContactItem(Message));
                        folderInfo.AddMapiMessageItem(contactItem);
                        subject = contactItem.NameInfo.DisplayName;
                        count++;
                    }
                    else if (folderInfo.ContainerClass == "IPF.StickyNote")
                    {
                        var noteItem = await Task.Run(() => nSFUtility.ToMapiNoteItem(Message));
                        folderInfo.AddMapiMessageItem(noteItem);
                        subject = noteItem.Subject;
                        count++;
                    }
                    else if (folderInfo.ContainerClass == "IPF.Task")
                    {
                        var taskItem = await Task.Run(() => nSFUtility.ToMapiTaskItem(Message));
                        folderInfo.AddMapiMessageItem(taskItem);
                        subject = taskItem.Subject;
                        count++;
                    }
                    else
                    {
                        var add = true;
                        var item = await Task.Run(() => nSFUtility.ToMapiMessage(Message));
                        subject = item.Subject;

                        // The date filter applies only to mail items and only when both dates are
                        // set; if either is missing, add stays true. It compares the delivery date
                        // without its time, so with a start of 1 Mar and an end of 31 Mar, both at
                        // midnight, an item delivered 31 Mar 18:00 is kept.
                        if (viewModel.IsDateFilterChecked)
                        {
                            if (viewModel.StartDate.HasValue)
                            {
                                if (viewModel.EndDate.HasValue)
                                {
                                    add = item.DeliveryTime.Date >= viewModel.StartDate.Value &&
                                        item.DeliveryTime.Date <= viewModel.EndDate.Value;
                                }
                            }
                        }
                        if (add)
                        {
                            folderInfo.AddMapiMessageItem(item.ToMapiMessageItem());
                            count++;
                        }
                        else
                            skipped++;

                    }


                    // Update ProgressBar on UI thread
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.CurrentFolderName = node.Name+"/"+subject;
                        // This runs for kept and date-skipped items alike, but not for items that
                        // throw, because the exception jumps past it.
                        viewModel.ProgressValue++;
                    }, DispatcherPriority.Background);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so that cancellation is not logged and counted as a failed item by
                    // the general catch below.
                    throw; // propagate cancellation
                }
                catch (Exception ex)
                {
                    failed++;
                    using var sw = new StreamWriter(this.LogFilePath, true);
                    sw.WriteLine($"{DateTime.Now} :: Message: {ex.Message}");
                }
                finally
                {
                    // Advancing in finally moves past a document whose conversion threw, so the
                    // loop cannot spin on the same document.
                    Message = srcFolder.GetNextDocument(Message);
                }
            }

            //recalculating skipped messages
            skipped += srcFolder.EntryCount - (count + skipped);
            // The line above counts entries the loop never reached, such as those past the demo
            // cap, as skipped. For example, 50 entries with 20 exported and none filtered give
            // Skipped = 30.
            using var sw1 = new StreamWriter(this.LogFilePath, true);
            sw1.WriteLine(DateTime.Now + "::  Folder : " + node.Name + ", Items: Exported Successfuly = " + count + ", Skipped = " + skipped + ", Failed = " + failed);

        }

        // Recursively process children
        foreach (var childNode in node.Nodes)
        {
            // This node's folder is created even when the node is unchecked, so each child is
            // always placed under it.
            await CopyNodeToSinglePST(childNode, dstPST, folderInfo, nSFUtility, nsfDatabase, nordeLixDir, viewModel, token);
        }
    }
}
