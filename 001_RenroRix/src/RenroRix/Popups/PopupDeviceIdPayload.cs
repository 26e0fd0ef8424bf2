using System.Text.Json.Serialization;

namespace RenroRix.Popups;

/// <summary>Popup data naming one device, as the device-bound popup handlers read it (<c>{"deviceId": …}</c>).</summary>
public sealed record PopupDeviceIdPayload([property: JsonPropertyName("deviceId")] string DeviceId);
