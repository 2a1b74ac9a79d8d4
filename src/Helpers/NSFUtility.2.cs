/*
 * Converts Lotus Notes documents, read through the Domino COM API, into Aspose.Email objects. For
 * mail, it exports a document to DXL, rewrites the XML into HTML, and sets that HTML on a
 * MailMessage, with inline pictures added as linked resources whose Content-IDs match the img src
 * values. GetAttachments extracts each $FILE attachment to the temp directory and wraps it as an
 * Aspose attachment, and ToMapiContactItem copies named contact items into a MapiContact. The HTML
 * path relies on the Session member and on helpers defined elsewhere in this partial class; most
 * steps swallow their own exceptions, so partial results come back rather than errors.
 */
using Aspose.Email;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using TreeksLicensingLibrary2;
using Domino;
using Aspose.Email.Mime;
using Aspose.Email.Mapi;

namespace VelleRen.Helpers
{
    public partial class NSFUtility
    {
        /// <summary>
        /// Builds the HTML in stages on one XmlDocument: it drops attachment refs, turns pictures
        /// into img tags, and wraps each run in font tags. It then serializes each richtext child
        /// through GetHtml and maps the remaining DXL tag names to HTML by string replacement. The
        /// result goes through FinalizeHtmlBody, is set as message.HtmlBody, and is also returned.
        /// </summary>
        private string ExtractHtmlBodyFromRTF(NotesDocument Mail, MailMessage message)
        {
            // This sets a property on the shared Session, so it stays in effect for any later call
            // that uses the same session.
            Session.ConvertMime = true;
            NotesDXLExporter DXLExporter = Session.CreateDXLExporter();
            // Notes bitmaps come out as gif elements, one of the three image types the picture
            // loop below recognises.
            DXLExporter.ConvertNotesbitmapsToGIF = true;
            DXLExporter.OutputDOCTYPE = false;
            // The export is loaded straight into an XmlDocument next, so the string must be
            // well-formed XML.
            string DXL = DXLExporter.Export(Mail);

            XmlDocument xmlDocument = new XmlDocument();
            // Parsing happens outside any try block, so DXL that fails to load throws to the
            // caller before any HTML is built.
            xmlDocument.InnerXml = DXL;

            string htmlBody = string.Empty;

            // Holds the images found in picture elements; it is replaced wholesale later if the
            // unquoted cid form turns up.
            List<NotesCIDImage> list = new List<NotesCIDImage>();

            bool isHxOnly = false;

            // Clean up 'attachmentref' from XML
            XmlNodeList attachmentrefItem = xmlDocument.GetElementsByTagName("attachmentref");
            if (attachmentrefItem.Count > 0)
            {
                try
                {
                    // Each pass removes the first match and queries again until none are left,
                    // rather than enumerating a list that shrinks as nodes are removed.
                    while (attachmentrefItem.Count > 0)
                    {
                        XmlNode node = attachmentrefItem[0];
                        node.ParentNode?.RemoveChild(node);
                        attachmentrefItem = xmlDocument.GetElementsByTagName("attachmentref");
                    }
                }
                catch (Exception) { }
            }

            // Clean up 'urllink' 'compositedata'
            foreach (XmlNode urllink in xmlDocument.GetElementsByTagName("urllink"))
            {
                // Only compositedata children are stripped, so the link text itself survives into
                // the later anchor.
                foreach (XmlNode compositedata in urllink.ChildNodes)
                {
                    if (compositedata.Name == "compositedata")
                    {
                        urllink.RemoveChild(compositedata);
                    }
                }
            }

            XmlNodeList list2 = xmlDocument.GetElementsByTagName("picture");
            if (list2.Count > 0 || (list2.Count > 0 && isHxOnly))
            {
                try
                {
                    int count = 0;
                    foreach (XmlNode item in list2)
                    {
                        // The counter advances once per picture element, even one with no image
                        // child, so the third picture gets the UNID followed by 2.
                        string cID = Mail.UniversalID + (count++).ToString();

                        foreach (XmlNode childNode in item.ChildNodes)
                        {
                            // Only the first jpeg, png or gif child is taken; its base64 text is
                            // kept with newlines trimmed from both ends only.
                            if (childNode.Name == "jpeg" || childNode.Name == "png" || childNode.Name == "gif")
                            {
                                list.Add(new NotesCIDImage(childNode.Name, cID, childNode.InnerText.Trim('\n'), item, item.Attributes));
                                break;
                            }
                        }
                    }

                    // Collection is finished before any picture is rewritten, so emptying the
                    // nodes here cannot change which pictures were found.
                    foreach (NotesCIDImage item in list)
                    {
                        List<XmlAttribute> pictureAttributes = item.Attributes.Cast<XmlAttribute>().ToList();
                        // RemoveAll clears children and attributes alike, so after this the image
                        // bytes exist only in the NotesCIDImage entry.
                        item.XmlNode.RemoveAll();
                        XmlNode xmlNode2 = xmlDocument.CreateElement("img");
                        XmlAttribute styleAttribute = xmlDocument.CreateAttribute("style");
                        styleAttribute.Value = "margin:4px 4px 0px;";

                        XmlAttribute attribute = xmlDocument.CreateAttribute("src");
                        // This src value must equal the ContentId given to the linked resource
                        // below for the mail client to show the image inline.
                        attribute.Value = "cid:" + item.CID;
                        xmlNode2.Attributes.Append(attribute);
                        xmlNode2.Attributes.Append(styleAttribute);
                        // Attributes are appended from the list captured before RemoveAll,
                        // which lets the new <img> carry the picture's size attributes.
                        foreach (XmlAttribute cItemAttribute in pictureAttributes)
                        {
                            xmlNode2.Attributes.Append(cItemAttribute);
                        }
                        item.XmlNode.AppendChild(xmlNode2);
                    }
                }
                catch (Exception) { }
            }

            // If anything in this block throws, htmlBody keeps whatever was appended so far and is
            // not wrapped in the html skeleton.
            try
            {
                XmlNodeList elementsByTagName = xmlDocument.GetElementsByTagName("run");
                string text2 = "";

                foreach (XmlNode item4 in elementsByTagName)
                {
                    try
                    {
                        // This is reset for every run so that face and color from one run never
                        // leak into the next.
                        text2 = "";
                        XmlNode firstChild = item4.FirstChild;
                        // The run's first child is treated as its font description and removed, so
                        // only the run's content gets wrapped. A run with no children throws here
                        // and is skipped by the inner catch.
                        item4.RemoveChild(firstChild);
                        string name;

                        // Only name and color are used; name becomes face. For example,
                        // name="Arial" color="system" yields face="Arial" color="#c0c0c0", and any
                        // other attribute is ignored.
                        foreach (XmlAttribute cItemAttribute2 in firstChild.Attributes)
                        {
                            name = cItemAttribute2.Name;
                            if (!(name == "name"))
                            {
                                if (name == "color")
                                {
                                    string value = cItemAttribute2.Value;
                                    text2 = text2 + " color=\"" + ((!(value == "system")) ? cItemAttribute2.Value : "#c0c0c0") + "\"";
                                }
                            }
                            else
                            {
                                text2 = text2 + " face=\"" + cItemAttribute2.Value + "\"";
                            }
                        }

                        // Each of the seven listed styles picks a nesting of b, i and u inside
                        // font. A style value not in the list leaves the run with no wrapper at
                        // all, so its face and color are dropped.
                        if (firstChild.Attributes.GetNamedItem("style") != null)
                        {
                            string value2;
                            switch (value2 = firstChild.Attributes.GetNamedItem("style").Value)
                            {
                                case "bold":
                                    // Assigning InnerXml reparses the string; if the result is not
                                    // well-formed, the inner catch leaves the run with its
                                    // original content.
                                    item4.InnerXml = "<font" + text2 + "><b>" + item4.InnerXml + "</b></font>";
                                    break;
                                case "italic":
                                    item4.InnerXml = "<font" + text2 + "><i>" + item4.InnerXml + "</i></font>";
                                    break;
                                case "underline":
                                    item4.InnerXml = "<font" + text2 + "><u>" + item4.InnerXml + "</u></font>";
                                    break;
                                case "bold underline":
                                    item4.InnerXml = "<font" + text2 + "><b><u>" + item4.InnerXml + "</u></b></font>";
                                    break;
                                case "bold italic":
                                    item4.InnerXml = "<font" + text2 + "><b><i>" + item4.InnerXml + "</i></b></font>";
                                    break;
                                case "italic underline":
                                    item4.InnerXml = "<font" + text2 + "><u><i>" + item4.InnerXml + "</i></u></font>";
                                    break;
                                case "bold italic underline":
                                    item4.InnerXml = "<font" + text2 + "><b><i><u>" + item4.InnerXml + "</u></i></b></font>";
                                    break;
                            }
                        }
                        else
                        {
                            // A run without a style still gets a font element carrying face and
                            // color.
                            item4.InnerXml = "<font" + text2 + ">" + item4.InnerXml + "</font>";
                        }
                    }
                    catch (Exception) { }
                }

                // When there are several richtext elements, their serialized children are appended
                // in document order into one body string.
                foreach (XmlNode item5 in xmlDocument.GetElementsByTagName("richtext"))
                {
                    foreach (XmlNode childNode2 in item5.ChildNodes)
                    {
                        htmlBody += GetHtml(childNode2);
                    }

                    htmlBody = htmlBody.Replace("<break", "<br");
                }

                // This removes each remaining compositedata by its exact OuterXml text, so it only
                // works where GetHtml produced the same markup.
                foreach (XmlNode item6 in xmlDocument.GetElementsByTagName("compositedata"))
                {
                    htmlBody = htmlBody.Replace(item6.OuterXml, "");
                }

                // Only the tag name changes; the link's attributes carry over unchanged onto the a
                // element.
                htmlBody = htmlBody.Replace("<urllink", "<a");
                htmlBody = htmlBody.Replace("</urllink>", "</a>");

                // Drops the DXL namespace declaration from the serialized nodes and turns
                // horizontal rules into hr.
                htmlBody = htmlBody.Replace("xmlns=\"http://www.lotus.com/dxl\"", "").Replace("<horizrule", "<hr");
                htmlBody = "<html>\n\t<head>\n\t\t<meta charset=\"utf-8\">\n\t\t" +
                            "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\">" +
                            "</head>\n" +
                            "\t\t<body>" + htmlBody + "</body>\n</html>";
            }
            catch (Exception) { }


            // Each collected picture is base64-decoded and attached with type image/jpeg, png or
            // gif and its cid as ContentId; one that fails to decode is skipped on its own.
            if (htmlBody.Contains("<img src=\"cid:"))
            {
                foreach (NotesCIDImage item10 in list)
                {
                    try
                    {
                        string attachmentName = $"{item10.CID}.{item10.Type}";
                        byte[] bytes = Convert.FromBase64String(item10.Image);
                        // The stream is not disposed here; it stays with the resource that is
                        // added to the message.
                        var linkedRes = new LinkedResource(new MemoryStream(bytes), $"image/{item10.Type}");
                        linkedRes.ContentId = item10.CID;
                        message.LinkedResources.Add(linkedRes);
                    }
                    catch (Exception) { }
                }
            }


            // This branch handles the unquoted cid form. It concatenates the decoded text of every
            // item named Body, each followed by a newline, and rebuilds the image list from that
            // text through GetCIDImages.
            if (htmlBody.Contains("<img src=cid:"))
            {
                string body = "";
                foreach (XmlNode item in xmlDocument.GetElementsByTagName("item"))
                {
                    if (item.Attributes.GetNamedItem("name").InnerText == "Body")
                    {
                        body = body + Base64Decode(item.FirstChild.InnerXml + "\n");
                    }
                }

                list = GetCIDImages(body);

                foreach (NotesCIDImage item8 in list)
                {
                    try
                    {
                        string attachmentName = $"{item8.CID}.{item8.Type}";
                        byte[] bytes = Convert.FromBase64String(item8.Image);

                        var linkedRes = new LinkedResource(new MemoryStream(bytes), $"image/{item8.Type}");
                        linkedRes.ContentId = item8.CID;

                        if (!message.LinkedResources.Contains(linkedRes))
                        {
                            message.LinkedResources.Add(linkedRes);
                        }
                    }
                    catch (Exception) { }
                }
            }

            // Finalization runs even when an earlier stage failed, so an empty or unwrapped string
            // can reach it.
            htmlBody = FinalizeHtmlBody(htmlBody);

            // The message and the caller both receive the same finalized string.
            message.HtmlBody = htmlBody;
            return htmlBody;
        }

