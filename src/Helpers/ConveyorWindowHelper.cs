/*
 * Supplies a toolbar entry that opens the conveyor window after checking that the AppliedMotion
 * device is present and connected. The toolbar command calls PrepareAndOpenConveyorWindow, which
 * runs the static availability check and then ShowAsync on a window manager created for the
 * application's main window. Any exception from the check ends the attempt with a log entry.
 */
using HUD725FlashFunc.Properties;
using HUD725FlashFunc.Views;
using IDEA.Hardware.Interfaces;
using IDEA.UI.Wpf.Models;
using IDEA.UI.Wpf.WindowUtilities;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.IconPacks;
using Prism.Commands;
using Serilog;
using System;
using System.Threading.Tasks;
using AppliedMotionManager.Devices;
using AppliedMotionManager.Services;
using IDEA.Hardware.Services;
using System.Linq;

namespace HUD725FlashFunc.Helpers;

public class ConveyorWindowHelper
{
    private readonly WindowManager<ConveyorWindow> manager;
    private readonly IStateMachine stateMachine;
    private readonly object Context;
    
    /// <summary>
    /// The window manager is bound to the application's main window, read during construction; WPF
    /// allows that read only on the UI thread.
    /// </summary>
    public ConveyorWindowHelper(IStateMachine stateMachine, object context)
    {
        manager = new( System.Windows.Application.Current.MainWindow );
        this.stateMachine = stateMachine;
        Context = context;
    }
    
    public ToolbarItemModel GetToolbarItemModel()
    {
        return new(
            new PackIconUnicons { Kind = PackIconUniconsKind.BoltAlt },
            Resource.Conveyor,
            new DelegateCommand(PrepareAndOpenConveyorWindow),
            "",
            "conveyorWindow");
    }

    /// <summary>
    /// This is async void because DelegateCommand takes an Action, so no exception can reach the
    /// command and every one must be caught here.
    /// </summary>
    public async void PrepareAndOpenConveyorWindow()
    {
        try
        {
            // The call matters only because it throws when the motor is missing or disconnected,
            // which stops the window from opening.
            await IsConveyorMotorAvailable( Context );
            await ShowAsync( manager, Context );
        }
        catch ( Exception e )
        {
            Log.Error( e, "Unable to setup and show conveyor window" );
        }
    }

    /// <summary>
    /// Only the first device of the AppliedMotion service is checked. The method either returns
    /// true or throws and never returns false, so callers rely on the exception.
    /// </summary>
    public static async Task<bool> IsConveyorMotorAvailable( object ownerContext )
    {
        ArgumentNullException.ThrowIfNull( ownerContext );

        var service = DeviceServiceManager.Instance.GetService<AppliedMotionService>();
        if ( service == null )
        {
            Log.Error( "AppliedMotion service was not found, check devices.json" );
            throw new InvalidOperationException( Resource.AppliedMotionNotFound );
        }

        var device = service.DevCollection.FirstOrDefault();
        if ( device == null )
        {
            throw new InvalidCastException( Resource.AppliedMotionNotFound );
        }

        if ( !device.IsConnected )
        {
            Log.Error( "AppliedMotion servo is disabled, check devices.json" );
            throw new InvalidOperationException( Resource.AppliedMotionIsNotConnected );
        }

        return true;
    }

    /// <summary>
    /// A failure to show the window is logged and reported in an error dialog rather than rethrown.
    /// </summary>
    public static async Task ShowAsync( WindowManager<ConveyorWindow> windowManager, object ownerContext )
    {
        ArgumentNullException.ThrowIfNull( windowManager );
        ArgumentNullException.ThrowIfNull( ownerContext );

        try
        {
            windowManager.Show();
        }
        catch ( Exception e )
        {
            Log.Error( e, "Unable to show conveyor window." );

            await DialogCoordinator.Instance.ShowMessageAsync(
                ownerContext,
                "Error",
                e.Message);
        }
    }
}
