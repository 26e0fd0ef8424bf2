namespace RenroRix.Services;

/// <summary>The remote-control state that the remote-control service reports: its switch and the controlling device.</summary>
internal sealed class RemoteService
{
    private readonly object _sync = new();

    public static RemoteService Instance { get; } = new();

    /// <summary>The switch, or null until the program has heard it.</summary>
    public bool? IsEnabled { get; private set; }

    public string? ConnectedDevice { get; private set; }

    public event Action? StateChanged;

    public void SetEnabled(bool enabled) => Update(() => IsEnabled = enabled);

    public void SetConnected(string remoteDevice) => Update(() => ConnectedDevice = remoteDevice);

    public void SetDisconnected() => Update(() => ConnectedDevice = null);

    private void Update(Action change)
    {
        lock (_sync)
        {
            change();
        }

        StateChanged?.Invoke();
    }
}
