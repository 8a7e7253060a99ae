/*
 * Abstract observable base for cargo masses. It holds identity, document, type, text fields,
 * weight, dimensions, local and world centres of gravity and an onboard flag, and each property
 * raises PropertyChanged through ModelBase.SetProperty. The OnPropertyChanged override adds
 * derived notifications. A change to Length, Width or Height also announces Area and Volume. A
 * change to WorldCog recomputes Loaded by checking the object against the vessel's min and max
 * points in the Rhino document.
 */
using LanriLor.Constants;
using LanriLor.Models.Cargo;
using LanriLor.Utilities;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;

namespace LanriLor.Models
{
    public abstract class Mass : ModelBase
    {
        private RhinoDoc _doc;
        private Guid _id;
        private CargoType _cargoType;
        private string? _items;
        private string? _description;
        private string? _blockName;
        private double _weight;
        private double _length;
        private double _width;
        private double _height;
        private Point3d _localCog;
        private bool _loaded;
        private Point3d _worldCog;

        public RhinoDoc Doc { get => _doc; set => SetProperty(ref _doc, value); }
        public Guid Id { get => _id; set => SetProperty(ref _id, value); }
        public CargoType CargoType { get => _cargoType; set => SetProperty(ref _cargoType, value); }
        public string? Items { get => _items; set => SetProperty(ref _items, value); }
        public string? Description { get => _description; set => SetProperty(ref _description, value); }
        public string? BlockName { get => _blockName; set => SetProperty(ref _blockName, value); }
        public double Weight { get => _weight; set => SetProperty(ref _weight, value); }
        public double Length { get => _length; set => SetProperty(ref _length, value); }
        public double Width { get => _width; set => SetProperty(ref _width, value); }
        public double Height { get => _height; set => SetProperty(ref _height, value); }
        public Point3d LocalCog { get => _localCog; set => SetProperty(ref _localCog, value); }
        public bool Loaded { get => _loaded; set => SetProperty(ref _loaded, value); }
        public Point3d WorldCog { get => _worldCog; set => SetProperty(ref _worldCog, value); }

        /// <summary>
        /// Area and Volume have no backing fields and are computed on every read. Bindings learn
        /// that they changed only through RecalculateAreaAndVolume. For example, dimensions 2 x 3 x
        /// 4 give Area 6 and Volume 24.
        /// </summary>
        public double Area => Length * Width;
        public double Volume => Length * Width * Height;

        /// <summary>
        /// The base notification is raised first, so listeners see the changed property before the
        /// derived ones. The Area and Volume notifications re-enter this method but match no case,
        /// so they do not recurse.
        /// </summary>
        protected override void OnPropertyChanged(string? propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            switch (propertyName)
            {
                case nameof(Length):
                case nameof(Width):
                case nameof(Height):
                    RecalculateAreaAndVolume();
                    break;
                case nameof(WorldCog):
                    RecalculateLoaded();
                    break;
            }
        }

        private void RecalculateAreaAndVolume()
        {
            OnPropertyChanged(nameof(Area));
            OnPropertyChanged(nameof(Volume));
        }

        /// <summary>
        /// Needs Doc and Id set first. If Doc is still null, the lookup throws; the error is caught
        /// and logged, and Loaded keeps its previous value. Loaded is notified only when the
        /// computed result differs from the current value.
        /// </summary>
        private void RecalculateLoaded()
        {
            bool loaded;
            try
            {
                DocumentUtils.GetVesselMinMaxPointCoordinate(_doc, out var min, out var max);
                loaded = _doc.Objects.FindId(Id).ValidateObjectsOnboard(min, max, WorldCog);
            }
            catch (Exception e)
            {
                Logger.Error("Mass initialized error!", e, true);
                return;
            }

            if (_loaded == loaded) return;
            _loaded = loaded;
            OnPropertyChanged(nameof(Loaded));
        }
    }
}
