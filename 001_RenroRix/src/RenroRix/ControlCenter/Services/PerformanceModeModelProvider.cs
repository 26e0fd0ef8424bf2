/*
 * Reads the machine's model code once from the BIOS description key under the local-machine
 * registry and caches it for the process. ReadCurrentModel tries the listed values in order and
 * returns the first code that ExtractModelCode finds. A missing key, no match, or a security,
 * access or IO failure yields null, and that null is cached as well.
 */
using Microsoft.Win32;
using System.Security;
using System.Text.RegularExpressions;

namespace RenroRix.ControlCenter.Services;

internal static partial class PerformanceModeModelProvider
{
    private const string BiosRegistryPath = @"HARDWARE\DESCRIPTION\System\BIOS";
    /// <summary>
    /// Order is priority: later values are read only when earlier ones hold no code.
    /// </summary>
    private static readonly string[] ModelValueNames = ["BaseBoardProduct", "SystemSKU", "SystemProductName"];
    /// <summary>
    /// ExecutionAndPublication lets only one thread run ReadCurrentModel, even when the first
    /// accesses happen at the same time.
    /// </summary>
    private static readonly Lazy<string?> CachedCurrentModel = new(ReadCurrentModel, LazyThreadSafetyMode.ExecutionAndPublication);

    internal static string? CurrentModel => CachedCurrentModel.Value;

    internal static string? ExtractModelCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var match = ModelCodeRegex().Match(value);
        // Upper-cased so lookups see one form; e.g. "sku-tm2417" yields "TM2417", while "sku
        // tm2417b" fails the trailing boundary and gives null.
        return match.Success ? match.Value.ToUpperInvariant() : null;
    }

    private static string? ReadCurrentModel()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(BiosRegistryPath, writable: false);
            if (key is null)
            {
                return null;
            }

            foreach (var valueName in ModelValueNames)
            {
                // A value that is not a string becomes null through the as cast and is skipped.
                var modelCode = ExtractModelCode(key.GetValue(valueName) as string);
                if (modelCode is not null)
                {
                    return modelCode;
                }
            }
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// TM plus exactly four digits, with no letter or digit touching either side; IgnoreCase makes
    /// the lookarounds reject lowercase neighbours too.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Z0-9])TM\d{4}(?![A-Z0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ModelCodeRegex();
}
