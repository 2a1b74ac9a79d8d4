/*
 * Converts a Domino Notes contact document into an Aspose MAPI message. ToMapiContact fills a
 * MapiContact by copying named Notes items one by one into its name, professional, personal,
 * telephone, address, event and electronic-address fields. Each copy sits in its own try with an
 * empty catch, so a failing item leaves only that field unset and the rest still run. It then
 * copies any $FILE attachments through temporary files, saves the contact in MSG format to a
 * memory stream, and reloads that stream as a MapiMessage.
 */
using Aspose.Email.Mapi;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Domino;
using Microsoft.Playwright;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection.Metadata;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Principal;

namespace VelleRen.Helpers
{
    public partial class NSFUtility
    {
        /// <summary>
        /// Takes a Notes document holding contact data, even though the parameter is named Mail,
        /// and returns the contact as a generic MapiMessage rather than a MapiContact. Field errors
        /// are swallowed, but attachment errors reach the caller.
        /// </summary>
        public MapiMessage ToMapiContact(NotesDocument Mail)
        {
            // The local shares the method's name. It is the one object every block below writes
            // into, and it is the object serialized at the end.
            MapiContact ToMapiContact = new MapiContact();
            try
            {
                // Body is the only field read through GetItemValue and the class's DisplayString
                // helper. Every other field reads the Text of the first item with the given name.
                ToMapiContact.Body = DisplayString(Mail.GetItemValue("Body"));
            }
            catch (Exception) { }
            try
            {
                // When GetFirstItem yields null, the null-conditional gives null and the field is
                // assigned null rather than throwing. Any exception that is thrown, including one
                // from the nested property chain on the left, is swallowed.
                ToMapiContact.NameInfo.DisplayNamePrefix = (Mail.GetFirstItem("Title"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.NameInfo.Nickname = (Mail.GetFirstItem("ShortName"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.NameInfo.DisplayName = (Mail.GetFirstItem("FullName"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.ProfessionalInfo.CompanyName = (Mail.GetFirstItem("CompanyName"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.ProfessionalInfo.Title = (Mail.GetFirstItem("JobTitle"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.ProfessionalInfo.DepartmentName = (Mail.GetFirstItem("Department"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.PersonalInfo.Location = (Mail.GetFirstItem("Location"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.PersonalInfo.Notes = (Mail.GetFirstItem("Comment"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.ProfessionalInfo.Assistant = (Mail.GetFirstItem("Assistant"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.ProfessionalInfo.ManagerName = (Mail.GetFirstItem("Manager"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.PersonalInfo.SpouseName = (Mail.GetFirstItem("Spouse"))?.Text;
            }
            catch (Exception) { }

            // The same OfficePhoneNumber item feeds both the business number here and the primary
            // number in the next block.
            try
            {
                ToMapiContact.Telephones.BusinessTelephoneNumber = (Mail.GetFirstItem("OfficePhoneNumber"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.Telephones.PrimaryTelephoneNumber = (Mail.GetFirstItem("OfficePhoneNumber"))?.Text;
            }
            catch (Exception) { }
            try
            {
                // Fax numbers are written into nested objects: BusinessFax here and HomeFax
                // further down.
                ToMapiContact.ElectronicAddresses.BusinessFax.FaxNumber = (Mail.GetFirstItem("OfficeFAXPhoneNumber"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.Telephones.MobileTelephoneNumber = (Mail.GetFirstItem("CellPhoneNumber"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.Telephones.HomeTelephoneNumber = (Mail.GetFirstItem("PhoneNumber"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.ElectronicAddresses.HomeFax.FaxNumber = (Mail.GetFirstItem("HomeFAXPhoneNumber"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.PersonalInfo.PersonalHomePage = (Mail.GetFirstItem("WebSite"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.PhysicalAddresses.WorkAddress.PostalCode = (Mail.GetFirstItem("OfficeZIP"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.PhysicalAddresses.WorkAddress.Country = (Mail.GetFirstItem("OfficeCountry"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.PhysicalAddresses.HomeAddress.PostalCode = (Mail.GetFirstItem("Zip"))?.Text;
            }
            catch (Exception) { }
            try
            {
                // The item name "country" is lower-case here, unlike "OfficeCountry" above, and it
                // is used as it stands.
                ToMapiContact.PhysicalAddresses.HomeAddress.Country = (Mail.GetFirstItem("country"))?.Text;
            }
            catch (Exception) { }
            try
            {
                // With no Birthday item, Convert.ToDateTime("") throws, as text that cannot be
                // parsed does, and the field is left unset.
                ToMapiContact.Events.Birthday = Convert.ToDateTime((Mail.GetFirstItem("Birthday")?.Text) ?? "");
            }
            catch (Exception) { }
            // The MiscPhone1 item becomes the other telephone number. The differently cased
            // "miscPhone2" item is read later for the third email address.
            try
            {
                ToMapiContact.Telephones.OtherTelephoneNumber = (Mail.GetFirstItem("MiscPhone1"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.Telephones.PagerTelephoneNumber = (Mail.GetFirstItem("PersPager"))?.Text;
            }
            catch (Exception) { }
            try
            {
                // This follows the same rule as Birthday: a missing Anniversary item or
                // unparseable text leaves the field unset.
                ToMapiContact.Events.WeddingAnniversary = Convert.ToDateTime((Mail.GetFirstItem("Anniversary"))?.Text ?? "");
            }
            catch (Exception) { }
            try
            {
                // This runs after the ShortName copy above and overwrites Nickname whenever the
                // AltFullNameSort item exists. If that item is absent, the ShortName value is
                // kept. Moving either block changes which value wins.
                ToMapiContact.NameInfo.Nickname = (Mail.GetFirstItem("AltFullNameSort"))?.Text ?? ToMapiContact.NameInfo.Nickname;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.PhysicalAddresses.WorkAddress.Street = (Mail.GetFirstItem("OfficeStreetAddress"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.PhysicalAddresses.WorkAddress.City = (Mail.GetFirstItem("OfficeCity"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.PhysicalAddresses.WorkAddress.StateOrProvince = (Mail.GetFirstItem("OfficeState"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.PhysicalAddresses.HomeAddress.Street = (Mail.GetFirstItem("StreetAddress"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.PhysicalAddresses.HomeAddress.City = (Mail.GetFirstItem("City"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.PhysicalAddresses.HomeAddress.StateOrProvince = (Mail.GetFirstItem("State"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.NameInfo.GivenName = (Mail.GetFirstItem("FirstName"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.NameInfo.MiddleName = (Mail.GetFirstItem("MiddleInitial"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.NameInfo.Surname = (Mail.GetFirstItem("LastName"))?.Text;
            }
            catch (Exception) { }
            try
            {
                // MailAddress is copied three times: into the default address, Email1 and Email2.
                // With no MailAddress item, all three are set to null.
                ToMapiContact.ElectronicAddresses.DefaultEmailAddress.EmailAddress = (Mail.GetFirstItem("MailAddress"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.ElectronicAddresses.Email1.EmailAddress = (Mail.GetFirstItem("MailAddress"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.ElectronicAddresses.Email2.EmailAddress = (Mail.GetFirstItem("MailAddress"))?.Text;
            }
            catch (Exception) { }
            try
            {
                // Email3 takes its value from the "miscPhone2" item, not from a mail-address item.
                ToMapiContact.ElectronicAddresses.Email3.EmailAddress = (Mail.GetFirstItem("miscPhone2"))?.Text;
            }
            catch (Exception) { }
            try
            {
                // The suffixed items PhoneNumber_8 and PhoneNumber_10 map to the assistant and
                // second home numbers.
                ToMapiContact.Telephones.AssistantTelephoneNumber = (Mail.GetFirstItem("PhoneNumber_8"))?.Text;
            }
            catch (Exception) { }
            try
            {
                ToMapiContact.Telephones.Home2TelephoneNumber = (Mail.GetFirstItem("PhoneNumber_10"))?.Text;
            }
            catch (Exception) { }
            try
            {
                // Autocomplete is turned on for every contact, whatever the source document
                // contains.
                ToMapiContact.ElectronicAddresses.UseAutocomplete = true;
            }
            catch (Exception) { }
            // Embedded files are copied only when the document reports embedded content. Unlike
            // the fields above, this loop has no catch, so any failure in it propagates to the
            // caller.
            if (Mail.HasEmbedded)
            {
                // Items is cast to object[] and each entry is treated as a NotesItem. A different
                // runtime type throws an invalid cast, and nothing here catches it.
                foreach (NotesItem eItem in (object[])Mail.Items)
                {
                    // The name test is an ordinal, case-sensitive comparison, so only items named
                    // exactly "$FILE" are treated as attachment lists.
                    if (eItem.Name.Equals("$FILE"))
                    {
                        // Each value of a $FILE item is used as an attachment name and looked up
                        // with GetAttachment.
                        foreach (object item in (object[])eItem.Values)
                        {
                            var attachment = Mail.GetAttachment((item.ToString()));
                            // GetFileName drops any directory part, so the temp path stays inside
                            // the temp folder. For example, a name of "docs\\plan.pdf" becomes
                            // "plan.pdf" under GetTempPath. Attachments with the same file name
                            // reuse one path, which works only because each file is deleted before
                            // the next one is extracted.
                            string tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileName(attachment.Name));
                            try
                            {
                                // The file has to be extracted to disk first, because its bytes
                                // are read back from that file, not taken from the attachment
                                // object.
                                attachment.ExtractFile(tempFile);
                                // The attachment is stored under its original Notes name,
                                // directory part included, together with the full contents of the
                                // extracted file.
                                ToMapiContact.Attachments.Add(attachment.Name, System.IO.File.ReadAllBytes(tempFile));
                            }
                            finally
                            {
                                // The delete runs even when the extract or the read throws, so no
                                // temp file stays behind.
                                System.IO.File.Delete(tempFile);
                            }
                        }
                    }

                }
            }
            // The contact is serialized in memory as MSG so that it can be reloaded in the
            // MapiMessage form this method returns.
            MemoryStream outStream = new MemoryStream();
            ToMapiContact.Save(outStream, ContactSaveFormat.Msg);
            // Save leaves the stream positioned at its end. Resetting the position to zero lets
            // Load read the MSG data from its start instead of from the end.
            outStream.Position = 0;
            // The returned message is built only from the saved MSG bytes, so later changes to the
            // local contact object do not affect it.
            return MapiMessage.Load(outStream);
        }
    }
}
