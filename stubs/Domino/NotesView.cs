// Stand-in for the Notes client's COM types NotesView and NotesViewEntryCollection, reading a
// <view> or <folder> element of a DXL file; its <document> elements are the view's entries.
#nullable enable
using System.Xml.Linq;

namespace Domino;

public class NotesView
{
    internal readonly List<NotesDocument> Documents;

    internal NotesView(XElement element)
    {
        Name = (string?)element.Attribute("name") ?? "";
        Created = Dxl.ParseCreated(element, DateTime.MinValue);
        Documents = element.Elements(Dxl.Ns + "document").Select(d => new NotesDocument(d, this)).ToList();
    }

    public string Name { get; }

    /// <summary>A DateTime (the view's created attribute) held in an object, as the COM variant is.</summary>
    public object Created { get; }

    public int EntryCount => Documents.Count;

    public NotesViewEntryCollection AllEntries => new(Documents.Count);

    public NotesDocument? GetFirstDocument() => At(0);

    /// <summary>1-based, as in Notes; null outside 1..EntryCount.</summary>
    public NotesDocument? GetNthDocument(int n) => At(n - 1);

    public NotesDocument? GetNextDocument(NotesDocument doc) => At(IndexOf(doc) + 1);

    public NotesDocument? GetPrevDocument(NotesDocument doc) => At(IndexOf(doc) - 1);

    private NotesDocument? At(int i) => i >= 0 && i < Documents.Count ? Documents[i] : null;

    private int IndexOf(NotesDocument doc)
    {
        int i = Documents.IndexOf(doc);
        return i >= 0 ? i : throw new ArgumentException("The document is not an entry of view " + Name, nameof(doc));
    }
}

public class NotesViewEntryCollection
{
    internal NotesViewEntryCollection(int count) => Count = count;

    public int Count { get; }
}
