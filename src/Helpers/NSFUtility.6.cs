/*
 * Converts a Notes calendar document into a MapiCalendar. Most fields are read inside their own
 * try block, so a missing or unparsable item leaves that field at its default and does not stop
 * the conversion. When no start date could be read, repeating entries go through CalendarIdTable.
 * That table is state kept across calls, keyed by subject plus instance dates, and its counter
 * decides which occurrence's start and end each later call takes. Reminder, sequence, UID,
 * organizer, attendees and $FILE attachments are then added before the calendar is returned.
 */
using System;
using System.IO;
using System.Linq;
using Aspose.Email.Mapi;
using Domino;

namespace VelleRen.Helpers;

public partial class NSFUtility
{
    /// <summary>
    /// Steps outside the try blocks, such as the fallback date branch and the attachment copy, can
    /// still throw to the caller.
    /// </summary>
    public MapiCalendar ToCalendar(NotesDocument Mail)
    {
        var mapiCalendar = new MapiCalendar();
        try
        {
            mapiCalendar.Body = Mail.GetFirstItem("Body")?.Text ?? "";
        }
        catch (Exception)
        {
            // ignored
        }

        try
        {
            mapiCalendar.Location = DisplayString(Mail.GetItemValue("Location"));
        }
        catch (Exception ex)
        {
            // ignored
        }

        try
        {
            mapiCalendar.Subject = ConvertToUnicode(Mail.GetFirstItem("Subject")?.Text ?? "", "UTF-8");
        }
        catch (Exception)
        {
            // ignored
        }

        try
        {
            // A missing StartDateTime yields "", which Convert.ToDateTime rejects, so StartDate
            // stays at its default and the fallback below runs.
            mapiCalendar.StartDate = Convert.ToDateTime(Mail.GetFirstItem("StartDateTime")?.Text ?? "");
        }
        catch (Exception)
        {
            // ignored
        }

        try
        {
            mapiCalendar.EndDate = Convert.ToDateTime(Mail.GetFirstItem("EndDateTime")?.Text ?? "");
            // The submit flag is set only when EndDate parses, because both share this try block.
            mapiCalendar.SetMessageFlags(MapiMessageFlags.MSGFLAG_SUBMIT);
        }
        catch (Exception)
        {
            // ignored
        }

        // A default StartDate means the text read above failed, so the dates are read again from
        // the item values.
        if (mapiCalendar.StartDate == default)
        {
            var recurrenceId = "";
            var instanceDatesValue = (object[])Mail.GetItemValue("RepeatInstanceDates");
            if (DisplayString(Mail.GetItemValue("Repeats")) == "1")
            {
                // Joining every instance date makes one key shared by all documents of the same
                // series with the same subject.
                foreach (var dt in instanceDatesValue)
                    recurrenceId += dt.ToString();

                // For subject "Sync" with dates d1 and d2, the key is "Sync" followed by d1 and
                // d2. The first call adds the key with 1 and uses the first value. The next call
                // uses index 1 and stores 2, then index 2, so each later document takes the next
                // occurrence.
                if (CalendarIdTable.Contains(mapiCalendar.Subject + recurrenceId))
                {
                    mapiCalendar.StartDate = Convert.ToDateTime(DisplayStringByIndex(Mail.GetItemValue("StartDateTime"),
                        (int)CalendarIdTable[mapiCalendar.Subject + recurrenceId]));

                    mapiCalendar.EndDate = Convert.ToDateTime(DisplayStringByIndex(Mail.GetItemValue("EndDateTime"),
                        (int)CalendarIdTable[mapiCalendar.Subject + recurrenceId]));

                    CalendarIdTable[mapiCalendar.Subject + recurrenceId] =
                        (int)CalendarIdTable[mapiCalendar.Subject + recurrenceId] + 1;
                }
                else
                {
                    CalendarIdTable.Add(mapiCalendar.Subject + recurrenceId, 1);
                    mapiCalendar.StartDate = Convert.ToDateTime(DisplayString(Mail.GetItemValue("StartDateTime")));
                    mapiCalendar.EndDate = Convert.ToDateTime(DisplayString(Mail.GetItemValue("EndDateTime")));
                }
            }
            else
            {
                mapiCalendar.StartDate = Convert.ToDateTime(DisplayString(Mail.GetItemValue("StartDateTime")));
                mapiCalendar.EndDate = Convert.ToDateTime(DisplayString(Mail.GetItemValue("EndDateTime")));
            }
        }

        // The reminder is on only when $Alarm holds 1, the number Notes stores for it; an empty or
        // other value leaves it off.
        mapiCalendar.ReminderSet = DisplayString(Mail.GetItemValue("$Alarm")) == "1";

        if (mapiCalendar.ReminderSet)
            try
            {
                // $AlarmOffset counts minutes from the start (-15 is 15 minutes before it), while
                // ReminderDelta counts minutes before the start, so the sign is turned. If
                // $AlarmOffset does not parse, the sound is not set either, because both share
                // one try block.
                mapiCalendar.ReminderDelta = -int.Parse(DisplayString(Mail.GetItemValue("$AlarmOffset")));
                mapiCalendar.ReminderFileParameter = DisplayString(Mail.GetItemValue("$AlarmSound"));
            }
            catch (Exception ex)
            {
            }

        try
        {
            // An unparsable SequenceNum leaves Sequence at its default.
            mapiCalendar.Sequence = int.Parse(DisplayString(Mail.GetItemValue("SequenceNum")));
        }
        catch (Exception ex)
        {
        }

        // Set UID
        try
        {
            mapiCalendar.Uid = DisplayString(Mail.GetItemValue("ApptUNID"));
        }
        catch (Exception ex)
        {
        }

        var Attendies = "";
        string organizer = DisplayString(Mail.GetItemValue("Principal"));
        // "CN=Name/OU=Unit/O=Org" becomes "Name/OU=Unit/Org" after the first two replacements,
        // then "Name/Unit/Org".
        if(organizer.Contains("CN="))
            organizer = organizer.Replace("CN=", "").Replace("O=", "").Replace("/OU=", "/");

        // The organizer suffix is added after the table lookup, so table keys use the bare
        // subject.
        mapiCalendar.Subject = mapiCalendar.Subject + " ( Organizer :" + organizer + " )";
        // Both dates are converted to UTC only here, after every path above has set them.
        mapiCalendar.StartDate = mapiCalendar.StartDate.ToUniversalTime();
        mapiCalendar.EndDate = mapiCalendar.EndDate.ToUniversalTime();

        try
        {
            foreach (var obj in (object[])Mail.GetItemValue("INetRequiredNames"))
                try
                {
                    Attendies = Attendies + obj.ToString() + ";";
                }
                catch (Exception ex)
                {
                }

            // Each name ends with ";", and the list is put in front of the body.
            Attendies = Attendies.Replace("CN=", "").Replace("/O=", "/");
            mapiCalendar.Body = "Attendees : " + Attendies + "\n\n" + mapiCalendar.Body;
        }
        catch (Exception ex)
        {
        }

        if (Mail.HasEmbedded)
            foreach (NotesItem item in (object[])Mail.Items)
                if (item.Name.Equals("$FILE"))
                {
                    var Files = (object[])item.Values;
                    for (var Ctr = 0; Ctr < Files.Length; Ctr++)
                    {
                        // Each attachment is extracted to a random temp file, read into memory and
                        // then deleted.
                        var tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                        Mail.GetAttachment(Files[Ctr].ToString())
                            .ExtractFile(tempFile);
                        mapiCalendar.Attachments.Add(Mail.GetAttachment(Files[Ctr].ToString()).Name,
                            File.ReadAllBytes(tempFile));
                        File.Delete(tempFile);
                    }
                }

        return mapiCalendar;
    }
}
