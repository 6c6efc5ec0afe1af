/*
 * Holds fixture check switches and connector delays as a bindable record that SettingsManager
 * stores under NodeName; FixtureSettingsViewModel loads and saves it. Every setter goes through
 * SetProperty, and JsonDefaultValue gives each property its default for the JsonAdvConverter
 * serializer: every check flag and the buzzer default to enabled, and both connector delays
 * default to 500.
 */
using System.Text.Json.Serialization;

using IDEA.MVVM;
using IDEA.Settings.Attributes;
using IDEA.Settings.Serialization;

namespace HUD725FlashFunc.Settings;

[JsonConverter(typeof(JsonAdvConverter))]
public record AppFixtureSettings : BindableRecordBase
{
    /// <summary>
    /// Key shared by GetNode and SetNode in FixtureSettingsViewModel; if it changes, loads and
    /// saves address a different node than before.
    /// </summary>
    public const string NodeName = "fixtureSettings";

    private bool _checkClamps;

    [JsonDefaultValue(true)]
    public bool CheckClamps
    {
        get => _checkClamps;
        set => SetProperty(ref _checkClamps, value);
    }

    private bool _checkFixtures;

    [JsonDefaultValue(true)]
    public bool CheckFixtures
    {
        get => _checkFixtures;
        set => SetProperty(ref _checkFixtures, value);
    }

    private bool _buzzerEnabled;

    [JsonDefaultValue(true)]
    public bool BuzzerEnabled {
        get => _buzzerEnabled;
        set => SetProperty(ref _buzzerEnabled, value);
    }

    private int _connectorInsertDelay;

    [JsonDefaultValue(500)]
    public int ConnectorInsertDelay
    {
        get => _connectorInsertDelay;
        set => SetProperty(ref _connectorInsertDelay, value);
    }

    private int _connectorRemoveDelay;

    [JsonDefaultValue(500)]
    public int ConnectorRemoveDelay
    {
        get => _connectorRemoveDelay;
        set => SetProperty(ref _connectorRemoveDelay, value);
    }

    private bool _changeFixtureChecksEnabled;

    [JsonDefaultValue(true)]
    public bool ChangeFixtureChecksEnabled
    {
        get => _changeFixtureChecksEnabled;
        set => SetProperty(ref _changeFixtureChecksEnabled, value);
    }

    private bool _checkFixtureID;

    [JsonDefaultValue(true)]
    public bool CheckFixtureId
    {
        get => _checkFixtureID;
        set => SetProperty(ref _checkFixtureID, value);
    }
}
