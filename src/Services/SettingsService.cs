/*
 * Stores and reads back one file path as the entire content of a text file, by default
 * VelleRen/lastfile.txt under the user's application-data folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace VelleRen.Services
{
    /// <summary>
    /// Keeps the last opened file path in a small text file in the user's configuration folder.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        private readonly string _settingsFile;

        public SettingsService(string? settingsFile = null)
        {
            // SpecialFolderOption.Create makes the application-data folder exist if it is missing.
            _settingsFile = settingsFile ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "VelleRen", "lastfile.txt");
        }

        public async Task<string?> GetLastOpenedFilePathAsync()
        {
            if (!File.Exists(_settingsFile))
                return null;
            var path = (await File.ReadAllTextAsync(_settingsFile)).Trim();
            // Whitespace around the path is trimmed, and a file holding only whitespace reads as
            // no path.
            return path.Length > 0 ? path : null;
        }

        public async Task SaveLastOpenedFilePathAsync(string filePath)
        {
            // Saving a null or empty path deletes the file, so the next read returns null.
            if (string.IsNullOrEmpty(filePath))
            {
                if (File.Exists(_settingsFile))
                    File.Delete(_settingsFile);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsFile)!);
            await File.WriteAllTextAsync(_settingsFile, filePath);
        }
    }
}
