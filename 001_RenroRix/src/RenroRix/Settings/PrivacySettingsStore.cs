using System.Globalization;

namespace RenroRix.Settings;

/// <summary>
/// Whether the user accepted the current privacy agreement of the PC manager: asked of the privacy SDK,
/// remembered in the privacy registry so that a start without the SDK knows the last answer.
/// </summary>
internal sealed class PrivacySettingsStore : IPrivacySettingsStore
{
    internal const int AppId = 1;
    internal const string PrivacyVersion = "v20260817";
    private readonly IPrivacyAuthorization _authorization;
    private readonly IPrivacyRegistry _registry;
    private readonly Action<string>? _logWarning;
    private volatile bool _accepted;

    public PrivacySettingsStore(IPrivacyAuthorization authorization, Action<string>? logWarning = null, IPrivacyRegistry? registry = null)
    {
        _authorization = authorization ?? throw new ArgumentNullException(nameof(authorization));
        _registry = registry ?? new CurrentUserPrivacyRegistry();
        _logWarning = logWarning;
        try
        {
            _accepted = _registry.ReadByAppId(AppId)?.AcceptPrivacyVersion == PrivacyVersion;
        }
        catch (Exception ex)
        {
            _logWarning?.Invoke("Read privacy registry failed: " + ex.Message);
        }
    }

    public bool IsCurrentVersionAccepted() => _accepted;

    public bool IsBusinessAllowed() => _accepted;

    public async Task<bool> RefreshAsync()
    {
        try
        {
            _accepted = await _authorization.IsAuthorizedAsync(AppId, PrivacyVersion).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logWarning?.Invoke("Privacy authorization query failed: " + ex.Message);
        }

        return _accepted;
    }

    public async Task<bool> SetAcceptedAsync(bool accepted)
    {
        bool success;
        try
        {
            success = accepted
                ? await _authorization.AcceptAsync(AppId, PrivacyVersion).ConfigureAwait(false)
                : await _authorization.RefuseAsync(AppId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logWarning?.Invoke("Privacy authorization update failed: " + ex.Message);
            return false;
        }

        if (!success)
        {
            return false;
        }

        _accepted = accepted;
        try
        {
            _registry.WriteByAppId(AppId,
            [
                new PrivacyRegistryValue("OperateVersion", PrivacyVersion),
                new PrivacyRegistryValue(accepted ? "AcceptPrivacyVersion" : "RejectPrivacyVersion", PrivacyVersion),
                new PrivacyRegistryValue(accepted ? "RejectPrivacyVersion" : "AcceptPrivacyVersion", string.Empty),
                new PrivacyRegistryValue("TimeStamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture))
            ]);
        }
        catch (Exception ex)
        {
            _logWarning?.Invoke("Write privacy registry failed: " + ex.Message);
        }

        return true;
    }

    public async Task<bool> CanWithdrawAsync()
    {
        try
        {
            return await _authorization.IsInternetAvailableAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logWarning?.Invoke("Internet availability query failed: " + ex.Message);
            return false;
        }
    }
}
