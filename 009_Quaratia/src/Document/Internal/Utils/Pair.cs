namespace Quaratia.Document.Internal.Utils
{
    /// <summary>
    /// A representation of a value/key pairing.  This is a struct so that comparison can be done by value.
    /// </summary>
    /// <typeparam name="TFirst"></typeparam>
    /// <typeparam name="TSecond"></typeparam>
    internal struct Pair<TFirst, TSecond>
    {
        /// <summary>
        /// Chaining to this() defaults both fields before they are assigned.
        /// </summary>
        public Pair(TFirst first, TSecond second)
            : this()
        {
            First = first;
            Second = second;
        }


        /// <summary>
        /// Unlike the public Pair, these fields are mutable. Because this is a struct, changes
        /// apply only to the copy being modified.
        /// </summary>
        public TFirst First;
        public TSecond Second;
    }
}
