/*
 * Checks the lashing report's calculations, direction codes, cargo picking, lashing reading and
 * layout pages. The calculator tests feed one shared LashingReportCalculator, built from the
 * shipped config tables, with inputs from Input and Lashing and compare results to three decimals.
 * The document tests each call Ship, which writes a new JSON scene to a temporary file and opens
 * it, so no two tests share objects, pages or user text. The layout tests go through one
 * LashingLayoutService per document, and each page-level call must come after CreateLayout for the
 * same cargo.
 */
using LanriLor.Commands;
using LanriLor.Config;
using LanriLor.Constants;
using LanriLor.Models.Lashing;
using LanriLor.UI.Services;
using LanriLor.Utilities;
using LanriLor.Utilities.CargoUtils;
using LanriLor.Utilities.SelectionUtils;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static LanriLor.Tests.TestDocument;
using static LanriLor.Utilities.SelectionUtils.Enums;

namespace LanriLor.Tests
{
    /// <summary>The lashing report's jobs, run through the services with the arguments
    /// LashingReportViewModel passes.</summary>
    public class LashingReportTests
    {
        /// <summary>The shipped tables, handed to the calculator as the view model hands them.</summary>
        private static readonly LashingReportCalculator Calculator = new(new LashingReportReferenceData
        {
            CalculationMethods = Choices(Shipped.CalculationMethods),
            VerticalPositions = Choices(Shipped.VerticalPositions),
            LongitudinalPositions = Choices(Shipped.LongitudinalPositions),
            TransverseDirections = Choices(Shipped.TransverseDirections),
            LongitudinalDirections = Choices(Shipped.LongitudinalDirections),
            BaseTransverseAccelerations = Shipped.BaseTransverseAccelerations.Select(row => (IReadOnlyList<double>)row.ToArray()).ToArray(),
            BaseLongitudinalAccelerations = Shipped.BaseLongitudinalAccelerations.ToArray(),
            BaseVerticalAccelerations = Shipped.BaseVerticalAccelerations.ToArray(),
            PositionCorrections = Shipped.PositionCorrections.Select(c => new PositionCorrectionDefinition(c.Factor, c.Exponent, c.Anchors)).ToArray()
        });

        /// <summary>
        /// Reads the provider on each access rather than caching, so every use sees what
        /// LashingReportConfigProvider.Get returns at that moment.
        /// </summary>
        private static LashingReportConfig Shipped => LashingReportConfigProvider.Get();

        /// <summary>Compares to three decimals.</summary>
        private static void Near(double[] expected, params double[] actual) =>
            Assert.Equal(expected.Select(v => Math.Round(v, 3)), actual.Select(v => Math.Round(v, 3)));

        /// <summary>
        /// Carries only each entry's Value and Label into the calculator's LashingChoice, keeping
        /// their order, so list positions match the shipped table.
        /// </summary>
        private static LashingChoice[] Choices(List<LashingChoiceConfig> choices) => choices.Select(c => new LashingChoice(c.Value, c.Label)).ToArray();

        /// <summary>10 t on deck, high, at 0.5 L of a 100 m, 20 m beam, 15 kn ship; friction 0.3.</summary>
        private static LashingReportInput Input(double gm = 1.5, int method = 1, int vertical = 1, int longitudinal = 5, double lpp = 100, double speed = 15,
                                                params LashingInputData[] lashings) => new()
        {
            SelectedCalculationMethod = LashingCodeMapper.ToCalculationMethod(method),
            SelectedVerticalPosition = vertical, SelectedLongitudinalPosition = longitudinal,
            Lpp = lpp, Beam = 20, Speed = speed, Gm = gm, CargoMass = 10, Friction = 0.3, TippingLeverArm = 1.5, StabilityLeverArm = 0.5,
            Lashings = lashings
        };

        /// <summary>A 100 kN lashing 1 m from the tipping edge, with direction codes as the rows hold them.</summary>
        private static LashingInputData Lashing(int number, int transverse, int longitudinal, double alpha = 30, double beta = 0) => new()
        {
            Number = number, MaxSecuringLoad = 100, VerticalAngle = alpha, HorizontalAngle = beta, HorizontalDistance = 1,
            TransverseDirection = LashingCodeMapper.ToTransverseDirection(transverse),
            LongitudinalDirection = LashingCodeMapper.ToLongitudinalDirection(longitudinal)
        };

