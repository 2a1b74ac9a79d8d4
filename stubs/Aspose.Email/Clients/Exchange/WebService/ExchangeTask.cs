// Stands in for Aspose.Email's Aspose.Email.Clients.Exchange.WebService.ExchangeTask and ExchangeTaskStatus: a plain
// data holder (the program builds one and nothing sends it).
namespace Aspose.Email.Clients.Exchange.WebService;

public enum ExchangeTaskStatus { NotStarted, InProgress, Completed, WaitingOnOthers, Deferred }

public class ExchangeTask
{
    public string Subject { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime DueDate { get; set; }
    public ExchangeTaskStatus Status { get; set; }
    public AttachmentCollection Attachments { get; } = new();
}
