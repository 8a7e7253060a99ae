// Stand-in for the CAD program's SDK (RhinoCommon): points, vectors, planes, transforms and boxes
// with real math; only the members that the plug-in calls.
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

        public void Transform(Transform xform) => this = xform * this;
        public double DistanceTo(Point3d other) => (this - other).Length;

        public bool EpsilonEquals(Point3d other, double epsilon) =>
            Math.Abs(X - other.X) <= epsilon && Math.Abs(Y - other.Y) <= epsilon && Math.Abs(Z - other.Z) <= epsilon;

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Point3d p, double t) => new Point3d(p.X * t, p.Y * t, p.Z * t);
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
        public bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Point3d p && Equals(p);
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public bool Unitize()
        {
            double length = Length;
            if (length <= 0) return false;
            X /= length; Y /= length; Z /= length;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }

    public struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double T0 { get; set; }
        public double T1 { get; set; }
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public double Length => From.DistanceTo(To);
        /// <summary>
        /// Counts a zero-length line as valid. Rhino's Line.IsValid also requires From and To to
        /// differ.
        /// </summary>
        public bool IsValid => From.IsValid && To.IsValid;
    }

    public struct Plane
    {
        public Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            xAxis.Unitize();
            var zAxis = Vector3d.CrossProduct(xAxis, yAxis);
            zAxis.Unitize();
            Origin = origin;
            XAxis = xAxis;
            YAxis = Vector3d.CrossProduct(zAxis, xAxis);
            ZAxis = zAxis;
        }

        public Plane(Point3d origin, Vector3d normal)
        {
            normal.Unitize();
            var xAxis = Math.Abs(normal.Z) < 0.9 ? Vector3d.CrossProduct(Vector3d.ZAxis, normal) : Vector3d.CrossProduct(normal, Vector3d.YAxis) * -1;
            xAxis.Unitize();
            Origin = origin;
            XAxis = xAxis;
            YAxis = Vector3d.CrossProduct(normal, xAxis);
            ZAxis = normal;
        }

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public Vector3d Normal => ZAxis;
        /// <summary>
        /// Checks only that the origin is valid and the three axes have unit length. Rhino's
        /// Plane.IsValid also requires the axes to be mutually perpendicular.
        /// </summary>
        public bool IsValid => Origin.IsValid && Math.Abs(XAxis.Length - 1) < 1e-9 && Math.Abs(YAxis.Length - 1) < 1e-9 && Math.Abs(ZAxis.Length - 1) < 1e-9;

        public double OriginZ
        {
            get => Origin.Z;
            set => Origin = new Point3d(Origin.X, Origin.Y, value);
        }

        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d PointAt(double u, double v, double w) => PointAt(u, v) + ZAxis * w;

        /// <summary>Projects a point onto the plane along its normal.</summary>
        public Point3d ClosestPoint(Point3d point) => point - ZAxis * ((point - Origin) * ZAxis);

        public void Transform(Transform xform)
        {
            var origin = xform * Origin;
            var x = xform * (Origin + XAxis) - origin;
            var y = xform * (Origin + YAxis) - origin;
            this = new Plane(origin, x, y);
        }
    }

    /// <summary>A 4x4 matrix acting on points as column vectors.</summary>
    public struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };
        public bool IsIdentity => Equals(Identity);
        public bool IsValid => ToArray().All(RhinoMath.IsValidDouble);
        public bool IsAffine => M30 == 0 && M31 == 0 && M32 == 0 && M33 == 1;

        public static Transform Translation(double dx, double dy, double dz)
        {
            var t = Identity;
            t.M03 = dx; t.M13 = dy; t.M23 = dz;
            return t;
        }

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

        public static Transform Scale(Point3d anchor, double factor)
        {
            var t = Identity;
            t.M00 = t.M11 = t.M22 = factor;
            return Translation(anchor.X, anchor.Y, anchor.Z) * t * Translation(-anchor.X, -anchor.Y, -anchor.Z);
        }

        /// <summary>Scales by a factor along each axis of the plane, about its origin.</summary>
        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            var t = Identity;
            t.M00 = xScaleFactor; t.M11 = yScaleFactor; t.M22 = zScaleFactor;
            return FromPlane(plane, inverse: false) * t * FromPlane(plane, inverse: true);
        }

        /// <summary>Rotation by the right-hand rule about an axis through a centre point.</summary>
        public static Transform Rotation(double angleRadians, Vector3d axis, Point3d center)
        {
            axis.Unitize();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), k = 1 - c;
            double x = axis.X, y = axis.Y, z = axis.Z;
            var r = Identity;
            r.M00 = c + x * x * k; r.M01 = x * y * k - z * s; r.M02 = x * z * k + y * s;
            r.M10 = y * x * k + z * s; r.M11 = c + y * y * k; r.M12 = y * z * k - x * s;
            r.M20 = z * x * k - y * s; r.M21 = z * y * k + x * s; r.M22 = c + z * z * k;
            return Translation(center.X, center.Y, center.Z) * r * Translation(-center.X, -center.Y, -center.Z);
        }

        /// <summary>Maps coordinates in plane0's frame to coordinates in plane1's frame.</summary>
        public static Transform ChangeBasis(Plane plane0, Plane plane1) => FromPlane(plane1, inverse: true) * FromPlane(plane0, inverse: false);

        /// <summary>Reflects through the plane.</summary>
        public static Transform Mirror(Plane mirrorPlane)
        {
            var n = mirrorPlane.Normal;
            var o = mirrorPlane.Origin;
            double d = n.X * o.X + n.Y * o.Y + n.Z * o.Z;
            var m = Identity;
            m.M00 -= 2 * n.X * n.X; m.M01 = -2 * n.X * n.Y; m.M02 = -2 * n.X * n.Z; m.M03 = 2 * d * n.X;
            m.M10 = -2 * n.Y * n.X; m.M11 -= 2 * n.Y * n.Y; m.M12 = -2 * n.Y * n.Z; m.M13 = 2 * d * n.Y;
            m.M20 = -2 * n.Z * n.X; m.M21 = -2 * n.Z * n.Y; m.M22 -= 2 * n.Z * n.Z; m.M23 = 2 * d * n.Z;
            return m;
        }

        /// <summary>Plane coordinates to world, or (inverse) world to plane coordinates.</summary>
        private static Transform FromPlane(Plane p, bool inverse)
        {
            var m = Identity;
            Vector3d x = p.XAxis, y = p.YAxis, z = p.ZAxis;
            if (!inverse)
            {
                m.M00 = x.X; m.M01 = y.X; m.M02 = z.X; m.M03 = p.Origin.X;
                m.M10 = x.Y; m.M11 = y.Y; m.M12 = z.Y; m.M13 = p.Origin.Y;
                m.M20 = x.Z; m.M21 = y.Z; m.M22 = z.Z; m.M23 = p.Origin.Z;
                return m;
            }
            var o = p.Origin - Point3d.Origin;
            m.M00 = x.X; m.M01 = x.Y; m.M02 = x.Z; m.M03 = -(o * x);
            m.M10 = y.X; m.M11 = y.Y; m.M12 = y.Z; m.M13 = -(o * y);
            m.M20 = z.X; m.M21 = z.Y; m.M22 = z.Z; m.M23 = -(o * z);
            return m;
        }

        public double[] ToArray() => [M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33];

        public static Transform FromArray(IReadOnlyList<double> m) => new Transform
        {
            M00 = m[0], M01 = m[1], M02 = m[2], M03 = m[3], M10 = m[4], M11 = m[5], M12 = m[6], M13 = m[7],
            M20 = m[8], M21 = m[9], M22 = m[10], M23 = m[11], M30 = m[12], M31 = m[13], M32 = m[14], M33 = m[15]
        };

        public static Transform operator *(Transform a, Transform b)
        {
            double[] x = a.ToArray(), y = b.ToArray(), r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return FromArray(r);
        }

        public static Point3d operator *(Transform t, Point3d p)
        {
            double w = t.M30 * p.X + t.M31 * p.Y + t.M32 * p.Z + t.M33;
            if (w == 0) w = 1;
            return new Point3d(
                (t.M00 * p.X + t.M01 * p.Y + t.M02 * p.Z + t.M03) / w,
                (t.M10 * p.X + t.M11 * p.Y + t.M12 * p.Z + t.M13) / w,
                (t.M20 * p.X + t.M21 * p.Y + t.M22 * p.Z + t.M23) / w);
        }
    }

    /// <summary>An axis-aligned box; Empty has Min above Max and is not valid.</summary>
    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        public BoundingBox(IEnumerable<Point3d> points)
        {
            this = Empty;
            foreach (var p in points) Union(p);
        }

        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => new Point3d(0.5 * (Min.X + Max.X), 0.5 * (Min.Y + Max.Y), 0.5 * (Min.Z + Max.Z));
        public Vector3d Diagonal => Max - Min;

        /// <summary>Grows to hold the other box; an invalid side is ignored.</summary>
        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }

        public void Union(Point3d point) => Union(new BoundingBox(point, point));

        public Point3d[] GetCorners()
        {
            var corners = new List<Point3d>();
            foreach (var z in new[] { Min.Z, Max.Z })
            {
                corners.Add(new Point3d(Min.X, Min.Y, z));
                corners.Add(new Point3d(Max.X, Min.Y, z));
                corners.Add(new Point3d(Max.X, Max.Y, z));
                corners.Add(new Point3d(Min.X, Max.Y, z));
            }
            return corners.ToArray();
        }
    }

    public struct Box
    {
        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize)
        {
            Plane = basePlane; X = xSize; Y = ySize; Z = zSize;
        }

        public Box(BoundingBox box) : this(Plane.WorldXY, new Interval(box.Min.X, box.Max.X), new Interval(box.Min.Y, box.Max.Y), new Interval(box.Min.Z, box.Max.Z)) { }

        public Plane Plane { get; }
        public Interval X { get; }
        public Interval Y { get; }
        public Interval Z { get; }

        /// <summary>Six planar quad faces, each an outer loop of four corners.</summary>
        public Brep ToBrep()
        {
            // Gives six separate quad loops sharing no edges, where Rhino's Box.ToBrep builds one
            // closed solid with joined edges.
            Plane p = Plane;
            Interval x = X, y = Y, z = Z;
            Point3d C(int i, int j, int k) => p.Origin + p.XAxis * (i == 0 ? x.T0 : x.T1) + p.YAxis * (j == 0 ? y.T0 : y.T1) + p.ZAxis * (k == 0 ? z.T0 : z.T1);
            var faces = new[]
            {
                new[] { C(0, 0, 0), C(0, 1, 0), C(1, 1, 0), C(1, 0, 0) },
                new[] { C(0, 0, 1), C(1, 0, 1), C(1, 1, 1), C(0, 1, 1) },
                new[] { C(0, 0, 0), C(1, 0, 0), C(1, 0, 1), C(0, 0, 1) },
                new[] { C(1, 0, 0), C(1, 1, 0), C(1, 1, 1), C(1, 0, 1) },
                new[] { C(1, 1, 0), C(0, 1, 0), C(0, 1, 1), C(1, 1, 1) },
                new[] { C(0, 1, 0), C(0, 0, 0), C(0, 0, 1), C(0, 1, 1) },
            };
            return new Brep(faces.Select(f => f.ToList()).ToList());
        }
    }

    public struct Rectangle3d
    {
        private readonly Point3d _cornerA, _cornerB;

        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
        {
            Plane = plane; _cornerA = cornerA; _cornerB = cornerB;
        }

        public Rectangle3d(Plane plane, Interval width, Interval height) : this(plane, plane.PointAt(width.T0, height.T0), plane.PointAt(width.T1, height.T1)) { }

        public Plane Plane { get; }

        public NurbsCurve ToNurbsCurve() => new NurbsCurve(ToPolyline());

        /// <summary>The four corners in the plane, closed back to the first.</summary>
        public Polyline ToPolyline()
        {
            var a = Plane.ClosestPoint(_cornerA);
            var b = Plane.ClosestPoint(_cornerB);
            var d = b - a;
            double u = d * Plane.XAxis, v = d * Plane.YAxis;
            return new Polyline([a, a + Plane.XAxis * u, a + Plane.XAxis * u + Plane.YAxis * v, a + Plane.YAxis * v, a]);
        }
    }

    public class Polyline : List<Point3d>
    {
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
    }
}

