/*
 * Holds a contact's name, phone numbers, company details, web pages and primary email, plus a
 * color brush and a checked flag. FromMapiMessage fills it from the contact item inside a
 * MapiMessage. Initials is recomputed from FullName on every read.
 */
using Avalonia.Media;
using Aspose.Email.Mapi;
using VelleRen.Helpers;
using System.Collections.ObjectModel;
using System.Text;

namespace VelleRen.Models
{
    public class ContactInfo
    {
        /// <summary>
        /// FullName and Email are required, so every object initializer must set both, as the
        /// factory and the sample data do.
        /// </summary>
        public required string FullName { get; set; }
        public string? Business { get; set; }
        public string? Mobile { get; set; }
        public string? Home { get; set; }
        public string? Company { get; set; }
        public string? Title { get; set; }
        public string? PersonalHomePage { get; set; }
        public string? BusinessHomePage { get; set; }
        public required string Email { get; set; }
        public string Initials => GetInitials(FullName);
        public SolidColorBrush? RandomColor { get; set; }
        public bool IsChecked { get; set; }

        /// <summary>
        /// Takes the first character of each space-separated word, upper-cased, and keeps at most
        /// two: "mary ann lee" gives "MAL", which is cut to "MA". Empty fragments from repeated
        /// spaces are skipped, and a null or empty name gives an empty string.
        /// </summary>
        public static string GetInitials(string? fullName)
        {
            if (string.IsNullOrEmpty(fullName))
                return string.Empty;

            var sb = new StringBuilder();
            foreach (var word in fullName.Split(' '))
            {
                if (!string.IsNullOrEmpty(word))
                    sb.Append(char.ToUpperInvariant(word[0]));
            }
            string result = sb.ToString();
            return result.Length > 2 ? result.Substring(0, 2) : result;
        }

        public static ContactInfo FromMapiMessage(MapiMessage mapiMessage)
        {
            // The cast throws InvalidCastException when the message holds something other than a
            // contact.
            var mapiContact = (MapiContact)mapiMessage.ToMapiMessageItem();
            // FullName joins the given name, middle name and surname with single spaces and leaves
            // out null or empty parts, so a missing middle name yields no double space. Only the
            // first email address slot is read.
            return new ContactInfo
            {
                FullName = string.Join(" ", new[] { mapiContact.NameInfo.GivenName, mapiContact.NameInfo.MiddleName, mapiContact.NameInfo.Surname }.Where(s => !string.IsNullOrEmpty(s))),
                Company = mapiContact.ProfessionalInfo.CompanyName,
                Title = mapiContact.ProfessionalInfo.Title,
                PersonalHomePage = mapiContact.PersonalInfo.PersonalHomePage,
                BusinessHomePage = mapiContact.PersonalInfo.BusinessHomePage,
                Email = mapiContact.ElectronicAddresses.Email1.EmailAddress,
                Business = mapiContact.Telephones.BusinessTelephoneNumber,
                Mobile = mapiContact.Telephones.MobileTelephoneNumber,
                Home = mapiContact.Telephones.HomeTelephoneNumber,
                RandomColor = Helpers.ColorHelper.GetRandomColor(),
                IsChecked = false
            };
        }

        /// <summary>
        /// Generates a collection of dummy `ContactInfo` for testing purposes.
        /// </summary>
        /// <returns>An `ObservableCollection` of dummy `ContactInfo`.</returns>
        public static ObservableCollection<ContactInfo> GenerateDummyData()
        {
            return new ObservableCollection<ContactInfo>
        {
            new ContactInfo
            {
                FullName = "John Doe",
                Business = "+1-555-0101",
                Mobile = "+1-555-0101",
                Home = "+1-555-0101",
                Company = "Acme Corp",
                Email = "john.doe@example.com",
                RandomColor = Helpers.ColorHelper.GetRandomColor(),
                IsChecked = true
            },
            new ContactInfo
            {
                FullName = "Alice Smith",
                Business = "+1-555-0102",
                Mobile = "+1-555-0102",
                Home = "+1-555-0102",
                Company = "Contoso Inc.",
                Email="alice.smith@example.com",
                RandomColor = Helpers.ColorHelper.GetRandomColor(),
                IsChecked = false
            },
        };
        }

    }
}
