/*
 * Exports mail data chosen in this window to an Office 365 mailbox through an Aspose EWS client,
 * to MBOX files, to a PST, or as separate message files. Notes databases are read through Domino
 * views and documents, and NSFUtility converts documents into MAPI messages and contacts.
 * ExportSelectedDataAsync starts a run: it creates the NordeLix output directory and a log file at
 * LogFilePath, picks an exporter from ExportFormat, stores the outcome in Result and closes the
 * window. The exporters share the ExportProgressViewModel and send status and progress changes to
 * the UI thread through Dispatcher.UIThread. The Office 365, contact, calendar and search-result
 * loops log each failed item and count it, then go on to the next one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using VelleRen.Helpers;
using VelleRen.Helpers.Enums;
using VelleRen.ViewModels;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Domino;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Path = System.IO.Path;
using Aspose.Email;
using static System.Net.WebRequestMethods;
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Clients;
using Aspose.Email.Clients.Exchange.WebService;
using MF = Aspose.Email.Storage.Pst.MessageFormat;
using PF = Aspose.Email.Storage.Pst.PersonalStorageFormatSpecification;
using CM = Aspose.Email.Storage.Pst.ConflictResolution;
using Avalonia.Threading;
using System.Net;
using Avalonia.Controls.Shapes;
using System.Threading;
using System.Text.RegularExpressions;
using Avalonia.Animation;
using Aspose.Email.Storage.Mbox;
using Microsoft.Playwright;

namespace VelleRen
{
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Maps one tree node onto an Exchange folder under parentFolder, appends the node's Notes
        /// documents to it as mail, then passes each checked child to ExportToOffice365 with a
        /// parent folder. A Contact node goes to ExportContacts instead, and its children are not
        /// visited. The conditions are tested in order, so the Contact type wins over any name. The
        /// names Inbox, Drafts, Outbox, Sent, JunkMail and Trash win over the Note and Task types,
        /// so a Task node named Sent lands in Sent Items.
        /// </summary>
        private async Task ExportToOffice365Primary(NSFUtility nSFUtility, NotesDatabase nsfDatabase, Models.TreeNode Node, Aspose.Email.Clients.Exchange.ExchangeFolderInfo parentFolder)
        {

            var dataContext = this.DataContext;
            if (dataContext is ExportProgressViewModel viewModel)
            {
                string folderName = Node.Name;
                // Starts as an empty folder info. If the lookup below throws, the error is logged and
                // this node and its children are skipped.
                ExchangeFolderInfo folder = new ExchangeFolderInfo();
                try
                {
                    if (Node.Type == Models.FolderType.Contact)
                    {
                        var Contactsfolders = nsfDatabase.GetView(Node.EntryIdString);
                        await ExportContacts(viewModel.Client,nSFUtility,Contactsfolders, Node.Name);
                        return;
                    }
                    else if (folderName == "Inbox")
                    {
                        // An Inbox directly under the mailbox root is the mailbox's own Inbox. An
                        // Inbox nested deeper is found, or created, by name under its parent like
                        // any other folder.
                        if (parentFolder.Uri == viewModel.Client.MailboxInfo.RootUri)
                        {
                            folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.InboxUri);
                        }
                        else if (!viewModel.Client.FolderExists(parentFolder.Uri, folderName, out folder))
                        {
                            folder = viewModel.Client.CreateFolder(parentFolder.Uri, folderName);
                        }
                    }
                    else if (folderName == "Drafts")
                    {
                        folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.DraftsUri);
                    }
                    else if (folderName == "Outbox")
                    {
                        folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.OutboxUri);
                    }
                    else if (folderName == "Sent")
                    {
                        folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.SentItemsUri);
                    }
                    else if (folderName == "JunkMail")
                    {
                        folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.JunkeMailsUri);
                    }
                    else if (folderName == "Trash")
                    {
                        folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.DeletedItemsUri);
                    }
                    else if (Node.Type == Models.FolderType.Note)
                    {
                        folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.NotesUri);
                    }
                    else if (Node.Type == Models.FolderType.Task)
                    {
                        folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.TasksUri);
                    }
                    else if (parentFolder.Uri == null)
                    {
                        // A parent with no Uri is treated as the mailbox root, so top-level nodes
                        // land directly under it. The first FolderExists call only tests for the
                        // folder; the overload with the out parameter is what fills folder.
                        if (viewModel.Client.FolderExists(viewModel.Client.MailboxInfo.RootUri, folderName))
                        {
                            viewModel.Client.FolderExists(viewModel.Client.MailboxInfo.RootUri, folderName, out folder);
                        }
                        else
                            folder = viewModel.Client.CreateFolder(viewModel.Client.MailboxInfo.RootUri, folderName);
                    }
                    else
                    {
                        // An existing folder with the same name is reused rather than duplicated,
                        // so a second run appends into the same folders.
                        if (viewModel.Client.FolderExists(parentFolder.Uri, folderName))
                        {
                            viewModel.Client.FolderExists(parentFolder.Uri, folderName, out folder);
                        }
                        else
                            folder = viewModel.Client.CreateFolder(parentFolder.Uri, folderName);
                    }
                }
                catch (Exception ex)
                {
                    using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                    {
                        sw.WriteLine(DateTime.Now.ToString() + "::  Folder : " + folderName + ", Error : " + ex.Message);
                    }
                    // A failure while resolving the folder ends this node here, so neither its
                    // documents nor its children are exported.
                    return;
                }
                try
                {
                    // The folder above is resolved, and created if absent, even when the node
                    // itself is unchecked. Documents are exported only for a node that is checked
                    // and has a view id.
                    if (Node.IsChecked && !string.IsNullOrWhiteSpace(Node.EntryIdString))
                    {
                        int count = 0;
                        int failed = 0;

                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ExportCompleted = "[ Creating Folder : " + folderName + " ]";
                        });
                        NotesView Folder = nsfDatabase.GetView(Node.EntryIdString);

                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // The bar maximum follows the demo cap: a view of 57 entries gives 20
                            // in demo mode and 57 otherwise, while a view of 12 gives 12 either
                            // way.
                            viewModel.ProgressMaximum = App.IsDemo && Folder.EntryCount > 20 ? 20 : Folder.EntryCount;
                            viewModel.ProgressValue = 0;
                            viewModel.CurrentFolderName = "[ Exporting Items Inside : " + folderName + " ]";
                        });
                        // Msg lives outside the loop so the per-item catch can log a subject. If
                        // ToMapiMessage or the conversion throws, Msg still holds the previous
                        // item's message, or the empty one created here.
                        MailMessage Msg = new MailMessage();


                        NotesDocument Message = Folder.GetFirstDocument();

                        while (Message != null)
                        {
                            // count rises only for items that get through without an exception, so
                            // in demo mode failed items don't count toward the 20.
                            if (App.IsDemo && count >= 20) break;
                            try
                            {

                                
                                // The Notes-to-MAPI conversion runs on the thread pool, which
                                // keeps the UI thread free. The loop awaits it before
                                // GetNextDocument reassigns Message, so the lambda reads the
                                // current document.
                                var mapiItem = await System.Threading.Tasks.Task.Run(() =>
                                {
                                    return nSFUtility.ToMapiMessage(Message);
                                });

                                using (var message = mapiItem)
                                {
                                    
                                        Msg = message.ToMailMessage(new MailConversionOptions() { ConvertAsTnef = true });

                                        // With the filter on, only messages whose day lies from
                                        // StartDate to EndDate, both ends included, are appended.
                                        // A null bound makes the lifted comparison false, so
                                        // nothing is appended. Items the filter drops still reach
                                        // count++ and the progress step, so the logged success
                                        // count covers every item processed without an exception.
                                        if (viewModel.IsDateFilterChecked)
                                        {
                                            if (Msg.Date.Date >= viewModel.StartDate && Msg.Date.Date <= viewModel.EndDate)
                                            {
                                                viewModel.Client.AppendMessage(folder.Uri, Msg);
                                            }
                                        }
                                        else
                                        {
                                            viewModel.Client.AppendMessage(folder.Uri, Msg);
                                        }
                                    

                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        viewModel.CurrentFolderName = "[ Exporting : " + folderName + " / " + message.Subject + " ]";
                                        viewModel.ProgressValue++;
                                    });

                                    count++;
                                }
                            }
                            catch (Exception ex)
                            {
                                failed++;
                                using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                                {
                                    sw.WriteLine(DateTime.Now.ToString() + "::  Folder : " + folderName + ", Message Subject: " + Msg.Subject + ", Message Index : " + count.ToString() + ", Error : " + ex.Message);
                                }
                            }

                            // The next document is fetched after the try/catch, so a failed item
                            // never stops the walk through the view.
                            Message = Folder.GetNextDocument(Message);
                        }
                        using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                        {
                            sw.WriteLine(DateTime.Now.ToString() + "::  Folder : " + folderName + ", Exported Successfully: " + count.ToString() + ", Failed: " + failed.ToString());
                        }
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressValue = 0;
                        });

                        // Checked descendants of a checked node are nested under the folder just
                        // resolved for it.
                        if (Node.Nodes.Count > 0)
                        {
                            foreach (var item in Node.Nodes)
                            {
                                // IsNodeChecked is also true for a child that is unchecked but has
                                // a checked descendant, so the walk can reach deeper selections.
                                if (IsNodeChecked(item))
                                {
                                    await ExportToOffice365(nSFUtility,nsfDatabase, item, folder);
                                }
                            }
                        }
                    }
                    else
                    {
                        // An unchecked node adds no level: its checked descendants are exported
                        // straight under parentFolder.
                        if (Node.Nodes.Count > 0)
                        {
                            foreach (var item in Node.Nodes)
                            {
                                if (IsNodeChecked(item))
                                {
                                    await ExportToOffice365(nSFUtility,nsfDatabase, item, parentFolder);
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                    {
                        sw.WriteLine(DateTime.Now.ToString() + "::  Folder : " + folderName + ", Error : " + ex.Message);
                    }
                }
            }

        }

        /// <summary>
        /// Walks a Notes contacts view, converts each document with ToMapiContactItem on the thread
        /// pool, and creates it through the client's CreateContact, which takes no folder, so
        /// folderName is used only in status text and log lines. The demo cap, progress steps and
        /// per-item logging work as in the mail export.
        /// </summary>
        private async Task ExportContacts(Aspose.Email.Clients.Exchange.WebService.IEWSClient Client, NSFUtility nSFUtility,NotesView folderInfo, string folderName)
        {
            var dataContext = this.DataContext;
            if (dataContext is ExportProgressViewModel viewModel)
            {
                ExchangeFolderInfo folder = new ExchangeFolderInfo();
                try
                {
                    int count = 0;
                    int failed = 0;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressMaximum = App.IsDemo && folderInfo.EntryCount > 20 ? 20 : folderInfo.EntryCount;
                        viewModel.ProgressValue = 0;
                        viewModel.ExportCompleted = "[ Exporting Items Inside : " + folderName + " ]";
                    });
                    // contact is kept outside the loop so the catch can log a display name. When a
                    // conversion throws, the name logged is the previous contact's.
                    MapiContact contact = new MapiContact();

                    
                    NotesDocument Message = folderInfo.GetFirstDocument();

                    while (Message != null)
                    {
                        if (App.IsDemo && count >= 20) break;
                        try
                        {

                            
                            var message = await System.Threading.Tasks.Task.Run(() =>
                            {
                                return nSFUtility.ToMapiContactItem(Message);
                            });
                            contact = message;

                            

                            // count is raised only after CreateContact returns, so a contact that
                            // fails to convert or that the client rejects is counted as failed.
                            Client.CreateContact(contact);
                            count++;

                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.CurrentFolderName = "[ Exporting : " + folderName + " / " + contact.NameInfo.DisplayName + " ]";
                                viewModel.ProgressValue++;
                            });


                        }
                        catch (Exception ex)
                        {
                            failed++;
                            using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                            {
                                sw.WriteLine(DateTime.Now.ToString() + "::  Folder : Contacts, Contact Name: " + contact.NameInfo.DisplayName + ", Message Index : " + count.ToString() + ", Error : " + ex.Message);
                            }
                        }

                        Message = folderInfo.GetNextDocument(Message);
                    }

                    using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                    {
                        sw.WriteLine(DateTime.Now.ToString() + "::  Folder : Contacts, Exported Successfully: " + count.ToString() + ", Failed: " + failed.ToString());
                    }
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = 0;
                    });

                }
                catch (Exception ex)
                {
                    using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                    {
                        sw.WriteLine(DateTime.Now.ToString() + "::  Folder : " + folderName + ", Error : " + ex.Message);
                    }
                }
            }

        }

        /// <summary>
        /// Appends every MAPI message of a PST folder, and recursively of its subfolders, to the
        /// mailbox Calendar folder, so the folder tree is flattened into one calendar. A folder
        /// whose display name contains Birthdays, at any depth, goes to ExportBirthdays instead,
        /// and its subfolders are not visited. The method runs synchronously and does not await its
        /// InvokeAsync calls, so UI updates are queued while the loop carries on.
        /// </summary>
        private void ExportCalendar(IEWSClient Client, FolderInfo folderInfo)
        {
            var dataContext = this.DataContext;
            if (dataContext is ExportProgressViewModel viewModel)
            {
                if (folderInfo.DisplayName.Contains("Birthdays"))
                {
                    ExportBirthdays(Client, folderInfo);
                }
                else
                {
                    try
                    {
                        int count = 0;
                        int failed = 0;
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // ContentCount is the PST folder's item count, capped at 20 in demo
                            // mode to match the break below.
                            viewModel.ProgressMaximum = App.IsDemo && folderInfo.ContentCount > 20 ? 20 : folderInfo.ContentCount;
                            viewModel.ProgressValue = 0;
                            viewModel.ExportCompleted = "[ Exporting Items Inside : " + folderInfo.DisplayName + " ]";
                        });
                        var msg = new MailMessage();
                        foreach (var message in folderInfo.EnumerateMapiMessages())
                        {

                            Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.CurrentFolderName = "[ Exporting : " + folderInfo.DisplayName + " / " + message.Subject + " ]";
                            });

                            // The demo check comes after the status update is queued, so the 21st
                            // subject is shown before the loop stops.
                            if (App.IsDemo && count >= 20) break;
                            try
                            {
                                
                                msg = message.ToMailMessage(new MailConversionOptions() { ConvertAsTnef = true });
                                // Every item goes to CalendarUri, whatever PST folder it came
                                // from.
                                Client.AppendMessage(Client.MailboxInfo.CalendarUri, msg);
                                count++;
                                Dispatcher.UIThread.InvokeAsync(() =>
                                {

                                    viewModel.ProgressValue++;
                                });

                            }
                            catch (Exception ex)
                            {
                                failed++;
                                using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                                {
                                    sw.WriteLine(DateTime.Now.ToString() + ":: , Folder : Calendar, Message Subject: " + msg.Subject + ", Message Index : " + count.ToString() + ", Error : " + ex.Message);
                                }
                            }
                        }
                        using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                        {
                            sw.WriteLine(DateTime.Now.ToString() + "::  Folder : Calendar, Exported Successfully: " + count.ToString() + ", Failed: " + failed.ToString());
                        }

                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressValue = 0;
                        });

                        // Each subfolder call resets ProgressMaximum and ProgressValue, so the bar
                        // restarts with that folder's own count.
                        if (folderInfo.HasSubFolders)
                        {
                            foreach (var item in folderInfo.EnumerateFolders())
                            {
                                ExportCalendar(Client, item);

                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }

        }

        /// <summary>
        /// Copies a PST birthdays folder into the mailbox calendar subfolder whose display name is
        /// exactly Birthdays. The demo cap, the queued UI updates and the success and failure
        /// counts follow ExportCalendar, but this method does not visit subfolders.
        /// </summary>
        private void ExportBirthdays(IEWSClient Client, FolderInfo folderInfo)
        {
            var dataContext = this.DataContext;
            if (dataContext is ExportProgressViewModel viewModel)
            {
                try
                {
                    int count = 0;
                    int failed = 0;
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressMaximum = App.IsDemo && folderInfo.ContentCount > 20 ? 20 : folderInfo.ContentCount;
                        viewModel.ProgressValue = 0;
                        viewModel.ExportCompleted = "[ Exporting Items Inside : " + folderInfo.DisplayName + " ]";
                    });
                    var calendar = new Aspose.Email.Mapi.MapiCalendar();
                    foreach (var message in folderInfo.EnumerateMapiMessages())
                    {

                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.CurrentFolderName = "[ Exporting : " + folderInfo.DisplayName + " / " + message.Subject + " ]";
                        });
                        if (App.IsDemo && count >= 20) break;
                        try
                        {
                            // The subfolder list is fetched again for every message. If several
                            // subfolders are named Birthdays the last one listed wins, and if none
                            // is, SubFolders stays the empty folder info created here. The lookup
                            // shares the try with the append, so a failed listing counts that
                            // message as failed and the loop goes on.
                            var SubFolders = new ExchangeFolderInfo();
                            var subFolders = Client.ListSubFolders(Client.MailboxInfo.CalendarUri);
                            foreach (var item in subFolders)
                            {
                                if (item.DisplayName == "Birthdays") SubFolders = item;
                            }
                            var msg = message.ToMailMessage(new MailConversionOptions() { ConvertAsTnef = true });
                            Client.AppendMessage(SubFolders.Uri, msg);
                            count++;
                            Dispatcher.UIThread.InvokeAsync(() =>
                            {

                                viewModel.ProgressValue++;
                            });


                        }
                        catch (Exception ex)
                        {
                            failed++;
                            using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                            {
                                sw.WriteLine(DateTime.Now.ToString() + ":: , Folder : Birthdays, Message Subject: " + calendar.Subject + ", Message Index : " + count.ToString() + ", Error : " + ex.Message);
                            }
                        }
                    }
                    using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                    {
                        sw.WriteLine(DateTime.Now.ToString() + "::  Folder : Birthdays, Exported Successfully: " + count.ToString() + ", Failed: " + failed.ToString());
                    }

                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = 0;
                    });

                }
                catch (Exception ex)
                {

                }

            }

        }

        /// <summary>
        /// Exports each checked database node into its own directory under nordeLixdir, named after
        /// the database file plus _MBOX_Export. The format SeparateMBOX sends each checked mail
        /// folder to ExportFolderToMbox, and any other format appends all of them to one .mbox
        /// file. Only the node's direct children of type Mail are considered, so contact, calendar
        /// and other folder types are skipped.
        /// </summary>
        public async Task ExportToMbox(string nordeLixdir, ExportProgressViewModel viewModel, CancellationToken token)
        {
            foreach (Models.TreeNode node in viewModel.Nodes)
            {
                if (!IsNodeChecked(node))
                    continue;

                // The file name without its extension names both the output directory and, in
                // single-file mode, the .mbox file, so two databases with the same file name share
                // one directory.
                string safeName = System.IO.Path.GetFileNameWithoutExtension(node.File!);
                string folderPath = System.IO.Path.Combine(nordeLixdir, safeName + "_MBOX_Export");
                System.IO.Directory.CreateDirectory(folderPath);

                // Each database node gets a new Notes session and its own NSFUtility built on it.
                var oleSession = new Domino.NotesSession();
                oleSession.Initialize("");
                var nSFUtility = new NSFUtility(oleSession);
                var nsfDatabase = oleSession.GetDatabase("", node.File);

                // The status update is queued at Background priority, so input and rendering on
                // the UI thread are handled first.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ExportCompleted = "Processing: " + Path.GetFileName(node.File);
                }, DispatcherPriority.Background);

                using (var sw = new StreamWriter(LogFilePath, true))
                    sw.WriteLine(DateTime.Now + ":: [ Export Format:" + viewModel.ExportFormat + " ]");

                using (var sw = new StreamWriter(LogFilePath, true))
                    sw.WriteLine(DateTime.Now + ":: [ Starting Export For:" + Path.GetFileName(node.File) + " ]");

                try
                {
                    if (viewModel.ExportFormat == "SeparateMBOX")
                    {
                        foreach (Models.TreeNode folder in node.Nodes)
                        {
                            // Cancellation is checked between folders here, and the token is also
                            // passed into each per-folder call.
                            token.ThrowIfCancellationRequested();

                            if (IsNodeChecked(folder) && folder.Type == Models.FolderType.Mail)
                            {
                                await ExportFolderToMbox(folder, nSFUtility, nsfDatabase, folderPath, viewModel, token);

                            }
                        }

                    }
                    else
                    {

                        string singleMboxPath = System.IO.Path.Combine(folderPath, safeName + ".mbox");
                        // The writer wraps the whole folder loop, so all checked mail folders of
                        // this database go into one file, which is closed when the loop ends or
                        // throws.
                        using (var writer = new MboxrdStorageWriter(singleMboxPath, false))
                        {
                            foreach (Models.TreeNode folder in node.Nodes)
                            {
                                token.ThrowIfCancellationRequested();

                                if (IsNodeChecked(folder) && folder.Type == Models.FolderType.Mail)
                                {
                                    await AppendFolderToSingleMbox(folder, nSFUtility, nsfDatabase, writer, viewModel, token);


                                }
                            }
                        }
                        
                    }

                }
                catch (OperationCanceledException)
                {
                    // The token is tested again. If it was cancelled, the exception goes up and
                    // ends the whole export. An OperationCanceledException raised while the token
                    // is not cancelled is swallowed, and the next database is processed.
                    token.ThrowIfCancellationRequested();
                }
                catch (Exception ex)
                {
                    // Any other error is logged against the database file, and the loop moves on
                    // to the next node.
                    using (var sw = new StreamWriter(LogFilePath, true))
                        sw.WriteLine(DateTime.Now + "::  File : " + node.File + ", Error : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns file unchanged when nothing exists at that path. Otherwise it adds or raises a
        /// trailing (n) counter until the path is free: with report.txt present it tries report
        /// (1).txt, then report (2).txt. For report (3).txt the counter starts from 3 and the
        /// existing space is kept, giving report (4).txt. A non-empty ext replaces the extension,
        /// but only on a renamed path.
        /// </summary>
        private string AppendFileNumberIfExists(string file, string ext="")
        {
            if (System.IO.File.Exists(file))
            {
                string directory = Path.GetDirectoryName(file);
                string filename = Path.GetFileNameWithoutExtension(file);
                string fileExtension = string.IsNullOrEmpty(ext) ? Path.GetExtension(file) : ext;

                int counter = 0;
                // The pattern matches only a number in parentheses at the very end of the name
                // without its extension, so report (3) draft is numbered from 1.
                var re = new Regex(@"\(([0-9]+)\)$");
                var match = re.Match(filename);
                string seperator = " ";
                if (match.Success)
                {
                    seperator = string.Empty;
                    var capture = match.Groups[1].Captures[0];
                    counter = int.Parse(capture.Value);
                    filename = filename.Replace("(" + capture.Value + ")", "");
                }

                do
                {
                    counter++;
                    file = Path.Combine(directory, $"{filename}{seperator}({counter}){fileExtension}");
                }
                while (System.IO.File.Exists(file));

            }
            return file;
        }

        /// <summary>
        /// A node counts as checked if it or any descendant is checked, found by depth-first
        /// recursion that stops at the first hit. If only one nested subfolder is ticked, every
        /// node on the path down to it returns true, so callers descend through them.
        /// </summary>
        public bool IsNodeChecked(Models.TreeNode treeNode)
        {
            return treeNode.IsChecked
                || treeNode.Nodes.Any(IsNodeChecked);
        }

        /// <summary>
        /// Starts a run. It stores a new cancellation source in cts, creates the NordeLix directory
        /// under the destination and a new log file, and picks an exporter by an exact,
        /// case-sensitive match on ExportFormat. SingleMBOX and pst have their own paths, and every
        /// other value goes to ExportEmails. However the run ends, IsRunning is cleared and the
        /// window closes, and Result tells the caller how it ended.
        /// </summary>
        private async Task ExportSelectedDataAsync(ExportProgressViewModel viewModel)
        {
            try
            {
                cts = new CancellationTokenSource();
                string NordeLixDir = Path.Combine(viewModel.DestinationPath, "NordeLix");
                System.IO.Directory.CreateDirectory(NordeLixDir);
                // The log name comes from the local long time string with colons and slashes
                // removed, so its form follows the current culture, and two runs in the same
                // second of the day share a file. A time shown as 9:05:07 gives a name ending in
                // logs (90507 ).log.
                LogFilePath = NordeLixDir + "/logs" + " (" + DateTime.Now.ToLongTimeString().Replace(":", "").Replace("/", "") + " )" + ".log";
                viewModel.IsRunning = true;
                if (viewModel.ExportFormat == "SingleMBOX")
                {
                    await ExportSelectedMsgToMbox(NordeLixDir, viewModel, cts.Token);
                }
                else if (viewModel.ExportFormat == "pst")
                {
                    await ExportSelectedMsgToPst(NordeLixDir, viewModel, cts.Token);
                }
                else
                {
                    await ExportEmails(NordeLixDir, viewModel, cts.Token);
                }
                using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                {
                    sw.WriteLine(DateTime.Now + ":: [ Export Completed! ]");
                }
                // Ok only means the chosen exporter returned without throwing; per-item errors it
                // logged and swallowed still end as Ok.
                this.Result = DialogResult.Ok;
            }
            catch (OperationCanceledException)
            {
                using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                {
                    sw.WriteLine(DateTime.Now + ":: [ Cancelled By User! ]");
                }
                // A cancellation is reported as Cancel, and any other exception as Error with its
                // message.
                this.Result = DialogResult.Cancel;
            }
            catch (Exception ex)
            {
                using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                {
                    sw.WriteLine(DateTime.Now + "::  File : " + "" + ", Error : " + ex.Message);
                }
                this.Error = ex.Message;
                this.Result = DialogResult.Error;
            }

            viewModel.IsRunning = false;
            this.Close();
        }

        /// <summary>
        /// Exports every entry captured in AllEntriesFlat as a separate file in a Search Result
        /// directory through ExportMessage. The whole loop runs on the thread pool, and each UI
        /// change is awaited on the dispatcher. Entries that no longer resolve, or that the date
        /// filter drops, are skipped without a progress step, so the bar can stop short of its
        /// maximum.
        /// </summary>
        public async Task ExportEmails(
     string nordeLixdir,
     ExportProgressViewModel viewModel,
     CancellationToken token)
        {
            string exportFolder = Path.Combine(nordeLixdir, "Search Result");
            Directory.CreateDirectory(exportFolder);
            await System.Threading.Tasks.Task.Run(async () =>
            {
                int msgCount = 0;
                int failed = 0;

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressMaximum = viewModel.AllEntriesFlat.Count;
                    viewModel.ProgressValue = 0;
                });

                try
                {
                    // Iterate the flat list captured at load time — no re-query needed
                    foreach (var meta in viewModel.AllEntriesFlat)
                    {
                        token.ThrowIfCancellationRequested();

                        Document doc;
                        try
                        {
                            doc = meta.Database.GetDocumentByUNID(meta.Unid);
                        }
                        catch
                        {

                            continue; // document deleted since load — skip
                        }

                        // The first value of the Form item decides which date field the filter
                        // reads.
                        string itemType = doc.GetItemValue("Form")[0].ToString();

                        // Date filter
                        if (viewModel.IsDateFilterChecked)
                        {
                            // Appointments are filtered by CalendarDateTime, tasks by DueDate and
                            // everything else by PostedDate. A document without that item is
                            // skipped.
                            string dateKey = itemType switch
                            {
                                "Appointment" => "CalendarDateTime",
                                "Task" => "DueDate",
                                _ => "PostedDate"
                            };
                            var dateVal = doc.GetItemValue(dateKey);
                            if (dateVal.Length == 0) continue;
                            var d = ((DateTime)dateVal[0]).Date;
                            // Both sides compare whole days, so a document on EndDate's own day
                            // still passes. A null bound makes its comparison false, so that side
                            // sets no limit, while the Office 365 export appends nothing when a
                            // bound is null.
                            if (d < viewModel.StartDate?.Date || d > viewModel.EndDate?.Date) continue;
                        }

                        await Dispatcher.UIThread.InvokeAsync(() =>
                            viewModel.CurrentFolderName = "[ Exporting : " + meta.Subject + " ]");

                        // The naming convention and format are passed on as they are, so file
                        // naming is decided inside ExportMessage. A document that fails is logged
                        // and counted, and the loop goes on with the next one.
                        try
                        {
                            await ExportMessage(doc, exportFolder,viewModel.ExportFormat,viewModel.NamingConvention);
                            msgCount++;
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            using (var sw = new StreamWriter(LogFilePath, true))
                                sw.WriteLine(DateTime.Now + "::  Message: " + meta.Subject + ", Error : " + ex.Message);
                        }
                        await Dispatcher.UIThread.InvokeAsync(() => viewModel.ProgressValue++);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // A failure outside a single document's export, other than a cancellation,
                    // ends the export.
                    failed++;
                    using (var sw = new StreamWriter(LogFilePath, true))
                        sw.WriteLine(DateTime.Now + "::  ExportEmails, Error : " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Builds a short file name from a subject. A null or blank subject becomes (no subject);
        /// otherwise each character the platform forbids in file names becomes an underscore, and
        /// the result is cut to maxLength characters. On Windows, where the colon is forbidden, Re:
        /// budget becomes Re_ budget. Replacing comes before cutting, so the result never exceeds
        /// maxLength, and a maxLength of zero or less gives an empty string.
        /// </summary>
        public static string SanitizeFileName(string subject, int maxLength = 30)
        {
            if (string.IsNullOrWhiteSpace(subject))
                return "(no subject)";

            char[] invalidChars = Path.GetInvalidFileNameChars();

            string safeName = new string(
                subject
                    .Select(c => invalidChars.Contains(c) ? '_' : c)
                    .Take(maxLength)
                    .ToArray()
            );

            return safeName;
        }

        /// <summary>
        /// Writes the messages in SelectedMessages into a Search Result subfolder of a PST at
        /// exportFilePath. The file name carries a timestamp of two-digit year, month and day, an
        /// underscore, then hours, minutes and seconds on a 24-hour clock. After each added
        /// message, a pass over AllEntriesFlat resets the progress bar, applies the date filter and
        /// updates the status text; that pass writes nothing to the PST. The PST is disposed when
        /// the lambda ends, on cancellation too.
        /// </summary>
        private async Task ExportSelectedMsgToPst(string NordeLixDir, ExportProgressViewModel viewModel, CancellationToken token)
        {
            using (StreamWriter sw = new StreamWriter(LogFilePath, true))
            {
                sw.WriteLine(DateTime.Now + ":: [ Starting Export into " + viewModel.ExportFormat.ToUpper() + " ... ]");
            }
            string timestamp = DateTime.Now.ToString("yyMMdd_HHmmss");

            {
                String exportFilePath = Path.Combine(NordeLixDir, "Search Result" + "_" + timestamp + ".pst");

                await System.Threading.Tasks.Task.Run(async () =>
                {
                    // ---- counters ----
                    int msgCount = 0;
                    int failed = 0;

                    using var pst = new PersonalStorage(exportFilePath,PF.Unicode,true,"Operations","",CM.DoNothing);
                    var searchFolder = pst.RootFolder.AddSubFolder("Search Result");

                    foreach (var meta in viewModel.SelectedMessages)
                    {
                        token.ThrowIfCancellationRequested();
                        // Each item from SelectedMessages is passed to AddMessage as it is.
                        pst.AddMessage(searchFolder, meta);
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // Progress is reset for every selected message, so with N selected
                            // messages the bar restarts N times over the full flat list.
                            viewModel.ProgressMaximum = viewModel.AllEntriesFlat.Count;
                            viewModel.ProgressValue = 0;
                        });
                        foreach (var meta2 in viewModel.AllEntriesFlat)
                        {
                            token.ThrowIfCancellationRequested();

                            Document doc;
                            try
                            {
                                doc = meta2.Database.GetDocumentByUNID(meta2.Unid);
                            }
                            catch
                            {

                                // Unlike the other UI updates in this loop, this one is not
                                // awaited. It is also the only place the inner pass raises
                                // ProgressValue.
                                Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    viewModel.ProgressValue++;
                                });
                                continue;
                            }

                            var itemType = doc.GetItemValue("Form")[0].ToString(); //Appointment,Task

                            // Date filter
                            if (viewModel.IsDateFilterChecked)
                            {
                                string dateKey = itemType switch
                                {
                                    "Appointment" => "CalendarDateTime",
                                    "Task" => "DueDate",
                                    _ => "PostedDate"
                                };
                                var dateVal = doc.GetItemValue(dateKey);
                                // As in ExportEmails, an entry with no value in the chosen date
                                // item, or with a day outside the bounds, is skipped.
                                if (dateVal.Length == 0) continue;
                                var date = ((DateTime)dateVal[0]).Date;
                                if (date < viewModel.StartDate?.Date || date > viewModel.EndDate?.Date) continue;
                            }
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.CurrentFolderName = "[ Exporting : " + meta2.Subject + " ]";
                            
                            });
                        }
                    }
                });
            }
        }

    }
}
