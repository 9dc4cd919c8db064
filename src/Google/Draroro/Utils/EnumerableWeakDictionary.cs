using System.Runtime.CompilerServices;

namespace Google.Draroro.Utils
{
    /// <summary>
    /// A dictionary keyed by reference that holds its keys weakly: an entry goes once its key is
    /// collected. Its values can be listed.
    /// </summary>
    internal sealed class EnumerableWeakDictionary<TKey, TValue>
        where TKey : class
        where TValue : class
    {
        private readonly ConditionalWeakTable<TKey, TValue> _table = new ConditionalWeakTable<TKey, TValue>();

        internal void Add(TKey key, TValue value) => _table.Add(key, value);

        internal void Set(TKey key, TValue value) => _table.AddOrUpdate(key, value);

        internal bool TryGetValue(TKey key, out TValue value) => _table.TryGetValue(key, out value);

        internal bool Remove(TKey key) => _table.Remove(key);

        internal void Clear() => _table.Clear();

        /// <summary>
        /// A snapshot of the values whose keys are still alive.
        /// </summary>
        internal IEnumerable<TValue> GetValues() => _table.Select(entry => entry.Value).ToList();
    }
}
