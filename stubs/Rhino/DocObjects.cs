// Stand-in for the CAD program's SDK (RhinoCommon): document objects, their attributes, layers,
// groups, block definitions and patterns.
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        Curve = 4,
        Brep = 0x10,
        Annotation = 0x200,
        InstanceReference = 0x1000,
        TextDot = 0x2000,
        Detail = 0x8000,
        Hatch = 0x10000,
        ClipPlane = 0x20000,
        AnyObject = 0xFFFFFFFF
    }

    public enum ActiveSpace
    {
        ModelSpace = 1,
        PageSpace = 2
    }

    public enum ObjectColorSource
    {
        ColorFromLayer = 0,
        ColorFromParent = 3
    }

    public enum ObjectPlotColorSource
    {
        PlotColorFromLayer = 0,
        PlotColorFromObject = 1,
        PlotColorFromDisplay = 2
    }

    public enum InstanceDefinitionLayerStyle
    {
        None = 0,
        Active = 1
    }

    public enum InstanceDefinitionUpdateType
    {
        LinkedAndEmbedded = 2
    }

    public enum HatchPatternFillType
    {
        Solid = 0
    }

    public class ObjectAttributes
    {
        internal Dictionary<string, string> UserStrings = new Dictionary<string, string>();
        internal List<int> Groups = new List<int>();
        internal List<Guid> HiddenInDetails = new List<Guid>();

        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public bool Visible { get; set; } = true;
        public ActiveSpace Space { get; set; } = ActiveSpace.ModelSpace;
        public Guid ViewportId { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public ObjectPlotColorSource PlotColorSource { get; set; }
        public int DisplayOrder { get; set; }

        public string GetUserString(string key) => UserStrings.TryGetValue(key, out var value) ? value : null;

        public bool SetUserString(string key, string value)
        {
            if (value == null) UserStrings.Remove(key);
            else UserStrings[key] = value;
            return true;
        }

        public bool HasHideInDetailOverrideSet(Guid detailId) => HiddenInDetails.Contains(detailId);

        public bool AddHideInDetailOverride(Guid detailId)
        {
            if (!HiddenInDetails.Contains(detailId)) HiddenInDetails.Add(detailId);
            return true;
        }

        public bool RemoveHideInDetailOverride(Guid detailId) => HiddenInDetails.Remove(detailId);

        public void AddToGroup(int groupIndex)
        {
            if (!Groups.Contains(groupIndex)) Groups.Add(groupIndex);
        }

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy.UserStrings = new Dictionary<string, string>(UserStrings);
            copy.Groups = Groups.ToList();
            copy.HiddenInDetails = HiddenInDetails.ToList();
            return copy;
        }
    }

    public class RhinoObject
    {
        /// <summary>
        /// Backs IsSelected, which ignores checkSubObjects and so never reports the 2 or 3 that
        /// Rhino uses for persistent or sub-object selection.
        /// </summary>
        internal bool Selected;

        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
        }

        public Guid Id { get; internal set; } = Guid.NewGuid();
        public RhinoDoc Document { get; }
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; }
        public bool IsDeleted { get; internal set; }
        public string Name => Attributes.Name;

        /// <summary>True for the objects that make up a block definition.</summary>
        public bool IsInstanceDefinitionGeometry { get; internal set; }

        public ObjectType ObjectType => Geometry switch
        {
            Point => ObjectType.Point,
            InstanceReferenceGeometry => ObjectType.InstanceReference,
            Brep => ObjectType.Brep,
            Curve => ObjectType.Curve,
            Hatch => ObjectType.Hatch,
            AnnotationBase => ObjectType.Annotation,
            TextDot => ObjectType.TextDot,
            DetailView => ObjectType.Detail,
            ClippingPlaneSurface => ObjectType.ClipPlane,
            _ => ObjectType.None
        };

        /// <summary>0 when not selected, 1 when selected.</summary>
        public int IsSelected(bool checkSubObjects) => Selected ? 1 : 0;

        /// <summary>
        /// Sets the flag and returns 1 whatever on is and whatever state the object is in. Rhino
        /// returns 0 after a deselect and will not select a locked or hidden object.
        /// </summary>
        public int Select(bool on)
        {
            Selected = on;
            return 1;
        }

        /// <summary>
        /// Does nothing here, since edits made through Attributes already change the object itself.
        /// In Rhino this call is what applies attribute changes to the document, with undo and
        /// redraw.
        /// </summary>
        public bool CommitChanges() => true;
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc doc, InstanceReferenceGeometry geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }

        private InstanceReferenceGeometry Reference => (InstanceReferenceGeometry)Geometry;

        public InstanceDefinition InstanceDefinition => Reference.Definition;
        public Transform InstanceXform => Reference.Xform;
        public Point3d InsertionPoint => Reference.Xform * Point3d.Origin;
    }

    public class DetailViewObject : RhinoObject
    {
        internal DetailViewObject(RhinoDoc doc, DetailView detail, ObjectAttributes attributes) : base(doc, detail, attributes) { }

        public enum ScaleFormat
        {
            PageLengthToModelLength = 1
        }

        public DetailView DetailGeometry => (DetailView)Geometry;

        /// <summary>The detail's own view into the model.</summary>
        public Display.RhinoViewport Viewport { get; } = new Display.RhinoViewport("Detail", Plane.WorldXY);

        /// <summary>
        /// Returns true without doing anything. The Viewport above is a fixed view named Detail on
        /// world XY and is not tied to DetailGeometry, so changes to it never reach the detail as
        /// they do in Rhino.
        /// </summary>
        public bool CommitViewportChanges() => true;

        /// <summary>Writes the scale as "1:X", X being the model length for one page length.</summary>
        public bool GetFormattedScale(ScaleFormat format, out string formattedScale)
        {
            // The format argument is ignored, where Rhino formats by the chosen ScaleFormat. The
            // inverse ratio is written with up to four decimals in the invariant culture, so a
            // PageToModelRatio of 0.01 gives "1:100".
            formattedScale = "1:" + (1.0 / DetailGeometry.PageToModelRatio).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }
    }

    public class Layer
    {
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public string Name { get; set; }
        public Guid ParentLayerId { get; set; }
        public System.Drawing.Color Color { get; set; } = System.Drawing.Color.Black;
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsDeleted { get; internal set; }
        public int SortIndex { get; internal set; } = -1;
        public string FullPath { get; internal set; }
    }

    public class Group
    {
        public int Index { get; internal set; }
        public string Name { get; internal set; }
    }

    public class InstanceDefinition
    {
        internal List<RhinoObject> Members = new List<RhinoObject>();

        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; }
        public string Name { get; internal set; }
        public bool IsDeleted { get; internal set; }

        /// <summary>The linked file's full path, or empty for an embedded definition.</summary>
        public string SourceArchive { get; internal set; } = string.Empty;

        public InstanceDefinitionLayerStyle LayerStyle { get; set; } = InstanceDefinitionLayerStyle.None;

        public RhinoObject[] GetObjects() => Members.ToArray();
    }

    public class HatchPattern
    {
        public int Index { get; internal set; } = -1;
        public string Name { get; set; }
        public HatchPatternFillType FillType { get; set; }
    }

    public class DimensionStyle
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    public class ConstructionPlane
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
    }

    public class ObjRef
    {
        private readonly RhinoObject _object;

        public ObjRef(RhinoObject rhinoObject) => _object = rhinoObject;

        public Guid ObjectId => _object.Id;
        public RhinoObject Object() => _object;
    }
}
