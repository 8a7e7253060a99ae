/*
 * Moves each selected mass block vertically so that its insertion point lands on the height
 * CargoUtilities.LowerThan picks from the document's deck heights. The command cancels before
 * asking for a selection if the document has no deck heights. Blocks below the lowest deck, or
 * with no height returned, stay where they are.
 */
using System.Linq;
using LanriLor.Utilities;
using LanriLor.Utilities.SelectionUtils;
using Rhino;
using CargoUtils = LanriLor.Utilities.CargoUtils;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LanriLor.Commands.Distribution;

public class CargoDown : Command
{
    /// <summary>
    /// Rhino constructs the command; the constructor publishes that object through Instance.
    /// </summary>
    public CargoDown() => Instance = this;

    /*************************************************/
    // Properties
    /*************************************************/

    public static CargoDown Instance
    {
        get;
        private set;
    }

    /*************************************************/
    // Methods
    /*************************************************/

    public override string EnglishName => "br_CargoDown";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Materialized once so that Count and Min read the same list.
        var deckHeights = CargoUtils.CargoUtilities.GetDeckHeights(doc).ToList();
        if (deckHeights.Count == 0)
            return Result.Cancel;

        // Select Cargo
        var res = CommandUtils.GetBlocksWithAnyUserTextKey(doc, BlockSelectionUtils.AnyMassBlockKeys, Enums.SearchScope.Both, out var objRefs,
                                                           "Please select Cargo");
        if (res != Result.Success)
            return res;

        foreach (var objRef in objRefs)
        {
            if (doc.Objects.FindId(objRef.ObjectId) is InstanceObject instance)
            {
                // The insertion point's Z is treated as the block's bottom.
                var bottomZ = instance.InsertionPoint.Z;
                var targetHeight = CargoUtils.CargoUtilities.LowerThan(deckHeights, bottomZ);
                // Example: with decks at 0 and 8, a block at Z = -2 is skipped because it lies
                // below the lowest deck.
                if (!targetHeight.HasValue || bottomZ < deckHeights.Min())
                    continue;

                // Example: bottomZ = 12 and target = 8 give a move of -(12 - 8) = -4 along Z.
                var translation = Transform.Translation(new Vector3d(0, 0, -(bottomZ - targetHeight.Value)));
                // true deletes the original, so the block moves rather than being copied. Because
                // this is a pure translation, AutoGravity queues it when enabled.
                doc.Objects.Transform(objRef, translation, true);
            }
        }

        return Result.Success;
    }
}
