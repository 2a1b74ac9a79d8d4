using System.Threading.Tasks;
using Aspose.Email.Mapi;
using Domino;

namespace VelleRen.Helpers;

public partial class NSFUtility
{
    /// <summary>
    /// Converts any Notes item to a MapiMessage by its form: contacts, appointments, tasks and
    /// notes through their own converters, everything else as mail. The folder name and archive
    /// flag are the export target's; the conversion does not depend on them.
    /// </summary>
    public Task<MapiMessage> ToMapiMessageItemArgs(NotesDocument doc, string folderName, bool isArchive)
    {
        string form = doc.GetItemValue("Form")[0].ToString();
        return Task.Run(() => form switch
        {
            "Person" => ToMapiContact(doc),
            "Appointment" => ToMapiCalendar(doc),
            "Task" => ToMapiTask(doc),
            _ => ToMapiMessage(doc)
        });
    }
}
