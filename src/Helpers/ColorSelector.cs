using System;
using Avalonia.Media;

namespace VelleRen.Helpers;

/// <summary>Picks a random colour from a palette of mid-tone colours that carry white text.</summary>
public static class ColorSelector
{
    internal static readonly Color[] Palette =
    [
        Color.Parse("#0F6CBD"), Color.Parse("#C50F1F"), Color.Parse("#107C10"), Color.Parse("#8764B8"),
        Color.Parse("#CA5010"), Color.Parse("#038387"), Color.Parse("#B4009E"), Color.Parse("#4F6BED"),
        Color.Parse("#986F0B"), Color.Parse("#5C2E91"), Color.Parse("#00727A"), Color.Parse("#A4262C"),
    ];

    public static Color GetRandomColor() => Palette[Random.Shared.Next(Palette.Length)];
}
