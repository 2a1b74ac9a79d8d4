// Stand-in for the Notes client's COM type NotesSession, reading databases written as DXL files
// (one DXL file is one database; its views and folders hold their documents). No Notes client or
// ID file is involved.
#nullable enable
namespace Domino;

public class NotesSession : ISession
{
    /// <summary>Settable like the real flag; the stand-in always keeps MIME bodies as MIME.</summary>
    public bool ConvertMime { get; set; } = true;

    string ISession.UserName => "";

    /// <summary>There is no ID file to unlock, so any password (callers pass "") is accepted.</summary>
    public void Initialize(string pPassword = "")
    {
    }

    /// <summary>Opens the DXL file at <paramref name="pFile"/>; the server "" means a local file. A missing file
    /// throws FileNotFoundException whatever <paramref name="bCreateonfail"/> says: the stand-in creates nothing.</summary>
    public NotesDatabase GetDatabase(string pServer, string pFile, bool bCreateonfail = true)
    {
        if (!string.IsNullOrEmpty(pServer))
            throw new NotSupportedException("The Notes stand-in opens local files only (server \"\").");
        return new NotesDatabase(pFile);
    }

    public NotesDXLExporter CreateDXLExporter() => new();
}
