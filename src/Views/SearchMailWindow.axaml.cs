using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using VelleRen.Helpers.Enums;
using VelleRen.ViewModels;

namespace VelleRen.Views;

/// <summary>
/// Searches the mail folders ticked in the tree and exports the ticked results through the
/// progress window (Single MBOX, PST, or one file per message).
/// </summary>
public partial class SearchMailWindow : Window
{
    /// <summary>The formats written one file per message; only these use the file-name template.</summary>
    private static readonly string[] PerMessageFormats = { "msg", "eml", "emlx", "html", "mhtml", "rtf", "pdf" };

    public SearchMailWindow()
    {
        InitializeComponent();
        // The same templates the export window offers (no files given, so it builds no tree).
        NamingBox.ItemsSource = new ExportWindowViewModel(new ObservableCollection<string>(), null!).Subjects;
        NamingBox.SelectedIndex = 0;
    }

    private string SelectedFormat => (FormatBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "SingleMBOX";

    private void FormatBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (NamingBox != null)
            NamingBox.IsEnabled = PerMessageFormats.Contains(SelectedFormat);
    }

    private async void BrowseButton_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Destination Folder"
        });
        if (folders.Count > 0)
        {
            var uri = folders[0].Path;
            DestinationBox.Text = uri.IsAbsoluteUri ? uri.LocalPath : Path.GetFullPath(uri.OriginalString);
        }
    }

    /// <summary>
    /// Exports the ticked results: the messages themselves, plus the Notes documents they came
    /// from for the per-message formats, then reports the outcome as the export window does.
    /// </summary>
    private async void ExportButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SearchMailViewModel viewModel)
            return;

        var chosen = viewModel.FilteredMessages.Where(m => m.IsChecked).ToList();
        if (chosen.Count == 0)
        {
            await MessageBox.ShowAsync(this, "Please select at least one message to export.", "Message");
            return;
        }
        string destination = DestinationBox.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(destination) || !Directory.Exists(destination))
        {
            await MessageBox.ShowAsync(this, "Please select a destination path.", "Message");
            return;
        }

        var progressViewModel = new ExportProgressViewModel(chosen.Select(m => m.Message).ToList(), SelectedFormat, destination,
            NamingBox.SelectedItem as string ?? "Subject")
        {
            AllEntriesFlat = chosen.Select(m => m.ToEntry()).ToList()
        };
        var progressWindow = new ProgressWindow { DataContext = progressViewModel };
        await progressWindow.ShowDialog(this);

        if (progressWindow.Result == DialogResult.Ok)
            await MessageBox.ShowAsync(this, "Your data has been exported successfully at the specified location inside the folder named 'NordeLix'.", "Success");
        else if (progressWindow.Result == DialogResult.Error)
            await MessageBox.ShowAsync(this, progressWindow.Error, "Error");
        else
            await MessageBox.ShowAsync(this, "Process cancelled by user.", "Message");
    }

    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>A search still running stops when the window goes.</summary>
    protected override void OnClosed(EventArgs e)
    {
        (DataContext as SearchMailViewModel)?.StopCommandCommand.Execute(null);
        base.OnClosed(e);
    }
}
