/*
 * Replaces each selected tower section instance with an instance of a new wrapper block whose only
 * content is a reference to the tower's own definition, placed on the cargo layer. Execute filters
 * the context's targets to tower sections and keeps instances that already use a wrapper. For the
 * rest it calls EnsureWrapperBlockDefinition and then TryReplaceInstanceWithWrapperBlock. The
 * resulting ids are handed to ReplaceTargetCargoIds so later steps see the wrappers instead of the
 * deleted originals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriLor.Utilities;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LanriLor.Workflows.Lashing.Steps
{
    /// <summary>
    /// Wrap selected single-cell tower sections into wrapper blocks that contain one instance of the source definition.
    /// </summary>
    internal sealed class TowerSectionWrapWithLashingStep : ICargoLashingWorkflowStep
    {
        /// <summary>
        /// The suffix marks a definition as a wrapper, and IsLashingWrapperDefinition looks for it by
        /// substring, so changing it leaves wrappers already in existing drawings unrecognised.
        /// </summary>
        private const string BlockNameWrapperSuffix = "_withlashing";

        public string Name => "CreateTowerWrapperBlockStep";

        public CargoLashingStepResult Execute(CargoLashingWorkflowContext context)
        {
            if (context?.Doc == null)
            {
                return CargoLashingStepResult.Fail("Document is not available.");
            }

            // Targets that are not tower sections are dropped here and are not among the ids
            // passed to ReplaceTargetCargoIds.
            var towerSectionInstances = context.ValidateTargetInstances()
                .Where(cargo => StepHelperUtils.IsTowerSection(context.Doc, cargo))
                .ToList();

            if (towerSectionInstances.Count == 0)
            {
                return CargoLashingStepResult.Fail("No tower section instances were selected for wrapping.");
            }

            // Holds the id each tower ends up with: its own id if already wrapped, otherwise the
            // new wrapper instance id. wrappedCount counts only new wrappers; three towers with
            // one already wrapped give three ids and wrappedCount 2.
            var replacedCargoIds = new List<Guid>(towerSectionInstances.Count);
            var wrappedCount = 0;

            foreach (var sourceInstance in towerSectionInstances)
            {
                Logger.Debug($"run here with instance {sourceInstance.Id}");
                var sourceDefinition = sourceInstance.InstanceDefinition;
                // Instances without a live definition are skipped without an error, so their ids
                // drop out of the list.
                if (sourceDefinition == null || sourceDefinition.IsDeleted)
                {
                    continue;
                }

                // An already wrapped tower is kept as it is, so running the step twice does not
                // nest a wrapper inside a wrapper.
                if (IsLashingWrapperDefinition(sourceDefinition))
                {
                    replacedCargoIds.Add(sourceInstance.Id);
                    continue;
                }

                // A new wrapper definition is made for every instance, even when several instances
                // share one source definition. A failure returns at once; towers replaced in
                // earlier iterations stay replaced, and the context's target ids are left
                // unchanged.
                if (!EnsureWrapperBlockDefinition(context, sourceDefinition, out var wrapperDefinition, out var definitionError))
                {
                    return CargoLashingStepResult.Fail($"Tower definition '{sourceDefinition.Name}': {definitionError}");
                }

                if (!TryReplaceInstanceWithWrapperBlock(context.Doc, sourceInstance, wrapperDefinition, out var newInstanceId, out var replaceError))
                {
                    return CargoLashingStepResult.Fail($"Tower '{sourceInstance.Id}' could not be wrapped: {replaceError}");
                }

                replacedCargoIds.Add(newInstanceId);
                wrappedCount++;
            }

            // Reached only when every tower section had a missing or deleted definition.
            if (replacedCargoIds.Count == 0)
            {
                return CargoLashingStepResult.Fail("No valid tower section instances were found for wrapping.");
            }
            context.ReplaceTargetCargoIds(replacedCargoIds);
            

            // With every tower already wrapped, wrappedCount stays 0 and the step still succeeds.
            return wrappedCount == 0
                ? CargoLashingStepResult.Ok("All selected tower sections already use a with lashing wrapper.")
                : CargoLashingStepResult.Ok($"Wrapped {wrappedCount} tower section instance(s) to with lashing block(s).");
        }

        /// <summary>
        /// Builds a definition holding one nested reference to the source definition at identity,
        /// so the wrapper's geometry coincides with the source's and its base point is the origin.
        /// </summary>
        private static bool EnsureWrapperBlockDefinition(
            CargoLashingWorkflowContext context,
            InstanceDefinition sourceDefinition,
            out InstanceDefinition wrapperDefinition,
            out string error)
        {
            var doc = context.Doc;
            var mainGeometryLayerIndex = context.LayerContext.CargoLayer;
            wrapperDefinition = null;
            error = null;

            if (doc == null || sourceDefinition == null)
            {
                error = "Document or source definition is invalid.";
                return false;
            }

            var wrapperDefinitionName = sourceDefinition.Name + BlockNameWrapperSuffix;
            // Counters are appended cumulatively: if 'Tower_withlashing' and 'Tower_withlashing_1'
            // both exist, the result is 'Tower_withlashing_1_2'.
            var uniqueWrapperDefinitionName = BlockUtils.GetUniqueBlockName(doc, wrapperDefinitionName);

            var wrapperGeometry = new GeometryBase[]
            {
                new InstanceReferenceGeometry(
                    sourceDefinition.Id,
                    Transform.Identity)
            };

            var wrapperAttributes = new[]
            {
                new ObjectAttributes
                {
                    // IsLashingWrapperDefinition looks for this object name, case-insensitive, so it
                    // has to stay in step with that check.
                    Name = "MainCargoGeometry",
                    LayerIndex = mainGeometryLayerIndex,
                    ColorSource = ObjectColorSource.ColorFromParent
                }
            };

            var addResult = doc.InstanceDefinitions.Add(
                uniqueWrapperDefinitionName,
                "Wrapper block for " + sourceDefinition.Name,
                Point3d.Origin,
                wrapperGeometry,
                wrapperAttributes);

            // InstanceDefinitions.Add returns the new definition's index, or a negative value when
            // it fails.
            if (addResult < 0)
            {
                error = "Failed to create with lashing wrapper definition.";
                return false;
            }

            wrapperDefinition = doc.InstanceDefinitions[addResult];
            if (wrapperDefinition == null)
            {
                error = "Created wrapper definition could not be resolved.";
                return false;
            }

            return true;
        }
        /// <summary>
        /// Needs both the suffix in the name, matched ordinal and case-sensitive, and a nested
        /// instance named MainCargoGeometry; a definition that only has the suffix in its name is
        /// treated as an unwrapped tower.
        /// </summary>
        private static bool IsLashingWrapperDefinition(InstanceDefinition definition)
        {
            if (definition == null || definition.IsDeleted || string.IsNullOrWhiteSpace(definition.Name))
            {
                return false;
            }

            if (!definition.Name.Contains(BlockNameWrapperSuffix))
            {
                return false;
            }

            var objects = definition.GetObjects();
            if (objects == null || objects.Length == 0)
            {
                return false;
            }

            foreach (var obj in objects)
            {
                if (obj == null)
                {
                    continue;
                }

                var objectName = obj.Attributes?.Name ?? obj.Name;
                if (obj is InstanceObject &&
                    string.Equals(objectName, "MainCargoGeometry", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Debug($"Found level-0 object '{objectName}' in block '{definition.Name}'.");
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// The wrapper instance is added before the source is deleted, so a failed add leaves the
        /// original tower untouched.
        /// </summary>
        private static bool TryReplaceInstanceWithWrapperBlock(
            RhinoDoc doc,
            InstanceObject sourceInstance,
            InstanceDefinition wrapperDefinition,
            out Guid newInstanceId,
            out string error)
        {
            newInstanceId = Guid.Empty;
            error = null;

            if (doc == null || sourceInstance == null || wrapperDefinition == null)
            {
                error = "Source instance or wrapper definition is invalid.";
                return false;
            }

            // The duplicated attributes carry the source's layer, name and other settings over;
            // reusing InstanceXform puts the wrapper where the tower was, since its content sits
            // at identity from the origin.
            var attributes = sourceInstance.Attributes?.Duplicate() ?? new ObjectAttributes();
            newInstanceId = doc.Objects.AddInstanceObject(
                wrapperDefinition.Index,
                sourceInstance.InstanceXform,
                attributes);

            if (newInstanceId == Guid.Empty)
            {
                error = "Failed to create wrapper block instance.";
                return false;
            }

            // If the source cannot be deleted, the new instance is removed so the tower is not
            // present twice.
            if (!doc.Objects.Delete(sourceInstance.Id, true))
            {
                doc.Objects.Delete(newInstanceId, true);
                newInstanceId = Guid.Empty;
                error = "Failed to replace source tower section instance.";
                return false;
            }

            return true;
        }

    }
}
