/*
 * Exports the checked folders of a Notes database tree, either as message files in a directory
 * tree that mirrors the folders or into a PST store, recursing into child nodes. For each mail
 * document it converts the document to a MAPI message on a thread-pool thread, updates the
 * progress view model through the UI dispatcher, applies the optional date filter, and hands the
 * message to an ExportMessage overload. Calendar and contact folders go to their own exporters
 * instead. Every step appends to LogFilePath, and demo mode caps a folder's messages at 20. The
 * PST path can afterwards split the store into parts of a chosen size, counting the parts through
 * StorageProcessed, and can merge them again. A cancellation from the token is rethrown from every
 * catch, while other errors are logged and skipped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Media;
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Domino;
using VelleRen.Helpers;
using VelleRen.Models;
using VelleRen.ViewModels;

namespace VelleRen
{
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Walks one tree node and its checked descendants, writing each message of a checked mail
        /// folder into a directory named after the node under exportPath. count and failed are
        /// per-call values: this call's own loop adds to them for its summary line. Each child call
        /// starts count at 0, so in demo mode the 20-message cap applies per folder. Only
        /// OperationCanceledException leaves this method; other errors are logged, and the caller's
        /// walk goes on.
        /// </summary>
        public async Task ExportMessagesFromFolder(TreeNode node, NSFUtility nSFUtility, NotesDatabase nsfDatabase, string exportPath, ExportProgressViewModel viewModel, CancellationToken token, int count = 0, int failed = 0)
        {
            try
            {
                // The directory is created even when the node itself is unchecked or has no entry
                // id, so every visited node leaves a directory. CreateDirectory does nothing if
                // the directory already exists.
                string curExportPath = Path.Combine(exportPath, node.Name);
                Directory.CreateDirectory(curExportPath);

                // Only a checked node with a non-blank entry id is read. A node without an id
                // still reaches the child walk below.
                if (node.IsChecked && !string.IsNullOrWhiteSpace(node.EntryIdString))
                {
                    // The entry id string is passed to GetView to open the Notes view that holds
                    // this folder's documents.
                    var folder = nsfDatabase.GetView(node.EntryIdString);

                    token.ThrowIfCancellationRequested();

                    // The log is opened in append mode for a single line and closed at once, so
                    // each line is written before the next step and lines from earlier runs are
                    // kept.
                    using (StreamWriter streamWriter = new StreamWriter(this.LogFilePath, true))
                    {
                        streamWriter.WriteLine(DateTime.Now + ":: [ Exporting: " + node.Name + " ]");
                    }

                    // Calendar and contact folders go to their own exporters, which receive
                    // exportPath rather than curExportPath. The message loop below handles every
                    // other folder type.
                    if (node.Type == FolderType.Calendar)
                    {
                        await this.ExportCalendar(node, nSFUtility, folder, exportPath, viewModel, token);
                    }
                    else if (node.Type == FolderType.Contact)
                    {
                        await this.ExportContacts(node, nSFUtility, folder, exportPath, viewModel, token);
                    }
                    else
                    {
                        // Initialize progress UI
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressValue = 0;
                            // In demo mode the maximum is capped to match the loop's 20-message
                            // break: a folder with 35 entries shows 20, and one with 12 shows 12.
                            viewModel.ProgressMaximum = (App.IsDemo && folder.EntryCount >= 20) ? 20 : folder.EntryCount;
                        }, DispatcherPriority.Background);

                        // Documents are walked in view order with GetFirstDocument and
                        // GetNextDocument, and null marks the end.
                        NotesDocument message = folder.GetFirstDocument();

                        while (message != null)
                        {
                            // Exit loop early if demo limit (20) is reached
                            if (App.IsDemo && count >= 20)
                                break;

                            // Each message gets its own try, so a message that fails is counted
                            // and logged and the loop moves on to the next one.
                            try
                            {
                                // Check cancellation token before processing message
                                token.ThrowIfCancellationRequested();

                                using MapiMessage emailMessage = await Task.Run(() => nSFUtility.ToMapiMessage(message));
                                // Update UI regarding file being converted.
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    // View model changes go through Dispatcher.UIThread so they
                                    // run on the UI thread, while the conversion just above runs
                                    // on a thread-pool thread through Task.Run.
                                    viewModel.CurrentFolderName = node.Name + "/" + emailMessage.Subject;
                                }, DispatcherPriority.Background);
                                /* Start | Added to support date filter for NSF to PST conversion. */
                                if (viewModel.IsDateFilterChecked && viewModel.StartDate != null && viewModel.EndDate != null)
                                {
                                    // Both ends of the range are whole days and inclusive, as in
                                    // the MBOX and PST exports.
                                    if (emailMessage.DeliveryTime.Date >= viewModel.StartDate.Value.Date && emailMessage.DeliveryTime.Date <= viewModel.EndDate.Value.Date)
                                    {
                                        // ExportMessage writes into curExportPath using the format
                                        // and naming scheme chosen in the view model. Because only
                                        // dates are compared, a message delivered at 23:50 on the
                                        // EndDate day passes.
                                        await ExportMessage(emailMessage, curExportPath, viewModel.ExportFormat, viewModel.NamingConvention); // Pass ExportFormat
                                    }
                                }
                                else
                                {
                                    // With the filter off, or with either date unset, every
                                    // converted message is exported.
                                    await ExportMessage(emailMessage, curExportPath, viewModel.ExportFormat, viewModel.NamingConvention); // Pass ExportFormat
                                }
                                /* End | Added to support date filter for NSF to PST conversion. */
                                count++;

                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    // The bar advances once for each message handled without
                                    // error, whether or not the date filter let it through. count
                                    // also rises for filtered-out messages, so the summary's
                                    // "Exported Successfully" figure includes them.
                                    viewModel.ProgressValue++;
                                }, DispatcherPriority.Background);
                            }
                            catch (OperationCanceledException)
                            {
                                // Cancellation is rethrown so that it leaves both the loop and the
                                // method, whose outer catch rethrows it as well.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // failed feeds only this folder's summary line. The error text is
                                // logged together with the folder name.
                                failed++;
                                using (StreamWriter streamWriter = new StreamWriter(this.LogFilePath, true))
                                {
                                    streamWriter.WriteLine(DateTime.Now.ToString() + ":: Folder: " + node.Name + " Message: " + ex.Message);

                                }
                            }
                            finally
                            {
                                // The advance sits in finally so it happens after both success and
                                // failure; without it, a message that throws would be retried
                                // forever. It also runs when cancellation is rethrown, before the
                                // exception leaves.
                                message = folder.GetNextDocument(message);
                            }
                        }

                        using (StreamWriter streamWriter = new StreamWriter(this.LogFilePath, true))
                        {
                            // One summary line per mail folder, written once the loop ends by
                            // running out of documents or by hitting the demo cap.
                            streamWriter.WriteLine(DateTime.Now + ":: " + " Folder : " + node.Name + ", Exported Successfully: " + count + ", Failed: " + failed);
                        }
                    }
                }
                // Children are visited even when this node was unchecked or had no entry id.
                if (node.Nodes.Count > 0)
                {
                    this.IsNodeChecked(node);
                    // Children's directories are created inside this node's directory, so the
                    // folder nesting is mirrored on disk.
                    string newPath = Path.Combine(exportPath, node.Name ?? string.Empty);
                    Directory.CreateDirectory(newPath);
                    foreach (TreeNode item in node.Nodes)
                    {
                        // Only children for which IsNodeChecked returns true are exported. Each
                        // child call opens its own view and writes its own summary line.
                        if (this.IsNodeChecked(item))
                        {
                            // count: 0 restarts the counter for the child, and failed is left at
                            // its default of 0.
                            await this.ExportMessagesFromFolder(item, nSFUtility, nsfDatabase, newPath, viewModel, token, count: 0);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other folder-level error, such as GetView or directory creation failing, is
                // logged with node.File and swallowed, so a parent's loop continues with the next
                // child.
                using (StreamWriter streamWriter = new StreamWriter(this.LogFilePath, true))
                {
                    streamWriter.WriteLine(DateTime.Now + ":: " + " File : " + node.File + ", Error : " + ex.Message);

                }
            }
        }

        /// <summary>
        /// Creates a new PST at exportFilePath and fills it from the node tree under a top folder
        /// named after the node, then closes it. When splitting is requested and the store has no
        /// password, the method reopens the file, splits it into parts, and can merge those parts.
        /// Without conversionOptions, a Unicode-format PST is created with no password.
        /// </summary>
        public async Task ExportToPST(TreeNode node, string exportFilePath, ExportProgressViewModel viewModel, ConversionOptions conversionOptions = null)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The status shows only the source file name: a node.File of mail/user.nsf shows
                // "Processing: user.nsf".
                viewModel.ExportCompleted = "Processing: " + Path.GetFileName(node.File);
            }, DispatcherPriority.Background);

            PersonalStorageCreateParams parameters;
            if (conversionOptions != null)
            {
                // The format version comes from GetAnsi3, and the password settings come from the
                // options.
                parameters = new PersonalStorageCreateParams(exportFilePath, conversionOptions.GetAnsi3(), conversionOptions.PasswordProtection, conversionOptions.Password, conversionOptions.ChangePassword);
                if (conversionOptions.IsSplit && conversionOptions.SplittingOptions > 0)
                    parameters.CreateStorage();
            }
            else
                parameters = new PersonalStorageCreateParams(exportFilePath, FileFormatVersion.Unicode);

            // The store is disposed at the end of this block, before the split below reopens the
            // same file from disk.
            using (PersonalStorage dstPST = PersonalStorage.CreateFilePersonalStorage(parameters))
            {
                // The part handler is attached only under the split conditions: split on, a part
                // count chosen, and no password.
                if (conversionOptions != null && conversionOptions.IsSplit && conversionOptions.SplittingOptions > 0 && !conversionOptions.PasswordProtection)
                    dstPST.StorageProcessed += async (sender, args) =>
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // Each reported part advances the bar by one toward the totalParts
                            // value set before the split. The label shows the maximum first, then
                            // the current count: "Splitting File (3/1)" after the first of three
                            // parts.
                            viewModel.ProgressValue++;
                            viewModel.CurrentFolderName = $"Splitting File ({viewModel.ProgressMaximum}/{viewModel.ProgressValue})";
                        }, DispatcherPriority.Background);

                        using (StreamWriter streamWriter = new StreamWriter(this.LogFilePath, true))
                        {
                            // Each created part's file name is logged.
                            streamWriter.WriteLine($"{DateTime.Now} :: Created {Path.GetFileName(args.FileName)}");
                        }
                    };
                FolderInfo dstFolder = dstPST.RootFolder;

                // A node without a name uses the store's ProviderName as the top folder name.
                string folderName = string.IsNullOrWhiteSpace(node.Name) ? dstPST.ProviderName : node.Name;

                /* Start | Added to support date filter for NSF to PST conversion. */
                if (viewModel.IsDateFilterChecked)
                    await this.ExportMessagesFromFolderToPST(node, nSFUtility, dstFolder.AddSubFolder(folderName, ContainerClass.IPFNote), folderName, dstPST, viewModel, this.nordeLixDir, token, conversionOptions);
                else
                    await this.ExportMessagesFromFolderToPST(node, nSFUtility, dstFolder.AddSubFolder(folderName, ContainerClass.IPFNote), folderName, dstPST, viewModel, this.nordeLixDir, token, conversionOptions);
                /* End | Added to support date filter for NSF to PST conversion. */
            }

            // The split requires IsSplit and no password; SplittingOptions is checked again
            // inside.
            if (conversionOptions != null && conversionOptions.IsSplit && !conversionOptions.PasswordProtection)
            {
                // The store is reopened from the same path it was written to.
                using (PersonalStorage dstPST = PersonalStorage.FromFile(exportFilePath))
                {
                    if (conversionOptions.SplittingOptions > 0)
                    {
                        // The split runs on this reopened instance, so its part events are hooked
                        // here.
                        dstPST.StorageProcessed += OnStorageProcessed;
                        long sizeInBytes = 0;
                        long totalParts;
                        string splitOutputDir;

                        // SplittingOptions maps to the expected part count used as the bar's
                        // maximum: 1 gives 2, 2 gives 3, 3 gives 5, and anything else gives 0.
                        switch (conversionOptions.SplittingOptions)
                        {
                            case 1: totalParts = 2; break;
                            case 2: totalParts = 3; break;
                            case 3: totalParts = 5; break;
                            default: totalParts = 0; break;
                        }

                        // SplitSizeOptions picks the part size in bytes that is handed to
                        // SplitInto. Option 2 gives 100 × 1024 × 1024 = 104,857,600 bytes, option
                        // 0 gives 2,147,483,647, and unknown values give 0.
                        switch (conversionOptions.SplitSizeOptions)
                        {
                            case 0: sizeInBytes = 2147483647; break; // 2G
                            case 1: sizeInBytes = 20 * 1024 * 1024; break; // 20M
                            case 2: sizeInBytes = 100 * 1024 * 1024; break; // 100M
                            case 3: sizeInBytes = 200 * 1024 * 1024; break; // 200M
                            case 4: sizeInBytes = 500 * 1024 * 1024; break; // 500M
                            case 5: sizeInBytes = 1024 * 1024 * 1024; break; // 1G
                            default: sizeInBytes = 0; break;
                        }

                        // Parts go to SplitFilePath when it is set, otherwise to the parent of
                        // ExportPath: an ExportPath of out/user.pst puts them in out.
                        if (!string.IsNullOrEmpty(conversionOptions.SplitFilePath))
                            splitOutputDir = conversionOptions.SplitFilePath;
                        else
                            splitOutputDir = Directory.GetParent(conversionOptions.ExportPath).FullName;

                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // The bar is reset to 0 of totalParts before the split, so the part
                            // events count up from zero.
                            viewModel.ProgressMaximum = totalParts;
                            viewModel.ProgressValue = 0;
                            viewModel.CurrentFolderName = "Splitting " + Path.GetFileName(node.File) + "...";
                        });
                        // Run SplitInto on background thread and wait so we can call MergePstFiles() afterward.
                        try
                        {
                            // SplitInto runs on a thread-pool thread. After ConfigureAwait(false),
                            // the merge and log writes that follow may continue off the UI thread,
                            // and none of them change the view model.
                            await Task.Run(() => dstPST.SplitInto(sizeInBytes, splitOutputDir)).ConfigureAwait(false);
                            // If requested, merge produced PST files into a single output PST and return.
                            if (conversionOptions.MergeSplitFiles)
                            {
                                // The merge starts from the same directory the split wrote to.
                                var splitOut = splitOutputDir;

                                // Without a SplitFilePath the parts are beside ExportPath, so the
                                // merge looks for them there.
                                if (string.IsNullOrEmpty(conversionOptions.SplitFilePath) && !string.IsNullOrEmpty(conversionOptions.ExportPath))
                                    splitOut = Directory.GetParent(conversionOptions.ExportPath).FullName;
                                // The merge base name is the source file's name inside the parts
                                // directory. The same value is passed as both the base and the
                                // final output name, with MergeExportFilePath as the third
                                // argument.
                                var baseFileName = Path.Combine(splitOut, Path.GetFileName(node.File));
                                var finalOutput = baseFileName;
                                MergePstFiles(baseFileName, finalOutput, conversionOptions.MergeExportFilePath);
                            }
                            // After a successful split the method returns here. A split error
                            // falls to the catch below and is logged, not rethrown.
                            return;
                        }
                        catch (Exception ex)
                        {
                            using (StreamWriter streamWriter = new StreamWriter(this.LogFilePath, true))
                            {
                                streamWriter.WriteLine($"{DateTime.Now} :: Error splitting {Path.GetFileName(exportFilePath)} -> {ex.Message}");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills a store the caller has already opened. If splitting applies, it splits this same
        /// instance without closing or reopening it. dstPST is never disposed here, so the caller
        /// keeps ownership of it.
        /// </summary>
        public async Task ExportToPST(TreeNode node, PersonalStorage dstPST, string exportFilePath, ExportProgressViewModel viewModel, ConversionOptions conversionOptions = null)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                viewModel.ExportCompleted = "Processing: " + Path.GetFileName(node.File);
            }, DispatcherPriority.Background);

            // The handler is attached to the passed-in store, which is the same instance SplitInto
            // runs on further down.
            if (conversionOptions != null && conversionOptions.IsSplit && conversionOptions.SplittingOptions > 0 && !conversionOptions.PasswordProtection)
                dstPST.StorageProcessed += async (sender, args) =>
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue++;
                        viewModel.CurrentFolderName = $"Splitting File ({viewModel.ProgressMaximum}/{viewModel.ProgressValue})";
                    }, DispatcherPriority.Background);

                    using (StreamWriter streamWriter = new StreamWriter(this.LogFilePath, true))
                    {
                        streamWriter.WriteLine($"{DateTime.Now} :: Created {Path.GetFileName(args.FileName)}");
                    }
                };

            FolderInfo dstFolder = dstPST.RootFolder;

            string folderName = string.IsNullOrWhiteSpace(node.Name) ? dstPST.ProviderName : node.Name;

            await this.ExportMessagesFromFolderToPST(node, nSFUtility, dstFolder, nordeLixDir, viewModel, token, conversionOptions);

            // Unlike the other overload, every split condition, including SplittingOptions > 0, is
            // checked in this single test.
            if (conversionOptions != null && conversionOptions.IsSplit && !conversionOptions.PasswordProtection && conversionOptions.SplittingOptions > 0)
            {
                long sizeInBytes = 0;
                long totalParts;
                string splitOutputDir;

                // Same part-count mapping: 1 gives 2, 2 gives 3, 3 gives 5, and anything else
                // gives 0.
                switch (conversionOptions.SplittingOptions)
                {
                    case 1: totalParts = 2; break;
                    case 2: totalParts = 3; break;
                    case 3: totalParts = 5; break;
                    default: totalParts = 0; break;
                }

                // Same size table; option 5 gives 1024 × 1024 × 1024 = 1,073,741,824 bytes.
                switch (conversionOptions.SplitSizeOptions)
                {
                    case 0: sizeInBytes = 2147483647; break; // 2G
                    case 1: sizeInBytes = 20 * 1024 * 1024; break; // 20M
                    case 2: sizeInBytes = 100 * 1024 * 1024; break; // 100M
                    case 3: sizeInBytes = 200 * 1024 * 1024; break; // 200M
                    case 4: sizeInBytes = 500 * 1024 * 1024; break; // 500M
                    case 5: sizeInBytes = 1024 * 1024 * 1024; break; // 1G
                    default: sizeInBytes = 0; break;
                }

                // Parts go to SplitFilePath, or else to the directory that holds ExportPath.
                if (!string.IsNullOrEmpty(conversionOptions.SplitFilePath))
                    splitOutputDir = conversionOptions.SplitFilePath;
                else
                    splitOutputDir = Directory.GetParent(conversionOptions.ExportPath).FullName;

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressMaximum = totalParts;
                    viewModel.ProgressValue = 0;
                    // The label here uses the file name of exportFilePath, not node.File.
                    viewModel.CurrentFolderName = "Splitting " + Path.GetFileName(exportFilePath) + "...";
                });

                try
                {
                    // The split runs on a thread-pool thread, and the code after it may continue
                    // off the UI thread.
                    await Task.Run(() => dstPST.SplitInto(sizeInBytes, splitOutputDir)).ConfigureAwait(false);
                    if (conversionOptions.MergeSplitFiles)
                    {
                        var splitOut = splitOutputDir;

                        if (string.IsNullOrEmpty(conversionOptions.SplitFilePath) && !string.IsNullOrEmpty(conversionOptions.ExportPath))
                            splitOut = Directory.GetParent(conversionOptions.ExportPath).FullName;

                        // The merge name is still built from node.File's file name inside the
                        // parts directory.
                        var baseFileName = Path.Combine(splitOut, Path.GetFileName(node.File));
                        var finalOutput = baseFileName;

                        MergePstFiles(baseFileName, finalOutput, conversionOptions.MergeExportFilePath);
                    }
                    // The method returns after a split; split errors are logged and not rethrown.
                    return;
                }
                catch (Exception ex)
                {
                    using (StreamWriter streamWriter = new StreamWriter(this.LogFilePath, true))
                    {
                        streamWriter.WriteLine($"{DateTime.Now} :: Error splitting {Path.GetFileName(exportFilePath)} -> {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Recursive PST export. For a checked node with an entry id, it opens the Notes view,
        /// finds or creates a matching subfolder under dstFolder, and adds each message there
        /// through ExportMessage. It then recurses into checked children, passing along the folder
        /// it ended with. count, skipped and failed are passed on, so in demo mode a child starts
        /// from the parent's count: if the parent stopped at 15, each child can add at most 5.
        /// Siblings each receive the parent's value, not each other's.
        /// </summary>
        public async Task ExportMessagesFromFolderToPST(
            TreeNode node, NSFUtility nSFUtility, NotesDatabase nsfDatabase,
            FolderInfo dstFolder, PersonalStorage dstPST, ExportProgressViewModel viewModel,
            string nordeLixDir, CancellationToken token, ConversionOptions conversionOptions = null,
            int count = 0, int skipped = 0, int failed = 0)
        {
            try
            {
                // Check for cancellation at the start
                token.ThrowIfCancellationRequested();

                // A blank node name falls back to the root folder's display name.
                string folderName = string.IsNullOrWhiteSpace(node.Name) ? dstPST.RootFolder.DisplayName : node.Name;

                if (node.IsChecked && !string.IsNullOrWhiteSpace(node.EntryIdString))
                {
                    // Check cancellation before opening folder
                    token.ThrowIfCancellationRequested();

                    var folder = nsfDatabase.GetView(node.EntryIdString);

                    // With IsSkipDuplicate, an existing subfolder with the same display name is
                    // reused so that a rerun adds messages into it; the first match wins.
                    if (conversionOptions != null && conversionOptions.IsSkipDuplicate && dstFolder.ContainsSubFolder(folderName))
                    {
                        dstFolder = dstFolder.GetSubFolders().Where(f => f.DisplayName == folderName).First(); // Update dst folder
                    }
                    else
                    {
                        // Otherwise a new subfolder is added, and the store is saved on a
                        // thread-pool thread before any message is added to it.
                        dstFolder = dstFolder.AddSubFolder(folderName, ContainerClass.IPFNote);
                        await Task.Run(() => dstPST.Save());
                    }

                    using (StreamWriter streamWriter = new StreamWriter(LogFilePath, append: true))
                    {
                        streamWriter.WriteLine($"{DateTime.Now} :: [ Exporting: {node.Name} ]");
                    }

                    // Calendar and contact exporters receive the PST subfolder instead of a
                    // directory.
                    if (node.Type == FolderType.Calendar)
                    {
                        // Check cancellation before calendar export
                        token.ThrowIfCancellationRequested();
                        await ExportCalendar(node, nSFUtility, folder, dstFolder, viewModel, token);
                    }
                    else if (node.Type == FolderType.Contact)
                    {
                        // Check cancellation before contact export
                        token.ThrowIfCancellationRequested();
                        await ExportContacts(node, nSFUtility, folder, dstFolder, viewModel, token);
                    }
                    else
                    {
                        // Initialize progress UI
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressValue = 0;
                            // Same demo cap as the directory export: 35 entries show 20.
                            viewModel.ProgressMaximum = (App.IsDemo && folder.EntryCount >= 20) ? 20 : folder.EntryCount;
                        });

                        NotesDocument message = folder.GetFirstDocument();

                        while (message != null)
                        {
                            // count may already hold the parent's total on entry, so a child can
                            // reach the cap early.
                            if (App.IsDemo && count >= 20)
                                break;

                            try
                            {
                                // Check cancellation before each message
                                token.ThrowIfCancellationRequested();

                                // Conversion runs on a thread-pool thread, and using disposes the
                                // MAPI message after it has been exported.
                                using var mapiMessage = await Task.Run(() => nSFUtility.ToMapiMessage(message));

                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    viewModel.CurrentFolderName = $"{node.Name}/{mapiMessage.Subject}";
                                });

                                /* Start | Added to support date filter for NSF to PST conversion. */
                                if (viewModel.IsDateFilterChecked && viewModel.StartDate != null && viewModel.EndDate != null)
                                {
                                    // Full timestamps are compared here, time of day included: if
                                    // EndDate holds midnight, a message delivered at 09:00 on that
                                    // day is left out.
                                    if (mapiMessage.DeliveryTime >= viewModel.StartDate && mapiMessage.DeliveryTime <= viewModel.EndDate)
                                    {
                                        // ExportMessage adds the message to dstFolder in dstPST,
                                        // with conversionOptions passed through.
                                        await ExportMessage(mapiMessage, dstFolder, dstPST, conversionOptions);
                                    }
                                }
                                else
                                {
                                    await ExportMessage(mapiMessage, dstFolder, dstPST, conversionOptions);
                                }
                                /* End | Added to support date filter for NSF to PST conversion. */
                                count++;

                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    // The bar advances for each message handled without error,
                                    // whether filtered out or not, in step with count.
                                    viewModel.ProgressValue++;
                                });
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // The failure is counted and also written to debug output.
                                failed++;
                                System.Diagnostics.Debug.WriteLine(ex.Message);
                                // The log write is guarded by an empty catch, so a log file that
                                // cannot be opened cannot stop the message loop.
                                try
                                {
                                    using (StreamWriter streamWriter = new StreamWriter(LogFilePath, append: true))
                                    {
                                        streamWriter.WriteLine($"{DateTime.Now}:: Folder: {node.Name} Message: {ex.Message}");
                                    }
                                }
                                catch { }
                            }
                            finally
                            {
                                // The advance sits in finally, as in the directory export, so a
                                // failing message cannot loop forever.
                                message = folder.GetNextDocument(message);
                            }
                        }

                        using (StreamWriter streamWriter = new StreamWriter(LogFilePath, append: true))
                        {
                            // Summary line for this folder's own loop.
                            streamWriter.WriteLine($"{DateTime.Now}::  Folder : {node.Name}, Exported Successfully: {count}, Failed: {failed}");
                        }
                    }
                }

                // Process child nodes
                if (node.Nodes.Count > 0)
                {
                    // The child walk has its own try: a non-cancellation error here ends the
                    // remaining siblings and goes only to debug output, not to the log.
                    try
                    {
                        this.IsNodeChecked(node);

                        string newPath = Path.Combine(nordeLixDir, folderName);

                        foreach (TreeNode item in node.Nodes)
                        {
                            // Check cancellation before each child folder
                            token.ThrowIfCancellationRequested();

                            // Only children for which IsNodeChecked returns true are exported.
                            if (this.IsNodeChecked(item))
                            {
                                // dstFolder here is this node's subfolder when the node was
                                // exported, otherwise the folder that was passed in, so an
                                // unexported container node adds no PST level.
                                await ExportMessagesFromFolderToPST(item, nSFUtility, nsfDatabase, dstFolder,
                                    dstPST, viewModel, nordeLixDir, token, conversionOptions, count, skipped, failed);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine(ex.Message);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A folder-level error is logged with node.File and swallowed, so the caller's
                // walk continues.
                using (StreamWriter streamWriter = new StreamWriter(LogFilePath, append: true))
                {
                    streamWriter.WriteLine($"{DateTime.Now}::  File : {node.File}, Error : {ex.Message}");
                }
            }
        }
    }
}
