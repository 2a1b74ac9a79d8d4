using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace VelleRen.Views;

public partial class TaskView : UserControl
{
    /// <summary>A task date as "15 Dec 2026" (with the time when it has one); unset dates show nothing.</summary>
    public static readonly FuncValueConverter<object?, string> DateText = new(value =>
        value is DateTime date && date.Year > 1601
            ? date.TimeOfDay == TimeSpan.Zero ? date.ToString("d MMM yyyy") : date.ToString("d MMM yyyy h:mm tt")
            : "");

    public TaskView()
    {
        InitializeComponent();
    }
}
