/*
 * Reduces a calendar item to a subject, a start date and a color. Subjects containing "Birthday"
 * get a cake symbol in front.
 */
using Avalonia.Media;
using Aspose.Email.Mapi;
using VelleRen.Helpers;
using System;
using System.Collections.ObjectModel;


namespace VelleRen.Models
{
    public class EventInfo
    {
        public string? Subject { get; set; }


        public DateTime Date { get; set; }
        public IBrush? Color { get; set; }


        public static EventInfo FromMapiMessage(MapiMessage mapiMessage)
        {
            var calendar = (MapiCalendar)mapiMessage.ToMapiMessageItem();

            // The Contains test is case-sensitive, so "birthday" gets no prefix. A null subject
            // stays null, because the null-conditional yields null, which does not equal true.
            return new EventInfo
            {
                Subject = calendar.Subject?.Contains("Birthday") == true ? " 🎂 " + calendar.Subject : calendar.Subject,
                Date = calendar.StartDate,
                Color = Helpers.ColorHelper.GetRandomColor(),
            };
        }
        /// <summary>
        /// Applies the same mapping to a calendar item already in hand. Date keeps the full start
        /// date and time.
        /// </summary>
        public static EventInfo FromMapiCalendar(MapiCalendar calendar)
        {
            return new EventInfo
            {
                Subject = calendar.Subject?.Contains("Birthday") == true ? " 🎂 " + calendar.Subject : calendar.Subject,
                Date = calendar.StartDate,
                Color = Helpers.ColorHelper.GetRandomColor(),
            };
        }

        private static ObservableCollection<EventInfo> GenerateDummyData()
        {
            return new ObservableCollection<EventInfo>
        {
            new EventInfo
            {
                Subject = "Jane Roe's 🎂",
                Date = DateTime.Now,
                Color = Brushes.Green
            },
            new EventInfo
            {
                Subject = "Sam Lee's bday",
                Date = DateTime.Now,
                Color = Brushes.Purple
            }
        };
        }
    }
}
