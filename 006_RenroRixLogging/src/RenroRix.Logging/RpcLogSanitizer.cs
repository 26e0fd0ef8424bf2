/*
 * Scrubs text before it is written to logs. Sanitize first tries to parse the input as JSON. If
 * that works, SanitizeNode rewrites the tree in place, choosing a rule for each string value by
 * which key set its property name belongs to, and the result is serialized and capped by
 * LimitLogLength. Input that is not JSON, or that parses to a JSON null, is replaced whole by a
 * marker carrying only its length and a short SHA-256 prefix. All key sets and the regex are
 * static and read-only.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RenroRix.Logging;

/// <summary>
/// 统一日志脱敏入口。所有写入日志文件的 RPC 报文、异常、消息表单内容都应该先通过这里处理，
/// 避免把文件内容、剪贴板、验证码、Token、路径和设备标识直接落盘。
/// </summary>
public static class RpcLogSanitizer
{
    /// <summary>
    /// Strings longer than this that match no key rule become a summary with a preview instead of
    /// being logged verbatim.
    /// </summary>
    private const int MaxStringLength = 512;
    private const int PreviewLength = 96;
    /// <summary>
    /// Upper bound in characters for a sanitized result; LimitLogLength appends a marker past it,
    /// so the final output can be somewhat longer.
    /// </summary>
    private const int MaxLogLength = 32 * 1024;

    /// <summary>
    /// The lookbehind matches only the value after a listed parameter, so "?token=abc&amp;x=1"
    /// becomes "?token=***&amp;x=1"; the value runs to the next '&amp;' or whitespace.
    /// </summary>
    private static readonly Regex QuerySecretRegex = new(
        @"(?<=[?&](?:token|key|secret|password|pwd|access_token|refresh_token|auth|code)=)[^&\s]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 这些字段的值通常直接包含隐私内容（文件数据、剪贴板、Token、路径等），一律只输出摘要。
    private static readonly HashSet<string> SensitiveKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "transferData",
        "data",
        "thumbnailData",
        "content",
        "text",
        "html",
        "address",
        "clipboard",
        "url",
        "path",
        "filePath",
        "receiveDirectory",
        "receiveFilePath",
        "fullPath",
        "callbackToken",
        "token",
        "password",
        "pwd",
        "secret",
        "key",
        "auth",
        "access_token",
        "refresh_token",
        "user_icon",
        "code"
    };

    /// <summary>
    /// Consulted only for string values, so an object under "result" is recursed into rather than
    /// summarized whole.
    /// </summary>
    private static readonly HashSet<string> SensitiveResponseKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "result",
        "value",
        "message",
        "error_description"
    };

    // 这些字段用于标识设备/端点/身份。会对值做打码保留可读性，方便排查（比如确认是哪一个设备、是否重连成功）。
    private static readonly HashSet<string> MaskIdKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "deviceId",
        "device_id",
        "idHash",
        "idhash",
        "devId",
        "endpoint",
        "pipeName",
        "user_id",
        "cuser_id",
        "brivatro_id"
    };

    /// <summary>
    /// Values under these keys go through MaskName, which keeps only the first character, the
    /// length and the extension.
    /// </summary>
    private static readonly HashSet<string> MaskNameKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "deviceName",
        "contactName",
        "name",
        "fileName",
        "user_name",
        "nickname"
    };

    // 数值/句柄/窗口 ID 之类的字段，统一替换为占位符。
    private static readonly HashSet<string> SensitiveNumericKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "selectWindow",
        "hwnd",
        "windowHandle"
    };

    /// <summary>
    /// Null or empty input yields an empty string.
    /// </summary>
    public static string Sanitize(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        try
        {
            // JsonNode.Parse returns null for the literal "null", which then falls through to the
            // plain-string redaction below.
            if (JsonNode.Parse(text) is { } node)
            {
                SanitizeNode(node, null);
                return LimitLogLength(node.ToJsonString());
            }
        }
        catch (JsonException)
        {
            // 不是 JSON 就按普通字符串处理，保证日志管理事件也不会泄露原文。
        }

        return LimitLogLength(SummarizeString(text, forceRedact: true));
    }

    /// <summary>
    /// Unlike Sanitize, this never parses JSON, so any non-empty input is replaced by a redaction
    /// marker.
    /// </summary>
    public static string Redact(string? text)
    {
        return string.IsNullOrEmpty(text) ? string.Empty : LimitLogLength(SummarizeString(text, forceRedact: true));
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive; text without either key is returned unchanged, with
    /// no other sanitizing applied.
    /// </summary>
    public static string RedactReceiveDirectoryPayload(string text)
    {
        return text.Contains("receiveDirectory", StringComparison.Ordinal) ||
               text.Contains("receiveFilePath", StringComparison.Ordinal)
            ? Redact(text)
            : text;
    }

    private static void SanitizeNode(JsonNode node, string? propertyName)
    {
        if (node is JsonObject obj)
        {
            // Keys are copied to an array first because assigning obj[key] inside the loop would
            // otherwise change the collection being enumerated.
            foreach (var key in obj.Select(kvp => kvp.Key).ToArray())
            {
                var child = obj[key];
                if (child is null)
                {
                    continue;
                }

                // 数值/句柄字段：无论什么类型（含 bool 等非 string 的 JsonValue），都统一打码。
                // 必须放在 string 分支判断之前，否则 bool/number 类型会漏过 selectWindow 脱敏，把窗口句柄写进日志。
                if (SensitiveNumericKeys.Contains(key) && child is JsonValue)
                {
                    obj[key] = "<redacted numeric>";
                }
                else if (child is JsonValue value && value.TryGetValue(out string? text))
                {
                    obj[key] = SanitizeStringValue(key, text);
                }
                else if (SensitiveKeys.Contains(key) && child is JsonObject)
                {
                    // A whole object under a sensitive key is serialized and collapsed into one
                    // redaction marker, hiding every nested field.
                    obj[key] = SummarizeString(child.ToJsonString(), forceRedact: true);
                }
                else
                {
                    // Arrays carry the current key down, so strings in "data": ["..."] are judged
                    // as values of "data"; numbers and booleans under other keys reach here and
                    // are left as they are.
                    SanitizeNode(child, key);
                }
            }

            return;
        }

        if (node is JsonArray array)
        {
            for (var i = 0; i < array.Count; i++)
            {
                var child = array[i];
                if (child is null)
                {
                    continue;
                }

                if (child is JsonValue value && value.TryGetValue(out string? text))
                {
                    // Array elements inherit the enclosing property name; a top-level array has
                    // none, so only value sniffing and the length rule apply to its strings.
                    array[i] = SanitizeStringValue(propertyName ?? string.Empty, text);
                }
                else
                {
                    SanitizeNode(child, propertyName);
                }
            }
        }
    }

    /// <summary>
    /// Rules are tried in a fixed order and the first match wins, so a full redaction always takes
    /// precedence over masking.
    /// </summary>
    private static string SanitizeStringValue(string propertyName, string value)
    {
        // 对已知敏感 key 始终输出摘要，覆盖 Base64 等“看起来像普通字符串”的大段隐私内容。
        if (SensitiveKeys.Contains(propertyName) || SensitiveResponseKeys.Contains(propertyName))
        {
            return SummarizeString(value, forceRedact: true);
        }

        if (MaskIdKeys.Contains(propertyName))
        {
            return MaskIdentifier(value);
        }

        if (MaskNameKeys.Contains(propertyName))
        {
            return MaskName(value);
        }

        // 不在敏感字段名里的长字符串（HTML 剪贴板、Base64 载荷等）本身还是隐私内容；按值做一次嗅探兜底。
        if (LooksSensitive(value))
        {
            return SummarizeString(value, forceRedact: true);
        }

        // Short ordinary strings are kept, with only secret query values masked.
        return value.Length > MaxStringLength ? SummarizeString(value, forceRedact: false) : MaskQuerySecrets(value);
    }

    /// <summary>
    /// Flags values by content, whatever their key: HTML clipboard markers, data URIs and
    /// credential query parameters.
    /// </summary>
    private static bool LooksSensitive(string value)
    {
        return value.Contains("<html", StringComparison.OrdinalIgnoreCase)
            || value.Contains("StartHTML:", StringComparison.OrdinalIgnoreCase)
            || value.Contains("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            || value.Contains("access_token=", StringComparison.OrdinalIgnoreCase)
            || value.Contains("refresh_token=", StringComparison.OrdinalIgnoreCase)
            || value.Contains("password=", StringComparison.OrdinalIgnoreCase);
    }

    private static string SummarizeString(string value, bool forceRedact)
    {
        var escaped = value.Replace("\r", "\\r", StringComparison.Ordinal).Replace("\n", "\\n", StringComparison.Ordinal);
        // The hash covers the original unescaped value, and 12 hex characters are the first 6
        // bytes of the digest. This is enough to match repeated values across log lines without
        // revealing them.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).Substring(0, 12);
        if (forceRedact)
        {
            return $"<redacted string len={value.Length} sha256={hash}>";
        }

        // Secrets are masked before truncation, so the regex sees a whole parameter even when it
        // straddles the 96-character cut.
        var preview = MaskQuerySecrets(escaped);
        if (preview.Length > PreviewLength)
        {
            preview = preview[..PreviewLength] + "...";
        }

        return $"<summary string len={value.Length} sha256={hash} preview=\"{preview}\">";
    }

    private static string MaskIdentifier(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Short identifiers are hidden completely, since a two-character head and tail would
        // expose nearly all of them.
        if (value.Length <= 4)
        {
            return "***";
        }

        // For example, "ABCDEF123" becomes "AB***23".
        var prefix = value.Substring(0, Math.Min(2, value.Length));
        var suffix = value.Substring(Math.Max(0, value.Length - Math.Min(2, value.Length)));
        return $"{prefix}***{suffix}";
    }

    /// <summary>
    /// For example, "report.pdf" becomes "r*** len=10 ext=.pdf" and "Makefile" becomes "M***
    /// len=8".
    /// </summary>
    private static string MaskName(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // 文件名只保留首字符 + 扩展名，既能辨认是哪个文件又不暴露具体名称。
        var hasExt = value.Contains('.');
        // Path.GetExtension returns the text from the last dot, or empty when the dot is the final
        // character, as in "a.", which then gets no ext part.
        var ext = hasExt ? Path.GetExtension(value) : string.Empty;
        var head = value.Substring(0, 1);
        return string.IsNullOrEmpty(ext) ? $"{head}*** len={value.Length}" : $"{head}*** len={value.Length} ext={ext}";
    }

    private static string MaskQuerySecrets(string value)
    {
        return QuerySecretRegex.Replace(value, "***");
    }

    private static string LimitLogLength(string value)
    {
        if (value.Length <= MaxLogLength)
        {
            return value;
        }

        // The hash is taken over the whole untruncated string, so two long entries that share the
        // same first 32 KB can still be told apart.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).Substring(0, 12);
        return $"{value.Substring(0, MaxLogLength)}...<truncated len={value.Length} sha256={hash}>";
    }
}