        /// <summary>Ship strings, a vessel block with gm, and "Crate" cargo blocks C1 and C2 whose block holds
        /// a box and three lashings (given in another order than the sync's).</summary>
        private static RhinoDoc Ship()
        {
            // A line object dropping from z 1000 to 0, with the lashing's type, strength and
            // directions as user text; alpha 30, beta 10 and distance 0.5 are the same for every
            // lashing.
            static string Lash(string type, string kN, string transverse, string longitudinal) =>
                $@"{{ ""userText"": {{ ""lashtype"": ""{type}"", ""strength in kN"": ""{kN}"", ""direction transversal"": ""{transverse}"",
                   ""direction longitudinal"": ""{longitudinal}"", ""alpha"": ""30"", ""beta"": ""10"", ""distance"": ""0.5"" }},
                   ""geometry"": {{ ""type"": ""line"", ""points"": [[0,0,1000],[0,0,0]] }} }}";
            // An instance of the Crate block moved x along the deck, with the cargo keys the
            // selection and sync read; Weight is text "10".
            static string Cargo(string name, double x) =>
                $@"{{ ""name"": ""{name}"", ""userText"": {{ ""POL"": ""Bremen"", ""POD"": ""Houston"", ""Ref"": ""R1"", ""Items"": ""Crate"", ""Weight"": ""10"" }},
                   ""geometry"": {{ ""type"": ""instance"", ""block"": ""Crate"", ""insert"": [{x},0,0] }} }}";
            // The $$ raw string keeps single braces as literal JSON, and only the doubled braces
            // interpolate Lash and Cargo.
            string json = $$"""
            { "strings": { "Ship_Type": "MV Lanri", "Ship_Lpp": "120", "Ship_Beam": "24", "Ship_Speed": "14" },
              "views": [ "Top", "Perspective" ], "activeView": "Top",
              "blocks": [ { "name": "Hull", "objects": [ { "geometry": { "type": "box", "min": [0,-6000,-1000], "max": [100000,6000,0] } } ] },
                          { "name": "Crate", "objects": [ { "geometry": { "type": "box", "min": [0,0,0], "max": [2000,1000,1000] } },
                            {{Lash("chain", "100", "Starboard", "-")}}, {{Lash("chain", "100", "Port", "Forward")}}, {{Lash("belt", "50", "Port", "Aft")}} ] } ],
              "objects": [ { "name": "Ship", "userText": { "gm": "2", "list": "0", "trim": "0" }, "geometry": { "type": "instance", "block": "Hull", "insert": [0,0,0] } },
                           {{Cargo("C1", 10000)}}, {{Cargo("C2", 20000)}} ] }
            """;
            // A fresh GUID in the name gives each call its own file, so a SaveAs in one test
            // cannot overwrite another test's scene.
            var path = Path.Combine(Path.GetTempPath(), $"lanrilor-{Guid.NewGuid():N}.json");
            File.WriteAllText(path, json);
            return RhinoDoc.OpenFile(path);
        }

        /// <summary>
        /// Casts straight to InstanceObject, so a name that resolves to a non-instance object fails
        /// with an invalid cast.
        /// </summary>
        private static InstanceObject Cargo(RhinoDoc doc, string name) => (InstanceObject)doc.Named(name);

        [Fact]
        public void CalculateGivesForcesAndCapacitiesWithTheirStatusFromTheShippedTables()
        {
            // Codes as the rows hold them: transverse 2 is Port, 3 is Starboard, 1 is none;
            // longitudinal 2 is Forward, 3 is Aft.
            var snapshot = Calculator.Calculate(Input(lashings: [Lashing(1, 2, 1), Lashing(2, 3, 1), Lashing(3, 1, 2), Lashing(4, 1, 3)]));
            // Method code 1 maps to Advanced, and a full input with valid GM and Lpp produces no
            // messages.
            Assert.Equal(("Advanced", 0), (snapshot.SelectedCalculationMethodLabel, snapshot.Messages.Count));
            // Forces are the 10 t mass times each acceleration (10 x 6.7 = 67, 10 x 3.8 = 38), and
            // the tipping moment is 67 x the 1.5 m tipping lever arm = 100.5.
            Near([6.7, 4.3, 3.8, 67, 38, 100.5], snapshot.TransverseAcceleration, snapshot.VerticalAcceleration, snapshot.LongitudinalAcceleration,
                 snapshot.TransverseForce, snapshot.LongitudinalForce, snapshot.TippingMoment);
            // Friction on the weight (less the vertical term lengthwise) plus 100/1.5 kN times 0.3 sin 30 + cos 30; tipping: 0.5 m x weight + 100/1.5 x 0.5 m.
            Near([97.165, 84.265, 82.383], snapshot.TransverseCapacityPort, snapshot.LongitudinalCapacityAft, snapshot.TippingCapacityPort);
            // Each capacity gets a text status next to it; the port tipping capacity of 82.383
            // falls short of the 100.5 moment, hence "Not OK".
            Assert.Equal(["OK", "OK", "Not OK"], new[] { snapshot.TransverseCapacityStarboardStatus, snapshot.LongitudinalCapacityForwardStatus, snapshot.TippingCapacityPortStatus });
            // Rows keep the input order and show the direction names, with "-" for a lashing that
            // has no transverse direction.
            Assert.Equal(["Port", "Starboard", "-", "-"], snapshot.CalculationRows.Select(r => r.TransverseDirection));
        }

        /// <summary>
        /// With no lashings given, these inputs produce only the acceleration tables and the
        /// correction and message outputs.
        /// </summary>
        [Fact]
        public void AccelerationsFollowThePositionTheSpeedAndLengthAndTheBeamOverGm()
        {
            var table = Calculator.Calculate(Input(vertical: 4, longitudinal: 9));
            // Vertical position 4 and longitudinal position 9 read different table cells than the
            // defaults (1 and 5).
            Near([5.9, 9.2, 1.5], table.TransverseAcceleration, table.VerticalAcceleration, table.LongitudinalAcceleration);
            Assert.Equal(("On deck, high", "Vertical az"), (table.AccelerationRows[0].RowLabel, table.VerticalAccelerationRows.Single().RowLabel));
            // The first acceleration row exposes its table values at the L0 and L80 columns and
            // its longitudinal value; the vertical row has L80 but no longitudinal value.
            Near([7.1, 7.4, 3.8, 9.2], table.AccelerationRows[0].L0.Value, table.AccelerationRows[0].L80.Value, table.AccelerationRows[0].LongitudinalAcceleration.Value,
                 table.VerticalAccelerationRows[0].L80.Value);
            Assert.Null(table.VerticalAccelerationRows[0].LongitudinalAcceleration);

            // An unknown position takes the first one; Lpp and speed scale every value, and Lpp below 30 zeroes them.
            Near([7.1], Calculator.Calculate(Input(longitudinal: 0)).TransverseAcceleration);
            // Lpp 150 at 20 kn gives a correction of 0.908, and the transverse value follows as
            // 6.7 x 0.908 = 6.083.
            var fast = Calculator.Calculate(Input(lpp: 150, speed: 20));
            Near([0.908, 6.083], fast.SpeedLengthCorrection, fast.TransverseAcceleration);
            // Below Lpp 30 the acceleration is 0 and the single message names the method as not
            // applicable.
            var small = Calculator.Calculate(Input(lpp: 25));
            Assert.Equal((0.0, "Warning: Lpp < 30. The Lashcon IMO method is not applicable."), (small.TransverseAcceleration, small.Messages.Single()));

            // B/GM below 13 raises the transverse value: table anchors in between, the power law below 7.
            var stiff = Calculator.Calculate(Input(gm: 4));
            // With the 20 m beam, GM 20/7.5 gives B/GM 7.5, which reads 1.48 times the base 6.7;
            // GM 4 gives B/GM 5, below 7, so the power law gives 13.728.
            Near([6.7 * 1.48, 13.728], Calculator.Calculate(Input(gm: 20 / 7.5)).TransverseAcceleration, stiff.TransverseAcceleration);
            Assert.Equal("Note! B/GM < 7 Accelerations are extrapolated outside the range given in Annex 13.", stiff.Messages.Single());

            // B/GM below 4, and a blank or negative GM, give no result; only the first gives a message.
            var tender = Calculator.Calculate(Input(gm: 6, lashings: [Lashing(1, 2, 1)]));
            // GM 6 gives B/GM 20/6 = 3.33, below 4, so the transverse force is 0 and no
            // calculation rows are built, even with one lashing given.
            Assert.Equal(("Warning! B/GM < 4. Transverse accelerations are not calculated.", 0.0, 0), (tender.Messages.Single(), tender.TransverseForce, tender.CalculationRows.Count));
            // A GM of 0 or -1 gives no messages, an empty status and no rows, unlike the B/GM < 4
            // case.
            Assert.All(new[] { 0.0, -1.0 }.Select(gm => Calculator.Calculate(Input(gm: gm, lashings: [Lashing(1, 2, 1)]))),
                       none => Assert.Equal((0, "", 0), (none.Messages.Count, none.TransverseCapacityPortStatus, none.CalculationRows.Count)));
        }

        [Fact]
        public void CapacityChecksCountEachLashingByMethodAndLeaveFlatWideLashingsOutOfAlternativeTipping()
        {
            // 1: port at 30/60 deg; 2: starboard at 50/60 deg; 3: port and forward at 30/0 deg.
            LashingInputData[] lashings = [Lashing(1, 2, 1, beta: 60), Lashing(2, 3, 1, alpha: 50, beta: 60), Lashing(3, 2, 2)];

            // Advanced: 100/1.5 kN, one direction only (transverse first), and every lashing tips.
            var advanced = Calculator.Calculate(Input(lashings: lashings));
            // 55.1 = 10 x (9.81 - 4.3), the weight less the vertical term; no lashing adds forward
            // capacity because lashing 3 is counted transversely. Lashings 1 and 3 both pull to
            // port, hence two lashing terms in the tipping capacity.
            Near([0.3 * 55.1, 49.05 + 2 * (100 / 1.5) * 0.5], advanced.LongitudinalCapacityForward, advanced.TippingCapacityPort);
            // A lashing with beta over 45 produces no message under Advanced.
            Assert.Empty(advanced.Messages);

            // Alternative: 100/1.35 kN, counted both ways, tipping x 0.9; lashing 1 (alpha < 45, beta > 45) does not tip, 2 tips with a warning.
            var alternative = Calculator.Calculate(Input(method: 2, lashings: lashings));
            // Lashing 3 now counts both transversely and lengthwise: 100/1.35 times 0.15 is added
            // forward. Tipping uses 0.9 times the lashing term, and only lashing 3 tips to port
            // because lashing 1 is excluded.
            Near([29.43 + (100 / 1.35) * (0.3 + Math.Cos(Math.PI / 6) * 1.5), 0.3 * 55.1 + (100 / 1.35) * 0.15, 49.05 + 0.9 * (100 / 1.35) * 0.5, 110.525],
                 alternative.TransverseCapacityPort, alternative.LongitudinalCapacityForward, alternative.TippingCapacityPort, alternative.TippingCapacityStarboard);
            // HighBeta flags only lashings that still tip with beta over 45; lashing 1 has beta 60
            // but is excluded, so it reads "No".
            Assert.Equal(["Yes No", "No Yes", "No No"], alternative.CalculationRows.Select(r => r.ExcludedFromTipping + " " + r.HighBeta));
            // The exclusion note comes before the beta warning, and each lists the lashing
            // numbers.
            Assert.Equal(["Note: lashings excluded from tipping: 1", "Warning: tipping capacity includes lashings with beta > 45 deg: 2"], alternative.Messages);
        }

        [Fact]
        public void DirectionCodesOfTheShippedChoicesMapToTheCalculationsDirections()
        {
            // Sync matches the lashings' direction text to these labels; rows hold their codes.
            Assert.Equal(["None", "Port", "Starboard"], Shipped.TransverseDirections.Select(c => LashingCodeMapper.ToTransverseDirection(c.Value).ToString()));
            // The shipped choices' values follow the same code order as the rows: none, then
            // Forward, then Aft.
            Assert.Equal(["None", "Forward", "Aft"], Shipped.LongitudinalDirections.Select(c => LashingCodeMapper.ToLongitudinalDirection(c.Value).ToString()));
            Assert.Equal(["Advanced", "Alternative"], Shipped.CalculationMethods.Select(c => LashingCodeMapper.ToCalculationMethod(c.Value).ToString()));
            // Code 0 maps to None, and a method code outside the shipped values (7) maps to
            // Advanced.
            Assert.Equal((LashingTransverseDirection.None, LashingCalculationMethod.Advanced), (LashingCodeMapper.ToTransverseDirection(0), LashingCodeMapper.ToCalculationMethod(7)));
        }

        [Fact]
        public void SelectCargoPicksABlockWithACargoKey()
        {
            var doc = Ship();
            // The answer is set before the call that prompts "Please select Cargo", so the pick
            // resolves to C1.
            Answer("C1");
            // C1 carries cargo keys such as Weight and POL, so it matches one of the mass-block
            // keys, and the only pick comes back with Success.
            Assert.Equal(Result.Success, CommandUtils.GetBlocksWithAnyUserTextKey(doc, BlockSelectionUtils.AnyMassBlockKeys, SearchScope.InstanceOnly, out List<ObjRef> picked, "Please select Cargo"));
            Assert.Equal("C1", picked.Single().Object().Attributes.Name);

            // The vessel block holds no cargo key.
            doc.Objects.UnselectAll();
            // The earlier selection is cleared first so the pick of Ship is judged on its own.
            Answer("Ship");
            // Ship's user text holds only gm, list and trim, so the call returns Nothing instead
            // of Success.
            Assert.Equal(Result.Nothing, CommandUtils.GetBlocksWithAnyUserTextKey(doc, BlockSelectionUtils.AnyMassBlockKeys, SearchScope.InstanceOnly, out picked, "Please select Cargo"));
        }

        [Fact]
        public void SyncInfoReadsTheVesselRunsTheAngleScriptAndReadsTheLashingsInRowOrder()
        {
            var doc = Ship();
            // Ship is the only instance whose keys (gm, list, trim) match every vessel key;
            // FirstOrDefault takes it.
            var vessel = doc.FindBlockMatchAllKeys(BlockSelectionUtils.VesselKeys, SearchScope.InstanceOnly).FirstOrDefault();
            Assert.Equal("MV Lanri", DocumentUtils.GetDocumentKeyValue(doc, "Ship_Type"));
            // The document strings are parsed as doubles, and gm comes from the vessel block's own
            // user text.
            Assert.Equal((120.0, 24.0, 14.0, 2.0), (DocumentUtils.GetDocumentDoubleValue(doc, "Ship_Lpp"), DocumentUtils.GetDocumentDoubleValue(doc, "Ship_Beam"),
                                                    DocumentUtils.GetDocumentDoubleValue(doc, "Ship_Speed"), RhinoObjectUtils.GetDouble(vessel, "gm")));

            // addLashAngle belongs to another plug-in: the host reports it and the sync goes on.
            var commandLine = new StringWriter();
            // The host's command-line writer is swapped for a StringWriter to capture the message,
            // and the finally block puts the original back even if the assert throws.
            var console = RhinoApp.CommandLineOut;
            RhinoApp.CommandLineOut = commandLine;
            // RunScript returns false because no loaded plug-in provides addLashAngle.
            try { Assert.False(RhinoApp.RunScript(doc.RuntimeSerialNumber, "addLashAngle Enter", false)); }
            finally { RhinoApp.CommandLineOut = console; }
            Assert.Contains("Unknown command: addLashAngle", commandLine.ToString());

            // Unnumbered lashings sort by transverse direction, then longitudinal, then type; the box is no lashing.
            var lashings = CargoUtilities.GetCargoLashingData(Cargo(doc, "C1"));
            // The block lists the lashings as Starboard, Port Forward and Port Aft; sorting Port
            // before Starboard and Aft before Forward reverses that.
            Assert.Equal(["Port Aft belt", "Port Forward chain", "Starboard - chain"], lashings.Select(l => $"{l.TransverseDirection} {l.LongitudinalDirection} {l.LashType}"));
            // The belt's user text strings become numbers: "50" kN, alpha "30", beta "10" and
            // distance "0.5".
            Assert.Equal((50.0, 30.0, 10.0, 0.5), (lashings[0].MaxLoadCapacity, lashings[0].Alpha, lashings[0].Beta, lashings[0].Distance));
        }

        [Fact]
        public void CreateLayoutImportsTheTemplatePageOncePerCargoShowingOnlyThatCargo()
        {
            var doc = Ship();
            var service = new LashingLayoutService(doc);
            var cargo = Cargo(doc, "C1");
            // The page name joins the cargo's Items value "Crate" and a running number starting at
            // 1, and the new page becomes the active view.
            Assert.Equal(Result.Success, service.CreateLayout(cargo));

            var page = PageUtils.FindFirstLayoutByCargoId(doc, cargo.Id);
            Assert.Equal(("Lashing_Crate_1", page), (page.PageName, doc.Views.ActiveView));
            var details = page.GetDetailViews();
            // The template page brings four details: two flat and two perspective.
            Assert.Equal(4, details.Length);
            // Each detail hides every object except the cargo, including the vessel, and aims at
            // the cargo's centre: insert x 10000 plus half of the 2000 x 1000 x 1000 box gives
            // (11000, 500, 500).
            Assert.All(details, detail => Assert.Equal((false, true, true, new Point3d(11000, 500, 500)),
                (cargo.Attributes.HasHideInDetailOverrideSet(detail.Id), doc.Named("C2").Attributes.HasHideInDetailOverrideSet(detail.Id),
                 doc.Named("Ship").Attributes.HasHideInDetailOverrideSet(detail.Id), detail.Viewport.CameraTarget)));

            // Flat details share the scale that fits the 2000 long cargo in a 180 wide detail; the
            // perspectives look down from either side at 50 mm.
            Assert.All(details.Take(2), d => Assert.Equal(180 / 2000.0, d.DetailGeometry.PageToModelRatio, 9));
            // Index 2 and 3 are the perspectives; the flat scale 180/2000 = 0.09 is checked to
            // nine places.
            Assert.True(details[2].Viewport.IsPerspectiveProjection && details[3].Viewport.Camera35mmLensLength == 50);
            Assert.True(details[2].Viewport.CameraLocation.Y > 500 && details[3].Viewport.CameraLocation.Y < 500 && details[3].Viewport.CameraLocation.Z > 500);

            // A second layout for the same cargo is refused; the next cargo's page takes the next number.
            Assert.Equal(Result.Nothing, service.CreateLayout(cargo));
            // C2 gets Lashing_Crate_2 even though its Items value is also "Crate", so numbering
            // counts existing pages.
            Assert.Equal(Result.Success, service.CreateLayout(Cargo(doc, "C2")));
            Assert.Equal(["Lashing_Crate_1", "Lashing_Crate_2"], doc.Views.GetPageViews().Select(p => p.PageName));
        }

        [Fact]
        public void UpdateLayoutWritesTheReportOntoTheCargosPageAndTheDocumentKeepsIt()
        {
            var doc = Ship();
            var service = new LashingLayoutService(doc);
            var cargo = Cargo(doc, "C1");
            var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Input.Cargo.Name"] = "Crate",
                ["Result.TransverseCapacityPortStatus"] = "OK",
                [LashingLayoutFields.LashingMaxSecuringLoad(1)] = "100"
            };
            // Before a page exists for the cargo the update returns Nothing and writes nowhere.
            Assert.Equal(Result.Nothing, service.UpdateLayoutData(cargo, data));
            service.CreateLayout(cargo);
            Assert.Equal(Result.Success, service.UpdateLayoutData(cargo, data));

            // Saving and reopening from the same path shows the values live in the file and not
            // only in memory.
            doc.SaveAs(doc.Path);
            var page = PageUtils.FindFirstLayoutByCargoId(RhinoDoc.OpenFile(doc.Path), cargo.Id);
            // LashingMaxSecuringLoad(1) is stored under the key "Input.Lashing.Row1.MSL".
            Assert.Equal(("Crate", "OK", "100"), (PageUtils.GetUserText(page, "Input.Cargo.Name"), PageUtils.GetUserText(page, "Result.TransverseCapacityPortStatus"),
                                                  PageUtils.GetUserText(page, "Input.Lashing.Row1.MSL")));
        }

        [Fact]
        public void RefreshViewsHidesNewObjectsAndRecentresOnTheMovedCargo()
        {
            var doc = Ship();
            var service = new LashingLayoutService(doc);
            var cargo = Cargo(doc, "C1");
            // With no page for C1 yet, refreshing returns Nothing.
            Assert.Equal(Result.Nothing, service.RefreshLayoutViews(cargo));
            service.CreateLayout(cargo);

            // A Crate instance added at x 30000 after the page exists has no hide overrides until
            // the refresh.
            var added = doc.Objects.Find(doc.Objects.AddInstanceObject(doc.InstanceDefinitions.Find("Crate").Index, Transform.Translation(30000, 0, 0)));
            // Moving C1 3000 along y shifts its centre from (11000, 500, 500) to (11000, 3500,
            // 500), which the refreshed details must target.
            doc.Objects.Transform(cargo, Transform.Translation(0, 3000, 0), true);
            Assert.Equal(Result.Success, service.RefreshLayoutViews(cargo));
            Assert.All(PageUtils.FindFirstLayoutByCargoId(doc, cargo.Id).GetDetailViews(), detail =>
            {
                // The refresh adds hide overrides for objects created after the layout, on every
                // detail.
                Assert.True(added.Attributes.HasHideInDetailOverrideSet(detail.Id));
                Assert.Equal(new Point3d(11000, 3500, 500), detail.Viewport.CameraTarget);
            });
        }
    }
}
