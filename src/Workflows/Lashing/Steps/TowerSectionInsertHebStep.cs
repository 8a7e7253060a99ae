/*
 * Places HEB block references under the frames of selected tower section block definitions, or
 * removes them again. Execute reads the chosen HEB option and per-side quantity from workflow
 * state. A quantity of 0, or no stored quantity, selects clearing; 2 to 9 selects placement. Frame
 * boxes named FrameAft/FrameFwd are gathered through nested MainCargoGeometry instances, Y
 * positions are computed per frame, and each distinct tower definition is rewritten. The rewrite
 * keeps every untagged object and drops objects tagged with ObjectSourceKey "InsertHebStep", so
 * reruns replace earlier HEB blocks instead of adding to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using LanriLor.Utilities;
using LanriLor.Workflows.Lashing;

namespace LanriLor.Workflows.Lashing.Steps;

/// <summary>
/// Applies HEB insertion on target tower section definitions.
/// </summary>
internal sealed class TowerSectionInsertHebStep : ICargoLashingWorkflowStep
{
    /// <summary>
    /// Quantity value that switches the step into clear mode instead of placement.
    /// </summary>
    private const int ZeroHebQuantityPerSide = 0;
    /// <summary>
    /// Vertical clearance left between the top of each HEB block and the bottom of its frame.
    /// </summary>
    private const double GapZ = 0.1;
    /// <summary>
    /// Gap along Y between neighbouring HEB blocks inside one group.
    /// </summary>
    private const double InnerGapY = 15.0;
    /// <summary>
    /// Gap along Y between a frame's outer edge and the outermost HEB block of an edge group.
    /// </summary>
    private const double EdgeGapY = 5.0;
    /// <summary>
    /// Inclusive bounds for a placement quantity; 1, negatives and values above 9 are rejected,
    /// while 0 means clear.
    /// </summary>
    private const int MinHebQuantityPerSide = 2;
    private const int MaxHebQuantityPerSide = 9;

    public string Name => "InsertHebStep";

    public CargoLashingStepResult Execute(CargoLashingWorkflowContext context)
    {
        if (context?.Doc == null)
        {
            return CargoLashingStepResult.Fail("Document is not available.");
        }

        List<InstanceObject> towers = ResolveTowerInstances(context);
        if (towers.Count == 0)
        {
            return CargoLashingStepResult.Fail("No tower section instances were selected for HEB insertion.");
        }

        // The return value is ignored, so the option may stay null; it is validated only on the
        // placement path, which lets clearing work without any option selected.
        context.TryGetState("SelectedHebOption", out Models.Lashing.HebOptionItem selectedHebOption);
        int qtyPerSide = ResolveHebQuantityPerSide(context);
        bool clearHeb = qtyPerSide == ZeroHebQuantityPerSide;
        // Checked only when not clearing, because 0 lies outside the 2 to 9 range but is a valid
        // request.
        if (!clearHeb && (qtyPerSide < MinHebQuantityPerSide || qtyPerSide > MaxHebQuantityPerSide))
        {
            return CargoLashingStepResult.Fail("HEB quantity invalid.");
        }

        bool applySucceeded;
        string applyError;
        int affectedTowers;
        int insertedOrUpdatedHebObjects;

        if (clearHeb)
        {
            (applySucceeded, applyError, affectedTowers, insertedOrUpdatedHebObjects) =
                ClearHebOnTowerDefinitions(context.Doc, towers);
        }
        else
        {
            // Both the block name and the file name are needed to resolve the definition further
            // down.
            if (selectedHebOption == null ||
                string.IsNullOrEmpty(selectedHebOption.BlockName) ||
                string.IsNullOrEmpty(selectedHebOption.BlockFileName))
            {
                return CargoLashingStepResult.Fail("Selected HEB option is missing configuration.");
            }

            // Resolves the HEB definition and its bounding box once, before any tower is changed,
            // so a bad option leaves every tower untouched.
            if (!TryResolveHebDefinition(
                    context,
                    selectedHebOption,
                    out InstanceDefinition hebDefinition,
                    out BoundingBox hebBox,
                    out string hebError))
            {
                return CargoLashingStepResult.Fail(hebError);
            }

            (applySucceeded, applyError, affectedTowers, insertedOrUpdatedHebObjects) =
                ApplyHebOnTowerDefinitions(context.Doc, towers, context.LayerContext, hebDefinition, hebBox, qtyPerSide);
        }

        if (!applySucceeded)
        {
            return CargoLashingStepResult.Fail(applyError);
        }

        if (clearHeb)
        {
            return CargoLashingStepResult.Ok($"Cleared HEB object(s) on {affectedTowers} tower definition(s).");
        }

        return CargoLashingStepResult.Ok(
            $"Inserted {insertedOrUpdatedHebObjects} HEB block(s) on {affectedTowers} tower definition(s).");
    }

    private static List<InstanceObject> ResolveTowerInstances(CargoLashingWorkflowContext context)
    {
        // Keeps only the targets that StepHelperUtils reports as tower sections; other selected
        // instances are silently skipped.
        return context.ValidateTargetInstances()
            .Where(item => StepHelperUtils.IsTowerSection(context.Doc, item))
            .ToList();
    }

    private static int ResolveHebQuantityPerSide(CargoLashingWorkflowContext context)
    {
        // A missing quantity maps to 0, which the caller treats as a clear request.
        if (!context.TryGetState("SelectedHebQuantityPerSide", out int configuredQty))
        {
            return ZeroHebQuantityPerSide;
        }

        return configuredQty;
    }

    private static bool TryResolveHebDefinition(
        CargoLashingWorkflowContext context,
        Models.Lashing.HebOptionItem selectedHebOption,
        out InstanceDefinition hebDefinition,
        out BoundingBox hebBox,
        out string error)
    {
        hebDefinition = null;
        hebBox = BoundingBox.Empty;
        error = null;

        // Names are trimmed here, so whitespace-only values fail with a specific message even
        // though the caller's IsNullOrEmpty check let them through.
        string hebDefinitionName = selectedHebOption.BlockName?.Trim() ?? string.Empty;
        string hebFileName = selectedHebOption.BlockFileName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(hebDefinitionName))
        {
            error = "HEB block name is missing.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(hebFileName))
        {
            error = "HEB block file name is missing.";
            return false;
        }

        if (!StepHelperUtils.TryResolveLashingBlockDefinition(
                context.Doc,
                "Lashing/Heb",
                hebDefinitionName,
                hebFileName,
                context.LayerContext,
                out hebDefinition,
                out string hebLoadError))
        {
            error = hebLoadError;
            return false;
        }

        // The box of the HEB definition supplies the width, centre and top Z that the placement
        // transforms are computed from.
        hebBox = BlockUtils.GetBoundingBoxBlockDefinition(hebDefinition, true);
        if (!hebBox.IsValid)
        {
            error = $"Invalid bounding box for HEB block '{hebDefinition.Name}'.";
            return false;
        }

        return true;
    }

    private static (bool success, string error, int affectedTowers, int insertedOrUpdatedHebObjects) ApplyHebOnTowerDefinitions(
        RhinoDoc doc,
        IReadOnlyList<InstanceObject> towers,
        Models.Layer.LashingContext layerContext,
        InstanceDefinition hebDefinition,
        BoundingBox hebBox,
        int qtyPerSide)
    {
        // Several selected instances may share one definition; the index set makes each definition
        // be rewritten only once, so affectedTowers counts definitions, not instances.
        var processedDefinitionIndices = new HashSet<int>();
        int affectedTowers = 0;
        int totalHebPlacements = 0;

        foreach (InstanceObject towerInstance in towers)
        {
            InstanceDefinition towerDefinition = towerInstance.InstanceDefinition;
            if (towerDefinition == null)
            {
                continue;
            }

            if (!processedDefinitionIndices.Add(towerDefinition.Index))
            {
                continue;
            }

            var (upsertSucceeded, upsertError, placementsCount) = UpsertHebOnDefinition(
                doc,
                towerDefinition,
                layerContext,
                hebDefinition,
                hebBox,
                qtyPerSide);

            if (!upsertSucceeded)
            {
                // Stops at the first failing definition and reports zero counts, although
                // definitions handled earlier in the loop have already been rewritten.
                return (
                    false,
                    $"Tower definition '{towerDefinition.Name}': {upsertError}",
                    0,
                    0);
            }

            affectedTowers++;
            totalHebPlacements += placementsCount;
        }

        return (true, null, affectedTowers, totalHebPlacements);
    }

    private static (bool success, string error, int affectedTowers, int insertedOrUpdatedHebObjects) ClearHebOnTowerDefinitions(
        RhinoDoc doc,
        IReadOnlyList<InstanceObject> towers)
    {
        var processedDefinitionIndices = new HashSet<int>();
        int affectedTowers = 0;

        foreach (InstanceObject towerInstance in towers)
        {
            InstanceDefinition towerDefinition = towerInstance.InstanceDefinition;
            if (towerDefinition == null)
            {
                continue;
            }

            if (!processedDefinitionIndices.Add(towerDefinition.Index))
            {
                continue;
            }

            // Passing no additions makes the rewrite keep only the untagged objects, which removes
            // every HEB block from the definition.
            if (!TryReplaceDefinitionGeometry(
                    doc,
                    towerDefinition,
                    Array.Empty<DefinitionObjectData>(),
                    out string clearError))
            {
                return (false, $"Tower definition '{towerDefinition.Name}': {clearError}", 0, 0);
            }

            affectedTowers++;
        }

        return (true, null, affectedTowers, 0);
    }

    private static (bool success, string error, int placementsCount) UpsertHebOnDefinition(
        RhinoDoc doc,
        InstanceDefinition definition,
        Models.Layer.LashingContext layerContext,
        InstanceDefinition hebDefinition,
        BoundingBox hebDefinitionBox,
        int qtyPerSide)
    {
        var frames = new List<FrameInfo>();
        // Starting from identity keeps frame boxes in the tower definition's own coordinates, the
        // same space the new references are placed in.
        CollectFramesRecursive(definition, Transform.Identity, frames);
        if (frames.Count == 0)
        {
            return (false, "Could not find frame geometry to place HEB blocks.", 0);
        }

        // Width is measured along Y because the blocks are spread across the frame along Y.
        double hebWidth = hebDefinitionBox.Max.Y - hebDefinitionBox.Min.Y;
        Point3d hebCenter = hebDefinitionBox.Center;
        double hebTopZ = hebDefinitionBox.Max.Z;

        if (hebWidth <= RhinoMath.ZeroTolerance)
        {
            return (false, "HEB block width is invalid.", 0);
        }

        List<DefinitionObjectData> additions = BuildHebAdditions(
            frames,
            qtyPerSide,
            hebWidth,
            hebCenter,
            hebTopZ,
            hebDefinition,
            layerContext.LashingSystem);
        if (!TryReplaceDefinitionGeometry(doc, definition, additions, out string replaceError))
        {
            return (false, replaceError, 0);
        }

        // The count is the number of references actually built, which is 0 for a frame whose box
        // is invalid or for a quantity with no group layout.
        return (true, null, additions.Count);
    }

    private static List<DefinitionObjectData> BuildHebAdditions(
        IReadOnlyList<FrameInfo> frames,
        int qtyPerSide,
        double hebWidth,
        Point3d hebCenter,
        double hebTopZ,
        InstanceDefinition hebDefinition,
        int lashingSystemLayerIndex)
    {
        var additions = new List<DefinitionObjectData>();
        // The counter runs across all frames of this definition, so names stay distinct; for two
        // frames with quantity 2 the names are HEB_FrameAft_1, HEB_FrameAft_2, HEB_FrameFwd_3 and
        // HEB_FrameFwd_4.
        int globalInstanceIndex = 0;

        foreach (FrameInfo frame in frames)
        {
            BoundingBox box = frame.BBox;
            if (!box.IsValid)
            {
                continue;
            }

            var yPositions = BuildHebPlacementYPositions(
                box,
                qtyPerSide,
                hebWidth,
                InnerGapY,
                EdgeGapY);

            foreach (double medianY in yPositions)
            {
                // X is centred on the frame and Z puts the HEB top GapZ below the frame bottom:
                // with frame Min.Z 0 and hebTopZ 30, the Z shift is -30.1, moving the top from 30
                // to -0.1.
                double medianX = box.Center.X;
                double medianZ = box.Min.Z - GapZ;

                // The offsets move the HEB box centre to (medianX, medianY) in X and Y and its top
                // face to medianZ, so the block's own origin does not matter.
                Transform translation = Transform.Translation(
                    medianX - hebCenter.X,
                    medianY - hebCenter.Y,
                    medianZ - hebTopZ);

                globalInstanceIndex++;
                additions.Add(CreateHebDefinitionObject(
                    hebDefinition,
                    translation,
                    $"HEB_{frame.Name}_{globalInstanceIndex}",
                    lashingSystemLayerIndex));
            }
        }

        return additions;
    }

    private static DefinitionObjectData CreateHebDefinitionObject(
        InstanceDefinition hebDefinition,
        Transform translationTransform,
        string name,
        int layerIndex)
    {
        // A negative layer index leaves the attributes' default layer in place.
        var attributes = new ObjectAttributes { Name = name };
        if (layerIndex >= 0)
        {
            attributes.LayerIndex = layerIndex;
        }
        // This tag is what IsHebObject looks for, so later runs can find and replace these
        // references.
        attributes.SetUserString("ObjectSourceKey", "InsertHebStep");

        return new DefinitionObjectData(
            new InstanceReferenceGeometry(hebDefinition.Id, translationTransform),
            attributes);
    }

    private static bool TryReplaceDefinitionGeometry(
        RhinoDoc doc,
        InstanceDefinition definition,
        IReadOnlyList<DefinitionObjectData> additions,
        out string error)
    {
        error = null;
        if (doc == null || definition == null)
        {
            error = "Document or definition is invalid.";
            return false;
        }

        List<GeometryBase> geometries = new List<GeometryBase>();
        List<ObjectAttributes> attributes = new List<ObjectAttributes>();

        // ModifyGeometry replaces the whole content of the definition, so every object to keep is
        // copied into the new lists first.
        RhinoObject[] existingObjects = definition.GetObjects() ?? Array.Empty<RhinoObject>();
        foreach (RhinoObject rhinoObject in existingObjects)
        {
            if (rhinoObject?.Geometry == null)
            {
                continue;
            }

            if (IsHebObject(rhinoObject))
            {
                continue;
            }

            // Geometry and attributes are duplicated so that the new definition content does not
            // hold the objects that are being replaced.
            geometries.Add(rhinoObject.Geometry.Duplicate());
            attributes.Add(rhinoObject.Attributes?.Duplicate() ?? new ObjectAttributes());
        }

        foreach (DefinitionObjectData item in additions ?? Array.Empty<DefinitionObjectData>())
        {
            if (item?.Geometry != null)
            {
                geometries.Add(item.Geometry);
                // The two lists are filled in step so that each geometry lines up with its
                // attributes by position.
                attributes.Add(item.Attributes?.Duplicate() ?? new ObjectAttributes());
            }
        }

        if (!doc.InstanceDefinitions.ModifyGeometry(definition.Index, geometries, attributes))
        {
            error = "Failed to update block definition geometry.";
            return false;
        }

        return true;
    }

    private static bool IsHebObject(RhinoObject rhinoObject)
    {
        if (rhinoObject?.Geometry == null)
        {
            return false;
        }

        string sourceKey = rhinoObject.Attributes?.GetUserString("ObjectSourceKey");
        // Ordinal comparison means only the exact tag written by CreateHebDefinitionObject counts
        // as an HEB object.
        return "InsertHebStep".Equals(sourceKey, StringComparison.Ordinal);
    }

    private static void CollectFramesRecursive(
        InstanceDefinition towerInstanceDefinition,
        Transform transform,
        ICollection<FrameInfo> frames,
        HashSet<int> visited = null)
    {
        if (towerInstanceDefinition == null || frames == null)
        {
            return;
        }

        // The visited set holds the definitions on the current branch and stops recursion through
        // self-referencing blocks.
        visited ??= new HashSet<int>();
        if (!visited.Add(towerInstanceDefinition.Index))
        {
            return;
        }

        RhinoObject[] rhinoObjects = towerInstanceDefinition.GetObjects() ?? Array.Empty<RhinoObject>();

        foreach (RhinoObject rhinoObject in rhinoObjects)
        {
            if (rhinoObject == null)
            {
                continue;
            }

            // Attribute names win over the object name, and a missing name becomes empty so the
            // name checks below never see null.
            string objectName = rhinoObject.Attributes?.Name ?? rhinoObject.Name ?? string.Empty;

            if (IsFrameName(objectName))
            {
                // The accumulated transform maps a nested frame into the coordinates of the
                // top-level tower definition.
                BoundingBox childBox = RhinoObjectUtils.GetWorldBoundingBox(rhinoObject, transform, false, false);
                if (childBox.IsValid)
                {
                    frames.Add(new FrameInfo(objectName, childBox));
                }
            }

            // Recursion follows only instances named exactly MainCargoGeometry, case-sensitively,
            // while frame names match in any case.
            if (rhinoObject is InstanceObject childInstance &&
                childInstance.InstanceDefinition != null &&
                "MainCargoGeometry".Equals(objectName))
            {
                // Parent transform times child transform applies the child's placement first and
                // then the parent's.
                Transform childTransform = transform * childInstance.InstanceXform;
                CollectFramesRecursive(
                    childInstance.InstanceDefinition,
                    childTransform,
                    frames,
                    new HashSet<int>(visited));
            }
        }
    }

    private static bool IsFrameName(string objectName)
    {
        return string.Equals(objectName, "FrameAft", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(objectName, "FrameFwd", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Distance rule per frame and qty:
    /// 2 -> [1,1], 3 -> [1,1,1], 4 -> [2,2], 5 -> [2,1,2],
    /// 6 -> [2,2,2], 7 -> [2,3,2], 8 -> [4,4], 9 -> [3,3,3].
    /// </summary>
    private static (int port, int central, int starboard) GetGroupSizes(int quantity)
    {
        // Unknown quantities map to no groups, which makes BuildHebPlacementYPositions return an
        // empty list.
        return quantity switch
        {
            2 => (1, 0, 1),
            3 => (1, 1, 1),
            4 => (2, 0, 2),
            5 => (2, 1, 2),
            6 => (2, 2, 2),
            7 => (2, 3, 2),
            8 => (4, 0, 4),
            9 => (3, 3, 3),
            _ => (0, 0, 0)
        };
    }

    private static List<double> BuildHebPlacementYPositions(
        BoundingBox frameBoundingBox,
        int hebCount,
        double hebWidth,
        double innerSpacing,
        double edgeSpacing)
    {
        (int port, int central, int starboard) = GetGroupSizes(hebCount);
        // An empty layout returns no positions instead of failing, so the frame simply receives no
        // blocks.
        int totalGroups = port + central + starboard;
        if (totalGroups == 0)
        {
            return new List<double>();
        }

        double yMin = frameBoundingBox.Min.Y;
        double yMax = frameBoundingBox.Max.Y;
        double centerY = frameBoundingBox.Center.Y;
        // The outermost block's centre sits half a width plus the edge gap inside the frame
        // boundary.
        double edgeInset = (hebWidth * 0.5) + edgeSpacing;

        // Each HEB within a group occupies (width + innerSpacing).
        double groupStride = hebWidth + innerSpacing;

        var positions = new List<double>(hebCount);

        void AddSymmetricGroup(ICollection<double> positions, int groupCount, double groupCenterY, double spacingY)
        {
            if (positions == null || groupCount <= 0)
            {
                return;
            }

            for (int i = 0; i < groupCount; i++)
            {
                // Offsets are centred on the group centre: a group of 3 gets -1, 0 and +1 strides,
                // and a group of 2 gets -0.5 and +0.5.
                double offset = (i - ((groupCount - 1) / 2.0)) * spacingY;
                positions.Add(groupCenterY + offset);
            }
        }

        // Port edge group (left edge). Anchor first element close to frame min boundary.
        if (port > 0)
        {
            // With yMin 0, width 30 and 2 port blocks, edgeInset is 20 and the stride is 45, so
            // the centre is 42.5 and the blocks sit at Y 20 and 65.
            double portCenterY = yMin + edgeInset + ((port - 1) * groupStride / 2.0);
            AddSymmetricGroup(positions, port, portCenterY, groupStride);
        }

        // Center group at frame Y center.
        if (central > 0)
        {
            AddSymmetricGroup(positions, central, centerY, groupStride);
        }

        // Starboard edge group.
        if (starboard > 0)
        {
            // Mirrors the port calculation from the maximum Y, so the outermost starboard block
            // sits edgeInset inside yMax.
            double starboardCenterY = yMax - edgeInset - ((starboard - 1) * groupStride / 2.0);
            AddSymmetricGroup(positions, starboard, starboardCenterY, groupStride);
        }

        // Sorting orders the positions by Y, so the instance numbers in the names rise from port
        // to starboard.
        positions.Sort();
        return positions;
    }

    /// <summary>
    /// Name and bounding box of one frame, already in the tower definition's coordinates.
    /// </summary>
    private sealed class FrameInfo
    {
        public FrameInfo(string name, BoundingBox bBox)
        {
            Name = name ?? string.Empty;
            BBox = bBox;
        }

        public string Name { get; }
        public BoundingBox BBox { get; }
    }

    /// <summary>
    /// Geometry paired with the attributes it is to be stored with when the definition is
    /// rewritten.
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
