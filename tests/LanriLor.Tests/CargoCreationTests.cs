using ClosedXML.Excel;
using LanriLor.Constants;
using LanriLor.Models.Cargo;
using LanriLor.UI.ViewModels;
using LanriLor.Utilities;
using LanriLor.Utilities.CargoUtils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static LanriLor.Tests.TestDocument;

namespace LanriLor.Tests
{
    public class CargoCreationTests
    {
        /// <summary>The entry CreateCargoViewModel.ExecuteCreateCommand builds from a filled form
        /// (a 4 x 2 x 2 m box, colour by reference as the view model falls back to).</summary>
        private static CargoCreateUpdateDto Form(string items = "Crate A", CargoType type = CargoType.Standard) => new CargoCreateUpdateDto
        {
            CargoType = type, Items = items, PortOfLoading = "Bremen", PortOfDestination = "Houston", Reference = "Bremen-Houston",
            Stackable = "Yes", DeckOption = "Deck", Weight = 12, Length = 4, Width = 2, Height = 2, LocalCog = new Point3d(2, 1, 1),
            ColorPreference = ColorBy.Reference, TextMode = CargoTextMode.ItemsOnly,
            TowerOdSmall = type == CargoType.TowerSection ? 1.5 : null, TowerOdLarge = type == CargoType.TowerSection ? 2 : null,
            TowerAddToLengthEachSide = type == CargoType.TowerSection ? 0.5 : null,
            TowerFrameHeight = type == CargoType.TowerSection ? 0.3 : null, TowerFrameWidth = type == CargoType.TowerSection ? 1.2 : null
        };

        private static (bool, Guid, string) Create(RhinoDoc doc, CargoCreateUpdateDto dto) =>
            CargoBuilderService.Create(doc, dto, CargoUtilities.GetDefaultTransformStarboardPosition(doc), false);

        private static InstanceObject[] Cargo(RhinoDoc doc) =>
            doc.Objects.OfType<InstanceObject>().Where(o => o.Attributes.GetUserString("Items") != null).ToArray();

        private static BoundingBox Bounds(RhinoObject o) => RhinoObjectUtils.GetWorldBoundingBox(o, Transform.Identity, true);

        [Theory]
        [InlineData(CargoType.Standard)]
        [InlineData(CargoType.Pipe)]
        [InlineData(CargoType.TowerSection)]
        public void CreateAddsOneDefinitionAndOneInstanceWithTheCargoText(CargoType type)
        {
            var doc = Deck("");
            var definitions = doc.InstanceDefinitions.Count();
            var (ok, id, error) = Create(doc, Form(type: type));

            Assert.True(ok, error);
            var cargo = Assert.Single(Cargo(doc));
            Assert.Equal(id, cargo.Id);
            Assert.Equal(definitions + 1, doc.InstanceDefinitions.Count());
            Assert.Equal("Crate A", cargo.InstanceDefinition.Name);
            Assert.Equal("Cargo::Ref::Bremen-Houston", doc.Layers[cargo.Attributes.LayerIndex].FullPath);
            var expected = new Dictionary<string, string>
            {
                ["Items"] = "Crate A", ["POL"] = "Bremen", ["POD"] = "Houston", ["Ref"] = "Bremen-Houston", ["Stackable"] = "Yes",
                ["Deckoption"] = "Deck", ["Weight"] = "12", ["Length"] = "4", ["Width"] = "2", ["Height"] = "2", ["Area"] = "8.00",
                ["Volume"] = "16.00", ["Cog"] = "2,1,1", ["CargoType"] = type.ToString()
            };
            if (type == CargoType.TowerSection)
            {
                expected["OdSmall"] = "1.5"; expected["OdLarge"] = "2"; expected["AddToLengthEachSide"] = "0.5";
                expected["FrameHeight"] = "0.3"; expected["FrameWidth"] = "1.2";
            }
            Assert.All(expected, e => Assert.Equal(e.Value, cargo.Attributes.GetUserString(e.Key)));

            // Off the starboard side (Ship_MinPoint y -6000, pushed 30000 out) on the working deck at 0.
            var box = Bounds(cargo);
            Assert.Equal(new Point3d(0, -24000, 0), Round(box.Min));
            if (type != CargoType.TowerSection) Assert.Equal(new Point3d(4000, -22000, 2000), Round(box.Max));
            // The item name on the top (detail text) and on both long sides (model text).
            var labels = cargo.InstanceDefinition.GetObjects().Where(o => o.Attributes.Name == General.CargoLabelName).ToList();
            Assert.Equal(new[] { "Cargo::Detailtext", "Cargo::Modeltext", "Cargo::Modeltext" },
                         labels.Select(l => doc.Layers[l.Attributes.LayerIndex].FullPath));
            Assert.All(labels, l => Assert.Equal("Crate A", ((TextEntity)l.Geometry).PlainText));

            // The saved document holds the new cargo.
            doc.SaveAs(doc.Path);
            var saved = Assert.Single(Cargo(RhinoDoc.OpenFile(doc.Path)));
            Assert.Equal(("Crate A", box.Max), (saved.InstanceDefinition.Name, Bounds(saved).Max));
        }

