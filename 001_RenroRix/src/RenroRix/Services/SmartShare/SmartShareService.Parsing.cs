/*
 * Turns SmartShare JSON-RPC payloads into device records and feature flags, and drives the host
 * lifecycle toward a running host. The lock on _knownDevices guards both the device list and
 * _pendingDeviceFeatures: a feature update for a device not yet listed is parked there, and
 * ParseDevice folds it in the first time that device is parsed. Host state lives under
 * _hostLifecycleSync. SetGlobalEnabledAsync bumps the intent id, starts a single background worker
 * and signals it. The worker keeps starting the host until the host is faulted, or is running with
 * the intent id unchanged. Thin wrappers send distributed-file and authentication requests and
 * turn the replies into a bool.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Thrift;
using Thrift.Protocol;
using Thrift.Transport;
using RenroRix.ControlCenter.Models;

namespace RenroRix.Services.SmartShare;

public sealed partial class SmartShareService : IDisposable
{
    /// <summary>
    /// Takes every field from incoming except the Miracast snapshot flag and mode, which
    /// MiracastModeSnapshotPolicy.Merge chooses from both the existing and the incoming values.
    /// </summary>
    private static SmartShareDevice MergeMiracastModeSnapshot(
        SmartShareDevice existing,
        SmartShareDevice incoming)
    {
        var merged = MiracastModeSnapshotPolicy.Merge(
            existing.HasMiracastModeSnapshot,
            existing.LastMiracastMode,
            incoming.HasMiracastModeSnapshot,
            incoming.LastMiracastMode);
        return incoming with
        {
            HasMiracastModeSnapshot = merged.HasSnapshot,
            LastMiracastMode = merged.Mode
        };
    }

    /// <summary>
    /// Returns the IdHash of the first device in list order whose DeviceType is 1 and whose IdHash
    /// is non-null, or null when there is none. Type 1 is the value InferDeviceTypeFromText gives
    /// for phone keywords.
    /// </summary>
    private string? GetFirstConnectedPhoneDevice()
    {
        lock (_knownDevices)
        {
            return _knownDevices.FirstOrDefault(d =>
                d.DeviceType == 1 &&
                d.IdHash is not null)
                ?.IdHash;
        }
    }

    /// <summary>
    /// The device id comes from "deviceId", or from "idhash" when that is missing or blank. The
    /// feature comes from "type", or from "typeValue" when the first yields None. If either is
    /// still unresolved, the message is dropped and no event is raised.
    /// </summary>
    private void HandleDeviceDisplayedFeatureUpdate(JsonElement parameters)
    {
        var deviceId = parameters.TryGetProperty("deviceId", out var deviceIdValue) ? ReadString(deviceIdValue) : null;
        if (string.IsNullOrWhiteSpace(deviceId) &&
            parameters.TryGetProperty("idhash", out var idHashValue))
        {
            deviceId = ReadString(idHashValue);
        }

        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        var feature = DeviceFeatureType.None;
        if (parameters.TryGetProperty("type", out var typeValue))
        {
            feature = ParseFeatureValue(typeValue);
        }
        if (feature == DeviceFeatureType.None &&
            parameters.TryGetProperty("typeValue", out var typeNameValue))
        {
            feature = ParseFeatureValue(typeNameValue);
        }
        if (feature == DeviceFeatureType.None)
        {
            return;
        }

        // A missing "available" key counts as false, so such a message clears the feature.
        var available = parameters.TryGetProperty("available", out var availableValue) && ReadBoolean(availableValue);
        lock (_knownDevices)
        {
            // Known device: the bit is set or cleared on a with-copy that replaces the list entry.
            // For example, with Features BatteryLevel|Mirror, feature Mirror and available false,
            // the result is BatteryLevel.
            var index = _knownDevices.FindIndex(d => d.IdHash == deviceId);
            if (index >= 0)
            {
                var current = _knownDevices[index].Features;
                var next = available
                    ? current | feature
                    : current & ~feature;
                _knownDevices[index] = _knownDevices[index] with { Features = next };
            }
            else
            {
                // Device not yet listed: the change is kept so ParseDevice can OR it in later.
                // Masks that drop to None are removed, so the dictionary only holds non-empty
                // masks.
                var pendingValue = _pendingDeviceFeatures.TryGetValue(deviceId, out var pendingFeatures)
                    ? pendingFeatures
                    : DeviceFeatureType.None;
                var nextPending = available
                    ? pendingValue | feature
                    : pendingValue & ~feature;
                if (nextPending == DeviceFeatureType.None)
                {
                    _pendingDeviceFeatures.Remove(deviceId);
                }
                else
                {
                    _pendingDeviceFeatures[deviceId] = nextPending;
                }
            }
        }

        // Runs after the lock is released and for both branches, so handlers see the change
        // whether or not the device was already listed.
        DeviceFeatureChanged?.Invoke(deviceId, feature, available);
        _log.Info($"deviceDisplayedFeatureUpdate: {MaskId(deviceId)}, feature={feature}, available={available}");
    }

    /// <summary>
    /// Unions both keys. A missing key adds nothing, and so does a present key that parses to no
    /// known feature.
    /// </summary>
    private static DeviceFeatureType ParseFeatures(JsonElement obj)
    {
        var features = DeviceFeatureType.None;
        if (obj.TryGetProperty("features", out var featuresValue))
        {
            features |= ParseFeaturesValue(featuresValue);
        }
        if (obj.TryGetProperty("displayedFeatures", out var displayedValue))
        {
            features |= ParseFeaturesValue(displayedValue);
        }
        return features;
    }

    /// <summary>
    /// Accepts four shapes. An array is read item by item through ParseFeatureValue. An object
    /// keeps each property name whose value reads true, so {"mirror":true,"hotspot":false} gives
    /// Mirror. A lone number or string is also accepted. A number outside Int32 range, and any
    /// other kind, gives None.
    /// </summary>
    private static DeviceFeatureType ParseFeaturesValue(JsonElement element) =>
        element.ValueKind switch
        {
            JsonValueKind.Array => element.EnumerateArray()
                .Aggregate(DeviceFeatureType.None, (current, item) => current | ParseFeatureValue(item)),
            JsonValueKind.Object => element.EnumerateObject()
                .Aggregate(DeviceFeatureType.None, (current, property) =>
                    ReadBoolean(property.Value) ? current | ParseFeature(property.Name) : current),
            JsonValueKind.Number => element.TryGetInt32(out var number) ? ParseFeature(number) : DeviceFeatureType.None,
            JsonValueKind.String => ParseFeature(element.GetString()),
            _ => DeviceFeatureType.None
        };

    /// <summary>
    /// Single element only: a string or a number. Arrays, objects, booleans and null give None.
    /// </summary>
    private static DeviceFeatureType ParseFeatureValue(JsonElement element) =>
        element.ValueKind switch
        {
            JsonValueKind.String => ParseFeature(element.GetString()),
            JsonValueKind.Number => element.TryGetInt32(out var number) ? ParseFeature(number) : DeviceFeatureType.None,
            _ => DeviceFeatureType.None
        };

    /// <summary>
    /// The six protocol names match case-sensitively after trimming. Anything else goes to
    /// Enum.TryParse with ignoreCase on the untrimmed value, which accepts enum member names in any
    /// case and also numeric strings. A null value falls through to TryParse, which returns false,
    /// giving None.
    /// </summary>
    private static DeviceFeatureType ParseFeature(string? value) =>
        value?.Trim() switch
        {
            "batteryLevel" => DeviceFeatureType.BatteryLevel,
            "ringDevice" => DeviceFeatureType.RingDevice,
            "hotspot" => DeviceFeatureType.Hotspot,
            "mirror" => DeviceFeatureType.Mirror,
            "padMirror" => DeviceFeatureType.PadMirror,
            "padShare" => DeviceFeatureType.PadShare,
            _ => Enum.TryParse(value, true, out DeviceFeatureType feature) ? feature : DeviceFeatureType.None
        };

    /// <summary>
    /// Protocol indexes 0 to 5 map to the six named features. Any other int is cast only when it is
    /// a defined enum value, so an int equal to a member's underlying value is also accepted. For
    /// example, 9 gives None unless some member equals 9.
    /// </summary>
    private static DeviceFeatureType ParseFeature(int value) =>
        value switch
        {
            0 => DeviceFeatureType.BatteryLevel,
            1 => DeviceFeatureType.RingDevice,
            2 => DeviceFeatureType.Hotspot,
            3 => DeviceFeatureType.Mirror,
            4 => DeviceFeatureType.PadMirror,
            5 => DeviceFeatureType.PadShare,
            _ => Enum.IsDefined(typeof(DeviceFeatureType), value)
                ? (DeviceFeatureType)value
                : DeviceFeatureType.None
        };

    /// <summary>
    /// Most fields accept several alias keys; the first alias with a non-blank string, or a
    /// non-zero int, wins. Pending features for this id are merged and removed under the lock, so
    /// each parked change is applied to exactly one parse.
    /// </summary>
    private SmartShareDevice ParseDevice(JsonElement obj)
    {
        var idhash = ReadFirstString(obj, "idhash", "idHash", "deviceId", "devId", "id");
        var source = ReadFirstString(obj, "source");
        // Records whether either feature key was present, even if it parsed to None, so a device
        // that reports no features can be told apart from one that reported nothing.
        var hasExplicitFeatures = obj.TryGetProperty("features", out _) ||
                                  obj.TryGetProperty("displayedFeatures", out _);
        var features = ParseFeatures(obj);
        lock (_knownDevices)
        {
            if (!string.IsNullOrWhiteSpace(idhash) &&
                _pendingDeviceFeatures.TryGetValue(idhash, out var pendingFeatures))
            {
                features |= pendingFeatures;
                _pendingDeviceFeatures.Remove(idhash);
            }
        }
        // Source is never null here because ReadFirstString returns an empty string when nothing
        // matches. The earphone snapshot needs source "earphone" in any case plus at least one of
        // the mode or battery keys.
        var hasEarphoneState = source.Equals("earphone", StringComparison.OrdinalIgnoreCase) &&
            (obj.TryGetProperty("mod", out _) ||
             obj.TryGetProperty("leftBattery", out _) ||
             obj.TryGetProperty("rightBattery", out _) ||
             obj.TryGetProperty("boxBattery", out _));
        // Presence alone sets the flag; the values are read separately below and default to 0 or
        // false.
        var hasConnectionStateSnapshot = obj.TryGetProperty("connectStatus", out _) ||
                                         obj.TryGetProperty("connectedDevice", out _);
        // A null result from ParseEarphoneNoiseMode becomes NoiseCancelMode 0 below.
        var earphoneMode = SmartShareProtocol.ParseEarphoneNoiseMode(
            ReadFirstString(obj, "mod", "mode"));
        var battery = SmartShareDeviceBatterySnapshot.Parse(obj);
        var hasMiracastModeSnapshot = SmartShareProtocol.TryParseMiracastDeviceCurrentMode(obj, out var miracastMode);

        // Name falls back from the name keys to the model keys, then to the id hash. Because
        // "deviceId" and "id" are also LocalId aliases, one key can feed both IdHash and LocalId.
        return new SmartShareDevice
        {
            IdHash = idhash,
            Name = FirstNotEmpty(
                ReadFirstString(obj, "name", "deviceName"),
                ReadFirstString(obj, "modelName", "deviceModelName", "model"),
                idhash),
            ModelName = ReadFirstString(obj, "modelName", "deviceModelName", "model"),
            ModelCode = ReadFirstString(obj, "modelCode", "model_code"),
            DeviceType = ResolveDeviceType(obj, source),
            Source = source,
            Pinned = ReadFirstBoolean(obj, "pinned", "isPinned"),
            SameAccount = ReadFirstBoolean(obj, "sameAccount", "isSameAccount", "sameAccountDevice"),
            FoundByLyra = ReadFirstBoolean(obj, "foundByLyra"),
            Features = features,
            HasExplicitFeatures = hasExplicitFeatures,
            LocalId = ReadFirstInt32(obj, "localId", "deviceId", "id"),
            HasConnectionStateSnapshot = hasConnectionStateSnapshot,
            ConnectStatus = ReadFirstInt32(obj, "connectStatus"),
            ConnectedDevice = ReadFirstBoolean(obj, "connectedDevice"),
            HasBatteryStateSnapshot = battery.HasValue,
            BatteryPercent = battery.BatteryPercent,
            IsCharging = battery.IsCharging,
            HasEarphoneStateSnapshot = hasEarphoneState,
            LeftBatteryPercent = ReadFirstInt32(obj, "leftBattery"),
            RightBatteryPercent = ReadFirstInt32(obj, "rightBattery"),
            BoxBatteryPercent = ReadFirstInt32(obj, "boxBattery"),
            NoiseCancelMode = (int)(earphoneMode ?? 0),
            HasMiracastModeSnapshot = hasMiracastModeSnapshot,
            LastMiracastMode = miracastMode
        };
    }

    /// <summary>
    /// Resolution order is: a positive explicit type key first, then the source string, then a
    /// keyword guess from the name and model. Zero or negative explicit values are ignored. For
    /// example, with no type key and source " Earphone", trimming and lowercasing give "earphone"
    /// and the result is 5. The result is 0 when nothing matches.
    /// </summary>
    private static int ResolveDeviceType(JsonElement obj, string source)
    {
        var explicitType = ReadFirstInt32(obj, "deviceType", "device_type", "devType", "type");
        if (explicitType > 0)
        {
            return explicitType;
        }

        var fromSource = source.Trim().ToLowerInvariant() switch
        {
            "miracast" => 4,
            "earphone" => 5,
            "padshare" => 2,
            "camera" => 6,
            _ => 0
        };
        if (fromSource > 0)
        {
            return fromSource;
        }

        return InferDeviceTypeFromText(
            ReadFirstString(obj, "name", "deviceName"),
            ReadFirstString(obj, "modelName", "deviceModelName", "model"));
    }

    /// <summary>
    /// Joins the non-blank values with spaces, lowercases them, and checks keyword groups in a
    /// fixed order; the first match wins. The checks are plain substring tests, so order decides
    /// mixed names. For example, "smart tv pad" gives 4 because the tv group is checked before the
    /// pad group. Any text containing "car" inside another word gives 3 unless an earlier group
    /// matched.
    /// </summary>
    private static int InferDeviceTypeFromText(params string[] values)
    {
        var text = string.Join(' ', values.Where(v => !string.IsNullOrWhiteSpace(v))).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        if (text.Contains("tv") || text.Contains("电视") || text.Contains("投屏"))
        {
            return 4;
        }
        if (text.Contains("pad") || text.Contains("tablet") || text.Contains("平板"))
        {
            return 2;
        }
        if (text.Contains("buds") || text.Contains("earphone") || text.Contains("耳机"))
        {
            return 5;
        }
        if (text.Contains("camera") || text.Contains("摄像"))
        {
            return 6;
        }
        if (text.Contains("car") || text.Contains("车"))
        {
            return 3;
        }
        if (text.Contains("phone") || text.Contains("手机") || text.Contains("bratelix") || text.Contains("redmi"))
        {
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Keys that are present but blank are skipped, and the next alias is tried. The result is an
    /// empty string, never null, when no alias has text.
    /// </summary>
    private static string ReadFirstString(JsonElement obj, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (!obj.TryGetProperty(propertyName, out var element))
            {
                continue;
            }

            var value = ReadString(element);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A value of 0 counts as absent, so an explicit 0 does not stop the search, and an all-zero
    /// result looks the same as missing keys.
    /// </summary>
    private static int ReadFirstInt32(JsonElement obj, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (!obj.TryGetProperty(propertyName, out var element))
            {
                continue;
            }

            var value = ReadInt32(element);
            if (value != 0)
            {
                return value;
            }
        }

        return 0;
    }

    /// <summary>
    /// Returns an empty array when "devices" is missing or not an array, and skips non-object
    /// items. Each device goes through ParseDevice, so this also consumes pending features for
    /// those ids.
    /// </summary>
    private IReadOnlyList<DeviceModel> ParseMouseTriggerDevices(JsonElement parameters)
    {
        if (!parameters.TryGetProperty("devices", out var devicesElement) ||
            devicesElement.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<DeviceModel>();
        }

        var devices = new List<DeviceModel>();
        foreach (var item in devicesElement.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Object)
            {
                devices.Add(ParseDevice(item).ToDeviceModel());
            }
        }

        return devices;
    }

    /// <summary>
    /// Returns false with device left null when "device" is missing or not an object. When the
    /// object parses but its Id is blank, device is set and the method still returns false.
    /// </summary>
    private bool TryParseMouseTriggerDevice(JsonElement parameters, out DeviceModel device)
    {
        device = null!;
        if (!parameters.TryGetProperty("device", out var deviceElement) ||
            deviceElement.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        device = ParseDevice(deviceElement).ToDeviceModel();
        return !string.IsNullOrWhiteSpace(device.Id);
    }

    /// <summary>
    /// The top-level id is tried first, then the nested "device" object. The result is an empty
    /// string when neither yields one.
    /// </summary>
    private static string ReadMouseTriggerDeviceId(JsonElement parameters)
    {
        var deviceId = ReadDeviceId(parameters);
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            return deviceId;
        }

        if (parameters.TryGetProperty("device", out var deviceElement) &&
            deviceElement.ValueKind == JsonValueKind.Object)
        {
            return ReadDeviceId(deviceElement);
        }

        return string.Empty;
    }

    /// <summary>
    /// Unlike the string and int readers, the first present key decides even when it reads false.
    /// For example, {"pinned":false,"isPinned":true} gives false.
    /// </summary>
    private static bool ReadFirstBoolean(JsonElement obj, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (!obj.TryGetProperty(propertyName, out var element))
            {
                continue;
            }

            return ReadBoolean(element);
        }

        return false;
    }

    private static JsonElement UnwrapResult(JsonElement root)
    {
        return SmartShareRpcResponseProtocol.UnwrapPayload(root);
    }

    /// <summary>
    /// Logs only when the response parses and carries an "error" object; otherwise it does nothing.
    /// </summary>
    private static void LogJsonRpcErrorIfAny(string method, string responseJson)
    {
        if (!TryReadJsonRpcError(responseJson, out var code, out var message))
        {
            return;
        }

        // Code -32003 adds a hint about the caller signature check to the warning.
        var signatureHint = code == -32003
            ? " (RPC caller signature check failed; check caller signature policy or local debug switch.)"
            : string.Empty;

        _log.Warn($"InvokeViaPool: {method} JSON-RPC error code={code}, message={message}{signatureHint}");
    }

    /// <summary>
    /// The code stays 0 when it is absent, of another kind, or unparsable. A non-string message
    /// uses the element's raw JSON text. Malformed JSON, or a root that is not an object
    /// (TryGetProperty throws on it), ends in the catch and returns false.
    /// </summary>
    private static bool TryReadJsonRpcError(string responseJson, out int code, out string message)
    {
        code = 0;
        message = string.Empty;

        try
        {
            using var doc = JsonDocument.Parse(responseJson);
            if (!doc.RootElement.TryGetProperty("error", out var error) || error.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (error.TryGetProperty("code", out var codeElement))
            {
                if (codeElement.ValueKind == JsonValueKind.Number)
                {
                    codeElement.TryGetInt32(out code);
                }
                else if (codeElement.ValueKind == JsonValueKind.String)
                {
                    int.TryParse(codeElement.GetString(), out code);
                }
            }

            if (error.TryGetProperty("message", out var messageElement))
            {
                message = messageElement.ValueKind == JsonValueKind.String
                    ? messageElement.GetString() ?? string.Empty
                    : messageElement.ToString() ?? string.Empty;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool ParseOkResult(string resultJson)
    {
        return SmartShareProtocol.ParseOkResult(resultJson);
    }

    private void Log(string message)
    {
    }

    public event Action<DistributedFileServerStateChange>? DistributedFileServerStateChanged;
    public event Action<DistributedFileToastRequest>? DistributedFileShowToast;
    public event Action<DistributedFileP2PConflictRequest>? DistributedFileP2PConflict;
    public event Action<NorsaFenPermissionAuthenticationRequest>? NorsaFenPermissionAuthenticationRequested;
    public event Action<NorsaFenDialogType>? NorsaFenPermissionAuthenticationCloseRequested;

    /// <summary>
    /// The event field carries the enum's integer value. The reply goes through ThrowIfJsonRpcError
    /// before ParseOkResult turns it into the returned bool. The two methods below follow the same
    /// pattern and send no parameters.
    /// </summary>
    public async Task<bool> SendDistributedFileToastResponseAsync(
        int id,
        DistributedFileToastResponse response,
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        var payload = new JsonObject
        {
            ["id"] = id,
            ["event"] = (int)response,
            ["deviceId"] = deviceId
        };

        var result = await InvokeRawAsync(
            "smartshare.distributedFile.distFile.toastResponse",
            payload.ToJsonString(),
            cancellationToken).ConfigureAwait(false);
        ThrowIfJsonRpcError("smartshare.distributedFile.distFile.toastResponse", result);
        return ParseOkResult(result);
    }

    public async Task<bool> CancelNorsaFenAuthenticationAsync(CancellationToken cancellationToken = default)
    {
        var result = await InvokeRawAsync(
            "smartshare.distributedFile.norsaFen.cancelAuthentication",
            null,
            cancellationToken).ConfigureAwait(false);
        ThrowIfJsonRpcError("smartshare.distributedFile.norsaFen.cancelAuthentication", result);
        return ParseOkResult(result);
    }

    public async Task<bool> StartNorsaFenAccessAuthenticationAsync(CancellationToken cancellationToken = default)
    {
        var result = await InvokeRawAsync(
            "smartshare.distributedFile.norsaFen.startAccessAuthentication",
            null,
            cancellationToken).ConfigureAwait(false);
        ThrowIfJsonRpcError("smartshare.distributedFile.norsaFen.startAccessAuthentication", result);
        return ParseOkResult(result);
    }

    public event Action<SmartShareHostStateSnapshot>? HostStateChanged;

    /// <summary>
    /// Takes the snapshot under _hostLifecycleSync. The first argument is true unless the state is
    /// Faulted.
    /// </summary>
    public SmartShareHostStateSnapshot CurrentHostState
    {
        get
        {
            lock (_hostLifecycleSync)
            {
                return CreateHostStateSnapshotLocked(_hostState != SmartShareHostState.Faulted, null, null);
            }
        }
    }

    /// <summary>
    /// The JSON is built outside the lock from a snapshot. Both globalEnabled and desiredEnabled
    /// report DesiredEnabled, and state is the lowercase enum name.
    /// </summary>
    public string GetGlobalEnabledSnapshot()
    {
        SmartShareHostStateSnapshot snapshot;
        lock (_hostLifecycleSync)
        {
            snapshot = CreateHostStateSnapshotLocked(_hostState != SmartShareHostState.Faulted, null, null);
        }

        return new JsonObject
        {
            ["ok"] = true,
            ["method"] = "smartshare.featureSettings.getGlobal",
            ["globalEnabled"] = snapshot.DesiredEnabled,
            ["desiredEnabled"] = snapshot.DesiredEnabled,
            ["actualEnabled"] = snapshot.ActualEnabled,
            ["state"] = snapshot.State.ToString().ToLowerInvariant(),
            ["intentId"] = snapshot.IntentId,
            ["operationId"] = snapshot.OperationId
        }.ToJsonString();
    }

    /// <summary>
    /// The enabled argument only decides whether the switch-off line is logged. Every call bumps
    /// the intent id, publishes state and reconciles toward a running host. The reply reports
    /// enabled and desiredEnabled as true, while requestedEnabled echoes the argument.
    /// </summary>
    public async Task<string> SetGlobalEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        cancellationToken.ThrowIfCancellationRequested();

        if (!enabled)
        {
            _log.Info("Legacy global interconnect switch-off request ignored because the switch was removed");
        }

        SmartShareHostStateSnapshot snapshot;
        lock (_hostLifecycleSync)
        {
            // The worker compares this counter after each pass, so a request that arrives during a
            // start forces another pass.
            _globalIntentId++;
            snapshot = CreateHostStateSnapshotLocked(_hostState != SmartShareHostState.Faulted, null, null);
        }

        ClearConnectionFailure();
        PublishHostState(snapshot);

        // The worker is started before the signal is released. If it is already running, Release
        // alone wakes it, and releases that arrive while it is busy queue up extra passes.
        StartGlobalReconcileWorker();
        _globalReconcileSignal.Release();

        return new JsonObject
        {
            ["ok"] = true,
            ["method"] = GlobalSettingsMethod,
            ["requestedEnabled"] = enabled,
            ["enabled"] = true,
            ["desiredEnabled"] = true,
            ["intentId"] = snapshot.IntentId,
            ["state"] = snapshot.State.ToString().ToLowerInvariant(),
            ["accepted"] = true
        }.ToJsonString();
    }

    /// <summary>
    /// Interlocked.Exchange lets only one caller start the worker. The loop's finally resets the
    /// flag, so a later request can start a new worker after this one ends.
    /// </summary>
    private void StartGlobalReconcileWorker()
    {
        if (Interlocked.Exchange(ref _globalReconcileWorkerStarted, 1) != 0)
        {
            return;
        }

        _globalReconcileWorker = Task.Run(GlobalReconcileLoopAsync);
    }

    /// <summary>
    /// Waits for a signal and waits HostRestartDebounce, then repeats passes under
    /// _hostTransitionGate until the host is faulted, or is running with an unchanged intent. When
    /// privacy is not allowed, the pass ends without starting the host. Starting or Stopping waits
    /// 100 ms and rechecks. Cancellation of _hostLifecycleCts ends the loop quietly; any other
    /// exception marks the host Faulted with WORKER_STOPPED.
    /// </summary>
    private async Task GlobalReconcileLoopAsync()
    {
        try
        {
            while (!_hostLifecycleCts.IsCancellationRequested)
            {
                await _globalReconcileSignal.WaitAsync(_hostLifecycleCts.Token).ConfigureAwait(false);
                await Task.Delay(HostRestartDebounce, _hostLifecycleCts.Token).ConfigureAwait(false);

                while (!_hostLifecycleCts.IsCancellationRequested)
                {
                    // The intent is read before the gate is taken, so a SetGlobalEnabledAsync call
                    // during the start makes the exit test below fail and triggers one more pass.
                    long intentId;
                    lock (_hostLifecycleSync)
                    {
                        intentId = _globalIntentId;
                    }

                    await _hostTransitionGate.WaitAsync(_hostLifecycleCts.Token).ConfigureAwait(false);
                    try
                    {
                        if (!privacyAllowed)
                        {
                            _log.Info("Global Host lifecycle reconcile skipped: privacy is not accepted");
                            // Leaves only the inner loop; the finally releases the gate first, and
                            // the worker then waits for the next signal.
                            break;
                        }

                        var state = GetHostState();
                        if (state is SmartShareHostState.Stopped or SmartShareHostState.Faulted)
                        {
                            await StartHostForReconcileAsync(intentId, _hostLifecycleCts.Token).ConfigureAwait(false);
                        }
                        else if (state is SmartShareHostState.Starting or SmartShareHostState.Stopping)
                        {
                            await Task.Delay(100, _hostLifecycleCts.Token).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        _hostTransitionGate.Release();
                    }

                    // Exit test. For example, if the host is running but the intent moved from 3
                    // to 4 during the pass, the loop runs again, finds nothing to start, reads 4
                    // and then exits.
                    lock (_hostLifecycleSync)
                    {
                        if (_hostState == SmartShareHostState.Faulted ||
                            (intentId == _globalIntentId && IsHostRunningLocked()))
                        {
                            break;
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (_hostLifecycleCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Global Host lifecycle worker stopped unexpectedly");
            SetHostState(
                SmartShareHostState.Faulted,
                actualEnabled: false,
                errorCode: "WORKER_STOPPED",
                message: RenroRix.AppLog.MaskMessage(ex.Message));
        }
        finally
        {
            Interlocked.Exchange(ref _globalReconcileWorkerStarted, 0);
        }
    }

    /// <summary>
    /// Each attempt gets a fresh operation id and the state is set to Starting before connecting
    /// with a 15-second timeout. Cancellation is rethrown to end the worker loop. Any other failure
    /// sets Faulted with HOST_START_FAILED, tagged with the same intent and operation ids, which
    /// also makes the loop's exit test pass.
    /// </summary>
    private async Task StartHostForReconcileAsync(long intentId, CancellationToken cancellationToken)
    {
        var operationId = Interlocked.Increment(ref _globalOperationId);
        SetHostState(
            SmartShareHostState.Starting,
            actualEnabled: false,
            intentId: intentId,
            operationId: operationId);

        try
        {
            await ConnectAsync(timeoutSeconds: 15, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            SetHostState(
                SmartShareHostState.Faulted,
                actualEnabled: false,
                errorCode: "HOST_START_FAILED",
                message: RenroRix.AppLog.MaskMessage(ex.Message),
                intentId: intentId,
                operationId: operationId);
        }
    }

    /// <summary>
    /// Unsubscribes from and disposes the previously tracked process before tracking the new one.
    /// The HasExited check after EnableRaisingEvents covers a process that ended before the handler
    /// was attached, so that exit is still handled.
    /// </summary>
    private void TrackHostProcess(Process process)
    {
        var pid = process.Id;
        lock (_hostLifecycleSync)
        {
            if (_hostProcess is not null)
            {
                _hostProcess.Exited -= OnTrackedHostProcessExited;
            }

            _hostProcess?.Dispose();
            _hostProcess = process;
            process.Exited += OnTrackedHostProcessExited;
            process.EnableRaisingEvents = true;
            if (process.HasExited)
            {
                OnTrackedHostProcessExited(process, EventArgs.Empty);
            }
        }
        _log.Info($"Host process tracking enabled: pid={pid}");
    }
}
