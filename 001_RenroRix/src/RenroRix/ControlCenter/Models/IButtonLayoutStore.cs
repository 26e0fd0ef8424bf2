/*
 * Loads and saves the button layout configuration, with synchronous loading and cancellable
 * asynchronous loading and saving.
 */
namespace RenroRix.ControlCenter.Models;

public interface IButtonLayoutStore
{
    ButtonLayoutConfig Load();
    Task<ButtonLayoutConfig> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(ButtonLayoutConfig config, CancellationToken cancellationToken = default);
}
