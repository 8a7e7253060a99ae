/*
 * Holds the Rhino geometry pieces from a successful tower-section build and exposes them as a
 * read-only list.
 */
using Rhino.Geometry;
using System.Collections.Generic;

namespace LanriLor.Utilities.CargoUtils;

internal sealed class TowerSectionGeometryResult
{
    public TowerSectionGeometryResult(IReadOnlyList<GeometryBase> geometry)
    {
        Geometry = geometry;
    }

    public IReadOnlyList<GeometryBase> Geometry { get; }
}
