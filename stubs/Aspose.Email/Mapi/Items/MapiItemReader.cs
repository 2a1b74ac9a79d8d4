// Part of the stand-in for Aspose.Email's MapiMessage.ToMapiMessageItem: turns a .msg read by MsgReader into the
// MapiContact / MapiCalendar / MapiTask / MapiNote it holds (by message class), or null for any other message.
using OutlookStorage = MsgReader.Outlook.Storage;

namespace Aspose.Email.Mapi;

internal static class MapiItemReader
{
    internal static IMapiMessageItem Read(OutlookStorage.Message msg)
    {
        _ = msg.Type; // MsgReader fills msg.Task / msg.Appointment / msg.Contact only once the type is known
        string cls = msg.GetMapiProperty("001A") as string ?? "";
        bool Is(string c) => cls.Equals(c, StringComparison.OrdinalIgnoreCase) || cls.StartsWith(c + ".", StringComparison.OrdinalIgnoreCase);
        if (Is("IPM.Contact"))
            return Contact(msg);
        if (Is("IPM.Appointment"))
            return Calendar(msg);
        if (Is("IPM.Task"))
            return Task(msg);
        if (Is("IPM.StickyNote"))
            return Note(msg);
        // Every other message class gives null here, including journal (IPM.Activity) and
        // distribution list (IPM.DistList) messages, which Aspose.Email turns into MapiJournal and
        // MapiDistributionList.
        return null;
    }

    private static string S(OutlookStorage.Message m, string id) => m.GetMapiProperty(id) as string;
    private static string Body(OutlookStorage.Message m) => S(m, "1000") ?? m.BodyText ?? ""; // BodyText adds a line end
    private static int I(OutlookStorage.Message m, string id) => m.GetMapiProperty(id) is int i ? i : 0;
    private static bool B(OutlookStorage.Message m, string id) => m.GetMapiProperty(id) is true;
    private static DateTime D(object o) => o switch
    {
        DateTimeOffset x => Unset(x.UtcDateTime) ? default : x.LocalDateTime,
        DateTime x => Unset(x) ? default : x.Kind == DateTimeKind.Utc ? x.ToLocalTime() : x,
        _ => default,
    };
    private static bool Unset(DateTime d) => d <= MapiCalendar.FileTimeEpoch.AddDays(1);

    private static MapiCategoryCollection Categories(OutlookStorage.Message m) =>
        MapiCategoryCollection.From(S(m, Id(MsgItems.Categories))?.Split('\n') ?? (IEnumerable<string>)m.Categories);

    private static void Attachments(OutlookStorage.Message m, MapiAttachmentCollection into)
    {
        foreach (var o in m.Attachments)
            if (o is OutlookStorage.Attachment a)
                into.Add(new MapiAttachment(a.FileName ?? "attachment", a.Data)
                { ContentId = a.ContentId, MimeTag = a.MimeType, IsInline = a.IsInline && !string.IsNullOrEmpty(a.ContentId) });
    }

    private static MapiMessageFlags Flags(OutlookStorage.Message m) => (MapiMessageFlags)I(m, "0E07");
    private static string Id(ushort lid) => lid.ToString("X4");

