using System.Threading;
using System.Threading.Tasks;

namespace RenroRix.Settings;

public interface ITraySettingsStore
{
    /// <summary>
    /// Loading is synchronous while saving is asynchronous, so a load issued before a pending save
    /// completes may still return the old value.
    /// </summary>
    bool LoadDoubleClickActivateWindow();

    Task SaveDoubleClickActivateWindowAsync(bool enabled, CancellationToken cancellationToken = default);

    /// <summary>
    /// This is read-only here, because the interface has no setter for the web debug mark.
    /// </summary>
    bool LoadWebDebugMark();

    // Clipboard tray-button toggle accessors.
    bool LoadShowClipboardTrayBtn();

    Task SaveShowClipboardTrayBtnAsync(bool enabled, CancellationToken cancellationToken = default);

    /// <summary>
    /// First-launch / privacy-reset reset. Idempotent: if the key is already
    /// off (or unset), no file write occurs.
    /// </summary>
    Task ResetClipboardTrayPrivacySettingAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Settings are keyed by name, so callers must pass the same name string to load and to save.
    /// </summary>
    bool LoadBooleanSetting(string name);

    Task SaveBooleanSettingAsync(string name, bool value, CancellationToken cancellationToken = default);
}
