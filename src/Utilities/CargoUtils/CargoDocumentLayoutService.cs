using LanriLor.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LanriLor.Utilities.CargoUtils;

/// <summary>
/// Lays out the unloaded cargo beside the vessel in the cargo list's order; loaded cargo stay where
/// they are on board.
/// </summary>
public static class CargoDocumentLayoutService
{
    /// <summary>
    /// Gap in millimetres between neighbouring cargo and between rows.
    /// </summary>
    private const double CargoSpacing = 1000.0;

    /// <summary>
    /// The visible cargo come first, in the list's filter and sort order; the hidden ones follow in
    /// the full list's order, so none is left lying under the new rows. Rows start at the default
    /// starboard position and run along +X for the vessel's length; each further row lies farther
    /// outboard (-Y). All cargo of a row share their bounding-box Min.Y and sit on the working deck
    /// height, so br_MoveNextUnload picks them in list order: first row first, then by X.
    /// </summary>
    public static void ApplyLayout(
        RhinoDoc doc,
        IEnumerable<Mass> visibleSequence,
        IEnumerable<Mass> fullSequence,
        bool redraw)
    {
        if (doc == null)
        {
            return;
        }

        var seenIds = new HashSet<Guid>();
        var items = (visibleSequence ?? Enumerable.Empty<Mass>())
            .Concat(fullSequence ?? Enumerable.Empty<Mass>())
            // A cargo listed twice is laid out once, at its first position.
            .Where(cargo => cargo != null && !cargo.Loaded && seenIds.Add(cargo.Id))
            .Select(cargo => doc.Objects.FindId(cargo.Id))
            .Where(obj => obj != null)
            .Select(obj => (Obj: obj, BBox: RhinoObjectUtils.GetWorldBoundingBox(obj, Transform.Identity)))
            .Where(item => item.BBox.IsValid)
            .ToList();

        if (items.Count == 0)
        {
            return;
        }

        // The start point is where a new cargo's corner is put: vessel minimum X, off the
        // starboard side, at the working deck height.
        var start = Point3d.Origin;
        start.Transform(CargoUtilities.GetDefaultTransformStarboardPosition(doc));
        doc.GetVesselMinMaxPointCoordinate(out var vesselMin, out var vesselMax);
        // Without a configured vessel length everything goes into one row.
        var rowLength = vesselMax.X > vesselMin.X ? vesselMax.X - vesselMin.X : double.PositiveInfinity;

        // Rows are filled first, because a row's Y depends on its widest cargo.
        var rows = new List<List<(RhinoObject Obj, BoundingBox BBox)>> { new() };
        var rowX = 0.0;
        foreach (var item in items)
        {
            var length = item.BBox.Max.X - item.BBox.Min.X;
            // A cargo longer than a whole row still gets a row of its own.
            if (rows[rows.Count - 1].Count > 0 && rowX + length > rowLength)
            {
                rows.Add(new());
                rowX = 0.0;
            }

            rows[rows.Count - 1].Add(item);
            rowX += length + CargoSpacing;
        }

        var tolerance = doc.ModelAbsoluteTolerance;
        var undoRecord = doc.BeginUndoRecord("Arrange cargo");
        var moved = 0;
        try
        {
            var rowMinY = start.Y;
            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var row = rows[rowIndex];
                // The first row starts at the default position; each later row ends one spacing
                // outboard of the row before it.
                if (rowIndex > 0)
                {
                    rowMinY -= CargoSpacing + row.Max(item => item.BBox.Max.Y - item.BBox.Min.Y);
                }

                var x = start.X;
                foreach (var (obj, bbox) in row)
                {
                    var dx = x - bbox.Min.X;
                    var dy = rowMinY - bbox.Min.Y;
                    var dz = start.Z - bbox.Min.Z;
                    x += bbox.Max.X - bbox.Min.X + CargoSpacing;

                    // Cargo already in place within model tolerance are not rewritten.
                    if (Math.Abs(dx) <= tolerance && Math.Abs(dy) <= tolerance && Math.Abs(dz) <= tolerance)
                    {
                        continue;
                    }

                    if (doc.Objects.Transform(obj, Transform.Translation(dx, dy, dz), true) != Guid.Empty)
                    {
                        moved++;
                    }
                }
            }
        }
        finally
        {
            doc.EndUndoRecord(undoRecord);
        }

        Logger.Info($"Arranged {items.Count} unloaded cargo in {rows.Count} rows, moved {moved}.");
        if (redraw)
        {
            doc.Views.Redraw();
        }
    }
}
