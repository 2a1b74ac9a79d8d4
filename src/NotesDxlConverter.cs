using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Aspose.Email;
using Aspose.Email.Mime;
using System.Globalization;

/// <summary>
/// NotesDxlConverter — Converts IBM Domino NSF messages to Aspose.Email MailMessage format.
/// Uses the DXLExporter COM object for structured XML export and preserves rich content.
/// </summary>
public class NotesDxlConverter
{
    /// <summary>
    /// Converts an explicit Notes document (must be Document type) to Aspose.Email MailMessage format.
    /// </summary>
    /// <param name="session">The active Notes session object.</param>
    /// <param name="notesDoc">Valid Notes Document object (NotesDocument).</param>
    /// <returns>Standard Aspose.Email.MailMessage encapsulating headers, body, and attachments.</returns>
    /// <exception cref="ArgumentNullException">Thrown when session or notesDoc parameters are null.</exception>
    /// <exception cref="InvalidOperationException">Thrown when DXL export fails or DXL structure is unparseable.</exception>
    public static MailMessage ConvertDocumentToMailMessage(dynamic session, dynamic notesDoc)
    {
        if (session == null) throw new ArgumentNullException(nameof(session));
        if (notesDoc == null) throw new ArgumentNullException(nameof(notesDoc));

        // DXL string from Domino DXLExporter engine
        string dxlString = ExportNotesDocToDxl(session, notesDoc);

        if (string.IsNullOrWhiteSpace(dxlString))
        {
            throw new InvalidOperationException("Failed to generate DXL from Notes document.");
        }

        XDocument xDoc = XDocument.Parse(dxlString);
        XElement rootDoc = xDoc.Descendants().FirstOrDefault(e => e.Name.LocalName == "document");
        if (rootDoc == null)
        {
            throw new InvalidOperationException("Invalid DXL structure: <document> element not found.");
        }

        MailMessage mail = new MailMessage();

        // Extract Subject
        mail.Subject = GetItemValue(rootDoc, "Subject") ?? "No Subject";

        // Extract Sender / From address
        string fromRaw = GetItemValue(rootDoc, "From") ?? GetItemValue(rootDoc, "Principal");
        if (!string.IsNullOrWhiteSpace(fromRaw))
        {
            try
            {
                mail.From = new MailAddress(NormalizeDominoAddress(fromRaw));
            }
            catch
            {
                mail.From = new MailAddress(NormalizeDominoAddress(fromRaw));
            }
        }

        // Extract Recipients
        AddRecipients(mail.To, GetItemValues(rootDoc, "SendTo"));
        AddRecipients(mail.CC, GetItemValues(rootDoc, "CopyTo"));
        AddRecipients(mail.Bcc, GetItemValues(rootDoc, "BlindCopyTo"));

        // Extract Date
        DateTime? sentDate = ParseNotesDate(GetItemValue(rootDoc, "PostedDate")) ?? ParseNotesDate(GetItemValue(rootDoc, "DeliveredDate")) ?? (DateTime?)notesDoc.Created;
        if (sentDate.HasValue) mail.Date = sentDate.Value;

        // Process Richtext Body & HTML Body with inline resources
        AlternateView htmlView = BuildHtmlAlternateView(rootDoc);
        if (htmlView != null)
        {
            mail.AlternateViews.Add(htmlView);
        }
        else
        {
            mail.Body = GetItemValue(rootDoc, "Body") ?? string.Empty;
        }

        // Extract attached files
        ExtractFileAttachments(rootDoc, mail);

        return mail;
    }

    /// <summary>
    /// Normalizes Domino proprietary address strings (e.g. CN=User/O=Organization) into standard email addresses.
    /// </summary>
    private static string NormalizeDominoAddress(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return raw ?? string.Empty;
        if (!raw.StartsWith("CN=")) return raw;

        string noCn = raw.Replace("CN=", "").Replace("/O=", "/").Replace("/OU=", "/");
        if (noCn.IndexOf('@') < 0)
        {
            noCn = noCn.Replace("/", "@");
        }
        return noCn;
    }

    /// <summary>
    /// Exports Notes document to raw DXL XML utilizing COM DXLExporter interface.
    /// </summary>
    private static string ExportNotesDocToDxl(dynamic session, dynamic notesDoc)
    {
        dynamic dxlExporter = session.CreateDXLExporter();
        dxlExporter.OutputDOCTYPE = false;
        dxlExporter.ConvertNotesBitmapsToGIF = true; // embed graphics
        return dxlExporter.Export(notesDoc);
    }

