/*
 * Four kinds of cargo lashing workflow: lashing points, Heb, stopper and chains.
 */
namespace LanriLor.Workflows.Lashing;

public enum CargoLashingWorkflowKind
{
    CreateLashingPoints,
    InsertHeb,
    InsertStopper,
    InsertChains
}
