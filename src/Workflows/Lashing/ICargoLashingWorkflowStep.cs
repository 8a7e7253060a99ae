/*
 * One named lashing step that acts on a shared context and returns a result.
 */
namespace LanriLor.Workflows.Lashing;

public interface ICargoLashingWorkflowStep
{
    string Name { get; }
    CargoLashingStepResult Execute(CargoLashingWorkflowContext context);
}
