using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanriLor.Utilities;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace LanriLor.Utilities
{
    public static class DocumentUtils
    {
        /// <summary>
        /// Get vessel boundaries
        /// </summary>
        /// <param name="doc">Doc object</param>
        /// <param name="minPoint">min point</param>
        /// <param name="maxPoint">max point</param>
        public static void GetVesselMinMaxPointCoordinate(this RhinoDoc doc,out Point3d minPoint, out Point3d maxPoint)
        {
            try
            {
                // The values are stored as "x,y,z"; a missing key or bad number falls through to
                // the catch and gives two zero points.
                var minCoordinates = GetDocumentKeyValue(doc, "Ship_MinPoint").Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                var maxCoordinates = GetDocumentKeyValue(doc, "Ship_MaxPoint").Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                // The stored values use a dot for decimals, so they are parsed invariant, as
                // GetDocumentDoubleValue does.
                minPoint = new Point3d(
                    double.Parse(minCoordinates[0].Trim(), CultureInfo.InvariantCulture),
                    double.Parse(minCoordinates[1].Trim(), CultureInfo.InvariantCulture),
                    double.Parse(minCoordinates[2].Trim(), CultureInfo.InvariantCulture));
                maxPoint = new Point3d(
                    double.Parse(maxCoordinates[0].Trim(), CultureInfo.InvariantCulture),
                    double.Parse(maxCoordinates[1].Trim(), CultureInfo.InvariantCulture),
                    double.Parse(maxCoordinates[2].Trim(), CultureInfo.InvariantCulture));
            }
            catch (Exception)
            {
                Logger.Error("Ship min and max points is not configured!");
                minPoint = new Point3d(0, 0, 0);
                maxPoint = new Point3d(0, 0, 0);
            }
        }
        /// <summary>
        /// Get values depending on the keys in documents
        /// <para> Example key = Ship min coordinate.</para> 
        /// </summary>
        /// <param name="doc">Doc object</param>
        /// <param name="key">Key</param>
        /// <returns>value</returns>
        public static string GetDocumentKeyValue(this RhinoDoc doc, string key)
        {
            if (doc == null || string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }

            // Missing keys give an empty string, never null.
            return doc.Strings.GetValue(key) ?? string.Empty;
        }

        /// <summary>
        /// Get value from the key in documents
        /// <para> Example key = Ship min coordinate.</para>
        /// </summary>
        /// <param name="doc">Doc object</param>
        /// <param name="key">Key</param>
        /// <returns>value</returns>
        public static double GetDocumentDoubleValue(RhinoDoc doc, string key)
        {
            return ParseUtils.ParseDoubleInvariantOrDefault(GetDocumentKeyValue(doc, key));
        }
        /// <summary>
        /// Returns a lazy <see cref="IEnumerable{T}"/> sequence of <see cref="KeyValuePair{TKey, TValue}"/> instances
        /// from a Rhino document where keys and/or values contain the specified substring.
        /// </summary>
        /// <remarks>This method performs an ordinal, case-sensitive search of key-value pairs stored in the Rhino
        /// document. Use the search filter flags to control whether matching considers keys, values, or both.</remarks>
        /// <param name="doc">The Rhino document to search for key-value pairs.</param>
        /// <param name="needle">The substring used as the search token against key and/or value strings.</param>
        /// <param name="searchKeys">When set to <c>true</c>, the substring search applies to key strings.</param>
        /// <param name="searchValues">When set to <c>true</c>, the substring search applies to value strings.</param>
        /// <param name="caseInsensitive">
        /// Reserved for future behavior; current implementation uses ordinal, case-sensitive string comparison.
        /// </param>
        /// <returns>
        /// An <see cref="IEnumerable{KeyValuePair{TKey,TValue}}"/> containing matching key-value pairs.
        /// The sequence is deferred and enumeration starts only when requested.
        /// </returns>
        public static IEnumerable<KeyValuePair<string, string>> GetDocumentKvp(
            RhinoDoc doc,
            string needle,
            bool searchKeys = true,
            bool searchValues = true,
            bool caseInsensitive = true)
        {
            if (doc == null)
            {
                yield break;
            }

            if (string.IsNullOrEmpty(needle))
            {
                yield break;
            }

            if (!searchKeys && !searchValues)
            {
                yield break;
            }

            // The full table is read at the first enumeration step, so later changes to the
            // document are not seen during that pass.
            var items = GetAllKeysAndValues(doc)?.ToList();
            if (items is null)
                yield break;
            
            // The flag is ignored; matching is always a case-sensitive substring search.
            _ = caseInsensitive;
            foreach (var kvp in items)
            {
                var keyMatch = searchKeys && kvp.Key != null && kvp.Key.Contains(needle);
                var valueMatch = searchValues && kvp.Value != null && kvp.Value.Contains(needle);
                if (keyMatch || valueMatch)
                {
                    yield return kvp;
                }
            }
        }

        /// <summary>
        /// Retrieves all flat Keys from a Rhino document (Strings Table).
        /// </summary>
        /// <param name="doc">RhinoDoc</param>
        /// <returns>Enumeration over all Keys</returns>
        public static IEnumerable<string> GetAllFlatKeys(RhinoDoc doc)
        {
            if (doc == null) yield break;

            int count = doc.Strings.Count;
            for (int i = 0; i < count; i++)
            {
                yield return doc.Strings.GetKey(i);
            }
        }

        /// <summary>
        /// Retrieves all Keys and Values from a RhinoDoc (both flat and with sections).
        /// </summary>
        /// <param name="doc">RhinoDoc</param>
        /// <returns>Enumeration of KeyValuePair(string, string)</returns>
        public static IEnumerable<KeyValuePair<string, string>> GetAllKeysAndValues(RhinoDoc doc)
        {
            if (doc == null) yield break;

            // 1) Flat entries (Section = null)
            int count = doc.Strings.Count;
            for (int i = 0; i < count; i++)
            {
                var key = doc.Strings.GetKey(i);
                var val = doc.Strings.GetValue(i);
                yield return new KeyValuePair<string, string>(key, val);
            }

            // 2) Section Entries (with Section = "Name")
            // Rhino.Strings.GetSectionNames() liefert alle Section-Namen
            // Rhino.Strings.GetEntryNames(section) liefert alle Keys einer Section
            var sections = doc.Strings.GetSectionNames();
            if (sections != null)
            {
                foreach (var sec in sections)
                {
                    var entryNames = doc.Strings.GetEntryNames(sec);
                    if (entryNames == null) continue;

                    foreach (var k in entryNames)
                    {
                        // combine section and Key to a single string for output
                        var combinedKey = (sec ?? "") + @"\" + (k ?? "");
                        var val = doc.Strings.GetValue(sec, k);
                        yield return new KeyValuePair<string, string>(combinedKey, val);
                    }
                }
            }
        }

        public static void UpdateConstructionPlane(RhinoDoc doc, string viewName, double targetHeight)
        {
            if (doc == null || string.IsNullOrWhiteSpace(viewName))
            {
                return;
            }

            var rhinoView = doc.Views.Find(viewName, compareCase: true);
            if (rhinoView == null)
            {
                Logger.Warn($"{viewName} view not found while updating construction plane.");
                return;
            }

            var construction = rhinoView.ActiveViewport.GetConstructionPlane();
            var plane = construction.Plane;
            // The plane is changed only when the height differs by more than the model tolerance,
            // to avoid needless viewport updates.
            if (Math.Abs(plane.OriginZ - targetHeight) > doc.ModelAbsoluteTolerance)
            {
                plane.OriginZ = targetHeight;
                construction.Plane = plane;
                rhinoView.ActiveViewport.SetConstructionPlane(construction);
            }
        }

        /// <summary>
        /// Helper: set or update string in doc
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void SetPairKeyValue(RhinoDoc doc, string key, string value)
        {
            if (doc == null || string.IsNullOrWhiteSpace(key)) return;
            // Rhino RhinoDoc.Strings.SetString trägt den Wert ein oder überschreibt ihn
            if (value == null) value = string.Empty;
            doc.Strings.SetString(key, value);
        }

    }
}
