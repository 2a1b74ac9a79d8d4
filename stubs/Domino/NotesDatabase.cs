// Stand-in for the Notes client's COM type NotesDatabase, reading a database written as a DXL
// file: <database xmlns="http://www.lotus.com/dxl"> holding <view> and <folder> elements, each
// holding its <document> elements in view order.
#nullable enable
using System.Xml.Linq;

namespace Domino;

public class NotesDatabase
{
    private readonly NotesView[] views;

    internal NotesDatabase(string path)
    {
        var root = XDocument.Load(path).Root;
        if (root?.Name != Dxl.Ns + "database")
            throw new InvalidDataException($"{path} is not a DXL database (<database xmlns=\"{Dxl.Ns}\">).");
        views = root.Elements()
            .Where(e => e.Name == Dxl.Ns + "view" || e.Name == Dxl.Ns + "folder")
            .Select(e => new NotesView(e))
            .ToArray();
    }

    /// <summary>Every view and folder as NotesView, in file order.</summary>
    public object[] Views => views.ToArray<object>();

    /// <summary>The view with exactly this name, or null.</summary>
    public NotesView? GetView(string name) => views.FirstOrDefault(v => v.Name == name);

    /// <summary>The first document with this universal id in file order; throws when there is none.</summary>
    public NotesDocument GetDocumentByUNID(string unid) =>
        views.SelectMany(v => v.Documents).FirstOrDefault(d => string.Equals(d.UniversalID, unid, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"Invalid universal id: {unid}", nameof(unid));
}
