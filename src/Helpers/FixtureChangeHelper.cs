/*
 * Hardware steps for a fixture change, run either against the JupiterController behind the
 * injected state machine or through the conveyor service. FixtureChangeToolbarItem calls them in
 * this order: disable the state machine, move the conveyor to the fixture-change length, drive the
 * clamps, read fixture and clamp sensors from event input port 0, invoke the script loader, then
 * reinitialize. Every method that touches I/O throws when the device is not a JupiterController.
 */
using System;
using System.Threading.Tasks;
using AppliedMotionManager.Conveyor.Services;
using AppliedMotionManager.Models;
using HUD725FlashFunc.Extensions;
using HUD725FlashFunc.Settings;
using IDEA.CommonModels.Enums;
using IDEA.Hardware.Devices.Jupiter;
using IDEA.Hardware.Interfaces;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.App.Services;
using Serilog;

namespace HUD725FlashFunc.Helpers;

public class FixtureChangeHelper(
    ScriptLoaderService scriptLoaderService,
    ConveyorService conveyorService,
    IStateMachine stateMachine)
{
    /// <summary>
    /// Bit indices on event output 0; SetClampsOpenState always writes one of them true and the
    /// other false.
    /// </summary>
    private const int EV_OPEN_CLAMP = 2;
    private const int EV_CLOSE_CLAMP = 3;

    /// <summary>
    /// Public so FixtureChangeToolbarItem can pass this same state machine to
    /// FixtureHelper.CheckFixturesId.
    /// </summary>
    public readonly IStateMachine stateMachine = stateMachine;

    /// <summary>
    /// Initialize must come before Ready; both run on a pool thread.
    /// </summary>
    public async Task ReinitializeSM() => await Task.Run(() =>
    {
        stateMachine.Initialize();
        stateMachine.Ready();
    });

    /// <summary>
    /// Disable runs off the caller's thread, as in ReinitializeSM, which brings the state machine
    /// back after the checks.
    /// </summary>
    public async Task DisableSM() => await Task.Run(() =>
    {
        stateMachine.Disable();
    });

    public async Task OpenConveyorToSafeDistance()
    {
        var appConveyorSettings = SettingsManager.Instance.GetConveyorSettings();
        // A missing conveyor settings node stops the sequence before any motion.
        if (appConveyorSettings == null)
        {
            throw new Exception("No app conveyor settings found");
        }

        // Adjust, then verify: a false from either call throws, so a normal return means the
        // service confirmed the target length.
        var targetLength = appConveyorSettings.FixtureChangeConveyorLength;
        var provider = ConveyorTargetLengthProvider.Create(targetLength);

        Log.Verbose("Setting conveyor to fixture change length: {Length}", targetLength);
        var success = await conveyorService.AdjustConveyorLengthAsync(provider);
        if (!success)
        {
            throw new Exception("Failed to set conveyor to fixture change length");
        }

        if (!await conveyorService.VerifyConveyorLengthAsync(provider))
        {
            throw new Exception("Conveyor is not at fixture change length");
        }

        Log.Verbose("conveyor in fixture change position");
    }

    public async Task SetClampsOpenState(bool open)
    {
        var controller = stateMachine.Device as JupiterController;
        if (controller == null)
        {
            throw new Exception("Device is not a jupiter controller, cannot proceed");
        }

        var evOpenState = open;
        var evCloseState = !open;
        Log.Verbose("Setting clamps to: {Open} - {Close}", evOpenState, evCloseState);

        // set the event output
        await Task.Run(() =>
        {
            // Example: open=true sets bit 2 true and bit 3 false, and open=false does the reverse.
            controller.SetOutputBit(0, IODeviceType.Event, EV_OPEN_CLAMP, evOpenState);
            controller.SetOutputBit(0, IODeviceType.Event, EV_CLOSE_CLAMP, evCloseState);
        });
    }

    public async Task<FixtureInsertedState> EnsureFixturesInserted()
    {
        var controller = stateMachine.Device as JupiterController;
        if (controller == null)
        {
            throw new Exception("Device is not a jupiter controller, cannot proceed");
        }

        var port = controller.GetInputPort(IODeviceType.Event, 0);
        // Bit 4 maps to the upper fixture and bit 3 to the lower. For example, port 0x18 gives
        // both true and 0x08 gives only the lower.
        var evUpperFixtureDown = ((byte)port & 0b00010000) == 0b00010000;
        var evLowerFixtureDown = ((byte)port & 0b00001000) == 0b00001000;
        return new FixtureInsertedState(LowerState: evLowerFixtureDown, UpperState: evUpperFixtureDown);
    }

    public async Task<FixtureClampState> EnsureClampsClosed()
    {
        var controller = stateMachine.Device as JupiterController;
        if (controller == null)
        {
            throw new Exception("Device is not a jupiter controller, cannot proceed");
        }

        var port = controller.GetInputPort(IODeviceType.Event, 0);
        // Bit 6 maps to UpperState and bit 5 to LowerState. For example, port 0x60 gives both
        // true, which CheckClamps accepts as done.
        var evUpperClampOpenFb = ((byte)port & 0b01000000) == 0b01000000;
        var evLowerClampOpenFb = ((byte)port & 0b00100000) == 0b00100000;
        return new FixtureClampState(LowerState: evLowerClampOpenFb, UpperState: evUpperClampOpenFb);
    }

    public void InvokeLoadScriptFromService()
    {
        // The null-conditional calls make this a no-op when the service or its command is null;
        // true is passed as the command parameter.
        scriptLoaderService?.OpenLoadScriptCommand?.Execute(true);
    }
}
