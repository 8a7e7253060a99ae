/*
 * Adds or removes stopper block references inside the block definitions of the selected tower
 * section instances. Execute reads the chosen stopper option and the per-side quantity from the
 * workflow context. A quantity of zero clears earlier stoppers; otherwise the stopper block
 * definition is resolved and its bounding box drives placement. For each distinct tower
 * definition, the FrameAft and FrameFwd objects are located, stoppers are laid out against the
 * port, starboard and one longitudinal face of each frame, and the definition geometry is rebuilt
 * with them. Each stopper is tagged with an ObjectSourceKey user string, so a later run drops it
 * before adding new ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriLor.Models.Lashing;
using LanriLor.Utilities;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LanriLor.Workflows.Lashing.Steps;

/// <summary>
/// The step keeps no state of its own: every helper is static, and all inputs come from the context
/// state values and the document's block definitions.
/// </summary>
internal sealed class TowerSectionInsertStopperStep : ICargoLashingWorkflowStep
{
    /// <summary>
    /// Sentinel quantity. Zero, or no quantity stored in context state at all, switches Execute
    /// into clear mode instead of insertion.
    /// </summary>
    private const int ZeroStopperQuantityPerSide = 0;
    private const double BaseYawRad = Math.PI / 2.0; // 90°
    /// <summary>
    /// Both gaps are zero. BuildCentersInRange therefore spaces stoppers one stopper width apart,
    /// so they touch, and keeps the outer centers at least half a width inside the frame range.
    /// </summary>
    private const double InnerGap = 0.0;
    private const double EdgeGap = 0.0;
    /// <summary>
    /// Valid non-zero quantities run from 3 to 9. GetGroupSizes splits each one between
    /// port/starboard stoppers and longitudinal stoppers.
    /// </summary>
    private const int MinStopperQuantityPerSide = 3;
    private const int MaxStopperQuantityPerSide = 9;

    /// <summary>
    /// These labels form stopper object names such as Stopper_Aft_Port_1.
    /// </summary>
    private const string FrameLabelAft = "Aft";
    private const string FrameLabelForward = "Fwd";
    private const string SideLabelPort = "Port";
    private const string SideLabelStarboard = "Starboard";
    private const string SideLabelLongitudinal = "Longitudinal";

    public string Name => "InsertStopperStep";

    /// <summary>
    /// Checks run in this order: tower instances, then the quantity range, then the stopper option.
    /// The option is checked only in insertion mode, so clearing works even when no option is
    /// selected. Example: a stored quantity of 2 fails as invalid, 0 clears, and 5 inserts.
    /// </summary>
    public CargoLashingStepResult Execute(CargoLashingWorkflowContext context)
    {
        if (context?.Doc == null)
        {
            return CargoLashingStepResult.Fail("Document is not available.");
        }

        List<InstanceObject> towerInstances = ResolveTowerInstances(context);
        if (towerInstances.Count == 0)
        {
            return CargoLashingStepResult.Fail("No tower section instances were selected for stopper insertion.");
        }

        // The boolean result is discarded. Whether the option is usable is decided by
        // IsStopperInsertionDisabled and HasValidStopperConfiguration below.
        _ = context.TryGetState("SelectedStopperOption", out StopperOptionItem selectedStopperOption);
        int quantityPerSide = ResolveStopperQuantityPerSide(context);
        bool shouldClearStoppers = quantityPerSide == ZeroStopperQuantityPerSide;

        // The range check is skipped in clear mode, because zero lies outside 3..9 on purpose.
        if (!shouldClearStoppers && quantityPerSide is < MinStopperQuantityPerSide or > MaxStopperQuantityPerSide)
        {
            return CargoLashingStepResult.Fail("Stopper quantity invalid.");
        }

        bool success;
        string error;
        int updatedDefinitions;
        int insertedOrClearedCount;

        if (shouldClearStoppers)
        {
            (success, error, updatedDefinitions, insertedOrClearedCount) = ClearStopperOnTowerDefinitions(
                context.Doc,
                towerInstances);
        }
        else
        {
            // An option flagged IsNone is reported as a failure. It is not treated as a request to
            // clear.
            if (IsStopperInsertionDisabled(selectedStopperOption))
            {
                return CargoLashingStepResult.Fail("Stopper insertion is disabled.");
            }

            if (!HasValidStopperConfiguration(selectedStopperOption))
            {
                return CargoLashingStepResult.Fail("Selected stopper option is missing configuration.");
            }

            if (!TryResolveStopperDefinition(
                    context,
                    selectedStopperOption,
                    out InstanceDefinition stopperDefinition,
                    out BoundingBox stopperDefinitionBoundingBox,
                    out string resolveError))
            {
                return CargoLashingStepResult.Fail(resolveError);
            }

            (success, error, updatedDefinitions, insertedOrClearedCount) = ApplyStopperOnTowerDefinitions(
                context.Doc,
                towerInstances,
                context.LayerContext,
                stopperDefinition,
                stopperDefinitionBoundingBox,
                quantityPerSide);
        }

        if (!success)
        {
            return CargoLashingStepResult.Fail(error);
        }

        // In clear mode the message reports only the definition count, since
        // ClearStopperOnTowerDefinitions always returns zero as its object count.
        if (shouldClearStoppers)
        {
            return CargoLashingStepResult.Ok($"Cleared stopper object(s) on {updatedDefinitions} tower definition(s).");
        }

        return CargoLashingStepResult.Ok(
            $"Inserted {insertedOrClearedCount} stopper block(s) on {updatedDefinitions} tower definition(s).");
    }

    private static bool IsStopperInsertionDisabled(StopperOptionItem? selectedStopperOption)
    {
        return selectedStopperOption?.IsNone == true;
    }

    /// <summary>
    /// Checks only that the names are present. TryResolveStopperDefinition checks them again after
    /// trimming.
    /// </summary>
    private static bool HasValidStopperConfiguration(StopperOptionItem? selectedStopperOption)
    {
        return selectedStopperOption != null
               && !string.IsNullOrWhiteSpace(selectedStopperOption.BlockName)
               && !string.IsNullOrWhiteSpace(selectedStopperOption.BlockFileName);
    }

    /// <summary>
    /// Keeps only validated target instances that StepHelperUtils recognises as tower sections.
    /// Other selected instances are dropped without a message.
    /// </summary>
    private static List<InstanceObject> ResolveTowerInstances(CargoLashingWorkflowContext context)
    {
        return context.ValidateTargetInstances()
            .Where(item => StepHelperUtils.IsTowerSection(context.Doc, item))
            .ToList();
    }

    /// <summary>
    /// Missing state maps to zero, which Execute treats as a request to clear stoppers.
    /// </summary>
    private static int ResolveStopperQuantityPerSide(CargoLashingWorkflowContext context)
    {
        return context.TryGetState("SelectedStopperQuantityPerSide", out int quantityPerSide)
            ? quantityPerSide
            : ZeroStopperQuantityPerSide;
    }

    /// <summary>
    /// Trims the option's names, asks StepHelperUtils for the definition under the Lashing/Stopper
    /// path, and measures it. The resulting box is the stopper's local extent, and every rotated
    /// bound and placement transform is computed from it. On failure the out values keep their
    /// empty defaults, and error names the step that failed.
    /// </summary>
    private static bool TryResolveStopperDefinition(
        CargoLashingWorkflowContext context,
        StopperOptionItem selectedStopperOption,
        out InstanceDefinition? stopperDefinition,
        out BoundingBox stopperDefinitionBoundingBox,
        out string? error)
    {
        stopperDefinition = null;
        stopperDefinitionBoundingBox = BoundingBox.Empty;
        error = null;

        var blockName = selectedStopperOption.BlockName?.Trim() ?? string.Empty;
        var blockFileName = selectedStopperOption.BlockFileName?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(blockName))
        {
            error = "Stopper block name is missing.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(blockFileName))
        {
            error = "Stopper block file name is missing.";
            return false;
        }

        if (!StepHelperUtils.TryResolveLashingBlockDefinition(
                context.Doc,
                "Lashing/Stopper",
                blockName,
                blockFileName,
                context.LayerContext,
                out stopperDefinition,
                out error))
        {
            return false;
        }

        stopperDefinitionBoundingBox = BlockUtils.GetBoundingBoxBlockDefinition(stopperDefinition, true);

        if (!stopperDefinitionBoundingBox.IsValid)
        {
            error = $"Invalid bounding box for stopper block '{stopperDefinition.Name}'.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Each block definition is processed at most once, keyed by its index. Several selected
    /// instances may share a definition, and editing it once affects all of them. Processing stops
    /// at the first failing definition and reports zero counts; definitions processed before it
    /// keep their new geometry.
    /// </summary>
    private static (bool Success, string? Error, int UpdatedDefinitions, int InsertedCount) ApplyStopperOnTowerDefinitions(
        RhinoDoc doc,
        IReadOnlyList<InstanceObject> towers,
        LanriLor.Models.Layer.LashingContext layerContext,
        InstanceDefinition stopperDefinition,
        BoundingBox stopperDefBBox,
        int quantityPerSide)
    {
        var touchedTowerDefinitions = new HashSet<int>();
        var modifiedCount = 0;
        var insertedCount = 0;

        foreach (InstanceObject towerInstance in towers)
        {
            InstanceDefinition? towerDefinition = towerInstance.InstanceDefinition;
            // HashSet.Add returns false for an index already seen, which skips repeated
            // definitions.
            if (towerDefinition == null || !touchedTowerDefinitions.Add(towerDefinition.Index))
            {
                continue;
            }

            (bool modified, string? error, int addedCount) = UpsertStopperOnDefinition(
                doc,
                towerDefinition,
                layerContext,
                stopperDefinition,
                stopperDefBBox,
                quantityPerSide);

            if (!modified)
            {
                return (false, $"Tower definition '{towerDefinition.Name}': {error}", 0, 0);
            }

            modifiedCount++;
            insertedCount += addedCount;
        }

        return (true, null, modifiedCount, insertedCount);
    }

    /// <summary>
    /// Rebuilds each distinct definition with no additions. This removes only objects tagged by
    /// this step and keeps everything else.
    /// </summary>
    private static (bool Success, string? Error, int UpdatedDefinitions, int InsertedOrClearedCount)
        ClearStopperOnTowerDefinitions(
            RhinoDoc doc,
            IReadOnlyList<InstanceObject> towers)
    {
        var touchedTowerDefinitions = new HashSet<int>();
        var modifiedCount = 0;

        foreach (InstanceObject towerInstance in towers)
        {
            InstanceDefinition? towerDefinition = towerInstance.InstanceDefinition;
            if (towerDefinition == null || !touchedTowerDefinitions.Add(towerDefinition.Index))
            {
                continue;
            }

            // The empty list means nothing is added back after the tagged stoppers are filtered
            // out.
            bool replaced = TryReplaceDefinitionGeometry(
                doc,
                towerDefinition,
                [],
                out string? error);

            if (!replaced)
            {
                return (false, $"Tower definition '{towerDefinition.Name}': {error}", 0, 0);
            }

            modifiedCount++;
        }

        return (true, null, modifiedCount, 0);
    }

    /// <summary>
    /// Builds all stopper references for both frames first, then replaces the definition geometry
    /// in one call. Stoppers from an earlier run are therefore swapped out rather than duplicated.
    /// With valid bounding boxes each frame yields quantityPerSide stoppers, so a quantity of 6
    /// adds 12.
    /// </summary>
    private static (bool Success, string? Error, int AddedStopperCount) UpsertStopperOnDefinition(
        RhinoDoc doc,
        InstanceDefinition towerDefinition,
        LanriLor.Models.Layer.LashingContext layerContext,
        InstanceDefinition stopperDefinition,
        BoundingBox stopperDefinitionBoundingBox,
        int quantityPerSide)
    {
        (FrameInfo? aftFrame, FrameInfo? forwardFrame) = ResolveTowerFrames(towerDefinition);

        if (aftFrame == null || forwardFrame == null)
        {
            return (false, "Could not find frame geometry to place stopper blocks.", 0);
        }

        // When tagged Heb objects exist, their lowest Z becomes the common stopper bottom for both
        // frames. Otherwise each frame uses the bottom of its own bounding box.
        var hasHebBottom = TryResolveHebBottomZ(towerDefinition, out double hebBottomZ);

        var additions = new List<DefinitionObjectData>();

        AddFrameStopperAdditions(
            additions,
            aftFrame,
            true,
            hasHebBottom,
            hebBottomZ,
            quantityPerSide,
            stopperDefinition,
            stopperDefinitionBoundingBox,
            layerContext.LashingSystem);

        AddFrameStopperAdditions(
            additions,
            forwardFrame,
            false,
            hasHebBottom,
            hebBottomZ,
            quantityPerSide,
            stopperDefinition,
            stopperDefinitionBoundingBox,
            layerContext.LashingSystem);

        // BuildStopperAdditionsForFrame returns an empty list when a bounding box is invalid, and
        // two empty results end up here.
        if (additions.Count == 0)
        {
            return (false, "No stopper blocks were generated from tower geometry.", 0);
        }

        bool replaced = TryReplaceDefinitionGeometry(
            doc,
            towerDefinition,
            additions,
            out string? error);

        return !replaced
            ? (false, error, 0)
            : (true, null, additions.Count);
    }

    /// <summary>
    /// Frame names are matched ignoring case. If several objects share a name, the first one found
    /// by the recursive walk wins.
    /// </summary>
    private static (FrameInfo? Aft, FrameInfo? Forward) ResolveTowerFrames(InstanceDefinition towerDefinition)
    {
        var frames = new List<FrameInfo>();
        CollectFramesRecursive(towerDefinition, Transform.Identity, frames);

        FrameInfo? aft = frames.FirstOrDefault(frame =>
            string.Equals(frame.Name, "FrameAft", StringComparison.OrdinalIgnoreCase));

        FrameInfo? forward = frames.FirstOrDefault(frame =>
            string.Equals(frame.Name, "FrameFwd", StringComparison.OrdinalIgnoreCase));

        return (aft, forward);
    }

    private static void AddFrameStopperAdditions(
        List<DefinitionObjectData> additions,
        FrameInfo frame,
        bool isAft,
        bool hasHebBottom,
        double hebBottomZ,
        int quantityPerSide,
        InstanceDefinition stopperDefinition,
        BoundingBox stopperDefBBox,
        int lashingSystemLayerIndex)
    {
        if (additions == null || frame == null)
        {
            return;
        }

        // hebBottomZ is meaningful only when hasHebBottom is true; otherwise TryResolveHebBottomZ
        // leaves it at zero.
        var targetBottomZ = hasHebBottom
            ? hebBottomZ
            : frame.BoundingBox.Min.Z;

        additions.AddRange(BuildStopperAdditionsForFrame(
            frame.BoundingBox,
            isAft,
            quantityPerSide,
            stopperDefinition,
            stopperDefBBox,
            targetBottomZ,
            lashingSystemLayerIndex));
    }

    /// <summary>
    /// Lays out one frame's stoppers. Port and starboard stoppers are spread along X and pressed
    /// against the frame's Y faces. Longitudinal stoppers are spread along Y and pressed against
    /// the frame's outer X face: Min.X for aft, Max.X for forward.
    /// </summary>
    private static IReadOnlyList<DefinitionObjectData> BuildStopperAdditionsForFrame(
        BoundingBox frameBoundingBox,
        bool isAft,
        int quantityPerSide,
        InstanceDefinition stopperDefinition,
        BoundingBox stopperDefBBox,
        double targetBottomZ,
        int lashingSystemLayerIndex)
    {
        if (!frameBoundingBox.IsValid || !stopperDefBBox.IsValid)
        {
            return [];
        }

        var additions = new List<DefinitionObjectData>();
        var frameLabel = isAft ? FrameLabelAft : FrameLabelForward;
        var portSideYaw = BaseYawRad;
        var starboardSideYaw = BaseYawRad + Math.PI;
        // Port stoppers face 90° and starboard stoppers 270°. The longitudinal stopper faces 180°
        // on the aft frame and 0° on the forward frame.
        var longitudinalYaw = isAft ? Math.PI : 0.0;

        // Each side gets the axis-aligned footprint of the stopper at that side's yaw. The
        // footprint drives both the spacing width and the face used for contact.
        var portBounds = GetRotatedBounds(stopperDefBBox, portSideYaw);
        var starboardBounds = GetRotatedBounds(stopperDefBBox, starboardSideYaw);
        var lonBounds = GetRotatedBounds(stopperDefBBox, longitudinalYaw);

        Logger.Debug($"Port bounding: {portBounds}");
        Logger.Debug($"Starboard bounding: {starboardBounds}");
        Logger.Debug($"Longitudinal bounding: {lonBounds}");

        (int xGroupCount, int yGroupCount) = GetGroupSizes(quantityPerSide);
        // The X spacing uses the port footprint width. Starboard is turned a further 180°, which
        // gives the same footprint size, so one list of centers serves both sides.
        var xCenters = BuildCentersInRange(frameBoundingBox.Min.X, frameBoundingBox.Max.X, xGroupCount, portBounds.SizeX,
            InnerGap, EdgeGap);
        Logger.Debug($"x center values: [{string.Join(", ", xCenters.Select(x => x.ToString("0.###")))}]");
        // The longitudinal spacing uses the footprint's Y size, since these stoppers are spread
        // along the frame's Y range.
        var yCenters = BuildCentersInRange(frameBoundingBox.Min.Y, frameBoundingBox.Max.Y, yGroupCount, lonBounds.SizeY,
            InnerGap, EdgeGap);
        Logger.Debug($"y center values: [{string.Join(", ", yCenters.Select(x => x.ToString("0.###")))}]");

        // index is passed by ref across all three sides, so numbering continues within a frame.
        // With a quantity of 3 the names are Stopper_Aft_Port_1, Stopper_Aft_Starboard_2 and
        // Stopper_Aft_Longitudinal_3. Numbering restarts for the other frame.
        var index = 0;

        // A port stopper's own min Y face is placed on the frame's Max.Y, so the stopper sits just
        // outside the frame on the +Y side.
        foreach (var x in xCenters)
        {
            AddStopperAtYContact(
                additions,
                stopperDefinition,
                stopperDefBBox,
                frameLabel,
                SideLabelPort,
                targetBottomZ,
                lashingSystemLayerIndex,
                ref index,
                x,
                frameBoundingBox.Max.Y,
                true,
                portBounds,
                portSideYaw);
        }

        // A starboard stopper's max Y face is placed on the frame's Min.Y, so the stopper sits
        // outside on the -Y side.
        foreach (var x in xCenters)
        {
            AddStopperAtYContact(
                additions,
                stopperDefinition,
                stopperDefBBox,
                frameLabel,
                SideLabelStarboard,
                targetBottomZ,
                lashingSystemLayerIndex,
                ref index,
                x,
                frameBoundingBox.Min.Y,
                false,
                starboardBounds,
                starboardSideYaw);
        }

        // Aft stoppers put their max X face on the frame's Min.X. Forward stoppers put their min X
        // face on Max.X. Either way the stopper lies outside the frame's end.
        foreach (var y in yCenters)
        {
            AddStopperAtXContact(
                additions,
                stopperDefinition,
                stopperDefBBox,
                frameLabel,
                SideLabelLongitudinal,
                targetBottomZ,
                lashingSystemLayerIndex,
                ref index,
                y,
                isAft ? frameBoundingBox.Min.X : frameBoundingBox.Max.X,
                !isAft,
                lonBounds,
                longitudinalYaw);
        }

        return additions;
    }

    /// <summary>
    /// Places one stopper centered at targetCenterX, with its chosen Y face on targetContactY. The
    /// name uses the next index value.
    /// </summary>
    private static void AddStopperAtYContact(
        ICollection<DefinitionObjectData>? additions,
        InstanceDefinition stopperDefinition,
        BoundingBox stopperDefBBox,
        string frameLabel,
        string sideLabel,
        double targetBottomZ,
        int lashingSystemLayerIndex,
        ref int index,
        double targetCenterX,
        double targetContactY,
        bool useMinYFace,
        RotatedStopperBounds rotatedBounds,
        double yawRadians)
    {
        if (additions == null || stopperDefinition == null)
        {
            return;
        }

        Transform localTransform = BuildTransformSnapOnY(
            stopperDefBBox,
            rotatedBounds,
            yawRadians,
            targetCenterX,
            targetContactY,
            useMinYFace,
            targetBottomZ);

        additions.Add(CreateStopperDefinitionObject(
            stopperDefinition,
            localTransform,
            $"Stopper_{frameLabel}_{sideLabel}_{++index}",
            lashingSystemLayerIndex));
    }

    /// <summary>
    /// Same as AddStopperAtYContact with the axes swapped: the stopper is centered at
    /// targetCenterY, and its chosen X face goes on targetContactX.
    /// </summary>
    private static void AddStopperAtXContact(
        ICollection<DefinitionObjectData>? additions,
        InstanceDefinition stopperDefinition,
        BoundingBox stopperDefinitionBoundingBox,
        string frameLabel,
        string sideLabel,
        double targetBottomZ,
        int lashingSystemLayerIndex,
        ref int index,
        double targetCenterY,
        double targetContactX,
        bool useMinXFace,
        RotatedStopperBounds rotatedBounds,
        double yawRadians)
    {
        if (additions == null || stopperDefinition == null)
        {
            return;
        }

        Transform localTransform = BuildTransformSnapOnX(
            stopperDefinitionBoundingBox,
            rotatedBounds,
            yawRadians,
            targetCenterY,
            targetContactX,
            useMinXFace,
            targetBottomZ);

        additions.Add(CreateStopperDefinitionObject(
            stopperDefinition,
            localTransform,
            $"Stopper_{frameLabel}_{sideLabel}_{++index}",
            lashingSystemLayerIndex));
    }

    /// <summary>
    /// Rotates about the unrotated box center, which keeps that center's X and Y, and then
    /// translates. In a Rhino transform product the right operand is applied first, so the yaw
    /// happens before the shift. Z uses the unrotated box because a yaw about the Z axis leaves
    /// heights unchanged. Example: rotated MinY 2 with targetContactY 10 gives deltaY 8, moving the
    /// min Y face onto 10.
    /// </summary>
    private static Transform BuildTransformSnapOnY(
        BoundingBox stopperDefinitionBoundingBox,
        RotatedStopperBounds rotatedBounds,
        double yawRadians,
        double targetCenterX,
        double targetContactY,
        bool useMinYFace,
        double targetBottomZ)
    {
        var yawAroundRotationCenter = Transform.Rotation(yawRadians, Vector3d.ZAxis, stopperDefinitionBoundingBox.Center);

        var yFace = useMinYFace
            ? rotatedBounds.MinY
            : rotatedBounds.MaxY;

        var deltaX = targetCenterX - rotatedBounds.Center.X;
        var deltaY = targetContactY - yFace;
        var deltaZ = targetBottomZ - stopperDefinitionBoundingBox.Min.Z;

        Transform translateOnY = Transform.Translation(deltaX, deltaY, deltaZ);
        return translateOnY * yawAroundRotationCenter;
    }

    /// <summary>
    /// Works like BuildTransformSnapOnY, but the contact face is on X and the centering is along Y.
    /// </summary>
    private static Transform BuildTransformSnapOnX(
        BoundingBox stopperDefinitionBoundingBox,
        RotatedStopperBounds rotatedBounds,
        double yawRadians,
        double targetCenterY,
        double targetContactX,
        bool useMinXFace,
        double targetBottomZ)
    {
        var yawAroundRotationCenter =
            Transform.Rotation(yawRadians, Vector3d.ZAxis, stopperDefinitionBoundingBox.Center);

        var xFace = useMinXFace
            ? rotatedBounds.MinX
            : rotatedBounds.MaxX;

        var deltaX = targetContactX - xFace;
        var deltaY = targetCenterY - rotatedBounds.Center.Y;
        var deltaZ = targetBottomZ - stopperDefinitionBoundingBox.Min.Z;

        Transform translateOnX = Transform.Translation(deltaX, deltaY, deltaZ);

        return translateOnX * yawAroundRotationCenter;
    }

    /// <summary>
    /// Rotates all eight corners about the box center and boxes them again, which gives the
    /// axis-aligned footprint after the yaw. At 90° this swaps SizeX and SizeY; at 180° the
    /// footprint matches the original box.
    /// </summary>
    private static RotatedStopperBounds GetRotatedBounds(
        BoundingBox stopperDefinitionBoundingBox,
        double yawRadians)
    {
        var yawAroundRotationCenter = Transform.Rotation(
            yawRadians,
            Vector3d.ZAxis,
            stopperDefinitionBoundingBox.Center);

        Point3d[] corners = stopperDefinitionBoundingBox.GetCorners();
        for (var i = 0; i < corners.Length; i++)
        {
            // Point3d is a struct, so the array element is transformed in place.
            corners[i].Transform(yawAroundRotationCenter);
        }

        return new RotatedStopperBounds(new BoundingBox(corners));
    }

    /// <summary>
    /// Example with min 0, max 10, count 3, itemSize 2 and zero gaps: mid 5, edgeInset 1,
    /// usableSpan 8, spacing min(2, 4) = 2, first 3, giving centers 3, 5 and 7.
    /// </summary>
    private static List<double> BuildCentersInRange(
        double min,
        double max,
        int count,
        double itemSize,
        double innerGap,
        double edgeGap)
    {
        var centers = new List<double>();
        // A zero or negative count yields no centers.
        if (count <= 0)
        {
            return centers;
        }

        var mid = (min + max) * 0.5;

        if (count == 1)
        {
            centers.Add(mid);
            return centers;
        }

        var edgeInset = (itemSize * 0.5) + edgeGap;
        var usableSpan = max - min - (2.0 * edgeInset);
        // When the range leaves no room beyond the two edge insets, count is ignored and a single
        // centered position is returned. In that case fewer stoppers are placed than requested.
        if (usableSpan <= RhinoMath.ZeroTolerance)
        {
            centers.Add(mid);
            return centers;
        }

        // Spacing is one item width plus innerGap, unless that would push items past the edge
        // insets. Then the items are spread evenly over usableSpan and can overlap one another.
        var spacing = Math.Min(
            itemSize + innerGap,
            usableSpan / (count - 1));

        // Centers the whole group on mid. With spacing capped by usableSpan, the outer centers
        // never pass the edge insets.
        var first = mid - (((count - 1) * spacing) * 0.5);
        for (var i = 0; i < count; i++)
        {
            centers.Add(first + (i * spacing));
        }

        return centers;
    }

    /// <summary>
    /// Clamps the quantity to 3..9 before the lookup. X is the stopper count for each of port and
    /// starboard, Y the longitudinal count, and 2X + Y equals the quantity.
    /// </summary>
    private static (int X, int Y) GetGroupSizes(int quantity)
    {
        quantity = Math.Max(MinStopperQuantityPerSide, Math.Min(MaxStopperQuantityPerSide, quantity));
        return quantity switch
        {
            3 => (1, 1),
            4 => (1, 2),
            5 => (2, 1),
            6 => (2, 2),
            7 => (2, 3),
            8 => (3, 2),
            9 => (3, 3),
            _ => (1, 1)
        };
    }

    /// <summary>
    /// Finds the lowest Z over all tagged Heb objects anywhere in the nested block tree, in tower
    /// definition coordinates. Returns false when no Heb object has a valid bounding box.
    /// </summary>
    private static bool TryResolveHebBottomZ(InstanceDefinition towerDefinition, out double hebBottomZ)
    {
        hebBottomZ = 0;
        if (towerDefinition == null)
        {
            return false;
        }

        var hasHeb = false;
        // Starts at double.MaxValue so the first valid box always lowers it.
        var minHebBottomZ = double.MaxValue;
        CollectHebBottomRecursive(
            towerDefinition,
            Transform.Identity,
            ref hasHeb,
            ref minHebBottomZ,
            []);

        if (!hasHeb)
        {
            return false;
        }

        hebBottomZ = minHebBottomZ;
        return true;
    }

    /// <summary>
    /// Unlike the frame search, this walks into every nested instance. Each recursive call receives
    /// a copy of visited, so a definition is skipped only when it is already on the current path. A
    /// block reached through two siblings is scanned twice, which cannot change the minimum.
    /// </summary>
    private static void CollectHebBottomRecursive(
        InstanceDefinition definition,
        Transform definitionToRoot,
        ref bool hasHeb,
        ref double minHebBottomZ,
        HashSet<int> visited)
    {
        if (definition == null || !visited.Add(definition.Index))
        {
            return;
        }

        var objects = definition.GetObjects() ?? Array.Empty<RhinoObject>();
        foreach (RhinoObject? rhinoObject in objects)
        {
            if (rhinoObject == null)
            {
                continue;
            }

            if (IsHebObject(rhinoObject))
            {
                BoundingBox hebBoundingBox = RhinoObjectUtils.GetWorldBoundingBox(
                    rhinoObject, definitionToRoot, true);

                if (hebBoundingBox.IsValid)
                {
                    hasHeb = true;
                    minHebBottomZ = Math.Min(minHebBottomZ, hebBoundingBox.Min.Z);
                }
            }

            if (rhinoObject is not InstanceObject nestedInstance || nestedInstance.InstanceDefinition == null)
            {
                continue;
            }

            // Composes the parent-to-root transform with the child's instance transform, so nested
            // geometry is measured in the tower definition's coordinates.
            Transform nestedTransform = definitionToRoot * nestedInstance.InstanceXform;
            CollectHebBottomRecursive(
                nestedInstance.InstanceDefinition,
                nestedTransform,
                ref hasHeb,
                ref minHebBottomZ,
                [..visited]);
        }
    }

    /// <summary>
    /// The ObjectSourceKey tag is what IsStopperObject looks for, which lets the next run or a
    /// clear remove these references. A negative layer index leaves the attributes on their default
    /// layer.
    /// </summary>
    private static DefinitionObjectData CreateStopperDefinitionObject(
        InstanceDefinition stopperDefinition,
        Transform localTransform,
        string name,
        int layerIndex)
    {
        var attributes = new ObjectAttributes
        {
            Name = name
        };

        if (layerIndex >= 0)
        {
            attributes.LayerIndex = layerIndex;
        }

        _ = attributes.SetUserString("ObjectSourceKey", "InsertStopperStep");

        var reference = new InstanceReferenceGeometry(stopperDefinition.Id, localTransform);
        return new DefinitionObjectData(reference, attributes);
    }

    /// <summary>
    /// Rebuilds the whole definition. It copies every existing object except tagged stoppers,
    /// appends the additions, and passes both lists to ModifyGeometry. geometryList and attributes
    /// must stay index-aligned, since each geometry is paired with the attributes at the same
    /// position.
    /// </summary>
    private static bool TryReplaceDefinitionGeometry(
        RhinoDoc doc,
        InstanceDefinition definition,
        IReadOnlyList<DefinitionObjectData> additions,
        out string? error)
    {
        error = null;
        if (doc == null || definition == null)
        {
            error = "Document or definition is invalid.";
            return false;
        }

        var geometryList = new List<GeometryBase>();
        var attributes = new List<ObjectAttributes>();

        var objects = definition.GetObjects() ?? Array.Empty<RhinoObject>();
        foreach (RhinoObject? rhinoObject in objects)
        {
            // Objects without geometry are dropped as well, not only tagged stoppers. Only
            // top-level objects are checked, so tagged stoppers inside nested blocks stay.
            if (rhinoObject?.Geometry == null || IsStopperObject(rhinoObject))
            {
                continue;
            }

            geometryList.Add(rhinoObject.Geometry.Duplicate());
            attributes.Add(rhinoObject.Attributes?.Duplicate() ?? new ObjectAttributes());
        }

        IReadOnlyList<DefinitionObjectData> additionList =
            additions ?? Array.Empty<DefinitionObjectData>();

        foreach (DefinitionObjectData? addition in additionList)
        {
            if (addition?.Geometry == null)
            {
                continue;
            }

            // Addition geometry is added as is, while its attributes are duplicated.
            geometryList.Add(addition.Geometry);
            attributes.Add(addition.Attributes?.Duplicate() ?? new ObjectAttributes());
        }

        bool replaced = doc.InstanceDefinitions.ModifyGeometry(definition.Index, geometryList, attributes);
        if (!replaced)
        {
            error = "Failed to update block definition geometry.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Matches the tag exactly and case-sensitively. It must equal the value written in
    /// CreateStopperDefinitionObject.
    /// </summary>
    private static bool IsStopperObject(RhinoObject? rhinoObject)
    {
        if (rhinoObject?.Geometry == null)
        {
            return false;
        }

        string? key = rhinoObject.Attributes?.GetUserString("ObjectSourceKey");

        return "InsertStopperStep".Equals(key, StringComparison.Ordinal);
    }

    /// <summary>
    /// Heb objects are recognised only by the ObjectSourceKey value InsertHebStep, not by name or
    /// layer.
    /// </summary>
    private static bool IsHebObject(RhinoObject? rhinoObject)
    {
        if (rhinoObject?.Geometry == null)
        {
            return false;
        }

        string? key = rhinoObject.Attributes?.GetUserString("ObjectSourceKey");

        return "InsertHebStep".Equals(key, StringComparison.Ordinal);
    }

    /// <summary>
    /// Collects FrameAft and FrameFwd bounding boxes in tower definition coordinates. It descends
    /// only into nested instances named MainCargoGeometry, and copies visited for each branch as
    /// the Heb search does.
    /// </summary>
    private static void CollectFramesRecursive(
        InstanceDefinition towerDefinition,
        Transform currentTransform,
        ICollection<FrameInfo> frames,
        HashSet<int>? visited = null)
    {
        if (towerDefinition == null || frames == null)
        {
            return;
        }

        visited ??= [];

        if (!visited.Add(towerDefinition.Index))
        {
            return;
        }

        var objects = towerDefinition.GetObjects() ?? Array.Empty<RhinoObject>();
        foreach (RhinoObject? rhinoObject in objects)
        {
            if (rhinoObject == null)
            {
                continue;
            }

            // The attribute name is preferred, then the object's Name, then an empty string, so
            // the frame check never sees null.
            var objectName = rhinoObject.Attributes?.Name ?? rhinoObject.Name ?? string.Empty;
            if (IsFrameName(objectName))
            {
                BoundingBox worldBoundingBox = RhinoObjectUtils.GetWorldBoundingBox(
                    rhinoObject,
                    currentTransform);
                if (worldBoundingBox.IsValid)
                {
                    frames.Add(new FrameInfo(objectName, worldBoundingBox));
                }
            }

            if (rhinoObject is not InstanceObject nestedInstance ||
                nestedInstance.InstanceDefinition == null)
            {
                continue;
            }

            // This comparison is case-sensitive, unlike the frame name checks.
            if ("MainCargoGeometry".Equals(objectName))
            {
                Transform nestedTransform = currentTransform * nestedInstance.InstanceXform;
                CollectFramesRecursive(
                    nestedInstance.InstanceDefinition,
                    nestedTransform,
                    frames,
                    [..visited]);
            }
        }
    }

    private static bool IsFrameName(string objectName)
    {
        return string.Equals(objectName, "FrameAft", StringComparison.OrdinalIgnoreCase)
               || string.Equals(objectName, "FrameFwd", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Holds the axis-aligned box of a stopper after a yaw, with the faces, sizes and center that
    /// the snap transforms and spacing read.
    /// </summary>
    private readonly struct RotatedStopperBounds
    {
        public RotatedStopperBounds(BoundingBox boundingBox)
        {
            MinX = boundingBox.Min.X;
            MaxX = boundingBox.Max.X;
            MinY = boundingBox.Min.Y;
            MaxY = boundingBox.Max.Y;
            SizeX = boundingBox.Max.X - boundingBox.Min.X;
            SizeY = boundingBox.Max.Y - boundingBox.Min.Y;
            Center = boundingBox.Center;
        }

        public double MinX { get; }
        public double MaxX { get; }
        public double MinY { get; }
        public double MaxY { get; }
        public double SizeX { get; }
        public double SizeY { get; }
        public Point3d Center { get; }

        public override string ToString()
        {
            return FormattableString.Invariant(
                $"MinX={MinX:0.###}, MaxX={MaxX:0.###}, MinY={MinY:0.###}, MaxY={MaxY:0.###}, SizeX={SizeX:0.###}, SizeY={SizeY:0.###}, Center=({Center.X:0.###}, {Center.Y:0.###}, {Center.Z:0.###})");
        }
    }

    /// <summary>
    /// A frame object's name as found, and its box in tower definition coordinates.
    /// </summary>
    private sealed class FrameInfo
    {
        public FrameInfo(string name, BoundingBox boundingBox)
        {
            Name = name ?? string.Empty;
            BoundingBox = boundingBox;
        }

        public string Name { get; }
        public BoundingBox BoundingBox { get; }
    }

    /// <summary>
    /// Geometry and attributes for one object to be written into a definition.
    /// </summary>
    private sealed class DefinitionObjectData
    {
        public DefinitionObjectData(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
    }
}
