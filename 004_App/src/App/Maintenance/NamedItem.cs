/*
 * Plain holder for three strings: an identifier, a name and a path.
 */
namespace App.Maintenance
{
    internal class NamedItem
    {
        internal string Id;

        internal string Name;

        internal string Path;
    }
}
