/*
 * Restyles an HTML string for a dark theme through regex text substitution. ConvertToDarkTheme
 * first gives the markup an html/head/body skeleton. It then swaps fixed light background and dark
 * text hex colours in CSS declarations for the caller's colours. Next it puts a style block into
 * the head that forces body, div and p colours. Finally it adds the foreground colour to anchor
 * tags.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace VelleRen.Helpers;

public static class ThemeHelper
{
    /// <summary>
    /// Colours are matched only as these exact hex strings, ignoring case; other spellings of the
    /// same colour are not in the sets.
    /// </summary>
    private static readonly HashSet<String> LightBackgroundColors = new(StringComparer.OrdinalIgnoreCase)
    {
        "#ffffff", "#f1f1f1", "#f5f5f5", "#f8f8f8", "#fafafa",
        "#e8e8e8", "#eeeeee", "#e5e5e5", "#f0f0f0", "#f9f9f9"
    };

    private static readonly HashSet<String> DarkTextColors = new(StringComparer.OrdinalIgnoreCase)
    {
        "#000000", "#333333", "#555555", "#666666", "#777777",
        "#222222", "#444444", "#111111", "#0a0a0a", "#292929"
    };

    public static String ConvertToDarkTheme(String html, String backgroundColor, String foregroundColor)
    {
        if (String.IsNullOrEmpty(html))
        {
            throw new ArgumentException("HTML content cannot be null or empty.", nameof(html));
        }

        if (String.IsNullOrEmpty(backgroundColor) || String.IsNullOrEmpty(foregroundColor))
        {
            throw new ArgumentException("Background and foreground colors cannot be null or empty.");
        }

        // Wrapping runs first so the later steps can always find an html tag to attach the style
        // block to.
        html = WrapHtmlContent(html);

        // Each listed colour is replaced in its own pass over the whole string.
        foreach (var bg in LightBackgroundColors)
        {
            html = ReplaceColor(html, bg, backgroundColor, isBackground: true);
        }

        foreach (var fg in DarkTextColors)
        {
            html = ReplaceColor(html, fg, foregroundColor, isBackground: false);
        }

        // The style block is added after the colour swaps, so its own declarations are not
        // rewritten by them.
        html = InjectGlobalStyle(html, backgroundColor, foregroundColor);
        html = ReplaceAnchorColors(html, foregroundColor);     

        return html;
    }

    private static String WrapHtmlContent(String html)
    {
        var hasHtml = Regex.IsMatch(html, "<html[^>]*>", RegexOptions.IgnoreCase);
        var hasBody = Regex.IsMatch(html, "<body[^>]*>", RegexOptions.IgnoreCase);
        
        // Case 1: No html or body tags
        if (!hasHtml && !hasBody)
        {
            return $"<html><head></head><body>{html}</body></html>";
        }
        // Case 2: Has body but not html
        else if (!hasHtml && hasBody)
        {
            return $"<html><head></head>{html}</html>";
        }
        // Case 3: Has html but not body
        else if (hasHtml && !hasBody)
        {
            // The html opening tag and any head are kept, and everything after them up to </html>
            // or the end of the string is put in a body. Example: "<html><p>x</p></html>" becomes
            // "<html><body><p>x</p></body></html>".
            return Regex.Replace(html,
                $@"(<html[^>]*>\s*(?:<head>.*?</head>)?\s*)(.*?)(\s*</html>|$)",
                "$1<body>$2</body>$3", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        return html;
    }

    private static String ReplaceColor(String html, String oldColor, String newColor, Boolean isBackground)
    {
        // The background pattern covers both background and background-color. The lookbehind keeps
        // background-color from also matching as a text colour. Example: "color: #333333" with
        // foreground #ddd becomes "color: #ddd".
        var pattern = isBackground
            ? $@"(background(?:-color)?\s*:\s*)({oldColor})"
            : $@"(?<!background-)(color\s*:\s*)({oldColor})";

        return Regex.Replace(html,
            pattern,
            m =>
            {
                // Only the property name and the colour are matched, so text after the colour is
                // left in place.
                var prefix = m.Groups[1].Value;
                var important = m.Value.EndsWith("!important") ? " !important" : "";
                return $"{prefix}{newColor}{important}";
            },
            RegexOptions.IgnoreCase);
    }

    private static String InjectGlobalStyle(String html, String backgroundColor, String foregroundColor)
    {
        var styleTag = $@"
            <style>
                body, div, p {{
                    background-color: {backgroundColor} !important;
                    color: {foregroundColor} !important;
                }}
            </style>";

        // The \b keeps tags such as <header> from counting as a head. With no head present, a new
        // one holding the style is placed right after the html opening tag.
        if (Regex.IsMatch(html, @"<head\b[^>]*>", RegexOptions.IgnoreCase))
        {
            return Regex.Replace(html,
                @"(<head\b[^>]*>)",
                $"$1{styleTag}",
                RegexOptions.IgnoreCase);
        }

        return Regex.Replace(html,
            @"(<html[^>]*>)",
            $"$1<head>{styleTag}</head>",
            RegexOptions.IgnoreCase);
    }

    private static String ReplaceAnchorColors(String html, String foregroundColor)
    {
        // Only tags with whitespace after "a" match, so a bare <a> is left as it is.
        return Regex.Replace(html,
            @"<a\s+([^>]*)>",
            m =>
            {
                var attributes = m.Groups[1].Value;
                // The lookbehind skips attribute names that merely end in style, such as
                // data-style.
                if (!Regex.IsMatch(attributes, @"(?<![\w-])style\s*=", RegexOptions.IgnoreCase))
                {
                    attributes += $" style=\"color: {foregroundColor} !important;\"";
                }
                else
                {
                    // The colour goes just before the closing quote of the existing style value.
                    // Example: style="font-weight:bold" becomes style="font-weight:bold; color:
                    // #ddd !important;".
                    attributes = Regex.Replace(attributes,
                        @"((?<![\w-])style\s*=\s*([""'])(?:(?!\2).)*)(\2)",
                        $"$1; color: {foregroundColor} !important;$3", RegexOptions.IgnoreCase);
                }
                // The tag is rebuilt with a single space after "a", whatever whitespace it had
                // before.
                return $"<a {attributes}>";
            },
            RegexOptions.IgnoreCase);
    }
}
