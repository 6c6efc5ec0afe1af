/*
 * Drives a manual conveyor window through the first Applied Motion controller known to the device
 * service manager. User distances are conveyor lengths, converted to servo positions by
 * subtracting them from the base length, and positions read back are converted the same way for
 * display. A DispatcherTimer refreshes the position while the window is open. IsMoving blocks
 * overlapping moves and tells the stop routines whether there is anything to stop.
 */
using System.Linq;
using System.Threading;
using System.Windows.Threading;

using AppliedMotionManager.Conveyor.Services;
using AppliedMotionManager.Devices;
using AppliedMotionManager.Models;
using AppliedMotionManager.Services;

using HUD725FlashFunc.Properties;
using HUD725FlashFunc.Settings;
using HUD725FlashFunc.Utilities;

using IDEA.Settings.Manager;

using Prism.Commands;
using Prism.Mvvm;

using Serilog;

// ReSharper disable AsyncVoidLambda

namespace HUD725FlashFunc.ViewModels;

public class ConveyorWindowViewModel : BindableBase
{
    #region Events

    public DelegateCommand OnLoadedCommand { get; set; }
    public DelegateCommand MoveDistanceCommand { get; set; }
    public DelegateCommand StopMovementCommand { get; set; }
    public DelegateCommand OnClosedCommand { get; set; }
    public DelegateCommand TurnMotorOnCommand { get; set; }
    public DelegateCommand TurnMotorOffCommand { get; set; }

    #endregion

    #region Properties

    /// <summary>
    /// Captured once from settings in the constructor and used to convert positions read from the
    /// servo; MoveDistance rereads the settings node on each move.
    /// </summary>
    public double BaseLength { get; }
    private string _title = "Conveyor";

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    private double _currentPosition;

    public double CurrentPosition
    {
        get => _currentPosition;
        set => SetProperty(ref _currentPosition, value);
    }

    private double _distanceToMove;

    public double DistanceToMove
    {
        get => _distanceToMove;
        set => SetProperty(ref _distanceToMove, value);
    }

    private bool _isMoving;

    public bool IsMoving
    {
        get => _isMoving;
        set => SetProperty(ref _isMoving, value);
    }

    private bool _isMotorOn;

    public bool IsMotorOn
    {
        get => _isMotorOn;
        set => SetProperty(ref _isMotorOn, value);
    }

    #endregion

    #region Constructors

    public ConveyorWindowViewModel()
    {
        Title = Resource.Conveyor;

        CurrentPosition = 0;
        DistanceToMove = 270;

        var settings = SettingsManager.Instance.GetNode<AppConveyorSettings>(AppConveyorSettings.NodeName);
        BaseLength = settings.ConveyorBaseLength;

        _mutex = new SemaphoreSlim(1, 1);

        AppliedMotionService am = IDEA.Hardware.Services.DeviceServiceManager.Instance.GetService<AppliedMotionService>();
        // First throws if the service has no devices, so the window cannot be built without a
        // controller.
        _appliedMotionController = am.DevCollection.First();
        IsMoving = false;
        IsMotorOn = _appliedMotionController.IsEnabled;

        OnLoadedCommand = new DelegateCommand(OnLoaded);
        OnClosedCommand = new DelegateCommand(OnClosed);
        MoveDistanceCommand = new DelegateCommand(MoveDistance);
        StopMovementCommand = new DelegateCommand(StopMovement);
        TurnMotorOffCommand = new DelegateCommand(TurnMotorOff);
        TurnMotorOnCommand = new DelegateCommand(TurnMotorOn);
        // DispatcherTimer raises Tick on the dispatcher thread that created it, so position
        // updates happen on that thread; the timer starts only in OnLoaded.
        _timer = new DispatcherTimer {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _timer.Tick += TimerTick;

        UpdateCurrentPositionRetried();
        PrepareMotor();
    }

    private void TimerTick(object? sender, EventArgs e)
    {
        UpdateCurrentPositionRetried();
    }

    #endregion

    #region Fields

    /// <summary>
    /// Taken only by TryStopJogAsync and TryStopJog, so the two stop paths do not send StopAll at
    /// the same time; moves never take it.
    /// </summary>
    private readonly SemaphoreSlim _mutex;

    private readonly AppliedMotionControllerBase _appliedMotionController;
    private DispatcherTimer _timer;

    #endregion

    #region Event Handlers

    #region Motor

    /// <summary>
    /// Waits 250 ms after sending the state and then reads the enable state back, so IsMotorOn
    /// shows the controller state, not the request; on any exception it logs and IsMotorOn keeps
    /// its old value.
    /// </summary>
    private async Task SetMotorState(bool state) {
        try
        {
            _appliedMotionController.SetMotorState(state);
            await Task.Delay(250);
            IsMotorOn = _appliedMotionController.IsMotorEnabled();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "unable to set motor state");
        }
    }

    private async void TurnMotorOn() {
        await SetMotorState(true);
    }

    private async void TurnMotorOff() {
        await SetMotorState(false);
    }

    /// <summary>
    /// Applies speed and acceleration each time the window is built, then enables the motor only if
    /// it is off, blocking the calling thread for 200 ms after enabling.
    /// </summary>
    private void PrepareMotor()
    {
        _appliedMotionController.SetMotorSpeed(4);
        _appliedMotionController.SetMotorAccel(50);
        _appliedMotionController.SetMotorAccel(50);

        if (_appliedMotionController.IsMotorEnabled())
            return;

        _appliedMotionController.SetMotorState(true);
        Thread.Sleep(200);
    }

