/*
 * Builds a toolbar item whose command runs the operator-facing fixture-change sequence with
 * MahApps dialogs. After a confirmation, a progress dialog stays open while FixtureChangeHelper
 * disables the state machine, opens the conveyor and clamps, and waits for the operator to swap
 * fixtures. Checks gated by settings then close the clamps and confirm insertion and matching IDs.
 * Finally the script loader is invoked and the state machine is reinitialized. Any exception is
 * reported in a dialog, and the progress dialog is closed in every case.
 */
using System;
using System.Threading.Tasks;
using HUD725FlashFunc.Extensions;
using HUD725FlashFunc.Properties;
using IDEA.MVVM.Regions.Toolbars;
using IDEA.Settings.Manager;
using IDEA.UI.Wpf.Models;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.IconPacks;
using Prism.Commands;
using Prism.Navigation.Regions;
using Serilog;

namespace HUD725FlashFunc.Helpers;

public class FixtureChangeToolbarItem(FixtureChangeHelper helper, object owner)
{
    /// <summary>
    /// The command wraps PrepareAndOpenFixtureDialog, so clicking the item starts the whole
    /// sequence.
    /// </summary>
    public ToolbarItemModel GetToolbarItemModel()
    {
        var icon = new PackIconCodicons
        {
            Kind = PackIconCodiconsKind.Move
        };

        return new ToolbarItemModel(
            icon,
            Resource.FixtureChange,
            new DelegateCommand(PrepareAndOpenFixtureDialog),
            "",
            "changeFixture"
        );
    }

    private async Task<MessageDialogResult> ShowChangeFixtureDialog()
    {
        return await DialogCoordinator.Instance.ShowMessageAsync(owner,
            Resource.ChangeFixture,
            Resource.ChangeFixtureMessage);
    }

    /// <summary>
    /// A true LowerState means the lower fixture is in, so the upper one is asked for. Otherwise
    /// the lower one is asked for first, including when both are out.
    /// </summary>
    private static string BuildFixtureMessage(FixtureInsertedState state)
    {
        return state.LowerState ? Resource.FixtureInsertUpper : Resource.FixtureInsertLower;
    }

    private static string BuildClampMessage(FixtureClampState state)
    {
        return state.LowerState ? Resource.FixtureClampUpper : Resource.FixtureClampLower;
    }

    /// <summary>
    /// Re-reads the sensors after each dismissed dialog and returns only when both fixtures report
    /// inserted.
    /// </summary>
    private async Task CheckFixturesInserted()
    {
        var fixtureSettings = SettingsManager.Instance.GetFixtureSettings();
        if (!fixtureSettings.CheckFixtures)
        {
            Log.Warning("Skipping fixture insert check");
            return;
        }

        var state = await helper.EnsureFixturesInserted();
        while (!state.LowerState || !state.UpperState)
        {
            await DialogCoordinator.Instance.ShowMessageAsync(
                owner,
                Resource.FixtureInsert,
                BuildFixtureMessage(state)
            );
            state = await helper.EnsureFixturesInserted();
        }
    }

    private async Task CheckClamps()
    {
        var fixtureSettings = SettingsManager.Instance.GetFixtureSettings();
        if (!fixtureSettings.CheckClamps)
        {
            Log.Warning("Skipping fixture clamp check");
            return;
        }

        var clampState = await helper.EnsureClampsClosed();
        // The body runs at least once, so the insertion and ID checks happen even if the first
        // read already shows both bits set. Clamps are closed and re-read only after the ID check
        // passes; when it fails, clampState keeps its previous value and the loop condition is
        // tested against that.
        do
        {
            await CheckFixturesInserted();
            if (await FixtureHelper.CheckFixturesId(helper.stateMachine, owner))
            {
                await helper.SetClampsOpenState(false);
                // Gives the clamps 500 ms to move before their feedback is read.
                await Task.Delay(500);
                clampState = await helper.EnsureClampsClosed();

                if (!clampState.LowerState || !clampState.UpperState)
                {
                    await DialogCoordinator.Instance.ShowMessageAsync(
                        owner,
                        Resource.FixtureClampError,
                        BuildClampMessage(clampState)
                    );
                }
            }
        } while (!clampState.LowerState || !clampState.UpperState);
    }

    /// <summary>
    /// The ChangeFixtureChecksEnabled switch gates everything here. CheckFixturesInserted is
    /// reached only through CheckClamps, so turning off CheckClamps also skips the insertion check.
    /// </summary>
    private async Task EnsureEverythingIsReady()
    {
        // If the settings are disabled, skip
        if (!SettingsManager.Instance.GetFixtureSettings().ChangeFixtureChecksEnabled)
        {
            Log.Warning("Fixture change checks are disabled in settings, skipping checks.");
            return;
        }

        // will close the clamps and ensure fixtures are inserted
        await CheckClamps();

        await Task.Delay(250);
    }

    /// <summary>
    /// Declared async void to fit DelegateCommand's Action, so nothing awaits it and outcomes
    /// surface only through dialogs.
    /// </summary>
    private async void PrepareAndOpenFixtureDialog()
    {
        var result = await DialogCoordinator.Instance.ShowMessageAsync(
            owner,
            Resource.ConveyorWarning,
            Resource.ConveyorWillOpen,
            MessageDialogStyle.AffirmativeAndNegative
        );

        if (result != MessageDialogResult.Affirmative)
        {
            Log.Verbose("User canceled fixture change");
            return;
        }

        var controller = await DialogCoordinator.Instance.ShowProgressAsync(owner,
            Resource.ConveyorAdjusting,
            Resource.PleaseWait
        );
        controller.SetIndeterminate();

        // The state machine is disabled before the conveyor and clamps move, and it is
        // reinitialized only after the checks pass and the script loader is invoked. Any exception
        // skips the remaining steps, including ReinitializeSM, and its message is shown as an
        // error dialog.
        try
        {
            await helper.DisableSM();
            await Task.Delay(100);
            await helper.OpenConveyorToSafeDistance();
            await Task.Delay(100);
            await helper.SetClampsOpenState(true);

            // The result is ignored; the dialog only holds the sequence until the operator
            // dismisses it after swapping fixtures.
            await ShowChangeFixtureDialog();

            await Task.Delay(100);
            await EnsureEverythingIsReady();

            helper.InvokeLoadScriptFromService();
            await helper.ReinitializeSM();
        }
        catch (Exception ex)
        {
            await DialogCoordinator.Instance.ShowMessageAsync(owner, "Error", ex.Message);
        }
        finally
        {
            // Closes the progress dialog after both success and error.
            await controller.CloseAsync();
        }
    }
}
