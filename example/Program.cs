// The test executive's part: creates the host's services over the stand-ins in stubs/, starts the
// plug-in through FlashFuncModule, then reads the operator's commands, one a line (see README.md).
using System.Globalization;
using AppliedMotionManager.Conveyor.Services;
using AppliedMotionManager.Devices;
using AppliedMotionManager.Services;
using HUD725FlashFunc;
using HUD725FlashFunc.ViewModels;
using IDEA.CommonModels;
using IDEA.CommonModels.Enums;
using IDEA.Hardware.Devices.Jupiter;
using IDEA.Hardware.Services;
using IDEA.MVVM.Regions.Toolbars;
using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.Core.Services;
using IDEA.TestExecutive.DB;
using MahApps.Metro.Controls.Dialogs;
using Serilog;

// Sets up console logging, registers one connected and enabled conveyor servo, and builds the
// plug-in over the host's services, then turns each input line into a command. Commands that wait
// on the plug-in (startup, change, settings, save, cancel) run as async flows, so the loop keeps
// reading while a flow waits for a dialog answer. Those answers come from later yes, no or ok
// lines. At the end of the input the program waits until FlowContext counts no running flow.
Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Console().CreateLogger();

var controller = new JupiterController();
var stateMachine = new StateMachine(controller);
var appliedMotion = new AppliedMotionService();
// ConveyorService takes the first device of this service from DeviceServiceManager. The servo must
// be connected and enabled, or MoveToPosition throws, so it is registered before any command can
// move the conveyor.
appliedMotion.DevCollection.Add(new AppliedMotionControllerBase { IsConnected = true, IsEnabled = true });
DeviceServiceManager.Instance.AddService(appliedMotion);

// The same object goes to ConveyorService and to the plug-in as the dialog owner.
var owner = new object();
var scriptChangerService = new ScriptChangerService();
var scriptLoaderService = new ScriptLoaderService();
var settingsService = new SettingsService();
var toolbar = new ToolbarRegion();
// Initialize sets scriptChangerService.ScriptChanger, which the startup and change commands
// dereference with "!". OnMainWindowLoaded is not called, so the toolbar holds only the items that
// Initialize adds.
new FlashFuncModule(stateMachine, new ConveyorService(owner), new BarcodeService(), scriptLoaderService,
    new TestManagerService(4), scriptChangerService, settingsService, toolbar, owner).Initialize();

// Every flow is an async void method started under this context, which counts the running ones.
var flows = new FlowContext();
// Each async void method calls OperationStarted and OperationCompleted on the current context, so
// this must be set before the first Run for Idle to count the flows.
SynchronizationContext.SetSynchronizationContext(flows);
// An empty text gives a model with no columns, so reading any column throws until a model line
// sets one.
var model = new ModelDataProvider("");

