/*
 * Two-level dictionary: reading an outer key through this indexer first adds an empty inner
 * dictionary, so the getter returns a dictionary rather than throwing.
 */
using System.Collections.Generic;

public class MultiKeyDictionary<T1, T2, T3> : Dictionary<T1, Dictionary<T2, T3>>
{
    public new Dictionary<T2, T3> this[T1 key]
    {
        get
        {
            if (!this.ContainsKey(key))
                Add(key, new Dictionary<T2, T3>());

            TryGetValue(key, out var result);

            return result;
        }
    }

    /// <summary>
    /// Returns false when the outer key is absent, and adds no inner dictionary.
    /// </summary>
    public bool ContainsKey(T1 key1, T2 key2)
    {
        TryGetValue(key1, out var result);
        if (result is null)
            return false;

        return result.ContainsKey(key2);
    }
}
