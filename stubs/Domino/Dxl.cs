// Part of the stand-in for the Notes client's COM types: reading helpers shared by the types
// that read a database written as a DXL file.
#nullable enable
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Domino;

internal static partial class Dxl
{
    internal static readonly XNamespace Ns = "http://www.lotus.com/dxl";

    [GeneratedRegex(@"^(\d{8})(?:T(\d{6})(?:,(\d{1,2}))?)?(?:([+-]\d{2})(\d{2})?)?$")]
    private static partial Regex DateForm();

    /// <summary>
    /// A DXL date such as 20261213T091500,00+01, 20261213T091500,00 or 20261215, as local time
    /// (a date with a zone is converted to local time; one without is taken as local).
    /// </summary>
    internal static DateTime ParseDateTime(string text)
    {
        var m = DateForm().Match(text.Trim());
        if (!m.Success)
            throw new FormatException($"Not a DXL date: {text}");
        var local = DateTime.ParseExact(m.Groups[1].Value + (m.Groups[2].Success ? m.Groups[2].Value : "000000"),
            "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        if (m.Groups[3].Success)
            local = local.AddMilliseconds(int.Parse(m.Groups[3].Value.PadRight(2, '0')) * 10);
        if (!m.Groups[4].Success)
            return DateTime.SpecifyKind(local, DateTimeKind.Local);
        int hours = int.Parse(m.Groups[4].Value), minutes = m.Groups[5].Success ? int.Parse(m.Groups[5].Value) : 0;
        var offset = new TimeSpan(hours, hours < 0 ? -minutes : minutes, 0);
        return new DateTimeOffset(local, offset).LocalDateTime;
    }

    /// <summary>The element's created attribute (ISO 8601, local time), else <paramref name="fallback"/>.</summary>
    internal static DateTime ParseCreated(XElement element, DateTime fallback) =>
        (string?)element.Attribute("created") is { } created
            ? DateTime.Parse(created, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal)
            : fallback;

    /// <summary>The text of a rich-text item: one line per paragraph, pictures and link data left out.</summary>
    internal static string PlainText(XElement richText) =>
        string.Join("\r\n", richText.Descendants(Ns + "par").Select(par => string.Concat(
            par.DescendantNodes().OfType<XText>()
                .Where(t => !t.Ancestors().TakeWhile(a => a != par).Any(a => a.Name.LocalName is "picture" or "compositedata"))
                .Select(t => t.Value))));
}
