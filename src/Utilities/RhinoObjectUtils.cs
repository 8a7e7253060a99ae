using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LanriLor.Utilities
{
    public static class RhinoObjectUtils
    {
        /// <summary>
        /// Returns true if the RhinoObject is an instance object whose world COG lies within the axis-aligned box.
        /// </summary>
        /// <param name="rhinoObject">The RhinoObject to test</param>
        /// <param name="minPoint">The min corner of the axis-aligned box to test against</param>
        /// <param name="maxPoint">The max corner of the axis-aligned box to test against</param>
        /// <param name="worldCog">Optional world COG; the method handles null and Point3d.Unset internally</param>
        public static bool ValidateObjectsOnboard(
            this RhinoObject rhinoObject,
            Point3d minPoint,
            Point3d maxPoint,
            Point3d? worldCog = null)
        {
            if (rhinoObject is not InstanceObject) return false;

            // A caller-supplied COG wins unless it is null or Unset; otherwise it is resolved from
            // the block's attribute or bounding box.
            Point3d resolvedCog = worldCog is { } cog && cog != Point3d.Unset ? cog : GetWorldCog(rhinoObject);
            // No COG could be found, so the block cannot be placed and counts as not onboard.
            if (resolvedCog == Point3d.Unset) return false;

            // Bounds are inclusive on every axis, so a COG lying exactly on a face of the box
            // counts as onboard. minPoint must be the lower corner on all three axes, or nothing
            // matches.
            return resolvedCog.X >= minPoint.X && resolvedCog.X <= maxPoint.X &&
                   resolvedCog.Y >= minPoint.Y && resolvedCog.Y <= maxPoint.Y &&
                   resolvedCog.Z >= minPoint.Z && resolvedCog.Z <= maxPoint.Z;
        }
        
        /// <summary>
        /// Gets the world-space bounding box for a RhinoObject, correctly handling instance transforms
        /// and optionally filtering AnnotationBase geometry.
        /// </summary>
        /// <remarks>
        /// Text entities (TextEntity) are usually not included in body-shell selections,
        /// so they are filtered out by AnnotationBase when checking.
        /// </remarks>
        /// <param name="obj">Object to get bounding box for.</param>
        /// <param name="transform">Transformation matrix to be applied.</param>
        /// <param name="isSkipTextEntity">If <c>true</c>, excludes all <see cref="AnnotationBase"/> geometry.</param>
        /// <param name="skipHidden">If <c>true</c>, excludes hidden objects.</param>
        /// <returns>
        /// The world-space bounding box of the object, or <see cref="BoundingBox.Empty"/> if invalid.
        /// </returns>
        public static BoundingBox GetWorldBoundingBox(
            this RhinoObject obj,
            Transform transform,
            bool isSkipTextEntity = false,
            bool skipHidden = false)
        {
            if (obj?.Geometry is null) return BoundingBox.Empty;

            // 可见性检查（Rhino 属性）
            if (skipHidden && !obj.Attributes.Visible)
                return BoundingBox.Empty;

            // OPTIONALLY filter AnnotationBase geometry
            if (isSkipTextEntity && (obj.Geometry is AnnotationBase or TextDot)) return BoundingBox.Empty;

            // If block instance, recursively expand nested geometry
            if (obj is InstanceObject instance && instance.InstanceDefinition != null)
            {
                // With no filtering requested, the instance's own geometry already covers every
                // member under the given transform, so the per-member walk is skipped.
                if (!skipHidden && !isSkipTextEntity)
                {
                    return instance.Geometry.GetBoundingBox(transform);
                }
                
                // Combine transforms
                Transform combinedTransform = transform * instance.InstanceXform;

                // Starts empty so the first valid member box replaces it; Union is only applied
                // once a valid box exists.
                var combinedBoundingBox = BoundingBox.Empty;
                // Get children inside block definition (only top-level)
                RhinoObject[]? blockObjects = instance.InstanceDefinition.GetObjects();
                // A definition with no members yields an empty box, which callers treat as
                // invalid.
                if (blockObjects == null)
                {
                    return combinedBoundingBox;
                }
                // Members are measured in world space through the combined transform, so nested
                // instances recurse with their own transforms stacked on top.
                foreach (RhinoObject childObject in blockObjects)
                {
                    if (childObject?.Geometry is null) continue;
                    if (skipHidden && !childObject.Attributes.Visible)
                        continue;
                    
                    if (isSkipTextEntity && (childObject.Geometry is AnnotationBase or TextDot)) continue;
                    
                    var childBoundingBox = GetWorldBoundingBox(childObject, combinedTransform, isSkipTextEntity, skipHidden);
                    // Members that were filtered out come back empty and are dropped, so they
                    // never widen the union.
                    if (!childBoundingBox.IsValid) continue;

                    if (combinedBoundingBox.IsValid)
                        combinedBoundingBox.Union(childBoundingBox);
                    else
                        combinedBoundingBox = childBoundingBox;
                }

                return combinedBoundingBox;
            }

            // Non-instance — just return its geometry bbox with the given transform applied
            return obj.Geometry.GetBoundingBox(transform);
        }

        /// <summary>
        /// Returns the local COG defined by custom "Cog" attribute.
        /// </summary>
        public static Point3d GetLocalCog(RhinoObject root)
        {
            InstanceObject? instance = root as InstanceObject;
            if (instance == null)
            {
                return Point3d.Unset;
            }
            
            // The attribute is expected as "x,y,z" in meters, for example "1.5,0,2" for a point
            // 1.5 m along X and 2 m up.
            string localCog = GetString(instance, "Cog");
            if(string.IsNullOrEmpty(localCog)) 
                return Point3d.Unset;
            
            // Empty entries are removed, so a value such as "1,,2" has only two parts and falls
            // into the catch below.
            string[] splits = localCog.Split([","], StringSplitOptions.RemoveEmptyEntries);
            // Fewer than three parts throws IndexOutOfRangeException here; the error is logged and
            // Unset is returned.
            try
            {
                if (ParseUtils.TryParseDoubleInvariant(splits[0].Trim(), out double x, System.Globalization.NumberStyles.Float) && 
                    ParseUtils.TryParseDoubleInvariant(splits[1].Trim(), out double y, System.Globalization.NumberStyles.Float) && 
                    ParseUtils.TryParseDoubleInvariant(splits[2].Trim(), out double z, System.Globalization.NumberStyles.Float))
                {
                    return new Point3d(x, y, z);
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Block instance got defined COG with invalid format: {localCog}", e);
            }
            
            return Point3d.Unset;
        }

        /// <summary>
        /// Returns the world COG of a root block instance, using defined local COG attribute.
        /// </summary>
        public static Point3d GetWorldCog(RhinoObject root)
        {
            InstanceObject? instance = root as InstanceObject;
            if (instance == null)
            {
                return Point3d.Unset;
            }
            
            Point3d localCog = GetLocalCog(root);
            if (localCog != Point3d.Unset)
            {
                // The attribute is in meters while the block transform works in millimeters, so
                // the conversion must happen before the transform. For example, 1.5 m becomes
                // 1500.
                var localCogMillimeters = new Point3d(
                    MathUtils.MetersToMillimeters(localCog.X),
                    MathUtils.MetersToMillimeters(localCog.Y),
                    MathUtils.MetersToMillimeters(localCog.Z));
                Transform xform = instance.InstanceXform;
                // Applying the instance transform moves the COG from definition space into world
                // space.
                if (!xform.IsIdentity) localCogMillimeters.Transform(xform);
                
                return localCogMillimeters;
            }

            // Without a COG attribute, the centre of the world bounding box is used, with
            // annotation and text geometry excluded so labels don't shift it.
            BoundingBox bbox = GetWorldBoundingBox(root, Transform.Identity, true);
            if (!bbox.IsValid) return Point3d.Unset;
            
            return bbox.Center;
        }

        /// <summary>
        /// Extracts string from object attributes.
        /// </summary>
        public static string GetString(this RhinoObject obj, string key, string defaultValue = "")
        {
            if (obj?.Attributes is null) return defaultValue;

            string val = obj.Attributes.GetUserString(key);
            // A whitespace-only value is treated the same as a missing key.
            return !string.IsNullOrWhiteSpace(val) ? val : defaultValue;
        }
        
        /// <summary>
        /// Extracts double from object attributes.
        /// </summary>
        public static double GetDouble(this RhinoObject obj, string key, double defaultValue = double.MinValue)
        {
            if (obj?.Attributes is null) return defaultValue;

            string raw = obj.Attributes.GetUserString(key);
            // AllowThousands lets values such as "1,250.5" parse. The default of double.MinValue
            // marks "missing or unparsable".
            if (!ParseUtils.TryParseDoubleInvariant(raw, out double number, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands))
            {
                return defaultValue;
            }
            return number;
        }
        
        /// <summary>
        /// Extracts bool from object attributes.
        /// </summary>
        public static bool GetBool(RhinoObject obj, string key, bool defaultValue = false)
        {
            if (obj?.Attributes is null) return defaultValue;

            string val = obj.Attributes.GetUserString(key);
            if (bool.TryParse(val, out bool result))
                return result;

            // These checks only matter if bool.TryParse rejects the value; otherwise they repeat
            // its result.
            if (string.Equals(val, "true", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(val, "false", StringComparison.OrdinalIgnoreCase)) return false;

            return defaultValue;
        }
        
        /// <summary>
        /// Select the object in document.
        /// </summary>
        public static void SelectObject(RhinoDoc doc, Guid id)
        {
            if (doc is null || id == Guid.Empty) return;
            
            RhinoObject? obj = doc.Objects.FindId(id);
            // Only block instances are selected or deselected; any other object id is ignored.
            if (obj is not InstanceObject) return;
            // The IsSelected check avoids reselecting an object that is already selected.
            if (obj.IsSelected(false) == 0) obj.Select(true);
        }
        
        /// <summary>
        /// Deselect the object in document.
        /// </summary>
        public static void DeselectObject(RhinoDoc doc, Guid id)
        {
            if (doc is null || id == Guid.Empty) return;
            
            RhinoObject? obj = doc.Objects.FindId(id);
            if (obj is not InstanceObject) return;
            // The object is deselected only when it is currently selected.
            if (obj.IsSelected(false) != 0) obj.Select(false);
        }
    }
}
