namespace VelleRen.Tests;
public class NotesTests
{
    static void W(string s) => File.AppendAllText("/tmp/h9probe/out.txt", s + "\n");
    [Fact]
    public void Probe()
    {
        var s = new Domino.NotesSession(); s.Initialize("");
        var db = s.GetDatabase("", TestApp.Sample("mail.nsf"), false);
        var u = new VelleRen.Helpers.NSFUtility(s);
        foreach (Domino.NotesView v in db.Views)
        {
        if (v.Name is "($Calendar)" or "($Contacts)" or "($To do's)" or "($Alarms)") continue;
        W("== " + v.Name);
        for (var d = v.GetFirstDocument(); d != null; d = v.GetNextDocument(d))
        {
            try { var m = u.ToMapiMessage(d); W($"OK {m.Subject} | {m.SenderName} <{m.SenderEmailAddress}> | to {m.DisplayTo} | cc {m.DisplayCc} | {m.DeliveryTime:o} | {m.Flags} | att {string.Join(",", m.Attachments.Select(a => a.LongFileName + (a.IsInline ? "(i)" : "")))}\n  BODY {m.Body}\n  HTML {m.BodyHtml}"); }
            catch (Exception e) { W("FAIL " + d.GetItemValue("Subject")[0] + " " + e); }
        }
        }
    }
}
