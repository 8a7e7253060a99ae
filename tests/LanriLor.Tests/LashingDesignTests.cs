using System.Reflection;
using LanriLor.Constants;
using LanriLor.Models.Cargo;
using LanriLor.Models.Layer;
using LanriLor.UI.ViewModels;
using LanriLor.Utilities;
using LanriLor.Utilities.CargoUtils;
using LanriLor.Workflows.Lashing;
using LanriLor.Workflows.Lashing.Steps;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static LanriLor.Tests.TestDocument;

namespace LanriLor.Tests
{
    /// <summary>
    /// The lashing design jobs on tower sections made by CargoBuilderService. Under mono each step's tower check
    /// (StepHelperUtils.IsTowerSection) reads cargo data through Port, which holds a WPF Brush and cannot load, so
    /// the steps answer "no tower section" there; the jobs' tests enter each step just below that check, with the
    /// arguments its Execute passes.
    /// </summary>
    public class LashingDesignTests
    {
        /// <summary>The user's ship data: a ship-model folder on the host's search paths with the lashing point
        /// block (points LashingPoint_1 and LashingPoint_2), the HEB 200 block (300 x 200 x 200) and its stopper (100 cube).</summary>
        static LashingDesignTests()
        {
            var root = Path.Combine(Path.GetTempPath(), "lashing-" + Guid.NewGuid().ToString("N"), "ship-model");
            void Write(string file, string objects)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file)));
                File.WriteAllText(Path.Combine(root, file), $$"""{ "objects": [ {{objects}} ] }""");
            }
            Write("Lashing/TowerLashingPoints.3dm", """
                { "name": "LashingPoint_1", "geometry": { "type": "point", "point": [0,0,0] } },
                { "name": "LashingPoint_2", "geometry": { "type": "point", "point": [40,0,0] } }
                """);
            Write("Lashing/Heb/HEB200.3dm", """{ "geometry": { "type": "box", "min": [0,0,0], "max": [300,200,200] } }""");
            Write("Lashing/Stopper/Stopper_HEB200.3dm", """{ "geometry": { "type": "box", "min": [0,0,0], "max": [100,100,100] } }""");
            Environment.SetEnvironmentVariable("RHINO_SEARCH_PATHS", root);
        }

        /// <summary>A tower as the create dialog makes it: 20 m centre to centre, ODs 4 and 3 m (odSmall), 1 m added each
        /// side, frames 1.5 x 4 x 0.5 m (aft frame x 0..1500, y 0..4000, z 0..500), inserted at the origin.</summary>
        private static (RhinoDoc Doc, InstanceObject Tower, LashingContext Layers) Tower(double odSmall = 3)
        {
            var doc = Deck("");
            var (ok, id, error) = CargoBuilderService.Create(doc, new CargoCreateUpdateDto
            {
                CargoType = CargoType.TowerSection, Items = "T1", PortOfLoading = "Bremen", PortOfDestination = "Houston",
                Reference = "R1", Stackable = "No", DeckOption = "Deck", Weight = 50, Length = 20, Width = 4, Height = 4,
                LocalCog = new Point3d(10, 2, 2), TowerOdSmall = odSmall, TowerOdLarge = 4, TowerAddToLengthEachSide = 1,
                TowerFrameHeight = 0.5, TowerFrameWidth = 4
            }, Transform.Identity);
            Assert.True(ok, error);
            // The layers LashingDesignViewModel.BuildLayerContext finds or creates.
            int Layer(string path) => LayerUtils.FindLayerByFullPath(doc, path, createIfMissing: true).Index;
            return (doc, (InstanceObject)doc.Objects.FindId(id), new LashingContext(Layer("Cargo"), Layer("Cargo::Lashing"), Layer("Cargo::Lashing::Line")));
        }

        /// <summary>Calls a step's private static method; the per-definition ones answer (success, error, count).</summary>
        private static object Call(string step, string method, params object[] args) =>
            typeof(ICargoLashingWorkflowStep).Assembly.GetType("LanriLor.Workflows.Lashing.Steps." + step)
                .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        private static (bool, string, int) Upsert(string step, string method, params object[] args) => ((bool, string, int))Call(step, method, args);

        /// <summary>The block definition a step links from the search paths (StepHelperUtils, as the steps call it).</summary>
        private static InstanceDefinition Block(RhinoDoc doc, LashingContext layers, string folder, string name)
        {
            Assert.True(StepHelperUtils.TryResolveLashingBlockDefinition(doc, folder, name, name + ".3dm", layers, out var definition, out var error), error);
            return definition;
        }

        private static (bool, string, int) Lashing(RhinoDoc doc, InstanceDefinition tower, LashingContext layers, int number) =>
            Upsert("TowerSectionCreateLashingPointsStep", "UpsertLashingPointsOnDefinition", doc, tower, layers, number,
                   number == 0 ? null : Block(doc, layers, "Lashing", "TowerLashingPoints"));

        private static (bool, string, int) Heb(RhinoDoc doc, InstanceDefinition tower, LashingContext layers, int perSide)
        {
            var heb = Block(doc, layers, "Lashing/Heb", "HEB200");
            return Upsert("TowerSectionInsertHebStep", "UpsertHebOnDefinition", doc, tower, layers, heb, BlockUtils.GetBoundingBoxBlockDefinition(heb, true), perSide);
        }

        private static (bool, string, int) Stopper(RhinoDoc doc, InstanceDefinition tower, LashingContext layers, int perSide)
        {
            var stopper = Block(doc, layers, "Lashing/Stopper", "Stopper_HEB200");
            return Upsert("TowerSectionInsertStopperStep", "UpsertStopperOnDefinition", doc, tower, layers, stopper, BlockUtils.GetBoundingBoxBlockDefinition(stopper, true), perSide);
        }

        private static (bool, string, int) Chains(RhinoDoc doc, InstanceDefinition tower, LashingContext layers, int sliding, int tipping) =>
            Upsert("TowerSectionInsertChainsStep", "UpsertChainsOnDefinition", doc, tower, layers, sliding, tipping);

        private static List<RhinoObject> Tagged(InstanceDefinition definition, string tag) =>
            definition.GetObjects().Where(o => o.Attributes.GetUserString(General.ObjectSourceKey) == tag).ToList();

        private static BoundingBox Box(RhinoObject member) => member.GetWorldBoundingBox(Transform.Identity, true);

        [Fact]
        public void ApplyLashingWrapsTheTowerAndPutsTwoOrFourLashingPointBlocksOnEachFace()
        {
            var (doc, tower, layers) = Tower();
            var context = new CargoLashingWorkflowContext(doc, layers, CargoType.TowerSection, new[] { tower.Id });
            var args = new object[] { context, tower.InstanceDefinition, null, null };
            Assert.True((bool)Call("TowerSectionWrapWithLashingStep", "EnsureWrapperBlockDefinition", args), (string)args[3]);
            var replace = new object[] { doc, tower, args[2], null, null };
            Assert.True((bool)Call("TowerSectionWrapWithLashingStep", "TryReplaceInstanceWithWrapperBlock", replace), (string)replace[4]);
            var wrapped = (InstanceObject)doc.Objects.FindId((Guid)replace[3]);
            Assert.Null(doc.Objects.FindId(tower.Id));
            Assert.Equal(("T1_withlashing", "R1"), (wrapped.InstanceDefinition.Name, wrapped.Attributes.GetUserString("Ref")));

            // The OD circles are found inside the wrapped tower (MainCargoGeometry); each face gets its pair.
            Assert.Equal((true, null, 4), Lashing(doc, wrapped.InstanceDefinition, layers, 2));
            var blocks = Tagged(wrapped.InstanceDefinition, General.CreateLashingPointsStepName);
            Assert.Equal(new[] { "aft_a", "aft_b", "fwd_a", "fwd_b" }, blocks.Select(b => b.Attributes.Name.Replace("LashingBlock_LashingPoint_", "")));
            Assert.All(blocks, b => Assert.Equal("TowerLashingPoints", ((InstanceObject)b).InstanceDefinition.Name));
            Assert.All(blocks, b => Assert.Equal("Cargo::Lashing", doc.Layers[b.Attributes.LayerIndex].FullPath));
            // On the 4 m aft circle at 45 degrees: 2000 sin 45 = 1414 above its centre (z 2500), leaned a little.
            Assert.InRange(Box(blocks[0]).Min.Z, 3800, 3950);

            // On a tower of one OD (no lean) each face's blocks are set off by half their 40 span toward its middle.
            var (straightDoc, straight, straightLayers) = Tower(odSmall: 4);
            Lashing(straightDoc, straight.InstanceDefinition, straightLayers, 2);
            double FaceX(string face) => Box(straight.InstanceDefinition.GetObjects().Single(o => o.Attributes.Name == face)).Center.X;
            Assert.Equal(new[] { 20.0, 20, -20, -20 }, Tagged(straight.InstanceDefinition, General.CreateLashingPointsStepName)
                .Select((b, i) => Math.Round(((InstanceObject)b).InstanceXform.M03 - FaceX(i < 2 ? "AftOD" : "FwdOD"), 6)));
        }

        [Fact]
        public void ApplyHebPutsTheChosenNumberUnderEachFrameAndKeepsTheCargoBottom()
        {
            var (doc, tower, layers) = Tower();
            var workflow = CargoLashingWorkflowFactory.Create(CargoType.TowerSection, CargoLashingWorkflowKind.InsertHeb);
            var context = new CargoLashingWorkflowContext(doc, layers, CargoType.TowerSection, new[] { tower.Id });
            Assert.True(workflow.Steps[1].Execute(context).Success);
            Assert.Equal((true, null, 6), Heb(doc, tower.InstanceDefinition, layers, 3));
            Assert.True(workflow.Steps[3].Execute(context).Success);

            // 3 per frame: port, centre and starboard, 5 mm in from the frame's edges, top 0.1 under the frame.
            var hebs = Tagged(tower.InstanceDefinition, General.InsertHebStepName);
            Assert.Equal(new[] { "HEB_FrameAft_1", "HEB_FrameAft_2", "HEB_FrameAft_3", "HEB_FrameFwd_4", "HEB_FrameFwd_5", "HEB_FrameFwd_6" },
                         hebs.Select(h => h.Attributes.Name));
            Assert.Equal(new[] { 5.0, 1900, 3795 }, hebs.Take(3).Select(h => Math.Round(Box(h).Min.Y, 3)));
            Assert.All(hebs, h => Assert.Equal(-0.1, Math.Round(Box(h).Max.Z, 3)));
            Assert.Equal(600, Box(hebs[0]).Min.X);
            // The tower was lifted back onto its deck: its bottom (now the HEBs) is where the frames stood.
            Assert.Equal(0, Math.Round(doc.Objects.FindId(context.TargetCargoIds[0]).GetWorldBoundingBox(Transform.Identity, true).Min.Z, 6));
        }

        [Fact]
        public void ApplyStopperSurroundsEachFrameOnTheLowestHeb()
        {
            var (doc, tower, layers) = Tower();
            Heb(doc, tower.InstanceDefinition, layers, 2);
            // 4 per side: one on the port and one on the starboard edge, two at the frame's outer end.
            Assert.Equal((true, null, 8), Stopper(doc, tower.InstanceDefinition, layers, 4));
            var aft = Tagged(tower.InstanceDefinition, General.InsertStopperStepName).Take(4).ToList();
            Assert.Equal(new[] { "Stopper_Aft_Port_1", "Stopper_Aft_Starboard_2", "Stopper_Aft_Longitudinal_3", "Stopper_Aft_Longitudinal_4" },
                         aft.Select(s => s.Attributes.Name));
            Assert.All(aft, s => Assert.Equal(-200.1, Math.Round(Box(s).Min.Z, 3)));
            Assert.Equal((4000, -100), (Math.Round(Box(aft[0]).Min.Y, 3), Math.Round(Box(aft[1]).Min.Y, 3)));
            Assert.Equal((0, 1900, 2000), (Math.Round(Box(aft[2]).Max.X, 3), Math.Round(Box(aft[2]).Min.Y, 3), Math.Round(Box(aft[3]).Min.Y, 3)));
        }

        [Fact]
        public void ApplyChainsDrawsLinesFromTheLashingPointsToTheDeckRing()
        {
            var (doc, tower, layers) = Tower();
            Lashing(doc, tower.InstanceDefinition, layers, 2);
            // Sliding 2 and tipping 2 on each side: 1a to ring 14, 1b to 13, 2b to 16 and 2a to 15.
            Assert.Equal((true, null, 8), Chains(doc, tower.InstanceDefinition, layers, 2, 2));
            var chains = Tagged(tower.InstanceDefinition, General.InsertChainsStepName);
            Assert.Equal(8, chains.Count);
            Assert.All(chains, c => Assert.Equal("Cargo::Lashing::Line", doc.Layers[c.Attributes.LayerIndex].FullPath));
            var chain = Box(chains.Single(c => c.Attributes.Name == "Chain_aft:LashingPoint_1a_to_aft_14"));
            // Ring 14 is on the outer line 1.5 m aft of the frame, 2 m to starboard of its centre, on the deck;
            // the top end is the block's LashingPoint_1, above, forward and to port of it.
            Assert.Equal(new Point3d(-1500, 0, 0), chain.Min);
            var block = (InstanceObject)tower.InstanceDefinition.GetObjects().Single(o => o.Attributes.Name == "LashingBlock_LashingPoint_aft_a");
            var top = Point3d.Origin;
            top.Transform(block.InstanceXform);
            Assert.Equal(top, chain.Max);
        }

        [Fact]
        public void ARerunReplacesOnlyWhatTheSameStepMadeBefore()
        {
            var (doc, tower, layers) = Tower();
            var definition = tower.InstanceDefinition;
            int Count(string tag) => Tagged(definition, tag).Count;
            Lashing(doc, definition, layers, 2);
            Heb(doc, definition, layers, 3);
            Lashing(doc, definition, layers, 4);
            Assert.Equal((8, 6), (Count(General.CreateLashingPointsStepName), Count(General.InsertHebStepName)));
            Heb(doc, definition, layers, 2);
            Chains(doc, definition, layers, 4, 0);
            Chains(doc, definition, layers, 2, 0);
            Assert.Equal((8, 4, 4), (Count(General.CreateLashingPointsStepName), Count(General.InsertHebStepName), Count(General.InsertChainsStepName)));
            // Lashing number 0 takes the lashing point blocks away and leaves the rest.
            Lashing(doc, definition, layers, 0);
            Assert.Equal((0, 4), (Count(General.CreateLashingPointsStepName), Count(General.InsertHebStepName)));
        }

        [Fact]
        public void ABlockWithoutFramesOrCirclesOrAMissingBlockFileFailsAndChangesNothing()
        {
            var (doc, _, layers) = Tower();
            var crate = doc.InstanceDefinitions.Find("Crate");
            Assert.Equal((false, "Could not find frame geometry to place HEB blocks.", 0), Heb(doc, crate, layers, 2));
            Assert.Equal((false, "Could not find frame geometry to place stopper blocks.", 0), Stopper(doc, crate, layers, 3));
            Assert.Equal((false, "Could not find frame geometry of tower section!", 0), Chains(doc, crate, layers, 2, 0));
            Assert.Equal((false, "Could not find valid OD circles to place lashing points.", 0), Lashing(doc, crate, layers, 2));
            Assert.Single(crate.GetObjects());

            var definitions = doc.InstanceDefinitions.Count();
            Assert.False(StepHelperUtils.TryResolveLashingBlockDefinition(doc, "Lashing/Heb", "HEB300", "HEB300.3dm", layers, out _, out var error));
            Assert.Equal("Could not locate linked lashing block file 'HEB300.3dm' in Rhino search paths.", error);
            Assert.Equal(definitions, doc.InstanceDefinitions.Count());
        }

        [Fact]
        public void TheWindowChecksItsChoicesBeforeAWorkflowRuns()
        {
            var (doc, tower, _) = Tower();
            var model = new LashingDesignViewModel(doc, new[] { tower.Id, tower.Id });
            Assert.Equal("Selected 1 tower section(s).", model.StatusText);
            // The option tables shipped in Config, starting on their "None" entries.
            Assert.Equal(new[] { "None", "HEB 200", "HEB 300" }, model.HebOptions.Select(o => o.DisplayLabel));
            Assert.True(model.SelectedHebOption.IsNone && model.SelectedStopperOption.IsNone);

            model.SelectedHebQuantity = 3;
            Assert.False(model.ApplyHebCommand.CanExecute(null));
            model.ApplyHebCommand.Execute(null);
            Assert.Equal("Select a HEB profile and quantity 2-9. Use 0 to clear HEB objects.", model.StatusText);
            model.SelectedHebOption = model.HebOptions[1];
            Assert.True(model.ApplyHebCommand.CanExecute(null));
            model.SelectedHebOption = model.HebOptions[0];
            Assert.Equal(0, model.SelectedHebQuantity);

            model.SelectedStopperOption = model.StopperOptions[1];
            model.SelectedStopperQuantity = 2;
            Assert.False(model.ApplyStopperCommand.CanExecute(null));
            model.ApplyStopperCommand.Execute(null);
            Assert.Equal("Select a stopper profile and quantity 3-9. Use 0 to clear stopper objects.", model.StatusText);

            model.SelectedTippingChainQuantity = 3;
            Assert.False(model.ApplyChainCommand.CanExecute(null));
            model.ApplyChainCommand.Execute(null);
            Assert.Equal("Select sliding/tipping chain quantities from 0,2,4,6,8.", model.StatusText);

            var empty = new LashingDesignViewModel(doc, new Guid[0]);
            Assert.False(empty.ApplyLashingCommand.CanExecute(null));
            empty.ApplyLashingCommand.Execute(null);
            Assert.Equal("Please select at least one tower section first.", empty.StatusText);
        }
    }
}
