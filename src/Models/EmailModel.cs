/*
 * Defines three models: Email with addresses and a subject, GroupHeaderItem with a read-only
 * title, and MessageInfo, which wraps one MapiMessage with a checked state, display strings and
 * its attachments. The synchronous factory builds MessageInfo from the message's own HTML and a
 * color from ColorHelper. The asynchronous factory takes its HTML from
 * NSFHelper.EmbedInlineImagesToBody and gets a color from an EmailColorMapper for the sender
 * address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Aspose.Email.Mapi;

using VelleRen.ViewModels;
using VelleRen.Helpers;
using Avalonia.Media;

namespace VelleRen.Models
{
        public class Email :ViewModelBase
        {
        public string? To { get; set; }
        public string? From { get; set; }
        public string? Subject { get; set; }
    }


    public class GroupHeaderItem
    {
        public string Title { get; }

        public GroupHeaderItem(string title) => Title = title;
    }


    public partial class MessageInfo : ViewModelBase
    {
        // Core fields
        [ObservableProperty]
        public bool isChecked;

        /// <summary>
        /// Object initializers must set every required member. Both factory methods do so, and they
        /// default Body to an empty string when the message has none.
        /// </summary>
        public required string SenderName { get; set; }
        public required string SenderEmail { get; set; }
        public string SenderDisplay => $"{SenderName} <{SenderEmail}>";
        public required string DisplayTo { get; set; }
        public required string Subject { get; set; }
        public required int Index { get; set; }
        public required string Body { get; set; }
        public required string BodyHtml { get; set; }
        public required bool HasAttachment { get; set; }
        public required bool IsRead { get; set; }
        public SolidColorBrush? RandomColor { get; set; }
        public DateTime DateTime { get; set; }

        // Computed properties
        public string Initials => GetInitials(SenderName);
        /// <summary>
        /// Removes CRLF pairs first and then bare LF, so a lone CR is kept and the body reads as
        /// one line.
        /// </summary>
        public string TrimmedBody => Body.Replace("\r\n", "").Replace("\n", "");
        /// <summary>
        /// Prefers BodyHtml when it is non-empty, then Body, and otherwise returns an empty string.
        /// </summary>
        public string DisplayBody => string.IsNullOrEmpty(BodyHtml) ? string.IsNullOrEmpty(Body) ? "" : Body : BodyHtml;
        /// <summary>
        /// Date shows the day without a leading zero, the abbreviated month and a four-digit year.
        /// Time uses 12-hour form such as "2:05 PM", and both follow the current culture.
        /// </summary>
        public string Date => DateTime.ToString("d MMM yyyy");
        public string Time => DateTime.ToString("h:mm tt");
        public StreamGeometry? Icon { get; set; } = null;
        public List<MapiAttachment> Attachments { get; set; } = new List<MapiAttachment>();

        // Static helpers
        public static string GetInitials(string fullName)
        {
            // Uses the same rule as ContactInfo.GetInitials: upper-cased first letters of the
            // space-separated words, cut to two.
            if (string.IsNullOrEmpty(fullName)) return string.Empty;

            var sb = new StringBuilder();
            foreach (var word in fullName.Split(' '))
            {
                if (!string.IsNullOrEmpty(word))
                    sb.Append(char.ToUpperInvariant(word[0]));
            }

            var result = sb.ToString();
            return result.Length > 2 ? result.Substring(0, 2) : result;
        }
        /// <summary>
        /// Stores Index as given by the caller, and Subject falls back to "(no subject)" when
        /// empty. HasAttachment counts only attachments that are not inline. IsRead tests the
        /// MSGFLAG_READ bit of the message flags.
        /// </summary>
        public static MessageInfo FromMapiMessage(MapiMessage mapiMessage, int index)
        {
            var message = new MessageInfo
            {
                SenderName = mapiMessage.SenderName,
                SenderEmail = mapiMessage.SenderEmailAddress,
                DisplayTo = mapiMessage.DisplayTo,
                Subject = string.IsNullOrEmpty(mapiMessage.Subject) ? "(no subject)" : mapiMessage.Subject,
                Index = index,
                Body = mapiMessage.Body ?? "",
                BodyHtml = mapiMessage.BodyHtml,
                DateTime = mapiMessage.DeliveryTime,
                RandomColor = Helpers.ColorHelper.GetRandomColor(),
                HasAttachment = mapiMessage.Attachments.Any(a => !a.IsInline),
                Attachments = mapiMessage.Attachments?.ToList() ?? new List<MapiAttachment>(),
                IsRead = mapiMessage.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ)
            };

            return message;
        }
        /// <summary>
        /// Maps the same fields as FromMapiMessage, with two differences. BodyHtml comes from the
        /// awaited NSFHelper.EmbedInlineImagesToBody call rather than from mapiMessage.BodyHtml,
        /// and RandomColor comes from colorMapper, looked up by sender address.
        /// </summary>
        public static async Task<MessageInfo> FromMapiMessageAsync(MapiMessage mapiMessage, int index,
            EmailColorMapper colorMapper)
        {
            return new MessageInfo
            {
                SenderName = mapiMessage.SenderName,
                SenderEmail = mapiMessage.SenderEmailAddress,
                DisplayTo = mapiMessage.DisplayTo,
                Subject = string.IsNullOrEmpty(mapiMessage.Subject)
                    ? "(no subject)"
                    : mapiMessage.Subject,
                Index = index,
                Body = mapiMessage.Body ?? "",
                BodyHtml = await NSFHelper.EmbedInlineImagesToBody(mapiMessage),
                DateTime = mapiMessage.DeliveryTime,
                RandomColor = colorMapper.GetColorForEmail(mapiMessage.SenderEmailAddress),
                HasAttachment = mapiMessage.Attachments.Any(a => !a.IsInline),
                Attachments = mapiMessage.Attachments?.ToList() ?? new List<MapiAttachment>(),
                IsRead = mapiMessage.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ)
            };

        }
    }
}
