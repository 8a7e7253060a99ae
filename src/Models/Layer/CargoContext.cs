/*
 * Immutable bundle of eleven integer layer numbers, one each for cargo, box, hatch, the top, side
 * and aft views, Pol, Pod, Ref, detail text and model text. When an instance comes from
 * CargoContextBuilder, -1 marks a layer that was never given a value.
 */
namespace LanriLor.Models.Layer
{
    public sealed class CargoContext
    {
        /// <summary>
        /// Parameters follow the same order as the properties. The builder passes its values by
        /// position, so reordering these parameters would silently swap layers.
        /// </summary>
        public CargoContext(
            int cargoLayer,
            int boxLayer,
            int hatchLayer,
            int topViewLayer,
            int sideViewLayer,
            int aftViewLayer,
            int polLayer,
            int podLayer,
            int refLayer,
            int detailTextLayer,
            int modelTextLayer)
        {
            CargoLayer = cargoLayer;
            BoxLayer = boxLayer;
            HatchLayer = hatchLayer;
            TopViewLayer = topViewLayer;
            SideViewLayer = sideViewLayer;
            AftViewLayer = aftViewLayer;
            PolLayer = polLayer;
            PodLayer = podLayer;
            RefLayer = refLayer;
            DetailTextLayer = detailTextLayer;
            ModelTextLayer = modelTextLayer;
        }

        public int CargoLayer { get; }
        public int BoxLayer { get; }
        public int HatchLayer { get; }
        public int TopViewLayer { get; }
        public int SideViewLayer { get; }
        public int AftViewLayer { get; }
        public int PolLayer { get; }
        public int PodLayer { get; }
        public int RefLayer { get; }
        public int DetailTextLayer { get; }
        public int ModelTextLayer { get; }
    }
}
