using System.Collections.Generic;
using System.Diagnostics;

namespace DorteVel.Collections.Generic
{
    /// <summary>
    /// A read-only view of a dictionary; every change throws NotSupportedException.
    /// </summary>
    [DebuggerTypeProxy(typeof(ReadOnlyDictionaryDebugView<,>))]
    [DebuggerDisplay("Count = {Count}")]
    class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>
    {
        public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary) : base(dictionary) { }
    }
}
