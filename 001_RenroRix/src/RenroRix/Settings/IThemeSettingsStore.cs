/*
 * Loads and saves the ThemeType choice, either synchronously or asynchronously, and can delete the
 * stored value asynchronously with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using RenroRix.Themes;

namespace RenroRix.Settings;

public interface IThemeSettingsStore
{
    ThemeType Load();

    void Save(ThemeType theme);

    Task SaveAsync(ThemeType theme, CancellationToken cancellationToken = default);

    Task DeleteAsync(CancellationToken cancellationToken = default);
}
