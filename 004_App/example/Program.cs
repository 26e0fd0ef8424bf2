// Does what the native host does with the ObdeLin plug-in, and no more: CreatePlug with a folder and the four
// callbacks, search an app by name, get its detail, start its download and watch the progress callback, list the
// installed apps, ClosePlug. The store it asks is OBDELIN_STORE_URL (by default http://127.0.0.1:5080, where
// stubs/AppStore listens).
// Usage: ObdeLin.Example [workFolder] [appName]
using System.Runtime.InteropServices;
using ObdeLin;
using ObdeLin.Plugs.Delegate;

string work = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "ObdeLinExample");
string appName = args.Length > 1 ? args[1] : "Sample";
Directory.CreateDirectory(work);

ManualResetEventSlim ready = new ManualResetEventSlim();
ManualResetEventSlim downloaded = new ManualResetEventSlim();
ManualResetEventSlim closed = new ManualResetEventSlim();
int watchedId = 0;

AppStroeUpdate onUpdate = (name, state, progress, errCode, speed, size, appId, path) =>
{
    Console.WriteLine($"  update: {name} state={state} progress={progress}% speed={speed} error={errCode} {path}");
    if (appId == watchedId && (progress >= 100 || state >= 5))
    {
        downloaded.Set();
    }
};
ManangerReady onReady = () => ready.Set();
ManangerError onError = (code, message) =>
{
    Console.WriteLine($"  error: {code} {message}");
    downloaded.Set();
};
NeedUpdateAppList onNeedUpdate = count => Console.WriteLine($"  {count} apps need updating");
ManangerClosed onClosed = () => closed.Set();

Console.WriteLine("CreatePlug in " + work);
PlugCPlus.CreatePlug(work, Path.Combine(work, "download"), "example-device", Path.Combine(work, "log"), true,
    Marshal.GetFunctionPointerForDelegate(onUpdate), Marshal.GetFunctionPointerForDelegate(onReady),
    Marshal.GetFunctionPointerForDelegate(onError), Marshal.GetFunctionPointerForDelegate(onNeedUpdate));
if (!ready.Wait(TimeSpan.FromSeconds(30)))
{
    Console.WriteLine("the plug-in did not get ready");
    return 1;
}

Console.WriteLine($"SearchAppByName \"{appName}\"");
List<AppInfo> found = PlugCPlus.SearchAppByName(appName, 10) ?? new List<AppInfo>();
foreach (AppInfo app in found)
{
    Console.WriteLine($"  {app.appId} {app.appName} {app.versionServerNo}");
}
if (found.Count > 0)
{
    AppInfo detail = PlugCPlus.GetTheAppDetail(found[0].appId);
    Console.WriteLine($"GetTheAppDetail {found[0].appId}: {detail?.appName} {detail?.versionServerNo} silent={detail?.canInstallSilent} log={detail?.log}");

    watchedId = found[0].appId;
    Console.WriteLine("StartDownload " + watchedId);
    PlugCPlus.StartDownload(watchedId);
    if (!downloaded.Wait(TimeSpan.FromSeconds(60)))
    {
        Console.WriteLine("the download did not finish");
    }
}

Console.WriteLine("GetHasInstallAppList");
foreach (AppInfo app in PlugCPlus.GetHasInstallAppList() ?? new List<AppInfo>())
{
    Console.WriteLine($"  {app.appId} {app.appName} local={app.versionLocalNo} store={app.versionServerNo}");
}

Console.WriteLine("ClosePlug");
PlugCPlus.ClosePlug(Marshal.GetFunctionPointerForDelegate(onClosed));
closed.Wait(TimeSpan.FromSeconds(30));
GC.KeepAlive(onUpdate);
GC.KeepAlive(onReady);
GC.KeepAlive(onError);
GC.KeepAlive(onNeedUpdate);
GC.KeepAlive(onClosed);
return 0;
