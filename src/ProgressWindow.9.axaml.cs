/*
 * Exports Notes items into PST folders and merges split PST parts for the progress window.
 * NSFUtility converters turn each Notes document into a MAPI item that is added to a PST folder,
 * while ExportProgressViewModel tracks progress and failures are appended to the file at
 * LogFilePath. Overloads given only a tree node open its database with their own Notes session.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Aspose.Email.Mapi;
using Aspose.Email.Storage;
using Aspose.Email.Storage.Pst;
using Avalonia.Controls;
using Avalonia.Threading;
using Domino;
using VelleRen.Helpers;
using VelleRen.Models;
using VelleRen.ViewModels;

namespace VelleRen;

public partial class ProgressWindow : Avalonia.Controls.Window
{
    private ProgressBar SplitProgress;
    private NSFUtility nSFUtility;
    private string nordeLixDir;
    /// <summary>
    /// Falls back to a token that is never cancelled when no cancellation source exists.
    /// </summary>
    private CancellationToken token => cts?.Token ?? CancellationToken.None;
    private TokenStore tokenStore => new(token);

    private record TokenStore(CancellationToken CancellationToken);

    /// <summary>The step being run, shown in the window's status line.</summary>
    private string OperationStatus
    {
        set
        {
            if (DataContext is ExportProgressViewModel viewModel)
                viewModel.ExportCompleted = value;
        }
    }

    /// <summary>Opens a Notes database for the export paths that are handed only a tree node.</summary>
    private static NotesDatabase OpenDatabase(string path)
    {
        var session = new NotesSession();
        session.Initialize("");
        // An empty server name opens the file locally; false asks Notes not to create a database
        // when the path does not open.
        return session.GetDatabase("", path, false);
    }

    /// <summary>Converts a Notes document, then saves it like any other message.</summary>
    private async Task ExportMessage(NotesDocument doc, string folderPath, string exportFormat, string namingConvention)
    {
        var session = new NotesSession();
        session.Initialize("");
        // Conversion runs off the UI thread; the message is disposed only after the saving
        // overload has finished with it.
        using var message = await Task.Run(() => new NSFUtility(session).ToMapiMessage(doc));
        await ExportMessage(message, folderPath, exportFormat, namingConvention);
    }

    private Task ExportMessage(MapiMessage message, FolderInfo dstFolder, PersonalStorage dstPST, ConversionOptions conversionOptions)
    {
        // The add is synchronous, so the returned task is already complete.
        dstPST.AddMessage(dstFolder, message);
        return Task.CompletedTask;
    }

    private Task ExportMessagesFromFolderToPST(TreeNode node, NSFUtility nSFUtility, FolderInfo dstFolder, string folderName, PersonalStorage dstPST,
        ExportProgressViewModel viewModel, string nordeLixDir, CancellationToken token, ConversionOptions conversionOptions)
        => ExportMessagesFromFolderToPST(node, nSFUtility, OpenDatabase(node.File), dstFolder, dstPST, viewModel, nordeLixDir, token, conversionOptions);

    /// <summary>
    /// The PST written to is the one holding dstFolder.
    /// </summary>
    private Task ExportMessagesFromFolderToPST(TreeNode node, NSFUtility nSFUtility, FolderInfo dstFolder, string nordeLixDir,
        ExportProgressViewModel viewModel, CancellationToken token, ConversionOptions conversionOptions)
        => ExportMessagesFromFolderToPST(node, nSFUtility, OpenDatabase(node.File), dstFolder, dstFolder.Store, viewModel, nordeLixDir, token, conversionOptions);

    /// <summary>Split progress: one call per part written.</summary>
    private void OnStorageProcessed(object sender, StorageProcessedEventArgs e)
    {
        // The UI update is posted without waiting, so the log line below is written on the event's
        // own thread, possibly before the progress shows.
        Dispatcher.UIThread.Post(() =>
        {
            if (DataContext is not ExportProgressViewModel viewModel)
                return;
            viewModel.CurrentFolderName = "Created " + Path.GetFileName(e.FileName);
            // The bar shows the part index, not a count of messages.
            viewModel.ProgressValue = e.PartIndex;
        });
        using var sw = new StreamWriter(LogFilePath, true);
        sw.WriteLine($"{DateTime.Now} :: Created {Path.GetFileName(e.FileName)}");
    }

    private Task ExportCalendar(TreeNode node, NSFUtility nSFUtility, NotesView folder, FolderInfo dstFolder, ExportProgressViewModel viewModel, CancellationToken token)
        => CopyItemsToPstFolder(node, folder, dstFolder, viewModel, token, doc => nSFUtility.ToMapiCalendarItem(doc));

    private Task ExportContacts(TreeNode node, NSFUtility nSFUtility, NotesView folder, FolderInfo dstFolder, ExportProgressViewModel viewModel, CancellationToken token)
        => CopyItemsToPstFolder(node, folder, dstFolder, viewModel, token, doc => nSFUtility.ToMapiContactItem(doc));

    /// <summary>Adds every document of the view, converted, to the PST folder (20 in the demo).</summary>
    private async Task CopyItemsToPstFolder(TreeNode node, NotesView folder, FolderInfo dstFolder, ExportProgressViewModel viewModel, CancellationToken token, Func<NotesDocument, IMapiMessageItem> convert)
    {
        int count = 0;
        // In the demo the loop stops after 20 documents were added; failed documents do not count
        // toward that limit.
        for (var doc = folder.GetFirstDocument(); doc != null && !(App.IsDemo && count >= 20); doc = folder.GetNextDocument(doc))
        {
            // Cancellation is checked outside the try, so it ends the whole copy instead of being
            // logged like a conversion failure.
            token.ThrowIfCancellationRequested();
            try
            {
                dstFolder.AddMapiMessageItem(await Task.Run(() => convert(doc)));
                count++;
                await Dispatcher.UIThread.InvokeAsync(() => viewModel.ProgressValue++);
            }
            catch (Exception ex)
            {
                // A document that fails to convert or add is logged with the folder name and
                // skipped; the loop goes on.
                using var sw = new StreamWriter(LogFilePath, true);
                sw.WriteLine(DateTime.Now + ":: Folder: " + node.Name + " Message: " + ex.Message);
            }
        }
    }

    /// <summary>Joins the split parts of baseFile into one PST at mergeExportPath (or finalOutput).</summary>
    private void MergePstFiles(string baseFile, string finalOutput, string mergeExportPath)
    {
        // Without a merge path the output sits beside finalOutput, e.g. /out/Mail.pst gives
        // /out/Mail.merged.pst.
        string target = string.IsNullOrEmpty(mergeExportPath) ? Path.ChangeExtension(finalOutput, ".merged.pst") : mergeExportPath;
        using var stream = new FileStream(target, FileMode.Create, FileAccess.ReadWrite);
        using var merged = PersonalStorage.Create(stream, FileFormatVersion.Unicode);
        // Parts are the .pst files in baseFile's folder whose names start with baseFile's name,
        // e.g. Mail.pst and Mail_1.pst, taken in Directory.GetFiles order.
        foreach (var part in Directory.GetFiles(Path.GetDirectoryName(baseFile)!, Path.GetFileNameWithoutExtension(baseFile) + "*.pst"))
        {
            using var source = PersonalStorage.FromFile(part);
            CopyPstFolder(source.RootFolder, merged.RootFolder);
        }
    }

    private static void CopyPstFolder(FolderInfo source, FolderInfo target)
    {
        // Messages are copied before subfolders; each subfolder is recreated with the source's
        // display name and container class and filled recursively.
        foreach (var message in source.EnumerateMapiMessages())
            target.AddMessage(message);
        foreach (var sub in source.EnumerateFolders())
            CopyPstFolder(sub, target.AddSubFolder(sub.DisplayName, sub.ContainerClass));
    }
}
