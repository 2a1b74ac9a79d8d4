/*
 * Code-behind for a calendar week view: the constructor loads its markup, and two pointer-press
 * handlers each open the flyout attached to the control that was pressed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Primitives;

namespace VelleRen.Views;

public partial class CalendarWeekView : UserControl
{
    public CalendarWeekView()
    {
        InitializeComponent();
    }

    private void Event_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Senders that are not controls are ignored.
        if (sender is Control control)
        {
            FlyoutBase.ShowAttachedFlyout(control);
        }
    }

    private void Appointment_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (sender is Control control)
        {
            FlyoutBase.ShowAttachedFlyout(control);
        }
    }
}
