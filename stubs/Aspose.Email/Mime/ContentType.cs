// Stands in for Aspose.Email's Aspose.Email.Mime.ContentType and TransferEncoding; parsing hands on to MimeKit.
namespace Aspose.Email.Mime;

public enum TransferEncoding { QuotedPrintable, Base64, SevenBit, EightBit, Binary, Unknown }

/// <summary>A media type with parameters. Equal when the media type and parameters match (case-insensitive); ToString gives the bare media type.</summary>
public sealed class ContentType : IEquatable<ContentType>
{
    public ContentType() : this("application/octet-stream")
    {
    }
    public ContentType(string contentType)
    {
        if (!MimeKit.ContentType.TryParse(contentType ?? "", out var ct))
            ct = new MimeKit.ContentType("application", "octet-stream");
        MediaType = ct.MimeType.ToLowerInvariant();
        Name = ct.Name;
        CharSet = ct.Charset;
    }
    public string MediaType { get; set; }
    public string Name { get; set; }
    public string CharSet { get; set; }
    public override string ToString() => MediaType;
    public bool Equals(ContentType other) => other is not null
        && string.Equals(MediaType, other.MediaType, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Name, other.Name, StringComparison.Ordinal)
        && string.Equals(CharSet, other.CharSet, StringComparison.OrdinalIgnoreCase);
    public override bool Equals(object obj) => Equals(obj as ContentType);
    public override int GetHashCode() => HashCode.Combine(MediaType?.ToLowerInvariant(), Name, CharSet?.ToLowerInvariant());
    internal static ContentType FromMimeKit(MimeKit.ContentType ct) => new(ct.MimeType) { Name = ct.Name, CharSet = ct.Charset };
    internal MimeKit.ContentType ToMimeKit()
    {
        var ct = MimeKit.ContentType.Parse(MediaType);
        if (!string.IsNullOrEmpty(Name))
            ct.Name = Name;
        if (!string.IsNullOrEmpty(CharSet))
            ct.Charset = CharSet;
        return ct;
    }
}
