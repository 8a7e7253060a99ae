/*
 * Pairs an integer value with a label. A null label becomes an empty string.
 */
namespace LanriLor.Models.Lashing
{
    public sealed class LashingChoice(int value, string label)
    {
        public int Value { get; } = value;
        public string Label { get; } = label ?? string.Empty;
    }
}