    /// <summary>
    /// Builds an HTML AlternateView containing text nodes and inline embedded images (CID linked resources).
    /// Maps Domino DXL structural elements (richtext, par, run, picture, table) into HTML.
    /// </summary>
    private static AlternateView BuildHtmlAlternateView(XElement rootDoc)
    {
        var bodyItem = rootDoc.Elements().FirstOrDefault(e => e.Name.LocalName == "item" && (string)e.Attribute("name") == "Body");
        var richTextItem = bodyItem?.Elements().FirstOrDefault(e => e.Name.LocalName == "richtext");
        if (richTextItem == null) return null;

        StringBuilder htmlBuilder = new StringBuilder();
        htmlBuilder.AppendLine("<html><head><meta charset=\"utf-8\"/></head><body>");

        List<LinkedResource> linkedResources = new List<LinkedResource>();

        foreach (XElement node in richTextItem.Elements())
        {
            ProcessNode(node, htmlBuilder, linkedResources);
        }

        htmlBuilder.AppendLine("</body></html>");

        AlternateView htmlView = AlternateView.CreateAlternateViewFromString(htmlBuilder.ToString(), Encoding.UTF8, "text/html");
        foreach (var resource in linkedResources)
        {
            htmlView.LinkedResources.Add(resource);
        }

        return htmlView;
    }

