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

        public string PageName { get; }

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
