/*
 * Builds "transferred / total" progress text with both sizes scaled by one binary unit, chosen
 * from the total. Values get one decimal place in invariant culture. The signed overload returns
 * an empty string for a total of zero or less and clamps a negative transferred count to zero
 * before calling the unsigned overload.
 */
using System.Globalization;

namespace RenroRix.Notifications;

internal static class TransferProgressTextFormatter
{
    public static string Format(long totalLength, long transferredLength)
    {
        if (totalLength <= 0)
            return string.Empty;

        return Format(
            (ulong)totalLength,
            (ulong)(transferredLength < 0 ? 0 : transferredLength));
    }

    public static string Format(ulong totalLength, ulong transferredLength)
    {
        if (totalLength == 0)
            return string.Empty;

        // For example, a total of 1536 and 512 transferred pick divisor 1024 and "KB", giving
        // "0.5KB / 1.5KB".
        var (divisor, unit) = GetUnit(totalLength);
        // Dividing by a double divisor keeps the fractions; transferred is not capped at total.
        var transferred = transferredLength / divisor;
        var total = totalLength / divisor;
        return $"{FormatSize(transferred)}{unit} / {FormatSize(total)}{unit}";
    }

    private static (double divisor, string unit) GetUnit(ulong totalLength)
    {
        if (totalLength < 1024)
            return (1, "B");

        if (totalLength < 1024UL * 1024)
            return (1024, "KB");

        if (totalLength < 1024UL * 1024 * 1024)
            return (1024UL * 1024, "MB");

        // Totals of 1 GiB and above all use GB, since no larger unit exists.
        return (1024UL * 1024 * 1024, "GB");
    }

    private static string FormatSize(double size)
    {
        return size.ToString("0.0", CultureInfo.InvariantCulture);
    }
}
