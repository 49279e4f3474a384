using System.Collections.Generic;

namespace ValdeRo.Model.NH
{
    public class UserComparer : IEqualityComparer<User>
    {
        public static readonly UserComparer Instance = new UserComparer();

        /// <summary>
        /// Both Id and IsSubInstance must match. Null arguments throw instead of comparing.
        /// </summary>
        public bool Equals(User x, User y)
        {
            // Two items are equal if their keys are equal.
            return x.Id == y.Id && x.IsSubInstance == y.IsSubInstance;
        }

        public int GetHashCode(User obj)
        {
            // Hashes Id only, which stays consistent with Equals because equal users always have
            // equal Ids.
            return obj.Id.GetHashCode();
        }
    }
}
