/*
 * Shows the earphone pairing notification and resolves an optional deviceId in the payload to a
 * known earphone; when there is no id or no match, the service gets null.
 */
using System.Text.Json;
using RenroRix.ControlCenter.Services;
using RenroRix.Notifications;

namespace RenroRix.Popups.Handlers;

/// <summary>
/// Shows the earphone pairing notification.
/// </summary>
public class EarphonePairHandler : IPopupHandler
{
    public PopupType Type => PopupType.EarphonePair;

    public void Show(JsonElement? data)
    {
        ControlCenter.Models.DeviceModel? device = null;
        if (data != null && data.Value.TryGetProperty("deviceId", out var idProp))
        {
            var deviceId = idProp.GetString();
            // Both the id and the earphone type must match, so other devices with the same id are
            // skipped.
            device = DeviceService.Instance.Devices
                .FirstOrDefault(d => d.Id == deviceId && d.DeviceType == ControlCenter.Models.DeviceType.Earphone);
        }

        EarphoneNotificationService.Show(device);
    }

    public void Close()
    {
        EarphoneNotificationService.Close();
    }
}
