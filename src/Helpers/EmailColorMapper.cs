using System;
using System.Collections.Concurrent;
using Avalonia.Media;
using Avalonia.Styling;

namespace VelleRen.Helpers;

/// <summary>
/// Gives every address its own colour: the same address (ignoring case) always gets the same
/// colour, in this run and the next. The light theme uses deeper shades, the dark theme lighter
/// ones; setting CurrentTheme switches palette.
/// </summary>
public class EmailColorMapper
{
    private static readonly Color[] LightPalette = ColorSelector.Palette;
    private static readonly Color[] DarkPalette =
    [
        Color.Parse("#479EF5"), Color.Parse("#DC626D"), Color.Parse("#54B054"), Color.Parse("#A790D5"),
        Color.Parse("#E9835E"), Color.Parse("#4BB4B7"), Color.Parse("#D373C8"), Color.Parse("#7F95F3"),
        Color.Parse("#C19C00"), Color.Parse("#8D6CC4"), Color.Parse("#3FA6AD"), Color.Parse("#D0595F"),
    ];

    private readonly ConcurrentDictionary<string, SolidColorBrush> _cache = new(StringComparer.OrdinalIgnoreCase);
    private ThemeVariant _currentTheme = Avalonia.Application.Current?.ActualThemeVariant ?? ThemeVariant.Light;

    public ThemeVariant CurrentTheme
    {
        get => _currentTheme;
        set
        {
            if (Equals(_currentTheme, value))
                return;
            _currentTheme = value ?? ThemeVariant.Light;
            _cache.Clear();
        }
    }

    public SolidColorBrush GetColorForEmail(string email) =>
        _cache.GetOrAdd((email ?? "").Trim(), key =>
        {
            var palette = Equals(_currentTheme, ThemeVariant.Dark) ? DarkPalette : LightPalette;
            return new SolidColorBrush(palette[Hash(key) % (uint)palette.Length]);
        });

    /// <summary>FNV-1a over the lower-cased address: stable across runs, unlike string.GetHashCode.</summary>
    private static uint Hash(string s)
    {
        uint h = 2166136261;
        foreach (var c in s.ToLowerInvariant())
            h = (h ^ c) * 16777619;
        return h;
    }
}
