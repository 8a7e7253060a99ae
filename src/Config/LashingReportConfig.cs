/*
 * Mutable data shapes that the lashing report JSON is deserialized into. Each list and string
 * starts empty rather than null. LashingReportConfigProvider.Validate ties the acceleration and
 * correction table sizes to the counts of the position choice lists. It also requires the default
 * selections and direction codes to name existing choice values.
 */
namespace LanriLor.Config
{
    using System.Collections.Generic;

    public sealed class LashingReportConfig
    {
        /// <summary>
        /// Each choice list must be non-empty; its Value codes are what Defaults and the default
        /// lashing rows refer to.
        /// </summary>
        public List<LashingChoiceConfig> CalculationMethods { get; set; } = new List<LashingChoiceConfig>();
        public List<LashingChoiceConfig> VerticalPositions { get; set; } = new List<LashingChoiceConfig>();
        public List<LashingChoiceConfig> LongitudinalPositions { get; set; } = new List<LashingChoiceConfig>();
        public List<LashingChoiceConfig> TransverseDirections { get; set; } = new List<LashingChoiceConfig>();
        public List<LashingChoiceConfig> LongitudinalDirections { get; set; } = new List<LashingChoiceConfig>();
        /// <summary>
        /// Holds one row per vertical position, each with one value per longitudinal position. For
        /// example, 3 vertical and 4 longitudinal choices require 3 rows of 4 values.
        /// </summary>
        public List<List<double>> BaseTransverseAccelerations { get; set; } = new List<List<double>>();
        /// <summary>
        /// Must have exactly one value per vertical position.
        /// </summary>
        public List<double> BaseLongitudinalAccelerations { get; set; } = new List<double>();
        /// <summary>
        /// Must have exactly one value per longitudinal position.
        /// </summary>
        public List<double> BaseVerticalAccelerations { get; set; } = new List<double>();
        /// <summary>
        /// Must have exactly one entry per vertical position.
        /// </summary>
        public List<PositionCorrectionConfig> PositionCorrections { get; set; } = new List<PositionCorrectionConfig>();
        public LashingDefaultConfig Defaults { get; set; } = new LashingDefaultConfig();
    }

    /// <summary>
    /// The integer code plus display text of one selectable choice; Value is matched by equality
    /// when defaults are validated.
    /// </summary>
    public sealed class LashingChoiceConfig
    {
        public int Value { get; set; }
        public string Label { get; set; } = string.Empty;
    }

    public sealed class PositionCorrectionConfig
    {
        public Dictionary<int, double> Anchors { get; set; } = new Dictionary<int, double>();
        public double Factor { get; set; }
        public double Exponent { get; set; }
    }

    public sealed class LashingDefaultConfig
    {
        public double Lpp { get; set; }
        public double Beam { get; set; }
        public double Speed { get; set; }
        public double Gm { get; set; }
        public string VesselName { get; set; } = string.Empty;
        public string VesselId { get; set; } = string.Empty;
        public string CargoName { get; set; } = string.Empty;
        public double CargoMass { get; set; }
        public double Friction { get; set; }
        public double WindExposedAreaTransverse { get; set; }
        public double WindExposedAreaLongitudinal { get; set; }
        public double SeaExposedAreaTransverse { get; set; }
        public double SeaExposedAreaLongitudinal { get; set; }
        public double TippingLeverArm { get; set; }
        public double StabilityLeverArm { get; set; }
        /// <summary>
        /// These three must each equal the Value of some entry in the matching choice list.
        /// </summary>
        public int SelectedCalculationMethod { get; set; }
        public int SelectedVerticalPosition { get; set; }
        public int SelectedLongitudinalPosition { get; set; }
        /// <summary>
        /// Must contain at least one row for the provider to accept the configuration.
        /// </summary>
        public List<LashingInputDefaultConfig> Lashings { get; set; } = new List<LashingInputDefaultConfig>();
    }

    public sealed class LashingInputDefaultConfig
    {
        public int Number { get; set; }
        /// <summary>
        /// Nullable, so a default row may leave these values unset.
        /// </summary>
        public double? MaxSecuringLoad { get; set; }
        public double? VerticalAngle { get; set; }
        public double? HorizontalAngle { get; set; }
        public double? HorizontalDistance { get; set; }
        /// <summary>
        /// Both codes must match a Value in TransverseDirections and LongitudinalDirections
        /// respectively.
        /// </summary>
        public int TransverseDirectionCode { get; set; }
        public int LongitudinalDirectionCode { get; set; }
    }
}
