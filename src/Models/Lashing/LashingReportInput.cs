/*
 * Groups the values a lashing report calculation takes in. One object holds the inputs for each
 * lashing, one holds the ship and cargo inputs for the whole report, and one holds the choice
 * lists and acceleration tables used as reference data. Every list property starts empty rather
 * than null.
 */
using System.Collections.Generic;

namespace LanriLor.Models.Lashing
{
    /// <summary>
    /// One lashing's inputs: its number, maximum securing load, two angles, a horizontal distance,
    /// and the side and end it acts toward.
    /// </summary>
    public sealed class LashingInputData
    {
        public int Number { get; set; }
        public double MaxSecuringLoad { get; set; }
        public double VerticalAngle { get; set; }
        public double HorizontalAngle { get; set; }
        public double HorizontalDistance { get; set; }
        public LashingTransverseDirection TransverseDirection { get; set; }
        public LashingLongitudinalDirection LongitudinalDirection { get; set; }
    }

    /// <summary>
    /// The whole report's inputs; Lashings holds one entry per lashing taken into the calculation.
    /// </summary>
    public sealed class LashingReportInput
    {
        public LashingCalculationMethod SelectedCalculationMethod { get; set; }
        /// <summary>
        /// The two selected positions are plain integers, unlike the method, which is held as an
        /// enum.
        /// </summary>
        public int SelectedVerticalPosition { get; set; }
        public int SelectedLongitudinalPosition { get; set; }
        public double Lpp { get; set; }
        public double Beam { get; set; }
        public double Speed { get; set; }
        public double Gm { get; set; }
        public double CargoMass { get; set; }
        public double Friction { get; set; }
        public double WindExposedAreaTransverse { get; set; }
        public double WindExposedAreaLongitudinal { get; set; }
        public double SeaExposedAreaTransverse { get; set; }
        public double SeaExposedAreaLongitudinal { get; set; }
        public double TippingLeverArm { get; set; }
        public double StabilityLeverArm { get; set; }
        /// <summary>
        /// Defaults to an empty list, so a report with no lashings can be iterated without a null
        /// check unless a caller assigns null.
        /// </summary>
        public IReadOnlyList<LashingInputData> Lashings { get; set; } = [];
    }

    public sealed class LashingReportReferenceData
    {
        public IReadOnlyList<LashingChoice> CalculationMethods { get; set; } = [];
        public IReadOnlyList<LashingChoice> VerticalPositions { get; set; } = [];
        public IReadOnlyList<LashingChoice> LongitudinalPositions { get; set; } = [];
        public IReadOnlyList<LashingChoice> TransverseDirections { get; set; } = [];
        public IReadOnlyList<LashingChoice> LongitudinalDirections { get; set; } = [];
        /// <summary>
        /// The transverse base accelerations form a table of rows, while the longitudinal and
        /// vertical ones are single lists.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<double>> BaseTransverseAccelerations { get; set; } = [];
        public IReadOnlyList<double> BaseLongitudinalAccelerations { get; set; } = [];
        public IReadOnlyList<double> BaseVerticalAccelerations { get; set; } = [];
        public IReadOnlyList<PositionCorrectionDefinition> PositionCorrections { get; set; } = [];
    }
}
