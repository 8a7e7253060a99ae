/*
 * Holds one labelled row of an acceleration table: eleven optional values in columns L0 to L100
 * and an optional longitudinal acceleration. FromValues fills the columns by position from a list
 * and leaves a column null when the list has no item at its index.
 */
namespace LanriLor.Models.Lashing
{
    public sealed class AccelerationTableRow
    {
        public string RowLabel { get; set; } = string.Empty;
        public double? L0 { get; set; }
        public double? L10 { get; set; }
        public double? L20 { get; set; }
        public double? L30 { get; set; }
        public double? L40 { get; set; }
        public double? L50 { get; set; }
        public double? L60 { get; set; }
        public double? L70 { get; set; }
        public double? L80 { get; set; }
        public double? L90 { get; set; }
        public double? L100 { get; set; }
        public double? LongitudinalAcceleration { get; set; }

        /// <summary>
        /// Index 0 maps to L0 and index 10 maps to L100. Items past index 10 are ignored. For
        /// example, a list of four values fills L0 to L30 and leaves L40 to L100 null.
        /// </summary>
        public static AccelerationTableRow FromValues(string rowLabel, IReadOnlyList<double> values, double? longitudinalAcceleration = null)
        {
            return new AccelerationTableRow
            {
                RowLabel = rowLabel,
                L0 = GetValue(values, 0),
                L10 = GetValue(values, 1),
                L20 = GetValue(values, 2),
                L30 = GetValue(values, 3),
                L40 = GetValue(values, 4),
                L50 = GetValue(values, 5),
                L60 = GetValue(values, 6),
                L70 = GetValue(values, 7),
                L80 = GetValue(values, 8),
                L90 = GetValue(values, 9),
                L100 = GetValue(values, 10),
                LongitudinalAcceleration = longitudinalAcceleration
            };
        }

        /// <summary>
        /// Returns null instead of throwing when the list is null or too short. This lets a short
        /// or missing list still build a row.
        /// </summary>
        private static double? GetValue(IReadOnlyList<double> values, int index)
        {
            if (values == null || index < 0 || index >= values.Count)
            {
                return null;
            }

            return values[index];
        }
    }
}
