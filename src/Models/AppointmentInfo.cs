/*
 * Holds one calendar appointment together with layout values: the start time's minutes since
 * midnight become YOffset, and Duration is a length in minutes. Both factory methods read a
 * MapiCalendar, one after converting a MapiMessage, and derive the same fields the same way,
 * clipping the duration at midnight of the start day. A fixed list of sample appointments on
 * today's date can also be built. CompareTo orders appointments by time of day, so a list of them
 * can be sorted.
 */
using Avalonia.Media;
using Aspose.Email.Mapi;
using VelleRen.Helpers;
using System;
using System.Collections.Generic;


namespace VelleRen.Models
{
    /// <summary>
    /// Implementing IComparable lets List&lt;AppointmentInfo&gt;.Sort and similar calls use
    /// CompareTo below.
    /// </summary>
    public class AppointmentInfo : IComparable<AppointmentInfo>
    {
        public string? Subject { get; set; }
        public string? Title { get; set; }
        public string? Location { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// Neither the factory methods nor the sample entries assign XOffset or Width, so both stay
        /// 0 until other code sets them.
        /// </summary>
        public double XOffset { get; set; }
        public double YOffset { get; set; }
        /// <summary>
        /// The int views truncate toward zero, so an offset of 870.9 gives 870.
        /// </summary>
        public int XOffsetInt => (int)XOffset;
        public int YOffsetInt => (int)YOffset;
        /// <summary>
        /// In the factory methods this is clipped, so start plus duration never runs past midnight
        /// of the start day.
        /// </summary>
        public int Duration { get; set; }
        public double Width { get; set; }
        public IBrush? Color { get; set; }

        /// <summary>
        /// Converts the message to its item form and casts it to MapiCalendar, so a message holding
        /// another kind of item ends in an InvalidCastException. The rest matches FromMapiCalendar
        /// field for field.
        /// </summary>
        public static AppointmentInfo FromMapiMessage(MapiMessage mapiMessage)
        {
            var calendar = (MapiCalendar)mapiMessage.ToMapiMessageItem();
            double totalMinutesInEvent = (calendar.EndDate - calendar.StartDate).TotalMinutes;
            double totalMinutesInDay = 24 * 60;
            double minutesFromStart = calendar.StartDate.TimeOfDay.TotalMinutes;
            double remainingMinutesInDay = totalMinutesInDay - minutesFromStart;
            // Clips the event at midnight. For an event from 23:00 to 01:00 the next day,
            // totalMinutesInEvent is 120 and minutesFromStart is 1380, so 60 minutes remain and
            // Duration is 60. The int cast drops any fractional minute, and an end before the
            // start gives a negative value.
            var duration = (int)Math.Min(totalMinutesInEvent, remainingMinutesInDay);

            // Title puts the start time in 12-hour form, such as "2:30 PM", above the subject on a
            // second line, and the AM/PM marker follows the current culture. YOffset is minutes
            // since midnight, so 14:30 gives 870.
            return new AppointmentInfo
            {
                Subject = calendar.Subject,
                Title = calendar.StartDate.ToString("h:mm tt") + "\n" + calendar.Subject,
                Location = calendar.Location,
                StartDate = calendar.StartDate,
                EndDate = calendar.EndDate,
                YOffset = calendar.StartDate.TimeOfDay.TotalMinutes,
                Duration = duration,
                Color = new SolidColorBrush(Helpers.ColorSelector.GetRandomColor())
            };
        }
        /// <summary>
        /// Runs the same computation on a calendar item already in hand. Each call builds a new
        /// brush from ColorSelector.GetRandomColor.
        /// </summary>
        public static AppointmentInfo FromMapiCalendar(MapiCalendar calendar)
        {
            double totalMinutesInEvent = (calendar.EndDate - calendar.StartDate).TotalMinutes;
            double totalMinutesInDay = 24 * 60;
            double minutesFromStart = calendar.StartDate.TimeOfDay.TotalMinutes;
            double remainingMinutesInDay = totalMinutesInDay - minutesFromStart;
            var duration = (int)Math.Min(totalMinutesInEvent, remainingMinutesInDay);

            return new AppointmentInfo
            {
                Subject = calendar.Subject,
                Title = calendar.StartDate.ToString("h:mm tt") + "\n" + calendar.Subject,
                Location = calendar.Location,
                StartDate = calendar.StartDate,
                EndDate = calendar.EndDate,
                YOffset = calendar.StartDate.TimeOfDay.TotalMinutes,
                Duration = duration,
                Color = new SolidColorBrush(Helpers.ColorSelector.GetRandomColor())
            };
        }



        /// <summary>
        /// Builds seven fixed entries on today's date with hand-written titles, durations and
        /// colors. The entries starting at 14:00, 14:30 and 14:45 overlap.
        /// </summary>
        public static List<AppointmentInfo> GenerateDummyData()
        {
            var today = DateTime.Today;

            var appointments = new List<AppointmentInfo>();
            appointments.Add(new AppointmentInfo
            {
                Subject = "Team Meeting",
                Title = "10:00 AM\nTeam Meeting",
                Location = "Conference Room A",
                StartDate = today.AddHours(10),
                EndDate = today.AddHours(11),
                YOffset = today.AddHours(10).TimeOfDay.TotalMinutes,
                Duration = 60,
                Color = new SolidColorBrush(Colors.Blue)
            });
            appointments.Add(new AppointmentInfo
            {
                Subject = "Dentist Appointment",
                Title = "12:00 PM\nDentist Appointment",
                Location = "Dental Clinic",
                StartDate = today.AddHours(12),
                EndDate = today.AddHours(13),
                YOffset = today.AddHours(12).TimeOfDay.TotalMinutes,
                Duration = 60,
                Color = new SolidColorBrush(Colors.Green)
            });
            appointments.Add(new AppointmentInfo
            {
                Subject = "Lunch with Client",
                Title = "02:00 PM\nLunch with Client",
                Location = "Bistro Downtown",
                StartDate = today.AddHours(14),
                EndDate = today.AddHours(15),
                YOffset = today.AddHours(14).TimeOfDay.TotalMinutes,
                Duration = 60,
                Color = new SolidColorBrush(Colors.Red)
            });
            appointments.Add(new AppointmentInfo
            {
                Subject = "Project Review",
                Title = "02:30 PM\nProject Review",
                Location = "Meeting Room B",
                StartDate = today.AddHours(14).AddMinutes(30),
                EndDate = today.AddHours(15).AddMinutes(30),
                Duration = 60,
                YOffset = today.AddHours(14).AddMinutes(30).TimeOfDay.TotalMinutes,
                Color = new SolidColorBrush(Colors.Brown)
            });
            appointments.Add(new AppointmentInfo
            {
                Subject = "Gym",
                Title = "02:45 PM\nGym",
                Location = "FitLife Center",
                StartDate = today.AddHours(14).AddMinutes(45),
                EndDate = today.AddHours(16),
                Duration = 75,
                YOffset = today.AddHours(14).AddMinutes(45).TimeOfDay.TotalMinutes,
                Color = new SolidColorBrush(Colors.Teal)
            });
            appointments.Add(new AppointmentInfo
            {
                Subject = "Dinner with Family",
                Title = "06:00 PM\nDinner with Family",
                Location = "Home",
                StartDate = today.AddHours(18),
                EndDate = today.AddHours(19),
                Duration = 60,
                YOffset = today.AddHours(18).TimeOfDay.TotalMinutes,
                Color = new SolidColorBrush(Colors.Orange)
            });
            appointments.Add(new AppointmentInfo
            {
                Subject = "Read a Book",
                Title = "08:00 PM\nRead a Book",
                Location = "Home Office",
                StartDate = today.AddHours(20),
                EndDate = today.AddHours(21),
                Duration = 60,
                YOffset = today.AddHours(20).TimeOfDay.TotalMinutes,
                Color = new SolidColorBrush(Colors.Purple)
            });

            return appointments;
        }
        /// <summary>
        /// Orders by start time of day, then by end time of day, ignoring the calendar date. Two
        /// entries at 09:00 on different days are therefore ordered by end time alone, and entries
        /// with equal start and end times compare as 0. A null argument returns 1, which places
        /// nulls first in an ascending sort.
        /// </summary>
        public int CompareTo(AppointmentInfo other)
        {
            if (other == null)
                return 1; // If other is null, this is greater

            // Compare StartTime
            int startComparison = StartDate.TimeOfDay.TotalMinutes.CompareTo(other.StartDate.TimeOfDay.TotalMinutes);
            if (startComparison != 0)
                return startComparison;

            // If StartTime is the same, compare EndTime
            return EndDate.TimeOfDay.TotalMinutes.CompareTo(other.EndDate.TimeOfDay.TotalMinutes);
        }

    }
}
