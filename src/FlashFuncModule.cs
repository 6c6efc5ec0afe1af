/*
 * Wires the flash plug-in into the host. Initialize makes FlashScriptChanger the host's script
 * changer and creates the test sequence handler. It also registers the fixture settings hook, the
 * conveyor and fixture settings pages, and a fixture-change toolbar item. OnMainWindowLoaded adds
 * the conveyor window's toolbar item and merges the settings templates into the WPF application's
 * resources. Because it uses Application.Current, it needs a running WPF application.
 */
using System.Windows;
using AppliedMotionManager.Conveyor.Services;
using HUD725FlashFunc.Helpers;
using HUD725FlashFunc.ScriptChanger;
using HUD725FlashFunc.SequenceHandlers;
using HUD725FlashFunc.SettingsHooks;
using HUD725FlashFunc.ViewModels;
using IDEA.Hardware.Interfaces;
using IDEA.MVVM.Regions.Toolbars;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.Core.Services;

namespace HUD725FlashFunc;

/// <summary>
/// The plug-in's start: the test executive creates it with its services and the dialog owner, and
/// calls Initialize, then OnMainWindowLoaded once its main window exists.
/// </summary>
public class FlashFuncModule(
    IStateMachine stateMachine,
    ConveyorService conveyorService,
    BarcodeService barcodeService,
    ScriptLoaderService scriptLoaderService,
    TestManagerService testManagerService,
    IScriptChangerService scriptChangerService,
    SettingsService settingsService,
    ToolbarRegion toolbarRegion,
    object owner)
{
    public void Initialize()
    {
        scriptChangerService.ScriptChanger = new FlashScriptChanger(conveyorService, barcodeService);
        new FlashFuncTestSequenceHandler(testManagerService, stateMachine, barcodeService,
            scriptLoaderService, scriptChangerService, owner);

        settingsService.AddHook(new FlashFuncFixtureSettingsHook(stateMachine));
        settingsService.AddPage(new ConveyorSettingsViewModel(settingsService));
        settingsService.AddPage(new FixtureSettingsViewModel(settingsService));

        // The helper shares the script loader, the conveyor and the state machine with the handler
        // created above, and the toolbar item uses it.
        var fixtureChangeHelper = new FixtureChangeHelper(scriptLoaderService, conveyorService, stateMachine);
        toolbarRegion.Add(new FixtureChangeToolbarItem(fixtureChangeHelper, owner).GetToolbarItemModel());
    }

    public void OnMainWindowLoaded()
    {
        toolbarRegion.Add(new ConveyorWindowHelper(stateMachine, owner).GetToolbarItemModel());
        Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/HUD725FlashFunc;component/Views/SettingsTemplates.xaml")
        });
    }
}
