/*
 * Tests the cargo list's parts: the numeric and multi-select filters on CargoFilter, reading cargo
 * blocks by their user-text keys, selecting them in the document, laying unloaded cargo out beside
 * the vessel, and moving cargo to port sublayers for colour by. The filter tests need no document.
 * The other tests build a document from JSON through TestDocument's Deck, Block, Named and Box,
 * call the utility or service, and read positions, layers or selection back. Layout tests send
 * RhinoApp.CommandLineOut to a StringWriter to check the summary line, then set it back.
 */
using LanriLor.Constants;
using LanriLor.Models;
using LanriLor.Models.Cargo;
using LanriLor.UI.ViewModels;
using LanriLor.Utilities;
using LanriLor.Utilities.CargoUtils;
using LanriLor.Utilities.SelectionUtils;
using Rhino;
using Rhino.Geometry;
using Xunit;
using static LanriLor.Tests.TestDocument;

namespace LanriLor.Tests
{
    /// <summary>The cargo list's filters, its document selection and layout, and "apply colour by".
    /// SpecialCargo cannot load under mono, so cargo are passed to the layout as plain masses.</summary>
    public class CargoListTests
    {
        /// <summary>
        /// Gives the tests a Mass type they can build with an object initialiser; it adds no
        /// members.
        /// </summary>
        private sealed class Piece : Mass { }

        /// <summary>
        /// Ties a mass to the document object of that name by its Id. Loaded defaults to false,
        /// which the layout treats as cargo to arrange.
        /// </summary>
        private static Piece Cargo(RhinoDoc doc, string name, bool loaded = false) => new() { Id = doc.Named(name).Id, Loaded = loaded };

        /// <summary>
        /// Puts a layer property in front of the name in a JSON object, e.g. { "name": "C1", … }
        /// becomes { "layer": "Cargo::POL::Bremen", "name": "C1", … }.
        /// </summary>
        private static string OnLayer(string layer, string obj) => obj.Replace(@"{ ""name""", $@"{{ ""layer"": ""{layer}"", ""name""");

        /// <summary>
        /// A one-unit line on a given layer: geometry that is not a block, and a way to make a
        /// layer exist.
        /// </summary>
        private static string Line(string name, string layer) =>
            $@"{{ ""name"": ""{name}"", ""layer"": ""{layer}"", ""geometry"": {{ ""type"": ""line"", ""points"": [[0,0,0],[1,0,0]] }} }}";

        [Fact]
        public void NumericFilterShowsItsErrorAndFiltersNothingUntilTheInputParses()
        {
            var filter = new CargoFilter();
            var raised = new List<string>();
            filter.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

            filter.Weight.Operator = NumericOperator.GreaterThan;
            // A comma decimal does not parse, so the indexer reports the error for Input. While
            // the input is invalid, Match lets every value through, so 1 passes.
            filter.Weight.Input = "12,5";
            Assert.Equal("Invalid number format", filter.Weight[nameof(NumericFilter.Input)]);
            Assert.True(filter.Weight.Match(1));

            filter.Weight.Input = "12.5";
            Assert.Null(filter.Weight[nameof(NumericFilter.Input)]);
            // GreaterThan is strict, so 12.5 does not pass against 12.5 while 13 does.
            Assert.False(filter.Weight.Match(12.5));
            Assert.True(filter.Weight.Match(13));
            // The list view model refreshes on any change the filter raises.
            Assert.Contains("L,W,H,W,Area,Volume", raised);

            // Clear filter: a blank input is no error and passes everything.
            filter.Reset();
            Assert.Null(filter.Weight[nameof(NumericFilter.Input)]);
            Assert.True(filter.Weight.Match(1));
        }

        /// <summary>
        /// Each case compares the value 2 against the input "2", so only the strict LessThan fails
        /// at the boundary.
        /// </summary>
        [Theory]
        [InlineData(NumericOperator.GreaterOrEqual, 2, true)]
        [InlineData(NumericOperator.LessThan, 2, false)]
        [InlineData(NumericOperator.LessOrEqual, 2, true)]
        [InlineData(NumericOperator.Equal, 2, true)]
        public void NumericOperatorsCompareAtTheBoundary(NumericOperator op, double source, bool expected)
        {
            var filter = new NumericFilter { Operator = op, Input = "2" };
            Assert.Equal(expected, filter.Match(source));
        }

