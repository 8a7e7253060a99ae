/*
 * Draws three cargo tables on a page layout named "Layout": a two-column port summary (loading
 * against discharging port), a table per cargo reference and a one-cell total. RunCommand collects
 * cargo block instances. BuildPortSummaries adds up the loaded ones per port and per reference,
 * ordered by the child layers under Cargo::POL, Cargo::POD and Cargo::Ref. CleanupExistingOnPage
 * removes earlier output before anything new is drawn. Each table is described by a TableRequest
 * and drawn by RenderTable as header text, body grid lines, solid layer-coloured hatches and
 * centred cell text; every object is named with the TABLE_ prefix, which is how the next run finds
 * and deletes it.
 */
using LanriLor.Models.Cargo;
using LanriLor.Models.Journey;
using LanriLor.Utilities;
using LanriLor.Utilities.CargoUtils;
using LanriLor.Utilities.SelectionUtils;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using Hatch = Rhino.Geometry.Hatch;

namespace LanriLor.Commands.Layout
{
    public class MakeLayout : Command
    {
        /// <summary>
        /// Bottom-left corner of the port summary body, in page coordinates; the header is drawn
        /// above it, so the table grows upward from here as rows are added.
        /// </summary>
        private readonly Point3d _anchorTableBottom = new Point3d(3, 5, 0);
        /// <summary>
        /// Both side tables share this X, so they line up in one column; the reference body starts
        /// at Y 85, above the totals table, whose one-row body spans Y 70 to 76 with its header
        /// centred at 78.5.
        /// </summary>
        private readonly Point3d _anchorTableCargoRef = new Point3d(228.926, 85, 0);
        private readonly Point3d _anchorTableTotals = new Point3d(228.926, 70, 0);

        /// <summary>
        /// Both name prefixes start with "TABLE_", and CleanupExistingOnPage deletes every page
        /// object on the layout viewport whose name starts with either, so any object named that
        /// way is removed on the next run.
        /// </summary>
        private static class TableSettings
        {
            // Geometry
            public const double DefaultCellW = 60.0;  // width of each column (model units)
            public const double DefaultCellH = 6.0;   // height of each row (model units)

            // Text
            public const double DefaultTextScale = 0.5; // 0.6–0.8 typical
            public const double DefaultPadX = 1.0;  // inner left padding
            public const double DefaultPadY = 2.0;  // inner bottom padding

            public const string GridPrefix = "TABLE_";
            public const string TextPrefix = "TABLE_TXT_";
            public const string CargoSummaryTableKey = "PORT_SUMMARY";
            public const string CargoReferenceTableKey = "CARGO_REF";
            public const string TotalCargoTableKey = "CARGO_TOTAL";

            /// <summary>
            /// Full layer path of a cell's hatch: the first slot is POL, POD or Ref and the second
            /// is the port name or reference read from the cell text, e.g. "Cargo::POL::Antwerp".
            /// </summary>
            public const string LayerNamePattern = "Cargo::{0}::{1}";
            public const string DefaultCellFormat = "{0}, {1} Units, Weight {2} t, \nCbm {3} m³, Sqm {4} m², HV Unit {5} t";
        }

        /// <summary>
        /// Describes one table: a body of Cols × Rows cells of CellW × CellH, with a header band of
        /// HeaderH above it. GetCellText supplies each body cell's text by (column, row), with rows
        /// counted from the top, and AnchorTablePoint is the body's bottom-left corner.
        /// </summary>
        private sealed class TableRequest
        {
            // Geometry
            public double CellW { get; set; } = TableSettings.DefaultCellW;
            public double CellH { get; set; } = TableSettings.DefaultCellH;
            /// <summary>
            /// HeaderH only places the header text; no lines are drawn around the header band.
            /// </summary>
            public double HeaderH { get; set; } = TableSettings.DefaultCellH;

            // Grid

            public int Cols { get; set; }
            public int Rows { get; set; }
            public string Key { get; set; }
            // Header text for each column
            public string[] HeaderTitles { get; set; }
           
