/*
 * Context-menu and toolbar handlers for the mail tree. Export opens a modal dialog for one file
 * node. Remove drops a top-level NSF path from the main window's view model and rebuilds the tree.
 * Clear empties every path and the tree. Both remove and clear reach the shared path list through
 * the host window's view model, and report exceptions in a message box.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VelleRen.Models;
using VelleRen.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace VelleRen.Views
{
    public partial class MailView : UserControl
    {
        private async void ExportMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.DataContext is TreeNode node)
            {
                if (string.IsNullOrEmpty(node.File))
                    return; // 🚫 Block export for non-file nodes
                // The export dialog expects a list of folders, so the single file is wrapped in a
                // one-item collection; it reuses the mail view model's data service.
                var folders = new ObservableCollection<string> { node.File };
                var mainViewModel = (MailViewModel)DataContext;
                var vm = new ExportWindowViewModel(folders, mainViewModel._nsfDataService);
                var window = new ExportWindow
                {
                    DataContext = vm
                };
                // Awaiting keeps this handler suspended until the modal dialog closes.
                await window.ShowDialog(HostWindow);
            }
        }
        async void RemoveNode_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            var mainWindow = HostWindow as MainWindow;
            
          
            if (sender is MenuItem menuItem && menuItem.DataContext is TreeNode node)
            {
                   try
            {
              var mainViewModel = mainWindow.DataContext as MainWindowViewModel;
                if (mainViewModel == null)
                    return;

                // Only handle top-level files (like .nsf in MainWindowViewModel.NsfFilePaths)
                if (mainViewModel.NsfFilePaths.Contains(node.File))
                {
                    mainViewModel.NsfFilePaths.Remove(node.File);
                    // The tree is cleared before it is refreshed, after the path has already been
                    // removed.
                    await ClearTree(mainViewModel);
                    await RefreshTree(mainViewModel);
                }
            }
            catch (Exception ex)
            {
              
                // Because the handler is async void, errors are caught here and shown instead of
                // escaping.
                await MessageBox.ShowAsync(mainWindow, ex.Message, "Error",false, "OK");
            }
            }
        }

    private async void ClearButton_Click(object? sender, RoutedEventArgs e)
{
    var mainWindow = HostWindow as MainWindow;
    try
    {
        // Locate the parent MainWindow
        var mainVM = mainWindow.DataContext as MainWindowViewModel;
        if (mainVM != null)
        {
            // Clear the list of NSF file paths
            mainVM.NsfFilePaths.Clear();

            // Clear the tree
            await ClearTree(mainVM);
            
        }
    }
    catch (Exception ex)
    {
        await MessageBox.ShowAsync(mainWindow, ex.Message, "Error", false, "OK");
    }
}


}
}
