using Domino;

namespace VelleRen.Models
{
    /// <summary>A Notes document found by a search: its database, universal id and subject.</summary>
    public record NotesEntry(NotesDatabase Database, string Unid, string Subject);
}
