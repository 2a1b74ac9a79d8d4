/*
 * Converts a Notes calendar document into an Aspose MapiMessage. It builds a MapiCalendar from the
 * document's items, saves it as MSG into memory and loads it back. The appointment type picks the
 * constructor, and the other properties are then set one at a time, most in their own try block,
 * so a failing item leaves only that property unset. When no start date can be read, the shared
 * CalendarIdTable counts documents with the same subject and instance dates, and each later call
 * takes the next entry from the start and end lists. Embedded files are copied in through
 * temporary files.
 */
using Aspose.Email.Mapi;
using Domino;
using System;
using System.IO;
using System.Linq;
using Path = System.IO.Path;

namespace VelleRen.Helpers
{
    public partial class NSFUtility
    {
        /// <summary>
        /// The fallback date block and the save step are not wrapped in try blocks, so an exception
        /// there reaches the caller.
        /// </summary>
        public MapiMessage ToMapiCalendar(NotesDocument Mail)
        {
            // Every branch of the type check replaces this calendar, and only the meeting
            // constructor uses Hashlist.
            Aspose.Email.Mapi.MapiCalendar apptcalendar = new Aspose.Email.Mapi.MapiCalendar();
            Aspose.Email.Mapi.MapiRecipientCollection Hashlist = new Aspose.Email.Mapi.MapiRecipientCollection();
            string OrganizerAddr;
            string AppType;




            try
            {


                // Each non-empty required name becomes a To recipient with "CN=" dropped and "/O="
                // turned into "/", so "CN=User/O=Org" gives "User/Org". A failing add skips only
                // that one name.
                foreach (string RequiredMember in (object[])Mail.GetItemValue("INetRequiredNames"))
                {
                    try
                    {
                        if (RequiredMember != "")
                        {
                            Hashlist.Add(RequiredMember.ToString().Replace("CN=", "").Replace("/O=", "/"), "", MapiRecipientType.MAPI_TO);
                        }
                    }
                    catch (Exception
                        )
                    {
                    }
                }

                // Optional names become CC recipients with the same rewriting. If either list
                // fails to cast, the outer catch skips everything left in both loops.
                foreach (string RequiredMember in (object[])Mail.GetItemValue("INetOptionalNames"))
                {
                    try
                    {
                        if (RequiredMember != "")
                        {
                            Hashlist.Add(RequiredMember.ToString().Replace("CN=", "").Replace("/O=", "/"), "", MapiRecipientType.MAPI_CC);
                        }
                    }
                    catch (Exception
                        )
                    {
                    }
                }
            }
            catch (Exception
                )
            {
            }


            OrganizerAddr = DisplayString(Mail.GetItemValue("Principal"));
            if (OrganizerAddr.Contains("CN="))
            {
                OrganizerAddr = OrganizerAddr.Replace("CN=", "").Replace("O=", "").Replace("/OU=", "/");
            }
            OrganizerAddr = OrganizerAddr.Replace("/", "@");


            AppType = DisplayString(Mail.GetItemValue("AppointmentType"));



            // Codes 1 to 4 choose the third constructor argument, and any other value, including
            // an empty one, gives "Appointment". Only code 3 passes the organizer and recipients,
            // and code 2 also sets IsAllDay. DateTime.Now stays in place only where the date steps
            // below fail.
            if (AppType == "1")
            {
                apptcalendar = new MapiCalendar("", "", "Anniversary", DateTime.Now, DateTime.Now);
            }
            else if (AppType == "2")
            {
                apptcalendar = new MapiCalendar("", "", "All Day Event", DateTime.Now, DateTime.Now);
                apptcalendar.IsAllDay = true;
            }
            else if (AppType == "3")
            {
                apptcalendar = new MapiCalendar("", "", "Meeting", DateTime.Now, DateTime.Now, OrganizerAddr, Hashlist);
            }
            else if (AppType == "4")
            {
                apptcalendar = new MapiCalendar("", "", "Reminder", DateTime.Now, DateTime.Now);
            }
            else
            {
                apptcalendar = new MapiCalendar("", "", "Appointment", DateTime.Now, DateTime.Now);
            }


            // The reminder is on only when $Alarm holds 1, the number Notes stores for it. Any other
            // value, including an empty one, leaves it off.
            apptcalendar.ReminderSet = DisplayString(Mail.GetItemValue("$Alarm")) == "1";

            if (apptcalendar.ReminderSet == true)
            {
                try
                {
                    // $AlarmOffset counts minutes from the start (-15 is 15 minutes before it), while
                    // ReminderDelta counts minutes before the start, so the sign is turned. If the
                    // offset fails to parse, the exception skips the sound file too, but
                    // ReminderSet stays true.
                    apptcalendar.ReminderDelta = -Convert.ToInt32(Int32.Parse(DisplayString(Mail.GetItemValue("$AlarmOffset"))));

                    apptcalendar.ReminderFileParameter = (DisplayString(Mail.GetItemValue("$AlarmSound")));
                }
                catch (Exception
                    )
                {
                }
            }

            try
            {
                // An empty or non-numeric SequenceNum throws, and Sequence keeps its default.
                apptcalendar.Sequence = Convert.ToInt32(Int32.Parse(DisplayString(Mail.GetItemValue("SequenceNum"))));

            }
            catch (Exception
                )
            {
            }

            try
            {
                apptcalendar.Uid = DisplayString(Mail.GetItemValue("ApptUNID"));
            }
            catch (Exception
                )
            {
            }

            try
            {
                // Every category value is turned into a string. If the item is not an object
                // array, the cast throws and Categories stays unset.
                apptcalendar.Categories = Array.ConvertAll((object[])Mail.GetItemValue("Categories"), Convert.ToString);
            }
            catch (Exception
                )
            {
            }

            try
            {
                apptcalendar.Body = Mail.GetFirstItem("Body")?.Text ?? string.Empty;
            }

            catch (Exception
                )
            {
            }
            try
            {
                apptcalendar.Location = DisplayString(Mail.GetItemValue("Location"));
            }
            catch (Exception
                )
            {
            }
            try
            {
                // The subject is also part of the repeat key used below, so changing this
                // conversion changes which CalendarIdTable entries later calls match.
                apptcalendar.Subject = ConvertToUnicode(Mail.GetFirstItem("Subject")?.Text ?? string.Empty, "UTF-8");
            }
            catch (Exception
                )
            {
            }

            try
            {
                // The start is parsed from the item text and converted to UTC. On failure it is
                // set to default, and that default is the signal that sends control into the
                // fallback block below.
                apptcalendar.StartDate = Convert.ToDateTime(Mail.GetFirstItem("StartDateTime")?.Text).ToUniversalTime();
            }
            catch (Exception
                )
            {
                apptcalendar.StartDate = default(DateTime);
            }

            try
            {
                // A failed end parse leaves the end date the constructor set.
                apptcalendar.EndDate = Convert.ToDateTime(Mail.GetFirstItem("EndDateTime")?.Text).ToUniversalTime();
            }
            catch (Exception
                )
            {
            }
            apptcalendar.SetMessageFlags((MapiMessageFlags)0x400L);

            if (apptcalendar.StartDate == default(DateTime))
            {
                String CalendarSubId = "";
                Object[] dates = (Object[])Mail.GetItemValue("RepeatInstanceDates");

                if (DisplayString(Mail.GetItemValue("Repeats")) == "1")
                {
                    foreach (Object date in dates)
                    {
                        CalendarSubId += date.ToString();
                    }

                    if (CalendarIdTable.Contains(apptcalendar.Subject + CalendarSubId))
                    {
                        apptcalendar.StartDate = Convert.ToDateTime(DisplayStringByIndex(Mail.GetItemValue("StartDateTime"), (Int32)CalendarIdTable[(object)(apptcalendar.Subject + CalendarSubId)]));
                        apptcalendar.EndDate = Convert.ToDateTime(DisplayStringByIndex(Mail.GetItemValue("EndDateTime"), (Int32)CalendarIdTable[(object)(apptcalendar.Subject + CalendarSubId)]));
                        CalendarIdTable[(object)(apptcalendar.Subject + CalendarSubId)] = (object)((Int32)CalendarIdTable[(object)(apptcalendar.Subject + CalendarSubId)] + 1);

                    }
                    else
                    {
                        CalendarIdTable.Add((object)(apptcalendar.Subject + CalendarSubId), (object)1);

                        apptcalendar.StartDate = Convert.ToDateTime(DisplayString(Mail.GetItemValue("StartDateTime")));
                        apptcalendar.EndDate = Convert.ToDateTime(DisplayString(Mail.GetItemValue("EndDateTime")));
                    }
                }
                else
                {
                    apptcalendar.StartDate = Convert.ToDateTime(DisplayString(Mail.GetItemValue("StartDateTime")));
                    apptcalendar.EndDate = Convert.ToDateTime(DisplayString(Mail.GetItemValue("EndDateTime")));
                }
            }

            // Each value of a $FILE item names an attachment. The file is extracted to a temp path
            // with a random name that keeps its extension, read back as bytes, added under its own
            // name, and then deleted. An exception skips the rest of that item.
            if (Mail.HasEmbedded)
            {

                Object[] eItems = (Object[])Mail.Items;
                for (int i = 0; i < eItems.Length; i++)
                {
                    try
                    {
                        NotesItem ei = (NotesItem)eItems[i];
                        if (ei.Name.Equals("$FILE"))
                        {
                            Object[] val = (Object[])ei.Values;
                            for (int a = 0; a < val.Length; a++)
                            {
                                string OutFileName2 = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + System.IO.Path.GetExtension(System.IO.Path.GetFileName(Mail.GetAttachment(val[a].ToString()).Name)));
                                Mail.GetAttachment(val[a].ToString()).ExtractFile(OutFileName2);
                                apptcalendar.Attachments.Add(Mail.GetAttachment(val[a].ToString()).Name, File.ReadAllBytes(OutFileName2));
                                File.Delete(OutFileName2);
                            }
                        }

                    }

                    catch (Exception)
                    {

                    }
                }

            }
            // Saving as MSG and then loading turns the calendar into a MapiMessage. Setting
            // Position back to 0 is needed so Load reads from the start of the stream. The sender
            // is set after the reload, on the loaded message.
            MemoryStream Converter = new MemoryStream();
            apptcalendar.Save(Converter, Aspose.Email.Calendar.AppointmentSaveFormat.Msg);
            Converter.Position = 0;
            MapiMessage MC = Aspose.Email.Mapi.MapiMessage.Load(Converter);
            MC.SenderEmailAddress = OrganizerAddr;
            return MC;
        }
    }
}
