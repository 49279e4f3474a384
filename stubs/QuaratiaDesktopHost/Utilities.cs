// Stand-in for the desktop application's small utilities (not in this repository): text ranges,
// the typed hash table, guards that restore a value, and event helpers, as the Windows platform
// (010) calls them.
using System;
using System.Collections.Generic;
using Quaratia.Utils;

namespace Quaratia.Core.Utils
{
    /// <summary>A run of Length items starting at Start.</summary>
    public partial struct Range : IEquatable<Range>
    {
        public static readonly Range EMPTY = new Range(0, 0);

        public Range(int start, int length)
        {
            Start = start;
            Length = length;
        }

        public int Start { get; set; }
        public int Length { get; set; }
        public int End => Start + Length;

        public static Range operator +(Range r, int offset) => new Range(r.Start + offset, r.Length);
        public static bool operator ==(Range a, Range b) => a.Equals(b);
        public static bool operator !=(Range a, Range b) => !a.Equals(b);
        public bool Equals(Range other) => Start == other.Start && Length == other.Length;
        public override bool Equals(object obj) => obj is Range r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(Start, Length);
    }
}

namespace Quaratia.Linq.Collections
{
    /// <summary>A dictionary whose indexer gives the default value for a key it does not hold.</summary>
    public partial class TypedHashtable<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public new TValue this[TKey key]
        {
            get => TryGetValue(key, out var value) ? value : default;
            set => base[key] = value;
        }
    }
}

namespace Quaratia.Utils
{
    public partial class Trapper
    {
        private AxAction _OnCreate;

        /// <summary>Runs onCreate now (when given) and onDispose when disposed.</summary>
        public Trapper(AxAction onDispose, AxAction onCreate)
            : this(onDispose)
        {
            _OnCreate = onCreate;
            onCreate?.Invoke();
        }

        /// <summary>Sets the value to true now and back to what it was when disposed.</summary>
        public static Trapper Guard(AxAction<bool> set, bool oldValue)
        {
            set(true);
            return new Trapper(() => set(oldValue));
        }
    }
}

namespace Quaratia.Event
{
    public partial class AxWeakEvent<T>
    {
        public void Add(Delegate handler) => Add(handler, false);
    }
}
