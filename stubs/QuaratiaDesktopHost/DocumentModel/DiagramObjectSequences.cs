// Stand-in for the desktop application's diagram object sequence helper (not in this repository).
using System.Collections.Generic;

namespace Quaratia.DocumentModel
{
    public static partial class DiagramObjectSequences
    {
        /// <summary>
        /// The objects that are not of type T, in their order.
        /// </summary>
        public static IEnumerable<DiagramObject> NotOfType<T>(this IEnumerable<DiagramObject> source)
        {
            foreach (var obj in source)
            {
                if (!(obj is T))
                {
                    yield return obj;
                }
            }
        }
    }
}
