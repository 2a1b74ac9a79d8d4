using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelleRen.Models
{
    /// <summary>
    /// A node of a folder tree: a Notes file (root), a grouping node, or a view or folder of that file.
    /// </summary>
    public partial class TreeNode : ObservableObject
    {
        [ObservableProperty]
        private bool _isChecked;

        public string Name { get; set; } = "";
        public string File { get; set; } = "";
        /// <summary>The Notes view name, as NotesDatabase.GetView expects it; empty for roots.</summary>
        public string EntryIdString { get; set; } = "";
        public int Count { get; set; }
        public string IconName { get; set; } = "";
        public bool HasIcon { get; set; }
        public bool ShowCount { get; set; }
        public FolderType Type { get; set; }
        public ObservableCollection<TreeNode> Nodes { get; } = new();

        /// <summary>The Geometry resource named by IconName.</summary>
        public Geometry? Icon => Application.Current?.TryFindResource(IconName, out var icon) == true ? icon as Geometry : null;

        /// <summary>A tick or untick on this node goes to every node below it.</summary>
        partial void OnIsCheckedChanged(bool value)
        {
            foreach (TreeNode node in Nodes)
            {
                node.IsChecked = value;
            }
        }

        public TreeNode()
        {
        }

        public TreeNode(string name, string file, string entryIdString, int count, string iconName, bool hasIcon, bool showCount, FolderType type = FolderType.Mail)
        {
            Name = name;
            File = file;
            EntryIdString = entryIdString;
            Count = count;
            IconName = iconName;
            HasIcon = hasIcon;
            ShowCount = showCount;
            Type = type;
        }
    }
}
