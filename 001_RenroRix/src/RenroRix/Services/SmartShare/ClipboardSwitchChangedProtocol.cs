/*
 * Reads the clipboard switch state, and succeeds only when the parameters are an object whose
 * "enabled" is a JSON boolean.
 */
using System.Text.Json;

namespace RenroRix.Services.SmartShare;

internal static class ClipboardSwitchChangedProtocol
{
    internal static bool TryParse(JsonElement parameters, out bool enabled)
    {
        enabled = false;
        if (parameters.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!TryGetEnabledProperty(parameters, out var enabledValue))
        {
            return false;
        }

        // GetBoolean cannot throw here because the value kind was already checked.
        enabled = enabledValue.GetBoolean();
        return true;
    }

    private static bool TryGetEnabledProperty(JsonElement obj, out JsonElement value)
    {
        value = default;
        return obj.TryGetProperty("enabled", out value) &&
               value.ValueKind is JsonValueKind.True or JsonValueKind.False;
    }
}
