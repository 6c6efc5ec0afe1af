/*
 * A script changer that adds this tester's flash-function configuration to the nest and
 * multi-scanner base behaviour, both at startup and on model change.
 */
using HUD725FlashFunc.Helpers;
using IDEA.Hardware.Interfaces;
using IDEA.TestExecutive.App.ScriptChanger;
using IDEA.TestExecutive.Core.Interfaces;
using System.Threading.Tasks;
using AppliedMotionManager.Conveyor.Services;
using IDEA.CommonModels.Interfaces;
using Serilog;

namespace HUD725FlashFunc.ScriptChanger;

public class FlashScriptChanger(ConveyorService conveyorService, IBarcodeService barcodeService): ScriptChangerSyncNestMultiScanner(barcodeService)
{
    public override async Task ConfigureTesterOnStartup(IStateMachine stateMachine, ITEModelDataProvider modelProvider)
    {
        // The tester-specific setup completes before the base configuration starts; only the
        // model-change path also receives the conveyor service.
        await FlashFuncUtils.ConfigureTesterOnStartup(stateMachine, modelProvider);
        await base.ConfigureTesterOnStartup(stateMachine, modelProvider);
    }

    public override async Task ConfigureTesterOnModelChanged(IStateMachine stateMachine, ITEModelDataProvider modelProvider)
    {
        await FlashFuncUtils.ConfigureTesterOnModelChanged(stateMachine, modelProvider, conveyorService);
        await base.ConfigureTesterOnModelChanged(stateMachine, modelProvider);
    }
}
