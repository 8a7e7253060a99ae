/*
 * Holds one labelled row that pairs an Advanced value with an Alternative value.
 */
namespace LanriLor.Models.Lashing
{
    public sealed class CapacityBreakdownRow
    {
        public string Label { get; set; } = string.Empty;
        public double Advanced { get; set; }
        public double Alternative { get; set; }
    }
}
