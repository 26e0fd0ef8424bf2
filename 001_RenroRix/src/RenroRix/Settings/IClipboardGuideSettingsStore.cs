namespace RenroRix.Settings;

/// <summary>
/// Boundary for the persisted "first pinned-clipboard-window guide shown"
/// state. Pulled out of <c>PinnedClipboardWindow</c> so its timer boot path
/// can be unit-tested.
/// </summary>
public interface IClipboardGuideSettingsStore
{
    /// <summary>True if the user has already seen the clipboard guide tip.</summary>
    bool LoadGuideShown();

    /// <summary>Persists the flag indicating the guide tip has been shown.</summary>
    void SaveGuideShown();
}
