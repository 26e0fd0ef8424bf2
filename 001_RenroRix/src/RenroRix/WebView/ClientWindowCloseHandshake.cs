namespace RenroRix.WebView;

/// <summary>
/// The close request that the program hands to the web page (register_close_client_window) until the page
/// answers with close_client_window: pending while no subscriber has received it.
/// </summary>
internal sealed class ClientWindowCloseHandshake
{
    private readonly object _sync = new();
    private bool _requested;
    private bool _delivered;

    public void RequestClose()
    {
        lock (_sync)
        {
            _requested = true;
            _delivered = false;
        }
    }

    /// <summary>A page subscribed: true when it must now receive a request that nobody has received yet.</summary>
    public bool SubscriberRegistered()
    {
        lock (_sync)
        {
            return _requested && !_delivered;
        }
    }

    public void MarkNotificationResult(bool delivered)
    {
        lock (_sync)
        {
            _delivered = _requested && delivered;
        }
    }

    public void ApproveClose() => Reset();

    public void RejectClose() => Reset();

    /// <summary>The page that held the request is gone: the next subscriber receives it again.</summary>
    public void SubscriptionsCleared()
    {
        lock (_sync)
        {
            _delivered = false;
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            _requested = false;
            _delivered = false;
        }
    }
}
