/*
 * Pairs a display title with a WPF image source used as its icon.
 */
using System.Windows.Media;

namespace App.Maintenance
{
    internal class AppIconEntry
    {
        internal string Title;

        internal ImageSource Icon;
    }
}
