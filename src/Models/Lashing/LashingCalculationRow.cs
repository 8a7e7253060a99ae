/*
 * Mutable record for one lashing in a calculation: its number, maximum securing load, angles,
 * horizontal distance, lever arm, the Advanced factor and Cs, and the Alternative Fx, Fy and Cs.
 * The four string properties start as empty strings rather than null.
 */
namespace LanriLor.Models.Lashing
{
    public sealed class LashingCalculationRow
    {
        public int Number { get; set; }
        public double MaxSecuringLoad { get; set; }
        public double VerticalAngle { get; set; }
        public double HorizontalAngle { get; set; }
        public double HorizontalDistance { get; set; }
        public double AdjustedAngle { get; set; }
        public double LeverArm { get; set; }
        public double AdvancedFactor { get; set; }
        public double AdvancedCs { get; set; }
        public double AlternativeFx { get; set; }
        public double AlternativeFy { get; set; }
        public double AlternativeCs { get; set; }
        public string TransverseDirection { get; set; } = string.Empty;
        public string LongitudinalDirection { get; set; } = string.Empty;
        public string ExcludedFromTipping { get; set; } = string.Empty;
        public string HighBeta { get; set; } = string.Empty;
    }
}
