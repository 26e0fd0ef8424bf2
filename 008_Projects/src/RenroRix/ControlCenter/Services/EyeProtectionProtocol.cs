/*
 * Builds and parses the JSON messages for a display eye-protection feature. ResolveVersion picks
 * Dynamic only for a fixed set of model strings, and BuildDynamicSetRequest serializes the on/off
 * and type request. All the Parse methods share one pipeline: TryParseRoot requires a non-blank
 * JSON object, TryGetFailure looks for error, code, ok and success failure markers, and
 * TryGetPayloadProperty finds a field at the root or under data or result, with case-insensitive
 * names throughout. Each parser owns the JsonDocument it receives and disposes it with using, so
 * every element is turned into a plain value before returning.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RenroRix.ControlCenter.Services;

public static class EyeProtectionProtocol
{
    /// <summary>
    /// Models that get the Dynamic version. Lookups ignore case, and ResolveVersion trims the input
    /// first, so " tm2424 " also matches.
    /// </summary>
    private static readonly HashSet<string> DynamicModels = new(StringComparer.OrdinalIgnoreCase)
    {
        "TM2424",
        "TM2425",
        "TM2426",
        "TM2431",
    };

    public static EyeProtectionVersion ResolveVersion(string productModel)
    {
        // Null, blank or unlisted models fall back to Basic instead of throwing.
        if (string.IsNullOrWhiteSpace(productModel) || !DynamicModels.Contains(productModel.Trim()))
        {
            return EyeProtectionVersion.Basic;
        }

        return EyeProtectionVersion.Dynamic;
    }

    public static string BuildDynamicSetRequest(bool enabled, int type)
    {
        // For enabled=true and type=5 this produces {"on_off":1,"type":0}, because NormalizeType
        // maps every type other than 1 to 0.
        return JsonSerializer.Serialize(new
        {
            on_off = enabled ? 1 : 0,
            type = NormalizeType(type),
        });
    }

    public static int NormalizeType(int type)
    {
        // Only 1 is kept. Values such as 0, 2 or -1 all become 0, so a request never carries any
        // other type value.
        return type == 1 ? 1 : 0;
    }

    internal static bool IsStateKnown(
        EyeProtectionStateResult state,
        EyeProtectionHdrStateResult hdr)
    {
        // State is known only when the main feature reports support, an on/off value, a type and
        // no error. The HDR part matters only when HDR is supported, and then it needs an on/off
        // value and no error.
        return state.IsSupported
            && state.IsEnabled.HasValue
            && state.Type.HasValue
            && state.Error == null
            && (!hdr.IsSupported || (hdr.IsEnabled.HasValue && hdr.Error == null));
    }

    public static string ParseProductModel(string responseJson)
    {
        // Both a parse problem and a failure marker yield an empty string, so callers cannot tell
        // an error from a missing model.
        if (!TryParseRoot(responseJson, out var document, out var root, out var error))
        {
            return string.Empty;
        }

        using (document)
        {
            if (TryGetFailure(root, out _))
            {
                return string.Empty;
            }

            // A pc_model that is not a string, such as a number, also gives an empty string. A
            // string that is found is trimmed.
            return TryGetPayloadProperty(root, "pc_model", out var element)
                && element.ValueKind == JsonValueKind.String
                    ? element.GetString()?.Trim() ?? string.Empty
                    : string.Empty;
        }
    }

    public static EyeProtectionStateResult ParseState(string responseJson)
    {
        if (!TryParseRoot(responseJson, out var document, out var root, out var error))
        {
            // Unreadable JSON is still reported as supported, with the parse error and no state,
            // so it does not mark the feature unsupported.
            return new EyeProtectionStateResult(true, null, error, null);
        }

        using (document)
        {
            if (TryGetFailure(root, out var failure))
            {
                // The feature counts as unsupported only when the failure text matches an
                // IsUnsupportedError phrase. Other failures keep it supported and attach the
                // error.
                return new EyeProtectionStateResult(
                    !IsUnsupportedError(failure),
                    null,
                    failure,
                    null);
            }

            // on_off decides success here, while type is optional: {"on_off":1} gives enabled true
            // and a null type.
            if (TryGetPayloadProperty(root, "on_off", out var onOffElement)
                && TryReadSwitch(onOffElement, out var enabled))
            {
                int? type = null;
                if (TryGetPayloadProperty(root, "type", out var typeElement)
                    && TryReadType(typeElement, out var parsedType))
                {
                    type = parsedType;
                }

                return new EyeProtectionStateResult(true, enabled, null, type);
            }

            // With no failure and no readable on_off, the result is supported but carries an
            // error, so IsStateKnown rejects it.
            return new EyeProtectionStateResult(
                true,
                null,
                "eye protection state not found in response",
                null);
        }
    }

    public static EyeProtectionSetResult ParseSet(string responseJson)
    {
        if (!TryParseRoot(responseJson, out var document, out var root, out var error))
        {
            // A set result has no support flag. Any parse problem becomes success=false with the
            // parse error.
            return new EyeProtectionSetResult(false, null, error, null);
        }

        using (document)
        {
            // TryGetFailure runs first, so a nonzero code, ok=false or success=false returns here
            // with its message before the explicit checks below.
            if (TryGetFailure(root, out var failure))
            {
                return new EyeProtectionSetResult(false, null, failure, null);
            }

            bool? enabled = null;
            if (TryGetPayloadProperty(root, "on_off", out var onOffElement)
                && TryReadSwitch(onOffElement, out var parsedEnabled))
            {
                enabled = parsedEnabled;
            }

            int? type = null;
            if (TryGetPayloadProperty(root, "type", out var typeElement)
                && TryReadType(typeElement, out var parsedType))
            {
                type = parsedType;
            }

            // The explicit markers are tried in the order code, ok, success, and the first one
            // present decides the outcome.
            if (TryGetDirectProperty(root, "code", out var codeElement)
                && codeElement.ValueKind == JsonValueKind.Number
                && codeElement.TryGetInt32(out var code))
            {
                return new EyeProtectionSetResult(
                    code == 0,
                    enabled,
                    code == 0 ? null : $"code={code}",
                    type);
            }

            if (TryGetDirectProperty(root, "ok", out var okElement)
                && okElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return new EyeProtectionSetResult(
                    okElement.GetBoolean(),
                    enabled,
                    okElement.GetBoolean() ? null : "ok=false",
                    type);
            }

            if (TryGetDirectProperty(root, "success", out var successElement)
                && successElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return new EyeProtectionSetResult(
                    successElement.GetBoolean(),
                    enabled,
                    successElement.GetBoolean() ? null : "success=false",
                    type);
            }

            // A response with no code, ok or success field counts as failed, even if on_off was
            // read.
            return new EyeProtectionSetResult(
                false,
                enabled,
                "explicit success not found in response",
                type);
        }
    }

    public static EyeProtectionHdrStateResult ParseHdrState(string responseJson)
    {
        if (!TryParseRoot(responseJson, out var document, out var root, out var error))
        {
            // As in ParseState, unreadable JSON keeps HDR marked supported and carries the error
            // in the last slot.
            return new EyeProtectionHdrStateResult(true, null, null, error);
        }

        using (document)
        {
            if (TryGetFailure(root, out var failure))
            {
                return new EyeProtectionHdrStateResult(
                    !IsUnsupportedError(failure),
                    null,
                    null,
                    failure);
            }

            bool? hdrEnabled = null;
            if (TryGetPayloadProperty(root, "on_off", out var hdrOnOffElement)
                && TryReadSwitch(hdrOnOffElement, out var parsedHdrEnabled))
            {
                hdrEnabled = parsedHdrEnabled;
            }

            bool? hdrAvailable = null;
            // available is read with the same switch rules as on_off, and it is returned even when
            // on_off is missing.
            if (TryGetPayloadProperty(root, "available", out var availableElement)
                && TryReadSwitch(availableElement, out var parsedHdrAvailable))
            {
                hdrAvailable = parsedHdrAvailable;
            }

            // Only on_off decides whether an error is attached. For example, {"available":true}
            // alone returns supported, enabled null, available true and an error.
            return hdrEnabled.HasValue
                ? new EyeProtectionHdrStateResult(true, hdrEnabled, hdrAvailable, null)
                : new EyeProtectionHdrStateResult(
                    true,
                    null,
                    hdrAvailable,
                    "HDR state not found in response");
        }
    }

    private static bool TryParseRoot(
        string responseJson,
        out JsonDocument? document,
        out JsonElement root,
        out string error)
    {
        document = null;
        root = default;
        error = string.Empty;

        // Blank input is rejected before parsing, which gives a specific message instead of an
        // exception name.
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            error = "empty response";
            return false;
        }

        try
        {
            document = JsonDocument.Parse(responseJson);
            root = document.RootElement;
            // Arrays and scalars such as [1] or 5 parse but are rejected here. The document is
            // disposed at this point because callers dispose it only on success.
            if (root.ValueKind != JsonValueKind.Object)
            {
                error = $"response root must be object, actual={root.ValueKind}";
                document.Dispose();
                document = null;
                root = default;
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Only the exception type name is kept, for example "parse failed: JsonException" for
            // malformed text.
            error = "parse failed: " + ex.GetType().Name;
            document?.Dispose();
            document = null;
            return false;
        }
    }

    /// <summary>
    /// Markers are checked in a fixed order: a non-blank error field, then a nonzero Int32 code,
    /// then ok=false, then success=false. The first hit wins.
    /// </summary>
    private static bool TryGetFailure(JsonElement root, out string error)
    {
        error = string.Empty;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (TryGetDirectProperty(root, "error", out var errorElement)
            && errorElement.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            error = JsonElementToString(errorElement);
            if (!string.IsNullOrWhiteSpace(error))
            {
                return true;
            }
        }

        if (TryGetDirectProperty(root, "code", out var codeElement)
            && codeElement.ValueKind == JsonValueKind.Number
            && codeElement.TryGetInt32(out var code)
            && code != 0)
        {
            // A message field replaces the code text when present. {"code":5} gives "code=5",
            // while {"code":5,"message":"busy"} gives "busy".
            error = TryGetDirectProperty(root, "message", out var messageElement)
                ? JsonElementToString(messageElement)
                : $"code={code}";

            // A blank message falls back to the code text.
            if (string.IsNullOrWhiteSpace(error))
            {
                error = $"code={code}";
            }

            return true;
        }

        if (TryGetDirectProperty(root, "ok", out var okElement)
            && okElement.ValueKind == JsonValueKind.False)
        {
            error = TryGetDirectProperty(root, "message", out var messageElement)
                ? JsonElementToString(messageElement)
                : "ok=false";

            return true;
        }

        if (TryGetDirectProperty(root, "success", out var successElement)
            && successElement.ValueKind == JsonValueKind.False)
        {
            error = TryGetDirectProperty(root, "message", out var messageElement)
                ? JsonElementToString(messageElement)
                : "success=false";

            return true;
        }

        return false;
    }

    private static bool TryGetPayloadProperty(
        JsonElement root,
        string propertyName,
        out JsonElement value)
    {
        // The search order is root, then data, then result, so a root field shadows nested ones
        // with the same name.
        if (TryGetDirectProperty(root, propertyName, out value))
        {
            return true;
        }

        if (TryGetDirectProperty(root, "data", out var data)
            && TryGetDirectProperty(data, propertyName, out value))
        {
            return true;
        }

        if (TryGetDirectProperty(root, "result", out var result)
            && TryGetDirectProperty(result, propertyName, out value))
        {
            return true;
        }

        value = default;
        return false;
    }

    private static bool TryGetDirectProperty(
        JsonElement element,
        string propertyName,
        out JsonElement value)
    {
        // Non-objects, including default elements left by failed lookups, yield false, so callers
        // can chain lookups without checking in between.
        if (element.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }

        // This is a linear scan with an ordinal case-insensitive match. If keys differ only by
        // case, the first one in document order wins.
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Accepts true/false, the numbers 0 or 1, and strings that parse as a bool or as 0 or 1.
    /// Anything else, such as 2 or "on", fails with enabled false.
    /// </summary>
    private static bool TryReadSwitch(JsonElement element, out bool enabled)
    {
        enabled = false;
        switch (element.ValueKind)
        {
            case JsonValueKind.True:
                enabled = true;
                return true;

            case JsonValueKind.False:
                return true;

            case JsonValueKind.Number:
                if (!element.TryGetInt32(out var number) || number is not (0 or 1))
                {
                    return false;
                }

                enabled = number == 1;
                return true;

            case JsonValueKind.String:
                var text = element.GetString();
                if (bool.TryParse(text, out var boolValue))
                {
                    enabled = boolValue;
                    return true;
                }

                if (int.TryParse(text, out var intValue) && intValue is (0 or 1))
                {
                    enabled = intValue == 1;
                    return true;
                }

                return false;
        }

        return false;
    }

    /// <summary>
    /// Unlike TryReadSwitch, any Int32 is accepted, so a type of 3 passes through unchanged.
    /// NormalizeType applies only when building requests.
    /// </summary>
    private static bool TryReadType(JsonElement element, out int type)
    {
        type = 0;

        return element.ValueKind switch
        {
            JsonValueKind.String => int.TryParse(element.GetString(), out type),
            JsonValueKind.Number => element.TryGetInt32(out type),
            _ => false,
        };
    }

    /// <summary>
    /// Non-string values are returned as raw JSON, so an error object stays readable in messages.
    /// </summary>
    private static string JsonElementToString(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.String)
        {
            return element.GetRawText();
        }

        return element.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Uses a case-insensitive substring match against fixed phrases. For example, "Method Not
    /// Supported" matches through "not support".
    /// </summary>
    private static bool IsUnsupportedError(string error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return false;
        }

        return error.Contains("not found", StringComparison.OrdinalIgnoreCase)
            || error.Contains("not support", StringComparison.OrdinalIgnoreCase)
            || error.Contains("unsupported", StringComparison.OrdinalIgnoreCase)
            || error.Contains("unknown method", StringComparison.OrdinalIgnoreCase)
            || error.Contains("E_NOTIMPL", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Basic is also what ResolveVersion returns for blank or unlisted models.
/// </summary>
public enum EyeProtectionVersion
{
    Basic = 1,
    Dynamic = 2,
}
