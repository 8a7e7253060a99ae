/*
 * Yields a copy of each edge curve of a Brep, skipping edges whose copy is null; a null Brep
 * yields nothing.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace LanriLor.Utilities
{
    public static class CurveUtils
    {
        /// <summary>
        /// Enumeration is deferred, so no edge is copied until the caller iterates.
        /// </summary>
        public static IEnumerable<Curve> GetEdgeCurves(Brep brep)
        {
            if (brep == null)
            {
                yield break;
            }

            foreach (var edge in brep.Edges)
            {
                // Duplicate to avoid transferring Rhino-owned curve references to caller.
                var duplicate = edge.DuplicateCurve();
                if (duplicate != null)
                {
                    yield return duplicate;
                }
            }
        }
    }
}
