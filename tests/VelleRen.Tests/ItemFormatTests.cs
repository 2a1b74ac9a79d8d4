using Aspose.Email.Mapi;
using Domino;
using VelleRen.Helpers;

namespace VelleRen.Tests;

/// <summary>Calendar entries, tasks and notes converted by NSFUtility and saved as Outlook messages.</summary>
public class ItemFormatTests
{
    private readonly NotesSession session = new();
    private readonly NSFUtility utility;

    public ItemFormatTests()
    {
        session.Initialize("");
        utility = new NSFUtility(session);
    }

    private NotesDocument Doc(string view, string title, string file = "mail.nsf") =>
        Docs(view, title, file).FirstOrDefault() ?? throw new InvalidOperationException($"No '{title}' in {view}");

    private IEnumerable<NotesDocument> Docs(string view, string title, string file = "mail.nsf")
    {
        var v = session.GetDatabase("", TestApp.Sample(file), false).GetView(view);
        for (var doc = v.GetFirstDocument(); doc != null; doc = v.GetNextDocument(doc))
            if ((doc.GetFirstItem("Subject") ?? doc.GetFirstItem("FullName"))?.Text == title)
                yield return doc;
    }

    private static T RoundTrip<T>(Action<Stream> save) where T : class
    {
        var stream = new MemoryStream();
        save(stream);
        return Assert.IsType<T>(MapiMessage.Load(stream).ToMapiMessageItem());
    }

    private static DateTime Utc(int y, int mo, int d, int h = 0, int mi = 0) => new(y, mo, d, h, mi, 0, DateTimeKind.Utc);

    [Fact]
    public void Task_and_note_round_trip_through_msg()
    {
        var task = utility.ToMapiTaskItem(Doc("($To do's)", "Submit expense report"));
        var done = utility.ToMapiTaskItem(Doc("($To do's)", "Book train tickets"));
        var note = utility.ToMapiNoteItem(Doc("By Date", "Ideas for the offsite", "notebook.nsf"));

        var t = RoundTrip<MapiTask>(s => task.Save(s, TaskSaveFormat.Msg));
        Assert.Equal(("Submit expense report", MapiTaskStatus.InProgress, "Receipts for the site visit."), (t.Subject, t.Status, t.Body));
        Assert.Equal(["Work"], t.Categories);
        Assert.Equal((task.StartDate.ToUniversalTime(), task.DueDate.ToUniversalTime()), (t.StartDate.ToUniversalTime(), t.DueDate.ToUniversalTime()));
        Assert.Equal(new DateTime(2026, 12, 18), task.DueDate.ToLocalTime());
        Assert.Equal(task.DueDate, utility.ToMapiETask(Doc("($To do's)", "Submit expense report")).DueDate);
        Assert.Equal(Utc(2026, 12, 4, 18, 20), RoundTrip<MapiTask>(s => done.Save(s, TaskSaveFormat.Msg)).DateCompleted.ToUniversalTime());

        var n = RoundTrip<MapiNote>(s => note.Save(s, NoteSaveFormat.Msg));
        Assert.Equal(("Ideas for the offsite", "Boat tour\r\nWorkshop on the portal"), (n.Subject, n.Body));
        Assert.Equal(Utc(2026, 12, 1, 17), n.CreationDate.ToUniversalTime());
        Assert.Contains("Work", n.Categories);
    }

    [Fact]
    public void Calendar_entries_convert_with_their_reminder_and_series_dates()
    {
        var review = Assert.IsType<MapiCalendar>(utility.ToMapiCalendar(Doc("($Calendar)", "Design review")).ToMapiMessageItem());
        Assert.Equal((true, 15), (review.ReminderSet, review.ReminderDelta));
        var standUps = Docs("($Calendar)", "Team stand-up")
            .Select(d => Assert.IsType<MapiCalendar>(utility.ToMapiCalendar(d).ToMapiMessageItem()))
            .Select(c => (c.StartDate.ToUniversalTime(), c.EndDate.ToUniversalTime()))
            .Order()
            .ToList();
        Assert.Equal([Utc(2026, 12, 7, 9, 30), Utc(2026, 12, 14, 9, 30), Utc(2026, 12, 21, 9, 30)], standUps.Select(s => s.Item1));
        Assert.All(standUps, s => Assert.Equal(TimeSpan.FromMinutes(15), s.Item2 - s.Item1));

        var entry = utility.ToCalendar(Doc("($Calendar)", "Design review"));
        Assert.Equal((true, 15), (entry.ReminderSet, entry.ReminderDelta));
    }
}
