/*
 * Lists the views of Notes databases as name-and-entry-count pairs, with one method per kind of
 * content: mail, export, calendar, contacts, tasks, notes and user folders. Every method opens its
 * own COM session, loads the database at the given path and reads its Views array. It then keeps
 * only the views whose names pass that method's filter, so no state is shared between calls and
 * they may be called in any order. The contact and note methods also look for names.nsf or
 * notebook.nsf in the same directory as the given file. No method awaits anything, so all COM work
 * runs on the caller's thread before the finished task is returned.
 */
using Domino;
using VelleRen.Models;
using VelleRen.Services;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace VelleRen.Services
{
    public class NSFDataService : INSFDataService
    {
        /// <summary>
        /// Names matched by substring, not exactly: a view is excluded when its name contains any
        /// entry anywhere, so "Groups" inside a longer name also counts. The match is ordinal and
        /// case-sensitive. Used by the mail, export and contact filters.
        /// </summary>
        internal static ImmutableHashSet<string> TFolders = ImmutableHashSet.Create(
            "Birthdays & Anniversaries", "Contacts E-Mail", "Adva_nced", "Adva_nced\\International MIME Settings",
            "Adva_nced\\Accounts", "Adva_nced\\Locations", "Adva_nced\\Certificates", "Adva_nced\\Connections", "By Category", "Groups", "($All)");

        /// <summary>
        /// Mailbox system views, matched by exact ordinal name, so "($Inbox)" qualifies but
        /// "($Inbox) old" does not.
        /// </summary>
        private ImmutableHashSet<string> DefaultFolders = ImmutableHashSet.Create(
            "($Inbox)", "($Sent)", "($Drafts)", "($Trash)", "($JunkMail)", "($Outbox)", "($Follow-Up)");

        public async Task<IEnumerable<NotesFolderInfo>> GetEmailFoldersAsync(string nsfFilePath)
        {
            var Folders = new List<NotesFolderInfo>();

            // The session type is resolved from a registered COM class ID; if that lookup gives
            // null, the interop NotesSession type is used instead. The session must be initialized
            // before any database is opened.
            Type? notesSessionType = Type.GetTypeFromCLSID(new Guid("29131539-2EED-1069-BF5D-00DD011186B7")) ?? typeof(NotesSession);
            ISession notesSession = (ISession)Activator.CreateInstance(notesSessionType!)!;
            notesSession.Initialize("");

            // Views arrives as an untyped COM value, so it is cast to an object array and each
            // element is cast back to NotesView below.
            object[]? view = notesSession!.GetDatabase("", nsfFilePath).Views as object[];

            for (int i = 0; i < view.Length; i++)
            {
                NotesView vw = (NotesView)view[i];
                // A view is kept only when its exact name is one of the default mailbox views and
                // its name contains no excluded substring; for example "($Sent)" is kept, while a
                // user folder "Projects" is dropped.
                if (!TFolders.Any(f => vw.Name.Contains(f)) && DefaultFolders.Contains(vw.Name))
                {
                    Folders.Add(new NotesFolderInfo { Name = vw.Name, EntryCount = (int)vw.EntryCount });
                }
            }
            return Folders;
        }

        public async Task<IEnumerable<NotesFolderInfo>> GetExportFoldersAsync(string nsfFilePath)
        {
            var Folders = new List<NotesFolderInfo>();

            Type? notesSessionType = Type.GetTypeFromCLSID(new Guid("29131539-2EED-1069-BF5D-00DD011186B7")) ?? typeof(NotesSession);
            ISession notesSession = (ISession)Activator.CreateInstance(notesSessionType!)!;
            notesSession.Initialize("");

            object[]? view = notesSession!.GetDatabase("", nsfFilePath).Views as object[];

            for (int i = 0; i < view.Length; i++)
            {
                NotesView vw = (NotesView)view[i];
                if (!TFolders.Any(f => vw.Name.Contains(f)))
                {
                    // Export takes the default mailbox views plus the calendar, meetings, contacts
                    // and alarms views, all matched by exact name.
                    if (DefaultFolders.Contains(vw.Name)
                        || vw.Name == "($Calendar)"
                        || vw.Name == "($Meetings By Category)"
                        || vw.Name == "($Contacts)"
                         || vw.Name == "($Alarms)"
                        )
                    {
                        Folders.Add(new NotesFolderInfo { Name = vw.Name, EntryCount = (int)vw.EntryCount });
                    }
                }
            }
            return Folders;
        }

        public async Task<IEnumerable<NotesFolderInfo>> GetCalendarFoldersAsync(string nsfFilePath)
        {
            var Folders = new List<NotesFolderInfo>();

            Type? notesSessionType = Type.GetTypeFromCLSID(new Guid("29131539-2EED-1069-BF5D-00DD011186B7")) ?? typeof(NotesSession);
            ISession notesSession = (ISession)Activator.CreateInstance(notesSessionType!)!;
            notesSession.Initialize("");

            object[]? view = notesSession!.GetDatabase("", nsfFilePath).Views as object[];

            foreach (NotesView vw in view)
            {
                // Only these two exact names count as calendar views; anything else, including
                // user-made calendar folders, is ignored.
                if (vw.Name == "($Calendar)"
                    || vw.Name == "($Meetings By Category)")
                {
                    Folders.Add(new NotesFolderInfo { Name = vw.Name, EntryCount = (int)vw.EntryCount });
                }
            }
            return Folders;
        }

        public async Task<IEnumerable<NotesFolderInfo>> GetContactFoldersAsync(string nsfFilePath)
        {
            var Folders = new List<NotesFolderInfo>();

            Type? notesSessionType = Type.GetTypeFromCLSID(new Guid("29131539-2EED-1069-BF5D-00DD011186B7")) ?? typeof(NotesSession);
            ISession notesSession = (ISession)Activator.CreateInstance(notesSessionType!)!;
            notesSession.Initialize("");

            object[]? view = notesSession!.GetDatabase("", nsfFilePath).Views as object[];

            foreach (NotesView vw in view)
            {
                if (vw.Name == "($Contacts)")
                {
                    Folders.Add(new NotesFolderInfo { Name = vw.Name, EntryCount = (int)vw.EntryCount });
                }
            }
            // The personal address book is looked up beside the mailbox file, and each of its views
            // but the excluded ones is added after the mailbox's own ($Contacts) view.
            string nsfFolderPath = Path.GetDirectoryName(nsfFilePath);
            string contactsFile = Path.Combine(nsfFolderPath, "names.nsf");
            // When names.nsf is absent, only the mailbox's own ($Contacts) view, if present, is
            // returned.
            if (File.Exists(contactsFile))
            {
                object[]? views = notesSession.GetDatabase("", contactsFile).Views as object[];
                foreach (NotesView vw in views)
                {
                    // No exact-name list applies here, unlike the mail filter, so every names.nsf
                    // view survives unless its name contains an excluded substring; "People" would
                    // be kept while "By Category" is dropped.
                    if (!TFolders.Any(f => vw.Name.Contains(f)))
                    {
                        Folders.Add(new NotesFolderInfo { Name = vw.Name, EntryCount = (int)vw.EntryCount });
                    }
                }
            }

            return Folders;
        }

        public async Task<IEnumerable<NotesFolderInfo>> GetTaskFoldersAsync(string nsfFilePath, bool excludeAlarms = false)
        {
            var Folders = new List<NotesFolderInfo>();

            Type? notesSessionType = Type.GetTypeFromCLSID(new Guid("29131539-2EED-1069-BF5D-00DD011186B7")) ?? typeof(NotesSession);
            ISession notesSession = (ISession)Activator.CreateInstance(notesSessionType!)!;
            notesSession.Initialize("");

            object[]? view = notesSession!.GetDatabase("", nsfFilePath).Views as object[];

            foreach (NotesView vw in view)
            {
                // The alarms view is included only when excludeAlarms is false, but any view whose
                // name contains "To do's" is always included; with excludeAlarms true, "($Alarms)"
                // is skipped while "To do's\\By Status" still appears.
                if ((!excludeAlarms && vw.Name == "($Alarms)") || vw.Name.Contains("To do's"))
                {
                    Folders.Add(new NotesFolderInfo { Name = vw.Name, EntryCount = (int)vw.EntryCount });
                }
            }

            return Folders;
        }

        public async Task<IEnumerable<NotesFolderInfo>> GetNoteFoldersAsync(string nsfFilePath)
        {
            var Folders = new List<NotesFolderInfo>();
            string nsfFolderPath = Path.GetDirectoryName(nsfFilePath);
            string notesFile = Path.Combine(nsfFolderPath, "notebook.nsf");
            // The session is opened only when notebook.nsf exists beside the given file; otherwise
            // an empty list is returned without touching COM. The given file itself is never
            // opened here.
            if (File.Exists(notesFile))
            {
                Type? notesSessionType = Type.GetTypeFromCLSID(new Guid("29131539-2EED-1069-BF5D-00DD011186B7")) ?? typeof(NotesSession);
                ISession notesSession = (ISession)Activator.CreateInstance(notesSessionType!)!;
                notesSession.Initialize("");
                object[]? views = notesSession.GetDatabase("", notesFile).Views as object[];
                foreach (NotesView vw in views)
                {
                    // Every notebook view is taken with no name filter, parenthesized system views
                    // included.
                    Folders.Add(new NotesFolderInfo { Name = vw.Name, EntryCount = (int)vw.EntryCount });
                }
            }
            return Folders;
        }

        public async Task<IEnumerable<NotesFolderInfo>> GetUserFoldersAsync(string nsfFilePath)
        {
            var Folders = new List<NotesFolderInfo>();

            Type? notesSessionType = Type.GetTypeFromCLSID(new Guid("29131539-2EED-1069-BF5D-00DD011186B7")) ?? typeof(NotesSession);
            ISession notesSession = (ISession)Activator.CreateInstance(notesSessionType!)!;
            notesSession.Initialize("");

            object[]? view = notesSession!.GetDatabase("", nsfFilePath).Views as object[];

            foreach (NotesView vw in view)
            {
                // Names starting with an opening parenthesis are system views by Notes convention,
                // so this keeps only named folders such as "Projects" and drops "($Inbox)" or
                // "($All)".
                if (!vw.Name.StartsWith("("))
                {
                    Folders.Add(new NotesFolderInfo { Name = vw.Name, EntryCount = (int)vw.EntryCount });
                }
            }
            return Folders;
        }
    }
}
