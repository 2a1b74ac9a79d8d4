/*
 * Code-behind for a day calendar view: pressing an appointment or event control opens the flyout
 * attached to that control.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Primitives;

namespace VelleRen.Views
{
    public partial class CalendarDayView : UserControl
    {
        public CalendarDayView()
        {
            InitializeComponent();
        }

        private void Appointment_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Senders that are not a Control are ignored.
            if (sender is Control ctrl)
                FlyoutBase.ShowAttachedFlyout(ctrl);
        }


        private void Event_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Same behaviour as the appointment handler.
            if (sender is Control ctrl)
                FlyoutBase.ShowAttachedFlyout(ctrl);
        }
    }
}
