/*
 * Lets the user pick whether cargo objects in the Rhino document are grouped by loading port,
 * destination port or reference, and moves each cargo object onto a sub-layer named after that
 * value. The three port lists are built once in the constructor from the data provider, and each
 * port takes its colour from an existing layer under Cargo::POL, Cargo::POD or Cargo::Ref.
 * Changing SelectedColorBy swaps which list the Ports collection shows. Picking a colour writes it
 * to both the Port and its layer. Applying the choice sets the state of the three root layers and
 * then reassigns the layer of every cargo object found in the document.
 */
using LanriLor.Constants;
using LanriLor.Models;
using LanriLor.Models.Cargo;
using LanriLor.Models.Journey;
using LanriLor.Utilities;
using LanriLor.Utilities.CargoUtils;
using LanriLor.UI.Services;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;

namespace LanriLor.UI.ViewModels
{
    public sealed class CargoConfigurationViewModel : ModelBase
    {
        private readonly RhinoDoc _doc;
        private readonly DataProvider _dataProvider;
        private readonly List<Port> _polPorts;
        private readonly List<Port> _podPorts;
        private readonly List<Port> _refPorts;

        /// <summary>
        /// Read through the provider on each access, so applying the choice uses whatever
        /// collection the provider holds at that moment.
        /// </summary>
        private ObservableCollection<SpecialCargo> Cargos => _dataProvider.Cargos;

        public ObservableCollection<Port> Ports { get; } = new();

        public IReadOnlyList<ColorBy> ColorByOptions { get; } =
            Enum.GetValues(typeof(ColorBy)).Cast<ColorBy>().ToList();

        private ColorBy _selectedColorBy;
        public ColorBy SelectedColorBy
        {
            get => _selectedColorBy;
            set
            {
                // When SetProperty reports no change, the port table is not rebuilt and the
                // command state is not re-evaluated.
                if (!SetProperty(ref _selectedColorBy, value))
                    return;
                // The table is rebuilt before the command state is updated, and the command is
                // enabled only for a basis other than Undefined.
                RefreshPortTable();
                (ApplyColorByCommand as RelayCommand)?.UpdateCanExecute();
            }
        }

        public ICommand ApplyColorByCommand { get; }
        public ICommand PickColorCommand { get; }

