/*
 * Builds one complete test station per test. It resets both settings nodes, registers a connected
 * and enabled servo with the shared device manager, wires every service into FlashFuncModule and
 * runs its Initialize. The dialog coordinator, settings manager and device manager are
 * process-wide singletons, so tests run one at a time, and each station reports only the dialogs
 * shown after it was built.
 */
using System.Text.Json;
using AppliedMotionManager.Conveyor.Services;
using AppliedMotionManager.Devices;
using AppliedMotionManager.Services;
using HUD725FlashFunc.Settings;
using IDEA.CommonModels;
using IDEA.CommonModels.Enums;
using IDEA.Hardware.Devices.Jupiter;
using IDEA.Hardware.Services;
using IDEA.MVVM.Regions.Toolbars;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.Core.Services;
using MahApps.Metro.Controls.Dialogs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HUD725FlashFunc.Tests;

/// <summary>
/// A test station as the test executive builds it: the stand-ins, one connected and enabled servo,
/// default settings, and the plug-in started through FlashFuncModule.
/// </summary>
internal sealed class Station
{
    public JupiterController Controller { get; } = new();
    public StateMachine StateMachine { get; }
    public AppliedMotionControllerBase Servo { get; } = new() { IsConnected = true, IsEnabled = true };
    public ConveyorService ConveyorService { get; }
    public BarcodeService BarcodeService { get; } = new();
    public ScriptLoaderService ScriptLoader { get; } = new();
    public TestManagerService TestManager { get; } = new(2);
    public ScriptChangerService ScriptChanger { get; } = new();
    public SettingsService Settings { get; } = new();
    public ToolbarRegion Toolbar { get; } = new();

    /// <summary>
    /// Field initializers run before the constructor body, so this records how many dialogs earlier
    /// stations had already shown.
    /// </summary>
    private readonly int _firstDialog = DialogCoordinator.Instance.Shown.Count;

    public Station()
    {
        // Deserializing an empty JSON object gives a node with its default values, which
        // overwrites whatever an earlier test stored.
        SettingsManager.Instance.SetNode(AppConveyorSettings.NodeName, JsonSerializer.Deserialize<AppConveyorSettings>("{}"));
        SettingsManager.Instance.SetNode(AppFixtureSettings.NodeName, JsonSerializer.Deserialize<AppFixtureSettings>("{}"));

        var appliedMotion = new AppliedMotionService();
        appliedMotion.DevCollection.Add(Servo);
        DeviceServiceManager.Instance.AddService(appliedMotion);

        StateMachine = new StateMachine(Controller);
        ConveyorService = new ConveyorService(this);
        new FlashFuncModule(StateMachine, ConveyorService, BarcodeService, ScriptLoader, TestManager, ScriptChanger,
            Settings, Toolbar, this).Initialize();
    }

    /// <summary>
    /// The messages of the dialogs shown since this station was built.
    /// </summary>
    public List<string> DialogMessages => DialogCoordinator.Instance.Shown.Skip(_firstDialog).Select(d => d.Message).ToList();

    /// <summary>
    /// Builds the model's semicolon-separated key=value list; the length defaults to 250 mm.
    /// </summary>
    public static ModelDataProvider Model(bool bypass, double length = 250) =>
        new($"Enter Bypass Mode?={bypass};Conveyor Length={length}");

    public static void Answer(params MessageDialogResult[] answers)
    {
        foreach (var answer in answers)
            DialogCoordinator.Instance.Answer(answer);
    }

    public void SetSensors(int registerPort, int eventPort)
    {
        Controller.SetInputPort(IODeviceType.Register, 0, registerPort);
        Controller.SetInputPort(IODeviceType.Event, 0, eventPort);
    }

    /// <summary>
    /// Single throws if the id is absent or appears twice; the command receives a null parameter.
    /// </summary>
    public void RunToolbarItem(string id) => Toolbar.Single(item => item.Id == id).Command.Execute(null);

    /// <summary>
    /// The condition is checked first, then polled every 20 ms; if it is still false after 5 s,
    /// TimeoutException is thrown.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("The flow did not reach the expected state");
            await Task.Delay(20);
        }
    }
}