        /// <summary>
        /// Returns the document's file attachments, with duplicates under AttachmentComparer
        /// dropped. The extracted temp files are not deleted here. A failure on one file skips only
        /// that file, and an outer failure yields whatever was collected so far.
        /// </summary>
        public List<Aspose.Email.Attachment> GetAttachments(NotesDocument Mail)
        {
            List<Aspose.Email.Attachment> attachments = new List<Aspose.Email.Attachment>();

            try
            {
                // A document with no embedded objects returns an empty list without looking at its
                // items.
                if (Mail.HasEmbedded)
                {
                    object[] Items = Mail.Items;
                    string path = "";
                    // Every item is scanned, because a document can hold several $FILE items and
                    // each value in one is an attachment name.
                    for (int i = 0; i < Items.Length; i++)
                    {
                        Domino.NotesItem Item = (NotesItem)Items[i];
                        if (Item.Name.Equals("$FILE"))
                        {
                            object[] files = Item.Values;
                            for (int j = 0; j < files.Length; j++)
                            {
                                try
                                {
                                    NotesEmbeddedObject EO = Mail.GetAttachment(files[j].ToString());
                                    // GetFileName strips any directory part of the converted name,
                                    // so the file is written directly into the temp directory.
                                    path = (System.IO.Path.GetTempPath() + System.IO.Path.GetFileName(ConvertToUnicode(EO.Name, "UTF-8")));
                                    EO.ExtractFile(path);
                                    var newAttachment = new Aspose.Email.Attachment(path);

                                    // A new attachment that matches one already collected is
                                    // disposed instead of added, which releases what it opened on
                                    // the temp file.
                                    if (!attachments.Contains(newAttachment, new AttachmentComparer()))
                                    {
                                        attachments.Add(newAttachment);
                                    }
                                    else
                                    {
                                        newAttachment.Dispose();
                                    }
                                }
                                catch (Exception) { }
                            }
                        }

                    }
                }
            }
            catch (Exception) { }

            // The list can be empty, but it is never null.
            return attachments;
        }

