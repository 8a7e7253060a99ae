/*
 * Maps a cargo type and workflow kind to a new workflow object. Only TowerSection has workflows,
 * covering four kinds. Any other combination yields null, which the runner reports as an
 * unconfigured workflow.
 */
using LanriLor.Constants;

namespace LanriLor.Workflows.Lashing
{
    public static class CargoLashingWorkflowFactory
    {
        public static ICargoLashingWorkflow Create(CargoType cargoType, CargoLashingWorkflowKind workflowKind)
        {
            if (cargoType == CargoType.TowerSection)
            {
                switch (workflowKind)
                {
                    case CargoLashingWorkflowKind.CreateLashingPoints:
                        return new TowerSectionCreateLashingPointsWorkflow();
                    case CargoLashingWorkflowKind.InsertHeb:
                        return new TowerSectionInsertHebWorkflow();
                    case CargoLashingWorkflowKind.InsertStopper:
                        return new TowerSectionInsertStopperWorkflow();
                    case CargoLashingWorkflowKind.InsertChains:
                        return new TowerSectionInsertChainsWorkflow();
                    default:
                        return null;
                }
            }

            // Every cargo type other than TowerSection ends up here.
            return null;
        }
    }
}
