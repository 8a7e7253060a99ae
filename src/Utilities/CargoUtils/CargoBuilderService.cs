/*
 * Creates and updates cargo in a Rhino document as a block definition with instances, and reports
 * every failure as a tuple with a message instead of throwing. Both public entry points first
 * validate the DTO, normalize its block path and resolve the layer context. PrepareGeometry then
 * builds either a nested reference to an imported linked block or generated box, pipe or tower
 * geometry, and appends side labels in both cases. Create adds a new definition and one instance.
 * Update rewrites the existing definition only when names, sizes or the block source change. Both
 * finish by writing cargo attributes and the target layer onto every instance of the definition,
 * with the document edits grouped in an undo record.
 */
using System.IO;
using LanriLor.Constants;
using LanriLor.Models.Cargo;
using LanriLor.Models.Layer;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LanriLor.Utilities.CargoUtils;

/// <summary>
/// Utility class for cargo-related operations, including creation and updating of cargo blocks in the Rhino document.
/// </summary>
public static class CargoBuilderService
{
    /// <summary>
    /// Creates a new cargo block instance with geometry and attributes based on the provided cargo data.
    /// </summary>
    public static (bool success, Guid instanceId, string? error) Create(
        RhinoDoc doc,
        CargoCreateUpdateDto cargoDto,
        Transform instanceTransform,
        bool redraw = false)
    {
        // Validation runs before anything touches the document, so a rejected DTO leaves no
        // layers, definitions or log entries behind.
        var validation = ValidateCreateInputs(doc, cargoDto);
        if (!validation.success)
        {
            return (false, Guid.Empty, validation.error);
        }

        // The block path is normalized before geometry preparation. A path that does not resolve
        // to an existing file becomes null, so creation then falls back to generated geometry
        // built from the DTO sizes.
        NormalizeBlockPath(cargoDto);
        Logger.Info("Start create cargo " + cargoDto.Items);
        var colorPreference = cargoDto.ColorPreference;
        // Layer lookup can fail when any required cargo layer is missing. That is checked here,
        // before a block name is reserved or geometry is built.
        var layerResult = BuildCargoContext(doc, cargoDto);
        if (!layerResult.success)
        {
            return (false, Guid.Empty, layerResult.error);
        }

        var layerContext = layerResult.layerContext!;
        // The name returned here becomes the definition name. When it differs from the requested
        // name, the DTO is rewritten so that the side labels and instance attributes show the same
        // name as the definition.
        var uniqueCargoName = BlockUtils.GetUniqueBlockName(doc, cargoDto.Items);
        Logger.Info("Cargo block name to create " + uniqueCargoName);
        if (!uniqueCargoName.Equals(cargoDto.Items))
        {
            cargoDto.Items = uniqueCargoName;
            Logger.Info("Change item name to " + uniqueCargoName + " because of duplication!");
        }

        // Requested sizes are converted from metres to millimetres, and a size that is not set
        // stays null. PrepareGeometry needs them only when force scaling a linked block.
        var (requestedLengthMm, requestedWidthMm, requestedHeightMm) = ToRequestedMillimeters(cargoDto);
        var geometryResult = PrepareGeometry(
            doc,
            cargoDto,
            layerContext,
            cargoDto.ForceScale,
            requestedLengthMm,
            requestedWidthMm,
            requestedHeightMm);
        if (!geometryResult.success)
        {
            return (false, Guid.Empty, geometryResult.error);
        }

        // These values come out of the prepared result before the undo record starts. Geometry
        // preparation, including any linked block import, runs outside the recorded step.
        var geometries = geometryResult.result!.Geometry;
        var attributesList = geometryResult.result.Attributes;
        var linkedDefinitionIndex = geometryResult.result.LinkedDefinitionIndex;
        var linkedDefinitionCreated = geometryResult.result.LinkedDefinitionCreated;

        var undoRecord = doc.BeginUndoRecord("Create Cargo");
        var definitionIndex = -1;
        var instanceId = Guid.Empty;

        try
        {
            // The definition's base point is the world origin. PrepareGeometry has already moved
            // linked geometry so that its bounding box minimum sits there.
            definitionIndex = doc.InstanceDefinitions.Add(
                uniqueCargoName,
                string.Empty,
                Point3d.Origin,
                geometries,
                attributesList);

            if (definitionIndex < 0)
            {
                return HandleCreateFailure("Failed to create cargo block definition.");
            }

            // The transform is checked only after the definition exists, so an invalid transform
            // still goes through HandleCreateFailure and the new definition is removed.
            if (!instanceTransform.IsValid)
            {
                return HandleCreateFailure("Failed to resolve cargo instance transform.");
            }

            instanceId = doc.Objects.AddInstanceObject(definitionIndex, instanceTransform);
            if (instanceId == Guid.Empty)
            {
                return HandleCreateFailure("Failed to create cargo instance.");
            }

            // Looking the instance up again confirms it exists in the object table before
            // attributes are written to it through UpdateGroupCargoData.
            var instanceObject = doc.Objects.FindId(instanceId);
            if (instanceObject == null)
            {
                return HandleCreateFailure("Cargo instance not found after creation.");
            }

            var definition = doc.InstanceDefinitions[definitionIndex];
            if (definition == null)
            {
                return HandleCreateFailure("Failed to retrieve cargo block definition.");
            }

            // Colour preference selects the POL, POD or reference layer. When no preference
            // applies, a new cargo instance falls back to the base Cargo layer.
            var targetLayerIndex = ResolveTargetLayerIndex(colorPreference, layerContext, layerContext.CargoLayer);
            // Stored dimensions are the prepared millimetre values converted back to metres. For a
            // force scaled or pipe cargo, these may differ from the raw DTO sizes.
            UpdateGroupCargoData(
                doc,
                definition,
                targetLayerIndex,
                cargoDto,
                MathUtils.MillimetersToMeters(geometryResult.result.LengthMm),
                MathUtils.MillimetersToMeters(geometryResult.result.WidthMm),
                MathUtils.MillimetersToMeters(geometryResult.result.HeightMm));

            // With an undefined colour preference the instance stays on the fallback layer, so
            // only a warning is logged and the creation still succeeds.
            if (colorPreference.Equals(ColorBy.Undefined))
            {
                Logger.Warn("Reassign cargo layer manually for correct color!", true);
            }

            if (redraw)
            {
                doc.Views.Redraw();
            }

            Logger.Info($"Create cargo id {instanceId} successfully!");
            return (true, instanceId, null);
        }
        catch (Exception ex)
        {
            Logger.Error("Create cargo failed.", ex, true);
            return HandleCreateFailure(ex.Message);
        }
        finally
        {
            // The undo record is closed on every path, including early returns and exceptions, so
            // Rhino never keeps an open record.
            doc.EndUndoRecord(undoRecord);
        }

        (bool success, Guid instanceId, string? error) HandleCreateFailure(string message)
        {
            if (instanceId != Guid.Empty)
            {
                doc.Objects.Delete(instanceId, true);
            }

            if (definitionIndex >= 0)
            {
                doc.InstanceDefinitions.Delete(definitionIndex, true, true);
            }

            if (linkedDefinitionCreated && linkedDefinitionIndex >= 0)
            {
                doc.InstanceDefinitions.Delete(linkedDefinitionIndex, true, true);
            }

            return (false, Guid.Empty, message);
        }
    }

