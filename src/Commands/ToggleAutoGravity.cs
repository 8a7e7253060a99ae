/*
 * Switches automatic gravity on or off for the active document only. Per-document state lives in
 * the shared AutoGravity instance, keyed by the document's runtime serial number.
 */
using System.Linq;
using LanriLor.Behavior;
using LanriLor.Utilities;
using LanriLor.Utilities.CargoUtils;
using Rhino;
using Rhino.Commands;

namespace LanriLor.Commands
{
    public class ToggleAutoGravity : Command
    {
        public override string EnglishName => "br_ToggleGravity";

        public static ToggleAutoGravity Instance { get; private set; }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var autoGravity = AutoGravity.Instance.Value;
            var state = autoGravity.GetOrCreateState(doc.RuntimeSerialNumber);
            state.Enabled = !state.Enabled;

            // The floor height is recorded only the first time gravity is enabled for a document,
            // as the first deck height or 0. A stored floor is kept on later toggles even if deck
            // heights change.
            if (state.Enabled && !autoGravity.DocFloors.TryGetValue(doc.RuntimeSerialNumber, out _))
            {
                Logger.Debug($"Set floor state for document number {doc.RuntimeSerialNumber} {doc.Name}");
                var deckHeights = doc.GetDeckHeights().ToList();
                double floorZ = deckHeights.Count > 0 ? deckHeights.First() : 0;
                autoGravity.DocFloors[doc.RuntimeSerialNumber] = floorZ;
            }

            var statusStr = state.Enabled ? "On" : "Off";
            Logger.Info($"AutoGravity for document {doc.Name}: {statusStr}!");
            return Result.Success;
        }
    }
}
