/*
 * Checks whether a requested conveyor length meets the minimum stored in the conveyor settings.
 * The provider and model overloads reduce their input to a single length and pass it to the double
 * overload. That overload does the comparison, logs both values and returns an error text through
 * the out parameter.
 */
using AppliedMotionManager.Conveyor.Services;
using AppliedMotionManager.Models;

using HUD725FlashFunc.Properties;
using HUD725FlashFunc.Settings;

using IDEA.CommonModels.Interfaces;
using IDEA.Settings.Manager;

using Serilog;

namespace HUD725FlashFunc.Utilities;

public class CustomConveyorUtilities
{
    public static bool IsValidConveyorLength(ConveyorTargetLengthProvider provider, out string? errMessage)
    {
        // UseTEProvider chooses whether the length comes from the fixed DistanceInMillimeters or
        // from the model data provider via ConveyorService.
        if (!provider.UseTEProvider)
            return IsValidConveyorLength(provider.DistanceInMillimeters, out errMessage);

        return IsValidConveyorLength(provider.TEDataProvider, out errMessage);
    }

    public static bool IsValidConveyorLength(ITEModelDataProvider modelProvider, out string? errMessage)
    {
        return IsValidConveyorLength(ConveyorService.GetConveyorLengthForModel(modelProvider), out errMessage);
    }

    public static bool IsValidConveyorLength(double targetLength, out string? errMessage)
    {
        errMessage = null;

        try
        {
            var settings = SettingsManager.Instance.GetNode<AppConveyorSettings>(AppConveyorSettings.NodeName);
            double minLength = settings.MinConveyorLength;

            Log.Debug("Min open length is {MinLength}. Target Length: {TargetLength}", minLength, targetLength);

            // A length equal to the minimum passes: with the default 5, a target of 5 returns true
            // and 4.9 returns false.
            if (targetLength < minLength)
            {
                Log.Debug("Min open length condition NOT met.");
                errMessage = Resource.ConveyorOutOfRangeLength ?? "";
                return false;
            }

            Log.Debug("Min open length condition met.");
            return true;
        }
        catch (Exception e)
        {
            // Any failure, such as reading the settings node, is reported as an invalid length
            // with a generic message instead of being thrown.
            Log.Error(e, "An error occurred validating conveyor length.");
            errMessage = Resource.SeeOutputDetailsMessage;
            return false;
        }
    }
}
