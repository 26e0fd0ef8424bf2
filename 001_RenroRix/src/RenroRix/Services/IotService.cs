/*
 * Keeps one shared snapshot of the IoT module's state and refreshes it over RPC. RefreshAsync
 * first asks whether the module is enabled, and only when it is Enabled goes on to fetch the bound
 * uid and the Wi-Fi status, one after the other. Each fetch parses a JSON reply with a numeric
 * "code" field, merges any usable value into the snapshot, and shows a reminder tip for error
 * codes 101 or 102. Every change swaps an immutable IotInfo under one lock and then raises
 * IotStateChanged outside it.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenroRix.Interop;
using RenroRix.Services.SmartShare;
using RenroRix.Resources;
using RenroRix.Settings;
using RenroRix.Tray;
using RenroRix.WebView;

namespace RenroRix.Services;

/// <summary>Aggregated iot state.</summary>
public sealed record IotInfo
{
    public IotModuleEnableState? IOTEnabled { get; init; }
    public long? Uid { get; init; }
    public bool? ConnectStatus { get; init; }
}

public sealed partial class IotService
{
    /// <summary>
    /// Error 101 is a reply code from the module calls: for enable it becomes ExceptionError, and
    /// for bind it only shows the tip.
    /// </summary>
    private const int IotModuleErrorCode101 = 101;
    /// <summary>
    /// Error 102 is only checked for the Wi-Fi status reply.
    /// </summary>
    private const int IotModuleErrorCode102 = 102;

    /// <summary>
    /// Each RPC is cancelled after this delay through a linked token source, even when the caller's
    /// token never fires.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Lazy's default mode creates the single instance once, even when first accessed from several
    /// threads.
    /// </summary>
    private static readonly Lazy<IotService> LazyInstance =
        new(() => new IotService());

    /// <summary>
    /// Always replaced as a whole record and never changed in place, so a reader holding a snapshot
    /// never sees it change.
    /// </summary>
    private IotInfo? _currentIotInfo;
    private readonly object _stateLock = new();
    private readonly ITraySettingsStore _traySettingsStore =
        new TraySettingsStore();

    private IotService()
    {
    }

    public static IotService Instance => LazyInstance.Value;

    public IotInfo? CurrentIotInfo
    {
        get
        {
            lock (_stateLock)
                return _currentIotInfo;
        }
    }

    /// <summary>
    /// These three properties each take their own snapshot, so reading two of them in a row can mix
    /// values from different updates.
    /// </summary>
    public IotModuleEnableState? IOTEnabled => CurrentIotInfo?.IOTEnabled;

    public long? Uid => CurrentIotInfo?.Uid;

    public bool? ConnectStatus => CurrentIotInfo?.ConnectStatus;

    /// <summary>
    /// Raised after the lock is released, so handlers may call back into the service, but two
    /// concurrent updates can deliver their events in either order.
    /// </summary>
    public event Action<IotInfo>? IotStateChanged;

    /// <summary>
    /// Unlike MergeBind, a null uid here clears the stored value.
    /// </summary>
    public void SetUid(long? uid)
    {
        IotInfo? info;
        lock (_stateLock)
        {
            info = (_currentIotInfo ?? new IotInfo()) with { Uid = uid };
            _currentIotInfo = info;
        }
        IotStateChanged?.Invoke(info);
    }

    public void SetConnectStatus(bool? connectStatus)
    {
        IotInfo? info;
        lock (_stateLock)
        {
            info = (_currentIotInfo ?? new IotInfo()) with { ConnectStatus = connectStatus };
            _currentIotInfo = info;
        }
        IotStateChanged?.Invoke(info);
    }

    /// <summary>
    /// Replaces the whole snapshot, so any field left null in info is dropped from the current
    /// state.
    /// </summary>
    public void SetIotInfo(IotInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        UpdateCurrentIotInfo(info);
    }

    /// <summary>
    /// A refresh can raise IotStateChanged several times, once for each merge inside the fetch
    /// methods and once more for the final replacement.
    /// </summary>
    public async Task<IotInfo?> RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            var iotEnabled = await GetModuleEnableAsync(ct).ConfigureAwait(false);
            // A null here means timeout, failure or a bad payload, and the stored state is left as
            // the fetch methods last set it.
            if (iotEnabled is null)
            {
                LogIotResult(nameof(RefreshAsync), null);
                return null;
            }
            if (iotEnabled != IotModuleEnableState.Enabled)
            {
                // For Disabled or ExceptionError, the snapshot is replaced with one holding only
                // IOTEnabled, so an older Uid and ConnectStatus are cleared.
                var disabled = new IotInfo { IOTEnabled = iotEnabled };
                UpdateCurrentIotInfo(disabled);
                LogIotResult(nameof(RefreshAsync), disabled);
                return disabled;
            }

            // A null uid or status is still written into the final record, so a failed sub-call
            // clears that field even though its merge was skipped.
            var uid = await GetBindAsync(ct).ConfigureAwait(false);
            var connectStatus = await GetWifiStatusAsync(ct).ConfigureAwait(false);
            var info = new IotInfo
            {
                IOTEnabled = iotEnabled,
                Uid = uid,
                ConnectStatus = connectStatus,
            };
            UpdateCurrentIotInfo(info);
            LogIotResult(nameof(RefreshAsync), info);
            return info;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Warn("IotService.RefreshAsync: failed", ex);
            return null;
        }
    }

    /// <summary>
    /// A fresh RPC client is created and disposed on each call. Caller cancellation and the timeout
    /// both end in the same catch and both return null.
    /// </summary>
    public async Task<IotModuleEnableState?> GetModuleEnableAsync(CancellationToken ct = default)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(DefaultTimeout);

            using var rpc = new UiBusinessRpcClient("mi_pc_iot_thrift");
            var json = await rpc.InvokeJsonAsync("iot.get.module.enable", "{}", timeoutCts.Token).ConfigureAwait(false);
            // A reply of {"code":101} parses as success with ExceptionError, so that state is
            // stored and returned along with the tip.
            if (TryParseModuleEnable(json, out var iotEnabled))
            {
                MergeModuleEnable(iotEnabled);
                if (iotEnabled == IotModuleEnableState.ExceptionError)
                {
                    ShowIotModuleError101Tip();
                }
                return iotEnabled;
            }

            AppLog.Warn("IotService.GetModuleEnableAsync: invalid payload");
            return null;
        }
        catch (OperationCanceledException)
        {
            AppLog.Warn("IotService.GetModuleEnableAsync: timeout");
            return null;
        }
        catch (Exception ex)
        {
            AppLog.Warn("IotService.GetModuleEnableAsync: failed", ex);
            return null;
        }
    }

    public async Task<long?> GetBindAsync(CancellationToken ct = default)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(DefaultTimeout);

            using var rpc = new UiBusinessRpcClient("mi_pc_iot_thrift");
            var json = await rpc.InvokeJsonAsync("iot.get.module.bind", "{}", timeoutCts.Token).ConfigureAwait(false);
            // On failure, code keeps the reply's code when one was read, so {"code":101} reaches
            // the tip check; if no code was read it stays 0.
            if (TryParseBind(json, out var uid, out var code))
            {
                MergeBind(uid);
                return uid;
            }
            if (code == IotModuleErrorCode101)
            {
                ShowIotModuleError101Tip();
            }

            AppLog.Warn("IotService.GetBindAsync: invalid payload");
            return null;
        }
        catch (OperationCanceledException)
        {
            AppLog.Warn("IotService.GetBindAsync: timeout");
            return null;
        }
        catch (Exception ex)
        {
            AppLog.Warn("IotService.GetBindAsync: failed", ex);
            return null;
        }
    }
    /// <summary>
    /// Passes its own method name as the second argument and the IoT settings intent as the tip's
    /// target.
    /// </summary>
    private void ShowIotModuleError101Tip()
    {
        ReminderTipWindow.Show(
            Strings.IotModuleError101Message, nameof(ShowIotModuleError101Tip),
            WebIntent.OpenIOTSetting,
            _traySettingsStore,
            false);
    }
    private void ShowIotModuleError102Tip()
    {
        ReminderTipWindow.Show(
            Strings.IotModuleError102Message, nameof(ShowIotModuleError102Tip),
            WebIntent.OpenIOTSetting,
            _traySettingsStore,
            false);
    }

    public async Task<bool?> GetWifiStatusAsync(CancellationToken ct = default)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(DefaultTimeout);

            using var rpc = new UiBusinessRpcClient("mi_pc_iot_thrift");
            var json = await rpc.InvokeJsonAsync("iot.get.module.wifi.status", "{}", timeoutCts.Token).ConfigureAwait(false);
            // Same flow as GetBindAsync, but the tip here is shown for code 102.
            if (TryParseWifiStatus(json, out var connectStatus, out var code))
            {
                MergeWifiStatus(connectStatus);
                return connectStatus;
            }
            if (code == IotModuleErrorCode102)
            {
                ShowIotModuleError102Tip();
            }

            AppLog.Warn("IotService.GetWifiStatusAsync: invalid payload");
            return null;
        }
        catch (OperationCanceledException)
        {
            AppLog.Warn("IotService.GetWifiStatusAsync: timeout");
            return null;
        }
        catch (Exception ex)
        {
            AppLog.Warn("IotService.GetWifiStatusAsync: failed", ex);
            return null;
        }
    }


    /// <summary>
    /// Null values are ignored, so a failed fetch never clears a field that a previous call set.
    /// </summary>
    private void MergeModuleEnable(IotModuleEnableState? iotEnabled)
    {
        if (iotEnabled is null)
            return;
        IotInfo? info;
        lock (_stateLock)
        {
            info = (_currentIotInfo ?? new IotInfo()) with { IOTEnabled = iotEnabled };
            _currentIotInfo = info;
        }
        IotStateChanged?.Invoke(info);
    }

    private void MergeBind(long? uid)
    {
        if (uid is null)
            return;
        IotInfo? info;
        lock (_stateLock)
        {
            info = (_currentIotInfo ?? new IotInfo()) with { Uid = uid };
            _currentIotInfo = info;
        }
        IotStateChanged?.Invoke(info);
    }

    private void MergeWifiStatus(bool? connectStatus)
    {
        if (connectStatus is null)
            return;
        IotInfo? info;
        lock (_stateLock)
        {
            info = (_currentIotInfo ?? new IotInfo()) with { ConnectStatus = connectStatus };
            _currentIotInfo = info;
        }
        IotStateChanged?.Invoke(info);
    }

    /// <summary>
    /// Lets a caller store a whole record, including null fields, unlike the Merge methods.
    /// </summary>
    private void UpdateCurrentIotInfo(IotInfo info)
    {
        lock (_stateLock)
        {
            _currentIotInfo = info;
        }
        IotStateChanged?.Invoke(info);
    }

    /// <summary>
    /// Example: {"code":0,"data":{"enable":1}} gives Enabled and true. {"code":7} gives false. A
    /// missing data object or enable field also gives false.
    /// </summary>
    private static bool TryParseModuleEnable(string? responseJson, out IotModuleEnableState iotEnabled)
    {
        iotEnabled = IotModuleEnableState.Disabled;
        if (string.IsNullOrWhiteSpace(responseJson))
            return false;

        try
        {
            // Input that is not JSON throws JsonException, which the filter below turns into
            // false.
            if (JsonNode.Parse(responseJson) is not JsonObject root)
                return false;
            if (!TryGetInt32(root["code"], out var code))
                return false;
            if (code != 0)
            {
                if (code == IotModuleErrorCode101)
                {
                    iotEnabled = IotModuleEnableState.ExceptionError;
                    return true;
                }
                return false;
            }

            if (root["data"] is not JsonObject data || !TryParseEnableState(data["enable"], out iotEnabled))
                return false;

            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            AppLog.Warn("IotService.TryParseModuleEnable: invalid response", ex);
            return false;
        }
    }

    /// <summary>
    /// Accepts a bool, a number, or the exact strings "true" and "false". Only the number 1 means
    /// Enabled, so 2 parses as Disabled, while the string "1" is rejected.
    /// </summary>
    private static bool TryParseEnableState(JsonNode? node, out IotModuleEnableState state)
    {
        state = IotModuleEnableState.Disabled;
        if (node is not JsonValue value)
            return false;
        if (value.TryGetValue(out bool b))
        {
            state = b ? IotModuleEnableState.Enabled : IotModuleEnableState.Disabled;
            return true;
        }
        if (value.TryGetValue(out long i))
        {
            state = i == 1 ? IotModuleEnableState.Enabled : IotModuleEnableState.Disabled;
            return true;
        }
        // Reached for values that expose an int but not a long.
        if (value.TryGetValue(out int i32))
        {
            state = i32 == 1 ? IotModuleEnableState.Enabled : IotModuleEnableState.Disabled;
            return true;
        }
        if (value.TryGetValue(out string? s))
        {
            switch (s)
            {
                case "true":
                    state = IotModuleEnableState.Enabled;
                    return true;
                case "false":
                    state = IotModuleEnableState.Disabled;
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The uid may come as a number or as a numeric string, so both "uid":42 and "uid":"42" give
    /// 42.
    /// </summary>
    private static bool TryParseBind(string? responseJson, out long uid, out int code)
    {
        uid = 0;
        code = 0;
        if (string.IsNullOrWhiteSpace(responseJson))
            return false;

        try
        {
            if (JsonNode.Parse(responseJson) is not JsonObject root)
                return false;
            if (!TryGetInt32(root["code"], out code))
                return false;
            // Returns with code still set, because the caller checks it for error 101.
            if (code != 0)
                return false;
            if (root["data"] is not JsonObject data)
                return false;

            return TryGetInt64(data["uid"], out uid);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            AppLog.Warn("IotService.TryParseBind: invalid response", ex);
            return false;
        }
    }

    /// <summary>iot.get.module.wifi.status answers {code, data:{connected: 0|1}}, as iot.evt.connected reports it.</summary>
    internal static bool TryParseWifiStatus(string? responseJson, out bool connectStatus, out int code)
    {
        connectStatus = false;
        code = 0;
        if (string.IsNullOrWhiteSpace(responseJson))
            return false;

        try
        {
            if (JsonNode.Parse(responseJson) is not JsonObject root || !TryGetInt32(root["code"], out code) || code != 0)
                return false;
            if (root["data"] is not JsonObject data || !TryGetInt32(data["connected"], out var connected))
                return false;

            // Any integer other than 1, such as 0 or 2, gives false. A string like "1" is also
            // accepted, because TryGetInt32 parses numeric strings.
            connectStatus = connected == 1;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            AppLog.Warn("IotService.TryParseWifiStatus: invalid response", ex);
            return false;
        }
    }

    /// <summary>
    /// Unlike the other parsers, this checks a top-level "ret" field and reads the named field from
    /// the root, not from "data".
    /// </summary>
    private static bool TryParseIntResponse(string? responseJson, string fieldName, out int value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(responseJson))
            return false;

        try
        {
            if (JsonNode.Parse(responseJson) is not JsonObject root)
                return false;
            if (!TryGetInt32(root["ret"], out var ret) || ret != 0)
                return false;

            return TryGetInt32(root[fieldName], out value);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            AppLog.Warn($"IotService.TryParseIntResponse({fieldName}): invalid response", ex);
            return false;
        }
    }

    /// <summary>
    /// Values outside the int range fail instead of wrapping, so 3000000000 returns false with
    /// result 0.
    /// </summary>
    private static bool TryGetInt32(JsonNode? node, out int result)
    {
        result = 0;
        if (!TryGetInt64(node, out var value) || value < int.MinValue || value > int.MaxValue)
            return false;
        result = (int)value;
        return true;
    }

    /// <summary>
    /// Tries a long, then an int, then a string parsed with the invariant culture.
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign, so " -5 " gives -5.
    /// </summary>
    private static bool TryGetInt64(JsonNode? node, out long result)
    {
        result = 0;
        if (node is not JsonValue value)
            return false;
        if (value.TryGetValue(out result))
            return true;
        if (value.TryGetValue(out int int32Value))
        {
            result = int32Value;
            return true;
        }
        return value.TryGetValue(out string? s) && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// ConnectStatus is logged under the name isNetworkOk, and a null result is logged as a
    /// warning.
    /// </summary>
    private static void LogIotResult(string operation, IotInfo? info)
    {
        if (info is null)
        {
            AppLog.Warn($"IotService.{operation}: no valid iot payload");
            return;
        }

        AppLog.Info($"IotService.{operation}: iotEnabled={info.IOTEnabled?.ToString() ?? "null"}, " +
                    $"uid={info.Uid?.ToString() ?? "null"}, " +
                    $"isNetworkOk={info.ConnectStatus?.ToString() ?? "null"}");
    }
}