    /// <summary>
    /// Updates an existing cargo block instance with new geometry and attributes based on the provided cargo data.
    /// </summary>
    public static (bool success, string? error) Update(
        RhinoDoc doc,
        Guid cargoId,
        CargoCreateUpdateDto cargoDto,
        bool isRedraw = false)
    {
        // Update validates the cargo id before the DTO, so an empty id fails without the DTO being
        // checked.
        var validation = ValidateUpdateInputs(doc, cargoId, cargoDto);
        if (!validation.success)
        {
            return (false, validation.error);
        }

        NormalizeBlockPath(cargoDto);

        // The id must refer to a block instance. Any other object type, or a missing object, is
        // reported as not found.
        if (doc.Objects.FindId(cargoId) is not InstanceObject instanceObject)
        {
            return (false, "Cargo instance not found.");
        }

        var definition = instanceObject.InstanceDefinition;
        if (definition == null)
        {
            return (false, "Cargo block definition not found.");
        }

        Logger.Info($"Start update cargo {cargoDto.Items} ({cargoId})", true);
        // Current values are read from the instance's stored attributes. A missing size attribute
        // falls back to double.MinValue rather than a plausible size.
        var existingItems = instanceObject.GetString("Items", "");
        var existingLength = instanceObject.GetDouble("Length", double.MinValue);
        var existingWidth = instanceObject.GetDouble("Width", double.MinValue);
        var existingHeight = instanceObject.GetDouble("Height", double.MinValue);
        var existingBlockPath = BlockUtils.GetOriginalLocation(doc, cargoId);
        // When the DTO carries no usable path, possibly because NormalizeBlockPath cleared a path
        // that does not exist, the instance keeps its existing block source. In that case
        // blockPathChanged stays false.
        if (string.IsNullOrWhiteSpace(cargoDto.BlockSourcePath) && !string.IsNullOrWhiteSpace(existingBlockPath))
        {
            cargoDto.BlockSourcePath = existingBlockPath;
        }

        // A change to the name or to any size counts as a metadata change and forces the
        // definition to be rebuilt, because the side labels embed both.
        var hasMetadataChange = !MathUtils.StringEquals(existingItems, cargoDto.Items)
                                || !MathUtils.Equals(existingLength, cargoDto.Length)
                                || !MathUtils.Equals(existingWidth, cargoDto.Width)
                                || !MathUtils.Equals(existingHeight, cargoDto.Height);

        var blockPathChanged = !string.IsNullOrWhiteSpace(cargoDto.BlockSourcePath) &&
                               !MathUtils.PathEquals(existingBlockPath, cargoDto.BlockSourcePath);
        // Example: if only the colour preference changes, this stays false and just the attributes
        // and layer are rewritten. With ForceScale and a block source set, the linked block is
        // always re-imported and rescaled, even when the sizes are unchanged.
        var needsGeometryRebuild = hasMetadataChange || blockPathChanged ||
                                   (cargoDto.ForceScale && !string.IsNullOrWhiteSpace(cargoDto.BlockSourcePath));

        var layerResult = BuildCargoContext(doc, cargoDto);
        if (!layerResult.success)
        {
            return (false, layerResult.error);
        }

        var layerContext = layerResult.layerContext!;
        // Unlike Create, the fallback here is the instance's current layer. An update without a
        // colour preference therefore does not move the cargo.
        var targetLayerIndex = ResolveTargetLayerIndex(
            cargoDto.ColorPreference,
            layerContext,
            instanceObject.Attributes.LayerIndex);

        var undoRecord = doc.BeginUndoRecord("Update Cargo");
        // Both values start as "nothing imported", so a failure before geometry preparation never
        // deletes a definition.
        var linkedDefinitionIndex = -1;
        var linkedDefinitionCreated = false;

        try
        {
            double resolvedLength;
            double resolvedWidth;
            double resolvedHeight;

            if (needsGeometryRebuild)
            {
                Logger.Info($"Rebuild cargo {cargoId} geometries!", true);
                var (requestedLengthMm, requestedWidthMm, requestedHeightMm) = ToRequestedMillimeters(cargoDto);
                var geometryResult = PrepareGeometry(
                    doc,
                    cargoDto,
                    layerContext,
                    cargoDto.ForceScale,
                    requestedLengthMm,
                    requestedWidthMm,
                    requestedHeightMm);
                if (!geometryResult.success)
                {
                    return HandleUpdateFailure(geometryResult.error!);
                }

                linkedDefinitionIndex = geometryResult.result!.LinkedDefinitionIndex;
                linkedDefinitionCreated = geometryResult.result.LinkedDefinitionCreated;

                // The existing definition index is reused, so every instance of this block picks
                // up the new geometry. The instance id stays the same.
                if (!doc.InstanceDefinitions.ModifyGeometry(
                        definition.Index,
                        geometryResult.result.Geometry,
                        geometryResult.result.Attributes))
                {
                    return HandleUpdateFailure("Failed to update cargo block definition.");
                }

                // In the rebuild path the stored sizes come from the prepared millimetre values,
                // converted back to metres as Create does.
                resolvedLength = MathUtils.MillimetersToMeters(geometryResult.result.LengthMm);
                resolvedWidth = MathUtils.MillimetersToMeters(geometryResult.result.WidthMm);
                resolvedHeight = MathUtils.MillimetersToMeters(geometryResult.result.HeightMm);
            }
            else
            {
                Logger.Info($"Update cargo group data {cargoId}!", true);
                // Without a rebuild, the DTO sizes win when set. Otherwise the stored metre values
                // are kept as they are, including the double.MinValue fallback.
                resolvedLength = cargoDto.Length ?? existingLength;
                resolvedWidth = cargoDto.Width ?? existingWidth;
                resolvedHeight = cargoDto.Height ?? existingHeight;
            }

            UpdateGroupCargoData(
                doc,
                definition,
                targetLayerIndex,
                cargoDto,
                resolvedLength,
                resolvedWidth,
                resolvedHeight);

            if (isRedraw)
            {
                doc.Views.Redraw();
            }

            Logger.Info($"Update cargo id {cargoId} successfully!", true);
            return (true, null);
        }
        catch (Exception ex)
        {
            Logger.Error("Update cargo failed.", ex, true);
            // Exceptions raised after the undo record begins become a failed result, and the
            // cleanup in HandleUpdateFailure still runs.
            return HandleUpdateFailure(ex.Message);
        }
        finally
        {
            doc.EndUndoRecord(undoRecord);
        }

        (bool success, string? error) HandleUpdateFailure(string message)
        {
            if (linkedDefinitionCreated && linkedDefinitionIndex >= 0)
            {
                doc.InstanceDefinitions.Delete(linkedDefinitionIndex, true, true);
            }

            return (false, message);
        }
    }

