/*
 * Holds the settings and observable progress state for one export run. One constructor takes a
 * checked folder tree with date-filter options, and the other takes an already chosen list of
 * messages. Both turn an empty format into "pst". Split size, archive, server and client settings
 * are plain properties assigned after construction. The toolkit-generated properties from the
 * observable fields raise change notifications for a bound progress view.
 */
using Aspose.Email.Clients.Exchange.WebService;
using Aspose.Email.Mapi;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using VelleRen.Helpers;
using VelleRen.Models;
using VelleRen.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Mail;

namespace VelleRen.ViewModels
{
    public partial class ExportProgressViewModel : ViewModelBase
    {
        public ExportProgressViewModel(ObservableCollection<TreeNode> nodes, string exportOptions, string destinationPath, 
            bool isDateFilterChecked, DateTimeOffset? startDate, DateTimeOffset? endDate, string namingConvention)
        {
            Nodes = nodes;
            // A null or empty option falls back to "pst", so ExportFormat is never empty here; for
            // example "" gives "pst" and "eml" stays "eml".
            ExportFormat = !string.IsNullOrEmpty(exportOptions) ? exportOptions : "pst";
            DestinationPath = destinationPath;
            IsDateFilterChecked = isDateFilterChecked;
            StartDate = startDate;
            EndDate = endDate;
            NamingConvention = namingConvention;
        }

        /// <summary>
        /// Here Nodes stays null, and IsDateFilterChecked, StartDate and EndDate keep their
        /// defaults of false, null and null.
        /// </summary>
        public ExportProgressViewModel(List<MapiMessage> messages, string exportFormat, string destinationPath, string namingConvention)
        {
            Messages = messages;
            ExportFormat = !string.IsNullOrEmpty(exportFormat) ? exportFormat : "pst";
            DestinationPath = destinationPath;
            NamingConvention = namingConvention;
        }

        public ObservableCollection<TreeNode> Nodes;

        /// <summary>
        /// The toolkit generates CurrentFolderName from this field, and only that generated
        /// property raises change notifications, so assigning the field directly updates no
        /// binding.
        /// </summary>
        [ObservableProperty]
        public string currentFolderName;

        [ObservableProperty]
        private string exportCompleted;

        /// <summary>
        /// Progress is expressed as ProgressValue against ProgressMaximum; both are long so large
        /// counts do not overflow an int.
        /// </summary>
        [ObservableProperty]
        private long progressValue;

        [ObservableProperty]
        private long progressMaximum;

        [ObservableProperty]
        private bool isRunning = false;

        [ObservableProperty]
        private bool isCancelled = false;

        public string ExportFormat { get; set; }

        public string NamingConvention { get; set; }

        public bool IsSeparatePst { get; set; } = false;

        public bool IsSplitPSTChecked { get; set; }

        public long FileSize { get; set; }

        public string SizeUnit { get; set; }

        public string DestinationPath { get; set; }

        public bool IsDateFilterChecked { get; set; }

        public bool IsPrimaryChecked { get; set; }

        public DateTimeOffset? StartDate { get; set; }

        public DateTimeOffset? EndDate { get; set; }

        public string ArchiveName { get; set; }

        public IEWSClient Client { get; set; }

        public string Username { get; set; }

        public string Server { get; set; }

        public string Email { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// The second constructor replaces this empty list with the caller's own list object, so
        /// later changes the caller makes to that list are seen here.
        /// </summary>
        public List<MapiMessage> Messages = new List<MapiMessage>();

        /// <summary>The export goes to an archive rather than a primary mailbox.</summary>
        public bool IsArchive { get; set; }

        /// <summary>The Notes documents behind the chosen messages (search results).</summary>
        public List<NotesEntry> AllEntriesFlat { get; set; } = new();

        /// <summary>The chosen messages to put into a PST.</summary>
        public List<MapiMessage> SelectedMessages => Messages;
    }
}