    #endregion

    /// <summary>
    /// Polling stops first so no tick reads the controller after close; the motor is disabled only
    /// if a move was in progress, after trying to stop it.
    /// </summary>
    private void OnClosed()
    {
        _timer.Stop();

        if (!IsMoving)
            return;

        TryStopJog();

        try
        {
            _appliedMotionController.SetMotorState(false);
        }
        catch (Exception e)
        {
            Log.Error(e, "Could not disable motor.");
        }
    }

    /// <summary>
    /// Ignores the request while a move runs or the controller is missing or disconnected, then
    /// checks in order: a negative distance, the settings minimum, and the converted position.
    /// </summary>
    private async void MoveDistance()
    {
        if (IsMoving)
            return;

        if (_appliedMotionController is null or { IsConnected: false } )
            return;

        var settings =
            SettingsManager.Instance.GetNode<AppConveyorSettings>(AppConveyorSettings.NodeName);

        if (DistanceToMove < 0)
        {
            Log.Error("Distance cannot be negative.");
            return;
        }

        if (!CustomConveyorUtilities.IsValidConveyorLength(DistanceToMove, out _))
        {
            Log.Error("Cannot set conveyor length. Distance is invalid.");
            return;
        }

        // Converts a conveyor length into a servo position: base 300 and distance 270 give 30,
        // while a distance of 320 gives -20 and is rejected below.
        var adaptedDistance = settings.ConveyorBaseLength - DistanceToMove;

        if (adaptedDistance < 0)
        {
            Log.Error("Target distance cannot be negative.");
            return;
        }

        try {
            Log.Debug("Move stepSERVO to {Distance}mm", DistanceToMove);

            // Set before the command is sent, so a second click is ignored and Stop is heard.
            IsMoving = true;
            // MoveToPosition runs on the thread pool so the UI thread is not blocked while the
            // command is sent.
            await Task.Run(() => { _appliedMotionController.MoveToPosition(adaptedDistance); });

            // Polls every 50 ms until the servo stops; a failed status read ends the wait as a
            // failed move.
            while (_appliedMotionController.IsMoving())
                await Task.Delay(50);

            Log.Debug("StepSERVO moved to {Distance}mm", DistanceToMove);
        }
        catch (Exception e)
        {
            Log.Error(e, "Unable to move specified distance");
        }

        // Reached after success or after a caught exception, so a failed move does not leave
        // IsMoving at true.
        IsMoving = false;
    }

    /// <summary>
    /// Makes up to 10 back-to-back attempts with no delay and stops at the first successful read;
    /// false means all attempts failed and CurrentPosition keeps its previous value.
    /// </summary>
    private bool UpdateCurrentPositionRetried()
    {
        for (var i = 0; i < 10; ++i)
        {
            if (TryUpdateCurrentPosition())
                return true;
        }
        return false;
    }

    private bool TryUpdateCurrentPosition()
    {
        try
        {
            var position = _appliedMotionController.GetCurrentPosition().GetSignedMillimeters();
            // Mirrors the conversion in MoveDistance: base 300 and a reading of 30 display 270,
            // rounded to 5 decimal places.
            var adaptedCurrentPosition = BaseLength - position;
            CurrentPosition = Math.Round(adaptedCurrentPosition, 5);

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async void StopMovement()
    {
        await TryStopJogAsync();
    }

    private void OnLoaded()
    {
        _timer.Start();
        Log.Debug("ConveyorWindow loaded");
    }

    /// <summary>
    /// Does nothing unless a move is in progress. It waits at most 20 ms for the semaphore, goes on
    /// even without it, and releases it only if it was taken. StopAll is tried up to 15 times,
    /// exceptions are swallowed, and only a successful call clears IsMoving.
    /// </summary>
    private async Task TryStopJogAsync()
    {
        if (!IsMoving)
            return;

        var taken = await _mutex.WaitAsync(20);
        var retries = 15;

        var success = false;

        for (var i = 0; i < retries; ++i)
        {
            try
            {
                Log.Debug("try to stop all servo movement ({Index})", i + 1);

                await Task.Run(() => { _appliedMotionController.StopAll(); });

                success = true;

                Log.Debug("all servo movement has been stopped.");

                break;
            }
            catch (Exception)
            {
                // ignored
            }
        }

        if (success)
            IsMoving = false;

        if (!success)
            Log.Error("Could not stop movement after {Retries} retries.", retries);

        if (taken)
            _mutex.Release();
    }

    /// <summary>
    /// Blocking form of TryStopJogAsync for OnClosed, which cannot await, with the same 20 ms
    /// semaphore wait and 15 attempts.
    /// </summary>
    private void TryStopJog()
    {
        if (!IsMoving)
            return;

        var taken = _mutex.Wait(20);
        var retries = 15;

        var success = false;

        for (var i = 0; i < retries; ++i)
        {
            try
            {
                Log.Debug("try to stop all servo movement ({Index})", i + 1);

                _appliedMotionController.StopAll();

                success = true;

                Log.Debug("all servo movement has been stopped.");

                break;
            }
            catch (Exception)
            {
                // ignored
            }
        }

        if (success)
            IsMoving = false;

        if (!success)
            Log.Error("Could not stop movement after {Retries} retries.", retries);

        if (taken)
            _mutex.Release();
    }

    #endregion
}
