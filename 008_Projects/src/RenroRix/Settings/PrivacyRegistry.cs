/*
 * Reads and writes one app's privacy agreement fields as string values under a per-user registry
 * path, in a subkey chosen by app ID: ID 2 gets its own subkey, and every other ID shares one. The
 * AppId value stored in the subkey works as an ownership tag. Reads return null unless the tag
 * matches the requested ID. Writes claim a completely empty subkey first and throw if the tag
 * names another ID. TryReadAppId parses that tag for both paths.
 */
namespace RenroRix.Settings;

/// <summary>
/// 隐私协议注册表的一条已验证记录。
/// <c>AppId</c> 是唯一定位键，其余字段为可选状态字符串。
/// </summary>
/// <param name="AppId">隐私协议所属的应用 ID。</param>
public sealed record PrivacyRegistryRecord(
    int AppId,
    string? OperateVersion,
    string? AcceptPrivacyVersion,
    string? RejectPrivacyVersion,
    string? LatestPrivacyVersion,
    string? TimeStamp);

/// <summary>
/// 描述单个在隐私协议注册表项上原样写入的字符串字段。
/// </summary>
public readonly record struct PrivacyRegistryValue(string Name, string Value);

/// <summary>
/// 当前用户 <c>SOFTWARE\MI\Privacy</c> 下的隐私协议注册表实现。
/// AppId 为 2 时使用 MiService 子键，其余情形使用规范子键。
/// </summary>
internal sealed class CurrentUserPrivacyRegistry : IPrivacyRegistry
{
    /// <summary>规范注册表子键名。</summary>
    internal const string CanonicalSubKeyName = "BratelixPCManager";

    /// <summary>AppId 为 2 时使用的注册表子键名。</summary>
    internal const string MiServiceSubKeyName = "MiService";

    /// <summary>对应 MiService 子键的应用 ID。</summary>
    private const int MiServiceAppId = 2;

    private const string PrivacyRootPath = @"SOFTWARE\MI\Privacy";

    private const string AppIdValueName = "AppId";
    private const string OperateVersionValueName = "OperateVersion";
    private const string AcceptPrivacyVersionValueName = "AcceptPrivacyVersion";
    private const string RejectPrivacyVersionValueName = "RejectPrivacyVersion";
    private const string LatestPrivacyVersionValueName = "LatestPrivacyVersion";
    private const string TimeStampValueName = "TimeStamp";

    /// <summary>
    /// Root path for this instance; the constructor defaults to the fixed path but accepts any
    /// other non-blank path.
    /// </summary>
    private readonly string _privacyRootPath;

    internal CurrentUserPrivacyRegistry(string privacyRootPath = PrivacyRootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(privacyRootPath);
        _privacyRootPath = privacyRootPath;
    }

    public PrivacyRegistryRecord? ReadByAppId(int appId)
    {
        // Opened read-only, so a missing root yields null instead of being created.
        using var root = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_privacyRootPath, writable: false);
        if (root is null)
        {
            return null;
        }

        // 只读打开，缺失时不创建或修改任何子键。
        var subKeyName = appId == MiServiceAppId
            ? MiServiceSubKeyName
            : CanonicalSubKeyName;
        using var key = root.OpenSubKey(subKeyName, writable: false);
        // Since all IDs other than 2 share one subkey, this check keeps app 5 from reading a
        // record whose stored AppId is 7.
        if (key is null ||
            !TryReadAppId(key.GetValue(AppIdValueName), out var storedAppId) ||
            storedAppId != appId)
        {
            // 子键缺失、AppId 无效或与请求的应用不匹配。
            return null;
        }

        // A field stored as a non-string kind, such as a DWORD, becomes null through the as cast.
        return new PrivacyRegistryRecord(
            AppId: appId,
            OperateVersion: key.GetValue(OperateVersionValueName) as string,
            AcceptPrivacyVersion: key.GetValue(AcceptPrivacyVersionValueName) as string,
            RejectPrivacyVersion: key.GetValue(RejectPrivacyVersionValueName) as string,
            LatestPrivacyVersion: key.GetValue(LatestPrivacyVersionValueName) as string,
            TimeStamp: key.GetValue(TimeStampValueName) as string);
    }

    public void WriteByAppId(int appId, IReadOnlyList<PrivacyRegistryValue> values)
    {
        // 缺失时创建根路径，并以可写访问打开。
        using var root = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_privacyRootPath, writable: true)
            ?? throw new InvalidOperationException("无法创建隐私协议注册表根项");

        var subKeyName = appId == MiServiceAppId
            ? MiServiceSubKeyName
            : CanonicalSubKeyName;
        using var key = root.CreateSubKey(subKeyName, writable: true)
            ?? throw new InvalidOperationException("无法创建隐私协议注册表项");
        var existingAppId = key.GetValue(AppIdValueName);
        // Only a subkey with no values at all is claimed; one holding other values but no AppId
        // leaves existingAppId null and fails the check below.
        if (existingAppId is null && key.ValueCount == 0)
        {
            // 空项视为新建，先写入 AppId 绑定。
            key.SetValue(AppIdValueName, appId.ToString(System.Globalization.CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
            // The local copy is set so the ownership check below passes for the fresh binding
            // without rereading the key.
            existingAppId = appId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // With a stored tag of "7", a write for app 7 proceeds, while a write for app 5 throws
        // before any value is written.
        if (!TryReadAppId(existingAppId, out var ownerAppId) || ownerAppId != appId)
        {
            throw new InvalidOperationException("规范隐私协议注册表项已属于其他应用或 AppId 格式无效");
        }

        // Each pair is written as a string value in list order, so a later duplicate name
        // overwrites an earlier one.
        foreach (var (name, value) in values)
        {
            key.SetValue(name, value, Microsoft.Win32.RegistryValueKind.String);
        }
    }

    internal static bool TryReadAppId(object? value, out int appId)
    {
        switch (value)
        {
            case string text:
                // NumberStyles.None rejects signs, whitespace and separators, so "+2" and " 2"
                // fail, while "002" parses to 2.
                return int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out appId);
            // An int, which is how a DWORD value reads back, is accepted as is.
            case int number:
                appId = number;
                return true;
            default:
                // Any other kind, such as a byte array or a long, fails with appId 0.
                appId = 0;
                return false;
        }
    }
}
