/*
 * Converts a Notes calendar document into an Aspose MapiCalendar. Recipients are gathered first so
 * the meeting constructor can take them, then AppointmentType picks the item kind and most
 * remaining fields are copied, each inside its own try so one bad field leaves the rest intact.
 * When no start date can be read, a repeat-instance fallback uses CalendarIdTable, which is kept
 * on the instance between calls, to give successive instances of one series successive dates.
 * Attached files from $FILE items are copied in last through temporary files.
 */
using System;
using System.IO;
using Aspose.Email.Mapi;
using Domino;

namespace VelleRen.Helpers;

public partial class NSFUtility
{
    // Converts Lotus Notes Calendar entry to MapiCalendar Format.
		public MapiCalendar ToMapiCalendarItem(NotesDocument Mail)
		{
			MapiCalendar mapiCalendar = new MapiCalendar();
			MapiRecipientCollection mapiRecipientCollection = new MapiRecipientCollection();
			try
			{
				// Required names become TO recipients and optional names CC, with "CN=User/O=Org"
				// cleaned to "User/Org". If either item value is not an array, the outer catch
				// skips any remaining recipients, including the optional list.
				foreach (string item in (object[])Mail.GetItemValue("INetRequiredNames"))
				{
					try
					{
						if (item != "")
						{
							mapiRecipientCollection.Add(item.ToString().Replace("CN=", "").Replace("/O=", "/"), "", MapiRecipientType.MAPI_TO);
						}
					}
					catch (Exception)
					{
					}
				}
				foreach (string item2 in (object[])Mail.GetItemValue("INetOptionalNames"))
				{
					try
					{
						if (item2 != "")
						{
							mapiRecipientCollection.Add(item2.ToString().Replace("CN=", "").Replace("/O=", "/"), "", MapiRecipientType.MAPI_CC);
						}
					}
					catch (Exception)
					{
					}
				}
			}
			catch (Exception)
			{
			}
			// "CN=User/O=Org" becomes "User/Org" here and then "User@Org" at the slash
			// replacement.
			string text = Convert.ToString(DisplayString(Mail.GetItemValue("Principal")));
			if (text.Contains("CN="))
			{
				text = text.Replace("CN=", "").Replace("O=", "").Replace("/OU=", "/");
			}
			text = text.Replace("/", "@");
			// AppointmentType codes 1 to 4 pick the kind, and any other value, including an empty
			// one, gives a plain appointment.
			string text2 = Convert.ToString(DisplayString(Mail.GetItemValue("AppointmentType")));
			if (text2 == "1")
			{
				mapiCalendar = new MapiCalendar("", "", "Anniversary", DateTime.Now, DateTime.Now);
			}
			else if (text2 == "2")
			{
				mapiCalendar = new MapiCalendar("", "", "All Day Event", DateTime.Now, DateTime.Now);
				mapiCalendar.IsAllDay = true;
			}
			else if (text2 == "3")
			{
				// Only the meeting branch receives the organizer and the recipient list, so
				// recipients gathered for other kinds are dropped.
				mapiCalendar = new MapiCalendar("", "", "Meeting", DateTime.Now, DateTime.Now, text, mapiRecipientCollection);
			}
			else if (text2 == "4")
			{
				mapiCalendar = new MapiCalendar("", "", "Reminder", DateTime.Now, DateTime.Now);
			}
			else
			{
				mapiCalendar = new MapiCalendar("", "", "Appointment", DateTime.Now, DateTime.Now);
			}
			// The reminder is on only when $Alarm holds 1, the number Notes stores for it. Any other
			// value, including an empty one, leaves it off.
			mapiCalendar.ReminderSet = DisplayString(Mail.GetItemValue("$Alarm")) == "1";
			if (mapiCalendar.ReminderSet)
			{
				try
				{
					// $AlarmOffset counts minutes from the start (-15 is 15 minutes before it), while
					// ReminderDelta counts minutes before the start, so the sign is turned. If the
					// offset does not parse, the sound parameter is not set either.
					mapiCalendar.ReminderDelta = -Int32.Parse(Convert.ToString(DisplayString(Mail.GetItemValue("$AlarmOffset"))));
					mapiCalendar.ReminderFileParameter = Convert.ToString(DisplayString(Mail.GetItemValue("$AlarmSound")));
				}
				catch (Exception)
				{
				}
			}
			try
			{
				// If SequenceNum does not parse, Sequence keeps the value the constructor gave it.
				mapiCalendar.Sequence = Int32.Parse(Convert.ToString(DisplayString(Mail.GetItemValue("SequenceNum"))));
			}
			catch (Exception)
			{
			}
			try
			{
				mapiCalendar.Uid = Convert.ToString(DisplayString(Mail.GetItemValue("ApptUNID")));
			}
			catch (Exception)
			{
			}
			try
			{
				mapiCalendar.Categories = Array.ConvertAll((object[])Mail.GetItemValue("Categories"), Convert.ToString);
			}
			catch (Exception)
			{
			}
			try
			{
				mapiCalendar.Body = Mail.GetFirstItem("Body")?.Text ?? "";
			}
			catch (Exception)
			{
			}
			try
			{
				mapiCalendar.Location = Convert.ToString(DisplayString(Mail.GetItemValue("Location")));
			}
			catch (Exception)
			{
			}
			try
			{
				mapiCalendar.Subject = ConvertToUnicode(Mail.GetFirstItem("Subject")?.Text ?? "", "UTF-8");
			}
			catch (Exception)
			{
			}
			try
			{
				// An empty or unparsable start text throws, and resetting to default(DateTime) is
				// what triggers the repeat fallback below.
				mapiCalendar.StartDate = Convert.ToDateTime(Mail.GetFirstItem("StartDateTime")?.Text ?? "").ToUniversalTime();
			}
			catch (Exception)
			{
				mapiCalendar.StartDate = default(DateTime);
			}
			try
			{
				// Convert.ToDateTime(null) returns DateTime.MinValue, so a missing end item does
				// not throw. The message flag is set only when this conversion succeeds.
				mapiCalendar.EndDate = Convert.ToDateTime(Mail.GetFirstItem("EndDateTime")?.Text)
					.ToUniversalTime();
				mapiCalendar.SetMessageFlags((MapiMessageFlags)1024);
			}
			catch (Exception)
			{
			}
			if (mapiCalendar.StartDate == default(DateTime))
			{
				string text3 = "";
				object[] array = (object[])Mail.GetItemValue("RepeatInstanceDates");
				if (Convert.ToString(DisplayString(Mail.GetItemValue("Repeats"))) == "1")
				{
					object[] array2 = array;
					foreach (object dateTime in array2)
					{
						text3 += dateTime.ToString();
					}
					// The key joins the subject with every repeat instance date. The first
					// document of a series adds the key with 1 and uses DisplayString's value.
					// Later documents read the start and end at index 1, then 2 and so on, raising
					// the count each time.
					if (CalendarIdTable.Contains(mapiCalendar.Subject + text3))
					{
						mapiCalendar.StartDate = Convert.ToDateTime(DisplayStringByIndex(Mail.GetItemValue("StartDateTime"), (int)CalendarIdTable[mapiCalendar.Subject + text3]));
						mapiCalendar.EndDate = Convert.ToDateTime(DisplayStringByIndex(Mail.GetItemValue("EndDateTime"), (int)CalendarIdTable[mapiCalendar.Subject + text3]));
						CalendarIdTable[mapiCalendar.Subject + text3] = (int)CalendarIdTable[mapiCalendar.Subject + text3] + 1;
					}
					else
					{
						CalendarIdTable.Add(mapiCalendar.Subject + text3, 1);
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
			if (Mail.HasEmbedded)
			{
				foreach (NotesItem item3 in (object[])Mail.Items)
				{
					// Each $FILE value is an attachment name. Its file is extracted to a random
					// temp path, read into the attachment, and then the temp file is deleted.
					if (item3.Name.Equals("$FILE"))
					{
						object[] array3 = (object[])item3.Values;
						for (int j = 0; j < array3.Length; j++)
						{
							string tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
							Mail.GetAttachment(array3[j].ToString()).ExtractFile(tempFile);
							mapiCalendar.Attachments.Add(Mail.GetAttachment(array3[j].ToString()).Name, File.ReadAllBytes(tempFile));
							File.Delete(tempFile);
						}
					}
				}
			}
			return mapiCalendar;
		}
}
