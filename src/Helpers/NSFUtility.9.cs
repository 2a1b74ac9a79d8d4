/*
 * Orders Domino views alphabetically by name.
 */
using System.Data;
using Domino;
using DataTable = System.Data.DataTable;

namespace VelleRen.Helpers
{
    public partial class NSFUtility
    {
    }

    public class NotesViewComparer : IComparer<NotesView>
    {
        public int Compare(NotesView? x, NotesView? y)
        {
            var res = x.Name.CompareTo(y.Name);
            // Views with equal names fall back to creation time, oldest first.
            return res == 0 ? ((DateTime)x.Created).CompareTo((DateTime)y.Created) : res;
        }
    }
}
