using HUD725FlashFunc.Settings;
using IDEA.CommonModels.Settings;
using IDEA.Settings.Builder;
using IDEA.Settings.Builder.Extensions;
using IDEA.Settings.Manager;

namespace HUD725FlashFunc.Extensions;

public static class SettingsManagerExtensions
{
    /// <summary>
    /// Gets the conveyor settings from the settings manager.
    /// </summary>
    public static AppConveyorSettings GetConveyorSettings(this SettingsManager settingsManager)
    {
        // Node keys must match the settings file; a missing node can come back null, which
        // OpenConveyorToSafeDistance checks.
        return settingsManager.GetNode<AppConveyorSettings>(AppConveyorSettings.NodeName);
    }

    /// <summary>
    /// Gets the fixture settings from the settings manager.
    /// </summary>
    public static AppFixtureSettings GetFixtureSettings(this SettingsManager settingsManager)
    {
        // Callers read properties on this result without a null check.
        return settingsManager.GetNode<AppFixtureSettings>(AppFixtureSettings.NodeName);
    }
}
