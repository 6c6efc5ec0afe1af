/*
 * Holds conveyor timing and length settings as a bindable record that SettingsManager stores under
 * NodeName. Every setter goes through SetProperty, and each property declares its default with
 * JsonDefaultValue for the JsonAdvConverter serializer. CustomConveyorUtilities reads
 * MinConveyorLength to validate target lengths. ConveyorWindowViewModel reads ConveyorBaseLength
 * to convert between servo position and conveyor length. ConveyorSettingsViewModel loads and saves
 * the whole node.
 */
using IDEA.MVVM;
using IDEA.Settings.Attributes;
using IDEA.Settings.Serialization;
using System.Text.Json.Serialization;

namespace HUD725FlashFunc.Settings;

[JsonConverter(typeof(JsonAdvConverter))]
public record AppConveyorSettings : BindableRecordBase
{
    /// <summary>
    /// Key passed to GetNode and SetNode; readers and the settings page must use the same key to
    /// see the same values.
    /// </summary>
    public const string NodeName = "conveyorSettings";

    private int _delayBeforeBarcodeRead;
    [JsonDefaultValue(1000)]
    public int DelayBeforeBarcodeRead
    {
        get => _delayBeforeBarcodeRead;
        set => SetProperty(ref _delayBeforeBarcodeRead, value);
    }

    private int _conveyorOnDelay;

    [JsonDefaultValue(500)]
    public int ConveyorOnDelay
    {
        get => _conveyorOnDelay;
        set => SetProperty(ref _conveyorOnDelay, value);
    }

    private int _conveyorStartPulse;

    [JsonDefaultValue(250)]
    public int ConveyorStartPulse
    {
        get => _conveyorStartPulse;
        set => SetProperty(ref _conveyorStartPulse, value);
    }

    private double _fixtureChangeConveyorLength;

    [JsonDefaultValue(300d)]
    public double FixtureChangeConveyorLength
    {
        get => _fixtureChangeConveyorLength;
        set => SetProperty(ref _fixtureChangeConveyorLength, value);
    }

    private int _exitTimeout;

    [JsonDefaultValue(1000)]
    public int ExitTimeout
    {
        get => _exitTimeout;
        set => SetProperty(ref _exitTimeout, value);
    }

    private double _conveyorBaseLength;

    /// <summary>
    /// Reference that lengths are measured from: with the default 300, a requested length of 270
    /// becomes servo position 30.
    /// </summary>
    [JsonDefaultValue(300d)]
    public double ConveyorBaseLength
    {
        get => _conveyorBaseLength;
        set => SetProperty(ref _conveyorBaseLength, value);
    }

    private int _minConveyorLength;

    [JsonDefaultValue(5)]
    public int MinConveyorLength
    {
        get => _minConveyorLength;
        set => SetProperty(ref _minConveyorLength, value);
    }
}