            // Text
            public double TextScale { get; set; } = TableSettings.DefaultTextScale;
            public double PadX { get; set; } = TableSettings.DefaultPadX;
            public double PadY { get; set; } = TableSettings.DefaultPadY;
            /// <summary>
            /// A cell whose text is empty or whitespace gets neither hatch nor text in FillBody.
            /// </summary>
            public Func<int, int, string> GetCellText { get; set; }
            /// <summary>
            /// Stays Point3d.Unset unless set; each request built in RunCommand sets it, because
            /// RenderTable uses it as the body origin.
            /// </summary>
            public Point3d AnchorTablePoint { get; set; } = Point3d.Unset;

        }

        public override string EnglishName => "br_MakeLayout";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {

            // Layout page
            var page = doc.Views.GetPageViews()
                          .FirstOrDefault(pv => pv != null && pv.PageName.Equals("Layout", StringComparison.OrdinalIgnoreCase));
            // The page is matched by name ignoring case, and the first match wins; if none exists
            // the command returns before touching any document object.
            if (page == null)
            {
                Logger.Error($"Layout page \"Layout\" not found!", null, true);
                return Result.Failure;
            }

            // Page viewport
            var vp = page.MainViewport;


#pragma warning disable CS0618
            // Get all cargo items in the document
            IReadOnlyList<InstanceObject> cargos = BlockSelectionUtils.FindBlockMatchAllKeys(
                doc,
                BlockSelectionUtils.CargoKeys,
                Enums.SearchScope.InstanceOnly);
#pragma warning restore CS0618
            // Only cargo marked as loaded is summed; all three lists come back sorted by the order
            // of their layers in the layer panel.
            BuildPortSummaries(doc,cargos, out var loadingPortSummary, out var dischargingPortSummary, out var cargoReferences);
            // Cleanup runs before the empty check, so a run with no loaded cargo still removes the
            // earlier tables from the page.
            CleanupExistingOnPage(doc, vp.Id);

            // Build tables
            if (loadingPortSummary.Count==0)
            {
                // The loading list is empty exactly when no cargo was loaded, since each loaded
                // cargo adds to one loading, one discharging and one reference summary.
                Logger.Warn("No cargos found!", true);
                return Result.Success;
            }
            // The two summary columns hold different lists, so the body needs as many rows as the
            // longer one; the shorter column's extra cells return empty text and stay blank.
            int bodyRows = Math.Max(loadingPortSummary.Count, dischargingPortSummary.Count);
            var cargoSummaryReq = new TableRequest
            {
                Key = TableSettings.CargoSummaryTableKey,
                AnchorTablePoint = _anchorTableBottom,
                Cols = 2,
                Rows = bodyRows,
                HeaderTitles = ["Loading Port en route", "Discharging Port en route"],
                GetCellText = (col, row) =>
                {
                    // For example, with two discharging ports, cell (1, 2) finds no entry, data
                    // stays null and the cell is left empty.
                    PortSummary data = null;
                    if (col == 0)
                    {
                        if(row < loadingPortSummary.Count)
                        {
                            data = loadingPortSummary[row];

                        }
                    }
                    else
                    {
                        if (row < dischargingPortSummary.Count)
                        {
                            data = dischargingPortSummary[row];

                        }
                    }

                    if (data == null) return string.Empty;

                    return $"{data.Port.Name}, {data.CargoNum} Units, Weight {Math.Round(data.TotalWeight, 2)} t, \nCbm {Math.Round(data.TotalVolume, 2)} m³, Sqm {Math.Round(data.TotalArea, 2)} m², HV Unit {Math.Round(data.MostHeavyWeight, 2)} t";
                }
            };

            var refReq = new TableRequest
            {
                Key = TableSettings.CargoReferenceTableKey,
                AnchorTablePoint = _anchorTableCargoRef,
                Cols = 1,
                Rows = cargoReferences.Count,
                HeaderTitles = ["Cargo Reference"],
                CellW = 65,
                GetCellText = (c, r) =>
                {
                    if (r >= cargoReferences.Count) return string.Empty;
                    PortSummary data = cargoReferences[r];
                    // The reference comes first in the text because GetCellLayer reads the part
                    // before the first comma to pick the hatch layer.
                    return  $"{data.Port.Name}, {data.CargoNum} Units, Weight {Math.Round(data.TotalWeight, 2)} t," +
                           $"\nCbm {Math.Round(data.TotalVolume, 2)} m³, " +
                           $"Sqr {Math.Round(data.TotalArea, 2)} m2, HV Unit {Math.Round(data.MostHeavyWeight, 2)} t";
                }
            };
            // Totals come from the loading summaries alone; every loaded cargo sits in exactly one
            // of them, so each is counted once.
            var totalValues = ComputeTotals(loadingPortSummary);
            // cargoReferences holds one entry per distinct reference among the loaded cargo, so it
            // has entries whenever the loading list does and Max has values to read.
            double mostHeavyUnit = cargoReferences.Max(i=>i.MostHeavyWeight);

            var totalReq = new TableRequest
            {
                Key = TableSettings.TotalCargoTableKey,
                AnchorTablePoint = _anchorTableTotals,
                Cols = 1,
                Rows = 1,
                HeaderTitles = ["Total Cargo"],
                CellW = 65,
                GetCellText = (c, r) =>
                {
                    // The totals table is a single cell, and FillBody draws no hatch for this key,
                    // only the text.
                    return $"{totalValues.Units} Units, {Math.Round(totalValues.Weight, 2)} t, Cbm {Math.Round(totalValues.Cbm, 2)} m3,\nSqr {Math.Round(totalValues.Sqr, 2)} m², HV Unit {Math.Round(mostHeavyUnit, 2)}";
                }
            };

            // Render three tables
            RenderTable(doc, vp, cargoSummaryReq);
            // All three tables go to the same page viewport, each in its own group; page.Redraw
            // afterwards shows the added objects.
            RenderTable(doc, vp, refReq);
            RenderTable(doc, vp, totalReq);
            page.Redraw();
            Logger.Info($"Rendered 3 tables on \"{page.PageName}\". Body rows: {bodyRows}.");
            return Result.Success;
        }

