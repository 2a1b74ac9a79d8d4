/*
 * Holds every opened Notes file path and one view model per tab; the mail view model gets its own
 * data and settings services, while the others are made with no arguments.
 */
using System.Collections.ObjectModel;
using VelleRen.Services;

namespace VelleRen.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>Every opened Notes file, shared by the views and the export window.</summary>
        public ObservableCollection<string> NsfFilePaths { get; } = new();

        public MailViewModel MailView { get; } = new(new NSFDataService(), new SettingsService());
        public CalendarViewModel? CalendarView { get; } = new();
        public ContactViewModel? ContactView { get; } = new();
        public TaskViewModel? TaskView { get; } = new();
        public NoteViewModel? NoteView { get; } = new();
    }
}
