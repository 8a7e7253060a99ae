// Stand-in for the CAD program's SDK (RhinoCommon): views, pages, viewports and the mouse hook.
// Nothing is drawn; a view's screen maps to the world as a parallel projection on its plane.
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class RhinoViewport
    {
        internal RhinoViewport(string name, Plane screenPlane)
        {
            Name = name;
            ScreenPlane = screenPlane;
        }

        public Guid Id { get; internal set; } = Guid.NewGuid();
        public string Name { get; }

        private readonly Dictionary<string, string> _userStrings = new Dictionary<string, string>();

        public string GetUserString(string key) => _userStrings.TryGetValue(key, out var value) ? value : null;

        public bool SetUserString(string key, string value)
        {
            _userStrings[key] = value;
            return true;
        }

        internal IDictionary<string, string> UserStrings => _userStrings;

        /// <summary>The camera: a parallel view looks down its plane's Z axis; a perspective one
        /// has a 35 mm lens.</summary>
        public bool IsPerspectiveProjection { get; private set; }
        public double Camera35mmLensLength { get; set; } = 50;
        public Point3d CameraLocation { get; private set; } = new Point3d(0, 0, 1000);
        public Point3d CameraTarget { get; private set; } = Point3d.Origin;
        public Vector3d CameraUp { get; set; } = Vector3d.YAxis;
        internal Vector3d CameraDirection => CameraTarget - CameraLocation;

        public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength)
        {
            IsPerspectiveProjection = true;
            Camera35mmLensLength = lensLength;
            return true;
        }

        public bool SetCameraDirection(Vector3d cameraDirection, bool updateTargetLocation)
        {
            double distance = CameraDirection.Length;
            cameraDirection.Unitize();
            CameraTarget = CameraLocation + cameraDirection * distance;
            return true;
        }

        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            CameraTarget = targetLocation;
            CameraLocation = cameraLocation;
        }

        /// <summary>Half angles of the 36 x 24 mm frame seen through the lens.</summary>
        public bool GetCameraAngle(out double halfDiagonalAngle, out double halfVerticalAngle, out double halfHorizontalAngle)
        {
            halfDiagonalAngle = Math.Atan(Math.Sqrt(18 * 18 + 12 * 12) / Camera35mmLensLength);
            halfVerticalAngle = Math.Atan(12 / Camera35mmLensLength);
            halfHorizontalAngle = Math.Atan(18 / Camera35mmLensLength);
            return Camera35mmLensLength > 0;
        }

        /// <summary>The camera's frame: X to the right, Y up, Z back toward the camera.</summary>
        public bool GetCameraFrame(out Plane frame)
        {
            var back = -CameraDirection;
            frame = new Plane(CameraLocation, Vector3d.CrossProduct(CameraUp, back), CameraUp);
            return back.Length > 0;
        }

        /// <summary>Centres the camera on the box, keeping the direction.</summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            var direction = CameraDirection;
            CameraTarget = box.Center;
            CameraLocation = box.Center - direction;
            return true;
        }

        /// <summary>The world plane under the screen: its origin at the top-left pixel, its X axis
        /// to the right and its Y axis up, one model unit a pixel.</summary>
        internal Plane ScreenPlane;
        private ConstructionPlane _constructionPlane = new ConstructionPlane();

        public ConstructionPlane GetConstructionPlane() => new ConstructionPlane { Plane = _constructionPlane.Plane };

        public void SetConstructionPlane(ConstructionPlane plane) => _constructionPlane = new ConstructionPlane { Plane = plane.Plane };

        /// <summary>The line through the screen point along the view direction, from near to far.</summary>
        public bool GetFrustumLine(double screenX, double screenY, out Line line)
        {
            var near = ScreenPlane.PointAt(screenX, -screenY);
            line = new Line(near, near - ScreenPlane.ZAxis * 1e6);
            return true;
        }
    }

    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc, RhinoViewport viewport)
        {
            Document = doc;
            MainViewport = viewport;
        }

        public RhinoDoc Document { get; }
        public RhinoViewport MainViewport { get; }
        public RhinoViewport ActiveViewport => MainViewport;

        public void Redraw() { }
    }

    public class RhinoPageView : RhinoView
    {
        internal RhinoPageView(RhinoDoc doc, string pageName) : base(doc, new RhinoViewport(pageName, Plane.WorldXY)) => PageName = pageName;

        public string PageName { get; set; }

        public bool SetPageAsActive() => Document.Views.Contains(this);

        public bool SetActiveDetail(Guid detailId) => GetDetailViews().Any(d => d.Id == detailId);

        /// <summary>Removes the page and what is drawn on it.</summary>
        public bool Close()
        {
            if (!Document.Views.Views.Remove(this)) return false;
            Document.Objects.Where(o => o.Attributes.ViewportId == MainViewport.Id).ToList().ForEach(o => Document.Objects.Delete(o, true));
            if (Document.Views.ActiveView == this) Document.Views.ActiveView = Document.Views.FirstOrDefault();
            return true;
        }

        /// <summary>The details drawn on this page.</summary>
        public DetailViewObject[] GetDetailViews() =>
            Document.Objects.OfType<DetailViewObject>().Where(d => d.Attributes.ViewportId == MainViewport.Id).ToArray();
    }

    public class DisplayPipeline
    {
        public void DrawObject(RhinoObject rhinoObject, Transform xform) { }
    }
}

namespace Rhino.UI
{
    using Rhino.Display;

    public enum MouseButton
    {
        Left = 1
    }

    public class MouseCallbackEventArgs : EventArgs
    {
        public MouseCallbackEventArgs(RhinoView view, MouseButton button, System.Drawing.Point viewportPoint)
        {
            View = view;
            MouseButton = button;
            ViewportPoint = viewportPoint;
        }

        public RhinoView View { get; }
        public MouseButton MouseButton { get; }
        public System.Drawing.Point ViewportPoint { get; }
    }

    /// <summary>The host calls an enabled callback on mouse events in its views; the stand-in host
    /// has no mouse, so only <see cref="RaiseMouseUp"/> calls it.</summary>
    public abstract class MouseCallback
    {
        private static readonly List<MouseCallback> EnabledCallbacks = new List<MouseCallback>();

        public bool Enabled
        {
            get => EnabledCallbacks.Contains(this);
            set
            {
                EnabledCallbacks.Remove(this);
                if (value) EnabledCallbacks.Add(this);
            }
        }

        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }

        public static void RaiseMouseUp(MouseCallbackEventArgs e) => EnabledCallbacks.ToList().ForEach(c => c.OnMouseUp(e));
    }

    public static class Dialogs
    {
        /// <summary>Answered from the command line: a number in range is taken, an empty line keeps
        /// the number, anything else cancels.</summary>
        public static bool ShowNumberBox(string title, string message, ref double number, double minimum, double maximum)
        {
            RhinoApp.WriteLine($"{title}: {message} <{number}>");
            var line = RhinoApp.ReadAnswer();
            if (line == null) return false;
            if (line.Trim().Length == 0) return true;
            if (!double.TryParse(line.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ||
                value < minimum || value > maximum)
                return false;
            number = value;
            return true;
        }
    }
}
