/*
 * Code-behind for a contacts view. Picking a folder in the tree reads that folder's documents from
 * a Domino database one at a time, converts each on a background thread, and adds it to the view
 * model on the UI thread. When the folder is done, the list is sorted by full name. The shared
 * _load counter makes an older load stop once a newer selection starts. Picking a list item sets
 * the view model's selected contact, and the buttons open dialogs or the guide in the browser.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelleRen.Helpers;
using VelleRen.Models;
using VelleRen.ViewModels;
using System.Diagnostics;

namespace VelleRen.Views;

public partial class ContactView : UserControl
{
    /// <summary>Counts folder loads; a load stops once a newer selection has started its own.</summary>
    private int _load;

    public ContactView()
    {
        InitializeComponent();
    }

    #region Navigation Button Event handled

    /// <summary>
    /// ShowDialog needs an owner window, so nothing opens if the top level is not a Window.
    /// </summary>
    private async void AboutButton_Click(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window mainWindow)
        {
            var aboutWindow = new AboutWindow();
            await aboutWindow.ShowDialog(mainWindow);
        }
    }

    private async void OfflineActivationButton_Click(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window mainWindow)
        {
            var aboutWindow = new OfflineLicenseWindow();
            await aboutWindow.ShowDialog(mainWindow);
        }
    }

    private void SoftwareGuideButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Open URL in default browser
            var psi = new ProcessStartInfo
            {
                FileName = "https://www.softwarevendor.example/pst-password-remover/how-it-works.php",
                UseShellExecute = true
            };
            // UseShellExecute lets the operating system open the address in the default browser;
            // any exception is caught and nothing is shown.
            Process.Start(psi);
        }
        catch (Exception)
        {
        }
    }

    #endregion Navigation Button Event handled

    private async void TreeView_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ContactViewModel viewModel)
        {
            // Takes a number for this load. For example, a first selection gets 1; a second
            // selection raises _load to 2, so the first loop sees 1 != 2 and stops.
            int load = ++_load;
            viewModel.IsLoading = true;
            // Clears the old results before reading, so the list never mixes two folders.
            viewModel.Contacts.Clear();
            viewModel.FilteredContacts.Clear();
            viewModel.SelectedContact = null;

            // A node with no entry id loads nothing, but still reaches UpdateContacts and turns
            // IsLoading off.
            if (ContactsFolderTree.SelectedItem is TreeNode node && !string.IsNullOrEmpty(node.EntryIdString))
            {
                var _dominoSession = new Domino.NotesSession();
                _dominoSession.Initialize("");
                var NSFUtility = new NSFUtility(_dominoSession);
                Domino.NotesDatabase _database = _dominoSession.GetDatabase("", node.File, false);
                Domino.NotesView folder = _database.GetView(node.EntryIdString);

                Domino.NotesDocument Message = folder.GetFirstDocument();

                while (Message != null && load == _load)
                {
                    try
                    {
                        // Move heavy conversion to background thread
                        var contact = await Task.Run(() => NSFUtility.ToMapiContact(Message));
                        // Then update UI-bound model
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            // Checked again because a newer selection may have started during the
                            // background conversion.
                            if (load == _load)
                                viewModel.Contacts.Add(ContactInfo.FromMapiMessage(contact));
                        }, Avalonia.Threading.DispatcherPriority.Background);
                    }
                    catch (Exception)
                    {
                        // A document that cannot be read as a contact is left out of the list.
                    }
                    finally
                    {
                        // Runs in finally so a document that fails to convert still moves the loop
                        // forward instead of retrying it forever.
                        Message = folder.GetNextDocument(Message);
                    }
                }
                // A stale load returns here without sorting or clearing IsLoading, leaving those
                // steps to the newer load.
                if (load != _load)
                    return;
                // Sorts once at the end instead of on each insert.
                viewModel.Contacts = new System.Collections.ObjectModel.ObservableCollection<ContactInfo>(viewModel.Contacts.OrderBy(c => c.FullName));
            }

            viewModel.UpdateContacts();
            viewModel.IsLoading = false;
        }
    }

    private void ListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ContactViewModel viewModel)
        {
            try
            {
                // Only a ContactInfo item is taken; clearing the selection leaves the previous
                // SelectedContact in place.
                if (ContactListView.SelectedItem is ContactInfo contact)
                {
                    viewModel.SelectedContact = contact;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
