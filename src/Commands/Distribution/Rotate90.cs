/*
 * Rotates the selected mass blocks through ObjTransformationService.Rotate90. Unlike the mirror
 * commands, a single selected block is enough; only an empty or null selection cancels.
 */
using LanriLor.Utilities;
using LanriLor.Utilities.SelectionUtils;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;

namespace LanriLor.Commands.Distribution;

public class Rotate90 : Command
{
    /// <summary>
    /// Rhino constructs the command; the constructor publishes that object through Instance.
    /// </summary>
    public Rotate90() => Instance = this;

    /*************************************************/
    // Properties
    /*************************************************/

    public static Rotate90 Instance
    {
        get;
        private set;
    }

    /*************************************************/
    // Methods
    /*************************************************/

    public override string EnglishName => "br_Rotate90";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var res = CommandUtils.GetBlocksWithAnyUserTextKey(doc, BlockSelectionUtils.AnyMassBlockKeys, Enums.SearchScope.Both, out var objRefs,
                                                           "Please select cargo/cover");
        // A failed or cancelled pick returns that same result.
        if (res != Result.Success)
            return res;

        // Check selection size
        if (objRefs == null || objRefs.Count <= 0)
            return Result.Cancel;

        // Rotate
        ObjTransformationService.Rotate90(doc, objRefs);
        // Redraws so the rotated blocks show at once.
        doc.Views.Redraw();

        return Result.Success;
    }
}
