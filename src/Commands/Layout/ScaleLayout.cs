/*
 * Rescales the active layout page. The command reads the current 1:X scale from the first detail
 * view and asks for a new X between 400 and 800. It applies 1:X to every detail view, then scales
 * the objects of the group named DefaultLayout by old X divided by new X. That scale is centered
 * on the group's combined bounding box. It cancels outside a layout page, when the page has no
 * details, or when the current scale cannot be read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriLor.Utilities;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
#pragma warning disable CA1416
namespace LanriLor.Commands.Layout;
public class ScaleLayout : Command
{
    /*************************************************/
    // Constants
    /*************************************************/

    private const int MinScale = 400;
    private const int MaxScale = 800;

    public override string EnglishName => "br_ScaleLayout";

    /*************************************************/
    // Functions
    /*************************************************/

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The cast yields null for model-space views, which ends the command.
        Rhino.Display.RhinoPageView layout = doc.Views.ActiveView as Rhino.Display.RhinoPageView;
        if (layout == null)
        {
            Logger.Info("Please run this command from a layout page (not model space).");
            return Result.Cancel;
        }

        var details = layout.GetDetailViews()?.ToList();
        if (details == null || details.Count == 0)
        {
            Logger.Error($"No detail views found on layout '{layout.PageName}'.");
            return Result.Cancel;
        }

        // Only the first detail's scale is used as the reference for the frame factor.
        var currentScale = GetCurrentOneToXScale(details[0]);
        if(!currentScale.HasValue || currentScale.Value <= 0)
        {
            Logger.Error($"Current scale value is invalid: {currentScale}");
            return Result.Cancel;
        }

        double scaleValue = currentScale.Value;
        // The box is prefilled with the current X and limited to 400–800. Closing it cancels
        // before anything is changed.
        if (!Dialogs.ShowNumberBox("Model Scale Value",
                                   $"Enter scale value for detail content (in range: {MinScale} -> {MaxScale})",
                                   ref scaleValue, MinScale, MaxScale))
        {
            return Result.Cancel;
        }

        // Example: changing from 1:500 to 1:625 gives 500 / 625 = 0.8, so the frames shrink to
        // 80%.
        double scaleFactor = currentScale.Value / scaleValue;

        Logger.Info(
            $"Scale content frame: {scaleFactor:F2}, model scale to 1:{scaleValue:F2}");
        // The details are set to the absolute new scale, while the frames use the relative factor
        // computed above.
        ScaleDetailViews(details, scaleValue);
        ScaleFrames(doc, scaleFactor);

        doc.Views.Redraw();
        return Result.Success;
    }

    /// <summary>
    /// Returns the X of a "1:X" formatted scale, or null. Example: "1:250" splits into "1" and
    /// "250", and 250 is returned. Blank text, text without a colon, or an unparseable X gives
    /// null.
    /// </summary>
    private static double? GetCurrentOneToXScale(DetailViewObject detailView)
    {
        if (detailView == null)
            return null;

        detailView.GetFormattedScale(DetailViewObject.ScaleFormat.PageLengthToModelLength, out var formatted);
        if (string.IsNullOrWhiteSpace(formatted))
            return null;

        var parts = formatted.Split(':');
        if (parts.Length < 2)
            return null;

        return parts[1].Trim().TryParseDoubleInvariant(out double denominator) ?
                   denominator :
                   null;
    }

    private void ScaleFrames(RhinoDoc doc, double scaleFactor)
    {
        // An unchanged scale, such as entering the current X again, leaves the frames alone.
        if (Math.Abs(scaleFactor - 1.0) < 1e-9)
            return;

        var group = doc.Groups.FindName("DefaultLayout");
        if (group == null)
        {
            Logger.Error("Group 'DefaultLayout' not found!");
            return;
        }

        var groupObjects = doc.Objects.FindByGroup(group.Index);
        if (groupObjects == null || groupObjects.Length == 0)
        {
            Logger.Error($"Group '{group.Name}' is empty!");
            return;
        }

        // Starts empty; the first valid box unioned in becomes the running box, and invalid boxes
        // are skipped.
        var groupBoundingBox = BoundingBox.Empty;
        foreach (var obj in groupObjects)
        {
            var objBox = obj.GetWorldBoundingBox(Transform.Identity, false, false);
            if (objBox.IsValid)
                groupBoundingBox.Union(objBox);
        }

        if (!groupBoundingBox.IsValid)
            return;

        var pivot = groupBoundingBox.Center;
        // A uniform scale about the center keeps the frame centered where it was.
        var scaleXform = Transform.Scale(pivot, scaleFactor);

        foreach (var obj in groupObjects)
            doc.Objects.Transform(obj, scaleXform, true);
    }

    private void ScaleDetailViews(List<DetailViewObject> details, double scaleValue)
    {
        foreach (var rhinoObj in details)
        {
            var detail = rhinoObj?.DetailGeometry;
            if (detail == null)
                continue;

            // One millimetre on the page equals scaleValue millimetres of model, which sets the
            // detail to 1:scaleValue.
            bool result = detail.SetScale(
                scaleValue,
                UnitSystem.Millimeters,
                1.0,
                UnitSystem.Millimeters);

            // The change is committed only when SetScale reports success.
            if (result)
                rhinoObj.CommitChanges();
        }
    }
}
