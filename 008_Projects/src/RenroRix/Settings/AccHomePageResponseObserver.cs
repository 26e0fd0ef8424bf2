/*
 * Turns native responses from the home-page requests into stored state. Each response is parsed by
 * AccHomePageResponseParser and, if it passes the sequence and gating checks, is saved through the
 * injected store as Scanned or AccEnd with an item count and a matched count. Callers take a
 * number from BeginRequest before a startup-items request and pass it back to TryObserve, so that
 * only the answer to the newest request is saved; TryObserveLatest passes the current number
 * instead. A flag shared by all observations stops startup-item results from overwriting a
 * finished acceleration until BeginStartupScan or BeginStartupItemRefresh sets it again. All state
 * is read and changed under one lock.
 */
using System.Text.Json;

namespace RenroRix.Settings;

/// <summary>
/// Saves only responses from the native requests issued by the settings page.
/// </summary>
public sealed class AccHomePageResponseObserver
{
    private readonly IAccHomePageValueStore _store;
    private readonly object _sync = new();
    /// <summary>
    /// Last number handed out by BeginRequest; it starts at 0, so the first request gets 1.
    /// </summary>
    private long _latestRequestSequence;
    /// <summary>
    /// Cleared after an acceleration result is saved and set again by the two Begin methods; while
    /// it is false, parsed startup-item responses are dropped.
    /// </summary>
    private bool _startupItemsCanUpdate = true;

    public AccHomePageResponseObserver(IAccHomePageValueStore store)
    {
        _store = store;
    }

    public long BeginRequest()
    {
        lock (_sync)
        {
            // The pre-increment runs under the lock, so concurrent callers each get a distinct,
            // increasing number.
            return ++_latestRequestSequence;
        }
    }

    public void BeginStartupScan()
    {
        lock (_sync)
        {
            _startupItemsCanUpdate = true;
        }
    }

    public void BeginStartupItemRefresh()
    {
        lock (_sync)
        {
            _startupItemsCanUpdate = true;
        }
    }

    /// <summary>
    /// Observes a response as belonging to the latest request.
    /// Requests that carry their own token use <see cref="TryObserve"/> instead.
    /// </summary>
    public bool TryObserveLatest(AccHomePageOperation operation, string responseJson)
    {
        lock (_sync)
        {
            return TryObserveCore(operation, _latestRequestSequence, responseJson);
        }
    }

    public bool TryObserve(AccHomePageOperation operation, long requestSequence, string responseJson)
    {
        lock (_sync)
        {
            return TryObserveCore(operation, requestSequence, responseJson);
        }
    }

    private bool TryObserveCore(AccHomePageOperation operation, long requestSequence, string responseJson)
    {
        // Only startup-item responses are checked against the newest number. If requests 1 and 2
        // were issued and the answer to 1 arrives late, it is rejected. Accelerate responses pass
        // whatever number they carry.
        if (operation == AccHomePageOperation.StartupItems && requestSequence != _latestRequestSequence)
        {
            return false;
        }

        // Item1 is the parse-success flag, Item2 the item count and Item3 the matched count; any
        // other operation falls to the default tuple and counts as unparsed.
        var parsed = operation switch
        {
            AccHomePageOperation.StartupItems =>
                AccHomePageResponseParser.TryParseStartupItems(responseJson, out var num, out var value)
                    ? (true, num, value)
                    : default((bool, long, long)),
            AccHomePageOperation.Accelerate =>
                AccHomePageResponseParser.TryParseAccelerateResult(responseJson, out var accelerateNum,
                    out var accelerateValue)
                    ? (true, accelerateNum, accelerateValue)
                    : default((bool, long, long)),
            _ => default((bool, long, long))
        };
        if (!parsed.Item1)
        {
            // An acceleration reply with code 0 whose data is neither an object nor a well-formed
            // array still counts as finished and is saved with zero counts.
            if (operation != AccHomePageOperation.Accelerate ||
                !AccHomePageResponseParser.IsSuccessfulResponse(responseJson))
            {
                return false;
            }

            _store.Save(AccHomePageState.AccEnd, 0, 0);
            // The optimization has completed; stale startup response data must not revive it.
            _startupItemsCanUpdate = false;
            return true;
        }

        // This check comes after parsing, so a gated response and a malformed one both return
        // false without touching the store.
        if (operation == AccHomePageOperation.StartupItems && !_startupItemsCanUpdate)
        {
            return false;
        }

        var state = operation == AccHomePageOperation.Accelerate
            ? AccHomePageState.AccEnd
            : AccHomePageState.Scanned;
        _store.Save(state, parsed.Item2, parsed.Item3);
        // Saving an acceleration result closes the gate; saving startup items keeps it open.
        _startupItemsCanUpdate = operation != AccHomePageOperation.Accelerate;
        return true;
    }
}

