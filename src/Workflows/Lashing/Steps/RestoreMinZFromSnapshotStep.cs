/*
 * Moves each snapshot cargo instance straight up or down so its bounding-box bottom returns to the
 * recorded Z. The target ids in the context are then replaced with the resulting ids. Both
 * snapshot keys must be present in context state, or the step fails before moving anything.
 */
using LanriLor.Utilities;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanriLor.Workflows.Lashing.Steps
{
    internal sealed class RestoreMinZFromSnapshotStep : ICargoLashingWorkflowStep
    {
        public string Name => "RestoreMinZFromSnapshotStep";

        public CargoLashingStepResult Execute(CargoLashingWorkflowContext context)
        {
            if (context?.Doc == null)
            {
                return CargoLashingStepResult.Fail("Document is not available.");
            }

            if (!context.TryGetState("MinZSnapshotByInstanceIdDictionary", out IReadOnlyDictionary<Guid, double> snapshotByInstance))
            {
                return CargoLashingStepResult.Fail("Cargo min Z snapshot is missing from workflow context.");
            }

            // An empty id list is treated the same as a missing one.
            if (!context.TryGetState("MinZSnapshotInstanceIds", out IReadOnlyList<Guid> cargoIds) || cargoIds.Count == 0)
            {
                return CargoLashingStepResult.Fail("Cargo ids for min Z restore are missing from workflow context.");
            }

            (bool success, string error, List<Guid> restoredCargoIds) =
                TryRestoreInstanceMinZFromSnapshot(context.Doc, cargoIds, snapshotByInstance);
            if (!success)
            {
                return CargoLashingStepResult.Fail(error);
            }

            // The moved objects may carry the ids returned by Transform, so later steps are
            // pointed at those ids instead of the captured ones.
            context.ReplaceTargetCargoIds(restoredCargoIds);
            return CargoLashingStepResult.Ok($"Restored min Z for {restoredCargoIds.Count} cargo instance(s).");
        }

        private static (bool Success, string Error, List<Guid> RestoredCargoIds) TryRestoreInstanceMinZFromSnapshot(
            Rhino.RhinoDoc doc,
            IEnumerable<Guid> instanceIds,
            IReadOnlyDictionary<Guid, double> snapshotByInstanceId)
        {
            List<Guid> restoredIds = new List<Guid>();
            if (doc == null)
            {
                return (false, "Document is not available.", restoredIds);
            }

            List<Guid> target = instanceIds == null
                ? new List<Guid>()
                : instanceIds.Where(id => id != Guid.Empty).Distinct().ToList();

            foreach (Guid instanceId in target)
            {
                // Ids with no snapshot entry, missing or deleted objects, invalid boxes and
                // instances already at height are all kept unchanged, so no id drops out of the
                // list.
                if (!snapshotByInstanceId.TryGetValue(instanceId, out double originalMinZ))
                {
                    restoredIds.Add(instanceId);
                    continue;
                }

                if (!(doc.Objects.FindId(instanceId) is InstanceObject currentInstance) || currentInstance.IsDeleted)
                {
                    restoredIds.Add(instanceId);
                    continue;
                }

                BoundingBox currentBBox = RhinoObjectUtils.GetWorldBoundingBox(currentInstance, Transform.Identity);
                if (!currentBBox.IsValid)
                {
                    restoredIds.Add(instanceId);
                    continue;
                }

                // Positive moves up and negative moves down; recorded 0.0 with a current bottom of
                // 0.25 gives -0.25, a shift down by 0.25.
                double deltaZ = originalMinZ - currentBBox.Min.Z;
                // Differences within ZeroTolerance are treated as already level, which avoids a
                // needless transform.
                if (Math.Abs(deltaZ) <= Rhino.RhinoMath.ZeroTolerance)
                {
                    restoredIds.Add(instanceId);
                    continue;
                }

                // Passing true replaces the original object with the moved one instead of leaving
                // a copy behind.
                Guid transformedId = doc.Objects.Transform(
                    currentInstance,
                    Transform.Translation(0.0, 0.0, deltaZ),
                    true);
                if (transformedId == Guid.Empty)
                {
                    // Returns at the first failed move with an empty list. Instances moved before
                    // it stay moved, within the runner's undo record.
                    return (false, $"Failed to restore min Z height for cargo instance '{instanceId}'.", new List<Guid>());
                }

                restoredIds.Add(transformedId);
            }

            return (true, null, restoredIds);
        }
    }
}
