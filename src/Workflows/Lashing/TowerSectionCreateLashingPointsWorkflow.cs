/*
 * Defines the tower-section workflow that wraps the cargo with lashing and then creates lashing
 * points. Unlike the insert workflows, it takes no min Z snapshot and does no restore around its
 * steps.
 */
using LanriLor.Constants;
using LanriLor.Workflows.Lashing.Steps;
using System.Collections.Generic;

namespace LanriLor.Workflows.Lashing
{
    public sealed class TowerSectionCreateLashingPointsWorkflow : ICargoLashingWorkflow
    {
        /// <summary>
        /// The step array is static and shared by every workflow object. Any state a step kept
        /// would carry across runs, so per-run data travels in the context.
        /// </summary>
        private static readonly IReadOnlyList<ICargoLashingWorkflowStep> StepList = new ICargoLashingWorkflowStep[]
        {
            new TowerSectionWrapWithLashingStep(),
            new TowerSectionCreateLashingPointsStep()
        };

        public string Name => "TowerSection.CreateLashingPoints";
        public CargoType CargoType => CargoType.TowerSection;
        public IReadOnlyList<ICargoLashingWorkflowStep> Steps => StepList;
    }
}
