/*
 * Holds two strings for one program: its display name and its uninstall string.
 */
namespace App.Maintenance
{
    internal class InstalledProgram
    {
        internal string DisplayName;

        internal string UninstallString;
    }
}
