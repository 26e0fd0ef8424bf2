/*
 * Reports that Tab and Enter are suppressed; every other key passes.
 */
using System.Windows.Input;

namespace RenroRix.Popups.Services;

internal static class MiracastWindowSelectKeyboardPolicy
{
    internal static bool ShouldSuppress(Key key)
    {
        return key is Key.Tab or Key.Enter;
    }
}
