/*
 * Describes the import fields for standard cargo: the order they are shown in, their display
 * names, which are required, and header aliases used to match spreadsheet columns.
 * TryAutoDetectHeader maps a field to a column by comparing aliases with headers after
 * NormalizeHeader has been applied to both, so spacing, case and punctuation don't matter. A field
 * missing from a table falls back to its enum name, counts as not required, or has no aliases.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanriLor.Models.Cargo
{
    public static class StandardCargoImportFieldMetadata
    {
        /// <summary>
        /// Holds 25 fields, each listed once; GetOrderedFields hands this array out directly, so
        /// callers see this order.
        /// </summary>
        private static readonly StandardCargoImportField[] OrderedFields =
        {
            StandardCargoImportField.Items,
            StandardCargoImportField.BlockPath,
            StandardCargoImportField.Quantity,
            StandardCargoImportField.Length,
            StandardCargoImportField.Width,
            StandardCargoImportField.Height,
            StandardCargoImportField.Weight,
            StandardCargoImportField.CogX,
            StandardCargoImportField.CogY,
            StandardCargoImportField.CogZ,
            StandardCargoImportField.PortOfLoading,
            StandardCargoImportField.PortOfDestination,
            StandardCargoImportField.Reference,
            StandardCargoImportField.Stackable,
            StandardCargoImportField.DeckOption,
            StandardCargoImportField.Notes,
            StandardCargoImportField.LPosition,
            StandardCargoImportField.TPosition,
            StandardCargoImportField.VPosition,
            StandardCargoImportField.Rotation,
            StandardCargoImportField.TowerOdSmall,
            StandardCargoImportField.TowerOdLarge,
            StandardCargoImportField.TowerAddToLengthEachSide,
            StandardCargoImportField.TowerFrameHeight,
            StandardCargoImportField.TowerFrameWidth
        };

        /// <summary>
        /// Display names carry units where the value has one, such as Length (m) and Weight (t).
        /// </summary>
        private static readonly Dictionary<StandardCargoImportField, string> DisplayNames =
            new Dictionary<StandardCargoImportField, string>
            {
                [StandardCargoImportField.Items] = "Items",
                [StandardCargoImportField.BlockPath] = "BlockPath",
                [StandardCargoImportField.Quantity] = "Quantity",
                [StandardCargoImportField.Length] = "Length (m)",
                [StandardCargoImportField.Width] = "Width (m)",
                [StandardCargoImportField.Height] = "Height (m)",
                [StandardCargoImportField.Weight] = "Weight (t)",
                [StandardCargoImportField.CogX] = "Cog X",
                [StandardCargoImportField.CogY] = "Cog Y",
                [StandardCargoImportField.CogZ] = "Cog Z",
                [StandardCargoImportField.PortOfLoading] = "POL",
                [StandardCargoImportField.PortOfDestination] = "POD",
                [StandardCargoImportField.Reference] = "Reference",
                [StandardCargoImportField.Stackable] = "Stackable",
                [StandardCargoImportField.DeckOption] = "Deck option",
                [StandardCargoImportField.Notes] = "Notes",
                [StandardCargoImportField.LPosition] = "L position",
                [StandardCargoImportField.TPosition] = "T position",
                [StandardCargoImportField.VPosition] = "V position",
                [StandardCargoImportField.Rotation] = "Rotation",
                [StandardCargoImportField.TowerOdSmall] = "OD small",
                [StandardCargoImportField.TowerOdLarge] = "OD large",
                [StandardCargoImportField.TowerAddToLengthEachSide] = "Add to L each side",
                [StandardCargoImportField.TowerFrameHeight] = "H of the frames",
                [StandardCargoImportField.TowerFrameWidth] = "W of the frames"
            };

        /// <summary>
        /// Seven fields are required; every other field may be left unmapped.
        /// </summary>
        private static readonly HashSet<StandardCargoImportField> RequiredFields =
            new HashSet<StandardCargoImportField>
            {
                StandardCargoImportField.Items,
                StandardCargoImportField.Quantity,
                StandardCargoImportField.Weight,
                StandardCargoImportField.PortOfLoading,
                StandardCargoImportField.PortOfDestination,
                StandardCargoImportField.Stackable,
                StandardCargoImportField.DeckOption
            };

        /// <summary>
        /// Order within each alias list sets priority, since TryAutoDetectHeader tries them from
        /// first to last. Aliases that differ only in case or punctuation, such as Notes and notes
        /// or Qty and Qty., normalize to the same text and add no new match.
        /// </summary>
        private static readonly Dictionary<StandardCargoImportField, string[]> Aliases =
            new Dictionary<StandardCargoImportField, string[]>
            {
                [StandardCargoImportField.Items] = new[] { "Items", "Item", "Name", "Cargo Name", "Description" },
                [StandardCargoImportField.BlockPath] = new[] { "Block", "BlockPath", "Block path" },
                [StandardCargoImportField.Quantity] = new[] { "Quantity", "Qty", "Qtty", "Qty." },
                [StandardCargoImportField.PortOfLoading] = new[] { "POL", "Port Of Loading", "PortOfLoading", "Loading Port" },
                [StandardCargoImportField.PortOfDestination] = new[] { "POD", "Port Of Destination", "PortOfDestination", "Discharge Port" },
                [StandardCargoImportField.Reference] = new[] { "Reference", "Ref", "Port Reference" },
                [StandardCargoImportField.Length] = new[] { "Length [m]", "Length", "Length (m)", "L" },
                [StandardCargoImportField.Width] = new[] { "Width [m]", "Width", "Width (m)", "W" },
                [StandardCargoImportField.Height] = new[] { "Height [m]", "Height", "Height (m)", "H" },
                [StandardCargoImportField.Weight] = new[] { "Weight [t]", "Weight", "Weight (t)", "Mass" },
                [StandardCargoImportField.CogX] = new[] { "Cog X", "COG X", "CogX" },
                [StandardCargoImportField.CogY] = new[] { "Cog Y", "COG Y", "CogY" },
                [StandardCargoImportField.CogZ] = new[] { "Cog Z", "COG Z", "CogZ" },
                [StandardCargoImportField.Stackable] = new[] { "Stackable", "Stacking" },
                [StandardCargoImportField.DeckOption] = new[] { "Stow Req.", "Stow Req", "Deck Option", "Deckoption", "Stow Requirement" },
                [StandardCargoImportField.Notes] = new[] { "Notes", "Note", "notes", "note" },
                [StandardCargoImportField.LPosition] = new[] { "Lcg [m]", "LCG", "LPosition", "L Position" },
                [StandardCargoImportField.TPosition] = new[] { "Tcg [m]", "TCG", "TPosition", "T Position" },
                [StandardCargoImportField.VPosition] = new[] { "Vcg [m]", "VCG", "VPosition", "V Position" },
                [StandardCargoImportField.Rotation] = new[] { "Rotation", "Rotate" },
                [StandardCargoImportField.TowerOdSmall] = new[] { "OD small", "ODSmall" },
                [StandardCargoImportField.TowerOdLarge] = new[] { "OD large", "ODLarge" },
                [StandardCargoImportField.TowerAddToLengthEachSide] = new[] { "add to L each side", "Add to L each side", "AddToLengthEachSide" },
                [StandardCargoImportField.TowerFrameHeight] = new[] { "H of the frames", "FrameHeight" },
                [StandardCargoImportField.TowerFrameWidth] = new[] { "W of the frames", "FrameWidth" }
            };

        public static IReadOnlyList<StandardCargoImportField> GetOrderedFields()
        {
            return OrderedFields;
        }

        /// <summary>
        /// Falls back to the enum member's name for a field with no display name.
        /// </summary>
        public static string GetDisplayName(StandardCargoImportField field)
        {
            return DisplayNames.TryGetValue(field, out var displayName) ? displayName : field.ToString();
        }

        /// <summary>
        /// Depends only on membership in RequiredFields; field order and display names have no
        /// bearing.
        /// </summary>
        public static bool IsRequired(StandardCargoImportField field)
        {
            return RequiredFields.Contains(field);
        }

        /// <summary>
        /// Returns the original header text, not its normalized form, or null when headers are
        /// null, all blank, or none matches.
        /// </summary>
        public static string TryAutoDetectHeader(StandardCargoImportField field, IEnumerable<string> headers)
        {
            // Null and blank headers are dropped first, so any match found has a non-blank key.
            var headerList = headers?
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList() ?? new List<string>();

            if (headerList.Count == 0)
            {
                return null;
            }

            // Pairs in column order, so repeated headers or headers that differ only in case are
            // kept side by side.
            var normalizedHeaders = headerList
                .Select(header => new KeyValuePair<string, string>(header, NormalizeHeader(header)))
                .ToList();

            // Alias order beats column order: for Length with headers L and Length [m], the first
            // alias Length [m] normalizes to lengthm and matches the second header, so Length [m]
            // is returned even though L comes first.
            foreach (var alias in GetAliases(field))
            {
                var normalizedAlias = NormalizeHeader(alias);
                // When several headers normalize the same way, the first one in column order is
                // taken.
                var match = normalizedHeaders.FirstOrDefault(entry => entry.Value == normalizedAlias);
                // When nothing matches, FirstOrDefault yields a default pair whose Key is null,
                // which this check treats as no match.
                if (!string.IsNullOrWhiteSpace(match.Key))
                {
                    return match.Key;
                }
            }

            return null;
        }

        /// <summary>
        /// Trims, lower-cases with the invariant culture and keeps only letters and digits, so
        /// Length [m] and Length (m) both become lengthm and Qty. becomes qty; null, empty or
        /// whitespace give an empty string.
        /// </summary>
        public static string NormalizeHeader(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return new string(value.Trim()
                .ToLowerInvariant()
                .Where(char.IsLetterOrDigit)
                .ToArray());
        }

        /// <summary>
        /// Returns an empty list for a field without aliases, so auto-detection finds nothing for
        /// it.
        /// </summary>
        private static IReadOnlyList<string> GetAliases(StandardCargoImportField field)
        {
            return Aliases.TryGetValue(field, out var aliases) ? aliases : Array.Empty<string>();
        }
    }
}
