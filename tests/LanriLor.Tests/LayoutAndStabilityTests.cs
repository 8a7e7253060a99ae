/*
 * Runs the layout and stability commands through RhinoApp.RunScript against documents built by
 * TestDocument.Deck, with queued command-line answers supplying the prompts. The layout tests
 * check the resulting detail scale and bounding boxes, and call private MakeLayout members through
 * reflection. The stability tests share one Loco3Service fixture: a child process on a fixed
 * loopback port whose output lines and saved files are read back to check what the client sent.
 */
using System.Diagnostics;
using System.Reflection;
using LanriLor.Clients;
using LanriLor.Commands.Layout;
using LanriLor.Commands.Loco3;
using LanriLor.Models.Dto;
using LanriLor.Utilities;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static LanriLor.Tests.TestDocument;

namespace LanriLor.Tests
{
    public class LayoutTests
    {
        /// <summary>
        /// Detail and frame share the rectangle (10,100)-(410,300) at scale 500, so a rescale shows
        /// up as the frame growing about its centre (210,200).
        /// </summary>
        private const string Page = """
            { "name": "Detail", "page": "Layout", "geometry": { "type": "detail", "points": [[10,100,0],[410,300,0]], "scale": 500 } },
            { "name": "Frame", "page": "Layout", "groups": [ "DefaultLayout" ],
              "geometry": { "type": "polyline", "points": [[10,100,0],[410,100,0],[410,300,0],[10,300,0],[10,100,0]] } }
            """;

        /// <summary>
        /// The static constructor runs once before the first test of the class and creates a
        /// ScaleLayout before any script names br_ScaleLayout.
        /// </summary>
        static LayoutTests() => new ScaleLayout();

        [Fact]
        public void ScaleLayoutSetsTheDetailScaleAndScalesTheFrameGroup()
        {
            var doc = Deck(Page, activeView: "Layout");
            Answer("400");
            Assert.True(RhinoApp.RunScript("br_ScaleLayout", false));
            ((DetailViewObject)doc.Named("Detail")).GetFormattedScale(DetailViewObject.ScaleFormat.PageLengthToModelLength, out var scale);
            Assert.Equal("1:400", scale);
            var frame = doc.Box("Frame");
            // Going from 1:500 to 1:400 scales the frame by 500/400 = 1.25 about its centre: width
            // 400 becomes 500 (x -40..460) and height 200 becomes 250 (y 75..325).
            Assert.Equal(new Point3d(-40, 75, 0), frame.Min);
            Assert.Equal(new Point3d(460, 325, 0), frame.Max);
        }

        [Fact]
        public void ScaleLayoutRefusesAModelViewAndAnOutOfRangeScale()
        {
            // A model view is active, so the run is expected to return false even though the scale
            // is valid.
            Deck(Page, activeView: "Top");
            Answer("400");
            Assert.False(RhinoApp.RunScript("br_ScaleLayout", false));

            var doc = Deck(Page, activeView: "Layout");
            Answer("900");
            Assert.False(RhinoApp.RunScript("br_ScaleLayout", false));
            // The frame keeps its original minimum, so the rejected 900 left the document
            // unchanged.
            Assert.Equal(new Point3d(10, 100, 0), doc.Box("Frame").Min);
        }

        /// <summary>br_MakeLayout reads cargo through Port, which mono cannot load; the layer order and the
        /// table drawing it rests on are entered by reflection, with the request RunCommand builds.</summary>
        [Fact]
        public void MakeLayoutCentresTableTextOnItsColumnsAndOrdersRowsWithoutEveryPortLayer()
        {
            var doc = Deck("");
            LayerUtils.FindLayerByFullPath(doc, "Cargo::POL::Hamburg", createIfMissing: true);
            LayerUtils.FindLayerByFullPath(doc, "Cargo::POL::Bremen", createIfMissing: true);
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
            // No Cargo::POD or Cargo::Ref layer: those rows keep their own order.
            var order = new object[] { doc, null, null, null };
            typeof(MakeLayout).GetMethod("GetSubLayersInUiOrder", Private).Invoke(null, order);
            Assert.Equal(new[] { "Hamburg", "Bremen" }, (List<string>)order[1]);
            Assert.Equal((0, 0), (((List<string>)order[2]).Count, ((List<string>)order[3]).Count));

            var type = typeof(MakeLayout).GetNestedType("TableRequest", BindingFlags.NonPublic);
            var request = Activator.CreateInstance(type);
            // Properties of the private TableRequest are set by name: one header row and one body
            // row of two columns, with every body cell returning Bremen.
            foreach (var (name, value) in new (string, object)[] { ("Key", "PORT_SUMMARY"), ("AnchorTablePoint", new Point3d(3, 5, 0)), ("Cols", 2), ("Rows", 1),
                         ("HeaderTitles", new[] { "Loading Port en route", "Discharging Port en route" }), ("GetCellText", (Func<int, int, string>)((c, r) => "Bremen")) })
                type.GetProperty(name).SetValue(request, value);
            // RenderTable draws on the main viewport of the document's only page view; Single
            // throws unless there is exactly one.
            typeof(MakeLayout).GetMethod("RenderTable", Private).Invoke(null, new[] { doc, doc.Views.GetPageViews().Single().MainViewport, request });
            // The 60 wide columns start at x 3: their MiddleCenter texts are centred at 33 and 93.
            Assert.Equal(new[] { 33.0, 93, 33, 93 }, new[] { "HDR_C1", "HDR_C2", "BODY_R1C1", "BODY_R1C2" }
                .Select(cell => Math.Round(doc.Box("TABLE_TXT_PORT_SUMMARY_" + cell).Center.X, 6)));
        }
    }

