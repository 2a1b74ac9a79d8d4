namespace VelleRen.Models
{
    /// <summary>
    /// Sealed POCO containing data about a Notes (NSF) folder.
    /// </summary>
    public sealed class NotesFolderInfo
    {
        /// <summary>Display name of the folder.</summary>
        public string Name { get; init; } = string.Empty;

        /// <summary>Number of items (documents) in the folder.</summary>
        public int EntryCount { get; init; }
    }
}
