using System;
using System.Collections.Generic;
using System.Linq;
using LanriLor.Utilities.CargoUtils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;


namespace LanriLor.Utilities
{
    public static class BlockUtils
    {   
        
        /// <summary>
        /// Find the definition.
        /// </summary>
        /// <param name="doc">doc object</param>
        /// <param name="definitionName">definition name</param>
        /// <param name="definition">block definition</param>
        /// <returns>True if the block definition was found</returns>
        public static bool FindDefinitionByName(
            RhinoDoc doc,
            string definitionName,
            out InstanceDefinition definition)
        {
            definition = null;
            if (doc == null || string.IsNullOrWhiteSpace(definitionName))
            {
                return false;
            }

            // A deleted definition that is found gives false.
            definition = doc.InstanceDefinitions.Find(definitionName);
            if (definition != null && !definition.IsDeleted)
            {
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Get unique block name
        /// </summary>
        /// <param name="doc">doc object</param>
        /// <param name="name">block name</param>
        /// <returns>unique block name</returns>
        public static string GetUniqueBlockName(RhinoDoc doc, string name)
        {
            // The name is used as the base for the suffix loop, so null or empty is rejected
            // early.
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));
            int counter = 1;
            // Each suffix is appended to the name from the previous pass, so "A" goes to "A_1",
            // then "A_1_2", and not to "A_2".
            while (doc.InstanceDefinitions.Find(name) != null)
            {
                name = $"{name}_{counter}";
                counter++;
            }
            return name;
        }
        
        /// <summary>
        /// Compute a bounding box of block
        /// </summary>
        /// <param name="definition">Definition instance</param>
        /// <returns>Bounding box</returns>
        public static BoundingBox GetBoundingBoxBlockDefinition(InstanceDefinition definition, bool isSkipText = true)
        {
            var bbox = BoundingBox.Empty;
            // Text and dots are skipped by default, so labels do not make the box bigger; if
            // nothing is valid, an empty box is returned.
            var objs = definition.GetObjects() ?? Array.Empty<RhinoObject>();
            foreach (var instanceObject in objs)
            {
                var g = instanceObject?.Geometry;
                if (g == null) continue;

                if (isSkipText && (g is TextEntity || g is TextDot)) continue;

                var bb = g.GetBoundingBox(true);
                if (bb.IsValid) bbox.Union(bb);
            }

            return bbox;
        }

        /// <summary>
        /// Returns the absolute file path of the source archive
        /// for the linked block instance assigned to the block instance ID.
        /// </summary>
        /// <param name="doc">Active Rhino document.</param>
        /// <param name="rhinoObId">Block instance object ID.</param>
        /// <returns>Absolute source archive path, or null when unavailable.</returns>
        public static string GetOriginalLocation(RhinoDoc doc, Guid rhinoObId)
        {
            if (doc == null || rhinoObId == Guid.Empty)
            {
                return null;
            }

            var instance = doc.Objects.FindId(rhinoObId) as InstanceObject;
            var definition = instance?.InstanceDefinition;
            if (definition == null)
            {
                return null;
            }

            // Only the first nested block instance is used; its definition's linked file is taken
            // as the source.
            string sourcePath = null;
            var defObjects = definition.GetObjects();
            if (defObjects != null)
            {
                foreach (var obj in defObjects)
                {
                    if (obj is not InstanceObject childInstance || obj.ObjectType != ObjectType.InstanceReference)
                    {
                        continue;
                    }

                    sourcePath = childInstance.InstanceDefinition?.SourceArchive;
                    break;
                }
            }

            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                return null;
            }

            try
            {
                return System.IO.Path.GetFullPath(sourcePath);
            }
            catch
            {
                // If a path cannot be normalised, it is returned as it was stored and no exception
                // is thrown.
                return sourcePath;
            }
        }
        
