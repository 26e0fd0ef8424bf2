namespace RenroRix.Settings;

/// <summary>
/// App-side adapter over the shared location-service registry boundary.
/// </summary>
public interface ILocationServiceStore
{
    /// <summary>
    /// True when the Windows location consent value is <c>"Allow"</c> (the page that
    /// shows it opens <c>ms-settings:privacy-location</c> to change it). False for any
    /// other value or when the registry read fails.
    /// </summary>
    bool GetEnabled();
}
