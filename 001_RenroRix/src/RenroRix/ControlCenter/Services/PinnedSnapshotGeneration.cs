namespace RenroRix.ControlCenter.Services;

/// <summary>
/// Generation counter of the device centre's pinned snapshot: a request captures the generation, and its answer
/// is applied only while no account change or reset has invalidated it since.
/// </summary>
internal sealed class PinnedSnapshotGeneration
{
    private long _current;

    internal long Current => Interlocked.Read(ref _current);

    internal long Capture() => Current;

    internal bool IsCurrent(long generation) => generation == Current;

    internal long Invalidate() => Interlocked.Increment(ref _current);
}
