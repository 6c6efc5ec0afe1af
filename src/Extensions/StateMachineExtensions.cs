/*
 * Extension methods that pass settings and the F1 handshake between this application and the state
 * machine, through its RAM and its custom-signal channel. UpdateRamSettings copies conveyor and
 * fixture settings into fixed RAM addresses. SendF1Request picks an enter or exit signal from a
 * model parameter. WaitF1Request polls RAM until the state machine writes 0xF1, and SetF1ModeState
 * answers with an acknowledge or a refuse signal.
 */
using System;
using System.Threading.Tasks;
using HUD725FlashFunc.Helpers;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Devices.Jupiter;
using IDEA.Hardware.Devices.Jupiter.Events;
using IDEA.Hardware.Interfaces;
using IDEA.Settings.Manager;
using Serilog;

namespace HUD725FlashFunc.Extensions;

public static class StateMachineExtensions
{
    /// <summary>
    /// RAM addresses 1 to 9 are written by UpdateRamSettings, while the F1 address is only read, by
    /// WaitF1Request.
    /// </summary>
    private const int RAM_ADDR_CONVEYOR_ON_DELAY = 1;
    private const int RAM_ADDR_START_PULSE_MS = 2;
    private const int RAM_ADDR_EXIT_TIMEOUT_MS = 3;
    private const int RAM_ADDR_CHECK_FIXTURES_ENABLE = 4;
    private const int RAM_ADDR_CHECK_CLAMPS_ENABLE = 5;
    private const int RAM_ADDR_USE_BUZZER_WHEN_FAIL = 6;
    private const int RAM_ADDR_BARCODE_READ_DELAY = 7;
    private const int RAM_ADDR_CONNECTOR_INSERT_DELAY = 8;
    private const int RAM_ADDR_CONNECTOR_REMOVE_DELAY = 9;
    private const int RAM_ADDR_F1 = 241;

    // Various signals for F1 handshaking
    public const uint SM_SIGNAL_ASK_FOR_F1_MODE = 19;
    /// <summary>
    /// Sent by SetF1ModeState: ACK for true, NACK for false.
    /// </summary>
    public const uint SM_SIGNAL_F1_ACK = 20;
    public const uint SM_SIGNAL_F1_NACK = 21;
    public const uint SM_SIGNAL_F1_MODE_HAS_EXITED = 22;
    /// <summary>
    /// These are int rather than uint; SendF1Request casts the chosen one to uint before sending.
    /// </summary>
    private const int SM_SIGNAL_F1_ENTER_REQ = 136;
    private const int SM_SIGNAL_F1_EXIT_REQ = 137;

    #region Extension Functions

    // reinitializes the sm
    public static async Task ReinitializeSMAsync(this IStateMachine stateMachine)
    {
        Log.Verbose("Reinitializing the state machine...");
        // Initialize and then Ready run inside one delegate on a pool thread, so their order is
        // fixed and the awaiting caller's thread is not held.
        await Task.Run(() =>
        {
            stateMachine.Initialize();
            stateMachine.Ready();
        });
        Log.Verbose("State machine was reinitialized.");
    }
    
    public static void SendF1Request(this IStateMachine stateMachine, ITEModelDataProvider modelProvider)
    {
        // A true value in the FlashBypassHelper column gives the enter request (136), and false
        // gives the exit request (137). ShouldUpdateProgrammers reads the same column negated, so
        // entering bypass and updating programmers never coincide.
        var signal = modelProvider.ReadModelParameters<bool>(FlashBypassHelper.ColumnName)
            ? SM_SIGNAL_F1_ENTER_REQ
            : SM_SIGNAL_F1_EXIT_REQ;
        stateMachine.SendCustomSignal((uint)signal);
    }

    public static async Task WaitF1Request(this IStateMachine stateMachine)
    {
        // wait for the SM to start pooling, by looking at the value on the register
        while (stateMachine.ReadMemory(RAM_ADDR_F1) != 0xF1)
        {
            // Reads address 241 every 500 ms and returns only once it holds 0xF1.
            await Task.Delay(500);
        }
    }
    
    public static void UpdateRamSettings(this IStateMachine stateMachine)
    {
        // An extension method can be called on a null receiver, so this check runs and reports an
        // InvalidOperationException instead of a null dereference on the first write.
        if (stateMachine == null)
        {
            throw new InvalidOperationException("State machine is null.");
        }

        // Both nodes come from the global SettingsManager instance, so the values written are
        // whatever is stored at call time.
        var conveyorSettings = SettingsManager.Instance.GetConveyorSettings();
        var fixtureSettings = SettingsManager.Instance.GetFixtureSettings();

        Log.Verbose("Writing conveyor settings: {Settings}", conveyorSettings);
        stateMachine.WriteMemory(RAM_ADDR_CONVEYOR_ON_DELAY, (uint)conveyorSettings.ConveyorOnDelay);
        stateMachine.WriteMemory(RAM_ADDR_START_PULSE_MS, (uint)conveyorSettings.ConveyorStartPulse);
        stateMachine.WriteMemory(RAM_ADDR_EXIT_TIMEOUT_MS, (uint)conveyorSettings.ExitTimeout);
        stateMachine.WriteMemory(RAM_ADDR_BARCODE_READ_DELAY, (uint)conveyorSettings.DelayBeforeBarcodeRead);

        Log.Verbose("Writing fixture settings: {Settings}", fixtureSettings);
        // Booleans are written as 1 or 0 into their RAM words.
        stateMachine.WriteMemory(RAM_ADDR_CHECK_FIXTURES_ENABLE, (uint)(fixtureSettings.CheckFixtures ? 1 : 0));
        stateMachine.WriteMemory(RAM_ADDR_CHECK_CLAMPS_ENABLE, (uint)(fixtureSettings.CheckClamps ? 1 : 0));
        stateMachine.WriteMemory(RAM_ADDR_USE_BUZZER_WHEN_FAIL, (uint)(fixtureSettings.BuzzerEnabled ? 1 : 0));
        stateMachine.WriteMemory(RAM_ADDR_CONNECTOR_INSERT_DELAY, (uint)fixtureSettings.ConnectorInsertDelay);
        stateMachine.WriteMemory(RAM_ADDR_CONNECTOR_REMOVE_DELAY, (uint)fixtureSettings.ConnectorRemoveDelay);
    }

    public static void SetF1ModeState(this IStateMachine stateMachine, bool state)
    {
        // unblock the SM
        stateMachine.SendCustomSignal(state ? SM_SIGNAL_F1_ACK : SM_SIGNAL_F1_NACK);
    }
    
    #endregion
}
