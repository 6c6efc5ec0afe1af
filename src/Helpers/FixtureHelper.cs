/*
 * Reads fixture identity and position from the JupiterController behind a state machine. Fixture
 * types come from two-bit fields of register input 0, and the down check uses bits 1 and 2 of
 * event input 0. CheckFixturesId compares the upper and lower types and shows a dialog on
 * mismatch. Each hardware read throws InvalidOperationException when the device is not a
 * JupiterController.
 */
using System;
using System.Threading.Tasks;
using HUD725FlashFunc.Extensions;
using HUD725FlashFunc.Properties;
using IDEA.CommonModels.Enums;
using IDEA.Hardware.Devices.Jupiter;
using IDEA.Hardware.Interfaces;
using IDEA.Settings.Manager;
using IDEA.UI.Wpf.Events;
using MahApps.Metro.Controls.Dialogs;
using Serilog;

namespace HUD725FlashFunc.Helpers;

public enum FixtureType
{
    /// <summary>
    /// Values equal the raw two-bit ID field; raw values 1 and 2 have no member and map to
    /// Fixture_734_725.
    /// </summary>
    Fixture_Leds = 0,
    Fixture_734_725 = 3
}

public enum FixtureCheckType
{
    Upper = 0,
    Lower = 1
}

public static class FixtureHelper
{
    /// <summary>
    /// The upper ID is bits 0–1 of the register port and the lower ID is bits 10–11.
    /// </summary>
    private const int UpperFixtureIDMask = 0x0003;
    private const int LowerFixtureIDMask = 0x0C00;

    public static (FixtureType, FixtureType) GetFixtureTypes(IStateMachine stateMachine)
    {
        var upperFixtureType = GetFixtureTypeFromSM(stateMachine, FixtureCheckType.Upper);
        var lowerFixtureType = GetFixtureTypeFromSM(stateMachine, FixtureCheckType.Lower);
        return (upperFixtureType, lowerFixtureType);
    }

    public static async Task CheckFixtureDown(IStateMachine stateMachine)
    {
        var controller = stateMachine.Device as JupiterController;
        if (controller == null)
            throw new InvalidOperationException("Device is not a jupiter");

        var port = controller.GetInputPort(IODeviceType.Event, 0); // is fixture inserted input
        // Example: port 0x14 masks to 0x04 and returns, while 0x06 masks to 6 and throws with that
        // number in the message.
        var sensors = (byte)port & 0b0000_0110; // only lower fixture down or upper fixture down sensor
        if (sensors == 0b0100)
            return; // Always 0100 when the fixture is correctly down

        // The fixture is not down, throw an error
        throw new InvalidOperationException($"Fixture is not down {sensors}");
    }


    public static FixtureType GetFixtureTypeFromSM(IStateMachine stateMachine, FixtureCheckType checkType)
    {
        var controller = stateMachine.Device as JupiterController;
        if (controller == null)
            throw new InvalidOperationException("Device is not a jupiter");

        var port = controller.GetInputPort(IODeviceType.Register, 0);
        var mask = checkType == FixtureCheckType.Upper ? UpperFixtureIDMask : LowerFixtureIDMask;
        var shift = checkType == FixtureCheckType.Upper ? 0 : 10;
        // Example: port 0x0C01 gives upper 1, defaulted to Fixture_734_725, and lower 3, also
        // Fixture_734_725; port 0x0000 gives Fixture_Leds for both.
        var type = (port & mask) >> shift;

        Log.Verbose("Check fixture port: {Port:x4}, mask:{Mask:x4}, shift:{Shift}", port, mask, shift);
        return type switch
        {
            (int)FixtureType.Fixture_Leds => FixtureType.Fixture_Leds,
            (int)FixtureType.Fixture_734_725 => FixtureType.Fixture_734_725,
            _ => FixtureType.Fixture_734_725
        };
    }

    public static async Task<bool> CheckFixturesId(IStateMachine stateMachine, object owner)
    {
        var fixtureSettings = SettingsManager.Instance.GetFixtureSettings();
        // With the check disabled, this reports success without reading hardware.
        if (!fixtureSettings.CheckFixtureId)
        {
            Log.Warning("Skipping fixture ID check");
            return true;
        }

        var (id0, id1) = GetFixtureTypes(stateMachine);
        // ID0 is the upper type and ID1 the lower, and only equal types pass.
        var valid = id0 == id1;
        if (!valid)
        {
            var msg = $"{Resource.FixtureTypeMismatch} - ID0: {id0}, ID1: {id1}";
            await DialogCoordinator.Instance.ShowMessageAsync(
                owner,
                "Error",
                msg
            );
        }

        return valid;
    }
}
