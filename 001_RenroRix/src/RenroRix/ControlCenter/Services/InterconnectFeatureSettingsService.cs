/*
 * Fetches SmartShare feature settings over the sidecar connection and turns the raw JSON reply
 * into a snapshot. The service runs one query at a time, connects on demand under a shared
 * 10-second limit, calls the getAll method with an empty object, and passes the reply to the
 * protocol parser. The parser searches the root and its nested result and data objects for a
 * global switch, a clipboard switch and a feature list, keeping the first value it finds for each.
 * It then folds the global switch into the clipboard feature. A failed connect, call or parse
 * yields null or false instead of an exception; only cancellation by the caller propagates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using RenroRix.Services.SmartShare;

namespace RenroRix.ControlCenter.Services;

/// <summary>
/// SmartShare 功能设置快照。
/// </summary>
internal sealed record InterconnectFeatureSettingsSnapshot(
    bool GlobalEnabled,
    IReadOnlyDictionary<string, bool> Features,
    bool? ClipboardSwitchEnabled);

/// <summary>
/// 解析 SmartShare 设置协议。
/// </summary>
internal static class InterconnectFeatureSettingsProtocol
{
    private const string ClipboardFeatureKey = "clipboardSync";
    private const string ClipboardSwitchSettingKey = "clipboard.switch";

    internal static bool TryParseSettings(
        string? responseJson,
        out InterconnectFeatureSettingsSnapshot settings)
    {
        // The out value is preset to an empty, disabled snapshot, so callers still get a usable
        // value on every false return.
        settings = new InterconnectFeatureSettingsSnapshot(
            false,
            new Dictionary<string, bool>(StringComparer.Ordinal),
            null);
        if (string.IsNullOrWhiteSpace(responseJson)) return false;

        try
        {
            if (JsonNode.Parse(responseJson) is not JsonObject root)
            {
                return false;
            }

            bool? globalEnabled = null;
            bool? clipboardSwitchEnabled = null;
            var featureEnabledStates = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Payloads arrive with the root first, and the null checks keep only the first hit, so
            // a value at the root wins over one nested in result or data.
            foreach (var payload in EnumeratePayloads(root))
            {
                if (globalEnabled is null
                    && TryGetBoolean(payload["globalEnabled"], out var payloadGlobalEnabled))
                {
                    globalEnabled = payloadGlobalEnabled;
                }

                if (clipboardSwitchEnabled is null
                    && TryGetClipboardSwitchEnabled(payload, out var switchEnabled))
                {
                    clipboardSwitchEnabled = switchEnabled;
                }

                if (payload["features"] is not JsonArray features)
                {
                    continue;
                }

                foreach (var featureNode in features)
                {
                    if (featureNode is not JsonObject feature
                        || !TryGetString(feature["key"], out var key)
                        || !TryGetBoolean(feature["enabled"], out var enabled))
                    {
                        continue;
                    }

                    // TryAdd keeps the first entry for a key, so a duplicate key later in the same
                    // array or in a later payload is ignored.
                    featureEnabledStates.TryAdd(key, enabled);
                }
            }

            // Without a readable globalEnabled in any payload, the whole reply counts as
            // unparseable, even if features were found.
            if (globalEnabled is not { } overallGlobalEnabled)
            {
                return false;
            }

            // The explicit clipboard.switch setting overrides a clipboardSync feature entry, and
            // either source is ANDed with the global switch. For example, global false with switch
            // true stores clipboardSync false. If neither source exists, no clipboardSync key is
            // added.
            if (clipboardSwitchEnabled is { } sourceSwitchEnabled)
            {
                featureEnabledStates[ClipboardFeatureKey] = overallGlobalEnabled && sourceSwitchEnabled;
            }
            else if (featureEnabledStates.TryGetValue(ClipboardFeatureKey, out var featureSwitchEnabled))
            {
                featureEnabledStates[ClipboardFeatureKey] = overallGlobalEnabled && featureSwitchEnabled;
            }

            settings = new InterconnectFeatureSettingsSnapshot(
                overallGlobalEnabled,
                featureEnabledStates,
                clipboardSwitchEnabled);
            return true;
        }
        catch (JsonException)
        {
            // Only JsonException is caught here, so malformed JSON text yields false with the
            // empty default snapshot.
            return false;
        }
    }

    internal static bool TryParseGlobalEnabled(string? responseJson, out bool globalEnabled)
    {
        if (TryParseSettings(responseJson, out var settings))
        {
            globalEnabled = settings.GlobalEnabled;
            return true;
        }

        globalEnabled = false;
        return false;
    }

    /// <summary>
    /// Yields up to four objects in this order: the root, root.result, root.data and
    /// root.result.data. Any of the last three is skipped when it is absent or not an object.
    /// </summary>
    private static IEnumerable<JsonObject> EnumeratePayloads(JsonObject root)
    {
        yield return root;

        JsonObject? result = null;
        if (root["result"] is JsonObject resultObject)
        {
            result = resultObject;
            yield return resultObject;
        }

        if (root["data"] is JsonObject dataObject)
        {
            yield return dataObject;
        }

        if (result?["data"] is JsonObject resultDataObject)
        {
            yield return resultDataObject;
        }
    }

    private static bool TryGetClipboardSwitchEnabled(JsonObject payload, out bool enabled)
    {
        enabled = false;
        return payload["settings"] is JsonObject settings
            && settings[ClipboardSwitchSettingKey] is JsonObject clipboardSwitch
            && TryGetBoolean(clipboardSwitch["enabled"], out enabled);
    }

    private static bool TryGetString(JsonNode? node, out string value)
    {
        value = string.Empty;
        if (node is not JsonValue jsonValue
            || !jsonValue.TryGetValue<string>(out var text)
            || string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        value = text;
        return true;
    }

    /// <summary>
    /// Accepts JSON booleans, the numbers 0 and 1, and strings that parse as either. For example,
    /// "False" gives false and "1" gives true, while 2 or "yes" is rejected with value left false.
    /// </summary>
    private static bool TryGetBoolean(JsonNode? node, out bool value)
    {
        value = false;
        if (node is not JsonValue jsonValue)
        {
            return false;
        }

        if (jsonValue.TryGetValue<bool>(out value))
        {
            return true;
        }

        if (jsonValue.TryGetValue<int>(out var numeric) && numeric is 0 or 1)
        {
            value = numeric == 1;
            return true;
        }

        if (jsonValue.TryGetValue<string>(out var text))
        {
            if (bool.TryParse(text, out value))
            {
                return true;
            }

            // Numeric strings are parsed with the invariant culture, so the result does not depend
            // on the machine's regional settings.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out numeric)
                && numeric is 0 or 1)
            {
                value = numeric == 1;
                return true;
            }
        }

        return false;
    }
}

/// <summary>
/// 查询 SmartShare 功能设置。
/// </summary>
public sealed class InterconnectFeatureSettingsService
{
    private const string GetAllMethod = "smartshare.featureSettings.getAll";
    private static readonly AppLogger Log = AppLog.For<InterconnectFeatureSettingsService>();
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// A single slot ensures only one query runs at a time; later callers wait in WaitAsync until
    /// the current query releases it.
    /// </summary>
    private readonly SemaphoreSlim _queryGate = new(1, 1);

    /// <summary>
    /// 当前 SmartShare 功能设置服务单例。
    /// </summary>
    internal static InterconnectFeatureSettingsService Instance { get; } = new();

    private InterconnectFeatureSettingsService()
    {
    }

    /// <summary>
    /// 获取功能设置快照。跨设备互通未启动时按需启动源端并等待
    /// SmartShare sidecar 恢复连接。
    /// </summary>
    internal async Task<InterconnectFeatureSettingsSnapshot?> GetSettingsAsync(
        CancellationToken cancellationToken = default)
    {
        await _queryGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The linked source cancels on either the caller's token or the timeout, so the 10
            // seconds cover connect and invoke together rather than each call separately.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(QueryTimeout);

            var smartShare = SmartShareService.Instance;
            if (!smartShare.IsConnected)
            {
                await smartShare.ConnectAsync(
                    timeoutSeconds: (int)QueryTimeout.TotalSeconds,
                    cancellationToken: timeoutCts.Token).ConfigureAwait(false);
            }

            // The state is checked again because ConnectAsync can return without having
            // established a connection.
            if (!smartShare.IsConnected)
            {
                Log.Warn("GetSettingsAsync: SmartShare Host is unavailable");
                return null;
            }

            var rsp = await smartShare.InvokeRawAsync(GetAllMethod, "{}", timeoutCts.Token)
                .ConfigureAwait(false);
            if (InterconnectFeatureSettingsProtocol.TryParseSettings(rsp, out var settings))
            {
                Log.Info($"GetSettingsAsync: globalEnabled={settings.GlobalEnabled}, " +
                    $"featureCount={settings.Features.Count}");
                return settings;
            }

            Log.Warn("GetSettingsAsync: response could not be parsed");
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException
                || !cancellationToken.IsCancellationRequested)
        {
            Log.Warn($"GetSettingsAsync failed: {AppLog.MaskMessage(ex.Message)}", ex);
            return null;
        }
        finally
        {
            // The slot is released in finally so that a failed or cancelled query does not block
            // later callers.
            _queryGate.Release();
        }
    }
}
