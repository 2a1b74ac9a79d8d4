/*
 * Builds the Notes tab's tree from the notebook.nsf in each opened mailbox's folder and lists the
 * notes of the selected view. PopulateTree adds one root per notebook and selects the first view
 * if nothing is selected yet. Setting SelectedNode starts LoadNotes, which reads the view off the
 * UI thread through ReadViewAsync. The result fills Notes only if that node is still selected when
 * the read ends.
 */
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
    /// Notes tab: the views of the notebook.nsf beside each opened mailbox (its nodes carry
    /// notebook.nsf as their file); selecting a view lists its notes.
    /// </summary>
    public partial class NoteViewModel : ViewModelBase
    {
        [ObservableProperty]
        private TreeNode? _selectedNode;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private ObservableCollection<NoteInfo> _notes = new();

        /// <summary>The note shown whole beside the list.</summary>
        [ObservableProperty]
        private NoteInfo? _selectedNote;

        public ObservableCollection<TreeNode> Nodes { get; } = new();

        public async Task PopulateTree(string nsfPath)
        {
            var notebookPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(nsfPath)) ?? "", "notebook.nsf");
            // Two mailboxes in one folder share the notebook: it is listed once.
            if (Nodes.Any(n => string.Equals(n.File, notebookPath, StringComparison.OrdinalIgnoreCase)))
                return;

            var folders = (await Task.Run(() => new NSFDataService().GetNoteFoldersAsync(nsfPath))).ToList();
            if (folders.Count == 0)
                return;
            // Only top-level views and parenthesised ones go into the tree; for example
            // "Work\Ideas" is left out, while "Work" and "(All)" stay.
            var root = await NSFHelper.PopulateTreeAsync(notebookPath, folders.Where(f => f.Name.StartsWith("(") || !f.Name.Contains('\\')));
            foreach (var node in root.Nodes)
                if (node.IconName == "FolderRegular")
                    node.IconName = "NoteRegular";
            root.IconName = "NotebookRegular";
            Nodes.Add(root);

            if (SelectedNode == null)
                SelectedNode = root.Nodes.FirstOrDefault();
        }

        partial void OnSelectedNodeChanged(TreeNode? value) => _ = LoadNotes(value);

        private async Task LoadNotes(TreeNode? node)
        {
            // The list is emptied at once so the old view's notes never stay beside a new
            // selection.
            Notes = new ObservableCollection<NoteInfo>();
            if (node == null || string.IsNullOrEmpty(node.EntryIdString))
            {
                IsLoading = false;
                return;
            }

            IsLoading = true;
            var notes = await ReadViewAsync(node, (utility, doc) => NoteInfo.FromMapiMessage(utility.ToMapiNote(doc)));

            // If a newer selection was made during the read, this result is dropped and IsLoading
            // is left to that newer load.
            if (node != SelectedNode)
                return;
            Notes = new ObservableCollection<NoteInfo>(notes);
            IsLoading = false;
        }
    }
}
