/*
 * Routes control-center actions to one of three back ends: the external app launcher, the business
 * RPC service called by method name, or main-window web intents published through the running App.
 * Each public method returns a Task<bool> success flag. The intent actions complete with false,
 * without publishing, when the current WPF application is not App.
 */
using RenroRix;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenroRix.ControlCenter.ViewModels;
using RenroRix.Interop;
using RenroRix.WebView;

namespace RenroRix.ControlCenter.Services;

public sealed class ControlCenterActionService : IControlCenterActionService
{
    private static readonly AppLogger Log = AppLog.For<ControlCenterActionService>();
    private readonly ExternalAppLauncher _externalAppLauncher;
    private readonly ControlCenterBusinessRpcService _businessRpcService;

    /// <summary>
    /// The parameterless constructor builds its own launcher and RPC service, while the internal
    /// overload accepts instances supplied by the caller.
    /// </summary>
    public ControlCenterActionService()
        : this(new ExternalAppLauncher(), new ControlCenterBusinessRpcService())
    {
    }

    internal ControlCenterActionService(ExternalAppLauncher externalAppLauncher, ControlCenterBusinessRpcService businessRpcService)
    {
        _externalAppLauncher = externalAppLauncher;
        _businessRpcService = businessRpcService;
    }

    /// <summary>
    /// The launcher task is returned without awaiting, so only the start is logged here and the
    /// outcome is not.
    /// </summary>
    public Task<bool> OpenBratelixAISearchAsync()
    {
        Log.Info("OpenBratelixAISearch: starting");
        return _externalAppLauncher.OpenBratelixAISearchAsync();
    }

    public Task<bool> OpenElteriaAsync()
    {
        Log.Info("OpenElteria: starting");
        return _externalAppLauncher.OpenElteriaAsync();
    }

    public Task<bool> OpenRecorderAsync()
    {
        Log.Info("OpenRecorder: resolving installed Windows Sound Recorder package");
        return _externalAppLauncher.OpenWindowsSoundRecorderAsync();
    }

    public Task<bool> OpenSystemOptimizationAsync()
    {
        return InvokeBusinessEntryAsync("OpenSystemOptimization", "register_open_system_optimization");
    }

    public Task<bool> OpenPcCleanerAsync()
    {
        Log.Info("OpenPcCleaner: publishing ScanJunkFiles intent");
        // The pattern fails both when Application.Current is null and when it is another
        // Application type, yielding an already-completed false task instead of throwing.
        if (System.Windows.Application.Current is not App app)
        {
            return Task.FromResult(false);
        }

        return app.OpenMainWindowIntentAsync(WebIntent.ScanJunkFiles);
    }

    public Task<bool> OpenSystemAccelerateAsync()
    {
        return InvokeBusinessEntryAsync("OpenSystemAccelerate", "jump_system_accelerate");
    }

    public Task<bool> OpenEyeProtectionAsync()
    {
        Log.Info("OpenEyeProtection: publishing OpenDisplaySetting intent");
        if (System.Windows.Application.Current is not App app)
        {
            return Task.FromResult(false);
        }

        return app.OpenMainWindowIntentAsync(WebIntent.OpenDisplaySetting);
    }

    public Task<bool> OpenMeetingAssistantAsync()
    {
        Log.Info("OpenMeetingAssistant: publishing meeting assistant intent");
        if (System.Windows.Application.Current is not App app)
        {
            return Task.FromResult(false);
        }

        return app.OpenMainWindowIntentAsync(WebIntent.OpenMeetingAssistant);
    }

    /// <summary>
    /// Logs before and after the call and passes InvokeOkAsync's result through unchanged. Because
    /// there is no try/catch, exceptions from the call propagate to the caller.
    /// </summary>
    private async Task<bool> InvokeBusinessEntryAsync(string actionName, string method)
    {
        Log.Info($"{actionName}: invoking method={method}");
        // With ConfigureAwait(false), the second log line and the return may run off the UI
        // thread.
        var ok = await _businessRpcService.InvokeOkAsync(method).ConfigureAwait(false);
        Log.Info($"{actionName}: ok={ok}");
        return ok;
    }
}