while (Console.ReadLine() is { } line)
{
    // Empty entries are dropped, so a line of only spaces is skipped and repeated spaces do not
    // shift the arguments.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;

    try
    {
        switch (words[0])
        {
            case "model":
                // The whole line is used, not words, so column names keep their spaces. For
                // example, "model Conveyor Length=250" is trimmed and cut after its first 5
                // characters, which gives " Conveyor Length=250", and ModelDataProvider trims each
                // pair.
                model = new ModelDataProvider(line.Trim()["model".Length..]);
                break;
            case "startup":
                Run(() => scriptChangerService.ScriptChanger!.ConfigureTesterOnStartup(stateMachine, model));
                break;
            case "change":
                Run(() => scriptChangerService.ScriptChanger!.ConfigureTesterOnModelChanged(stateMachine, model));
                break;
            case "signal":
                // Acts as if the controller sent the signal on nest 0. "signal 0x10" raises signal
                // 16.
                stateMachine.RaiseCustomSignal(0, (uint)Number(words[1]));
                break;
            case "script":
                scriptLoaderService.Load(new Script(words[1]));
                break;
            case "toolbar":
                // First throws when no item has this id, and the catch below prints that.
                toolbar.First(item => item.Id == words[1]).Command.Execute(null);
                break;
            case "input":
                controller.SetInputPort(Enum.Parse<IODeviceType>(words[1], true), Number(words[2]), Number(words[3]));
                break;
            // This guarded case must stay above the plain "ram" case, which would otherwise also
            // take writes. "ram 0x20 7" writes 7 to address 32.
            case "ram" when words.Length > 2:
                stateMachine.WriteMemory(Number(words[1]), (uint)Number(words[2]));
                break;
            case "ram":
                Console.WriteLine($"RAM {words[1]} = {stateMachine.ReadMemory(Number(words[1]))}");
                break;
            case "settings":
                Run(async () =>
                {
                    await settingsService.OpenAsync();
                    foreach (var page in settingsService.Pages)
                        Console.WriteLine($"{page.Title}: {SettingsOf(page)}");
                });
                break;
            case "set":
                // GetProperty matches the property name with case. Pages whose SettingsOf is null
                // are skipped by "?.". Only the object in memory changes until save runs the
                // pages' SaveDataTask and the hooks.
                var settings = settingsService.Pages.Select(SettingsOf)
                    .FirstOrDefault(s => s?.GetType().GetProperty(words[1]) != null);
                if (settings == null)
                {
                    Console.WriteLine($"no open settings page has {words[1]}");
                    break;
                }

                var property = settings.GetType().GetProperty(words[1])!;
                // Parsing is culture-invariant, so "set Speed 1.5" reads 1.5 whatever the
                // machine's culture.
                property.SetValue(settings, Convert.ChangeType(words[2], property.PropertyType, CultureInfo.InvariantCulture));
                break;
            case "save":
                Run(settingsService.SaveAsync);
                break;
            case "cancel":
                Run(settingsService.CancelAsync);
                break;
            case "yes" or "ok":
                // Answers the dialog that is waiting, or else is kept for the next dialog that
                // opens.
                DialogCoordinator.Instance.Answer(MessageDialogResult.Affirmative);
                break;
            case "no":
                DialogCoordinator.Instance.Answer(MessageDialogResult.Negative);
                break;
            default:
                Console.WriteLine($"unknown command: {line}");
                break;
        }
    }
    catch (Exception e)
    {
        // Catches failures of the direct commands, such as a missing argument or a bad number. Run
        // catches and logs the failures of flows itself.
        Console.WriteLine($"{line}: {e.Message}");
    }
}

// End of the input: wait for the flows, unless one waits for an answer that can no longer come.
while (!flows.Idle)
{
    // No more answers can arrive after the end of the input, so a waiting dialog would keep the
    // loop polling forever.
    if (DialogCoordinator.Instance.IsWaitingForAnswer)
    {
        Console.WriteLine("a dialog waits for an answer that the input does not give");
        break;
    }

    Thread.Sleep(50);
}

return;

// The method is async void so that FlowContext counts it. The try keeps an exception from leaving
// the method, because an async void method would rethrow it through the context and the thread
// pool, which ends the process.
static async void Run(Func<Task> flow)
{
    try
    {
        await flow();
    }
    catch (Exception e)
    {
        Log.Error(e, "The flow failed");
    }
}

// "0x" in either case means hex: "0x1F" gives 31, and "0xFFFFFFFF" gives -1, which the (uint)
// casts turn back into 4294967295. Any other text is parsed as invariant decimal.
static int Number(string text) => text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
    ? Convert.ToInt32(text[2..], 16)
    : int.Parse(text, CultureInfo.InvariantCulture);

// Picks each known page's settings object; any other page gives null.
static object? SettingsOf(SettingsViewModelBase page) => page switch
{
    ConveyorSettingsViewModel conveyor => conveyor.AppConveyorSettings,
    FixtureSettingsViewModel fixture => fixture.AppFixtureSettings,
    _ => null
};

/// <summary>
/// Flows finish on thread-pool threads while the main thread polls Idle, so the counter is changed
/// with Interlocked and read with Volatile.
/// </summary>
internal class FlowContext : SynchronizationContext
{
    private int _running;

    public bool Idle => Volatile.Read(ref _running) == 0;

    public override void OperationStarted() => Interlocked.Increment(ref _running);

    public override void OperationCompleted() => Interlocked.Decrement(ref _running);
}
