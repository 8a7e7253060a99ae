/*
 * Holds the results of one lashing calculation: accelerations, forces, the tipping moment, and
 * capacities for each side and end with their status texts and messages. It also holds the tables
 * behind those results. PositionCorrectionDefinition supplies position correction values through a
 * power curve and a table of anchors. Collections and strings start empty rather than null.
 */
using System.Collections.Generic;

namespace LanriLor.Models.Lashing
{
    public sealed class LashingSnapshot
    {
        /// <summary>
        /// One shared instance is returned on every access, and its setters are public, so any
        /// change made to it is seen by every user of Empty.
        /// </summary>
        public static LashingSnapshot Empty { get; } = new();

        public double SpeedLengthCorrection { get; set; }
        public double BeamOverGm { get; set; }
        public double TransverseAcceleration { get; set; }
        public double VerticalAcceleration { get; set; }
        public double LongitudinalAcceleration { get; set; }
        public double TransverseForce { get; set; }
        public double LongitudinalForce { get; set; }
        public double TippingMoment { get; set; }
        public double TransverseCapacityPort { get; set; }
        public double TransverseCapacityStarboard { get; set; }
        public double LongitudinalCapacityForward { get; set; }
        public double LongitudinalCapacityAft { get; set; }
        public double TippingCapacityPort { get; set; }
        public double TippingCapacityStarboard { get; set; }
        /// <summary>
        /// Messages and every status string start empty rather than null.
        /// </summary>
        public IReadOnlyList<string> Messages { get; set; } = [];
        public string SelectedCalculationMethodLabel { get; set; } = string.Empty;
        public string TransverseCapacityPortStatus { get; set; } = string.Empty;
        public string TransverseCapacityStarboardStatus { get; set; } = string.Empty;
        public string LongitudinalCapacityForwardStatus { get; set; } = string.Empty;
        public string LongitudinalCapacityAftStatus { get; set; } = string.Empty;
        public string TippingCapacityPortStatus { get; set; } = string.Empty;
        public string TippingCapacityStarboardStatus { get; set; } = string.Empty;
        public string ExcludedLashingSummary { get; set; } = string.Empty;
        public IReadOnlyList<AccelerationTableRow> AccelerationRows { get; set; } = [];
        public IReadOnlyList<AccelerationTableRow> VerticalAccelerationRows { get; set; } = [];
        public IReadOnlyList<LashingCalculationRow> CalculationRows { get; set; } = [];
        public IReadOnlyList<CapacityBreakdownRow> CapacityBreakdowns { get; set; } = [];
    }

    /// <summary>
    /// Gives a correction value for each integer step. Steps up to 6 come from a power curve, 7 to
    /// 12 from the anchor table, and 13 and above are fixed at 1.0.
    /// </summary>
    public sealed class PositionCorrectionDefinition
    {
        private readonly IReadOnlyDictionary<int, double> _anchors;

        public PositionCorrectionDefinition(double factor, double exponent, IReadOnlyDictionary<int, double> anchors)
        {
            Factor = factor;
            Exponent = exponent;
            // A null anchor table becomes an empty dictionary, so steps 7 to 12 then all give 1.0.
            _anchors = anchors ?? new Dictionary<int, double>();
        }

        public double Factor { get; }
        public double Exponent { get; }

        /// <summary>
        /// Computes Factor * ratio^Exponent; e.g. Factor 2 and Exponent 0.5 with ratio 4 give 4.
        /// </summary>
        public double Power(double ratio) => Factor * System.Math.Pow(ratio, Exponent);

        /// <summary>
        /// Steps 6 and below, including zero and negatives, use Power(step); steps 7 to 12 use
        /// their anchor, falling back to 1.0 when absent; steps 13 and above return 1.0.
        /// </summary>
        public double Anchor(int step)
        {
            if (step <= 6)
            {
                return Power(step);
            }

            if (step >= 13)
            {
                return 1.0;
            }

            return _anchors.TryGetValue(step, out var value) ? value : 1.0;
        }
    }
}
