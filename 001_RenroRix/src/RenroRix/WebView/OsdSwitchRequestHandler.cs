using RenroRix.Settings;

namespace RenroRix.WebView;

/// <summary>get/set/register of one OSD switch, answered from its store; a change goes to the page's subscribers.</summary>
internal sealed class OsdSwitchRequestHandler
{
    private readonly IOsdSwitchStore _store;
    private readonly object _sync = new();

    public OsdSwitchRequestHandler(IOsdSwitchStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public bool GetEnabled() => _store.GetEnabled();

    public bool Register(bool persistent) => _store.GetEnabled();

    /// <summary>btn_switch 0 or 1; publishes the new state when it changed.</summary>
    public bool SetEnabled(int btnSwitch, Action<bool> publish)
    {
        if (btnSwitch is not (0 or 1))
        {
            throw new ArgumentOutOfRangeException(nameof(btnSwitch), btnSwitch, "btn_switch must be 0 or 1");
        }

        var enabled = btnSwitch == 1;
        bool changed;
        lock (_sync)
        {
            changed = _store.GetEnabled() != enabled;
            if (changed)
            {
                _store.SetEnabled(enabled);
            }
        }

        if (changed)
        {
            publish(enabled);
        }

        return enabled;
    }
}
