/*
 * Tests the distribution commands by queuing picks with Answer and running each command by name
 * through RhinoApp.RunScript, then reading block boxes back. They also test the helpers those
 * commands use: deck-height parsing and lookup, key-based block selection with preselection, the
 * onboard check from a Cog attribute, and gravity drops. Blocks are 2000 by 1000 by 1000, and the
 * default deck heights include 3000 and 6000.
 */
using LanriLor.Commands;
using LanriLor.Commands.Distribution;
using LanriLor.Utilities;
using LanriLor.Utilities.CargoUtils;
using LanriLor.Utilities.SelectionUtils;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static LanriLor.Tests.TestDocument;

namespace LanriLor.Tests
{
    public class DistributionTests
    {
        static DistributionTests()
        {
            // Creates one instance of each command before the first test, so the scripts below can
            // run them by their br_ names.
            new CargoUp(); new CargoDown(); new DistributionStack(); new MirrorOnXAxis(); new MirrorOnYAxis(); new Rotate90();
        }

        [Fact]
        public void CargoUpMovesToTheNextHigherDeckAndSkipsTheTopDeck()
        {
            // C1 at z 1000 rises to the next deck, 3000. C2 is already on the top deck at 6000, so
            // it stays.
            var doc = Deck(Block("C1", 0, 0, 1000) + "," + Block("C2", 5000, 0, 6000));
            Answer("C1,C2");
            Assert.True(RhinoApp.RunScript("br_CargoUp", false));
            Assert.Equal(3000, doc.Box("C1").Min.Z);
            Assert.Equal(6000, doc.Box("C2").Min.Z);

            // The saved document shows the move.
            doc.SaveAs(doc.Path);
            Assert.Equal(3000, RhinoDoc.OpenFile(doc.Path).Box("C1").Min.Z);
        }

        [Fact]
        public void CargoDownMovesToTheNextLowerDeckAndCancelsWithoutDecks()
        {
            var doc = Deck(Block("C1", 0, 0, 4000));
            Answer("C1");
            Assert.True(RhinoApp.RunScript("br_CargoDown", false));
            Assert.Equal(3000, doc.Box("C1").Min.Z);

            // With no deck heights, the command is cancelled (false) and C1 does not move.
            doc = Deck(Block("C1", 0, 0, 4000), deckHeights: "");
            Answer("C1");
            Assert.False(RhinoApp.RunScript("br_CargoDown", false));
            Assert.Equal(4000, doc.Box("C1").Min.Z);
        }

        [Fact]
        public void DistributionStackPutsThePicksOnTheFirstAndRefusesASinglePick()
        {
            // C1 is the first pick and stays put. C2 and C3 go onto it in pick order, at z 1000
            // and 2000, stepping by the block height.
            var doc = Deck(Block("C1", 1000, 1000, 0) + "," + Block("C2", 8000, -3000, 0) + "," + Block("C3", 9000, 2000, 3000));
            Answer("C1,C2,C3");
            Assert.True(RhinoApp.RunScript("br_DistributionStack", false));
            Assert.Equal(new Point3d(1000, 1000, 1000), doc.Box("C2").Min);
            Assert.Equal(new Point3d(1000, 1000, 2000), doc.Box("C3").Min);
            Assert.Equal(new Point3d(1000, 1000, 0), doc.Box("C1").Min);

            Answer("C2");
            // A single pick gives nothing to stack onto, so the command fails.
            Assert.False(RhinoApp.RunScript("br_DistributionStack", false));
        }

        [Fact]
        public void MirrorsSwapTheBlocksAcrossTheGroupCentreLine()
        {
            var doc = Deck(Block("C1", 0, 0, 0) + "," + Block("C2", 6000, 3000, 0));
            Answer("C1,C2");
            // The group spans y 0 to 4000, centre 2000. C1's 0 to 1000 mirrors to 3000 to 4000,
            // and C2's 3000 to 4000 mirrors to 0 to 1000. X does not change.
            Assert.True(RhinoApp.RunScript("br_MirrorOnXAxis", false));
            Assert.Equal(new Point3d(0, 3000, 0), Round(doc.Box("C1").Min));
            Assert.Equal(new Point3d(6000, 0, 0), Round(doc.Box("C2").Min));

            Answer("C1,C2");
            // Now x spans 0 to 8000, centre 4000. C1's 0 to 2000 maps to 6000 to 8000, and C2's
            // 6000 to 8000 maps to 0 to 2000.
            Assert.True(RhinoApp.RunScript("br_MirrorOnYAxis", false));
            Assert.Equal(new Point3d(6000, 3000, 0), Round(doc.Box("C1").Min));
            Assert.Equal(new Point3d(0, 0, 0), Round(doc.Box("C2").Min));
        }

