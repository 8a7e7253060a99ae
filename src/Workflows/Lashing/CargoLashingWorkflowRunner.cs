/*
 * Runs a workflow's steps in order against one context, inside a single undo record, and stops at
 * the first failing step. A null workflow, a null context or a cargo type mismatch fails before
 * the document is touched.
 */
using LanriLor.Utilities;
using System;

namespace LanriLor.Workflows.Lashing
{
    public static class CargoLashingWorkflowRunner
    {
        public static CargoLashingStepResult Run(ICargoLashingWorkflow workflow, CargoLashingWorkflowContext context)
        {
            if (workflow == null)
            {
                return CargoLashingStepResult.Fail("Workflow is not configured.");
            }

            if (context == null)
            {
                return CargoLashingStepResult.Fail("Workflow context is not configured.");
            }

            if (workflow.CargoType != context.CargoType)
            {
                return CargoLashingStepResult.Fail(
                    $"Workflow '{workflow.Name}' expects '{workflow.CargoType}', but got '{context.CargoType}'.");
            }

            // One undo record wraps every step, so the user can undo the whole workflow at once. A
            // zero return means no record was started, which the finally block checks.
            uint undoRecord = context.Doc.BeginUndoRecord("Workflow " + workflow.Name);
            try
            {
                // A null step list counts as empty, so the workflow completes with Ok.
                foreach (ICargoLashingWorkflowStep step in workflow.Steps ?? Array.Empty<ICargoLashingWorkflowStep>())
                {
                    if (step == null)
                    {
                        continue;
                    }

                    CargoLashingStepResult stepResult;
                    try
                    {
                        // A step returning null is turned into a failure instead of causing a null
                        // dereference below.
                        stepResult = step.Execute(context)
                            ?? CargoLashingStepResult.Fail($"Step '{step.Name}' returned no result.");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Workflow '{workflow.Name}' failed at step '{step.Name}'.", ex);
                        // A thrown exception becomes a Fail result and the remaining steps are
                        // skipped. Document changes made by earlier steps stay in place inside the
                        // undo record.
                        return CargoLashingStepResult.Fail(ex.Message);
                    }

                    if (!stepResult.Success)
                    {
                        Logger.Error($"Workflow '{workflow.Name}' failed at step '{step.Name}': {stepResult.Message}");
                        return stepResult;
                    }
                }

                return CargoLashingStepResult.Ok("Workflow '" + workflow.Name + "' completed.");
            }
            finally
            {
                // Runs on success, on failure and on an exception, so the record is always closed
                // when one was opened.
                if (undoRecord != 0u)
                {
                    context.Doc.EndUndoRecord(undoRecord);
                }
            }
        }
    }
}
