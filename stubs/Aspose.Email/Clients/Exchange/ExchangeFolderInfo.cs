// Stands in for Aspose.Email's Aspose.Email.Clients.Exchange.ExchangeFolderInfo. Part of the plain Exchange
// stand-in (WebService/EWSClient.cs): a folder is a directory on this machine and its Uri is that directory's path.
namespace Aspose.Email.Clients.Exchange;

public class ExchangeFolderInfo
{
    /// <summary>The folder's directory (full path); null on a new, empty instance.</summary>
    public string Uri { get; set; }
    public string DisplayName { get; set; }
}
