// Stands in for Aspose.Email's Aspose.Email.Mapi.MapiContact, its property sets (name, professional, personal,
// telephones, electronic addresses, physical addresses, events) and ContactSaveFormat. vCard 3.0 is written by hand;
// .msg (IPM.Contact) through MsgKit's Contact, read back by MapiItemReader.
using System.Globalization;
using System.Text;
using MsgKit;
using MsgKit.Enums;
using PropertyType = MsgKit.Enums.PropertyType;

namespace Aspose.Email.Mapi;

/// <summary>Vcf is the program's own name for VCard; both write vCard 3.0.</summary>
public enum ContactSaveFormat { Msg, VCard, Vcf }

public sealed class MapiContactNamePropertySet
{
    public string GivenName { get; set; }
    public string MiddleName { get; set; }
    public string Surname { get; set; }
    public string DisplayName { get; set; }
    public string Nickname { get; set; }
    public string DisplayNamePrefix { get; set; }
}

public sealed class MapiContactProfessionalPropertySet
{
    public string CompanyName { get; set; }
    public string Title { get; set; }
    public string DepartmentName { get; set; }
    public string Assistant { get; set; }
    public string ManagerName { get; set; }
}

public sealed class MapiContactPersonalInfoPropertySet
{
    public string Location { get; set; }
    public string Notes { get; set; }
    public string SpouseName { get; set; }
    public string PersonalHomePage { get; set; }
    public string BusinessHomePage { get; set; }
}

public sealed class MapiContactTelephonePropertySet
{
    public string BusinessTelephoneNumber { get; set; }
    public string PrimaryTelephoneNumber { get; set; }
    public string MobileTelephoneNumber { get; set; }
    public string HomeTelephoneNumber { get; set; }
    public string Home2TelephoneNumber { get; set; }
    public string OtherTelephoneNumber { get; set; }
    public string PagerTelephoneNumber { get; set; }
    public string AssistantTelephoneNumber { get; set; }
}

public sealed class MapiContactElectronicAddress
{
    public string EmailAddress { get; set; }
    public string DisplayName { get; set; }
    public string FaxNumber { get; set; }
}

public sealed class MapiContactElectronicAddressPropertySet
{
    public MapiContactElectronicAddress Email1 { get; } = new();
    public MapiContactElectronicAddress Email2 { get; } = new();
    public MapiContactElectronicAddress Email3 { get; } = new();
    public MapiContactElectronicAddress DefaultEmailAddress { get; } = new();
    public MapiContactElectronicAddress BusinessFax { get; } = new();
    public MapiContactElectronicAddress HomeFax { get; } = new();
    public bool UseAutocomplete { get; set; }
}

public sealed class MapiContactPhysicalAddress
{
    public string Street { get; set; }
    public string City { get; set; }
    public string StateOrProvince { get; set; }
    public string PostalCode { get; set; }
    public string Country { get; set; }
    internal bool IsEmpty => new[] { Street, City, StateOrProvince, PostalCode, Country }.All(string.IsNullOrEmpty);
}

public sealed class MapiContactPhysicalAddressPropertySet
{
    public MapiContactPhysicalAddress WorkAddress { get; } = new();
    public MapiContactPhysicalAddress HomeAddress { get; } = new();
}

/// <summary>Dates left at default (DateTime.MinValue) are "not set".</summary>
public sealed class MapiContactEventPropertySet
{
    public DateTime Birthday { get; set; }
    public DateTime WeddingAnniversary { get; set; }
}

public sealed class MapiContact : IMapiMessageItem
{
    public string Body { get; set; }
    public MapiContactNamePropertySet NameInfo { get; } = new();
    public MapiContactProfessionalPropertySet ProfessionalInfo { get; } = new();
    public MapiContactPersonalInfoPropertySet PersonalInfo { get; } = new();
    public MapiContactTelephonePropertySet Telephones { get; } = new();
    public MapiContactElectronicAddressPropertySet ElectronicAddresses { get; } = new();
    public MapiContactPhysicalAddressPropertySet PhysicalAddresses { get; } = new();
    public MapiContactEventPropertySet Events { get; } = new();
    public MapiAttachmentCollection Attachments { get; } = new();

    public void Save(string path, ContactSaveFormat format)
    {
        using var fs = File.Create(path);
        Save(fs, format);
    }

    public void Save(Stream stream, ContactSaveFormat format)
    {
        if (format == ContactSaveFormat.Msg)
            SaveMsg(stream);
        else
        {
            var b = new UTF8Encoding(false).GetBytes(ToVCard());
            stream.Write(b, 0, b.Length);
        }
    }

