/*
 * Acts on the settings dialog lifecycle only on save: OnSettingsSaved calls UpdateRamSettings on
 * the state machine given to the constructor. Opening and canceling complete at once without side
 * effects.
 */
using HUD725FlashFunc.Extensions;

using IDEA.Hardware.Interfaces;
using IDEA.Settings.Interfaces;

namespace HUD725FlashFunc.SettingsHooks;

public class FlashFuncFixtureSettingsHook : ISettingsHook
{
    public FlashFuncFixtureSettingsHook(IStateMachine stateMachine)
    {
        _stateMachine = stateMachine;
    }

    public Task OnSettingsCanceled()
    {
        return Task.CompletedTask;
    }

    public Task OnSettingsOpened()
    {
        return Task.CompletedTask;
    }

    public Task OnSettingsSaved()
    {
        _stateMachine.UpdateRamSettings();

        return Task.CompletedTask;
    }

    private IStateMachine _stateMachine;
}
