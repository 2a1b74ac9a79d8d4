// Stands in for Aspose.Email's Aspose.Email.Mapi.MapiNote and NoteSaveFormat. MsgKit has no sticky-note writer, so
// the .msg is MsgKit's Email whose message class is then set to IPM.StickyNote (and its creation time to the note's)
// on the saved file; MapiItemReader reads it back.
using MsgKit.Enums;
using PropertyType = MsgKit.Enums.PropertyType;

namespace Aspose.Email.Mapi;

public enum NoteSaveFormat { Msg }

public sealed class MapiNote : IMapiMessageItem
{
    public string Subject { get; set; }
    public string Body { get; set; }
    public string BodyHtml { get; set; }
    public DateTime CreationDate { get; set; }
    public MapiCategoryCollection Categories { get; set; } = new();
    public MapiAttachmentCollection Attachments { get; } = new();

    public void Save(string path, NoteSaveFormat format)
    {
        using var fs = File.Create(path);
        Save(fs, format);
    }

    public void Save(Stream stream, NoteSaveFormat format)
    {
        var e = new MsgKit.Email(MsgItems.NoSender, Subject ?? "", false, false, false)
        {
            BodyText = Body,
            BodyHtml = string.IsNullOrEmpty(BodyHtml) ? null : BodyHtml,
            IconIndex = MessageIconIndex.StickyNoteYellow,
        };
        MsgItems.Set(e, MsgItems.NoteColor, MsgItems.PsetNote, PropertyType.PT_LONG, 3); // yellow
        MsgItems.SetCategories(e, Categories);
        MsgItems.AddAttachments(e, Attachments);
        MsgItems.Save(e, stream, MsgItems.ItemFlags(Attachments, 0), "IPM.StickyNote",
            CreationDate == default ? null : CreationDate);
    }
}
