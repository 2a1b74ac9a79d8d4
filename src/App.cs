/*
 * Sets up the Avalonia app: it loads its XAML, then on a desktop lifetime opens the main window
 * with a fresh view model. Static members hold process-wide flags.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using VelleRen.Views;
using VelleRen.ViewModels;


namespace VelleRen;

public partial class App :Avalonia.Application
{
    /// <summary>
    /// Main sets this when --demo is passed, and export then stops after 20 items per folder.
    /// </summary>
    public static bool IsDemo;
    public static bool IsPersonalLicense;
    public static TopLevel? TopLevel { get; set; }
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime  ClassicLifetime)
        {
            ClassicLifetime.MainWindow = new MainWindow
            {
                DataContext = new MainWindowViewModel(),
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
