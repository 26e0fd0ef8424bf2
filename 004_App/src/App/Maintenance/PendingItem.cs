namespace App.Maintenance;

internal class PendingItem
{
    internal string Name;

    internal int Count;

    internal string Note;
}
