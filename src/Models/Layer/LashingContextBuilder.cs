/*
 * Fluent builder for LashingContext. It keeps each layer number in a nullable field and returns
 * itself so calls can be chained. Build puts -1 in place of any value that was never set.
 */
namespace LanriLor.Models.Layer
{
    public sealed class LashingContextBuilder
    {
        private int? _cargoLayer;
        private int? _lashingSystem;
        private int? _lashLine;

        public LashingContextBuilder WithCargoLayer(int value)
        {
            _cargoLayer = value;
            return this;
        }

        public LashingContextBuilder WithLashingSystem(int value)
        {
            _lashingSystem = value;
            return this;
        }

        /// <summary>
        /// Sets the single LashLine value, despite the plural name. A repeat call overwrites the
        /// earlier value.
        /// </summary>
        public LashingContextBuilder WithLashLines(int value)
        {
            _lashLine = value;
            return this;
        }

        public LashingContext Build() => new(
            _cargoLayer ?? -1,
            _lashingSystem ?? -1,
            _lashLine ?? -1);
    }
}
