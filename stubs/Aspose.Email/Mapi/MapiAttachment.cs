// Stands in for Aspose.Email's Aspose.Email.Mapi.MapiAttachment and MapiAttachmentCollection: plain data holders;
// MapiMessage hands their bytes on to MimeKit (EML) and MsgKit (.msg).
using System.Collections;

namespace Aspose.Email.Mapi;

public class MapiAttachment
{
    public MapiAttachment(string name, byte[] content)
    {
        LongFileName = name;
        DisplayName = name;
        Content = content ?? Array.Empty<byte>();
    }
    public string DisplayName { get; set; }
    public string LongFileName { get; set; }
    public byte[] Content { get; set; }
    public string ContentId { get; set; }
    public string MimeTag { get; set; }
    public bool IsInline { get; set; }
}

public class MapiAttachmentCollection : IEnumerable<MapiAttachment>
{
    private readonly List<MapiAttachment> items = new();
    public int Count => items.Count;
    public MapiAttachment this[int index] => items[index];
    public void Add(string name, byte[] data) => items.Add(new MapiAttachment(name, data));
    public void Add(MapiAttachment attachment) => items.Add(attachment);
    public void Clear() => items.Clear();
    public IEnumerator<MapiAttachment> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
