// Stands in for Aspose.Email's Aspose.Email.Storage.Pst.FolderInfo, a folder of the plain PST stand-in
// (PersonalStorage.cs): it keeps its subfolders and its items, each item an Outlook .msg stored in the ZIP container.
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst;

public sealed class FolderInfo
{
    public readonly PersonalStorage Store;
    internal readonly FolderInfo Parent;
    internal readonly List<FolderInfo> Children = new();
    internal readonly List<PersonalStorage.Item> Items = new();
    /// <summary>This folder's name in container paths (unique among its siblings, safe as a file name).</summary>
    internal readonly string Segment;
    internal StandardIpmFolder? Predefined;

    internal FolderInfo(PersonalStorage store, FolderInfo parent, string displayName, string containerClass, string segment)
    {
        Store = store;
        Parent = parent;
        DisplayName = displayName;
        ContainerClass = containerClass;
        Segment = segment;
    }

    public string DisplayName { get; }
    public string ContainerClass { get; }
    public int ContentCount => Items.Count;
    public bool HasSubFolders => Children.Count > 0;

    /// <summary>Path inside the container ("" for the root, else "A/B").</summary>
    internal string Path => Parent == null ? "" : Parent.Parent == null ? Segment : Parent.Path + "/" + Segment;

    public FolderInfo AddSubFolder(string name) => AddSubFolder(name, Pst.ContainerClass.IPFNote);

    public FolderInfo AddSubFolder(string name, string containerClass) => Store.AddFolder(this, name, containerClass);

    public IEnumerable<FolderInfo> EnumerateFolders() => Children.ToList();

    public List<FolderInfo> GetSubFolders() => Children.ToList();

    public bool ContainsSubFolder(string name) => Children.Any(c => c.DisplayName == name);

    /// <summary>Reads each stored item back (MapiMessage.Load; ToMapiMessageItem gives contacts, appointments...).</summary>
    public IEnumerable<MapiMessage> EnumerateMapiMessages()
    {
        foreach (var item in Items.ToList())
        {
            using var fs = File.OpenRead(item.SpoolFile);
            yield return MapiMessage.Load(fs);
        }
    }

    public void AddMessage(MapiMessage message) => Store.AddItem(this, message);

    /// <summary>Stores a MapiMessage, MapiContact, MapiCalendar, MapiTask or MapiNote as .msg.</summary>
    public void AddMapiMessageItem(IMapiMessageItem item) => Store.AddItem(this, item);
}
