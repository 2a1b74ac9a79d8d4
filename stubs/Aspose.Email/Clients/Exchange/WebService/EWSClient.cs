// Stands in for Aspose.Email's Aspose.Email.Clients.Exchange.WebService.EWSClient, IEWSClient and the mailbox info.
// A plain stand-in: no Exchange server can be had, so the "mailbox" is a directory on this machine, taken from the
// VELLEREN_EXCHANGE_ROOT environment variable, else <LocalApplicationData>/VelleRen/Exchange/<user>. Folders are
// directories (their Uri is the directory path), AppendMessage writes a .eml, CreateContact a vCard (.vcf) into
// Contacts. The server URL is recorded and never contacted; the password is not kept.
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;

namespace Aspose.Email.Clients.Exchange.WebService;

public interface IEWSClient : IDisposable
{
    ExchangeMailboxInfo MailboxInfo { get; }
    /// <summary>The folder at <paramref name="folderUri"/> (a path, or a well-known name such as "inbox" or
    /// "archivemsgfolderroot"), or null when there is none.</summary>
    ExchangeFolderInfo GetFolderInfo(string folderUri);
    bool FolderExists(string parentFolderUri, string folderName);
    bool FolderExists(string parentFolderUri, string folderName, out ExchangeFolderInfo folder);
    ExchangeFolderInfo CreateFolder(string parentFolderUri, string folderName);
    List<ExchangeFolderInfo> ListSubFolders(string folderUri);
    /// <summary>Stores the message as a .eml in the folder; returns its path.</summary>
    string AppendMessage(string folderUri, MailMessage message);
    /// <summary>Stores the contact as a .vcf in Contacts; returns its path.</summary>
    string CreateContact(MapiContact contact);
}

public class ExchangeMailboxInfo
{
    public string RootUri { get; internal set; }
    public string InboxUri { get; internal set; }
    public string DraftsUri { get; internal set; }
    public string OutboxUri { get; internal set; }
    public string SentItemsUri { get; internal set; }
    public string JunkeMailsUri { get; internal set; }
    public string DeletedItemsUri { get; internal set; }
    public string NotesUri { get; internal set; }
    public string TasksUri { get; internal set; }
    public string CalendarUri { get; internal set; }
    public string ContactsUri { get; internal set; }
}

public static class EWSClient
{
    public const string RootVariable = "VELLEREN_EXCHANGE_ROOT";

    /// <summary>Opens (creating when needed) the local mailbox of <paramref name="username"/>.</summary>
    public static IEWSClient GetEWSClient(string mailboxUri, string username, string password)
    {
        string root = Environment.GetEnvironmentVariable(RootVariable);
        if (string.IsNullOrWhiteSpace(root))
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelleRen", "Exchange",
                PersonalStorage.SafeName(username, "user"));
        return new LocalMailboxClient(mailboxUri, Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)));
    }
}

internal sealed class LocalMailboxClient : IEWSClient
{
    internal const string ArchiveFolder = "Archive";
    private readonly string root;
    private readonly Dictionary<string, string> wellKnown;

    internal LocalMailboxClient(string serviceUrl, string root)
    {
        ServiceUrl = serviceUrl;
        this.root = root;
        string F(string name) => Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        Directory.CreateDirectory(root);
        MailboxInfo = new ExchangeMailboxInfo
        {
            RootUri = root,
            InboxUri = F("Inbox"),
            DraftsUri = F("Drafts"),
            OutboxUri = F("Outbox"),
            SentItemsUri = F("Sent Items"),
            JunkeMailsUri = F("Junk Email"),
            DeletedItemsUri = F("Deleted Items"),
            NotesUri = F("Notes"),
            TasksUri = F("Tasks"),
            CalendarUri = F("Calendar"),
            ContactsUri = F("Contacts"),
        };
        var m = MailboxInfo;
        wellKnown = new(StringComparer.OrdinalIgnoreCase)
        {
            ["root"] = root,
            ["msgfolderroot"] = root,
            ["inbox"] = m.InboxUri,
            ["drafts"] = m.DraftsUri,
            ["outbox"] = m.OutboxUri,
            ["sentitems"] = m.SentItemsUri,
            ["junkemail"] = m.JunkeMailsUri,
            ["deleteditems"] = m.DeletedItemsUri,
            ["notes"] = m.NotesUri,
            ["tasks"] = m.TasksUri,
            ["calendar"] = m.CalendarUri,
            ["contacts"] = m.ContactsUri,
            ["archivemsgfolderroot"] = Path.Combine(root, ArchiveFolder), // exists only once someone makes <root>/Archive
        };
    }

    /// <summary>The server URL given at login (never contacted).</summary>
    internal string ServiceUrl { get; }
    public ExchangeMailboxInfo MailboxInfo { get; }

    /// <summary>The full path of an existing folder inside the mailbox, else null.</summary>
    private string Resolve(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
            return null;
        if (wellKnown.TryGetValue(uri, out var known))
            uri = known;
        string full;
        try
        {
            full = Path.GetFullPath(uri);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
        bool inside = full == root || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        return inside && Directory.Exists(full) ? full : null;
    }

    private string Existing(string uri) => Resolve(uri) ?? throw new DirectoryNotFoundException($"No mailbox folder '{uri}'.");

    private ExchangeFolderInfo Info(string path) => new() { Uri = path, DisplayName = path == root ? "Top of Information Store" : Path.GetFileName(path) };

    public ExchangeFolderInfo GetFolderInfo(string folderUri) => Resolve(folderUri) is { } p ? Info(p) : null;

    public bool FolderExists(string parentFolderUri, string folderName) => FolderExists(parentFolderUri, folderName, out _);

    public bool FolderExists(string parentFolderUri, string folderName, out ExchangeFolderInfo folder)
    {
        string path = Path.Combine(Existing(parentFolderUri), PersonalStorage.SafeName(folderName, "folder"));
        folder = Directory.Exists(path) ? Info(path) : null;
        return folder != null;
    }

    public ExchangeFolderInfo CreateFolder(string parentFolderUri, string folderName) =>
        Info(Directory.CreateDirectory(Path.Combine(Existing(parentFolderUri), PersonalStorage.SafeName(folderName, "folder"))).FullName);

    public List<ExchangeFolderInfo> ListSubFolders(string folderUri) =>
        Directory.GetDirectories(Existing(folderUri)).OrderBy(d => d, StringComparer.Ordinal).Select(Info).ToList();

    public string AppendMessage(string folderUri, MailMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return Write(Existing(folderUri), message.Subject, "message", ".eml", message.Save);
    }

    public string CreateContact(MapiContact contact)
    {
        ArgumentNullException.ThrowIfNull(contact);
        return Write(MailboxInfo.ContactsUri, contact.Subject, "contact", ".vcf", s => contact.Save(s, ContactSaveFormat.VCard));
    }

    /// <summary>Writes a new file named after the item (" (n)" added until the name is free).</summary>
    private static string Write(string folder, string title, string fallback, string extension, Action<Stream> save)
    {
        string name = PersonalStorage.SafeName(title, fallback);
        if (name.Length > 60)
            name = name[..60].TrimEnd(' ', '.');
        for (int n = 1; ; n++)
        {
            string path = Path.Combine(folder, (n == 1 ? name : $"{name} ({n})") + extension);
            FileStream fs;
            try
            {
                fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            }
            catch (IOException) when (File.Exists(path))
            {
                continue;
            }
            using (fs)
                save(fs);
            return path;
        }
    }

    public void Dispose()
    {
    }
}
