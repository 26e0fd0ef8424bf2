/*
 * Holds one static default string taken from the resource string table.
 */
namespace App.Maintenance {
    internal class Defaults {
        public Defaults() {

        }

        internal static string DefaultValue =  Resources.StringTable.GetString395();
    }
}
