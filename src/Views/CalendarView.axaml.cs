/*
 * Code-behind for the calendar view, plus a multi-value converter that multiplies its bound
 * numbers.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace VelleRen.Views;

public partial class CalendarView : UserControl
{
    public CalendarView()
    {
        InitializeComponent();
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
        // Any value that is neither a double nor an int gives 0. For example, 0.25 and 400 give
        // 100, and the parameter "-2" shifts that to 98.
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
        // The result is clamped at zero, so a negative shift can't give a negative size.
        return Math.Max(0, result);
    }
}