        [Fact]
        public void MultiSelectChoicesSetTheFilterOnApplyOnly()
        {
            var filter = new CargoFilter();
            var raised = new List<string>();
            filter.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

            // As CargoListView.OpenMultiSelectFilterDialog joins them, with the provider's list.
            MultiSelectDialogViewModel Open()
            {
                // The dialog gets a duplicate "Bremen" and a blank entry. It opens checked on the
                // filter's current values, which start as ["All"].
                var dialog = new MultiSelectDialogViewModel("Filter POL", ["All", "Bremen", "Antwerp", "Bremen", " "], filter.SelectedPols.ToArray());
                // The filter changes only when the dialog closes with applied set to true, so
                // Cancel leaves it as it was.
                dialog.RequestClose += applied => { if (applied) filter.SetSelectedPols(dialog.GetSelectedValues()); };
                return dialog;
            }

            var cancelled = Open();
            // Items come out without the duplicate or the blank entry, with "All" first and the
            // ports in alphabetical order.
            Assert.Equal(["All", "Antwerp", "Bremen"], cancelled.Items.Select(i => i.Value));
            Assert.Equal(["All"], cancelled.GetSelectedValues());
            cancelled.ClearCommand.Execute(null);
            cancelled.CancelCommand.Execute(null);
            Assert.Equal(["All"], filter.SelectedPols);

            var applied = Open();
            applied.ClearCommand.Execute(null);
            applied.Items.Single(i => i.Value == "Bremen").IsChecked = true;
            applied.ApplyCommand.Execute(null);
            Assert.Equal(["Bremen"], filter.SelectedPols);
            // The only notification raised is the one SelectedPols change from Apply. Clearing and
            // cancelling in the first dialog raised none.
            Assert.Equal([nameof(CargoFilter.SelectedPols)], raised);

            // The next dialog opens with the filter's selection; select all brings back "All".
            var again = Open();
            Assert.Equal(["Bremen"], again.GetSelectedValues());
            again.SelectAllCommand.Execute(null);
            again.ApplyCommand.Execute(null);
            // After select all, Apply puts "All" back into the selection. Contains is used because
            // the ports may be kept beside it.
            Assert.Contains("All", filter.SelectedPols);

            // Clear filter.
            filter.SetSelectedPols(["Bremen"]);
            filter.Reset();
            Assert.Equal(["All"], filter.SelectedPols);
        }

        [Fact]
        public void TheListReadsOnlyBlocksWithPolPodAndRef()
        {
            // As given, C2's user text holds POL and POD only. L1 has all three keys but is a
            // line, so only C1 counts as cargo.
            var doc = Deck(Block("C1", 0, 0, 0) + "," + Block("C2", 5000, 0, 0, @"""POL"": ""Bremen"", ""POD"": ""Houston""") + "," +
                           @"{ ""name"": ""L1"", ""userText"": { ""POL"": ""a"", ""POD"": ""b"", ""Ref"": ""c"" }, ""geometry"": { ""type"": ""line"", ""points"": [[0,0,0],[1,0,0]] } }");
            var blocks = doc.FindBlockMatchAllKeys(BlockSelectionUtils.CargoKeys, Enums.SearchScope.InstanceOnly, false);
            Assert.Equal(["C1"], blocks.Select(b => b.Name));
        }

