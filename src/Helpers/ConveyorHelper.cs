/*
 * Warns the operator before the conveyor moves to a model's target length, then drives the move
 * and verifies it behind a progress dialog. MoveConveyorAsync first calls
 * WarnUserConveyorMovement, which compares the current position with the motor controller's target
 * and shows a close or an open message. It then adjusts the length and checks it, closing the
 * dialog whether or not those steps succeed.
 */
using AppliedMotionManager.Conveyor.Services;
using AppliedMotionManager.Devices;
using AppliedMotionManager.Models;
using HUD725FlashFunc.Properties;
using IDEA.CommonModels.Interfaces;
using MahApps.Metro.Controls.Dialogs;
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace HUD725FlashFunc.Helpers;

public static class ConveyorHelper
{
    /// <summary>
    /// A failure to read the position, the controller or the target is logged and swallowed, so a
    /// missing warning does not stop the move that follows.
    /// </summary>
    private static async Task WarnUserConveyorMovement(
        ConveyorService conveyorService,
        ITEModelDataProvider provider,
        object owner)
    {
        try
        {
            var conveyorPosition = conveyorService.GetConveyorPosition();

            if ( !conveyorService.TryGetMotorController( out var motorController ) )
                throw new Exception( "Unable to get motor controller" );

            if ( !ConveyorService.TryGetTargetPosition( motorController, provider, out var targetPosition ) )
                throw new Exception( "Unable to get target position" );

            // If the two positions are within tolerance of each other, no move is needed and no
            // message is shown.
            if ( conveyorPosition.EqualsWithTolerance( targetPosition ) )
                return;

            Log.Warning(
                "warn the user that the conveyor will move from: {Current} to: {New}",
                conveyorPosition.GetSignedMillimeters(),
                targetPosition.GetSignedMillimeters() );

            // A current position below the target gets the close message; any other
            // out-of-tolerance position gets the open message.
            if ( conveyorPosition.LessThanWithTolerance( targetPosition ) )
            {
                await DialogCoordinator.Instance.ShowMessageAsync(
                    owner,
                    Resource.Warning,
                    Resource.ConveyorWillClose );
                return;
            }

            await DialogCoordinator.Instance.ShowMessageAsync(
                owner,
                Resource.Warning,
                Resource.ConveyorWillOpen );
        }
        catch ( Exception e )
        {
            Log.Error( e, "unable to validate position to warn user" );
        }
    }

    public static async Task MoveConveyorAsync(
        ConveyorService conveyorService,
        ITEModelDataProvider modelProvider)
    {
        var owner = conveyorService.Context;

        var provider = ConveyorTargetLengthProvider.Create(modelProvider);

        // warn first
        await WarnUserConveyorMovement( conveyorService, modelProvider, owner );

        Log.Verbose( "Conveyor movement accepted by user" );
        var controller = await DialogCoordinator.Instance.ShowProgressAsync(
            owner,
            Resource.ConveyorAdjusting,
            Resource.PleaseWait);

        controller.SetIndeterminate();
        try
        {
            await conveyorService.AdjustConveyorLengthAsync(provider);

            // A failed verification throws; the finally block still closes the progress dialog,
            // and the exception goes to the caller.
            if (!await conveyorService.VerifyConveyorLengthAsync(provider))
                throw new InvalidOperationException("Conveyor adjustment failed, cannot proceed");
        }
        finally
        {
            await controller.CloseAsync();
        }
    }
}
