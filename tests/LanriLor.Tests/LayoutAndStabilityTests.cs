using System.Diagnostics;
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
        private const string Page = """
            { "name": "Detail", "page": "Layout", "geometry": { "type": "detail", "points": [[10,100,0],[410,300,0]], "scale": 500 } },
            { "name": "Frame", "page": "Layout", "groups": [ "DefaultLayout" ],
              "geometry": { "type": "polyline", "points": [[10,100,0],[410,100,0],[410,300,0],[10,300,0],[10,100,0]] } }
            """;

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
            Assert.Equal(new Point3d(-40, 75, 0), frame.Min);
            Assert.Equal(new Point3d(460, 325, 0), frame.Max);
        }

        [Fact]
        public void ScaleLayoutRefusesAModelViewAndAnOutOfRangeScale()
        {
            Deck(Page, activeView: "Top");
            Answer("400");
            Assert.False(RhinoApp.RunScript("br_ScaleLayout", false));

            var doc = Deck(Page, activeView: "Layout");
            Answer("900");
            Assert.False(RhinoApp.RunScript("br_ScaleLayout", false));
            Assert.Equal(new Point3d(10, 100, 0), doc.Box("Frame").Min);
        }
    }

    /// <summary>Starts the stability service stand-in on a loopback port in a folder of its own.</summary>
    public sealed class Loco3Service : IDisposable
    {
        public const int Port = 5071;
        private readonly Process _process;

        public Loco3Service()
        {
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "loco3-" + Guid.NewGuid().ToString("N"))).FullName;
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Loco3.exe");
            _process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {Port}")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            _process.StandardOutput.ReadLine();
        }

        public string Folder { get; }

        public string ReadLine() => _process.StandardOutput.ReadLine();

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }

    public class StabilityTests : IClassFixture<Loco3Service>
    {
        private readonly Loco3Service _service;

        static StabilityTests() => new SaveTanksState();

        public StabilityTests(Loco3Service service) => _service = service;

        [Fact]
        public void SaveTankStatesStoresTheShipsTanksAndKeepsThemWhenTheServiceIsDown()
        {
            var doc = Deck("", strings: $@", ""Ship_Type"": ""9876543"", ""Loco3_Port"": ""{Loco3Service.Port}""");
            Assert.True(RhinoApp.RunScript("br_SaveTankStates", false));
            var tanks = ObjectMapper.DeserializeList<TankStateDto>(doc.Strings.GetValue("Loco3_Tankstates"));
            Assert.Equal(["WBT1P", "WBT1S", "FOT2C"], tanks.Select(t => t.Identifier));
            Assert.True(tanks[2].FixFsm);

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
            Assert.True(ApiSafeCall.RunAsync(() => client.ImportStowagePlan(plan)).GetAwaiter().GetResult());

            Assert.Equal("stowage-plan ship=9876543 covers=1 cargos=1 tanks=1 totalCargoMass=12.5", _service.ReadLine());
            var posted = File.ReadAllText(Path.Combine(_service.Folder, "last-stowage-plan.json"));
            Assert.Contains(@"""orientation"":""BULKHEAD""", posted);
            Assert.Contains(@"""lcg"":20,""tcg"":-1,""vcg"":0.2", posted);
        }
    }
}
