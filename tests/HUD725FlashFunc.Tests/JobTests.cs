using AppliedMotionManager.Devices;
using AppliedMotionManager.Models;
using AppliedMotionManager.Services;
using HUD725FlashFunc.Extensions;
using HUD725FlashFunc.Helpers;
using HUD725FlashFunc.Properties;
using HUD725FlashFunc.Settings;
using HUD725FlashFunc.Utilities;
using HUD725FlashFunc.ViewModels;
using IDEA.CommonModels;
using IDEA.CommonModels.Enums;
using IDEA.Hardware.Devices.Jupiter;
using IDEA.Hardware.Services;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.DB;
using MahApps.Metro.Controls.Dialogs;

namespace HUD725FlashFunc.Tests;

/// <summary>
/// One test a job, each through the plug-in as FlashFuncModule joins it.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Startup writes the same nine RAM words with or without bypass. The two cases differ only in
    /// the one signal sent: 137 without bypass, 136 with it.
    /// </summary>
    [Theory]
    [InlineData(false, 137u)]
    [InlineData(true, 136u)]
    public async Task Startup_WritesSettingsToRam_AndSendsF1Request(bool bypass, uint signal)
    {
        var station = new Station();
        // This must follow new Station(), which resets this node. Enumerable.Range(1, 9) then
        // reads addresses 1 to 9, so the 700 set here is the first expected word.
        var conveyor = SettingsManager.Instance.GetConveyorSettings() with { ConveyorOnDelay = 700 };
        SettingsManager.Instance.SetNode(AppConveyorSettings.NodeName, conveyor);

        await station.ScriptChanger.ScriptChanger!.ConfigureTesterOnStartup(station.StateMachine, Station.Model(bypass));

        uint[] expected = [700, 250, 1000, 1, 1, 1, 1000, 500, 500];
        Assert.Equal(expected, Enumerable.Range(1, 9).Select(station.StateMachine.ReadMemory));
        Assert.Equal([signal], station.StateMachine.SentSignals);
    }

    /// <summary>
    /// Three stations cover the branches: matching fixture ids move the conveyor, mismatching ids
    /// leave it where it was, and a model without a length still ends by closing the adjusting
    /// progress.
    /// </summary>
    [Fact]
    public async Task ModelChange_MovesConveyorToModelLength_OnlyWhenFixtureIdsMatch()
    {
        var station = new Station();
        // Register 0x0C03 puts 3 in both id fields (bits 0 to 1 and bits 10 to 11), so the ids
        // match. Event bit 2 alone marks the fixture as down.
        station.SetSensors(0x0C03, 0b0100);
        Station.Answer(MessageDialogResult.Affirmative);

        await station.ScriptChanger.ScriptChanger!.ConfigureTesterOnModelChanged(station.StateMachine, Station.Model(false));

        Assert.Equal(250, station.Servo.PositionInMillimeters);
        Assert.Equal([Resource.ConveyorWillClose, Resource.PleaseWait], station.DialogMessages);
        Assert.Equal([137u], station.StateMachine.SentSignals);

        var mismatch = new Station();
        mismatch.Servo.MoveToPosition(100);
        // Register 0x0003 gives the upper field 3 and the lower field 0, so the fixture ids
        // differ. The servo was moved to 100 first, so an unchanged position is visible.
        mismatch.SetSensors(0x0003, 0b0100);
        Station.Answer(MessageDialogResult.Affirmative, MessageDialogResult.Affirmative);

        await mismatch.ScriptChanger.ScriptChanger!.ConfigureTesterOnModelChanged(mismatch.StateMachine, Station.Model(false));

        Assert.Equal(100, mismatch.Servo.PositionInMillimeters);
        Assert.StartsWith(Resource.FixtureTypeMismatch, mismatch.DialogMessages[0]);
        Assert.Equal(Resource.FixtureIDError, mismatch.DialogMessages[1]);

        var noLength = new Station();
        noLength.SetSensors(0x0C03, 0b0100);
        Station.Answer(MessageDialogResult.Affirmative);
        // Closing the progress dialog can only be observed as a "progress closed" line on the
        // console. Stdout is put back before the assertion.
        var stdout = Console.Out;
        var console = new StringWriter();
        Console.SetOut(console);

        await noLength.ScriptChanger.ScriptChanger!.ConfigureTesterOnModelChanged(noLength.StateMachine, new ModelDataProvider("Enter Bypass Mode?=false"));

        Console.SetOut(stdout);
        Assert.Contains($"progress closed: {Resource.ConveyorAdjusting}", console.ToString());
    }

    /// <summary>
    /// The ASK_FOR_F1_MODE signal is handled asynchronously, so results are polled. A yes sends
    /// F1_ACK and marks every nest F1ModeEnabled; a no sends F1_NACK and leaves every nest status
    /// null.
    /// </summary>
    [Fact]
    public async Task F1Ask_AcknowledgesAndDisablesNests_OnlyWhenOperatorSaysYes()
    {
        var station = new Station();
        Station.Answer(MessageDialogResult.Affirmative);
        station.StateMachine.RaiseCustomSignal(0, StateMachineExtensions.SM_SIGNAL_ASK_FOR_F1_MODE);
        await Station.Until(() => station.StateMachine.SentSignals.Contains(StateMachineExtensions.SM_SIGNAL_F1_ACK));
        await Station.Until(() => station.TestManager.NestStatus.All(status => status == Resource.F1ModeEnabled));

        var refused = new Station();
        Station.Answer(MessageDialogResult.Negative);
        refused.StateMachine.RaiseCustomSignal(0, StateMachineExtensions.SM_SIGNAL_ASK_FOR_F1_MODE);
        await Station.Until(() => refused.StateMachine.SentSignals.Contains(StateMachineExtensions.SM_SIGNAL_F1_NACK));
        Assert.All(refused.TestManager.NestStatus, Assert.Null);
    }

    [Fact]
    public void ScriptLoaded_ReachesBarcodeService()
    {
        var station = new Station();

        station.ScriptLoader.Load(new Script("Flash"));

        Assert.Equal("Flash", station.BarcodeService.LoadedScript?.Name);
    }

    /// <summary>
    /// The change runs in two halves around the ChangeFixtureMessage dialog, so the test pauses
    /// while that dialog waits for an answer and checks the midway state there.
    /// </summary>
    [Fact]
    public async Task FixtureChange_OpensConveyorAndClamps_ThenClosesClampsAndRestartsStateMachine()
    {
        var station = new Station();
        station.SetSensors(0, 0b0111_1000);
        // The queued answer is taken by the first question; ChangeFixtureMessage then stays open
        // because no second answer is queued. Event bits 3 to 6 are all set, so no side is
        // reported missing.
        Station.Answer(MessageDialogResult.Affirmative);

        station.RunToolbarItem("changeFixture");
        await Station.Until(() => DialogCoordinator.Instance.IsWaitingForAnswer);

        Assert.Equal(Resource.ChangeFixtureMessage, station.DialogMessages[^1]);
        Assert.Equal(StateMachineState.Disabled, station.StateMachine.State);
        // Midway, the state machine is disabled, the conveyor is opened to 300 mm and output port
        // 0 holds bit 2.
        Assert.Equal(300, station.Servo.PositionInMillimeters);
        Assert.Equal(0b0100, station.Controller.GetOutputPort(IODeviceType.Event, 0));

        Station.Answer(MessageDialogResult.Affirmative);
        await Station.Until(() => station.StateMachine.State == StateMachineState.Ready);

        // After the second answer, output port 0 holds bit 3 instead of bit 2, and the load-script
        // dialog has been opened exactly once.
        Assert.Equal(0b1000, station.Controller.GetOutputPort(IODeviceType.Event, 0));
        Assert.Equal(1, station.ScriptLoader.LoadScriptDialogsOpened);

        var refused = new Station();
        // Refusing the first question aborts the change, and the checks below hold as soon as the
        // command returns: the state machine stays Idle, the servo stays at 0 and the output stays
        // 0.
        Station.Answer(MessageDialogResult.Negative);

        refused.RunToolbarItem("changeFixture");

        Assert.Equal(StateMachineState.Idle, refused.StateMachine.State);
        Assert.Equal(0, refused.Servo.PositionInMillimeters);
        Assert.Equal(0, refused.Controller.GetOutputPort(IODeviceType.Event, 0));
    }

    [Fact]
    public async Task ConveyorWindow_RefusesMissingOrDisconnectedServo()
    {
        new Station();
        DeviceServiceManager.Instance.RemoveService<AppliedMotionService>();
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => ConveyorWindowHelper.IsConveyorMotorAvailable(this));
        Assert.Equal(Resource.AppliedMotionNotFound, missing.Message);

        var station = new Station();
        station.Servo.IsConnected = false;
        var disconnected = await Assert.ThrowsAsync<InvalidOperationException>(() => ConveyorWindowHelper.IsConveyorMotorAvailable(this));
        Assert.Equal(Resource.AppliedMotionIsNotConnected, disconnected.Message);
    }

    /// <summary>
    /// OpenAsync must hand the page a node equal by value to the stored one, which is changed from
    /// the defaults to make it distinguishable. Saving persists the page's edited object and also
    /// rewrites RAM address 1.
    /// </summary>
    [Fact]
    public async Task ConveyorSettingsPage_ShowsStoredNode_SavesIt_AndTheHookWritesRam()
    {
        var station = new Station();
        var stored = SettingsManager.Instance.GetConveyorSettings() with { MinConveyorLength = 9 };
        SettingsManager.Instance.SetNode(AppConveyorSettings.NodeName, stored);
        var page = station.Settings.Pages.OfType<ConveyorSettingsViewModel>().Single();

        await station.Settings.OpenAsync();
        Assert.Equal(stored, page.AppConveyorSettings);

        page.AppConveyorSettings!.ConveyorOnDelay = 700;
        await station.Settings.SaveAsync();

        Assert.Equal(700, SettingsManager.Instance.GetConveyorSettings().ConveyorOnDelay);
        Assert.Equal(700u, station.StateMachine.ReadMemory(1));
    }

    [Fact]
    public async Task FixtureSettingsPage_ShowsStoredNode_AndSavesIt()
    {
        var station = new Station();
        var stored = SettingsManager.Instance.GetFixtureSettings() with { CheckClamps = false };
        SettingsManager.Instance.SetNode(AppFixtureSettings.NodeName, stored);
        var page = station.Settings.Pages.OfType<FixtureSettingsViewModel>().Single();

        await station.Settings.OpenAsync();
        Assert.Equal(stored, page.AppFixtureSettings);

        page.AppFixtureSettings!.ConnectorRemoveDelay = 800;
        await station.Settings.SaveAsync();

        Assert.Equal(800, SettingsManager.Instance.GetFixtureSettings().ConnectorRemoveDelay);
    }

    /// <summary>
    /// Under default settings the minimum length is 5: a length of 4 fails with
    /// ConveyorOutOfRangeLength and a length of 5 passes. The same rule applies when the length is
    /// read from a model's Conveyor Length.
    /// </summary>
    [Fact]
    public void ConveyorLengthValidation_RefusesLengthsUnderTheMinimum_FromEitherSource()
    {
        new Station();

        Assert.False(CustomConveyorUtilities.IsValidConveyorLength(ConveyorTargetLengthProvider.Create(4), out var error));
        Assert.Equal(Resource.ConveyorOutOfRangeLength, error);
        Assert.True(CustomConveyorUtilities.IsValidConveyorLength(ConveyorTargetLengthProvider.Create(5), out _));

        Assert.True(CustomConveyorUtilities.IsValidConveyorLength(ConveyorTargetLengthProvider.Create(Station.Model(false)), out _));
        Assert.False(CustomConveyorUtilities.IsValidConveyorLength(ConveyorTargetLengthProvider.Create(Station.Model(false, 4)), out _));
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void ProgrammersUpdate_OnlyWithoutBypass(bool bypass, bool update)
    {
        // The programmers are updated only when the model does not ask for bypass.
        Assert.Equal(update, FlashBypassHelper.ShouldUpdateProgrammers(Station.Model(bypass)));
    }
}
