/*
 * Turns a JSON text or element that lists pinned devices per account into a PinnedDevicesSnapshot.
 * It returns null instead of throwing when the input is blank, malformed or fails a required
 * check. The string overload parses the text, unwraps the RPC payload through
 * SmartShareRpcResponseProtocol and passes the element to the element overload. That overload
 * checks the header fields, then walks the accounts and their devices. Bad individual accounts or
 * devices are skipped rather than failing the whole snapshot.
 */
using System.Text.Json;

namespace RenroRix.Services.SmartShare;

internal sealed record PinnedDevicesSnapshot(
    int Version,
    string CurrentAccountId,
    IReadOnlyList<AccountPinnedDevicesSnapshot> Accounts)
{
    /// <summary>
    /// Picks the first account whose id matches CurrentAccountId by ordinal, case-sensitive
    /// comparison, so with duplicate ids only the earlier entry counts. If none matches, an empty
    /// array is returned, never null.
    /// </summary>
    internal IReadOnlyList<PinnedDeviceSnapshot> CurrentAccountDevices =>
        Accounts.FirstOrDefault(account => string.Equals(account.AccountId, CurrentAccountId, StringComparison.Ordinal))?.Devices
        ?? Array.Empty<PinnedDeviceSnapshot>();
}

internal static class PinnedDevicesProtocol
{
    internal static PinnedDevicesSnapshot? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // The element overload is called inside this using block because a JsonElement is only
            // valid while its JsonDocument has not been disposed.
            using var document = JsonDocument.Parse(json);
            return Parse(SmartShareRpcResponseProtocol.UnwrapPayload(document.RootElement));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static PinnedDevicesSnapshot? Parse(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A missing "ok" is accepted. When present it must be the literal true, so "ok": "true" or
        // "ok": 1 is rejected.
        if (payload.TryGetProperty("ok", out var ok) && ok.ValueKind != JsonValueKind.True)
        {
            return null;
        }

        // Version must be a JSON number that fits in Int32 and is at least 1. For example, 0, -3
        // or "2" all yield null.
        if (!payload.TryGetProperty("version", out var versionElement) ||
            versionElement.ValueKind != JsonValueKind.Number ||
            !versionElement.TryGetInt32(out var version) ||
            version <= 0)
        {
            return null;
        }

        var currentAccountId = ReadString(payload, "currentAccountId");
        if (string.IsNullOrWhiteSpace(currentAccountId) ||
            !payload.TryGetProperty("accounts", out var accounts) ||
            accounts.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var snapshots = new List<AccountPinnedDevicesSnapshot>();
        foreach (var accountElement in accounts.EnumerateArray())
        {
            // Bad accounts and devices are dropped one by one. An account without a devices array
            // is still kept, with an empty list.
            if (accountElement.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var accountId = ReadString(accountElement, "accountId");
            if (string.IsNullOrWhiteSpace(accountId))
            {
                continue;
            }

            var devices = new List<PinnedDeviceSnapshot>();
            if (accountElement.TryGetProperty("devices", out var devicesElement) &&
                devicesElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var deviceElement in devicesElement.EnumerateArray())
                {
                    if (deviceElement.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    var deviceId = ReadString(deviceElement, "deviceId");
                    if (string.IsNullOrWhiteSpace(deviceId))
                    {
                        continue;
                    }

                    devices.Add(new PinnedDeviceSnapshot(
                        deviceId,
                        ReadString(deviceElement, "name"),
                        ReadOptionalInt32(deviceElement, "device_type", "deviceType")));
                }
            }

            snapshots.Add(new AccountPinnedDevicesSnapshot(accountId, devices));
        }

        return new PinnedDevicesSnapshot(version, currentAccountId, snapshots);
    }

    /// <summary>
    /// Returns the empty string for a missing or non-string property, so callers use
    /// IsNullOrWhiteSpace to treat both as absent.
    /// </summary>
    private static string ReadString(JsonElement source, string name)
    {
        if (!source.TryGetProperty(name, out var property) || property.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }

        return property.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Accepts a number or a numeric string, such as 3 or "3". Returns null if no listed name
    /// yields an Int32.
    /// </summary>
    private static int? ReadOptionalInt32(JsonElement source, params string[] names)
    {
        foreach (var name in names)
        {
            if (!source.TryGetProperty(name, out var property))
            {
                continue;
            }

            if (property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var numberValue))
            {
                return numberValue;
            }

            if (property.ValueKind == JsonValueKind.String && int.TryParse(property.GetString(), out var stringValue))
            {
                return stringValue;
            }
        }

        return null;
    }
}
