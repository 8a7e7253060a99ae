/*
 * A named lashing workflow for one cargo type, exposed as a read-only list of steps.
 */
using System.Collections.Generic;
using LanriLor.Constants;

namespace LanriLor.Workflows.Lashing;

public interface ICargoLashingWorkflow
{
    string Name { get; }
    CargoType CargoType { get; }
    IReadOnlyList<ICargoLashingWorkflowStep> Steps { get; }
}
