using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace VelleRen.Views;

public partial class CalendarView : UserControl
{
    public CalendarView()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        ScrollHoursToMorning();
    }

    private void ViewTabs_SelectionChanged(object? sender, SelectionChangedEventArgs e) => ScrollHoursToMorning();

    /// <summary>
    /// Starts the hour grids that have not been scrolled yet at 7 AM (one minute is one pixel),
    /// where a working day begins.
    /// </summary>
    private void ScrollHoursToMorning()
    {
        Dispatcher.UIThread.Post(() =>
        {
            foreach (var scroll in this.GetVisualDescendants().OfType<ScrollViewer>())
            {
                if (scroll.Name == "HoursScroll" && scroll.Offset.Y == 0)
                    scroll.Offset = new Vector(0, 7 * 60);
            }
        }, DispatcherPriority.Loaded);
    }
}

/// <summary>
/// Multiplies its values: a fraction of a column (AppointmentInfo.XOffset or Width, 0..1) by the
/// column's width in pixels.
/// </summary>
public sealed class MultiplyConverter : IMultiValueConverter
{
    public static readonly MultiplyConverter Instance = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        double result = 1;
        foreach (var value in values)
        {
            if (value is double d)
                result *= d;
            else if (value is int i)
                result *= i;
            else
                return 0d;
        }
        if (parameter is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var shift))
            result += shift;
        return Math.Max(0, result);
    }
}
