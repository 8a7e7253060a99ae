/*
 * Records the lowest world Z of each valid target cargo instance's bounding box. It stores the
 * heights and the id list in context state under two keys that RestoreMinZFromSnapshotStep reads.
 * The workflows place it just before the step that inserts lashing parts, with the restore right
 * after that step.
 */
using LanriLor.Utilities;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanriLor.Workflows.Lashing.Steps
{
    internal sealed class CaptureMinZSnapshotStep : ICargoLashingWorkflowStep
    {
        public string Name => "CaptureMinZSnapshotStep";

        public CargoLashingStepResult Execute(CargoLashingWorkflowContext context)
        {
            if (context?.Doc == null)
            {
                return CargoLashingStepResult.Fail("Document is not available.");
            }

            // Fails when none of the target ids resolves to a live instance.
            List<InstanceObject> cargos = context.ValidateTargetInstances().ToList();
            if (cargos.Count == 0)
            {
                return CargoLashingStepResult.Fail("No cargo instances were selected for min Z snapshot capture.");
            }

            // Holds every resolved instance, including those whose box was invalid. This list can
            // therefore be longer than the snapshot; the restore keeps such ids unchanged.
            List<Guid> cargoIds = cargos.Select(cargoInstance => cargoInstance.Id).ToList();
            Dictionary<Guid, double> snapshot = CreateInstanceMinZSnapshot(cargos);
            // Stored as Dictionary<Guid, double>; the restore step reads it back as
            // IReadOnlyDictionary, which the type check in TryGetState accepts.
            context.SetState("MinZSnapshotByInstanceIdDictionary", snapshot);
            context.SetState("MinZSnapshotInstanceIds", cargoIds);
            return CargoLashingStepResult.Ok($"Captured min Z snapshot for {snapshot.Count} cargo instance(s).");
        }

        private static Dictionary<Guid, double> CreateInstanceMinZSnapshot(IEnumerable<InstanceObject> instances)
        {
            Dictionary<Guid, double> snapshot = new Dictionary<Guid, double>();
            foreach (InstanceObject instance in instances ?? Array.Empty<InstanceObject>())
            {
                if (instance == null || instance.IsDeleted || instance.Id == Guid.Empty)
                {
                    continue;
                }

                // The identity transform measures each instance where it currently sits.
                BoundingBox bbox = RhinoObjectUtils.GetWorldBoundingBox(instance, Transform.Identity);
                if (!bbox.IsValid)
                {
                    continue;
                }

                snapshot[instance.Id] = bbox.Min.Z;
            }

            return snapshot;
        }
    }
}
