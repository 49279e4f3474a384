// Stand-in for the desktop application's stored-object tree (not in this repository): a package is
// saved as a tree of keyed dictionaries, lists and plain values, written as JSON.
using System;
using System.Collections.Generic;

namespace Quaratia.Platform.ObjectPersistanceContext
{
    public abstract partial class Saveable
    {
        public static implicit operator Saveable(bool value)
        {
            return new SaveableValue(value);
        }

        public static implicit operator Saveable(string value)
        {
            return value == null ? null : new SaveableValue(value);
        }

        public static explicit operator string(Saveable value)
        {
            return value?.ToString();
        }

        /// <summary>
        /// The saveables directly below this one.
        /// </summary>
        internal virtual IEnumerable<Saveable> Children
        {
            get { return Array.Empty<Saveable>(); }
        }
    }

    public partial class SaveableValue : Saveable
    {
        public SaveableValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public override string ToString()
        {
            return Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public partial class SaveableList : Saveable
    {
        public List<Saveable> Items { get; } = new List<Saveable>();

        internal override IEnumerable<Saveable> Children
        {
            get { return Items; }
        }
    }

    /// <summary>
    /// Entries keep the order they were added in.
    /// </summary>
    public partial class KeyedDictionary : Saveable
    {
        private readonly List<string> _Keys = new List<string>();
        private readonly Dictionary<string, Saveable> _Values = new Dictionary<string, Saveable>();

        public Saveable this[string key]
        {
            get
            {
                Saveable value;
                return _Values.TryGetValue(key, out value) ? value : null;
            }
            set
            {
                if (!_Values.ContainsKey(key))
                {
                    _Keys.Add(key);
                }
                _Values[key] = value;
            }
        }

        public bool ContainsKey(string key)
        {
            return _Values.ContainsKey(key);
        }

        public IEnumerable<string> Keys
        {
            get { return _Keys; }
        }

        internal override IEnumerable<Saveable> Children
        {
            get
            {
                foreach (var key in _Keys)
                {
                    yield return _Values[key];
                }
            }
        }
    }
}
