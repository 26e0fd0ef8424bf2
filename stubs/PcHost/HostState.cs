// Stand-in (PcHost): the state that the native SmartShare host LansaRaHost and the PC business service keep —
// devices, switches, settings (the answers of get methods), pinned lists per account and Miracast sessions —
// loaded from the JSON file named on the command line (see state.sample.json).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PcHost;

internal sealed class HostState
{
    private readonly List<JsonObject> _devices = [];

    // hwRadio types 0 and 1 as the host numbers them.
    internal static readonly string[] RadioNames = ["bluetooth", "wifi"];

    public JsonObject Switches { get; private set; } = [];

    // Keyed by the name of a get method: what it answers; a set method merges its params into it.
    public JsonObject Settings { get; private set; } = [];

    // The clipboard history that the relayBox clipboardSync methods serve, newest first.
    public JsonArray Clipboard { get; private set; } = [];

    public int PinnedVersion { get; private set; } = 1;

    public string CurrentAccountId { get; private set; } = "local";

    // Account id -> pinned devices ({deviceId, name, deviceType}) in pinning order.
    public Dictionary<string, List<JsonObject>> PinnedLists { get; } = new(StringComparer.Ordinal);

    // Device id -> its Miracast session; the active projection is the one session that is not idle.
    public Dictionary<string, MiracastSession> Miracast { get; } = new(StringComparer.Ordinal);

    public static HostState Load(string path)
    {
        var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject
            ?? throw new InvalidDataException("state file must hold a JSON object: " + path);
        var state = new HostState
        {
            Switches = root["switches"] as JsonObject ?? [],
            Settings = root["settings"] as JsonObject ?? [],
            Clipboard = root["clipboard"] as JsonArray ?? []
        };
        if (root["pinned"] is JsonObject pinned)
        {
            state.CurrentAccountId = pinned["currentAccountId"]?.GetValue<string>() ?? state.CurrentAccountId;
            foreach (var (accountId, list) in pinned["accounts"] as JsonObject ?? [])
            {
                state.PinnedLists[accountId] = (list as JsonArray ?? [])
                    .Select(item => item is JsonObject entry ? (JsonObject)entry.DeepClone() : new JsonObject { ["deviceId"] = item?.GetValue<string>() })
                    .ToList();
            }
        }

        foreach (var node in root["devices"] as JsonArray ?? [])
        {
            if (node is JsonObject device && !string.IsNullOrEmpty(IdOf(device)))
            {
                state.UpsertDevice((JsonObject)device.DeepClone());
            }
        }

        state.PinnedVersion = (root["pinned"] as JsonObject)?["version"]?.GetValue<int>() ?? 1;
        return state;
    }

    public static string IdOf(JsonObject device) => device["idhash"]?.GetValue<string>() ?? string.Empty;

    public JsonObject? FindDevice(string id) => _devices.FirstOrDefault(d => IdOf(d) == id);

    public JsonObject? FindDevice(Func<JsonObject, bool> match) => _devices.FirstOrDefault(match);

    // Adds the device or merges its fields into the known one; `pinned: true/false` pins or unpins it
    // (true when that changed the pinned list).
    public bool UpsertDevice(JsonObject device)
    {
        var id = IdOf(device);
        var pinned = device["pinned"];
        device.Remove("pinned");
        var known = FindDevice(id);
        if (known is null)
        {
            _devices.Add(known = device);
        }
        else
        {
            foreach (var (name, value) in device.ToList())
            {
                known[name] = value?.DeepClone();
            }
        }

        return pinned is JsonValue flag && flag.TryGetValue<bool>(out var isPinned) && SetPinned(id, isPinned);
    }

    public JsonArray DevicesJson()
    {
        var current = CurrentPinnedList();
        var devices = new JsonArray();
        foreach (var device in _devices)
        {
            var copy = (JsonObject)device.DeepClone();
            copy["pinned"] = current.Any(entry => EntryId(entry) == IdOf(device));
            devices.Add(copy);
        }

        return devices;
    }

    // Pins or unpins the device for the current account; false when nothing changed.
    public bool SetPinned(string id, bool pinned)
    {
        var list = CurrentPinnedList();
        var index = list.FindIndex(entry => EntryId(entry) == id);
        if (pinned == index >= 0)
        {
            return false;
        }

        if (pinned)
        {
            var device = FindDevice(id);
            list.Add(new JsonObject
            {
                ["deviceId"] = id,
                ["name"] = device?["name"]?.DeepClone(),
                ["deviceType"] = device?["deviceType"]?.DeepClone()
            });
        }
        else
        {
            list.RemoveAt(index);
        }

        PinnedVersion++;
        return true;
    }

    public bool ClearPinned()
    {
        if (PinnedLists.Values.All(list => list.Count == 0))
        {
            return false;
        }

        PinnedLists.Clear();
        PinnedVersion++;
        return true;
    }

    public JsonObject PinnedSnapshot()
    {
        CurrentPinnedList();
        var accounts = new JsonArray();
        foreach (var (accountId, list) in PinnedLists)
        {
            accounts.Add(new JsonObject
            {
                ["accountId"] = accountId,
                ["devices"] = new JsonArray(list.Select(entry => (JsonNode)entry.DeepClone()).ToArray())
            });
        }

        return new JsonObject
        {
            ["version"] = PinnedVersion,
            ["currentAccountId"] = CurrentAccountId,
            ["accounts"] = accounts
        };
    }

    public bool GetRadio(int type) => type >= 0 && type < RadioNames.Length
        && Switches[RadioNames[type]] is JsonValue value && value.TryGetValue<bool>(out var on) && on;

    public void SetRadio(int type, bool on) => Switches[RadioNames[type]] = on;

    public string ActiveMiracastDevice() =>
        Miracast.FirstOrDefault(pair => pair.Value.State != MiracastSession.Idle).Key ?? string.Empty;

    private List<JsonObject> CurrentPinnedList()
    {
        if (!PinnedLists.TryGetValue(CurrentAccountId, out var list))
        {
            PinnedLists[CurrentAccountId] = list = [];
        }

        return list;
    }

    private static string? EntryId(JsonObject entry) => entry["deviceId"]?.GetValue<string>();
}

internal sealed record MiracastSession(string State, int Mode)
{
    public const string Idle = "idle";
    public const string Connected = "connected";
}
