// Stand-in for AppliedMotionManager, the library that drives the conveyor's AppliedMotion StepSERVO,
// which no package registry here serves. The servo is a device, so it is not rebuilt: the controller
// below holds its flags and its position in millimetres and moves there at once. The conveyor
// service does the plain work its callers need, with the servo position equal to the conveyor length.
using AppliedMotionManager.Devices;
using AppliedMotionManager.Models;
using AppliedMotionManager.Services;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Services;

namespace AppliedMotionManager.Devices
{
    /// <summary>
    /// The StepSERVO: a move reaches its target at once.
    /// </summary>
    public class AppliedMotionControllerBase
    {
        public bool IsConnected { get; set; }
        public bool IsEnabled { get; set; }
        public double Speed { get; private set; }
        public double Acceleration { get; private set; }
        public double PositionInMillimeters { get; private set; }

        public void SetMotorState(bool enabled)
        {
            IsEnabled = enabled;
            Console.WriteLine($"[servo] motor {(enabled ? "on" : "off")}");
        }

        public bool IsMotorEnabled() => IsEnabled;

        public void SetMotorSpeed(double speed) => Speed = speed;

        public void SetMotorAccel(double acceleration) => Acceleration = acceleration;

        public void MoveToPosition(double millimeters)
        {
            if (!IsConnected || !IsEnabled)
                throw new InvalidOperationException("StepSERVO is not connected or not enabled");

            PositionInMillimeters = millimeters;
            Console.WriteLine($"[servo] moved to {millimeters} mm");
        }

        public bool IsMoving() => false;

        public void StopAll() => Console.WriteLine("[servo] stopped");

        public ServoPosition GetCurrentPosition() => new(PositionInMillimeters);
    }
}

namespace AppliedMotionManager.Services
{
    public class AppliedMotionService
    {
        public List<AppliedMotionControllerBase> DevCollection { get; } = [];
    }
}

namespace AppliedMotionManager.Models
{
    public record ServoPosition(double Millimeters)
    {
        private const double Tolerance = 0.01;

        public double GetSignedMillimeters() => Millimeters;

        public bool EqualsWithTolerance(ServoPosition other) => Math.Abs(Millimeters - other.Millimeters) <= Tolerance;

        public bool LessThanWithTolerance(ServoPosition other) => Millimeters < other.Millimeters - Tolerance;
    }

    /// <summary>
    /// A conveyor length, either fixed or read from the model data.
    /// </summary>
    public class ConveyorTargetLengthProvider
    {
        public bool UseTEProvider { get; private init; }
        public double DistanceInMillimeters { get; private init; }
        public ITEModelDataProvider? TEDataProvider { get; private init; }

        public static ConveyorTargetLengthProvider Create(ITEModelDataProvider provider) =>
            new() { UseTEProvider = true, TEDataProvider = provider };

        public static ConveyorTargetLengthProvider Create(double distanceInMillimeters) =>
            new() { DistanceInMillimeters = distanceInMillimeters };

        public double GetLength() => UseTEProvider
            ? Conveyor.Services.ConveyorService.GetConveyorLengthForModel(TEDataProvider!)
            : DistanceInMillimeters;
    }
}

namespace AppliedMotionManager.Conveyor.Services
{
    /// <summary>
    /// The conveyor, driven by the first device of the AppliedMotionService.
    /// </summary>
    public class ConveyorService(object context)
    {
        public const string ConveyorLengthColumn = "Conveyor Length";

        public object Context { get; } = context;

        public bool TryGetMotorController(out AppliedMotionControllerBase motorController)
        {
            motorController = DeviceServiceManager.Instance.GetService<AppliedMotionService>()?.DevCollection.FirstOrDefault()!;
            return motorController != null;
        }

        public ServoPosition GetConveyorPosition()
        {
            if (!TryGetMotorController(out var motorController))
                throw new InvalidOperationException("No conveyor motor");

            return motorController.GetCurrentPosition();
        }

        public static double GetConveyorLengthForModel(ITEModelDataProvider modelProvider) =>
            modelProvider.ReadModelParameters<double>(ConveyorLengthColumn);

        public static bool TryGetTargetPosition(AppliedMotionControllerBase motorController,
            ITEModelDataProvider modelProvider, out ServoPosition targetPosition)
        {
            try
            {
                targetPosition = new ServoPosition(GetConveyorLengthForModel(modelProvider));
                return true;
            }
            catch (Exception)
            {
                targetPosition = motorController.GetCurrentPosition();
                return false;
            }
        }

        public async Task<bool> AdjustConveyorLengthAsync(ConveyorTargetLengthProvider provider)
        {
            try
            {
                if (!TryGetMotorController(out var motorController))
                    return false;

                var length = provider.GetLength();
                await Task.Run(() => motorController.MoveToPosition(length));
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine($"[conveyor] could not adjust the length: {e.Message}");
                return false;
            }
        }

        public Task<bool> VerifyConveyorLengthAsync(ConveyorTargetLengthProvider provider) =>
            Task.FromResult(TryGetMotorController(out var motorController)
                && motorController.GetCurrentPosition().EqualsWithTolerance(new ServoPosition(provider.GetLength())));
    }
}
