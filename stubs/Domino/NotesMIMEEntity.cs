// Stand-in for the Notes client's COM type NotesMIMEEntity, reading the MIME body of a DXL
// document (<rawitemdata type="25">, a whole RFC 822 message) with MimeKit and answering with
// Notes' entity semantics.
// IMIMEEntity's members are declared non-null, yet Notes answers null (no child, no next
// entity, no preamble), so this file is nullable-oblivious.
#nullable disable
using System.Text;
using MimeKit;

namespace Domino;

public class NotesMIMEEntity : IMIMEEntity
{
    private static readonly FormatOptions Crlf = new() { NewLineFormat = NewLineFormat.Dos };

    private readonly MimeEntity entity;
    private readonly HeaderList messageHeaders;
    private readonly NotesMIMEEntity parent;
    private readonly List<NotesMIMEEntity> children;

    private NotesMIMEEntity(MimeEntity entity, HeaderList messageHeaders, NotesMIMEEntity parent)
    {
        this.entity = entity;
        this.messageHeaders = messageHeaders;
        this.parent = parent;
        children = entity is Multipart multipart ? multipart.Select(e => new NotesMIMEEntity(e, null, this)).ToList() : [];
    }

    /// <summary>The root entity of a MIME message; its headers are the message's whole header block.</summary>
    internal static NotesMIMEEntity Parse(byte[] message)
    {
        var parsed = MimeMessage.Load(new MemoryStream(message));
        return new NotesMIMEEntity(parsed.Body, parsed.Headers, null);
    }

    /// <summary>The text of a MIME message as Notes shows it for the item: its plain (else HTML) body.</summary>
    internal static string PlainText(byte[] message)
    {
        var parsed = MimeMessage.Load(new MemoryStream(message));
        return parsed.TextBody ?? parsed.HtmlBody ?? "";
    }

    /// <summary>The media type only, as Notes gives it ("text", "multipart", "image"...).</summary>
    public string ContentType => entity.ContentType.MediaType;

    /// <summary>The entity's header lines (for the root, the message's), CRLF-separated, no trailing blank line.</summary>
    public string Headers => string.Concat((messageHeaders ?? []).Concat(entity.Headers)
            .Select(h => h.Field + ":" + System.Text.Encoding.UTF8.GetString(h.RawValue)))
        .ReplaceLineEndings("\r\n").TrimEnd('\r', '\n');

    public MIME_ENCODING Encoding => entity is MimePart part ? part.ContentTransferEncoding switch
    {
        ContentEncoding.SevenBit => MIME_ENCODING.ENC_IDENTITY_7BIT,
        ContentEncoding.EightBit => MIME_ENCODING.ENC_IDENTITY_8BIT,
        ContentEncoding.Binary => MIME_ENCODING.ENC_IDENTITY_BINARY,
        ContentEncoding.Base64 => MIME_ENCODING.ENC_BASE64,
        ContentEncoding.QuotedPrintable => MIME_ENCODING.ENC_QUOTED_PRINTABLE,
        ContentEncoding.UUEncode => MIME_ENCODING.ENC_EXTENSION,
        _ => MIME_ENCODING.ENC_NONE,
    } : MIME_ENCODING.ENC_NONE;

    /// <summary>
    /// The content still in its transfer encoding (base64 and quoted-printable text as stored;
    /// identity-encoded text decoded with its charset); "" for a multipart, whose content is its
    /// children.
    /// </summary>
    public string ContentAsText
    {
        get
        {
            using var stream = new MemoryStream();
            switch (entity)
            {
                case MimePart { Content: not null } part:
                    part.Content.WriteTo(stream);
                    break;
                case MessagePart { Message: not null } message:
                    message.Message.WriteTo(Crlf, stream);
                    break;
            }
            var charset = entity is MimePart { ContentTransferEncoding: ContentEncoding.Base64 or ContentEncoding.QuotedPrintable or ContentEncoding.UUEncode }
                ? System.Text.Encoding.Latin1
                : entity.ContentType.CharsetEncoding ?? System.Text.Encoding.UTF8;
            return charset.GetString(stream.ToArray());
        }
    }

    /// <summary>A multipart's preamble, null when it has none (or is not a multipart).</summary>
    public string Preamble => entity is Multipart { Preamble: { } preamble } && !string.IsNullOrWhiteSpace(preamble) ? preamble : null;

    string IMIMEEntity.Preamble
    {
        get => Preamble;
        set => throw new NotSupportedException("The Notes stand-in is read-only.");
    }

    /// <summary>The delimiter line that opens this entity inside its parent multipart; "" for the root.</summary>
    public string BoundaryStart => parent == null ? "" : $"\r\n--{Boundary(parent)}\r\n";

    /// <summary>
    /// The closing delimiters that follow this entity when the tree is written out depth-first:
    /// an entity without children that ends its parent multipart closes it, and every enclosing
    /// multipart that ends there too. "" otherwise (a multipart is closed after its last descendant).
    /// </summary>
    public string BoundaryEnd
    {
        get
        {
            if (children.Count > 0)
                return "";
            var closing = new StringBuilder();
            for (var e = this; e.parent != null && e.parent.children[^1] == e; e = e.parent)
                closing.Append($"\r\n--{Boundary(e.parent)}--");
            return closing.ToString();
        }
    }

    public NotesMIMEEntity GetFirstChildEntity() => children.FirstOrDefault();

    /// <summary>The next entity of the whole tree in depth-first order (children, then siblings, then ancestors' siblings).</summary>
    public NotesMIMEEntity GetNextEntity(SEARCH_PATH lSearchPath = SEARCH_PATH.SEARCH_DEPTH)
    {
        if (lSearchPath != SEARCH_PATH.SEARCH_DEPTH)
            throw new NotSupportedException("The Notes stand-in walks MIME entities depth-first only.");
        if (children.Count > 0)
            return children[0];
        for (var e = this; e.parent != null; e = e.parent)
        {
            int i = e.parent.children.IndexOf(e);
            if (i + 1 < e.parent.children.Count)
                return e.parent.children[i + 1];
        }
        return null;
    }

    private static string Boundary(NotesMIMEEntity multipart) => ((Multipart)multipart.entity).Boundary;
}
