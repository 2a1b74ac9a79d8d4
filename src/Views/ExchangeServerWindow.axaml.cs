using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VelleRen.Helpers.Enums;

namespace VelleRen.Views;

/// <summary>
/// Live Exchange export target: the primary mailbox or its In-Place Archive, and an optional
/// folder name under which the exported folders are placed.
/// </summary>
public partial class ExchangeServerWindow : Window
{
    public DialogResult Result { get; private set; } = DialogResult.Cancel;

    /// <summary>True for the primary mailbox, false for the archive mailbox.</summary>
    public bool IsPrimaryChecked { get; private set; } = true;

    /// <summary>The folder to export into (trimmed); empty for the mailbox or archive root.</summary>
    public string ArchiveName { get; private set; } = string.Empty;

    public ExchangeServerWindow()
    {
        InitializeComponent();
    }

    private void NextButton_Click(object? sender, RoutedEventArgs e)
    {
        IsPrimaryChecked = PrimaryOption.IsChecked == true;
        ArchiveName = ArchiveNameBox.Text?.Trim() ?? string.Empty;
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
