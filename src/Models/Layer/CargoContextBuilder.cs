/*
 * Fluent builder that collects the eleven layer numbers for a CargoContext. Each With method
 * stores its value and returns the same builder, so calls can be chained in any order. A later
 * call for the same layer overwrites the earlier one. Build puts -1 in place of any layer that was
 * never set.
 */
namespace LanriLor.Models.Layer
{
    public sealed class CargoContextBuilder
    {
        /// <summary>
        /// Nullable fields keep "never set" apart from every real value, including 0, until Build
        /// replaces null with -1.
        /// </summary>
        private int? _cargoLayer;
        private int? _boxLayer;
        private int? _hatchLayer;
        private int? _topViewLayer;
        private int? _sideViewLayer;
        private int? _aftViewLayer;
        private int? _polLayer;
        private int? _podLayer;
        private int? _refLayer;
        private int? _detailTextLayer;
        private int? _modelTextLayer;

        public CargoContextBuilder WithCargoLayer(int value)
        {
            _cargoLayer = value;
            return this;
        }

        public CargoContextBuilder WithBoxLayer(int value)
        {
            _boxLayer = value;
            return this;
        }

        public CargoContextBuilder WithHatchLayer(int value)
        {
            _hatchLayer = value;
            return this;
        }

        public CargoContextBuilder WithTopViewLayer(int value)
        {
            _topViewLayer = value;
            return this;
        }

        public CargoContextBuilder WithSideViewLayer(int value)
        {
            _sideViewLayer = value;
            return this;
        }

        public CargoContextBuilder WithAftViewLayer(int value)
        {
            _aftViewLayer = value;
            return this;
        }

        public CargoContextBuilder WithPolLayer(int value)
        {
            _polLayer = value;
            return this;
        }

        public CargoContextBuilder WithPodLayer(int value)
        {
            _podLayer = value;
            return this;
        }

        public CargoContextBuilder WithRefLayer(int value)
        {
            _refLayer = value;
            return this;
        }

        public CargoContextBuilder WithDetailTextLayer(int value)
        {
            _detailTextLayer = value;
            return this;
        }

        public CargoContextBuilder WithModelTextLayer(int value)
        {
            _modelTextLayer = value;
            return this;
        }

        /// <summary>
        /// Arguments are positional and must match the CargoContext constructor order. Build does
        /// not clear the fields, so a second call returns a new context with the same values. For
        /// example, if only WithCargoLayer(3) was called, the result has CargoLayer 3 and -1 for
        /// the other ten layers.
        /// </summary>
        public CargoContext Build() => new(
            _cargoLayer ?? -1,
            _boxLayer ?? -1,
            _hatchLayer ?? -1,
            _topViewLayer ?? -1,
            _sideViewLayer ?? -1,
            _aftViewLayer ?? -1,
            _polLayer ?? -1,
            _podLayer ?? -1,
            _refLayer ?? -1,
            _detailTextLayer ?? -1,
            _modelTextLayer ?? -1);
    }
}