    internal string Subject => NameInfo.DisplayName ?? string.Join(" ", new[] { NameInfo.GivenName, NameInfo.Surname }.Where(s => !string.IsNullOrEmpty(s)));

    // ---- vCard 3.0 (RFC 2426) ----

    internal string ToVCard()
    {
        var sb = new StringBuilder();
        void Line(string name, string value, bool raw = false)
        {
            if (string.IsNullOrEmpty(value) || raw && value.Replace(";", "").Length == 0)
                return;
            Fold(sb, name + ":" + (raw ? value : Esc(value)));
        }
        static string Esc(string v) => v.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
        static string Date(DateTime d) => d == default ? null : d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var n = NameInfo;
        Fold(sb, "BEGIN:VCARD");
        Fold(sb, "VERSION:3.0");
        Fold(sb, "PRODID:-//VelleRen//Aspose.Email stand-in//EN");
        Fold(sb, "N:" + string.Join(";", new[] { n.Surname, n.GivenName, n.MiddleName, n.DisplayNamePrefix, null }.Select(s => Esc(s ?? ""))));
        string fn = !string.IsNullOrWhiteSpace(n.DisplayName) ? n.DisplayName : Subject;
        Fold(sb, "FN:" + Esc(string.IsNullOrWhiteSpace(fn) ? ElectronicAddresses.Email1.EmailAddress ?? "" : fn));
        Line("NICKNAME", n.Nickname);
        var p = ProfessionalInfo;
        Line("ORG", string.Join(";", new[] { p.CompanyName, p.DepartmentName }.Select(s => Esc(s ?? ""))).TrimEnd(';'), raw: true);
        Line("TITLE", p.Title);
        Line("X-MS-ASSISTANT", p.Assistant);
        Line("X-MS-MANAGER", p.ManagerName);
        Line("X-MS-SPOUSE", PersonalInfo.SpouseName);
        Line("X-LOCATION", PersonalInfo.Location);
        var t = Telephones;
        Line("TEL;TYPE=WORK,VOICE", t.BusinessTelephoneNumber);
        Line("TEL;TYPE=PREF,VOICE", t.PrimaryTelephoneNumber);
        Line("TEL;TYPE=CELL,VOICE", t.MobileTelephoneNumber);
        Line("TEL;TYPE=HOME,VOICE", t.HomeTelephoneNumber);
        Line("TEL;TYPE=HOME,VOICE", t.Home2TelephoneNumber);
        Line("TEL;TYPE=VOICE", t.OtherTelephoneNumber);
        Line("TEL;TYPE=PAGER", t.PagerTelephoneNumber);
        Line("TEL;TYPE=X-ASSISTANT", t.AssistantTelephoneNumber);
        var e = ElectronicAddresses;
        Line("TEL;TYPE=WORK,FAX", e.BusinessFax.FaxNumber);
        Line("TEL;TYPE=HOME,FAX", e.HomeFax.FaxNumber);
        string def = e.DefaultEmailAddress.EmailAddress;
        var emails = new[] { e.Email1, e.Email2, e.Email3 }.Select(x => x.EmailAddress).Where(x => !string.IsNullOrEmpty(x)).ToList();
        if (!string.IsNullOrEmpty(def) && !emails.Contains(def))
            emails.Insert(0, def);
        foreach (var m in emails)
            Line(m == def || string.IsNullOrEmpty(def) && m == emails[0] ? "EMAIL;TYPE=INTERNET,PREF" : "EMAIL;TYPE=INTERNET", m);
        static string Adr(MapiContactPhysicalAddress a) => a.IsEmpty ? null :
            ";;" + string.Join(";", new[] { a.Street, a.City, a.StateOrProvince, a.PostalCode, a.Country }.Select(s => Esc(s ?? "")));
        Line("ADR;TYPE=WORK", Adr(PhysicalAddresses.WorkAddress), raw: true);
        Line("ADR;TYPE=HOME", Adr(PhysicalAddresses.HomeAddress), raw: true);
        Line("URL;TYPE=HOME", PersonalInfo.PersonalHomePage);
        Line("URL;TYPE=WORK", PersonalInfo.BusinessHomePage);
        Line("BDAY", Date(Events.Birthday), raw: true);
        Line("X-ANNIVERSARY", Date(Events.WeddingAnniversary), raw: true);
        Line("NOTE", string.Join("\n\n", new[] { Body, PersonalInfo.Notes }.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct()));
        Fold(sb, "END:VCARD");
        return sb.ToString();
    }

