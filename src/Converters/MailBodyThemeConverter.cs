using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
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
                try
                {
                    File.Delete(previous);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            return new Uri(file);
        }
        catch (Exception)
        {
            return Blank;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();

    /// <summary>cid: references to the message's attachments become data URIs, so inline images show.</summary>
    private static string EmbedInlineImages(string html, MessageInfo message)
    {
        if (message.Attachments == null || !html.Contains("cid:", StringComparison.OrdinalIgnoreCase))
            return html;
        foreach (var a in message.Attachments)
        {
            var id = a?.ContentId?.Trim('<', '>');
            if (string.IsNullOrEmpty(id) || a!.Content is not { Length: > 0 } data)
                continue;
            var type = string.IsNullOrEmpty(a.MimeTag) ? MimeKit.MimeTypes.GetMimeType(a.LongFileName ?? "") : a.MimeTag;
            html = Regex.Replace(html, "cid:" + Regex.Escape(id), $"data:{type};base64,{System.Convert.ToBase64String(data)}", RegexOptions.IgnoreCase);
        }
        return html;
    }

    /// <summary>The HTML body (inline images embedded); a plain-text body escaped and kept with its line breaks.</summary>
    public static string ToHtml(MessageInfo message)
    {
        var body = message.DisplayBody;
        if (!string.IsNullOrEmpty(message.BodyHtml))
            return EmbedInlineImages(body, message);
        return "<html><head><meta charset=\"utf-8\"></head><body><div style=\"white-space:pre-wrap;font-family:sans-serif;font-size:14px\">"
            + WebUtility.HtmlEncode(body) + "</div></body></html>";
    }
}
