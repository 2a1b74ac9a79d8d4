/*
 * Drives a mail pane that shows a folder tree built from NSF files, a paged, filtered list of
 * messages grouped by date, and a web view for the selected message. Changing the filter text,
 * toggling the sort or clearing the filters goes through FilterMessages. It cancels the running
 * load, resets the paging state and reloads the first page while holding a one-slot semaphore.
 * LoadMoreCommand appends later pages under the same semaphore. Each page is read on a background
 * task that opens its own Notes session, walks the selected view from LoadIndex and keeps up to 20
 * converted messages that pass the filter. These are mapped to MessageInfo, sorted by delivery
 * time and interleaved with date headers.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Aspose.Email;
using Aspose.Email.Mapi;
using VelleRen.Models;
using VelleRen.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelleRen.Views;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia;
using VelleRen.Helpers;
using System.Collections.Generic;
using Avalonia.Collections;
using System.Threading;

namespace VelleRen.ViewModels
{
    public partial class MailViewModel : ViewModelBase
    {
        public readonly INSFDataService _nsfDataService;
        public readonly ISettingsService _settingsService;
        /// <summary>
        /// Shared by page loads, which capture its token before starting. FilterMessages cancels it
        /// and puts in a new one, so a page still scanning for the old query stops and its result
        /// is dropped.
        /// </summary>
        public CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Replaced on every filter-text change, so only the delay started by the latest change can
        /// go on to reload.
        /// </summary>
        private CancellationTokenSource _filterDebounce = new CancellationTokenSource();
        /// <summary>
        /// Lets only one load at a time change LoadIndex, FilteredMessages and _currentGroupLabel.
        /// FilterMessages waits for it, while LoadMoreCommand gives up if it is taken.
        /// </summary>
        public readonly SemaphoreSlim _loadSemaphore = new(1, 1);
        /// <summary>
        /// Position in the view where the next page resumes scanning; FilterMessages resets it to
        /// 1. In descending order the first page ignores it, starts at the last entry and counts
        /// down.
        /// </summary>
        public int LoadIndex { get; set; } = 1;

        [ObservableProperty]
        private bool _isDemo;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        public bool _hasMessages;

        [ObservableProperty]
        private bool _isFoldersPaneOpen = true;

        [ObservableProperty]
        private TreeNode _selectedNode;

        [ObservableProperty]
        private MessageInfo _selectedMessage;

        [ObservableProperty]
        private EmailColorMapper _colorMapper = new EmailColorMapper();

        [ObservableProperty]
        private NativeWebView _mailViewer;

        [ObservableProperty]
        private string _filterText = "";

        [ObservableProperty]
        private bool _filterRead;

        [ObservableProperty]
        private bool _filterUnread;

        [ObservableProperty]
        private bool _filterHasAttachments;

        [ObservableProperty]
        private bool _isReadChecked;

        [ObservableProperty]
        private bool _isUnreadChecked;

        [ObservableProperty]
        private bool _isHasAttachmentsChecked;

        public ObservableCollection<Aspose.Email.Attachment> Attachments { get; set; } = new();

        public ObservableCollection<TreeNode> Nodes { get; set; } = new();

        public ObservableCollection<MessageInfo> Messages { get; set; } = new();

        /// <summary>
        /// Holds MessageInfo items mixed with GroupHeaderItem entries in display order. Pages are
        /// appended to it, and only FilterMessages clears it.
        /// </summary>
        public AvaloniaList<object> FilteredMessages { get; set; } = new();

        /// <summary>
        /// Label of the last header emitted. It is kept across pages, so a page that continues the
        /// previous page's date group adds no second header.
        /// </summary>
        private string _currentGroupLabel = "";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SortTooltip))]
        private bool _isSortDescending = true;

        public string SortTooltip => IsSortDescending
            ? "Sorted: Newest first (click to sort oldest first)"
            : "Sorted: Oldest first (click to sort newest first)";

        public MailViewModel(INSFDataService nsfDataService, ISettingsService settingsService)
        {
            _nsfDataService = nsfDataService;
            _settingsService = settingsService;
            // This handler is removed again in Dispose.
            Application.Current.ActualThemeVariantChanged += OnThemeChanged;
            InitializeMailViewer();
        }

        public async Task LoadMoreCommandInternal()
        {
            var nodeFile = SelectedNode?.File;
            var nodeEntryId = SelectedNode?.EntryIdString;

            if (SelectedNode == null || string.IsNullOrEmpty(nodeEntryId))
                return;

            // Everything the background task needs is copied to locals here, so the task never
            // reads properties that the UI thread may change while it runs.
            var loadIndex = LoadIndex;
            // An empty list marks the first page, and only then does descending order jump to the
            // end of the view.
            var firstPage = FilteredMessages.Count == 0;
            var sortDescending = IsSortDescending;
            var isReadChecked = IsReadChecked;
            var isUnreadChecked = IsUnreadChecked;
            var isHasAttachmentsChecked = IsHasAttachmentsChecked;
            var filterText = FilterText ?? "";
            // When no filter is set, the loop accepts every converted document without calling
            // FilterQueryStatic.
            var hasFilter = isReadChecked || isHasAttachmentsChecked || isUnreadChecked || !string.IsNullOrEmpty(filterText);
            var token = cancellationTokenSource.Token;

            IsLoading = true;

            try
            {
                var (pageItems, nextIndex) = await Task.Run(() =>
                {
                    // A new session and database handle are created for each page, on the
                    // thread-pool thread that uses them.
                    var session = new Domino.NotesSession();
                    session.Initialize("");

                    var util = new Helpers.NSFUtility(session);
                    var db = session.GetDatabase("", nodeFile, false);

                    var nView = db.GetView(nodeEntryId);

                    int idx = loadIndex;
                    // Example: for a view of 500 entries sorted descending, the first page starts
                    // at 500. If the first 20 scanned all pass, it returns 480, and the next page
                    // starts there.
                    if (firstPage && sortDescending)
                        idx = nView.AllEntries.Count;

                    int loaded = 0;
                    var localList = new List<(MapiMessage msg, int idx)>();
                    var nDoc = nView.GetNthDocument(idx);

                    // Stops after 20 accepted messages, at the end of the view, or on
                    // cancellation. With a narrow filter it may scan many documents and still end
                    // with fewer than 20.
                    while (loaded < 20 && nDoc != null && !token.IsCancellationRequested)
                    {
                        try
                        {
                            var msg = util.ToMapiMessage(nDoc);

                            // Checked again after the conversion, which can be slow, so a
                            // cancelled load adds no further message.
                            if (token.IsCancellationRequested)
                                break;

                            if (!hasFilter || FilterQueryStatic(msg, filterText, isReadChecked, isUnreadChecked, isHasAttachmentsChecked))
                            {
                                localList.Add((msg, idx));
                                loaded++;
                            }
                        }
                        catch (Exception)
                        {
                            // skip bad docs
                        }
                        finally
                        {
                            // idx counts every document scanned, not only the ones that pass the
                            // filter, so the returned index is where the next page resumes
                            // scanning. Advancing both in finally means a document that throws
                            // during conversion is still stepped past, instead of being retried
                            // forever, and idx stays on the same document as nDoc.
                            if (sortDescending) idx--; else idx++;
                            nDoc = sortDescending ? nView.GetPrevDocument(nDoc) : nView.GetNextDocument(nDoc);
                        }
                    }

                    // By now idx already points one step past the last scanned document.
                    return (localList, idx);
                }, token);

                // A cancelled result is thrown away without touching LoadIndex or the list,
                // because FilterMessages has already reset them for the new query.
                if (token.IsCancellationRequested)
                {
                    IsLoading = false;
                    return;
                }

                LoadIndex = nextIndex;

                // Ensure MessageInfo
                var messages = new List<MessageInfo>(pageItems.Count);
                foreach (var (n, idxLocal) in pageItems)
                {
                    // Null text fields become empty strings and an empty subject becomes a
                    // placeholder. HasAttachment counts only non-inline attachments, which is the
                    // same test the attachment filter uses.
                    messages.Add(new MessageInfo
                    {
                        SenderName = n.SenderName ?? "",
                        SenderEmail = n.SenderEmailAddress ?? "",
                        DisplayTo = n.DisplayTo ?? "",
                        Subject = string.IsNullOrEmpty(n.Subject) ? "(no subject)" : n.Subject,
                        Index = idxLocal,
                        Body = n.Body ?? "",
                        BodyHtml = n.BodyHtml ?? "",
                        DateTime = n.DeliveryTime,
                        HasAttachment = n.Attachments?.Any(a => !a.IsInline) ?? false,
                        Attachments = n.Attachments?.ToList() ?? new List<MapiAttachment>(),
                        RandomColor = ColorMapper.GetColorForEmail(n.SenderEmailAddress),
                        IsRead = n.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ)
                    });
                }

                // Sorting happens only within this page. Earlier pages stay in place, so across
                // page boundaries the order follows the scan through the view.
                var sorted = sortDescending
                    ? messages.OrderByDescending(m => m.DateTime)
                    : messages.OrderBy(m => m.DateTime);

                FilteredMessages.AddRange(BuildGroupedItems(sorted));

                // Every path, including the two exception handlers, clears IsLoading. Any other
                // exception leaves the list as it was before this page.
                IsLoading = false;
            }
            catch (OperationCanceledException)
            {
                IsLoading = false;
            }
            catch (Exception)
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        public async Task RemoveCommand(TreeNode rootNode)
        {
            // Only a node held directly in Nodes can be removed here, and a null argument does
            // nothing.
            if (rootNode != null)
            {
                Nodes.Remove(rootNode);
            }
        }

        /// <summary>
        /// Each call appends one root per NSF file, so opening several files gives several roots.
        /// The folders are fetched through the data service before NSFHelper turns them into tree
        /// nodes.
        /// </summary>
        public async Task PopulateTree(string nsfFilePath)
        {
            var emailFolders = await _nsfDataService.GetEmailFoldersAsync(nsfFilePath);

            var userFolders = await _nsfDataService.GetUserFoldersAsync(nsfFilePath);

            TreeNode root = await NSFHelper.PopulateTreeAsync(nsfFilePath, emailFolders);

            Nodes.Add(root);

            if (userFolders.Count() > 0)
            {
                TreeNode userNode = await NSFHelper.PopulateUserFoldersAsync(nsfFilePath, userFolders);

                // User folders are added as a single extra child under the file's root, after the
                // email folders.
                root.Nodes.Add(userNode);
            }

            if (root.Nodes.Count > 0)
            {
                // Prefers a child named Inbox, matched without regard to case, and falls back to
                // the first child.
                SelectedNode = root.Nodes.FirstOrDefault(n => n.Name.Equals("Inbox", StringComparison.OrdinalIgnoreCase)) ?? root.Nodes[0];
            }
        }

        [RelayCommand]
        public async Task FilterMessages()
        {
            // Cancelling first stops the loop of a running load. The new source ensures the next
            // load does not start out already cancelled.
            cancellationTokenSource.Cancel();
            cancellationTokenSource = new CancellationTokenSource();

            // Waits instead of skipping, so a filter change always reloads even while a LoadMore
            // page, which has just been told to stop, still holds the slot.
            await _loadSemaphore.WaitAsync();
            try
            {
                LoadIndex = 1;
                _currentGroupLabel = "";
                FilteredMessages.Clear();
                await LoadMoreCommandInternal();
            }
            finally
            {
                _loadSemaphore.Release();
            }

            // Set after the semaphore is released, from the first page only.
            HasMessages = FilteredMessages.Count > 0;
            if (HasMessages)
            {
                // OfType skips the group headers, so the first real message is selected.
                SelectedMessage = FilteredMessages.OfType<MessageInfo>().FirstOrDefault();
            }
        }

        /// <summary>
        /// Takes a flat list of MessageInfo and interleaves GroupHeaderItem
        /// entries whenever the date group changes.
        /// </summary>
        private List<object> BuildGroupedItems(IEnumerable<MessageInfo> messages)
        {
            var result = new List<object>();
            foreach (var m in messages)
            {
                var label = GetDateGroupLabel(m.DateTime);
                if (label != _currentGroupLabel)
                {
                    _currentGroupLabel = label;
                    result.Add(new GroupHeaderItem(label));
                }
                result.Add(m);
            }
            return result;
        }

        /// <summary>
        /// The checks run in order and the first match wins. Example: with today the 15th of a
        /// month, a message from 3 days ago is Last Week. One from 10 days ago is This Month. One
        /// from the 20th of the previous month is Last Month. One from the 10th of the previous
        /// month gets the month name and year in the current culture. A date after today gives a
        /// negative diff and lands in Last Week.
        /// </summary>
        private static string GetDateGroupLabel(DateTime dt)
        {
            var today = DateTime.Today;
            var diff = (today - dt.Date).Days;

            if (diff == 0) return "Today";
            if (diff == 1) return "Yesterday";
            if (diff <= 7) return "Last Week";
            if (dt.Month == today.Month && dt.Year == today.Year) return "This Month";
            if (dt >= today.AddMonths(-1).Date) return "Last Month";

            return dt.ToString("MMMM yyyy");
        }

        [RelayCommand]
        public async Task ToggleSort()
        {
            // SortTooltip is notified automatically through the attribute on the field.
            IsSortDescending = !IsSortDescending;
            await FilterMessages();
        }

        [RelayCommand]
        public async Task SearchMessagesAsync(object sender)
        {

        }

        [RelayCommand]
        public async Task ClearFiltersCommand(object sender)
        {
            FilterText = "";
            IsReadChecked = false;
            IsUnreadChecked = false;
            IsHasAttachmentsChecked = false;
            // FilterMessages reloads from page 1 with a fresh group label, as the quick filters'
            // Clear does.
            await FilterMessages();
        }

        [RelayCommand]
        public async Task LoadMoreCommand()
        {
            // Both guards return at once instead of queueing, so repeated requests during a load
            // are ignored rather than stacked.
            if (IsLoading)
                return;

            if (!_loadSemaphore.Wait(0))
                return;

            try
            {
                await LoadMoreCommandInternal();
            }
            finally
            {
                _loadSemaphore.Release();
            }
        }

        /// <summary>
        /// Every enabled criterion must pass. The text is a case-insensitive substring test against
        /// any of six address and subject fields, so "smith" matches a sender named "J. Smith". It
        /// uses no view-model state, so the background task can call it with the snapshot values.
        /// </summary>
        private static bool FilterQueryStatic(MapiMessage message, string filterText, bool isReadChecked, bool isUnreadChecked, bool isHasAttachmentsChecked)
        {
            if (!string.IsNullOrEmpty(filterText))
            {
                var textMatch = (message.SenderName?.Contains(filterText, StringComparison.OrdinalIgnoreCase) == true
                                || message.SenderEmailAddress?.Contains(filterText, StringComparison.OrdinalIgnoreCase) == true
                                || message.DisplayTo?.Contains(filterText, StringComparison.OrdinalIgnoreCase) == true
                                || message.Subject?.Contains(filterText, StringComparison.OrdinalIgnoreCase) == true
                                || message.DisplayCc?.Contains(filterText, StringComparison.OrdinalIgnoreCase) == true
                                || message.DisplayBcc?.Contains(filterText, StringComparison.OrdinalIgnoreCase) == true);
                if (!textMatch) return false;
            }

            if (isHasAttachmentsChecked)
            {
                if (!message.Attachments.Any(a => !a.IsInline))
                    return false;
            }

            // Read and Unread are each applied only when checked. The change handlers keep them
            // from both being checked at once.
            if (isReadChecked || isUnreadChecked)
            {
                var isRead = message.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ);
                if (isReadChecked && !isRead) return false;
                if (isUnreadChecked && isRead) return false;
            }

            return true;
        }

        /// <summary>
        /// The web view is created once. Its binding path is resolved against the control's data
        /// context, and the converter is looked up by key in the application resources.
        /// </summary>
        public void InitializeMailViewer()
        {
            // Create the WebView container
            MailViewer = new NativeWebView();

            var binding = new Avalonia.Data.Binding
            {
                Path = "SelectedMessage",
                Converter = Avalonia.Application.Current!
                    .FindResource("MailBodyThemeConverter") as IValueConverter
            };

            MailViewer.Bind(NativeWebView.SourceProperty, binding);
        }

        private void OnThemeChanged(object? sender, EventArgs e)
        {
            // The theme is updated first so that the colors recomputed below use it.
            ColorMapper.CurrentTheme = Application.Current.ActualThemeVariant;

            // Posted to the UI thread because RandomColor and the SelectedMessage notification
            // feed bindings.
            Dispatcher.UIThread.Post(() =>
            {
                foreach (var msg in Messages)
                {
                    msg.RandomColor = ColorMapper.GetColorForEmail(msg.SenderEmail);
                }

                if (SelectedMessage != null)
                {
                    // Raising a change of SelectedMessage, which the web view's source is bound
                    // to, makes it re-render the body with the theme converter.
                    OnPropertyChanged(nameof(SelectedMessage));
                }
            });
        }

        /// <summary>
        /// Debounces filter-text changes: waits 300 ms after the last keystroke
        /// before kicking off the actual filter, so the count label updates
        /// continuously as the user types without spawning a query per character.
        /// </summary>
        partial void OnFilterTextChanged(string value)
        {
            _filterDebounce.Cancel();
            _filterDebounce = new CancellationTokenSource();
            var token = _filterDebounce.Token;

            Task.Delay(300, token).ContinueWith(t =>
            {
                if (!t.IsCanceled)
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => FilterMessages());
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Enforces mutual exclusion between the Read and Unread checkboxes
        /// so both cannot be checked at the same time.
        /// </summary>
        partial void OnIsReadCheckedChanged(bool value)
        {
            if (value && IsUnreadChecked)
                IsUnreadChecked = false;
        }

        partial void OnIsUnreadCheckedChanged(bool value)
        {
            if (value && IsReadChecked)
                IsReadChecked = false;
        }

        /// <summary>
        /// Removing the handler from the application-wide event stops the application from keeping
        /// this view model reachable. Cancelling both sources stops a pending page load and a
        /// pending debounced reload.
        /// </summary>
        public void Dispose()
        {
            Application.Current.ActualThemeVariantChanged -= OnThemeChanged;
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
            _filterDebounce?.Cancel();
            _filterDebounce?.Dispose();
            _loadSemaphore?.Dispose();
        }
    }
}
