// Shared by the stand-ins for Aspose.Email's MapiContact, MapiCalendar, MapiTask and MapiNote: the Categories list
// (string[] in Aspose, here a list whose indexer grows), the MapiFileFormat name, and the .msg plumbing: items are
// written with MsgKit, then the few properties MsgKit always sets itself (message class, flags, creation time) or
// cannot name (PR_DISPLAY_NAME_PREFIX) are set on the saved compound file through OpenMcdf.
using System.Collections;
using MsgKit;
using MsgKit.Enums;
using OpenMcdf;
using PropertyType = MsgKit.Enums.PropertyType;

namespace Aspose.Email.Mapi;

/// <summary>The .msg flavours (only named by an alias in the program).</summary>
public enum MapiFileFormat { Msg, Oft }

/// <summary>Categories of an item. Writing past the end grows the list (the program writes [0] on new items);
/// a string[] converts to it, so <c>item.Categories = array</c> works too. Null and empty entries are not saved.</summary>
public sealed class MapiCategoryCollection : IEnumerable<string>
{
    private readonly List<string> items = new();
    public int Count => items.Count;
    public string this[int index]
    {
        get => index < items.Count ? items[index] : null;
        set
        {
            while (items.Count <= index)
                items.Add(null);
            items[index] = value;
        }
    }
    public static implicit operator MapiCategoryCollection(string[] values) => From(values);
    internal static MapiCategoryCollection From(IEnumerable<string> values)
    {
        var c = new MapiCategoryCollection();
        if (values != null)
            c.items.AddRange(values);
        return c;
    }
    internal string[] Values => items.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
    public IEnumerator<string> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

internal static class MsgItems
{
    internal static readonly Guid PsetCommon = new("00062008-0000-0000-C000-000000000046");
    internal static readonly Guid PsetAppointment = new("00062002-0000-0000-C000-000000000046");
    internal static readonly Guid PsetTask = new("00062003-0000-0000-C000-000000000046");
    internal static readonly Guid PsetNote = new("0006200E-0000-0000-C000-000000000046");
    /// <summary>This stand-in's own property set, for fields that have no MAPI property (read back by their ids).</summary>
    internal static readonly Guid PsetStandIn = new("6A1C3E52-9B0D-4F27-8E61-5D2B7C4A9F10");

    // Named property ids (MsgReader finds named properties by these ids).
    /// <summary>Categories joined by line breaks in one string: MsgKit 3.0.5 garbles the property stream when it writes
    /// a multi-valued property, and cannot write Outlook's string-named "Keywords".</summary>
    internal const ushort Categories = 0xA106;
    internal const ushort ReminderDelta = 0x8501, ReminderTime = 0x8502, ReminderSet = 0x8503, ReminderFile = 0x851F, ReminderSignal = 0x8560;
    internal const ushort Sequence = 0x8201, RecurType = 0x8231, RecurPattern = 0x8232;
    internal const ushort TaskStatus = 0x8101, TaskDateCompleted = 0x810F;
    internal const ushort NoteColor = 0x8B00;
    internal const ushort Notes = 0xA101, DefaultEmail = 0xA102, Autocomplete = 0xA103, Uid = 0xA104;

    internal static Sender NoSender => new("", "");

    internal static void Set(Message m, ushort id, Guid set, PropertyType type, object value)
    {
        if (value == null || value is string s && s.Length == 0)
            return;
        m.AddProperty(new NamedPropertyTag(id, "0x" + id.ToString("X4"), set, type), value);
    }

    internal static void Set(Message m, PropertyTags.PropertyTag tag, string value)
    {
        if (!string.IsNullOrEmpty(value))
            m.AddProperty(tag, value, PropertyFlags.PROPATTR_READABLE | PropertyFlags.PROPATTR_WRITABLE);
    }

    internal static void SetCategories(Message m, MapiCategoryCollection categories) =>
        Set(m, Categories, PsetStandIn, PropertyType.PT_UNICODE, string.Join("\n", categories?.Values ?? Array.Empty<string>()));

    /// <summary>MsgKit takes every date as UTC; local and unspecified dates are converted first.</summary>
    internal static DateTime Utc(DateTime d) => d.Kind == DateTimeKind.Utc ? d : d.ToUniversalTime();
    internal static DateTime? UtcOrNull(DateTime d) => d == default ? null : Utc(d);

