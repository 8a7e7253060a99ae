/*
 * Builds display geometry for a hollow pipe lying along X from x = 0 to its length, with its
 * cross-section spanning 0 to the diameter in Y and Z. Build checks the size and derives the inner
 * radius from a fixed wall ratio. It then subtracts an inner cylinder from an outer one and adds
 * edge circles at both ends plus solid hatches for the top, back and aft views. Each piece is
 * tagged with a name and, where given, a layer index stored as user strings, and the collected
 * list is returned in a PipeGeometryResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriLor.Models.Layer;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LanriLor.Utilities.CargoUtils;

internal static class PipeGeometryBuilder
{
    private const double WallThicknessRatio = 0.10; // 10% of diameter for wall thickness

    /// <summary>
    /// Width and height must match within zero tolerance, since a pipe has a single diameter. Every
    /// failure returns a message and no geometry.
    /// </summary>
    internal static (bool Success, PipeGeometryResult Result, string ErrorMessage) Build(
        RhinoDoc doc,
        double lengthMm,
        double widthMm,
        double heightMm,
        CargoContext layerContext)
    {
        if (doc == null)
        {
            return (false, null, "Document is not available.");
        }

        if (layerContext == null)
        {
            return (false, null, "Layer context is not available.");
        }

        if (lengthMm <= RhinoMath.ZeroTolerance)
        {
            return (false, null, "Pipe length must be a positive number.");
        }

        if (Math.Abs(widthMm - heightMm) > RhinoMath.ZeroTolerance)
        {
            return (false, null, "Pipe width, height invalid.");
        }
        
        if (widthMm <= RhinoMath.ZeroTolerance)
        {
            return (false, null, "Pipe diameter must be a positive number.");
        }

        // With width 500, the outer radius is 250, the wall is 50 and the inner radius is 200. The
        // inner radius is always 40% of the diameter, so the tolerance check below fails only for
        // very small pipes.
        var outerRadius = widthMm / 2.0;
        var wallThickness = widthMm * WallThicknessRatio;
        var innerRadius = outerRadius - wallThickness;
        
        if (innerRadius <= doc.ModelAbsoluteTolerance)
        {
            return (false, null, "Pipe inner diameter is not valid for the provided dimensions.");
        }
        
        // Placing the origin at y = z = outer radius with axes Y and Z gives a normal along +X.
        // Both cylinders therefore run from x = 0 to x = length, and their bounding box starts at
        // the origin.
        var orientationPlane = new Plane(new Point3d(0.0, outerRadius, outerRadius), Vector3d.YAxis, Vector3d.ZAxis);

        var outerCircle = new Circle(orientationPlane, outerRadius);
        var innerCircle = new Circle(orientationPlane, innerRadius);

        var outerCylinder = new Cylinder(outerCircle, lengthMm).ToBrep(capBottom: true, capTop: true);
        var innerCylinder = new Cylinder(innerCircle, lengthMm).ToBrep(capBottom: true, capTop: true);

        var booleanDifference = Brep.CreateBooleanDifference(
            new[] { outerCylinder },
            new[] { innerCylinder },
            doc.ModelAbsoluteTolerance);

        // Any result other than exactly one solid is treated as failure.
        if (booleanDifference == null || booleanDifference.Length != 1)
        {
            return (false, null, "Failed to build pipe geometry.");
        }

        var geometry = new List<GeometryBase>();
        AddGeometryWithMetadata(geometry, booleanDifference.FirstOrDefault(), "PipeBody", layerContext.BoxLayer);
        AddPipeBorderSurfaces(geometry, outerCircle, innerCircle, lengthMm);
        AddPipeHatches(doc, geometry, lengthMm, outerRadius, innerRadius, layerContext);

        if (geometry.Count == 0)
        {
            return (false, null, "No geometry generated for pipe.");
        }

        var result = new PipeGeometryResult(
            geometry,
            lengthMm,
            widthMm,
            widthMm);

        return (true, result, null);
    }

    /// <summary>
    /// Adds the end outlines: the two circles at x = 0 tagged aft, then copies moved by the length
    /// along X tagged forward, all without a layer index. Duplicating the curves keeps the aft ones
    /// in place when the forward copies are transformed.
    /// </summary>
    private static void AddPipeBorderSurfaces(
        ICollection<GeometryBase> geometry,
        Circle aftOuterCircle,
        Circle aftInnerCircle,
        double lengthMm)
    {
        if (geometry == null)
        {
            return;
        }

        var aftOuter = aftOuterCircle.ToNurbsCurve();
        var aftInner = aftInnerCircle.ToNurbsCurve();

        AddGeometryWithMetadata(geometry, aftOuter, "PipeEdgesAft");
        AddGeometryWithMetadata(geometry, aftInner, "PipeEdgesAft");

        var toFwd = Transform.Translation(lengthMm, 0.0, 0.0);
        var fwdOuter = aftOuter?.DuplicateCurve();
        var fwdInner = aftInner?.DuplicateCurve();

        fwdOuter?.Transform(toFwd);
        fwdInner?.Transform(toFwd);

        AddGeometryWithMetadata(geometry, fwdOuter, "PipeEdgesFwd");
        AddGeometryWithMetadata(geometry, fwdInner, "PipeEdgesFwd");
    }
    
    /// <summary>
    /// Hatches are flat outlines of the pipe's box seen from each view. They are a
    /// length-by-diameter rectangle in the z = 0 plane, a matching rectangle in the plane y =
    /// diameter spanning x and z, and a ring at x = 0 built from both circles so the bore stays
    /// unfilled.
    /// </summary>
    private static void AddPipeHatches(RhinoDoc doc, ICollection<GeometryBase> geometry, double lengthMm, double outerRadius, double innerRadius,
        CargoContext layerContext)
    {
        var width = outerRadius * 2.0;
        var y = outerRadius;
        var z = outerRadius;
        
        // Top
        var topRect = new Rectangle3d(Plane.WorldXY, new Interval(0, lengthMm), new Interval(0, width));
        var topLoop = topRect.ToNurbsCurve();
        AddHatchByCurves(doc, geometry, new[] { topLoop }, "PipeBottomHatch", layerContext.TopViewLayer);

        // Back
        var sideLoop = new PolylineCurve(new[]
        {
            new Point3d(0, width, 0),
            new Point3d(0, width, width),
            new Point3d(lengthMm, width, width),
            new Point3d(lengthMm, width, 0),
            new Point3d(0, width, 0)
        });
        AddHatchByCurves(doc, geometry, new Curve[] { sideLoop }, "PipeBackHatch", layerContext.SideViewLayer);

        // Aft
        var aftPlane = new Plane(new Point3d(0, y, z), Vector3d.XAxis);
        var aftLoops = new[]
        {
            new Circle(aftPlane, outerRadius).ToNurbsCurve(),
            new Circle(aftPlane, innerRadius).ToNurbsCurve()
        };
        AddHatchByCurves(doc, geometry, aftLoops, "PipeAftHatch", layerContext.AftViewLayer);
    }

    /// <summary>
    /// Null and open loops are dropped. If none remain, or Hatch.Create returns nothing, no hatch
    /// is added and no error is raised.
    /// </summary>
    private static void AddHatchByCurves(RhinoDoc doc, ICollection<GeometryBase> geometry,
        IReadOnlyList<Curve> loops, string hatchName, int layerIndex)
    {
        if (doc == null || geometry == null || loops == null)
        {
            return;
        }

        var loopsToUse = loops
            .Where(loop => loop != null && loop.IsClosed)
            .ToArray();

        if (loopsToUse.Length == 0)
        {
            return;
        }

        var hatchPatternIndex = HatchesUtils.GetOrCreateSolidHatchIndex(doc);
        // Rotation 0 and scale 1 are passed with the pattern index obtained from HatchesUtils.
        var hatches = Hatch.Create(loopsToUse, hatchPatternIndex, 0, 1.0, doc.ModelAbsoluteTolerance);
        if (hatches == null || hatches.Length == 0)
        {
            return;
        }

        foreach (var hatch in hatches)
        {
            if (hatch != null)
            {
                AddGeometryWithMetadata(geometry, hatch, hatchName, layerIndex);
            }
        }
    }

    /// <summary>
    /// A layerIndex of -1, the default, means no layer override is written.
    /// </summary>
    private static void AddGeometryWithMetadata(
        ICollection<GeometryBase> geometry,
        GeometryBase item,
        string name,
        int layerIndex = -1)
    {
        if (geometry == null || item == null)
        {
            return;
        }

        ApplyGeometryMetadata(item, name, layerIndex);
        geometry.Add(item);
    }

    /// <summary>
    /// Names are trimmed and blank names are skipped. The layer index is stored as text under its
    /// own user-string key.
    /// </summary>
    private static void ApplyGeometryMetadata(GeometryBase item, string name, int layerIndex)
    {
        if (item == null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(name))
        {
            item.SetUserString("Ellarix.Geometry.NameOverride", name.Trim());
        }

        if (layerIndex >= 0)
        {
            item.SetUserString("Ellarix.Geometry.LayerIndexOverride", layerIndex.ToString());
        }
    }
}

/// <summary>
/// Holds the pipe geometry and its box size, and Build passes the diameter as both width and
/// height.
/// </summary>
internal sealed class PipeGeometryResult
{
    public PipeGeometryResult(
        IReadOnlyList<GeometryBase> geometry,
        double lengthMm,
        double widthMm,
        double heightMm)
    {
        Geometry = geometry;
        LengthMm = lengthMm;
        WidthMm = widthMm;
        HeightMm = heightMm;
    }

    public IReadOnlyList<GeometryBase> Geometry { get; }
    public double LengthMm { get; }
    public double WidthMm { get; }
    public double HeightMm { get; }
}
