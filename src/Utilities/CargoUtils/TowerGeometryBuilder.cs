/*
 * Turns a cargo DTO into Rhino geometry for a tapered tower section. Dimensions are read through
 * MathUtils.MetersToMillimeters, validated, and turned into section parameters and an X/Y
 * placement. Builders then append the pieces to one shared list in a set order: two frame boxes, a
 * lofted leaning shell with its end caps, then top- and side-view outlines with hatches. Every
 * piece is tagged with name and layer user strings before it is added. The shell step returns the
 * lean transforms that the outline step reuses. Failures come back as a (false, null, message)
 * tuple rather than an exception.
 */
using LanriLor.Models.Cargo;
using LanriLor.Models.Layer;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanriLor.Utilities.CargoUtils;

internal static class TowerGeometryBuilder
{
    /// <summary>
    /// Strict lower bound on the converted center-to-center length. A length of exactly 1000 is
    /// rejected, so it must be greater.
    /// </summary>
    private const double MinTowerLength = 1000;

    /// <summary>
    /// The null checks run in order and the first failure returns its message. Geometry is only
    /// collected into the returned list and is not added to the document here; the document
    /// supplies tolerances and the hatch pattern.
    /// </summary>
    internal static (bool Success, TowerSectionGeometryResult? Result, string? Error) Build(
        RhinoDoc? doc,
        CargoCreateUpdateDto? cargoDto,
        CargoContext? layerContext)
    {
        if (doc == null)
        {
            return (false, null, "Document is not available.");
        }

        if (cargoDto == null)
        {
            return (false, null, "Cargo data is not available.");
        }

        if (layerContext == null)
        {
            return (false, null, "Layer context is not available.");
        }

        // On failure the parameters are `default`, so they are used only after the validity check
        // passes.
        var (dimensionsValid, parameters, dimensionsError) = ValidateTowerDimensions(cargoDto);
        if (!dimensionsValid)
        {
            return (false, null, dimensionsError);
        }

        var position = GetTowerPosition(parameters);
        var geometry = new List<GeometryBase>();

        // Frame details skip silently on null input, so this step has no failure path. Any frames
        // it adds are dropped if the shell step below fails.
        AddFrameGeometry(doc, geometry, parameters, position, layerContext);
        var mainTowerContext = AddMainTowerGeometry(doc, geometry, parameters, position, layerContext);
        if (!mainTowerContext.IsValid)
        {
            return (false, null, "Failed to create tower shell geometry.");
        }

        // Needs the lean transforms from the shell step so the side-view outline matches the
        // tilted end faces.
        AddTower2DHatches(doc, geometry, parameters, position, mainTowerContext, layerContext);

        if (geometry.Count == 0)
        {
            return (false, null, "Failed to create tower section geometry.");
        }

        return (true, new TowerSectionGeometryResult(geometry), null);
    }

    private static (bool IsValid, TowerSectionParameters Parameters, string? Error) ValidateTowerDimensions(CargoCreateUpdateDto cargoDto)
    {
        // Missing optional values become 0. The positive-value checks below then reject them,
        // except add-to-length, where 0 is allowed.
        var addToLength = MathUtils.MetersToMillimeters(cargoDto.TowerAddToLengthEachSide ?? 0);
        var odSmall = MathUtils.MetersToMillimeters(cargoDto.TowerOdSmall ?? 0);
        var odLarge = MathUtils.MetersToMillimeters(cargoDto.TowerOdLarge ?? 0);
        var frameHeight = MathUtils.MetersToMillimeters(cargoDto.TowerFrameHeight ?? 0);
        var frameWidth = MathUtils.MetersToMillimeters(cargoDto.TowerFrameWidth ?? 0);
        var centerToCenterLength = cargoDto.Length.HasValue
            ? MathUtils.MetersToMillimeters(cargoDto.Length.Value)
            : 0.0;

        // The length is 0 when absent, so a missing Length is also rejected here.
        if (centerToCenterLength <= MinTowerLength)
        {
            return (false, default, "Tower length (center-to-center) must be a positive number.");
        }

        if (odSmall <= RhinoMath.ZeroTolerance)
        {
            return (false, default, "Tower OD small must be a positive number.");
        }

        if (odLarge <= RhinoMath.ZeroTolerance)
        {
            return (false, default, "Tower OD large must be a positive number.");
        }

        // Equal diameters are allowed, giving a straight cylinder. The tolerance lets OD small
        // exceed OD large by up to RhinoMath.ZeroTolerance.
        if (odSmall > odLarge + RhinoMath.ZeroTolerance)
        {
            return (false, default, "Tower OD small must be less than or equal to OD large.");
        }

        if (frameWidth <= RhinoMath.ZeroTolerance)
        {
            return (false, default, "Tower frame width must be a positive number.");
        }

        if (frameHeight <= RhinoMath.ZeroTolerance)
        {
            return (false, default, "Tower frame height must be a positive number.");
        }

        if (addToLength < 0)
        {
            return (false, default, "Tower add-to-length must be >= 0.");
        }

        var largeRadius = odLarge / 2.0;
        var smallRadius = odSmall / 2.0;
        var radiusGap = Math.Abs(largeRadius - smallRadius);
        // The length along the sloped side plus add-to-length at both ends. Example: center
        // distance 10000 with ODs 4000 and 3000 gives radii 2000 and 1500 and a gap of 500. Then
        // sqrt(10000² + 500²) ≈ 10012.49, and with add-to-length 500 the total is ≈ 11012.49.
        var totalLength = Math.Sqrt((centerToCenterLength * centerToCenterLength) + (radiusGap * radiusGap)) + (addToLength * 2);

        // Frame length is 1.5 × add-to-length (500 gives 750), so each frame runs past its end
        // face by half of add-to-length. An add-to-length of 0 produces zero-length frames.
        var parameters = new TowerSectionParameters(
            centerDistanceMm: centerToCenterLength,
            totalLengthMm: totalLength,
            frameLengthMm: addToLength * 1.5,
            frameWidthMm: frameWidth,
            frameHeightMm: frameHeight,
            addToLengthMm: addToLength,
            odSmallMm: odSmall,
            odLargeMm: odLarge,
            largeRadius: largeRadius,
            smallRadius: smallRadius);

        return (true, parameters, null);
    }