    internal static void AddAttachments(MsgKit.Email e, MapiAttachmentCollection attachments)
    {
        foreach (var a in attachments)
        {
            bool inline = a.IsInline && !string.IsNullOrEmpty(a.ContentId);
            e.Attachments.Add(new MemoryStream(a.Content ?? Array.Empty<byte>()), a.LongFileName ?? a.DisplayName ?? "attachment", -1, inline, inline ? a.ContentId : "");
        }
    }

    internal static MapiMessageFlags ItemFlags(MapiAttachmentCollection attachments, MapiMessageFlags set) =>
        MapiMessageFlags.MSGFLAG_READ | set | (attachments.Any(a => !a.IsInline) ? MapiMessageFlags.MSGFLAG_HASATTACH : 0);

    /// <summary>Saves the MsgKit item, sets the given top-level properties on the result and appends it to
    /// <paramref name="target"/> (left at its end).</summary>
    internal static void Save(MsgKit.Email e, Stream target, MapiMessageFlags flags, string messageClass = null, DateTime? created = null,
        params (ushort id, string value)[] strings)
    {
        using var ms = new MemoryStream();
        switch (e) // MsgKit's Save is redeclared (not overridden) per item type
        {
            case Contact c:
                c.Save(ms);
                break;
            case Appointment a:
                a.Save(ms);
                break;
            case MsgKit.Task t:
                t.Save(ms);
                break;
            default:
                e.Save(ms);
                break;
        }
        e.Dispose();
        ms.Position = 0;
        using (var root = RootStorage.Open(ms, StorageModeFlags.LeaveOpen))
        {
            var props = new Props(root);
            props.SetFixed(0x0E070003, (long)flags);
            if (created is DateTime c)
                props.SetFixed(0x30070040, Utc(c).ToFileTimeUtc());
            if (messageClass != null)
                props.SetString(0x001A, messageClass);
            foreach (var (id, value) in strings)
                if (!string.IsNullOrEmpty(value))
                    props.SetString(id, value);
            props.Write();
        }
        ms.Position = 0;
        ms.CopyTo(target);
    }

    /// <summary>The top-level property stream of a .msg ([MS-OXMSG] 2.4): a 32-byte header, then 16-byte entries
    /// (tag, flags, value or, for strings, byte size + 2).</summary>
    private sealed class Props
    {
        private const string Name = "__properties_version1.0";
        private readonly RootStorage root;
        private readonly byte[] header;
        private readonly List<byte[]> entries = new();

        internal Props(RootStorage root)
        {
            this.root = root;
            using var s = root.OpenStream(Name);
            var all = new byte[s.Length];
            s.ReadExactly(all);
            header = all[..32];
            for (int i = 32; i + 16 <= all.Length; i += 16)
                entries.Add(all[i..(i + 16)]);
        }

        internal void SetFixed(uint tag, long value)
        {
            var e = entries.Find(x => BitConverter.ToUInt32(x, 0) == tag);
            if (e == null)
            {
                e = new byte[16];
                BitConverter.TryWriteBytes(e.AsSpan(0), tag);
                BitConverter.TryWriteBytes(e.AsSpan(4), 6);
                entries.Add(e);
            }
            BitConverter.TryWriteBytes(e.AsSpan(8), value);
        }

        internal void SetString(ushort id, string value)
        {
            uint tag = (uint)id << 16 | 0x001F;
            entries.RemoveAll(x => BitConverter.ToUInt32(x, 0) >> 16 == id); // also drops an 8-bit (001E) twin
            var bytes = System.Text.Encoding.Unicode.GetBytes(value);
            string stream = "__substg1.0_" + tag.ToString("X8");
            if (root.ContainsEntry(stream))
                root.Delete(stream);
            foreach (var old in root.EnumerateEntries().Where(x => x.Name.StartsWith("__substg1.0_" + id.ToString("X4"))).Select(x => x.Name).ToList())
                root.Delete(old);
            using (var s = root.CreateStream(stream))
                s.Write(bytes);
            SetFixed(tag, bytes.Length + 2);
        }

        internal void Write()
        {
            using var s = root.OpenStream(Name);
            s.SetLength(0);
            s.Write(header);
            foreach (var e in entries)
                s.Write(e);
        }
    }
}
