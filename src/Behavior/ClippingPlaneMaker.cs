/*
 * Replaces the clipping plane that cuts the Top or the Perspective viewport at a given height.
 * Each public method finds its view by exact, case-sensitive title, purges earlier planes whose
 * CpCrossSession user string holds that view's plane name, then adds a new horizontal plane at the
 * height, tagged with the same name so the next call can find and remove it. Deleting has to come
 * before drawing, or the search would also purge the plane just added.
 */
using System;
using LanriLor.Constants;
using LanriLor.Constants.UserTextKeys;
using LanriLor.Models;
using LanriLor.Utilities;
using LanriLor.Utilities.CargoUtils;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Plane = Rhino.Geometry.Plane;

namespace LanriLor.Behavior;

public static class ClippingPlaneMaker
{
    /// <summary>
    /// Plane extents along its own U and V axes, handed straight to AddClippingPlane; the plane is
    /// 10000 by 10000 in document units.
    /// </summary>
    private const double ULength = 10000;
    private const double VLength = 10000;

    /// <summary>
    /// When no view titled Top exists, it logs a warning and leaves the document unchanged.
    /// </summary>
    public static void ClipTopView(RhinoDoc doc, double height)
    {
        var view = doc.Views.Find(General.Top, true);
        if (view == null)
        {
            Logger.Warn("Top view not found.", true);
            return;
        }

        var viewport = view.ActiveViewport;

        DeleteOldClippingPlane(doc, General.TopViewClippingPlaneName);
        DrawNewClippingPlane(doc, viewport, height, General.TopViewClippingPlaneName);
    }

    public static void Clip3DView(RhinoDoc doc, double height)
    {
        var view = doc.Views.Find(General.PerspectiveView, true);
        if (view == null)
        {
            Logger.Warn("3DView not found.", true);
            return;
        }

        var viewport = view.ActiveViewport;

        DeleteOldClippingPlane(doc, General._3DViewClippingPlaneName);
        DrawNewClippingPlane(doc, viewport, height, General._3DViewClippingPlaneName);
    }


    private static void DeleteOldClippingPlane(RhinoDoc doc, string cpName)
    {
        // The key is shared by all such planes and only the value tells them apart, so clearing
        // the Top plane leaves the Perspective plane in place. Purge removes the objects
        // permanently rather than as an undoable delete.
        var oldClippingPlanes =
            doc.Objects.FindByUserString(ClippingPlane.CpCrossSession, cpName, true);

        foreach (var clippingPlane in oldClippingPlanes) doc.Objects.Purge(clippingPlane);
    }

    private static Guid DrawNewClippingPlane(RhinoDoc doc, RhinoViewport viewport, double height, string name)
    {
        // The plane's layer comes from the Ship::View::ClippingPlane full path. Passing the
        // viewport id to AddClippingPlane makes the plane clip only that viewport.
        LayerUtils.FindLayerByFullPath(doc, General.ViewClippingPlane, out var layerIndex);

        var attr = new ObjectAttributes
        {
            Name = name,
            LayerIndex = layerIndex
        };

        attr.SetUserString(ClippingPlane.CpCrossSession, name);

        // The origin sits at the requested height with a downward normal, so the plane is
        // horizontal: a height of 12.5 puts it at z = 12.5.
        var plane = new Plane(origin: new Point3d(0, 0, height), normal: new Vector3d(0, 0, -1));

        var newClippingPlaneId = doc.Objects.AddClippingPlane(
            plane,
            ULength, // u extents
            VLength, // v extents
            [viewport.Id], attr);

        return newClippingPlaneId;
    }
}
