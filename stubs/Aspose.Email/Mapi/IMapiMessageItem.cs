// Stands in for Aspose.Email's Aspose.Email.Mapi.IMapiMessageItem: the marker for what MapiMessage.ToMapiMessageItem
// returns (the message itself, or a MapiContact/MapiCalendar/MapiTask/MapiNote) and PST folders accept.
namespace Aspose.Email.Mapi;

public interface IMapiMessageItem
{
}
