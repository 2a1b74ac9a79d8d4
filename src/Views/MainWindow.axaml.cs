using Avalonia.Controls;
using TreeksLicensingLibrary2;
using VelleRen.Helpers;

namespace VelleRen.Views;

public partial class MainWindow : Window
{
    /// <summary>The licence object; the activation windows use it.</summary>
    public TLLInterface tlli = new(TLLIntegrationHelper.InitChunk);
    /// <summary>True unless the licence is activated (or --demo was given).</summary>
    public bool IsDemo;
    /// <summary>Set after a successful activation, before the window closes.</summary>
    public bool Exit;

    public MainWindow()
    {
        IsDemo = App.IsDemo || !tlli.IsActivated();
        App.IsDemo = IsDemo;
        App.TopLevel = this;
        InitializeComponent();
    }
}
