/*
 * Popup handlers show a popup of their Type from optional JSON data and close it. Reminder
 * handlers can also be enabled or disabled.
 */
using System.Text.Json;
using System.Windows;

namespace RenroRix.Popups;

public interface IPopupHandler
{
    PopupType Type { get; }
    void Show(JsonElement? data);
    void Close();
}

internal interface IReminderPopupHandler
{
    void SetReminderEnabled(bool enabled);
}