        /// <summary>
        /// Steps: group from the table key, header, then grid and cell contents. A table with no
        /// rows still gets its header text but no grid or body text.
        /// </summary>
        private static void RenderTable(RhinoDoc doc, RhinoViewport vp, TableRequest req)
        {
            var groupIndex = GroupUtils.GetOrCreateGroupIndex(doc, req.Key);
            DrawHeaderAboveBody(doc, vp, req.AnchorTablePoint, req, req.Key, groupIndex);
            if (req.Rows <= 0) return;
            DrawBodyGrid(doc, vp, req.AnchorTablePoint, req, req.Key, groupIndex);
            if (req.GetCellText != null)
                FillBody(doc, vp, req.AnchorTablePoint, req, req.Key, inset: 0.05, groupIndex);
        }

        // ========= Header above the body =========
        private static void DrawHeaderAboveBody(RhinoDoc doc, RhinoViewport vp, Point3d tableBottomLeft, TableRequest req, string key, int groupIndex)
        {
            // With the defaults (60, 6, 0.5) the text height is 3, the same formula FillBody uses,
            // so header and body text match.
            var textHeight = Math.Min(req.CellW, req.CellH) * req.TextScale;

            // header band is centered on bodyBottom + bodyH + (HeaderH/2)
            Point3d bodyTop = new Point3d(tableBottomLeft.X, tableBottomLeft.Y + req.Rows * req.CellH, 0);
            // Example: anchor Y 5, 3 rows, CellH and HeaderH 6 give a body top of 23 and a header
            // centre of 23 + 3 - 0.5 = 25.5.
            double headerCenterY = bodyTop.Y + (req.HeaderH) * 0.5 - 0.5;

            for (int c = 0; c < req.Cols; c++)
            {
                // A missing or blank title leaves that column without header text instead of
                // failing on the array.
                var t = (c < req.HeaderTitles.Length ? req.HeaderTitles[c] : string.Empty);
                if (string.IsNullOrWhiteSpace(t)) continue;
                // The MiddleCenter justified header is centred on its column.
                double x = bodyTop.X + (c + 0.5) * req.CellW;

                // Header names carry a 1-based column number, e.g. TABLE_TXT_PORT_SUMMARY_HDR_C1.
                AddPageText(doc, vp, t, new Point3d(x, headerCenterY, 0),
                    textHeight,
                    $"{TableSettings.TextPrefix}{key}_HDR_C{c + 1}",
                    TextJustification.MiddleCenter,
                    groupIndex);
            }
        }
        
