// Stand-in for the Notes client's COM type NotesItem, reading an <item> element of a DXL file:
// <text>, <textlist>, <number>, <numberlist>, <datetime>, <datetimelist>, <richtext>,
// <rawitemdata type="25"> (a MIME body, base64) and <object><file> ($FILE attachments).
#nullable enable
using System.Globalization;
using System.Xml.Linq;

namespace Domino;

public class NotesItem
{
    internal const int RichTextType = 1, MimeType = 25, NumberType = 768, DateType = 1024, AttachmentType = 1084, TextType = 1280;

    private readonly object[] values;

    internal NotesItem(XElement element)
    {
        Name = (string?)element.Attribute("name") ?? "";
        var content = element.Elements().FirstOrDefault();
        string kind = content?.Name.LocalName ?? "text";
        IEnumerable<XElement> entries = kind.EndsWith("list") ? content!.Elements() : content is null ? [] : [content];
        switch (kind)
        {
            case "number" or "numberlist":
                Type = NumberType;
                values = entries.Select(e => (object)double.Parse(e.Value, CultureInfo.InvariantCulture)).ToArray();
                break;
            case "datetime" or "datetimelist":
                Type = DateType;
                values = entries.Select(e => (object)Dxl.ParseDateTime(e.Value)).ToArray();
                break;
            case "richtext":
                Type = RichTextType;
                values = new[] { Dxl.PlainText(content!) };
                break;
            case "rawitemdata":
                Type = (int?)content!.Attribute("type") ?? 0;
                RawData = Convert.FromBase64String(content.Value);
                values = new[] { Type == MimeType ? NotesMIMEEntity.PlainText(RawData) : "" };
                break;
            case "object":
                Type = AttachmentType;
                Files = content!.Elements(Dxl.Ns + "file").Select(f => new NotesEmbeddedObject(f)).ToArray();
                values = Files.Select(f => f.Name).ToArray();
                break;
            default:
                Type = TextType;
                values = entries.Select(e => e.Value).ToArray();
                break;
        }
        if (values.Length == 0)
            values = new[] { "" };
    }

    /// <summary>The name as stored (callers compare it case-sensitively).</summary>
    public string Name { get; }

    /// <summary>The Notes item type number: 1 rich text, 25 MIME part, 768 number, 1024 date, 1084 attachment, 1280 text.</summary>
    public int Type { get; }

    /// <summary>A copy of the values (see NotesDocument.GetItemValue).</summary>
    public object[] Values => (object[])values.Clone();

    /// <summary>The values as text joined by "; ", dates as yyyy-MM-dd HH:mm:ss.</summary>
    public string Text => string.Join("; ", values.Select(v => v is DateTime d
        ? d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
        : Convert.ToString(v, CultureInfo.CurrentCulture)));

    internal byte[] RawData { get; } = [];

    internal NotesEmbeddedObject[] Files { get; } = [];
}
