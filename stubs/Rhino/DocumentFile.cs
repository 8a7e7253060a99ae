// Stand-in for the CAD program's SDK (RhinoCommon): its file format. Where the host reads or writes
// a .3dm file, the stand-in reads and writes this plain JSON document (see the README).
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public class FileReference
    {
        private FileReference(string fullPath) => FullPath = fullPath;

        public string FullPath { get; }

        public static FileReference CreateFromFullPath(string fullPath) => new FileReference(fullPath);
    }

    internal static class DocumentFile
    {
        public static void Read(RhinoDoc doc, string json)
        {
            var root = JObject.Parse(json);
            foreach (var s in (root["strings"] as JObject)?.Properties() ?? [])
                doc.Strings.SetString(s.Name, (string)s.Value);
            foreach (var l in root["layers"] ?? new JArray())
            {
                var layer = doc.Layers[LayerIndex(doc, (string)l["path"])];
                if (l["color"] != null) layer.Color = System.Drawing.ColorTranslator.FromHtml((string)l["color"]);
                layer.IsVisible = (bool?)l["visible"] ?? true;
                layer.IsLocked = (bool?)l["locked"] ?? false;
            }
            foreach (var g in root["groups"] ?? new JArray()) doc.Groups.Add((string)g);
            foreach (var v in root["views"] ?? new JArray())
            {
                string name = (string)v;
                // A view is stored only by its name, and its plane is rebuilt here. Top and
                // Perspective get world XY and every other name gets the XZ plane, whose normal is
                // -Y. A .3dm file keeps each view's own camera.
                var screen = name.Equals("Top", StringComparison.OrdinalIgnoreCase) || name.Equals("Perspective", StringComparison.OrdinalIgnoreCase)
                    ? Plane.WorldXY
                    : new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis);
                doc.Views.Add(new RhinoView(doc, new RhinoViewport(name, screen)));
            }
            foreach (var p in root["pages"] ?? new JArray())
            {
                var page = (RhinoPageView)doc.Views.Add(new RhinoPageView(doc, p is JObject ? (string)p["name"] : (string)p));
                foreach (var u in ((p as JObject)?["userText"] as JObject)?.Properties() ?? []) page.MainViewport.SetUserString(u.Name, (string)u.Value);
            }
            if (root["activeView"] != null)
                doc.Views.ActiveView = doc.Views.FirstOrDefault(v => ViewName(v) == (string)root["activeView"]) ?? doc.Views.ActiveView;
            foreach (var b in root["blocks"] ?? new JArray())
                doc.InstanceDefinitions.Add((string)b["name"], (b["objects"] ?? new JArray()).Select(o => ReadObject(doc, o)).ToList()).SourceArchive = (string)b["source"] ?? string.Empty;
            foreach (var o in root["objects"] ?? new JArray()) doc.Objects.Add(ReadObject(doc, o));
        }

        public static string Write(RhinoDoc doc)
        {
            var strings = new JObject();
            for (int i = 0; i < doc.Strings.Count; i++) strings[doc.Strings.GetKey(i)] = doc.Strings.GetValue(i);
            // Only the fields listed here survive a save. Object colour source, plot colour source
            // and display order, as well as layer ids, are dropped, whereas a .3dm keeps them.
            var root = new JObject
            {
                ["strings"] = strings,
                ["layers"] = new JArray(doc.Layers.Where(l => !l.IsDeleted && l.Index > 0).Select(l => new JObject
                {
                    ["path"] = l.FullPath,
                    ["color"] = System.Drawing.ColorTranslator.ToHtml(l.Color),
                    ["visible"] = l.IsVisible,
                    ["locked"] = l.IsLocked
                })),
                ["groups"] = new JArray(doc.Groups.Names),
                ["views"] = new JArray(doc.Views.Where(v => v is not RhinoPageView).Select(ViewName)),
                ["pages"] = new JArray(doc.Views.GetPageViews().Select(p => new JObject { ["name"] = p.PageName, ["userText"] = JObject.FromObject(p.MainViewport.UserStrings) })),
                ["activeView"] = doc.Views.ActiveView == null ? null : ViewName(doc.Views.ActiveView),
                ["blocks"] = new JArray(doc.InstanceDefinitions.OrderBy(Depth).Select(d => new JObject
                {
                    ["name"] = d.Name,
                    ["source"] = d.SourceArchive,
                    ["objects"] = new JArray(d.GetObjects().Select(o => WriteObject(doc, o)))
                })),
                ["objects"] = new JArray(doc.Objects.Select(o => WriteObject(doc, o)))
            };
            return root.ToString(Formatting.Indented);
        }

        /// <summary>How deep a block nests others; blocks are written by depth, so each one is read after those it holds.</summary>
        private static int Depth(InstanceDefinition d) =>
            d.GetObjects().Select(o => o.Geometry).OfType<InstanceReferenceGeometry>().Select(r => Depth(r.Definition) + 1).DefaultIfEmpty(0).Max();

        private static string ViewName(RhinoView view) => view is RhinoPageView page ? page.PageName : view.MainViewport.Name;

        /// <summary>Copies the source's pages, with what is drawn on them, as new pages; gives how many.</summary>
        public static int ImportPages(RhinoDoc doc, RhinoDoc source)
        {
            var pages = source.Views.GetPageViews();
            foreach (var page in pages)
            {
                var copy = (RhinoPageView)doc.Views.Add(new RhinoPageView(doc, page.PageName));
                foreach (var u in page.MainViewport.UserStrings) copy.MainViewport.SetUserString(u.Key, u.Value);
                foreach (var obj in source.Objects.Where(o => o.Attributes.ViewportId == page.MainViewport.Id))
                {
                    var attributes = obj.Attributes.Duplicate();
                    attributes.ViewportId = copy.MainViewport.Id;
                    attributes.LayerIndex = LayerIndex(doc, source.Layers[obj.Attributes.LayerIndex]?.FullPath);
                    doc.Objects.Add(doc.Objects.Create(obj.Geometry.Duplicate(), attributes));
                }
            }
            return pages.Length;
        }

        internal static int LayerIndex(RhinoDoc doc, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return 0;
            int index = doc.Layers.FindByFullPath(path, -1);
            if (index >= 0) return index;
            int cut = path.LastIndexOf("::", StringComparison.Ordinal);
            var parent = cut < 0 ? null : doc.Layers[LayerIndex(doc, path.Substring(0, cut))];
            return doc.Layers.Add(new Layer { Name = cut < 0 ? path : path.Substring(cut + 2), ParentLayerId = parent?.Id ?? Guid.Empty });
        }

        private static RhinoObject ReadObject(RhinoDoc doc, JToken o)
        {
            var attributes = new ObjectAttributes
            {
                Name = (string)o["name"],
                LayerIndex = LayerIndex(doc, (string)o["layer"]),
                Visible = (bool?)o["visible"] ?? true
            };
            foreach (var u in (o["userText"] as JObject)?.Properties() ?? []) attributes.SetUserString(u.Name, (string)u.Value);
            foreach (var g in o["groups"] ?? new JArray())
            {
                var group = doc.Groups.FindName((string)g) ?? doc.Groups[doc.Groups.Add((string)g)];
                attributes.AddToGroup(group.Index);
            }
            if (o["page"] != null)
            {
                attributes.Space = ActiveSpace.PageSpace;
                attributes.ViewportId = doc.Views.GetPageViews().First(p => p.PageName == (string)o["page"]).MainViewport.Id;
            }

            var g0 = o["geometry"];
            RhinoObject obj = (string)g0["type"] switch
            {
                "instance" => new InstanceObject(doc, new InstanceReferenceGeometry(
                    doc.InstanceDefinitions.Find((string)g0["block"]) ?? throw new InvalidDataException($"Unknown block {g0["block"]}"),
                    g0["xform"] != null ? Transform.FromArray(g0["xform"].ToObject<double[]>()) : Transform.Translation(Point(g0["insert"]) - Point3d.Origin)), attributes),
                "detail" => new DetailViewObject(doc, new DetailView(Points(g0["points"]), 1.0 / (double)g0["scale"]) { IsParallelProjection = (bool?)g0["parallel"] ?? true }, attributes),
                _ => new RhinoObject(doc, ReadGeometry(doc, g0), attributes)
            };
            if (o["id"] != null) obj.Id = Guid.Parse((string)o["id"]);
            foreach (var u in (g0["userText"] as JObject)?.Properties() ?? []) obj.Geometry.SetUserString(u.Name, (string)u.Value);
            foreach (var d in o["hiddenInDetails"] ?? new JArray()) attributes.AddHideInDetailOverride(Guid.Parse((string)d));
            return obj;
        }

        /// <summary>
        /// Only the type names in this switch are understood and any other throws. A brep is no
        /// more than its list of planar face loops, far less than a .3dm holds.
        /// </summary>
        private static GeometryBase ReadGeometry(RhinoDoc doc, JToken g) => (string)g["type"] switch
        {
            "box" => new Box(Plane.WorldXY, new Interval(Point(g["min"]).X, Point(g["max"]).X), new Interval(Point(g["min"]).Y, Point(g["max"]).Y),
                             new Interval(Point(g["min"]).Z, Point(g["max"]).Z)).ToBrep(),
            "brep" => new Brep(g["faces"].Select(Points).ToList()),
            "line" => new LineCurve(Point(g["points"][0]), Point(g["points"][1])),
            "polyline" => new PolylineCurve(Points(g["points"])),
            "hatch" => new Hatch(Points(g["points"]), (int?)g["pattern"] ?? 0),
            "text" => new TextEntity
            {
                PlainText = (string)g["text"],
                TextHeight = (double?)g["height"] ?? 1.0,
                Plane = new Plane(Point(g["origin"]), g["xAxis"] != null ? Point(g["xAxis"]) - Point3d.Origin : Vector3d.XAxis,
                                  g["yAxis"] != null ? Point(g["yAxis"]) - Point3d.Origin : Vector3d.YAxis),
                Justification = g["justification"] != null ? (TextJustification)Enum.Parse(typeof(TextJustification), (string)g["justification"]) : TextJustification.BottomLeft
            },
            "dot" => new TextDot((string)g["text"], Point(g["point"])),
            "point" => new Rhino.Geometry.Point(Point(g["point"])),
            "clippingplane" => new ClippingPlaneSurface(new Plane(Point(g["origin"]), Point(g["normal"]) - Point3d.Origin), (double)g["u"], (double)g["v"])
            {
                ViewportIds = (g["views"] ?? new JArray()).Select(v => doc.Views.Find((string)v, true)?.MainViewport.Id ?? Guid.Empty).ToList()
            },
            var type => throw new InvalidDataException($"Unknown geometry type {type}")
        };

        private static JObject WriteObject(RhinoDoc doc, RhinoObject o)
        {
            var a = o.Attributes;
            var json = new JObject
            {
                ["id"] = o.Id.ToString(),
                ["name"] = a.Name,
                ["layer"] = doc.Layers[a.LayerIndex]?.FullPath,
                ["visible"] = a.Visible,
                ["userText"] = JObject.FromObject(a.UserStrings),
                ["groups"] = new JArray(a.Groups.Select(i => doc.Groups[i].Name)),
                ["geometry"] = WriteGeometry(doc, o.Geometry)
            };
            if (o.Geometry.UserStrings.Count > 0) json["geometry"]["userText"] = JObject.FromObject(o.Geometry.UserStrings);
            if (a.HiddenInDetails.Count > 0) json["hiddenInDetails"] = new JArray(a.HiddenInDetails.Select(d => d.ToString()));
            if (a.Space == ActiveSpace.PageSpace)
                json["page"] = doc.Views.GetPageViews().FirstOrDefault(p => p.MainViewport.Id == a.ViewportId)?.PageName;
            return json;
        }

        private static JObject WriteGeometry(RhinoDoc doc, GeometryBase g) => g switch
        {
            InstanceReferenceGeometry r => new JObject { ["type"] = "instance", ["block"] = r.Definition.Name, ["xform"] = new JArray(r.Xform.ToArray()) },
            DetailView d => new JObject { ["type"] = "detail", ["points"] = Json(d.Corners), ["scale"] = 1.0 / d.PageToModelRatio, ["parallel"] = d.IsParallelProjection },
            Brep b => new JObject { ["type"] = "brep", ["faces"] = new JArray(b.FaceLoops.Select(Json)) },
            LineCurve c => new JObject { ["type"] = "line", ["points"] = Json(c.Points) },
            Curve c => new JObject { ["type"] = "polyline", ["points"] = Json(c.Points) },
            Hatch h => new JObject { ["type"] = "hatch", ["points"] = Json(h.Boundary), ["pattern"] = h.PatternIndex },
            TextEntity t => new JObject
            {
                ["type"] = "text", ["text"] = t.PlainText, ["height"] = t.TextHeight, ["origin"] = Json(t.Plane.Origin),
                ["xAxis"] = Json(Point3d.Origin + t.Plane.XAxis), ["yAxis"] = Json(Point3d.Origin + t.Plane.YAxis), ["justification"] = t.Justification.ToString()
            },
            TextDot t => new JObject { ["type"] = "dot", ["text"] = t.Text, ["point"] = Json(t.Point) },
            Rhino.Geometry.Point p => new JObject { ["type"] = "point", ["point"] = Json(p.Location) },
            ClippingPlaneSurface c => new JObject
            {
                ["type"] = "clippingplane", ["origin"] = Json(c.Plane.Origin), ["normal"] = Json(Point3d.Origin + c.Plane.Normal), ["u"] = c.U, ["v"] = c.V,
                ["views"] = new JArray(doc.Views.Where(v => c.ViewportIds.Contains(v.MainViewport.Id)).Select(v => v.MainViewport.Name))
            },
            _ => throw new InvalidDataException($"Cannot write {g.GetType().Name}")
        };

        private static Point3d Point(JToken t) => new Point3d((double)t[0], (double)t[1], (double)t[2]);
        private static List<Point3d> Points(JToken t) => t.Select(Point).ToList();
        private static JArray Json(Point3d p) => new JArray(p.X, p.Y, p.Z);
        private static JArray Json(IEnumerable<Point3d> points) => new JArray(points.Select(Json));
    }
}