        [Fact]
        public void SelectingCargoSelectsTheirBlocksAndDeselectingClearsThem()
        {
            var doc = Deck(Block("C1", 0, 0, 0) + "," + Block("C2", 5000, 0, 0) + "," + Line("L1", "Default"));
            // A group selects each of its cargo.
            foreach (var name in new[] { "C1", "C2", "L1" })
                RhinoObjectUtils.SelectObject(doc, doc.Named(name).Id);
            // L1 was passed to SelectObject too, but only the two blocks end up selected.
            Assert.Equal(["C1", "C2"], doc.Objects.GetSelectedObjects(false, false).Select(o => o.Name));

            RhinoObjectUtils.DeselectObject(doc, doc.Named("C1").Id);
            // An empty Guid selects nothing, and C2 stays selected.
            RhinoObjectUtils.SelectObject(doc, Guid.Empty);
            Assert.Equal(["C2"], doc.Objects.GetSelectedObjects(false, false).Select(o => o.Name));
        }

        [Fact]
        public void LayoutPutsUnloadedCargoInListOrderBesideTheVesselAndLeavesLoadedOnes()
        {
            // C1 to C3 are unloaded blocks 2000 long, 1000 wide and 1000 high. L1 is marked loaded
            // below, so it must keep its place at (10000, 0, 3000).
            var doc = Deck(Block("C1", 40000, 0, 0) + "," + Block("C2", 50000, 2000, 0) + "," + Block("C3", 60000, -3000, 0) + "," + Block("L1", 10000, 0, 3000),
                           deckHeights: "3000,6000");
            var c1 = Cargo(doc, "C1");
            var c3 = Cargo(doc, "C3");
            // The full list also holds C2, which is not in the visible list, and the loaded L1.
            var full = new Mass[] { c1, Cargo(doc, "C2"), c3, Cargo(doc, "L1", true) };
            var output = new StringWriter();
            RhinoApp.CommandLineOut = output;

            // Visible: filtered and sorted; hidden C2 follows; each is laid out once.
            CargoDocumentLayoutService.ApplyLayout(doc, [c3, c1, c3], full, true);
            Assert.Equal(new Point3d(0, -36000, 3000), doc.Box("C3").Min);
            Assert.Equal(new Point3d(3000, -36000, 3000), doc.Box("C1").Min);
            Assert.Equal(new Point3d(6000, -36000, 3000), doc.Box("C2").Min);
            Assert.Equal(new Point3d(10000, 0, 3000), doc.Box("L1").Min);
            // The summary counts the three unloaded cargo; loaded L1 is neither arranged nor
            // moved.
            Assert.Contains("Arranged 3 unloaded cargo in 1 rows, moved 3.", output.ToString());

            // Cargo already in place are left alone.
            CargoDocumentLayoutService.ApplyLayout(doc, [c3, c1], full, true);
            // The second run works out the same positions, so no cargo needs to move.
            Assert.Contains("moved 0.", output.ToString());
            RhinoApp.CommandLineOut = Console.Out;
        }

        [Fact]
        public void LayoutStartsAFurtherOutboardRowWhenTheVesselLengthIsFull()
        {
            // 2000 long with 1000 gaps: 33 fit along the 100000 vessel.
            var names = Enumerable.Range(1, 34).Select(i => $"C{i}").ToList();
            var doc = Deck(string.Join(",", names.Select(n => Block(n, 0, 0, 0))));
            // With 3000 per cargo, C1 to C33 take x 0 to 96000. C33 ends at 98000, and a 34th
            // would end at 101000, past the 100000 length. C34 therefore starts a new row at x 0,
            // 2000 further outboard: width 1000 plus the 1000 gap, from y -36000 to -38000.
            CargoDocumentLayoutService.ApplyLayout(doc, names.Select(n => Cargo(doc, n)).ToList(), [], false);
            Assert.Equal(new Point3d(96000, -36000, 0), doc.Box("C33").Min);
            Assert.Equal(new Point3d(0, -38000, 0), doc.Box("C34").Min);
        }

