using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenroRix.Services;

/// <summary>request_logout answers {code, data:{is_login, …}}: a logout succeeded when code is 0 and no account stays signed in.</summary>
internal static class AccountLogoutResponseProtocol
{
    public static LoginInfo? Parse(string? responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return null;
        }

        try
        {
            if (JsonNode.Parse(responseJson) is not JsonObject root ||
                root["code"] is not JsonValue code || !code.TryGetValue<int>(out var value) || value != 0)
            {
                return null;
            }
        }
        catch (JsonException)
        {
            return null;
        }

        var info = AccountService.ParseLoginInfo(responseJson) ?? new LoginInfo { IsLoggedIn = false };
        return info.IsLoggedIn ? null : info;
    }
}
