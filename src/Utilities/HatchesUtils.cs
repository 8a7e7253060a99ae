/*
 * Builds solid hatches that fill the planar faces of a Brep, reusing a document hatch pattern
 * named after the fill type or adding one when none exists. The pattern index is resolved once per
 * call and shared by every face's hatch. Hatches are produced lazily as the caller enumerates the
 * result.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Collections.Generic;

namespace LanriLor.Utilities
{
    public static class HatchesUtils
    {
        public static int GetOrCreateSolidHatchIndex(RhinoDoc doc, HatchPatternFillType hatchType = HatchPatternFillType.Solid)
        {
            // The pattern is looked up by the enum's text, so repeated calls reuse one pattern
            // instead of adding duplicates.
            var solidHatch = doc.HatchPatterns.FindName(hatchType.ToString());
            if (solidHatch is not null)
            {
                return solidHatch.Index;
            }

            HatchPattern hatchPattern = new HatchPattern()
            {
                Name = hatchType.ToString(),
                FillType = hatchType,
            };

            return doc.HatchPatterns.Add(hatchPattern);
        }

        public static IEnumerable<Hatch> CreateSolidHatchesFromBrep(RhinoDoc doc, Brep brep)
        {
            // Because the method is an iterator, this check, the pattern lookup and all face work
            // run only when the result is enumerated.
            if (doc is null || brep is null)
            {
                Logger.Error("doc or brep is null when create hatch!");
                yield break;
            }

            double tol = doc.ModelAbsoluteTolerance;
            var solidIndex = GetOrCreateSolidHatchIndex(doc, HatchPatternFillType.Solid);

            foreach (var face in brep.Faces)
            {
                if (!face.TryGetPlane(out Plane plane, tol))
                {
                    Logger.Error("brep face is missing plane!");
                    continue;
                }

                // Only the outer loop is used, so the hatch follows the face's outer boundary.
                Curve? crv = face.OuterLoop?.To3dCurve();
                if (crv is null || !crv.IsClosed)
                {
                    continue;
                }

                // Flattens the 3D edge curve onto the face plane so the hatch boundary lies
                // exactly in one plane.
                Curve? flat = Curve.ProjectToPlane(crv, plane);
                if (flat is null || !flat.IsClosed)
                {
                    continue;
                }

                Hatch[]? hatches = Hatch.Create(new[] { flat }, solidIndex, 0.0, 1.0, tol);
                if (hatches is not null && hatches.Length > 0)
                {
                    foreach (var h in hatches) yield return h;
                }
            }
        }
    }
}
