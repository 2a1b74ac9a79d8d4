/*
 * Exports the messages held by an export view model into a single mbox file and builds the window
 * that shows the export's progress. ExportSelectedMsgToMbox writes each message on a background
 * task, appends its outcome to the log at LogFilePath, and reports progress by updating view-model
 * properties on the UI thread. BuildLayout binds the progress bar and text blocks to those same
 * properties by name, so the DataContext has to expose ProgressMaximum, ProgressValue,
 * CurrentFolderName and ExportCompleted for the display to move. The Abort button cancels the
 * shared cts and marks the view model as cancelled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Domino;
using VelleRen.Helpers;
using VelleRen.Helpers.Enums;
using VelleRen.Models;
using VelleRen.ViewModels;
using VelleRen.Views;
using System;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace VelleRen;

public partial class ProgressWindow : Window
{
    /// <summary>
    /// Writes every message in viewModel.Messages into one new file under nordeLixdir. It counts
    /// successes and failures and logs a summary line at the end. A cancelled token is rethrown to
    /// the caller, and the summary is then skipped.
    /// </summary>
    public async Task ExportSelectedMsgToMbox(string nordeLixdir,
                                               ExportProgressViewModel viewModel,
                                               CancellationToken token)
    {
        int msgCount = 0;
        int failed = 0;

        string s1 = "Search Result";
        // The name includes a stamp accurate to the second, so exports started in different
        // seconds write to different files.
        string timestamp = DateTime.Now.ToString("yyMMdd_HHmmss");

        // This is a file path, e.g. "Search Result_<timestamp>.mbox" inside nordeLixdir.
        string folderPath = Path.Combine(nordeLixdir, s1 + "_" + timestamp + ".mbox");

        using (StreamWriter sw = new StreamWriter(LogFilePath, true))
        {
            sw.WriteLine(DateTime.Now.ToString() + $":: [ Starting Export into:{s1} ...]");
        }

        try
        {
            // The value is reset before the new maximum is set, so the bar starts empty for this
            // run. The await makes sure the reset is applied before any progress increments.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                viewModel.ProgressMaximum = 0;
                viewModel.ProgressValue = 0;
                viewModel.ProgressMaximum = viewModel.Messages.Count;
            }, DispatcherPriority.Background);

            // The await inside the using block keeps the writer open until the whole loop has
            // finished.
            using (var writer = new Aspose.Email.Storage.Mbox.MboxrdStorageWriter(folderPath, false))
            {
                // Converting and writing run off the UI thread. Each progress update is awaited,
                // so the loop never runs ahead of the display.
                await Task.Run(async () =>
                {
                    foreach (var msg in viewModel.Messages)
                    {
                        // Cancellation is checked only between messages, so a message that is
                        // already being written is finished first.
                        token.ThrowIfCancellationRequested();
                        // A message that fails to convert or write is logged and counted, and the
                        // loop goes on with the next one.
                        try
                        {
                            writer.WriteMessage(msg.ToMailMessage(new Aspose.Email.Mapi.MailConversionOptions { ConvertAsTnef = false }));
                            msgCount++;
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                            {
                                sw.WriteLine(DateTime.Now.ToString() + "::  Message: " + msg.Subject + ", Error : " + ex.Message);
                            }
                        }
                        // Progress also advances for messages that failed, so with no cancellation
                        // ProgressValue ends equal to Messages.Count.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.CurrentFolderName = $"{s1}/{msg.Subject}";
                            viewModel.ProgressValue++;
                        }, DispatcherPriority.Background);
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
            // The exception is rethrown only when this token is the one that was cancelled. Any
            // other OperationCanceledException is swallowed, and the summary below is still
            // written.
            token.ThrowIfCancellationRequested();
        }
        catch (Exception ex)
        {
            // An error outside a single message, such as creating the file, ends the export and
            // counts as one failure.
            failed++;
            using (StreamWriter sw = new StreamWriter(LogFilePath, true))
            {
                sw.WriteLine(DateTime.Now.ToString() + "::  Message: " + ex.Message);
            }
        }

        // On success or a general error, msgCount plus failed gives the total. For example, 10
        // messages with 2 conversion errors log Exported = 8 and Failed = 2.
        using (StreamWriter sw = new StreamWriter(LogFilePath, true))
        {
            sw.WriteLine(DateTime.Now.ToString() + $"::  Folder : {s1}, Items: Exported Successfuly = {msgCount}, Failed = {failed}");
        }
    }

    /// <summary>
    /// Builds the UI in code rather than loading markup. Passing false leaves the window without
    /// content.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            BuildLayout();
        }
    }

    private void BuildLayout()
    {
        Width = 500;
        CanResize = false;
        SizeToContent = SizeToContent.Height;
        // The client area extends into the border-only frame, so the header row below stands in
        // for a title bar and supplies its own close button.
        ExtendClientAreaToDecorationsHint = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://VelleRen/Assets/Images/nordelix.ico")));
        WindowDecorations = WindowDecorations.BorderOnly;
        Opened += Window_Opened;
        Title = "Progress";

        var logoImage = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://VelleRen/Assets/Images/nordelix.ico"))),
            Width = 20,
            Margin = new Thickness(0, 0, 5, 0)
        };

        var titleText = new TextBlock
        {
            Text = "Export Progress",
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titleText, 1);

        var closeIcon = new PathIcon
        {
            Width = 12,
            Opacity = 0.8
        };
        // If the resource is missing or is not a Geometry, the close button shows an empty icon.
        if (this.TryFindResource("DismissRegular", out var dismissIcon) && dismissIcon is Geometry dismissGeometry)
        {
            closeIcon.Data = dismissGeometry;
        }

        var closeButton = new Button
        {
            Width = 35,
            Height = 35,
            CornerRadius = new CornerRadius(17.5),
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = Brushes.Transparent,
            Content = closeIcon
        };
        closeButton.Click += CloseButton_Click;
        Grid.SetColumn(closeButton, 2);

        // The columns hold the logo in column 0 (its default, with no column set), the stretching
        // title in column 1 and the close button in column 2.
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 0, 0, 10)
        };
        Grid.SetRow(headerGrid, 0);
        headerGrid.Children.Add(logoImage);
        headerGrid.Children.Add(titleText);
        headerGrid.Children.Add(closeButton);

        var folderText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Height = 35,
            Margin = new Thickness(0, 0, 0, 5)
        };
        // These bindings resolve against the window's DataContext, which is the view model that
        // the export updates.
        folderText.Bind(TextBlock.TextProperty, new Binding("CurrentFolderName"));

        SplitProgress = new ProgressBar
        {
            Name = "SplitProgress",
            Minimum = 0,
            Height = 20,
            Margin = new Thickness(0, 0, 0, 5)
        };
        SplitProgress.Bind(ProgressBar.MaximumProperty, new Binding("ProgressMaximum"));
        SplitProgress.Bind(ProgressBar.ValueProperty, new Binding("ProgressValue"));

        var statusText = new TextBlock
        {
            Margin = new Thickness(0, 5, 0, 5)
        };
        // This text stays empty until something sets ExportCompleted, which the abort handler
        // does.
        statusText.Bind(TextBlock.TextProperty, new Binding("ExportCompleted"));

        var abortButton = new Button
        {
            Content = "Abort",
            HorizontalAlignment = HorizontalAlignment.Right
        };
        abortButton.Classes.Add("primaryButton");
        abortButton.Click += AbortBtn_Click;

        var contentPanel = new StackPanel();
        Grid.SetRow(contentPanel, 1);
        contentPanel.Children.Add(folderText);
        contentPanel.Children.Add(SplitProgress);
        contentPanel.Children.Add(statusText);
        contentPanel.Children.Add(abortButton);

        var mainGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        mainGrid.Children.Add(headerGrid);
        mainGrid.Children.Add(contentPanel);

        var border = new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(20),
            Child = mainGrid
        };
        // The border covers the whole window content, so a press anywhere in it reaches
        // Border_PointerPressed.
        border.PointerPressed += Border_PointerPressed;

        Content = border;
    }

    #region Event Handlers

    private async void AbortBtn_Click(object? sender, RoutedEventArgs e)
    {
        // Nothing happens unless the user confirms, since only an Ok result goes on to cancel.
        var ans = await MessageBox.ShowAsync(HostWindow, $"Are you sure you want to abort the migration?", "Message",
                true, "Yes");

        if (ans == MessageBox.MessageBoxResult.Ok)
        {
            // The cancel is issued before the DataContext check, so it happens even when the
            // status fields cannot be set.
            cts.Cancel();

            if (DataContext is ExportProgressViewModel progressViewModel)
            {
                Error = "Cancelled by the User!";
                progressViewModel.ExportCompleted = "Aborting...";
                progressViewModel.IsCancelled = true;
            }
        }
    }

    #endregion

}
