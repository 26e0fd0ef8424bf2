/*
 * Builds request parameter objects and decodes JSON responses and parameters for SmartShare RPC
 * calls covering net collaboration, Miracast projection, earphones, battery power saving and
 * device state. Parsers that take raw text parse it with JsonDocument, and most of them read
 * fields from the element returned by SmartShareRpcResponseProtocol.UnwrapPayload. Three of them
 * first require ParseOkResult to pass, so their text is parsed twice. Parsers that take a
 * JsonElement work on already parsed parameters. The private readers at the end accept numbers
 * sent as strings, and text that fails to parse becomes null, false, Unknown or an empty list,
 * while the builders throw ArgumentException subtypes on bad input.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenroRix.Services.SmartShare;

internal static class SmartShareProtocol
{
    /// <summary>
    /// Method name written into the event built by CreateMiracastSwitchModeResultEvent.
    /// </summary>
    internal const string MiracastSwitchModeResultEvent =
        "smartshare.miracast.event.switchModeResult";

    internal const string CancelPendingNetCollabConnectMethod =
        "smartshare.netcollab.setLastNetCollabTime";

    internal const string GetPendingNetCollabConnectMethod =
        "smartshare.netcollab.getPendingConnect";

    /// <summary>
    /// Builds popup connect parameters with devId, a phoneAutoConn value derived from the device
    /// type, a fixed mode of 2, and requestId only when one is supplied.
    /// </summary>
    internal static JsonObject CreateNetCollabPopupConnectParameters(
        string deviceId,
        NetCollabPopupDeviceType deviceType,
        bool autoConnectNextTime,
        long? requestId = null)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            throw new ArgumentException("Device ID cannot be empty.", nameof(deviceId));
        }

        // The relational pattern does not match null, so a missing requestId passes and only zero
        // or negative values throw; for example -5 throws, while null just leaves the key out.
        if (requestId is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(requestId), requestId, null);
        }

        // Phone yields 1 when autoConnectNextTime is true and 2 when it is false; Car always
        // yields 0 and ignores the flag; any other value, including an undefined cast, throws.
        var phoneAutoConnect = deviceType switch
        {
            NetCollabPopupDeviceType.Phone => autoConnectNextTime ? 1 : 2,
            NetCollabPopupDeviceType.Car => 0,
            _ => throw new ArgumentOutOfRangeException(nameof(deviceType), deviceType, null)
        };

        var parameters = new JsonObject
        {
            ["devId"] = deviceId,
            ["phoneAutoConn"] = phoneAutoConnect,
            ["mode"] = 2
        };

        if (requestId is not null)
        {
            parameters["requestId"] = requestId.Value;
        }

        return parameters;
    }

    /// <summary>
    /// Same validation as the popup builder, but the object carries only devId and the optional
    /// requestId.
    /// </summary>
    internal static JsonObject CreatePendingNetCollabResolutionParameters(
        string deviceId,
        long? requestId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            throw new ArgumentException("Device ID cannot be empty.", nameof(deviceId));
        }

        if (requestId is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(requestId), requestId, null);
        }

        var parameters = new JsonObject
        {
            ["devId"] = deviceId
        };
        if (requestId is not null)
        {
            parameters["requestId"] = requestId.Value;
        }

        return parameters;
    }

    /// <summary>
    /// Returns a pending request only when the envelope passes ParseOkResult and the unwrapped
    /// payload has pending set to the JSON literal true, a positive requestId and a non-blank
    /// devId; anything else, including pending given as the string "true", yields null.
    /// </summary>
    internal static PendingNetCollabConnectRequest? ParsePendingNetCollabConnect(string responseJson)
    {
        if (!ParseOkResult(responseJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(responseJson);
            var payload = SmartShareRpcResponseProtocol.UnwrapPayload(document.RootElement);
            // requestId may arrive as a number or as numeric text, so 7 and "7" both give 7, while
            // 0 or -1 are rejected.
            if (payload.ValueKind != JsonValueKind.Object
                || !payload.TryGetProperty("pending", out var pending)
                || pending.ValueKind != JsonValueKind.True
                || !TryReadInt64(payload, "requestId", out var requestId)
                || requestId <= 0)
            {
                return null;
            }

            var deviceId = ReadString(payload, "devId");
            return string.IsNullOrWhiteSpace(deviceId)
                ? null
                : new PendingNetCollabConnectRequest(requestId, deviceId);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Treats a response as successful only if no failure marker is found and at least one ok flag
    /// is present; a body with no ok field anywhere, such as {"code":0}, returns false.
    /// </summary>
    internal static bool ParseOkResult(string responseJson)
    {
        try
        {
            using var document = JsonDocument.Parse(responseJson);
            var root = document.RootElement;
            // Any non-null error member fails at once, whatever else the body says; an explicit
            // null error is ignored.
            if (root.TryGetProperty("error", out var error)
                && error.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
            {
                return false;
            }

            if (TryReadCode(root, out var rootCode) && rootCode != 0)
            {
                return false;
            }

            // A body without a result member is checked as if the root were the result, so the
            // root's code and ok are read twice and a root-level data object is inspected; reading
            // them twice does not change the outcome.
            var result = root.TryGetProperty("result", out var resultElement)
                ? resultElement
                : root;
            if (TryReadCode(result, out var resultCode) && resultCode != 0)
            {
                return false;
            }

            // Records whether any ok flag was seen at root, result or result.data; each one found
            // must be true, and success needs at least one. Example:
            // {"result":{"data":{"ok":"1"}}} passes because "1" reads as true.
            var recognizedOkField = false;
            if (TryReadBooleanProperty(root, "ok", out var rootOk))
            {
                recognizedOkField = true;
                if (!rootOk)
                {
                    return false;
                }
            }

            if (TryReadBooleanProperty(result, "ok", out var resultOk))
            {
                recognizedOkField = true;
                if (!resultOk)
                {
                    return false;
                }
            }

            // The data level is inspected only when result is an object; codes and ok flags nested
            // deeper than result.data are not consulted.
            if (result.ValueKind == JsonValueKind.Object
                && result.TryGetProperty("data", out var data))
            {
                if (TryReadCode(data, out var dataCode) && dataCode != 0)
                {
                    return false;
                }

                if (TryReadBooleanProperty(data, "ok", out var dataOk))
                {
                    recognizedOkField = true;
                    if (!dataOk)
                    {
                        return false;
                    }
                }
            }

            return recognizedOkField;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Confirms a power save change by requiring an ok envelope and a powerSaveMode JSON boolean
    /// equal to the expected value, looked up first on the payload and then on its data child.
    /// </summary>
    internal static bool ParseBatteryPowerSaveModeResult(
        string responseJson,
        bool expectedPowerSaveMode)
    {
        if (!ParseOkResult(responseJson))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(responseJson);
            var payload = SmartShareRpcResponseProtocol.UnwrapPayload(document.RootElement);
            // Example: expecting false, a payload holding powerSaveMode false returns true;
            // expecting true, a payload holding only data.powerSaveMode true also returns true
            // through the fallback below.
            var found = TryReadStrictBooleanProperty(
                payload,
                "powerSaveMode",
                out var isEnabled);
            if (!found
                && payload.ValueKind == JsonValueKind.Object
                && payload.TryGetProperty("data", out var nestedData))
            {
                found = TryReadStrictBooleanProperty(
                    nestedData,
                    "powerSaveMode",
                    out isEnabled);
            }

            // A missing flag and a mismatching flag both give false, so callers cannot tell them
            // apart.
            return found && isEnabled == expectedPowerSaveMode;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Values that are not defined members become Unknown instead of an undefined enum value; the
    /// other int-to-enum parsers below follow the same pattern.
    /// </summary>
    internal static PadExtendPosition ParsePadExtendPosition(int value)
    {
        return !Enum.IsDefined(typeof(PadExtendPosition), value)
            ? PadExtendPosition.Unknown
            : (PadExtendPosition)value;
    }

    /// <summary>
    /// Accepts either a bare integer payload, as a number or numeric text, or an object whose
    /// result member holds one; fractional numbers or values beyond int range give null.
    /// </summary>
    internal static int? ParseEarphoneOperationCode(string responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(responseJson);
            var result = SmartShareRpcResponseProtocol.UnwrapPayload(document.RootElement);
            // The bare value is tried first, so a payload of 100 or "100" is returned before any
            // nested lookup.
            if (TryReadInt32Value(result, out var directValue))
            {
                return directValue;
            }

            return result.ValueKind == JsonValueKind.Object
                && result.TryGetProperty("result", out var nested)
                && TryReadInt32Value(nested, out var nestedValue)
                    ? nestedValue
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only the exact code 100 counts as success; null, meaning the code could not be read, is a
    /// failure.
    /// </summary>
    internal static bool IsEarphoneOperationSuccessful(int? operationCode)
    {
        return operationCode == 100;
    }

    /// <summary>
    /// Returns the downloadFolder string from the payload, or null when the body is blank, not
    /// JSON, not an object, or the member is not a string; an empty string value is returned as is.
    /// </summary>
    internal static string? ParseLanviRaDownloadFolder(string responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(responseJson);
            var payload = SmartShareRpcResponseProtocol.UnwrapPayload(document.RootElement);
            return payload.ValueKind == JsonValueKind.Object
                && payload.TryGetProperty("downloadFolder", out var folder)
                && folder.ValueKind == JsonValueKind.String
                    ? folder.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parses decimal text; null, blank or non-numeric text and numbers that are not defined
    /// members all give null rather than a default mode.
    /// </summary>
    internal static EarphoneNoiseMode? ParseEarphoneNoiseMode(string value)
    {
        return int.TryParse(value, out var parsed) && Enum.IsDefined(typeof(EarphoneNoiseMode), parsed)
            ? (EarphoneNoiseMode)parsed
            : null;
    }

    internal static DesktopShareRuntimeState ParseDesktopShareState(int value)
    {
        return !Enum.IsDefined(typeof(DesktopShareRuntimeState), value)
            ? DesktopShareRuntimeState.Unknown
            : (DesktopShareRuntimeState)value;
    }

    internal static NetCollabRuntimeState ParseNetCollabState(int value)
    {
        return !Enum.IsDefined(typeof(NetCollabRuntimeState), value)
            ? NetCollabRuntimeState.Unknown
            : (NetCollabRuntimeState)value;
    }

    /// <summary>
    /// Requires a toast member whose integer value is a defined NetCollabToastType; deviceType is
    /// optional and stays null when it is absent or not an integer, and data falls back to an empty
    /// string.
    /// </summary>
    internal static NetCollabToastMessage? ParseNetCollabToast(JsonElement parameters)
    {
        if (parameters.ValueKind != JsonValueKind.Object
            || !parameters.TryGetProperty("toast", out var toastElement)
            || !TryReadInt32Value(toastElement, out var toastValue)
            || !Enum.IsDefined(typeof(NetCollabToastType), toastValue))
        {
            return null;
        }

        int? deviceType = null;
        if (parameters.TryGetProperty("deviceType", out var deviceTypeElement)
            && TryReadInt32Value(deviceTypeElement, out var deviceTypeValue))
        {
            deviceType = deviceTypeValue;
        }

        return new NetCollabToastMessage(
            (NetCollabToastType)toastValue,
            deviceType,
            ReadString(parameters, "data"));
    }

    internal static MiracastFailureReason ParseMiracastFailureReason(int value)
    {
        return !Enum.IsDefined(typeof(MiracastFailureReason), value)
            ? MiracastFailureReason.Unknown
            : (MiracastFailureReason)value;
    }

    internal static MiracastProjectionMode ParseMiracastProjectionMode(int value)
    {
        return !Enum.IsDefined(typeof(MiracastProjectionMode), value)
            ? MiracastProjectionMode.Unknown
            : (MiracastProjectionMode)value;
    }

    /// <summary>
    /// Accepts both the currentMode and current_mode spellings and tries currentMode first; returns
    /// true only when the value maps to a known projection mode, and mode is Unknown whenever it
    /// returns false.
    /// </summary>
    internal static bool TryParseMiracastDeviceCurrentMode(
        JsonElement device,
        out MiracastProjectionMode mode)
    {
        mode = MiracastProjectionMode.Unknown;
        if (device.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!device.TryGetProperty("currentMode", out var modeElement)
            && !device.TryGetProperty("current_mode", out modeElement))
        {
            return false;
        }

        if (!TryReadInt32Value(modeElement, out var rawMode))
        {
            return false;
        }

        mode = ParseMiracastProjectionMode(rawMode);
        return mode != MiracastProjectionMode.Unknown;
    }

    internal static MiracastMonitorPosition ParseMiracastMonitorPosition(int value)
    {
        return Enum.IsDefined(typeof(MiracastMonitorPosition), value)
            ? (MiracastMonitorPosition)value
            : MiracastMonitorPosition.Unknown;
    }

    /// <summary>
    /// Prefers device.currentMode and falls back to the top-level mode when the device or its value
    /// is missing, unreadable or Unknown; unlike TryParseMiracastDeviceCurrentMode, the
    /// current_mode spelling is not accepted here.
    /// </summary>
    internal static MiracastProjectionMode ParseMiracastConnectedMode(JsonElement parameters)
    {
        if (parameters.ValueKind != JsonValueKind.Object)
        {
            return MiracastProjectionMode.Unknown;
        }

        if (parameters.TryGetProperty("device", out var device)
            && device.ValueKind == JsonValueKind.Object
            && device.TryGetProperty("currentMode", out var currentModeElement))
        {
            var currentMode = TryReadInt32Value(currentModeElement, out var rawCurrentMode)
                ? ParseMiracastProjectionMode(rawCurrentMode)
                : MiracastProjectionMode.Unknown;
            if (currentMode != MiracastProjectionMode.Unknown)
            {
                return currentMode;
            }
        }

        return parameters.TryGetProperty("mode", out var modeElement)
            && TryReadInt32Value(modeElement, out var mode)
                ? ParseMiracastProjectionMode(mode)
                : MiracastProjectionMode.Unknown;
    }

    /// <summary>
    /// Uses a fixed range check instead of Enum.IsDefined, so any integer from 0 to 3 is cast
    /// directly; for example 2 becomes (MiracastVerifyResult)2 and 4 becomes Unknown.
    /// </summary>
    internal static MiracastVerifyResult ParseMiracastVerifyResult(int value)
    {
        return value is >= 0 and <= 3
            ? (MiracastVerifyResult)value
            : MiracastVerifyResult.Unknown;
    }

    /// <summary>
    /// Requires a non-zero requestId that reads as an unsigned 64-bit number and a positive
    /// expiresInMs; operationCallback is optional and defaults to false when it is missing or
    /// unreadable.
    /// </summary>
    internal static MiracastLanviRaProcessingRequest? ParseMiracastLanviRaProcessingRequest(
        JsonElement parameters)
    {
        if (parameters.ValueKind != JsonValueKind.Object
            || !TryReadUInt64(parameters, "requestId", out var requestId)
            || requestId == 0
            || !TryReadInt64(parameters, "expiresInMs", out var expiresInMs)
            || expiresInMs <= 0)
        {
            return null;
        }

        var operationCallback = TryReadBooleanProperty(
            parameters,
            "operationCallback",
            out var callback) && callback;
        return new MiracastLanviRaProcessingRequest(requestId, operationCallback, expiresInMs);
    }

    /// <summary>
    /// A resolution needs a non-zero requestId, a confirmed flag in any form TryReadBooleanProperty
    /// accepts, and a non-blank reason; if any one is missing the result is null.
    /// </summary>
    internal static MiracastLanviRaProcessingResolution? ParseMiracastLanviRaProcessingResolution(
        JsonElement parameters)
    {
        if (parameters.ValueKind != JsonValueKind.Object
            || !TryReadUInt64(parameters, "requestId", out var requestId)
            || requestId == 0
            || !TryReadBooleanProperty(parameters, "confirmed", out var confirmed))
        {
            return null;
        }

        var reason = ReadString(parameters, "reason");
        return string.IsNullOrWhiteSpace(reason)
            ? null
            : new MiracastLanviRaProcessingResolution(requestId, confirmed, reason);
    }

    /// <summary>
    /// Rejects a zero requestId, the same value the parsers above refuse to produce.
    /// </summary>
    internal static JsonObject CreateMiracastLanviRaProcessingResolveParameters(
        ulong requestId,
        bool confirmed)
    {
        if (requestId == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(requestId));
        }

        return new JsonObject
        {
            ["requestId"] = requestId,
            ["confirmed"] = confirmed
        };
    }

    /// <summary>
    /// Classifies a resolve reply three ways: Accepted when ParseOkResult passes,
    /// RequestNotFoundOrExpired when that exact string appears as any value in the document, and
    /// Failed otherwise, including for empty, whitespace or unparseable text.
    /// </summary>
    internal static MiracastLanviRaProcessingResolveStatus
        ParseMiracastLanviRaProcessingResolveStatus(string responseJson)
    {
        if (ParseOkResult(responseJson))
        {
            return MiracastLanviRaProcessingResolveStatus.Accepted;
        }

        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return MiracastLanviRaProcessingResolveStatus.Failed;
        }

        try
        {
            using var document = JsonDocument.Parse(responseJson);
            // The search covers every nested value but not property names, so the marker is found
            // at any depth inside objects or arrays.
            return ContainsStringValue(
                document.RootElement,
                "RequestNotFoundOrExpired")
                    ? MiracastLanviRaProcessingResolveStatus.RequestNotFoundOrExpired
                    : MiracastLanviRaProcessingResolveStatus.Failed;
        }
        catch (JsonException)
        {
            return MiracastLanviRaProcessingResolveStatus.Failed;
        }
    }

    /// <summary>
    /// Converts client numbering to host numbering by swapping 1 and 2 and keeping 0, so client 1
    /// becomes host 2 and client 2 becomes host 1; any other value throws.
    /// </summary>
    internal static int ToHostMiracastMode(int clientMode)
    {
        return clientMode switch
        {
            0 => 0,
            1 => 2,
            2 => 1,
            _ => throw new ArgumentOutOfRangeException(nameof(clientMode), clientMode,
                "Unsupported Miracast mode.")
        };
    }

    /// <summary>
    /// Maps projection modes to host numbers as Clone 0, Extend 1 and Window 2; Unknown or any
    /// other value throws, so callers must filter Unknown out first.
    /// </summary>
    internal static int ToHostMiracastMode(MiracastProjectionMode mode)
    {
        return mode switch
        {
            MiracastProjectionMode.Clone => 0,
            MiracastProjectionMode.Extend => 1,
            MiracastProjectionMode.Window => 2,
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode,
                "Unsupported Miracast projection mode.")
        };
    }

    /// <summary>
    /// Builds a complete event message with code 0 and an empty message, carrying the same idhash
    /// and mode payload under both data and params; mode is the enum's own integer, not a
    /// ToHostMiracastMode result.
    /// </summary>
    internal static JsonObject CreateMiracastSwitchModeResultEvent(
        MiracastFrontendModeSync sync)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sync.DeviceId);

        if (sync.Mode == MiracastProjectionMode.Unknown)
        {
            throw new ArgumentOutOfRangeException(nameof(sync), sync.Mode,
                "Miracast mode is unknown.");
        }

        // A new JsonObject is built for each slot because a JsonNode can have only one parent;
        // adding one instance under both keys would throw.
        JsonObject CreatePayload(MiracastFrontendModeSync value)
        {
            return new JsonObject
            {
                ["idhash"] = value.DeviceId,
                ["mode"] = (int)value.Mode
            };
        }

        return new JsonObject
        {
            ["code"] = 0,
            ["data"] = CreatePayload(sync),
            ["jsonrpc"] = "2.0",
            ["message"] = string.Empty,
            ["method"] = MiracastSwitchModeResultEvent,
            ["params"] = CreatePayload(sync)
        };
    }

    /// <summary>
    /// True only for a failed state whose reason is NeedUpdateDriver and which names a device, so a
    /// failure without a device ID does not ask for a driver update.
    /// </summary>
    internal static bool RequiresMiracastDriverUpdate(MiracastStateChange change)
    {
        return change.State == MiracastRuntimeState.Failed
            && change.FailureReason == MiracastFailureReason.NeedUpdateDriver
            && !string.IsNullOrWhiteSpace(change.DeviceId);
    }

    /// <summary>
    /// idhash must be non-blank; cancel is passed through unchanged.
    /// </summary>
    internal static JsonObject CreateMiracastUpdateDriverParameters(
        string idhash,
        bool cancel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(idhash);
        return new JsonObject
        {
            ["idhash"] = idhash,
            ["cancel"] = cancel
        };
    }

    /// <summary>
    /// Returns the entries of the payload's windows array, skipping items that are not objects or
    /// lack a non-zero hwnd; a missing title or path becomes an empty string and a missing or
    /// unreadable width or height becomes 0. Blank, unparseable or differently shaped responses
    /// give an empty list.
    /// </summary>
    internal static IReadOnlyList<MiracastWindowInfo> ParseMiracastWindowList(string responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return [];
        }

        try
        {
            using var document = JsonDocument.Parse(responseJson);
            var payload = SmartShareRpcResponseProtocol.UnwrapPayload(document.RootElement);
            if (payload.ValueKind != JsonValueKind.Object
                || !payload.TryGetProperty("windows", out var windows)
                || windows.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            var result = new List<MiracastWindowInfo>();
            foreach (var window in windows.EnumerateArray())
            {
                // For example, an entry with hwnd "0" or -1 is dropped, while hwnd "131072" is
                // read from the string.
                if (window.ValueKind != JsonValueKind.Object
                    || !TryReadUInt64(window, "hwnd", out var hwnd)
                    || hwnd == 0)
                {
                    continue;
                }

                result.Add(new MiracastWindowInfo(
                    hwnd,
                    ReadString(window, "windowTitle"),
                    ReadString(window, "windowPath"),
                    ReadInt32(window, "width"),
                    ReadInt32(window, "height")));
            }

            return result;
        }
        catch (JsonException)
        {
            return [];
        }
    }

    internal static DeviceRingRuntimeState ParseDeviceRingState(int value)
    {
        return !Enum.IsDefined(typeof(DeviceRingRuntimeState), value)
            ? DeviceRingRuntimeState.Unknown
            : (DeviceRingRuntimeState)value;
    }

    /// <summary>
    /// These readers accept both JSON numbers and numeric text; a fraction or an out-of-range value
    /// fails and leaves value at 0, and for this unsigned reader a negative value also fails.
    /// </summary>
    private static bool TryReadUInt64(JsonElement element, string propertyName, out ulong value)
    {
        value = 0;
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(propertyName, out var property)
            && (property.ValueKind switch
            {
                JsonValueKind.Number => property.TryGetUInt64(out value),
                JsonValueKind.String => ulong.TryParse(property.GetString(), out value),
                _ => false
            });
    }

    /// <summary>
    /// Signed counterpart of TryReadUInt64; callers apply their own positivity checks afterwards.
    /// </summary>
    private static bool TryReadInt64(JsonElement element, string propertyName, out long value)
    {
        value = 0;
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(propertyName, out var property)
            && (property.ValueKind switch
            {
                JsonValueKind.Number => property.TryGetInt64(out value),
                JsonValueKind.String => long.TryParse(property.GetString(), out value),
                _ => false
            });
    }

    /// <summary>
    /// Callers pass only elements already checked to be objects; a missing, null or non-string
    /// member reads as an empty string rather than null.
    /// </summary>
    private static string ReadString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.String
                ? property.GetString() ?? string.Empty
                : string.Empty;
    }

    /// <summary>
    /// Missing, null, fractional or out-of-range values all read as 0, so a width of 0 cannot be
    /// told apart from an absent one.
    /// </summary>
    private static int ReadInt32(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return 0;
        }

        return property.ValueKind switch
        {
            JsonValueKind.Number when property.TryGetInt32(out var value) => value,
            JsonValueKind.String when int.TryParse(property.GetString(), out var value) => value,
            _ => 0
        };
    }

    /// <summary>
    /// Reads the element itself rather than a member, so callers can pass either a property value
    /// or a whole payload.
    /// </summary>
    private static bool TryReadInt32Value(JsonElement element, out int value)
    {
        value = 0;
        return element.ValueKind switch
        {
            JsonValueKind.Number => element.TryGetInt32(out value),
            JsonValueKind.String => int.TryParse(element.GetString(), out value),
            _ => false
        };
    }

    /// <summary>
    /// Reads an optional code member; an absent or unreadable code returns false, which
    /// ParseOkResult treats as no failure.
    /// </summary>
    private static bool TryReadCode(JsonElement element, out int code)
    {
        code = 0;
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty("code", out var property)
            && (property.ValueKind switch
            {
                JsonValueKind.Number => property.TryGetInt32(out code),
                JsonValueKind.String => int.TryParse(property.GetString(), out code),
                _ => false
            });
    }

    /// <summary>
    /// Accepts only JSON true or false, so 1 or "true" count as not found.
    /// </summary>
    private static bool TryReadStrictBooleanProperty(
        JsonElement element,
        string propertyName,
        out bool value)
    {
        value = false;
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(propertyName, out var property)
            || property.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return false;
        }

        value = property.GetBoolean();
        return true;
    }

    /// <summary>
    /// Lenient reader: JSON booleans, integers where non-zero means true, bool text in any letter
    /// case, and integer text. Example: "False" gives false and "2" gives true, while 1.5 or "yes"
    /// are rejected.
    /// </summary>
    private static bool TryReadBooleanProperty(
        JsonElement element,
        string propertyName,
        out bool value)
    {
        value = false;
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(propertyName, out var property))
        {
            return false;
        }

        switch (property.ValueKind)
        {
            case JsonValueKind.True:
                value = true;
                return true;
            case JsonValueKind.False:
                value = false;
                return true;
            case JsonValueKind.Number when property.TryGetInt32(out var numeric):
                value = numeric != 0;
                return true;
            case JsonValueKind.String when bool.TryParse(property.GetString(), out var parsed):
                value = parsed;
                return true;
            case JsonValueKind.String when int.TryParse(property.GetString(), out var numeric):
                value = numeric != 0;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Depth-first search over strings, object member values and array items using ordinal,
    /// case-sensitive comparison; numbers, booleans and property names never match.
    /// </summary>
    private static bool ContainsStringValue(JsonElement element, string expected)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return string.Equals(element.GetString(), expected, StringComparison.Ordinal);
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    if (ContainsStringValue(property.Value, expected))
                    {
                        return true;
                    }
                }

                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    if (ContainsStringValue(item, expected))
                    {
                        return true;
                    }
                }

                break;
        }

        return false;
    }
}
