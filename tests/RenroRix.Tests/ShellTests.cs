using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using System.Globalization;
using System.Reflection;
using RenroRix.ControlCenter.Models;
using RenroRix.Notifications;
using RenroRix.Popups.ViewModels;
using RenroRix.Resources;
using RenroRix.Services.SmartShare;
using RenroRix.Settings;
using RenroRix.Tray;
using Xunit;

namespace RenroRix.Tests;

public class ShellTests
{
    [Fact]
    public void Strings_EveryKeyHasText_AndFormatsTakeTheirCallersArguments()
    {
        var keys = typeof(Strings).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(string));
        foreach (var key in keys)
        {
            Assert.False(string.IsNullOrEmpty((string?)key.GetValue(null)), key.Name);
        }

        var text = string.Format(CultureInfo.InvariantCulture, Strings.LowPowerNotification_LowContentWithHours, "Pad", 15, 1, 20);
        Assert.Contains("Pad", text);
        Assert.Contains("20", text);
        Assert.Contains("TV", string.Format(Strings.MiracastMode_Extend_Description, "TV"));
    }

    [Fact]
    public async Task SingleInstance_ForwardsCommandLineToFirstInstance()
    {
        // The first instance's pipe carries a Windows ACL; here the test stands at its end of the pipe.
        await using var pipe = new NamedPipeServerStream(
            $"RenroRix_SingleInstance_Pipe_{Process.GetCurrentProcess().SessionId}",
            PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var accepted = pipe.WaitForConnectionAsync();

        // A mutex belongs to the thread that took it: both instances start and end on one thread.
        await Task.Run(() =>
        {
            using var first = SingleInstanceManager.Create();
            using var second = SingleInstanceManager.Create();
            Assert.False(second.IsFirstInstance);
            second.ForwardCommandLineAsync(["--open", "mi://device center"]).GetAwaiter().GetResult();
        });

        await accepted.WaitAsync(TimeSpan.FromSeconds(10));
        var line = await new StreamReader(pipe).ReadLineAsync();
        Assert.Equal(["--open", "mi://device center"], JsonSerializer.Deserialize<string[]>(line!));
    }

    [Fact]
    public void ExitConfirm_NotShowAgain_PersistsAndConfirms()
    {
        var vm = new ExitConfirmViewModel { IsNotShowAgain = true };
        var confirmed = false;
        var closed = false;
        vm.ExitConfirmed += () => confirmed = true;
        vm.CloseRequested += () => closed = true;

        vm.ConfirmCommand.Execute(null);

        Assert.True(confirmed && closed);
        Assert.False(ExitConfirmationSettings.Instance.ShowConfirmation);
    }

    [Fact]
    public void MiracastPopups_ReportTheUsersDecision()
    {
        var driver = new MiracastDriverUpdateViewModel();
        bool? cancelUpdate = null;
        driver.DecisionRequested += cancel => cancelUpdate = cancel;
        driver.UpdateDriverCommand.Execute(null);
        Assert.False(cancelUpdate);

        var conflict = new MiracastLanviRaConflictViewModel();
        bool? proceed = null;
        conflict.DecisionRequested += confirmed => proceed = confirmed;
        conflict.CancelCommand.Execute(null);
        Assert.False(proceed);
    }

    [Fact]
    public void FirstPowerSave_CancelReturnsToHeartbeatsPreviousMode()
    {
        Assert.Equal(PerformanceModeValue.Balance,
            FirstPowerSaveNotificationProtocol.GetCancelMode(FirstPowerSavePromptSource.Heartbeat, PerformanceModeValue.Balance));
        Assert.Equal(PerformanceModeValue.Speed,
            FirstPowerSaveNotificationProtocol.GetCancelMode(FirstPowerSavePromptSource.Heartbeat, null));
        Assert.Equal(PerformanceModeValue.Speed,
            FirstPowerSaveNotificationProtocol.GetCancelMode(FirstPowerSavePromptSource.PendingModeChange, PerformanceModeValue.Balance));
    }

    [Fact]
    public void NorsaFen_VerifyPinAsksToVerify_OthersInform()
    {
        string Resource(string key) => Strings.ResourceManager.GetString(key) ?? key;

        var verify = NorsaFenNotificationPresentationPolicy.Resolve(NorsaFenDialogType.VerifyPin, "Phone", Resource);
        Assert.Equal(NorsaFenNotificationActionMode.Verify, verify.ActionMode);
        Assert.Equal(60, verify.TimeoutSeconds);
        Assert.Contains("Phone", verify.Content);
        Assert.Equal(Resource("NorsaFen_GoVerify"), verify.LeftButtonText);

        var reject = NorsaFenNotificationPresentationPolicy.Resolve(NorsaFenDialogType.AuthReject, "Phone", Resource);
        Assert.Equal(NorsaFenNotificationActionMode.Information, reject.ActionMode);
        Assert.Null(reject.LeftButtonText);
        Assert.Equal(Resource("NorsaFen_GotIt"), reject.RightButtonText);
    }

    [Fact]
    public void TrayPopup_FlipsAndClampsInsideTheWorkArea()
    {
        var work = new TrayPopupPhysicalRect(0, 0, 1920, 1040);

        var bounds = TrayPopupWindowBoundsCalculator.Calculate(work, 1900, 1030, 160, 200);

        Assert.Equal(new TrayPopupWindowBounds(1740, 830, 160, 200), bounds);
        Assert.False(TrayPopupWindowBoundsCalculator.Calculate(work, 10, 10, 0, 200).IsValid);
    }
}