    /// <summary>
    /// Carries prepared definition content from PrepareGeometry to its callers. Geometry and
    /// Attributes are parallel lists paired by index, and the sizes are in millimetres.
    /// LinkedDefinitionIndex is -1 when no linked block was used.
    /// </summary>
    private sealed class GeometryPrepResult
    {
        public GeometryPrepResult(
            List<GeometryBase> geometry,
            List<ObjectAttributes> attributes,
            int linkedDefinitionIndex,
            bool linkedDefinitionCreated,
            double lengthMm,
            double widthMm,
            double heightMm)
        {
            // Null lists are rejected here, so callers can pass Geometry and Attributes straight
            // to the Rhino definition APIs.
            Geometry = geometry ?? throw new ArgumentNullException(nameof(geometry));
            Attributes = attributes ?? throw new ArgumentNullException(nameof(attributes));
            LinkedDefinitionIndex = linkedDefinitionIndex;
            LinkedDefinitionCreated = linkedDefinitionCreated;
            LengthMm = lengthMm;
            WidthMm = widthMm;
            HeightMm = heightMm;
        }

        public List<GeometryBase> Geometry { get; }

        public List<ObjectAttributes> Attributes { get; }

        public int LinkedDefinitionIndex { get; }

        public bool LinkedDefinitionCreated { get; }

