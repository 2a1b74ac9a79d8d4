/*
 * Converts Notes mail data for Aspose mail messages. It sets a message date from stored date items
 * and replaces unpaired UTF-16 surrogates. It relabels charsets in MIME headers, turns rich-text
 * XML (paragraphs, sections, rules, tables) into HTML, and classifies a document's Body item.
 * GetHtml and HtmlTable call each other, which is how nested tables get rendered.
 * ParseNotesDateValues builds on ParseNotesDate, which tries the shared DominoDateFormats list and
 * returns UTC or null.
 */
using Aspose.Email;
using Aspose.Email.Mapi;
using Domino;
using Html2OpenRtf;
using Microsoft.Win32;
using System;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using MapiFileFormat = Aspose.Email.Mapi.MapiFileFormat;
using MapiMessage = Aspose.Email.Mapi.MapiMessage;
using MailMessage = Aspose.Email.MailMessage;
using Encoding = System.Text.Encoding;
using IDocument = Domino.IDocument;
namespace VelleRen.Helpers;
public partial class NSFUtility
{
    /// <summary>
    /// Uses PostedDate first and falls back to DeliveredDate only when reading or converting
    /// PostedDate throws. If both throw, the exceptions are swallowed and message.Date keeps
    /// whatever value it already had.
    /// </summary>
    private void SetMessageDate(MailMessage message, NotesDocument mail)
    {
        try
        {
            message.Date = Convert.ToDateTime(DisplayString(mail.GetItemValue("PostedDate")));
        }
        catch
        {
            try
            {
                message.Date = Convert.ToDateTime(DisplayString(mail.GetItemValue("DeliveredDate")));
            }
            catch
            {
            }
        }
    }