    /// <summary>Appends a content line, folded after 75 octets (UTF-8) as RFC 2425 asks.</summary>
    private static void Fold(StringBuilder sb, string line)
    {
        int octets = 0;
        foreach (var ch in line)
        {
            int size = char.IsHighSurrogate(ch) ? 4 : char.IsLowSurrogate(ch) ? 0 : ch < 0x80 ? 1 : ch < 0x800 ? 2 : 3;
            if (octets + size > 75)
            {
                sb.Append("\r\n ");
                octets = 1;
            }
            sb.Append(ch);
            octets += size;
        }
        sb.Append("\r\n");
    }

    // ---- .msg ----

    private void SaveMsg(Stream stream)
    {
        var n = NameInfo;
        var p = ProfessionalInfo;
        var i = PersonalInfo;
        var t = Telephones;
        var e = ElectronicAddresses;
        var wa = PhysicalAddresses.WorkAddress;
        var ha = PhysicalAddresses.HomeAddress;
        static Address Mail(MapiContactElectronicAddress a) =>
            string.IsNullOrEmpty(a.EmailAddress) ? null : new Address(a.EmailAddress, a.DisplayName ?? a.EmailAddress, MsgKit.Enums.AddressType.Smtp);
        var c = new Contact(MsgItems.NoSender, Subject ?? "", false, false)
        {
            GivenName = n.GivenName,
            MiddleName = n.MiddleName,
            SurName = n.Surname,
            NickName = n.Nickname,
            Title = p.Title,
            DepartmentName = p.DepartmentName,
            ManagerName = p.ManagerName,
            SpouseName = i.SpouseName,
            PersonalHomePage = i.PersonalHomePage,
            PrimaryTelephoneNumber = t.PrimaryTelephoneNumber,
            MobileTelephoneNumber = t.MobileTelephoneNumber,
            PagerTelephoneNumber = t.PagerTelephoneNumber,
            Email1 = Mail(e.Email1),
            Email2 = Mail(e.Email2),
            Email3 = Mail(e.Email3),
            BirthDay = MsgItems.UtcOrNull(Events.Birthday),
            WeddingAnniversary = MsgItems.UtcOrNull(Events.WeddingAnniversary),
            Business = new ContactBusiness
            {
                Street = wa.Street,
                City = wa.City,
                State = wa.StateOrProvince,
                PostalCode = wa.PostalCode,
                Country = wa.Country,
                HomePage = i.BusinessHomePage,
                FaxNumber = e.BusinessFax.FaxNumber
            },
            Home = new ContactHome
            {
                Street = ha.Street,
                City = ha.City,
                State = ha.StateOrProvince,
                PostalCode = ha.PostalCode,
                Country = ha.Country,
                FaxNumber = e.HomeFax.FaxNumber
            },
            BodyText = Body,
            IconIndex = MessageIconIndex.Contact,
        };
        MsgItems.Set(c, PropertyTags.PR_DISPLAY_NAME_W, n.DisplayName);
        MsgItems.Set(c, PropertyTags.PR_COMPANY_NAME_W, p.CompanyName);
        MsgItems.Set(c, PropertyTags.PR_ASSISTANT_W, p.Assistant);
        MsgItems.Set(c, PropertyTags.PR_LOCATION_W, i.Location);
        MsgItems.Set(c, PropertyTags.PR_BUSINESS_TELEPHONE_NUMBER_W, t.BusinessTelephoneNumber);
        MsgItems.Set(c, PropertyTags.PR_HOME_TELEPHONE_NUMBER_W, t.HomeTelephoneNumber);
        MsgItems.Set(c, PropertyTags.PR_HOME2_TELEPHONE_NUMBER_W, t.Home2TelephoneNumber);
        MsgItems.Set(c, PropertyTags.PR_OTHER_TELEPHONE_NUMBER_W, t.OtherTelephoneNumber);
        MsgItems.Set(c, PropertyTags.PR_ASSISTANT_TELEPHONE_NUMBER_W, t.AssistantTelephoneNumber);
        MsgItems.Set(c, MsgItems.Notes, MsgItems.PsetStandIn, PropertyType.PT_UNICODE, i.Notes);
        MsgItems.Set(c, MsgItems.DefaultEmail, MsgItems.PsetStandIn, PropertyType.PT_UNICODE, e.DefaultEmailAddress.EmailAddress);
        if (e.UseAutocomplete)
            MsgItems.Set(c, MsgItems.Autocomplete, MsgItems.PsetStandIn, PropertyType.PT_BOOLEAN, true);
        MsgItems.AddAttachments(c, Attachments);
        MsgItems.Save(c, stream, MsgItems.ItemFlags(Attachments, 0), strings: new (ushort, string)[] { (0x3A45, n.DisplayNamePrefix), (0x3A5C, ha.StateOrProvince) }); // prefix, home state
    }
}
