using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Styling;
using VelleRen.Helpers;
using VelleRen.Models;

namespace VelleRen.Converters;

/// <summary>
/// Turns the selected MessageInfo into the mail viewer's Source: its DisplayBody (HTML, or plain
/// text shown as preformatted text), recoloured with NSFHelper.ConvertToDarkTheme when the app
/// theme is dark, written to a temp file whose file:// Uri is returned. No message gives about:blank.
/// Only the newest page file is kept.
/// </summary>
public class MailBodyThemeConverter : IValueConverter
{
    public const string DarkBackground = "#1F1F1F", DarkForeground = "#E8E8E8", DarkBorder = "#3D3D3D";
    private static readonly Uri Blank = new("about:blank");
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "VelleRen", $"view-{Environment.ProcessId}");
    private string? _lastFile;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not MessageInfo message)
            return Blank;
        try
        {
            var html = ToHtml(message);
            if (Equals(Application.Current?.ActualThemeVariant, ThemeVariant.Dark))
                html = NSFHelper.ConvertToDarkTheme(html, DarkBackground, DarkForeground, DarkBorder);

            Directory.CreateDirectory(Folder);
            var file = Path.Combine(Folder, $"{Guid.NewGuid():N}.html");
            // The byte-order mark makes the engine read the page as UTF-8 whatever its meta says.
            File.WriteAllText(file, html, new UTF8Encoding(true));
            var previous = _lastFile;
            _lastFile = file;
            if (previous != null)
                try { File.Delete(previous); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return new Uri(file);
        }
        catch (Exception)
        {
            return Blank;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();

    /// <summary>The HTML body as it is; a plain-text body escaped and kept with its line breaks.</summary>
    public static string ToHtml(MessageInfo message)
    {
        var body = message.DisplayBody;
        if (!string.IsNullOrEmpty(message.BodyHtml))
            return body;
        return "<html><head><meta charset=\"utf-8\"></head><body><div style=\"white-space:pre-wrap;font-family:sans-serif;font-size:14px\">"
            + WebUtility.HtmlEncode(body) + "</div></body></html>";
    }
}
