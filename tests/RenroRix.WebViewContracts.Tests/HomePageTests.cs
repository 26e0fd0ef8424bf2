using RenroRix.Settings;
using Xunit;

namespace RenroRix.WebViewContracts.Tests;

// In-memory registries: the real ones are HKCU values, written the same way.
internal sealed class MemoryDriverRegistry : IDriverHomePageValueRegistry
{
    public DriverHomePageRegistryRecord Record { get; set; } = new(null, null, null);

    public DriverHomePageRegistryRecord Read() => Record;

    public void Write(DriverHomePageState state, long value, long updatedAtUnixSeconds) =>
        Record = new((int)state, value, updatedAtUnixSeconds);
}

internal sealed class MemoryAccRegistry : IAccHomePageValueRegistry
{
    public AccHomePageRegistryRecord Record { get; set; } = new(null, null, null, null);

    public AccHomePageRegistryRecord Read() => Record;

    public void Write(AccHomePageState state, long num, long value, long updatedAtUnixSeconds) =>
        Record = new((int)state, num, value, updatedAtUnixSeconds);
}

public class HomePageTests
{
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData("""{"data":{"state":2,"value":3}}""", true, DriverHomePageState.ScanEnd, 3)]
    [InlineData("""{"state":5,"value":4}""", true, DriverHomePageState.RepairEnd, 4)]
    [InlineData("""{"data":{"stage":"scaning"}}""", true, DriverHomePageState.Scanning, -1)]
    [InlineData("""{"data":{"stage":"finished","value":6}}""", true, DriverHomePageState.ScanEnd, 6)]
    [InlineData("""{"data":{"stage":"repair_end","value":6}}""", true, DriverHomePageState.RepairEnd, 0)]
    [InlineData("""{"data":{"stage":"cancelled"}}""", true, DriverHomePageState.ScanFail, -1)]
    [InlineData("""{"data":{"state":4,"value":1}}""", false, default(DriverHomePageState), 0)]
    [InlineData("""{"data":{"state":1,"value":3}}""", false, default(DriverHomePageState), 0)]
    [InlineData("""{"data":{"stage":"paused"}}""", false, default(DriverHomePageState), 0)]
    [InlineData("""{"data":{"stage":5}}""", false, default(DriverHomePageState), 0)]
    [InlineData("not json", false, default(DriverHomePageState), 0)]
    public void DriverResponseParser_ReadsStateAndValue(string json, bool ok, DriverHomePageState state, long value)
    {
        Assert.Equal(ok, DriverHomePageResponseParser.TryParse(json, out var parsedState, out var parsedValue));
        if (ok)
        {
            Assert.Equal((state, value), (parsedState, parsedValue));
        }
    }

    [Theory]
    [InlineData("""{"hardware_ids":["a"," ","b","a"]}""", "a,b")]
    [InlineData("""{"hardware_ids":[]}""", null)]
    [InlineData("""{"hardware_ids":[1]}""", null)]
    [InlineData("""{"actions":["a"]}""", null)]
    public void RepairRequestParser_TakesDistinctHardwareIds(string json, string? expected)
    {
        var ok = DriverRepairRequestParser.TryGetRequestedCount(json, out var count);
        DriverRepairRequestParser.TryGetHardwareIds(json, out var ids);

        Assert.Equal(expected != null, ok);
        Assert.Equal(expected ?? string.Empty, string.Join(",", ids));
        Assert.Equal(ids.Count, count);
    }

    [Fact]
    public void RepairAccumulator_CountsUniqueItemsAndPublishesSummary()
    {
        var registry = new MemoryDriverRegistry();
        var store = new DriverHomePageValueStore(registry, () => Now);
        var accumulator = new DriverHomePageRepairAccumulator(store);
        accumulator.Begin(["a", "b", "c", "d", "e"]);

        Assert.Null(accumulator.Observe("a", "installed", restartRequired: true));
        Assert.False(accumulator.Observe("a", "repair_success"));
        Assert.False(accumulator.Observe("x", "installed"));
        Assert.False(accumulator.Observe("b", "downloading"));
        Assert.True(accumulator.Observe("b", "install_failed"));
        Assert.True(accumulator.Observe("c", "waiting_bios"));
        Assert.True(accumulator.Observe("d", "waiting_firmware"));
        Assert.Equal(new DriverHomePageValue(DriverHomePageState.RepairEnd, 1, Now), store.Load());

        var summary = accumulator.Observe("e", "update_success", restartRequired: null);

        Assert.Equal(new DriverRepairSummary(2, 1, 1, 1, 1), summary);
        Assert.Equal(2, accumulator.Complete(out var again));
        Assert.Null(again);
    }

    [Fact]
    public void RepairAccumulator_Complete_DefersUnreportedItems()
    {
        var store = new DriverHomePageValueStore(new MemoryDriverRegistry(), () => Now);
        var accumulator = new DriverHomePageRepairAccumulator(store);
        accumulator.Begin(["a", "b"]);
        accumulator.Observe("a", "pending_reboot");

        Assert.Equal(1, accumulator.Complete(out var summary));
        Assert.Equal(new DriverRepairSummary(1, 0, 0, 0, 1), summary);
    }

    [Theory]
    [InlineData(23, true)]
    [InlineData(25, false)]
    [InlineData(-1, false)]
    public void SavedValue_HoldsFor24Hours(int hoursLater, bool kept)
    {
        var clock = Now;
        var registry = new MemoryDriverRegistry();
        var store = new DriverHomePageValueStore(registry, () => clock);
        store.Save(DriverHomePageState.ScanEnd, 7);

        clock = Now.AddHours(hoursLater);
        var loaded = store.Load();

        Assert.Equal(kept ? (DriverHomePageState.ScanEnd, 7L) : (DriverHomePageState.Scanning, -1L), (loaded.State, loaded.Value));
        Assert.Equal(kept ? 2 : 1, registry.Record.State);
    }

    [Fact]
    public void Store_RejectsMismatchedStateAndValue()
    {
        var store = new DriverHomePageValueStore(new MemoryDriverRegistry(), () => Now);

        Assert.Throws<ArgumentOutOfRangeException>(() => store.Save(DriverHomePageState.ScanFail, 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => store.Save(DriverHomePageState.ScanEnd, -1));
    }

    [Fact]
    public void AccObserver_SavesLatestScanThenAccelerationResult()
    {
        var registry = new MemoryAccRegistry();
        var store = new AccHomePageValueStore(registry, () => Now);
        var observer = new AccHomePageResponseObserver(store);
        const string startup = """
            {"code":0,"data":[{"advise":1,"enable":false},{"advise":2,"enable":true},
            {"advise":4,"enable":true},{"advise":3}]}
            """;

        var stale = observer.BeginRequest();
        var latest = observer.BeginRequest();
        Assert.False(observer.TryObserve(AccHomePageOperation.StartupItems, stale, startup));
        Assert.True(observer.TryObserve(AccHomePageOperation.StartupItems, latest, startup));
        Assert.Equal((AccHomePageState.Scanned, 4L, 2L), (store.Load().State, store.Load().Num, store.Load().Value));

        Assert.True(observer.TryObserveLatest(AccHomePageOperation.Accelerate,
            """{"code":0,"data":[{"state":1},{"state":0}]}"""));
        Assert.Equal((AccHomePageState.AccEnd, 2L, 1L), (store.Load().State, store.Load().Num, store.Load().Value));

        // A late startup-items answer must not undo the finished acceleration.
        Assert.False(observer.TryObserveLatest(AccHomePageOperation.StartupItems, startup));
        Assert.Equal(AccHomePageState.AccEnd, store.Load().State);
    }

    [Theory]
    [InlineData("""{"code":0,"data":[{"advise":1}]}""")]
    [InlineData("""{"code":1,"data":[]}""")]
    [InlineData("""{"code":0,"data":[{"enable":true}]}""")]
    [InlineData("oops")]
    public void AccParser_RejectsBadStartupItems(string json)
    {
        Assert.False(AccHomePageResponseParser.TryParseStartupItems(json, out _, out _));
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData("2", true)]
    [InlineData("-2", false)]
    [InlineData(" 2", false)]
    [InlineData(2L, false)]
    [InlineData(null, false)]
    public void PrivacyRegistry_AcceptsOnlyPlainAppIds(object? stored, bool ok)
    {
        Assert.Equal(ok, CurrentUserPrivacyRegistry.TryReadAppId(stored, out _));
    }
}
