using LanriLor.Commands.Distribution;
using Rhino;
using Rhino.DocObjects;
using Xunit;

namespace LanriLor.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void CargoUpMovesToNextDeck()
        {
            var doc = TestDocument.Open(@"{ ""strings"": { ""Ship_DeckHeights"": ""0,3000"" },
              ""blocks"": [ { ""name"": ""B"", ""objects"": [ { ""geometry"": { ""type"": ""box"", ""min"": [0,0,0], ""max"": [10,10,10] } } ] } ],
              ""objects"": [ { ""name"": ""C1"", ""userText"": { ""POL"": ""A"", ""POD"": ""B"", ""Ref"": ""R"" }, ""geometry"": { ""type"": ""instance"", ""block"": ""B"", ""insert"": [0,0,0] } } ] }");
            new CargoUp();
            TestDocument.Answer("C1");
            Assert.True(RhinoApp.RunScript("br_CargoUp", false));
            Assert.Equal(3000, ((InstanceObject)doc.Objects.First()).InsertionPoint.Z);
        }
    }
}
