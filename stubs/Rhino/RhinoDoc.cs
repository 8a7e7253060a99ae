// Stand-in for the CAD program's SDK (RhinoCommon): the application and an in-memory document
// with its tables, raising the events where the host raises them.
using System.Collections.Concurrent;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public enum UnitSystem
    {
        Millimeters = 2
    }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321E+308;
        public const double ZeroTolerance = 2.3283064365386963E-10;

        /// <summary>Millimetres are the only unit here.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => 1.0;

        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
    }

    public static class RhinoApp
    {
        private static readonly ConcurrentQueue<Action> UiQueue = new ConcurrentQueue<Action>();

        /// <summary>Where the command line goes; the host points it at its console.</summary>
        public static TextWriter CommandLineOut { get; set; } = Console.Out;

        /// <summary>Where prompts are answered from, one line per answer; null when input has ended.</summary>
        public static Func<string> CommandLineIn { get; set; } = () => null;

        public static event EventHandler Idle;

        public static UI.ToolbarFileCollection ToolbarFiles { get; } = new UI.ToolbarFileCollection();

        public static void WriteLine(string message) => CommandLineOut.WriteLine(message);

        public static void InvokeOnUiThread(Delegate method, params object[] args) => UiQueue.Enqueue(() => method.DynamicInvoke(args));

        /// <summary>The host's part between commands: runs queued UI-thread work, then raises Idle.</summary>
        public static void RunIdle()
        {
            while (UiQueue.TryDequeue(out var action)) action();
            Idle?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>Runs a registered command by its English name on the active document and
        /// reports its result; a command's exception reaches the caller.</summary>
        public static bool RunScript(string script, bool echo)
        {
            if (!Commands.Command.Registered.TryGetValue(script.Trim(), out var command))
            {
                WriteLine($"Unknown command: {script.Trim()}");
                return false;
            }
            var result = command.Run(RhinoDoc.ActiveDoc);
            if (echo) WriteLine($"{command.EnglishName}: {result}");
            return result == Commands.Result.Success;
        }

        /// <summary>Runs a script on the document: "-ImportLayout "file"" imports the file's pages,
        /// another name runs that registered command; an unknown name is reported as the host does.</summary>
        public static bool RunScript(uint documentSerialNumber, string script, bool echo)
        {
            var tokens = System.Text.RegularExpressions.Regex.Matches(script, "\"[^\"]*\"|\\S+").Cast<System.Text.RegularExpressions.Match>()
                .Select(m => m.Value.Trim('"')).Where(t => t != "!").ToList();
            if (tokens.Count == 0) return false;
            var name = tokens[0].TrimStart('_');
            var doc = RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber);
            if (name.Equals("-ImportLayout", StringComparison.OrdinalIgnoreCase))
                return doc != null && tokens.Count > 1 && File.Exists(tokens[1]) && FileIO.DocumentFile.ImportPages(doc, RhinoDoc.ReadDetached(tokens[1])) > 0;
            return RunScript(name, echo);
        }

        internal static string ReadAnswer()
        {
            var line = CommandLineIn();
            if (line != null) CommandLineOut.WriteLine("> " + line);
            return line;
        }
    }

    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) => Document = doc;
        public RhinoDoc Document { get; }
        public uint DocumentSerialNumber => Document.RuntimeSerialNumber;
    }

    public class RhinoTransformObjectsEventArgs : EventArgs
    {
        internal RhinoTransformObjectsEventArgs(RhinoObject[] objects, Geometry.Transform xform, bool copy)
        {
            Objects = objects;
            Transform = xform;
            ObjectsWillBeCopied = copy;
        }

        public RhinoObject[] Objects { get; }
        public Geometry.Transform Transform { get; }
        public bool ObjectsWillBeCopied { get; }
    }

    public class RhinoDoc
    {
        internal static readonly List<RhinoDoc> OpenDocs = new List<RhinoDoc>();
        private static uint _lastSerial;
        private uint _lastUndoRecord;

        private RhinoDoc()
        {
            RuntimeSerialNumber = ++_lastSerial;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Groups = new GroupTable();
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Views = new ViewTable(this);
            Strings = new StringTable();
            HatchPatterns = new HatchPatternTable();
            DimStyles = new DimStyleTable();
            Layers.Add(new Layer { Name = "Default" });
        }

        public static RhinoDoc ActiveDoc { get; private set; }
        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<RhinoTransformObjectsEventArgs> BeforeTransformObjects;

        public uint RuntimeSerialNumber { get; }
        public string Name => string.IsNullOrEmpty(Path) ? "Untitled" : System.IO.Path.GetFileName(Path);
        public string Path { get; internal set; }
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180;
        public UnitSystem ModelUnitSystem => UnitSystem.Millimeters;
        public UnitSystem PageUnitSystem => UnitSystem.Millimeters;

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public GroupTable Groups { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public ViewTable Views { get; }
        public StringTable Strings { get; }
        public HatchPatternTable HatchPatterns { get; }
        public DimStyleTable DimStyles { get; }

        public static RhinoDoc Create(string modelTemplateFileName)
        {
            var doc = new RhinoDoc();
            OpenDocs.Add(doc);
            ActiveDoc = doc;
            return doc;
        }

        /// <summary>Opens a document file (the stand-in's JSON format) as the active document.</summary>
        public static RhinoDoc OpenFile(string path)
        {
            var doc = Create(null);
            FileIO.DocumentFile.Read(doc, File.ReadAllText(path));
            doc.Path = path;
            return doc;
        }

        /// <summary>Reads a document file without opening it, as the host reads a linked or
        /// imported file.</summary>
        internal static RhinoDoc ReadDetached(string path)
        {
            var doc = new RhinoDoc();
            FileIO.DocumentFile.Read(doc, File.ReadAllText(path));
            return doc;
        }

        /// <summary>Undo records are counted; the stand-in host has no undo command.</summary>
        public uint BeginUndoRecord(string description) => ++_lastUndoRecord;

        public bool EndUndoRecord(uint undoRecordSerialNumber) => undoRecordSerialNumber > 0 && undoRecordSerialNumber <= _lastUndoRecord;

        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber) => OpenDocs.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);

        public bool SaveAs(string path)
        {
            File.WriteAllText(path, FileIO.DocumentFile.Write(this));
            Path = path;
            return true;
        }

        public void Dispose()
        {
            CloseDocument?.Invoke(this, new DocumentEventArgs(this));
            OpenDocs.Remove(this);
            if (ActiveDoc == this) ActiveDoc = OpenDocs.LastOrDefault();
        }

        internal void OnBeforeTransform(RhinoObject[] objects, Geometry.Transform xform, bool copy) =>
            BeforeTransformObjects?.Invoke(this, new RhinoTransformObjectsEventArgs(objects, xform, copy));
    }
}

namespace Rhino.ApplicationSettings
{
    /// <summary>The application's file settings.</summary>
    public static class FileSettings
    {
        /// <summary>The host's file search paths: the folders listed in the RHINO_SEARCH_PATHS
        /// environment variable, separated as in PATH (':' here, ';' on Windows).</summary>
        public static string[] GetSearchPaths() =>
            (Environment.GetEnvironmentVariable("RHINO_SEARCH_PATHS") ?? "").Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);
    }
}