    /// <summary>
    /// Visits individual DXL sub-elements and translates them to equivalent HTML control tags.
    /// </summary>
    private static void ProcessNode(XElement element, StringBuilder sb, List<LinkedResource> linkedResources)
    {
        string localName = element.Name.LocalName;

        switch (localName)
        {
            case "par":
                sb.Append("<p style=\"margin:0 0 8px 0;\">");
                foreach (var child in element.Nodes())
                {
                    if (child is XElement childEl)
                    {
                        ProcessNode(childEl, sb, linkedResources);
                    }
                    else if (child is XText textNode)
                    {
                        sb.Append(System.Web.HttpUtility.HtmlEncode(textNode.Value));
                    }
                }
                sb.Append("</p>");
                break;

            case "run":
                var fontElem = element.Elements().FirstOrDefault(e => e.Name.LocalName == "font");
                string style = BuildCssStyle(fontElem);
                sb.Append($"<span style=\"{style}\">");
                foreach (var child in element.Nodes())
                {
                    if (child is XText textNode)
                    {
                        sb.Append(System.Web.HttpUtility.HtmlEncode(textNode.Value));
                    }
                    else if (child is XElement childEl)
                    {
                        ProcessNode(childEl, sb, linkedResources);
                    }
                }
                sb.Append("</span>");
                break;

            case "break":
                sb.Append("<br/>");
                break;

            case "picture":
                ProcessPictureElement(element, sb, linkedResources);
                break;

            case "table":
                sb.Append("<table border=\"1\" style=\"border-collapse:collapse;\">");
                foreach (var child in element.Elements())
                {
                    ProcessNode(child, sb, linkedResources);
                }
                sb.Append("</table>");
                break;

            case "row":
                sb.Append("<tr>");
                foreach (var child in element.Elements())
                {
                    ProcessNode(child, sb, linkedResources);
                }
                sb.Append("</tr>");
                break;

            case "cell":
                sb.Append("<td style=\"padding:4px;\">");
                foreach (var child in element.Elements())
                {
                    ProcessNode(child, sb, linkedResources);
                }
                sb.Append("</td>");
                break;

            default:
                foreach (var child in element.Nodes())
                {
                    if (child is XElement childEl)
                    {
                        ProcessNode(childEl, sb, linkedResources);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Decodes inline DXL images (GIF/JPEG/PNG/BITMAP) and registers them as LinkedResources with CID links.
    /// </summary>
    private static void ProcessPictureElement(XElement picElem, StringBuilder sb, List<LinkedResource> linkedResources)
    {
        XElement imageElem = picElem.Elements().FirstOrDefault(e => 
            e.Name.LocalName == "gif" || e.Name.LocalName == "jpeg" || e.Name.LocalName == "png" || e.Name.LocalName == "bitmap");

        if (imageElem == null || string.IsNullOrWhiteSpace(imageElem.Value)) return;

        string format = imageElem.Name.LocalName.ToLower();
        string mimeType = format == "jpeg" ? "image/jpeg" : (format == "png" ? "image/png" : "image/gif");

        try
        {
            string base64 = imageElem.Value.Replace("\r", "").Replace("\n", "").Trim();
            byte[] data = Convert.FromBase64String(base64);

            string cid = "img_" + Guid.NewGuid().ToString("N");
            LinkedResource resource = new LinkedResource(new MemoryStream(data), new Aspose.Email.Mime.ContentType(mimeType))
            {
                ContentId = cid,
                TransferEncoding = TransferEncoding.Base64
            };
            linkedResources.Add(resource);

            sb.Append($"<img src=\"cid:{cid}\" alt=\"Embedded Image\" />");
        }
        catch (Exception ex)
        {
            sb.Append($"<!-- Error decoding inline image: {System.Web.HttpUtility.HtmlEncode(ex.Message)} -->");
        }
    }

    /// <summary>
    /// Builds CSS style attributes from Domino font descriptors (size, bold, italic, color).
    /// </summary>
    private static string BuildCssStyle(XElement font)
    {
        if (font == null) return string.Empty;

        var sb = new StringBuilder();
        string fontStyle = (string)font.Attribute("style");
        if (!string.IsNullOrEmpty(fontStyle))
        {
            if (fontStyle.Contains("bold")) sb.Append("font-weight:bold;");
            if (fontStyle.Contains("italic")) sb.Append("font-style:italic;");
            if (fontStyle.Contains("underline")) sb.Append("text-decoration:underline;");
        }

        string fontSize = (string)font.Attribute("size");
        if (!string.IsNullOrEmpty(fontSize))
        {
            sb.Append($"font-size:{fontSize};");
        }

        string color = (string)font.Attribute("color");
        if (!string.IsNullOrEmpty(color))
        {
            sb.Append($"color:{color};");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Locates and extracts Base64 embedded file data from DXL and registers it as Attachments.
    /// </summary>
    private static void ExtractFileAttachments(XElement rootDoc, MailMessage mail)
    {
        var fileElems = rootDoc.Descendants().Where(e => e.Name.LocalName == "file" || e.Name.LocalName == "filedata");
        foreach (var f in fileElems)
        {
            XElement dataNode = f.Name.LocalName == "filedata" ? f : (f.Element(XName.Get("filedata", f.Name.NamespaceName)) ?? f.Elements().FirstOrDefault(e => e.Name.LocalName == "filedata"));
            
            if (dataNode != null && !string.IsNullOrWhiteSpace(dataNode.Value))
            {
                string filename = (string)f.Attribute("name") ?? (string)f.Parent?.Attribute("name") ?? ("attachment_" + Guid.NewGuid().ToString("N").Substring(0, 6));
                
                try
                {
                    string rawBase64 = dataNode.Value.Replace("\r", "").Replace("\n", "").Trim();
                    byte[] decodedFile = Convert.FromBase64String(rawBase64);
                    Attachment attachment = new Attachment(new MemoryStream(decodedFile), filename);
                    mail.Attachments.Add(attachment);
                }
                catch
                {
                    // Ignored if invalid base64 or stream error occurs
                }
            }
        }
    }

    /// <summary>
    /// Queries an 'item' tag mapping within the DXL body.
    /// </summary>
    private static string GetItemValue(XElement rootDoc, string itemName)
    {
        var item = rootDoc.Elements().FirstOrDefault(e => e.Name.LocalName == "item" && (string)e.Attribute("name") == itemName);
        if (item == null) return null;

        var textElem = item.Elements().FirstOrDefault();
        return textElem?.Value?.Trim();
    }

    /// <summary>
    /// Aggregates multiple repeating 'text' values under an 'item' container group.
    /// </summary>
    private static string[] GetItemValues(XElement rootDoc, string itemName)
    {
        var item = rootDoc.Elements().FirstOrDefault(e => e.Name.LocalName == "item" && (string)e.Attribute("name") == itemName);
        if (item == null) return new string[0];

        return item.Descendants().Where(e => e.Name.LocalName == "text").Select(t => t.Value.Trim()).Where(v => !string.IsNullOrEmpty(v)).ToArray();
    }

    /// <summary>
    /// Registers parsed email strings into target MailAddressCollection wrappers.
    /// </summary>
    private static void AddRecipients(MailAddressCollection collection, string[] addresses)
    {
        foreach (var addr in addresses)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(addr))
                {
                    collection.Add(new MailAddress(addr));
                }
            }
            catch
            {
                // Ignored on malformed address strings
            }
        }
    }

    /// <summary>
    /// Parses Domino string format parameters (e.g. 20241214T102030,00-05) into valid Nullable DateTime.
    /// </summary>
    private static DateTime? ParseNotesDate(string dateStr)
    {
        if (string.IsNullOrWhiteSpace(dateStr)) return null;

        if (DateTime.TryParse(dateStr, out DateTime standardParsed))
        {
            return standardParsed;
        }

        if (dateStr.Length >= 15 && dateStr.Contains("T"))
        {
            string mapped = dateStr.Replace("T", " ").Split(',')[0];
            if (DateTime.TryParse(mapped, out DateTime dominoParsed))
            {
                return dominoParsed;
            }
            if (DateTime.TryParseExact(mapped, "yyyyMMdd HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime exactParsed))
            {
                return exactParsed;
            }
        }

        return null;
    }
}
