/*
 * Validates the export settings held in the window's ExportWindowViewModel, collects extra options
 * through follow-up dialogs, then runs the export in a modal progress window and reports how it
 * ended. The export click checks its conditions in a fixed order: the license for LiveServer, at
 * least one checked node, a destination path unless the format is LiveServer, and a complete,
 * ordered date range when filtering. The first failed check shows a message and stops. The
 * settings are then copied into an ExportProgressViewModel, and the PST and LiveServer formats add
 * their dialog results to it before the progress window receives it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using VelleRen.Helpers;
using VelleRen.Models;
using VelleRen.ViewModels;
using VelleRen.Views;
using System;
using System.IO;
using Html2OpenRtf;
using Enums = VelleRen.Helpers.Enums;

namespace VelleRen
{
    public partial class ExportWindow : Window
    {
        public ExportWindow()
        {
            InitializeComponent();
        }
        private async void ExportButton_Click(object? sender, RoutedEventArgs e)
        {
            // If the DataContext is not an ExportWindowViewModel, the cast yields null and the
            // click does nothing.
            var viewModel = DataContext as ExportWindowViewModel;
            if (viewModel != null)
            {
                // The license check runs before every other check, so a personal-license user
                // choosing LiveServer sees only this message.
                if (viewModel.ExportFormat == "LiveServer" && App.IsPersonalLicense)
                {
                    await MessageBox.ShowAsync(this, "Business/Enterprize license is required to use this feature.", "Message");
                    return;
                }
                if (!viewModel.IsAnyNodeChecked(viewModel.Nodes))
                {
                    await MessageBox.ShowAsync(this, "Please select at least one folder to export from the folder tree.", "Message");
                    return;
                }
                // LiveServer skips the destination check, because its target comes from the server
                // and login dialogs further down.
                if (viewModel.ExportFormat != "LiveServer" && string.IsNullOrEmpty(viewModel.DestinationPath))
                {
                    await MessageBox.ShowAsync(this, "Please select a destination path.", "Message");
                    return;
                }

                if(viewModel.IsDateFilterChecked)
                {
                    if(!viewModel.StartDate.HasValue || !viewModel.EndDate.HasValue)
                    {
                        await MessageBox.ShowAsync(this, "Please select both start and end dates to apply date filter.", "Message");
                        return;
                    }
                    // Equal start and end dates pass. Only a start date later than the end date is
                    // rejected.
                    if ( viewModel.StartDate.Value > viewModel.EndDate.Value)
                    {
                        await MessageBox.ShowAsync(this, "Please select a valid date range to filter messages by date.", "Message");
                        return;
                    }
                }

                // The progress view model is built before the format-specific dialogs so that
                // those branches can fill in further properties on it.
                var progressViewModel = new ExportProgressViewModel(viewModel.Nodes, viewModel.ExportFormat, viewModel.DestinationPath, viewModel.IsDateFilterChecked, viewModel.StartDate, viewModel.EndDate, viewModel.SelectedConvention);

                if (viewModel.ExportFormat == "pst")
                {
                    // The PST options dialog gets the byte length of the file behind the first
                    // entry in Nodes, whichever nodes are checked.
                    var fileInfo = new FileInfo(viewModel.Nodes[0].File);
                    var exportPSTWindow = new ExportPSTWindow(fileInfo.Length);
                    await exportPSTWindow.ShowDialog(this);
                    // Any result other than Ok abandons the export silently, with no message.
                    if (exportPSTWindow.Result == Enums.DialogResult.Ok)
                    {
                        progressViewModel.IsSeparatePst = exportPSTWindow.IsSeparatePST;
                        progressViewModel.IsSplitPSTChecked = exportPSTWindow.IsSplitPSTChecked;
                        progressViewModel.FileSize = exportPSTWindow.FileSize;
                        progressViewModel.SizeUnit = exportPSTWindow.SelectedSizeUnit;
                    }
                    else
                    {
                        return;
                    }
                }
                if (viewModel.ExportFormat == "LiveServer")
                {
                    // LiveServer asks for archive options first and then for login details.
                    // Cancelling either dialog returns without starting the export.
                    ExchangeServerWindow window = new ExchangeServerWindow(); 
                    await window.ShowDialog(this);
                    if(window.Result == Enums.DialogResult.Ok)
                    {
                        progressViewModel.ArchiveName = window.ArchiveName;
                        progressViewModel.IsPrimaryChecked =  window.IsPrimaryChecked;
                    }
                    else
                    {
                        return;
                    }
                    var loginWindow = new ExchangeLoginWindow();
                    await loginWindow.ShowDialog(this);
                    if (loginWindow.Result == Enums.DialogResult.Ok)
                    {
                        progressViewModel.Client = loginWindow.Client;
                        progressViewModel.Server = loginWindow.Server;
                        progressViewModel.Email = loginWindow.Email;
                        progressViewModel.Password = loginWindow.Password;
                    }
                    else
                    {
                        return;
                    }
                }
                // The progress window gets the fully prepared view model as its DataContext.
                var progressWindow = new ProgressWindow
                {
                    DataContext = progressViewModel
                };
                // Awaiting the modal dialog holds this handler until the export window closes, so
                // the result checked next is final.
                await progressWindow.ShowDialog(this);
                // An Error result shows the window's Error text, and any other non-Ok result is
                // reported as a user cancel.
                if(progressWindow.Result == Enums.DialogResult.Ok)
                    await MessageBox.ShowAsync(this, "Your data has been exported successfully at the specified location inside the folder named 'NordeLix'.", "Success");
                else if (progressWindow.Result == Enums.DialogResult.Error)
                    await MessageBox.ShowAsync(this, progressWindow.Error, "Error");
                else
                        await MessageBox.ShowAsync(this, "Process cancelled by user.", "Message");
            }
        }

        private void Border_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Pressing on the border starts a native window move, so the window can be dragged
            // from that element.
            BeginMoveDrag(e);
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            // Closing here discards the current settings without exporting.
            this.Close();
        }
    }
}
