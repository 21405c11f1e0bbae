namespace DorteVel
{
    /// <summary>
    /// An item that carries its own key, so an IndexedList can find it by that key.
    /// </summary>
    interface IIndexable<TKey>
    {
        TKey Index { get; }
    }
}
