/*
 * Holds a four-digit verification code as one string per slot. Input is filtered to ASCII digits,
 * pasted text is spread across slots from a start position, and the slots are joined back into a
 * code once every slot holds exactly one digit.
 */
namespace RenroRix.Popups.ViewModels;

public static class VerifyCodeInputHelper
{
    public const int CodeLength = 4;

    public static string FilterDigits(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Keeps only ASCII '0' to '9', so "1a-2 3" becomes "123".
        return new string(text.Where(character => character is >= '0' and <= '9').ToArray());
    }

    public static int ApplyPaste(IList<string> values, int startIndex, string? text)
    {
        ArgumentNullException.ThrowIfNull(values);

        // An out-of-range start or a list shorter than the code writes nothing and returns 0.
        if (startIndex is < 0 or >= CodeLength || values.Count < CodeLength)
        {
            return 0;
        }

        var filtered = FilterDigits(text);
        // Writes are clipped to the remaining slots: start 2 with "987" writes "9" and "8" and
        // returns 2.
        var count = Math.Min(filtered.Length, CodeLength - startIndex);
        for (var offset = 0; offset < count; offset++)
        {
            values[startIndex + offset] = filtered[offset].ToString();
        }

        return count;
    }

    public static bool TryCompose(IReadOnlyList<string> values, out string code)
    {
        ArgumentNullException.ThrowIfNull(values);
        code = string.Empty;
        if (values.Count < CodeLength)
        {
            return false;
        }

        Span<char> characters = stackalloc char[CodeLength];
        for (var index = 0; index < CodeLength; index++)
        {
            var value = values[index];
            // Any empty, multi-character or non-digit slot fails the whole code, leaving code
            // empty.
            if (string.IsNullOrEmpty(value)
                || value.Length != 1
                || value[0] is < '0' or > '9')
            {
                return false;
            }

            characters[index] = value[0];
        }

        code = new string(characters);
        return true;
    }
}
