// Stands in for Aspose.Email's MailAddress and MailAddressCollection; parsing hands on to MimeKit's MailboxAddress.
namespace Aspose.Email;

public class MailAddress
{
    /// <summary>Takes "a@b", "Name &lt;a@b&gt;" or, leniently, any other text (e.g. a Notes name), kept as the address.</summary>
    public MailAddress(string address)
    {
        address = (address ?? throw new ArgumentNullException(nameof(address))).Trim();
        if (address.Length > 0 && MimeKit.MailboxAddress.TryParse(address, out var mb) && !string.IsNullOrEmpty(mb.Address))
        {
            Address = mb.Address;
            DisplayName = mb.Name ?? "";
        }
        else
        {
            Address = address;
            DisplayName = "";
        }
    }
    public MailAddress(string address, string displayName) : this(address)
    {
        if (!string.IsNullOrEmpty(displayName))
            DisplayName = displayName;
    }

    public string Address { get; set; }
    public string DisplayName { get; set; }
    public static implicit operator MailAddress(string address) => address == null ? null : new MailAddress(address);
    public override string ToString() => string.IsNullOrEmpty(DisplayName) ? Address : $"\"{DisplayName}\" <{Address}>";

    internal MimeKit.MailboxAddress ToMimeKit()
    {
        try
        {
            return new(DisplayName ?? "", Address ?? "");
        }
        // An address kept leniently (e.g. a Notes name such as "Anna Berg@Velle") is written as a name with no address.
        catch (MimeKit.ParseException)
        {
            return new(string.IsNullOrEmpty(DisplayName) ? Address : DisplayName, "");
        }
    }
    internal static MailAddress FromMimeKit(MimeKit.MailboxAddress mb) => new(mb.Address ?? "") { DisplayName = mb.Name ?? "" };
}

public class MailAddressCollection : List<MailAddress>
{
    public void Add(string address)
    {
        if (!string.IsNullOrWhiteSpace(address))
            Add(new MailAddress(address));
    }
    public override string ToString() => string.Join(", ", this);
}
