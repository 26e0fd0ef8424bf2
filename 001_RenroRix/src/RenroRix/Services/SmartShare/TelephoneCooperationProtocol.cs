using System.Text.Json;

namespace RenroRix.Services.SmartShare;

/// <summary>Payloads of the smartshare.telephoneCooperation.event.* callbacks.</summary>
internal static class TelephoneCooperationProtocol
{
    internal static TelephoneToastShowEvent ParseToastShow(JsonElement parameters) =>
        new(ReadString(parameters, "deviceId"),
            ReadString(parameters, "address"),
            ReadString(parameters, "deviceName"),
            ReadBoolean(parameters, "isAnswered"));

    internal static TelephoneActiveEvent ParseActive(JsonElement parameters) =>
        new(ReadString(parameters, "deviceId"));

    internal static TelephoneContactNameUpdateEvent ParseContactNameUpdate(JsonElement parameters) =>
        new(ReadString(parameters, "deviceId"),
            ReadString(parameters, "address"),
            ReadString(parameters, "contactName"));

    internal static TelephoneTimeUpdateEvent ParseTimeUpdate(JsonElement parameters) =>
        new(ReadString(parameters, "deviceId"),
            ReadUInt32(parameters, "minutes"),
            ReadUInt32(parameters, "seconds"));

    internal static TelephoneToastCloseEvent ParseToastClose(JsonElement parameters) =>
        new(ReadString(parameters, "deviceId"));

    internal static TelephoneToastExceptionEvent ParseToastException(JsonElement parameters)
    {
        int id = (int)ReadUInt32(parameters, "exceptionId");
        return new(
            ReadString(parameters, "deviceId"),
            Enum.IsDefined(typeof(TelephoneExceptionId), id) ? (TelephoneExceptionId)id : TelephoneExceptionId.Unknown);
    }

    private static string ReadString(JsonElement parameters, string name) =>
        parameters.ValueKind == JsonValueKind.Object
        && parameters.TryGetProperty(name, out JsonElement value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;

    private static bool ReadBoolean(JsonElement parameters, string name) =>
        parameters.ValueKind == JsonValueKind.Object
        && parameters.TryGetProperty(name, out JsonElement value)
        && (value.ValueKind == JsonValueKind.True
            || (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number) && number != 0));

    private static uint ReadUInt32(JsonElement parameters, string name)
    {
        if (parameters.ValueKind != JsonValueKind.Object || !parameters.TryGetProperty(name, out JsonElement value))
            return 0;
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetUInt32(out uint number) => number,
            JsonValueKind.String when uint.TryParse(value.GetString(), out uint number) => number,
            _ => 0
        };
    }
}