    private static MapiContact Contact(OutlookStorage.Message m)
    {
        var k = m.Contact;
        var c = new MapiContact { Body = Body(m) };
        var n = c.NameInfo;
        (n.GivenName, n.MiddleName, n.Surname, n.DisplayName, n.Nickname, n.DisplayNamePrefix) =
            (k.GivenName, k.MiddleName, k.SurName, k.DisplayName, S(m, "3A4F"), k.Prefix);
        var p = c.ProfessionalInfo;
        (p.CompanyName, p.Title, p.DepartmentName, p.Assistant, p.ManagerName) = (k.Company, k.Function, k.Department, k.AssistantName, S(m, "3A4E"));
        var i = c.PersonalInfo;
        (i.Location, i.Notes, i.SpouseName, i.PersonalHomePage, i.BusinessHomePage) =
            (S(m, "3A0D"), S(m, Id(MsgItems.Notes)), k.SpouseName, S(m, "3A50"), k.BusinessHomePage);
        var t = c.Telephones;
        (t.BusinessTelephoneNumber, t.PrimaryTelephoneNumber, t.MobileTelephoneNumber, t.HomeTelephoneNumber) =
            (k.BusinessTelephoneNumber, k.PrimaryTelephoneNumber, k.CellularTelephoneNumber, k.HomeTelephoneNumber);
        (t.Home2TelephoneNumber, t.OtherTelephoneNumber, t.PagerTelephoneNumber, t.AssistantTelephoneNumber) =
            (k.HomeTelephoneNumber2, k.OtherTelephoneNumber, k.BeeperTelephoneNumber, k.AssistantTelephoneNumber);
        var e = c.ElectronicAddresses;
        static void Mail(MapiContactElectronicAddress a, string address, string name) =>
            (a.EmailAddress, a.DisplayName) = (address, name == address ? null : name); // the writer shows a bare address as its name
        Mail(e.Email1, k.Email1EmailAddress, k.Email1DisplayName);
        Mail(e.Email2, k.Email2EmailAddress, k.Email2DisplayName);
        Mail(e.Email3, k.Email3EmailAddress, k.Email3DisplayName);
        e.DefaultEmailAddress.EmailAddress = S(m, Id(MsgItems.DefaultEmail));
        e.BusinessFax.FaxNumber = k.BusinessFaxNumber;
        e.HomeFax.FaxNumber = k.HomeFaxNumber;
        e.UseAutocomplete = B(m, Id(MsgItems.Autocomplete));
        var w = c.PhysicalAddresses.WorkAddress;
        (w.Street, w.City, w.StateOrProvince, w.PostalCode, w.Country) =
            (k.BusinessAddressStreet, k.BusinessAddressCity, k.BusinessAddressState, k.BusinessAddressPostalCode, k.BusinessAddressCountry);
        var h = c.PhysicalAddresses.HomeAddress;
        (h.Street, h.City, h.StateOrProvince, h.PostalCode, h.Country) =
            (k.HomeAddressStreet, k.HomeAddressCity, k.HomeAddressState, k.HomeAddressPostalCode, k.HomeAddressCountry);
        c.Events.Birthday = D(k.Birthday);
        c.Events.WeddingAnniversary = D(k.WeddingAnniversary);
        Attachments(m, c.Attachments);
        return c;
    }

    private static MapiCalendar Calendar(OutlookStorage.Message m)
    {
        var a = m.Appointment;
        var c = new MapiCalendar(a?.Location, m.Subject ?? "", Body(m), D(a?.Start), D(a?.End))
        {
            IsAllDay = B(m, "8215"),
            ReminderSet = B(m, Id(MsgItems.ReminderSet)),
            ReminderDelta = I(m, Id(MsgItems.ReminderDelta)),
            ReminderFileParameter = S(m, Id(MsgItems.ReminderFile)),
            Sequence = I(m, Id(MsgItems.Sequence)),
            Uid = S(m, Id(MsgItems.Uid)),
            Categories = Categories(m),
            Organizer = string.IsNullOrEmpty(m.Sender?.Email) ? null : m.Sender.Email,
            Flags = Flags(m),
        };
        int recur = I(m, Id(MsgItems.RecurType));
        if (recur is >= 1 and <= 4)
            c.Recurrence = new MapiCalendarEventRecurrence
            {
                RecurrencePattern = new() { Frequency = (MapiCalendarRecurrenceFrequency)(recur - 1), Description = a?.RecurrencePattern },
            };
        foreach (var r in m.Recipients)
        {
            var type = r.Type switch { MsgReader.Outlook.RecipientType.Cc => MapiRecipientType.MAPI_CC, MsgReader.Outlook.RecipientType.Bcc => MapiRecipientType.MAPI_BCC, _ => MapiRecipientType.MAPI_TO };
            c.Attendees.Add(r.Email ?? "", r.DisplayName ?? "", type);
        }
        Attachments(m, c.Attachments);
        return c;
    }

    private static MapiTask Task(OutlookStorage.Message m)
    {
        var t = new MapiTask
        {
            Subject = m.Subject ?? "",
            Body = Body(m),
            StartDate = D(m.Task?.StartDate),
            DueDate = D(m.Task?.DueDate),
            DateCompleted = D(m.GetMapiProperty(Id(MsgItems.TaskDateCompleted))),
            Status = (MapiTaskStatus)I(m, Id(MsgItems.TaskStatus)),
            Categories = Categories(m),
            Flags = Flags(m),
        };
        Attachments(m, t.Attachments);
        return t;
    }

    private static MapiNote Note(OutlookStorage.Message m)
    {
        var n = new MapiNote
        {
            Subject = m.Subject ?? "",
            Body = Body(m),
            BodyHtml = m.BodyHtml,
            CreationDate = D(m.CreationTime),
            Categories = Categories(m),
        };
        Attachments(m, n.Attachments);
        return n;
    }
}
