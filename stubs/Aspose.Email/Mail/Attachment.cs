// Stands in for Aspose.Email's Attachment, AttachmentCollection, LinkedResource, LinkedResourceCollection and AlternateView:
// in-memory byte holders that MailMessage hands on to MimeKit parts.
using System.Text;
using Aspose.Email.Mime;

namespace Aspose.Email;

/// <summary>Shared base of Attachment and LinkedResource: bytes, content type, content id.</summary>
public abstract class AttachmentBase : IDisposable
{
    internal byte[] Data = Array.Empty<byte>();
    /// <summary>A fresh read-only stream over the content on every read.</summary>
    public Stream ContentStream => new MemoryStream(Data, false);
    public ContentType ContentType { get; set; } = new ContentType("application/octet-stream");
    public string ContentId { get; set; }
    public TransferEncoding TransferEncoding { get; set; } = TransferEncoding.Base64;
    public void Save(Stream stream) => stream.Write(Data, 0, Data.Length);
    public void Save(string path) => File.WriteAllBytes(path, Data);
    public virtual void Dispose() => Data = Array.Empty<byte>();

    /// <summary>Reads a whole stream, rewinding one left at its end.</summary>
    internal static byte[] ReadAll(Stream s)
    {
        if (s.CanSeek && s.Position == s.Length)
            s.Position = 0;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}

public class Attachment : AttachmentBase
{
    internal Attachment()
    {
    }
    public Attachment(string fileName)
    {
        Data = File.ReadAllBytes(fileName);
        Name = Path.GetFileName(fileName);
        ContentType = new ContentType(MimeKit.MimeTypes.GetMimeType(Name)) { Name = Name };
    }
    public Attachment(Stream contentStream, string name)
    {
        Data = ReadAll(contentStream);
        Name = name;
        ContentType = new ContentType(MimeKit.MimeTypes.GetMimeType(name ?? "")) { Name = name };
    }
    public Attachment(Stream contentStream, ContentType contentType)
    {
        Data = ReadAll(contentStream);
        ContentType = contentType;
        Name = contentType?.Name;
    }
    public string Name { get; set; }
    /// <summary>True for a TNEF (winmail.dat) part.</summary>
    public bool IsTnef => ContentType?.MediaType is "application/ms-tnef" or "application/vnd.ms-tnef"
        || string.Equals(Name, "winmail.dat", StringComparison.OrdinalIgnoreCase);
}

public class AttachmentCollection : List<Attachment>
{
}

public class LinkedResource : AttachmentBase
{
    internal LinkedResource()
    {
    }
    public LinkedResource(Stream contentStream) : this(contentStream, "application/octet-stream")
    {
    }
    public LinkedResource(Stream contentStream, string mediaType)
    {
        Data = ReadAll(contentStream);
        ContentType = new ContentType(mediaType);
    }
    public LinkedResource(Stream contentStream, ContentType contentType)
    {
        Data = ReadAll(contentStream);
        ContentType = contentType ?? new ContentType();
    }
    public LinkedResource(string fileName)
    {
        Data = File.ReadAllBytes(fileName);
        ContentType = new ContentType(MimeKit.MimeTypes.GetMimeType(fileName));
    }
}

/// <summary>Contains uses reference equality (List default for a class without Equals).</summary>
public class LinkedResourceCollection : List<LinkedResource>
{
}

public class AlternateView : AttachmentBase
{
    public LinkedResourceCollection LinkedResources { get; } = new();
    internal string Text => Encoding.UTF8.GetString(Data);

    /// <summary>
    /// The contentEncoding argument is ignored in this stub: the text is always stored as UTF-8 and
    /// labelled charset utf-8, whereas Aspose.Email encodes the content with the encoding it is
    /// given.
    /// </summary>
    public static AlternateView CreateAlternateViewFromString(string content, Encoding contentEncoding, string mediaType)
        => new() { Data = Encoding.UTF8.GetBytes(content ?? ""), ContentType = new ContentType(mediaType ?? "text/plain") { CharSet = "utf-8" } };
    public static AlternateView CreateAlternateViewFromString(string content) => CreateAlternateViewFromString(content, Encoding.UTF8, "text/plain");
}

public class AlternateViewCollection : List<AlternateView>
{
}
