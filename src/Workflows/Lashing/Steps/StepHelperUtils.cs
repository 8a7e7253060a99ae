/*
 * Helpers shared by the lashing steps. One tells whether a block instance is tower-section cargo.
 * The other finds the lashing block definition by name, or imports it as a linked block from a
 * file in Rhino's search paths.
 */
using System;
using LanriLor.Constants;
using LanriLor.Models.Layer;
using LanriLor.Utilities;
using LanriLor.Utilities.CargoUtils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LanriLor.Workflows.Lashing.Steps
{
    public abstract class StepHelperUtils
    {
        public static bool IsTowerSection(RhinoDoc doc, InstanceObject instance)
        {
            if (instance == null || instance.IsDeleted)
            {
                return false;
            }

            try
            {
                // Any exception while reading cargo data, including a null result, is caught below
                // and reported as not a tower section.
                var data = CargoUtilities.GetCargoData(doc, instance);
                if (!CargoType.TowerSection.Equals(data.CargoType))
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool TryResolveLashingBlockDefinition(
            RhinoDoc doc,
            string folder,
            string blockName,
            string fileName,
            LashingContext layerContext,
            out InstanceDefinition lashingBlockDefinition,
            out string error)
        {
            lashingBlockDefinition = null;
            error = null;

            if (doc == null)
            {
                error = "Document is not available.";
                return false;
            }

            // A live definition with the requested name is reused before any file lookup, so the
            // import happens only when the block is absent or deleted.
            if (BlockUtils.FindDefinitionByName(doc, blockName, out lashingBlockDefinition)
                && lashingBlockDefinition != null
                && !lashingBlockDefinition.IsDeleted)
            {
                return true;
            }

            // The folder is passed to the file lookup along with the file name.
            if (!FileUtils.TryFindFilePath(fileName, out string lashingBlockPath, folder))
            {
                error = $"Could not locate linked lashing block file '{fileName}' in Rhino search paths.";
                return false;
            }

            (bool imported, InstanceDefinition importedDefinition, bool _, string importError) =
                BlockUtils.ImportLinkedBlockDefinition(
                    doc,
                    blockName,
                    lashingBlockPath,
                    layerContext.LashingSystem,
                    generateUniqueName: false);

            // The importer's error text is passed through unchanged. The import runs under the
            // layer context's LashingSystem and keeps the requested block name, so a later call
            // can find the definition by name.
            if (!imported)
            {
                error = importError;
                return false;
            }

            lashingBlockDefinition = importedDefinition;
            return true;
        }
    }
}
