/*
 * Converts a Notes mail document into an Aspose.Email MapiMessage. ToMapiMessage turns off the
 * session's MIME conversion and reads the Body MIME entity. If there is one, GetMIME writes it and
 * all its descendants as MIME text into a memory stream, and MailMessage.Load parses that stream
 * back. The message then gets extra headers, a finalized HTML body and a fresh attachment list
 * before it is converted. With no MIME body it falls back to GetMapiMessage, which fills a message
 * item by item. The AngleSharp helpers either turn notesbitmap elements into img tags or strip
 * them out.
 */
using AngleSharp;
using AngleSharp.Dom;
using Aspose.Email;
using Aspose.Email.Mapi;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VelleRen.Helpers
{
    public partial class NSFUtility
    {
        /// <summary>
        /// The session is shared with the caller. ToMapiMessage switches its ConvertMime flag off
        /// and on again, so anyone else using the same session sees that setting while a conversion
        /// runs.
        /// </summary>
        private Domino.NotesSession Session;
        private Hashtable CalendarIdTable = new Hashtable();
        /// <summary>
        /// The session is stored as given, without a null check. A null session throws at the first
        /// Session.ConvertMime access in ToMapiMessage.
        /// </summary>
        public NSFUtility(Domino.NotesSession session)
        {
            this.Session = session;
        }
        /// <summary>
        /// Decodes quoted-printable style escapes in two passes: runs of two or more escapes are
        /// decoded, then any escape left on its own is deleted. Only uppercase hex matches, so
        /// "=c3" is left untouched. An unknown encoding name makes Encoding.GetEncoding throw.
        /// </summary>
        private string ReplaceCharCodes(string str, string encoding)
        {
            Encoding enc = Encoding.GetEncoding(encoding);

            // Runs of quoted-printable escapes such as "=C3=A9" or "=E2=80=9C" are decoded together
            // as bytes in the given encoding, so multi-byte sequences turn into one character
            // instead of stray bytes.
            Regex unicode = new Regex("(=[0-9A-F][0-9A-F]){2,}");
            Match match1 = unicode.Match(str);
            string[] sp1;
            byte[] by;
            while (match1.Success)
            {
                // Splitting "=C3=A9" on '=' gives a leading empty entry, which is dropped, leaving
                // "C3" and "A9". These become the two bytes that the encoding turns into text.
                sp1 = match1.Value.Split('=', StringSplitOptions.RemoveEmptyEntries);
                by = Array.ConvertAll(sp1, hex => (byte)Convert.ToInt32(hex, 16));

                string unicodeStr = enc.GetString(by);
                // Replace swaps every copy of the matched run at once; the next run is looked for
                // in the changed text, so a longer run holding such a copy is still found.
                str = str.Replace(match1.Value, unicodeStr);

                // The search starts again from the beginning of the changed string, and the loop
                // ends once no run of two or more escapes is left.
                match1 = unicode.Match(str);
            }
            //replacing left Ã character that aspos can not handle
            str = str.Replace("=C3", " à");
            // Single escapes that were not part of a run are deleted here, not decoded.
            Regex unicode2 = new Regex("=[0-9A-F][0-9A-F]");
            match1 = unicode2.Match(str);
            while (match1.Success)
            {
                // NextMatch walks the matches of the string as it was before this loop's first
                // Replace. A value already removed by an earlier Replace just makes this Replace
                // do nothing.
                str = str.Replace(match1.Value, "");
                match1 = match1.NextMatch();
            }
            return str;
        }

        /// <summary>
        /// Null and empty input both come back as string.Empty, and any other text is returned as
        /// given.
        /// </summary>
        private string ConvertToUnicode(string str, string encoding)
        {
            if (!string.IsNullOrEmpty(str))
            {
                return str;
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Scans raw MIME text for "--=_related" sections and takes each part's content type,
        /// Content-ID and base64 data. A missing marker makes IndexOf return -1, so Substring
        /// throws. The catch then ends the scan and returns the images found so far.
        /// </summary>
        private List<NotesCIDImage> GetCIDImages(string body)
        {
            List<NotesCIDImage> cidImages = new List<NotesCIDImage>();
            int indx = body.IndexOf("--=_related");
            while (indx > -1)
            {
                try
                {
                    body = body.Substring(indx);
                    int indx1 = body.IndexOf("_=");
                    // endStr is the boundary text up to "_=" plus "_=--", and it marks where this
                    // part's data stops.
                    string endStr = body.Substring(0, indx1) + "_=--";

                    body = body.Substring(indx1);
                    // The Content-Type is looked for only after the next Content-Transfer-Encoding
                    // header. Its value runs up to Content-ID, with line breaks and the header
                    // name stripped.
                    indx = body.IndexOf("Content-Type:", body.IndexOf("Content-Transfer-Encoding:"));
                    indx1 = body.IndexOf("Content-ID:");
                    string mimeType = body.Substring(indx, indx1 - indx).Replace("\r\n", "").Replace("Content-Type: ", "");

                    body = body.Substring(indx1);
                    // The cid is the text between the first '<' and the first '>' after
                    // Content-ID, so "Content-ID: <img1>" gives "img1".
                    string cid = body.Substring(body.IndexOf('<') + 1, body.IndexOf('>') - body.IndexOf('<') - 1);

                    indx = body.IndexOf('>') + 5;
                    indx1 = body.IndexOf(endStr);
                    string data = body.Substring(indx, indx1 - indx);

                    //this will remove unnecessary charcaters of base64
                    body = body.Substring(indx);
                    // The data is cut just after its last '=', dropping whatever follows the
                    // padding. Data with no '=' gives LastIndexOf -1 and so an empty string.
                    indx1 = data.LastIndexOf("=");
                    data = data.Substring(0, indx1 + 1);

                    cidImages.Add(new NotesCIDImage(mimeType, cid, data));

                    // The scan skips six characters from "_=--", the marker plus two more, before
                    // looking for the next related section.
                    body = body.Substring(body.IndexOf("_=--") + 6);
                    indx = body.IndexOf("--=_related");
                }
                catch (Exception ex)
                {
                    break;
                }
            }
            return cidImages;
        }
        /// <summary>
        /// Parses the HTML with AngleSharp and replaces each notesbitmap with an img. The src is a
        /// URL found inside the decoded payload, or else a data URI built from the payload itself.
        /// </summary>
        private string ReplaceNotesBitmapWithImg(string html)
        {
            static string NormalizeCssSize(string value)
            {
                // Quotes and spaces are trimmed first. So "'18'" becomes "18px", "18px" stays as
                // it is, and "50%" is returned unchanged because it is not an integer.
                if (string.IsNullOrWhiteSpace(value)) return value;
                value = value.Trim().Trim('"', '\'');
                // IBM Notes embeds small integers (e.g. width="18") which browsers treat as 18px
                if (value.EndsWith("px", StringComparison.OrdinalIgnoreCase)) return value;
                if (int.TryParse(value, out _))
                    return value + "px";
                return value;
            }

            static string? ExtractUrlFromDecoded(string decoded)
            {
                if (string.IsNullOrEmpty(decoded))
                    return null;

                var markers = new[] { "https://", "http://", "data:" };
                int earliest = -1;
                foreach (var m in markers)
                {
                    var idx = decoded.IndexOf(m, StringComparison.OrdinalIgnoreCase);
                    if (idx >= 0 && (earliest < 0 || idx < earliest))
                        earliest = idx;
                }

                if (earliest < 0)
                    return null;

                int start = earliest;
                int end = start;
                var allowed = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~:/?#[]@!$&'()*+,;=%";
                for (; end < decoded.Length; end++)
                {
                    char ch = decoded[end];
                    // A single quote ends the URL here, even though it also appears in the allowed
                    // set below.
                    if (ch == '\0' || ch == '\r' || ch == '\n' || ch == '\t' || ch == ' ' || ch == '<' || ch == '>' || ch == '\'' || ch == '"' || char.IsControl(ch) || ch > 127)
                        break;
                    if (!allowed.Contains(ch))
                        break;
                }

                var url = decoded.Substring(start, end - start).Trim();
                return url.Length > 0 ? url : null;
            }

            if (string.IsNullOrEmpty(html))
                return html;

            // OpenAsync is waited on so the method stays synchronous. The parser builds a full
            // document, so the output has html, head and body wrappers even when the input was a
            // fragment.
            var context = AngleSharp.BrowsingContext.New(AngleSharp.Configuration.Default);
            var task = context.OpenAsync(req => req.Content(html));
            task.Wait();
            var document = task.Result;

            // The matches are copied to a list first because elements are taken out of the tree
            // inside the loop.
            foreach (var element in document.QuerySelectorAll("notesbitmap").ToList())
            {
                // Whitespace is stripped so that line-wrapped base64 still decodes.
                string base64 = System.Text.RegularExpressions.Regex
                    .Replace(element.TextContent ?? string.Empty, "\\s+", string.Empty);
                string? decodedUrl = null;

                try
                {
                    // Notes stores Base64 payload in textContent. Decode it to find embedded image URL/data-uri.
                    byte[] raw = Convert.FromBase64String(base64);
                    // The bytes are read as UTF-8 first, then as code page 1252, and the first URL
                    // found wins.
                    decodedUrl = ExtractUrlFromDecoded(Encoding.UTF8.GetString(raw));
                    if (decodedUrl == null)
                        decodedUrl = ExtractUrlFromDecoded(Encoding.GetEncoding(1252).GetString(raw));
                    if (decodedUrl == null)
                    {
                        // No URL found; guess MIME from magic bytes and default to base64
                        string? mime = null;
                        // With no URL, the leading signature bytes pick the image type. Anything
                        // else is labelled application/octet-stream.
                        if (raw.Length >= 4 && raw[0] == 0x89 && raw[1] == 0x50 && raw[2] == 0x4E && raw[3] == 0x47) mime = "image/png";
                        else if (raw.Length >= 3 && raw[0] == 0xFF && raw[1] == 0xD8 && raw[2] == 0xFF) mime = "image/jpeg";
                        else if (raw.Length >= 3 && raw[0] == 0x47 && raw[1] == 0x49 && raw[2] == 0x46) mime = "image/gif";

                        if (mime != null)
                            decodedUrl = $"data:{mime};base64,{base64}";
                        else
                            decodedUrl = $"data:application/octet-stream;base64,{base64}";
                    }
                }
                catch
                {
                    // Invalid base64 makes FromBase64String throw. The payload is then kept
                    // unchanged as an octet-stream data URI.
                    decodedUrl = $"data:application/octet-stream;base64,{base64}";
                }

                var imgTag = document.CreateElement("img");
                imgTag.SetAttribute("src", decodedUrl);
                imgTag.SetAttribute("alt", string.Empty);
                imgTag.SetAttribute("loading", "lazy");

                // Carry the dimensions and style of a <picture> wrapper over to the image
                var parent = element.ParentElement;
                if (parent != null && parent.LocalName.Equals("picture", StringComparison.OrdinalIgnoreCase))
                {
                    var pictureWidth = parent.GetAttribute("width");
                    var pictureHeight = parent.GetAttribute("height");
                    var styleParts = new List<string>();

                    if (!string.IsNullOrEmpty(pictureWidth))
                        styleParts.Add($"width:{NormalizeCssSize(pictureWidth)}");
                    if (!string.IsNullOrEmpty(pictureHeight))
                        styleParts.Add($"height:{NormalizeCssSize(pictureHeight)}");

                    var pictureStyle = parent.GetAttribute("style");
                    if (!string.IsNullOrEmpty(pictureStyle))
                        styleParts.Add(pictureStyle.Trim());

                    // The size attributes come before the wrapper's own style. For example, width
                    // "18", height "10" and style "border:0" give "width:18px; height:10px;
                    // border:0".
                    if (styleParts.Count > 0)
                        imgTag.SetAttribute("style", string.Join("; ", styleParts));

                    var grandParent = parent.ParentElement;
                    if (grandParent != null)
                    {
                        // Inserting before and then removing keeps the image in the picture
                        // element's place. The notesbitmap goes with its wrapper.
                        grandParent.InsertBefore(imgTag, parent);
                        grandParent.RemoveChild(parent);
                    }
                    else
                    {
                        // With no parent element, ReplaceWith swaps the node in place.
                        parent.ReplaceWith(imgTag);
                    }
                }
                else
                {
                    var inlineParent = element.ParentElement;
                    if (inlineParent != null)
                    {
                        inlineParent.InsertBefore(imgTag, element);
                        inlineParent.RemoveChild(element);
                    }
                    else
                    {
                        element.ReplaceWith(imgTag);
                    }
                }
            }

            // The serialized root element is returned, or the input HTML if the document has no
            // root.
            return document.DocumentElement?.OuterHtml ?? html;
        }
        /// <summary>
        /// Uses the same AngleSharp parsing as above, but drops each notesbitmap. A picture wrapper
        /// around one is removed with it, so no empty wrapper is left.
        /// </summary>
        private string RemoveBitmapTags(string html)
        {
            if (string.IsNullOrEmpty(html))
                return html;

            var context = AngleSharp.BrowsingContext.New(AngleSharp.Configuration.Default);
            var task = context.OpenAsync(req => req.Content(html));
            task.Wait();
            var document = task.Result;

            foreach (var tag in document.QuerySelectorAll("notesbitmap").ToList())
            {
                var parent = tag.ParentElement;
                if (parent != null && parent.LocalName.Equals("picture", StringComparison.OrdinalIgnoreCase))
                    parent.Remove();
                else
                    tag.Remove();
            }

            return document.DocumentElement?.OuterHtml ?? html;
        }

        /// <summary>
        /// Writes one top-level MIME entity as text: headers, a blank line, its content, every
        /// descendant, then the closing boundary. A failure is passed on to the caller.
        /// </summary>
        private void GetMIME(StreamWriter writer, Domino.NotesMIMEEntity mimeEntity)
        {
            try
            {
                string content_Type = null;
                string headers = null;
                string preamble = null;
                string encoding = null;
                string asText = null;
                content_Type = mimeEntity.ContentType;
                
                headers = mimeEntity.Headers;
                encoding = mimeEntity.Encoding.ToString();
                //MIME-Version must be written on the topmost MIME message
                if (!headers.Contains("MIME-Version:"))
                    writer.WriteLine("MIME-Version: 1.0");
                writer.WriteLine(NormalizeMimeHeaders(headers));
                // The blank line separates the headers from the content, as MIME requires.
                writer.WriteLine();
                asText = mimeEntity.ContentAsText;
                // Content that is only whitespace is not written.
                if (asText != null && asText.Trim().Length > 0)
                {
                    writer.WriteLine(NormalizeUnicode(asText));
                }
                preamble = mimeEntity.Preamble;

                // GetNextEntity with SEARCH_DEPTH walks every descendant depth-first, and each one
                // is written flat by GetMimeChild.
                for (Domino.NotesMIMEEntity child = mimeEntity.GetFirstChildEntity(); child != null; child = child.GetNextEntity(Domino.SEARCH_PATH.SEARCH_DEPTH))
                {
                    GetMimeChild(writer, child);
                }
                // The root's closing boundary is written after all its descendants.
                writer.WriteLine(mimeEntity.BoundaryEnd);
                // Flushing puts the bytes into the MemoryStream before ToMapiMessage rewinds and
                // loads it.
                writer.Flush();
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        /// <summary>
        /// Writes one descendant entity: boundary start, headers, a blank line, its content as
        /// text, then its boundary end.
        /// </summary>
        private void GetMimeChild(StreamWriter writer, Domino.NotesMIMEEntity mimeEntity)
        {
            try
            {
                string content_Type = null;
                string headers = null;
                string preamble = null;
                content_Type = mimeEntity.ContentType;
                headers = mimeEntity.Headers;
                // Entities encoded as identity binary are skipped entirely, with no boundary
                // written for them.
                if (mimeEntity.Encoding == Domino.MIME_ENCODING.ENC_IDENTITY_BINARY)
                    return;
                preamble = mimeEntity.Preamble;

                writer.Write(mimeEntity.BoundaryStart);
                writer.WriteLine(NormalizeMimeHeaders(headers));
                writer.WriteLine();

                writer.Write(NormalizeUnicode(mimeEntity.ContentAsText));
                // The children of a multipart are written by the depth-first walk in GetMIME.
                writer.Write(mimeEntity.BoundaryEnd);
                
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public Aspose.Email.Mapi.MapiMessage ToMapiMessage(Domino.NotesDocument Mail)
        {
            // With ConvertMime false, Domino hands back the stored MIME entity instead of
            // converting it to rich text.
            Session.ConvertMime = false;

            MapiMessage mapiMessage = new MapiMessage();
            using (System.IO.MemoryStream msgStream = new System.IO.MemoryStream())
            {
                using (StreamWriter writer = new StreamWriter(msgStream))
                {
                    Domino.NotesMIMEEntity entity = Mail.GetMIMEEntity("Body");
                    if (entity == null)
                    {
                        // The flag is turned back on before the item-based fallback runs.
                        Session.ConvertMime = true;
                        return GetMapiMessage(Mail);
                    }
                    // GetMIME writes the root together with every entity below it.
                    GetMIME(writer, entity);
                    // The stream is rewound so MailMessage.Load reads from the first byte that
                    // GetMIME wrote.
                    msgStream.Position = 0;
                    using (MailMessage message = MailMessage.Load(msgStream))
                    {
                        // X-Unsent is "1" only when the document's parent view is "($Drafts)".
                        message.Headers.Add("X-Unsent", Mail.ParentView.Name == "($Drafts)" ? "1" : "0");
                        message.Headers.Add("X-Notes-Universal-ID", Mail.UniversalID);

                        message.HtmlBody = FinalizeHtmlBody(message.HtmlBody);

                        // Attachments parsed from the MIME are dropped and rebuilt from
                        // GetAttachments, with ConvertMime turned back on first.
                        message.Attachments.Clear();

                        Session.ConvertMime = true;
                        foreach (Attachment attachment in GetAttachments(Mail))
                        {
                            // AttachmentComparer decides what counts as a duplicate, so an
                            // attachment that compares equal to one already added is skipped.
                            if (!message.Attachments.Contains(attachment, new AttachmentComparer()))
                            {
                                message.Attachments.Add(attachment);
                            }
                        }

                        try
                        {
                            // When the MIME gives neither a plain nor an HTML body, the HTML is
                            // taken from the rich text Body instead.
                            if (string.IsNullOrEmpty(message.Body) && string.IsNullOrEmpty(message.HtmlBody))
                            {
                                message.HtmlBody = ExtractHtmlBodyFromRTF(Mail, message);
                            }
                            mapiMessage = MapiMessage.FromMailMessage(message);
                        }
                        catch (Exception ex)
                        {
                            throw;
                        }
                    }
                }
            }
            return mapiMessage;
        }

        /// <summary>
        /// Builds the message from the document's items when Body has no MIME entity. The subject,
        /// each address group and each date sit in their own try blocks, so one failing item does
        /// not stop the rest.
        /// </summary>
        private MapiMessage GetMapiMessage(Domino.NotesDocument Mail)
        {
            MapiMessage mapiMessage = new MapiMessage();

            using (Aspose.Email.MailMessage message = new Aspose.Email.MailMessage())
            {
                message.Headers.Add("X-Unsent", Mail.ParentView.Name == "($Drafts)" ? "1" : "0");
                message.Headers.Add("X-Notes-Universal-ID", Mail.UniversalID);

                Mail.GetFirstItem("Body");
                ExtractHtmlBodyFromRTF(Mail, message);

                try
                {
                    // A missing subject item gives an empty subject.
                    message.Subject = Mail.GetFirstItem("subject") == null ? "" : DisplayString(Mail.GetItemValue("subject"));
                }
                catch
                {

                }
                try
                {
                    var fromList = BuildAddressList(Mail, "From", "INetFrom");
                    // Only the first address from the From lists is used. An empty list leaves
                    // From as an empty string.
                    message.From = fromList.Count > 0 ? fromList[0] : string.Empty;
                }
                catch { }
                try
                {
                    foreach (var addr in BuildAddressList(Mail, "SendTo", "INetSendTo"))
                    {
                        message.To.Add(addr);
                    }
                }
                catch { }
                try
                {
                    foreach (var addr in BuildAddressList(Mail, "CopyTo", "INetCopyTo"))
                    {
                        message.CC.Add(addr);
                    }
                }
                catch { }
                try
                {
                    foreach (var addr in BuildAddressList(Mail, "BlindCopyTo", "INetBlindCopyTo"))
                    {
                        message.Bcc.Add(addr);
                    }
                }
                catch { }

                // The date is set before attachments and conversion, so it is part of the message
                // that FromMailMessage reads.
                SetMessageDate(message, Mail);

                try
                {
                    foreach (Attachment attachment in GetAttachments(Mail))
                    {
                        if (!message.Attachments.Contains(attachment, new AttachmentComparer()))
                        {
                            message.Attachments.Add(attachment);
                        }
                    }

                    mapiMessage = MapiMessage.FromMailMessage(message);
                    // MSGFLAG_ORIGIN_INTERNET is always set here, and MSGFLAG_HASATTACH is added
                    // only when at least one attachment was added.
                    if (message.Attachments.Count > 0)
                    {
                        mapiMessage.SetMessageFlags(MapiMessageFlags.MSGFLAG_ORIGIN_INTERNET);
                        mapiMessage.SetMessageFlags(MapiMessageFlags.MSGFLAG_HASATTACH);
                    }
                    else
                    {
                        mapiMessage.SetMessageFlags(MapiMessageFlags.MSGFLAG_ORIGIN_INTERNET);
                    }

                    // CreationTime
                    try
                    {
                        // Both DeliveryTime and ClientSubmitTime come from PostedDate. A missing
                        // or unparsable value leaves the property as it was.
                        mapiMessage.DeliveryTime = Convert.ToDateTime(DisplayString(Mail.GetItemValue("PostedDate")));
                    }
                    catch
                    {
                    }

                    // LastModificationTime
                    try
                    {
                        mapiMessage.ClientSubmitTime = Convert.ToDateTime(DisplayString(Mail.GetItemValue("PostedDate")));
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    throw;
                }
            }
            return mapiMessage;
        }
    }
}