    /// <summary>
    /// The end faces sit add-to-length in from each end of the total length, so their X spacing
    /// equals the sloped-side length. Centerline Y equals the large radius, which puts the widest
    /// part of the section between Y = 0 and Y = OD large.
    /// </summary>
    private static TowerSectionPosition GetTowerPosition(TowerSectionParameters parameters)
    {
        var aftX = parameters.AddToLengthMm;
        var fwdX = parameters.TotalLengthMm - parameters.AddToLengthMm;
        var centerlineY = parameters.OdLargeMm / 2.0;

        return new TowerSectionPosition(
            aftX: aftX,
            fwdX: fwdX,
            centerlineY: centerlineY);
    }

    private static void AddFrameGeometry(RhinoDoc doc, List<GeometryBase> geometry, TowerSectionParameters parameters, TowerSectionPosition position, CargoContext layerContext)
    {
        // The aft frame spans X 0 to frame length and the forward frame ends at total length. Both
        // are centered on the tower centerline and stand from Z = 0 up to frame height.
        var frameAftBrep = CreateFrameBox(
            startX: 0.0,
            endX: parameters.FrameLengthMm,
            centerlineY: position.CenterlineY,
            frameWidthMm: parameters.FrameWidthMm,
            frameHeightMm: parameters.FrameHeightMm);
        var frameFwdBrep = CreateFrameBox(
            startX: parameters.TotalLengthMm - parameters.FrameLengthMm,
            endX: parameters.TotalLengthMm,
            centerlineY: position.CenterlineY,
            frameWidthMm: parameters.FrameWidthMm,
            frameHeightMm: parameters.FrameHeightMm);

        AddFrameDetails(doc, geometry, frameAftBrep, "FrameAft", "FrameAftHatch", "FrameAftEdges", layerContext);
        AddFrameDetails(doc, geometry, frameFwdBrep, "FrameFwd", "FrameFwdHatch", "FrameFwdEdges", layerContext);
    }

    private static Brep CreateFrameBox(double startX, double endX, double centerlineY, double frameWidthMm, double frameHeightMm)
    {
        // The box is given by two opposite corners. Width is split evenly either side of the
        // centerline.
        var boundingBox = new BoundingBox(
            new Point3d(startX, centerlineY - (frameWidthMm / 2.0), 0.0),
            new Point3d(endX, centerlineY + (frameWidthMm / 2.0), frameHeightMm));

        return new Box(boundingBox).ToBrep();
    }