        public CargoConfigurationViewModel(RhinoDoc doc, DataProvider dataProvider)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _dataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));

            // These lists are copies taken here, so they hold the port names as they are at
            // construction.
            _polPorts = BuildPorts(_dataProvider.PortOfLoading);
            _podPorts = BuildPorts(_dataProvider.PortOfDes);
            _refPorts = BuildPorts(_dataProvider.PortRef);

            // A port whose layer is missing under its root gets no colour, rather than a default
            // one.
            FillPortColors(_polPorts, "Cargo::POL");
            FillPortColors(_podPorts, "Cargo::POD");
            FillPortColors(_refPorts, "Cargo::Ref");

            ApplyColorByCommand = new RelayCommand(
                () => ApplyColorByExecute(),
                () => SelectedColorBy != ColorBy.Undefined);

            PickColorCommand = new RelayCommand<Port>(port => PickColorExecute(port));

            //Set the initial active layer
            ColorBy activeLayer = CargoUtilities.FindActiveCargoLayer(_doc);
            // Setting the property rather than the field runs RefreshPortTable and updates the
            // command's enabled state for the document's current basis.
            SelectedColorBy = activeLayer;            
        }

        /// <summary>
        /// Drops null, empty and literal "All" names and duplicates, keeping first-seen order. For
        /// example, ["A","All","","A","B"] gives ports A and B.
        /// </summary>
        private static List<Port> BuildPorts(IEnumerable<string> names)
            => names
                .Where(n => !string.IsNullOrEmpty(n) && !"All".Equals(n))
                .Distinct()
                .Select(name => new Port(name))
                .ToList();

        private void FillPortColors(List<Port> ports, string rootLayerPath)
        {
            foreach (Port port in ports)
            {
                // The port's layer path is the root, then "::", then the port name, so port "A"
                // under "Cargo::POL" looks up "Cargo::POL::A". Only the RGB channels are copied.
                Layer layer = LayerUtils.FindLayerByFullPath(_doc, rootLayerPath + "::" + port.Name, out _);
                if (layer is null)
                    port.SetNoColor();
                else
                    port.SetColor(Color.FromRgb(layer.Color.R, layer.Color.G, layer.Color.B));
            }
        }


        private void RefreshPortTable()
        {
            // Ports is get-only, so it is cleared and refilled rather than replaced. Undefined
            // leaves it empty.
            Ports.Clear();
            IEnumerable<Port> source = SelectedColorBy switch
            {
                ColorBy.Pol       => _polPorts,
                ColorBy.Pod       => _podPorts,
                ColorBy.Reference => _refPorts,
                _                 => Array.Empty<Port>()
            };
            // The same Port instances are shared with the private lists, so a colour picked in the
            // table is still there after switching basis away and back.
            foreach (Port p in source)
                Ports.Add(p);
            Logger.Debug($"RefreshPortTable: {SelectedColorBy}, count={Ports.Count}");
        }

        private void PickColorExecute(Port port)
        {
            // A null command parameter does nothing.
            if (port == null) return;

            using System.Windows.Forms.ColorDialog dialog = new System.Windows.Forms.ColorDialog();

            dialog.FullOpen = true;
            dialog.AnyColor = true;

            //pre-select current colour
            if (port.HasColor && port.Color is SolidColorBrush colorBrush)
            {
                // Only RGB is carried over, because the dialog uses System.Drawing colours and the
                // port uses WPF colours.
                Color c = colorBrush.Color;
                dialog.Color = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
            }

            // Cancelling leaves both the port and its layer unchanged.
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            Color wpfColor = Color.FromRgb(
                dialog.Color.R,
                dialog.Color.G,
                dialog.Color.B);

            // The port is recoloured first; if its layer is not found, only the port changes.
            port.SetColor(wpfColor);
            UpdateLayerColorOnDocument(port, wpfColor);
        }

        private void UpdateLayerColorOnDocument(Port port, Color wpfColor)
        {
            // The root follows the current basis, which matches the list the picked port came
            // from, because Ports shows only that list.
            string rootLayer = SelectedColorBy switch
            {
                ColorBy.Pol       => "Cargo::POL",
                ColorBy.Pod       => "Cargo::POD",
                ColorBy.Reference => "Cargo::Ref",
                _                 => null
            };
            if (rootLayer is null) return;

            Layer portLayer = LayerUtils.FindLayerByFullPath(
                _doc, rootLayer + "::" + port.Name, out _);
            // No layer is created here, unlike ApplyColorByExecute, which passes createIfMissing.
            if (portLayer is null) return;

            portLayer.Color = System.Drawing.Color.FromArgb(
                wpfColor.R, wpfColor.G, wpfColor.B);

            // Modify writes the recoloured layer back into the document's layer table at its
            // index, and Redraw then shows the new colour.
            _doc.Layers.Modify(portLayer, portLayer.Index, quiet: true);
            _doc.Views.Redraw();
        }

        private void ApplyColorByExecute()
        {
            if (SelectedColorBy == ColorBy.Undefined)
                return;

            // Root layer state is set before any lookup, so it changes even if the root layer
            // turns out to be missing below.
            SetRootLayerState(SelectedColorBy);

            string rootFullPath = SelectedColorBy switch
            {
                ColorBy.Pol       => "Cargo::POL",
                ColorBy.Pod       => "Cargo::POD",
                ColorBy.Reference => "Cargo::Ref",
                _                 => null
            };
            if (rootFullPath == null)
                return;

            Layer rootLayer = LayerUtils.FindLayerByFullPath(_doc, rootFullPath, out _);
            if (rootLayer is null)
            {
                Logger.Error("ApplyColorByExecute: root layer not found: " + rootFullPath, null, true);
                return;
            }

            // moved counts reassigned objects. skipped counts objects not in the document, blank
            // port names, layers that could not be made and failed modifications. Objects already
            // on their target layer count in neither.
            int moved = 0, skipped = 0;
            foreach (SpecialCargo cargo in Cargos)
            {
                var obj = _doc.Objects.FindId(cargo.Id);
                if (obj == null) { skipped++; continue; }

                string portName = GetPortName(cargo, SelectedColorBy);
                if (string.IsNullOrWhiteSpace(portName)) { skipped++; continue; }

                // The target path is built from the root's FullPath and is created on demand, so a
                // cargo whose port is not in the lists still gets a layer.
                Layer targetLayer = LayerUtils.FindLayerByFullPath(
                    _doc,
                    rootLayer.FullPath + "::" + portName,
                    createIfMissing: true
                );
                if (targetLayer is null) { skipped++; continue; }

                // Objects already on the right layer are left untouched.
                if (obj.Attributes.LayerIndex == targetLayer.Index)
                    continue;

                // The attributes are edited on a duplicate and applied through ModifyAttributes,
                // which reports success or failure.
                var attrs = obj.Attributes.Duplicate();
                attrs.LayerIndex = targetLayer.Index;
                if (_doc.Objects.ModifyAttributes(obj, attrs, quiet: true))
                    moved++;
                else
                    skipped++;
            }
            _doc.Views.Redraw();
            Logger.Info($"ApplyColorBy={SelectedColorBy}, moved={moved}, skipped={skipped}", showInRhino: true);
        }

        /// <summary>
        /// A null port object yields null, which the caller counts as skipped.
        /// </summary>
        private static string GetPortName(SpecialCargo cargo, ColorBy basis) => basis switch
        {
            ColorBy.Pol       => cargo.PortOfLoading?.Name,
            ColorBy.Pod       => cargo.PortOfDestination?.Name,
            ColorBy.Reference => cargo.Reference,
            _                 => null
        };        

        private void SetRootLayerState(ColorBy active)
        {
            var polLayer = LayerUtils.FindLayerByFullPath(_doc, "Cargo::POL", out _);
            var podLayer = LayerUtils.FindLayerByFullPath(_doc, "Cargo::POD", out _);
            var refLayer = LayerUtils.FindLayerByFullPath(_doc, "Cargo::Ref", out _);

            // The flag is true only for the root that matches the active basis, and false for the
            // other two.
            LayerUtils.ApplyLayerAttributes(_doc, polLayer, active == ColorBy.Pol);
            LayerUtils.ApplyLayerAttributes(_doc, podLayer, active == ColorBy.Pod);
            LayerUtils.ApplyLayerAttributes(_doc, refLayer, active == ColorBy.Reference);
        }
    }
}
