using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using VelleRen.Helpers;
using VelleRen.Models;
using VelleRen.Services;

namespace VelleRen.ViewModels
{
    /// <summary>
    /// Calendar tab: the calendar views of every opened file, and for the chosen view and date the
    /// day's timed appointments (laid out side by side when they overlap) and all-day events, and
    /// the same for the seven days of that week.
    /// </summary>
    public partial class CalendarViewModel : ViewModelBase
    {
        private readonly INSFDataService _nsfDataService;

        // The calendar items of the last view read, keyed "d-MM-yy" by start day as
        // NSFHelper.FetchCalendarItemsForDateAsync returns them. A view is read once; changing the
        // date only looks the days up again.
        private string? _itemsKey;
        private Task<Dictionary<string, List<MapiCalendar>>>? _itemsTask;

        [ObservableProperty]
        private TreeNode? _selectedNode;

        /// <summary>The day shown; null (a cleared date picker) means today.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DayTitle), nameof(WeekTitle))]
        private DateTime? _selectedDate = DateTime.Today;

        /// <summary>0 = day view, 1 = week view; previous/next move by a day or a week accordingly.</summary>
        [ObservableProperty]
        private int _selectedViewIndex;

        [ObservableProperty]
        private bool _isLoading;

        /// <summary>The selected day's timed appointments, with XOffset and Width set by NSFHelper.AdjustOverlappingAppointments.</summary>
        [ObservableProperty]
        private ObservableCollection<AppointmentInfo> _appointments = new();

        /// <summary>The selected day's all-day events.</summary>
        [ObservableProperty]
        private ObservableCollection<EventInfo> _events = new();

        /// <summary>The seven days of the week holding the selected day.</summary>
        [ObservableProperty]
        private ObservableCollection<CalendarDay> _weekDays = new();

        public ObservableCollection<TreeNode> Nodes { get; } = new();

        /// <summary>Labels of the 24 hour rows, "12 AM" to "11 PM".</summary>
        public static IReadOnlyList<string> Hours { get; } =
            Enumerable.Range(0, 24).Select(h => DateTime.Today.AddHours(h).ToString("h tt", CultureInfo.InvariantCulture)).ToList();

        public DateTime Date => (SelectedDate ?? DateTime.Today).Date;

        public string DayTitle => Date.ToString("dddd, d MMMM yyyy");

        public string WeekTitle
        {
            get
            {
                var start = WeekStart(Date);
                var end = start.AddDays(6);
                return start.Month == end.Month
                    ? $"{start.Day} – {end:d MMMM yyyy}"
                    : start.Year == end.Year ? $"{start:d MMM} – {end:d MMM yyyy}" : $"{start:d MMM yyyy} – {end:d MMM yyyy}";
            }
        }

        public CalendarViewModel() : this(new NSFDataService())
        {
        }

        public CalendarViewModel(INSFDataService nsfDataService)
        {
            _nsfDataService = nsfDataService;
            WeekDays = new ObservableCollection<CalendarDay>(Enumerable.Range(0, 7).Select(i => new CalendarDay(WeekStart(Date).AddDays(i))));
        }

        /// <summary>
        /// Adds a root for the file with its ($Calendar) and ($Meetings By Category) views; the
        /// first calendar view is selected when nothing (still in the tree) is.
        /// </summary>
        public async Task PopulateTree(string nsfPath)
        {
            var folders = await Task.Run(() => _nsfDataService.GetCalendarFoldersAsync(nsfPath));
            var root = await NSFHelper.PopulateTreeAsync(nsfPath, folders);
            Nodes.Add(root);

            if (SelectedNode == null || !Nodes.Any(n => n == SelectedNode || n.Nodes.Contains(SelectedNode)))
            {
                SelectedNode = root.Nodes.FirstOrDefault(n => n.EntryIdString == "($Calendar)") ?? root.Nodes.FirstOrDefault();
            }
        }

