namespace RenroRix.Services.SmartShare;

/// <summary>
///     The main program's SmartShare callback pipe, with its own client id and endpoint so that it and the
///     clipboard helper can be registered with the host at once.
/// </summary>
public sealed class CallbackBridge : UiBusinessCallbackServer
{
    public CallbackBridge(Action<string> onEvent)
        : base(onEvent, $"xpm2_pcmanager_callback_thrift_{Environment.ProcessId}_{EndpointNonce}")
    {
    }

    public string ClientId => $"BratelixPCManager-{Environment.ProcessId}";
}
