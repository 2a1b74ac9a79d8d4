using System.Reflection;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace VelleRen.Views;

/// <summary>Shows the program's name and version.</summary>
public partial class AboutWindow : Window
{
    /// <summary>The program's name.</summary>
    public string ProductName { get; } = "VelleRen";

    /// <summary>"Version x.y.z", read from the program's assembly.</summary>
    public string VersionText { get; } = "Version " + GetVersion();

    public AboutWindow()
    {
        InitializeComponent();
        DataContext = this;
    }

    /// <summary>
    /// The informational version of the assembly this window lives in (the program), without a
    /// "+commit" suffix; the assembly version when there is none.
    /// </summary>
    private static string GetVersion()
    {
        var assembly = typeof(AboutWindow).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            int plus = informational.IndexOf('+');
            return plus > 0 ? informational[..plus] : informational;
        }
        return assembly.GetName().Version?.ToString(3) ?? "1.0.0";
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
