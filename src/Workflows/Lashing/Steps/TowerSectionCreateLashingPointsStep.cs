/*
 * Regenerates lashing-point block references inside the block definitions of selected tower
 * sections. Execute validates the requested count (0, 2 or 4), resolves the lashing block
 * definition unless the count is zero, and handles each distinct definition once. For each
 * definition it finds the aft and forward OD circles, places mirrored anchor pairs at fixed angles
 * on each circle, and wraps each anchor in a transformed block reference. It then rewrites the
 * definition, keeping its other objects and replacing earlier lashing objects. Generated objects
 * carry an ObjectSourceKey user string, which is how the next run finds and removes them, so a
 * zero count only clears them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanriLor.Models.Layer;
using LanriLor.Utilities;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LanriLor.Workflows.Lashing.Steps
{
    /// <summary>
    /// Workflow step with no instance state; everything it needs comes from the context passed to
    /// Execute.
    /// </summary>
    internal sealed class TowerSectionCreateLashingPointsStep : ICargoLashingWorkflowStep
    {
        private const string PointNamePrefix = "LashingPoint_";
        private const string BlockNamePrefix = "LashingBlock_";
        private const int ZeroLashingPoints = 0;
        private const int TwoLashingPoints = 2;
        private const int FourLashingPoints = 4;
        /// <summary>
        /// Besides the required number of OD circles, this value is the modulo that marks every
        /// second anchor as the mirrored one.
        /// </summary>
        private const int RequiredFaceCircleCount = 2;
        /// <summary>
        /// Half of this span (20 units) is the X offset between an anchor point and the origin of
        /// its lashing block.
        /// </summary>
        private const double TowerLashingXSpan = 40.0;

        /// <summary>
        /// Each angle gives one anchor pair on a face circle, one point per suffix, so two lashings
        /// make 2 blocks per face and 4 per definition.
        /// </summary>
        private static readonly (double Angle, string[] Suffixes)[] TwoLashingAngleSets =
        {
            (45.0, new[] { "a", "b" })
        };

        /// <summary>
        /// The 55 degree pair adds suffixes c and d, making 4 blocks per face and 8 per definition.
        /// </summary>
        private static readonly (double Angle, string[] Suffixes)[] FourLashingAngleSets =
        {
            (45.0, new[] { "a", "b" }),
            (55.0, new[] { "c", "d" })
        };

        public string Name => "CreateLashingPointsStep";

        /// <summary>
        /// Definitions are modified one at a time, so if a later definition fails, earlier ones
        /// keep their new geometry and the step still reports failure.
        /// </summary>
        public CargoLashingStepResult Execute(CargoLashingWorkflowContext context)
        {
            if (context?.Doc == null)
            {
                return CargoLashingStepResult.Fail("Document is not available.");
            }

            var towerInstances = ResolveTowerInstances(context);
            if (towerInstances.Count == 0)
            {
                return CargoLashingStepResult.Fail("No tower section instances were selected for lashing point creation.");
            }

            // Whatever this yields is checked by IsSupportedLashingCount before any geometry is
            // touched.
            context.TryGetState("SelectedLashingNumber", out int selectedLashingNumber);
            var layerContext = context.LayerContext;

            if (!IsSupportedLashingCount(selectedLashingNumber))
            {
                return CargoLashingStepResult.Fail(
                    $"Invalid lashing point count '{selectedLashingNumber}'. Only {ZeroLashingPoints}, {TwoLashingPoints} or {FourLashingPoints} are supported.");
            }

            // With zero lashings the block lookup is skipped and each definition is rewritten with
            // only its non-lashing objects.
            var clearOnly = selectedLashingNumber == ZeroLashingPoints;

            // Stays null when clearing; it is only dereferenced while building blocks, which a
            // zero count never reaches.
            InstanceDefinition lashingBlockDefinition = null;
            string blockResolveError;
            if (!clearOnly &&
                !StepHelperUtils.TryResolveLashingBlockDefinition(
                context.Doc,
                "Lashing",
                "TowerLashingPoints",
                "TowerLashingPoints.3dm",
                layerContext,
                out lashingBlockDefinition,
                out blockResolveError))
            {
                return CargoLashingStepResult.Fail(blockResolveError);
            }

            // Several selected instances can share one definition; keying on the definition index
            // rewrites each definition once, so the counts report definitions rather than
            // instances.
            var processedDefinitions = new HashSet<int>();
            var processedTowerCount = 0;
            var insertedLashingBlockCount = 0;

            foreach (var towerInstance in towerInstances)
            {
                var definition = towerInstance.InstanceDefinition;
                // Instances without a definition are skipped and not counted as processed.
                if (definition == null)
                {
                    continue;
                }

                if (!processedDefinitions.Add(definition.Index))
                {
                    continue;
                }

                var result = UpsertLashingPointsOnDefinition(context.Doc, definition, layerContext, selectedLashingNumber, lashingBlockDefinition);
                if (!result.Success)
                {
                    return CargoLashingStepResult.Fail($"Tower definition '{definition.Name}': {result.ErrorMessage}");
                }

                processedTowerCount++;
                insertedLashingBlockCount += result.LashingBlockCount;
            }

            if (clearOnly)
            {
                return CargoLashingStepResult.Ok($"Cleared lashing points for {processedTowerCount} tower definition(s).");
            }

            return CargoLashingStepResult.Ok($"Created/updated lashing points and inserted {insertedLashingBlockCount} lashing block(s) for {processedTowerCount} tower definition(s).");
        }

        private static List<InstanceObject> ResolveTowerInstances(CargoLashingWorkflowContext context)
        {
            // Only targets that StepHelperUtils recognises as tower sections are kept, so other
            // selected blocks are ignored rather than reported as errors.
            return context.ValidateTargetInstances()
                .Where(item => StepHelperUtils.IsTowerSection(context.Doc, item))
                .ToList();
        }

        /// <summary>
        /// Builds the new lashing objects first and replaces geometry only after they exist, so a
        /// face-circle failure leaves the definition untouched. With a zero count nothing is built
        /// and the replacement only strips old lashing objects.
        /// </summary>
        private static (bool Success, string ErrorMessage, int LashingBlockCount) UpsertLashingPointsOnDefinition(
            RhinoDoc doc,
            InstanceDefinition definition,
            LashingContext layerContext,
            int selectedLashingNumber,
            InstanceDefinition lashingBlockDefinition)
        {
            var addedObjects = new List<DefinitionObjectData>();
            var insertedLashingBlockCount = 0;

            if (selectedLashingNumber != ZeroLashingPoints)
            {
                // Returns null unless exactly two named OD circles are found.
                var towerFaceCircles = FindTowerFaceCircles(definition);
                if (towerFaceCircles == null || towerFaceCircles.Count == 0)
                {
                    return (false, "Could not find valid OD circles to place lashing points.", 0);
                }

                // The average is taken over exactly two circles, since FindTowerFaceCircles
                // returns null unless it finds that many.
                var towerFaceMiddleX = towerFaceCircles.Average(face => face.Circle.Center.X);
                // Uses one lean angle for both faces, taken from the first circle that carries
                // one; aft sorts first.
                var leanAngle = ResolveTowerLeanAngle(towerFaceCircles);
                // The aft flag comes from X position, not from the name: with centres at X=0 and
                // X=100 the middle is 50, so only the X=0 circle gets true.
                for (var i = 0; i < towerFaceCircles.Count; i++)
                {
                    var face = towerFaceCircles[i];
                    var faceSuffixName = BuildFaceSuffix(face, i);
                    addedObjects.AddRange(BuildLashingGeometryForSurfaces(
                        face.Circle,
                        towerFaceMiddleX > face.Circle.Center.X,
                        leanAngle,
                        layerContext,
                        selectedLashingNumber,
                        lashingBlockDefinition,
                        faceSuffixName,
                        out var insertedForFace));
                    insertedLashingBlockCount += insertedForFace;
                }

                // Empty only when both circles were rejected as degenerate by
                // TryBuildAnchorPoints.
                if (addedObjects.Count == 0)
                {
                    return (false, "No lashing points were generated from tower geometry.", 0);
                }
            }

            if (!TryReplaceDefinitionGeometry(doc, definition, addedObjects, out var replaceError))
            {
                return (false, replaceError, 0);
            }

            return (true, null, insertedLashingBlockCount);
        }

        /// <summary>
        /// Circles returned by FindTowerFaceCircles always map to aft_ or fwd_; the face1_/face2_
        /// form applies only to an unrecognised name.
        /// </summary>
        private static string BuildFaceSuffix(NamedCircle circle, int faceIndex)
        {
            return ResolveTowerFaceSuffix(circle?.Name) ?? $"face{faceIndex + 1}_";
        }

        private static bool IsSupportedLashingCount(int selectedLashingNumber)
        {
            return selectedLashingNumber == ZeroLashingPoints
                || selectedLashingNumber == TwoLashingPoints
                || selectedLashingNumber == FourLashingPoints;
        }

        private static IReadOnlyList<DefinitionObjectData> BuildLashingGeometryForSurfaces(
            Circle circle,
            bool isAftCircle,
            double leanAngleRad,
            LashingContext layerContext,
            int selectedLashingNumber,
            InstanceDefinition lashingBlockDefinition,
            string faceSuffixName,
            out int insertedBlockCount)
        {
            insertedBlockCount = 0;
            // Any count other than four takes the single 45 degree set; zero never reaches this
            // method.
            var angleSets = selectedLashingNumber == FourLashingPoints ? FourLashingAngleSets : TwoLashingAngleSets;
            var points = new List<DefinitionObjectData>(angleSets.Sum(set => set.Suffixes.Length * RequiredFaceCircleCount));
            foreach (var (angle, suffixes) in angleSets)
            {
                insertedBlockCount += AddPointsAndLashingBlocksForAngle(
                    circle,
                    isAftCircle,
                    angle,
                    suffixes,
                    faceSuffixName,
                    leanAngleRad,
                    layerContext,
                    lashingBlockDefinition,
                    points);
            }

            return points;
        }

        /// <summary>
        /// Returns the number of blocks appended to the collector, 0 when the circle cannot give
        /// anchors.
        /// </summary>
        private static int AddPointsAndLashingBlocksForAngle(
            Circle circle,
            bool isAftCircle,
            double angleDeg,
            IReadOnlyList<string> suffixes,
            string faceSuffixName,
            double leanAngleRad,
            LashingContext layerContext,
            InstanceDefinition lashingBlockDefinition,
            ICollection<DefinitionObjectData> collector)
        {
            if (!TryBuildAnchorPoints(circle, angleDeg, out var anchorPoints))
            {
                return 0;
            }

            // Both anchor lists and suffix arrays hold two entries, so this is normally 2.
            var pairCount = Math.Min(anchorPoints.Count, suffixes.Count);
            for (int pointIndex = 0; pointIndex < pairCount; pointIndex++)
            {
                // For the aft face and suffix a, the final object name is
                // LashingBlock_LashingPoint_aft_a.
                var pointName = faceSuffixName + suffixes[pointIndex];
                var worldPoint = anchorPoints[pointIndex];
                // Index 1 is the anchor at negative plane X, so the second block of each pair is
                // mirrored to match.
                var isMirroredAnchor = (pointIndex % RequiredFaceCircleCount) == 1;
                collector.Add(CreateLashingBlockDefinitionObject(
                    worldPoint,
                    isAftCircle,
                    BlockNamePrefix + PointNamePrefix + pointName,
                    layerContext.LashingSystem,
                    lashingBlockDefinition,
                    leanAngleRad,
                    isMirroredAnchor));
            }

            return pairCount;
        }

        /// <summary>
        /// Builds the block transform as translation, then optional mirror, then lean rotation;
        /// each step is left-multiplied, so the translation is applied to the block first.
        /// </summary>
        private static DefinitionObjectData CreateLashingBlockDefinitionObject(
            Point3d location,
            bool isAftCircle,
            string name,
            int lashingSystemLayerIndex,
            InstanceDefinition lashingBlockDefinition,
            double leanAngleRad,
            bool isMirroredAnchor)
        {
            var attributes = CreateManagedObjectAttributes(name, lashingSystemLayerIndex);
            // Point minus point gives the translation vector: an aft anchor at (10,5,30) moves the
            // block origin to (30,5,30), and a forward one to (-10,5,30).
            var blockLocalTransform = isAftCircle
                ? Transform.Translation(location - new Point3d(-TowerLashingXSpan / 2, 0.0, 0.0))
                : Transform.Translation(location - new Point3d(TowerLashingXSpan / 2, 0.0, 0.0));

            if (isMirroredAnchor)
            {
                // The mirror plane passes through the anchor with world Y as its normal, so Y is
                // flipped about the anchor while the X offset is kept.
                var mirrorPlane = new Plane(location, Vector3d.YAxis);
                blockLocalTransform = Transform.Mirror(mirrorPlane) * blockLocalTransform;
            }

            // Rotates about a world Y axis through the anchor; a zero angle gives the identity and
            // the multiplication is skipped.
            var leanRotation = Transform.Rotation(leanAngleRad, Vector3d.YAxis, location);
            if (leanRotation.IsValid && !leanRotation.IsIdentity)
            {
                blockLocalTransform = leanRotation * blockLocalTransform;
            }

            return new DefinitionObjectData(
                new InstanceReferenceGeometry(lashingBlockDefinition.Id, blockLocalTransform),
                attributes);
        }

        /// <summary>
        /// The ObjectSourceKey tag written here is the only marker IsLashingObject checks, so
        /// changing either string breaks clearing of older points.
        /// </summary>
        private static ObjectAttributes CreateManagedObjectAttributes(
            string name,
            int lashingLayerIndex)
        {
            var attributes = new ObjectAttributes
            {
                Name = name
            };

            // A negative index leaves the default layer from new ObjectAttributes.
            if (lashingLayerIndex >= 0)
            {
                attributes.LayerIndex = lashingLayerIndex;
            }

            attributes.SetUserString("ObjectSourceKey", "CreateLashingPointsStep");

            return attributes;
        }

        /// <summary>
        /// Anchors lie at the given angle in the circle's own plane, symmetric about its Y axis.
        /// For radius 100 at 45 degrees they are (70.71, 70.71) and (-70.71, 70.71); at 55 degrees
        /// they are (57.36, 81.92) and (-57.36, 81.92).
        /// </summary>
        private static bool TryBuildAnchorPoints(
            Circle circle,
            double angleDeg,
            out IReadOnlyList<Point3d> anchorPoints)
        {
            // Set before any early return so callers always receive a non-null list.
            anchorPoints = Array.Empty<Point3d>();
            if (!circle.IsValid)
            {
                return false;
            }

            var plane = circle.Plane;
            if (!plane.IsValid)
            {
                return false;
            }

            // Radii at or below RhinoMath.ZeroTolerance count as degenerate, so no anchors are
            // built and the face adds no blocks rather than stacking them all on the centre.
            if (circle.Radius <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            var angleRad = RhinoMath.ToRadians(angleDeg);
            var radius = circle.Radius;
            var x = radius * Math.Cos(angleRad);
            var y = radius * Math.Sin(angleRad);

            var p0 = plane.PointAt(x, y, 0.0);
            var p1 = plane.PointAt(-x, y, 0.0);

            anchorPoints = new[] { p0, p1 };
            return true;
        }

        /// <summary>
        /// A missing or unparsed angle on both circles gives 0, which disables the rotation in
        /// CreateLashingBlockDefinitionObject.
        /// </summary>
        private static double ResolveTowerLeanAngle(IReadOnlyList<NamedCircle> faceCircles)
        {
            if (faceCircles == null)
            {
                return 0.0;
            }

            foreach (var circle in faceCircles)
            {
                if (circle != null && circle.HasLeanAngle)
                {
                    return circle.LeanAngleRadians;
                }
            }
            return 0.0;
        }

        /// <summary>
        /// Gathers circles from this definition and from nested MainCargoGeometry blocks, keeps
        /// only those named AftOD or FwdOD, and requires exactly two of them.
        /// </summary>
        private static List<NamedCircle> FindTowerFaceCircles(InstanceDefinition definition)
        {
            var found = new List<NamedCircle>();
            CollectCirclesFromBlockDefinition(definition, Transform.Identity, found);

            // Names match case-insensitively, and the sort puts AftOD first so face index 0 is
            // aft.
            var relevant = found
                .Where(c => ResolveTowerFaceSuffix(c.Name) != null)
                .OrderBy(c => ResolveTowerFaceSortOrder(c.Name))
                .ToList();

            if (relevant.Count != RequiredFaceCircleCount)
            {
                return null;
            }

            return relevant;
        }

        private static string ResolveTowerFaceSuffix(string circleName)
        {
            if (string.Equals(circleName, "AftOD", StringComparison.OrdinalIgnoreCase))
            {
                return "aft_";
            }

            if (string.Equals(circleName, "FwdOD", StringComparison.OrdinalIgnoreCase))
            {
                return "fwd_";
            }

            return null;
        }

        private static int ResolveTowerFaceSortOrder(string circleName)
        {
            return string.Equals(circleName, "AftOD", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
        }

        /// <summary>
        /// Recurses with the accumulated transform so every circle ends up in the outer
        /// definition's coordinates.
        /// </summary>
        private static void CollectCirclesFromBlockDefinition(InstanceDefinition definition, Transform transform, ICollection<NamedCircle> circles)
        {
            if (definition == null)
            {
                return;
            }

            foreach (var rhinoObject in definition.GetObjects() ?? Array.Empty<RhinoObject>())
            {
                if (rhinoObject is null)
                {
                    continue;
                }

                // The attribute name wins over the object name, and a missing name becomes empty
                // so the later matches never see null.
                var name = rhinoObject.Attributes?.Name ?? rhinoObject.Name ?? string.Empty;

                if (rhinoObject.Geometry is Curve curve && curve.TryGetCircle(out var circle))
                {
                    circle.Transform(transform);
                    // A lean angle stored on the curve geometry takes precedence over one stored
                    // on the object attributes.
                    var leanAngleRaw = curve.GetUserString("TowerLeanAngleRad")
                        ?? rhinoObject.Attributes?.GetUserString("TowerLeanAngleRad");
                    var hasLeanAngle = TryParseLeanAngle(leanAngleRaw, out var leanAngle);
                    circles.Add(new NamedCircle(circle, name, leanAngle, hasLeanAngle));
                }

                // Recursion goes only into instances named exactly MainCargoGeometry (ordinal,
                // case-sensitive), unlike the case-insensitive OD name match.
                if (rhinoObject is InstanceObject nestedInstance
                    && nestedInstance.InstanceDefinition != null
                    && "MainCargoGeometry".Equals(name))
                {
                    // The parent transform is on the left, so the nested placement is applied
                    // first and the outer one after it.
                    var nestedTransform = transform * nestedInstance.InstanceXform;
                    CollectCirclesFromBlockDefinition(nestedInstance.InstanceDefinition, nestedTransform, circles);
                }
            }
        }

        /// <summary>
        /// Blank input returns false with 0 before parsing; otherwise the stored value is passed
        /// through as radians.
        /// </summary>
        private static bool TryParseLeanAngle(string value, out double leanAngleRad)
        {
            leanAngleRad = 0.0;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return ParseUtils.TryParseDoubleInvariant(value, out leanAngleRad, NumberStyles.Float);
        }

        /// <summary>
        /// Rhino's ModifyGeometry replaces a definition's entire contents, so the full list of kept
        /// objects has to be rebuilt here, or every non-lashing object would be lost.
        /// </summary>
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

            var finalGeometry = new List<GeometryBase>();
            var finalAttributes = new List<ObjectAttributes>();

            foreach (var rhinoObject in definition.GetObjects() ?? Array.Empty<RhinoObject>())
            {
                // Objects without geometry are also dropped, so they do not survive the rewrite.
                if (rhinoObject?.Geometry == null || IsLashingObject(rhinoObject))
                {
                    continue;
                }

                // Copies are passed because the definition's current objects are replaced by the
                // ModifyGeometry call below.
                finalGeometry.Add(rhinoObject.Geometry.Duplicate());
                finalAttributes.Add(rhinoObject.Attributes?.Duplicate() ?? new ObjectAttributes());
            }

            // Geometry and attributes are added or skipped together, so the two lists stay
            // index-aligned as ModifyGeometry expects.
            foreach (var item in additions)
            {
                if (item?.Geometry == null)
                {
                    continue;
                }

                var attributes = item.Attributes?.Duplicate() ?? new ObjectAttributes();

                finalGeometry.Add(item.Geometry);
                finalAttributes.Add(attributes);
            }

            var modified = doc.InstanceDefinitions.ModifyGeometry(definition.Index, finalGeometry, finalAttributes);
            if (!modified)
            {
                error = "Failed to update block definition geometry.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Recognition relies only on the user string, compared ordinally; objects without that
        /// exact tag are kept.
        /// </summary>
        private static bool IsLashingObject(RhinoObject rhinoObject)
        {
            if (rhinoObject?.Geometry == null)
            {
                return false;
            }

            var source = rhinoObject.Attributes?.GetUserString("ObjectSourceKey");
            return "CreateLashingPointsStep".Equals(source);
        }

        /// <summary>
        /// The circle is already in outer-definition coordinates, and the name is never null.
        /// </summary>
        private sealed class NamedCircle
        {
            public NamedCircle(Circle circle, string name, double leanAngleRadians, bool hasLeanAngle)
            {
                Circle = circle;
                Name = name ?? string.Empty;
                LeanAngleRadians = leanAngleRadians;
                HasLeanAngle = hasLeanAngle;
            }

            public Circle Circle { get; }
            public string Name { get; }
            public double LeanAngleRadians { get; }
            public bool HasLeanAngle { get; }
        }

        /// <summary>
        /// Holds a block reference and its attributes until TryReplaceDefinitionGeometry appends
        /// them to the definition.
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
}
