using LanriLor.Utilities;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanriLor.Tests
{
    /// <summary>Opens stand-in documents from their JSON file format and answers the prompts.</summary>
    internal static class TestDocument
    {
        /// <summary>A ship box from (0,-6000,-1000) to (100000,6000,20000), a 2000x1000x1000 "Crate"
        /// block, the Top, Side and Perspective views and a "Layout" page.</summary>
        public static RhinoDoc Deck(string objects, string deckHeights = "0,3000,6000", string strings = "", string activeView = "Top")
        {
            string json = $$"""
            { "strings": { "Ship_DeckHeights": "{{deckHeights}}", "Ship_MinPoint": "0,-6000,-1000", "Ship_MaxPoint": "100000,6000,20000" {{strings}} },
              "views": [ "Top", "Side", "Perspective" ], "pages": [ "Layout" ], "activeView": "{{activeView}}",
              "blocks": [ { "name": "Crate", "objects": [ { "geometry": { "type": "box", "min": [0,0,0], "max": [2000,1000,1000] } } ] } ],
              "objects": [ {{objects}} ] }
            """;
            var path = Path.Combine(Path.GetTempPath(), $"lanrilor-{Guid.NewGuid():N}.json");
            File.WriteAllText(path, json);
            return RhinoDoc.OpenFile(path);
        }

        /// <summary>A "Crate" instance inserted at (x,y,z), with the given user text.</summary>
        public static string Block(string name, double x, double y, double z, string userText = @"""POL"": ""Bremen"", ""POD"": ""Houston"", ""Ref"": ""R1""") =>
            $@"{{ ""name"": ""{name}"", ""userText"": {{ {userText} }}, ""geometry"": {{ ""type"": ""instance"", ""block"": ""Crate"", ""insert"": [{x},{y},{z}] }} }}";

        public static void Answer(params string[] lines)
        {
            var queue = new Queue<string>(lines);
            RhinoApp.CommandLineIn = () => queue.Count > 0 ? queue.Dequeue() : null;
        }

        public static RhinoObject Named(this RhinoDoc doc, string name) => doc.Objects.First(o => o.Attributes.Name == name);

        public static BoundingBox Box(this RhinoDoc doc, string name) => doc.Named(name).GetWorldBoundingBox(Transform.Identity);
    }
}
