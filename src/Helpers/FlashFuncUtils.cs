using System;
using System.Threading.Tasks;
using AppliedMotionManager.Conveyor.Services;
using HUD725FlashFunc.Extensions;
using HUD725FlashFunc.Properties;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Interfaces;
using Serilog;

namespace HUD725FlashFunc.Helpers;

public static class FlashFuncUtils
{
    // this is a simple function to configure the tester once on the startup
    public static async Task ConfigureTesterOnStartup(IStateMachine stateMachine,
        ITEModelDataProvider modelProvider)
    {
        try
        {
            // write the settings to the state machine
            stateMachine.UpdateRamSettings();

            // Sends the f1 state to the state machine
            stateMachine.SendF1Request(modelProvider);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unable to setup the tester at startup");
        }
    }

    /// <summary>
    /// Stops at the first failure: the ID check, then fixture down, then the conveyor move, then F1
    /// setup. Each failure is logged and shown in a dialog and not rethrown.
    /// </summary>
    public static async Task ConfigureTesterOnModelChanged(IStateMachine stateMachine,
        ITEModelDataProvider modelProvider, ConveyorService conveyorService)
    {
        var owner = conveyorService.Context;
        try
        {
            if (!await FixtureHelper.CheckFixturesId(stateMachine, conveyorService.Context))
            {
                throw new InvalidOperationException(Resource.FixtureIDError);
            }

            await FixtureHelper.CheckFixtureDown(stateMachine);
            await ConveyorHelper.MoveConveyorAsync(conveyorService, modelProvider);
            await F1Helper.SetupAutoF1Mode(conveyorService, modelProvider, stateMachine);
        }
        catch (Exception ex)
        {
            // Log the exception
            Log.Error(ex, "Failed to configure the tester on model change");

            // show the error on a dialog
            await MahApps.Metro.Controls.Dialogs.DialogCoordinator.Instance.ShowMessageAsync(
                owner,
                "Error",
                ex.Message
            );
        }
    }
}
