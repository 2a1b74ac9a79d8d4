/*
 * Collects an Exchange server URL, e-mail and password and connects on a background thread. On
 * success it stores the entered values and the client, then closes with Result Ok. On failure the
 * error is shown and the window stays open.
 */
using Aspose.Email.Clients.Exchange.WebService;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VelleRen.Helpers.Enums;

namespace VelleRen.Views;

/// <summary>
/// Exchange (EWS) login: server URL, e-mail and password. On Login it connects through
/// <see cref="EWSClient.GetEWSClient(string, string, string)"/>; a failure is shown and the
/// window stays open.
/// </summary>
public partial class ExchangeLoginWindow : Window
{
    public DialogResult Result { get; private set; } = DialogResult.Cancel;

    /// <summary>The connected client; set when <see cref="Result"/> is Ok.</summary>
    public IEWSClient Client { get; private set; } = null!;

    public string Server { get; private set; } = string.Empty;

    public string Email { get; private set; } = string.Empty;

    public string Password { get; private set; } = string.Empty;

    public ExchangeLoginWindow()
    {
        InitializeComponent();
    }

    private async void LoginButton_Click(object? sender, RoutedEventArgs e)
    {
        string server = ServerBox.Text?.Trim() ?? string.Empty;
        string email = EmailBox.Text?.Trim() ?? string.Empty;
        // Unlike the server and e-mail, the password is not trimmed.
        string password = PasswordBox.Text ?? string.Empty;
        if (server.Length == 0 || email.Length == 0 || password.Length == 0)
        {
            await MessageBox.ShowAsync(this, "Please fill in the server URL, e-mail and password.", "Message");
            return;
        }

        // The button is disabled during the connect so repeated clicks can't start parallel
        // logins.
        LoginButton.IsEnabled = false;
        try
        {
            var client = await Task.Run(() => EWSClient.GetEWSClient(server, email, password));
            // The properties are set only after the connection succeeds, so a failed attempt
            // leaves them as they were.
            Server = server;
            Email = email;
            Password = password;
            Client = client;
            Result = DialogResult.Ok;
            Close();
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(this, ex.Message, "Error");
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        // Closing without logging in leaves Client unset.
        Result = DialogResult.Cancel;
        Close();
    }

    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }
}
