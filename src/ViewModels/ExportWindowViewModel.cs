/*
 * Backs the export options window by building a folder tree for each NSF file path it receives and
 * holding the chosen format, naming convention, destination folder and date filter. The
 * constructor starts one tree build per file through the injected data service and NSFHelper, and
 * each build appends its root to Nodes. The folder-picker and format commands update
 * DestinationPath and ExportFormat. IsAnyNodeChecked walks the tree to tell whether anything was
 * selected.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelleRen.Helpers;
using VelleRen.Models;
using VelleRen.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;


namespace VelleRen.ViewModels
{
    partial class ExportWindowViewModel : ViewModelBase
    {
        private readonly INSFDataService _nsfDataService;
        public ExportWindowViewModel(ObservableCollection<string> pstFiles, INSFDataService nSFDataService)
        {
            // Presetting "pst" makes IsFileNameTemplateEnabled start false until another format is
            // chosen.
            ExportFormat = "pst";
            // These labels are the naming conventions offered, and the first, "Subject", becomes
            // the default selection below.
            Subjects = new List<string> { "Subject", "Subject+Date(YYYY-MM-DD)", "Subject+Date(DD-MM-YYYY)", "Date(YYYY-MM-DD)+Subject", "From+Subject+Date(DD-MM-YYYY)", "From+Subject+Date(YYYY-MM-DD)", "Date(DD-MM-YYYY)+From+Subject", "Date(YYYY-MM-DD)+From+Subject", "Unique Id" };
            NsfFiles = pstFiles;
            // This must be assigned before the loop, because each CreateTreeAsync call uses the
            // service at once.
            _nsfDataService = nSFDataService;
            SelectedConvention = Subjects.FirstOrDefault();
            foreach (string nsfFile in NsfFiles)
            {
                // The returned tasks are not awaited, so the constructor can return before any
                // root node has been added to Nodes.
                CreateTreeAsync(nsfFile);
            }
        }

        public List<string> Subjects { get; set; }

        [ObservableProperty]
        private bool isChecked;

        [ObservableProperty]
        private bool isDateFilterChecked;

        [ObservableProperty]
        public string destinationPath;

        [ObservableProperty]
        public string exportFormat;

        [ObservableProperty]
        public string selectedConvention;

        public bool IsFileNameTemplateEnabled
        {
            // True for any format outside these four names; for example "pst" gives false and
            // "eml" gives true. Being computed, it raises no change event itself, which is why
            // ExportOptionChanged raises one.
            get => ExportFormat != "pst" && ExportFormat != "SingleMBOX" && ExportFormat != "SeparateMBOX" && ExportFormat != "LiveServer";
        }

        public ObservableCollection<TreeNode> Nodes { get; set; } = new ObservableCollection<TreeNode>();

        [ObservableProperty]
        private bool isDemo;

        [ObservableProperty]
        private DateTimeOffset? startDate;

        [ObservableProperty]
        private DateTimeOffset? endDate;

        public ObservableCollection<string> NsfFiles { get; set; } = new ObservableCollection<string>();

        [RelayCommand]
        public async Task DestinationPathFolder()
        {
            // Without a top level or storage provider, or when the picker returns no folder,
            // DestinationPath keeps its previous value.
            if (App.TopLevel?.StorageProvider is { } provider)
            {
                var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = "Select Destination Folder"
                });

                if (folders.Count > 0)
                {
                    // Get the first folder (in case multiple folders are selected)
                    var folder = folders[0];

                    var uri = folder.Path;

                    DestinationPath = uri.IsAbsoluteUri ? uri.LocalPath : Path.GetFullPath(uri.OriginalString);
                }
            }
        }

        [RelayCommand]
        public void ExportOptionChanged(string exportOption)
        {
            ExportFormat = exportOption;
            // Tells bindings to re-read the derived flag, since changing ExportFormat alone does
            // not announce it.
            OnPropertyChanged(nameof(IsFileNameTemplateEnabled));
        }

        public async Task CreateTreeAsync(string nsfFilePath)
        {
            // The three folder lists are fetched one after another, and the task-folder request
            // passes true.
            var exportFolders = await _nsfDataService.GetExportFoldersAsync(nsfFilePath);
            var userFolders = await _nsfDataService.GetUserFoldersAsync(nsfFilePath);
            var toDosFolders = await _nsfDataService.GetTaskFoldersAsync(nsfFilePath, true);

            var rootNode = await NSFHelper.PopulateTreeAsync(nsfFilePath, exportFolders);

            // The root enters Nodes before its user and to-do branches are built, so those
            // branches are attached to a node already in the tree.
            Nodes.Add(rootNode);

            // Each extra branch is added only when its list is non-empty, so a file with no user
            // or to-do folders gets just its root.
            if (userFolders.Count() > 0)
            {
                var userFoldersRootNode = await NSFHelper.PopulateUserFoldersAsync(nsfFilePath, userFolders);
                rootNode.Nodes.Add(userFoldersRootNode);
            }

            if (toDosFolders.Count() > 0)
            {
                var userFoldersRootNode = await NSFHelper.PopulateToDosFoldersAsync(nsfFilePath, toDosFolders);
                rootNode.Nodes.Add(userFoldersRootNode);
            }
        }

        public bool IsAnyNodeChecked(ObservableCollection<TreeNode> nodes)
        {
            // Searches depth-first and stops at the first checked node, and an empty collection
            // gives false. For example, an unchecked root with one checked grandchild gives true.
            return nodes.Any(node => node.IsChecked || IsAnyNodeChecked(node.Nodes));
        }
    }
}
