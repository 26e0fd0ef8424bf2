using System.Text.RegularExpressions;
using RenroRix.Logging;
using Xunit;

namespace RenroRix.Logging.Tests;

public class RpcLogSanitizerTests
{
    [Theory]
    [InlineData("""{"token":"s3cr3t-value"}""", "<redacted string len=12", "s3cr3t-value")]
    [InlineData("""{"items":[{"filePath":"C:\\Users\\bob\\a.txt"}]}""", "<redacted string", "bob")]
    [InlineData("""{"data":["alpha-secret","beta"]}""", "<redacted string len=12", "alpha-secret")]
    [InlineData("""{"clipboard":{"body":"my words"}}""", "<redacted string", "my words")]
    [InlineData("""{"result":"private answer"}""", "<redacted string", "private answer")]
    [InlineData("""{"deviceId":"ABCDEF123456"}""", "\"AB***56\"", "ABCDEF123456")]
    [InlineData("""{"deviceId":"ABC"}""", "\"***\"", "ABC")]
    [InlineData("""{"fileName":"salary.xlsx"}""", "s*** len=11 ext=.xlsx", "salary")]
    [InlineData("""{"hwnd":123456}""", "<redacted numeric>", "123456")]
    [InlineData("""{"selectWindow":true}""", "<redacted numeric>", "true")]
    [InlineData("""{"note":"<html><body>mine</body></html>"}""", "<redacted string", "mine")]
    [InlineData("""{"link":"https://h/x?a=1&token=abc123&b=2"}""", "token=***&b=2", "abc123")]
    [InlineData("plain text secret", "<redacted string len=17", "secret")]
    public void Sanitize_HidesPrivateValues(string input, string expected, string leaked)
    {
        // The output is JSON text: "<" and "&" come escaped.
        var result = Regex.Unescape(RpcLogSanitizer.Sanitize(input));

        Assert.Contains(expected, result);
        Assert.DoesNotContain(leaked, result);
    }

    [Fact]
    public void Sanitize_KeepsOrdinaryFields_AndSummarizesLongOnes()
    {
        var result = Regex.Unescape(RpcLogSanitizer.Sanitize($$"""{"method":"get_state","id":7,"blob":"{{new string('z', 600)}}"}"""));

        Assert.Contains("\"method\":\"get_state\"", result);
        Assert.Contains("\"id\":7", result);
        Assert.Contains("<summary string len=600", result);
        Assert.DoesNotContain(new string('z', 100), result);
    }

    [Fact]
    public void Sanitize_TruncatesHugeLogs()
    {
        var huge = "[" + string.Join(",", Enumerable.Range(0, 10000).Select(i => i.ToString())) + "]";

        var result = RpcLogSanitizer.Sanitize(huge);

        Assert.Contains($"...<truncated len={huge.Length}", result);
        Assert.True(result.Length < 33 * 1024);
    }

    [Theory]
    [InlineData("""{"receiveDirectory":"/home/bob"}""", true)]
    [InlineData("""{"receiveFilePath":"/home/bob/a"}""", true)]
    [InlineData("""{"method":"bob"}""", false)]
    public void RedactReceiveDirectoryPayload_RedactsOnlyReceivePaths(string input, bool redacted)
    {
        var result = RpcLogSanitizer.RedactReceiveDirectoryPayload(input);

        Assert.Equal(redacted, result.StartsWith("<redacted string", StringComparison.Ordinal));
        Assert.Equal(redacted, !result.Contains("bob"));
    }
}
