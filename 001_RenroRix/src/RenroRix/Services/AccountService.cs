/*
 * Tracks the signed-in account through a business RPC channel and shares the latest login state
 * with the rest of the app. A single lazily created instance caches one LoginInfo under a lock. It
 * refreshes that cache from get_login_info, request_login and request_logout calls, and from
 * login-state and logout payloads passed to the Handle methods. ParseLoginInfo turns loosely typed
 * JSON into a LoginInfo, and LogLoginResult records each outcome with the user id masked. Only the
 * logout call and the two Handle methods raise LoginStateChanged.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenroRix.Interop;
using RenroRix.Services.SmartShare;

namespace RenroRix.Services;

public sealed class AccountService
{
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode builds the instance at most once, even under concurrent
    /// first access.
    /// </summary>
    private static readonly Lazy<AccountService> LazyInstance =
        new(() => new AccountService());

    /// <summary>
    /// Request_login waits up to three minutes, as opposed to the 8-second DefaultTimeout used by
    /// the other calls.
    /// </summary>
    private static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(3);

    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Guarded by _stateLock. It is replaced as a whole on each update, never changed in place.
    /// </summary>
    private LoginInfo? _currentLoginInfo;
    private readonly object _stateLock = new();

    private AccountService()
    {
    }

    public static AccountService Instance => LazyInstance.Value;

    public LoginInfo? CurrentLoginInfo
    {
        get
        {
            lock (_stateLock)
            {
                return _currentLoginInfo;
            }
        }
    }

    public bool IsLoggedIn => CurrentLoginInfo?.IsLoggedIn ?? false;

    /// <summary>
    /// Raised synchronously on the thread that received the state: the awaiting thread for
    /// RequestLogoutAsync, or the caller of the Handle methods.
    /// </summary>
    public event Action<LoginInfo>? LoginStateChanged;

    /// <summary>
    /// Returns null on timeout, failure or an unparsable payload. In that case the cached state is
    /// left as it was, and no LoginStateChanged event is raised.
    /// </summary>
    public async Task<LoginInfo?> GetLoginInfoAsync(CancellationToken ct = default)
    {
        try
        {
            // The linked source cancels on either the caller's token or the 8-second limit, and
            // both cases land in the timeout catch.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(DefaultTimeout);

            using var rpc = new UiBusinessRpcClient("mi_pc_business_thrift");
            var json = await rpc.InvokeJsonAsync("get_login_info", "{}", cts.Token)
                .ConfigureAwait(false);

            var info = ParseLoginInfo(json);
            if (info is not null)
            {
                UpdateCurrentLoginInfo(info);
            }
            LogLoginResult("GetLoginInfoAsync", info);
            return info;
        }
        catch (OperationCanceledException)
        {
            AppLog.Warn("AccountService.GetLoginInfoAsync: timeout");
            return null;
        }
        catch (Exception ex)
        {
            AppLog.Warn("AccountService.GetLoginInfoAsync: failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Unlike GetLoginInfoAsync, an unparsable response still overwrites the cache, so
    /// CurrentLoginInfo becomes null.
    /// </summary>
    public async Task<LoginInfo?> RequestLoginAsync(CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(LoginTimeout);

            using var rpc = new UiBusinessRpcClient("mi_pc_business_thrift");

            AppLog.Info("AccountService.RequestLoginAsync: calling RPC...");
            var json = await rpc.InvokeJsonAsync("request_login", "{}", cts.Token)
                .ConfigureAwait(false);

            var info = ParseLoginInfo(json);
            UpdateCurrentLoginInfo(info);
            LogLoginResult("RequestLoginAsync", info);
            return info;
        }
        catch (OperationCanceledException)
        {
            AppLog.Warn("AccountService.RequestLoginAsync: timeout or cancelled");
            return null;
        }
        catch (Exception ex)
        {
            AppLog.Warn("AccountService.RequestLoginAsync: failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Returns true only when the parsed response reports a logged-out state. Cancellation is not
    /// handled separately and falls into the general catch, returning false.
    /// </summary>
    public async Task<bool> RequestLogoutAsync(CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(DefaultTimeout);

            using var rpc = new UiBusinessRpcClient("mi_pc_business_thrift");
            var json = await rpc.InvokeJsonAsync("request_logout", "{}", cts.Token)
                .ConfigureAwait(false);

            var info = ParseLogoutResponse(json);
            if (info is null)
            {
                AppLog.Warn("AccountService.RequestLogoutAsync: invalid or failed logout response");
                return false;
            }

            UpdateCurrentLoginInfo(info);
            LogLoginResult("RequestLogoutAsync", info);
            PublishLoginState(info);
            return !info.IsLoggedIn;
        }
        catch (Exception ex)
        {
            AppLog.Warn("AccountService.RequestLogoutAsync: failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Invalid payloads are logged and dropped, so the cache and subscribers keep the previous
    /// state.
    /// </summary>
    internal void HandleLoginStateChanged(string responseJson)
    {
        var info = ParseLoginInfo(responseJson);
        if (info is null)
        {
            AppLog.Warn("AccountService.HandleLoginStateChanged: invalid login payload");
            return;
        }

        UpdateCurrentLoginInfo(info);
        LogLoginResult("HandleLoginStateChanged", info);
        PublishLoginState(info);
    }

    internal void HandleLogoutResponse(string responseJson)
    {
        var info = ParseLogoutResponse(responseJson);
        if (info is null)
        {
            AppLog.Warn("AccountService.HandleLogoutResponse: invalid or failed logout response");
            return;
        }

        UpdateCurrentLoginInfo(info);
        LogLoginResult("HandleLogoutResponse", info);
        PublishLoginState(info);
    }

    internal static LoginInfo? ParseLogoutResponse(string? responseJson)
    {
        return AccountLogoutResponseProtocol.Parse(responseJson);
    }

    /// <summary>
    /// Returns null for blank input, a non-object root, a non-zero integer "code", or a missing or
    /// unreadable "is_login". A missing or non-integer "code" is ignored. Fields are read from
    /// "data" when it is an object, otherwise from the root. Example:
    /// {"code":0,"data":{"is_login":1,"user_name":" abc ","icon":"u"}} gives logged in, Nickname
    /// "abc", AvatarUrl "u" (taken from the "icon" fallback), UserId null.
    /// </summary>
    internal static LoginInfo? ParseLoginInfo(string? responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return null;
        }

        try
        {
            // Input of JSON null parses to null, and a non-object root also fails the cast, so
            // both return null here.
            var root = JsonNode.Parse(responseJson) as JsonObject;
            if (root is null)
            {
                return null;
            }

            if (TryGetInt32(root["code"], out var code) && code != 0)
            {
                return null;
            }

            var payload = root["data"] as JsonObject ?? root;
            if (!TryGetLoginState(payload["is_login"], out var isLoggedIn))
            {
                return null;
            }

            var userName = GetString(payload["user_name"]);
            var avatarUrl = GetString(payload["user_icon"]);
            if (string.IsNullOrWhiteSpace(avatarUrl))
            {
                avatarUrl = GetString(payload["icon"]);
            }
            var userId = GetString(payload["user_id"]);

            // Nickname, avatar and user id are cleared whenever the state is logged out, even if
            // the payload carried them.
            return new LoginInfo
            {
                IsLoggedIn = isLoggedIn,
                Nickname = isLoggedIn ? NullIfWhiteSpace(userName) : null,
                AvatarUrl = isLoggedIn ? NullIfWhiteSpace(avatarUrl) : null,
                UserId = isLoggedIn ? NullIfWhiteSpace(userId) : null
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            AppLog.Warn("AccountService.ParseLoginInfo: invalid response", ex);
            return null;
        }
    }

    private void PublishLoginState(LoginInfo info)
    {
        LoginStateChanged?.Invoke(info);
    }

    private void UpdateCurrentLoginInfo(LoginInfo? info)
    {
        lock (_stateLock)
        {
            _currentLoginInfo = info;
        }
    }

    /// <summary>
    /// Accepts a boolean, an integer, or a string holding either. Only the value 1 means logged in,
    /// so 2 or "0" parse successfully as logged out.
    /// </summary>
    private static bool TryGetLoginState(JsonNode? node, out bool isLoggedIn)
    {
        isLoggedIn = false;

        if (node is not JsonValue value)
        {
            return false;
        }

        if (value.TryGetValue<bool>(out var boolValue))
        {
            isLoggedIn = boolValue;
            return true;
        }

        if (value.TryGetValue<int>(out var intValue))
        {
            isLoggedIn = intValue == 1;
            return true;
        }

        if (value.TryGetValue<long>(out var longValue))
        {
            isLoggedIn = longValue == 1;
            return true;
        }

        if (!value.TryGetValue<string>(out var stringValue))
        {
            return false;
        }

        if (bool.TryParse(stringValue, out boolValue))
        {
            isLoggedIn = boolValue;
            return true;
        }

        if (!long.TryParse(stringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out longValue))
        {
            return false;
        }

        isLoggedIn = longValue == 1;
        return true;
    }

    /// <summary>
    /// A long within Int32 range or an invariant-culture integer string also counts, for example
    /// "-1" gives -1.
    /// </summary>
    private static bool TryGetInt32(JsonNode? node, out int result)
    {
        result = 0;
        if (node is not JsonValue value)
        {
            return false;
        }

        if (value.TryGetValue<int>(out result))
        {
            return true;
        }

        if (value.TryGetValue<long>(out var longValue) && longValue >= int.MinValue && longValue <= int.MaxValue)
        {
            result = (int)longValue;
            return true;
        }

        return value.TryGetValue<string>(out var stringValue)
            && int.TryParse(stringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Numeric ids are turned into invariant text, for example 12345678901 gives "12345678901".
    /// Booleans, objects and arrays give null.
    /// </summary>
    private static string? GetString(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }

        if (value.TryGetValue<string>(out var stringValue))
        {
            return stringValue;
        }

        if (value.TryGetValue<long>(out var longValue))
        {
            return longValue.ToString(CultureInfo.InvariantCulture);
        }

        if (value.TryGetValue<ulong>(out var ulongValue))
        {
            return ulongValue.ToString(CultureInfo.InvariantCulture);
        }

        if (value.TryGetValue<decimal>(out var decimalValue))
        {
            return decimalValue.ToString(CultureInfo.InvariantCulture);
        }

        return null;
    }

    private static string? NullIfWhiteSpace(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static void LogLoginResult(string operation, LoginInfo? info)
    {
        if (info is null)
        {
            AppLog.Warn($"AccountService.{operation}: no valid login payload");
            return;
        }
        var userIdPart = MaskUserId(info.UserId);
        AppLog.Info($"AccountService.{operation}: isLoggedIn={info.IsLoggedIn}, "
            + $"hasNickname={!string.IsNullOrWhiteSpace(info.Nickname)}, "
            + $"hasAvatar={!string.IsNullOrWhiteSpace(info.AvatarUrl)}, userId={userIdPart}");
    }

    /// <summary>
    /// Keeps only the last four characters, for example "12345678" gives "****5678". Ids of four
    /// characters or fewer are fully hidden.
    /// </summary>
    private static string MaskUserId(string? userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return "<empty>";
        }

        if (userId.Length > 4)
        {
            return "****" + userId[^4..];
        }

        return "****";
    }
}
