namespace RenroRix.Settings;

/// <summary>
/// Boundary over the HKLM <c>...\CapabilityAccessManager\ConsentStore\location</c>
/// registry value. Pulled out of <c>Services.ProcessLocation</c> so the app-side
/// provider can be unit-tested without touching the user's real registry.
/// </summary>
public interface ILocationServiceRegistry
{
    /// <summary>
    /// Returns the cached registry string, or <c>null</c> when the key or value
    /// is missing. Implementations should swallow OS exceptions and produce
    /// <c>null</c> instead of throwing, matching the previous behavior.
    /// </summary>
    string? Read();
}