        // ========= Body grid =========
        private static void DrawBodyGrid(RhinoDoc doc, RhinoViewport vp, Point3d bottomLeft, TableRequest req, string key, int groupIndex = -1)
        {
            // local helper: adds a named grid line on the page
            void AddGridLine(Point3d a, Point3d b, string name)
            {
                // Page space plus the viewport id put the line on the layout page rather than in
                // the model; the prefixed name is what cleanup matches.
                var attr = new ObjectAttributes
                {
                    Space = ActiveSpace.PageSpace,
                    ViewportId = vp.Id,
                    Name = TableSettings.GridPrefix + key + "_" + name
                };
                if (groupIndex >= 0) attr.AddToGroup(groupIndex);
                doc.Objects.AddLine(a, b, attr);
            }

            // Example: 2 columns of 60 and 3 rows of 6 from anchor (3, 5) give corners at X 3 and
            // 123, Y 5 and 23.
            var width = req.Cols * req.CellW;
            var height = req.Rows * req.CellH;

            var pBL = bottomLeft;
            var pBR = new Point3d(bottomLeft.X + width, bottomLeft.Y, 0);
            var pTL = new Point3d(bottomLeft.X, bottomLeft.Y + height, 0);
            var pTR = new Point3d(bottomLeft.X + width, bottomLeft.Y + height, 0);

            // outer rectangle
            AddGridLine(pBL, pBR, "BORDER_B");
            AddGridLine(pBR, pTR, "BORDER_R");
            AddGridLine(pTR, pTL, "BORDER_T");
            AddGridLine(pTL, pBL, "BORDER_L");

            // verticals
            for (int c = 1; c < req.Cols; c++)
            {
                // Only inner lines are drawn here since the border supplies the outer ones, so a
                // table has 4 + (Cols - 1) + (Rows - 1) lines, e.g. 7 for 2 × 3.
                var x = bottomLeft.X + c * req.CellW;
                AddGridLine(new Point3d(x, bottomLeft.Y, 0), new Point3d(x, pTL.Y, 0), $"V{c}");
            }

            // horizontals
            for (int r = 1; r < req.Rows; r++)
            {
                var y = bottomLeft.Y + r * req.CellH;
                AddGridLine(new Point3d(bottomLeft.X, y, 0), new Point3d(pBR.X, y, 0), $"H{r}");
            }
        }

