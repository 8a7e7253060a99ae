using LanriLor.Utilities;
using LanriLor.Utilities.SelectionUtils;
using Rhino;
using Rhino.Commands;

namespace LanriLor.Commands.Distribution;

/// <summary>
/// Stacks the selected cargo or covers; isPreSelected from the selection tells the service to order
/// them by position instead of pick order.
/// </summary>
public class DistributionStack : Command
{
    public DistributionStack() => Instance = this;

    /*************************************************/
    // Properties
    /*************************************************/

    public static DistributionStack Instance
    {
        get;
        private set;
    }

    /*************************************************/
    // Methods
    /*************************************************/

    public override string EnglishName => "br_DistributionStack";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Select Cargo or cover
        var res = CommandUtils.GetBlocksWithAnyUserTextKey(doc, BlockSelectionUtils.AnyMassBlockKeys, Enums.SearchScope.Both, out var objRefs,
                                                           out bool isPreSelected, "Please select cargo/cover");
        if (res != Result.Success)
            return res;

        // Check selection size
        if (objRefs == null || objRefs.Count < 2)
            return Result.Cancel;

        // Distribute
        ObjTransformationService.DistributeStack(doc, objRefs, isPreSelected);
        doc.Views.Redraw();

        return Result.Success;
    }
}
