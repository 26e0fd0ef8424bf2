// Stand-in for the app store's server that the ObdeLin plug-in (004_App) calls.
// Usage: AppStore <catalog.json> [--port N]   (listens on http://127.0.0.1:N/, 5080 by default)
using AppStore;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: AppStore <catalog.json> [--port N]");
    return 2;
}
int port = 5080;
int at = Array.IndexOf(args, "--port");
if (at >= 0 && at + 1 < args.Length)
{
    port = int.Parse(args[at + 1]);
}
using StoreServer server = StoreServer.Start(args[0], port);
Console.WriteLine($"App store stand-in on {server.BaseUrl} serving {args[0]}; Ctrl+C stops it");
ManualResetEventSlim stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
return 0;
