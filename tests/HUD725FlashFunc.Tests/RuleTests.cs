/*
 * Pins down the bit-level and branch rules that the jobs depend on. Each case runs on a fresh
 * Station, so sensor words and settings start from their defaults.
 */
using HUD725FlashFunc.Extensions;
using HUD725FlashFunc.Helpers;
using HUD725FlashFunc.Properties;
using HUD725FlashFunc.Settings;
using IDEA.Settings.Manager;
using MahApps.Metro.Controls.Dialogs;

namespace HUD725FlashFunc.Tests;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Only bits 0 to 1 (upper) and bits 10 to 11 (lower) count. 0xF3FC has both fields at 0 and
    /// reads Leds on both sides. 0x0C00 gives upper 0 and lower 3, and 0x0402 gives 2 and 1; all
    /// three nonzero values read as 734_725.
    /// </summary>
    [Theory]
    [InlineData(0x0C00, FixtureType.Fixture_Leds, FixtureType.Fixture_734_725)]
    [InlineData(0x0402, FixtureType.Fixture_734_725, FixtureType.Fixture_734_725)]
    [InlineData(0xF3FC, FixtureType.Fixture_Leds, FixtureType.Fixture_Leds)]
    public void FixtureIds_AreUpperBits0To1_AndLowerBits10To11_UnknownReadsAs734725(int port, FixtureType upper, FixtureType lower)
    {
        var station = new Station();
        station.SetSensors(port, 0);

        Assert.Equal((upper, lower), FixtureHelper.GetFixtureTypes(station.StateMachine));
    }

    /// <summary>
    /// The fixture counts as down only with bit 2 set and bit 1 clear, and higher bits such as bit
    /// 3 in 0b1100 do not matter. Any thrown exception means the fixture is not down.
    /// </summary>
    [Theory]
    [InlineData(0b1100, true)]
    [InlineData(0b0110, false)]
    [InlineData(0b0010, false)]
    [InlineData(0b0000, false)]
    public async Task FixtureDown_OnlyWhenBit2AloneOfBits1And2(int port, bool down)
    {
        var station = new Station();
        station.SetSensors(0, port);

        var error = await Record.ExceptionAsync(() => FixtureHelper.CheckFixtureDown(station.StateMachine));

        Assert.Equal(down, error == null);
    }

    [Fact]
    public async Task FixtureIdCheck_IsSkipped_WhenCheckFixtureIdIsOff()
    {
        var station = new Station();
        var settings = SettingsManager.Instance.GetFixtureSettings() with { CheckFixtureId = false };
        SettingsManager.Instance.SetNode(AppFixtureSettings.NodeName, settings);
        // Register 0x0003 would be a mismatch (upper 3, lower 0), yet with CheckFixtureId off the
        // check passes without showing a dialog.
        station.SetSensors(0x0003, 0);

        Assert.True(await FixtureHelper.CheckFixturesId(station.StateMachine, this));
        Assert.Empty(station.DialogMessages);
    }

    /// <summary>
    /// Each event word clears exactly one of bits 3 to 6, and the prompt names that side: bit 4 is
    /// the upper insert, bit 3 the lower insert, bit 6 the upper clamp and bit 5 the lower clamp.
    /// </summary>
    [Theory]
    [InlineData(0b0110_1000, nameof(Resource.FixtureInsertUpper))]
    [InlineData(0b0111_0000, nameof(Resource.FixtureInsertLower))]
    [InlineData(0b0011_1000, nameof(Resource.FixtureClampUpper))]
    [InlineData(0b0101_1000, nameof(Resource.FixtureClampLower))]
    public async Task FixtureChangePrompts_NameTheMissingSide(int eventPort, string prompt)
    {
        var station = new Station();
        station.SetSensors(0, eventPort);
        Station.Answer(MessageDialogResult.Affirmative, MessageDialogResult.Affirmative);

        station.RunToolbarItem("changeFixture");
        await Station.Until(() => DialogCoordinator.Instance.IsWaitingForAnswer);
        Assert.Equal(Resource.ResourceManager.GetString(prompt), station.DialogMessages[^1]);

        // Setting all four bits and answering lets the change finish, so no flow is left waiting
        // when the test ends.
        station.SetSensors(0, 0b0111_1000);
        Station.Answer(MessageDialogResult.Affirmative);
        await Station.Until(() => station.StateMachine.State == IDEA.Hardware.Devices.Jupiter.StateMachineState.Ready);
    }

    [Fact]
    public async Task ConveyorMove_ThatFailsVerification_Throws()
    {
        var station = new Station();
        // A disabled servo makes the move fail its verification.
        station.Servo.IsEnabled = false;
        Station.Answer(MessageDialogResult.Affirmative);

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ConveyorHelper.MoveConveyorAsync(station.ConveyorService, Station.Model(false)));
    }

    [Fact]
    public async Task ModelChangeWithBypass_WaitsForTheStateMachineToEnterF1()
    {
        var station = new Station();
        station.SetSensors(0, 0b0100);
        Station.Answer(MessageDialogResult.Affirmative);

        var change = station.ScriptChanger.ScriptChanger!.ConfigureTesterOnModelChanged(station.StateMachine, Station.Model(true));
        // The change is still running after 700 ms, because it completes only once address 241
        // reads 0xF1.
        await Task.Delay(700);
        Assert.False(change.IsCompleted);

        station.StateMachine.WriteMemory(241, 0xF1);
        await change.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal([136u], station.StateMachine.SentSignals);
    }
}