        public double LengthMm { get; }

        public double WidthMm { get; }

        public double HeightMm { get; }
    }

    /// <summary>
    /// Builds definition content in one of two ways: a single nested reference to an imported
    /// linked block, or generated tower, pipe or box geometry. Side labels are then added in both
    /// cases. The returned sizes are the ones the labels and stored attributes use. On some linked
    /// failures the imported definition is removed before returning.
    /// </summary>
    private static (bool success, GeometryPrepResult? result, string? error) PrepareGeometry(
        RhinoDoc doc,
        CargoCreateUpdateDto cargoDto,
        CargoContext layerContext,
        bool forceScale,
        double? requestedLengthMm,
        double? requestedWidthMm,
        double? requestedHeightMm)
    {
        if (layerContext == null)
        {
            return (false, null, "Layer context is not available.");
        }

        var geometries = new List<GeometryBase>();
        var attributesList = new List<ObjectAttributes>();
        double lengthMm, widthMm, heightMm;
        // Resolving to a full path makes the file check and the linked import use one absolute
        // location, whatever the current directory is.
        var blockPath = string.IsNullOrWhiteSpace(cargoDto.BlockSourcePath)
            ? null
            : Path.GetFullPath(cargoDto.BlockSourcePath!);
        var linkedDefinitionIndex = -1;
        var linkedDefinitionCreated = false;

        if (!string.IsNullOrWhiteSpace(blockPath))
        {
            if (!File.Exists(blockPath))
            {
                return (false, null, "Block file not found.");
            }

            // The import is asked for a unique name and placed on the base Cargo layer. Whether a
            // new definition was created is recorded, so cleanup removes only what this call
            // added.
            var (linkedSuccess, linkedDefinition, definitionCreated, linkedError) = BlockUtils.ImportLinkedBlockDefinition(
                doc,
                blockPath,
                blockSourcePath: blockPath,
                layerIndex: layerContext.CargoLayer,
                generateUniqueName: true);
            if (!linkedSuccess)
            {
                return (false, null, linkedError);
            }

            linkedDefinitionIndex = linkedDefinition?.Index ?? -1;
            linkedDefinitionCreated = definitionCreated;

            if (linkedDefinition == null)
            {
                return (false, null, "Failed to prepare linked block definition.");
            }

            // This identity reference is a placeholder. It is always replaced below by the
            // translated or scaled version, once the bounding box is known.
            geometries.Add(new InstanceReferenceGeometry(linkedDefinition.Id, Transform.Identity));
            var blockAttr = new ObjectAttributes
            {
                LayerIndex = layerContext.CargoLayer,
                ColorSource = ObjectColorSource.ColorFromParent,
                PlotColorSource = ObjectPlotColorSource.PlotColorFromDisplay
            };
            attributesList.Add(blockAttr);

            // The bounding box is measured in model units. A box that is not valid cannot be
            // placed or scaled, so the import is rolled back.
            var bbox = BlockUtils.GetBoundingBoxBlockDefinition(linkedDefinition);
            if (!bbox.IsValid)
            {
                return FailLinked("Failed to compute bounding box from linked block.");
            }

            // The scale factor converts model units to millimetres. Example with metre model
            // units: a box from (0.1, 0.05, 0) to (2.1, 1.05, 0.5) measures 2000 × 1000 × 500 mm.
            var unitScale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
            var blockLengthMm = Math.Abs(bbox.Max.X - bbox.Min.X) * unitScale;
            var blockWidthMm = Math.Abs(bbox.Max.Y - bbox.Min.Y) * unitScale;
            var blockHeightMm = Math.Abs(bbox.Max.Z - bbox.Min.Z) * unitScale;
            // Moving the box minimum to the origin lines the block up with the definition base
            // point. In the example above the translation is (-0.1, -0.05, 0).
            var translationToOrigin = Transform.Translation(-bbox.Min.X, -bbox.Min.Y, -bbox.Min.Z);
            Logger.Info($"Pre transform cargo matrix {translationToOrigin}", true);
            if (forceScale)
            {
                // Force scaling needs all three target sizes to be positive. A missing or zero
                // size would give a degenerate or undefined scale factor.
                if (requestedLengthMm == null || requestedLengthMm <= 0 ||
                    requestedWidthMm == null || requestedWidthMm <= 0 ||
                    requestedHeightMm == null || requestedHeightMm <= 0)
                {
                    return FailLinked("Length/Width/Height must be provided when force scaling a block.");
                }

                // A flat block, for example one with zero height, would make the division below
                // divide by zero, so it is rejected.
                if (blockLengthMm <= 0 || blockWidthMm <= 0 || blockHeightMm <= 0)
                {
                    return FailLinked("Linked block has zero-size bounding box; cannot scale.");
                }

                // The factors are ratios of millimetres to millimetres, so they do not depend on
                // model units. Example: a request of 4000 × 1000 × 500 mm against the 2000 × 1000
                // × 500 mm block gives sx = 2, sy = 1, sz = 1.
                var sx = requestedLengthMm.Value / blockLengthMm;
                var sy = requestedWidthMm.Value / blockWidthMm;
                var sz = requestedHeightMm.Value / blockHeightMm;
                // In the product, the translation is applied first and then scaling about the
                // world origin, so the scaled block stays anchored at the origin.
                var finalTransform = Transform.Scale(Plane.WorldXY, sx, sy, sz) * translationToOrigin;
                Logger.Info($"Final transform cargo matrix {finalTransform}", true);
                geometries[0] = new InstanceReferenceGeometry(linkedDefinition.Id, finalTransform);
                // With force scaling, the labels and attributes report the requested sizes.
                // Without it, they report the block's own measured sizes.
                lengthMm = requestedLengthMm.Value;
                widthMm = requestedWidthMm.Value;
                heightMm = requestedHeightMm.Value;
            }
            else
            {
                geometries[0] = new InstanceReferenceGeometry(linkedDefinition.Id, translationToOrigin);
                lengthMm = blockLengthMm;
                widthMm = blockWidthMm;
                heightMm = blockHeightMm;
            }
        }
        else
        {
            // Generated geometry assumes the DTO carries all three sizes whenever no block path is
            // set.
            lengthMm = MathUtils.MetersToMillimeters(cargoDto.Length!.Value);
            widthMm = MathUtils.MetersToMillimeters(cargoDto.Width!.Value);
            heightMm = MathUtils.MetersToMillimeters(cargoDto.Height!.Value);

            // Tower attributes are built from the whole geometries list. At this point that list
            // holds only the tower geometry.
            if (cargoDto.CargoType == CargoType.TowerSection)
            {
                var (towerSuccess, towerResult, towerError) = TowerGeometryBuilder.Build(doc, cargoDto, layerContext);
                if (!towerSuccess)
                {
                    return (false, null, towerError);
                }

                geometries.AddRange(towerResult.Geometry);
                attributesList.AddRange(CargoUtilities.BuildDefinitionAttributes(geometries,
                    layerContext.CargoLayer,
                    layerContext.BoxLayer,
                    layerContext.HatchLayer));
            }
            else if (cargoDto.CargoType == CargoType.Pipe)
            {
                var (pipeSuccess, pipeResult, pipeError) = PipeGeometryBuilder.Build(doc,
                    lengthMm,
                    widthMm,
                    heightMm,
                    layerContext);
                if (!pipeSuccess)
                {
                    return (false, null, pipeError);
                }

                geometries.AddRange(pipeResult.Geometry);
                attributesList.AddRange(CargoUtilities.BuildDefinitionAttributes(pipeResult.Geometry,
                    layerContext.CargoLayer,
                    layerContext.BoxLayer,
                    layerContext.HatchLayer));
                // The pipe builder reports its own final sizes, and these replace the DTO-derived
                // values for the labels and stored attributes.
                lengthMm = pipeResult.LengthMm;
                widthMm = pipeResult.WidthMm;
                heightMm = pipeResult.HeightMm;
            }
            else
            {
                // Any cargo type other than tower section or pipe gets a generated box.
                var boxGeometry = CargoUtilities
                    .BuildBoxGeometry(doc, lengthMm, widthMm, heightMm)
                    .ToList();
                geometries.AddRange(boxGeometry);
                attributesList.AddRange(CargoUtilities.BuildDefinitionAttributes(boxGeometry,
                    layerContext.CargoLayer,
                    layerContext.BoxLayer,
                    layerContext.HatchLayer));
            }
        }

        // This catches a builder that succeeded but returned no geometry, which would otherwise
        // produce an empty block definition.
        if (geometries.Count == 0)
        {
            return (false, null, "No geometry available to create cargo.");
        }

        // Labels use the final millimetre sizes and the item name. In Create, that name is already
        // the unique block name.
        var sideLabels = CargoLabelHelper.BuildSideTexts(
            doc,
            cargoDto.Items,
            lengthMm,
            widthMm,
            heightMm,
            layerContext.DetailTextLayer,
            layerContext.ModelTextLayer);
        // The label pairs are added after the body geometry, keeping the geometry and attribute
        // lists aligned index for index.
        foreach (var (geom, attr) in sideLabels.ToList())
        {
            geometries.Add(geom);
            attributesList.Add(attr);
        }

        var prepResult = new GeometryPrepResult(
            geometries,
            attributesList,
            linkedDefinitionIndex,
            linkedDefinitionCreated,
            lengthMm,
            widthMm,
            heightMm);
        return (true, prepResult, null);

        (bool success, GeometryPrepResult? result, string? error) FailLinked(string error)
        {
            // No caller gets the index on failure, so a linked definition imported here is
            // removed here.
            if (linkedDefinitionCreated)
            {
                doc.InstanceDefinitions.Delete(linkedDefinitionIndex, true, true);
            }

            return (false, null, error);
        }
    }

