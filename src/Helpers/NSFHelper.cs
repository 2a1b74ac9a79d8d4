/*
 * Builds TreeNode hierarchies from a Notes database's folder list and fetches calendar items,
 * messages and attachments from it; it also lays out overlapping appointments and rewrites HTML
 * for display. The Populate methods create a root node and call CreateDirectoryNodeAsync for each
 * folder; that method picks an icon, asks GetFolderTypeAsync for a type, and recurses through
 * GetSubFolders to nest backslash-separated child folders. The fetch methods each open their own
 * NotesSession and database by path, pick a view by its id, and hand documents to NSFUtility for
 * conversion on a thread-pool thread. ConvertToDarkTheme and EmbedInlineImagesToBody work only on
 * strings and Aspose messages and share no state with the rest.
 */
using Domino;
using VelleRen.Models;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace VelleRen.Helpers;

public static class NSFHelper
{
    /// <summary>
    /// The seven ($...)-wrapped mail folder names; CreateDirectoryNodeAsync gives each of them its
    /// own icon.
    /// </summary>
    private static ImmutableHashSet<string> DefaultFolders = ["($Inbox)",
    "($Sent)",
    "($Drafts)",
    "($Trash)",
    "($JunkMail)",
    "($Outbox)",
    "($Follow-Up)"];

    /// <summary>
    /// Adds a node for every folder as a direct child of a root named after the file, so
    /// "archive.nsf" gives a root labelled "archive"; child folders are also nested under their
    /// parents by CreateDirectoryNodeAsync.
    /// </summary>
    public static async Task<TreeNode> PopulateTreeAsync(string NSFFilePath, IEnumerable<NotesFolderInfo> folders)
    {
        TreeNode RootNode = new TreeNode(Path.GetFileNameWithoutExtension(NSFFilePath),
                                                 NSFFilePath,
                                                 "",
                                                 0,
                                                 "PersonMailRegular",
                                                 true,
                                                 false);
        foreach (var folder in folders)
        {
            RootNode.Nodes.Add(await CreateDirectoryNodeAsync(folder, NSFFilePath, folders));
        }
        return RootNode;
    }

    public static async Task<TreeNode> PopulateUserFoldersAsync(string NSFFilePath, IEnumerable<NotesFolderInfo> folders)
    {

        TreeNode RootNode = new TreeNode("Folders",
                                                 NSFFilePath,
                                                 "",
                                                 0,
                                                 "FolderRegular",
                                                 true,
                                                 false);
        // Only names without a backslash become top-level nodes here; "Projects\Alpha" is reached
        // only through the recursion from "Projects".
        var customFolders = folders.Where(f => !f.Name.Contains('\\')).ToList();
        foreach (var folder in customFolders)
        {
            RootNode.Nodes.Add(await CreateDirectoryNodeAsync(folder, NSFFilePath, folders));
        }
        return RootNode;
    }

    /// <summary>
    /// Same as PopulateTreeAsync, but the root is labelled "To Do's" and tagged FolderType.Task;
    /// the caller decides which folders go in.
    /// </summary>
    public static async Task<TreeNode> PopulateToDosFoldersAsync(string NSFFilePath, IEnumerable<NotesFolderInfo> folders)
    {

        TreeNode RootNode = new TreeNode("To Do's",
                                                 NSFFilePath,
                                                 "",
                                                 0,
                                                 "FolderRegular",
                                                 true,
                                                 false,
                                                 FolderType.Task);
        foreach (var folder in folders)
        {
            RootNode.Nodes.Add(await CreateDirectoryNodeAsync(folder, NSFFilePath, folders));
        }
        return RootNode;
    }