    private static void AddFrameDetails(
        RhinoDoc doc,
        List<GeometryBase> geometry,
        Brep? frameBrep,
        string brepName,
        string hatchName,
        string edgeName,
        CargoContext layerContext)
    {
        if (doc == null || geometry == null || frameBrep == null)
        {
            return;
        }

        // The solid goes on the box layer and its hatches on the hatch layer. The edge curves get
        // a name but no layer override, because the default index -1 is used.
        AddGeometryWithMetadata(geometry, frameBrep, brepName, layerContext.BoxLayer);

        var frameHatches = HatchesUtils.CreateSolidHatchesFromBrep(doc, frameBrep);
        foreach (var hatch in frameHatches)
        {
            AddGeometryWithMetadata(geometry, hatch, hatchName, layerContext.HatchLayer);
        }

        var frameEdgeCurves = frameBrep.DuplicateEdgeCurves();
        foreach (var edgeCurve in frameEdgeCurves)
        {
            AddGeometryWithMetadata(geometry, edgeCurve, edgeName);
        }
    }

    private static MainTowerGeometryContext AddMainTowerGeometry(RhinoDoc doc, List<GeometryBase> geometry, TowerSectionParameters parameters, TowerSectionPosition position, CargoContext layerContext)
    {
        if (doc == null || geometry == null)
        {
            return MainTowerGeometryContext.Invalid;
        }

        // Each face center is raised by its own radius, so the lowest point of each circle rests
        // on top of the frames at Z = frame height.
        var towerFaceAftZ = parameters.FrameHeightMm + parameters.LargeRadius;
        var towerFaceFwdZ = parameters.FrameHeightMm + parameters.SmallRadius;
        var towerCenterAft = new Point3d(position.AftX, position.CenterlineY, towerFaceAftZ);
        var towerCenterFwd = new Point3d(position.FwdX, position.CenterlineY, towerFaceFwdZ);
        // Circles lie in planes normal to X, so each end face is a YZ-plane disk.
        var radiusCircleAft = new Circle(new Plane(towerCenterAft, Vector3d.XAxis), parameters.LargeRadius);
        var radiusCircleFwd = new Circle(new Plane(towerCenterFwd, Vector3d.XAxis), parameters.SmallRadius);

        var leanCenterAft = new Point3d(towerCenterAft.X, towerCenterAft.Y, parameters.FrameHeightMm);
        var leanCenterFwd = new Point3d(towerCenterFwd.X, towerCenterAft.Y, parameters.FrameHeightMm);
        // Example: radii 2000 and 1500 over a center distance of 10000 give atan2(500, 10000) ≈
        // 0.049996 rad. Each face rotates about a Y-parallel axis through its bottom point, so
        // that point stays on the frame while the face tilts. An angle within the document's angle
        // tolerance, such as equal ODs, uses the identity transform.
        var leanAngle = Math.Atan2(parameters.LargeRadius - parameters.SmallRadius, parameters.CenterDistanceMm);

        var leanTransformAft = Math.Abs(leanAngle) <= doc.ModelAngleToleranceRadians
            ? Transform.Identity
            : Transform.Rotation(leanAngle, Vector3d.YAxis, leanCenterAft);
        var leanTransformFwd = Math.Abs(leanAngle) <= doc.ModelAngleToleranceRadians
            ? Transform.Identity
            : Transform.Rotation(leanAngle, Vector3d.YAxis, leanCenterFwd);
        // An invalid rotation aborts the build through the Invalid context.
        if (!leanTransformAft.IsValid || !leanTransformFwd.IsValid)
        {
            return MainTowerGeometryContext.Invalid;
        }

        if (!leanTransformAft.IsIdentity || !leanTransformFwd.IsIdentity)
        {
            radiusCircleAft.Transform(leanTransformAft);
            radiusCircleFwd.Transform(leanTransformFwd);
        }

        var curveAft = radiusCircleAft.ToNurbsCurve();
        var curveFwd = radiusCircleFwd.ToNurbsCurve();
        // The "R" format with invariant culture stores a round-trippable angle string on both face
        // curves, independent of the machine locale.
        var leanAngleRad = leanAngle.ToString("R", CultureInfo.InvariantCulture);
        curveAft.SetUserString("TowerLeanAngleRad", leanAngleRad);
        curveFwd.SetUserString("TowerLeanAngleRad", leanAngleRad);

        // A straight, open loft between the two circles; only the first brep is kept. A null or
        // empty result makes the whole build fail.
        var loftedBrep = Brep.CreateFromLoft(
            new List<Curve> { curveAft, curveFwd },
            Point3d.Unset,
            Point3d.Unset,
            LoftType.Straight,
            false)?.FirstOrDefault();
        if (loftedBrep == null)
        {
            return MainTowerGeometryContext.Invalid;
        }

        // Both OD circles and both face hatches go on the aft-view layer, including the forward
        // ones.
        AddGeometryWithMetadata(geometry, loftedBrep, "TowerMain", layerContext.BoxLayer);
        AddGeometryWithMetadata(geometry, curveAft, "AftOD", layerContext.AftViewLayer);
        AddTowerFace(doc, geometry, curveAft, "AftFace", "AftView Hatch", layerContext);
        AddGeometryWithMetadata(geometry, curveFwd, "FwdOD", layerContext.AftViewLayer);
        AddTowerFace(doc, geometry, curveFwd, "FrontFace", "FrontView Hatch", layerContext);

        // Only this path yields a valid context, and the transforms here may be identity when the
        // lean is negligible.
        return new MainTowerGeometryContext(
            isValid: true,
            leanTransformAft: leanTransformAft,
            leanTransformFwd: leanTransformFwd);
    }

