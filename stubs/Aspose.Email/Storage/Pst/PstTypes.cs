// Stand-ins for the small Aspose.Email.Storage.Pst types the program names: FileFormatVersion,
// PersonalStorageFormatSpecification, ConflictResolution, MessageFormat, StandardIpmFolder, ContainerClass,
// MessageStore and PersonalStorageCreateParams. They belong to the plain PST stand-in (PersonalStorage.cs): a ZIP
// container of .msg files, not Outlook's PST format.
namespace Aspose.Email.Storage.Pst;

/// <summary>Accepted only: the stand-in container is the same for both.</summary>
public enum FileFormatVersion { Ansi, Unicode }

/// <summary>Accepted only: the stand-in container is the same for both.</summary>
public enum PersonalStorageFormatSpecification { Ansi, Unicode }

/// <summary>What the 6-argument PersonalStorage constructor does about an existing file (DoNothing: open it).</summary>
public enum ConflictResolution { DoNothing }

/// <summary>The one item format the stand-in stores.</summary>
public enum MessageFormat { Msg }

public enum StandardIpmFolder { Inbox, SentItems, Drafts, Outbox, JunkEmail, DeletedItems, Appointments, Contacts, Notes, Tasks }

/// <summary>Folder container classes.</summary>
public static class ContainerClass
{
    public const string IPFNote = "IPF.Note";
    public const string IPFAppointment = "IPF.Appointment";
    public const string IPFContact = "IPF.Contact";
    public const string IPFStickyNote = "IPF.StickyNote";
    public const string IPFTask = "IPF.Task";

    internal static string Of(StandardIpmFolder f) => f switch
    {
        StandardIpmFolder.Appointments => IPFAppointment,
        StandardIpmFolder.Contacts => IPFContact,
        StandardIpmFolder.Notes => IPFStickyNote,
        StandardIpmFolder.Tasks => IPFTask,
        _ => IPFNote,
    };
}

public sealed class MessageStore
{
    private readonly PersonalStorage owner;
    internal MessageStore(PersonalStorage owner) => this.owner = owner;
    public string DisplayName => owner.DisplayName;
    public void ChangeDisplayName(string displayName) => owner.DisplayName = displayName ?? "";
}

/// <summary>Where and how CreateFilePersonalStorage creates a store. The ZIP container has no password: the
/// password settings are kept here and not applied.</summary>
public sealed class PersonalStorageCreateParams
{
    public PersonalStorageCreateParams(string path, FileFormatVersion version)
    {
        Path = path;
        Version = version;
    }

    public PersonalStorageCreateParams(string path, FileFormatVersion version, bool passwordProtection, string password, bool changePassword)
        : this(path, version)
    {
        PasswordProtection = passwordProtection;
        Password = password;
        ChangePassword = changePassword;
    }

    public string Path { get; }
    public FileFormatVersion Version { get; }
    public bool PasswordProtection { get; }
    public string Password { get; }
    public bool ChangePassword { get; }

    /// <summary>Writes an empty store at Path.</summary>
    public void CreateStorage() => PersonalStorage.CreateFilePersonalStorage(this).Dispose();
}
