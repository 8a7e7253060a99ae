// Stand-in for the CAD program's SDK (RhinoCommon): curves, breps, hatches, text and block
// references as plain point-based shapes whose bounding boxes and transforms are right.
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        /// <summary>The points that span the shape; a transform moves them all.</summary>
        internal abstract IEnumerable<Point3d> ShapePoints { get; }

        internal abstract void TransformShape(Transform xform);

        public bool Transform(Transform xform)
        {
            TransformShape(xform);
            return true;
        }

        /// <summary>
        /// The accurate flag is ignored, so the box always spans the shape's points; RhinoCommon
        /// may give a looser box when accurate is false.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => GetBoundingBox(Geometry.Transform.Identity);

        public virtual BoundingBox GetBoundingBox(Transform xform) => new BoundingBox(ShapePoints.Select(p => xform * p));

        internal Dictionary<string, string> UserStrings = new Dictionary<string, string>();

        public string GetUserString(string key) => UserStrings.TryGetValue(key, out var value) ? value : null;

        public bool SetUserString(string key, string value)
        {
            if (value == null) UserStrings.Remove(key);
            else UserStrings[key] = value;
            return true;
        }

        public GeometryBase Duplicate()
        {
            var copy = (GeometryBase)MemberwiseClone();
            copy.UserStrings = new Dictionary<string, string>(UserStrings);
            copy.CopyShapeFrom(this);
            return copy;
        }

        /// <summary>Gives a memberwise copy its own point lists.</summary>
        internal abstract void CopyShapeFrom(GeometryBase source);
    }

    /// <summary>A curve as the polyline through its points.</summary>
    public class Curve : GeometryBase
    {
        internal List<Point3d> Points;

        internal Curve(IEnumerable<Point3d> points) => Points = points.ToList();

        internal override IEnumerable<Point3d> ShapePoints => Points;
        internal override void TransformShape(Transform xform) => Points = Points.Select(p => xform * p).ToList();
        internal override void CopyShapeFrom(GeometryBase source) => Points = ((Curve)source).Points.ToList();

        public Curve DuplicateCurve() => (Curve)Duplicate();

        public bool TryGetCircle(out Circle circle)
        {
            // Only a NurbsCurve made from a Circle reports one here, whereas RhinoCommon tests the
            // curve's shape, so a curve that traces a circle but was not created from one gives
            // false in this stub.
            circle = (this as NurbsCurve)?.Circle ?? default;
            return this is NurbsCurve { Circle: not null };
        }

        public bool IsClosed => Points.Count > 2 && Points[0].DistanceTo(Points[Points.Count - 1]) <= RhinoMath.ZeroTolerance;

        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            var projected = (Curve)curve.Duplicate();
            projected.Points = curve.Points.Select(plane.ClosestPoint).ToList();
            return projected;
        }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) : base([from, to]) { }
        public LineCurve(Line line) : this(line.From, line.To) { }
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
    }

    /// <summary>A circle as 64 points round it (the quadrant points among them), keeping the circle.</summary>
    public class NurbsCurve : Curve
    {
        internal Circle? Circle;

        internal NurbsCurve(IEnumerable<Point3d> points) : base(points) { }

        internal NurbsCurve(Circle circle) : base(Enumerable.Range(0, 65).Select(i => circle.PointAt(i * Math.PI / 32))) => Circle = circle;

        internal override void TransformShape(Transform xform)
        {
            base.TransformShape(xform);
            if (Circle is not { } c) return;
            var plane = c.Plane;
            plane.Transform(xform);
            Circle = new Circle(plane, Points[0].DistanceTo(plane.Origin));
        }
    }

    /// <summary>A brep as planar faces, each bounded by one outer loop of corner points.</summary>
    public class Brep : GeometryBase
    {
        internal List<List<Point3d>> FaceLoops;

        internal Brep(List<List<Point3d>> faceLoops) => FaceLoops = faceLoops;

        internal override IEnumerable<Point3d> ShapePoints => FaceLoops.SelectMany(f => f);
        internal override void TransformShape(Transform xform) => FaceLoops = FaceLoops.Select(f => f.Select(p => xform * p).ToList()).ToList();
        internal override void CopyShapeFrom(GeometryBase source) => FaceLoops = ((Brep)source).FaceLoops.Select(f => f.ToList()).ToList();

        /// <summary>Plain approximation: the faces of the first set with the walls of the second
        /// as holes, as one brep.</summary>
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstBrep, IEnumerable<Brep> secondBrep, double tolerance)
        {
            var first = firstBrep.Where(b => b != null).ToList();
            if (first.Count == 0) return [];
            var faces = first.SelectMany(b => b.FaceLoops).Concat(secondBrep.Where(b => b != null).SelectMany(b => b.FaceLoops));
            return [new Brep(faces.Select(f => f.ToList()).ToList())];
        }

        /// <summary>A straight loft: quads between matching points of consecutive sections.</summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            // The start and end points, loft type and closed flag are ignored, and sections with
            // differing point counts give no brep; RhinoCommon honours those arguments and lofts
            // curves of differing structure.
            var sections = curves.Select(c => c.Points).ToList();
            if (sections.Count < 2 || sections.Any(p => p.Count != sections[0].Count)) return [];
            var faces = new List<List<Point3d>>();
            for (int s = 0; s + 1 < sections.Count; s++)
                for (int i = 0; i + 1 < sections[s].Count; i++)
                    faces.Add([sections[s][i], sections[s][i + 1], sections[s + 1][i + 1], sections[s + 1][i]]);
            return [new Brep(faces)];
        }

        /// <summary>One planar face bounded by the closed curve.</summary>
        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) =>
            inputLoop == null || !inputLoop.IsClosed ? [] : [new Brep([inputLoop.Points.Take(inputLoop.Points.Count - 1).ToList()])];

        public Curve[] DuplicateEdgeCurves() => Edges.Select(e => e.DuplicateCurve()).ToArray();

        public IEnumerable<BrepFace> Faces => FaceLoops.Select(f => new BrepFace(f));

        /// <summary>Each face side once, shared sides counted a single time.</summary>
        public IEnumerable<BrepEdge> Edges
        {
            get
            {
                var seen = new HashSet<string>();
                foreach (var loop in FaceLoops)
                {
                    for (int i = 0; i < loop.Count; i++)
                    {
                        Point3d a = loop[i], b = loop[(i + 1) % loop.Count];
                        string ka = a.ToString(), kb = b.ToString();
                        if (seen.Add(string.CompareOrdinal(ka, kb) < 0 ? ka + "|" + kb : kb + "|" + ka))
                            yield return new BrepEdge(a, b);
                    }
                }
            }
        }
    }

    public class BrepFace
    {
        private readonly List<Point3d> _corners;

        internal BrepFace(List<Point3d> corners) => _corners = corners;

        public BrepLoop OuterLoop => new BrepLoop(_corners);

        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = default;
            if (_corners.Count < 3) return false;
            var normal = Vector3d.CrossProduct(_corners[1] - _corners[0], _corners[2] - _corners[0]);
            if (!normal.Unitize()) return false;
            plane = new Plane(_corners[0], normal);
            var fitted = plane;
            return _corners.All(p => Math.Abs((p - fitted.Origin) * fitted.Normal) <= tolerance);
        }
    }

    public class BrepLoop
    {
        private readonly List<Point3d> _corners;

        internal BrepLoop(List<Point3d> corners) => _corners = corners;

        public Curve To3dCurve() => new PolylineCurve(_corners.Concat([_corners[0]]));
    }

    public class BrepEdge
    {
        private readonly Point3d _from, _to;

        internal BrepEdge(Point3d from, Point3d to) { _from = from; _to = to; }

        public Curve DuplicateCurve() => new LineCurve(_from, _to);
    }

    public class Hatch : GeometryBase
    {
        internal List<Point3d> Boundary;

        internal Hatch(IEnumerable<Point3d> boundary, int patternIndex)
        {
            Boundary = boundary.ToList();
            PatternIndex = patternIndex;
        }

        public int PatternIndex { get; set; }

        internal override IEnumerable<Point3d> ShapePoints => Boundary;
        internal override void TransformShape(Transform xform) => Boundary = Boundary.Select(p => xform * p).ToList();
        internal override void CopyShapeFrom(GeometryBase source) => Boundary = ((Hatch)source).Boundary.ToList();

        /// <summary>One hatch for each closed boundary curve; open curves give none.</summary>
        public static Hatch[] Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
        {
            // Rotation, scale and tolerance are ignored, and a closed curve is not checked for
            // being planar; RhinoCommon applies the rotation and scale to the hatch pattern.
            return curves.Where(c => c != null && c.IsClosed)
                           .Select(c => new Hatch(c.Points, hatchPatternIndex))
                           .ToArray();
        }
    }

    public enum TextJustification
    {
        BottomLeft,
        MiddleCenter
    }

    public abstract class AnnotationBase : GeometryBase
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        public string PlainText { get; set; } = string.Empty;
        public double TextHeight { get; set; } = 1.0;
        public Guid DimensionStyleId { get; set; }

        internal override void TransformShape(Transform xform)
        {
            var plane = Plane;
            plane.Transform(xform);
            Plane = plane;
        }

        internal override void CopyShapeFrom(GeometryBase source) { }
    }

    /// <summary>Text spans its lines at 0.6 of the text height per character.</summary>
    public class TextEntity : AnnotationBase
    {
        public TextJustification Justification { get; set; }

        internal override IEnumerable<Point3d> ShapePoints
        {
            get
            {
                var lines = PlainText.Split('\n');
                double width = lines.Max(l => l.Length) * TextHeight * 0.6;
                double height = lines.Length * TextHeight;
                double u0 = Justification == TextJustification.MiddleCenter ? -width / 2 : 0;
                double v0 = Justification == TextJustification.MiddleCenter ? -height / 2 : 0;
                yield return Plane.PointAt(u0, v0);
                yield return Plane.PointAt(u0 + width, v0 + height);
            }
        }
    }

    public class TextDot : GeometryBase
    {
        internal Point3d Point;

        public TextDot(string text, Point3d location) { Text = text; Point = location; }

        public string Text { get; set; }

        internal override IEnumerable<Point3d> ShapePoints => [Point];
        internal override void TransformShape(Transform xform) => Point = xform * Point;
        internal override void CopyShapeFrom(GeometryBase source) { }
    }

    /// <summary>A point object.</summary>
    public class Point : GeometryBase
    {
        public Point(Point3d location) => Location = location;

        public Point3d Location { get; set; }

        internal override IEnumerable<Point3d> ShapePoints => [Location];
        internal override void TransformShape(Transform xform) => Location = xform * Location;
        internal override void CopyShapeFrom(GeometryBase source) { }
    }

    /// <summary>A block reference: the definition's shapes under the instance transform.</summary>
    public class InstanceReferenceGeometry : GeometryBase
    {
        internal InstanceDefinition Definition;

        internal InstanceReferenceGeometry(InstanceDefinition definition, Transform xform)
        {
            Definition = definition;
            Xform = xform;
        }

        /// <summary>A reference to a definition of any open document, found by its id.</summary>
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
            : this(RhinoDoc.OpenDocs.SelectMany(d => d.InstanceDefinitions).FirstOrDefault(d => d.Id == instanceDefinitionId), transform) { }

        public Transform Xform { get; internal set; }

        internal override IEnumerable<Point3d> ShapePoints =>
            (Definition?.GetObjects() ?? [])
                .Select(o => o.Geometry.GetBoundingBox(Xform))
                .Where(b => b.IsValid)
                .SelectMany(b => b.GetCorners());

        internal override void TransformShape(Transform xform) => Xform = xform * Xform;
        internal override void CopyShapeFrom(GeometryBase source) { }
    }

    /// <summary>A rectangle of the given extents on its plane, clipping the listed viewports.</summary>
    public class ClippingPlaneSurface : GeometryBase
    {
        internal ClippingPlaneSurface(Plane plane, double uMagnitude, double vMagnitude)
        {
            Plane = plane;
            U = uMagnitude;
            V = vMagnitude;
        }

        public Plane Plane { get; internal set; }
        internal double U, V;
        internal List<Guid> ViewportIds = new List<Guid>();

        internal override IEnumerable<Point3d> ShapePoints => [Plane.PointAt(-U / 2, -V / 2), Plane.PointAt(U / 2, V / 2)];

        internal override void TransformShape(Transform xform)
        {
            var plane = Plane;
            plane.Transform(xform);
            Plane = plane;
        }

        internal override void CopyShapeFrom(GeometryBase source) => ViewportIds = ViewportIds.ToList();
    }

    /// <summary>A detail on a page: its page rectangle and the page-to-model length ratio.</summary>
    public class DetailView : GeometryBase
    {
        internal List<Point3d> Corners;

        internal DetailView(IEnumerable<Point3d> corners, double pageToModelRatio)
        {
            Corners = corners.ToList();
            PageToModelRatio = pageToModelRatio;
        }

        public bool IsParallelProjection { get; internal set; } = true;

        /// <summary>Page length over model length, e.g. 1/500 for 1:500.</summary>
        public double PageToModelRatio { get; internal set; }

        internal override IEnumerable<Point3d> ShapePoints => Corners;
        internal override void TransformShape(Transform xform) => Corners = Corners.Select(p => xform * p).ToList();
        internal override void CopyShapeFrom(GeometryBase source) => Corners = ((DetailView)source).Corners.ToList();

        public bool SetScale(double modelLength, UnitSystem modelUnits, double pageLength, UnitSystem pageUnits)
        {
            if (modelLength <= 0 || pageLength <= 0) return false;
            // Millimetres are the only unit here, so both lengths are in the same unit.
            PageToModelRatio = pageLength / modelLength;
            return true;
        }
    }
}
