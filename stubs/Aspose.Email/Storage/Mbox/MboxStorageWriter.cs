// Stands in for Aspose.Email's Aspose.Email.Storage.Mbox.MboxStorageWriter and MboxrdStorageWriter: appends messages
// (written as MIME by MimeKit, LF line ends) in mbox form: a "From <sender> <asctime>" line, the message with
// From_-like lines quoted, and a blank line. MboxrdStorageWriter quotes the mboxrd way (any ">*From " gets one more
// ">"), so readers that unquote get the text back exactly; MimeKit's MimeParser (MimeFormat.Mbox) reads the file.
using System.Globalization;
using System.Text;
using MimeKit;

namespace Aspose.Email.Storage.Mbox;

public abstract class MboxStorageWriter : IDisposable
{
    private readonly Stream stream;
    private readonly bool leaveOpen;
    private readonly object gate = new();
    private bool disposed;

    /// <summary>Creates (or empties) the file at <paramref name="path"/>. The file is always closed on Dispose;
    /// <paramref name="leaveOpen"/> only matters for a caller's stream.</summary>
    protected MboxStorageWriter(string path, bool leaveOpen)
        : this(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read), false)
    {
    }

    protected MboxStorageWriter(Stream stream, bool leaveOpen)
    {
        this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
        this.leaveOpen = leaveOpen;
    }

    /// <summary>Whether a message line must get one more leading '>'.</summary>
    protected abstract bool NeedsQuote(ReadOnlySpan<byte> line);

    public void WriteMessage(MailMessage message)
    {
        using var mime = new MemoryStream();
        message.ToMimeMessage().WriteTo(new FormatOptions { NewLineFormat = NewLineFormat.Unix }, mime);
        var date = message.Date == default ? DateTime.UtcNow : message.Date.ToUniversalTime();
        string sender = message.From?.Address;
        if (string.IsNullOrWhiteSpace(sender) || sender.Any(char.IsWhiteSpace))
            sender = "MAILER-DAEMON";
        string fromLine = string.Format(CultureInfo.InvariantCulture, "From {0} {1:ddd MMM} {2,2} {1:HH:mm:ss yyyy}\n", sender, date, date.Day);
        var output = new MemoryStream();
        output.Write(Encoding.ASCII.GetBytes(fromLine));
        var bytes = mime.GetBuffer().AsSpan(0, (int)mime.Length);
        while (bytes.Length > 0)
        {
            int end = bytes.IndexOf((byte)'\n');
            var line = end < 0 ? bytes : bytes[..end];
            if (NeedsQuote(line))
                output.WriteByte((byte)'>');
            output.Write(line);
            output.WriteByte((byte)'\n');
            bytes = end < 0 ? default : bytes[(end + 1)..];
        }
        output.WriteByte((byte)'\n');
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            output.Position = 0;
            output.CopyTo(stream);
            stream.Flush();
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
                return;
            disposed = true;
            stream.Flush();
            if (!leaveOpen)
                stream.Dispose();
        }
        GC.SuppressFinalize(this);
    }
}

public class MboxrdStorageWriter : MboxStorageWriter
{
    public MboxrdStorageWriter(string path, bool leaveOpen = false) : base(path, leaveOpen)
    {
    }

    protected override bool NeedsQuote(ReadOnlySpan<byte> line) => line.TrimStart((byte)'>').StartsWith("From "u8);
}
