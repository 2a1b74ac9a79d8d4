using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace VelleRen.Views;

/// <summary>
/// A small modal message window with an OK button and, when asked for, a Cancel button.
/// </summary>
public partial class MessageBox : Window
{
    public enum MessageBoxResult
    {
        Ok,
        Cancel
    }

    /// <summary>The button the user chose; closing the window any other way counts as Cancel.</summary>
    public MessageBoxResult Result { get; private set; } = MessageBoxResult.Cancel;

    public MessageBox()
    {
        InitializeComponent();
    }

    private MessageBox(string? text, string? title, bool showCancel, string? okText) : this()
    {
        Title = string.IsNullOrEmpty(title) ? "Message" : title;
        MessageText.Text = text ?? string.Empty;
        OkButton.Content = string.IsNullOrEmpty(okText) ? "OK" : okText;
        CancelButton.IsVisible = showCancel;
    }

    /// <summary>Shows <paramref name="text"/> with an OK button.</summary>
    public static Task<MessageBoxResult> ShowAsync(Window? owner, string text, string title)
        => ShowAsync(owner, text, title, false, "OK");

    /// <summary>
    /// Shows <paramref name="text"/> with an OK button labelled <paramref name="okText"/> and, if
    /// <paramref name="showCancel"/>, a Cancel button. Modal to <paramref name="owner"/>; with no
    /// owner it is shown as a normal window and the task ends when it closes.
    /// </summary>
    public static Task<MessageBoxResult> ShowAsync(Window? owner, string text, string title, bool showCancel, string okText)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(() => ShowAsync(owner, text, title, showCancel, okText));
        return ShowCoreAsync(owner, text, title, showCancel, okText);
    }

    private static async Task<MessageBoxResult> ShowCoreAsync(Window? owner, string text, string title, bool showCancel, string okText)
    {
        var box = new MessageBox(text, title, showCancel, okText);
        if (owner is { IsVisible: true })
        {
            await box.ShowDialog(owner);
        }
        else
        {
            var closed = new TaskCompletionSource();
            box.Closed += (_, _) => closed.TrySetResult();
            box.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            box.Show();
            await closed.Task;
        }
        return box.Result;
    }

    private void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        Result = MessageBoxResult.Ok;
        Close();
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        Result = MessageBoxResult.Cancel;
        Close();
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Result = MessageBoxResult.Cancel;
        Close();
    }

    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }
}
