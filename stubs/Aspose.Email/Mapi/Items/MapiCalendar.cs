// Stands in for Aspose.Email's Aspose.Email.Mapi.MapiCalendar and its recurrence types (MapiCalendarEventRecurrence,
// MapiCalendarRecurrencePattern). iCalendar is written with Ical.Net; .msg (IPM.Appointment) with MsgKit's
// Appointment, read back by MapiItemReader.
using System.Text;
using Aspose.Email.Calendar;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Ical.Net.Serialization;
using MsgKit;
using MsgKit.Enums;
using PropertyType = MsgKit.Enums.PropertyType;

namespace Aspose.Email.Mapi;

public enum MapiCalendarRecurrenceFrequency { Daily, Weekly, Monthly, Yearly }

public sealed class MapiCalendarRecurrencePattern
{
    public MapiCalendarRecurrenceFrequency Frequency { get; set; }
    /// <summary>Outlook's wording of the pattern, when read from a .msg.</summary>
    public string Description { get; set; }
}

public sealed class MapiCalendarEventRecurrence
{
    public MapiCalendarRecurrencePattern RecurrencePattern { get; set; }
}

public sealed class MapiCalendar : IMapiMessageItem
{
    public MapiCalendar()
    {
    }

    public MapiCalendar(string location, string summary, string description, DateTime startDate, DateTime endDate)
    {
        Location = location;
        Subject = summary;
        Body = description;
        StartDate = startDate;
        EndDate = endDate;
    }

    public MapiCalendar(string location, string summary, string description, DateTime startDate, DateTime endDate,
        string organizer, MapiRecipientCollection attendees) : this(location, summary, description, startDate, endDate)
    {
        Organizer = organizer;
        Attendees = attendees ?? new MapiRecipientCollection();
    }