    /// <summary>
    /// Converts each metre size to millimetres separately, keeping null for sizes the DTO leaves
    /// unset.
    /// </summary>
    private static (double? length, double? width, double? height) ToRequestedMillimeters(CargoCreateUpdateDto dto)
    {
        var length = dto.Length == null ? null : (double?)MathUtils.MetersToMillimeters(dto.Length.Value);
        var width = dto.Width == null ? null : (double?)MathUtils.MetersToMillimeters(dto.Width.Value);
        var height = dto.Height == null ? null : (double?)MathUtils.MetersToMillimeters(dto.Height.Value);
        return (length, width, height);
    }

    /// <summary>
    /// Checks run in order: document, then DTO, then the DTO's own TryValidate, whose message is
    /// returned unchanged.
    /// </summary>
    private static (bool success, string? error) ValidateCreateInputs(RhinoDoc doc, CargoCreateUpdateDto dto)
    {
        if (doc == null)
        {
            return (false, "Document is not available.");
        }

        if (dto == null)
        {
            return (false, "Cargo is missing.");
        }

        if (!dto.TryValidate(out var message))
        {
            return (false, message);
        }

        return (true, null);
    }

    /// <summary>
    /// Adds only the cargo id check and then uses the same rules as creation.
    /// </summary>
    private static (bool success, string? error) ValidateUpdateInputs(
        RhinoDoc doc,
        Guid cargoId,
        CargoCreateUpdateDto dto)
    {
        if (cargoId == Guid.Empty)
        {
            return (false, "Cargo id is invalid.");
        }

        return ValidateCreateInputs(doc, dto);
    }

