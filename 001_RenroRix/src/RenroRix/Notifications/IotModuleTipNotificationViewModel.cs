/*
 * View model for an IoT module reminder tip with three commands: add, ignore and don't show again.
 * Whichever command runs first sets _completed, closes the tip through the supplied callback, then
 * runs CompleteAsync in the background. CompleteAsync writes false to the named boolean setting
 * when DoNotShowAgainChecked is set and, only for add, asks App to open the page for the stored
 * intent. Failures in either step are logged and not rethrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenroRix.Settings;
using RenroRix.WebView;

namespace RenroRix.Notifications;

/// <summary>
/// IoT 模块提醒 NotificationItem 的 ViewModel。
/// 点击（Add/Ignore/DoNotShowAgain）关闭。
/// 完成后继续调用 App 统一意图入口跳转对应页面。
/// DoNotShowAgain 时直接写回设置关闭持久化。
/// </summary>
public sealed partial class IotModuleTipNotificationViewModel : ObservableObject
{
    private readonly ITraySettingsStore _settingsStore;
    private readonly WebIntent _actionIntent;
    private readonly Action _closeLocal;
    /// <summary>
    /// Shared by all three commands, so only the first click acts and later clicks of any button
    /// are ignored.
    /// </summary>
    private bool _completed;

    internal IotModuleTipNotificationViewModel(string messageText,
        string doNotShowAgainSettingName,
        WebIntent actionIntent,
        ITraySettingsStore settingsStore,
        Action closeLocal)
    {
        MessageText = messageText;
        DoNotShowAgainSettingName = doNotShowAgainSettingName;
        _actionIntent = actionIntent;
        _settingsStore = settingsStore;
        _closeLocal = closeLocal;

        AddCommand = new RelayCommand(OnAdd);
        IgnoreCommand = new RelayCommand(OnIgnore);
        DoNotShowAgainCommand = new RelayCommand(OnDoNotShowAgain);
    }

    /// <summary>
    /// Can also be set by a binding, in which case Add or Ignore persist the setting too.
    /// </summary>
    [ObservableProperty]
    private bool _doNotShowAgainChecked;

    public string MessageText { get; }

    public string DoNotShowAgainSettingName { get; }

    public IRelayCommand AddCommand { get; }

    public IRelayCommand IgnoreCommand { get; }

    public IRelayCommand DoNotShowAgainCommand { get; }

    private void OnAdd()
    {
        if (_completed)
        {
            return;
        }

        _completed = true;
        _closeLocal();
        _ = CompleteAsync(openAction: true);
    }

    private void OnIgnore()
    {
        if (_completed)
        {
            return;
        }

        _completed = true;
        _closeLocal();
        _ = CompleteAsync(openAction: false);
    }

    private void OnDoNotShowAgain()
    {
        if (_completed)
        {
            return;
        }

        _completed = true;
        // Set before CompleteAsync so the setting is saved even if the box was not ticked.
        DoNotShowAgainChecked = true;
        _closeLocal();
        _ = CompleteAsync(openAction: false);
    }

    private async Task CompleteAsync(bool openAction)
    {
        // 先保存"不再提示"（若用户选中）
        if (DoNotShowAgainChecked)
        {
            try
            {
                // Writing false under the given setting name is what turns the tip off.
                await _settingsStore.SaveBooleanSettingAsync(
                    DoNotShowAgainSettingName, false).ConfigureAwait(false);
                AppLog.Info("Reminder tip disabled by user, setting=" + DoNotShowAgainSettingName);
            }
            catch (Exception ex)
            {
                AppLog.Warn("Save reminder tip setting failed", ex);
            }
        }

        // Ignore and don't show again end here without opening any page.
        if (!openAction)
        {
            AppLog.Info("Reminder tip ignored by user, setting=" + DoNotShowAgainSettingName);
            return;
        }

        try
        {
            if (System.Windows.Application.Current is App app)
            {
                await app.OpenMainWindowIntentAsync(_actionIntent).ConfigureAwait(false);
            }
            else
            {
                AppLog.Warn("Reminder tip action ignored: Application.Current is not App, intent=" + _actionIntent);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Open " + _actionIntent + " page from reminder tip failed", ex);
        }
    }
}