    /// <summary>
    /// Returns without adding anything when the shell step failed.
    /// </summary>
    private static void AddTower2DHatches(
        RhinoDoc doc,
        List<GeometryBase> geometry,
        TowerSectionParameters parameters,
        TowerSectionPosition position,
        MainTowerGeometryContext mainTowerContext,
        CargoContext layerContext)
    {
        if (doc == null || geometry == null || !mainTowerContext.IsValid)
        {
            return;
        }

        var aftX = position.AftX;
        var fwdX = position.FwdX;

        // A closed trapezoid at frame-height Z: 2 × large radius wide at the aft face and 2 ×
        // small radius at the forward face. Repeating p0 closes it, which the hatch step requires.
        var p0 = new Point3d(aftX, position.CenterlineY - parameters.LargeRadius, parameters.FrameHeightMm);
        var p1 = new Point3d(fwdX, position.CenterlineY - parameters.SmallRadius, parameters.FrameHeightMm);
        var p2 = new Point3d(fwdX, position.CenterlineY + parameters.SmallRadius, parameters.FrameHeightMm);
        var p3 = new Point3d(aftX, position.CenterlineY + parameters.LargeRadius, parameters.FrameHeightMm);
        var topViewBorder = new PolylineCurve(new[] { p0, p1, p2, p3, p0 });
        AddGeometryWithMetadata(geometry, topViewBorder, "TopView Border", layerContext.TopViewLayer);
        AddHatchByCurve(doc, geometry, topViewBorder, "TopView Hatch", layerContext.TopViewLayer);

        // The side outline runs up each face by its full diameter. The bottom points lie on the
        // lean rotation axes, which pass through the frame-height face bottoms parallel to Y, so
        // they need no transform.
        var sideAftTopUnlean = new Point3d(aftX, position.CenterlineY + parameters.LargeRadius, parameters.FrameHeightMm);
        var sideAftTopLean = new Point3d(aftX, position.CenterlineY + parameters.LargeRadius, parameters.FrameHeightMm + (parameters.LargeRadius * 2.0));
        var sideFwdTopLean = new Point3d(fwdX, position.CenterlineY + parameters.SmallRadius, parameters.FrameHeightMm + (parameters.SmallRadius * 2.0));
        var sideFwdTopUnlean = new Point3d(fwdX, position.CenterlineY + parameters.SmallRadius, parameters.FrameHeightMm);

        // Apply the same lean transforms as the corresponding tower faces.
        sideAftTopLean.Transform(mainTowerContext.LeanTransformAft);
        sideFwdTopLean.Transform(mainTowerContext.LeanTransformFwd);

        // A closed polyline is required, because AddHatchByCurve skips open curves.
        var sideViewBorder = new PolylineCurve(new[] { sideAftTopUnlean, sideAftTopLean, sideFwdTopLean, sideFwdTopUnlean, sideAftTopUnlean });
        AddGeometryWithMetadata(geometry, sideViewBorder, "SideView Border", layerContext.SideViewLayer);
        AddHatchByCurve(doc, geometry, sideViewBorder, "SideView Hatch", layerContext.SideViewLayer);
    }

    /// <summary>
    /// Open boundaries are skipped entirely. A closed circle yields planar cap breps on the box
    /// layer plus a solid hatch on the aft-view layer, whichever end it belongs to.
    /// </summary>
    private static void AddTowerFace(RhinoDoc doc, List<GeometryBase> geometry, Curve boundary, string capName, string hatchName, CargoContext layerContext)
    {
        if (doc == null || geometry == null || boundary == null || !boundary.IsClosed)
        {
            return;
        }

        var planarBreps = Brep.CreatePlanarBreps(boundary, doc.ModelAbsoluteTolerance);
        if (planarBreps != null)
        {
            foreach (var brep in planarBreps)
            {
                if (brep != null)
                {
                    AddGeometryWithMetadata(geometry, brep, capName, layerContext.BoxLayer);
                }
            }
        }

        AddHatchByCurve(doc, geometry, boundary, hatchName, layerContext.AftViewLayer);
    }

