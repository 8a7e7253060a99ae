using Rhino;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanriLor.Tests
{
    /// <summary>Opens a stand-in document from JSON and answers the commands' prompts.</summary>
    internal static class TestDocument
    {
        public static RhinoDoc Open(string json)
        {
            var path = Path.Combine(Path.GetTempPath(), $"lanrilor-{Guid.NewGuid():N}.json");
            File.WriteAllText(path, json);
            return RhinoDoc.OpenFile(path);
        }

        public static void Answer(params string[] lines)
        {
            var queue = new Queue<string>(lines);
            RhinoApp.CommandLineIn = () => queue.Count > 0 ? queue.Dequeue() : null;
        }
    }
}
