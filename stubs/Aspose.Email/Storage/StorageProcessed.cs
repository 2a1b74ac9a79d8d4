// Stands in for Aspose.Email's storage progress types (Aspose.Email.Storage.StorageProcessedType and the
// StorageProcessed event arguments): PersonalStorage's split raises one event per part written.
namespace Aspose.Email.Storage;

public enum StorageProcessedType
{
    /// <summary>A part is complete: its last items are written and the file is closed.</summary>
    LastItemsCommitted,
}

public class StorageProcessedEventArgs : EventArgs
{
    public StorageProcessedEventArgs(string fileName, StorageProcessedType type, long partIndex)
    {
        FileName = fileName;
        Type = type;
        PartIndex = partIndex;
    }
    /// <summary>Full path of the part.</summary>
    public string FileName { get; }
    public StorageProcessedType Type { get; }
    /// <summary>1-based number of the part.</summary>
    public long PartIndex { get; }
}
