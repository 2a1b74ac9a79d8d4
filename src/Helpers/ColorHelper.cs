using Avalonia.Media;

namespace VelleRen.Helpers;

/// <summary>A brush of a random palette colour (ColorSelector's palette).</summary>
public static class ColorHelper
{
    public static SolidColorBrush GetRandomColor() => new(ColorSelector.GetRandomColor());
}
