/*
 * Takes a licence key and activates it online through the licensing library, off the UI thread. On
 * success the window closes with Result Ok. An empty key, a refused key or an exception is shown
 * in a message box, and the window stays open for another try.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TreeksLicensingLibrary2;
using VelleRen.Helpers.Enums;

namespace VelleRen.Views;

/// <summary>
/// Online activation with a licence key. <see cref="Result"/> is Ok only after a successful
/// activation; a refused key is reported and the window stays open.
/// </summary>
public partial class ActivateWindow : Window
{
    private readonly TLLInterface? _tlli;

    public DialogResult Result { get; private set; } = DialogResult.Cancel;

    public ActivateWindow()
    {
        InitializeComponent();
    }

    public ActivateWindow(TLLInterface tlli) : this()
    {
        _tlli = tlli;
    }

    private async void ActivateButton_Click(object? sender, RoutedEventArgs e)
    {
        string key = LicenseKeyBox.Text?.Trim() ?? string.Empty;
        if (key.Length == 0)
        {
            await MessageBox.ShowAsync(this, "Please enter your licence key.", "Activate");
            LicenseKeyBox.Focus();
            return;
        }

        // Without a licence object from the caller, one is made from the program's init chunk.
        var tlli = _tlli ?? new TLLInterface(Helpers.TLLIntegrationHelper.InitChunk);
        // The button stays disabled while the request runs so a second click can't start another
        // activation; the finally block re-enables it.
        ActivateButton.IsEnabled = false;
        try
        {
            var result = await Task.Run(() => tlli.ActivateOnline(key));
            if (result.Success)
            {
                Result = DialogResult.Ok;
                Close();
                return;
            }
            await MessageBox.ShowAsync(this, result.Message, "Activate");
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(this, ex.Message, "Error");
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Result = DialogResult.Cancel;
        Close();
    }

    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }
}