        [Fact]
        public void ApplyColourByShowsOnlyTheChosenRootAndMovesCargoToTheirPortSublayers()
        {
            // C1 keeps the default user text, whose POD turns out to be Houston. C2's POD is
            // Rotterdam. L1 and L2 make the POD::Houston and Ref::R1 layers exist.
            var doc = Deck(OnLayer("Cargo::POL::Bremen", Block("C1", 0, 0, 0)) + "," +
                           OnLayer("Cargo::POL::Bremen", Block("C2", 5000, 0, 0, @"""POL"": ""Bremen"", ""POD"": ""Rotterdam"", ""Ref"": ""R1""")) + "," +
                           Line("L1", "Cargo::POD::Houston") + "," + Line("L2", "Cargo::Ref::R1"));
            // All roots shown: the dialog opens without a choice.
            Assert.Equal(ColorBy.Undefined, CargoUtilities.FindActiveCargoLayer(doc));

            // CargoConfigurationViewModel's steps for ColorBy.Pod: SetRootLayerState, then each cargo
            // to its POD sublayer, created when missing.
            LayerUtils.ApplyLayerAttributes(doc, LayerUtils.FindLayerByFullPath(doc, "Cargo::POL", out _), false);
            LayerUtils.ApplyLayerAttributes(doc, LayerUtils.FindLayerByFullPath(doc, "Cargo::POD", out _), true);
            LayerUtils.ApplyLayerAttributes(doc, LayerUtils.FindLayerByFullPath(doc, "Cargo::Ref", out _), false);
            var root = LayerUtils.FindLayerByFullPath(doc, "Cargo::POD", out _);
            foreach (var name in new[] { "C1", "C2" })
            {
                var obj = doc.Named(name);
                // Houston already exists from L1 and is found. Rotterdam does not exist, so
                // createIfMissing creates it under Cargo::POD.
                var target = LayerUtils.FindLayerByFullPath(doc, root.FullPath + "::" + obj.GetString("POD"), createIfMissing: true);
                var attrs = obj.Attributes.Duplicate();
                attrs.LayerIndex = target.Index;
                Assert.True(doc.Objects.ModifyAttributes(obj, attrs, quiet: true));
            }

            // Saving and reopening checks the layers and attributes as stored in the file, not
            // only in memory.
            doc.SaveAs(doc.Path);
            doc = RhinoDoc.OpenFile(doc.Path);
            // With only the POD root shown, the active colour-by is read back as Pod.
            Assert.Equal(ColorBy.Pod, CargoUtilities.FindActiveCargoLayer(doc));
            Assert.Equal("Cargo::POD::Houston", doc.Layers[doc.Named("C1").Attributes.LayerIndex].FullPath);
            // C1 gets the same layer index as L1, so the existing Houston sublayer is reused and
            // no second one is made.
            Assert.Equal(doc.Named("L1").Attributes.LayerIndex, doc.Named("C1").Attributes.LayerIndex);
            Assert.Equal("Cargo::POD::Rotterdam", doc.Layers[doc.Named("C2").Attributes.LayerIndex].FullPath);
        }

        [Fact]
        public void ActiveCargoLayerNeedsAllThreeRootsAndExactlyOneShown()
        {
            // Only the POL and POD roots exist, so without all three roots no colour-by is active.
            var doc = Deck(Line("L1", "Cargo::POL") + "," + Line("L2", "Cargo::POD"));
            Assert.Equal(ColorBy.Undefined, CargoUtilities.FindActiveCargoLayer(doc));
            Assert.Null(LayerUtils.FindLayerByFullPath(doc, "Cargo::Ref"));

            // Spaces around the path parts are trimmed, so the layer is created as Cargo::Ref.
            var refLayer = LayerUtils.FindLayerByFullPath(doc, " Cargo :: Ref ", createIfMissing: true);
            Assert.Equal("Cargo::Ref", refLayer.FullPath);
            LayerUtils.ApplyLayerAttributes(doc, LayerUtils.FindLayerByFullPath(doc, "Cargo::POL", out _), false);
            LayerUtils.ApplyLayerAttributes(doc, LayerUtils.FindLayerByFullPath(doc, "Cargo::POD", out _), false);
            // With POL and POD hidden, the new Ref root is the only one shown, so Reference is
            // reported.
            Assert.Equal(ColorBy.Reference, CargoUtilities.FindActiveCargoLayer(doc));
        }
    }
}
