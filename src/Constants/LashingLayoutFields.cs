/*
 * Builds dotted key strings for the lashing layout from fixed prefixes. Input keys start with
 * Input. followed by a group such as Vessel., Cargo. or Lashing., while result keys start with
 * Result. alone. The fixed keys are compile-time constants, and the lashing keys take a row number
 * so each lashing row gets its own set. Keeping every key here lets writers and readers of the
 * layout share one spelling.
 */
namespace LanriLor.Constants
{
    public static class LashingLayoutFields
    {
        /// <summary>
        /// Each prefix ends in a dot, so joining them yields a dotted path; for example Input +
        /// Vessel + "Lpp" gives Input.Vessel.Lpp.
        /// </summary>
        private const string Input = "Input.";
        private const string Result = "Result.";
        private const string Cargo = "Cargo.";
        private const string Lashing = "Lashing.";
        private const string Vessel = "Vessel.";

        public const string VesselType = Input + Vessel + "Type";
        public const string VesselLpp = Input + Vessel + "Lpp";
        public const string VesselBeam = Input + Vessel + "Beam";
        public const string VesselSpeed = Input + Vessel + "Speed";
        public const string VesselGm = Input + Vessel + "Gm";

        public const string CargoName = Input + Cargo + "Name";
        public const string CargoMass = Input + Cargo + "Mass";
        /// <summary>
        /// Friction, the lever arms, the method and the positions sit in the cargo group like the
        /// name and mass, giving for example Input.Cargo.Friction.
        /// </summary>
        public const string Friction = Input + Cargo + "Friction";
        public const string WindExposedAreaTransverse = Input + Cargo + "WindExposedAreaTransverse";
        public const string WindExposedAreaLongitudinal = Input + Cargo + "WindExposedAreaLongitudinal";
        public const string SeaExposedAreaTransverse = Input + Cargo + "SeaExposedAreaTransverse";
        public const string SeaExposedAreaLongitudinal = Input + Cargo + "SeaExposedAreaLongitudinal";
        public const string TippingLeverArm = Input + Cargo + "TippingLeverArm";
        public const string StabilityLeverArm = Input + Cargo + "StabilityLeverArm";
        public const string CalculationMethod = Input + Cargo + "CalculationMethod";
        public const string VerticalPosition = Input + Cargo + "VerticalPosition";
        public const string LongitudinalPosition = Input + Cargo + "LongitudinalPosition";

        /// <summary>
        /// Result keys skip any group, for example Result.ActualTransverseForce.
        /// </summary>
        public const string ActualTransverseForce = Result + "ActualTransverseForce";
        public const string ActualLongitudinalForce = Result + "ActualLongitudinalForce";
        public const string ActualTippingMoment = Result + "ActualTippingMoment";

        /// <summary>
        /// Each capacity key has a matching key with Status appended, for example
        /// Result.TransverseCapacityPort and Result.TransverseCapacityPortStatus.
        /// </summary>
        public const string TransverseCapacityPort = Result + "TransverseCapacityPort";
        public const string TransverseCapacityPortStatus = Result + "TransverseCapacityPortStatus";
        public const string TransverseCapacityStarboard = Result + "TransverseCapacityStarboard";
        public const string TransverseCapacityStarboardStatus = Result + "TransverseCapacityStarboardStatus";

        public const string LongitudinalCapacityForward = Result + "LongitudinalCapacityForward";
        public const string LongitudinalCapacityForwardStatus = Result + "LongitudinalCapacityForwardStatus";
        public const string LongitudinalCapacityAft = Result + "LongitudinalCapacityAft";
        public const string LongitudinalCapacityAftStatus = Result + "LongitudinalCapacityAftStatus";

        public const string TippingCapacityPort = Result + "TippingCapacityPort";
        public const string TippingCapacityPortStatus = Result + "TippingCapacityPortStatus";
        public const string TippingCapacityStarboard = Result + "TippingCapacityStarboard";
        public const string TippingCapacityStarboardStatus = Result + "TippingCapacityStarboardStatus";

        public const string TransverseAcceleration = Result + "TransverseAcceleration";
        public const string VerticalAcceleration = Result + "VerticalAcceleration";
        public const string LongitudinalAcceleration = Result + "LongitudinalAcceleration";
        public const string WarningMessage = Result + "WarningMessage";

        /// <summary>
        /// The row number is written as given with no check, so row 3 gives Input.Lashing.Row3.MSL,
        /// and row 0 or a negative number still yields a key such as Input.Lashing.Row-1.MSL.
        /// </summary>
        public static string LashingMaxSecuringLoad(int rowNumber) =>
            $"{Input}{Lashing}Row{rowNumber}.MSL";

        public static string LashingVerticalAngle(int rowNumber) =>
            $"{Input}{Lashing}Row{rowNumber}.Alpha";

        public static string LashingHorizontalAngle(int rowNumber) =>
            $"{Input}{Lashing}Row{rowNumber}.Beta";

        public static string LashingHorizontalDistance(int rowNumber) =>
            $"{Input}{Lashing}Row{rowNumber}.Distance";

        /// <summary>
        /// The six row keys differ only in their last part, so all keys of one row share the prefix
        /// Input.Lashing.RowN.
        /// </summary>
        public static string LashingTransverseDirection(int rowNumber) =>
            $"{Input}{Lashing}Row{rowNumber}.TransverseDirection";

        public static string LashingLongitudinalDirection(int rowNumber) =>
            $"{Input}{Lashing}Row{rowNumber}.LongitudinalDirection";
    }
}
