namespace RenroRix.Settings;

/// <summary>
/// App-side adapter over the shared location-service registry boundary.
/// </summary>
public interface ILocationServiceStore
{
    /// <summary>
    /// True when the cached <c>LocationServiceStatus</c> registry value is exactly
    /// <c>"0"</c>. False when the value indicates a normal location-service state
    /// or when the registry read fails.
    /// </summary>
    bool GetEnabled();
}
