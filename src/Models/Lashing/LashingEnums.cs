/*
 * Lashing direction and calculation method enums. Each starts at 1, so a default of 0 matches no
 * named member, and None is an explicit choice.
 */
namespace LanriLor.Models.Lashing;

public enum LashingLongitudinalDirection
{
    None = 1,
    Forward = 2,
    Aft = 3
}

public enum LashingTransverseDirection
{
    None = 1,
    Port = 2,
    Starboard = 3
}

public enum LashingAdvancedDirection
{
    None = 1,
    Port = 2,
    Starboard = 3,
    Forward = 4,
    Aft = 5
}

public enum LashingCalculationMethod
{
    Advanced = 1,
    Alternative = 2
}