    /// <summary>
    /// Returns a node for one folder with its whole subtree. If anything throws, the exception is
    /// swallowed and the method returns whatever node it has: a bare TreeNode if the failure came
    /// before the node was built, or a node with only the children added so far.
    /// </summary>
    public static async Task<TreeNode> CreateDirectoryNodeAsync(NotesFolderInfo folderInfo, string nsfDatabase, IEnumerable<NotesFolderInfo> folders)
    {
        var directoryNode = new TreeNode();
        try
        {
            var folderIcon = "FolderRegular";
            // The switch compares the full raw name, so "($Inbox)" gets the inbox icon but a user
            // folder "Inbox" or "Projects\Tasks" falls to the default folder icon.
            switch (folderInfo.Name)
            {
                case "($Inbox)":
                    folderIcon = "MailInboxRegular";
                    break;
                case "($Sent)":
                    folderIcon = "SendRegular";
                    break;
                case "($Outbox)":
                    folderIcon = "MailOutboxRegular";
                    break;
                case "($Drafts)":
                    folderIcon = "DraftsRegular";
                    break;
                case "($Follow-Up)":
                    folderIcon = "ChannelFollowRegular";
                    break;
                case "($Trash)":
                    folderIcon = "DeleteRegular";
                    break;
                case "($JunkMail)":
                    folderIcon = "FolderJunkRegular";
                    break;
                case "($Contacts)":
                    folderIcon = "ContactsRegular";
                    break;
                case "($Calendar)":
                    folderIcon = "CalendarRegular";
                    break;
                case "Tasks":
                    folderIcon = "TaskListRegular";
                    break;
                case "Notes":
                    folderIcon = "NoteRegular";
                    break;
                case "Journals":
                    folderIcon = "NotebookRegular";
                    break;
                default:
                    folderIcon = "FolderRegular";
                    break;
            }
            // TrimStart removes any leading run of '(' and '$', and TrimEnd any trailing ')':
            // "($Inbox)" becomes "Inbox". The split then keeps the last path segment, so
            // "Projects\Alpha" is shown as "Alpha".
            var name = folderInfo.Name.TrimStart('(', '$').TrimEnd(')');
            name = name.Split("\\").Last();
            // The raw name, not the display name, is passed on as the node's folder identifier and
            // also drives the folder type.
            directoryNode = new TreeNode(name, nsfDatabase, folderInfo.Name,
                folderInfo.EntryCount, folderIcon, true, true, await GetFolderTypeAsync(folderInfo.Name));

            // Recursion stops at folders whose names start with "(" or that have no direct
            // children, since GetSubFolders returns an empty list for them.
            var subFolders = GetSubFolders(folderInfo, folders);
            if (subFolders.Count > 0)
            {
                foreach (var subFolder in subFolders)
                {
                    directoryNode.Nodes.Add(await CreateDirectoryNodeAsync(subFolder, nsfDatabase, folders));
                }
            }
        }
        catch (Exception ex)
        {
        }
        return directoryNode;
    }

    /// <summary>
    /// Classifies a folder by name on a thread-pool thread. The checks run in order and the first
    /// hit wins, so "To do's notes" is a Task, not a Note. "To do's" is matched case-sensitively,
    /// while "note" matches in any case, so "Notes" and "Keynotes" both become Note.
    /// </summary>
    public static Task<FolderType> GetFolderTypeAsync(string folderName)
    {
        return Task.Run(() =>
        {
            try
            {
                if (folderName == "($Contacts)")
                    return FolderType.Contact;
                else if (folderName == "($Calendar)" || folderName == "($Meetings By Category)")
                    return FolderType.Calendar;
                else if (folderName == "($Alarms)" || folderName.Contains("To do's"))
                    return FolderType.Task;
                else if (folderName.Contains("note", StringComparison.OrdinalIgnoreCase))
                    return FolderType.Note;
                else
                    return FolderType.Mail; // Default for unclassified folders
            }
            catch (Exception ex)
            {
                // A null name passes the equality checks but throws on Contains, which lands here
                // and yields Mail.
                return FolderType.Mail;
            }
        });
    }

    /// <summary>
    /// Finds only the direct children of a folder by name prefix and backslash count, sorted by
    /// name.
    /// </summary>
    public static List<NotesFolderInfo> GetSubFolders(NotesFolderInfo folder, IEnumerable<NotesFolderInfo> folders)
    {
        if (folder.Name.StartsWith("("))
            return new List<NotesFolderInfo>(); // Only process user-created folders

        // The trailing backslash keeps "Projects" from matching "ProjectsOld\X".
        string folderPrefix = folder.Name + "\\";
        // For "Projects" (no backslash) the depth is 1: "Projects\Alpha" qualifies, while
        // "Projects\Alpha\Beta" has two backslashes and is left for the call on "Projects\Alpha".
        int expectedDepth = folder.Name.Count(c => c == '\\') + 1; // ✅ Ensure immediate subfolders only

        return folders
            .Where(f => f.Name.StartsWith(folderPrefix) && f.Name.Count(c => c == '\\') == expectedDepth)
            .OrderBy(f => f.Name) // ✅ Ensure correct order
            .ToList();
    }

