/*
 * Defines the tower-section HEB workflow. It wraps the cargo, records each instance's bottom
 * height, inserts the HEB parts, then restores those heights and refreshes the target ids.
 */
using LanriLor.Constants;
using LanriLor.Workflows.Lashing.Steps;
using System.Collections.Generic;

namespace LanriLor.Workflows.Lashing
{
    public sealed class TowerSectionInsertHebWorkflow : ICargoLashingWorkflow
    {
        /// <summary>
        /// Capture and restore bracket only the insert step, so only a height change made by
        /// inserting HEB parts is undone.
        /// </summary>
        private static readonly IReadOnlyList<ICargoLashingWorkflowStep> StepList = new ICargoLashingWorkflowStep[]
        {
            new TowerSectionWrapWithLashingStep(),
            new CaptureMinZSnapshotStep(),
            new TowerSectionInsertHebStep(),
            new RestoreMinZFromSnapshotStep()
        };

        public string Name => "TowerSection.InsertHeb";
        public CargoType CargoType => CargoType.TowerSection;
        public IReadOnlyList<ICargoLashingWorkflowStep> Steps => StepList;
    }
}
