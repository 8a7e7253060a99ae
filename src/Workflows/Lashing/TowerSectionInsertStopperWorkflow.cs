/*
 * Defines the tower-section stopper workflow. It wraps the cargo, snapshots its bottom heights,
 * inserts stoppers, then moves each cargo back to its recorded height.
 */
using LanriLor.Constants;
using LanriLor.Workflows.Lashing.Steps;
using System.Collections.Generic;

namespace LanriLor.Workflows.Lashing
{
    public sealed class TowerSectionInsertStopperWorkflow : ICargoLashingWorkflow
    {
        /// <summary>
        /// The order matters: the restore reads the two state keys written by the capture step, so
        /// the restore must come after the capture.
        /// </summary>
        private static readonly IReadOnlyList<ICargoLashingWorkflowStep> StepList = new ICargoLashingWorkflowStep[]
        {
            new TowerSectionWrapWithLashingStep(),
            new CaptureMinZSnapshotStep(),
            new TowerSectionInsertStopperStep(),
            new RestoreMinZFromSnapshotStep()
        };

        public string Name => "TowerSection.InsertStopper";
        public CargoType CargoType => CargoType.TowerSection;
        public IReadOnlyList<ICargoLashingWorkflowStep> Steps => StepList;
    }
}