    /// <summary>
    /// Sets Width and XOffset, as fractions of the column, on each appointment so that overlapping
    /// ones sit side by side. The objects are changed in place and returned in sorted order in a
    /// new collection; the work is synchronous and wrapped in a completed task.
    /// </summary>
    public static Task<ObservableCollection<AppointmentInfo>> AdjustOverlappingAppointments(ObservableCollection<AppointmentInfo> Appointments)
    {
        // Sort appointments
        var sortedAppointments = Appointments.OrderBy(a => a).ToList();

        // Sorting uses AppointmentInfo's own ordering; the group scan below only looks forward
        // from each item, so it treats that order as the timeline.
        int count = sortedAppointments.Count;
        if (count == 0)
            return Task.FromResult(new ObservableCollection<AppointmentInfo>(sortedAppointments)); // No appointments to adjust

        // Identify overlapping groups
        int i = 0;
        // Each pass gathers a run of consecutive appointments into one group, lays it out, and
        // resumes after the group's last member.
        while (i < count)
        {
            int groupStart = i;
            int groupEnd = i;

            // Identify overlapping appointments in a group
            for (int j = groupStart + 1; j < count; j++)
            {
                bool isOverlapping = false;

                // A candidate joins when any current member ends after it starts, so overlap is
                // chained. With 9–10, 9:30–11 and 10:30–11:30 all three form one group through the
                // middle item, even though the first and last do not meet. An appointment starting
                // exactly at a member's end does not join.
                for (int k = groupStart; k <= groupEnd; k++)
                {
                    if (sortedAppointments[k].EndDate > sortedAppointments[j].StartDate)
                    {
                        isOverlapping = true;
                        break;
                    }
                }

                // The first appointment that meets no member closes the group; later ones are not
                // checked against it.
                if (!isOverlapping)
                    break;

                groupEnd = j;
            }

            // Determine the number of overlapping appointments in the group
            int overlapCount = groupEnd - groupStart + 1;

            // An appointment overlapping nothing gets the full width, which also resets any layout
            // from an earlier call.
            if (overlapCount == 1)
            {
                // No adjustments needed for non-overlapping items
                sortedAppointments[groupStart].Width = 1.0;
                // Offsets step by one share: with three members each gets width 1/3 and offsets 0,
                // 1/3 and 2/3.
                sortedAppointments[groupStart].XOffset = 0.0;
            }
            else
            {
                // Adjust Width and XOffset for overlapping group
                double newWidth = 1.0 / overlapCount;

                for (int j = groupStart; j <= groupEnd; j++)
                {
                    sortedAppointments[j].Width = newWidth;
                    sortedAppointments[j].XOffset = (j - groupStart) * newWidth;
                }
            }

            // Move to the next group
            i = groupEnd + 1;
        }

        return Task.FromResult(new ObservableCollection<AppointmentInfo>(sortedAppointments));
    }

    /// <summary>
    /// Two intervals that only touch, such as 9–10 and 10–11, give 9 &lt; 11 true and 10 &gt; 10
    /// false, so they do not overlap.
    /// </summary>
    public static bool IsOverlapping(AppointmentInfo a1, AppointmentInfo a2)
    {
        // Check for overlap in the 'half-open' time interval
        return a1.StartDate < a2.EndDate && a1.EndDate > a2.StartDate;
    }


