/*
 * Plain holder for one name and its string value, with no checks.
 */
namespace App.Maintenance
{
    internal class NameValuePair
    {
        internal string Name;

        internal string Value;
    }
}
