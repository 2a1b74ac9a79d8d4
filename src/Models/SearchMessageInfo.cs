using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using Domino;

namespace VelleRen.Models
{
    /// <summary>
    /// One row of the search results: the message found, what the list shows of it, whether the user
    /// ticked it, and the Notes document it came from (so the export can open it again).
    /// </summary>
    public partial class SearchMessageInfo : ObservableObject
    {
        [ObservableProperty]
        private bool _isChecked;

        public SearchMessageInfo(MapiMessage message)
        {
            Message = message;
            Subject = string.IsNullOrEmpty(message.Subject) ? "(no subject)" : message.Subject;
            Sender = string.IsNullOrEmpty(message.SenderName) ? message.SenderEmailAddress ?? "" : message.SenderName;
            DateTime = message.DeliveryTime;
            HasAttachment = message.Attachments?.Any(a => !a.IsInline) ?? false;
        }

        /// <summary>The message this row stands for.</summary>
        public MapiMessage Message { get; }

        public string Subject { get; }
        public string Sender { get; }
        public DateTime DateTime { get; }
        public string Date => DateTime.ToString("d MMM yyyy h:mm tt");
        public bool HasAttachment { get; }

        /// <summary>The database the message was read from (set by the search).</summary>
        public NotesDatabase? Database { get; init; }

        /// <summary>The universal id of the document the message was converted from.</summary>
        public string Unid { get; init; } = "";

        /// <summary>The entry the export uses to open the document again.</summary>
        public NotesEntry ToEntry() => new(Database!, Unid, Subject);
    }
}
