/*
 * Reads and sets a screen touch on/off switch through an injected RPC delegate that takes a method
 * name and a JSON argument and returns the raw JSON reply. GetStateAsync sends get_screen_touch
 * and parses the reply into a state result. SetStateAsync sends set_screen_touch and checks the
 * reply for failure markers; if the set succeeded, it waits briefly and reads the state back.
 * Parsing accepts many reply shapes: error detection looks only at the top-level object, while the
 * switch value and the ok/success/result flags are searched recursively through nested objects and
 * arrays. Instances hold no state besides the delegate.
 */
using RenroRix.Logging;
using System.Text.Json;

namespace RenroRix.ControlCenter.Services;

public sealed class ScreenTouchService
{
    private static readonly AppLogger Log = AppLog.For<ScreenTouchService>();
    /// <summary>
    /// Every RPC goes through this delegate: the first argument is the method name, the second the
    /// JSON argument text, and the task yields the raw response string.
    /// </summary>
    private readonly Func<string, string, Task<string>> _invokeRpcAsync;

    /// <summary>
    /// Binds to InvokeRawAsync of a new ControlCenterBusinessRpcService.
    /// </summary>
    public ScreenTouchService()
        : this(new ControlCenterBusinessRpcService().InvokeRawAsync)
    {
    }

    /// <summary>
    /// Accepts any delegate with the same signature in place of the real RPC call; the argument is
    /// stored without a null check.
    /// </summary>
    internal ScreenTouchService(Func<string, string, Task<string>> invokeRpcAsync)
    {
        _invokeRpcAsync = invokeRpcAsync;
    }

    public async Task<ScreenTouchStateResult> GetStateAsync()
    {
        string response = await _invokeRpcAsync("get_screen_touch", "{}")
            .ConfigureAwait(false);
        // The raw reply is logged only after passing through AppLog.MaskMessage.
        Log.Info("ScreenTouch.GetState raw=" + AppLog.MaskMessage(response));

        return ParseStateResponse(response);
    }

    public async Task<ScreenTouchSetResult> SetStateAsync(bool enabled)
    {
        // Serializes to {"on_off":1} when enabling and {"on_off":0} when disabling.
        string request = JsonSerializer.Serialize(new
        {
            on_off = enabled ? 1 : 0
        });

        string response = await _invokeRpcAsync("set_screen_touch", request)
            .ConfigureAwait(false);
        Log.Info($"ScreenTouch.SetState target={enabled}, raw={AppLog.MaskMessage(response)}");

        ScreenTouchSetResult setResult = ParseSetResponse(response);
        // A failed set returns at once, without the delay or a read-back.
        if (!setResult.Success)
        {
            return setResult;
        }

        // On success the reported state comes from a fresh get_screen_touch read after 300 ms, not
        // from the set reply, whose switch value is discarded. If that read finds no value,
        // Success stays true and the read's error is passed on.
        await Task.Delay(TimeSpan.FromMilliseconds(300)).ConfigureAwait(false);
        ScreenTouchStateResult state = await GetStateAsync().ConfigureAwait(false);
        return state.IsEnabled.HasValue
            ? new ScreenTouchSetResult(true, state.IsEnabled.Value, null)
            : new ScreenTouchSetResult(true, null, state.Error);
    }

