/*
 * Settings page for the fixture node, titled "Fixture". LoadDataTask fetches AppFixtureSettings
 * into a bindable property, and SaveDataTask stores that instance back under the same NodeName;
 * both run synchronously.
 */
using HUD725FlashFunc.Settings;
using HUD725FlashFunc.Extensions;

using IDEA.Settings.Manager;
using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.App.Services;
using IDEA.Settings.Attributes;

namespace HUD725FlashFunc.ViewModels;

public class FixtureSettingsViewModel : SettingsViewModelBase
{
    #region Properties

    private AppFixtureSettings? _appfixtureSettings;
    public AppFixtureSettings? AppFixtureSettings
    {
        get => _appfixtureSettings;
        set => SetProperty(ref _appfixtureSettings, value);
    }

    #endregion

    #region Constructor

    public FixtureSettingsViewModel(SettingsService settingsService)
        : base("Fixture", settingsService)
    {
    }

    #endregion

    #region Overrides

    public override Task LoadDataTask()
    {
        AppFixtureSettings = SettingsManager.Instance.GetNode<AppFixtureSettings>(AppFixtureSettings.NodeName);

        return Task.CompletedTask;
    }

    public override Task SaveDataTask()
    {
        // Saves the instance that LoadDataTask put in the property, so changes made to that
        // instance through the page are what get stored.
        SettingsManager.Instance.SetNode(AppFixtureSettings.NodeName, AppFixtureSettings);

        return Task.CompletedTask;
    }

    #endregion
}
