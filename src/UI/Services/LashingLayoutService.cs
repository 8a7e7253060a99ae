/*
 * Manages Rhino layout pages tied to one cargo block instance: it builds a page by importing a
 * template 3dm layout, tags it with the cargo id, then hides everything but the cargo in each
 * detail and fits each detail to the cargo. CreateLayout runs BuildPageName, ImportTemplatePage
 * and InitializeLayout, and InitializeLayout runs ApplyCargoToLayout, which calls
 * ApplyVisibilityOverrides and then ScaleDetailViews. RefreshLayoutViews repeats the
 * ApplyCargoToLayout step, and UpdateLayoutData writes key/value pairs as page user text. Parallel
 * details share one scale, the largest any of them needs, while perspective details get a camera
 * placed from the left or right at a fixed downward angle. Each bulk change runs inside one undo
 * record with redraw suspended, and the finally blocks restore both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using LanriLor.Utilities;
using LanriLor.Utilities.CargoUtils;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace LanriLor.UI.Services;

public sealed class LashingLayoutService
{
    /// <summary>
    /// Tells which horizontal side a perspective camera looks from: Left gives a horizontal
    /// direction of (-1,-1,0) and Right gives (-1,1,0), before tilting.
    /// </summary>
    private enum PerspectiveSide
    {
        Left,
        Right
    }

    private readonly RhinoDoc _doc;
    /// <summary>
    /// Tilt of the perspective camera below horizontal, so the cargo is seen from above.
    /// </summary>
    private const double PerspectiveElevationDegrees = 30.0;
    /// <summary>
    /// Multiplier on the computed camera distance: 1.08 leaves about 8% of margin around the cargo.
    /// </summary>
    private const double PerspectiveFitPadding = 1.08;
    /// <summary>
    /// Extra camera distance as a fraction of the cargo box diagonal: a 10-unit diagonal adds 0.5.
    /// </summary>
    private const double PerspectiveDepthPaddingFactor = 0.05;
    /// <summary>
    /// Every perspective detail is set to this lens, so the field of view used for the distance
    /// math is the same each time.
    /// </summary>
    private const double DefaultPerspectiveLensLengthMm = 50.0;

    public LashingLayoutService(RhinoDoc doc)
    {
        _doc = doc;
    }

    /// <summary>
    /// Returns Failure for a null document or cargo and Nothing when no layout is found for the
    /// cargo. It returns Success even if some entries fail to save, and only the saved count is
    /// logged.
    /// </summary>
    public Result UpdateLayoutData(InstanceObject cargo, IReadOnlyDictionary<string, string> layoutDataDictionary)
    {
        if (_doc == null || cargo == null)
        {
            return Result.Failure;
        }

        var rhinoPageView = PageUtils.FindFirstLayoutByCargoId(_doc, cargo.Id);
        if (rhinoPageView == null)
        {
            Logger.Warn($"Can not find any lashing layout for cargo id {cargo.Id}. Create the layout first.");
            return Result.Nothing;
        }

        // One undo record groups all user-text writes, and the finally block closes it even when
        // saving throws.
        uint undoRecordSerialNumber = _doc.BeginUndoRecord($"Save lashing layout data '{rhinoPageView.PageName}'");
        // The earlier redraw state is kept so the finally block only turns redraw back on if this
        // method turned it off.
        var redrawWasEnabled = _doc.Views.RedrawEnabled;
        try
        {
            if (redrawWasEnabled)
            {
                _doc.Views.EnableRedraw(false, false, false);
            }

            var savedValuesCount = SavePageUserTexts(rhinoPageView, layoutDataDictionary);
            // The activation result is ignored, so a page that cannot be activated still reports
            // Success once the data is written.
            _ = PageUtils.ActivatePage(_doc, rhinoPageView, redraw: true);

            Logger.Info($"Saved {savedValuesCount} field lashing data to layout '{rhinoPageView.PageName}'.");
            return Result.Success;
        }
        catch (Exception ex)
        {
            Logger.Error($"Failed to save lashing data for layout '{rhinoPageView.PageName}'.", ex);
            return Result.Failure;
        }
        finally
        {
            if (redrawWasEnabled)
            {
                _doc.Views.EnableRedraw(true, true, false);
            }

            _doc.EndUndoRecord(undoRecordSerialNumber);
        }
    }

    /// <summary>
    /// Returns Nothing if a layout for this cargo already exists, so a second layout is never
    /// created for it. An import failure gives Failure. An initialization failure closes the
    /// imported page and passes the initialization result back.
    /// </summary>
    public Result CreateLayout(InstanceObject cargo)
    {
        if (_doc == null || cargo == null)
        {
            return Result.Failure;
        }

        var existingPageView = PageUtils.FindFirstLayoutByCargoId(_doc, cargo.Id);
        if (existingPageView != null)
        {
            Logger.Warn($"A lashing layout already exists for cargo {cargo.Id}.");
            return Result.Nothing;
        }

        var newPageName = BuildPageName(cargo);
        var createdPageView = ImportTemplatePage(newPageName);
        if (createdPageView == null)
        {
            return Result.Failure;
        }

        var initializeResult = InitializeLayout(createdPageView, cargo);
        if (initializeResult != Result.Success)
        {
            CleanupFailedLayout(createdPageView, newPageName);
            return initializeResult;
        }

        Logger.Info($"Created lashing layout '{createdPageView.PageName}' from imported lashing template.");
        return Result.Success;
    }

    /// <summary>
    /// Re-applies cargo isolation and detail fitting to the existing layout; a null cargo gives
    /// Nothing, not Failure.
    /// </summary>
    public Result RefreshLayoutViews(InstanceObject cargo)
    {
        if (cargo == null)
        {
            return Result.Nothing;
        }

        var existingPageView = PageUtils.FindFirstLayoutByCargoId(_doc, cargo.Id);
        if (existingPageView == null)
        {
            Logger.Warn($"Can not find any lashing layout for cargo id {cargo.Id}");
            return Result.Nothing;
        }

        return ApplyCargoToLayout(existingPageView, cargo);
    }

    /// <summary>
    /// The cargo id is stored as page user text first, then the cargo is applied, then the page is
    /// activated; the first step that does not succeed ends the method with its result.
    /// </summary>
    private Result InitializeLayout(RhinoPageView pageView, InstanceObject cargo)
    {
        var layoutCargoResult = PageUtils.SetUserText(pageView, "LayoutLashingId", cargo.Id.ToString());
        if (layoutCargoResult != Result.Success)
        {
            return layoutCargoResult;
        }

        var applyResult = ApplyCargoToLayout(pageView, cargo);
        if (applyResult != Result.Success)
        {
            return applyResult;
        }

        var createdLayoutActiveResult = PageUtils.ActivatePage(_doc, pageView, redraw: true);
        if (!createdLayoutActiveResult)
        {
            Logger.Error($"Could not activate lashing layout '{pageView.PageName}'.");
            return Result.Failure;
        }

        return Result.Success;
    }

    /// <summary>
    /// With Items "Pipe" the prefix is "Lashing_Pipe_", which PageUtils turns into a unique page
    /// name. The block name is used only when reading the cargo data throws; a null or empty Items
    /// value without an exception falls straight to "cargo".
    /// </summary>
    private string BuildPageName(InstanceObject cargo)
    {
        string itemName;
        try
        {
            itemName = CargoUtilities.GetCargoData(_doc, cargo)?.Items;
        }
        catch (Exception ex)
        {
            Logger.Warn($"Failed to read cargo metadata for lashing layout naming. Falling back to block name. {ex.Message}");
            itemName = cargo?.InstanceDefinition?.Name;
        }

        var safeItemName = string.IsNullOrEmpty(itemName) ? "cargo" : itemName;

        var namePrefix = $"Lashing_{safeItemName}_";
        return PageUtils.GetUniquePageName(_doc, namePrefix);
    }

    /// <summary>
    /// The new page is found by comparing main viewport ids before and after the import, because
    /// the script call only returns a success flag. Returns null on any failure, and closes the
    /// page if it was created but cannot be activated.
    /// </summary>
    private RhinoPageView ImportTemplatePage(string targetPageName)
    {
        var templatePath = GetTemplatePath();
        if (string.IsNullOrWhiteSpace(templatePath) || !File.Exists(templatePath))
        {
            Logger.Error($"Lashing template file not found at '{templatePath}'.");
            return null;
        }

        var existingPageIds = PageUtils.GetPageViews(_doc)
            .Where(page => page?.MainViewport != null)
            .Select(page => page.MainViewport.Id)
            .ToHashSet();

        // The dashed form of the command runs from the command line without a dialog, and the
        // template path is quoted so paths with spaces stay one argument.
        var script = $"! _-ImportLayout \"{templatePath}\" _EnterEnd";
        var importResult = RhinoApp.RunScript(_doc.RuntimeSerialNumber, script, false);

        if (!importResult)
        {
            Logger.Error($"Failed to import lashing template from '{templatePath}'.");
            return null;
        }

        // If the template adds several pages, only the first new one found is renamed and
        // returned.
        var createdPageView = PageUtils.GetPageViews(_doc)
            .FirstOrDefault(page => page?.MainViewport != null && !existingPageIds.Contains(page.MainViewport.Id));

        if (createdPageView == null)
        {
            Logger.Error($"Imported lashing template from '{templatePath}', but no new page was created.");
            return null;
        }

        createdPageView.PageName = targetPageName;

        var activeResult = PageUtils.ActivatePage(_doc, createdPageView, redraw: true);
        if (!activeResult)
        {
            Logger.Error($"Imported lashing template page '{targetPageName}', but it could not be activated.");
            CleanupFailedLayout(createdPageView, targetPageName);
            return null;
        }

        Logger.Info($"Imported lashing template page '{targetPageName}' from '{templatePath}'.");
        return createdPageView;
    }

    /// <summary>
    /// Closes the page and logs whether that worked; the caller's result is not changed either way.
    /// </summary>
    private void CleanupFailedLayout(RhinoPageView pageView, string pageName)
    {
        if (pageView == null)
        {
            return;
        }

        var removeSucceeded = pageView.Close();
        if (removeSucceeded)
        {
            Logger.Warn($"Removed incomplete lashing layout '{pageName}' after initialization failed.");
            return;
        }

        Logger.Warn($"Failed to remove incomplete lashing layout '{pageName}' after initialization failed.");
    }

    /// <summary>
    /// Looks for Resources/LashingTemplate.3dm next to the plug-in assembly. Returns null when the
    /// directory cannot be determined, which ImportTemplatePage then logs as a missing template.
    /// </summary>
    private static string GetTemplatePath()
    {
        var pluginAssemblyLocation = typeof(LanriLorPlugIn).Assembly.Location;
        var pluginDirectory = Path.GetDirectoryName(pluginAssemblyLocation);
        if (string.IsNullOrWhiteSpace(pluginDirectory))
        {
            return null;
        }

        return Path.Combine(pluginDirectory, "Resources", "LashingTemplate.3dm");
    }

    /// <summary>
    /// Fails when the page has no detail views. Visibility is set before scaling, all inside one
    /// undo record with redraw suspended. The count in the log covers only non-cargo objects whose
    /// overrides changed.
    /// </summary>
    private Result ApplyCargoToLayout(RhinoPageView pageView, InstanceObject cargo)
    {
        if (pageView == null || cargo == null)
        {
            return Result.Failure;
        }

        var detailViews = pageView.GetDetailViews();
        if (detailViews == null || detailViews.Length <= 0)
        {
            Logger.Error($"Layout page '{pageView.PageName}' has no detail views.");
            return Result.Failure;
        }

        uint undoRecordSerialNumber = _doc.BeginUndoRecord($"Update lashing layout '{pageView.PageName}'");
        var redrawWasEnabled = _doc.Views.RedrawEnabled;
        try
        {
            if (redrawWasEnabled)
            {
                _doc.Views.EnableRedraw(false, false, false);
            }

            var alteredNonCargoObjectsCount = ApplyVisibilityOverrides(cargo, detailViews);
            ScaleDetailViews(pageView, cargo, detailViews);

            _ = pageView.SetPageAsActive();
            Logger.Info($"Updated {detailViews.Length} details on {pageView.PageName}. Applied hide overrides to {alteredNonCargoObjectsCount} unselected objects.");
            return Result.Success;
        }
        catch (Exception ex)
        {
            Logger.Error($"Failed to isolate the selected cargo on layout {pageView.PageName}.", ex);
            return Result.Failure;
        }
        finally
        {
            if (redrawWasEnabled)
            {
                _doc.Views.EnableRedraw(true, true, false);
            }

            _doc.EndUndoRecord(undoRecordSerialNumber);
        }
    }

    /// <summary>
    /// For every model-space object outside block definitions, the cargo loses any hide-in-detail
    /// override for these details, and every other object gains one per detail. Other instances of
    /// the same block are hidden too, since the match is by object id. Returns how many non-cargo
    /// objects were modified.
    /// </summary>
    private int ApplyVisibilityOverrides(InstanceObject selectedCargo, DetailViewObject[] detailViews)
    {
        var detailViewIds = detailViews
            .Where(detail => detail != null)
            .Select(detail => detail.Id)
            .Where(id => id != Guid.Empty)
            .ToArray();

        if (detailViewIds.Length == 0)
        {
            return 0;
        }

        var alteredNonCargoObjectsCount = 0;
        foreach (var rhinoObject in _doc.Objects)
        {
            if (rhinoObject == null || rhinoObject.IsDeleted || rhinoObject.IsInstanceDefinitionGeometry)
            {
                continue;
            }

            // Objects drawn in page space are skipped, so layout content on the pages is never
            // hidden.
            if (rhinoObject.Attributes.Space != ActiveSpace.ModelSpace)
            {
                continue;
            }

            var isSelectedCargo = rhinoObject.Id == selectedCargo.Id;
            var currentAttributes = rhinoObject.Attributes;
            // Objects already in the wanted state for every detail are skipped, so calling this
            // again only changes objects that differ.
            var needsUpdate = detailViewIds.Any(detailId => isSelectedCargo
                ? currentAttributes.HasHideInDetailOverrideSet(detailId)
                : !currentAttributes.HasHideInDetailOverrideSet(detailId));

            if (!needsUpdate)
            {
                continue;
            }

            // A copy of the attributes is edited and written back through the object table, so the
            // change joins the open undo record.
            var attributes = currentAttributes.Duplicate();
            foreach (var detailId in detailViewIds)
            {
                if (isSelectedCargo)
                {
                    if (attributes.HasHideInDetailOverrideSet(detailId))
                    {
                        attributes.RemoveHideInDetailOverride(detailId);
                    }

                    continue;
                }

                if (!attributes.HasHideInDetailOverrideSet(detailId))
                {
                    attributes.AddHideInDetailOverride(detailId);
                }
            }

            _doc.Objects.ModifyAttributes(rhinoObject, attributes, quiet: true);
            if (!isSelectedCargo)
            {
                alteredNonCargoObjectsCount++;
            }
        }

        return alteredNonCargoObjectsCount;
    }

    /// <summary>
    /// Uses the cargo's world bounding box and one shared scale for all parallel details. Each
    /// detail is made the active detail before its viewport is changed, and its viewport and object
    /// changes are committed. The page itself is made active again at the end so no single detail
    /// stays active.
    /// </summary>
    private void ScaleDetailViews(RhinoPageView pageView, InstanceObject selectedCargo, DetailViewObject[] detailViews)
    {
        var boundingBox = RhinoObjectUtils.GetWorldBoundingBox(selectedCargo, Transform.Identity, false, false);
        if (!boundingBox.IsValid)
        {
            Logger.Warn("Could not calculate cargo bounding box for detail centering.");
            return;
        }

        var scale = GetBestFitScale(selectedCargo, detailViews);
        var perspectiveSides = GetPerspectiveSides(detailViews);

        _ = pageView.SetPageAsActive();

        foreach (var detailView in detailViews)
        {
            if (detailView?.DetailGeometry == null)
            {
                continue;
            }

            if (!pageView.SetActiveDetail(detailView.Id))
            {
                continue;
            }

            if (detailView.DetailGeometry.IsParallelProjection)
            {
                // Zooming centres the cargo, then SetScale sets the magnification: with a scale of
                // 20, 20 model units appear as 1 page unit. Without a scale, only the zoom is
                // used.
                detailView.Viewport.ZoomBoundingBox(boundingBox);
                if (scale.HasValue && scale.Value > 0.0)
                {
                    _ = detailView.DetailGeometry.SetScale(scale.Value, _doc.ModelUnitSystem, 1.0, _doc.PageUnitSystem);
                }
            }
            else
            {
                // A perspective detail with no entry in the map is treated as Left.
                var perspectiveSide = perspectiveSides.TryGetValue(detailView.Id, out var side)
                    ? side
                    : PerspectiveSide.Left;

                FitPerspectiveDetail(detailView, boundingBox, perspectiveSide);
            }

            detailView.CommitViewportChanges();
            _ = detailView.CommitChanges();
        }

        _ = pageView.SetPageAsActive();
    }

    /// <summary>
    /// Sorts perspective details by the left edge of their frame on the page; the leftmost gets
    /// Left and all others get Right. With frames at x = 10, 150 and 80, the one at 10 is Left and
    /// those at 80 and 150 are Right. Frames with no valid bounds sort last.
    /// </summary>
    private static Dictionary<Guid, PerspectiveSide> GetPerspectiveSides(DetailViewObject[] detailViews)
    {
        var perspectiveDetails = detailViews
            .Where(detail => detail?.DetailGeometry != null)
            .Where(detail => !detail.DetailGeometry.IsParallelProjection)
            .Select(detail => new
            {
                Detail = detail,
                Bounds = detail.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty
            })
            .OrderBy(entry => entry.Bounds.IsValid ? entry.Bounds.Min.X : double.MaxValue)
            .ToList();

        var sides = new Dictionary<Guid, PerspectiveSide>();
        for (var i = 0; i < perspectiveDetails.Count; i++)
        {
            var detail = perspectiveDetails[i].Detail;
            if (detail == null || detail.Id == Guid.Empty)
            {
                continue;
            }

            sides[detail.Id] = i == 0 ? PerspectiveSide.Left : PerspectiveSide.Right;
        }

        return sides;
    }

    /// <summary>
    /// Sets the 50 mm lens, aims from the chosen side with an up vector derived from world Z, then
    /// backs the camera away from the box centre until every box corner is in view. If the axes,
    /// angles or distance cannot be found, the viewport is left as it is.
    /// </summary>
    private static void FitPerspectiveDetail(DetailViewObject detailView, BoundingBox boundingBox, PerspectiveSide side)
    {
        if (detailView?.Viewport is not {} viewport || !boundingBox.IsValid)
        {
            return;
        }

        if (!viewport.IsPerspectiveProjection)
        {
            _ = viewport.ChangeToPerspectiveProjection(true, DefaultPerspectiveLensLengthMm);
        }
        else
        {
            viewport.Camera35mmLensLength = DefaultPerspectiveLensLengthMm;
        }

        var target = boundingBox.Center;
        var cameraDirection = GetPerspectiveCameraDirection(side);
        if (!TryGetCameraAxes(cameraDirection, Vector3d.ZAxis, out var cameraX, out var cameraY))
        {
            return;
        }

        _ = viewport.SetCameraDirection(cameraDirection, false);
        // The up vector is set before reading the camera angles and again after moving the camera,
        // so the final camera keeps the up vector built from world Z.
        viewport.CameraUp = cameraY;

        if (!viewport.GetCameraAngle(out var _, out var halfVerticalAngle, out var halfHorizontalAngle))
        {
            return;
        }

        var distance = GetPerspectiveCameraDistance(
            boundingBox,
            target,
            cameraDirection,
            cameraX,
            cameraY,
            halfHorizontalAngle,
            halfVerticalAngle);

        if (distance <= RhinoMath.ZeroTolerance)
        {
            return;
        }

        // The camera sits at the given distance from the centre, opposite the viewing direction,
        // so it looks at the target.
        var cameraLocation = target - (cameraDirection * distance);
        viewport.SetCameraLocations(target, cameraLocation);

        viewport.CameraUp = cameraY;
    }

    /// <summary>
    /// The horizontal part is normalized and then tilted: cos 30° ≈ 0.866 goes horizontal and sin
    /// 30° = 0.5 goes downward. For Left this gives about (-0.612, -0.612, -0.5).
    /// </summary>
    private static Vector3d GetPerspectiveCameraDirection(PerspectiveSide side)
    {
        var horizontal = Vector3d.XAxis * -1.0 + side switch
        {
            PerspectiveSide.Left => Vector3d.YAxis * -1.0,
            _ => Vector3d.YAxis
        };

        horizontal.Unitize();

        var elevation = MathUtils.AngleToRadians(PerspectiveElevationDegrees);
        var direction = (horizontal * Math.Cos(elevation)) + ((-Vector3d.ZAxis) * Math.Sin(elevation));
        direction.Unitize();

        return direction;
    }

    /// <summary>
    /// Screen right is direction × up and true up is right × direction, which gives a right-handed
    /// frame. The method fails and returns Unset vectors when the direction is parallel to the up
    /// axis, because the cross product is then zero and cannot be unitized.
    /// </summary>
    private static bool TryGetCameraAxes(Vector3d cameraDirection, Vector3d upAxis, out Vector3d cameraX, out Vector3d cameraY)
    {
        cameraX = Vector3d.CrossProduct(cameraDirection, upAxis);
        if (!cameraX.Unitize())
        {
            cameraX = Vector3d.Unset;
            cameraY = Vector3d.Unset;
            return false;
        }

        cameraY = Vector3d.CrossProduct(cameraX, cameraDirection);
        if (!cameraY.Unitize())
        {
            cameraX = Vector3d.Unset;
            cameraY = Vector3d.Unset;
            return false;
        }

        return true;
    }

    /// <summary>
    /// A corner at lateral distance e from the view axis fits inside half-angle a when its depth
    /// from the camera is at least e / tan a. Its depth is the camera distance minus its offset
    /// toward the camera, so the distance must be at least planeOffset + e / tan a. The largest
    /// value over all corners and both axes is kept. Example: extentX 2, extentY 1, planeOffset 1,
    /// tanH 0.5 and tanV 0.4 give max(5, 3.5) = 5. That becomes 5 × 1.08 = 5.4, plus 0.3 for a
    /// diagonal of 6, so 5.7. Degenerate angles return 0, which the caller reads as "leave the
    /// camera".
    /// </summary>
    private static double GetPerspectiveCameraDistance(
        BoundingBox boundingBox,
        Point3d target,
        Vector3d cameraDirection,
        Vector3d cameraX,
        Vector3d cameraY,
        double halfHorizontalAngle,
        double halfVerticalAngle)
    {
        var tanHorizontal = Math.Tan(halfHorizontalAngle);
        var tanVertical = Math.Tan(halfVerticalAngle);
        if (tanHorizontal <= RhinoMath.ZeroTolerance || tanVertical <= RhinoMath.ZeroTolerance)
        {
            return 0.0;
        }

        var cameraPlaneNormal = -cameraDirection;
        var requiredDepth = 0.0;

        foreach (var corner in boundingBox.GetCorners())
        {
            var offset = corner - target;
            var extentX = Math.Abs(offset * cameraX);
            var extentY = Math.Abs(offset * cameraY);
            var planeOffset = offset * cameraPlaneNormal;

            var requiredDepthForCorner = Math.Max(
                planeOffset + (extentX / tanHorizontal),
                planeOffset + (extentY / tanVertical));

            requiredDepth = Math.Max(requiredDepth, requiredDepthForCorner);
        }

        // A required depth of about zero, as for a box shrunk to its centre, gives no usable
        // distance.
        if (requiredDepth <= RhinoMath.ZeroTolerance)
        {
            return 0.0;
        }

        var depthPadding = boundingBox.Diagonal.Length * PerspectiveDepthPaddingFactor;
        return (requiredDepth * PerspectiveFitPadding) + depthPadding;
    }

    /// <summary>
    /// For each parallel detail, the projected cargo size is divided by the detail frame size and
    /// the larger axis ratio is used. The largest value across details is kept, so the cargo fits
    /// in all of them at one scale. Projected 12×4 in a 200×100 frame gives 0.06, and another
    /// detail needing 0.08 makes 0.08 the result. The method warns only when parallel details exist
    /// but none gave a scale.
    /// </summary>
    private static double? GetBestFitScale(InstanceObject selectedCargo, DetailViewObject[] detailViews)
    {
        double? bestFitScale = null;
        var parallelDetailCount = 0;

        foreach (var detailView in detailViews)
        {
            if (detailView?.DetailGeometry == null || !detailView.DetailGeometry.IsParallelProjection)
            {
                continue;
            }

            parallelDetailCount++;

            if (!TryGetDetailPageSize(detailView, out var detailWidth, out var detailHeight) ||
                !TryGetProjectedCargoSize(selectedCargo, detailView, out var projectedWidth, out var projectedHeight))
            {
                continue;
            }

            var scale = Math.Max(projectedWidth / detailWidth, projectedHeight / detailHeight);
            if (scale <= RhinoMath.ZeroTolerance)
            {
                continue;
            }

            bestFitScale = bestFitScale.HasValue
                ? Math.Max(bestFitScale.Value, scale)
                : scale;
        }

        if (bestFitScale.HasValue && bestFitScale.Value > RhinoMath.ZeroTolerance)
        {
            return bestFitScale;
        }

        if (parallelDetailCount > 0)
        {
            Logger.Warn("Could not calculate a common cargo fit scale for the Lashing layout.");
        }

        return null;
    }

    /// <summary>
    /// Width and height come from the detail frame's page-space bounds, and both must be above
    /// tolerance. This keeps the division in GetBestFitScale from dividing by zero.
    /// </summary>
    private static bool TryGetDetailPageSize(DetailViewObject detailView, out double width, out double height)
    {
        width = 0.0;
        height = 0.0;

        var boundingBox = detailView?.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
        if (!boundingBox.IsValid)
        {
            return false;
        }

        width = boundingBox.Max.X - boundingBox.Min.X;
        height = boundingBox.Max.Y - boundingBox.Min.Y;

        return width > RhinoMath.ZeroTolerance && height > RhinoMath.ZeroTolerance;
    }

    /// <summary>
    /// Measures the cargo's bounding box in the detail camera's frame, so its X and Y extents are
    /// the on-screen width and height. One positive extent is enough, so a flat cargo seen edge-on
    /// still gives a size.
    /// </summary>
    private static bool TryGetProjectedCargoSize(
        InstanceObject selectedCargo,
        DetailViewObject detailView,
        out double width,
        out double height)
    {
        width = 0.0;
        height = 0.0;

        if (selectedCargo == null || detailView == null)
        {
            return false;
        }

        if (!detailView.Viewport.GetCameraFrame(out var cameraFrame))
        {
            return false;
        }

        var transform = Transform.ChangeBasis(Plane.WorldXY, cameraFrame);
        var boundingBox = RhinoObjectUtils.GetWorldBoundingBox(selectedCargo, transform, false, false);
        if (!boundingBox.IsValid)
        {
            return false;
        }

        width = boundingBox.Max.X - boundingBox.Min.X;
        height = boundingBox.Max.Y - boundingBox.Min.Y;

        return width > RhinoMath.ZeroTolerance || height > RhinoMath.ZeroTolerance;
    }

    /// <summary>
    /// Writes each pair through PageUtils and counts only successful writes. A failed key is
    /// skipped and not retried. A null page viewport, null dictionary or empty dictionary returns 0
    /// without touching the page.
    /// </summary>
    private static int SavePageUserTexts(RhinoPageView pageView, IReadOnlyDictionary<string, string> keyValuePairs)
    {
        if (pageView?.MainViewport == null || keyValuePairs == null || keyValuePairs.Count == 0)
        {
            return 0;
        }

        var savedValuesCount = 0;
        foreach (var kvp in keyValuePairs)
        {
            var result = PageUtils.SetUserText(pageView, kvp.Key, kvp.Value);
            if (result == Result.Success)
            {
                savedValuesCount++;
            }
        }

        return savedValuesCount;
    }

}