/// <summary>
/// Parses HomePage native promise responses on the native request path.
/// </summary>
public static class AccHomePageResponseParser
{
    /// <summary>
    /// Advise codes 1 and 2 expect an item to be enabled, and 4 expects it to be disabled; any
    /// other code is not compared.
    /// </summary>
    private const int ShouldEnable = 1;
    private const int MustEnable = 2;
    private const int ShouldDisable = 4;
    /// <summary>
    /// State value that marks one entry of an acceleration result as successful.
    /// </summary>
    private const int AccelerateSuccess = 1;

    /// <summary>
    /// Yields the number of items and how many of them have an enable flag that disagrees with
    /// their advice. For example, advise 1 with enable false, advise 4 with enable true, advise 2
    /// with enable true and advise 3 with no enable give num 4 and value 2. An item that is not an
    /// object, has no integer advise or, when compared, has no boolean enable fails the whole parse
    /// and leaves both outputs at 0.
    /// </summary>
    public static bool TryParseStartupItems(string responseJson, out long num, out long value)
    {
        num = value = 0;
        if (!TryParseItems(responseJson, out var items))
        {
            return false;
        }

        long enablingItems = 0;
        foreach (var node in items)
        {
            if (node is not System.Text.Json.Nodes.JsonObject item ||
                !TryGetInt64(item["advise"], out var advise))
            {
                return false;
            }

            // A null here means the item is counted in num but never in value.
            var expected = advise is ShouldEnable or MustEnable ? true :
                advise == ShouldDisable ? false : (bool?)null;
            if (expected is not null)
            {
                if (!TryGetBoolean(item["enable"], out var isEnabled))
                {
                    return false;
                }
                if (isEnabled != expected)
                {
                    enablingItems++;
                }
            }
        }

        num = items.Count;
        value = enablingItems;
        return true;
    }

    /// <summary>
    /// Detects the promise result the native page received as its resolved value.
    /// </summary>
    public static bool IsSuccessfulResponse(string responseJson)
    {
        try
        {
            // A JSON null or an array parses to something other than JsonObject and gives false,
            // and so does a missing or non-integer code.
            return System.Text.Json.Nodes.JsonNode.Parse(responseJson) is System.Text.Json.Nodes.JsonObject { } response &&
                   TryGetInt64(response["code"], out var code) && code == 0;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// With code 0, an object under data succeeds with both counts 0. An array gives num as its
    /// length and value as the number of items whose state is 1, so states 1, 0, 1 give num 3 and
    /// value 2. Missing data, a non-object item or an item without an integer state fails.
    /// </summary>
    public static bool TryParseAccelerateResult(string responseJson, out long num, out long value)
    {
        num = value = 0;
        try
        {
            if (System.Text.Json.Nodes.JsonNode.Parse(responseJson) is not System.Text.Json.Nodes.JsonObject response ||
                !TryGetInt64(response["code"], out var code) ||
                code != 0)
            {
                return false;
            }

            if (response["data"] is System.Text.Json.Nodes.JsonObject)
            {
                return true;
            }

            if (response["data"] is not System.Text.Json.Nodes.JsonArray data)
            {
                return false;
            }

            foreach (var node in data)
            {
                if (node is not System.Text.Json.Nodes.JsonObject item ||
                    !TryGetInt64(item["state"], out var state))
                {
                    return false;
                }

                if (state == AccelerateSuccess)
                {
                    value++;
                }
            }

            num = data.Count;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool TryParseItems(string responseJson, out System.Text.Json.Nodes.JsonArray items)
    {
        // An empty array keeps the out parameter non-null when parsing fails.
        items = [];
        try
        {
            if (System.Text.Json.Nodes.JsonNode.Parse(responseJson) is not System.Text.Json.Nodes.JsonObject response ||
                !TryGetInt64(response["code"], out var code) ||
                code != 0 ||
                response["data"] is not System.Text.Json.Nodes.JsonArray data)
            {
                return false;
            }

            items = data;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool TryGetInt64(System.Text.Json.Nodes.JsonNode? node, out long value)
    {
        value = 0;
        // A missing property arrives as null and fails the type pattern.
        return node is System.Text.Json.Nodes.JsonValue jsonValue && jsonValue.TryGetValue(out value);
    }

    private static bool TryGetBoolean(System.Text.Json.Nodes.JsonNode? node, out bool value)
    {
        value = false;
        return node is System.Text.Json.Nodes.JsonValue jsonValue && jsonValue.TryGetValue(out value);
    }
}