namespace Rhino.Geometry
{
    public struct Circle
    {
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => Plane.Origin;
        public bool IsValid => Radius > 0 && Plane.IsValid;

        public bool Transform(Transform xform)
        {
            var rim = xform * PointAt(0);
            var plane = Plane;
            plane.Transform(xform);
            Plane = plane;
            Radius = rim.DistanceTo(plane.Origin);
            return true;
        }

        internal Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));

        public NurbsCurve ToNurbsCurve() => new NurbsCurve(this);
    }

    public struct Cylinder
    {
        public Cylinder(Circle baseCircle, double height) { BaseCircle = baseCircle; Height = height; }

        public Circle BaseCircle { get; }
        public double Height { get; }

        /// <summary>The side as 64 quads round the axis, capped by two 64-gons.</summary>
        public Brep ToBrep(bool capBottom, bool capTop)
        {
            // Approximates the side with flat quads joined in a ring. Rhino's Cylinder.ToBrep
            // gives an exact cylindrical surface with circular caps.
            var circle = BaseCircle;
            var up = circle.Plane.Normal * Height;
            var bottom = Enumerable.Range(0, 64).Select(i => circle.PointAt(i * Math.PI / 32)).ToList();
            var faces = bottom.Select((p, i) => new List<Point3d> { p, bottom[(i + 1) % 64], bottom[(i + 1) % 64] + up, p + up }).ToList();
            if (capBottom) faces.Add(bottom);
            if (capTop) faces.Add(bottom.Select(p => p + up).ToList());
            return new Brep(faces);
        }
    }

    public enum LoftType
    {
        Straight = 3
    }
}
