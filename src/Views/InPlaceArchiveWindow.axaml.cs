using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace VelleRen.Views;

/// <summary>Tells the user that the Exchange mailbox has no In-Place Archive to export into.</summary>
public partial class InPlaceArchiveWindow : Window
{
    public InPlaceArchiveWindow()
    {
        InitializeComponent();
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }
}
