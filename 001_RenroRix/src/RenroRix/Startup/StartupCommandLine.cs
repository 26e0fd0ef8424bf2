using RenroRix.WebView;

namespace RenroRix.Startup;

/// <summary>What the program does with its command line, at start ("startup") or forwarded by a second instance ("second-instance").</summary>
internal interface IStartupCommandTarget
{
    Task<bool> OpenMainWindowIntentAsync(WebIntent intent, CancellationToken cancellationToken = default);

    void ShowFunctionKeyLaunchFailure(FunctionKeyLaunchFailureType failure, string source);
}

internal static class StartupCommandLine
{
    /// <summary>Sent by the clipboard helper (TalneLin) to open the clipboard settings.</summary>
    public const string OpenClipboardSettings = "--open-clipboard-settings";

    /// <summary><c>--function-key-launch-failure=ResetFunctionKey|ResumeDefaultFunctionKey</c>: the app set on the function key could not start.</summary>
    public const string FunctionKeyLaunchFailurePrefix = "--function-key-launch-failure=";

    /// <summary>The first instance listens for later command lines; a second one hands its command line over and is to exit.</summary>
    public static async Task<bool> ClaimOrForwardAsync(SingleInstanceManager instance, string[] args, Action<string[]> onCommandLine)
    {
        if (instance.IsFirstInstance)
        {
            instance.StartListening(onCommandLine);
            return true;
        }

        await instance.ForwardCommandLineAsync(args).ConfigureAwait(true);
        return false;
    }

    public static void Dispatch(string[] args, string source, IStartupCommandTarget target)
    {
        var failureArg = args.FirstOrDefault(a => a.StartsWith(FunctionKeyLaunchFailurePrefix, StringComparison.OrdinalIgnoreCase));
        if (failureArg is not null
            && Enum.TryParse<FunctionKeyLaunchFailureType>(failureArg[FunctionKeyLaunchFailurePrefix.Length..], true, out var failure))
        {
            target.ShowFunctionKeyLaunchFailure(failure, source);
            return;
        }

        var intent = args.Contains(OpenClipboardSettings, StringComparer.OrdinalIgnoreCase)
            ? WebIntent.OpenSettingClipboard
            : WebIntent.None;
        _ = target.OpenMainWindowIntentAsync(intent);
    }
}
