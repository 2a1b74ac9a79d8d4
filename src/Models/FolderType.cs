/*
 * Names the five folder kinds, numbered from zero in declaration order.
 */
namespace VelleRen.Models
{
    public enum FolderType
    {
        Mail,
        Contact,
        Calendar,
        Task,
        Note
    }
}
