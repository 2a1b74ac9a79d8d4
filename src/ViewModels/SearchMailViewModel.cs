/*
 * Searches the mail folders of Notes databases chosen in a tree, converts each document to a MAPI
 * message and lists those that pass the filter fields. SearchCommand walks each top-level node,
 * opens a session and database for its file, and hands them down to ProcessNodeAsync.
 * ProcessNodeAsync recurses through child folders and calls IsAMatch for each message. Matches and
 * status text are pushed to the UI thread. Each search sets the shared cancellation source that
 * StopCommand cancels, and ClearFilterCommand resets the filter fields and results.
 */
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Domino;
using VelleRen.Helpers;
using VelleRen.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace VelleRen.ViewModels
{
    public partial class SearchMailViewModel : ViewModelBase
    {
        /// <summary>
        /// The toolkit generates a notifying property from each [ObservableProperty] field, such as
        /// IsLoading from isLoading, and the code below reads and writes those properties rather
        /// than the fields.
        /// </summary>
        [ObservableProperty]
        public bool isLoading = false;

        [ObservableProperty]
        public bool isAllChecked = true;

        [ObservableProperty]
        public bool isChecked = false;

        /// <summary>
        /// IsReadChecked and IsUnreadChecked each narrow IsAMatch; with both set no message can
        /// pass, because every message is either read or not.
        /// </summary>
        [ObservableProperty]
        public bool isReadChecked = false;

        [ObservableProperty]
        public bool isUnreadChecked = false;

        [ObservableProperty]
        public bool isHasAttachmentChecked = false;

        [ObservableProperty]
        public string from;

        [ObservableProperty]
        public string to;

        [ObservableProperty]
        public string subject;

        /// <summary>
        /// Comma-separated words; a message passes if any one of them appears in its body or
        /// subject.
        /// </summary>
        [ObservableProperty]
        public string hasWords;

        [ObservableProperty]
        public bool hasAttachment;

        [ObservableProperty]
        private bool selectAll;

        /// <summary>
        /// The code reads File on the top-level nodes and EntryIdString on their descendants.
        /// </summary>
        public ObservableCollection<TreeNode> Nodes { get; }

        [ObservableProperty]
        private bool isCountVisible = false;

        [ObservableProperty]
        private string itemsCount = "";

        [ObservableProperty]
        public DateTimeOffset? startDate = null;

        [ObservableProperty]
        public DateTimeOffset? endDate = null;

        public ObservableCollection<MapiMessage> Messages { get; set; } = new ObservableCollection<MapiMessage>();
        public ObservableCollection<SearchMessageInfo> FilteredMessages { get; set; } = new ObservableCollection<SearchMessageInfo>();

        /// <summary>
        /// Replaced at the start of every search, so StopCommand cancels whichever search is
        /// current.
        /// </summary>
        private CancellationTokenSource cts;

        public SearchMailViewModel(ObservableCollection<TreeNode> nodes)
        {
            Nodes = nodes;
        }

        /// <summary>
        /// Runs when SelectAll changes and copies the value to each message listed at that moment;
        /// messages added later keep their own IsChecked.
        /// </summary>
        partial void OnSelectAllChanged(bool value)
        {
            foreach (SearchMessageInfo message in FilteredMessages)
            {
                message.IsChecked = value;
            }
        }

        [RelayCommand]
        public async Task SearchCommand()
        {
            string failure = "";
            try
            {
                cts = new CancellationTokenSource();
                IsLoading = true;
                // Resetting SelectAll before Clear lets the hook uncheck the old results, so the
                // box starts unchecked for the new list.
                SelectAll = false;
                FilteredMessages.Clear();
                foreach (TreeNode node in Nodes)
                {
                    // A new session is created and initialized for each top-level node; if the
                    // class id yields no type, the NotesSession type is used directly.
                    Type sessionType = Type.GetTypeFromCLSID(new Guid("29131539-2EED-1069-BF5D-00DD011186B7")) ?? typeof(NotesSession);
                    var session = (NotesSession)Activator.CreateInstance(sessionType);
                    session.Initialize("");
                    NSFUtility nsf = new NSFUtility(session);
                    NotesDatabase nsfDatabase = session.GetDatabase("", node.File, false);
                    // Only the children are passed on, so the top-level node's own check state is
                    // not looked at here.
                    foreach (TreeNode childNode in node.Nodes)
                    {
                        IsCountVisible = true;
                        await ProcessNodeAsync(nsf, nsfDatabase, childNode, cts.Token);
                    }
                }


            }
            catch (OperationCanceledException)
            {
                // Normal cancellation, ignore
            }
            catch (Exception ex)
            {
                // A file that cannot be opened ends the search; the count line tells why.
                failure = " " + ex.Message;
                IsCountVisible = true;
            }
            // This runs after normal completion, cancellation and failure, so a stopped search
            // still reports how many messages it found so far.
            IsLoading = false;
            // With 3 matches and a failure message "x", this shows "3 Messages Found. x"; the
            // leading space stored in failure separates the two parts.
            ItemsCount = $"{FilteredMessages.Count} Messages Found.{failure}";
        }

        /// <summary>
        /// Searches this folder only if it is checked and has an entry id. It then recurses into
        /// every child whatever that child's state, so a checked folder under an unchecked one is
        /// still searched. The same session utility and database are reused down the whole branch.
        /// </summary>
        private async Task ProcessNodeAsync(NSFUtility nsf, NotesDatabase nsfDatabase, TreeNode node, CancellationToken token)
        {
            // Counts the matches in this folder only; it restarts at zero on each call.
            int count = 0;
            if (node.IsChecked)
            {
                if (!string.IsNullOrWhiteSpace(node.EntryIdString))
                {
                    try
                    {

                        // Get The view for folder select
                        NotesView folder = nsfDatabase.GetView(node.EntryIdString);
                        NotesDocument Message = folder.GetFirstDocument();
                        while (Message != null)
                        {
                            token.ThrowIfCancellationRequested();
                            try
                            {
                                NotesDocument doc = Message; // capture reference

                                // Offload heavy conversion to background thread
                                var msg = await Task.Run(() => nsf.ToMapiMessage(doc));

                                // Update status label on UI thread
                                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => ItemsCount = $" Searching in {node.Name} {count}/{node.Count}", Avalonia.Threading.DispatcherPriority.Background);

                                // If it passes filter, add to UI list
                                if (IsAMatch(msg))
                                {
                                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        // Each result stores the database and the document's
                                        // universal id alongside the converted message.
                                        FilteredMessages.Add(new SearchMessageInfo(msg) { Database = nsfDatabase, Unid = doc.UniversalID });
                                    }, Avalonia.Threading.DispatcherPriority.Background);

                                    // Incremented after the add, so the status line shown for the
                                    // next document includes this match. The x/y text therefore
                                    // reads as matches so far against node.Count.
                                    count++;
                                }
                            }
                            catch (Exception)
                            {
                                // A message that cannot be converted or matched is skipped; the
                                // rest of the folder is still searched.
                            }
                            finally
                            {
                                // Fetching the next document in finally means a document that
                                // throws still advances the loop instead of being retried forever.
                                Message = folder.GetNextDocument(Message);
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception)
                    {
                        // ignore a folder that cannot be opened
                    }
                }
            }
            foreach (TreeNode childNode in node.Nodes)
            {
                await ProcessNodeAsync(nsf, nsfDatabase, childNode, token);
            }
        }

        /// <summary>
        /// Puts every filter back to its starting value, empties the results and hides the count
        /// line. It does not touch the cancellation source.
        /// </summary>
        [RelayCommand]
        public void ClearFilterCommand()
        {
            From = string.Empty;
            To = string.Empty;
            Subject = string.Empty;
            HasWords = string.Empty;
            StartDate = null;
            EndDate = null;
            FilteredMessages.Clear();
            IsHasAttachmentChecked = false;
            IsAllChecked = true;
            IsReadChecked = false;
            IsUnreadChecked = false;
            SelectAll = false;
            IsCountVisible = false;
        }

        [RelayCommand]
        public void StopCommand()
        {
            // Does nothing before the first search, when no source exists yet.
            cts?.Cancel();
        }

        /// <summary>
        /// True if the node or any descendant at any depth is checked, such as an unchecked folder
        /// whose grandchild is checked.
        /// </summary>
        public bool IsNodeChecked(TreeNode node)
        {
            return node.IsChecked || node.Nodes.Any(IsNodeChecked);
        }

        public bool IsAnyNodeChecked(ObservableCollection<TreeNode> nodes)
        {
            // Runs the same depth-first test over a collection; an empty collection gives false.
            return nodes.Any(node => node.IsChecked || IsAnyNodeChecked(node.Nodes));
        }

        /// <summary>
        /// Every filter that is set must pass. Within From, To and HasWords, any one listed term is
        /// enough. A null message never matches.
        /// </summary>
        public bool IsAMatch(MapiMessage message)
        {
            if (message == null)
                return false;

            bool isRead = message.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ);

            if (IsReadChecked && !isRead)
                return false;

            if (IsUnreadChecked && isRead)
                return false;


            // From
            if (!string.IsNullOrEmpty(From))
            {
                // "alice; bob;" is trimmed to "alice; bob" and split into "alice" and " bob". Each
                // term is trimmed again, and the sender passes if its address or name contains
                // either one, ignoring case.
                var fromAddresses = From.Trim(';', ' ').Split(';', StringSplitOptions.RemoveEmptyEntries);
                if (fromAddresses.Length > 0)
                {
                    string senderEmail = message.SenderEmailAddress ?? string.Empty;
                    string senderName = message.SenderName ?? string.Empty;
                    bool fromMatch = fromAddresses.Any(addr =>
                        senderEmail.Contains(addr.Trim(), StringComparison.OrdinalIgnoreCase) ||
                        senderName.Contains(addr.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (!fromMatch)
                        return false;
                }
            }

            // To
            if (!string.IsNullOrEmpty(To))
            {
                var toAddresses = To.Trim(';', ' ').Split(';', StringSplitOptions.RemoveEmptyEntries);
                if (toAddresses.Length > 0)
                {
                    var recipients = message.Recipients;
                    bool toMatch = false;
                    // With no recipients toMatch stays false, so a set To filter rejects the
                    // message.
                    if (recipients != null && recipients.Count > 0)
                    {
                        toMatch = toAddresses.Any(addr =>
                            recipients.Any(r =>
                                (r.EmailAddress?.Contains(addr.Trim(), StringComparison.OrdinalIgnoreCase) ?? false) ||
                                (r.DisplayName?.Contains(addr.Trim(), StringComparison.OrdinalIgnoreCase) ?? false)
                            )
                        );
                    }
                    if (!toMatch)
                        return false;
                }
            }

            // Subject
            if (!string.IsNullOrWhiteSpace(Subject))
            {
                var subject = message.Subject ?? string.Empty;
                if (!subject.Contains(Subject.Trim(), StringComparison.OrdinalIgnoreCase))
                    return false;
            }



            // Has Words
            if (!string.IsNullOrEmpty(HasWords))
            {
                // Only commas split the words. Semicolons are stripped from the ends, but
                // "invoice;urgent" stays a single word.
                var hasWordsList = HasWords.Trim(',', ' ', ';').Split(',', StringSplitOptions.RemoveEmptyEntries);
                if (hasWordsList.Length > 0)
                {
                    var body = message.Body ?? string.Empty;
                    var subject = message.Subject ?? string.Empty;
                    // The space keeps the end of the body and the start of the subject from
                    // running together into one word.
                    var searchText = body + " " + subject;
                    bool matchWords = hasWordsList.Any(word => searchText.Contains(word.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (!matchWords)
                        return false;
                }
            }

            // Has Attachment
            if (IsHasAttachmentChecked)
            {
                // Either the attachment flag or a non-empty attachment list is enough.
                if (!(message.Flags.HasFlag(MapiMessageFlags.MSGFLAG_HASATTACH) || (message.Attachments != null && message.Attachments.Count > 0)))
                    return false;
            }

            // Date
            if (StartDate != null)
            {
                // Both bounds are inclusive; the end date counts its whole day.
                if (message.DeliveryTime < StartDate.Value)
                    return false;
            }
            if (EndDate != null)
            {
                // Only the calendar dates are compared, so a message delivered late on the end day
                // still passes.
                if (message.DeliveryTime.Date > EndDate.Value.Date)
                    return false;
            }

            // Reached only when no set filter rejected the message, which includes the case where
            // no filter is set at all.
            return true;
        }
    }
}
