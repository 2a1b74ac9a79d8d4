// Stands in for Aspose.Email's Aspose.Email.Mapi.MapiRecipient, MapiRecipientCollection and MapiRecipientType:
// plain data holders that MapiMessage hands on to MimeKit / MsgKit.
using System.Collections;

namespace Aspose.Email.Mapi;

public enum MapiRecipientType { MAPI_ORIG = 0, MAPI_TO = 1, MAPI_CC = 2, MAPI_BCC = 3 }

public class MapiRecipient
{
    public MapiRecipient(string emailAddress, string displayName, MapiRecipientType recipientType)
    {
        EmailAddress = emailAddress ?? "";
        DisplayName = displayName ?? "";
        RecipientType = recipientType;
    }
    public string EmailAddress { get; set; }
    public string DisplayName { get; set; }
    public MapiRecipientType RecipientType { get; set; }
    /// <summary>The display name, else the address.</summary>
    internal string Shown => string.IsNullOrEmpty(DisplayName) ? EmailAddress : DisplayName;
}

public class MapiRecipientCollection : IEnumerable<MapiRecipient>
{
    private readonly List<MapiRecipient> items = new();
    public int Count => items.Count;
    public MapiRecipient this[int index] => items[index];
    public void Add(string emailAddress, string displayName, MapiRecipientType recipientType) => items.Add(new MapiRecipient(emailAddress, displayName, recipientType));
    public void Add(MapiRecipient recipient) => items.Add(recipient);
    public void Clear() => items.Clear();
    public IEnumerator<MapiRecipient> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