    public string Subject { get; set; }
    public string Location { get; set; }
    public string Body { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public bool IsAllDay { get; set; }
    public bool ReminderSet { get; set; }
    /// <summary>Minutes before the start.</summary>
    public int ReminderDelta { get; set; }
    /// <summary>The reminder sound file.</summary>
    public string ReminderFileParameter { get; set; }
    public int Sequence { get; set; }
    public string Uid { get; set; }
    public MapiCategoryCollection Categories { get; set; } = new();
    public MapiCalendarEventRecurrence Recurrence { get; set; }
    /// <summary>The organizer's address (or name).</summary>
    public string Organizer { get; set; }
    public MapiRecipientCollection Attendees { get; private set; } = new();
    public MapiAttachmentCollection Attachments { get; } = new();
    internal MapiMessageFlags Flags { get; set; }

    public void SetMessageFlags(MapiMessageFlags flags) => Flags |= flags;

    public void Save(string path, AppointmentSaveFormat format)
    {
        using var fs = File.Create(path);
        Save(fs, format);
    }

    public void Save(Stream stream, AppointmentSaveFormat format)
    {
        if (format == AppointmentSaveFormat.Msg)
            SaveMsg(stream);
        else
        {
            var b = new UTF8Encoding(false).GetBytes(ToIcs());
            stream.Write(b, 0, b.Length);
        }
    }

    private static DateTime Local(DateTime d) => d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d;

    internal string ToIcs()
    {
        var ev = new CalendarEvent
        {
            Summary = Subject ?? "",
            Location = string.IsNullOrEmpty(Location) ? null : Location,
            Description = string.IsNullOrEmpty(Body) ? null : Body,
            Uid = string.IsNullOrWhiteSpace(Uid) ? Guid.NewGuid().ToString() : Uid,
            Sequence = Sequence,
        };
        if (IsAllDay)
        {
            var start = DateOnly.FromDateTime(Local(StartDate));
            var end = DateOnly.FromDateTime(Local(EndDate));
            ev.DtStart = new CalDateTime(start);
            ev.DtEnd = new CalDateTime(end > start ? end : start.AddDays(1));
        }
        else
        {
            ev.DtStart = new CalDateTime(MsgItems.Utc(StartDate), CalDateTime.UtcTzId, true);
            ev.DtEnd = new CalDateTime(MsgItems.Utc(EndDate < StartDate ? StartDate : EndDate), CalDateTime.UtcTzId, true);
        }
        foreach (var c in Categories.Values)
            ev.Categories.Add(c);
        if (!string.IsNullOrWhiteSpace(Organizer))
            ev.Organizer = new Organizer { Value = MailTo(Organizer) };
        foreach (var r in Attendees.Where(r => !string.IsNullOrWhiteSpace(r.EmailAddress)))
            ev.Attendees.Add(new Attendee
            {
                Value = MailTo(r.EmailAddress),
                CommonName = string.IsNullOrEmpty(r.DisplayName) ? null : r.DisplayName,
                Role = r.RecipientType switch { MapiRecipientType.MAPI_CC => "OPT-PARTICIPANT", MapiRecipientType.MAPI_BCC => "NON-PARTICIPANT", _ => "REQ-PARTICIPANT" },
            });
        if (ReminderSet)
        {
            var alarm = new Alarm { Action = "DISPLAY", Description = Subject ?? "Reminder", Trigger = new Trigger(Duration.FromMinutes(-ReminderDelta)) };
            if (!string.IsNullOrEmpty(ReminderFileParameter))
                alarm.AddProperty("X-SOUND", ReminderFileParameter);
            ev.Alarms.Add(alarm);
        }
        // Only the frequency reaches the RRULE, with no interval, count, end date or weekdays, so
        // the saved event repeats without end. Aspose.Email's recurrence patterns also carry a
        // period and an end setting and write them out.
        if (Recurrence?.RecurrencePattern is { } p)
            ev.RecurrenceRule = new RecurrenceRule(p.Frequency switch
            {
                MapiCalendarRecurrenceFrequency.Daily => Ical.Net.FrequencyType.Daily,
                MapiCalendarRecurrenceFrequency.Weekly => Ical.Net.FrequencyType.Weekly,
                MapiCalendarRecurrenceFrequency.Monthly => Ical.Net.FrequencyType.Monthly,
                _ => Ical.Net.FrequencyType.Yearly,
            });
        foreach (var a in Attachments)
        {
            var att = new Ical.Net.DataTypes.Attachment(a.Content ?? Array.Empty<byte>()) { FormatType = a.MimeTag ?? MimeKit.MimeTypes.GetMimeType(a.LongFileName ?? a.DisplayName ?? "") };
            att.Parameters.Add("X-FILENAME", a.LongFileName ?? a.DisplayName ?? "attachment");
            ev.Attachments.Add(att);
        }
        var cal = new Ical.Net.Calendar { ProductId = "-//VelleRen//Aspose.Email stand-in//EN" };
        cal.Events.Add(ev);
        return new CalendarSerializer().SerializeToString(cal);
    }

    private static Uri MailTo(string address) =>
        new("mailto:" + Uri.EscapeDataString(address.Trim()).Replace("%40", "@"));

    private void SaveMsg(Stream stream)
    {
        var a = new Appointment(string.IsNullOrWhiteSpace(Organizer) ? MsgItems.NoSender : new Sender(Organizer, Organizer), Subject ?? "", false)
        {
            Location = Location,
            AllDay = IsAllDay,
            MeetingStart = MsgItems.Utc(Clamp(StartDate)),
            MeetingEnd = MsgItems.Utc(Clamp(EndDate)),
            BodyText = Body,
            IconIndex = Attendees.Count > 0 ? MessageIconIndex.SingleInstanceMeeting : MessageIconIndex.SingleInstanceAppointment,
        };
        foreach (var r in Attendees.Where(r => !string.IsNullOrWhiteSpace(r.EmailAddress)))
        {
            var type = r.RecipientType switch { MapiRecipientType.MAPI_CC => RecipientType.Cc, MapiRecipientType.MAPI_BCC => RecipientType.Bcc, _ => RecipientType.To };
            a.Recipients.AddRecipient(r.EmailAddress, r.DisplayName ?? "", MsgKit.Enums.AddressType.Smtp, type, MapiObjectType.MAPI_MAILUSER, RecipientRowDisplayType.MessagingUser);
        }
        MsgItems.Set(a, MsgItems.ReminderSet, MsgItems.PsetCommon, PropertyType.PT_BOOLEAN, ReminderSet);
        if (ReminderSet)
        {
            MsgItems.Set(a, MsgItems.ReminderDelta, MsgItems.PsetCommon, PropertyType.PT_LONG, ReminderDelta);
            MsgItems.Set(a, MsgItems.ReminderTime, MsgItems.PsetCommon, PropertyType.PT_SYSTIME, a.MeetingStart);
            MsgItems.Set(a, MsgItems.ReminderSignal, MsgItems.PsetCommon, PropertyType.PT_SYSTIME, a.MeetingStart.AddMinutes(-ReminderDelta));
            MsgItems.Set(a, MsgItems.ReminderFile, MsgItems.PsetCommon, PropertyType.PT_UNICODE, ReminderFileParameter);
        }
        MsgItems.Set(a, MsgItems.Sequence, MsgItems.PsetAppointment, PropertyType.PT_LONG, Sequence);
        MsgItems.Set(a, MsgItems.Uid, MsgItems.PsetStandIn, PropertyType.PT_UNICODE, Uid);
        MsgItems.SetCategories(a, Categories);
        if (Recurrence?.RecurrencePattern is { } p)
        {
            // The .msg keeps only the frequency as a number, one above the enum value (Daily 0 is
            // stored as 1, Yearly 3 as 4), which is the 1 to 4 range MapiItemReader accepts, plus
            // a text description. No period or end is stored, though Aspose.Email's patterns hold
            // both.
            MsgItems.Set(a, MsgItems.RecurType, MsgItems.PsetAppointment, PropertyType.PT_LONG, (int)p.Frequency + 1);
            MsgItems.Set(a, MsgItems.RecurPattern, MsgItems.PsetAppointment, PropertyType.PT_UNICODE, p.Description ?? p.Frequency.ToString());
        }
        MsgItems.AddAttachments(a, Attachments);
        MsgItems.Save(a, stream, MsgItems.ItemFlags(Attachments, Flags));
    }

    /// <summary>A .msg cannot hold dates before 1601; an unset date is stored as that first day and read back unset.</summary>
    internal static readonly DateTime FileTimeEpoch = new(1601, 1, 2, 0, 0, 0, DateTimeKind.Utc);
    private static DateTime Clamp(DateTime d) => d.Year < 1602 ? FileTimeEpoch : d;
}