    /// <summary>Starts the stability service stand-in on a loopback port in a folder of its own.</summary>
    public sealed class Loco3Service : IDisposable
    {
        public const int Port = 5071;
        private readonly Process _process;

        public Loco3Service()
        {
            // Each fixture gets a new folder under the temp path and uses it as the working
            // directory, so the service's output files land where the tests can read them.
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "loco3-" + Guid.NewGuid().ToString("N"))).FullName;
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Loco3.exe");
            _process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {Port}")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the process writes its first line and then discards it, so the
            // constructor returns only after the service has printed something, and later ReadLine
            // calls get the lines that follow.
            _process.StandardOutput.ReadLine();
        }

        public string Folder { get; }

        public string ReadLine() => _process.StandardOutput.ReadLine();

        public void Dispose()
        {
            // Kills the child process so that it does not outlive the test class.
            _process.Kill();
            _process.Dispose();
        }
    }

    /// <summary>
    /// xUnit creates one Loco3Service for all tests in this class and disposes it after the last
    /// one.
    /// </summary>
    public class StabilityTests : IClassFixture<Loco3Service>
    {
        private readonly Loco3Service _service;

        static StabilityTests() => new SaveTanksState();

        public StabilityTests(Loco3Service service) => _service = service;

        [Fact]
        public void SaveTankStatesStoresTheShipsTanksAndKeepsThemWhenTheServiceIsDown()
        {
            // The strings text starts with a comma because Deck splices it in after the last
            // built-in string entry; the port is the one the fixture service was started on.
            var doc = Deck("", strings: $@", ""Ship_Type"": ""9876543"", ""Loco3_Port"": ""{Loco3Service.Port}""");
            Assert.True(RhinoApp.RunScript("br_SaveTankStates", false));
            var tanks = ObjectMapper.DeserializeList<TankStateDto>(doc.Strings.GetValue("Loco3_Tankstates"));
            Assert.Equal(["WBT1P", "WBT1S", "FOT2C"], tanks.Select(t => t.Identifier));
            Assert.True(tanks[2].FixFsm);

            // Nothing in these tests starts a service on 5079, so the command fails and the stored
            // empty list must stay as it was.
            doc = Deck("", strings: @", ""Ship_Type"": ""9876543"", ""Loco3_Port"": ""5079"", ""Loco3_Tankstates"": ""[]""");
            Assert.False(RhinoApp.RunScript("br_SaveTankStates", false));
            Assert.Equal("[]", doc.Strings.GetValue("Loco3_Tankstates"));
        }

        [Fact]
        public void TheStowagePlanIsPostedInMetresWithEnumsAsNames()
        {
            var client = ApiClientFactory.GetRefitClient<ILocoClientApi>($"http://localhost:{Loco3Service.Port}");
            var plan = new StabilityRequestDto("9876543",
                [new CoverDto("HC-1", 20000, -1000, 200, CoverOrientation.BULKHEAD)],
                [new CargoDto("Crate", 12.5, 2000, 500, 500, 2000, 1000, 1000, 1000, 500, 500)],
                [new TankStateDto("WBT1P", 120.5, 1.025, false)]);
            // The async call is waited on synchronously, and the test expects ApiSafeCall to
            // report true.
            Assert.True(ApiSafeCall.RunAsync(() => client.ImportStowagePlan(plan)).GetAwaiter().GetResult());

            Assert.Equal("stowage-plan ship=9876543 covers=1 cargos=1 tanks=1 totalCargoMass=12.5", _service.ReadLine());
            var posted = File.ReadAllText(Path.Combine(_service.Folder, "last-stowage-plan.json"));
            Assert.Contains(@"""orientation"":""BULKHEAD""", posted);
            // The millimetre values are posted in metres: 20000, -1000 and 200 become 20, -1 and
            // 0.2.
            Assert.Contains(@"""lcg"":20,""tcg"":-1,""vcg"":0.2", posted);
        }
    }
}