    /// <summary>
    /// IsSupported becomes false only when the reply carries an error that IsUnsupportedError
    /// recognizes. Empty replies, parse failures and a missing switch value keep IsSupported true
    /// and report the problem in Error.
    /// </summary>
    private static ScreenTouchStateResult ParseStateResponse(string responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return new ScreenTouchStateResult(true, null, "empty response");
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(responseJson);
            JsonElement root = document.RootElement;

            if (TryGetError(root, out string error))
            {
                // For example, {"error":"Method not found"} yields IsSupported false, while
                // {"error":"timeout"} yields IsSupported true, both with IsEnabled null.
                return new ScreenTouchStateResult(!IsUnsupportedError(error), null, error);
            }

            return TryFindSwitchValue(root, out bool enabled)
                ? new ScreenTouchStateResult(true, enabled)
                : new ScreenTouchStateResult(true, null, "screen touch state not found in response");
        }
        catch (Exception ex)
        {
            // Only the exception type name goes into Error, so the reply text is not copied there.
            return new ScreenTouchStateResult(true, null, "parse failed: " + ex.GetType().Name);
        }
    }

    private static ScreenTouchSetResult ParseSetResponse(string responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return new ScreenTouchSetResult(false, null, "empty response");
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(responseJson);
            JsonElement root = document.RootElement;

            if (TryGetError(root, out string error))
            {
                return new ScreenTouchSetResult(false, null, error);
            }

            // TryGetError has already handled a top-level ok:false, so this deep search adds
            // nested cases such as {"data":{"ok":false}}. It stops at the first boolean "ok"
            // found, so a top-level ok:true is never overridden by a nested one.
            if (TryFindBoolProperty(root, "ok", out bool ok) && !ok)
            {
                return new ScreenTouchSetResult(false, null, "ok=false");
            }

            if (TryFindBoolProperty(root, "success", out bool success) && !success)
            {
                return new ScreenTouchSetResult(false, null, "success=false");
            }

            // Matches a "result" of 0, "0", false or "false" anywhere in the tree; each of these
            // is reported as "result=0".
            if (TryFindIntOrBoolProperty(root, "result", out bool setResult) && !setResult)
            {
                return new ScreenTouchSetResult(false, null, "result=0");
            }

            // A successful set with no recognizable switch value gives IsEnabled null and no
            // Error.
            return TryFindSwitchValue(root, out bool enabled)
                ? new ScreenTouchSetResult(true, enabled)
                : new ScreenTouchSetResult(true, null);
        }
        catch (Exception ex)
        {
            return new ScreenTouchSetResult(false, null, "parse failed: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Checks the top-level object only, in this order: a non-blank "error", a non-zero integer
    /// "code", "ok" false, then "success" false. The first match wins. A blank "error" falls
    /// through to the later checks.
    /// </summary>
    private static bool TryGetError(JsonElement element, out string error)
    {
        error = string.Empty;
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (element.TryGetProperty("error", out JsonElement errorElement))
        {
            error = JsonElementToString(errorElement);
            if (!string.IsNullOrWhiteSpace(error))
            {
                return true;
            }
        }

        if (element.TryGetProperty("code", out JsonElement codeElement) &&
            codeElement.ValueKind == JsonValueKind.Number &&
            codeElement.TryGetInt32(out int code) &&
            code != 0)
        {
            // A non-string "message" is returned as raw JSON text; without one, {"code":-1} yields
            // "code=-1".
            error = element.TryGetProperty("message", out JsonElement messageElement)
                ? JsonElementToString(messageElement)
                : $"code={code}";
            return true;
        }

        if (element.TryGetProperty("ok", out JsonElement okElement) &&
            okElement.ValueKind == JsonValueKind.False)
        {
            error = element.TryGetProperty("message", out JsonElement messageElement)
                ? JsonElementToString(messageElement)
                : "ok=false";
            return true;
        }

        if (element.TryGetProperty("success", out JsonElement successElement) &&
            successElement.ValueKind == JsonValueKind.False)
        {
            error = element.TryGetProperty("message", out JsonElement messageElement)
                ? JsonElementToString(messageElement)
                : "success=false";
            return true;
        }

        return false;
    }

    /// <summary>
    /// The keys are tried in priority order, and each key is searched through the whole tree before
    /// the next key is tried. So a nested "on_off" beats a top-level "enabled".
    /// </summary>
    private static bool TryFindSwitchValue(JsonElement element, out bool enabled)
    {
        if (TryFindIntOrBoolProperty(element, "on_off", out enabled))
        {
            return true;
        }

        if (TryFindIntOrBoolProperty(element, "btn_switch", out enabled))
        {
            return true;
        }

        if (TryFindIntOrBoolProperty(element, "enabled", out enabled))
        {
            return true;
        }

        return TryFindIntOrBoolProperty(element, "enable", out enabled);
    }

    /// <summary>
    /// The search is depth-first. An object's own property is checked before its children, and the
    /// first match in document order wins. A property with the right name but a non-boolean value
    /// does not stop the search; its children are still searched.
    /// </summary>
    private static bool TryFindBoolProperty(JsonElement element, string propertyName, out bool value)
    {
        value = false;

        if (element.ValueKind == JsonValueKind.Object)
        {
            if (element.TryGetProperty(propertyName, out JsonElement target) &&
                (target.ValueKind == JsonValueKind.True || target.ValueKind == JsonValueKind.False))
            {
                value = target.GetBoolean();
                return true;
            }

            foreach (JsonProperty child in element.EnumerateObject())
            {
                if (TryFindBoolProperty(child.Value, propertyName, out value))
                {
                    return true;
                }
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement child in element.EnumerateArray())
            {
                if (TryFindBoolProperty(child, propertyName, out value))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the same depth-first order as TryFindBoolProperty, but accepts any value that
    /// TryReadIntOrBool can interpret.
    /// </summary>
    private static bool TryFindIntOrBoolProperty(JsonElement element, string propertyName, out bool value)
    {
        value = false;

        if (element.ValueKind == JsonValueKind.Object)
        {
            if (element.TryGetProperty(propertyName, out JsonElement target) &&
                TryReadIntOrBool(target, out value))
            {
                return true;
            }

            foreach (JsonProperty child in element.EnumerateObject())
            {
                if (TryFindIntOrBoolProperty(child.Value, propertyName, out value))
                {
                    return true;
                }
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement child in element.EnumerateArray())
            {
                if (TryFindIntOrBoolProperty(child, propertyName, out value))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Numbers must fit an Int32, so 1.5 or 5000000000 count as unreadable. Strings are tried as
    /// booleans first, case-insensitively, then as integers: "2" gives true and "0" gives false.
    /// Null, objects and arrays are unreadable.
    /// </summary>
    private static bool TryReadIntOrBool(JsonElement element, out bool value)
    {
        value = false;

        switch (element.ValueKind)
        {
            case JsonValueKind.True:
                value = true;
                return true;
            case JsonValueKind.False:
                value = false;
                return true;
            case JsonValueKind.Number:
                if (element.TryGetInt32(out int intValue))
                {
                    value = intValue != 0;
                    return true;
                }
                return false;
            case JsonValueKind.String:
                string? text = element.GetString();
                if (bool.TryParse(text, out bool parsedBool))
                {
                    value = parsedBool;
                    return true;
                }
                if (int.TryParse(text, out int parsedInt))
                {
                    value = parsedInt != 0;
                    return true;
                }
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Strings come back without quotes; any other kind comes back as its JSON text, so 42 becomes
    /// "42".
    /// </summary>
    private static string JsonElementToString(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : element.GetRawText();
    }

    /// <summary>
    /// Matching is case-insensitive substring search. The last clause accepts any text that
    /// contains both "method" and "not" anywhere, such as "Method is not available".
    /// </summary>
    private static bool IsUnsupportedError(string error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return false;
        }

        return error.Contains("not found", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("not support", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("unsupported", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("unknown method", StringComparison.OrdinalIgnoreCase) ||
            (error.Contains("method", StringComparison.OrdinalIgnoreCase) &&
                error.Contains("not", StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// IsSupported is false only for a recognized unsupported-method error. IsEnabled is null whenever
/// the switch value could not be read.
/// </summary>
public sealed record ScreenTouchStateResult(
    bool IsSupported,
    bool? IsEnabled,
    string? Error = null);

/// <summary>
/// Success reflects whether the set call was accepted. IsEnabled holds the state read back
/// afterwards, or null if that read found nothing.
/// </summary>
public sealed record ScreenTouchSetResult(
    bool Success,
    bool? IsEnabled,
    string? Error = null);
