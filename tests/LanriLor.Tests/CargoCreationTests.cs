/*
 * Checks cargo creation, update, validation and packing-list import on a deck document from
 * TestDocument.Deck. Form gives a complete, valid entry that each test edits, and Create places it
 * at the default starboard position. Cargo picks out the placed cargo by its Items user text.
 * Sizes are in metres on the form and in millimetres in the model, so a 4 m length spans 4000
 * units. The import tests either write real .xlsx files with ClosedXML into the temp folder or
 * build PackingListPreviewData directly.
 */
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

        /// <summary>
        /// Every creation goes to the default starboard place, which is worked out from the
        /// document's Ship_MinPoint string.
        /// </summary>
        private static (bool, Guid, string) Create(RhinoDoc doc, CargoCreateUpdateDto dto) =>
            CargoBuilderService.Create(doc, dto, CargoUtilities.GetDefaultTransformStarboardPosition(doc), false);

        /// <summary>
        /// Only instances that carry Items user text count as cargo, so other block instances in
        /// the document are left out.
        /// </summary>
        private static InstanceObject[] Cargo(RhinoDoc doc) =>
            doc.Objects.OfType<InstanceObject>().Where(o => o.Attributes.GetUserString("Items") != null).ToArray();

        /// <summary>
        /// World box of the placed instance, with no extra transform.
        /// </summary>
        private static BoundingBox Bounds(RhinoObject o) => RhinoObjectUtils.GetWorldBoundingBox(o, Transform.Identity, true);

        [Theory]
        [InlineData(CargoType.Standard)]
        [InlineData(CargoType.Pipe)]
        [InlineData(CargoType.TowerSection)]
        public void CreateAddsOneDefinitionAndOneInstanceWithTheCargoText(CargoType type)
        {
            var doc = Deck("");
            // Definitions already present are counted first, so the check covers only the new one.
            var definitions = doc.InstanceDefinitions.Count();
            var (ok, id, error) = Create(doc, Form(type: type));

            Assert.True(ok, error);
            var cargo = Assert.Single(Cargo(doc));
            Assert.Equal(id, cargo.Id);
            Assert.Equal(definitions + 1, doc.InstanceDefinitions.Count());
            Assert.Equal("Crate A", cargo.InstanceDefinition.Name);
            Assert.Equal("Cargo::Ref::Bremen-Houston", doc.Layers[cargo.Attributes.LayerIndex].FullPath);
            // Numbers are written as given, except Area and Volume, which are worked to two
            // places: 4 x 2 = 8.00 and 4 x 2 x 2 = 16.00; Cog joins the form's local centre of
            // gravity with commas.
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

            // Off the starboard side (Ship_MinPoint y -6000, pushed 30000 out to -36000) on the working deck at 0.
            var box = Bounds(cargo);
            Assert.Equal(new Point3d(0, -36000, 0), Round(box.Min));
            // The 4 x 2 x 2 m box spans 4000 in x, -36000 to -34000 in y and 2000 in z; a tower
            // section's max corner is not checked.
            if (type != CargoType.TowerSection) Assert.Equal(new Point3d(4000, -34000, 2000), Round(box.Max));
            // The item name on the top (detail text) and on both long sides (model text).
            var labels = cargo.InstanceDefinition.GetObjects().Where(o => o.Attributes.Name == General.CargoLabelName).ToList();
            // The detail text comes first, then the two model texts, each kind on its own sublayer
            // of Cargo.
            Assert.Equal(new[] { "Cargo::Detailtext", "Cargo::Modeltext", "Cargo::Modeltext" },
                         labels.Select(l => doc.Layers[l.Attributes.LayerIndex].FullPath));
            Assert.All(labels, l => Assert.Equal("Crate A", ((TextEntity)l.Geometry).PlainText));

            // The saved document holds the new cargo.
            doc.SaveAs(doc.Path);
            // Reopening the file from doc.Path gives a single cargo with the same block name and
            // the same max corner.
            var saved = Assert.Single(Cargo(RhinoDoc.OpenFile(doc.Path)));
            Assert.Equal(("Crate A", box.Max), (saved.InstanceDefinition.Name, Bounds(saved).Max));
        }

        [Fact]
        public void TheStarboardPlaceReadsTheVesselBoundsAlikeInACultureWithADecimalComma()
        {
            var doc = Deck("");
            // The bounds are written with decimal points; under de-DE, where a comma is the
            // decimal separator, they still have to read as decimals. That gives y -6000.5 - 30000
            // = -36000.5 and x 0.5, while z is the working deck at 0, not -1000.
            doc.Strings.SetString("Ship_MinPoint", "0.5,-6000.5,-1000");
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try { Assert.Equal(Transform.Translation(0.5, -36000.5, 0), CargoUtilities.GetDefaultTransformStarboardPosition(doc)); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void CreateFromALinkedBlockFileTakesItsSizeAndForceScaleResizesIt()
        {
            var doc = Deck("");
            var file = Path.Combine(Path.GetTempPath(), $"lanrilor-block-{Guid.NewGuid():N}.3dm");
            // The linked file holds one box from (100,200,0) to (3100,1200,1500), which is 3000 x
            // 1000 x 1500 and off the origin, yet the cargo still starts at the starboard corner.
            File.WriteAllText(file, """{ "objects": [ { "layer": "Parts", "geometry": { "type": "box", "min": [100,200,0], "max": [3100,1200,1500] } } ] }""");
            var dto = Form("Generator");
            dto.BlockSourcePath = file; dto.Length = dto.Width = dto.Height = null;

            // With length, width and height cleared, the sizes come from the file.
            var (ok, id, error) = Create(doc, dto);
            Assert.True(ok, error);
            var cargo = (InstanceObject)doc.Objects.FindId(id);
            // The file's 3000, 1000 and 1500 are stored in metres as 3, 1 and 1.5.
            Assert.Equal(("3", "1", "1.5"), (cargo.GetString("Length"), cargo.GetString("Width"), cargo.GetString("Height")));
            Assert.Equal(Box(0, -36000, 0, 3000, -35000, 1500), RoundBox(Bounds(cargo)));
            Assert.Equal(file, BlockUtils.GetOriginalLocation(doc, id));

            // A second cargo of the same file reuses the linked definition; force scale sizes it as asked.
            var scaled = Form("Generator");
            // ForceScale makes this cargo take the form's 4 x 2 x 2 m instead of the file's size,
            // and since Generator is taken it is named Generator_1.
            scaled.BlockSourcePath = file; scaled.ForceScale = true;
            (ok, id, error) = Create(doc, scaled);
            Assert.True(ok, error);
            Assert.Equal(Box(0, -36000, 0, 4000, -34000, 2000), RoundBox(Bounds(doc.Objects.FindId(id))));
            Assert.Equal("Generator_1", doc.Objects.FindId(id).GetString("Items"));
            // Both cargos share one definition that is linked to the file.
            Assert.Single(doc.InstanceDefinitions, d => d.SourceArchive == file);
        }

        [Fact]
        public void UpdateChangesTheDefinitionAndTheTextOfEveryCopy()
        {
            var doc = Deck("");
            var (_, id, _) = Create(doc, Form());
            // A second instance of the same definition, 10000 along y, acts as a copy that the
            // update must reach too.
            var copy = doc.Objects.AddInstanceObject(((InstanceObject)doc.Objects.FindId(id)).InstanceDefinition.Index, Transform.Translation(0, 10000, 0));

            var edited = Form("Crate B");
            // Length 6 gives Area 6 x 2 = 12.00, and colouring by POL puts both instances on the
            // Cargo::POL::Bremen layer.
            edited.Length = 6; edited.Stackable = "No"; edited.ColorPreference = ColorBy.Pol;
            var (ok, error) = CargoBuilderService.Update(doc, id, edited, false);

            Assert.True(ok, error);
            foreach (var cargo in new[] { doc.Objects.FindId(id), doc.Objects.FindId(copy) })
            {
                Assert.Equal(("Crate B", "6", "No", "12.00"), (cargo.GetString("Items"), cargo.GetString("Length"), cargo.GetString("Stackable"), cargo.GetString("Area")));
                Assert.Equal("Cargo::POL::Bremen", doc.Layers[cargo.Attributes.LayerIndex].FullPath);
            }
            // The first instance starts at x 0, so the new 6 m length ends at 6000.
            Assert.Equal(6000, Math.Round(Bounds(doc.Objects.FindId(id)).Max.X));
        }

        [Fact]
        public void CreateRefusesAMissingRequiredValueAndAddsNothing()
        {
            var doc = Deck("");
            // Each case breaks one field of an otherwise valid form and is paired with the message
            // Create returns for it.
            var cases = new (Action<CargoCreateUpdateDto> Edit, string Message)[]
            {
                (d => d.Items = "", "Items is required."),
                (d => d.PortOfDestination = null, "POL and POD are required."),
                (d => d.Reference = " ", "Reference is required."),
                (d => d.DeckOption = null, "Stackable and Deck option are required."),
                (d => d.Weight = 0, "Weight must be a positive number."),
                (d => d.Height = null, "Length, Width, Height and Weight must be positive numbers."),
                // A block file gives the size, unless it is force scaled.
                (d => { d.BlockSourcePath = "any.3dm"; d.Height = null; d.ForceScale = true; }, "Length, Width, Height and Weight must be positive numbers."),
                (d => d.LocalCog = Point3d.Origin, "Local CoG is required.")
            };
            foreach (var (edit, message) in cases)
            {
                var dto = Form();
                edit(dto);
                // A refusal is false, Guid.Empty and the message together, compared as one tuple.
                Assert.Equal((false, Guid.Empty, message), Create(doc, dto));
            }
            // None of the refused forms leaves an instance, and the only definition left is the
            // one named Crate.
            Assert.Empty(doc.Objects.OfType<InstanceObject>());
            Assert.Equal(new[] { "Crate" }, doc.InstanceDefinitions.Select(d => d.Name));
        }

        /// <summary>
        /// Each row sets one tower or pipe field to an out-of-range value on an otherwise valid
        /// form.
        /// </summary>
        [Theory]
        [InlineData(CargoType.TowerSection, "Length", 1.0, "Tower length (center-to-center) must be a positive number.")]
        [InlineData(CargoType.TowerSection, "OdSmall", 2.5, "Tower OD small must be less than or equal to OD large.")]
        [InlineData(CargoType.TowerSection, "FrameWidth", 0.0, "Tower frame width must be a positive number.")]
        [InlineData(CargoType.TowerSection, "AddToLength", -0.1, "Tower add-to-length must be >= 0.")]
        [InlineData(CargoType.Pipe, "Height", 1.5, "Pipe width, height invalid.")]
        public void TowerAndPipeDimensionsAreCheckedBeforeAnythingIsAdded(CargoType type, string field, double value, string message)
        {
            var doc = Deck("");
            var dto = Form(type: type);
            switch (field)
            {
                case "Length": dto.Length = value; break;
                case "Height": dto.Height = value; break;
                case "OdSmall": dto.TowerOdSmall = value; break;
                case "FrameWidth": dto.TowerFrameWidth = value; break;
                case "AddToLength": dto.TowerAddToLengthEachSide = value; break;
            }
            Assert.Equal((false, Guid.Empty, message), Create(doc, dto));
            // The check fails before any instance is placed.
            Assert.Empty(doc.Objects.OfType<InstanceObject>());
        }

        /// <summary>An .xlsx packing list: the header on the sheet's first used row, then the rows.</summary>
        private static string PackingList(int firstRow, params object[][] rows)
        {
            // Rows are written from firstRow down, starting in column A, and each call gets its
            // own file in the temp folder so tests don't share files.
            var file = Path.Combine(Path.GetTempPath(), $"lanrilor-list-{Guid.NewGuid():N}.xlsx");
            using var workbook = new XLWorkbook();
            var sheet = workbook.AddWorksheet("List");
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    sheet.Cell(firstRow + r, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
            workbook.SaveAs(file);
            return file;
        }

        [Fact]
        public void ImportGivesOneCargoPerRowAndCopyAndCountsTheRowMissingAValue()
        {
            var doc = Deck("");
            var output = new StringWriter();
            // Crate A asks for two copies, Crate B has no weight, and Crate C has no quantity,
            // which counts as one.
            var file = PackingList(1,
                new object[] { "Item", "Qty", "Length [m]", "Width [m]", "Height [m]", "Weight [t]", "POL", "POD", "Stackable", "Stow Req." },
                new object[] { "Crate A", 2, 4, 2, 2, 12, "Bremen", "Houston", "Yes", "Deck" },
                new object[] { "Crate B", 1, 3, 2, 2, "", "Bremen", "Houston", "Yes", "Deck" },
                new object[] { "Crate C", "", 5, 2.5, 3, 1200, "Bremen", "Rotterdam", "No", "Hold" });
            // Crate C's weight is shown as "1,200": the value itself is read.
            using (var book = new XLWorkbook(file)) { book.Worksheet(1).Cell(4, 6).Style.NumberFormat.Format = "#,##0"; book.Save(); }

            // Browse sets the path and loads the preview with the auto-detected mapping.
            var vm = new ImportCargoViewModel(doc) { FilePath = file };
            // The preview shows all three data rows under the header.
            vm.LoadPreviewCommand.Execute(null);
            Assert.EndsWith(": 3 rows loaded. Showing first 3.", vm.PreviewSummary);
            Assert.True(vm.ImportCommand.CanExecute(null));

            // The import runs; mono stops at the summary box that follows (no WPF here).
            RhinoApp.CommandLineOut = output;
            // Command-line output is captured so the printed summary can be checked, and it is
            // restored even though Execute throws.
            try { Assert.Throws<TypeLoadException>(() => vm.ImportCommand.Execute(null)); }
            finally { RhinoApp.CommandLineOut = Console.Out; }
            // Three rows are read and three cargos placed (Crate A twice, Crate C once), while
            // Crate B fails for its missing weight.
            Assert.Contains("Import cargo rows 3, inserted 3, failed 1.", output.ToString());
            Assert.Equal(new[] { "Crate A", "Crate A_1", "Crate C" }, Cargo(doc).Select(c => c.GetString("Items")).OrderBy(n => n));
            var c = Cargo(doc).Single(o => o.GetString("Items") == "Crate C");
            // Ref joins POL and POD with a hyphen, and the centre of gravity is the middle of the
            // 5 x 2.5 x 3 box: 2.5, 1.25, 1.5. The weight reads 1200, not the displayed 1,200.
            Assert.Equal(("Bremen-Rotterdam", "Hold", "2.5,1.25,1.5", "1200"), (c.GetString("Ref"), c.GetString("Deckoption"), c.GetString("Cog"), c.GetString("Weight")));
            // As in the create dialog: no colouring shown yet colours by reference; the copy's labels read its new name.
            Assert.Equal("Cargo::Ref::Bremen-Rotterdam", doc.Layers[c.Attributes.LayerIndex].FullPath);
            var copy = Cargo(doc).Single(o => o.GetString("Items") == "Crate A_1").InstanceDefinition.GetObjects();
            Assert.All(copy.Where(o => o.Attributes.Name == General.CargoLabelName), l => Assert.Equal("Crate A_1", ((TextEntity)l.Geometry).PlainText));
        }

        [Fact]
        public void HeadersAreTakenFromTheFirstUsedRowAndImportWaitsForEveryRequiredColumn()
        {
            // The header starts on row 3. Two Weight columns differ only in case, the fifth header
            // is empty, and the last header is literally Weight (2).
            var file = PackingList(3,
                new object[] { "Cargo Name", "Qty.", "Weight", "weight", "", "POL", "Port Of Destination", "Deck Option", "Weight (2)" },
                new object[] { "Crate A", 1, 12, 13, "x", "Bremen", "Houston", "Deck", 14 });
            var vm = new ImportCargoViewModel(Deck("")) { FilePath = file };
            vm.LoadPreviewCommand.Execute(null);

            // A repeated header gets a suffix, so the second weight column is offered as weight
            // (2). The empty fifth header becomes Column 5, and (None) leads the option list.
            var mapping = vm.ColumnMappingList.ToDictionary(m => m.Field);
            // "weight (2)" and the sheet's own "Weight (2)" differ only in case.
            Assert.Equal(new[] { "(None)", "Cargo Name", "Qty.", "Weight", "weight (2)", "Column 5", "POL", "Port Of Destination", "Deck Option", "Weight (2)" },
                         mapping[StandardCargoImportField.Items].ColumnOptions);
            // Auto-detection maps Items to Cargo Name, Quantity to Qty. and Weight to the first
            // Weight column. Length, which has no column, stays at (None).
            Assert.Equal(new[] { "Cargo Name", "Qty.", "Weight", "POL", "Port Of Destination", "Deck Option", "(None)" },
                         new[] { StandardCargoImportField.Items, StandardCargoImportField.Quantity, StandardCargoImportField.Weight,
                                 StandardCargoImportField.PortOfLoading, StandardCargoImportField.PortOfDestination,
                                 StandardCargoImportField.DeckOption, StandardCargoImportField.Length }.Select(f => mapping[f].SelectedColumn));
            Assert.Equal("Auto-detected", mapping[StandardCargoImportField.Quantity].DetectionStatus);

            // No column for Stackable, a required field: import stays off until one is picked.
            Assert.Equal("Map required fields before importing: Stackable", vm.StatusText);
            Assert.False(vm.ImportCommand.CanExecute(null));
            // Picking a column by hand enables the import and marks the field Manual.
            mapping[StandardCargoImportField.Stackable].SelectedColumn = "Column 5";
            Assert.True(vm.ImportCommand.CanExecute(null));
            Assert.Equal("Manual", mapping[StandardCargoImportField.Stackable].DetectionStatus);
        }

        [Fact]
        public void QuantityGivesThatManyCopiesAndARowWithoutCopiesFails()
        {
            var doc = Deck("");
            var fields = new[] { StandardCargoImportField.Items, StandardCargoImportField.Quantity, StandardCargoImportField.Length,
                StandardCargoImportField.Width, StandardCargoImportField.Height, StandardCargoImportField.Weight, StandardCargoImportField.PortOfLoading,
                StandardCargoImportField.PortOfDestination, StandardCargoImportField.Stackable, StandardCargoImportField.DeckOption,
                StandardCargoImportField.LPosition, StandardCargoImportField.TPosition, StandardCargoImportField.VPosition, StandardCargoImportField.Rotation };
            const string Rest = "4,2,2,12,Bremen,Houston,Yes,Deck";
            // The preview is built directly, with each header named after its field so every field
            // maps to its own name. Each row splits into fourteen values, the last four being L,
            // T, V and rotation.
            var preview = new PackingListPreviewData
            {
                Headers = fields.Select(f => f.ToString()).ToList(),
                Rows = new[]
                {
                    $"Crate A,3,{Rest},,,,", $"Crate B,0,{Rest},,,,", $"Crate C,-2,{Rest},,,,",
                    // An unreadable quantity counts as 1; L/T/V put the centre of gravity there, turned about it.
                    $"Crate D,two,{Rest},50000,0,3000,90"
                }.Select(r => r.Split(',')).ToList()
            };
            var columns = fields.ToDictionary(f => f, f => f.ToString());

            var (ok, summary, error) = CargoImportService.ImportCargoList(doc, preview, columns, CargoType.Standard);

            Assert.True(ok, error);
            // Crate A's quantity 3 gives Crate A, Crate A_1 and Crate A_1_2, and Crate D gives one
            // more, so four are inserted. Quantities 0 and -2 give no copy, so Crate B and Crate C
            // are the two failures.
            Assert.Equal((4, 4, 2), (summary.ImportedRows, summary.InsertedCount, summary.FailedCount));
            Assert.Equal(new[] { "Crate A", "Crate A_1", "Crate A_1_2", "Crate D" }, Cargo(doc).Select(c => c.GetString("Items")).OrderBy(n => n));
            var d = Cargo(doc).Single(c => c.GetString("Items") == "Crate D");
            // Crate D's centre of gravity, 2,1,1 m into the 4 x 2 x 2 m box, is put at (50000, 0,
            // 3000). Turned 90 degrees about it, the box spans 49000 to 51000 in x, -2000 to 2000
            // in y and 2000 to 4000 in z.
            Assert.Equal(Box(49000, -2000, 2000, 51000, 2000, 4000), RoundBox(Bounds(d)));
        }

        private static BoundingBox Box(double x0, double y0, double z0, double x1, double y1, double z1) => new BoundingBox(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1));
        /// <summary>
        /// Rounding to three decimals keeps floating-point noise from transformed corners out of
        /// the equality checks.
        /// </summary>
        private static Point3d Round(Point3d p) => new Point3d(Math.Round(p.X, 3), Math.Round(p.Y, 3), Math.Round(p.Z, 3));
        private static BoundingBox RoundBox(BoundingBox b) => new BoundingBox(Round(b.Min), Round(b.Max));
    }
}
