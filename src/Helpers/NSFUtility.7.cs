/*
 * Converts Domino documents into Aspose.Email note and task items, and supplies the string and
 * address helpers these conversions use. Each converter walks the document's Items array once and
 * copies fields by exact item name into a MapiNote or MapiTask, so when several items share a
 * mapped name the last one in the array wins. It then walks the items again and pulls each value
 * of the $FILE items, an attachment name, through a temporary file into the target's attachment
 * list. ToMapiNote and ToMapiTask then save the built item as MSG into memory and reload it as a
 * MapiMessage, while ToMapiETask copies a subset of fields into an ExchangeTask.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections.Generic;
using Aspose.Email;
using Aspose.Email.Mapi;
using System.Text;
using Domino;

using System.Web;
using Aspose.Email.Clients.Exchange.WebService;
namespace VelleRen.Helpers
{
    public partial class NSFUtility
    {
        /// <summary>
        /// Expects obj to be an object array and returns only its first element, run through
        /// NormalizeUnicode. A null argument yields the text "null" rather than a null reference,
        /// and a non-array argument makes the cast throw.
        /// </summary>
        public string DisplayString(object obj)
        {
            if (obj == null) return "null";

            var array = (object[])obj;
            return NormalizeUnicode(array[0].ToString());

        }
        /// <summary>
        /// Works like DisplayString but reads element i, which must lie within the array or the
        /// indexing throws. A null o still yields the text "null".
        /// </summary>
        public string DisplayStringByIndex(object o, int i)
        {
         
            if (o == null) return "null";

            var anyarray = (object[])o;
            return NormalizeUnicode(anyarray[i].ToString());
            
        }
        /// <summary>
        /// Decodes Base64 to bytes and reads them as UTF-8, so "SGk=" gives bytes 72 and 105 and
        /// the string "Hi". Malformed input makes Convert.FromBase64String throw a FormatException.
        /// </summary>
        private string Base64Decode(string base64EncodedData)
        {
            
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
               
        }
        private string ConvertUrlsToLinks(string msg)
        {
            
            string regex = @"((www\.|(http|https|ftp|news|file)+\:\/\/)[_.a-z0-9-]+\.[a-z0-9\/_:@=.+?,##%&~-]*[^.|\'|\# |!|\(|?|,| |>|<|;|\)])";

            
            Regex r = new Regex(regex, RegexOptions.IgnoreCase);

            // Each match is wrapped in an anchor whose href and visible text are both the matched
            // text.
            string rep = r.Replace(msg, "<a href=\"$1\" title=\"Click to open in a new window or tab\" target=\"&#95;blank\">$1</a>");
            
            // Bare "www" links carry no scheme, so one is added to the href only and the visible
            // link text keeps its original form.
            rep = rep.Replace("href=\"www", "href=\"http://www");

            return rep;
        }

        /// <summary>
        /// Normalizes corrupted Turkish and other Unicode characters from Domino NSF files.
        /// Fixes double-encoded UTF-8: "DeÄŸirmeni" → "Değirmeni"
        /// </summary>
        private string NormalizeTurkishChars(string input)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(input)) return input;
        // Each Replace swaps one fixed two-character sequence for a single character. The
        // replacements run in the listed order over the whole string, and text without these
        // sequences passes through untouched.
        string result = input
            .Replace("Ä±", "ı")    // ı  U+0131
            .Replace("ÅŸ", "ş")    // ş  U+015F
            .Replace("ÄŸ", "ğ")    // ğ  U+011F
            .Replace("Ã§", "ç")    // ç  U+00E7
            .Replace("Ä°", "İ")    // İ  U+0130
            .Replace("Ãœ", "Ü")    // Ü  U+00DC
            .Replace("Ã¼", "ü")    // ü  U+00FC
            .Replace("Ã¶", "ö")    // ö  U+00F6
            .Replace("Ã‡", "Ç");   // Ç  U+00C7
        return result;
    }

    /// <summary>
    /// Converts Domino proprietary X.500 address strings to plain email addresses.
    /// </summary>
    private string NormalizeDominoAddress(string raw)
    {
        // Null becomes an empty string, whitespace-only input comes back as is, and input not
        // starting with "CN=" is returned unchanged. For example, "CN=Sales/OU=East/O=Org" loses
        // "CN=", and then "/O=" and "/OU=" each become "/", giving "Sales/East/Org". Because it
        // contains no '@', every '/' turns into '@' and the result is "Sales@East@Org".
        if (string.IsNullOrWhiteSpace(raw))
            return raw ?? string.Empty;

        // Normal email – nothing to do
        if (!raw.StartsWith("CN="))
            return raw;

        // Strip X.500 prefixes
        string converted = raw
            .Replace("CN=", "")
            .Replace("/O=", "/")
            .Replace("/OU=", "/");

        //  Only replace '/' with '@' if there's no existing '@'
        if (converted.IndexOf('@') < 0)
            converted = converted.Replace("/", "@");

        // Trim leading dots / commas that remain after stripping
        return converted.TrimStart('.', ',');
    }

    /// <summary>
    /// Builds a TO/CC/BCC recipient list from Domino parallel arrays.
    /// Reads the Primary array and the Internet array element-by-element,
    /// produces one entry per recipient.
    /// </summary>
    private List<string> BuildAddressList(NotesDocument mail, string primaryField, string inetField)
    {
        // Any exception while reading items or resolving addresses ends in an empty list, and
        // entries already collected are discarded.
        try
        {
            // A null primary value returns an empty list at once, even if the internet field holds
            // values.
            var primaryRaw = mail.GetItemValue(primaryField);
            if (primaryRaw == null)
                return new List<string>();

            var inetRaw = mail.GetItemValue(inetField);

            // The as casts leave null for values that are not arrays, and that choice selects one
            // of the four branches below.
            var primaryArr = primaryRaw  as object[];
            var inetArr    = inetRaw     as object[];



            var result = new List<string>();

            if (primaryArr != null && inetArr != null)
            {
                // The longer array sets the loop count, and the shorter side supplies null past
                // its end. With two primary and three internet entries, the third pass resolves
                // from the internet entry alone.
                int count = Math.Max(primaryArr.Length, inetArr.Length);
                for (int i = 0; i < count; i++)
                {
                    string primaryVal = (i < primaryArr.Length) ? primaryArr[i]?.ToString() : null;
                    string inetVal    = (i < inetArr.Length)    ? inetArr[i]?.ToString()    : null;
                    // Entries that resolve to empty or whitespace are dropped, so the result can
                    // be shorter than either array.
                    string resolved   = ExtractAddressAtIndex(primaryVal, inetVal);
                    if (!string.IsNullOrWhiteSpace(resolved))
                        result.Add(resolved);
                }
            }
            else if (primaryArr != null)
            {
                foreach (object o in primaryArr)
                {
                    string v = o?.ToString();
                    string resolved = ExtractAddressAtIndex(v, null);
                    if (!string.IsNullOrWhiteSpace(resolved))
                        result.Add(resolved);
                }
            }
            else if (inetArr != null)
            {
                // Reached only when the primary value is not an array but the internet value is,
                // and the primary value is then ignored.
                foreach (object o in inetArr)
                {
                    string v = o?.ToString();
                    string resolved = ExtractAddressAtIndex(null, v);
                    if (!string.IsNullOrWhiteSpace(resolved))
                        result.Add(resolved);
                }
            }
            else
            {
                // single value (not an array)
                string v = primaryRaw.ToString();
                // Neither value is an array, so the primary value's text is treated as one
                // address.
                string resolved = ExtractAddressAtIndex(v, null);
                if (!string.IsNullOrWhiteSpace(resolved))
                    result.Add(resolved);
            }

            return result;
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Picks, in order: the primary value if it is not in CN= form, then the internet value if it
    /// is not in CN= form, then the normalized primary value, then the normalized internet value,
    /// else empty. A CN= primary paired with a plain internet entry therefore yields the internet
    /// entry unchanged.
    /// </summary>
    private string ExtractAddressAtIndex(string primaryVal, string inetVal)
    {
        if (!string.IsNullOrWhiteSpace(primaryVal) && !primaryVal.StartsWith("CN="))
            return primaryVal;

        if (!string.IsNullOrWhiteSpace(inetVal) && !inetVal.StartsWith("CN="))
            return inetVal;

        // fall back – normalise whichever we have
        if (!string.IsNullOrWhiteSpace(primaryVal)) return NormalizeDominoAddress(primaryVal);
        if (!string.IsNullOrWhiteSpace(inetVal))    return NormalizeDominoAddress(inetVal);

        return string.Empty;
    }

    /// <summary>
    /// Keeps only the last path segment of the name, so the file lands directly in the temp folder,
    /// and null, blank, "." or ".." names get a random file name. Equal names map to the same path,
    /// and callers delete each file before extracting the next.
    /// </summary>
    private static string GetAttachmentTempPath(string name)
    {
        string fileName = Path.GetFileName(name ?? string.Empty);
        if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
            fileName = Path.GetRandomFileName();
        return Path.Combine(Path.GetTempPath(), fileName);
    }

    /// <summary>
    /// Fills target with every readable $FILE attachment of the document and keys each one by the
    /// attachment's own name.
    /// </summary>
    private void PopulateMapiAttachments(NotesDocument mail, MapiAttachmentCollection target)
    {
        // Documents without embedded objects return at once and leave target unchanged.
        if (!mail.HasEmbedded)
            return;

        // A failure within one attachment skips only that attachment. A failure elsewhere ends the
        // scan silently and keeps the attachments already added.
        try
        {
            // Entries that are not NotesItem and items with other names are skipped, and one $FILE
            // item can list several attachment names in Values.
            foreach (object itemObj in (object[])mail.Items)
            {
                NotesItem item = itemObj as NotesItem;
                if (item == null || item.Name != "$FILE")
                    continue;

                foreach (object fileName in (object[])item.Values)
                {
                    try
                    {
                        NotesEmbeddedObject emb = mail.GetAttachment(fileName.ToString());
                        // The temp file is named from the ConvertToUnicode result, but the
                        // attachment is added under the raw emb.Name.
                        string tempPath = GetAttachmentTempPath(ConvertToUnicode(emb.Name, "UTF-8"));
                        emb.ExtractFile(tempPath);
                        // The bytes are read into an array before File.Delete, so deleting the
                        // temp file does not affect the added content.
                        target.Add(emb.Name, File.ReadAllBytes(tempPath));
                        File.Delete(tempPath);
                    }
                    catch { /* skip broken attachment */ }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Builds a MapiNote from a document by item name. For each mapped name the last matching item
    /// in Items order wins, so when both Body and Comment exist the later one sets the body.
    /// </summary>
    public MapiNote ToMapiNoteItem(NotesDocument Mail)
{

    MapiNote note = new MapiNote();


        // Items are read by position and each element is cast directly to NotesItem, so an element
        // of another type throws.
        Array itemArray = (Array)Mail.Items;
        for (int i = 0; i < itemArray.Length; i++)
                                                       {
            NotesItem item = (NotesItem)itemArray.GetValue(i);
            if (item.Name == "Subject")
            {
                            note.Subject = item.Text;

                            } //end of if condition
           
            if (item.Name == "EntryDateTime")
            {

                            // The text is parsed by Convert.ToDateTime under the current culture
                            // and converted from local time to UTC, and text that cannot be parsed
                            // throws.
                            note.CreationDate = Convert.ToDateTime(item.Text).ToUniversalTime();
            }
            if (item.Name == "Body" || item.Name == "Comment")
            {

                            note.Body = item.Text;
            }
            if (item.Name == "Category")
                                         {
                            // Only the first value of the category list is kept, in slot 0.
                            note.Categories[0] = DisplayString(item.Values);
            }
           
            } //end of for loop
        // added to copy attachment
        if (Mail.HasEmbedded)
        {

                // This second pass collects attachments with no try/catch, so a failing extraction
                // propagates to the caller.
                foreach (NotesItem item in (object[])Mail.Items)
                {
                    if (item.Name.Equals("$FILE"))
                    {
                        // item.Values contains a source list of object
                        foreach (object fileName in (object[])item.Values)
                        {

                            Domino.NotesEmbeddedObject embeddedObject = Mail.GetAttachment(fileName.ToString());
                            // The raw attachment name is used for the temp path here, without
                            // ConvertToUnicode.
                            string tempPath = GetAttachmentTempPath(embeddedObject.Name);
                            embeddedObject.ExtractFile(tempPath);
                            note.Attachments.Add(embeddedObject.Name, System.IO.File.ReadAllBytes(tempPath));
                            System.IO.File.Delete(tempPath);
                        }
                    }



                }//end attachment code


            }
    return note;

}
    /// <summary>
    /// Builds the same note as ToMapiNoteItem and then returns it reloaded as a MapiMessage.
    /// </summary>
    public MapiMessage ToMapiNote(NotesDocument Mail)
    {

        MapiNote note = new MapiNote();


        Array itemArray = (Array)Mail.Items;
        for (int i = 0; i < itemArray.Length; i++)
                                                       {
            NotesItem item = (NotesItem)itemArray.GetValue(i);
            if (item.Name == "Subject")
            {
                            note.Subject = item.Text;

                            } //end of if condition
           
            if (item.Name == "EntryDateTime")
            {

                            note.CreationDate = Convert.ToDateTime(item.Text).ToUniversalTime();
            }
            if (item.Name == "Body" || item.Name == "Comment")
            {

                            note.Body = item.Text;
            }
            if (item.Name == "Category")
                                         {
                            note.Categories[0] = DisplayString(item.Values);
            }
           
            } //end of for loop
        // added to copy attachment
        if (Mail.HasEmbedded)
        {

                foreach (NotesItem item in (object[])Mail.Items)
                {
                    if (item.Name.Equals("$FILE"))
                    {
                        // item.Values contains a source list of object
                        foreach (object fileName in (object[])item.Values)
                        {

                            Domino.NotesEmbeddedObject embeddedObject = Mail.GetAttachment(fileName.ToString());
                            string tempPath = GetAttachmentTempPath(embeddedObject.Name);
                            embeddedObject.ExtractFile(tempPath);
                            note.Attachments.Add(embeddedObject.Name, System.IO.File.ReadAllBytes(tempPath));
                            System.IO.File.Delete(tempPath);
                        }
                    }



                }//end attachment code


            }
        // saving file and reading it from mapimessage
        MemoryStream ms = new MemoryStream();
        // The note is serialized in MSG format into memory so that it can be reopened as a generic
        // MapiMessage.
        note.Save(ms, NoteSaveFormat.Msg);
        // Writing leaves the stream positioned at its end, and rewinding to 0 lets Load read from
        // the start.
        ms.Position = 0;
        return (MapiMessage.Load(ms));
    }
    
    
    // convert to task 
    public MapiTask ToMapiTaskItem(NotesDocument Mail)
    {
        // Builds a MapiTask from a task document, and the result depends on the order of items in
        // Items.
        MapiTask task = new MapiTask();
        

        Array itemArray = (Array)Mail.Items;
        for (int i = 0; i < itemArray.Length; i++)
        {

            NotesItem item = (NotesItem)itemArray.GetValue(i);
            if (item.Name == "Subject")
            {
                task.Subject = item.Text;

            } //end of if condition
            

            if (item.Name == "STARTDATETIME")
            {
                // The item's values are tried first, and the text form is tried only when that
                // attempt yields null.
                DateTime? startD = ParseNotesDateValues(item.Values) ?? ParseNotesDate(item.Text);
                if (startD.HasValue) task.StartDate = startD.Value;
            }
                
            if (item.Name == "DUEDATETIME")
            {
                DateTime? dueD = ParseNotesDateValues(item.Values) ?? ParseNotesDate(item.Text);
                // An unparseable due date falls back to the StartDate set so far. When DUEDATETIME
                // precedes STARTDATETIME in Items, this copies the task's existing start date
                // rather than the document's.
                task.DueDate = dueD ?? task.StartDate; // default until further/better data
               
            }

            // Any item named "status" sets InProgress whatever its value, and name matching is
            // case-sensitive, so "Status" does not match.
            if (item.Name == "status")
            {
                task.Status = MapiTaskStatus.InProgress;
               
                
            }
            if (item.Name == "Body")
            {
                
                task.Body = item.Text;
            }
           
               
            if (item.Name == "Category")
            {
                
                    // The whole Category text goes into the first category slot.
                    task.Categories[0] =  item.Text;
                
            }
            if (item.Name == "CompletedDateTime")
            {
                DateTime? completedD = ParseNotesDateValues(item.Values) ?? ParseNotesDate(item.Text);
                if (completedD.HasValue)
                {
                    // Only a parsed completion date is stored, and otherwise DateCompleted keeps
                    // its existing value.
                    task.DateCompleted = completedD.Value;
                }
            }

        } //end of for loop
        // added to copy attachment
        if (Mail.HasEmbedded)
        {

            // This attachment pass has no try/catch, so an extraction failure propagates to the
            // caller.
            foreach (NotesItem item in (object[])Mail.Items)
            {
                if (item.Name.Equals("$FILE"))
                {
                    // item.Values contains a source list of object
                    foreach (object fileName in (object[])item.Values)
                    {

                        Domino.NotesEmbeddedObject embeddedObject = Mail.GetAttachment(fileName.ToString());
                        string tempPath = GetAttachmentTempPath(embeddedObject.Name);
                        embeddedObject.ExtractFile(tempPath);
                        task.Attachments.Add(embeddedObject.Name, System.IO.File.ReadAllBytes(tempPath));
                        System.IO.File.Delete(tempPath);
                    }
                }



            }//end attachment code

           

        }
        return task;

    }

    /// <summary>
    /// Maps fields the same way as ToMapiTaskItem, except that an unparseable due date leaves
    /// DueDate unchanged. The task is then saved as MSG and reloaded as a MapiMessage.
    /// </summary>
    public MapiMessage ToMapiTask(NotesDocument Mail)
    {
        MapiTask task = new MapiTask();
        

        Array itemArray = (Array)Mail.Items;
        for (int i = 0; i < itemArray.Length; i++)
        {

            NotesItem item = (NotesItem)itemArray.GetValue(i);
            if (item.Name == "Subject")
            {
                task.Subject = item.Text;

            } //end of if condition
            

            if (item.Name == "STARTDATETIME")
            {
                DateTime? startD = ParseNotesDateValues(item.Values) ?? ParseNotesDate(item.Text);
                if (startD.HasValue) task.StartDate = startD.Value;
            }
                
            if (item.Name == "DUEDATETIME")
            {
                DateTime? dueD = ParseNotesDateValues(item.Values) ?? ParseNotesDate(item.Text);
                if (dueD.HasValue) task.DueDate = dueD.Value;
               
            }

            if (item.Name == "status")
            {
                task.Status = MapiTaskStatus.InProgress;
               
               
                
            }
            if (item.Name == "Body")
            {

                task.Body = item.Text;
            }
               
            if (item.Name == "Category")
            {
                
                    task.Categories[0] = item.Text;
                
            }
            if (item.Name == "CompletedDateTime")
            {
                DateTime? completedD = ParseNotesDateValues(item.Values) ?? ParseNotesDate(item.Text);
                if (completedD.HasValue)
                {
                    task.DateCompleted = completedD.Value;
                }
            }

        } //end of for loop
        // added to copy attachment
        if (Mail.HasEmbedded)
        {

            foreach (NotesItem item in (object[])Mail.Items)
            {
                if (item.Name.Equals("$FILE"))
                {
                    // item.Values contains a source list of object
                    foreach (object fileName in (object[])item.Values)
                    {

                        Domino.NotesEmbeddedObject embeddedObject = Mail.GetAttachment(fileName.ToString());
                        string tempPath = GetAttachmentTempPath(embeddedObject.Name);
                        embeddedObject.ExtractFile(tempPath);
                        task.Attachments.Add(embeddedObject.Name, System.IO.File.ReadAllBytes(tempPath));
                        System.IO.File.Delete(tempPath);
                    }
                }



            }//end attachment code

           

        }
        // saving file and reading it from mapimessage
        MemoryStream ms = new MemoryStream();
        task.Save(ms, TaskSaveFormat.Msg);
        // The stream is rewound so that Load reads the MSG data from its start.
        ms.Position = 0;
        return (MapiMessage.Load(ms));
    }

    /// <summary>
    /// Builds a MapiTask as ToMapiTask does, then copies only subject, start and due dates, and
    /// attachments into a new ExchangeTask. Body, categories, completion date and flags stay on the
    /// intermediate MapiTask, which is not returned.
    /// </summary>
    public ExchangeTask ToMapiETask(NotesDocument Mail)
    {
        MapiTask task = new MapiTask();
        

        Array itemArray = (Array)Mail.Items;
        for (int i = 0; i < itemArray.Length; i++)
                                                       {
            NotesItem item = (NotesItem) itemArray.GetValue(i);
            if (item.Name == "Subject")
            {
                task.Subject = item.Text;

            } //end of if condition
            

            if (item.Name == "STARTDATETIME")
            {
                DateTime? startD = ParseNotesDateValues(item.Values) ?? ParseNotesDate(item.Text);
                if (startD.HasValue) task.StartDate = startD.Value;
            }
                
            if (item.Name == "DUEDATETIME")
            {
                DateTime? dueD = ParseNotesDateValues(item.Values) ?? ParseNotesDate(item.Text);
                if (dueD.HasValue) task.DueDate = dueD.Value;
               
            }

            if (item.Name == "status")
            {
                task.Status = MapiTaskStatus.InProgress;
               
              
                
            }
            if (item.Name == "Body")
            {

                task.Body = item.Text;
            }
               
            if (item.Name == "Category")
            {
                
                    task.Categories[0] = item.Text;
                
            }
            if (item.Name == "CompletedDateTime")
            {
                DateTime? completedD = ParseNotesDateValues(item.Values) ?? ParseNotesDate(item.Text);
                if (completedD.HasValue)
                {
                    task.DateCompleted = completedD.Value;
                    // A parsed completion date also sets the submit flag on the intermediate task,
                    // and that flag is not carried into the ExchangeTask.
                    task.SetMessageFlags(MapiMessageFlags.MSGFLAG_SUBMIT);

                }
            }

        } //end of for loop
        // added to copy attachment
        if (Mail.HasEmbedded)
        {

            // Unlike the two task converters above, this pass skips entries that are not NotesItem
            // and skips any attachment whose extraction or reading fails.
            foreach (object itemObj in (object[])Mail.Items)
            {
                NotesItem item = itemObj as NotesItem;
                if (item != null && item.Name == "$FILE")
                {
                    // item.Values contains a source list of object
                    foreach (object fileName in (object[])item.Values)
                    {
                        try
                        {
                            Domino.NotesEmbeddedObject embeddedObject = Mail.GetAttachment(fileName.ToString());
                            // As in PopulateMapiAttachments, the converted name only names the
                            // temp file, and the attachment keeps embeddedObject.Name.
                            string tempPath = GetAttachmentTempPath(ConvertToUnicode(embeddedObject.Name, "UTF-8"));
                            embeddedObject.ExtractFile(tempPath);
                            task.Attachments.Add(embeddedObject.Name, File.ReadAllBytes(tempPath));
                            File.Delete(tempPath);
                        }
                        catch { /* skip broken/missing attachments */ }
                    }
                }



            }//end attachment code


        }
        // The status is fixed to WaitingOnOthers whatever the document's status item held.
        ExchangeTask exchangeTask= new ExchangeTask
        {
            Subject = task.Subject,
            StartDate = task.StartDate,
            DueDate = task.DueDate,
            Status = ExchangeTaskStatus.WaitingOnOthers
        };
        foreach (MapiAttachment att in task.Attachments)
        {
            // Each attachment's bytes are wrapped in a new MemoryStream under the attachment's
            // display name.
            exchangeTask.Attachments.Add(new Attachment(new MemoryStream(att.Content), att.DisplayName));
        }
        
        return exchangeTask;
    }
    
   
    
}
}
