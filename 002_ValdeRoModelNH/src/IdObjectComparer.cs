using System.Collections.Generic;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// Two entities are the same when their Ids are.
    /// </summary>
    public class IdObjectComparer<T> : IEqualityComparer<T> where T : IdObject
    {
        public static readonly IdObjectComparer<T> Instance = new IdObjectComparer<T>();

        public bool Equals(T x, T y)
        {
            return x?.Id == y?.Id;
        }

        public int GetHashCode(T obj)
        {
            return obj.Id.GetHashCode();
        }
    }
}
