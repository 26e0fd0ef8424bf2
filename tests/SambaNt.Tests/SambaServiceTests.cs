using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using NLog;
using SMBLibrary;
using SMBLibrary.Client;
using WelleZa;
using Xunit;

namespace SambaNt.Tests
{
    public sealed class SambaServiceTests : IDisposable
    {
        private readonly SambaService _service = new(LogManager.GetLogger("test"));
        private readonly string _folder = Directory.CreateTempSubdirectory("sambant").FullName;
        private readonly int _port = FreePort();

        public SambaServiceTests()
        {
            File.WriteAllText(Path.Combine(_folder, "a.txt"), "hello");
            _service.StartAsync(CancellationToken.None).Wait();
        }

        public void Dispose()
        {
            _service.StopAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(5));
            _service.Dispose();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task StartSambaServer_SharesFolder_ClientListsReadsAndWrites()
        {
            Assert.Equal(0, (await StartAsync(readOnly: false)).GetProperty("result").GetInt32());
            ISMBFileStore store = Login(out WelleZa.SMB2Client client);

            store.CreateFile(out object dir, out _, "", AccessMask.GENERIC_READ, SMBLibrary.FileAttributes.Directory, ShareAccess.Read | ShareAccess.Write,
                CreateDisposition.FILE_OPEN, CreateOptions.FILE_DIRECTORY_FILE, null);
            store.QueryDirectory(out List<QueryDirectoryFileInformation> entries, dir, "*", FileInformationClass.FileIdBothDirectoryInformation);
            Assert.Contains(entries, e => ((FileIdBothDirectoryInformation)e).FileName == "a.txt" && ((FileIdBothDirectoryInformation)e).EndOfFile == 5);
            store.CloseFile(dir);

            Assert.Equal(NTStatus.STATUS_SUCCESS, store.CreateFile(out object file, out _, "a.txt", AccessMask.GENERIC_READ, 0, ShareAccess.Read,
                CreateDisposition.FILE_OPEN, CreateOptions.FILE_NON_DIRECTORY_FILE, null));
            store.ReadFile(out byte[] data, file, 0, 1024);
            store.CloseFile(file);
            Assert.Equal("hello", Encoding.UTF8.GetString(data));

            Assert.Equal(NTStatus.STATUS_SUCCESS, Write(store, "b.txt"));
            Assert.Equal("new", File.ReadAllText(Path.Combine(_folder, "b.txt")));
            client.Disconnect();
        }

        [Fact]
        public async Task ReadOnlyShare_RefusesWrite()
        {
            await StartAsync(readOnly: true);
            ISMBFileStore store = Login(out WelleZa.SMB2Client client);

            Assert.Equal(NTStatus.STATUS_ACCESS_DENIED, Write(store, "a.txt"));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(_folder, "a.txt")));
            client.Disconnect();
        }

        [Fact]
        public async Task StopSambaServer_StopsListening()
        {
            await StartAsync(readOnly: false);

            JsonElement response = await CallAsync("""{"jsonrpc":"2.0","id":2,"method":"StopSambaServer"}""");

            Assert.Equal(JsonValueKind.Null, response.GetProperty("result").ValueKind);
            Assert.False(new WelleZa.SMB2Client().Connect(IPAddress.Loopback, SMBTransportType.DirectTCPTransport, _port));
        }

        [Fact]
        public async Task UnknownMethod_GetsMethodNotFound()
        {
            JsonElement response = await CallAsync("""{"jsonrpc":"2.0","id":3,"method":"FormatDisk"}""");

            Assert.Equal(-32601, response.GetProperty("error").GetProperty("code").GetInt32());
        }

        private Task<JsonElement> StartAsync(bool readOnly)
        {
            string config = JsonSerializer.Serialize(new
            {
                global = new { idle = 1, ip = "127.0.0.1", password = "secret", port = _port, shared_paths = new[] { _folder } },
                shares = new Dictionary<string, object> { ["media"] = new Dictionary<string, string> { ["path"] = _folder, ["read only"] = readOnly ? "yes" : "no" } }
            });
            return CallAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, method = "StartSambaServer", @params = config }));
        }

        private static async Task<JsonElement> CallAsync(string request)
        {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(10));
            await using NamedPipeClientStream pipe = new(".", "60144F21-B64C-43BD-9748-C6C468FC901C", PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(cts.Token);
            await pipe.WriteAsync((byte[])[0x02, .. Encoding.UTF8.GetBytes(request), 0x03], cts.Token);

            List<byte> frame = [];
            byte[] buffer = new byte[4096];
            while (frame.Count == 0 || frame[^1] != 0x03)
            {
                int count = await pipe.ReadAsync(buffer, cts.Token);
                Assert.NotEqual(0, count);
                frame.AddRange(buffer.Take(count));
            }
            return JsonDocument.Parse(Encoding.UTF8.GetString(frame.ToArray(), 1, frame.Count - 2)).RootElement.Clone();
        }

        private ISMBFileStore Login(out WelleZa.SMB2Client client)
        {
            client = new WelleZa.SMB2Client();
            Assert.True(client.Connect(IPAddress.Loopback, SMBTransportType.DirectTCPTransport, _port));
            Assert.Equal(NTStatus.STATUS_SUCCESS, client.Login(string.Empty, "media_rw", "secret"));
            ISMBFileStore store = client.TreeConnect("media", out NTStatus status);
            Assert.Equal(NTStatus.STATUS_SUCCESS, status);
            return store;
        }

        private static NTStatus Write(ISMBFileStore store, string name)
        {
            NTStatus status = store.CreateFile(out object file, out _, name, AccessMask.GENERIC_WRITE, 0, ShareAccess.None,
                CreateDisposition.FILE_OVERWRITE_IF, CreateOptions.FILE_NON_DIRECTORY_FILE, null);
            if (status != NTStatus.STATUS_SUCCESS)
            {
                return status;
            }
            status = store.WriteFile(out _, file, 0, Encoding.UTF8.GetBytes("new"));
            store.CloseFile(file);
            return status;
        }

        private static int FreePort()
        {
            TcpListener listener = new(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
