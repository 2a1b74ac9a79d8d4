using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TreeksLicensingLibrary2;
using VelleRen.Helpers;
using VelleRen.Helpers.Enums;

namespace VelleRen.Views;

/// <summary>
/// Offline activation: shows this machine's request code and takes an activation code.
/// <see cref="Result"/> is Ok only after a successful activation; a refused code is reported and
/// the window stays open.
/// </summary>
public partial class OfflineLicenseWindow : Window
{
    private readonly TLLInterface _tlli;

    public DialogResult Result { get; private set; } = DialogResult.Cancel;

    /// <summary>The request code to send for an activation code.</summary>
    public string RequestCode { get; }

    /// <summary>Without a licence object, one is made from the program's init chunk.</summary>
    public OfflineLicenseWindow() : this(new TLLInterface(TLLIntegrationHelper.InitChunk))
    {
    }

    public OfflineLicenseWindow(TLLInterface tlli)
    {
        _tlli = tlli ?? new TLLInterface(TLLIntegrationHelper.InitChunk);
        RequestCode = _tlli.GetRequestCode();
        InitializeComponent();
        DataContext = this;
    }

    private async void ActivateButton_Click(object? sender, RoutedEventArgs e)
    {
        string code = ActivationCodeBox.Text?.Trim() ?? string.Empty;
        if (code.Length == 0)
        {
            await MessageBox.ShowAsync(this, "Please enter the activation code.", "Offline activation");
            ActivationCodeBox.Focus();
            return;
        }

        ActivateButton.IsEnabled = false;
        try
        {
            var result = _tlli.ActivateOffline(code);
            if (result.Success)
            {
                Result = DialogResult.Ok;
                Close();
                return;
            }
            await MessageBox.ShowAsync(this, result.Message, "Offline activation");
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
