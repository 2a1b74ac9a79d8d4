using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VelleRen.Helpers.Enums;

namespace VelleRen.Views;

/// <summary>
/// PST export options: one PST for all files or one per file, and an optional split into parts
/// of a given size. The size and unit ("MB" or "GB") are read as the progress window's
/// ConvertFileSizeToBytes reads them (powers of 1024).
/// </summary>
public partial class ExportPSTWindow : Window
{
    private const long MB = 1024L * 1024;
    private const long GB = 1024L * MB;

    public DialogResult Result { get; private set; } = DialogResult.Cancel;

    /// <summary>True for one PST per NSF file, false for a single PST holding them all.</summary>
    public bool IsSeparatePST { get; private set; }

    /// <summary>Whether the PST is split into parts of <see cref="FileSize"/> <see cref="SelectedSizeUnit"/>.</summary>
    public bool IsSplitPSTChecked { get; private set; }

    /// <summary>The part size, in <see cref="SelectedSizeUnit"/>.</summary>
    public long FileSize { get; private set; }

    /// <summary>"MB" or "GB".</summary>
    public string SelectedSizeUnit { get; private set; } = "MB";

    public ExportPSTWindow() : this(0)
    {
    }

    /// <param name="fileLength">The size in bytes of the (first) NSF file being exported; it sets the suggested part size.</param>
    public ExportPSTWindow(long fileLength)
    {
        InitializeComponent();

        (FileSize, SelectedSizeUnit) = SuggestPartSize(fileLength);
        SizeBox.Value = FileSize;
        UnitBox.SelectedIndex = SelectedSizeUnit == "GB" ? 1 : 0;
        FileSizeText.Text = fileLength > 0 ? $"Size of the selected file: {FormatBytes(fileLength)}" : string.Empty;
        FileSizeText.IsVisible = fileLength > 0;
    }

    /// <summary>About half the file, rounded up: in MB below 1 GB, in GB from there; at least 1 MB.</summary>
    private static (long size, string unit) SuggestPartSize(long fileLength)
    {
        long half = Math.Max(0, fileLength) / 2;
        if (half >= GB)
            return ((half + GB - 1) / GB, "GB");
        return (Math.Max(1, (half + MB - 1) / MB), "MB");
    }

    private static string FormatBytes(long bytes)
    {
        if (bytes >= GB)
            return $"{bytes / (double)GB:0.##} GB";
        if (bytes >= MB)
            return $"{bytes / (double)MB:0.##} MB";
        return $"{Math.Max(1, bytes / 1024.0):0.##} KB";
    }

    private async void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        bool split = SplitPstCheck.IsChecked == true;
        long size = (long)Math.Round(SizeBox.Value ?? 0);
        if (split && size < 1)
        {
            await MessageBox.ShowAsync(this, "Please enter a part size of at least 1 to split the PST.", "Message");
            return;
        }

        IsSeparatePST = SeparatePstOption.IsChecked == true;
        IsSplitPSTChecked = split;
        FileSize = Math.Max(1, size);
        SelectedSizeUnit = (UnitBox.SelectedItem as ComboBoxItem)?.Content as string ?? "MB";
        Result = DialogResult.Ok;
        Close();
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Result = DialogResult.Cancel;
        Close();
    }

    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }
}
