// Stand-in for the CAD program's SDK (RhinoCommon): commands, plug-ins and the command-line
// prompts, answered from the lines that RhinoApp.CommandLineIn gives.
using System.Globalization;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Commands
{
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3
    }

    public enum RunMode
    {
        Interactive = 0
    }

    /// <summary>Each command created registers itself by its English name.</summary>
    public abstract class Command
    {
        internal static readonly Dictionary<string, Command> Registered = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        protected Command() => Registered[EnglishName] = this;

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult = 0,
        Cancel = 1,
        Nothing = 2,
        Option = 3,
        Point = 7,
        Object = 12
    }
}

namespace Rhino.Input.Custom
{
    using Rhino.Commands;

    public abstract class GetBaseClass
    {
        private string _prompt = string.Empty;
        private protected GetResult LastResult = GetResult.NoResult;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;

        public Result CommandResult() => LastResult switch
        {
            GetResult.Cancel or GetResult.NoResult => Result.Cancel,
            GetResult.Nothing => Result.Nothing,
            _ => Result.Success
        };

        /// <summary>Shows the prompt and reads the answer; null when input has ended.</summary>
        private protected string Ask(string choices = "")
        {
            RhinoApp.WriteLine(_prompt + choices);
            return RhinoApp.ReadAnswer();
        }
    }

    public class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            OffValue = offValue;
            OnValue = onValue;
        }

        public bool CurrentValue { get; set; }
        internal string OffValue { get; }
        internal string OnValue { get; }
    }

    /// <summary>A typed option name flips its toggle, "name=value" or the value alone sets it.</summary>
    public class GetOption : GetBaseClass
    {
        private readonly List<(string Name, OptionToggle Toggle)> _toggles = new List<(string, OptionToggle)>();
        private bool _acceptNothing;

        /// <summary>An empty answer gives Nothing when accepted, else it cancels, as Enter does in the host.</summary>
        public void AcceptNothing(bool enable) => _acceptNothing = enable;

        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
        {
            _toggles.Add((englishName, toggleValue));
            return _toggles.Count;
        }

        public GetResult Get()
        {
            var line = Ask(" (" + string.Join(" ", _toggles.Select(t => $"{t.Name}={(t.Toggle.CurrentValue ? t.Toggle.OnValue : t.Toggle.OffValue)}")) + ")");
            if (line == null) return LastResult = GetResult.Cancel;
            line = line.Trim();
            if (line.Length == 0) return LastResult = _acceptNothing ? GetResult.Nothing : GetResult.Cancel;

            var parts = line.Split('=');
            foreach (var (name, toggle) in _toggles)
            {
                string value = parts.Length == 2 && name.Equals(parts[0].Trim(), StringComparison.OrdinalIgnoreCase) ? parts[1].Trim() :
                               parts.Length == 1 ? line : null;
                if (value == null) continue;
                if (value.Equals(name, StringComparison.OrdinalIgnoreCase)) toggle.CurrentValue = !toggle.CurrentValue;
                else if (value.Equals(toggle.OnValue, StringComparison.OrdinalIgnoreCase)) toggle.CurrentValue = true;
                else if (value.Equals(toggle.OffValue, StringComparison.OrdinalIgnoreCase)) toggle.CurrentValue = false;
                else continue;
                return LastResult = GetResult.Option;
            }
            return LastResult = GetResult.Cancel;
        }
    }

    /// <summary>Objects are picked by name or id, several separated by commas, in pick order.</summary>
    public class GetObject : GetBaseClass
    {
        private bool _preSelect;
        private ObjRef[] _objects = [];

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        /// <summary>
        /// GroupSelect and SubObjectSelect are stored but never read by this stub, so a typed name
        /// or id picks only the matching whole objects. In RhinoCommon, GroupSelect makes picking
        /// one member pick its whole group, and SubObjectSelect allows picking faces or edges.
        /// </summary>
        public bool SubObjectSelect { get; set; }
        public bool GroupSelect { get; set; }
        public bool DeselectAllBeforePostSelect { get; set; }

        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => _preSelect = enable;

        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            var doc = RhinoDoc.ActiveDoc;
            var preSelected = _preSelect ? doc.Objects.GetSelectedObjects(false, false).Where(Accepts).ToList() : [];
            if (preSelected.Count >= Math.Max(1, minimumNumber))
            {
                _objects = preSelected.Select(o => new ObjRef(o)).ToArray();
                return LastResult = GetResult.Object;
            }

            var line = Ask();
            if (line == null) return LastResult = GetResult.Cancel;
            if (line.Trim().Length == 0) return LastResult = GetResult.Nothing;
            if (DeselectAllBeforePostSelect) doc.Objects.UnselectAll();

            var picked = new List<RhinoObject>();
            foreach (var token in line.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0))
            {
                var matches = doc.Objects.Where(o => (Guid.TryParse(token, out var id) && o.Id == id) || o.Attributes.Name == token).Where(Accepts).ToList();
                if (matches.Count == 0) RhinoApp.WriteLine($"Nothing found for \"{token}\".");
                picked.AddRange(matches.Where(o => !picked.Contains(o)));
            }
            if (picked.Count < Math.Max(1, minimumNumber) || (maximumNumber > 0 && picked.Count > maximumNumber))
                return LastResult = GetResult.Cancel;

            _objects = picked.Select(o => new ObjRef(o)).ToArray();
            return LastResult = GetResult.Object;
        }

        public ObjRef[] Objects() => _objects;

        private bool Accepts(RhinoObject obj) => (GeometryFilter & obj.ObjectType) != 0;
    }

    public class GetPointDrawEventArgs : EventArgs
    {
        internal GetPointDrawEventArgs(Point3d currentPoint) => CurrentPoint = currentPoint;

        public Point3d CurrentPoint { get; }
        public DisplayPipeline Display { get; } = new DisplayPipeline();
    }

    /// <summary>A point is typed as "x,y,z".</summary>
    public class GetPoint : GetBaseClass
    {
        private Point3d _point = Point3d.Unset;

        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;

        /// <summary>
        /// These three do nothing in this stub, so the typed point is taken as it is. In
        /// RhinoCommon they constrain the picked point to the construction plane, set the base
        /// point used for distance and ortho, and draw a rubber-band line from the given point
        /// while the user picks.
        /// </summary>
        public void ConstrainToConstructionPlane(bool throughBasePoint) { }
        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { }
        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar) { }

        public GetResult Get()
        {
            var line = Ask();
            if (line == null) return LastResult = GetResult.Cancel;
            if (line.Trim().Length == 0) return LastResult = GetResult.Nothing;
            var parts = line.Split(',');
            var values = new double[3];
            if (parts.Length != 3 || !parts.Select((p, i) => double.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])).All(ok => ok))
                return LastResult = GetResult.Cancel;
            _point = new Point3d(values[0], values[1], values[2]);
            // DynamicDraw is raised once here, after the point has been typed, with that final
            // point, and its pipeline draws nothing. In RhinoCommon it is raised again and again
            // while the mouse moves, before any point is picked.
            DynamicDraw?.Invoke(this, new GetPointDrawEventArgs(_point));
            return LastResult = GetResult.Point;
        }

        public Point3d Point() => _point;
    }
}
