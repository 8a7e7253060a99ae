/*
 * Reads and writes cargo data kept as user strings on Rhino block instances, and builds the
 * geometry and attributes for new cargo blocks. ApplyCargoInstanceAttributes writes the same keys
 * that GetCargoData reads back, numbers in invariant culture, so the two form a round trip.
 * BuildBoxGeometry produces a brep, hatches and edge curves, and BuildDefinitionAttributes pairs
 * each piece with a matching attributes object. Deck heights parsed from a document string feed
 * the working deck height used to place new cargo, and MoveUnloadCargo uses a given deck level to
 * drop cargo that is not loaded. LowerThan and HigherThan pick the nearest value on either side of
 * a threshold.
 */
using System.Globalization;
using System.IO;
using LanriLor.Constants;
using LanriLor.Models.Cargo;
using LanriLor.Models.Journey;
using LanriLor.Models.Lashing;
using LanriLor.Utilities.SelectionUtils;
using static LanriLor.Utilities.SelectionUtils.Enums;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
namespace LanriLor.Utilities.CargoUtils;
public static class CargoUtilities
{
    /// <summary>
    /// Geometry user-string key whose trimmed, non-blank value replaces the attribute name that
    /// BuildDefinitionAttributes picks by geometry type.
    /// </summary>
    public const string GeometryNameOverrideKey = "Ellarix.Geometry.NameOverride";
    /// <summary>
    /// Geometry user-string key holding an integer layer index. In BuildDefinitionAttributes a
    /// parsed value of zero or more wins over both the base layer and the box or hatch layer.
    /// </summary>
    public const string GeometryLayerOverrideKey = "Ellarix.Geometry.LayerIndexOverride";
    /// <summary>
    /// Builds a SpecialCargo from the user strings on a block instance. It throws
    /// InvalidDataException when the document is null, the object is not an InstanceObject, or POL,
    /// POD or Ref is blank. Weight and dimensions are optional; cargo type is set only when it
    /// parses.
    /// </summary>
    public static SpecialCargo GetCargoData(RhinoDoc rhinoDoc, RhinoObject rhinoObject)
    {
        if (rhinoDoc is null || rhinoObject is not InstanceObject cargoInstance)
        {
            Logger.Error("Invalid cargo information!");
            throw new InvalidDataException("Cargo information invalid!!");
        }
        var cargoType = EnumParser.Parse<CargoType>(RhinoObjectUtils.GetString(cargoInstance, "CargoType", ""));
        var itemName = RhinoObjectUtils.GetString(cargoInstance, "Items", "");
        var pol = RhinoObjectUtils.GetString(cargoInstance, "POL", "");
        var pod = RhinoObjectUtils.GetString(cargoInstance, "POD", "");
        var reference = RhinoObjectUtils.GetString(cargoInstance, "Ref", "");
        var deckOption = RhinoObjectUtils.GetString(cargoInstance, "Deckoption", "");
        // The double.MinValue fallback fails the >= 0 tests below, so a missing or negative weight
        // or dimension is simply not passed to the builder.
        var weight = RhinoObjectUtils.GetDouble(cargoInstance, "Weight", double.MinValue);
        var length = RhinoObjectUtils.GetDouble(cargoInstance, "Length", double.MinValue);
        var width = RhinoObjectUtils.GetDouble(cargoInstance, "Width", double.MinValue);
        var height = RhinoObjectUtils.GetDouble(cargoInstance, "Height", double.MinValue);
        var localCog = RhinoObjectUtils.GetLocalCog(cargoInstance);
        var worldCog = RhinoObjectUtils.GetWorldCog(cargoInstance);
        var stackable = RhinoObjectUtils.GetString(cargoInstance, "Stackable", "");
        if (string.IsNullOrWhiteSpace(pol) || string.IsNullOrWhiteSpace(pod) || string.IsNullOrWhiteSpace(reference))
        {
            Logger.Error(
                $"Cargo {itemName} with missing LoadingPort/DischargePort/Reference."
            );
            throw new InvalidDataException("Cargo information invalid!!");
        }
        var builder = new SpecialCargoBuilder()
            .WithRhinoDoc(rhinoDoc)
            .WithId(rhinoObject.Id)
            .WithItems(itemName)
            .WithDescription(string.Empty)
            .WithBlockName(cargoInstance.InstanceDefinition.Name)
            .WithReference(reference)
            .WithStackable(stackable)
            .WithDeckOption(deckOption)
            .WithPol(new Port(pol))
            .WithPod(new Port(pod))
            .WithLocalCog(localCog)
            .WithWorldCog(worldCog);
        if (cargoType.HasValue)
        {
            builder.WithType(cargoType.Value);
        }
        if (weight >= 0)
        {
            builder.WithWeight(weight);
        }
        // All three dimensions must pass, because WithDimensions takes them together. For example,
        // a length of 12000 and a width of 3000 with a missing height sets no dimensions at all.
        if (length >= 0 && width >= 0 && height >= 0)
        {
            builder.WithDimensions(length, width, height);
        }
        return builder.Build();
    }
    /// <summary>
    /// Collects lashing entries from the objects inside the instance's block definition. A null
    /// cargo, a missing definition or an empty definition gives an empty array rather than null.
    /// </summary>
    public static IReadOnlyList<SyncedLashingData> GetCargoLashingData(InstanceObject? cargo)
    {
        var children = cargo?.InstanceDefinition?.GetObjects();

        if (children is null || children.Length == 0)
        {
            return Array.Empty<SyncedLashingData>();
        }

        var lashingList = new List<SyncedLashingData>();

        foreach (var childCargo in children)
        {
            if (IsValidLashingObject(childCargo, out var lashingData))
            {
                lashingList.Add(lashingData!);
            }
        }

        // Rows numbered above zero come first in ascending order. Zero or negative rows sort last
        // as int.MaxValue. Ties fall back to transverse direction, then longitudinal direction,
        // then lash type, each compared case-insensitively. For example, rows 2, 0 and 1 come out
        // as 1, 2, 0.
        return lashingList
            .OrderBy(lashing => lashing.RowNumber > 0 ? lashing.RowNumber : int.MaxValue)
            .ThenBy(lashing => lashing.TransverseDirection, StringComparer.OrdinalIgnoreCase)
            .ThenBy(lashing => lashing.LongitudinalDirection, StringComparer.OrdinalIgnoreCase)
            .ThenBy(lashing => lashing.LashType, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
    /// <summary>
    /// Gives the translation that drops newly created cargo beside the vessel. It relies on
    /// GetWorkingDeckHeight for Z.
    /// </summary>
    public static Transform GetDefaultTransformStarboardPosition(RhinoDoc doc)
    {
        var workingDeckHeight = GetWorkingDeckHeight(doc);
        doc.GetVesselMinMaxPointCoordinate(out var globalMinimum, out var globalMaximum);
        // Places new cargo at the vessel's minimum X, 30000 units outward from its minimum Y (the
        // starboard side), at the working deck height.
        return Transform.Translation(globalMinimum.X, globalMinimum.Y - 30000, workingDeckHeight);
    }
    /// <summary>
    /// Chooses the deck that the top-view clipping object cuts. It finds the object tagged with
    /// user string CpCrossSession=TopViewCP and takes the bottom Z of its bounding box. With an
    /// invalid box it uses the first configured deck instead. It then takes the highest deck at or
    /// below that Z. With no decks configured it returns 0.
    /// </summary>
    private static double GetWorkingDeckHeight(RhinoDoc doc)
    {
        var deckHeights = GetDeckHeights(doc).ToArray();
        if (deckHeights.Length is 0)
        {
            return 0;
        }
        var topView = doc.Objects.FindByUserString("CpCrossSession", "TopViewCP", true)
            .FirstOrDefault();
        var bbox = RhinoObjectUtils.GetWorldBoundingBox(topView, Transform.Identity, false, false);
        var planeZ = bbox.IsValid ? bbox.Min.Z : deckHeights.First();
        // For example, decks 0, 5000 and 10000 with planeZ 7000 give 5000. With planeZ -100 no
        // deck is at or below, so LowerThan falls back to the lowest deck, 0. Null arises only
        // when every deck height is NaN, and then planeZ itself is used.
        var below = deckHeights.LowerThan(planeZ, true);
        return below ?? planeZ;
    }
    /// <summary>
    /// Parses the comma-separated document value Ship_DeckHeights in invariant culture, keeping the
    /// stored order. For example, "0, 4500,,9000.5" gives 0, 4500 and 9000.5. Pieces that fail to
    /// parse are dropped.
    /// </summary>
    public static IEnumerable<double> GetDeckHeights(this RhinoDoc doc)
    {
        var heights = new List<double>();

        var raw = doc.GetDocumentKeyValue("Ship_DeckHeights");
        // If Split throws, for instance on a null value, the error is logged and the heights
        // gathered so far are returned instead of the exception propagating.
        try
        {
            var parts = raw.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                if (ParseUtils.TryParseDoubleInvariant(part.Trim(), out var d))
                {
                    heights.Add(d);
                }
            }
        }
        catch (Exception e)
        {
            Logger.Error("Invalid deck heights configuration!", e);
        }
        return heights;
    }

    /// <summary>
    /// Lowers or raises every cargo instance that is not loaded so that the bottom of its bounding
    /// box sits at deckHeight. A null document or no matching cargo is a silent no-op.
    /// </summary>
    public static void MoveUnloadCargo(RhinoDoc doc, double deckHeight)
    {
        if (doc is null)
        {
            return;
        }

        // Only block instances carrying every key in CargoKeys are treated as cargo.
        var cargoList = BlockSelectionUtils.FindBlockMatchAllKeys(
            doc,
            BlockSelectionUtils.CargoKeys,
            SearchScope.InstanceOnly,
            false);

        if (cargoList is null || cargoList.Count == 0)
        {
            return;
        }

        var moved = 0;
        foreach (var cargoInstance in cargoList)
        {
            if (cargoInstance is null)
            {
                continue;
            }
            // GetCargoData is used both to read the Loaded flag and as a validity check. Cargo
            // that throws is logged and left where it is.
            try
            {
                var cargoData = GetCargoData(doc, cargoInstance);
                if (cargoData.Loaded)
                {
                    continue;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Invalid cargo item.", ex);
                continue;
            }
            var bbox = cargoInstance.GetWorldBoundingBox(Transform.Identity);
            if (!bbox.IsValid)
            {
                continue;
            }
            // For example, deckHeight 2000 and a bounding-box bottom at 1500 give dz = 500, a move
            // upward. A difference within the model tolerance is skipped, so cargo already on the
            // deck is not rewritten.
            var dz = deckHeight - bbox.Min.Z;
            if (Math.Abs(dz) <= doc.ModelAbsoluteTolerance)
            {
                continue;
            }

            var trans = Transform.Translation(0, 0, dz);
            // With deleteOriginal set to true, the transformed object replaces the original in the
            // document. The moved counter therefore counts the cargo that actually changed.
            doc.Objects.Transform(cargoInstance, trans, true);
            moved++;
        }
        Logger.Info($"Move {moved} to level {deckHeight}");
    }
    /// <summary>
    /// Returns the greatest value below x, or at or below x when includeEqual is set. If nothing
    /// qualifies it falls back to the smallest value, and it returns null only when there is no
    /// non-NaN value. For example, {1, 4, 9} with x = 5 gives 4, and with x = 0 gives 1.
    /// </summary>
    public static double? LowerThan(
        this IEnumerable<double> values,
        double x,
        bool includeEqual = false)
    {
        double best = double.NegativeInfinity;   // “none yet”
        double smallest = double.PositiveInfinity;   // “none yet”

        foreach (var v in values)
        {
            if (double.IsNaN(v))
            {
                continue;
            }

            // The minimum is tracked for every value, not just the qualifying ones, so that it can
            // serve as the fallback.
            if (v < smallest)
            {
                smallest = v;
            }

            bool ok = includeEqual ? v <= x : v < x;
            if (ok && v > best)
            {
                best = v;
            }
        }

        return double.IsNegativeInfinity(best) ? (double.IsPositiveInfinity(smallest) ? null : smallest) : best;
    }
    /// <summary>
    /// Mirror of LowerThan: returns the smallest value above x, or at or above x with includeEqual.
    /// If none qualifies it falls back to the largest value. For example, {1, 4, 9} with x = 5
    /// gives 9, and with x = 10 gives 9 as well.
    /// </summary>
    public static double? HigherThan(
        this IEnumerable<double> values,
        double x,
        bool includeEqual = false)
    {
        double best = double.PositiveInfinity;   // “none yet”
        double largest = double.NegativeInfinity;   // “none yet”

        foreach (var v in values)
        {
            if (double.IsNaN(v))
            {
                continue;
            }

            if (v > largest)
            {
                largest = v;
            }

            bool ok = includeEqual ? v >= x : v > x;
            if (ok && v < best)
            {
                best = v;
            }
        }

        return double.IsPositiveInfinity(best) ? (double.IsNegativeInfinity(largest) ? null : largest) : best;
    }
    /// <summary>
    /// Builds an axis-aligned box with one corner at the world origin, spanning [0, length] × [0,
    /// width] × [0, height]. It returns the brep first, then the solid hatches derived from it,
    /// then its edge curves. BuildDefinitionAttributes assigns names and layers by geometry type,
    /// not by position. A null document throws ArgumentNullException.
    /// </summary>
    public static IEnumerable<GeometryBase> BuildBoxGeometry(
        RhinoDoc doc,
        double length,
        double width,
        double height)
    {
        if (doc is null)
        {
            Logger.Error("BuildBoxGeometry with null document!");
            throw new ArgumentNullException(nameof(doc));
        }
        var geometry = new List<GeometryBase>();
        var plane = Plane.WorldXY;
        var boxRegion = new Box(
            new Plane(plane.Origin, plane.XAxis, plane.YAxis),
            new Interval(0.0, length),
            new Interval(0.0, width),
            new Interval(0.0, height));
        var boxBrep = boxRegion.ToBrep();
        if (boxBrep is not null)
        {
            geometry.Add(boxBrep);
        }
        var hatches = HatchesUtils.CreateSolidHatchesFromBrep(doc, boxBrep);

        foreach (var hatch in hatches)
        {
            geometry.Add(hatch);
        }

        var edgeCurves = CurveUtils.GetEdgeCurves(boxBrep);

        foreach (var curve in edgeCurves)
        {
            geometry.Add(curve);
        }

        return geometry;
    } 
    /// <summary>
    /// Returns one ObjectAttributes per geometry item, in the same order, so a caller can pair them
    /// by index. Layer precedence is: a valid GeometryLayerOverrideKey value, then the box or hatch
    /// layer for that type, then layerIndex. A final index below zero leaves the attributes'
    /// default layer untouched. Types other than Brep, Curve and Hatch get only the overrides and
    /// layerIndex.
    /// </summary>
    public static IEnumerable<ObjectAttributes> BuildDefinitionAttributes(
        IEnumerable<GeometryBase> geometry,
        int layerIndex,
        int? boxLayerIndex = null,
        int? hatchLayerIndex = null)
    {
        if (geometry is null)
        {
            Logger.Error("Build cargo definition attributes with null geometry!");
            throw new ArgumentNullException(nameof(geometry));
        }
        // The capacity is preset only when the sequence is already a collection, which avoids
        // enumerating it twice.
        var attributesList = new List<ObjectAttributes>(
            geometry is ICollection<GeometryBase> collection
                ? collection.Count
                : 0);
        foreach (var item in geometry)
        {
            var attributes = new ObjectAttributes();
            var effectiveLayerIndex = layerIndex;
            switch (item)
            {
                case Brep:
                    attributes.Name = "box edge";
                    attributes.ColorSource = ObjectColorSource.ColorFromParent;
                    if (boxLayerIndex.HasValue && boxLayerIndex.Value >= 0)
                    {
                        effectiveLayerIndex = boxLayerIndex.Value;
                    }
                    break;
                case Curve:
                    attributes.Name = "box edge";
                    // A tower lean angle stored on the curve geometry is copied onto its
                    // attributes so it stays with the object after it is added to the definition.
                    var towerLeanAngleRadians = item.GetUserString("TowerLeanAngleRad");
                    if (!string.IsNullOrWhiteSpace(towerLeanAngleRadians))
                    {
                        attributes.SetUserString("TowerLeanAngleRad", towerLeanAngleRadians);
                    }
                    break;
                case Hatch:
                    attributes.Name = "box hatch";
                    attributes.ColorSource = ObjectColorSource.ColorFromParent;
                    attributes.PlotColorSource = ObjectPlotColorSource.PlotColorFromObject;
                    if (hatchLayerIndex.HasValue && hatchLayerIndex.Value >= 0)
                    {
                        effectiveLayerIndex = hatchLayerIndex.Value;
                    }
                    break;
            }
            var geometryNameOverride = item.GetUserString(GeometryNameOverrideKey);
            if (!string.IsNullOrWhiteSpace(geometryNameOverride))
            {
                attributes.Name = geometryNameOverride.Trim();
            }
            var geometryLayerOverride = item.GetUserString(GeometryLayerOverrideKey);
            if (!string.IsNullOrWhiteSpace(geometryLayerOverride)
                && ParseUtils.TryParseIntInvariant(geometryLayerOverride, out var layerOverride)
                && layerOverride >= 0)
            {
                effectiveLayerIndex = layerOverride;
            }
            if (effectiveLayerIndex >= 0)
            {
                attributes.LayerIndex = effectiveLayerIndex;
            }
            attributesList.Add(attributes);
        }
        return attributesList;
    }

    /// <summary>
    /// Writes the cargo user strings that GetCargoData later reads, using the same keys and
    /// invariant-culture numbers. If any required input is null or blank, it only logs a warning
    /// and leaves the attributes unchanged.
    /// </summary>
    public static void ApplyCargoInstanceAttributes(
        ObjectAttributes attributes,
        CargoCreateUpdateDto cargoDto,
        CargoInstanceDimensions dimensions,
        int? layerIndex)
    {
        if (attributes is null
            || cargoDto is null
            || dimensions is null
            || string.IsNullOrWhiteSpace(cargoDto.Items)
            || string.IsNullOrWhiteSpace(cargoDto.PortOfLoading)
            || string.IsNullOrWhiteSpace(cargoDto.PortOfDestination)
            || string.IsNullOrWhiteSpace(cargoDto.Reference)
            || string.IsNullOrWhiteSpace(cargoDto.Stackable)
            || string.IsNullOrWhiteSpace(cargoDto.DeckOption)
            || !cargoDto.Weight.HasValue
            || !dimensions.Length.HasValue
            || !dimensions.Width.HasValue
            || !dimensions.Height.HasValue
            || !cargoDto.LocalCog.HasValue
            || !layerIndex.HasValue)
        {
            Logger.Warn("ApplyCargoInstanceAttributes with null value!");
            return;
        }

        // For example, 12000 × 3000 × 2500 gives Area "36000000.00" and Volume "90000000000.00",
        // both with two fixed decimals. Weight and the dimensions keep their full invariant
        // formatting.
        var area = dimensions.Length.Value * dimensions.Width.Value;
        var volume = area * dimensions.Height.Value;

        attributes.SetUserString("Items", cargoDto.Items.Trim());
        attributes.SetUserString("POL", cargoDto.PortOfLoading.Trim());
        attributes.SetUserString("POD", cargoDto.PortOfDestination.Trim());
        attributes.SetUserString("Ref", cargoDto.Reference.Trim());
        attributes.SetUserString("Stackable", cargoDto.Stackable.Trim());
        attributes.SetUserString("Deckoption", cargoDto.DeckOption.Trim());
        attributes.SetUserString("Weight", cargoDto.Weight.Value.ToString(CultureInfo.InvariantCulture));
        attributes.SetUserString("Length", dimensions.Length.Value.ToString(CultureInfo.InvariantCulture));
        attributes.SetUserString("Width", dimensions.Width.Value.ToString(CultureInfo.InvariantCulture));
        attributes.SetUserString("Height", dimensions.Height.Value.ToString(CultureInfo.InvariantCulture));
        attributes.SetUserString("Area", area.ToString("0.00", CultureInfo.InvariantCulture));
        attributes.SetUserString("Volume", volume.ToString("0.00", CultureInfo.InvariantCulture));
        attributes.SetUserString("Cog", FormatPoint(cargoDto.LocalCog.Value));
        attributes.SetUserString("CargoType", cargoDto.CargoType.ToString());

        // The tower fields are written only for tower sections, and each one only when it has a
        // value, so absent fields leave no key behind.
        if (cargoDto.CargoType is CargoType.TowerSection)
        {
            if (cargoDto.TowerOdSmall.HasValue)
            {
                attributes.SetUserString("OdSmall", cargoDto.TowerOdSmall.Value.ToString(CultureInfo.InvariantCulture));
            }
            if (cargoDto.TowerOdLarge.HasValue)
            {
                attributes.SetUserString("OdLarge", cargoDto.TowerOdLarge.Value.ToString(CultureInfo.InvariantCulture));
            }
            if (cargoDto.TowerAddToLengthEachSide.HasValue)
            {
                attributes.SetUserString("AddToLengthEachSide", cargoDto.TowerAddToLengthEachSide.Value.ToString(CultureInfo.InvariantCulture));
            }
            if (cargoDto.TowerFrameHeight.HasValue)
            {
                attributes.SetUserString("FrameHeight", cargoDto.TowerFrameHeight.Value.ToString(CultureInfo.InvariantCulture));
            }
            if (cargoDto.TowerFrameWidth.HasValue)
            {
                attributes.SetUserString("FrameWidth", cargoDto.TowerFrameWidth.Value.ToString(CultureInfo.InvariantCulture));
            }
        }

        // Cargo instances are placed in model space with no viewport. A negative layerIndex keeps
        // whatever layer the attributes already carry.
        attributes.Space = ActiveSpace.ModelSpace;
        attributes.ViewportId = Guid.Empty;
        if (layerIndex.Value >= 0)
        {
            attributes.LayerIndex = layerIndex.Value;
        }
    }

    /// <summary>
    /// Stores a point as "x,y,z" in invariant culture. For example, (1.5, -2, 300) becomes
    /// "1.5,-2,300", so the comma separator is never confused with a decimal comma.
    /// </summary>
    private static string FormatPoint(Point3d point)
    {
        return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", point.X, point.Y, point.Z);
    }
    /// <summary>
    /// Infers the colouring mode from which of the Cargo::POL, Cargo::POD and Cargo::Ref layers is
    /// visible. Exactly one must be visible. None visible, or two or more, gives Undefined, and a
    /// missing layer logs an error and also gives Undefined.
    /// </summary>
    public static ColorBy FindActiveCargoLayer(RhinoDoc doc)
    {
        var polLayer = doc.FindLayerByFullPath("Cargo::POL", out _);
        var podLayer = doc.FindLayerByFullPath("Cargo::POD", out _);
        var refLayer = doc.FindLayerByFullPath("Cargo::Ref", out _);
        if (polLayer is null || podLayer is null || refLayer is null)
        {
            Logger.Error("Root layer not found!");
            return ColorBy.Undefined;
        }
        if (polLayer.IsVisible && !podLayer.IsVisible && !refLayer.IsVisible)
        {
            return ColorBy.Pol;
        }
        if (!polLayer.IsVisible && podLayer.IsVisible && !refLayer.IsVisible)
        {
            return ColorBy.Pod;
        }
        if (!polLayer.IsVisible && !podLayer.IsVisible && refLayer.IsVisible)
        {
            return ColorBy.Reference;
        }
        return ColorBy.Undefined;
    }

    /// <summary>
    /// A child object counts as lashing only if it has a non-blank lashtype, which is trimmed.
    /// Strength, angles and distance fall back to 0, and the directions fall back to "-".
    /// </summary>
    private static bool IsValidLashingObject(RhinoObject? childCargoObject, out SyncedLashingData? lashingData)
    {
        lashingData = null;
        if (childCargoObject is null)
        {
            return false;
        }

        var lashingType = RhinoObjectUtils.GetString(childCargoObject, "lashtype", "");
        if (string.IsNullOrWhiteSpace(lashingType))
        {
            return false;
        }

        lashingData = new SyncedLashingData(
            childCargoObject.Id,
            lashingType.Trim(),
            0,
            RhinoObjectUtils.GetDouble(childCargoObject, "strength in kN", 0d),
            RhinoObjectUtils.GetString(childCargoObject, "direction transversal", "-"),
            RhinoObjectUtils.GetString(childCargoObject, "direction longitudinal", "-"),
            RhinoObjectUtils.GetDouble(childCargoObject, "alpha", 0d),
            RhinoObjectUtils.GetDouble(childCargoObject, "beta", 0d),
            RhinoObjectUtils.GetDouble(childCargoObject, "distance", 0d));
        return true;
    }

}
/// <summary>
/// Nullable dimensions, so that ApplyCargoInstanceAttributes can reject a cargo whose length, width
/// or height has not been set.
/// </summary>
public class CargoInstanceDimensions(double? length, double? width, double? height)
{
    public double? Length { get; } = length;
    public double? Width { get; } = width;
    public double? Height { get; } = height;
}