        /// <summary>
        /// Copies named items from a contact document into a new MapiContact. Every field has its
        /// own try, so a missing or bad item leaves that field as it was, and mapping continues. A
        /// missing item yields "" through the null-conditional, and later assignments to the same
        /// property overwrite earlier ones.
        /// </summary>
        public MapiContact ToMapiContactItem(NotesDocument Mail)
        {
            MapiContact contactItem = new MapiContact();
            try
            {
                // DisplayString turns the Body item's value array into the contact's body text.
                contactItem.Body = DisplayString(Mail.GetItemValue("Body"));
            }
            catch (Exception) { }

            try
            {
                contactItem.NameInfo.Nickname = Mail.GetFirstItem("ShortName")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.ProfessionalInfo.CompanyName = Mail.GetFirstItem("CompanyName")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.ProfessionalInfo.Title = Mail.GetFirstItem("JobTitle")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.ProfessionalInfo.DepartmentName = Mail.GetFirstItem("Department")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.PersonalInfo.Location = Mail.GetFirstItem("Location")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.PersonalInfo.Notes = Mail.GetFirstItem("Comment")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.ProfessionalInfo.Assistant = Mail.GetFirstItem("Assistant")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.ProfessionalInfo.ManagerName = Mail.GetFirstItem("Manager")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.PersonalInfo.SpouseName = Mail.GetFirstItem("Spouse")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                // The office number fills both the business and primary telephone slots.
                contactItem.Telephones.BusinessTelephoneNumber = Mail.GetFirstItem("OfficePhoneNumber")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.Telephones.PrimaryTelephoneNumber = Mail.GetFirstItem("OfficePhoneNumber")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.ElectronicAddresses.BusinessFax.FaxNumber = Mail.GetFirstItem("OfficeFAXPhoneNumber")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.Telephones.MobileTelephoneNumber = Mail.GetFirstItem("CellPhoneNumber")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.Telephones.HomeTelephoneNumber = Mail.GetFirstItem("PhoneNumber")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.ElectronicAddresses.HomeFax.FaxNumber = Mail.GetFirstItem("HomeFAXPhoneNumber")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.PersonalInfo.PersonalHomePage = Mail.GetFirstItem("WebSite")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.PhysicalAddresses.WorkAddress.PostalCode = Mail.GetFirstItem("OfficeZIP")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.PhysicalAddresses.WorkAddress.Country = Mail.GetFirstItem("OfficeCountry")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.PhysicalAddresses.HomeAddress.PostalCode = Mail.GetFirstItem("Zip")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.PhysicalAddresses.HomeAddress.Country = Mail.GetFirstItem("country")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                // With no Birthday item, the fallback "" makes Convert.ToDateTime throw, and the
                // catch leaves the birthday at its default.
                contactItem.Events.Birthday = Convert.ToDateTime(Mail.GetFirstItem("Birthday")?.Text ?? "");
            }
            catch (Exception) { }

            try
            {
                contactItem.NameInfo.DisplayName = Mail.GetFirstItem("FullName")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.Telephones.OtherTelephoneNumber = Mail.GetFirstItem("MiscPhone1")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.Telephones.PagerTelephoneNumber = Mail.GetFirstItem("PersPager")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                // An absent or unparsable anniversary is handled the same way as the birthday
                // above.
                contactItem.Events.WeddingAnniversary = Convert.ToDateTime(Mail.GetFirstItem("Anniversary")?.Text ?? "");
            }
            catch (Exception) { }

            try
            {
                // The fallback keeps the ShortName value set earlier when AltFullNameSort is
                // absent, instead of clearing it to "".
                contactItem.NameInfo.Nickname = Mail.GetFirstItem("AltFullNameSort")?.Text ?? contactItem.NameInfo.Nickname;
            }
            catch (Exception) { }

            try
            {
                contactItem.NameInfo.Surname = Mail.GetFirstItem("Suffix")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.PhysicalAddresses.WorkAddress.Street = Mail.GetFirstItem("OfficeStreetAddress")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.PhysicalAddresses.WorkAddress.City = Mail.GetFirstItem("OfficeCity")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.PhysicalAddresses.WorkAddress.StateOrProvince = Mail.GetFirstItem("OfficeState")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.PhysicalAddresses.HomeAddress.Street = Mail.GetFirstItem("StreetAddress")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.PhysicalAddresses.HomeAddress.City = Mail.GetFirstItem("City")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.PhysicalAddresses.HomeAddress.StateOrProvince = Mail.GetFirstItem("State")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.NameInfo.GivenName = Mail.GetFirstItem("FirstName")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.NameInfo.MiddleName = Mail.GetFirstItem("MiddleInitial")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.NameInfo.Surname = Mail.GetFirstItem("LastName")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                // The same MailAddress value is written to the default address and to Email1 and
                // Email2.
                contactItem.ElectronicAddresses.DefaultEmailAddress.EmailAddress = Mail.GetFirstItem("MailAddress")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.ElectronicAddresses.Email1.EmailAddress = Mail.GetFirstItem("MailAddress")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.ElectronicAddresses.Email2.EmailAddress = Mail.GetFirstItem("MailAddress")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.ElectronicAddresses.Email3.EmailAddress = Mail.GetFirstItem("miscPhone2")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.Telephones.AssistantTelephoneNumber = Mail.GetFirstItem("PhoneNumber_8")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                contactItem.Telephones.Home2TelephoneNumber = Mail.GetFirstItem("PhoneNumber_10")?.Text ?? "";
            }
            catch (Exception) { }

            try
            {
                // This is a fixed setting rather than a value from the document.
                contactItem.ElectronicAddresses.UseAutocomplete = true;
            }
            catch (Exception) { }

            // Unlike GetAttachments, this loop has no catch, so an extraction or read failure
            // propagates to the caller. It adds each file under its stored name and deletes the
            // temp copy right after reading it, or after the failure.
            if (Mail.HasEmbedded)
            {
                object[] Items = Mail.Items;

                for (int i = 0; i < Items.Length; i++)
                {
                    NotesItem Item = (NotesItem)Items[i];

                    if (Item.Name.Equals("$FILE"))
                    {
                        object[] files = Item.Values;
                        for (int j = 0; j < files.Length; j++)
                        {
                            NotesEmbeddedObject attachment = Mail.GetAttachment(files[j].ToString());
                            // The temp name comes from the raw attachment name, without the
                            // Unicode conversion used in GetAttachments.
                            string tempFile = System.IO.Path.GetTempPath() + System.IO.Path.GetFileName(attachment.Name);
                            try
                            {
                                attachment.ExtractFile(tempFile);
                                // The bytes are read into memory before the finally block deletes
                                // the temp file, so the contact keeps its own copy.
                                contactItem.Attachments.Add(attachment.Name, File.ReadAllBytes(tempFile));
                            }
                            finally
                            {
                                File.Delete(tempFile);
                            }
                        }
                    }
                }
            }

            // The contact is returned with whatever fields could be mapped; attachment failures
            // above surface as exceptions instead.
            return contactItem;
        }
    }
}
