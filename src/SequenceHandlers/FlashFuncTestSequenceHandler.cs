/*
 * Reacts to state machine signals and script loads for the flash-function test sequence. The
 * constructor attaches to the state machine's custom signal event and the script loader's load
 * event. The signal handler asks the operator about F1 bypass mode and marks every nest when it is
 * enabled. The load handler passes the script to the barcode service and then to an overridable
 * hook.
 */
using HUD725FlashFunc.Extensions;
using HUD725FlashFunc.Properties;
using IDEA.Hardware.Interfaces;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.Core.Services;
using IDEA.TestExecutive.DB;
using MahApps.Metro.Controls.Dialogs;
using Serilog;
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;

namespace HUD725FlashFunc.SequenceHandlers;

public class FlashFuncTestSequenceHandler
{
    /// <summary>
    /// The dialog owner for every message this handler shows; it must not be null.
    /// </summary>
    protected readonly object _owner;
    protected readonly TestManagerService TestManagerService;
    protected readonly IStateMachine StateMachine;
    protected readonly BarcodeService BarcodeService;
    protected readonly IScriptChangerService ScriptChangerService;

    public FlashFuncTestSequenceHandler(
        TestManagerService testManagerService,
        IStateMachine stateMachine,
        BarcodeService barcodeService,
        ScriptLoaderService scriptLoaderService,
        IScriptChangerService scriptChangerService,
        object owner )
	{
		ArgumentNullException.ThrowIfNull( owner );

        _owner = owner;
        TestManagerService = testManagerService;
        ScriptChangerService = scriptChangerService;

        BarcodeService = barcodeService;

        StateMachine = stateMachine;
        // Removing the handler before adding it keeps this instance subscribed at most once per
        // event.
        StateMachine.EventCustomSignal -= SMEventCustomSignal;
        StateMachine.EventCustomSignal += SMEventCustomSignal;

        scriptLoaderService.OnScriptLoaded -= OnScriptLoaded;
        scriptLoaderService.OnScriptLoaded += OnScriptLoaded;
    }

    /// <summary>
    /// Signals other than the two F1 cases are ignored.
    /// </summary>
    async void SMEventCustomSignal( IStateMachine sender, int nest, uint signal )
    {
        switch ( signal )
        {
            case StateMachineExtensions.SM_SIGNAL_ASK_FOR_F1_MODE:
            {
                // Ask if user wants to turn on bypass mode
                var settings = new MetroDialogSettings()
                {
                    AffirmativeButtonText = Resource.Yes,
                    NegativeButtonText = Resource.No,
                };

                var result = await DialogCoordinator.Instance.ShowMessageAsync(
                    _owner,
                    Resource.F1Mode,
                    Resource.F1ModeAsk,
                    MessageDialogStyle.AffirmativeAndNegative,
                    settings );
    
                // Any result other than the Yes button, such as a cancelled dialog, leaves F1 mode
                // disabled.
                var enabled = result == MessageDialogResult.Affirmative;
                sender.SetF1ModeState( enabled );
        
                if ( enabled )
                {
                    // If true, set all stations to Disabled
                    TestManagerService.SetAllNestStatus( Resource.F1ModeEnabled );
                }

                break;
            }
            case StateMachineExtensions.SM_SIGNAL_F1_MODE_HAS_EXITED:
                Log.Debug( "F1 mode has exited" );
                break;
        }
    }

    /// <summary>
    /// An extension point for subclasses; it runs after the barcode service has the script, and
    /// OnScriptLoaded reports any exception it throws.
    /// </summary>
    protected virtual Task OnScriptLoadedAsync( Script script )
    {
        return Task.CompletedTask;
    }

    public async void OnScriptLoaded(Script script)
    {
        try
        {
            BarcodeService.SetLoadedScript( script );
            Log.Verbose( "Set barcode service script to; {Name}", script.Name );
            await OnScriptLoadedAsync( script );
        }
        catch (Exception ex)
        {
            // Exceptions are caught here because an async void handler gives the event source
            // nothing to await; the operator sees the message in an error dialog.
            Log.Error(ex, "Could not configure tester.");
            await DialogCoordinator.Instance.ShowMessageAsync(_owner, "Error", ex.Message);
        }
    }
}