    /// <summary>
    /// Reads every document in the view and groups the converted calendar items by start day; the
    /// date is not passed in, so the caller picks entries from the returned dictionary by key.
    /// </summary>
    public static async Task<Dictionary<string, List<Aspose.Email.Mapi.MapiCalendar>>> FetchCalendarItemsForDateAsync(string nsfFilePath, string entryIdString)
    {
        return await Task.Run(async () =>
        {
            NotesSession session;
            NotesDatabase database;
            Dictionary<string, List<Aspose.Email.Mapi.MapiCalendar>> calendarItems = new();

            try
            {
                // Initialize the Notes session and open the database
                session = new NotesSession();
                session.Initialize("");
                // The local variable has the same name as its type; later uses of that name inside
                // this block refer to the variable.
                NSFUtility NSFUtility = new NSFUtility(session);
                database = session.GetDatabase("", nsfFilePath, false);

                // Open the folder by its ID
                NotesView folder = database.GetView(entryIdString);
                NotesDocument Message = folder.GetFirstDocument();

                // Iterate through messages
                while (Message != null)
                {
                    try
                    {
                        var mapiCalendarItem = await Task.Run(() => NSFUtility.ToMapiCalendarItem(Message));
                        // The key uses the day without a leading zero, a two-digit month and a
                        // two-digit year, so all items starting on the same day share one list
                        // whatever their time. The format runs in the current culture.
                        var key = mapiCalendarItem.StartDate.ToString("d-MM-yy");

                        if (!calendarItems.TryGetValue(key, out var itemsList))
                        {
                            itemsList = new List<Aspose.Email.Mapi.MapiCalendar>();
                            calendarItems[key] = itemsList;
                        }
                        itemsList.Add(mapiCalendarItem);
                    }
                    catch (Exception ex)
                    {
                        // A document that fails to convert is left out; the rest are still read.
                    }
                    finally
                    {
                        // Advancing in finally means a document that fails to convert still moves
                        // the loop forward instead of being retried forever.
                        Message = folder.GetNextDocument(Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // A session, database or view that cannot be read fails the task, so the caller
                // can tell and read it again.
                throw;
            }

            return calendarItems;
        }).ConfigureAwait(false); // Configure to not capture UI context and benefit off potential deadlocks
    }

    /// <summary>
    /// Rewrites HTML so that background, text and border colours are forced to the given values.
    /// Empty HTML gives a blank page in the background colour; missing colours throw. The passes
    /// run in a fixed order: inline style values first, then legacy bgcolor/color attributes, then
    /// a normalising pass over every style attribute, then a head stylesheet, and last extra style
    /// attributes on html, body, table, td, tr and headings.
    /// </summary>
    public static string ConvertToDarkTheme(string html, string backgroundColor, string foregroundColor, string borderColor)
    {
        if (string.IsNullOrEmpty(html))
        {
            return "<html><body style=\"background-color: " + backgroundColor + ";\"></body></html>";
        }

        if (string.IsNullOrEmpty(backgroundColor) || string.IsNullOrEmpty(foregroundColor) || string.IsNullOrEmpty(borderColor))
        {
            throw new ArgumentException("Background, foreground, and border colors cannot be null or empty.");
        }

        var regexOptions = RegexOptions.Compiled;

        // Ensure HTML has an <html> and <body> structure
        bool hasHtmlTag = Regex.IsMatch(html, @"(?i)<html[^>]*>", RegexOptions.Compiled);
        bool hasBodyTag = Regex.IsMatch(html, @"(?i)<body[^>]*>", RegexOptions.Compiled);

        // If either tag is missing the whole input is wrapped, so a document with <html> but no
        // <body> ends up nested inside a new html/body pair. The wrapped form has no <head>, so
        // the stylesheet step below adds nothing to it.
        if (!hasHtmlTag || !hasBodyTag)
        {
            html = $"<html><body>{html}</body></html>";
        }

        // Handle existing color attributes in style attributes with !important
        html = Regex.Replace(html, @"(?i)(<[^>]+style=[""'][^""']*?)background(?:\-color)?:\s*[^;""']*(?:!important)?[^;""']*(?:;?)", $"$1background-color:{backgroundColor}!important;", regexOptions);
        // Case-insensitivity comes from the inline (?i) in each pattern; regexOptions adds only
        // compilation.
        html = Regex.Replace(html, @"(?i)(<[^>]+style=[""'][^""']*?)color:\s*[^;""']*(?:!important)?[^;""']*(?:;?)", $"$1color:{foregroundColor}!important;", regexOptions);
        html = Regex.Replace(html, @"(?i)(<[^>]+style=[""'][^""']*?)border(?:\-color)?:\s*[^;""']*(?:!important)?[^;""']*(?:;?)", $"$1border-color:{borderColor}!important;", regexOptions);

        // Handle deprecated attributes (bgcolor, color)
        html = Regex.Replace(html, @"(?i)(<[^>]+)(bgcolor=[""'][^""']*[""'])", $"$1style=\"background-color:{backgroundColor}!important;\"", regexOptions);
        // Legacy attributes are turned into style attributes so that the next pass also brings
        // them to the themed values.
        html = Regex.Replace(html, @"(?i)(<[^>]+)(color=[""'][^""']*[""'])", $"$1style=\"color:{foregroundColor}!important;\"", regexOptions);

        // Update existing style attributes to include !important
        html = Regex.Replace(html, @"(?i)(<[^>]+)(style=[""'][^""']*[""'])", match =>
        {
            string prefix = match.Groups[1].Value; // The tag opening part
            string styleAttr = match.Groups[2].Value; // The style attribute content
            // Drops the seven characters of `style="` (or `style='`) and the closing quote. The
            // attribute is rebuilt with double quotes whichever quote it had.
            var styleContent = styleAttr.Substring(7, styleAttr.Length - 8); // Remove the `style=""` wrapper

            // Split the style into properties
            var properties = styleContent.Split(';');
            var updatedProperties = new List<string>();

            foreach (var property in properties)
            {
                var parts = property.Split(':');
                // A property whose value holds another colon, such as a url(...) with a scheme,
                // splits into more than two parts and is kept as it was. So is an empty piece left
                // by a trailing semicolon.
                if (parts.Length == 2) // Valid property:value pair
                {
                    var key = parts[0].Trim().ToLower();
                    var value = parts[1].Trim();

                    // Values already rewritten by the earlier passes are matched again here and
                    // give the same result, so running both passes does no harm. For example,
                    // "color:red;margin:0" becomes "color:<foreground>!important;margin:0".
                    if (key == "background-color" || key == "background")
                    {
                        updatedProperties.Add($"background-color:{backgroundColor}!important");
                    }
                    else if (key == "color")
                    {
                        updatedProperties.Add($"color:{foregroundColor}!important");
                    }
                    else if (key == "border-color" || key == "border")
                    {
                        updatedProperties.Add($"border-color:{borderColor}!important");
                    }
                    else
                    {
                        // Keep other properties unchanged
                        updatedProperties.Add(property);
                    }
                }
                else
                {
                    updatedProperties.Add(property);
                }
            }

            // Reconstruct the style attribute
            return $"{prefix}style=\"{string.Join(";", updatedProperties)}\"";
        }, RegexOptions.Compiled);

        // Inject dark theme styles into <head> (apply !important to styles if needed)
        html = Regex.Replace(
            html,
            @"(?i)<head\b[^>]*>",
            match => $"{match.Value}<style>body, table, td, tr, div {{ background-color: {backgroundColor} !important; color: {foregroundColor} !important; border-color: {borderColor} !important; }} p, span, a, h1, h2, h3, h4, h5, h6 {{ color: {foregroundColor} !important; background-color: transparent !important; }}</style>",
            RegexOptions.Compiled
        );

        // Apply default styles to <html> and <body> with !important
        html = Regex.Replace(
            html,
            "(?i)(<html[^>]*)",
            $"$1 style=\"background-color: {backgroundColor} !important; color: {foregroundColor} !important; border-color: {borderColor} !important;\"",
            RegexOptions.Compiled
        );
        // These passes add a second style attribute after any one already on the tag, leaving the
        // existing attributes in place.
        html = Regex.Replace(
            html,
            "(?i)(<body[^>]*)",
            $"$1 style=\"background-color: {backgroundColor} !important; color: {foregroundColor} !important; border-color: {borderColor} !important;\"",
            RegexOptions.Compiled
        );

        // Common styles for table-related elements
        string commonStyles = $"style=\"background-color:{backgroundColor}!important;color:{foregroundColor}!important;border-color:{borderColor}!important;\"";

        // All three table patterns are case-insensitive prefix matches, so each opening tag whose
        // name starts with these letters gets the shared style.
        html = Regex.Replace(
            html,
            @"(?i)(<table[^>]*)>",
            $"$1 {commonStyles}>",
            RegexOptions.Compiled
        );
        html = Regex.Replace(
            html,
            @"(?i)(<td[^>]*)>",
            $"$1 {commonStyles}>",
            RegexOptions.Compiled
        );
        html = Regex.Replace(
            html,
            @"(?i)(<tr[^>]*)>",
            $"$1 {commonStyles}>",
            RegexOptions.Compiled
        );

        // Apply foreground, background, and border colors to header tags and ensure fallback
        html = Regex.Replace(
            html,
            @"(?i)(<h[1-6][^>]*)>",
            $"$1 style=\"color:{foregroundColor}!important;border-color:{borderColor}!important;\">",
            RegexOptions.Compiled
        );

        // Only the head stylesheet also sets a transparent background on p, span, a and headings;
        // the heading pass sets only colour and border.
        return html;
    }

    /// <summary>
    /// Replaces each "cid:" reference in the HTML body with a base64 data URL built from the
    /// matching linked resource. A message with no HTML body gives an empty string.
    /// </summary>
    public static async Task<string> EmbedInlineImagesToBody(Aspose.Email.Mapi.MapiMessage mapiMessage)
    {
        return await Task.Run(() =>
        {
            using Aspose.Email.MailMessage message = mapiMessage.ToMailMessage(new Aspose.Email.Mapi.MailConversionOptions { ConvertAsTnef = false });
            // Retrieve inline images from the resource collection

            // Replace the Content-ID references in the HTML body with Base64 strings
            string updatedHtmlBody = mapiMessage.BodyHtml ?? "";
            // The MAPI message is converted to a MailMessage only to reach its LinkedResources;
            // the HTML itself is still read from the MAPI message.
            foreach (var inlineResource in message.LinkedResources)
            {
                if (inlineResource != null && inlineResource.ContentId != null)
                {
                    // Replace any references to cid:<ContentID> with the Base64 encoded image data
                    string contentIdPattern = Regex.Escape(inlineResource.ContentId);
                    using (var ms = new MemoryStream())
                    {
                        inlineResource.ContentStream.CopyTo(ms);
                        string base64Image = Convert.ToBase64String(ms.ToArray());

                        // The data URL uses the string form of the resource's ContentType,
                        // followed by the whole stream as base64.
                        string dataUrl = $"data:{inlineResource.ContentType};base64,{base64Image}";
                        // The match ignores case, and every occurrence of the reference in the
                        // body is replaced.
                        updatedHtmlBody = Regex.Replace(updatedHtmlBody, "cid:" + contentIdPattern, dataUrl, RegexOptions.IgnoreCase);
                    }

                }
            }

            return updatedHtmlBody;
        });
    }

    /// <summary>
    /// Opens the database on the caller's thread, picks the document at the given position in the
    /// view, and extracts its attachments on a thread-pool thread.
    /// </summary>
    public static async Task<IEnumerable<Aspose.Email.Attachment>> FetchAttachmentsAsync(string NSFFilePath, string folderId, int messageIndex)
    {
        var attachmentList = new List<Aspose.Email.Attachment> { };
        // Initialize the Notes session and open the database
        NotesSession session = new NotesSession();
        session.Initialize("");
        NotesDatabase database = session.GetDatabase("", NSFFilePath, false);

        // Open the folder by its ID
        NotesView folder = database.GetView(folderId);
        NotesDocument Message = folder.GetNthDocument(messageIndex);
        NSFUtility nSFUtility = new(session);

        // Run intensive loading operations on a background thread
        var messages = await Task.Run(() => nSFUtility.GetAttachments(Message)); // Fully parse message in background

        // Load message 
        if (messages.Count != 0)
        {
            foreach (var attachmentObj in messages)
            {
                // Unnamed attachments, TNEF ones and any whose name contains ".msg"
                // (case-sensitive, anywhere in the name) are left out.
                if (!string.IsNullOrEmpty(attachmentObj.Name) && !attachmentObj.Name.Contains(".msg") && !attachmentObj.IsTnef)
                {
                    attachmentList.Add(attachmentObj);
                }
            }
            // Both branches return the same list, which is empty when nothing was found or nothing
            // passed the filter.
            return attachmentList;
        }
        else
            return attachmentList;
    }

    /// <summary>
    /// Opens the database and finds the document the same way as FetchAttachmentsAsync; only the
    /// full conversion to a MapiMessage runs on a thread-pool thread.
    /// </summary>
    public static async Task<Aspose.Email.Mapi.MapiMessage> FetchMessageAsync(string NSFFilePath, string folderId, int messageIndex)
    {
        // Initialize the Notes session and open the database
        NotesSession session = new NotesSession();
        session.Initialize("");
        NotesDatabase database = session.GetDatabase("", NSFFilePath, false);

        // Open the folder by its ID
        NotesView folder = database.GetView(folderId);
        NotesDocument Message = folder.GetNthDocument(messageIndex);
        NSFUtility nsfUtility = new(session);

        // Run intensive loading operations on a background thread
        return await Task.Run(() => nsfUtility.ToMapiMessage(Message)); // Fully parse message in background
    }
}

public class CustomEventArgs : EventArgs
{
    public string Message { get; set; }
    public bool IsOpened { get; set; }
}