        [Fact]
        public void Rotate90TurnsClockwiseAboutTheCommonCentre()
        {
            var doc = Deck(Block("C1", 0, 0, 0));
            Answer("C1");
            Assert.True(RhinoApp.RunScript("br_Rotate90", false));
            var box = doc.Box("C1");
            // The box 0..2000 by 0..1000 turns about its centre (1000, 500): x becomes 500..1500
            // and y becomes -500..1500.
            Assert.Equal(new Point3d(500, -500, 0), Round(box.Min));
            Assert.Equal(new Point3d(1500, 1500, 1000), Round(box.Max));
            // M10 of a rotation is sin θ, so -1 means θ = -90°, a clockwise turn.
            Assert.Equal(-1, Math.Round(((InstanceObject)doc.Named("C1")).InstanceXform.M10, 6));
        }

        [Fact]
        public void DeckHeightsSkipBadEntriesAndLookupsFallBackToTheNearestEnd()
        {
            // The entry "x" is dropped, and " 3000" parses despite the space.
            var doc = Deck("", deckHeights: "0, x, 3000,6000");
            var decks = doc.GetDeckHeights().ToList();
            Assert.Equal(new double[] { 0, 3000, 6000 }, decks);
            Assert.Equal(3000, decks.HigherThan(1000));
            // Above the top deck, the top deck 6000 is returned; below the bottom, 0 is returned.
            // An empty list gives null.
            Assert.Equal(6000, decks.HigherThan(7000));
            Assert.Equal(3000, decks.LowerThan(3000, includeEqual: true));
            Assert.Equal(0, decks.LowerThan(3000));
            Assert.Equal(0, decks.LowerThan(-5));
            Assert.Null(new List<double>().LowerThan(1));
        }

        [Fact]
        public void SelectionByKeysNeedsAllCargoKeysAndUsesMatchingPreselection()
        {
            var doc = Deck(Block("C1", 0, 0, 0) + "," + Block("K1", 5000, 0, 0, @"""Id"": ""HC-1""") + "," +
                           Block("X", 9000, 0, 0, @"""Other"": ""1"""));
            // Only C1 carries every cargo key. K1 and X have other user text.
            Assert.Equal(["C1"], BlockSelectionUtils.FindBlockMatchAllKeys(doc, BlockSelectionUtils.CargoKeys).Select(o => o.Attributes.Name));

            Answer("X");
            // The answered pick X has none of the mass keys, so nothing is returned.
            Assert.Equal(Result.Nothing, CommandUtils.GetBlocksWithAnyUserTextKey(doc, BlockSelectionUtils.AnyMassBlockKeys, Enums.SearchScope.Both, out _));

            doc.Named("K1").Select(true);
            doc.Named("X").Select(true);
            Answer();
            // With an empty answer, the preselection is used. X is filtered out, K1 is kept, and
            // preSelected reports it.
            Assert.Equal(Result.Success, CommandUtils.GetBlocksWithAnyUserTextKey(doc, BlockSelectionUtils.AnyMassBlockKeys, Enums.SearchScope.Both, out var picked, out bool preSelected));
            Assert.True(preSelected);
            Assert.Equal(["K1"], picked.Select(r => r.Object().Attributes.Name));
        }

        [Fact]
        public void OnboardCheckUsesTheCogAttributeInMetresOrTheBoxCentre()
        {
            var doc = Deck(Block("In", 0, 0, 0) + "," + Block("Out", 0, -20000, 0) + "," +
                           Block("Cog", 99000, 0, 0, @"""Cog"": ""1.5,0,0"""));
            Point3d min = new Point3d(0, -6000, -1000), max = new Point3d(100000, 6000, 20000);
            Assert.True(doc.Named("In").ValidateObjectsOnboard(min, max));
            Assert.False(doc.Named("Out").ValidateObjectsOnboard(min, max));
            // The Cog value is in metres, relative to the block: 99000 + 1.5 × 1000 = 100500.
            Assert.Equal(new Point3d(100500, 0, 0), RhinoObjectUtils.GetWorldCog(doc.Named("Cog")));
            // The Cog at x 100500 lies past the maximum x of 100000, so the block counts as off
            // board.
            Assert.False(doc.Named("Cog").ValidateObjectsOnboard(min, max));
            Assert.True(doc.Named("In").ValidateObjectsOnboard(min, max, new Point3d(100000, 6000, 20000)));
        }

        [Fact]
        public void GravityDropsOntoTheBlockBelowOrTheFloor()
        {
            var doc = Deck(Block("Base", 0, 0, 0) + "," + Block("Over", 500, 200, 5000) + "," + Block("Aside", 8000, 0, 5000));
            // Over overlaps Base's footprint (0..2000 by 0..1000), so it drops onto Base's top at
            // 1000. Aside has nothing below it and drops to the floor. Both rest 0.1 above their
            // support.
            int moved = ObjTransformationService.MoveByGravity(doc, [doc.Named("Over"), doc.Named("Aside")], floorZ: 0);
            Assert.Equal(2, moved);
            Assert.Equal(1000.1, doc.Box("Over").Min.Z, 6);
            Assert.Equal(0.1, doc.Box("Aside").Min.Z, 6);
        }

        /// <summary>
        /// Rounds to six places so floating-point noise left by the transforms does not fail exact
        /// comparisons.
        /// </summary>
        private static Point3d Round(Point3d p) => new Point3d(Math.Round(p.X, 6), Math.Round(p.Y, 6), Math.Round(p.Z, 6));
    }
}
