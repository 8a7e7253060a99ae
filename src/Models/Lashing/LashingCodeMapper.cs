using LanriLor.Constants;

namespace LanriLor.Models.Lashing
{
    public static class LashingCodeMapper
    {
        /// <summary>
        /// Turns stored integer codes into lashing enums. Every unknown code falls back to a
        /// default value instead of failing.
        /// </summary>
        public static LashingCalculationMethod ToCalculationMethod(int value) =>
            value == 2 ? LashingCalculationMethod.Alternative : LashingCalculationMethod.Advanced;

        public static LashingTransverseDirection ToTransverseDirection(int value) => value switch
        {
            2 => LashingTransverseDirection.Port,
            3 => LashingTransverseDirection.Starboard,
            _ => LashingTransverseDirection.None,
        };

        public static LashingLongitudinalDirection ToLongitudinalDirection(int value) => value switch
        {
            2 => LashingLongitudinalDirection.Forward,
            3 => LashingLongitudinalDirection.Aft,
            _ => LashingLongitudinalDirection.None,
        };
    }
}
