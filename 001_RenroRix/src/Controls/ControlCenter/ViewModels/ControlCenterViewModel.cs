using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using RenroRix.Behaviors;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.ControlCenter.Services.Fan;
using RenroRix.DeviceManager.Services.Ipc;
using RenroRix.Resources;
using RenroRix.Services;
using static System.Text.Json.JsonSerializer;

namespace RenroRix.ControlCenter.ViewModels;

public partial class ControlCenterViewModel
{
    private static readonly AppLogger _log = AppLog.For<ControlCenterViewModel>();

    private static string _currentIconTheme = "Dark";

    public IAsyncRelayCommand ElteriaAppCommand => elteriaAppCommand ??= new AsyncRelayCommand(ElteriaApp);

    public IRelayCommand PersonalKnowledgeBaseCommand => personalKnowledgeBaseCommand ??= new RelayCommand(PersonalKnowledgeBase);

    public IAsyncRelayCommand BratelixAISearchCommand => bratelixAISearchCommand ??= new AsyncRelayCommand(BratelixAISearch);

    public IRelayCommand AiXXCommand => aiXXCommand ??= new RelayCommand(AiXX);

    public IAsyncRelayCommand PcCleanerCommand => pcCleanerCommand ??= new AsyncRelayCommand(PcCleaner);

    public IAsyncRelayCommand SystemAccelerateCommand => systemAccelerateCommand ??= new AsyncRelayCommand(SystemAccelerate);

    public IAsyncRelayCommand EyeProtectionCommand => eyeProtectionCommand ??= new AsyncRelayCommand(EyeProtection);

    public IRelayCommand OpenDeviceCenterCommand => openDeviceCenterCommand ??= new RelayCommand(OpenDeviceCenter);

    public IRelayCommand<DeviceModel> DevicePanelClickCommand => devicePanelClickCommand ??= new RelayCommand<DeviceModel>(DevicePanelClick);

    /// <summary>按当前主题加载图标，并向 <see cref="FunctionIconMap"/> 注册。普通图标缺失时 Warn 并跳过注册。</summary>
    private static void AddFunctionType(
        FunctionType type,
        string normalFile,
        string? openedFile,
        string theme)
    {
        var icon = LoadSvg(normalFile, theme);
        if (icon is null)
        {
            AppLog.Warn($"[IconMap] missing svg: {normalFile} (theme={theme}, type={type})");
            return;
        }

        var iconOpened = openedFile != null
            ? LoadSvg(openedFile, theme)
            : TryLoadSvg(DeriveOpenedName(normalFile), theme);

        FunctionIconMap.Register(type, new IconSet(icon, iconOpened));
    }

    private sealed record ButtonDescriptor(FunctionType Type, string Description, System.Windows.Input.ICommand Command,
        bool Enable, string DisabledTip, List<ContextMenuItem> ContextMenuItems);

    private void ScheduleTemporaryFunctionErrorTipClear(FunctionModel model)
    {
        var type = model.Type;
        var errorText = model.ErrorTipText;

        if (_functionErrorTipTimeouts.Remove(type, out var oldTimeout))
        {
            oldTimeout.Cancel();
            oldTimeout.Dispose();
        }

        var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(FunctionErrorTipTimeoutSeconds));
        _functionErrorTipTimeouts[type] = timeout;

        timeout.Token.Register(() =>
        {
            if (!_functionErrorTipTimeouts.TryGetValue(type, out var currentTimeout) ||
                !ReferenceEquals(currentTimeout, timeout))
            {
                return;
            }

            _functionErrorTipTimeouts.Remove(type);
            timeout.Dispose();
            if (FunctionLookup.TryGetValue(type, out var currentModel) &&
                ReferenceEquals(currentModel, model) &&
                string.Equals(model.ErrorTipText, errorText, StringComparison.Ordinal))
            {
                model.ErrorTipText = string.Empty;
                model.Description = model.DefaultDescription;
            }
        }, useSynchronizationContext: true);
    }

    private async Task ApplyLoginStateAsync(LoginInfo info, string source)
    {
        if (info.IsLoggedIn)
        {
            info = info with { };
            info.Nickname ??= UserNickname == Strings.Account_NotLoggedIn ? null : UserNickname;
            info.UserId ??= _appliedAvatarUserId;
            info.AvatarUrl ??= _appliedAvatarUrl;
        }

        var fingerprint = BuildLoginStateFingerprint(info);
        if (string.Equals(_lastAppliedLoginStateFingerprint, fingerprint, StringComparison.Ordinal))
        {
            _log.Info($"LoginState: skip duplicate source={source}, loggedIn={info.IsLoggedIn}");
            return;
        }

        _lastAppliedLoginStateFingerprint = fingerprint;
        Interlocked.Increment(ref _loginStateVersion);
        var avatarVersion = Interlocked.Increment(ref _avatarLoadVersion);
        _avatarLoadCts?.Cancel();
        _avatarLoadCts?.Dispose();
        _avatarLoadCts = null;

        var previousUserId = _appliedAvatarUserId;
        var previousAvatarUrl = _appliedAvatarUrl;

        IsLoggedIn = info.IsLoggedIn;
        UserNickname = info.IsLoggedIn ? info.Nickname ?? info.UserId ?? Strings.Account_NotLoggedIn : Strings.Account_NotLoggedIn;
        UserId = info.IsLoggedIn ? info.UserId : null;
        _appliedAvatarUserId = info.IsLoggedIn ? info.UserId : null;
        _appliedAvatarUrl = info.IsLoggedIn ? info.AvatarUrl : null;

        var samePrincipal = info.IsLoggedIn
            && string.Equals(previousUserId, info.UserId, StringComparison.Ordinal)
            && string.Equals(previousAvatarUrl, info.AvatarUrl, StringComparison.Ordinal)
            && UserAvatar is not null;
        if (!samePrincipal)
        {
            UserAvatar = null;
        }

        if (!info.IsLoggedIn || string.IsNullOrWhiteSpace(info.AvatarUrl) || samePrincipal)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _avatarLoadCts = cts;
        _log.Info($"LoginState: avatar load started source={source}");
        var avatar = await UserAvatarLoader.LoadAsync(info.AvatarUrl, cts.Token);
        if (cts.IsCancellationRequested || avatarVersion != Interlocked.Read(ref _avatarLoadVersion))
        {
            _log.Info($"LoginState: avatar load ignored source={source}, cancelledOrStale=true");
            return;
        }

        UserAvatar = avatar;
        _log.Info($"LoginState: avatar load completed source={source}, success={avatar is not null}");
        if (ReferenceEquals(_avatarLoadCts, cts))
        {
            _avatarLoadCts = null;
            cts.Dispose();
        }
    }
}
