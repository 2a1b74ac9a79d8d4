using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace VelleRen.Helpers;

/// <summary>Hands URLs and files to the system's opener (xdg-open on Linux, the shell elsewhere).</summary>
public static class FileHelper
{
    /// <summary>Opens a web address in the default browser; a failure to start the opener is ignored.</summary>
    public static Task OpenUrl(string url) => Task.Run(() => Open(url));

    /// <summary>Saves the attachment under its own name in a fresh temp folder and opens it.</summary>
    public static async Task SaveAndOpenAttachment(Aspose.Email.Attachment attachment)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        var dir = Path.Combine(Path.GetTempPath(), "VelleRen", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var name = string.IsNullOrWhiteSpace(attachment.Name) ? "attachment" : attachment.Name;
        name = string.Join("_", Path.GetFileName(name).Split(Path.GetInvalidFileNameChars()));
        var path = Path.Combine(dir, name);
        await using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            attachment.Save(stream);
        await Task.Run(() => Open(path));
    }

    private static void Open(string target)
    {
        try
        {
            var info = OperatingSystem.IsLinux() || OperatingSystem.IsFreeBSD()
                ? new ProcessStartInfo("xdg-open") { ArgumentList = { target }, UseShellExecute = false }
                : new ProcessStartInfo(target) { UseShellExecute = true };
            using var _ = Process.Start(info);
        }
        catch (Exception)
        {
        }
    }
}
