/*
 * Looks up document layers by their "::"-separated full path and can build any missing part of
 * that path as nested layers, optionally giving a newly created leaf a random color. A shared
 * random generator supplies colors under a lock. ApplyLayerAttributes writes visibility and lock
 * state back to the layer table only when one of them differs.
 */
using Rhino;
using Rhino.DocObjects;
using System;
using System.Linq;

namespace LanriLor.Utilities
{
    public static class LayerUtils
    {
        /// <summary>
        /// Shared across calls and guarded by a lock in CreateRandomLayerColor, since Random
        /// instances are not thread-safe.
        /// </summary>
        private static readonly Random RandomRng = new Random();

        private static System.Drawing.Color CreateRandomLayerColor()
        {
            lock (RandomRng)
            {
                // Next's upper bound is exclusive, so each channel falls in 40–255, which keeps
                // colors away from near-black.
                return System.Drawing.Color.FromArgb(
                    RandomRng.Next(40, 256),
                    RandomRng.Next(40, 256),
                    RandomRng.Next(40, 256));
            }
        }

        public static Layer? FindLayerByFullPath(this RhinoDoc doc, string fullPath, out int index)
        {
            // FindByFullPath returns a negative index when the path is unknown; the caller then
            // gets null, with index set to that value.
            index = doc.Layers.FindByFullPath(fullPath, -1);
            if (index < 0)
            {
                return null;
            }

            return doc.Layers[index];
        }

        /// <summary>
        /// Finds a layer by full path (supports "::" like Rhino/Tags).
        /// If missing and createIfMissing is true, creates missing segments as needed.
        /// </summary>
        public static Layer? FindLayerByFullPath(
            RhinoDoc doc,
            string fullLayerName,
            bool createIfMissing = false,
            bool assignColor = false)
        {
            if (doc is null || string.IsNullOrWhiteSpace(fullLayerName))
            {
                Logger.Error("Doc or Layer name is null/empty.");
                return null;
            }

            // 1) normalize
            fullLayerName = fullLayerName.Trim();

            // 2) fast path: exact find by full path
            int index = doc.Layers.FindByFullPath(fullLayerName, -1);
            if (index >= 0)
                return doc.Layers[index];

            if (!createIfMissing)
                return null;

            // 3) create segment-by-segment
            // Use "::" as separator (Rhino fully-qualified layer names)
            var parts = fullLayerName
                .Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToArray();

            // A name made only of separators and spaces, such as ":: ::", leaves no segments.
            if (parts.Length == 0)
                return null;

            Layer? parentLayer = null;
            var pathSoFar = new System.Text.StringBuilder(fullLayerName.Length);

            for (int i = 0; i < parts.Length; i++)
            {
                string name = parts[i];
                if (i > 0) pathSoFar.Append("::");
                pathSoFar.Append(name);
                var currentPath = pathSoFar.ToString();
                // try to find the current full path
                int existing = doc.Layers.FindByFullPath(currentPath, -1);
                if (existing >= 0)
                {
                    parentLayer = doc.Layers[existing];
                    continue;
                }

                var newLayer = new Layer
                {
                    Name = name,
                    IsVisible = true,
                    IsLocked = false
                };

                if (parentLayer != null)
                    newLayer.ParentLayerId = parentLayer.Id;

                // Color goes only to the final segment and only when that segment is created here;
                // an existing leaf keeps its color.
                if (assignColor && i == parts.Length - 1)
                {
                    newLayer.Color = CreateRandomLayerColor();
                }

                int newIndex = doc.Layers.Add(newLayer);
                // On failure, segments already added earlier in the loop stay in the document.
                if (newIndex < 0)
                {
                    Logger.Error($"Failed to create layer '{currentPath}'.");
                    return null;
                }

                // The layer is read back from the table so the next segment parents to the layer
                // as stored in the document.
                parentLayer = doc.Layers[newIndex];
            }

            return parentLayer; // this will be the final (last) layer in the path
        }

        /// <summary>
        /// Applies visibility and lock state, default visible = true, locked = false;
        /// </summary>
        public static void ApplyLayerAttributes(RhinoDoc doc, Layer? layer, bool isVisible = true, bool isLock = false)
        {
            if (layer == null)
            {
                return;
            }

            bool changed = false;

            if (layer.IsVisible != isVisible)
            {
                layer.IsVisible = isVisible;
                changed = true;
            }
            if (layer.IsLocked != isLock)
            {
                layer.IsLocked = isLock;
                changed = true;
            }

            // Skipping Modify when nothing changed avoids an unneeded layer table update.
            if (changed)
            {
                doc.Layers.Modify(
                    layer,
                    layer.Index,
                    quiet: true);
            }
        }
    }
}
