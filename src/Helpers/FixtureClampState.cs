/*
 * Holds the lower and upper fixture clamp states as a value record.
 */
namespace HUD725FlashFunc.Helpers;

public record FixtureClampState( bool LowerState, bool UpperState );
