namespace RenroRix.Settings;

/// <summary>
/// Boundary for the persisted "ControlCenter UI guide PageA already shown"
/// state. Owns the <c>BOOL.controlCenter</c> flag in <c>AppSettings.json</c>
/// so the two-popup guide sequence can be unit-tested without touching the
/// production settings path.
/// </summary>
public interface IFirstLaunchSettingsStore
{
    /// <summary>True if the ControlCenter UI guide has already been shown.</summary>
    bool LoadControlCenterShown();

    /// <summary>Persists the flag indicating the ControlCenter UI guide has been shown.</summary>
    void SaveControlCenterShown();
}
