/*
 * Decides whether a Rhino block instance is a tower-section cargo item. A null or deleted instance
 * gives false, as does any other cargo type or any exception thrown while looking up its cargo
 * data.
 */
using LanriLor.Constants;
using LanriLor.Utilities.CargoUtils;
using Rhino;
using Rhino.DocObjects;
using System;

namespace LanriLor.Workflows.Lashing.Steps
{
    public abstract class StepValidationUtils
    {
        public static bool IsTowerSection(RhinoDoc doc, InstanceObject instance)
        {
            if (instance == null || instance.IsDeleted)
            {
                return false;
            }

            try
            {
                var cargo = CargoUtilities.GetCargoData(doc, instance);
                if (!CargoType.TowerSection.Equals(cargo.CargoType))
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
    }
}
