/*
 * Declares asynchronous lookups that each take a file path and yield folder descriptions of one
 * kind, plus one for user folders and one for export.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
namespace VelleRen.Services
{
    public interface INSFDataService
    {
        Task<IEnumerable<VelleRen.Models.NotesFolderInfo>> GetEmailFoldersAsync(string nsfFilePath);
        Task<IEnumerable<VelleRen.Models.NotesFolderInfo>> GetContactFoldersAsync(string nsfFilePath);
        Task<IEnumerable<VelleRen.Models.NotesFolderInfo>> GetCalendarFoldersAsync(string nsfFilePath);
        /// <summary>
        /// Callers that omit excludeAlarms pass false, the value baked in at their call site.
        /// </summary>
        Task<IEnumerable<VelleRen.Models.NotesFolderInfo>> GetTaskFoldersAsync(string nsfFilePath, bool excludeAlarms = false);
        Task<IEnumerable<VelleRen.Models.NotesFolderInfo>> GetNoteFoldersAsync(string nsfFilePath);
        Task<IEnumerable<VelleRen.Models.NotesFolderInfo>> GetUserFoldersAsync(string nsfFilePath);
        Task<IEnumerable<VelleRen.Models.NotesFolderInfo>> GetExportFoldersAsync(string nsfFilePath);
    }
}
