/*
 * Moves one unloaded cargo block per run. Among cargo instances that are not loaded, it picks the
 * one whose world bounding-box min corner has the largest Y, then the smallest X and Z. The user
 * clicks a point, which becomes the new position of the object's bounding-box min corner, with a
 * live preview while moving. The moved object is then dropped by gravity onto a deck height and
 * left selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriLor.Models.Cargo;
using LanriLor.Utilities;
using LanriLor.Utilities.CargoUtils;
using LanriLor.Utilities.SelectionUtils;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace LanriLor.Commands
{
    public class MoveNextUnload : Command
    {
        private const string MovePrompt = "Move cargo (click to place bounding-box MIN at cursor).";

        public override string EnglishName => "br_MoveNextUnload";

        public static MoveNextUnload Instance { get; private set; }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (doc == null) return Result.Failure;

            var cargoObjects = BlockSelectionUtils.FindBlockMatchAllKeys(
                doc, BlockSelectionUtils.CargoKeys, Enums.SearchScope.InstanceOnly);

            if (!HasAnyCargo(cargoObjects)) return Result.Nothing;

            var unloaded = GetUnloadedList(doc, cargoObjects);
            if (unloaded.Count == 0)
            {
                Logger.Info("No unloaded cargo found.");
                return Result.Nothing;
            }

            // Null here means unloaded cargo exists but none has a usable bounding box, which is
            // logged separately from having no unloaded cargo at all.
            SpecialCargo next = SelectNextCargo(unloaded);
            if (next == null)
            {
                Logger.Warn("No unloaded cargo with valid bounding box found.");
                return Result.Nothing;
            }

            if (!TryGetCargoObject(doc, next.Id, out var obj))
                return Result.Failure;

            if (!TryMoveWithPreview(doc, obj, next.Id, out _))
                return Result.Failure;

            return Result.Success;
        }

        /// <summary>
        /// A block whose cargo data cannot be read is logged and skipped, so one bad item does not
        /// abort the command.
        /// </summary>
        private List<SpecialCargo> GetUnloadedList(
            RhinoDoc doc,
            IReadOnlyList<InstanceObject> cargoObjects)
        {
            var unloaded = new List<SpecialCargo>();
            if (doc == null || cargoObjects == null || cargoObjects.Count == 0) return unloaded;

            foreach (var obj in cargoObjects)
            {
                try
                {
                    var cargo = CargoUtilities.GetCargoData(doc, obj);
                    if (cargo.Loaded) continue;

                    unloaded.Add(cargo);
                }
                catch (Exception e)
                {
                    Logger.Error("Invalid cargo item.", e);
                }
            }

            return unloaded;
        }

        private static bool HasAnyCargo(IReadOnlyList<InstanceObject> cargoObjects)
        {
            if (cargoObjects != null && cargoObjects.Count > 0) return true;

            Logger.Warn("No cargo found.");
            return false;
        }

        /// <summary>
        /// For example, min corners (0,20,0), (5,20,0) and (0,10,0) select the first: highest Y
        /// wins, and the tie on Y goes to the smaller X, then the smaller Z. Cargo without a valid
        /// min corner is never a candidate.
        /// </summary>
        private static SpecialCargo SelectNextCargo(IEnumerable<SpecialCargo> cargos)
        {
            return cargos
                .Select(cargo =>
                {
                    bool hasMin = GetCargoBoundingBoxMin(cargo, out var min);
                    return (cargo, hasMin, min);
                })
                .Where(x => x.hasMin)
                .OrderByDescending(x => x.min.Y)
                .ThenBy(x => x.min.X)
                .ThenBy(x => x.min.Z)
                .Select(x => x.cargo)
                .FirstOrDefault();
        }

        private static bool TryGetCargoObject(RhinoDoc doc, Guid cargoId, out RhinoObject obj)
        {
            obj = doc?.Objects.FindId(cargoId);
            if (obj != null) return true;

            Logger.Warn($"Cargo object not found in document: {cargoId}");
            return false;
        }

        /// <summary>
        /// Returns false, with newId left as Guid.Empty, when the bounding box is invalid, the user
        /// cancels or picks no point, or the document refuses the transform.
        /// </summary>
        private static bool TryMoveWithPreview(RhinoDoc doc, RhinoObject obj, Guid originalId, out Guid newId)
        {
            newId = Guid.Empty;

            // Base point is bbox Min corner
            var bb = obj.Geometry.GetBoundingBox(accurate: true);
            if (!bb.IsValid)
            {
                Logger.Warn($"Invalid bounding box for cargo: {originalId}");
                return false;
            }

            Point3d basePt = bb.Min;

            // Only this cargo is selected before the prompt, so the user can see which block is
            // being placed.
            doc.Objects.UnselectAll();
            obj.Select(true);
            doc.Views.Redraw();

            try
            {
                var gp = new GetPoint();
                gp.SetCommandPrompt(MovePrompt);
                gp.ConstrainToConstructionPlane(false);
                gp.SetBasePoint(basePt, true);
                gp.DrawLineFromPoint(basePt, true);

                // The preview only draws through the display pipeline; the document object stays
                // in place until the click.
                gp.DynamicDraw += (_, e) =>
                {
                    // Move object by (cursor - basePt)
                    var xform = Transform.Translation(e.CurrentPoint - basePt);
                    e.Display.DrawObject(obj, xform);
                };

                var res = gp.Get();
                if (res != GetResult.Point) return false;

                var end = gp.Point();

                // Move by same delta — bbox Min will follow cursor
                var move = Transform.Translation(end - basePt);
                // The returned id is used afterwards to look up the moved object. Guid.Empty means
                // the transform did not happen.
                newId = doc.Objects.Transform(obj, move, deleteOriginal: true);

                if (newId == Guid.Empty)
                {
                    Logger.Warn("Move failed (object may be locked / on locked layer).");
                    return false;
                }

                var moved = doc.Objects.FindId(newId);
                if (moved != null)
                {
                    var deckHeights = doc.GetDeckHeights().ToList();
                    // The floor is the first deck height returned for the document, or 0 when
                    // there is none. MoveByGravity then drops the moved object towards it with a
                    // 0.1 clearance.
                    double floor = deckHeights.Count > 0 ? deckHeights.First() : 0;
                    ObjTransformationService.MoveByGravity(doc, new List<RhinoObject> { moved }, floorZ: floor, clearance: 0.1);
                }

                doc.Objects.UnselectAll();
                moved?.Select(true);
                doc.Views.Redraw();

                return true;
            }
            finally
            {
                // This redraw runs on every exit path, including a cancelled pick or an exception.
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Compute world-space min corner of cargo bounding box.
        /// </summary>
        private static bool GetCargoBoundingBoxMin(SpecialCargo cargo, out Point3d minCargoBbox)
        {
            minCargoBbox = Point3d.Unset;

            // A missing document, object or geometry returns false with the min left as
            // Point3d.Unset.
            var obj = cargo?.Doc?.Objects.FindId(cargo.Id);
            if (obj?.Geometry == null) return false;


            var bbox = RhinoObjectUtils.GetWorldBoundingBox(obj, Transform.Identity);

            if (!bbox.IsValid) return false;

            minCargoBbox = bbox.Min;
            return minCargoBbox.IsValid && minCargoBbox != Point3d.Unset;
        }
    }
}
