/*
 * Declares async load and save of the last opened file path, which may be null.
 */
using System.Threading.Tasks;

namespace VelleRen.Services
{
    public interface ISettingsService
    {
        Task<string?> GetLastOpenedFilePathAsync();
        Task SaveLastOpenedFilePathAsync(string filePath);
    }
}
