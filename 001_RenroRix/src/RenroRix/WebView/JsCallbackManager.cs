/*
 * Keeps track of which JavaScript query ids wait for which method name, so a result can be sent
 * back to the right callers. Add registers an id under a name that can end in "*" as a prefix
 * pattern. The lookup methods return the matching ids and remove the one-shot entries, and
 * persistent entries stay until they are taken or removed by id. One lock guards the dictionary,
 * and every method drops a name whose list becomes empty.
 */
namespace RenroRix.WebView;

/// <summary>
/// A persistent context survives lookups; a non-persistent one is consumed by the first GetId or
/// GetLatestExactId that returns it.
/// </summary>
internal struct JsContext(long id, bool persistent)
{
    public long Id = id;
    public bool Persistent = persistent;
}

internal class JsCallbackManager
{
    private readonly Dictionary<string, List<JsContext>> _jsNameIds = [];
    private readonly object _lock = new();

    /// <summary>
    /// Duplicates are not checked, so adding the same id twice creates two entries.
    /// </summary>
    public void Add(string name, long queryId, bool persistent)
    {
        lock (_lock)
        {
            if (!_jsNameIds.TryGetValue(name, out var contexts))
            {
                contexts = [];
                _jsNameIds.Add(name, contexts);
            }

            contexts.Add(new JsContext(queryId, persistent));
        }
    }

    /// <summary>
    /// Example: "foo*" holds id 1 (one-shot) and id 2 (persistent); GetId("foobar") returns [1, 2]
    /// and leaves only id 2 under "foo*".
    /// </summary>
    public bool GetId(string name, out long[]? ids)
    {
        lock (_lock)
        {
            var allIds = new List<long>();
            var toRemove = new List<string>();

            foreach (var kvp in _jsNameIds)
            {
                if (IsMethodMatch(kvp.Key, name))
                {
                    allIds.AddRange(kvp.Value.Select(ctx => ctx.Id));
                    kvp.Value.RemoveAll(ctx => !ctx.Persistent);
                    if (kvp.Value.Count == 0) toRemove.Add(kvp.Key);
                }
            }

            // Empty keys are removed after the loop, because the dictionary cannot be changed
            // while it is being enumerated.
            foreach (var key in toRemove)
                _jsNameIds.Remove(key);

            ids = allIds.Count > 0 ? allIds.ToArray() : null;
            return ids != null;
        }
    }

    public bool GetLatestExactId(string name, out long id)
    {
        lock (_lock)
        {
            if (!_jsNameIds.TryGetValue(name, out var contexts) || contexts.Count == 0)
            {
                id = 0;
                return false;
            }

            // The most recently added entry for the exact name wins, and older entries stay in
            // place.
            var context = contexts[^1];
            id = context.Id;
            if (!context.Persistent)
            {
                contexts.RemoveAt(contexts.Count - 1);
                if (contexts.Count == 0) _jsNameIds.Remove(name);
            }
            return true;
        }
    }

    private static bool IsMethodMatch(string registeredMethod, string actualMethod)
    {
        if (string.Equals(registeredMethod, actualMethod, StringComparison.Ordinal)) return true;
        // "abc*" matches any name that starts with "abc", and a bare "*" matches every name.
        if (registeredMethod.EndsWith('*')) return actualMethod.StartsWith(registeredMethod[..^1], StringComparison.Ordinal);
        return false;
    }

    public void Clear()
    {
        lock (_lock)
        {
            _jsNameIds.Clear();
        }
    }

    /// <summary>
    /// Removes the first entry with this id from each list, and also drops any list that is already
    /// empty.
    /// </summary>
    public bool RemoveId(long id)
    {
        lock (_lock)
        {
            var result = false;
            var emptyKeys = new List<string>();

            foreach (var kvp in _jsNameIds)
            {
                var index = kvp.Value.FindIndex(v => v.Id == id);
                if (index != -1)
                {
                    kvp.Value.RemoveAt(index);
                    result = true;
                }

                if (kvp.Value.Count == 0)
                {
                    emptyKeys.Add(kvp.Key);
                }
            }

            foreach (var key in emptyKeys)
            {
                _jsNameIds.Remove(key);
            }

            return result;
        }
    }

    /// <summary>
    /// Only exact names are used, with no wildcard matching; persistent ids are taken out while
    /// one-shot entries stay registered.
    /// </summary>
    public bool TakeExactPersistentIds(string name, out long[]? ids)
    {
        lock (_lock)
        {
            if (!_jsNameIds.TryGetValue(name, out var contexts) || contexts.Count == 0)
            {
                ids = null;
                return false;
            }

            ids = [.. contexts.Where(context => context.Persistent).Select(context => context.Id)];
            if (ids.Length == 0)
            {
                ids = null;
                return false;
            }

            contexts.RemoveAll(context => context.Persistent);
            if (contexts.Count == 0) _jsNameIds.Remove(name);
            return true;
        }
    }
}
