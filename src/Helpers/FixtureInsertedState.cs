/*
 * Sensor result for the lower and upper fixtures, where true means inserted.
 */
namespace HUD725FlashFunc.Helpers
{
    public record FixtureInsertedState(bool LowerState, bool UpperState);
}
