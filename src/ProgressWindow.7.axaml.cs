/*
 * Copies a tree of Notes folders into a PST, one node at a time. Each node gets a destination
 * folder, either an existing one or a newly created one. If the node is checked and names a Notes
 * view, each document is converted through NSFUtility and added to that folder. Progress goes to
 * the view model on the UI thread, and errors and per-folder totals are appended to LogFilePath.
 * Child nodes are handled depth-first under the parent's destination folder, and the shared token
 * can stop the whole walk.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Avalonia.Threading;
using Domino;
using VelleRen.Models;
using VelleRen.ViewModels;
using VelleRen.Helpers;

namespace VelleRen;

public partial class ProgressWindow : Avalonia.Controls.Window
{
    
    #region Exports

    /// <summary>
    /// Recursive worker that handles one node and then its subtree. dstFolder is the parent PST
    /// folder in which this node's folder is looked up or created.
    /// </summary>
    private async Task CopyNodeToSeparatePST(
        TreeNode node,
        PersonalStorage dstPST,
        FolderInfo dstFolder,
        NSFUtility nSFUtility,
        NotesDatabase nsfDatabase,
        string nordeLixDir,
        ExportProgressViewModel viewModel, CancellationToken token)
    {
        var count = 0;
        var skipped = 0;
        var failed = 0;
        var folderName = node.Name;
        // The lookup is by exact display name among dstFolder's direct subfolders, so a folder
        // that already exists is reused rather than duplicated.
        var currentFolder = dstFolder.EnumerateFolders().FirstOrDefault(f => f.DisplayName == folderName);
        if (currentFolder == null)
        {
            // Well-known Notes folder names map to PST predefined folders, and some are renamed:
            // Sent becomes Sent Items, JunkMail becomes Junk Email, and a task-typed To Do's
            // becomes Tasks. Trash reuses Deleted Items. Any Note-typed node goes to Notes
            // whatever its name. Unmatched names become a subfolder that takes the parent's
            // container class, or IPF.Note when the parent's is blank.
            if (folderName == "Inbox")
                currentFolder = dstPST.CreatePredefinedFolder(folderName,StandardIpmFolder.Inbox);
            else if (folderName == "Sent")
                currentFolder = dstPST.CreatePredefinedFolder("Sent Items",StandardIpmFolder.SentItems);
            else if (folderName == "Drafts")
                currentFolder = dstPST.CreatePredefinedFolder(folderName,StandardIpmFolder.Drafts);
            else if (folderName == "Outbox")
                currentFolder = dstPST.CreatePredefinedFolder(folderName,StandardIpmFolder.Outbox);
            else if (folderName == "JunkMail")
                currentFolder = dstPST.CreatePredefinedFolder("Junk Email",StandardIpmFolder.JunkEmail);
            else if (folderName == "Trash")
                currentFolder = dstPST.GetPredefinedFolder(StandardIpmFolder.DeletedItems);
            else if (folderName == "Calendar" && node.Type == FolderType.Calendar)
                currentFolder = dstPST.CreatePredefinedFolder(folderName, StandardIpmFolder.Appointments);
            else if (folderName == "Contacts" && node.Type == FolderType.Contact )
                currentFolder = dstPST.CreatePredefinedFolder(folderName, StandardIpmFolder.Contacts);
            else if(node.Type == FolderType.Note)
                currentFolder = dstPST.CreatePredefinedFolder(folderName, StandardIpmFolder.Notes);
            else if (folderName == "Alarms" && node.Type == FolderType.Task)
                currentFolder = dstFolder.AddSubFolder(folderName, "IPF.Task");
            else if (folderName == "To Do's" && node.Type == FolderType.Task)
                currentFolder = dstPST.CreatePredefinedFolder("Tasks", StandardIpmFolder.Tasks);
            else
                currentFolder = dstFolder.AddSubFolder(folderName, string.IsNullOrWhiteSpace(dstFolder.ContainerClass) ? "IPF.Note" : dstFolder.ContainerClass);
        }

        // An unchecked node still gets its folder created and its children visited, but none of
        // its own documents are copied.
        if (node.IsChecked)
        {
            // A node without an entry id string has no view to read, so it only acts as a
            // container.
            if (!string.IsNullOrWhiteSpace(node.EntryIdString))
            {
                var srcFolder = nsfDatabase.GetView(node.EntryIdString);
                await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = 0;
                        // In demo mode the bar tops out at 20. A view of 57 entries gives a
                        // maximum of 20, and one of 12 entries gives 12.
                        viewModel.ProgressMaximum = App.IsDemo && srcFolder.EntryCount >= 20 ? 20 : srcFolder.EntryCount;
                    },
                    DispatcherPriority.Background);
                var Message = srcFolder.GetFirstDocument();
                while (Message != null)
                {
                    token.ThrowIfCancellationRequested();
                    // This cap matches the progress maximum set above, so a demo run stops after
                    // 20 added items per folder.
                    if (App.IsDemo && count >= 20)
                        break;
                    try
                    {
                        var subject = "no subject";
                        // The item kind comes from the destination folder's container class, not
                        // from the node type. Folders whose class matches none of these strings
                        // get plain mail messages.
                        if (currentFolder.ContainerClass == "IPF.Appointment")
                        {
                            var calendarItem = await Task.Run(() => nSFUtility.ToMapiCalendarItem(Message));
                            // A recurrence object with no pattern is dropped, and the item is
                            // added as a single occurrence.
                            if (calendarItem.Recurrence != null && calendarItem.Recurrence.RecurrencePattern == null)
                                calendarItem.Recurrence = null;
                            currentFolder.AddMapiMessageItem(calendarItem);
                            subject = calendarItem.Subject;
                            count++;
                        }
                        else if (currentFolder.ContainerClass == "IPF.Contact")
                        {
                            var contact = await Task.Run(() => nSFUtility.ToMapiContactItem(Message));
                            currentFolder.AddMapiMessageItem(contact);
                            subject = contact.NameInfo.DisplayName;
                            count++;
                        }
                        else if (currentFolder.ContainerClass == "IPF.StickyNote")
                        {
                            var rtfContent = await Task.Run(() => nSFUtility.ToMapiNoteItem(Message));
                            currentFolder.AddMapiMessageItem(rtfContent);
                            subject = rtfContent.Subject;
                            count++;
                        }
                        else if (currentFolder.ContainerClass == "IPF.Task")
                        {
                            var task = await Task.Run(() => nSFUtility.ToMapiTaskItem(Message));
                            currentFolder.AddMapiMessageItem(task);
                            subject = task.Subject;
                            count++;
                        }
                        else
                        {
                            var addMsg = true;
                            var mapiMsg = await Task.Run(() => nSFUtility.ToMapiMessage(Message));
                            subject = mapiMsg.Subject;
                            // The date filter applies only to mail and only when both dates are
                            // set. It compares calendar dates inclusively, so a message delivered
                            // late on EndDate is still included.
                            if (viewModel.IsDateFilterChecked)
                            {
                                if (viewModel.StartDate is not null && viewModel.EndDate is not null)
                                    addMsg = mapiMsg.DeliveryTime.Date >= viewModel.StartDate.Value &&
                                             mapiMsg.DeliveryTime.Date <= viewModel.EndDate.Value;
                            }

                            if (addMsg)
                            {
                                currentFolder.AddMapiMessageItem(mapiMsg.ToMapiMessageItem());
                                count++;
                            }
                            else
                            {
                                skipped++;
                            }
                        }

                        // Filtered-out mail also advances the bar, but a document whose conversion
                        // or add throws does not.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.CurrentFolderName = node.Name + "/" + subject;
                                viewModel.ProgressValue++;
                            },
                            DispatcherPriority.Background);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so it ends the whole recursive export instead
                        // of being counted as a failed item.
                        throw;
                    }
                    catch (Exception e)
                    {
                        // Each failure reopens the log in append mode and writes one line. The
                        // loop then moves on to the next document.
                        failed++;
                        using StreamWriter sw = new StreamWriter(LogFilePath, append: true);
                        sw.WriteLine($"{DateTime.Now} :: Message: {e.Message}");
                    }
                    finally
                    {
                        // Advancing in finally keeps the loop moving after a failure. On
                        // cancellation it still runs before the exception leaves.
                        Message = srcFolder.GetNextDocument(Message);
                    }
                }

                // Entries never reached are added to skipped. For example, a 57-entry view cut off
                // by the demo cap at 20 exported items with 0 filtered gives 37 skipped.
                skipped += srcFolder.EntryCount - (count + skipped);
                using StreamWriter sw2 = new StreamWriter(LogFilePath, append: true);
                sw2.WriteLine(DateTime.Now + "::  Folder : " + node.Name + ", Items: Exported Successfuly = " + count +
                              ", Skipped = " + skipped + ", Failed = " + failed);
            }
        }

        // Children are visited in order, each under this node's resolved folder, so the PST
        // nesting mirrors the source tree below any predefined folder.
        foreach (var n in node.Nodes)
            await CopyNodeToSeparatePST(n, dstPST,currentFolder, nSFUtility, nsfDatabase, nordeLixDir,viewModel, token);
    }

    #endregion
}
