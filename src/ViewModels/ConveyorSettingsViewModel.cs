/*
 * Settings page for the conveyor node. LoadDataTask copies the stored AppConveyorSettings into a
 * bindable property for the view to edit, and SaveDataTask writes that same instance back under
 * NodeName. Both run synchronously and return completed tasks.
 */
using HUD725FlashFunc.Properties;
using HUD725FlashFunc.Settings;

using IDEA.Settings.Manager;
using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.App.Services;

namespace HUD725FlashFunc.ViewModels;

public class ConveyorSettingsViewModel : SettingsViewModelBase
{
    #region Properties

    private AppConveyorSettings? _appConveyorSettings;
    public AppConveyorSettings? AppConveyorSettings
    {
        get => _appConveyorSettings;
        set => SetProperty(ref _appConveyorSettings, value);
    }

    #endregion

    #region Constructor

    public ConveyorSettingsViewModel(SettingsService settingsService)
        : base(Resource.Conveyor, settingsService)
    {
    }

    #endregion

    #region Overrides

    public override Task LoadDataTask()
    {
        AppConveyorSettings = SettingsManager.Instance.GetNode<AppConveyorSettings>(AppConveyorSettings.NodeName);

        return Task.CompletedTask;
    }

    public override Task SaveDataTask()
    {
        // Stores the instance placed in the property by LoadDataTask, so changes made to that
        // instance are what get saved.
        SettingsManager.Instance.SetNode(AppConveyorSettings.NodeName, AppConveyorSettings);
        return Task.CompletedTask;
    }

    #endregion
}
