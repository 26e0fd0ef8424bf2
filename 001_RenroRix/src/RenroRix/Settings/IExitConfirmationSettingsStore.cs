namespace RenroRix.Settings;

/// <summary>
/// Boundary for the persisted "Show exit confirmation" preference. Pulled
/// out of <c>ExitConfirm</c> so its decision logic can be unit-tested
/// without touching the user's saved settings.
/// </summary>
public interface IExitConfirmationSettingsStore
{
    /// <summary>
    /// Returns the persisted preference. Returns the spec default (show
    /// confirmation) when the settings file is missing, corrupt, or has
    /// no boolean entry.
    /// </summary>
    bool LoadShowConfirmation();

    /// <summary>Persists the preference (true = "ask before exit").</summary>
    void SaveShowConfirmation(bool enabled);
}
