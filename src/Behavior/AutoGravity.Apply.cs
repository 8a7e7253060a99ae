using System.Collections.Generic;
using System.Linq;
using LanriLor.Utilities;
using Rhino;
using Rhino.DocObjects;

namespace LanriLor.Behavior;

public sealed partial class AutoGravity
{
    /// <summary>
    /// Drops the instances gathered for the document onto the block or deck below, once the
    /// debounce has settled; runs on the UI thread.
    /// </summary>
    private void ApplyGravityOnce(uint docSerial)
    {
        if (_disposed)
            return;

        RhinoDoc doc = RhinoDoc.FromRuntimeSerialNumber(docSerial);
        if (doc == null)
            return;

        var state = GetOrCreateState(docSerial);
        List<RhinoObject> objects;
        lock (state.LockObj)
        {
            if (!state.Enabled || state.PendingMovedIds.Count == 0)
                return;

            // Taken and cleared together, so moves made from here on start a new batch.
            objects = state.PendingMovedIds
                .Select(id => doc.Objects.FindId(id))
                .Where(IsRelevantObject)
                .ToList();
            state.PendingMovedIds.Clear();
            // Set before moving, so the drop's own transforms are not collected again.
            state.IsApplyingGravity = true;
        }

        try
        {
            if (objects.Count == 0)
                return;

            // Without a cached floor the deck is at 0.
            DocFloors.TryGetValue(docSerial, out double floorZ);
            int moved = ObjTransformationService.MoveByGravity(doc, objects, floorZ);
            if (moved > 0)
                doc.Views.Redraw();

            Logger.Debug($"Auto gravity moved {moved} objects in document {docSerial}");
        }
        finally
        {
            lock (state.LockObj)
                state.IsApplyingGravity = false;
        }
    }
}