        /// <summary>Rebuilds the day and the week for the selected view and date.</summary>
        public async Task UpdateCalendar()
        {
            var node = SelectedNode;
            var date = Date;

            Dictionary<string, List<MapiCalendar>> items = new();
            if (node != null && !string.IsNullOrEmpty(node.EntryIdString) && !string.IsNullOrEmpty(node.File))
            {
                IsLoading = true;
                try
                {
                    items = await GetItemsAsync(node);
                }
                catch (Exception)
                {
                    items = new();
                }
            }

            // A later change of view or date has started its own update; let that one fill the
            // lists.
            if (node != SelectedNode || date != Date)
                return;

            var (dayAppointments, dayEvents) = await BuildDayAsync(items, date);
            var week = new ObservableCollection<CalendarDay>();
            var start = WeekStart(date);
            for (int i = 0; i < 7; i++)
            {
                var day = start.AddDays(i);
                var (appointments, events) = day == date ? (dayAppointments, dayEvents) : await BuildDayAsync(items, day);
                week.Add(new CalendarDay(day, appointments, events) { IsSelected = day == date });
            }

            if (node != SelectedNode || date != Date)
                return;

            Appointments = dayAppointments;
            Events = dayEvents;
            WeekDays = week;
            IsLoading = false;
        }

        partial void OnSelectedNodeChanged(TreeNode? value) => _ = UpdateCalendar();

        partial void OnSelectedDateChanged(DateTime? value) => _ = UpdateCalendar();

        private Task<Dictionary<string, List<MapiCalendar>>> GetItemsAsync(TreeNode node)
        {
            var key = node.File + "|" + node.EntryIdString;
            if (_itemsTask == null || _itemsKey != key || _itemsTask.IsFaulted)
            {
                _itemsKey = key;
                _itemsTask = NSFHelper.FetchCalendarItemsForDateAsync(node.File, node.EntryIdString);
            }
            return _itemsTask;
        }

        private static async Task<(ObservableCollection<AppointmentInfo>, ObservableCollection<EventInfo>)> BuildDayAsync(
            Dictionary<string, List<MapiCalendar>> items, DateTime day)
        {
            var appointments = new ObservableCollection<AppointmentInfo>();
            var events = new ObservableCollection<EventInfo>();

            if (items.TryGetValue(day.ToString("d-MM-yy"), out var calendars))
            {
                foreach (var calendar in calendars)
                {
                    try
                    {
                        var info = CalendarInfo.FromMapiCalendar(calendar);
                        // All-day events, and anything lasting a whole day or more, go in the row
                        // above the hours rather than in the time grid.
                        if (info.IsAllDay || info.Duration >= 24 * 60)
                            events.Add(EventInfo.FromMapiCalendar(calendar));
                        else
                            appointments.Add(AppointmentInfo.FromMapiCalendar(calendar));
                    }
                    catch (Exception)
                    {
                        // A calendar entry that cannot be shown is left out of the day.
                    }
                }
            }

            appointments = await NSFHelper.AdjustOverlappingAppointments(appointments);
            return (appointments, events);
        }

        private static DateTime WeekStart(DateTime date)
        {
            var first = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
            int diff = (7 + (date.DayOfWeek - first)) % 7;
            return date.Date.AddDays(-diff);
        }
    }

    /// <summary>One day of the week view: its date, timed appointments and all-day events.</summary>
    public class CalendarDay
    {
        public CalendarDay(DateTime date)
            : this(date, new ObservableCollection<AppointmentInfo>(), new ObservableCollection<EventInfo>())
        {
        }

        public CalendarDay(DateTime date, ObservableCollection<AppointmentInfo> appointments, ObservableCollection<EventInfo> events)
        {
            Date = date;
            Appointments = appointments;
            Events = events;
        }

        public DateTime Date { get; }
        public ObservableCollection<AppointmentInfo> Appointments { get; }
        public ObservableCollection<EventInfo> Events { get; }
        public string Header => Date.ToString("ddd d");
        public bool IsToday => Date == DateTime.Today;
        /// <summary>The day chosen in the date selector.</summary>
        public bool IsSelected { get; init; }
    }
}
