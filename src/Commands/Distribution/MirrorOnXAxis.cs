/*
 * Mirrors the selected mass blocks by calling ObjTransformationService.MirrorOnAxis with true. The
 * command needs at least two blocks; with fewer, or a null list, it cancels without changing
 * anything.
 */
using LanriLor.Utilities;
using LanriLor.Utilities.SelectionUtils;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;

namespace LanriLor.Commands.Distribution;

public class MirrorOnXAxis : Command
{
    /// <summary>
    /// Rhino constructs the command; the constructor publishes that object through Instance.
    /// </summary>
    public MirrorOnXAxis() => Instance = this;

    /*************************************************/
    // Properties
    /*************************************************/

    public static MirrorOnXAxis Instance
    {
        get;
        private set;
    }

    /*************************************************/
    // Methods
    /*************************************************/

    public override string EnglishName => "br_MirrorOnXAxis";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var res = CommandUtils.GetBlocksWithAnyUserTextKey(doc, BlockSelectionUtils.AnyMassBlockKeys, Enums.SearchScope.Both, out var objRefs,
                                                           "Please select cargo/cover");
        // A failed or cancelled pick returns that same result.
        if (res != Result.Success)
            return res;
        
        // Check selection size
        if (objRefs == null || objRefs.Count < 2)
            return Result.Cancel;

        // Mirror
        ObjTransformationService.MirrorOnAxis(doc, objRefs, true);
        // Redraws so the mirrored blocks show at once.
        doc.Views.Redraw();

        return Result.Success;
    }
}
