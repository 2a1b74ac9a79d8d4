using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using VelleRen.ViewModels;
using VelleRen.Views;

namespace VelleRen.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void MainWindow_opens_in_demo_mode_with_the_five_views()
    {
        var window = new MainWindow { DataContext = new MainWindowViewModel() };
        window.Show();

        Assert.True(window.IsDemo);
        Assert.True(App.IsDemo);
        Assert.Same(window, App.TopLevel);
        var pages = window.GetVisualDescendants().OfType<UserControl>().Where(v => v.Parent is Panel { Parent: DockPanel });
        Assert.Equal([typeof(MailView), typeof(CalendarView), typeof(ContactView), typeof(TaskView), typeof(NoteView)], pages.Select(v => v.GetType()));
        window.Close();
    }
}
