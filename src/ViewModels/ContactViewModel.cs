using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using VelleRen.Helpers;
using VelleRen.Models;
using VelleRen.Services;

namespace VelleRen.ViewModels
{
    /// <summary>
    /// Contacts tab: one root per opened mailbox holding its ($Contacts) view and, under a
    /// "names" node, the views of the names.nsf found beside it that hold contacts. ContactView's
    /// handlers load the selected folder into <see cref="Contacts"/> and call
    /// <see cref="UpdateContacts"/>.
    /// </summary>
    public partial class ContactViewModel : ViewModelBase
    {
        private readonly INSFDataService _nsfDataService;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private ObservableCollection<ContactInfo> _contacts = new();

        [ObservableProperty]
        private ContactInfo? _selectedContact;

        /// <summary>The chosen folder; ContactView's selection handler loads its contacts.</summary>
        [ObservableProperty]
        private TreeNode? _selectedNode;

        public ObservableCollection<TreeNode> Nodes { get; } = new();

        /// <summary>What the contact list shows.</summary>
        public ObservableCollection<ContactInfo> FilteredContacts { get; } = new();

        public ContactViewModel() : this(new NSFDataService())
        {
        }

        public ContactViewModel(INSFDataService nsfDataService)
        {
            _nsfDataService = nsfDataService;
        }

        public async Task PopulateTree(string nsfPath)
        {
            var namesPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(nsfPath)) ?? "", "names.nsf");
            var openedIsNames = string.Equals(Path.GetFullPath(nsfPath), Path.GetFullPath(namesPath), StringComparison.OrdinalIgnoreCase);

            // GetContactFoldersAsync gives the file's own ($Contacts) view first, then the views of
            // names.nsf beside it that its exclusion set keeps, all in one list with no file
            // attached. The names.nsf part is its tail, as long as names.nsf has such views; those
            // nodes must carry names.nsf as their file, or selecting them opens the mailbox instead.
            var (mailFolders, namesFolders) = await Task.Run(async () =>
            {
                var all = (await _nsfDataService.GetContactFoldersAsync(nsfPath)).ToList();
                int namesCount = File.Exists(namesPath) ? CountViews(namesPath) : 0;
                namesCount = Math.Min(namesCount, all.Count);
                var own = all.Take(all.Count - namesCount).ToList();
                var names = all.Skip(all.Count - namesCount).ToList();
                return (own, names);
            });

            if (openedIsNames)
            {
                // The opened file is itself names.nsf: its views are already the tail of the list.
                mailFolders.Clear();
            }

            var root = await NSFHelper.PopulateTreeAsync(nsfPath, mailFolders);
            if (namesFolders.Count > 0)
            {
                var namesRoot = new TreeNode(Path.GetFileNameWithoutExtension(namesPath), namesPath, "", 0, "ContactsRegular", true, false, FolderType.Contact);
                // Only top-level views become children; CreateDirectoryNodeAsync puts
                // "Parent\Child" views beneath their parent.
                foreach (var folder in namesFolders.Where(f => f.Name.StartsWith("(") || !f.Name.Contains('\\')))
                {
                    var node = await NSFHelper.CreateDirectoryNodeAsync(folder, namesPath, namesFolders);
                    node.IconName = "ContactsRegular";
                    namesRoot.Nodes.Add(node);
                }
                if (openedIsNames)
                    root = namesRoot;
                else
                    root.Nodes.Add(namesRoot);
            }

            Nodes.Add(root);

            // The first file's own ($Contacts) view (else its first view) is shown to begin with.
            if (SelectedNode == null || !Nodes.SelectMany(Flatten).Contains(SelectedNode))
            {
                SelectedNode = Flatten(root).FirstOrDefault(n => n.EntryIdString == "($Contacts)")
                               ?? Flatten(root).FirstOrDefault(n => !string.IsNullOrEmpty(n.EntryIdString));
            }
        }

        private static IEnumerable<TreeNode> Flatten(TreeNode node) => new[] { node }.Concat(node.Nodes.SelectMany(Flatten));

        private static int CountViews(string nsfPath)
        {
            var session = new Domino.NotesSession();
            session.Initialize("");
            var db = session.GetDatabase("", nsfPath, false);
            return db.Views is object[] views ? views.Cast<Domino.NotesView>().Count(v => !NSFDataService.TFolders.Any(f => v.Name.Contains(f))) : 0;
        }

        /// <summary>Refills <see cref="FilteredContacts"/> from <see cref="Contacts"/>.</summary>
        public void UpdateContacts()
        {
            FilteredContacts.Clear();
            foreach (var contact in Contacts)
            {
                FilteredContacts.Add(contact);
            }
        }
    }
}
