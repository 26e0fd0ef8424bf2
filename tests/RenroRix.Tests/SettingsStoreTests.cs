using RenroRix.Settings;
using RenroRix.Themes;
using Xunit;

namespace RenroRix.Tests;

public class SettingsStoreTests
{
    [Fact]
    public async Task TrayStore_SavesClipboardSwitch_AndSignalsWithoutFailing()
    {
        var path = Path.Combine(TestAppData.NewDir(), "tray.json");
        var store = new TraySettingsStore(path);
        Assert.True(store.LoadShowClipboardTrayBtn());

        // The named event is Windows-only; the save must still land and not throw here.
        await store.SaveShowClipboardTrayBtnAsync(false);

        var reread = new TraySettingsStore(path);
        Assert.False(reread.LoadShowClipboardTrayBtn());
        Assert.True(reread.LoadDoubleClickActivateWindow());
    }

    [Fact]
    public async Task TrayStore_BooleanSettingsByName()
    {
        var store = new TraySettingsStore(Path.Combine(TestAppData.NewDir(), "tray.json"));
        Assert.True(store.LoadBooleanSetting("ShowIotModuleError101Tip"));

        await store.SaveBooleanSettingAsync("ShowIotModuleError101Tip", false);

        Assert.False(store.LoadBooleanSetting("ShowIotModuleError101Tip"));
        Assert.True(store.LoadBooleanSetting("ShowIotModuleError102Tip"));
        Assert.Throws<ArgumentException>(() => store.LoadBooleanSetting("NoSuchSetting"));
    }

    [Fact]
    public async Task TrayStore_PrivacyReset_TurnsSwitchOff_OnlyWhenStored()
    {
        var dir = TestAppData.NewDir();
        var path = Path.Combine(dir, "tray.json");
        var store = new TraySettingsStore(path);

        await store.ResetClipboardTrayPrivacySettingAsync();
        Assert.False(File.Exists(path));

        await store.SaveShowClipboardTrayBtnAsync(true);
        await store.ResetClipboardTrayPrivacySettingAsync();
        Assert.False(store.LoadShowClipboardTrayBtn());
    }

    [Fact]
    public void TrayStore_CorruptedFile_FallsBackToDefaultsAndIsRepaired()
    {
        var path = Path.Combine(TestAppData.NewDir(), "tray.json");
        File.WriteAllText(path, "{ not json");

        var store = new TraySettingsStore(path);

        Assert.True(store.LoadShowClipboardTrayBtn());
        Assert.Contains("ShowClipboardTrayBtn", File.ReadAllText(path));
    }

    [Fact]
    public void ClipboardGuideStore_RemembersGuideShown()
    {
        var path = Path.Combine(TestAppData.NewDir(), "clipboard_guide.json");
        Assert.False(new ClipboardGuideSettingsStore(path).LoadGuideShown());

        new ClipboardGuideSettingsStore(path).SaveGuideShown();

        Assert.True(new ClipboardGuideSettingsStore(path).LoadGuideShown());
    }

    [Fact]
    public void ThemeManager_AppliesPersistsAndAnnounces()
    {
        var store = new ThemeSettingsStore(Path.Combine(TestAppData.NewDir(), "theme.json"));
        var manager = new ThemeManager(store);
        bool? announced = null;
        manager.ThemeChanged += isDark => announced = isDark;

        manager.ApplyTheme(ThemeType.Dark);

        Assert.True(announced);
        Assert.True(manager.IsDark);
        Assert.Equal(ThemeType.Dark, new ThemeManager(store).CurrentTheme);
    }

    [Fact]
    public void LocationService_EnabledOnlyWhenTheWindowsConsentAllows()
    {
        Assert.True(new LocationServiceStore(new ConsentValue("Allow")).GetEnabled());
        Assert.False(new LocationServiceStore(new ConsentValue("Deny")).GetEnabled());
        Assert.False(new LocationServiceStore(new ConsentValue(null)).GetEnabled());
    }

    private sealed class ConsentValue(string? value) : ILocationServiceRegistry
    {
        public string? Read() => value;
    }
}
