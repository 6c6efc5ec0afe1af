/*
 * Sends the F1 request for the current model. When the model's bypass parameter is set, it holds
 * an indeterminate progress dialog until the state machine reports the request done, then waits
 * one more second before closing it.
 */
using AppliedMotionManager.Conveyor.Services;
using HUD725FlashFunc.Extensions;
using HUD725FlashFunc.Properties;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Interfaces;
using MahApps.Metro.Controls.Dialogs;
using System.Threading.Tasks;

namespace HUD725FlashFunc.Helpers;

public static class F1Helper
{
    public static async Task SetupAutoF1Mode( ConveyorService conveyorService,
        ITEModelDataProvider modelProvider,
        IStateMachine stateMachine )
    {
        stateMachine.SendF1Request( modelProvider );
        // With bypass off, the request is still sent, but nothing waits for it.
        if ( !modelProvider.ReadModelParameters<bool>(FlashBypassHelper.ColumnName) )
        {
            return;
        }
        
        // OK, we should wait for F1 mode to follow. Waiting indefinite appears to not be an issue at this point.
        var controller = await DialogCoordinator.Instance.ShowProgressAsync(
            conveyorService.Context,
            "Entering Bypass Mode",
            Resource.PleaseWait);

        controller.SetIndeterminate();
        await stateMachine.WaitF1Request();
        await Task.Delay(1000);
        await controller.CloseAsync();
    }
}