    /// <summary>
    /// Directly updates the cargo data of all instances of the given block definition.
    /// </summary>
    private static void UpdateGroupCargoData(
        RhinoDoc doc,
        InstanceDefinition definition,
        int targetLayer,
        CargoCreateUpdateDto cargoDto,
        double length,
        double width,
        double height)
    {
        // The dimensions arrive in metres from both Create and Update.
        var dimensions = new CargoInstanceDimensions(length, width, height);

        // Every instance referencing this definition is selected, so editing one cargo also
        // rewrites the attributes and layer of all its copies.
        var instances = doc.Objects
            .GetObjectList(ObjectType.InstanceReference)
            .OfType<InstanceObject>()
            .Where(o =>
                o.InstanceDefinition?.Id == definition.Id);

        foreach (var instance in instances)
        {
            // Attributes are changed on a duplicate and then written back with ModifyAttributes,
            // rather than being changed in place on the live object.
            var attr = instance.Attributes.Duplicate();
            CargoUtilities.ApplyCargoInstanceAttributes(attr, cargoDto, dimensions, targetLayer);
            doc.Objects.ModifyAttributes(instance, attr, true);
        }
    }

    private static (bool success, string? error, CargoContext? layerContext) BuildCargoContext(
        RhinoDoc doc,
        CargoCreateUpdateDto dto)
    {
        if (doc == null)
        {
            return (false, "Document is not available.", null);
        }

        // The eleven layers are looked up by full path. The POL, POD and reference layer names are
        // built from the DTO values, so different ports or references resolve to different
        // sublayers.
        var cargoLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo", true, false);
        var cargoBoxLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::Box", true, false);
        var cargoHatchLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::Hatch", true, false);
        var cargoTopLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::TopView", true, false);
        var cargoSideLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::SideView", true, false);
        var cargoAftLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::AftView", true, false);
        var cargoPolLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::POL::" + dto.PortOfLoading, true, true);
        var cargoPodLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::POD::" + dto.PortOfDestination, true, true);
        var cargoRefLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::Ref::" + dto.Reference, true, true);
        var cargoDetailTextLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::Detailtext", true, false);
        var cargoModelTextLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::Modeltext", true, false);

        // If any one of the eleven layers is missing, the whole operation fails, so creating or
        // updating cargo needs all of them to resolve.
        if (cargoLayer == null
            || cargoBoxLayer == null
            || cargoHatchLayer == null
            || cargoTopLayer == null
            || cargoSideLayer == null
            || cargoAftLayer == null
            || cargoPolLayer == null
            || cargoPodLayer == null
            || cargoRefLayer == null
            || cargoDetailTextLayer == null
            || cargoModelTextLayer == null)
        {
            return (false, "Cargo layers are missing on document.", null);
        }

        // Only layer indices are stored in the context. Later steps refer to layers by index
        // through it.
        var context = new CargoContextBuilder()
            .WithCargoLayer(cargoLayer.Index)
            .WithBoxLayer(cargoBoxLayer.Index)
            .WithHatchLayer(cargoHatchLayer.Index)
            .WithTopViewLayer(cargoTopLayer.Index)
            .WithSideViewLayer(cargoSideLayer.Index)
            .WithAftViewLayer(cargoAftLayer.Index)
            .WithPolLayer(cargoPolLayer.Index)
            .WithPodLayer(cargoPodLayer.Index)
            .WithRefLayer(cargoRefLayer.Index)
            .WithDetailTextLayer(cargoDetailTextLayer.Index)
            .WithModelTextLayer(cargoModelTextLayer.Index)
            .Build();

        return (true, null, context);
    }

