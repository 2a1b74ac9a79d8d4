// Stands in for Aspose.Email's Aspose.Email.Calendar.AppointmentSaveFormat: how MapiCalendar.Save writes.
namespace Aspose.Email.Calendar;

public enum AppointmentSaveFormat { Ics, Msg }
