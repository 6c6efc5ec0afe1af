using IDEA.CommonModels.Interfaces;

namespace HUD725FlashFunc.Helpers;

public static class FlashBypassHelper
{
    /// <summary>
    /// Model parameter column read to decide bypass; SendF1Request reads it too.
    /// </summary>
    public static string ColumnName = "Enter Bypass Mode?";

    // returns true or false, if we should update the PGMs or not
    public static bool ShouldUpdateProgrammers(ITEModelDataProvider modelProvider)
    {
        // True means bypass is off, so programmers get updated.
        return !modelProvider.ReadModelParameters<bool>(ColumnName);
    }
}
