/*
 * Defines the tower-section chain workflow. It wraps the cargo, snapshots its bottom heights,
 * inserts chains, then moves the cargo back to those heights and updates the target ids.
 */
using LanriLor.Constants;
using LanriLor.Workflows.Lashing.Steps;
using System.Collections.Generic;

namespace LanriLor.Workflows.Lashing
{
    public sealed class TowerSectionInsertChainsWorkflow : ICargoLashingWorkflow
    {
        /// <summary>
        /// The snapshot is taken after wrapping, so the restore returns each cargo to its height
        /// from just before chain insertion, not from before wrapping.
        /// </summary>
        private static readonly IReadOnlyList<ICargoLashingWorkflowStep> StepList = new ICargoLashingWorkflowStep[]
        {
            new TowerSectionWrapWithLashingStep(),
            new CaptureMinZSnapshotStep(),
            new TowerSectionInsertChainsStep(),
            new RestoreMinZFromSnapshotStep()
        };

        public string Name => "TowerSection.InsertChains";
        public CargoType CargoType => CargoType.TowerSection;
        public IReadOnlyList<ICargoLashingWorkflowStep> Steps => StepList;
    }
}
