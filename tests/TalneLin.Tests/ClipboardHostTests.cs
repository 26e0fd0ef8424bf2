using System.Collections.Concurrent;
using TalneLin.Interop;
using Tests.Shared;
using TalneLin.Models;
using Xunit;

// The host's fixture points TMPDIR at its own folder for its lifetime: no other test runs meanwhile.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalneLin.Tests;

// Starts stubs/PcHost in a TMPDIR of this test process's own (named pipes are sockets there).
public sealed class PcHostFixture : IDisposable
{
    private readonly string? _previousTmp = Environment.GetEnvironmentVariable("TMPDIR");
    private readonly string _tmp = Directory.CreateTempSubdirectory("talnelin-pipes-").FullName;
    private readonly PcHostProcess _host;

    public PcHostFixture()
    {
        Environment.SetEnvironmentVariable("TMPDIR", _tmp);
        _host = PcHostProcess.StartAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _host.Dispose();
        Environment.SetEnvironmentVariable("TMPDIR", _previousTmp);
        Directory.Delete(_tmp, recursive: true);
    }
}

public class ClipboardHostTests : IClassFixture<PcHostFixture>
{
    private const string Phone = "ph-3f9a1c20";
    private const string Pad = "pd-81c07e45";
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task RegisteringShowsTheListThatTheHostPushes()
    {
        using var client = SmartShareRpcClientFactory.Create();
        var lists = new BlockingCollection<List<ThumbnailData>>();
        client.RemoteClipboardListChanged += lists.Add;

        Assert.True(await client.ShowClipboardListAsync());
        Assert.True(lists.TryTake(out var list, Wait));

        var text = list.Single(i => i.SeqId == 12 && i.DeviceId == Phone);
        Assert.Equal(("Bratelix Phone 14", ClipboardSyncDataSource.PHONE, CopySource.REMOTE_DATA), (text.DeviceName, text.Type, text.Source));
        var thumbnail = Assert.Single(text.ThumbnailDataList);
        Assert.Equal((ThumbnailDataType.Thumbnail_TEXT, "Meeting moved to 3 pm", true, 21UL),
            (thumbnail.DataType, thumbnail.TransferData, thumbnail.IsCompleteData, thumbnail.DataSize));
        Assert.Contains(list, i => i.SeqId == 11 && i.DeviceId == Pad && i.Type == ClipboardSyncDataSource.Pad);
    }

    [Fact]
    public async Task PasteCopyAndDeleteReachTheHost()
    {
        using var client = SmartShareRpcClientFactory.Create();
        var lists = new BlockingCollection<List<ThumbnailData>>();
        var results = new BlockingCollection<RequestResultEventArgs>();
        client.RemoteClipboardListChanged += lists.Add;
        client.RequestResult += results.Add;

        Assert.True(await client.StartPasteAsync(12, Phone));
        Assert.True(results.TryTake(out var pasted, Wait));
        Assert.Equal((12, Phone, 0), (pasted.SeqId, pasted.DeviceId, pasted.ErrorType));

        // The phone's file is gone: the host answers "file not exist" for that item only, not the pad's item 11.
        Assert.True(await client.StartCopyAsync(11, Phone));
        Assert.True(results.TryTake(out var copied, Wait));
        Assert.Equal((11, Phone, 4), (copied.SeqId, copied.DeviceId, copied.ErrorType));

        Assert.True(await client.DeleteListItemAsync(5, "local"));
        Assert.True(lists.TryTake(out var list, Wait));
        Assert.Equal([(12, Phone), (11, Pad)], list.Select(i => (i.SeqId, i.DeviceId)));

        Assert.False(await client.StartPasteAsync(5, "local"));
    }

    [Fact]
    public async Task TheSwitchRoundTrips()
    {
        using var client = SmartShareRpcClientFactory.Create();

        Assert.True(await client.GetSwitchAsync());
        Assert.True(await client.SetSwitchAsync(false));
        Assert.False(await client.GetSwitchAsync());
        Assert.True(await client.SetSwitchAsync(true));
        Assert.True(await client.GetSwitchAsync());
    }
}