        /// <summary>
        /// Import a linked block definition from disk used as an isolated source model.
        /// An existing linked definition with the same source file is reused.
        /// </summary>
        /// <param name="doc">Target Rhino document.</param>
        /// <param name="blockName">Desired block definition name.</param>
        /// <param name="blockSourcePath">Absolute path to the .3dm block source file.</param>
        /// <param name="layerIndex">Layer index.</param>
        /// <param name="generateUniqueName">When true, a unique definition name is generated from the desired name.</param>
        /// <returns>Tuple with success state, definition, whether a new definition was created, and error message.</returns>
        public static (bool Success, InstanceDefinition Definition, bool Updated, string ErrorMessage)
            ImportLinkedBlockDefinition(
                RhinoDoc doc,
                string blockName,
                string blockSourcePath,
                int layerIndex,
                bool generateUniqueName = true)
        {
            if (doc == null)
            {
                return (false, null, false, "Document is not available.");
            }

            if (string.IsNullOrWhiteSpace(blockSourcePath))
            {
                return (false, null, false, "Block source path is empty.");
            }

#pragma warning disable RH054
            try
            {
                var absolutePath = System.IO.Path.GetFullPath(blockSourcePath);

                // Reuse an existing linked definition from the same source if present.
                var existingDefinition = doc.InstanceDefinitions.GetList(true)
                    .FirstOrDefault(def =>
                        def != null &&
                        !def.IsDeleted &&
                        !string.IsNullOrWhiteSpace(def.SourceArchive) &&
                        string.Equals(
                            System.IO.Path.GetFullPath(def.SourceArchive),
                            absolutePath,
                            StringComparison.OrdinalIgnoreCase));
                if (existingDefinition != null)
                {
                    Logger.Debug("Found existing block ready to use " + absolutePath);
                    return (true, existingDefinition, false, null);
                }

                var newDefinitionName = blockName;
                if (generateUniqueName)
                {
                    newDefinitionName = BlockUtils.GetUniqueBlockName(doc, blockName);
                }
                // The definition is first created with a placeholder point, because it has to
                // exist before it can be linked to the file.
                var geometry = new List<GeometryBase> { new Point(Point3d.Origin) };
                var attributes = CargoUtilities.BuildDefinitionAttributes(geometry, layerIndex).ToList();

                var definitionIndex = doc.InstanceDefinitions.Add(
                    newDefinitionName,
                    string.Empty,
                    Point3d.Origin,
                    geometry,
                    attributes);

                if (definitionIndex < 0)
                {
                    return (false, null, false, "Failed to create linked block definition.");
                }

                var sourceReference = Rhino.FileIO.FileReference.CreateFromFullPath(absolutePath);
                if (!doc.InstanceDefinitions.ModifySourceArchive(
                        definitionIndex,
                        sourceReference,
                        InstanceDefinitionUpdateType.LinkedAndEmbedded,
                        true))
                {
                    // If linking or loading fails, the half-made definition is deleted so no empty
                    // block is left behind.
                    doc.InstanceDefinitions.Delete(definitionIndex, true, true);
                    return (false, null, false, "Failed to mark block as linked and embedded.");
                }

                if (!doc.InstanceDefinitions.UpdateLinkedInstanceDefinition(
                        definitionIndex,
                        absolutePath,
                        true,
                        true))
                {
                    doc.InstanceDefinitions.Delete(definitionIndex, true, true);
                    return (false, null, false, "Failed to load geometry from linked block file.");
                }

                var importedDefinition = doc.InstanceDefinitions[definitionIndex];
                if (importedDefinition == null || importedDefinition.IsDeleted)
                {
                    return (false, null, false, "Linked block definition was created but cannot be resolved.");
                }

                // Active layer style puts the linked layers on the document's layers, not on
                // reference layers.
                if (importedDefinition.LayerStyle != InstanceDefinitionLayerStyle.Active)
                {
                    importedDefinition.LayerStyle = InstanceDefinitionLayerStyle.Active;
                }

                return (true, importedDefinition, true, null);
            }
            catch (Exception ex)
            {
                Logger.Error("Prepare linked block definition failed.", ex);
                return (false, null, false, ex.Message);
            }
#pragma warning restore RH054
        }
        

    }
}