        private static void FillBody(RhinoDoc doc, RhinoViewport vp,
       Point3d bodyOrigin, TableRequest req, string key, double inset = 0.05, int groupIndex = -1)
        {
            // Rhino Styling
            double textHeight = Math.Min(req.CellW, req.CellH) * req.TextScale;

            // Compute once to avoid rounding seams and huge Y values
            double bodyTopY =
                bodyOrigin.Y + (req.Rows * req.CellH);
            // One solid hatch pattern index is looked up once and reused for every cell fill.
            int hatchPatternIndex = HatchesUtils.GetOrCreateSolidHatchIndex(doc,
                                            HatchPatternFillType.Solid);

            for (int c = 0; c < req.Cols; c++)
            {
                for (int r = 0; r < req.Rows; r++)
                {
                    // Text is fetched before any geometry so empty cells are skipped entirely.
                    string txt = req.GetCellText?.Invoke(c, r) ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(txt)) continue;

                    // --- Cell bounds with 'inset' so the saved rectangle doesn't touch gridlines
                    double l = bodyOrigin.X + (c * req.CellW) + inset;
                    // Rows are counted from the top down. For example, with anchor Y 5, 3 rows
                    // and CellH 6, the top edge is 23, so row 0 starts at b = 23 - 6 + 0.05 = 17.05.
                    double b = bodyTopY - ((r + 1) * req.CellH) + inset;
                    // The inset trims 0.05 from every side, so a 60 × 6 cell fills 59.9 × 5.9 and
                    // the hatch stays off the grid lines; a cell no bigger than twice the inset
                    // gets no fill.
                    double w = Math.Max(0, req.CellW - 2 * inset);
                    double h = Math.Max(0, req.CellH - 2 * inset);

                    // --- Draw the cell rect with correct layer
                    if (w > 0 && h > 0)
                    {
                        // The totals table shows text only, without a coloured fill.
                        if (key != TableSettings.TotalCargoTableKey)
                        {

                            var rect = new Rectangle3d(
                            Plane.WorldXY,
                            new Point3d(l, b, 0),
                            new Point3d(l + w, b + h, 0));

                            // Hatch.Create needs a closed boundary, and the rectangle's polyline
                            // is closed.
                            var boundaryRect = rect.ToPolyline().ToPolylineCurve();
                            var hatches = Hatch.Create(
                                curves: [boundaryRect],      // closed curve in world coords
                                hatchPatternIndex: hatchPatternIndex,      // hatch pattern index
                                rotationRadians: 0.0,
                                scale: 1.0,
                                tolerance: doc.ModelAbsoluteTolerance);
                            if (hatches != null && hatches.Length > 0)
                            {
                                var attr = new ObjectAttributes
                                {
                                    Space = ActiveSpace.PageSpace,
                                    ViewportId = vp.Id,
                                    Name = $"{TableSettings.GridPrefix}{key}_FILL_r{r + 1}_c{c + 1}",

                                    // colors follow the cell layer
                                    ColorSource = ObjectColorSource.ColorFromLayer,
                                    PlotColorSource = ObjectPlotColorSource.PlotColorFromLayer
                                };
                                if (groupIndex >= 0) attr.AddToGroup(groupIndex);
                                // The layer is found from the cell text and column; when no layer
                                // matches (-1), the hatch keeps the attributes' default layer.
                                var layerIndex = GetCellLayer(doc, txt, key, c);
                                if (layerIndex >= 0) attr.LayerIndex = layerIndex;
                                var newId = doc.Objects.AddHatch(hatches[0], attr);
                                if (newId != Guid.Empty)
                                {
                                    var obj = doc.Objects.FindId(newId);
                                    if (obj != null)
                                    {
                                        var newAttr = obj.Attributes.Duplicate();
                                        // The display order is set after the hatch is added,
                                        // through a duplicated attribute set; -1 draws the fill
                                        // behind the grid lines and text.
                                        newAttr.DisplayOrder = -1; // send to back
                                        doc.Objects.ModifyAttributes(obj, newAttr, true);
                                    }
                                }
                            }

                        }

                    }

                    // --- Text with bottom padding
                    // The MiddleCenter justified text is centred on its column.
                    double tx = bodyOrigin.X + (c + 0.5) * req.CellW;
                    // Example: top 23, CellH 6, PadY 2, row 0 gives ty = 23 - 3 + 2 = 22, so the
                    // middle-centred text sits 2 units above the cell centre.
                    double ty = bodyTopY - ((r + 0.5) * req.CellH) + req.PadY;
                    AddPageText(doc, vp, txt,
                        new Point3d(tx, ty, 0),
                        textHeight,
                        $"{TableSettings.TextPrefix}{key}_BODY_R{r + 1}C{c + 1}",
                        TextJustification.MiddleCenter,
                        groupIndex);
                }
            }
        }