    /// <summary>
    /// Example: ColorBy.Pod with PodLayer 7 returns 7. ColorBy.Pol with PolLayer -1, or
    /// ColorBy.Undefined, returns the fallback.
    /// </summary>
    private static int ResolveTargetLayerIndex(
        ColorBy preference,
        CargoContext layerContext,
        int fallbackLayerIndex)
    {
        switch (preference)
        {
            case ColorBy.Pol when layerContext.PolLayer >= 0:
                return layerContext.PolLayer;
            case ColorBy.Pod when layerContext.PodLayer >= 0:
                return layerContext.PodLayer;
            case ColorBy.Reference when layerContext.RefLayer >= 0:
                return layerContext.RefLayer;
            default:
                return fallbackLayerIndex;
        }
    }

    /// <summary>
    /// Null or blank paths are left as they are. Any other path becomes absolute if the file
    /// exists, and null otherwise.
    /// </summary>
    private static void NormalizeBlockPath(CargoCreateUpdateDto dto)
    {
        if (dto == null || string.IsNullOrWhiteSpace(dto.BlockSourcePath))
        {
            return;
        }

        try
        {
            var absolutePath = Path.GetFullPath(dto.BlockSourcePath);
            dto.BlockSourcePath = File.Exists(absolutePath) ? absolutePath : null;
        }
        catch
        {
            dto.BlockSourcePath = null;
        }
    }
}
