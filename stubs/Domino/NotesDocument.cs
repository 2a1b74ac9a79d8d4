// Stand-in for the Notes client's COM types NotesDocument and IDocument, reading a <document>
// element of a DXL file: its <item> children are the document's items, in stored order.
#nullable enable
// ProgressWindow.3 names the document type "Document"; it is the same type as NotesDocument.
global using Document = Domino.NotesDocument;

using System.Xml.Linq;

namespace Domino;

public interface IDocument
{
    NotesMIMEEntity? GetMIMEEntity(string itemName);
}

public class NotesDocument : IDocument
{
    private readonly NotesItem[] items;

    internal NotesDocument(XElement element, NotesView parentView)
    {
        Element = element;
        ParentView = parentView;
        UniversalID = (string?)element.Attribute("unid") ?? "";
        Created = Dxl.ParseCreated(element, (DateTime)parentView.Created);
        items = element.Elements(Dxl.Ns + "item").Select(i => new NotesItem(i)).ToArray();
    }

    /// <summary>The stored &lt;document&gt; element, as NotesDXLExporter exports it.</summary>
    internal XElement Element { get; }

    public NotesView ParentView { get; }

    public string UniversalID { get; }

    /// <summary>The document's created attribute, else the view's.</summary>
    public DateTime Created { get; }

    /// <summary>Every item as NotesItem, in stored order.</summary>
    public object[] Items => items.ToArray<object>();

    /// <summary>True when a $FILE item exists.</summary>
    public bool HasEmbedded => HasItem("$FILE");

    public bool HasItem(string name) => GetFirstItem(name) != null;

    /// <summary>The first item of that name, ignoring case as Notes does; null when there is none.</summary>
    public NotesItem? GetFirstItem(string name) =>
        items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Always an array, as the COM variant is: strings for text and rich text (a string[], so a
    /// text list casts to string[]), double for numbers, DateTime for dates, file names for
    /// $FILE; a missing item gives { "" }. Typed dynamic like the embedded interop's variant.
    /// </summary>
    public dynamic GetItemValue(string name) => GetFirstItem(name)?.Values ?? new object[] { "" };

    /// <summary>The attached file of that name in any $FILE item, or null.</summary>
    public NotesEmbeddedObject? GetAttachment(string fileName) =>
        items.Where(i => i.Type == NotesItem.AttachmentType)
            .SelectMany(i => i.Files)
            .FirstOrDefault(f => f.Name == fileName);

    /// <summary>The root entity of a MIME item (DXL rawitemdata type 25); null for any other item.</summary>
    public NotesMIMEEntity? GetMIMEEntity(string itemName) =>
        GetFirstItem(itemName) is { Type: NotesItem.MimeType } item ? NotesMIMEEntity.Parse(item.RawData) : null;
}