        [Fact]
        public void CreateFromALinkedBlockFileTakesItsSizeAndForceScaleResizesIt()
        {
            var doc = Deck("");
            var file = Path.Combine(Path.GetTempPath(), $"lanrilor-block-{Guid.NewGuid():N}.3dm");
            File.WriteAllText(file, """{ "objects": [ { "layer": "Parts", "geometry": { "type": "box", "min": [100,200,0], "max": [3100,1200,1500] } } ] }""");
            var dto = Form("Generator");
            dto.BlockSourcePath = file; dto.Length = dto.Width = dto.Height = null;

            var (ok, id, error) = Create(doc, dto);
            Assert.True(ok, error);
            var cargo = (InstanceObject)doc.Objects.FindId(id);
            Assert.Equal(("3", "1", "1.5"), (cargo.GetString("Length"), cargo.GetString("Width"), cargo.GetString("Height")));
            Assert.Equal(Box(0, -24000, 0, 3000, -23000, 1500), RoundBox(Bounds(cargo)));
            Assert.Equal(file, BlockUtils.GetOriginalLocation(doc, id));

            // A second cargo of the same file reuses the linked definition; force scale sizes it as asked.
            var scaled = Form("Generator");
            scaled.BlockSourcePath = file; scaled.ForceScale = true;
            (ok, id, error) = Create(doc, scaled);
            Assert.True(ok, error);
            Assert.Equal(Box(0, -24000, 0, 4000, -22000, 2000), RoundBox(Bounds(doc.Objects.FindId(id))));
            Assert.Equal("Generator_1", doc.Objects.FindId(id).GetString("Items"));
            Assert.Single(doc.InstanceDefinitions, d => d.SourceArchive == file);
        }

        [Fact]
        public void UpdateChangesTheDefinitionAndTheTextOfEveryCopy()
        {
            var doc = Deck("");
            var (_, id, _) = Create(doc, Form());
            var copy = doc.Objects.AddInstanceObject(((InstanceObject)doc.Objects.FindId(id)).InstanceDefinition.Index, Transform.Translation(0, 10000, 0));

            var edited = Form("Crate B");
            edited.Length = 6; edited.Stackable = "No"; edited.ColorPreference = ColorBy.Pol;
            var (ok, error) = CargoBuilderService.Update(doc, id, edited, false);

            Assert.True(ok, error);
            foreach (var cargo in new[] { doc.Objects.FindId(id), doc.Objects.FindId(copy) })
            {
                Assert.Equal(("Crate B", "6", "No", "12.00"), (cargo.GetString("Items"), cargo.GetString("Length"), cargo.GetString("Stackable"), cargo.GetString("Area")));
                Assert.Equal("Cargo::POL::Bremen", doc.Layers[cargo.Attributes.LayerIndex].FullPath);
            }
            Assert.Equal(6000, Math.Round(Bounds(doc.Objects.FindId(id)).Max.X));
        }

        private static BoundingBox Box(double x0, double y0, double z0, double x1, double y1, double z1) => new BoundingBox(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1));
        private static Point3d Round(Point3d p) => new Point3d(Math.Round(p.X, 3), Math.Round(p.Y, 3), Math.Round(p.Z, 3));
        private static BoundingBox RoundBox(BoundingBox b) => new BoundingBox(Round(b.Min), Round(b.Max));
    }
}
