using System.Text.Json.Nodes;

namespace RenroRix.Settings;

/// <summary>
/// The privacy SDK of the PC business service, reached through its `privacy.*` methods.
/// </summary>
internal sealed class PrivacyRpcAuthorization : IPrivacyAuthorization
{
    private const string MethodPrefix = "privacy.";
    private static readonly TimeSpan RpcTimeout = TimeSpan.FromSeconds(10);
    private readonly Func<string, string, CancellationToken, Task<string>> _invoke;

    public PrivacyRpcAuthorization(Func<string, string, CancellationToken, Task<string>> invoke)
    {
        _invoke = invoke ?? throw new ArgumentNullException(nameof(invoke));
    }

    /// <summary>Methods that only the program itself may send; the web front end goes through set_privacy_enabled.</summary>
    internal static bool IsInternalMethod(string? method)
    {
        return method != null && method.StartsWith(MethodPrefix, StringComparison.Ordinal);
    }

    public async Task<bool> IsAuthorizedAsync(int appId, string privacyVersion)
    {
        var data = await InvokeAsync("privacy.is_authorized", new JsonObject { ["app_id"] = appId, ["privacy_version"] = privacyVersion }).ConfigureAwait(false);
        return data?["authorized"]?.GetValue<bool>() ?? false;
    }

    public async Task<bool> AcceptAsync(int appId, string privacyVersion)
    {
        return await InvokeAsync("privacy.accept", new JsonObject { ["app_id"] = appId, ["privacy_version"] = privacyVersion }).ConfigureAwait(false) != null;
    }

    public async Task<bool> RefuseAsync(int appId)
    {
        return await InvokeAsync("privacy.refuse", new JsonObject { ["app_id"] = appId }).ConfigureAwait(false) != null;
    }

    public async Task<bool> IsInternetAvailableAsync()
    {
        var data = await InvokeAsync("privacy.is_internet_available", new JsonObject()).ConfigureAwait(false);
        return data?["available"]?.GetValue<bool>() ?? false;
    }

    // The data object of a {code:0, data} answer; null when the service refused.
    private async Task<JsonObject?> InvokeAsync(string method, JsonObject parameters)
    {
        using var timeout = new CancellationTokenSource(RpcTimeout);
        var response = JsonNode.Parse(await _invoke(method, parameters.ToJsonString(), timeout.Token).ConfigureAwait(false)) as JsonObject;
        if (response?["code"]?.GetValue<int>() != 0)
        {
            return null;
        }

        return response["data"] as JsonObject ?? new JsonObject();
    }
}