        /// <summary>
        /// Determines the layer index for a cell text.
        /// </summary>
        /// <param name="doc">Rhino document</param>
        /// <param name="cellText">Table cell value, e.g. "0 DEHAM, Bremen ..."</param>
        /// <param name="tableKey">Table kind: "PORT_SUMMARY" or "CARGO_REF"</param>
        /// <param name="col">Column index (for PORT_SUMMARY)</param>
        /// <returns>Layer index, -1 if not found</returns>
        private static int GetCellLayer(RhinoDoc doc, string cellText, string tableKey, int col = 0)
        {
            // Only the summary and reference keys build a path; FillBody never calls this for the
            // totals key.
            string layerPath = string.Empty;

            switch (tableKey)
            {
                case TableSettings.CargoSummaryTableKey:
                    // The text before the first comma is the port name, because both cell builders
                    // write the name first; the column then picks POL or POD.
                    var portName = cellText.Split([","], StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                    // PORT_SUMMARY → POL (col 0) or POD (col 1)
                    layerPath = col == 0
                        ? string.Format(TableSettings.LayerNamePattern, "POL", portName)
                        : string.Format(TableSettings.LayerNamePattern, "POD", portName);

                    break;

                case TableSettings.CargoReferenceTableKey:
                    // CARGO_REF → parse reference from cell text
                    string reference = cellText.Split([","], StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                    layerPath = string.Format(TableSettings.LayerNamePattern, "Ref", reference);

                    break;
            }



            // Only the index from the out parameter is used; the returned layer is ignored here.
            LayerUtils.FindLayerByFullPath(doc, layerPath, out int index);

            return index; // -1 if not found
        }


        // ========= Small wrappers =========
        private static void AddPageText(RhinoDoc doc, RhinoViewport vp, string text, Point3d origin, double height,
                                        string name, TextJustification justification, int groupIndex = -1)
        {
            // The text plane is world XY moved to the origin, so text is unrotated, and it uses
            // the document's current dimension style.
            var textEntity = new TextEntity()
            {
                Plane = new Plane(origin, Vector3d.XAxis, Vector3d.YAxis),
                PlainText = text,
                TextHeight = height,
                Justification = justification,
                DimensionStyleId = doc.DimStyles.Current.Id
            };


            var attr = new ObjectAttributes
            {
                Space = ActiveSpace.PageSpace,
                ViewportId = vp.Id,
                Name = name
            };
            if (groupIndex >= 0) attr.AddToGroup(groupIndex);

            // A failed add is logged, not thrown, so the rest of the table still draws.
            bool addFailed = doc.Objects.AddText(textEntity, attr) == Guid.Empty;

            if (addFailed)
            {
                Logger.Error($"Failed to add text: {name}", null, true);
            }
        }

        // Clean only objects we created (prevents clobbering user work)
        private static void CleanupExistingOnPage(RhinoDoc doc, Guid vpId)
        {
            // Ids are gathered during the loop and deleted in one call afterwards, so the object
            // table is not changed while it is being enumerated.
            var toDelete = new List<Guid>();
            foreach (var obj in doc.Objects)
            {
                if (obj.Attributes.Space != ActiveSpace.PageSpace) continue;
                if (obj.Attributes.ViewportId != vpId) continue;
                // Unnamed objects are treated as an empty name and never match a prefix.
                var nm = obj.Attributes.Name ?? string.Empty;
                if (nm.StartsWith(TableSettings.GridPrefix, StringComparison.OrdinalIgnoreCase) ||
                    nm.StartsWith(TableSettings.TextPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    toDelete.Add(obj.Id);
                }
            }
            if (toDelete.Count > 0) doc.Objects.Delete(toDelete, true);
        }
        private static void BuildPortSummaries(RhinoDoc doc,IReadOnlyList<InstanceObject> cargos, out List<PortSummary> loadingPorts,
            out List<PortSummary> dischargingPorts, out List<PortSummary> cargoReferences)
        {
            // Keys compare ignoring case, so names differing only in case merge into one summary
            // named with the first spelling seen.
            var polMap = new Dictionary<string, PortSummary>(StringComparer.OrdinalIgnoreCase);
            var podMap = new Dictionary<string, PortSummary>(StringComparer.OrdinalIgnoreCase);
            var refMap = new Dictionary<string, PortSummary>(StringComparer.OrdinalIgnoreCase);


            var notLoaded = 0;
            var loaded = 0;

            foreach (var cargo in cargos)
            {
                SpecialCargo data = CargoUtilities.GetCargoData(doc,cargo);
                // Cargo not loaded only counts toward the log line and adds to no summary.
                if (!data.Loaded) { notLoaded++; continue; }
                loaded++;
                // POL (Port of Loading)
                if (!polMap.TryGetValue(data.PortOfLoading.Name, out var polSummary))
                    polMap[data.PortOfLoading.Name] = polSummary = new PortSummary(data.PortOfLoading.Name);
                // Each loaded cargo adds one unit plus its weight, volume and area to its loading
                // summary; the same four additions follow for its discharge port and reference.
                polSummary.AddCargoNum();
                polSummary.AddWeight(data.Weight);
                polSummary.AddVolume(data.Volume);
                polSummary.AddArea(data.Area);

                // POD (Port of Discharge)
                if (!podMap.TryGetValue(data.PortOfDestination.Name, out var podSummary))
                    podMap[data.PortOfDestination.Name] = podSummary = new PortSummary(data.PortOfDestination.Name);
                podSummary.AddCargoNum();
                podSummary.AddWeight(data.Weight);
                podSummary.AddVolume(data.Volume);
                podSummary.AddArea(data.Area);

                // Reference
                if (!refMap.TryGetValue(data.Reference, out var refSummary))
                    refMap[data.Reference] = refSummary = new PortSummary(data.Reference!);
                refSummary.AddCargoNum();
                refSummary.AddWeight(data.Weight);
                refSummary.AddVolume(data.Volume);
                refSummary.AddArea(data.Area);
            }

            // The child layer names of each parent give the sort order for the matching list.
            GetSubLayersInUiOrder(doc, out var polRes, out var podRes, out var refRes);
            loadingPorts = OrderByLayerSequence(polMap.Values.ToList(), polRes, p => p.Port.Name);
            dischargingPorts = OrderByLayerSequence(podMap.Values.ToList(), podRes, p => p.Port.Name);
            cargoReferences = OrderByLayerSequence(refMap.Values.ToList(), refRes, p => p.Port.Name);
            Logger.Info($"Number of unload cargo is {notLoaded}. Loaded cargo is {loaded}");

        }

        /// <summary>
        /// Returns sub-layer names in their UI order (Layer Panel order).
        /// </summary>
        private static void GetSubLayersInUiOrder(RhinoDoc doc, out List<string> polResult, out List<string> podResult, out List<string> cargoRefResult)
        {

            // The parent layers are looked up by fixed paths. Their child layer names give the row
            // order of each table; a missing parent gives no order, so its rows keep their own.
            var polParent = LayerUtils.FindLayerByFullPath(doc, "Cargo::POL", out int _);
            var podParent = LayerUtils.FindLayerByFullPath(doc, "Cargo::POD", out int _);
            var cargoRefParent = LayerUtils.FindLayerByFullPath(doc, "Cargo::Ref", out int _);
            var polLayers = new List<Layer>();
            var podLayers = new List<Layer>();
            var refLayers = new List<Layer>();
            // Collect child layers
            foreach (var layer in doc.Layers)
            {
                // When a parent is missing, its ?.Id is null and no layer's parent id equals it,
                // so that list stays empty; deleted layers are skipped.
                if (layer.ParentLayerId == polParent?.Id && !layer.IsDeleted)
                    polLayers.Add(layer);

                if (layer.ParentLayerId == podParent?.Id
                    && !layer.IsDeleted)
                    podLayers.Add(layer);
                if (layer.ParentLayerId == cargoRefParent?.Id && !layer.IsDeleted)
                    refLayers.Add(layer);
            }


            // SortIndex sets the position; a negative SortIndex falls back to the layer's table
            // Index.
            int GetUiOrder(Layer l) => l.SortIndex < 0 ? l.Index : l.SortIndex;



            // Sort by UI order
            polLayers.Sort((a, b) => GetUiOrder(a).CompareTo(GetUiOrder(b)));
            podLayers.Sort((a, b) => GetUiOrder(a).CompareTo(GetUiOrder(b)));
            refLayers.Sort((a, b) => GetUiOrder(a).CompareTo(GetUiOrder(b)));

            // Return names
            polResult = polLayers.Select(layer => layer.Name).ToList();
            podResult = podLayers.Select(layer => layer.Name).ToList();
            cargoRefResult = refLayers.Select(layer => layer.Name).ToList();
        }
        private static List<T> OrderByLayerSequence<T>(List<T> items,
            List<string> sequence, Func<T, string> nameSelector)
        {
            // Build a lookup dictionary: layerName → index in sequence
            var indexMap = new Dictionary<string, int>();
            for (int i = 0; i < sequence.Count; ++i)
                indexMap[sequence[i]] = i;

            // Sort items by that index
            return items
                .OrderBy(item =>
                {
                    string name = nameSelector(item);
                    // Example: sequence ["B", "A"] with items A, C, B gives B (0), A (1), C
                    // (int.MaxValue); OrderBy is stable, so unmatched items go last in their
                    // incoming order.
                    return indexMap.TryGetValue(name, out int idx) ? idx : int.MaxValue;
                })
                .ToList();
        }
        private static (int Units, double Weight, double Cbm, double Sqr)
    ComputeTotals(List<PortSummary> loadingPortSummary)
        {
            // An empty list gives all zeros, though RunCommand only calls this with at least one
            // summary.
            var totalCargoUnit = loadingPortSummary.Sum(x => x.CargoNum);
            var totalWeight = loadingPortSummary.Sum(x => x.TotalWeight);
            var totalCbm = loadingPortSummary.Sum(x => x.TotalVolume);
            var totalSqr = loadingPortSummary.Sum(x => x.TotalArea);

            return (totalCargoUnit, totalWeight, totalCbm, totalSqr);
        }
    }
}