    private static string NormalizeUnicode(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }
        StringBuilder builder = null;
        for (int i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            // Pairing is checked against the original string, not the builder. A char counts as
            // valid if it is a high surrogate followed by a low one, or a low surrogate preceded
            // by a high one.
            bool validSurrogatePair = (char.IsHighSurrogate(ch)
                && i + 1 < value.Length
                && char.IsLowSurrogate(value[i + 1]))
                || (char.IsLowSurrogate(ch) && i > 0 && char.IsHighSurrogate(value[i - 1]));
            if (char.IsSurrogate(ch) && !validSurrogatePair)
            {
                // The copy is made only when the first bad surrogate is found, so clean strings
                // allocate nothing. The copy has the same length as the input, so index i
                // addresses the same char in both.
                builder ??= new StringBuilder(value);
                builder[i] = '\uFFFD';
            }
        }
        // When builder is still null, no replacement happened and the input string itself is
        // returned.
        return builder?.ToString() ?? value;
    }

    private static string NormalizeMimeHeaders(string headers)
    {
        // Quoted-printable and base64 content is written as stored, its bytes still in the charset
        // its header names, so those headers are left as they are.
        if (string.IsNullOrEmpty(headers) || Regex.IsMatch(headers, @"(?im)^Content-Transfer-Encoding:\s*(quoted-printable|base64)"))
        {
            return headers;
        }
        // Every charset value, quoted or bare, is rewritten to utf-8 and keeps its original quotes,
        // which stay in place around it; charset="iso-8859-1" becomes charset="utf-8".
        return Regex.Replace(
            headers,
            @"(?i)(charset\s*=\s*)([""']?)[^;\s""']+",
            match => match.Groups[1].Value + match.Groups[2].Value + "utf-8");
    }

    /// <summary>
    /// Repairs surrogates before anything else, then maps only the exact forms "&lt;run &gt;",
    /// "&lt;run&gt;" and "&lt;/run&gt;" to span tags, and then passes the result to
    /// ReplaceCharCodes with "UTF-8".
    /// </summary>
    private string FinalizeHtmlBody(string body)
    {
        body = NormalizeUnicode(body);
        body = body
            .Replace("<run >", "<span>")
            .Replace("<run>", "<span>")
            .Replace("</run>", "</span>");
        body = ReplaceCharCodes(body, "UTF-8");
        return body;
    }

    /// <summary>
    /// Tried in this order by TryParseExact, so day-first patterns win over month-first ones for
    /// ambiguous input. For example, "03-04-2024" parses as 3 April, not 4 March.
    /// </summary>
    private static readonly string[] DominoDateFormats =
    {
        "dd-MM-yyyy HH:mm:ss",
        "MM-dd-yyyy HH:mm:ss",
        "dd/MM/yyyy HH:mm:ss",
        "MM/dd/yyyy HH:mm:ss",
        "yyyy-MM-dd HH:mm:ss",
        "yyyy/MM/dd HH:mm:ss",
        "dd-MM-yyyy",
        "MM-dd-yyyy",
        "dd/MM/yyyy",
        "MM/dd/yyyy",
        "yyyy-MM-dd",
        "yyyy/MM/dd"
    };

    /// <summary>
    /// Returns UTC or null. A DateTime value is converted directly. Any other value is turned into
    /// text and split on ';', and each trimmed piece is tried in turn. The first piece that parses
    /// wins.
    /// </summary>
    private static DateTime? ParseNotesDate(object value)
    {
        if (value == null)
        {
            return null;
        }
        if (value is DateTime date)
        {
            return date.ToUniversalTime();
        }
        string text = value.ToString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        string[] fragments = text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string fragment in fragments)
        {
            string item = fragment.Trim();
            // Three attempts run per fragment: the exact formats first, then the invariant
            // culture, then the current culture. AssumeLocal treats a value without an offset as
            // local time before it is converted to UTC.
            if (DateTime.TryParseExact(
                    item,
                    DominoDateFormats,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeLocal,
                    out DateTime parsed)
                || DateTime.TryParse(
                    item,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeLocal,
                    out parsed)
                || DateTime.TryParse(
                    item,
                    System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.DateTimeStyles.AssumeLocal,
                    out parsed))
            {
                return parsed.ToUniversalTime();
            }
        }

        // Reached when the value is whitespace-only text or when no fragment parses in any of the
        // three ways.
        return null;
    }

    /// <summary>
    /// For an object array, returns the first entry that parses. If no entry parses, or the input
    /// is not an array, it parses the whole value as one.
    /// </summary>
    private static DateTime? ParseNotesDateValues(object values)
    {
        if (values is object[] array)
        {
            foreach (object entry in array)
            {
                DateTime? parsed = ParseNotesDate(entry);
                if (parsed.HasValue)
                {
                    return parsed;
                }
            }
        }

        return ParseNotesDate(values);
    }

    /// <summary>
    /// Emits HTML only for the element names listed in the switch. Any other node, text nodes
    /// included, adds nothing, and neither do its children. A null node yields an empty string.
    /// </summary>
    private string GetHtml(XmlNode sNode)
    {
        string sOutput = "";

        if (sNode == null)
        {
            return sOutput;
        }

        switch (sNode.Name)
        {
            case "par":
                // Paragraph markup is copied verbatim as inner XML, and a line break follows each
                // paragraph.
                sOutput += sNode.InnerXml + "<br/>";
                break;
            case "tablecell":
                foreach (XmlNode child in sNode.ChildNodes)
                {
                    sOutput += GetHtml(child);
                }

                break;
            case "sectiontitle":
                sOutput += "<div style=\"border:1px solid #b1b1d2;color:#424282;padding:1px;width:100%;\">"
                           + sNode.FirstChild.InnerText + "</div>";
                break;

            case "section":
                foreach (XmlNode child in sNode.ChildNodes)
                {
                    sOutput += GetHtml(child);
                }

                break;
            case "horizrule":
                // The rule element is renamed by text replacement on its full outer XML.
                sOutput += sNode.OuterXml.Replace("horizrule", "hr");
                break;
            case "table":
                // Delegates to HtmlTable, which calls GetHtml again for each cell. That mutual
                // recursion is how tables nested in cells are rendered.
                sOutput += HtmlTable(sNode) + "\n";
                break;
        }


        return sOutput;
    }

    /// <summary>
    /// Builds a borderless table from child elements named tablerow and their tablecell children.
    /// Other children at either level are skipped.
    /// </summary>
    private string HtmlTable(XmlNode node)
    {
        if (node == null)
        {
            return string.Empty;
        }

        string sOuput = "\n<table border=\"0\" cellspacing=\"0\" cellpadding=\"0\">";

        foreach (XmlNode nRow in node.ChildNodes)
        {
            if (nRow.Name != "tablerow")
            {
                continue;
            }

            sOuput += "\n\t<tr>";

            foreach (XmlNode nCell in nRow.ChildNodes)
            {
                if (nCell.Name != "tablecell")
                {
                    continue;
                }

                // Cells without bgcolor get a white background. A valign of "center" is renamed
                // "middle" before use.
                var bgColor = nCell.Attributes?.GetNamedItem("bgcolor")?.Value ?? "white";
                var valign = nCell.Attributes?.GetNamedItem("valign")?.Value;
                if (valign == "center")
                {
                    valign = "middle";
                }

                var colspan = nCell.Attributes?.GetNamedItem("columnspan")?.Value;
                var rowspan = nCell.Attributes?.GetNamedItem("rowspan")?.Value;

                // Cell opening tag
                string cellAttributes = $"style=\"background-color:{bgColor};\"";
                if (!string.IsNullOrEmpty(valign))
                {
                    cellAttributes += $" valign=\"{valign}\"";
                }

                // Spans are written only when the attribute parses as an integer above 1. For
                // example, columnspan="2" gives colspan="2", while "1" or a non-number writes no
                // attribute.
                if (!string.IsNullOrEmpty(colspan) && int.TryParse(colspan, out int columns) && columns > 1)
                {
                    cellAttributes += $" colspan=\"{colspan}\"";
                }

                if (!string.IsNullOrEmpty(rowspan) && int.TryParse(rowspan, out int rows) && rows > 1)
                {
                    cellAttributes += $" rowspan=\"{rowspan}\"";
                }

                sOuput += $"\n\t\t<td {cellAttributes}>\n\t\t\t{GetHtml(nCell)}\n\t\t</td>";
            }

            sOuput += "\n\t</tr>";
        }

        sOuput += "\n</table>";
        return sOuput;
    }

    /// <summary>
    /// A null document gives Unknown. A MIME Body entity gives Mime before the Body item itself is
    /// examined.
    /// </summary>
    public static NotesContentType GetContentType(NotesDocument doc)
    {
        if (doc == null)
        {
            return NotesContentType.Unknown;
        }

        if (((IDocument)doc).GetMIMEEntity("Body") != null)
        {
            return NotesContentType.Mime;
        }

        if (!doc.HasItem("Body"))
        {
            return NotesContentType.Unknown;
        }

        NotesItem bodyItem = doc.GetFirstItem("Body");
        // The item's Type is read by a late-bound property get. It is used only if it comes back
        // boxed as an int; otherwise the result is Unknown.
        object itemType = bodyItem.GetType().InvokeMember("Type", BindingFlags.GetProperty, null, bodyItem, null);
        if (itemType is int typeCode)
        {
            // Each listed code maps to the enum member shown. Any other code falls through to
            // Unknown.
            switch (typeCode)
            {
                case 1:
                    return NotesContentType.RichText;
                case 1280:
                    return NotesContentType.PlainText;
                case 21:
                    return NotesContentType.Html;
                case 1282:
                    return NotesContentType.Rfc822;
                case 25:
                    return NotesContentType.Mime;
            }
        }

        return NotesContentType.Unknown;
    }
}
