using RenroRix.Settings;
using TalneLin.Helper;
using Xunit;

namespace TalneLin.Tests;

public class TraySettingsReaderTests
{
    [Fact]
    public async Task ReadsTheSettingThatTheMainProgramSaves()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("talnelin-tray-").FullName, "tray.json");
        Assert.False(ClipboardTraySettingsReader.TryLoad(path, out _));

        await new TraySettingsStore(path).SaveShowClipboardTrayBtnAsync(false);
        Assert.True(ClipboardTraySettingsReader.TryLoad(path, out var showTray));
        Assert.False(showTray);

        File.WriteAllText(path, "{ \"ShowClipboardTrayBtn\": ");
        Assert.False(ClipboardTraySettingsReader.TryLoad(path, out _));
    }
}
