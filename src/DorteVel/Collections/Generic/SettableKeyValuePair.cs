/*
 * Two helpers. A debugger view shows a read-only dictionary as a flat array of pairs. The other is
 * a mutable key/value pair whose equality, hash code and ordering are all computed from its
 * ToString text. The display mode, fixed at construction, therefore decides identity: in KeyOnly
 * mode pairs with equal keys and different values are equal, while Classic and Modified also
 * compare the value. Changing Key or Value after a pair is in a hashed collection changes its
 * hash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace DorteVel.Collections.Generic
{
    sealed class ReadOnlyDictionaryDebugView<TKey, TValue> {
        private readonly IDictionary<TKey, TValue> dict;

        public ReadOnlyDictionaryDebugView(ReadOnlyDictionary<TKey, TValue> dictionary) {
            if (dictionary == null)
                throw new ArgumentNullException("dictionary");

            dict = dictionary;
        }

        /// <summary>
        /// RootHidden makes the debugger list the array elements directly under the dictionary, not
        /// under an Items node.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        public KeyValuePair<TKey, TValue>[] Items {
            get {
                // A fresh snapshot is built from Count and CopyTo each time the debugger reads
                // Items.
                KeyValuePair<TKey, TValue>[] items = new KeyValuePair<TKey, TValue>[dict.Count];
                dict.CopyTo(items, 0);
                return items;
            }
        }
    }

    #region SettableKeyValuePair

    [Serializable]
    class SettableKeyValuePair<TKey, TValue> : IEquatable<SettableKeyValuePair<TKey, TValue>>, IComparable<SettableKeyValuePair<TKey, TValue>>
    {
        public TKey Key;
        public TValue Value;

        private readonly ToStringType _stringType;

        [DebuggerStepThrough]
        public SettableKeyValuePair(TKey k, TValue v) {
            Key = k;
            Value = v;
            _stringType = ToStringType.Classic;
        }

        [DebuggerStepThrough]
        public SettableKeyValuePair(TKey k, TValue v, ToStringType stringMode)
        {
            Key = k;
            Value = v;
            _stringType = stringMode;
        }

        [DebuggerStepThrough]
        public static bool Equals(SettableKeyValuePair<TKey, TValue> x, SettableKeyValuePair<TKey, TValue> y)
        {
            // Pairs are compared as formatted text, so the same key and value in different modes
            // differ: Classic "[a, 1]" against Modified "a (1)" is false.
            return string.Equals(x.ToString(), y.ToString());
        }

        #region Overrides

        public enum ToStringType {
            /// <summary>
            /// Displayed like [Key, Value]
            /// </summary>
            Classic,

            /// <summary>
            /// Displayed like Key (Value)
            /// </summary>
            Modified,

            /// <summary>
            /// Displayed like Key
            /// </summary>
            KeyOnly
        }

        [DebuggerStepThrough]
        public override string ToString()
        {
            switch (_stringType)
            {
                case ToStringType.Classic:
                    return string.Format("[{0}, {1}]", Key, Value);
                case ToStringType.Modified:
                    return string.Format("{0} ({1})", Key, Value);
                default:
                    // KeyOnly and any other mode end here; a null Key throws here, while the
                    // Format calls above print a null as empty text.
                    return Key.ToString();
            }
        }

        [DebuggerStepThrough]
        public override bool Equals(object obj)
        {
            // Special case for when LINQ is checking for null elements.
            if (obj == null || obj is DBNull)
                return false;

            if (obj is SettableKeyValuePair<TKey, TValue>)
                return Equals((SettableKeyValuePair<TKey, TValue>)obj);

            // Other types throw instead of returning false.
            throw new InvalidCastException(string.Format("Cannot compare {0} to {1}", obj.GetType(), GetType()));
        }

        [DebuggerStepThrough]
        public bool Equals(SettableKeyValuePair<TKey, TValue> other)
        {
            // Resolves to the static two-argument overload, so the result is the text comparison.
            return Equals(this, other);
        }

        [DebuggerStepThrough]
        public override int GetHashCode()
        {
            // Hashing the same text that Equals compares keeps equal pairs' hash codes equal.
            return ToString().GetHashCode();
        }

        [DebuggerStepThrough]
        public int CompareTo(object other)
        {
            // An argument that is not this pair type throws InvalidCastException from the cast.
            return CompareTo((SettableKeyValuePair<TKey, TValue>)other);
        }

        [DebuggerStepThrough]
        public int CompareTo(SettableKeyValuePair<TKey, TValue> other)
        {
            // Ordering is by string comparison of the text, so numbers sort as text: Classic keys
            // 10 and 9 give "[10, x]" before "[9, x]".
            return ToString().CompareTo(other.ToString());
        }

        #endregion
    }

    #endregion
}
