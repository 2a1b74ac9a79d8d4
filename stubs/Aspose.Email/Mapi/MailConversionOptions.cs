// Stands in for Aspose.Email's Aspose.Email.Mapi.MailConversionOptions (MapiMessage.ToMailMessage).
namespace Aspose.Email.Mapi;

public class MailConversionOptions
{
    /// <summary>Accepted and ignored: the converted mail is always plain MIME, never a TNEF (winmail.dat) part.</summary>
    public bool ConvertAsTnef { get; set; }
}