    /// <summary>
    /// Uses the solid pattern index from HatchesUtils with rotation 0 and scale 1. A null or empty
    /// Hatch.Create result adds nothing, without any error.
    /// </summary>
    private static void AddHatchByCurve(RhinoDoc doc, List<GeometryBase> geometry, Curve curve, string hatchName, int layerIndex)
    {
        if (doc == null || geometry == null || curve == null || !curve.IsClosed)
        {
            return;
        }

        var hatchIndex = HatchesUtils.GetOrCreateSolidHatchIndex(doc);
        var hatches = Hatch.Create(
            curves: new[] { curve },
            hatchPatternIndex: hatchIndex,
            rotationRadians: 0.0,
            scale: 1.0,
            tolerance: doc.ModelAbsoluteTolerance);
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
    /// Null items are dropped silently. The metadata is written onto the item itself before it
    /// joins the list.
    /// </summary>
    private static void AddGeometryWithMetadata(ICollection<GeometryBase> geometry, GeometryBase? item, string? name, int layerIndex = -1)
    {
        if (geometry == null || item == null)
        {
            return;
        }

        ApplyGeometryMetadata(item, name, layerIndex);
        geometry.Add(item);
    }

    private static void ApplyGeometryMetadata(GeometryBase? item, string? name, int layerIndex)
    {
        if (item == null)
        {
            return;
        }

        // Names that are blank or whitespace-only are not written; other names are stored trimmed.
        if (!string.IsNullOrWhiteSpace(name))
        {
            item.SetUserString("Ellarix.Geometry.NameOverride", name!.Trim());
        }

        // The default -1 means no layer override is stored, so consumers fall back to their own
        // layer choice.
        if (layerIndex >= 0)
        {
            item.SetUserString("Ellarix.Geometry.LayerIndexOverride", layerIndex.ToString());
        }
    }

    /// <summary>
    /// Immutable bundle of validated dimensions; the names mark them as millimetres. The radii are
    /// half of the ODs.
    /// </summary>
    private readonly struct TowerSectionParameters
    {
        public TowerSectionParameters(
            double centerDistanceMm,
            double totalLengthMm,
            double frameLengthMm,
            double frameWidthMm,
            double frameHeightMm,
            double addToLengthMm,
            double odSmallMm,
            double odLargeMm,
            double largeRadius,
            double smallRadius)
        {
            CenterDistanceMm = centerDistanceMm;
            TotalLengthMm = totalLengthMm;
            FrameLengthMm = frameLengthMm;
            FrameWidthMm = frameWidthMm;
            FrameHeightMm = frameHeightMm;
            AddToLengthMm = addToLengthMm;
            OdSmallMm = odSmallMm;
            OdLargeMm = odLargeMm;
            LargeRadius = largeRadius;
            SmallRadius = smallRadius;
        }

        public double CenterDistanceMm { get; }
        public double TotalLengthMm { get; }
        public double FrameLengthMm { get; }
        public double FrameWidthMm { get; }
        public double FrameHeightMm { get; }
        public double AddToLengthMm { get; }
        public double OdSmallMm { get; }
        public double OdLargeMm { get; }
        public double LargeRadius { get; }
        public double SmallRadius { get; }
    }

    /// <summary>
    /// X positions of the aft and forward end faces and the Y of the tower axis, from
    /// GetTowerPosition.
    /// </summary>
    private readonly struct TowerSectionPosition
    {
        public TowerSectionPosition(double aftX, double fwdX, double centerlineY)
        {
            AftX = aftX;
            FwdX = fwdX;
            CenterlineY = centerlineY;
        }

        public double AftX { get; }
        public double FwdX { get; }
        public double CenterlineY { get; }
    }

    /// <summary>
    /// Lets the shell step report success together with the lean transforms the outline step
    /// reuses.
    /// </summary>
    private readonly struct MainTowerGeometryContext
    {
        public MainTowerGeometryContext(bool isValid, Transform leanTransformAft, Transform leanTransformFwd)
        {
            IsValid = isValid;
            LeanTransformAft = leanTransformAft;
            LeanTransformFwd = leanTransformFwd;
        }

        /// <summary>
        /// Carries identity transforms, which callers never apply because they check IsValid first.
        /// </summary>
        public static MainTowerGeometryContext Invalid =>
            new(false, Transform.Identity, Transform.Identity);

        public bool IsValid { get; }
        public Transform LeanTransformAft { get; }
        public Transform LeanTransformFwd { get; }
    }
}
