/*
 * Immutable set of three integer layer numbers: cargo layer, lashing system and lash line.
 * LashingContextBuilder fills any one that was not set with -1.
 */
namespace LanriLor.Models.Layer
{
    public sealed class LashingContext
    {
        public LashingContext(
            int cargoLayer,
            int lashingSystem,
            int lashLine)
        {
            CargoLayer = cargoLayer;
            LashingSystem = lashingSystem;
            LashLine = lashLine;
        }

        public int CargoLayer { get; }
        public int LashingSystem { get; }
        public int LashLine { get; }
    }
}
