using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using VelleRen.Helpers;
using VelleRen.Models;
using VelleRen.Services;

namespace VelleRen.ViewModels
{
    /// <summary>
    /// Tasks tab: per opened file a "To Do's" node holding its ($Alarms) and "To do's" views;
    /// selecting a view lists its documents as tasks (NSFUtility.ToMapiTaskItem).
    /// </summary>
    public partial class TaskViewModel : ViewModelBase
    {
        [ObservableProperty]
        private TreeNode? _selectedNode;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private ObservableCollection<MapiTask> _tasks = new();

        public ObservableCollection<TreeNode> Nodes { get; } = new();

        public async Task PopulateTree(string nsfPath)
        {
            var folders = (await Task.Run(() => new NSFDataService().GetTaskFoldersAsync(nsfPath))).ToList();
            var root = await NSFHelper.PopulateTreeAsync(nsfPath, Array.Empty<NotesFolderInfo>());
            var toDos = await NSFHelper.PopulateToDosFoldersAsync(nsfPath, folders);
            foreach (var node in toDos.Nodes)
                node.IconName = "TaskListRegular";
            root.Nodes.Add(toDos);
            Nodes.Add(root);

            // The first file's To do's view is shown to begin with.
            if (SelectedNode == null)
                SelectedNode = toDos.Nodes.FirstOrDefault(n => n.EntryIdString.Contains("To do's")) ?? toDos.Nodes.FirstOrDefault();
        }

        partial void OnSelectedNodeChanged(TreeNode? value) => _ = LoadTasks(value);

        private async Task LoadTasks(TreeNode? node)
        {
            Tasks = new ObservableCollection<MapiTask>();
            if (node == null || string.IsNullOrEmpty(node.EntryIdString))
            {
                IsLoading = false;
                return;
            }

            IsLoading = true;
            var tasks = await ReadViewAsync(node, (utility, doc) => utility.ToMapiTaskItem(doc));

            // Only the latest selection fills the list.
            if (node != SelectedNode)
                return;
            Tasks = new ObservableCollection<MapiTask>(tasks);
            IsLoading = false;
        }
    }
}
